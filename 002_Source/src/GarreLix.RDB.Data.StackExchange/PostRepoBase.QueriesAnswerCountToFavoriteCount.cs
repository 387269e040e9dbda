/*
 * Builds lazily composed queries over Post records for a sorter-driven listing, with each provider
 * class fixed to one Post column as its primary sort key. A GenQuery call takes the provider's
 * Source, orders it by that column in the direction held by Sorter, appends the sorter's current
 * then-by and any then-bys named in _keys, and then filters with predicates built from lastItem
 * and the stored current filter. Every provider keeps two matching forms of each predicate: an
 * expression tree for IQueryable sources and a compiled delegate for in-memory sequences. Every
 * step reports through the out flag suc, and GenQuery returns null as soon as one fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace GarreLix.RDB.Data.StackExchange {
    partial class PostRepoBase {
        public partial class QueryFromAnswerCount : QueryProvider
        {
            /// <summary>
            /// Returns a deferred sequence, so nothing runs against Source until the caller
            /// enumerates it. The order of the steps matters: the primary OrderBy must come first,
            /// because the then-by nodes extend an ordering that already exists, and the Where is
            /// added last, after all sort keys are in place.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                // suc begins as true and is only overwritten by the out parameters of the calls
                // below, so a run in which every step succeeds returns the composed query with suc
                // still true.
                suc = true;
                IEnumerable<Post> temp;
                if (Sorter.Ascending)
                {
                    // The is/as test picks Queryable.OrderBy for IQueryable sources, so the sort
                    // stays in the expression tree for the query provider to translate. Any other
                    // sequence falls through to Enumerable.OrderBy and is sorted in memory.
                    if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderBy(d => d.AnswerCount);
                    else temp = Source.OrderBy(d => d.AnswerCount);
                }
                else if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderByDescending(d => d.AnswerCount);
                else temp = Source.OrderByDescending(d => d.AnswerCount);
                // The sorter's current then-by is applied before the key-driven ones, so its
                // column ranks directly after the primary key in the final ordering.
                if (Sorter.CurrThenBy != null)
                {
                    // UpdateQuery receives temp by ref and may replace it with an extended query.
                    // When it reports failure, the whole method returns null instead of a
                    // half-built query.
                    Sorter.CurrThenBy.Node.UpdateQuery(ref temp, out suc);
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Keeps only the sorter's then-bys whose Name appears in _keys. For example,
                    // with _keys {"Id"} and then-bys named "Id" and "Title", only the "Id" entry
                    // is considered.
                    var inlines = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var path = Sorter.ForwardPath;
                    foreach (var item in inlines)
                    {
                        // Entries that are entity accesses, or that directly follow one through
                        // PrevBy, are never appended here.
                        if (!item.IsEntityAccess && !(item.PrevBy != null && item.PrevBy.IsEntityAccess))
                        {
                            var flag = false;
                            // Linear scan of ForwardPath by name. If the same name is already on
                            // the forward path, the entry is skipped so that a column is not added
                            // to the ordering a second time.
                            foreach (var item0 in path)
                                if (item0.Name == item.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            if (!flag)
                            {
                                // The appended entry takes the sorter's current direction, and
                                // Append is given Sorter.Ascending, so each extra key sorts the
                                // same way as the primary column.
                                item.CurrDir = Sorter.CurrDir;
                                SortNode node;
                                item.Node.Append(ref temp, Sorter.Ascending, out node, out suc);
                                if (!suc) return null;
                            }
                        }
                    }
                }
                Expression<Func<Post, bool>> pred_curr = null;
                Func<Post, bool> pred0 = null;
                Func<Post, bool> pred = null;
                ParameterExpression lambda_para;
                // When a current filter exists, its own parameter is reused. Its Body refers to
                // that exact ParameterExpression, so combining it under a different parameter
                // would leave an unbound variable in the tree.
                if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                else
                {
                    // Otherwise a parameter is created once and cached in curr_lambda_para, and
                    // later calls on the same instance reuse it.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    lambda_para = curr_lambda_para;
                }
                // GenSeqPredicates gets lastItem and _keys and returns both an expression form
                // (pred_curr) and a delegate form (pred0). A failure here also ends the method
                // with null.
                GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out pred_curr, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred_curr != null)
                    {
                        // Both bodies share lambda_para, so AndAlso joins them into one lambda
                        // that the provider can translate as a single condition.
                        pred_curr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(pred_curr.Body, _currFilter.Body), lambda_para);
                        // The delegate twin for in-memory sources calls both predicates,
                        // short-circuiting on the first one that is false.
                        pred = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no generated predicate, the stored filter is used as is, in both
                        // its expression and delegate forms.
                        pred_curr = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // Filtering happens only when an expression predicate exists. An IQueryable gets
                // the expression tree; otherwise the delegate is used, with pred taking precedence
                // over pred0. When no current filter exists, pred stays null, so pred0 runs alone.
                if (pred_curr != null) temp = temp is IQueryable<Post> ? (temp as IQueryable<Post>).Where(pred_curr) : temp.Where(pred ?? pred0);
                return temp;
            }
        }
        /// <summary>
        /// Same pipeline as the answer-count provider, with ClosedDate as the primary sort key.
        /// </summary>
        public class QueryFromClosedDate : QueryProvider
        {
            /// <summary>
            /// Stores keys as given. A null or empty array is accepted, because GenQuery then skips
            /// the key-driven then-bys entirely.
            /// </summary>
            public QueryFromClosedDate(string[] keys) : base()
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy starts from a fresh base() and carries over only p and _keys. The keys
            /// array reference is shared, not cloned, and the object initializer assigns _keys
            /// again after the constructor has set it.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromClosedDate(_keys) { p = p, _keys = _keys };
            }
            /// <summary>
            /// Each call rebuilds the whole query from Source, so repeated calls with different
            /// lastItem values do not stack on each other's filters.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> temp;
                if (Sorter.Ascending)
                {
                    // Descending order is chosen whenever Sorter.Ascending is false, and there is
                    // no third state.
                    if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderBy(d => d.ClosedDate);
                    else temp = Source.OrderBy(d => d.ClosedDate);
                }
                else if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderByDescending(d => d.ClosedDate);
                else temp = Source.OrderByDescending(d => d.ClosedDate);
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref temp, out suc);
                    // A false suc from the then-by update aborts the call, and the null result
                    // tells the caller to check suc.
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Matching is by exact string equality of Name against the keys, through
                    // Contains.
                    var inlines = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var path = Sorter.ForwardPath;
                    foreach (var item in inlines)
                    {
                        if (!item.IsEntityAccess && !(item.PrevBy != null && item.PrevBy.IsEntityAccess))
                        {
                            var flag = false;
                            foreach (var item0 in path)
                                if (item0.Name == item.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            if (!flag)
                            {
                                item.CurrDir = Sorter.CurrDir;
                                SortNode node;
                                // Append may replace temp with the extended ordering through its
                                // ref parameter.
                                item.Node.Append(ref temp, Sorter.Ascending, out node, out suc);
                                if (!suc) return null;
                            }
                        }
                    }
                }
                Expression<Func<Post, bool>> pred_curr = null;
                Func<Post, bool> pred0 = null;
                Func<Post, bool> pred = null;
                ParameterExpression lambda_para;
                if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    lambda_para = curr_lambda_para;
                }
                // The predicate generator always receives this provider's _keys, so the filter and
                // the inline then-bys work from the same key list.
                GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out pred_curr, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred_curr != null)
                    {
                        // The combined expression is rebuilt on every call. _currFilter itself is
                        // not changed.
                        pred_curr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(pred_curr.Body, _currFilter.Body), lambda_para);
                        pred = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred_curr = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // For example, with a current filter and a generated predicate, an in-memory
                // source runs pred, which checks pred0 first and then _currFilter0.
                if (pred_curr != null) temp = temp is IQueryable<Post> ? (temp as IQueryable<Post>).Where(pred_curr) : temp.Where(pred ?? pred0);
                return temp;
            }
        }
        /// <summary>
        /// Same pipeline again, ordered primarily by CommentCount.
        /// </summary>
        public class QueryFromCommentCount : QueryProvider
        {
            /// <summary>
            /// Keys are kept by reference. Changing the caller's array later changes what GenQuery
            /// matches.
            /// </summary>
            public QueryFromCommentCount(string[] keys) : base()
            {
                _keys = keys;
            }
            /// <summary>
            /// Produces a new instance of the same type, so a copy keeps the CommentCount primary
            /// key.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromCommentCount(_keys) { p = p, _keys = _keys };
            }
            /// <summary>
            /// Returns null with suc false on any failed step, and otherwise the ordered,
            /// optionally filtered query.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> temp;
                if (Sorter.Ascending)
                {
                    // The lambda compiles to an expression tree on the Queryable path and to a
                    // delegate on the Enumerable path.
                    if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderBy(d => d.CommentCount);
                    else temp = Source.OrderBy(d => d.CommentCount);
                }
                else if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderByDescending(d => d.CommentCount);
                else temp = Source.OrderByDescending(d => d.CommentCount);
                // Without a current then-by, ordering goes straight on to the key-driven extras.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref temp, out suc);
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Where here is deferred, so the then-by list is filtered while the foreach
                    // below runs.
                    var inlines = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var path = Sorter.ForwardPath;
                    foreach (var item in inlines)
                    {
                        // An entry whose predecessor is an entity access is skipped even when the
                        // entry itself is not one.
                        if (!item.IsEntityAccess && !(item.PrevBy != null && item.PrevBy.IsEntityAccess))
                        {
                            var flag = false;
                            foreach (var item0 in path)
                                if (item0.Name == item.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            if (!flag)
                            {
                                // The direction is written onto the shared then-by entry itself,
                                // so it stays on that entry after the call.
                                item.CurrDir = Sorter.CurrDir;
                                SortNode node;
                                item.Node.Append(ref temp, Sorter.Ascending, out node, out suc);
                                if (!suc) return null;
                            }
                        }
                    }
                }
                Expression<Func<Post, bool>> pred_curr = null;
                Func<Post, bool> pred0 = null;
                Func<Post, bool> pred = null;
                ParameterExpression lambda_para;
                // The choice of parameter has to be made before GenSeqPredicates, because the
                // generated expression is built on lambda_para.
                if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    lambda_para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out pred_curr, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred_curr != null)
                    {
                        // AndAlso places the generated condition first and the stored filter
                        // second.
                        pred_curr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(pred_curr.Body, _currFilter.Body), lambda_para);
                        pred = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred_curr = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // An empty result is still a valid query. Only a failed step yields null.
                if (pred_curr != null) temp = temp is IQueryable<Post> ? (temp as IQueryable<Post>).Where(pred_curr) : temp.Where(pred ?? pred0);
                return temp;
            }
        }
        /// <summary>
        /// Same pipeline with CommunityOwnedDate as the primary sort key.
        /// </summary>
        public class QueryFromCommunityOwnedDate : QueryProvider
        {
            /// <summary>
            /// Keys may be null, and both GenQuery and the predicate generator receive them
            /// unchanged.
            /// </summary>
            public QueryFromCommunityOwnedDate(string[] keys) : base()
            {
                _keys = keys;
            }
            /// <summary>
            /// Copies p and the same keys array into a new CommunityOwnedDate provider.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromCommunityOwnedDate(_keys) { p = p, _keys = _keys };
            }
            /// <summary>
            /// Depends on Sorter and Source being set before the call, since both are read without
            /// null checks.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> temp;
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderBy(d => d.CommunityOwnedDate);
                    else temp = Source.OrderBy(d => d.CommunityOwnedDate);
                }
                else if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderByDescending(d => d.CommunityOwnedDate);
                else temp = Source.OrderByDescending(d => d.CommunityOwnedDate);
                if (Sorter.CurrThenBy != null)
                {
                    // The then-by node extends the ordering already in temp instead of starting a
                    // new one.
                    Sorter.CurrThenBy.Node.UpdateQuery(ref temp, out suc);
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // Only then-bys named in _keys take part.
                    var inlines = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var path = Sorter.ForwardPath;
                    foreach (var item in inlines)
                    {
                        if (!item.IsEntityAccess && !(item.PrevBy != null && item.PrevBy.IsEntityAccess))
                        {
                            var flag = false;
                            foreach (var item0 in path)
                                if (item0.Name == item.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            if (!flag)
                            {
                                // Any entry that passes both checks ends up with the same
                                // direction as the primary column.
                                item.CurrDir = Sorter.CurrDir;
                                SortNode node;
                                item.Node.Append(ref temp, Sorter.Ascending, out node, out suc);
                                if (!suc) return null;
                            }
                        }
                    }
                }
                Expression<Func<Post, bool>> pred_curr = null;
                Func<Post, bool> pred0 = null;
                Func<Post, bool> pred = null;
                ParameterExpression lambda_para;
                if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                else
                {
                    // The cached parameter is named "d", matching the lambdas used for ordering,
                    // and is created only when no current filter supplies one.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    lambda_para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out pred_curr, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred_curr != null)
                    {
                        // The shared lambda_para keeps both bodies bound to one parameter.
                        pred_curr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(pred_curr.Body, _currFilter.Body), lambda_para);
                        pred = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        pred_curr = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // The final Where is the last operator added, after every ordering step.
                if (pred_curr != null) temp = temp is IQueryable<Post> ? (temp as IQueryable<Post>).Where(pred_curr) : temp.Where(pred ?? pred0);
                return temp;
            }
        }
        /// <summary>
        /// Same pipeline, ordered primarily by FavoriteCount.
        /// </summary>
        public class QueryFromFavoriteCount : QueryProvider
        {
            /// <summary>
            /// Stores keys for the then-by matching and the predicate generation in GenQuery.
            /// </summary>
            public QueryFromFavoriteCount(string[] keys) : base()
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy uses the same keys and p, so its GenQuery builds the same ordering from its
            /// own Source.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromFavoriteCount(_keys) { p = p, _keys = _keys };
            }
            /// <summary>
            /// The steps match the other providers, with only the primary ordering column
            /// differing.
            /// </summary>
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> temp;
                if (Sorter.Ascending)
                {
                    // An IQueryable source keeps FavoriteCount ordering in the translated query.
                    if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderBy(d => d.FavoriteCount);
                    else temp = Source.OrderBy(d => d.FavoriteCount);
                }
                else if (Source is IQueryable<Post>) temp = (Source as IQueryable<Post>).OrderByDescending(d => d.FavoriteCount);
                else temp = Source.OrderByDescending(d => d.FavoriteCount);
                if (Sorter.CurrThenBy != null)
                {
                    // A failed update returns null before any key-driven then-by is appended.
                    Sorter.CurrThenBy.Node.UpdateQuery(ref temp, out suc);
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    // For example, with _keys null, this block is skipped and only the primary and
                    // current then-by orderings apply.
                    var inlines = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var path = Sorter.ForwardPath;
                    foreach (var item in inlines)
                    {
                        if (!item.IsEntityAccess && !(item.PrevBy != null && item.PrevBy.IsEntityAccess))
                        {
                            var flag = false;
                            // The first name match sets flag and stops the scan.
                            foreach (var item0 in path)
                                if (item0.Name == item.Name)
                                {
                                    flag = true;
                                    break;
                                }
                            if (!flag)
                            {
                                item.CurrDir = Sorter.CurrDir;
                                SortNode node;
                                // Append's out node is a fresh declaration for each appended
                                // entry.
                                item.Node.Append(ref temp, Sorter.Ascending, out node, out suc);
                                if (!suc) return null;
                            }
                        }
                    }
                }
                Expression<Func<Post, bool>> pred_curr = null;
                Func<Post, bool> pred0 = null;
                Func<Post, bool> pred = null;
                ParameterExpression lambda_para;
                if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                else
                {
                    // A parameter is created only if none is cached yet.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    lambda_para = curr_lambda_para;
                }
                // GenSeqPredicates must succeed before any filter is combined.
                GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out pred_curr, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred_curr != null)
                    {
                        pred_curr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(pred_curr.Body, _currFilter.Body), lambda_para);
                        // This delegate is used only on the in-memory path.
                        pred = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // Without a generated predicate, only the stored filter applies.
                        pred_curr = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // When neither predicate exists, temp is returned ordered but unfiltered.
                if (pred_curr != null) temp = temp is IQueryable<Post> ? (temp as IQueryable<Post>).Where(pred_curr) : temp.Where(pred ?? pred0);
                return temp;
            }
        }
        public partial class QueryFromLastActivityDate : QueryProvider
        {
            /// <summary>
            /// Stores the keys array as given for LastActivityDate queries.
            /// </summary>
            public QueryFromLastActivityDate(string[] keys) : base()
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy carries over p and _keys into a new LastActivityDate provider and shares
            /// the keys array.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromLastActivityDate(_keys) { p = p, _keys = _keys };
            }
        }
    }
}
