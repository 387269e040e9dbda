/*
 * Builds per-column query generators for Post rows, each nested in PostRepoBase and derived from
 * QueryProvider. Every full GenQuery here orders Source by one Post property in the direction
 * Sorter.Ascending gives. It then lets the sorter's current then-by node refine the ordering and
 * appends further then-by sorts named in the keys. Finally it filters with predicates from
 * GenSeqPredicates joined to the current filter. Each step keeps an IQueryable source queryable so
 * the expression tree reaches the provider, while a plain enumerable is handled with compiled
 * delegates. A false suc from any step makes GenQuery return null at once.
 */
namespace GarreLix.RDB.Data.StackExchange
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    public abstract partial class PostRepoBase : IJointSet
    {
        public partial class QueryFromPostTypeId : QueryProvider
        {
            /// <summary>
            /// Keeps the key names; a null or empty array skips the then-by appending in GenQuery
            /// but is still handed to GenSeqPredicates.
            /// </summary>
            public QueryFromPostTypeId(String[] keys)
            {
                _keys = keys; 
            }

            /// <summary>
            /// Clones this generator; the copy gets the same key array reference, not a new array,
            /// and the same p value, so changes to the array's elements show in both.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromPostTypeId(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }

            /// <summary>
            /// Returns the ordered and filtered sequence, or null with suc false when a sort node
            /// or predicate build fails; cntx and lastItem are only passed on to GenSeqPredicates.
            /// </summary>
            public override IEnumerable<Post> GenQuery(
                CallContext cntx, Post lastItem, out Boolean suc)
            {
                // Starts true so the check below passes when there is no current then-by node to
                // report a result.
                suc = true;
                IEnumerable<Post> q;
                // PostTypeId is the primary sort key; an IQueryable source goes through
                // Queryable.OrderBy so the lambda stays an expression tree, otherwise
                // Enumerable.OrderBy runs in memory.
                if (Sorter.Ascending)
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderBy(d => d.PostTypeId) :
                        Source.OrderBy(d => d.PostTypeId);
                else
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderByDescending(d => d.PostTypeId) :
                        Source.OrderByDescending(d => d.PostTypeId);
                // The current then-by node gets q by ref and may replace it, so its ordering is
                // layered onto the PostTypeId sort.
                if (Sorter.CurrThenBy != null)
                    Sorter.CurrThenBy.Node.UpdateQuery(ref q, out suc);
                if (!suc) return null;
                // Appends secondary sorts for requested keys that the sorter's forward path does
                // not already hold. Example: keys {A, B}, ThenBys A, B, C and ForwardPath holding
                // B gives one appended sort, on A; C is skipped because it is not a key.
                if (_keys != null && _keys.Length > 0)
                {
                    var ttb = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var pt = Sorter.ForwardPath;
                    // Then-bys that are entity accesses, or that directly follow one, are left out
                    // here.
                    foreach (var e in ttb)
                        if (!e.IsEntityAccess)
                            if (e.PrevBy == null || !e.PrevBy.IsEntityAccess)
                            {
                                var r = false;
                                // Linear scan by name; a then-by already on the forward path is
                                // not appended, so the same name is not sorted twice.
                                foreach (var y in pt) if (y.Name == e.Name) { r = true; break; }
                                if (!r)
                                {
                                    // Sets the then-by's direction to the sorter's current
                                    // direction before Append uses Sorter.Ascending.
                                    e.CurrDir = Sorter.CurrDir;
                                    e.Node.Append<Post>(ref q, Sorter.Ascending, out SortNode node,
                                        out suc);
                                    // The returned SortNode is unused; a failed append aborts the
                                    // whole query.
                                    if (!suc) return null;
                                }
                            }
                }
                // pred is the expression form for IQueryable sources, pred0 the delegate form for
                // in-memory ones, and pred1 the delegate used when both a sequence predicate and
                // the current filter apply.
                Expression<Func<Post, Boolean>> pred = null;
                Func<Post, Boolean> pred0 = null;
                Func<Post, Boolean> pred1 = null;
                ParameterExpression iqParam;
                // Predicates must use the current filter's own parameter object; otherwise the
                // AndAlso below would join bodies bound to two different parameters and the
                // combined lambda would not bind. Without a filter, curr_lambda_para is created
                // once and reused on later calls.
                if (_currFilter != null)
                    iqParam = _currFilter.Parameters[0];  
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    iqParam = curr_lambda_para;
                }
                // Gets the expression and delegate predicates for this key set, parameter and last
                // item; suc false ends the query.
                GenSeqPredicates(cntx, lastItem, _keys, iqParam, out pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, Boolean>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body),
                            iqParam);
                        // The delegate captures pred0 and _currFilter0 and tests both per row with
                        // short-circuit &&, so the filter runs only on rows the sequence predicate
                        // accepts.
                        pred1 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no sequence predicate, the current filter alone is used in both
                        // forms.
                        pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                // When neither a sequence predicate nor a current filter exists, q is returned
                // only ordered.
                if (pred != null)
                {
                    if (q is IQueryable<Post>)
                        q = q.AsQueryable().Where(pred);
                    else
                        q = q.Where(pred1 ?? pred0);
                }
                return q;
            }
        }

        /// <summary>
        /// Same pipeline as the PostTypeId generator, with LastEditorUserId as the primary sort
        /// key.
        /// </summary>
        public class QueryFromLastEditorUserId : QueryProvider
        {
            public QueryFromLastEditorUserId(String[] keys)
            {
                _keys = keys; 
            }

            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromLastEditorUserId(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }

            /// <summary>
            /// Orders by LastEditorUserId, applies the current then-by and the key then-bys, then
            /// filters; any failed step returns null with suc false.
            /// </summary>
            public override IEnumerable<Post> GenQuery(
                CallContext cntx, Post lastItem, out Boolean suc)
            {
                suc = true;
                IEnumerable<Post> q;
                if (Sorter.Ascending)
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderBy(d => d.LastEditorUserId) :
                        Source.OrderBy(d => d.LastEditorUserId);
                else
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderByDescending(d => d.LastEditorUserId) :
                        Source.OrderByDescending(d => d.LastEditorUserId);
                if (Sorter.CurrThenBy != null)
                    Sorter.CurrThenBy.Node.UpdateQuery(ref q, out suc);
                if (!suc) return null;
                if (_keys != null && _keys.Length > 0)
                {
                    // Then-bys named in _keys, in Sorter.ThenBys order; the query is lazy and is
                    // evaluated by the loop below.
                    var ttb = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var pt = Sorter.ForwardPath;
                    foreach (var e in ttb)
                        if (!e.IsEntityAccess)
                            if (e.PrevBy == null || !e.PrevBy.IsEntityAccess)
                            {
                                var r = false;
                                foreach (var y in pt) if (y.Name == e.Name) { r = true; break; }
                                if (!r)
                                {
                                    e.CurrDir = Sorter.CurrDir;
                                    e.Node.Append<Post>(ref q, Sorter.Ascending, out SortNode node,
                                        out suc);
                                    if (!suc) return null;
                                }
                            }
                }
                Expression<Func<Post, Boolean>> pred = null;
                Func<Post, Boolean> pred0 = null;
                Func<Post, Boolean> pred1 = null;
                ParameterExpression iqParam;
                // Taking the filter's parameter keeps the combined lambda bound to a single
                // parameter.
                if (_currFilter != null)
                    iqParam = _currFilter.Parameters[0];  
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    iqParam = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, iqParam, out pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, Boolean>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body),
                            iqParam);
                        // Used only for an in-memory source; an IQueryable source gets the
                        // combined expression instead.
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
                    // The test is on q, not Source, so it reflects what the sort steps actually
                    // produced.
                    if (q is IQueryable<Post>)
                        q = q.AsQueryable().Where(pred);
                    else
                        q = q.Where(pred1 ?? pred0);
                }
                return q;
            }
        }

        /// <summary>
        /// Generator whose primary sort key is OwnerUserId; otherwise it mirrors the other
        /// generators here.
        /// </summary>
        public class QueryFromOwnerUserId : QueryProvider
        {
            public QueryFromOwnerUserId(String[] keys)
            {
                _keys = keys; 
            }

            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromOwnerUserId(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }

            /// <summary>
            /// Example: with Sorter.Ascending false and a plain List source, q becomes
            /// Enumerable.OrderByDescending over OwnerUserId before any then-by or filter step.
            /// </summary>
            public override IEnumerable<Post> GenQuery(
                CallContext cntx, Post lastItem, out Boolean suc)
            {
                suc = true;
                IEnumerable<Post> q;
                if (Sorter.Ascending)
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderBy(d => d.OwnerUserId) :
                        Source.OrderBy(d => d.OwnerUserId);
                else
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderByDescending(d => d.OwnerUserId) :
                        Source.OrderByDescending(d => d.OwnerUserId);
                if (Sorter.CurrThenBy != null)
                    Sorter.CurrThenBy.Node.UpdateQuery(ref q, out suc);
                // Stops before appending or filtering if the current then-by node failed.
                if (!suc) return null;
                if (_keys != null && _keys.Length > 0)
                {
                    var ttb = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var pt = Sorter.ForwardPath;
                    foreach (var e in ttb)
                        if (!e.IsEntityAccess)
                            if (e.PrevBy == null || !e.PrevBy.IsEntityAccess)
                            {
                                var r = false;
                                foreach (var y in pt) if (y.Name == e.Name) { r = true; break; }
                                if (!r)
                                {
                                    // The direction is copied onto each appended then-by, so every
                                    // one follows the sorter's current direction.
                                    e.CurrDir = Sorter.CurrDir;
                                    e.Node.Append<Post>(ref q, Sorter.Ascending, out SortNode node,
                                        out suc);
                                    if (!suc) return null;
                                }
                            }
                }
                Expression<Func<Post, Boolean>> pred = null;
                Func<Post, Boolean> pred0 = null;
                Func<Post, Boolean> pred1 = null;
                ParameterExpression iqParam;
                if (_currFilter != null)
                    iqParam = _currFilter.Parameters[0];  
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    iqParam = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, iqParam, out pred, out pred0, out suc);
                if (!suc) return null;
                // Filter combination: both present gives AndAlso of the two; only the filter gives
                // the filter; only the sequence predicate leaves it unchanged.
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, Boolean>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body),
                            iqParam);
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
                    if (q is IQueryable<Post>)
                        q = q.AsQueryable().Where(pred);
                    else
                        q = q.Where(pred1 ?? pred0);
                }
                return q;
            }
        }

        /// <summary>
        /// Generator sorting primarily by ParentId.
        /// </summary>
        public class QueryFromParentId : QueryProvider
        {
            public QueryFromParentId(String[] keys)
            {
                _keys = keys; 
            }

            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromParentId(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }

            /// <summary>
            /// Builds the ParentId-ordered, filtered query through the same steps and failure
            /// returns as the generators above.
            /// </summary>
            public override IEnumerable<Post> GenQuery(
                CallContext cntx, Post lastItem, out Boolean suc)
            {
                suc = true;
                IEnumerable<Post> q;
                if (Sorter.Ascending)
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderBy(d => d.ParentId) :
                        Source.OrderBy(d => d.ParentId);
                else
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderByDescending(d => d.ParentId) :
                        Source.OrderByDescending(d => d.ParentId);
                if (Sorter.CurrThenBy != null)
                    Sorter.CurrThenBy.Node.UpdateQuery(ref q, out suc);
                if (!suc) return null;
                if (_keys != null && _keys.Length > 0)
                {
                    var ttb = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var pt = Sorter.ForwardPath;
                    foreach (var e in ttb)
                        if (!e.IsEntityAccess)
                            if (e.PrevBy == null || !e.PrevBy.IsEntityAccess)
                            {
                                var r = false;
                                // Names are compared with ==, so matching is ordinal and
                                // case-sensitive.
                                foreach (var y in pt) if (y.Name == e.Name) { r = true; break; }
                                if (!r)
                                {
                                    e.CurrDir = Sorter.CurrDir;
                                    e.Node.Append<Post>(ref q, Sorter.Ascending, out SortNode node,
                                        out suc);
                                    if (!suc) return null;
                                }
                            }
                }
                Expression<Func<Post, Boolean>> pred = null;
                Func<Post, Boolean> pred0 = null;
                Func<Post, Boolean> pred1 = null;
                ParameterExpression iqParam;
                if (_currFilter != null)
                    iqParam = _currFilter.Parameters[0];  
                else
                {
                    // The cached parameter is typed Post and named d; it is created only on the
                    // first call that has no current filter.
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    iqParam = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, iqParam, out pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, Boolean>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body),
                            iqParam);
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
                    // pred1 exists only when both a sequence predicate and a current filter were
                    // found; otherwise pred0 holds the single delegate.
                    if (q is IQueryable<Post>)
                        q = q.AsQueryable().Where(pred);
                    else
                        q = q.Where(pred1 ?? pred0);
                }
                return q;
            }
        }

        /// <summary>
        /// Generator sorting primarily by LastEditorDisplayName, a string key.
        /// </summary>
        public class QueryFromLastEditorDisplayName : QueryProvider
        {
            public QueryFromLastEditorDisplayName(String[] keys)
            {
                _keys = keys; 
            }

            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromLastEditorDisplayName(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }

            public override IEnumerable<Post> GenQuery(
                CallContext cntx, Post lastItem, out Boolean suc)
            {
                suc = true;
                IEnumerable<Post> q;
                // In memory, OrderBy on strings uses the default string comparer; a queryable
                // provider applies its own ordering rules.
                if (Sorter.Ascending)
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderBy(d => d.LastEditorDisplayName) :
                        Source.OrderBy(d => d.LastEditorDisplayName);
                else
                    q = Source is IQueryable<Post> ?
                        (IEnumerable<Post>)Source.AsQueryable().OrderByDescending(d => d.LastEditorDisplayName) :
                        Source.OrderByDescending(d => d.LastEditorDisplayName);
                if (Sorter.CurrThenBy != null)
                    Sorter.CurrThenBy.Node.UpdateQuery(ref q, out suc);
                if (!suc) return null;
                if (_keys != null && _keys.Length > 0)
                {
                    var ttb = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var pt = Sorter.ForwardPath;
                    foreach (var e in ttb)
                        if (!e.IsEntityAccess)
                            if (e.PrevBy == null || !e.PrevBy.IsEntityAccess)
                            {
                                var r = false;
                                foreach (var y in pt) if (y.Name == e.Name) { r = true; break; }
                                if (!r)
                                {
                                    e.CurrDir = Sorter.CurrDir;
                                    e.Node.Append<Post>(ref q, Sorter.Ascending, out SortNode node,
                                        out suc);
                                    if (!suc) return null;
                                }
                            }
                }
                Expression<Func<Post, Boolean>> pred = null;
                Func<Post, Boolean> pred0 = null;
                Func<Post, Boolean> pred1 = null;
                ParameterExpression iqParam;
                if (_currFilter != null)
                    iqParam = _currFilter.Parameters[0];  
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                    iqParam = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, iqParam, out pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (pred != null)
                    {
                        pred = Expression.Lambda<Func<Post, Boolean>>(
                            Expression.AndAlso(pred.Body, _currFilter.Body),
                            iqParam);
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
                    if (q is IQueryable<Post>)
                        q = q.AsQueryable().Where(pred);
                    else
                        q = q.Where(pred1 ?? pred0);
                }
                // The sequence is lazy; nothing runs against Source until the caller enumerates
                // it.
                return q;
            }
        }

        public partial class QueryFromOwnerDisplayName : QueryProvider
        {
            /// <summary>
            /// Stores the key names for the OwnerDisplayName generator.
            /// </summary>
            public QueryFromOwnerDisplayName(String[] keys)
            {
                _keys = keys; 
            }

            /// <summary>
            /// The copy shares the _keys array and p with this instance.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return
                    new QueryFromOwnerDisplayName(_keys)
                    {
                        p = this.p, 
                        _keys = _keys 
                    };
            }
        }
    }
}
