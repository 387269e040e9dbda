/*
 * Declares a cursor over resource item indexes that moves both ways, reports its count, and
 * combines with other iterators by join type.
 */
using System.Windows.Forms;
using GarreLix.Code.Globalization;

namespace GarreLix.Resources.Shared
{
    public enum ResIteratorType { SchemaBase, QueryBase, Schema, Query };
    public interface IResEnum
    {
        string              ShortName       { get; }
        string              Description     { get; }
        ResIteratorType     IterType        { get; }
        string              Filter          { get; set; }
        ResItemIndex        Current         { get; }
        ResItemIndex        GetFirst();
        ResItemIndex        GetLast();
        /// <summary>
        /// The index is passed by ref, so the start point can come back changed; forward picks the
        /// direction.
        /// </summary>
        bool                StartAt(ref ResItemIndex resid, bool forward);
        bool                Contains(ResItemIndex resid);
        bool                NextItem(out ResItemIndex resid);
        bool                PrevItem(out ResItemIndex resid);
        long                Count();
        IResEnum            Join(IResEnum next, ResSetJoinType JoinType);
        IResEnum            Next();
    }
}
