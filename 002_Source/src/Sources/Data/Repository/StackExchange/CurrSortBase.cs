using System.Data.Common;
using StackExchange.Data;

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
