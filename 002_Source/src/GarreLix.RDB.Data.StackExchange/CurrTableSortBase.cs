/*
 * Abstract sort node whose subclasses must each supply a set type identifier string.
 */
using System.Data.Common;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class CurrTableSortBase : SortNode
    {
        protected CurrTableSortBase() : base()
        {
        }
        public abstract string SetTypeID { get; }
    }
}
