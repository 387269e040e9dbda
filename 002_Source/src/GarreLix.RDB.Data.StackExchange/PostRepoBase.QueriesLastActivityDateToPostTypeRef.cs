/*
 * Nested query providers for posts, each of which builds an ordered and filtered query from its
 * Source sequence. GenQuery first orders by one column in the direction Sorter gives. It then
 * applies the current then-by and any key sort tokens, asks GenSeqPredicates for a condition built
 * from lastItem and the keys, and ANDs that condition with any stored filter before applying
 * Where. An IQueryable source stays on Queryable methods with expression trees; other sequences
 * fall back to Enumerable methods with delegates. Whenever a step reports failure, GenQuery
 * returns null with suc false. CreateCopy builds a new provider that shares p and the same key
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Diagnostics.Contracts;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        #region QueryFromLastActivityDate

        public partial class QueryFromLastActivityDate : QueryProvider
        {
            /// <summary>
            /// Orders by LastActivityDate, which is a nullable DateTime.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> res;

                Func<Post, bool> pred0 = null;

                Expression<Func<Post, bool>> pred;

                ParameterExpression entityArg;

                if (Sorter.Ascending)
                {
                    // The explicit Expression cast selects Queryable.OrderBy, so for an IQueryable
                    // source the ordering stays in the expression tree. A plain sequence is
                    // ordered in memory instead.
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderBy((Expression<Func<Post, System.Nullable<DateTime>>>)(d => d.LastActivityDate));
                    else
                        res = Source.OrderBy(d => d.LastActivityDate);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderByDescending((Expression<Func<Post, System.Nullable<DateTime>>>)(d => d.LastActivityDate));
                    else
                        res = Source.OrderByDescending(d => d.LastActivityDate);
                }

                // CurrThenBy's node updates res in place through the ref parameter. If it fails,
                // the whole query is abandoned.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<Post>(ref res, out suc);

                    if (!suc)
                        return null;
                }

                // Only ThenBys whose names appear in _keys are considered. For example, with _keys
                // holding "Id", a then-by named ViewCount is never appended.
                if (_keys != null && _keys.Length > 0)
                {
                    var keyTokens = (from d in Sorter.ThenBys where _keys.Contains(d.Name) select d);

                    var tfp = Sorter.ForwardPath;

                    foreach (var currToken in keyTokens)
                    {
                        // Tokens that are entity accesses, or that directly follow one, are
                        // skipped. So are tokens whose name already appears on Sorter.ForwardPath,
                        // which stops a column on that path from being appended a second time.
                        if (currToken.IsEntityAccess) continue;

                        if (currToken.PrevBy != null)
                        {
                            if (currToken.PrevBy.IsEntityAccess) continue;
                        }

                        var doBreak = false;

                        foreach (var fpToken in tfp)
                        {
                            if (fpToken.Name == currToken.Name)
                            {
                                doBreak = true;

                                break;
                            }
                        }

                        if (doBreak) continue;

                        // Each appended token takes the sorter's current direction before it is
                        // added.
                        currToken.CurrDir = Sorter.CurrDir;

                        SortNode addedToNode;

                        currToken.Node.Append<Post>(ref res, Sorter.Ascending, 
                            out addedToNode, out suc);

                        if (!suc)
                            return null;
                    }
                }

                pred = null;

                pred0 = null;

                Func<Post, bool> pred1 = null;

                // Reusing _currFilter's parameter lets the filter's body be ANDed with the new
                // predicate below under a single lambda parameter. Without a filter, one parameter
                // named d is created and cached in curr_lambda_para for later calls.
                if (_currFilter != null)
                {
                    entityArg = _currFilter.Parameters[0];
                }
                else
                {
                    if (curr_lambda_para == null)
                    {
                        curr_lambda_para =
                            Expression.Parameter(typeof(Post), "d");
                    }

                    entityArg = curr_lambda_para;
                }

                // GenSeqPredicates returns the predicate in two forms, an expression in pred and a
                // delegate in pred0, built from lastItem and the key names.
                GenSeqPredicates(cntx, lastItem, _keys, entityArg, out pred, out pred0, out suc);

                if (!suc)
                    return null;

                // If both the predicate and the filter exist, they are ANDed, and pred1 holds the
                // delegate form. If only the filter exists, it becomes the predicate. If only pred
                // exists, it is used unchanged, and with neither no Where is added.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, bool>>(
                            Expression.AndAlso(
                            pred.Body,
                            _currFilter.Body),
                            entityArg);

                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                // An IQueryable result takes the expression. Any other sequence takes a delegate:
                // pred1 when both parts were combined, otherwise pred0.
                if (pred != null)
                {
                    if (res is IQueryable<Post>)
                        res = (res as IQueryable<Post>)
                            .AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 != null ? pred1 : pred0);
                }

                return res;
            }
        }

        #endregion

        #region QueryFromLastEditDate

        /// <summary>
        /// Follows the same pipeline as QueryFromLastActivityDate, but keyed on the nullable
        /// LastEditDate column.
        /// </summary>
        public class QueryFromLastEditDate : QueryProvider
        {
            /// <summary>
            /// keys are sort token names. They are used both as extra ordering and as input to
            /// GenSeqPredicates.
            /// </summary>
            public QueryFromLastEditDate(string[] keys)
            {
                _keys = keys;
            }

            /// <summary>
            /// The copy shares the caller's key array rather than a clone, so changes to its
            /// elements are visible to both providers.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromLastEditDate(_keys)
                {
                    p = p,

                    _keys = _keys,
                };
            }

            /// <summary>
            /// Each call starts again from Source rather than from an earlier result, so the whole
            /// query is rebuilt every time.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> res;

                Func<Post, bool> pred0 = null;

                Expression<Func<Post, bool>> pred;

                ParameterExpression entityArg;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderBy((Expression<Func<Post, System.Nullable<DateTime>>>)(d => d.LastEditDate));
                    else
                        res = Source.OrderBy(d => d.LastEditDate);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderByDescending((Expression<Func<Post, System.Nullable<DateTime>>>)(d => d.LastEditDate));
                    else
                        res = Source.OrderByDescending(d => d.LastEditDate);
                }

                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<Post>(ref res, out suc);

                    if (!suc)
                        return null;
                }

                // keyTokens is a deferred query over Sorter.ThenBys and is only evaluated when the
                // loop below runs.
                if (_keys != null && _keys.Length > 0)
                {
                    var keyTokens = (from d in Sorter.ThenBys where _keys.Contains(d.Name) select d);

                    var tfp = Sorter.ForwardPath;

                    foreach (var currToken in keyTokens)
                    {
                        if (currToken.IsEntityAccess) continue;

                        if (currToken.PrevBy != null)
                        {
                            if (currToken.PrevBy.IsEntityAccess) continue;
                        }

                        var doBreak = false;

                        // ForwardPath is scanned by name. A single match is enough to skip the
                        // token.
                        foreach (var fpToken in tfp)
                        {
                            if (fpToken.Name == currToken.Name)
                            {
                                doBreak = true;

                                break;
                            }
                        }

                        if (doBreak) continue;

                        currToken.CurrDir = Sorter.CurrDir;

                        SortNode addedToNode;

                        currToken.Node.Append<Post>(ref res, Sorter.Ascending, 
                            out addedToNode, out suc);

                        if (!suc)
                            return null;
                    }
                }

                pred = null;

                pred0 = null;

                Func<Post, bool> pred1 = null;

                // The parameter comes from the stored filter when one exists, so the combined
                // lambda ends up with exactly one parameter.
                if (_currFilter != null)
                {
                    entityArg = _currFilter.Parameters[0];
                }
                else
                {
                    if (curr_lambda_para == null)
                    {
                        curr_lambda_para =
                            Expression.Parameter(typeof(Post), "d");
                    }

                    entityArg = curr_lambda_para;
                }

                // A failure here returns null before any Where is added, even though the ordering
                // above has already been built.
                GenSeqPredicates(cntx, lastItem, _keys, entityArg, out pred, out pred0, out suc);

                if (!suc)
                    return null;

                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, bool>>(
                            Expression.AndAlso(
                            pred.Body,
                            _currFilter.Body),
                            entityArg);

                        // pred1 captures pred0 and _currFilter0 and calls both for each item, and
                        // _currFilter0 is only called when pred0 returns true.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (pred != null)
                {
                    if (res is IQueryable<Post>)
                        res = (res as IQueryable<Post>)
                            .AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 != null ? pred1 : pred0);
                }

                return res;
            }
        }

        #endregion

        #region QueryFromScore

        /// <summary>
        /// Orders by the nullable int Score column. In memory, ascending order puts null scores
        /// before any number.
        /// </summary>
        public class QueryFromScore : QueryProvider
        {
            public QueryFromScore(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromScore(_keys)
                {
                    p = p,

                    _keys = _keys,
                };
            }

            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> res;

                Func<Post, bool> pred0 = null;

                Expression<Func<Post, bool>> pred;

                ParameterExpression entityArg;

                // Sorter.Ascending selects OrderBy or OrderByDescending. For example, scores 3,
                // null and 7 come out in memory as 7, 3, null when descending.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderBy((Expression<Func<Post, System.Nullable<int>>>)(d => d.Score));
                    else
                        res = Source.OrderBy(d => d.Score);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderByDescending((Expression<Func<Post, System.Nullable<int>>>)(d => d.Score));
                    else
                        res = Source.OrderByDescending(d => d.Score);
                }

                // The then-by update runs before the key tokens, so it comes ahead of them in the
                // ordering.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<Post>(ref res, out suc);

                    if (!suc)
                        return null;
                }

                if (_keys != null && _keys.Length > 0)
                {
                    var keyTokens = (from d in Sorter.ThenBys where _keys.Contains(d.Name) select d);

                    var tfp = Sorter.ForwardPath;

                    foreach (var currToken in keyTokens)
                    {
                        // Entity-access tokens are never appended here, even when their name is
                        // listed in _keys.
                        if (currToken.IsEntityAccess) continue;

                        if (currToken.PrevBy != null)
                        {
                            if (currToken.PrevBy.IsEntityAccess) continue;
                        }

                        var doBreak = false;

                        foreach (var fpToken in tfp)
                        {
                            if (fpToken.Name == currToken.Name)
                            {
                                doBreak = true;

                                break;
                            }
                        }

                        if (doBreak) continue;

                        currToken.CurrDir = Sorter.CurrDir;

                        SortNode addedToNode;

                        currToken.Node.Append<Post>(ref res, Sorter.Ascending, 
                            out addedToNode, out suc);

                        if (!suc)
                            return null;
                    }
                }

                pred = null;

                pred0 = null;

                Func<Post, bool> pred1 = null;

                // When a filter is stored, its parameter is used instead of curr_lambda_para.
                if (_currFilter != null)
                {
                    entityArg = _currFilter.Parameters[0];
                }
                else
                {
                    if (curr_lambda_para == null)
                    {
                        curr_lambda_para =
                            Expression.Parameter(typeof(Post), "d");
                    }

                    entityArg = curr_lambda_para;
                }

                GenSeqPredicates(cntx, lastItem, _keys, entityArg, out pred, out pred0, out suc);

                if (!suc)
                    return null;

                // The expression form and the delegate form are combined in the same order, with
                // the new predicate first and the stored filter second.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, bool>>(
                            Expression.AndAlso(
                            pred.Body,
                            _currFilter.Body),
                            entityArg);

                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                // With no predicate and no filter, res is returned with only its ordering applied.
                if (pred != null)
                {
                    if (res is IQueryable<Post>)
                        res = (res as IQueryable<Post>)
                            .AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 != null ? pred1 : pred0);
                }

                return res;
            }
        }

        #endregion

        #region QueryFromViewCount

        /// <summary>
        /// Orders by the nullable int ViewCount column and otherwise matches the Score provider
        /// step for step.
        /// </summary>
        public class QueryFromViewCount : QueryProvider
        {
            public QueryFromViewCount(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromViewCount(_keys)
                {
                    p = p,

                    _keys = _keys,
                };
            }

            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> res;

                Func<Post, bool> pred0 = null;

                Expression<Func<Post, bool>> pred;

                ParameterExpression entityArg;

                // For example, counts 10, null and 2 ascending give null, 2, 10 when ordered in
                // memory.
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderBy((Expression<Func<Post, System.Nullable<int>>>)(d => d.ViewCount));
                    else
                        res = Source.OrderBy(d => d.ViewCount);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable().OrderByDescending((Expression<Func<Post, System.Nullable<int>>>)(d => d.ViewCount));
                    else
                        res = Source.OrderByDescending(d => d.ViewCount);
                }

                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery<Post>(ref res, out suc);

                    if (!suc)
                        return null;
                }

                // With _keys null or empty, no extra sort tokens are appended, though
                // GenSeqPredicates still receives the same _keys.
                if (_keys != null && _keys.Length > 0)
                {
                    var keyTokens = (from d in Sorter.ThenBys where _keys.Contains(d.Name) select d);

                    var tfp = Sorter.ForwardPath;

                    foreach (var currToken in keyTokens)
                    {
                        if (currToken.IsEntityAccess) continue;

                        if (currToken.PrevBy != null)
                        {
                            if (currToken.PrevBy.IsEntityAccess) continue;
                        }

                        var doBreak = false;

                        foreach (var fpToken in tfp)
                        {
                            if (fpToken.Name == currToken.Name)
                            {
                                doBreak = true;

                                break;
                            }
                        }

                        if (doBreak) continue;

                        currToken.CurrDir = Sorter.CurrDir;

                        SortNode addedToNode;

                        currToken.Node.Append<Post>(ref res, Sorter.Ascending, 
                            out addedToNode, out suc);

                        if (!suc)
                            return null;
                    }
                }

                pred = null;

                pred0 = null;

                Func<Post, bool> pred1 = null;

                if (_currFilter != null)
                {
                    entityArg = _currFilter.Parameters[0];
                }
                else
                {
                    if (curr_lambda_para == null)
                    {
                        curr_lambda_para =
                            Expression.Parameter(typeof(Post), "d");
                    }

                    entityArg = curr_lambda_para;
                }

                // lastItem is passed straight through; this method itself never reads it.
                GenSeqPredicates(cntx, lastItem, _keys, entityArg, out pred, out pred0, out suc);

                if (!suc)
                    return null;

                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, bool>>(
                            Expression.AndAlso(
                            pred.Body,
                            _currFilter.Body),
                            entityArg);

                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (pred != null)
                {
                    if (res is IQueryable<Post>)
                        res = (res as IQueryable<Post>)
                            .AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 != null ? pred1 : pred0);
                }

                return res;
            }
        }

        #endregion

        #region QueryFromUpperRef

        /// <summary>
        /// Both set type IDs name the post set. This differs from the post type provider below,
        /// whose own set is not its parent set.
        /// </summary>
        public class QueryFromUpperRef : QueryProvider
        {
            public override string SetTypeID
            {
                get { return "PostSetDS"; }
            }

            public override string ParentSetTypeID
            {
                get { return "PostSetDS"; }
            }

            /// <summary>
            /// Takes SortToken objects directly rather than names, and they are stored in _skeys.
            /// </summary>
            public QueryFromUpperRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromUpperRef(_skeys)
                {
                    p = p,

                    _skeys = _skeys,
                };
            }

            /// <summary>
            /// This provider has no sort column of its own. Both branches run the same identity
            /// Select to give a fresh query, and Sorter.Node appends the actual ordering, so the
            /// value of Ascending only matters in that Append call.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> res;

                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable()
                            .Select((Expression<Func<Post, Post>>)(d => d));
                    else
                        res = Source.Select(d => d);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        res = (Source as IQueryable<Post>).AsQueryable()
                            .Select((Expression<Func<Post, Post>>)(d => d));
                    else
                        res = Source.Select(d => d);
                }

                SortNode addedToNode;

                Sorter.Node.Append<Post>(ref res, Sorter.Ascending, out addedToNode, out suc);

                if (!suc)
                    return null;

                // addedToNode is the node that Append reports, and its CurrThenBy, if set, is
                // applied next.
                if (addedToNode.CurrThenBy != null)
                {
                    addedToNode.CurrThenBy.UpdateQuery<Post>(ref res, out suc);

                    if (!suc)
                        return null;
                }

                // Every token in _skeys is appended, without the entity-access and forward-path
                // checks that the column providers apply.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (var currToken in _skeys)
                    {
                        currToken.Node.Append<Post>(ref res, Sorter.Ascending, 
                            out addedToNode, out suc);

                        if (!suc)
                            return null;
                    }
                }

                Expression<Func<Post, bool>> pred = null;

                Func<Post, bool> pred0 = null;

                Func<Post, bool> pred1 = null;

                ParameterExpression entityArg;

                if (_currFilter != null)
                {
                    entityArg = _currFilter.Parameters[0];
                }
                else
                {
                    if (curr_lambda_para == null)
                    {
                        curr_lambda_para =
                            Expression.Parameter(typeof(Post), "d");
                    }

                    entityArg = curr_lambda_para;
                }

                // The names of those same tokens become the key list passed to GenSeqPredicates.
                var usedKeys = new List<string>();

                foreach (var skey in _skeys)
                    usedKeys.Add(skey.Name);

                GenSeqPredicates(cntx, lastItem, usedKeys.ToArray(), 
                    entityArg, out pred, out pred0, out suc);

                if (!suc)
                    return null;

                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, bool>>(
                            Expression.AndAlso(
                            pred.Body,
                            _currFilter.Body),
                            entityArg);

                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                // A queryable result gets the expression; an in-memory result gets pred1 or pred0.
                if (pred != null)
                {
                    if (res is IQueryable<Post>)
                        res = (res as IQueryable<Post>)
                            .AsQueryable().Where(pred);
                    else
                        res = res.Where(pred1 != null ? pred1 : pred0);
                }

                return res;
            }
        }

        #endregion

        #region QueryFromPostTypeRef

        public partial class QueryFromPostTypeRef : QueryProvider
        {
            /// <summary>
            /// SetTypeID names the post type set, while ParentSetTypeID names the post set.
            /// </summary>
            public override string SetTypeID
            {
                get { return "PostTypeSetDS"; }
            }

            public override string ParentSetTypeID
            {
                get { return "PostSetDS"; }
            }

            /// <summary>
            /// Like the post-set provider above, it stores sort tokens rather than key names.
            /// </summary>
            public QueryFromPostTypeRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            /// <summary>
            /// The copy keeps p and the same token array reference.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromPostTypeRef(_skeys)
                {
                    p = p,

                    _skeys = _skeys,
                };
            }
        }

        #endregion
    }
}
