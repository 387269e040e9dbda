/*
 * Base for parsers of separator-delimited paths. It holds the separator and the current path text
 * and passes both to clones through LoadParameters.
 */
using System.Web;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class PathParserBase : DataParserBase
    {
        #region private fields
        private string _pathSeparator;
        #endregion

        #region public fields
        public string PathSeparator
        {
            get
            {
                return _pathSeparator;
            }
            set
            {
                _pathSeparator = value;
            }
        }
        /// <summary>
        /// Copied by LoadParameters as well, so a clone starts with the source's current path text
        /// rather than an empty one.
        /// </summary>
        public string PathExpr;
        #endregion


        protected override void LoadParameters(DataParserBase target)
        {
            base.LoadParameters(target);
            if (target is PathParserBase)
            {
                (target as PathParserBase).PathSeparator = PathSeparator;
                (target as PathParserBase).PathExpr = PathExpr;
            }
        }
    }
}
