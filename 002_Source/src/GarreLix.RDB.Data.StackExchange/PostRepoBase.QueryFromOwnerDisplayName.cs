/*
 * Produces the post query ordered by OwnerDisplayName, ascending or descending as the sorter says.
 * The steps run in a fixed order: the primary OrderBy, then the current then-by node's
 * UpdateQuery, then the extra then-by keys named in _keys, then a Where that combines
 * GenSeqPredicates output with the provider's current filter. If any step fails, suc is set false
 * and the method returns null instead of a partial query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        public partial class QueryFromOwnerDisplayName : QueryProvider
        {
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> source;
                if (Sorter.Ascending)
                {
                    if (Source is IQueryable<Post>)
                        source = ((IQueryable<Post>)Source).OrderBy(d => d.OwnerDisplayName);
                    else
                        source = Source.OrderBy(d => d.OwnerDisplayName);
                }
                else
                {
                    if (Source is IQueryable<Post>)
                        source = ((IQueryable<Post>)Source).OrderByDescending(d => d.OwnerDisplayName);
                    else
                        source = Source.OrderByDescending(d => d.OwnerDisplayName);
                }
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref source, out suc);
                    if (!suc) return null;
                }
                if (_keys != null && _keys.Length > 0)
                {
                    var tokens = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var tks = Sorter.ForwardPath;
                    foreach (var tk in tokens)
                    {
                        // A key is appended only when it is a plain property not reached through
                        // an entity navigation and its name is not already on Sorter.ForwardPath.
                        // For example, if _keys holds Title and Title is already on the path,
                        // nothing is appended.
                        if (tk.IsEntityAccess || tk.PrevBy != null && tk.PrevBy.IsEntityAccess) continue;
                        bool added = false;
                        foreach (var tk0 in tks) { if (tk0.Name == tk.Name) { added = true; break; } }
                        if (added) continue;
                        tk.CurrDir = Sorter.CurrDir;
                        tk.Node.Append(ref source, Sorter.Ascending, out _, out suc);
                        if (!suc) return null;
                    }
                }
                ParameterExpression para;
                Func<Post, bool> pred0 = null;
                
                Expression<Func<Post, bool>> lambda = null;
                if (_currFilter != null)
                {
                    para = _currFilter.Parameters[0];
                }
                else
                {
                    // curr_lambda_para is created once and then reused on later calls, so
                    // predicates from successive GenQuery calls share one parameter.
                    curr_lambda_para = curr_lambda_para ?? Expression.Parameter(typeof(Post), "d");
                    para = curr_lambda_para;
                }
                GenSeqPredicates(cntx, lastItem, _keys, para, out lambda, out pred0, out suc);
                if (!suc) return null;
                Func<Post, bool> combined = null;
                if (_currFilter != null)
                {
                    // When both a sequence predicate and the current filter exist, their bodies
                    // are ANDed in expression form for IQueryable sources and their compiled
                    // functions are ANDed for in-memory ones. When only the current filter exists,
                    // it is used as it is.
                    if (lambda != null)
                    {
                        lambda = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(lambda.Body, _currFilter.Body), para);
                        combined = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        lambda = _currFilter;
                        pred0 = _currFilter0;
                    }
                }
                if (lambda != null)
                {
                    if (source is IQueryable<Post>) source = ((IQueryable<Post>)source).Where(lambda);
                    else source = source.Where(combined ?? pred0);
                }
                return source;
            }
        }
    }
}
