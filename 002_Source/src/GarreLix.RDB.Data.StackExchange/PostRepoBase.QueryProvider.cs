/*
 * Holds the query logic shared by the post query providers, plus the Id-ordered provider.
 * GetEntityProperty turns a sort token into a member-path string or a literal taken from a post,
 * recursing through navigation properties and loading them on demand. InitQuery builds each
 * provider's filter lambda and caches it in a static dictionary shared by every instance, folding
 * in the static global filter that InitGlobalFilter builds. A non-null InitGlobalFilter call
 * empties that cache, so InitQuery must run again for a provider's _currFilter to include the new
 * condition. RepoSqlQuery renders the ordering and filters as SQL text plus a join tree.
 */
using GarreLix.RDB.Data;
using GarreLix.RDB.Data.StackExchange;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        
        public abstract partial class QueryProvider : QueryProviderBase
        {

            /// <summary>
            /// Returns text for the value of the sort token Node on the post reached from item
            /// through Path. When expr is true, the text is a member path such as Path plus Score,
            /// prefixed with lastItem. when Prefix is set. When expr is false, the text is a
            /// literal, such as null for an absent nullable value or a formatted date. term reports
            /// whether a leaf value was reached, steps counts navigation hops, and suc false marks
            /// an unknown name or a failed nested lookup.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // When the previous token is an entity navigation, GetItem reads only the last
                // Path segment from item; otherwise it walks the whole Path.
                Post curr_item = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess) as Post;
                switch (Node.Name)
                {
                    
                    // Id, PostTypeId and Body never test the item's value, so they always yield a
                    // member path.
                    case "Id":
                        term = true;
                        if (Prefix) return "lastItem." + Path + "Id";
                        else return Path + "Id";                        
                    
                    case "PostTypeId":
                        term = true;
                        if (Prefix) return "lastItem." + Path + "PostTypeId";
                        else return Path + "PostTypeId";                        
                    
                    case "LastEditorUserId":
                        term = true;
                        // For nullable columns the item's own value decides the result. A set
                        // value gives a member path, for example lastItem.LastEditorUserId when
                        // Path is empty and Prefix is set. An absent value gives the literal null
                        // with expr false.
                        if (curr_item.LastEditorUserId != null) { if (Prefix) return "lastItem." + Path + "LastEditorUserId"; else return Path + "LastEditorUserId"; }
                        else { expr = false; return "null"; }
                        
                    case "OwnerUserId":
                        term = true;
                        if (curr_item.OwnerUserId != null) { if (Prefix) return "lastItem." + Path + "OwnerUserId"; else return Path + "OwnerUserId"; }
                        else { expr = false; return "null"; }
                        
                    case "ParentId":
                        term = true;
                        if (curr_item.ParentId != null) { if (Prefix) return "lastItem." + Path + "ParentId"; else return Path + "ParentId"; }
                        else { expr = false; return "null"; }
                        
                    case "Body":
                        term = true;
                        if (Prefix) return "lastItem." + Path + "Body";
                        else return Path + "Body";                        
                    
                    case "LastEditorDisplayName":
                        term = true;
                        if (curr_item.LastEditorDisplayName != null) { if (Prefix) return "lastItem." + Path + "LastEditorDisplayName"; else return Path + "LastEditorDisplayName"; }
                        else { expr = false; return "null"; }
                        
                    case "OwnerDisplayName":
                        term = true;
                        if (curr_item.OwnerDisplayName != null) { if (Prefix) return "lastItem." + Path + "OwnerDisplayName"; else return Path + "OwnerDisplayName"; }
                        else { expr = false; return "null"; }
                        
                    case "Tags":
                        term = true;
                        if (curr_item.Tags != null) { if (Prefix) return "lastItem." + Path + "Tags"; else return Path + "Tags"; }
                        else { expr = false; return "null"; }
                        
                    case "Title":
                        term = true;
                        if (curr_item.Title != null) { if (Prefix) return "lastItem." + Path + "Title"; else return Path + "Title"; }
                        else { expr = false; return "null"; }
                        
                    case "AcceptedAnswerId":
                        term = true;
                        if (curr_item.AcceptedAnswerId != null) { if (Prefix) return "lastItem." + Path + "AcceptedAnswerId"; else return Path + "AcceptedAnswerId"; }
                        else { expr = false; return "null"; }
                        
                    // Dates are always emitted as literals. The value is formatted with the
                    // invariant culture as yyyy-MM-dd HH:mm:ss.fff, followed by a space and Utc,
                    // so the text does not vary with the thread's culture. CreationDate has no
                    // null test because it is read as a non-nullable value.
                    case "CreationDate":
                        expr = false;
                        term = true;
                        var creation_date = curr_item.CreationDate;                        
                        return String.Format("{0} Utc", creation_date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));                        
                    
                    case "AnswerCount":
                        term = true;
                        if (curr_item.AnswerCount != null) { if (Prefix) return "lastItem." + Path + "AnswerCount"; else return Path + "AnswerCount"; }
                        else { expr = false; return "null"; }
                        
                    // Nullable dates use the same literal format when they are set and the literal
                    // null otherwise; in both cases expr is false.
                    case "ClosedDate":
                        expr = false;
                        term = true;
                        var v12 = curr_item.ClosedDate;
                        if (v12 != null) { var v13 = v12.Value;return String.Format("{0} Utc", v13.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
                        else { expr = false; return "null"; }
                        
                    case "CommentCount":
                        term = true;
                        if (curr_item.CommentCount != null) { if (Prefix) return "lastItem." + Path + "CommentCount"; else return Path + "CommentCount"; }
                        else { expr = false; return "null"; }
                        
                    case "CommunityOwnedDate":
                        expr = false;
                        term = true;
                        var v16 = curr_item.CommunityOwnedDate;
                        if (v16 != null) { var v17 = v16.Value;return String.Format("{0} Utc", v17.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
                        else { expr = false; return "null"; }
                        
                    case "FavoriteCount":
                        term = true;
                        if (curr_item.FavoriteCount != null) { if (Prefix) return "lastItem." + Path + "FavoriteCount"; else return Path + "FavoriteCount"; }
                        else { expr = false; return "null"; }
                        
                    case "LastActivityDate":
                        expr = false;
                        term = true;
                        var v20 = curr_item.LastActivityDate;
                        if (v20 != null) { var v21 = v20.Value;return String.Format("{0} Utc", v21.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
                        else { expr = false; return "null"; }
                        
                    case "LastEditDate":
                        expr = false;
                        term = true;
                        var v24 = curr_item.LastEditDate;
                        if (v24 != null) { var v25 = v24.Value;return String.Format("{0} Utc", v25.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); }
                        else { expr = false; return "null"; }
                        
                    case "Score":
                        term = true;
                        if (curr_item.Score != null) { if (Prefix) return "lastItem." + Path + "Score"; else return Path + "Score"; }
                        else { expr = false; return "null"; }
                        
                    case "ViewCount":
                        term = true;
                        if (curr_item.ViewCount != null) { if (Prefix) return "lastItem." + Path + "ViewCount"; else return Path + "ViewCount"; }
                        else { expr = false; return "null"; }
                        
                    // A navigation token needs a following token that names the member to read on
                    // the related entity; without one, suc is set false.
                    case "UpperRef":
                        if (Node.CurrThenBy != null)
                        {
                            // Each navigation adds one hop to steps and extends the child
                            // provider's Path with the navigation name and a dot, so the child's
                            // result is qualified by it. For example, with an empty Path and a set
                            // child Title, the child returns UpperRef.Title, and with Prefix set
                            // the result becomes lastItem.UpperRef.Title.
                            steps+=1;
                            string v2 = Node.CurrThenBy.Provider.Path;
                            Node.CurrThenBy.Provider.Path = Path + "UpperRef.";
                            Post v3 = curr_item;
                            // The related post is loaded only when a call context is given, and
                            // only when ParentId is set and UpperRef is not yet populated. It is
                            // loaded through a repository created from the context's current
                            // database context. The loaded value is stored on the item, so later
                            // calls reuse it.
                            if (cntx != null)
                            {
                                if (v3.ParentId != null && v3.UpperRef == null)
                                {
            StackExchangeRepoBase context_0 = (cntx.CurrentDBContext as StackExchangeRepoBase);PostRepoBase source_0 = context_0.CreatePostRepo();
                                    v3.UpperRef = source_0.LoadUpperUpperRef(cntx, v3);
                                }
                            }
                            // If the navigation is still unset, the result is the literal null and
                            // term is false, because no leaf value was reached.
                            if (v3.UpperRef == null)
                            {
                                term = false;
                                return "null";
                            }
                            else if (Node.CurrThenBy == null)
                            {
                                term = false;
                                return null;
                            }
                            else
                            {
                                if (Prefix)
                                {
                                    // The child is always asked without a prefix. The prefix is
                                    // added here only when the child reports a member path, so
                                    // literals such as dates stay bare.
                                    string v0 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    if (expr) return "lastItem." + v0;
                                    else return v0;
                                }
                                else
                                {
                                    // Without Prefix, the child's text is returned unchanged,
                                    // whether it is a member path or a literal.
                                    string v1 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    return v1;
                                }
                            }
                        }
                        else { suc = false; return null; }
                    case "PostTypeRef":
                        if (Node.CurrThenBy != null)
                        {
                            steps+=1;
                            string v4 = Node.CurrThenBy.Provider.Path;
                            Node.CurrThenBy.Provider.Path = Path + "PostTypeRef.";
                            Post v5 = curr_item;
                            if (cntx != null)
                            {
                                // PostTypeRef is loaded whenever it is unset, without first
                                // testing a key column as the other navigations do.
                                if (v5.PostTypeRef == null)
                                {
            StackExchangeRepoBase context_1 = (cntx.CurrentDBContext as StackExchangeRepoBase);PostRepoBase source_1 = context_1.CreatePostRepo();
                                    v5.PostTypeRef = source_1.LoadUpperPostTypeRef(cntx, v5);
                                }
                            }
                            if (Prefix)
                            {
                                string v2 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                if (!suc) return null;
                                if (expr) return "lastItem." + v2;
                                else return v2;
                            }
                            else
                            {
                                string v3 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                if (!suc) return null;
                                return v3;
                            }
                        }
                        else { suc = false; return null; }
                    case "User_LastEditorUserId":
                        if (Node.CurrThenBy != null)
                        {
                            steps+=1;
                            string v6 = Node.CurrThenBy.Provider.Path;
                            Node.CurrThenBy.Provider.Path = Path + "User_LastEditorUserId.";
                            Post v7 = curr_item;
                            if (cntx != null)
                            {
                                // The user navigations load only when their key column,
                                // LastEditorUserId or OwnerUserId, is set and the navigation is
                                // still empty, in the same way as UpperRef.
                                if (v7.LastEditorUserId != null && v7.User_LastEditorUserId == null)
                                {
            StackExchangeRepoBase context_2 = (cntx.CurrentDBContext as StackExchangeRepoBase);PostRepoBase source_2 = context_2.CreatePostRepo();
                                    v7.User_LastEditorUserId = source_2.LoadUpperUser_LastEditorUserId(cntx, v7);
                                }
                            }
                            if (v7.User_LastEditorUserId == null)
                            {
                                term = false;
                                return "null";
                            }
                            else if (Node.CurrThenBy == null)
                            {
                                term = false;
                                return null;
                            }
                            else
                            {
                                if (Prefix)
                                {
                                    string v4 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    if (expr) return "lastItem." + v4;
                                    else return v4;
                                }
                                else
                                {
                                    string v5 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    return v5;
                                }
                            }
                        }
                        else { suc = false; return null; }
                    case "User_OwnerUserId":
                        if (Node.CurrThenBy != null)
                        {
                            steps+=1;
                            string v8 = Node.CurrThenBy.Provider.Path;
                            Node.CurrThenBy.Provider.Path = Path + "User_OwnerUserId.";
                            Post v9 = curr_item;
                            if (cntx != null)
                            {
                                if (v9.OwnerUserId != null && v9.User_OwnerUserId == null)
                                {
            StackExchangeRepoBase context_3 = (cntx.CurrentDBContext as StackExchangeRepoBase);PostRepoBase source_3 = context_3.CreatePostRepo();
                                    v9.User_OwnerUserId = source_3.LoadUpperUser_OwnerUserId(cntx, v9);
                                }
                            }
                            if (v9.User_OwnerUserId == null)
                            {
                                term = false;
                                return "null";
                            }
                            else if (Node.CurrThenBy == null)
                            {
                                term = false;
                                return null;
                            }
                            else
                            {
                                if (Prefix)
                                {
                                    string v6 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    if (expr) return "lastItem." + v6;
                                    else return v6;
                                }
                                else
                                {
                                    string v7 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, curr_item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                                    if (!suc) return null;
                                    return v7;
                                }
                            }
                        }
                        else { suc = false; return null; }
                    // Unknown names fail with suc false and an empty string.
                    default:
                        suc = false;
                        return "";
                }
            }

            /// <summary>
            /// Resolves, through reflection along Path, the post that a token reads from. A blank
            /// Path returns item itself as a Post. Otherwise the trailing dot is removed and Path
            /// is split on dots; with last set only the final segment is read from item, and
            /// without it every segment is walked in order. For example, Path UpperRef.UpperRef.
            /// gives two segments: last reads item.UpperRef, otherwise item.UpperRef.UpperRef is
            /// read. A segment with no matching property leaves prop null, so GetValue throws. A
            /// result that is not a Post yields null.
            /// </summary>
            protected Post GetItem(object item, bool last)
            {
                if (Path.Trim() == "") return item as Post;
                string sub_path = Path.TrimEnd('.');
                string[] v = sub_path.Split('.');
                object entity = item;
                if (last)
                {
                    var prop = entity.GetType().GetProperty(v[v.Length - 1]);
                    entity = prop.GetValue(entity, null);
                }
                else
                {
                    for (int i = 0; i < v.Length; i++)
                    {
                        var prop = entity.GetType().GetProperty(v[i]);
                        entity = prop.GetValue(entity, null);
                    }
                }
                return entity as Post;
            }
            /// <summary>
            /// 为查询提供过滤条件，优先使用 Predicates 中缓存的过滤条件。
            /// </summary>
            public void InitQuery(IExpressionNode pexpr)
            {
                InitQuery(pexpr, false);
            }

            /// <summary>
            /// 根据过滤表达式生成过滤条件Lambda表达式
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                // LocalFilterExpr records the argument even on a cache hit. A null pexpr is keyed
                // by the static _nullExprKey, because Dictionary keys cannot be null.
                LocalFilterExpr = pexpr;
                var k0 = pexpr == null ? _nullExprKey : pexpr;
                ArrayList vfilter;
                // The filter is rebuilt when refresh is set or no cache entry exists; otherwise
                // the three cached parts are restored.
                if (refresh || !Predicates.TryGetValue(k0, out vfilter))
                {
                    vfilter = new ArrayList();
                    Expression<Func<Post, bool>> curr_filter = null;
                    if (pexpr != null)
                    {
                        // The local filter reuses BuildinFilter's parameter when a global filter
                        // exists, so both bodies can share one lambda below. pexpr.Output also
                        // writes the FilterExprCode member.
                        var lamb = BuildinFilter == null ? Expression.Parameter(typeof(Post), "d") : BuildinFilter.Parameters[0];
                        var ebody = pexpr.Output(lamb, out FilterExprCode);
                        curr_filter = Expression.Lambda<Func<Post, bool>>(ebody, lamb);
                    }
                    else
                    {
                        curr_filter = null;
                    }
                    // There are three compositions. Without a global filter, the local filter
                    // stands alone and may be null. With both filters, the result is
                    // (!d.IsRecorded || global) && local. With only the global filter, it is
                    // !d.IsRecorded || global. So posts whose IsRecorded is false pass the global
                    // part whatever it says.
                    if (BuildinFilter == null)
                    {
                        _currFilter = curr_filter;
                        _currFilter0 = (_currFilter == null ? null : _currFilter.Compile());
                    }
                    else if (curr_filter != null)
                    {
                        var plamb = BuildinFilter.Parameters[0];
                        var onotDeleted = Expression.Not(Expression.PropertyOrField(plamb, "IsRecorded"));
                        var ehalf1 = Expression.OrElse(onotDeleted, BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(ehalf1, curr_filter.Body), plamb);
                        _currFilter0 = _currFilter.Compile();
                    }
                    else
                    {
                        var plamb = BuildinFilter.Parameters[0];
                        var onotDeleted = Expression.Not(Expression.PropertyOrField(plamb, "IsRecorded"));
                        var ehalf1 = Expression.OrElse(onotDeleted, BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<Post, bool>>(ehalf1, plamb);
                        _currFilter0 = _currFilter.Compile();
                    }
                    // The entry layout is fixed as expression, then code text, then compiled
                    // delegate; the cache-hit branch below reads the same three positions.
                    vfilter.Add(_currFilter);
                    vfilter.Add(FilterExprCode);
                    vfilter.Add(_currFilter0);
                    // Add throws on an existing key, so a refresh over an existing entry assigns
                    // through the indexer instead.
                    if (refresh && Predicates.ContainsKey(k0)) Predicates[k0]=vfilter;
                    else Predicates.Add(k0, vfilter);
                }
                else
                {
                    // A cache hit restores the expression, code text and delegate from the entry
                    // without consulting BuildinFilter, so they reflect the global filter that was
                    // in force when the entry was built.
                    _currFilter = vfilter[0] as Expression<Func<Post, bool>>;
                    FilterExprCode = vfilter[1] as string;
                    _currFilter0 = vfilter[2] as Func<Post, bool>;
                }
                // CurrFilterExpr keeps the node form, which RepoSqlQuery turns into SQL.
                CurrFilterExpr = pexpr;
            }

            /// <summary>
            /// Key under which the null filter's entry is cached. It is a single static PostFilter
            /// instance, so every null-filter call reaches the same entry.
            /// </summary>
            private static IExpressionNode _nullExprKey = new PostFilter();

            /// <summary>
            /// Static cache of built filters, keyed by filter node and shared by all QueryProvider
            /// instances and subclasses. Each value holds the expression, the code text and the
            /// compiled delegate.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();

            protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

            /// <summary>
            /// Global filter applied to post queries, held statically with its compiled form in
            /// BuildinFilter0. InitGlobalFilter is the only shown method that assigns them.
            /// </summary>
            protected static Expression<Func<Post, bool>> BuildinFilter = null;

            protected static Func<Post, bool> BuildinFilter0 = null;

            /// <summary>
            /// 生成全局实体服务器过滤条件
            /// </summary>
            public static string InitGlobalFilter(IExpressionNode pexpr)
            {
                // Clears both the expression and its compiled form; the returned code text is
                // empty.
                if (pexpr == null) //全部重置
                {
                    BuildinFilter = null;
                    BuildinFilter0 = null;
                    return "";
                }
                else
                {
                    // Every cached local filter was composed with the previous global filter, so
                    // the cache is emptied before the global filter changes.
                    if (Predicates != null) Predicates.Clear();
                    string FilterExprCode;
                    if (BuildinFilter == null)
                    {
                        var lamb = Expression.Parameter(typeof(Post), "d");
                        var ebody = pexpr.Output(lamb, true, out FilterExprCode);
                        BuildinFilter = Expression.Lambda<Func<Post, bool>>(ebody, lamb);
                        BuildinFilter0 = BuildinFilter.Compile();
                    }
                    else
                    {
                        // Later calls AND the new condition onto the existing body using the same
                        // parameter, so global conditions accumulate. After filters A and then B,
                        // the global filter is A && B, and only a null call clears it.
                        var lamb = BuildinFilter.Parameters[0];
                        var ebody = pexpr.Output(lamb, true, out FilterExprCode);
                        var ehalf2 = Expression.AndAlso(BuildinFilter.Body, ebody);
                        BuildinFilter = Expression.Lambda<Func<Post, bool>>(ehalf2, lamb);
                        BuildinFilter0 = BuildinFilter.Compile();
                    }
                    // Only the code text of the latest condition is returned, not that of the
                    // accumulated filter.
                    return FilterExprCode;
                }
            }

            /// <summary>
            /// 移除缓存的过滤条件
            /// </summary>
            public void RemoveFilter(IExpressionNode key)
            {
                // Dictionary.Remove returns false for a missing key and throws for null, so the
                // null-filter entry stored under _nullExprKey cannot be removed by passing null.
                Predicates.Remove(key);
            }

            #region Data Access

            /// <summary>
            /// Builds the SQL counterpart of GenQuery. Ordering goes into repoquery and navigations
            /// go into joins, and both are shared by every ToSql call below; the filter text is
            /// composed last. Returns null with suc false when the sequence predicates cannot be
            /// built.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, PostRepoBase repo, IRepoSpecs rspecs, Post lastItem, out bool suc, out SetRefTree joins)
            {
                // When no _keys are set, key names are taken from _skeys and the array is stored,
                // so later calls reuse it.
                if (_keys == null && _skeys != null)
                {
                    List<string> keys = new List<string>();
                    foreach (var key in _skeys) keys.Add(key.Name);
                    _keys = keys.ToArray();
                }
                suc = true;
                {
                    SqlQueryExpr repoquery = new SqlQueryExpr();
                    joins = new SetRefTree();
                    // The primary ordering is written first, so the secondary keys appended below
                    // come after it in repoquery.
                    Sorter.ToSql(cntx, rspecs, repoquery, joins);
                    {
                        {
                            {
                                if (_keys != null && _keys.Length > 0)
                                {
                                    var thenkeys = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                                    var prior = Sorter.ForwardPath;
                                    foreach (var thenby in thenkeys)
                                    {
                                        // Uses the same selection as GenQuery. A then-by key is
                                        // added only when it is a plain key named in _keys, does
                                        // not come after a navigation, and is not already on the
                                        // forward path. Each added key is set to the sorter's
                                        // current direction.
                                        if (!thenby.IsEntityAccess)
                                        {
                                            if (thenby.PrevBy == null || !thenby.PrevBy.IsEntityAccess)
                                            {
                                                bool exists = false;
                                                foreach (var node in prior)
                                                {
                                                    if (node.Name == thenby.Name)
                                                    {
                                                        exists = true;
                                                        break;
                                                    }
                                                }
                                                if (!exists)
                                                {
                                                    thenby.CurrDir = Sorter.CurrDir;
                                                    thenby.ToSql(cntx, rspecs, repoquery, joins);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            {
                                {
                                    Expression<Func<Post, bool>> filterexpr1 = null;
                                    {
                                        Func<Post, bool> filterdele1 = null;
                                        {
                                            ParameterExpression lambda_para;
                                            // The parameter is chosen as in GenQuery; here only
                                            // the returned expression node is turned into SQL.
                                            if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                                            else
                                            {
                                                if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                                                lambda_para = curr_lambda_para;
                                            }
                                            IExpressionNode seqexpr = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out filterexpr1, out filterdele1, out suc);
                                            if (!suc) return null;
                                            {
                                                {
                                                    {
                                                        {
                                                            {
                                                                {
                                                                    {
                                                                        {
                                                                            {
                                                                                // Filter text is composed from up to three parts:
                                                                                // the sequence predicate S, the current filter C,
                                                                                // and the context's Post filter X. With all three,
                                                                                // the text becomes ( S ) And ( C ) And ( X ). With S
                                                                                // and X only, it becomes ( S ) And ( X ), and with C
                                                                                // and X, ( C ) And ( X ). A single part is written
                                                                                // unwrapped, and with none there is no filter.
                                                                                if (seqexpr != null)
                                                                                {
                                                                                    string code;
                                                                                    seqexpr.ToSql(cntx, rspecs, repoquery, joins, lastItem, false, out code);
                                                                                    if (CurrFilterExpr != null)
                                                                                    {
                                                                                        // The other parts are rendered into a scratch
                                                                                        // SqlQueryExpr only for its FilterExpr text, while
                                                                                        // their joins still go into the shared tree.
                                                                                        SqlQueryExpr filterexprsql = new SqlQueryExpr();
                                                                                        CurrFilterExpr.ToSql(cntx, rspecs, filterexprsql, joins, lastItem, false, out code);
                                                                                        repoquery.FilterExpr.Insert(0, "( ");
                                                                                        repoquery.FilterExpr.Append(" ) And ( " + filterexprsql.FilterExpr + " )");
                                                                                    }
                                                                                    // cntx is dereferenced on every path from here, so
                                                                                    // this method needs a non-null context, although
                                                                                    // GetEntityProperty accepts a null one.
                                                                                    if(cntx.ContextFilterExpr("Post")!=null && cntx.ContextFilterExpr("Post") is IExpressionNode)
                                                                                    {
                                                                                        IExpressionNode ctn_filterexpr = cntx.ContextFilterExpr("Post") as IExpressionNode;
                                                                                        SqlQueryExpr filterexprsql = new SqlQueryExpr();
                                                                                        ctn_filterexpr.ToSql(cntx, rspecs, filterexprsql, joins, lastItem, false, out code);
                                                                                        if (CurrFilterExpr != null)
                                                                                        {
                                                                                            repoquery.FilterExpr.Append(" And ( " + filterexprsql.FilterExpr + " )");
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            repoquery.FilterExpr.Insert(0, "( ");
                                                                                            repoquery.FilterExpr.Append(" ) And ( " + filterexprsql.FilterExpr + " )");
                                                                                        }    
                                                                                    }                                                                                                                          
                                                                                }
                                                                                else if (CurrFilterExpr != null)
                                                                                {
                                                                                    string code;
                                                                                    CurrFilterExpr.ToSql(cntx, rspecs, repoquery, joins, lastItem, false, out code);
                                                                                    if(cntx.ContextFilterExpr("Post")!=null && cntx.ContextFilterExpr("Post") is IExpressionNode)
                                                                                    {
                                                                                        IExpressionNode ctn_filterexpr = cntx.ContextFilterExpr("Post") as IExpressionNode;
                                                                                        SqlQueryExpr filterexprsql = new SqlQueryExpr();
                                                                                        ctn_filterexpr.ToSql(cntx, rspecs, filterexprsql, joins, lastItem, false, out code);
                                                                                        repoquery.FilterExpr.Insert(0, "( ");
                                                                                        repoquery.FilterExpr.Append(" ) And ( " + filterexprsql.FilterExpr + " )");
                                                                                    }                                                                                    
                                                                                }
                                                                                else if (cntx.ContextFilterExpr("Post") != null && cntx.ContextFilterExpr("Post") is IExpressionNode)
                                                                                {
                                                                                    IExpressionNode ctn_filterexpr = cntx.ContextFilterExpr("Post") as IExpressionNode;
                                                                                    string code;
                                                                                    ctn_filterexpr.ToSql(cntx, rspecs, repoquery, joins, lastItem, false, out code);
                                                                                }
                                                                                return repoquery;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            #endregion    
            
        }
        
        /// <summary>
        /// Id-ordered provider, built the same way as the other property providers. Its GenQuery
        /// holds the merged sequence and current-filter predicates in final_filterexpr and
        /// final_filterdele.
        /// </summary>
        public class QueryFromId : QueryProvider
        {
            
            public QueryFromId(string[] keys)
            {
                _keys = keys;
            }
            
            public override QueryGenerator CreateCopy()
            {
                // The copy reuses p and the same key array, not a copy of the array.
                return new QueryFromId(_keys){p = p, _keys = _keys};
            }
            
            public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Post> query;
                // The first else pairs with the inner IQueryable test, and the else if pairs with
                // Sorter.Ascending. So ascending always takes OrderBy and descending takes
                // OrderByDescending, each using the Queryable overload when Source supports it.
                if (Sorter.Ascending) if(Source is IQueryable<Post>) query = (Source as IQueryable<Post>).OrderBy(d => d.Id); else query = Source.OrderBy(d => d.Id);
                else if(Source is IQueryable<Post>) query = (Source as IQueryable<Post>).OrderByDescending(d => d.Id); else query = Source.OrderByDescending(d => d.Id);
                // The current then-by node may replace query through ref; a failure ends the call
                // with null.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref query, out suc);
                    if (!suc) return null;
                }
                {
                    if (_keys!=null&&_keys.Length>0)
                    {
                        // Only then-by tokens named in _keys are considered, in Sorter.ThenBys
                        // order; a null or empty _keys skips this step.
                        var thenkeys = from d in Sorter.ThenBys where _keys.Contains(d.Name) select d;
                        var prior = Sorter.ForwardPath;
                        foreach (var thenby in thenkeys)
                        {
                            if (!thenby.IsEntityAccess)
                            {
                                // Tokens that are navigations, or that come right after one, are
                                // not appended here.
                                if (thenby.PrevBy==null || !thenby.PrevBy.IsEntityAccess)
                                {
                                    bool exists = false;
                                    foreach (var node in prior) 
                                    {
                                        // A name match on the forward path means the sorter
                                        // already orders by this key, so it is not appended twice.
                                        if (node.Name == thenby.Name)
                                        {
                                            exists = true;
                                            break;
                                        }
                                    }
                                    if (!exists)
                                    {
                                        thenby.CurrDir = Sorter.CurrDir;
                                        {
                                            SortNode sort;
                                            // Append receives the sorter's ascending flag and may
                                            // replace query through ref.
                                            thenby.Node.Append(ref query, Sorter.Ascending, out sort, out suc);
                                            if (!suc)
                                            {
                                                return null;
                                            }
                                        }
                                    } 
                                }
                            }
                        }
                    }
                    {
                        Expression<Func<Post, bool>> filterexpr1 = null;
                        Func<Post, bool> filterdele1 = null;

                        ParameterExpression lambda_para;
                        // Using _currFilter's parameter keeps the later AndAlso of both bodies
                        // bound to a single parameter. Otherwise a parameter named d is created
                        // once and kept in curr_lambda_para.
                        if (_currFilter != null) lambda_para = _currFilter.Parameters[0];
                        else
                        {
                            if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Post), "d");
                            lambda_para = curr_lambda_para;
                        }
                        IExpressionNode seqexpr = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out filterexpr1, out filterdele1, out suc);
                        if (!suc) return null;

                        // Without a current filter, the sequence predicate stands alone. With one,
                        // the two are ANDed in both expression and delegate form, and without a
                        // sequence predicate the current filter is used alone.
                        var final_filterexpr = filterexpr1; var final_filterdele = filterdele1;
                        if (_currFilter != null)
                        {
                            if (final_filterexpr != null)
                            {
                                final_filterexpr = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(filterexpr1.Body, _currFilter.Body), lambda_para);
                                // The delegate closes over filterdele1 and _currFilter0 and
                                // evaluates the sequence test first, so the current filter runs
                                // only for posts that pass it.
                                final_filterdele = (d)=> { return filterdele1(d) && _currFilter0(d); };
                            }
                            else
                            {
                                final_filterexpr = _currFilter;
                                final_filterdele = _currFilter0;
                            }
                        }
                        // Queryable sources get the expression and in-memory ones get the
                        // delegate, which falls back to filterdele1 when final_filterdele is null.
                        // No Where is added when there is no final expression.
                        if (final_filterexpr != null)
                            if (query is IQueryable<Post>)
                                query = (query as IQueryable<Post>).Where(final_filterexpr);
                            else query = query.Where(final_filterdele == null ? filterdele1 : final_filterdele);
                    }
                    return query;
                }
            }
        }
        
        public partial class QueryFromPostTypeId : QueryProvider
        {            
        }
    }
}
