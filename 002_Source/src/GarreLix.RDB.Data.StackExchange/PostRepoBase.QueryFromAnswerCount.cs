/*
 * Declares how the answer-count query provider is built and copied: the constructor stores the key
 * array, and CreateCopy builds a new instance that carries the same p and the same _keys array
 * reference.
 */
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        public partial class QueryFromAnswerCount : QueryProvider
        {
            public QueryFromAnswerCount(string[] keys)
            {
                _keys = keys;
            }
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromAnswerCount(_keys)
                {
                    p = p,
                    _keys = _keys
                };
            }
        }
    }
}
