/*
 * Base for key-value block parsers. It holds the assignment operator, the pair separator and a
 * comment prefix, and copies them into clones through LoadParameters.
 */
using System.Web;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class KeyValueBlockParserBase: DataParserBase
    {
        #region virtual fields
        public virtual string AssignOp { get; set; }
        public virtual string PairSep { get; set; }
        /// <summary>
        /// Returns empty and ignores assignments unless a subclass overrides it, so the copy in
        /// LoadParameters only has effect for such subclasses.
        /// </summary>
        public virtual string CommentStart { get { return ""; } set { } }
        #endregion

        protected override void LoadParameters(DataParserBase target)
        {
            base.LoadParameters(target);
            if (target is KeyValueBlockParserBase)
            {
                (target as KeyValueBlockParserBase).AssignOp = AssignOp;
                (target as KeyValueBlockParserBase).PairSep = PairSep;
                (target as KeyValueBlockParserBase).CommentStart = CommentStart;
            }
        }
    }
}
