/*
 * Builds queries over User entities for a repository. The nested QueryProvider supplies
 * RepoSqlQuery, which turns the sorter and filters into a SqlQueryExpr. Each QueryFrom* subclass
 * builds the same query as a LINQ sequence ordered by one User property. Both paths follow the
 * same order: resolve the key names, emit the primary sort, then the extra sorters named in _keys,
 * then get a predicate from GenSeqPredicates using the last item and AND it with the current
 * filter. The static fields are shared by every provider instance and subclass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Entity repository base generated from object User
    /// </summary>
    public abstract partial class UserRepoBase : IJointSet
    {
        #region entity query provider classes
        public abstract partial class QueryProvider : QueryProviderBase
        {
            /// <summary>
            /// One UserFilter instance, typed as IExpressionNode and shared statically by all
            /// providers.
            /// </summary>
            private static IExpressionNode _nullExprKey = new UserFilter();
            /// <summary>
            /// Static, so a single dictionary from expression node to ArrayList is shared by every
            /// provider instance and subclass for the life of the process.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            /// <summary>
            /// Static map from a string key to an ArrayList, shared the same way as Predicates.
            /// </summary>
            protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();
            /// <summary>
            /// Expression form of a User predicate, null until assigned; BuildinFilter0 below is
            /// its delegate counterpart.
            /// </summary>
            protected static System.Linq.Expressions.Expression<Func<User, bool>> BuildinFilter = null;
            /// <summary>
            /// Delegate form paired with BuildinFilter, for sequences that are not IQueryable.
            /// </summary>
            protected static System.Func<User, bool> BuildinFilter0 = null;
            /// <summary>
            /// Writes the ORDER BY and WHERE parts into a new SqlQueryExpr and collects the needed
            /// joins in the joins tree. Returns null with suc false when GenSeqPredicates fails.
            /// Otherwise suc stays true and the expression is returned even if no filter text was
            /// added.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, UserRepoBase repo, IRepoSpecs rspecs, User lastItem, out bool suc, out SetRefTree joins)
            {
                // Fills _keys from _skeys only once, and only when _keys is still null. For
                // example, _skeys with names Id and DisplayName give _keys = ["Id","DisplayName"].
                // An explicitly set _keys array takes priority and _skeys is then ignored.
                if (_keys == null && _skeys != null)
                {
                    var kl = new List<string>();
                    foreach (var k in _skeys)
                    {
                        kl.Add(k.Name);
                    }
                    _keys = kl.ToArray();
                }

                // Starts as success so only the GenSeqPredicates step below can report failure.
                suc = true;
                var expr = new SqlQueryExpr();

                // A single join tree is passed to every ToSql call below, so the sorters and all
                // filter parts add their joins to the same set.
                joins = new SetRefTree();

                // The primary sorter writes first, so any extra key sorters emitted below come
                // after it in the ordering.
                Sorter.ToSql(cntx, rspecs, expr, joins);
                if (_keys != null && _keys.Length > 0)
                {
                    // Picks the ThenBys entries whose Name appears in _keys, in ThenBys order. The
                    // query is deferred and runs when the foreach starts.
                    var forth_sorters = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var forward_paths = Sorter.ForwardPath;
                    foreach (var fs in forth_sorters)
                    {
                        // Sorters that are entity accesses are skipped, as are sorters that
                        // directly follow one.
                        if (fs.IsEntityAccess)
                            continue;
                        if (fs.PrevBy != null)
                        {
                            if (fs.PrevBy.IsEntityAccess)
                                continue;
                        }
                        // A sorter whose name already appears on Sorter.ForwardPath is not emitted
                        // again here.
                        bool is_ancestor = false;
                        foreach (var pod in forward_paths)
                        {
                            if (pod.Name == fs.Name)
                            {
                                is_ancestor = true;
                                break;
                            }
                        }
                        if (!is_ancestor)
                        {
                            // Each extra key takes the primary sorter's direction before it is
                            // written. For example, with a descending primary sort, an Id key is
                            // also emitted descending.
                            fs.CurrDir = Sorter.CurrDir;
                            fs.ToSql(cntx, rspecs, expr, joins);
                        }
                    }
                }

                System.Linq.Expressions.Expression<Func<User, bool>> wh_lambda = null;
                System.Func<User, bool> func = null;

                // The predicate must use the same ParameterExpression as any existing filter
                // lambda. Without a filter, one parameter named "d" is created once and cached in
                // curr_lambda_para for later calls.
                System.Linq.Expressions.ParameterExpression para_expr = null;
                if (_currFilter != null)
                    para_expr = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    para_expr = curr_lambda_para;
                }
                // GenSeqPredicates gets the last item and the key names, and returns an expression
                // node plus lambda and delegate forms. When it fails, the method stops with suc
                // false and a null result.
                var where = GenSeqPredicates(cntx, lastItem, _keys, para_expr, out wh_lambda, out func, out suc);
                if (!suc)
                    return null;

                // Three cases: a sequence predicate exists, only CurrFilterExpr exists, or only
                // the context filter exists. Each case combines whatever is present with And.
                if (where != null)
                {
                    string ssql;
                    where.ToSql(cntx, rspecs, expr, joins, lastItem, false, out ssql);
                    if (CurrFilterExpr != null)
                    {
                        // The current filter is rendered into a separate SqlQueryExpr so its text
                        // can be joined with And. It still uses the shared joins tree.
                        var sqer0 = new SqlQueryExpr();
                        CurrFilterExpr.ToSql(cntx, rspecs, sqer0, joins, lastItem, false, out ssql);
                        // Parentheses keep each part's own operators grouped. For example,
                        // predicate P and filter F become "( P ) And ( F )".
                        expr.FilterExpr.Insert(0, "( ");
                        expr.FilterExpr.Append(" ) And ( " + sqer0.FilterExpr + " )");
                    }
                    // The context filter for "User" from the call context is used only when it is
                    // an IExpressionNode. Other values are ignored.
                    if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                    {
                        var exp = cntx.ContextFilterExpr("User") as IExpressionNode;
                        var sqer = new SqlQueryExpr();
                        exp.ToSql(cntx, rspecs, sqer, joins, lastItem, false, out ssql);
                        // If the text was already wrapped above, the context part is just
                        // appended, giving "( P ) And ( F ) And ( C )". Otherwise it is wrapped
                        // now, giving "( P ) And ( C )".
                        if (CurrFilterExpr != null)
                            expr.FilterExpr.Append(" And ( " + sqer.FilterExpr + " )");
                        else
                        {
                            expr.FilterExpr.Insert(0, "( ");
                            expr.FilterExpr.Append(" ) And ( " + sqer.FilterExpr + " )");
                        }
                    }
                }
                else if (CurrFilterExpr != null)
                {
                    string ssql;
                    // With no sequence predicate, the current filter writes straight into expr and
                    // needs no wrapping unless the context filter follows.
                    CurrFilterExpr.ToSql(cntx, rspecs, expr, joins, lastItem, false, out ssql);
                    if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                    {
                        var exp = cntx.ContextFilterExpr("User") as IExpressionNode;
                        var sqer = new SqlQueryExpr();
                        exp.ToSql(cntx, rspecs, sqer, joins, lastItem, false, out ssql);
                        // The current filter F and context filter C become "( F ) And ( C )".
                        expr.FilterExpr.Insert(0, "( ");
                        expr.FilterExpr.Append(" ) And ( " + sqer.FilterExpr + " )");
                    }
                }
                else if (cntx.ContextFilterExpr("User") != null && cntx.ContextFilterExpr("User") is IExpressionNode)
                {
                    string ssql;
                    var exp = cntx.ContextFilterExpr("User") as IExpressionNode;
                    // When the context filter is the only condition, it writes directly into expr
                    // with no parentheses.
                    exp.ToSql(cntx, rspecs, expr, joins, lastItem, false, out ssql);
                }
                return expr;
            }
        }
        /// <summary>
        /// Provider whose LINQ query uses Id as the primary sort.
        /// </summary>
        public class QueryFromId : QueryProvider
        {
            /// <summary>
            /// Stores the given array reference as the key names. A null or empty array turns off
            /// the extra key sorting, and null is what GenSeqPredicates receives.
            /// </summary>
            public QueryFromId(string[] keys)
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy gets the same p and the same _keys array reference, so changes to that
            /// array are seen by both instances.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromId(_keys)
                {
                    p = p, _keys = _keys
                };
            }
            /// <summary>
            /// Builds a lazily evaluated User sequence: primary ordering, current then-by, extra
            /// key sorters, then the combined filter. Returns null with suc false if any sorting
            /// step or GenSeqPredicates fails.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> qresult;
                // When Source is an IQueryable, the Queryable overload is used so the ordering
                // stays part of the expression tree for the provider. Otherwise Enumerable sorts
                // in memory when the sequence is enumerated.
                if (this.Sorter.Ascending)
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderBy(d=> d.Id);
                    else
                        qresult = this.Source.OrderBy(d=> d.Id);
                }
                else
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderByDescending(d=> d.Id);
                    else
                        qresult = this.Source.OrderByDescending(d=> d.Id);
                }
                // CurrThenBy's node rewrites qresult through the ref argument. A failure stops the
                // method before any key sorters or filters are added.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref qresult, out suc);
                    if (!suc)
                        return null;
                }
                // Uses the same rules as RepoSqlQuery for choosing key sorters, but appends LINQ
                // orderings through Node.Append using the primary Ascending flag.
                if (_keys != null && _keys.Length > 0)
                {
                    var forth_sorters = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var forward_paths = Sorter.ForwardPath;
                    foreach (var fs in forth_sorters)
                    {
                        if (fs.IsEntityAccess)
                            continue;
                        if (fs.PrevBy != null)
                        {
                            if (fs.PrevBy.IsEntityAccess)
                                continue;
                        }
                        bool is_ancestor = false;
                        foreach (var pod in forward_paths)
                        {
                            if (pod.Name == fs.Name)
                            {
                                is_ancestor = true;
                                break;
                            }
                        }
                        if (!is_ancestor)
                        {
                            fs.CurrDir = Sorter.CurrDir;
                            // The SortNode out value is discarded. Only qresult, changed through
                            // ref, and suc are used.
                            fs.Node.Append(ref qresult, Sorter.Ascending, out SortNode node1, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }

                System.Linq.Expressions.Expression<Func<User, bool>> wh_lambda = null;
                System.Func<User, bool> func = null;
                // Holds the AND of both delegates, so func can keep the GenSeqPredicates delegate
                // that the closure below calls.
                System.Func<User, bool> func_and = null;

                System.Linq.Expressions.ParameterExpression para_expr = null;
                if (_currFilter != null)
                    para_expr = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    para_expr = curr_lambda_para;
                }
                
                var where = GenSeqPredicates(cntx, lastItem, _keys, para_expr, out wh_lambda, out func, out suc);
                if (!suc)
                    return null;

                // The expression bodies can be joined under para_expr because para_expr was taken
                // from _currFilter when it is non-null. The delegate side calls func first and
                // _currFilter0 only if func returns true.
                if (_currFilter != null)
                {
                    if (wh_lambda != null)
                    {
                        wh_lambda = System.Linq.Expressions.Expression.Lambda<Func<User, bool>>(
                            System.Linq.Expressions.Expression.AndAlso(
                                wh_lambda.Body, _currFilter.Body), new ParameterExpression[]{ para_expr});
                        func_and = (d) => (func(d) && _currFilter0(d));
                    }
                    else
                    {
                        // With no sequence predicate, the current filter is used as is, in both
                        // expression and delegate form.
                        wh_lambda = _currFilter;
                        func = _currFilter0;
                    }
                }
                
                // An IQueryable gets the expression form and other sequences get a delegate, with
                // func_and preferred over func. Unlike RepoSqlQuery, this method does not add the
                // call context's filter.
                if (wh_lambda != null)
                {
                    if(qresult is IQueryable<User>)
                        qresult = ((IQueryable<User>)qresult).Where(wh_lambda);
                    else
                        qresult = qresult.Where(func_and != null ? func_and : func);
                }
                return qresult;
            }
        }
        /// <summary>
        /// Same steps as QueryFromId, with CreationDate as the primary sort key.
        /// </summary>
        public class QueryFromCreationDate : QueryProvider
        {
            /// <summary>
            /// Stores the key array reference as given. Null or empty turns off the extra key
            /// sorting.
            /// </summary>
            public QueryFromCreationDate(string[] keys)
            {
                _keys = keys;
            }
            /// <summary>
            /// Copies p and shares the same _keys array with the new instance.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromCreationDate(_keys)
                {
                    p = p, _keys = _keys
                };
            }

            /// <summary>
            /// Orders by CreationDate, then applies the then-by, key sorters and combined filter.
            /// Returns null with suc false on any failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> qresult;
                // The Ascending flag picks OrderBy or OrderByDescending. The IQueryable check
                // keeps the query composable for its provider.
                if (this.Sorter.Ascending)
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderBy(d=> d.CreationDate);
                    else
                        qresult = this.Source.OrderBy(d=> d.CreationDate);
                }
                else
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderByDescending(d=> d.CreationDate);
                    else
                        qresult = this.Source.OrderByDescending(d=> d.CreationDate);
                }
                // A failed then-by update stops the method before filtering.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref qresult, out suc);
                    if (!suc)
                        return null;
                }
                // Key sorters already on ForwardPath, entity accesses, and sorters that follow an
                // entity access are skipped.
                if (_keys != null && _keys.Length > 0)
                {
                    var forth_sorters = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var forward_paths = Sorter.ForwardPath;
                    foreach (var fs in forth_sorters)
                    {
                        if (fs.IsEntityAccess)
                            continue;
                        if (fs.PrevBy != null)
                        {
                            if (fs.PrevBy.IsEntityAccess)
                                continue;
                        }
                        bool is_ancestor = false;
                        foreach (var pod in forward_paths)
                        {
                            if (pod.Name == fs.Name)
                            {
                                is_ancestor = true;
                                break;
                            }
                        }
                        if (!is_ancestor)
                        {
                            fs.CurrDir = Sorter.CurrDir;
                            fs.Node.Append(ref qresult, Sorter.Ascending, out SortNode node1, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }

                System.Linq.Expressions.Expression<Func<User, bool>> wh_lambda = null;
                System.Func<User, bool> func = null;
                System.Func<User, bool> func_and = null;

                // Reuses the filter's parameter, or the cached "d" parameter, so the combined
                // lambda has a single parameter.
                System.Linq.Expressions.ParameterExpression para_expr = null;
                if (_currFilter != null)
                    para_expr = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    para_expr = curr_lambda_para;
                }
                
                var where = GenSeqPredicates(cntx, lastItem, _keys, para_expr, out wh_lambda, out func, out suc);
                if (!suc)
                    return null;

                // Joins the sequence predicate and the current filter with AndAlso, or uses the
                // filter alone when there is no sequence predicate.
                if (_currFilter != null)
                {
                    if (wh_lambda != null)
                    {
                        wh_lambda = System.Linq.Expressions.Expression.Lambda<Func<User, bool>>(
                            System.Linq.Expressions.Expression.AndAlso(
                                wh_lambda.Body, _currFilter.Body), new ParameterExpression[]{ para_expr});
                        func_and = (d) => (func(d) && _currFilter0(d));
                    }
                    else
                    {
                        wh_lambda = _currFilter;
                        func = _currFilter0;
                    }
                }
                
                // The filter is applied last, after all orderings are composed.
                if (wh_lambda != null)
                {
                    if(qresult is IQueryable<User>)
                        qresult = ((IQueryable<User>)qresult).Where(wh_lambda);
                    else
                        qresult = qresult.Where(func_and != null ? func_and : func);
                }
                return qresult;
            }
        }
        /// <summary>
        /// Same steps as QueryFromId, with DisplayName as the primary sort key.
        /// </summary>
        public class QueryFromDisplayName : QueryProvider
        {
            /// <summary>
            /// Keeps the key array reference. A null array skips the key sorters and is passed
            /// unchanged to GenSeqPredicates.
            /// </summary>
            public QueryFromDisplayName(string[] keys)
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy shares p and the same key array.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromDisplayName(_keys)
                {
                    p = p, _keys = _keys
                };
            }

            /// <summary>
            /// Orders by DisplayName, then applies the then-by, key sorters and filter. Returns
            /// null with suc false on failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> qresult;
                // For plain sequences, Enumerable.OrderBy compares strings with the default
                // comparer. For an IQueryable, the provider decides the string ordering.
                if (this.Sorter.Ascending)
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderBy(d=> d.DisplayName);
                    else
                        qresult = this.Source.OrderBy(d=> d.DisplayName);
                }
                else
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderByDescending(d=> d.DisplayName);
                    else
                        qresult = this.Source.OrderByDescending(d=> d.DisplayName);
                }
                // The then-by updates qresult in place. Failure ends the method with null.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref qresult, out suc);
                    if (!suc)
                        return null;
                }
                // Key sorters are appended with the primary direction.
                if (_keys != null && _keys.Length > 0)
                {
                    var forth_sorters = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var forward_paths = Sorter.ForwardPath;
                    foreach (var fs in forth_sorters)
                    {
                        if (fs.IsEntityAccess)
                            continue;
                        if (fs.PrevBy != null)
                        {
                            if (fs.PrevBy.IsEntityAccess)
                                continue;
                        }
                        bool is_ancestor = false;
                        foreach (var pod in forward_paths)
                        {
                            if (pod.Name == fs.Name)
                            {
                                is_ancestor = true;
                                break;
                            }
                        }
                        if (!is_ancestor)
                        {
                            fs.CurrDir = Sorter.CurrDir;
                            fs.Node.Append(ref qresult, Sorter.Ascending, out SortNode node1, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }

                System.Linq.Expressions.Expression<Func<User, bool>> wh_lambda = null;
                System.Func<User, bool> func = null;
                System.Func<User, bool> func_and = null;

                // The parameter is taken from the current filter when one exists, so the AndAlso
                // bodies below refer to the same parameter.
                System.Linq.Expressions.ParameterExpression para_expr = null;
                if (_currFilter != null)
                    para_expr = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    para_expr = curr_lambda_para;
                }
                
                var where = GenSeqPredicates(cntx, lastItem, _keys, para_expr, out wh_lambda, out func, out suc);
                if (!suc)
                    return null;

                // The delegate pair in func_and evaluates the sequence predicate before the
                // current filter.
                if (_currFilter != null)
                {
                    if (wh_lambda != null)
                    {
                        wh_lambda = System.Linq.Expressions.Expression.Lambda<Func<User, bool>>(
                            System.Linq.Expressions.Expression.AndAlso(
                                wh_lambda.Body, _currFilter.Body), new ParameterExpression[]{ para_expr});
                        func_and = (d) => (func(d) && _currFilter0(d));
                    }
                    else
                    {
                        wh_lambda = _currFilter;
                        func = _currFilter0;
                    }
                }
                
                // If there is neither a sequence predicate nor a current filter, the ordered
                // sequence is returned unfiltered.
                if (wh_lambda != null)
                {
                    if(qresult is IQueryable<User>)
                        qresult = ((IQueryable<User>)qresult).Where(wh_lambda);
                    else
                        qresult = qresult.Where(func_and != null ? func_and : func);
                }
                return qresult;
            }
        }
        /// <summary>
        /// Same steps as QueryFromId, with DownVotes as the primary sort key.
        /// </summary>
        public class QueryFromDownVotes : QueryProvider
        {
            /// <summary>
            /// Stores the key array reference as given.
            /// </summary>
            public QueryFromDownVotes(string[] keys)
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy shares p and the same key array.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromDownVotes(_keys)
                {
                    p = p, _keys = _keys
                };
            }

            /// <summary>
            /// Orders by DownVotes, then applies the then-by, key sorters and combined filter.
            /// Returns null with suc false on failure.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<User> qresult;
                // The Ascending flag chooses the direction, and the IQueryable check chooses
                // between Queryable and Enumerable operators.
                if (this.Sorter.Ascending)
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderBy(d=> d.DownVotes);
                    else
                        qresult = this.Source.OrderBy(d=> d.DownVotes);
                }
                else
                {
                    if(this.Source is IQueryable<User>)
                        qresult = ((IQueryable<User>)this.Source).OrderByDescending(d=> d.DownVotes);
                    else
                        qresult = this.Source.OrderByDescending(d=> d.DownVotes);
                }
                // A failed then-by update returns null before any filter is built.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref qresult, out suc);
                    if (!suc)
                        return null;
                }
                // Each key sorter that passes the skip checks takes the primary sorter's direction
                // before Node.Append.
                if (_keys != null && _keys.Length > 0)
                {
                    var forth_sorters = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                    var forward_paths = Sorter.ForwardPath;
                    foreach (var fs in forth_sorters)
                    {
                        if (fs.IsEntityAccess)
                            continue;
                        if (fs.PrevBy != null)
                        {
                            if (fs.PrevBy.IsEntityAccess)
                                continue;
                        }
                        bool is_ancestor = false;
                        foreach (var pod in forward_paths)
                        {
                            if (pod.Name == fs.Name)
                            {
                                is_ancestor = true;
                                break;
                            }
                        }
                        if (!is_ancestor)
                        {
                            fs.CurrDir = Sorter.CurrDir;
                            fs.Node.Append(ref qresult, Sorter.Ascending, out SortNode node1, out suc);
                            if (!suc)
                                return null;
                        }
                    }
                }

                System.Linq.Expressions.Expression<Func<User, bool>> wh_lambda = null;
                System.Func<User, bool> func = null;
                System.Func<User, bool> func_and = null;

                // The lambda parameter is shared with _currFilter, or else created once and cached
                // in curr_lambda_para.
                System.Linq.Expressions.ParameterExpression para_expr = null;
                if (_currFilter != null)
                    para_expr = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null)
                        curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(User), "d");
                    para_expr = curr_lambda_para;
                }
                
                var where = GenSeqPredicates(cntx, lastItem, _keys, para_expr, out wh_lambda, out func, out suc);
                if (!suc)
                    return null;

                // With both predicates, the expression bodies are joined by AndAlso and the
                // delegates by a short-circuit closure.
                if (_currFilter != null)
                {
                    if (wh_lambda != null)
                    {
                        wh_lambda = System.Linq.Expressions.Expression.Lambda<Func<User, bool>>(
                            System.Linq.Expressions.Expression.AndAlso(
                                wh_lambda.Body, _currFilter.Body), new ParameterExpression[]{ para_expr});
                        func_and = (d) => (func(d) && _currFilter0(d));
                    }
                    else
                    {
                        wh_lambda = _currFilter;
                        func = _currFilter0;
                    }
                }
                
                // An IQueryable gets the expression and an in-memory sequence gets the delegate.
                // func_and is used when it was built.
                if (wh_lambda != null)
                {
                    if(qresult is IQueryable<User>)
                        qresult = ((IQueryable<User>)qresult).Where(wh_lambda);
                    else
                        qresult = qresult.Where(func_and != null ? func_and : func);
                }
                return qresult;
            }
        }
        public partial class QueryFromUpVotes : QueryProvider
        {
            /// <summary>
            /// Provider for the UpVotes ordering; stores the given key array reference as its key
            /// names.
            /// </summary>
            public QueryFromUpVotes(string[] keys)
            {
                _keys = keys;
            }
            /// <summary>
            /// The copy shares p and the same key array with the new instance.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new QueryFromUpVotes(_keys)
                {
                    p = p, _keys = _keys
                };
            }
        }
        #endregion
    }
}
