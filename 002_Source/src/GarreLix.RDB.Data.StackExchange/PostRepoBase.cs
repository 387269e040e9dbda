/*
 * Declares the storage operations a Post repository must provide, and builds the sort and filter
 * queries those operations receive. GetSortOptions creates a fresh set of root sort tokens on each
 * call. _buildSorter walks from that set through each token's ThenBys, matching names from a token
 * list. GetRepoQuery joins the chosen sort chain with the query's filter and the set's own filter,
 * then parses the result into a PostFilter. NextSorters and NextFilters repeat the same parse to
 * offer the tokens that may come next. The nested QueryProvider turns the last post seen into a
 * cached, compiled predicate and into property text for filter expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Linq.Expressions;
using System.IO;
using System.Collections;

using System.Web;
using System.Runtime.Caching;
using GarreLix.RDB.Data.StackExchange.Resources;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
        /// <summary>
        /// Members that derived repositories implement. Parameters named queryptr have the
        /// SortToken type that GetRepoQuery and BuildSorter return.
        /// </summary>
        public abstract string NextJoin(string membname, string psetid);
        public abstract bool RepoDoesExist(CallContext cntx);
        public abstract PostUpdateResult RepoAddOrUpdate(CallContext cntx, Post entity);
        public abstract Post RepoLookupByKey(CallContext cntx, int _Id);
        public abstract Post RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        public abstract List<Post> RepoLookupByNature(CallContext cntx, byte _PostTypeId, Nullable<int> _OwnerUserId, String _Title, DateTime _CreationDate);
        public abstract Tuple<String, bool> RepoLoadEntityBody(CallContext cntx, int _Id);
        public abstract Post LoadUpperUpperRef(CallContext cntx, Post entity);
        public abstract PostType LoadUpperPostTypeRef(CallContext cntx, Post entity);
        public abstract User LoadUpperUser_LastEditorUserId(CallContext cntx, Post entity);
        public abstract User LoadUpperUser_OwnerUserId(CallContext cntx, Post entity);
        public abstract IEnumerable<Comment> RepoQueryLowerComments(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<Comment> RepoQueryAllLowerComments(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<Post> RepoQueryLowerPosts(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<Post> RepoQueryAllLowerPosts(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<PostTag> RepoQueryLowerPostTags(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<PostTag> RepoQueryAllLowerPostTags(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, Post entity, SortToken queryptr);
        public abstract IEnumerable<EntityAbs<Post>> RepoLoadRoots(CallContext cntx);
        public abstract EntityAbs<Post> RepoLoadParent(CallContext cntx, EntityAbs<Post> node);
        public abstract IEnumerable<EntityAbs<Post>> RepoLoadChildren(CallContext cntx, EntityAbs<Post> node);
        /// <summary>
        /// The defaults of -1 for uplev and lowlev are passed straight through; their meaning is
        /// set by the implementation.
        /// </summary>
        public abstract EntityAbs<Post> RepoLoadHierarchyRecurs(CallContext cntx, Post entity, int uplev = -1, int lowlev = -1);
        public abstract Int64 RepoQueryItemCount(CallContext cntx, SortToken queryptr);
        public abstract IEnumerable<Post> RepoQuery(CallContext cntx, SortToken queryptr, Nullable<int> maxcount = null);
        public abstract IEnumerable<Post> RepoQueryAll(CallContext cntx, SortToken queryptr, Nullable<int> maxcount = null);
        public abstract Int64 RepoConstraintQueryCount(CallContext cntx, PostSetConstraints constraints, SortToken queryptr);
        public abstract ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, PostSetConstraints[] cnstSets, SortToken queryptr);
        public abstract IEnumerable<Post> RepoConstraintQuery(CallContext cntx, PostSetConstraints constraints, SortToken queryptr, Nullable<int> maxcount = null);
        public abstract IEnumerable<Post> RepoConstraintQueryAll(CallContext cntx, PostSetConstraints constraints, SortToken queryptr, Nullable<int> maxcount = null);
        /// <summary>
        /// Paging members take the previous page's last Post as prevlast, so a page is placed
        /// relative to an item rather than by an offset.
        /// </summary>
        public abstract PostPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Post prevlast, Nullable<int> maxblocks = null);
        public abstract IEnumerable<Post> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Post prevlast);
        /// <summary>
        /// Fixes both set identifiers to "PostSetDS", so any provider derived from this base
        /// reports the same set as its own and as its parent set.
        /// </summary>
        public abstract class QueryProviderBase : QueryGenerator
        {
            public override String SetTypeID
            {
                get
                {
                    return "PostSetDS";
                }
            }
            public override String ParentSetTypeID
            {
                get
                {
                    return "PostSetDS";
                }
            }

        }
        /// <summary>
        /// A provider for the sort token that GetSortOptions adds at index 25 when BackTracking is
        /// true. It has no parser of its own and hands property lookups on to the provider of the
        /// node's current ThenBy.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator
        {
            public override String SetTypeID
            {
                get
                {
                    return "PostSetDS";
                }
            }
            public override String ParentSetTypeID
            {
                get
                {
                    return "PostSetDS";
                }
            }
            public override IExpressionNode CreateParser()
            {
                // A null parser means filter text cannot be parsed directly against this provider.
                return null;
            }
            public CurrentTableQueryProvider(SortToken[] keys)
            {
                _keys = keys;
            }


            public override QueryGenerator CreateCopy()
            {
                // The copy shares the same _keys array and also carries over p.
                return new CurrentTableQueryProvider(_keys) { p = this.p };
            }
            /// <summary>
            /// Name lookups always succeed and return an empty string. Each call counts one step.
            /// </summary>
            public override String GetEntityProperty(CallContext cntx, object item, String Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
                steps = steps + 1;
                return "";
            }
            /// <summary>
            /// Adds one step for this hop and then delegates to the provider of Node.CurrThenBy.
            /// The total in steps therefore grows by one for every current-table link in the chain.
            /// </summary>
            public override String GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps = steps + 1;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
            }
            public override String GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps = steps + 1;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
            }
            /// <summary>
            /// Holds the root "Id" tokens passed in by GetSortOptions.
            /// </summary>
            private SortToken[] _keys;
        }

        public StackExchangeRepoBase RDBContext { get; set; }

        /// <summary>
        /// Builds the lead sort token and loads a parsed filter into its provider. With no query
        /// expression, the default sort is the root token named "Id". If that lookup finds nothing,
        /// lead_query is null.
        /// </summary>
        public SortToken GetRepoQuery(QueryExpresion qexpr, PostSet set)
        {
            SortToken lead_query;

            if (qexpr == null)
            {
                List<SortToken> sorters = GetSortOptions(false);
                lead_query = sorters.Where(d => d.Name == "Id").SingleOrDefault();
            }
            else
            {
                // BuildSorter removes comma tokens from qexpr.OrderTks in place, so the caller's
                // list changes.
                BuildSorter(qexpr.OrderTks, out lead_query);
            }
            IExpressionNode filter = new PostFilter(); ;
            string filter_str = "";
            // Joins the filter token names with single spaces. For example, tokens Score, >, 5
            // give "Score > 5".
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken t in qexpr.FilterTks)
                    filter_str += (filter_str == "" ? "" : " ") + t.TkName;
            }
            // Both filters must hold when both exist. With "Score > 5" and a set filter
            // "PostTypeId == 1", the result is "( Score > 5 ) && ( PostTypeId == 1 )".
            if (!string.IsNullOrEmpty(set.SetFilter))
            {
                if (string.IsNullOrEmpty(filter_str))
                    filter_str = set.SetFilter;
                else filter_str = "( " + filter_str + " ) && ( " + set.SetFilter + " )";
            }
            if (filter_str != "")
            {
                // ParseBlock returns the node where parsing stopped. The text counts as complete
                // only when that node is the root filter passed in. Any other node, such as an
                // open group, raises an exception.
                IExpressionNode endf = lead_query.Provider.ParseBlock(filter, filter_str);
                if (endf != filter)
                    throw new Exception("filter expression error");
                (lead_query.Provider as QueryProvider).InitQuery(filter);
            }
            return lead_query;
        }

        /// <summary>
        /// Builds a new list of root sort tokens on every call, so callers can set directions and
        /// selection flags without affecting other calls. Tokens are numbered 0 to 25 by the third
        /// constructor argument.
        /// </summary>
        public static List<SortToken> GetSortOptions(bool BackTracking = false)
        {
            List<SortToken> current = new List<SortToken>();

            #region root sorters
            // ordbases collects the two Id tokens. They become the key tokens of the reference
            // sorters below.
            List<SortToken> ordbases = new List<SortToken>();

            // Token 0 goes only into ordbases and is never offered as a root option.
            SortToken tk_ = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 0);
            ordbases.Add(tk_);

            tk_ = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 1);
            current.Add(tk_);
            ordbases.Add(tk_);

            // Tokens 2 to 20 each sort on one column of Post and take the string key "Id".
            tk_ = new SortToken(new QueryFromPostTypeId(new string[] {"Id"}), new PostTypeIdSort(false, false, false), 2);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromLastEditorUserId(new string[] {"Id"}), new LastEditorUserIdSort(true, true, false), 3);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromOwnerUserId(new string[] {"Id"}), new OwnerUserIdSort(true, true, false), 4);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromParentId(new string[] {"Id"}), new ParentIdSort(true, true, false), 5);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromLastEditorDisplayName(new string[] {"Id"}), new LastEditorDisplayNameSort(true, false, false), 6);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromOwnerDisplayName(new string[] {"Id"}), new OwnerDisplayNameSort(true, false, false), 7);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromTags(new string[] {"Id"}), new TagsSort(true, false, false), 8);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromTitle(new string[] {"Id"}), new TitleSort(true, false, false), 9);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromAcceptedAnswerId(new string[] {"Id"}), new AcceptedAnswerIdSort(true, true, false), 10);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromCreationDate(new string[] {"Id"}), new CreationDateSort(false, false, false), 11);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromAnswerCount(new string[] {"Id"}), new AnswerCountSort(true, true, false), 12);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromClosedDate(new string[] {"Id"}), new ClosedDateSort(true, true, false), 13);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromCommentCount(new string[] {"Id"}), new CommentCountSort(true, true, false), 14);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromCommunityOwnedDate(new string[] {"Id"}), new CommunityOwnedDateSort(true, true, false), 15);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromFavoriteCount(new string[] {"Id"}), new FavoriteCountSort(true, true, false), 16);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromLastActivityDate(new string[] {"Id"}), new LastActivityDateSort(true, true, false), 17);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromLastEditDate(new string[] {"Id"}), new LastEditDateSort(true, true, false), 18);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromScore(new string[] {"Id"}), new ScoreSort(true, true, false), 19);
            current.Add(tk_);

            tk_ = new SortToken(new QueryFromViewCount(new string[] {"Id"}), new ViewCountSort(true, true, false), 20);
            current.Add(tk_);

            // Tokens 21 to 24 follow references to a related Post, PostType or User. Each receives
            // its own copy of the ordbases array as its keys.
            current.Add(new SortToken(new QueryFromUpperRef(ordbases.ToArray()), new UpperRefSort(true, false, false), 21));
            current.Add(new SortToken(new QueryFromPostTypeRef(ordbases.ToArray()), new PostTypeRefSort(false, false, false), 22));
            current.Add(new SortToken(new QueryFromUser_LastEditorUserId(ordbases.ToArray()), new User_LastEditorUserIdSort(true, false, false), 23));
            current.Add(new SortToken(new QueryFromUser_OwnerUserId(ordbases.ToArray()), new User_OwnerUserIdSort(true, false, false), 24));

            // The current-table token is added only on request. NextSorters shows it as "this".
            if (BackTracking) current.Add(new SortToken(new CurrentTableQueryProvider(ordbases.ToArray()), new CurrTableSort(), 25));

            #endregion

            return current;
        }

        /// <summary>
        /// Removes every token whose trimmed name is ",", changing the list in place. The loop runs
        /// once per original element, and i only moves forward when nothing is removed. For
        /// example, [Title, ",", Score, desc] keeps Title (i=1), removes "," (i stays 1), then
        /// keeps Score and desc, leaving [Title, Score, desc].
        /// </summary>
        private static void trimOrderExpr(List<QToken> l)
        {
            int c = l.Count;
            int i = 0;
            for (int j = 0; j < c; j++)
            {
                if (l[i].TkName.Trim() == ",")
                {
                    l.RemoveAt(i);
                }
                else i++;
            }
        }

        /// <summary>
        /// Returns the last node of the parsed sort chain and gives the root node in lead. The flag
        /// that records whether the list ended on a direction is dropped here.
        /// </summary>
        public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
        {
            bool IsDir;
            return _buildSorter(sorters, out IsDir, out lead);
        }

        /// <summary>
        /// Parses a list such as [Title, desc, ...]. The first token must name a root option. "asc"
        /// or "desc", in any letter case, sets the direction of the current node. Any other token
        /// moves to the child of that name in the current node's ThenBys. An unknown name at any
        /// step throws "sort syntax error". An empty list returns null, and lead stays null.
        /// </summary>
        public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
        {
            SortToken next = null;
            lead = null;
            trimOrderExpr(sorters);
            IsDir = false;
            for (int i = 0; i < sorters.Count; i++)
            {
                if (i == 0)
                {
                    List<SortToken> current = GetSortOptions(false);
                    next = current.Where(d => d.Name == sorters[0].TkName).SingleOrDefault();
                    if (next == null) throw new Exception("sort syntax error");
                    lead = next;
                    IsDir = false;
                    continue;
                }
                else if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
                {
                    if (next != null)
                        next.CurrDir = sorters[i].TkName.ToLower() == "asc" ? next.Directions[0] : next.Directions[1];
                    // IsDir stays true only if no later name token resets it, so it tells whether
                    // the final token was a direction.
                    IsDir = true;
                    continue;
                }
                else
                {
                    next = next.ThenBys.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
                }
                if (next == null) throw new Exception("sort syntax error");
                IsDir = false;
            }
            // Only the final node of the chain is marked as selected.
            if (next != null) next.IsNodeSelected = true;
            return next;
        }

        /// <summary>
        /// Suggests what may follow a partial sort list. Sort tokens are offered when the list is
        /// empty, when it ends on a direction, or when the last node is an entity access. Otherwise
        /// the only choices are asc and desc.
        /// </summary>
        public static TokenOptions NextSorters(List<QToken> sorters)
        {
            SortToken node, head;
            bool IsDir;
            node = _buildSorter(sorters, out IsDir, out head);
            bool IsEntityAccess = false;
            IEnumerable<SortToken> ops;
            if (node == null)
            {
                // With nothing parsed yet, the choices are the root options without the
                // current-table token.
                ops = GetSortOptions(false);
            }
            else
            {
                ops = node.ThenBys;
                IsEntityAccess = node.IsEntityAccess;
            }

            TokenOptions to = new TokenOptions();
            to.Hint = "";
            to.CanBeClosed = false;
            to.Options = new List<QToken>();
            // IsEntityAccess is only set when node is not null. Current-table tokens are therefore
            // hidden only after an entity-access node.
            if (node == null || IsDir || node.IsEntityAccess)
            {
                QToken dirtk;
                foreach (SortToken st in ops)
                {
                    if (IsEntityAccess && st.Node is CurrTableSortBase) continue;
                    dirtk = new QToken();
                    dirtk.TkName = st.Name;
                    if (st.Node is CurrTableSortBase)
                        dirtk.DisplayAs = "this";
                    else dirtk.DisplayAs = st.DisplayLabel;
                    dirtk.IsEntityAccess = st.IsEntityAccess;
                    to.Options.Add(dirtk);
                }
                // A head exists once at least one token has been parsed, so the sort expression so
                // far can be shown and the list can be closed.
                if (head != null)
                {
                    to.CurrentExpr = head.SortExprCode;
                    to.CanBeClosed = true;
                }
            }
            else
            {
                // These direction tokens carry IsExternal, which sets them apart from sort-option
                // tokens.
                QToken dirtk = new QToken();
                dirtk.TkName = "asc";
                dirtk.DisplayAs = StringResources.Ascending;
                dirtk.IsExternal = true;
                to.Options.Add(dirtk);

                dirtk = new QToken();
                dirtk.TkName = "desc";
                dirtk.DisplayAs = StringResources.Descending;
                dirtk.IsExternal = true;
                to.Options.Add(dirtk);
            }

            return to;
        }
        /// <summary>
        /// Suggests what may follow the filter tokens already entered, given the text tkstr the
        /// user is typing. It sorts with the query's own order tokens, removing commas from them in
        /// place. It parses the joined filter into a new PostFilter and then asks the node where
        /// parsing stopped to match tkstr.
        /// </summary>
        public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
        {
            SortToken lead_query;
            BuildSorter(qexpr.OrderTks, out lead_query);
            PostFilter filter = new PostFilter();
            string filter_str = "";
            foreach (QToken t in qexpr.FilterTks)
                filter_str += (filter_str == "" ? "" : " ") + t.TkName;
            QToken dirtk;
            {
                List<TextToken> TextTokenOut = new List<TextToken>();
                // fw is the node where parsing stopped, for example an open group. It is not
                // always the root filter.
                IExpressionNode fw = lead_query.Provider.ParseBlock(filter, filter_str);
                if (fw == null)
                    throw new Exception("syntax error");
                var tnodes = qexpr.FilterTks;
                // Keeps the last filter token, or null when there are none. It is used below to
                // decide whether to offer ")".
                QToken tkn = null; foreach (QToken q in tnodes) { tkn = q; }

                // A null node or a failed match both throw. MatchOps also supplies the candidate
                // text tokens and a hint string.
                if (fw == null || !fw.MatchOps(0, tkstr.TrimStart(), out TextTokenOut, out string hint))
                {
                    throw new Exception("syntax error");
                }
                TokenOptions to = new TokenOptions();
                to.Hint = hint;
                // The filter can be closed only when parsing ended back at the root and that root
                // FilterExpr reports it is complete.
                to.CanBeClosed = fw == filter && fw is FilterExpr && (fw as FilterExpr).IsCompleted;
                if (to.CanBeClosed && qexpr.FilterTks.Count > 0)
                {
                    // The query is initialised only for a closable, non-empty filter, so
                    // FilterExprCode can be shown as the current expression.
                    QueryProvider qd = lead_query.Provider as QueryProvider;
                    qd.InitQuery(fw, true);
                    to.CurrentExpr = qd.FilterExprCode;
                }
                to.Options = new List<QToken>();
                foreach (TextToken tt in TextTokenOut)
                {
                    dirtk = new QToken { TkType = tt.TokenType.ToString(), TkName = tt.Token_, DisplayAs = tt.Token_ };
                    to.Options.Add(dirtk);
                }

                // When no tokens match, the hint decides QuoteVal. QuoteVal is true exactly when
                // the hint equals the string-value hint resource.
                if (to.Options.Count == 0)
                    to.QuoteVal = hint == StringResources.StrValHint;
                else if (fw is FilterExpr && tkn != null && tkn.TkName != "(")
                {
                    IExpressionNode f_;
                    for (f_ = fw; f_ != null; f_ = f_.Parent_)
                        if (f_ is FilterExpr && (f_ as FilterExpr).IsGroup)
                        {
                            to.Options.Add(new QToken { TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")" });
                            break;
                        }
                }
                return to;
            }

        }

        public abstract partial class QueryProvider : QueryProviderBase
        {
            /// <summary>
            /// _keys holds key names as strings and _skeys holds key sort tokens; both are filled
            /// by derived providers.
            /// </summary>
            protected String[] _keys;
            protected SortToken[] _skeys;

            protected ParameterExpression curr_lambda_para;

            protected IExpressionNode LocalFilterExpr;
            public IExpressionNode CurrFilterExpr;
            public IExpressionNode BuildinFilterExpr;

            /// <summary>
            /// _currFilter is the filter as an expression tree, and _currFilter0 is the same filter
            /// compiled to a delegate.
            /// </summary>
            protected Expression<Func<Post, bool>> _currFilter;
            protected Func<Post, bool> _currFilter0;
            /// <summary>
            /// Set during query initialisation. NextFilters reads it to show the current filter
            /// text.
            /// </summary>
            public String FilterExprCode = "";
            /// <summary>
            /// lastItem is the post to continue after. suc reports whether a query could be built.
            /// </summary>
            public abstract IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc);

            public QueryProvider()
            {
            }

            public IEnumerable<Post> Source
            {
                get; set;
            }
            public bool IsMainList
            {
                get
                {
                    return true;
                }
            }
            public override IExpressionNode CreateParser()
            {
                return new PostFilter();
            }
            /// <summary>
            /// Builds a predicate that selects posts following lastItem in sort order. With no
            /// lastItem it returns null, leaves suc true and leaves both predicates null. The
            /// filter text from GetSeqFilterExpression is parsed against a constant lastItem. The
            /// resulting lambda and its compiled delegate are cached in SeqFilters.
            /// </summary>
            protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, Post lastItem, String[] Keys, ParameterExpression d,
                out Expression<Func<Post, bool>> pred, out Func<Post, bool> pred0, out bool suc)
            {
                suc = true;
                pred0 = null;
                pred = null;
                IExpressionNode fl = null;
                if (lastItem != null)
                {
                    string expr_filter = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
                    if (!suc)
                        return null;
                    // The key joins the post Id with the filter text. For Id 42 and text T, the
                    // key is "42_(T)".
                    String cache_key = lastItem.Id + "_(" + expr_filter + ")";
                    ArrayList oc = null;
                    // Each cached entry holds, in order: the expression, the compiled delegate,
                    // the parameter and the parsed root. An entry is reused only when it was built
                    // with the same ParameterExpression instance as d. A tree built on another
                    // parameter instance cannot be combined with expressions that use d.
                    if (SeqFilters.TryGetValue(cache_key, out oc) && (oc[2] as ParameterExpression) == d)
                    {
                        pred = oc[0] as Expression<Func<Post, bool>>;
                        pred0 = oc[1] as Func<Post, bool>;
                        fl = oc[3] as IExpressionNode;
                    }
                    else
                    {
                        IExpressionNode rootfilter = this.CreateParser();
                        // As in GetRepoQuery, the text parsed fully only if ParseBlock returns the
                        // root node itself.
                        IExpressionNode eroot = ParseBlock(rootfilter, expr_filter);
                        if (eroot != null && rootfilter == eroot)
                        {
                            // lastItem becomes a constant node in the tree. The predicate compares
                            // each candidate post, bound to d, with that fixed post.
                            ConstantExpression expr1 = Expression.Constant(lastItem);
                            string hint;
                            Expression bodyExpr = eroot.Output(d, expr1, false, out hint);

                            pred = Expression.Lambda<Func<Post, bool>>(bodyExpr, d);
                            pred0 = pred.Compile();
                            // An entry under the same key but with another parameter is
                            // overwritten in place. A missing entry is added.
                            if (oc == null)
                            {
                                oc = new ArrayList();
                                oc.Add(pred);
                                oc.Add(pred0);
                                oc.Add(d);
                                oc.Add(rootfilter);
                                SeqFilters.Add(cache_key, oc);
                            }
                            else
                            {
                                oc[0] = pred;
                                oc[1] = pred0;
                                oc[2] = d;
                                oc[3] = rootfilter;
                            }
                            fl = rootfilter;
                        }
                        else suc = false;
                    }
                    return fl;
                }
                return null;
            }

            /// <summary>
            /// Gives the text a filter expression uses for a property of the item. Reference values
            /// become "lastItem." + Path + Name, with expr true. A null value becomes the literal
            /// "null", with expr false. Dates become invariant literals "yyyy-MM-dd HH:mm:ss.fff
            /// Utc", with expr false. Unknown names set suc to false and return an empty string.
            /// Every known name sets term to true, and steps is not changed.
            /// </summary>
            public override String GetEntityProperty(CallContext cntx, object item, String Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // GetItem is called with false and the result is used directly. Nullable
                // properties are tested for null; Id, PostTypeId and Body are not.
                Post lastItem = GetItem(item, false);
                switch (Name)
                {
                    case "Id":
                        term = true;
                        return "lastItem." + Path + "Id";
                    case "PostTypeId":
                        term = true;
                        return "lastItem." + Path + "PostTypeId";
                    case "LastEditorUserId":
                        term = true;
                        if (lastItem.LastEditorUserId == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "LastEditorUserId";
                    case "OwnerUserId":
                        term = true;
                        if (lastItem.OwnerUserId == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "OwnerUserId";
                    case "ParentId":
                        term = true;
                        if (lastItem.ParentId == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "ParentId";
                    case "Body":
                        term = true;
                        return "lastItem." + Path + "Body";
                    case "LastEditorDisplayName":
                        term = true;
                        if (lastItem.LastEditorDisplayName == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "LastEditorDisplayName";
                    case "OwnerDisplayName":
                        term = true;
                        if (lastItem.OwnerDisplayName == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "OwnerDisplayName";
                    case "Tags":
                        term = true;
                        if (lastItem.Tags == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "Tags";
                    case "Title":
                        term = true;
                        if (lastItem.Title == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "Title";
                    case "AcceptedAnswerId":
                        term = true;
                        if (lastItem.AcceptedAnswerId == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "AcceptedAnswerId";
                    // CreationDate has no null test and is always written as a date literal, not
                    // as a reference to lastItem.
                    case "CreationDate":
                        expr = false;
                        term = true;
                        return lastItem.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "AnswerCount":
                        term = true;
                        if (lastItem.AnswerCount == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "AnswerCount";
                    case "ClosedDate":
                        expr = false;
                        term = true;
                        if (lastItem.ClosedDate == null) { expr = false; return "null"; }
                        return lastItem.ClosedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "CommentCount":
                        term = true;
                        if (lastItem.CommentCount == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "CommentCount";
                    case "CommunityOwnedDate":
                        expr = false;
                        term = true;
                        if (lastItem.CommunityOwnedDate == null) { expr = false; return "null"; }
                        return lastItem.CommunityOwnedDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "FavoriteCount":
                        term = true;
                        if (lastItem.FavoriteCount == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "FavoriteCount";
                    case "LastActivityDate":
                        expr = false;
                        term = true;
                        if (lastItem.LastActivityDate == null) { expr = false; return "null"; }
                        return lastItem.LastActivityDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "LastEditDate":
                        expr = false;
                        term = true;
                        if (lastItem.LastEditDate == null) { expr = false; return "null"; }
                        return lastItem.LastEditDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "Score":
                        term = true;
                        if (lastItem.Score == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "Score";
                    case "ViewCount":
                        term = true;
                        if (lastItem.ViewCount == null) { expr = false; return "null"; }
                        return "lastItem." + Path + "ViewCount";
                    default:
                        suc = false;
                        return "";
                }
            }
            /// <summary>
            /// A SortToken lookup always uses the overload with Prefix set to true.
            /// </summary>
            public override String GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
            }
        }

    }
}
