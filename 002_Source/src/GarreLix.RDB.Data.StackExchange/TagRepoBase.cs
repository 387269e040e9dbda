/*
 * Builds sort chains and filter predicates for Tag queries from tokenized query expressions, and
 * applies them either as LINQ orderings and Where clauses or as SQL ORDER BY and WHERE text. Order
 * tokens are resolved into a chain of SortToken nodes taken from GetSortOptions; filter tokens are
 * joined into one string, parsed by the lead token's provider and compiled by InitQuery. GenQuery
 * and RepoSqlQuery then apply the chosen order, any extra key orders, a predicate for rows after a
 * given last item, and the filters. The compiled filters are cached in static dictionaries, and a
 * static global filter is shared by every provider. InitGlobalFilter clears the filter cache.
 * NextSorters and NextFilters work out the tokens that may follow a partly typed expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange {
    /// <summary>
    /// Abstract repository for Tag entities; the static members below parse query expressions for
    /// it, and the nested classes provide the query providers and sort nodes those expressions
    /// resolve to.
    /// </summary>
    public abstract class TagRepoBase : IJointSet {
        public abstract string NextJoin (string membname, string psetid);

        public StackExchangeRepoBase RDBContext { get; set; }

        public abstract bool RepoDoesExist (CallContext cntx);
        public abstract TagUpdateResult RepoAddOrUpdate (CallContext cntx, Tag entity);
        public abstract Tag RepoLookupByKey (CallContext cntx, int _Id);
        public abstract Tag RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        public abstract List<Tag> RepoLookupByNature (CallContext cntx, string _TagName);
        public abstract IEnumerable<PostTag> RepoQueryLowerPostTags(CallContext cntx, Tag entity, SortToken queryptr);
        public abstract IEnumerable<PostTag> RepoQueryAllLowerPostTags (CallContext cntx, Tag entity, SortToken queryptr);

        public abstract long RepoQueryItemCount (CallContext cntx, SortToken queryptr);
        public abstract IEnumerable<Tag> RepoQuery (CallContext cntx, SortToken queryptr, int? maxcount = null);
        public abstract IEnumerable<Tag> RepoQueryAll (CallContext cntx, SortToken queryptr, int? maxcount = null);
        public abstract TagPageBlock RepoGetPageBlocks (CallContext cntx, int pagesize, SortToken queryptr, Tag prevlast, int? maxblocks = null);
        public abstract IEnumerable<Tag> RepoGetPageItems (CallContext cntx, int pagesize, SortToken queryptr, Tag prevlast);

        /// <summary>
        /// Resolves a query expression into its lead sort token and attaches the compiled filter to
        /// that token's provider. A null expression falls back to the "Id" option. A non-null
        /// expression goes through BuildSorter, so an unknown sort name throws there.
        /// </summary>
        public SortToken GetRepoQuery (QueryExpresion qexpr, TagSet set) {
            SortToken lead;
            if (qexpr == null) {
                var l = GetSortOptions ();
                lead = l.Where (d => d.Name == "Id").SingleOrDefault ();
            } else {
                BuildSorter (qexpr.OrderTks, out lead);
            }

            // The parse must return this same root node. Any other result, for example a fragment
            // left incomplete, is reported as a filter error.
            IExpressionNode f = new TagFilter ();
            string fstr = "";
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0) {
                // Tokens are joined with single spaces. For example, tokens X, ==, 1 give "X ==
                // 1".
                foreach (QToken qt in qexpr.FilterTks)
                    fstr += (fstr == "" ? "" : " ") + qt.TkName;
            }
            // The set's own filter is ANDed with the user filter, and each side is bracketed so
            // its precedence is kept. "X == 1" combined with set filter S becomes "( X == 1 ) && (
            // S )".
            if (!string.IsNullOrEmpty (set.SetFilter)) {
                if (string.IsNullOrEmpty (fstr))
                    fstr = set.SetFilter;
                else
                    fstr = "( " + fstr + " ) && ( " + set.SetFilter + " )";
            }
            if (fstr != "") {
                var expr = lead.Provider.ParseBlock (f, fstr);
                if (expr != f)
                    throw new Exception ("filter expression error");

                (lead.Provider as TagRepoBase.QueryProvider).InitQuery (f);
            }
            return lead;
        }

        /// <summary>
        /// Lists the top-level sort choices: Id with sequence number 1 and TagName with sequence
        /// number 2. The first Id token, numbered 0, goes only into tks1. When BackTracking is set,
        /// a current-table token numbered 3 is added as well, and its provider holds both Id tokens
        /// as keys.
        /// </summary>
        public static List<SortToken> GetSortOptions (bool BackTracking = false) {
            var tks = new List<SortToken> ();

            var tks1 = new List<SortToken> ();
            var tk = new SortToken (new TagRepoBase.QueryFromId (new string[0]), new TagRepoBase.IdSort (false, false, false), 0);
            tks1.Add (tk); 
			tk = new SortToken (new TagRepoBase.QueryFromId (new string[0]), new TagRepoBase.IdSort (false, false, false), 1);
			tks.Add (tk);
			tks1.Add (tk);
			// TagName gets "Id" as its extra key, so rows with equal names are still put in a
			// fixed order by Id. Id itself gets no extra keys.
			tk = new SortToken (new TagRepoBase.QueryFromTagName (new string[] { "Id" }), new TagRepoBase.TagNameSort (false, false, false), 2);
            tks.Add (tk);
			if (BackTracking) {
				tks.Add(new SortToken(new TagRepoBase.CurrentTableQueryProvider(tks1.ToArray()), new TagRepoBase.CurrTableSort(), 3));
			}
			
			return tks;
        }

        // ---- query tokenizing functions ----

        private static void trimOrderExpr (List<QToken> l) {
            var num = l.Count;
            var nz = 0;
            for (var i = 0; i < num; i++) {
                if (l[nz].TkName.Trim () == ",") {
                    l.RemoveAt (nz);
                    continue;
                }
                nz++;
            }
        }

        /// <summary>
        /// Same as _buildSorter, but without reporting whether the last token was a direction.
        /// </summary>
        public static SortToken BuildSorter (List<QToken> sorters, out SortToken lead) {
            Boolean IsDir;
            return _buildSorter (sorters, out IsDir, out lead);
        }

        /// <summary>
        /// Walks the order tokens after commas are removed. The first token must name a top-level
        /// option. "asc" or "desc" sets the direction of the current node, using Directions[0] for
        /// ascending and Directions[1] for descending. Any other token must name a ThenBys option
        /// of the current node. Unknown names throw. The result is the last node reached, and lead
        /// is the first. For example, [TagName, ",", Id, desc] gives lead TagName, result Id with a
        /// descending direction, and IsDir true. An empty list returns null with a null lead.
        /// </summary>
        public static SortToken _buildSorter (List<QToken> sorters, out Boolean IsDir, out SortToken lead) {
            lead = null;
            IsDir = false;
            SortToken curr = null;
            SortToken cand;
            trimOrderExpr (sorters);
            for (var i = 0; i < sorters.Count; i++) {
                if (i == 0) {
                    var tks = GetSortOptions ();
					// At i == 0 a direction keyword is looked up as a sort name. No option is
					// named "asc" or "desc", so such a token throws here.
					cand = tks.Where (d => d.Name == sorters[i].TkName).SingleOrDefault ();
                    if (cand == null)
                        throw new Exception ("sort syntax error");
                    curr = cand;
                    lead = curr;
                } else if (sorters[i].TkName.ToLower () == "asc" || sorters[i].TkName.ToLower () == "desc") {
                    curr.CurrDir = sorters[i].TkName.ToLower() == "asc" ? curr.Directions[0] : curr.Directions[1];
                    IsDir = true;
                } else {
					cand = curr.ThenBys.Where (d => d.Name == sorters[i].TkName).SingleOrDefault ();
					if (cand == null)
                        throw new Exception ("sort syntax error");
                    curr = cand;
                    IsDir = false;
                }
            }
            // Marks the node the expression currently ends on.
            if (curr != null)
                curr.IsNodeSelected = true;
            return curr;
        }

        /// <summary>
        /// Works out the completion choices after the current order tokens. When nothing has been
        /// chosen yet, or the last token was a direction, or the current node is an entity access,
        /// the next field names are offered. Otherwise only asc and desc are offered, because the
        /// field just named still needs a direction.
        /// </summary>
        public static TokenOptions NextSorters (List<QToken> sorters) {
            SortToken curr, lead;
            bool IsDir;
            curr = _buildSorter (sorters, out IsDir, out lead);
            bool entityaccess = false;

            var tks = curr == null ? GetSortOptions () : curr.ThenBys.AsEnumerable();
            entityaccess = curr == null ? false : curr.IsEntityAccess;

            TokenOptions opts = new TokenOptions ();
            opts.Hint = "";
            opts.CanBeClosed = false;
            opts.Options = new List<QToken> ();
            // CanBeClosed becomes true only when a lead exists. This means a field list offered
            // right after a direction can also end the expression.
            if (curr == null || IsDir || curr.IsEntityAccess) {
                foreach (SortToken st in tks) {
                    // Under an entity-access node, further current-table options are skipped, so a
                    // current-table step is never offered directly after another one.
                    if (entityaccess && st.Node is CurrTableSortBase)
                        continue;
                    var t = new QToken ();
                    t.TkName = st.Name;
                    if (st.Node is CurrTableSortBase)
                        t.DisplayAs = "this";
                    else
                        t.DisplayAs = st.DisplayLabel;
                    t.IsEntityAccess = st.IsEntityAccess;
                    opts.Options.Add (t);
                }
                if (lead != null) {
                    opts.CurrentExpr = lead.SortExprCode;
                    opts.CanBeClosed = true;
                }
            } else {
                var t = new QToken ();
                t.TkName = "asc";
                t.DisplayAs = Resources.StringResources.Ascending;
                t.IsExternal = true;
                opts.Options.Add (t);
                t = new QToken ();
                t.TkName = "desc";
                t.DisplayAs = Resources.StringResources.Descending;
                t.IsExternal = true;
                opts.Options.Add (t);
            }
            return opts;
        }

        /// <summary>
        /// Works out the completion choices for a filter. It parses the filter tokens typed so far
        /// and matches the partial text tkstr from position 0. The returned text tokens become the
        /// options, and hint explains what is expected next. A parse or match failure throws.
        /// qexpr.OrderTks must resolve to a sorter, because its provider does the parsing.
        /// </summary>
        public static TokenOptions NextFilters (QueryExpresion qexpr, string tkstr) {
            SortToken sorter;
            BuildSorter (qexpr.OrderTks, out sorter);

            TagFilter pexpr = new TagFilter ();
            var filterstr = "";
            QToken prevtk = null;
            foreach (QToken qt in qexpr.FilterTks) {
                filterstr += (filterstr == "" ? "" : " ") + qt.TkName;
                prevtk = qt;
            }
            {
                var currFilter = sorter.Provider.ParseBlock (pexpr, filterstr);
                List<TextToken> tlist;
                string hint;
                if (currFilter == null || !currFilter.MatchOps (0, tkstr.TrimStart (), out tlist, out hint))
                    throw new Exception ("syntax error");

                {
                    TokenOptions opts = new TokenOptions ();
                    opts.Hint = hint;
                    // The filter can be closed only when the parse returned the root node itself
                    // and that node reports a completed expression.
                    opts.CanBeClosed = currFilter == pexpr && currFilter is FilterExpr && (currFilter as FilterExpr).IsCompleted;
                    if (opts.CanBeClosed && qexpr.FilterTks.Count > 0) {
                        QueryProvider provider = sorter.Provider as TagRepoBase.QueryProvider;
                        // refresh is true so the cache entry for this node is rebuilt and
                        // FilterExprCode reflects the tokens typed so far.
                        provider.InitQuery (currFilter, true);
                        opts.CurrentExpr = provider.FilterExprCode;
                    }
                    opts.Options = new List<QToken> ();
                    foreach (TextToken tt in tlist) {
                        var token = new QToken ();
                        token.TkType = tt.TokenType.ToString ();
                        token.TkName = tt.Token_;
                        token.DisplayAs = tt.Token_;

                        opts.Options.Add (token);
                    }

                    // With no token options, free text is expected. QuoteVal is set only when the
                    // hint is the string-value hint, so the value should be entered as a quoted
                    // string.
                    if (opts.Options.Count == 0) {
                        opts.QuoteVal = (hint == Resources.StringResources.StrValHint);
                    } else if (currFilter is FilterExpr && prevtk != null && prevtk.TkName != "(") {
                        for (var expr = currFilter; expr != null; expr = expr.Parent_) {
                            if (expr is FilterExpr && (expr as FilterExpr).IsGroup) {
                                var token = new QToken ();
                                token.TkType = TextToken.Kind.EndGroup.ToString ();
                                token.TkName = ")";
                                token.DisplayAs = ")";

                                opts.Options.Add (token);
                                break;
                            }
                        }
                    }
                    return opts;
                }
            }
        }
		
		#region Query_SortNode_Type
        /// <summary>
        /// Provider for the current-table step. It creates no parser of its own, and it hands
        /// property lookups on to the provider of the node that follows.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator {
            SortToken[] _keys;
            public override IExpressionNode CreateParser () {
                return null;
            }
            public CurrentTableQueryProvider (SortToken[] keys) {
                _keys = keys;
            }
            public override QueryGenerator CreateCopy () {
                // The copy shares the same key array and carries over p, the lambda parameter.
                return new TagRepoBase.CurrentTableQueryProvider (_keys) { p = p };
            }

            public override string SetTypeID { get { return "TagSetDS"; } }
    public override string ParentSetTypeID { get { return "TagSetDS"; } }

            /// <summary>
            /// A name lookup on the current table yields no property text but still succeeds and
            /// counts one step.
            /// </summary>
            public override string GetEntityProperty (CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc) {
                suc = true;
                expr = true;
                steps++;
                return "";
            }

            /// <summary>
            /// Counts this step, then continues on the node chosen after the current-table node,
            /// which must be set.
            /// </summary>
            public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc) {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty (cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
            }

            public override string GetEntityProperty (CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc) {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty (cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
            }
        }
        public abstract class QueryProviderBase : QueryGenerator  { 
             public override string SetTypeID { get { return "TagSetDS"; } }
    public override string ParentSetTypeID { get { return "TagSetDS"; } } 
        }
        /// <summary>
        /// Base for the Id and TagName providers. It keeps the extra key names, the current filter
        /// (as an expression tree and as a compiled delegate), and the static caches that every
        /// instance shares.
        /// </summary>
        public abstract class QueryProvider : TagRepoBase.QueryProviderBase  {
            /// <summary>
            /// Names of extra sort keys appended after the main order so equal values still come
            /// out in a fixed order.
            /// </summary>
            protected string[] _keys;
            /// <summary>
            /// Sort tokens whose names fill _keys when RepoSqlQuery finds _keys null.
            /// </summary>
            protected SortToken[] _skeys;

            /// <summary>
            /// Reused when there is no current filter. SeqFilters entries are reused only for the
            /// same parameter object, so a fresh parameter on every call would rebuild the
            /// predicate each time.
            /// </summary>
            protected ParameterExpression curr_lambda_para;

            /// <summary>
            /// Stands in as the Predicates key for a null filter, because a dictionary key cannot
            /// be null.
            /// </summary>
            static IExpressionNode _nullExprKey = new TagFilter ();
            /// <summary>
            /// Filter cache keyed by the filter node. Each entry holds, in order, the expression
            /// tree, the generated filter code and the compiled delegate.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList> ();
            /// <summary>
            /// Cache of predicates that select rows after a given last item, keyed by that item's
            /// Id plus the key expression. Each entry holds the expression, the compiled delegate,
            /// the lambda parameter and the parser node, in slots 0 to 3.
            /// </summary>
            protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList> ();

            protected IExpressionNode LocalFilterExpr;
            public IExpressionNode CurrFilterExpr;

            protected Expression<Func<Tag, bool>> _currFilter;
            protected Func<Tag, bool> _currFilter0;

            /// <summary>
            /// Global filter combined into every current filter built afterwards. InitGlobalFilter
            /// sets it and null clears it.
            /// </summary>
            protected static Expression<Func<Tag, bool>> BuildinFilter = null;
            protected static Func<Tag, bool> BuildinFilter0 = null;
            public IExpressionNode BuildinFilterExpr;

            public string FilterExprCode = "";
			public QueryProvider() {
            }

            public IEnumerable<Tag> Source { get; set; }

            public bool IsMainList {
                get { return true; }
            }

            public override IExpressionNode CreateParser () {
                return new TagFilter ();
            }

			#region Query_Execution_ExprNode --------   query exexute functions ---------
			/// <summary>
			/// Builds the predicate for rows that follow lastItem in key order. The key expression
			/// text comes from GetSeqFilterExpression; it is parsed with a fresh parser, and the
			/// last item is bound as a constant. With no last item, it returns null with suc still
			/// true, meaning no sequence restriction applies. A failed expression build or parse
			/// sets suc to false.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates (CallContext cntx, Tag lastItem, string[] Keys, ParameterExpression d, out Expression<Func<Tag, bool>> pred, out Func<Tag, bool> pred0, out bool suc) {
                suc = true;
    pred = null;
    pred0 = null;
    IExpressionNode bpred = null ;
    if (lastItem != null) {
        var keyexpr = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
        if (!suc)
            return null;
        // For example, Id 42 with key expression K gives the cache key "42_(K)".
        var key = lastItem.Id + "_(" + keyexpr + ")";
        ArrayList item = null;
        // A cached entry is reused only if it was built for the same parameter object. A predicate
        // bound to another parameter could not be merged with the current filter's body.
        if (!SeqFilters.TryGetValue(key, out item) || item[2] as ParameterExpression != d) {
            var f = CreateParser ();
            var expr1 = ParseBlock(f, keyexpr);
            // Only a full parse counts. The result must be the root node f itself.
            if (expr1 != null && expr1 == f) {
                var lastvals = Expression.Constant(lastItem);
                string craftcode;
                var expr = expr1.Output(d, lastvals, false, out craftcode);
                pred = Expression.Lambda<Func<Tag, bool>>(expr, d);
                pred0 = pred.Compile ();
                if (item == null) {
                    item = new ArrayList();
                    item.Add(pred);
                    item.Add(pred0);
                    item.Add(d);
                    item.Add(f);
                    SeqFilters.Add(key, item);
                } else {
                    item[0] = pred;
                    item[1] = pred0;
                    item[2] = d;
                    item[3] = f;
                }
                bpred = f ;
            } else {
                suc = false;
            }
        } else {
            pred = item[0] as Expression<Func<Tag, bool>>;
            pred0 = item[1] as Func<Tag, bool>;
            bpred = item[3] as IExpressionNode;
        }
        return bpred;
    }
    return null ;
}
            #endregion

            #region Query_Execution_ExprNode --------   query exexute functions ---------
            /// <summary>
            /// Returns the text of the named property as read from lastItem under the current Path.
            /// For example, an empty Path and "TagName" give "lastItem.TagName". Any name other
            /// than Id or TagName sets suc to false and returns "".
            /// </summary>
            public override string GetEntityProperty (CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc) {
    expr = true ;
    suc = true ;
    GetItem (item, false);
    switch (Name) {
        case "Id":
            term = true;
            return "lastItem." + Path + "Id";
        case "TagName":
            term = true;
            return "lastItem." + Path + "TagName";
    }
    suc = false;
    return "";
}

public override string GetEntityProperty(CallContext cntx, object item,  SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc) {
    return GetEntityProperty (cntx, item, Node,true, ref steps, ref term, out expr, out suc);
}

/// <summary>
/// Same lookup driven by a sort node. Prefix chooses between the "lastItem." form and the bare
/// path. When the previous node was an entity access, GetItem resolves only the last part of the
/// path.
/// </summary>
public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc) {
            expr = true ;
    suc = true;
    GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
    switch (Node.Name) {
        case "Id":
            term = true ;
            if (Prefix)
                return "lastItem." + Path + "Id";
            return Path + "Id";
        case "TagName":
            term = true ;
            if (Prefix)
                return "lastItem." + Path + "TagName";
            return Path + "TagName";
    }
    suc = false ;
    return "";
}

/// <summary>
/// Follows Path, which ends in a dot, through reflection properties. For example, Path "A.B."
/// splits into A and B. With last false it reads item.A.B; with last true it reads only B on the
/// item itself. A non-Tag result comes back as null.
/// </summary>
protected Tag GetItem(object item, bool last) {
    if (Path.Trim () == "")
        return item as Tag ;
    var path = Path.TrimEnd('.');
    var parts = path.Split('.');
    var it = item;
    if (last) {
        var p = it.GetType().GetProperty(parts[parts.Length - 1]);
        it = p.GetValue(it, null);
    } else {
        for (var l = 0; l < parts.Length; l++)
        {
            var p = it.GetType().GetProperty(parts[l]);
            it = p.GetValue(it, null);
        }
    }
    return it as Tag; 
}
            #endregion
			
			#region Query_Execution_ExprNode --------   query exexute functions ---------
			public void InitQuery (IExpressionNode pexpr) { InitQuery (pexpr, false); }
            /// <summary>
            /// Sets the current filter for this provider. On a cache miss, or when refresh is set,
            /// it builds the lambda from the node and stores it. Otherwise it reuses the cached
            /// expression, code and delegate.
            /// </summary>
            public void InitQuery (IExpressionNode pexpr, bool refresh) {
    LocalFilterExpr = pexpr ;
    ArrayList item = null;
    var k = pexpr == null ? _nullExprKey : pexpr;
    if (refresh || !Predicates.TryGetValue(k, out item)) {
        item = new ArrayList ();
        Expression<Func<Tag, bool>> pred = null ;

        if (pexpr != null) {
            // When a global filter exists, its parameter is reused so the two bodies can be merged
            // into one lambda without an unbound parameter.
            var d = BuildinFilter == null ? Expression.Parameter(typeof(Tag), "d") : BuildinFilter.Parameters[0];
            var expr = pexpr.Output(d, out FilterExprCode);
            pred = Expression.Lambda<Func<Tag, bool>>(expr, d);
        } else {
            pred = null;
        }
        if (BuildinFilter  == null) {
           _currFilter = pred;
        _currFilter0 = _currFilter == null ? null : _currFilter.Compile () ;
        } else if (pred != null) {
            var d = BuildinFilter.Parameters[0];
            // Rows whose IsRecorded is false pass the global filter. The combined test is
            // (!d.IsRecorded || global) && local.
            var expr0 = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
            var expr1 = Expression.OrElse(expr0, BuildinFilter.Body);
            var expr = Expression.AndAlso(expr1, pred.Body);
            _currFilter = Expression.Lambda<Func<Tag, bool>>(expr, d);
            _currFilter0 = _currFilter.Compile ();
        } else {
            var d = BuildinFilter.Parameters[0];
            var expr0 = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
            var expr = Expression.OrElse(expr0, BuildinFilter.Body);
            _currFilter = Expression.Lambda<Func<Tag, bool>>(expr, d);
            _currFilter0 = _currFilter.Compile ();
        }
        
        item.Add(_currFilter);
        item.Add(FilterExprCode);
        item.Add(_currFilter0);
        // Adds when the key is new, and overwrites on refresh when it exists, so Add never meets a
        // duplicate key.
        if (!refresh || !Predicates.ContainsKey(k)) 
            Predicates.Add (k, item) ;
        else
            Predicates[k] = item ;
    } else {
        _currFilter = item[0] as Expression<Func<Tag, bool>>;
        FilterExprCode = item[1] as string ;
        _currFilter0 = item[2] as Func<Tag, bool>;
    }
    CurrFilterExpr = pexpr;
}

/// <summary>
/// Adds a node to the global filter, or clears the global filter when the node is null. A non-null
/// node is ANDed onto any existing global filter using the same parameter. The cached filters are
/// dropped because they were built with the previous global filter. Returns the code text produced
/// by Output.
/// </summary>
public static string InitGlobalFilter (IExpressionNode pexpr) {
    if (pexpr == null) {
        BuildinFilter = null;
        BuildinFilter0 = null;
        return "";
    } 

    if (Predicates != null)
        Predicates.Clear() ;

    string craftcode ;
    if (BuildinFilter == null) {
        var d = Expression.Parameter(typeof(Tag), "d");
        var expr = pexpr.Output(d, true, out craftcode);
        BuildinFilter = Expression.Lambda<Func<Tag, bool>>(expr, d);
        BuildinFilter0 = BuildinFilter.Compile();
    } else {
        var d = BuildinFilter.Parameters[0];
        var expr0 = pexpr.Output(d, true, out craftcode);
        var expr = Expression.AndAlso(BuildinFilter.Body, expr0);
        BuildinFilter = Expression.Lambda<Func<Tag, bool>>(expr, d);
        BuildinFilter0 = BuildinFilter.Compile();
    }
    return craftcode;
}

/// <summary>
/// Drops one cached filter so the next InitQuery for that node rebuilds it.
/// </summary>
public void RemoveFilter (IExpressionNode key) {
    Predicates.Remove (key) ;
}
            #endregion
			
			#region Query_SqlQuery_ExprNode --------   query exexute functions ---------

			public abstract IEnumerable<Tag> GenQuery (CallContext cntx, Tag lastItem, out bool suc);



//-------- query and join set specs -------
public SqlQueryExpr RepoSqlQuery(CallContext cntx, TagRepoBase repo, IRepoSpecs rspecs, Tag lastItem, out bool suc, out SetRefTree joins) {
    suc = true ;
    if (_keys == null && _skeys != null) {
        List<string> l = new List<string>();
        foreach (var k in _skeys) l.Add(k.Name);
        _keys = l.ToArray() ;
    }
    SqlQueryExpr expr = new SqlQueryExpr();
    joins =  new SetRefTree();
    Sorter.ToSql(cntx, rspecs, expr, joins);
    if (_keys != null && _keys.Length > 0) {
        // Key columns already on the sorter's forward path, or reached through entity access, are
        // skipped so the same column is not ordered twice. The rest take the sorter's direction.
        var k = Sorter.ThenBys.Where(d => _keys.Contains(d.Name)).ToArray();
        var v = Sorter.ForwardPath;
        foreach (var k0 in k) {
            
                if (!(k0.IsEntityAccess) && !(k0.PrevBy != null && k0.PrevBy.IsEntityAccess)) {
                    bool ok = false;
    foreach (var dd in v) {
        if  (dd.Name == k0.Name) {
            ok = true;
            break;
        }
    }
    if (!ok) {
        k0.CurrDir = Sorter.CurrDir;
        k0.ToSql(cntx, rspecs, expr, joins);
    }
                
            }
        }
    }
    Expression<Func<Tag, bool>> pred = null;
    Func<Tag, bool> pred0 = null;
    ParameterExpression p;
    string craftcode;
    // The sequence predicate must use the current filter's parameter, so that GenQuery can merge
    // the two bodies.
    if (_currFilter != null) {
        p = _currFilter.Parameters[0];
    } else {
        if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Tag), "d");
        p = curr_lambda_para;
    }
    var parser = GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
    if (!suc)
        return null;
    if (parser != null)
        { 
        parser.ToSql(cntx, rspecs, expr, joins, lastItem, false, out craftcode);
        if (CurrFilterExpr != null) {
            var expr0  = new SqlQueryExpr ();
            CurrFilterExpr.ToSql(cntx, rspecs, expr0, joins, lastItem, false, out craftcode);
            // With sequence text X and current filter Y, the WHERE becomes "( X ) And ( Y )". A
            // context filter Z then extends it to "( X ) And ( Y ) And ( Z )", or to "( X ) And (
            // Z )" when there is no current filter.
            expr.FilterExpr.Insert(0, "( ");
            expr.FilterExpr.Append(" ) And ( " + expr0.FilterExpr + " )");
        }
        
        if (cntx.ContextFilterExpr("Tag") != null && cntx.ContextFilterExpr("Tag") is IExpressionNode) {
            var l1 = cntx.ContextFilterExpr("Tag") as IExpressionNode;
            var expr0  = new SqlQueryExpr ();
            l1.ToSql(cntx, rspecs, expr0, joins, lastItem, false, out craftcode);
            if (CurrFilterExpr != null) {
                expr.FilterExpr.Append(" And ( " + expr0.FilterExpr + " )");
            } else {
                expr.FilterExpr.Insert(0, "( ");
                expr.FilterExpr.Append(" ) And ( " + expr0.FilterExpr + " )");
            }
        }
    } else if (CurrFilterExpr != null) {
        CurrFilterExpr.ToSql(cntx, rspecs, expr, joins, lastItem, false, out craftcode);
        if (cntx.ContextFilterExpr("Tag") != null && cntx.ContextFilterExpr("Tag") is IExpressionNode) {
            var l1 = cntx.ContextFilterExpr("Tag") as IExpressionNode;
            var expr0 = new SqlQueryExpr();
            l1.ToSql(cntx, rspecs, expr0, joins, lastItem, false, out craftcode);
            expr.FilterExpr.Insert(0, "( ");
            expr.FilterExpr.Append(" ) And ( " + expr0.FilterExpr + " )");
        }
    } else if (cntx.ContextFilterExpr("Tag") != null && cntx.ContextFilterExpr("Tag") is IExpressionNode) {
        var l1 = cntx.ContextFilterExpr("Tag") as IExpressionNode;
        l1.ToSql(cntx, rspecs, expr, joins, lastItem, false, out craftcode);
    }
    return expr;
}
            #endregion

            

        } 
        /// <summary>
        /// Provider whose main order is Tag.Id. It is created with no extra keys by GetSortOptions.
        /// </summary>
        public class QueryFromId : TagRepoBase.QueryProvider {
            public QueryFromId (string[] keys)  {
                _keys = keys;
            }
   
            public override QueryGenerator CreateCopy() {
                // The copy keeps the same key array and lambda parameter.
                return new TagRepoBase.QueryFromId (_keys) { p = p, _keys = _keys };
            }

            

            /// <summary>
            /// Builds the in-memory or provider-side query. It orders Source by Id in the sorter's
            /// direction, applies the chained then-by nodes, appends missing key orders, and then
            /// filters by the sequence predicate after lastItem together with the current filter.
            /// An IQueryable source keeps expression trees so the provider can translate them;
            /// other sources use compiled delegates. Any failing step returns null with suc false.
            /// </summary>
            public override IEnumerable<Tag> GenQuery (CallContext cntx, Tag lastItem, out bool suc) {
                       suc = true;
    IEnumerable<Tag>  d;
	if (Sorter.Ascending) {
        if (Source is IQueryable<Tag>) {
            d = (Source as IQueryable<Tag>).OrderBy(d0 => d0.Id);
        } else {
            d = Source.OrderBy(d0 => d0.Id);
        }
    } else {
        if (Source is IQueryable<Tag>) {
            d = (Source as IQueryable<Tag>).OrderByDescending(d0 => d0.Id);
        } else {
            d = Source.OrderByDescending(d0 => d0.Id);
        }
    }
if (Sorter.CurrThenBy != null) {
    Sorter.CurrThenBy.Node.UpdateQuery(ref d, out suc);
    if (!suc)
        return null;
}
if (_keys != null && _keys.Length > 0) {
    var k = Sorter.ThenBys.Where(d0 => _keys.Contains(d0.Name)).ToArray();
    var v = Sorter.ForwardPath;
    foreach (var k0 in k) {
        if (!(k0.IsEntityAccess) && !(k0.PrevBy != null && k0.PrevBy.IsEntityAccess)) {
        bool ok = false;
        foreach (var dd in v) {
            if  (dd.Name == k0.Name) {
                ok = true;
                break;
            }
        }
        if (!ok) {
            
            SortNode next;
            k0.CurrDir = Sorter.CurrDir;
            k0.Node.Append(ref d, Sorter.Ascending,  out next, out suc);
            if (!suc)
                return null;
        }
        }
    }
}

Expression<Func<Tag, bool>> pred = null;
Func<Tag, bool> pred0 = null;
Func<Tag, bool> pred1 = null;
ParameterExpression p;
if (_currFilter != null) {
    p = _currFilter.Parameters[0];
} else {
    if (curr_lambda_para == null)
        curr_lambda_para = Expression.Parameter(typeof(Tag), "d");
    p = curr_lambda_para;
}
var parser = GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
if (!suc)
    return null;
 
if (_currFilter != null) {
    if (pred != null) {
        // The bodies share parameter p, which is why p was taken from _currFilter above. pred1 is
        // the matching compiled form for sources that are not queryable.
        pred = Expression.Lambda<Func<Tag, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), p);
        pred1 = delegate(Tag d0) {
                    return pred0(d0) && _currFilter0(d0);
                };
    } else {
        pred = _currFilter;
        pred0 = _currFilter0;
    }
}
if (pred != null) { 
    if (d is IQueryable<Tag>)
        d = (d as IQueryable<Tag>).Where(pred);
    else
        d = d.Where(pred1 == null ? pred0 : pred1);
}
return d ;
            }

 }
        
 
        /// <summary>
        /// Provider whose main order is Tag.TagName. In GetSortOptions it carries "Id" as an extra
        /// key, so equal names are then ordered by Id.
        /// </summary>
        public class QueryFromTagName : TagRepoBase.QueryProvider {
            public QueryFromTagName (string[] keys)  {
                _keys = keys;
            }
   
            public override QueryGenerator CreateCopy() {
                return new TagRepoBase.QueryFromTagName (_keys) { p = p, _keys = _keys };
            }

            

            /// <summary>
            /// Same steps as the Id provider's GenQuery, but the main order is TagName. The "Id"
            /// key is appended as a tie-breaker only when Id is among the sorter's then-by options
            /// and not already on its forward path.
            /// </summary>
            public override IEnumerable<Tag> GenQuery (CallContext cntx, Tag lastItem, out bool suc) {
                       suc = true;
    IEnumerable<Tag>  d;
	if (Sorter.Ascending) {
        if (Source is IQueryable<Tag>) {
            d = (Source as IQueryable<Tag>).OrderBy(d0 => d0.TagName);
        } else {
            d = Source.OrderBy(d0 => d0.TagName);
        }
    } else {
        if (Source is IQueryable<Tag>) {
            d = (Source as IQueryable<Tag>).OrderByDescending(d0 => d0.TagName);
        } else {
            d = Source.OrderByDescending(d0 => d0.TagName);
        }
    }
if (Sorter.CurrThenBy != null) {
    Sorter.CurrThenBy.Node.UpdateQuery(ref d, out suc);
    if (!suc)
        return null;
}
if (_keys != null && _keys.Length > 0) {
    var k = Sorter.ThenBys.Where(d0 => _keys.Contains(d0.Name)).ToArray();
    var v = Sorter.ForwardPath;
    foreach (var k0 in k) {
        if (!(k0.IsEntityAccess) && !(k0.PrevBy != null && k0.PrevBy.IsEntityAccess)) {
        bool ok = false;
        foreach (var dd in v) {
            if  (dd.Name == k0.Name) {
                ok = true;
                break;
            }
        }
        if (!ok) {
            
            SortNode next;
            k0.CurrDir = Sorter.CurrDir;
            k0.Node.Append(ref d, Sorter.Ascending,  out next, out suc);
            if (!suc)
                return null;
        }
        }
    }
}

Expression<Func<Tag, bool>> pred = null;
Func<Tag, bool> pred0 = null;
Func<Tag, bool> pred1 = null;
ParameterExpression p;
if (_currFilter != null) {
    p = _currFilter.Parameters[0];
} else {
    if (curr_lambda_para == null)
        curr_lambda_para = Expression.Parameter(typeof(Tag), "d");
    p = curr_lambda_para;
}
var parser = GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
if (!suc)
    return null;
 
if (_currFilter != null) {
    if (pred != null) {
        // The seq and current filter bodies are merged under the shared parameter p. pred1 gives
        // the same test for sources that are not queryable.
        pred = Expression.Lambda<Func<Tag, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), p);
        pred1 = delegate(Tag d0) {
                    return pred0(d0) && _currFilter0(d0);
                };
    } else {
        pred = _currFilter;
        pred0 = _currFilter0;
    }
}
if (pred != null) { 
    if (d is IQueryable<Tag>)
        d = (d as IQueryable<Tag>).Where(pred);
    else
        d = d.Where(pred1 == null ? pred0 : pred1);
}
return d ;
            }

 }

//---------- PathNode Strucutrue on Tag ---------

        public class IdSort : SortNode {
        /// <summary>
        /// Sort node for Tag.Id. It has no Next node, and its single then-by option is TagName.
        /// </summary>
        public IdSort() {
        }
        public IdSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped;IsItemNamed = isnamed; }
        public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed;}

        public override SortNode CreateNode () { return new TagRepoBase.IdSort () ; }

        public override string Name { get { return "Id" ; } }
        public override string Property { get { return "Id" ; } }

        public override SortNode Next {
            get {
                return null;
            }
            set {
                
            }
        }

        /// <summary>
        /// Applies this node's order and then recurses into the chosen follow-up node, stopping at
        /// the first failure.
        /// </summary>
        public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
            SortNode next ;
            Append<T> (ref Enum, out next, out Suc) ;
            if (next.CurrThenBy != null) {
                if (Suc)
                    next.CurrThenBy.UpdateQuery<T> (ref Enum, out Suc);
            }
        }

        public override void Append<T> (ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
            Append (ref Enum, null, out next, out Suc);
        }

        /// <summary>
        /// A null Asc uses the node's own direction. An already ordered source gets ThenBy, so
        /// earlier orders are kept, while an unordered one gets OrderBy. Queryable sources are
        /// checked first so they receive the expression tree; plain enumerables get the compiled
        /// delegate. When the provider has an Accessor, Id is read through it instead of from the
        /// element itself.
        /// </summary>
        public override void Append<T> (ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            bool asc = Asc == null ? Ascending : Asc.Value;
            Expression<Func<T, int>> fnex;
            ParameterExpression p;
            if (Provider.p == null)
                p = Expression.Parameter(typeof (T), "d");
            else
                p = Provider.p;
            if (Provider.Accessor == null) {
                fnex = Expression.Lambda(Expression.PropertyOrField(p, "Id"), p) as Expression<Func<T, int>>;
            } else {
                fnex = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), p) as Expression<Func<T, int>>;
            }
            var fmm = fnex.Compile () ;
            if (Enum is IOrderedQueryable<T>) {
                            if (asc) {        
                                Enum = (Enum as IOrderedQueryable<T>).ThenBy (fnex);
                            } else {
                                Enum = (Enum as IOrderedQueryable<T>).ThenByDescending (fnex);
                            }
            } else if (Enum is IQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IQueryable<T>).OrderBy (fnex);
                            } else {
                                Enum = (Enum as IQueryable<T>).OrderByDescending (fnex);
                            }
            } else if (Enum is IOrderedEnumerable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy (fmm);
                            } else {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending (fmm);
                            }
            } else {
                            if (asc) {
                                Enum = Enum.OrderBy (fmm);
                            } else {
                                Enum = Enum.OrderByDescending (fmm);
                            }
            } 
            
			
        }
        

        /// <summary>
        /// Same ordering, but the caller supplies the parameter and the expression Id is read from.
        /// The parameter is stored on the provider, so later lambdas from this provider use it.
        /// </summary>
        public override void Append<T> (ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            bool asc = Asc == null ? Ascending : Asc.Value;

            Provider.p = p ;
            Expression<Func<T, int>> fnex;
            fnex = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, int>>;
            var fmm = fnex.Compile ();
            if (Enum is IOrderedQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedQueryable<T>).ThenBy(fnex);
                            } else {
                                Enum = (Enum as IOrderedQueryable<T>).ThenByDescending (fnex);
                            }
            } else if (Enum is IQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IQueryable<T>).OrderBy (fnex);
                            } else {
                                Enum = (Enum as IQueryable<T>).OrderByDescending (fnex);
                            }
            } else if (Enum is IOrderedEnumerable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy (fmm);
                            } else {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending (fmm);
                            }
            } else {
                            if (asc) {
                                Enum = Enum.OrderBy (fmm);
                            } else {
                                Enum = Enum.OrderByDescending (fmm);
                            }
            }
			
			
        }
		



        /// <summary>
        /// Appends this column to ORDER BY, with ", " first when earlier columns exist. Without a
        /// path it uses the schema-mapped Tags table, with each name wrapped by rspecs._elq and
        /// rspecs._erq. Otherwise it uses the current join path. For example, an existing "A ASC"
        /// followed by a descending Id appends ", &lt;path&gt;Id DESC".
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
			string s = sqlexpr.OrderExpr.Length > 0 ? ", " : "" ;
            if (!sqlexpr.PathAppended) {
                 sqlexpr.OrderExpr.Append (s + rspecs.mapSchema ("dbo")+ rspecs._elq +  "Tags"+ rspecs._erq +"."+ rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				
            } else {
	            sqlexpr.OrderExpr.Append (s + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }
        }






        /// <summary>
        /// Offers TagName as the next sort. In a chain that is not top-level, the first
        /// current-table option of the previous node is offered too, so the chain can return to
        /// that table.
        /// </summary>
        protected override void loadOptions() {
                var optionList = new List<SortNode>(new SortNode[] { new TagRepoBase.TagNameSort(false, false, false, false) });
            if (!IsTopChain) {
                foreach (var item2 in optionList)
                    item2.IsTopChain = false;
                if (PrevBy != null) {
                    foreach (var item2 in PrevBy.ThenBys) {
                        if (item2 is CurrTableSortBase) {
                            optionList.Add(item2);
                            break;
                        }
                    }
                }
            }
            _thenBys = optionList.ToArray();
        }
    
            
        }
        /// <summary>
        /// Sort node for Tag.TagName, built the same way as IdSort. Its single then-by option is
        /// Id.
        /// </summary>
        public class TagNameSort : SortNode {
        public TagNameSort() {
        }
        public TagNameSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped;IsItemNamed = isnamed; }
        public TagNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed;}

        public override SortNode CreateNode () { return new TagRepoBase.TagNameSort () ; }

        public override string Name { get { return "TagName" ; } }
        public override string Property { get { return "TagName" ; } }

        public override SortNode Next {
            get {
                return null;
            }
            set {
                
            }
        }

        /// <summary>
        /// Applies this node's order and then recurses into the chosen follow-up node, stopping at
        /// the first failure.
        /// </summary>
        public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
            SortNode next ;
            Append<T> (ref Enum, out next, out Suc) ;
            if (next.CurrThenBy != null) {
                if (Suc)
                    next.CurrThenBy.UpdateQuery<T> (ref Enum, out Suc);
            }
        }

        public override void Append<T> (ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
            Append (ref Enum, null, out next, out Suc);
        }

        /// <summary>
        /// Same choice between OrderBy and ThenBy, and between expression and delegate, as IdSort,
        /// but keyed on the string TagName.
        /// </summary>
        public override void Append<T> (ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            bool asc = Asc == null ? Ascending : Asc.Value;
            Expression<Func<T, string>> fnex;
            ParameterExpression p;
            if (Provider.p == null)
                p = Expression.Parameter(typeof (T), "d");
            else
                p = Provider.p;
            if (Provider.Accessor == null) {
                fnex = Expression.Lambda(Expression.PropertyOrField(p, "TagName"), p) as Expression<Func<T, string>>;
            } else {
                fnex = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "TagName"), p) as Expression<Func<T, string>>;
            }
            var fmm = fnex.Compile () ;
            if (Enum is IOrderedQueryable<T>) {
                            if (asc) {        
                                Enum = (Enum as IOrderedQueryable<T>).ThenBy (fnex);
                            } else {
                                Enum = (Enum as IOrderedQueryable<T>).ThenByDescending (fnex);
                            }
            } else if (Enum is IQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IQueryable<T>).OrderBy (fnex);
                            } else {
                                Enum = (Enum as IQueryable<T>).OrderByDescending (fnex);
                            }
            } else if (Enum is IOrderedEnumerable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy (fmm);
                            } else {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending (fmm);
                            }
            } else {
                            if (asc) {
                                Enum = Enum.OrderBy (fmm);
                            } else {
                                Enum = Enum.OrderByDescending (fmm);
                            }
            } 
            
			
        }
        

        /// <summary>
        /// Same ordering, using the caller's parameter and the expression TagName is read from. The
        /// parameter is stored on the provider for later lambdas.
        /// </summary>
        public override void Append<T> (ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            bool asc = Asc == null ? Ascending : Asc.Value;

            Provider.p = p ;
            Expression<Func<T, string>> fnex;
            fnex = Expression.Lambda(Expression.PropertyOrField(cac, "TagName"), p) as Expression<Func<T, string>>;
            var fmm = fnex.Compile ();
            if (Enum is IOrderedQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedQueryable<T>).ThenBy(fnex);
                            } else {
                                Enum = (Enum as IOrderedQueryable<T>).ThenByDescending (fnex);
                            }
            } else if (Enum is IQueryable<T>) {
                            if (asc) {
                                Enum = (Enum as IQueryable<T>).OrderBy (fnex);
                            } else {
                                Enum = (Enum as IQueryable<T>).OrderByDescending (fnex);
                            }
            } else if (Enum is IOrderedEnumerable<T>) {
                            if (asc) {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy (fmm);
                            } else {
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending (fmm);
                            }
            } else {
                            if (asc) {
                                Enum = Enum.OrderBy (fmm);
                            } else {
                                Enum = Enum.OrderByDescending (fmm);
                            }
            }
			
			
        }
		



        /// <summary>
        /// Appends TagName to ORDER BY with the same separator and path rules as the Id node.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
			string s = sqlexpr.OrderExpr.Length > 0 ? ", " : "" ;
            if (!sqlexpr.PathAppended) {
                 sqlexpr.OrderExpr.Append (s + rspecs.mapSchema ("dbo")+ rspecs._elq +  "Tags"+ rspecs._erq +"."+ rspecs._elq + "TagName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				
            } else {
	            sqlexpr.OrderExpr.Append (s + sqlexpr.CurrentPath + rspecs._elq + "TagName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }
        }






        /// <summary>
        /// Offers Id as the next sort, plus the previous node's first current-table option when the
        /// chain is not top-level.
        /// </summary>
        protected override void loadOptions() {
                var optionList = new List<SortNode>(new SortNode[] { new TagRepoBase.IdSort(false, false, false, false) });
            if (!IsTopChain) {
                foreach (var item2 in optionList)
                    item2.IsTopChain = false;
                if (PrevBy != null) {
                    foreach (var item2 in PrevBy.ThenBys) {
                        if (item2 is CurrTableSortBase) {
                            optionList.Add(item2);
                            break;
                        }
                    }
                }
            }
            _thenBys = optionList.ToArray();
        }
    
            
        }
        /// <summary>
        /// Entity-access step that returns to the Tag table itself. It adds no order of its own and
        /// hands ordering to Next.
        /// </summary>
        public class CurrTableSort : CurrTableSortBase {
        SortNode _next;

        public override string SetTypeID { get { return "TagSetDS"; } }

        public CurrTableSort() {
            IsEntityAccess = true;
        }
        public override string Name { get { return "CurrentTable"; } }
        public override string Property { get { return "CurrentTable"; } }

        public override SortNode Next {
            get {
                return _next;
            }
            set {
                _next = value;
            }
        }

        public override SortNode CreateNode () { return new TagRepoBase.CurrTableSort () ; }

        public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
            SortNode next;
            Append<T>(ref Enum, out next, out Suc);
            if (next != null && next.CurrThenBy != null) {
                if (Suc)
                    next.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }
        }

        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
            Append<T>(ref Enum, null, out next, out Suc);
        }

        /// <summary>
        /// Passes the parameter to Next and clears its Accessor, so Next reads the property from
        /// the element directly. With no Next, nothing is ordered and next is null.
        /// </summary>
        public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = null;
            if (Next != null) {
                Next.Provider.p = Provider.p;
                Next.Provider.Accessor = null;
                Next.Append<T>(ref Enum, Asc, out next, out Suc);
            }
        }
        public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = null;
            if (Next != null) {
                Next.Provider.p = p;
                Next.Provider.Accessor = null;
                Next.Append<T>(ref Enum, Asc, out next, out Suc);
            }
        }

        /// <summary>
        /// Resets the join reference and the SQL path, so the columns that follow are written
        /// against the root Tags table.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
            joins.CurrentRef = null;
            sqlexpr.CurrentPath = "";
            sqlexpr.PathAppended = false;
        }

        /// <summary>
        /// Offers no further options after a current-table step.
        /// </summary>
        protected override void loadOptions() {
        }
    }

		#endregion
	}
}
