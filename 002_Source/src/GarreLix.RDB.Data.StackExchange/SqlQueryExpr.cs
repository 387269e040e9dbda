/*
 * Holds mutable query-building state: separate buffers for filter and order text, a current path
 * string and two flags, all starting empty or false.
 */
using System.Runtime;
using System.Text;

namespace GarreLix.RDB.Data.StackExchange
{
    public class SqlQueryExpr
    {
        public SqlQueryExpr()
        {
            FilterExpr = new StringBuilder();
            OrderExpr = new StringBuilder();
            CurrentPath = "";
            PathAppended = false;
        }

        public StringBuilder FilterExpr { get; set; }

        public StringBuilder OrderExpr { get; set; }

        public string CurrentPath { get; set; }

        /// <summary>
        /// The constructor does not set this, so it starts as false.
        /// </summary>
        public bool ValueIsNull { get; set; }

        public bool PathAppended { get; set; }
    }
}
