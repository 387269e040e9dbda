/*
 * Builds sort and filter queries over VoteType records for a repository base class. An order token
 * list is turned into a chain of SortToken nodes by BuildSorter. GetRepoQuery then parses the
 * filter tokens and the set's own filter into a VoteTypeFilter, which is handed to the lead
 * token's QueryProvider. A QueryFromId or QueryFromName provider later either orders and filters a
 * LINQ source through GenQuery or writes SQL ORDER BY and filter text through RepoSqlQuery.
 * Compiled predicates live in static caches shared by every provider instance, and a static
 * built-in filter set by InitGlobalFilter is folded into each filter that InitQuery builds
 * afterwards.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using GarreLix.RDB.Data.StackExchange;
using System.Reflection;
using System.Linq.Expressions;
using System.IO;

namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Concrete repositories supply data access through the abstract Repo members. The static
	/// helpers and nested query classes below are shared by all of them.
	/// </summary>
	public abstract class VoteTypeRepoBase : IJointSet
	{
		#region Repo provider properties

		public StackExchangeRepoBase RDBContext { get; set; }

		#endregion Repo provider properties

		public abstract string NextJoin(string membname, string psetid);

		public abstract bool RepoDoesExist(CallContext cntx);

		/// <summary>
		/// Returns the lead sort token, whose provider has been initialised with the combined
		/// filter text when any filter exists.
		/// </summary>
		public SortToken GetRepoQuery(QueryExpresion qexpr, VoteTypeSet set)
		{
			SortToken qtk;
			// With no expression the token named Id from the top-level options is used. Otherwise
			// BuildSorter's out lead, the first node of the parsed chain, is used rather than its
			// return value, which is the last node.
			if (qexpr == null)
			{
				var qtks = GetSortOptions(false);
				qtk = qtks.Where(d => d.Name == "Id").SingleOrDefault();
			}
			else
				BuildSorter(qexpr.OrderTks, out qtk);

			// The root is created empty and filled by ParseBlock, and the same object is then
			// passed to InitQuery.
			IExpressionNode filter = new VoteTypeFilter();
			// Filter tokens are joined with single spaces, so tokens Id, > and 3 become "Id > 3".
			string str = "";
			if(qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
				foreach(var tk in qexpr.FilterTks)
					str += (str == "" ? "" : " ") + tk.TkName;

			// The set's filter is ANDed with the user filter, each side in parentheses: "Id > 3"
			// and set filter F give "( Id > 3 ) && ( F )".
			if(!string.IsNullOrEmpty(set.SetFilter))
			{
				if(string.IsNullOrEmpty(str))
					str = set.SetFilter;
				else
					str = "( " + str + " ) && ( " + set.SetFilter + " )";
			}

			// With no filter text at all, InitQuery is not called and the provider keeps whatever
			// filter it already had.
			if(str != "")
			{
				IExpressionNode fn = qtk.Provider.ParseBlock(filter, str);
				// Any result other than the root node itself is treated as a parse failure and
				// throws.
				if(fn != filter)
					throw new Exception("filter expression error");
				(qtk.Provider as QueryProvider).InitQuery(filter);
			}
			return qtk;
		}

		public abstract VoteTypeUpdateResult RepoAddOrUpdate(CallContext cntx, VoteType entity);

		public abstract VoteType RepoLookupByKey(CallContext cntx, byte _Id);

		public abstract VoteType RepoLoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

		public abstract List<VoteType> RepoLookupByNature(CallContext cntx, string _Name);

		public abstract IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, VoteType entity, SortToken queryptr);

		public abstract IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, VoteType entity, SortToken queryptr);

		public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

		public abstract IEnumerable<VoteType> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);

		public abstract IEnumerable<VoteType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);

		public abstract VoteTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, VoteType prevlast, int? maxblocks = null);

		public abstract IEnumerable<VoteType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, VoteType prevlast);

  /// <summary>
  /// Builds the fixed top-level sort choices. The returned list holds the Id token with key 1 and
  /// the Name token with key 2, plus a CurrentTable token with key 3 when BackTracking is true. The
  /// Name provider is given keys {"Id"}, so the key loops in GenQuery and RepoSqlQuery can append
  /// Id after Name. Both Id providers get an empty key list.
  /// </summary>
  public static List<SortToken> GetSortOptions(bool BackTracking = false) 
  { 
   List<SortToken> ret = new List<SortToken>(); 
   List<SortToken> lins = new List<SortToken>(); 
   SortToken tk; 

   // Key 0th 

   tk = new SortToken(new QueryFromId(new string[0]) /* from Id */, new IdSort(false, false, false) { }, 0 /* Key */); 
   // The key-0 Id token goes only into lins, which together with the key-1 token becomes the key
   // set of the CurrentTable provider.
   lins.Add(tk); 
   // Key 1th 

   tk = new SortToken(new QueryFromId(new string[0]) /* from Id */, new IdSort(false, false, false) { }, 1 /* Key */); 
   ret.Add(tk); 
   lins.Add(tk); 
   // Key 2th 

   tk = new SortToken(new QueryFromName(new string[]{"Id"}) /* from Name */, new NameSort(false, false, false) { }, 2 /* Key */); 
   ret.Add(tk); 
   if (BackTracking) 
   { 
    ret.Add(new SortToken(new CurrentTableQueryProvider(lins.ToArray()) /* Current-Table */, new CurrTableSort() { }, 3));
   } 

   return ret; 
  }



		/// <summary>
		/// Removes comma tokens in place. j advances only past kept tokens, because RemoveAt shifts
		/// the next token into slot j. lc keeps the original count, so [Name, ",", asc] takes three
		/// passes and leaves [Name, asc].
		/// </summary>
		static void trimOrderExpr(List<QToken> l)
		{
			int lc = l.Count;
			int j = 0;
			for(int i0 = 0; i0 < lc; i0++)
				if(l[j].TkName.Trim() == ",")
					l.RemoveAt(j);
				else 
					j++;
		}

		/// <summary>
		/// Returns the last selected node of the chain and passes the first one back through lead.
		/// The direction flag is discarded.
		/// </summary>
		public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
		{
			bool b;
			return _buildSorter(sorters, out b, out lead);
		}

		/// <summary>
		/// Walks the tokens in order. The first token must name a top-level option. Each later asc
		/// or desc sets the direction of the current node. Any other token must name one of the
		/// current node's ThenBys and becomes the new current node. IsDir is true only when the
		/// final token was a direction. For [Name, desc] the Name token is both result and lead,
		/// with its second direction and IsDir true. An unknown name throws "sort syntax error",
		/// and an empty list returns null with lead null.
		/// </summary>
		public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
		{
			SortToken qtk = null;
			lead = null;
			qtk = null;

			// The caller's list is changed here, since commas are removed from sorters itself.
			trimOrderExpr(sorters);

			int i = 0;
			IsDir = false;
			while(i < sorters.Count)
			{
				if(i == 0)
				{
					var qtks = GetSortOptions(false);
					qtk = qtks.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
					if (qtk == null)
						throw new Exception("sort syntax error");
					lead = qtk;
				}
				else if(sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
				{
					// Directions[0] is taken for asc and Directions[1] for desc.
					qtk.CurrDir = sorters[i].TkName.ToLower() == "asc" ? qtk.Directions[0] : qtk.Directions[1];
					IsDir = true;
				}
				else
				{
					qtk = qtk.ThenBys.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
					if(qtk == null)
						throw new Exception("sort syntax error");
					IsDir = false;
				}
				i++;
			}

			// Only the final node of the chain is marked as selected.
			if(qtk != null)
				qtk.IsNodeSelected = true;
			return qtk;
		}

  /// <summary>
  /// Computes what may follow a partial order expression. Candidate node names are offered when
  /// nothing has been parsed yet, after a direction, or after an entity-access node. Right after a
  /// plain node name, only asc and desc are offered.
  /// </summary>
  public static TokenOptions NextSorters(List<QToken> sorters)
  {
   SortToken qtk, lead; bool isDir; qtk = _buildSorter(sorters, out isDir, out lead);

   bool IsEntityAccess = false;
   // Candidates are the top-level options when no node has been parsed, otherwise the current
   // node's ThenBys.
   IEnumerable<SortToken> ss = qtk == null ? (IEnumerable<SortToken>)GetSortOptions(false) : qtk.ThenBys;
		 if (qtk != null)
   IsEntityAccess = qtk.IsEntityAccess;

   List<QToken> tokens = new List<QToken>();

		 TokenOptions ret = new TokenOptions();
			ret.Hint = "";
			ret.CanBeClosed = false;

   ret.Options = new List<QToken>();

   if(qtk == null || isDir || qtk.IsEntityAccess)
		 {
    foreach(SortToken d in ss)
    {
     // Under an entity-access node, CurrentTable-style candidates are left out of the options.
     if(IsEntityAccess && d.Node is CurrTableSortBase)
     continue;
     QToken qq = new QToken();
     qq.TkName = d.Name;
     // CurrentTable-style candidates are displayed as "this"; all other candidates use their own
     // label.
     if(d.Node is CurrTableSortBase)
     qq.DisplayAs = "this";
     else
     qq.DisplayAs = d.DisplayLabel;
     qq.IsEntityAccess = d.IsEntityAccess;
     ret.Options.Add(qq);
    }
    // Once a lead exists, the expression may be closed and its current code is taken from the lead
    // token.
    if(lead != null)
    {
     ret.CurrentExpr = lead.SortExprCode;
     ret.CanBeClosed = true;
    }
   }
   else
		 {
    // The direction choices are flagged as external and labelled from the string resources.
    QToken qq = new QToken();
    qq.TkName = "asc";
    qq.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Ascending;
    qq.IsExternal = true;
    ret.Options.Add(qq);
    qq = new QToken();
    qq.TkName = "desc";
    qq.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Descending;
    qq.IsExternal = true;
    ret.Options.Add(qq);
			}
   return ret;
  }

  /// <summary>
  /// Parses the filter typed so far against the sort chosen in qexpr. It returns the tokens that
  /// may follow, a hint, and whether the filter can be closed now. tkstr is matched from position 0
  /// after leading spaces are trimmed. A null parse result or a failed match throws "syntax error".
  /// </summary>
  public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
		{
   // Do sorting first
   SortToken qtk;
   // Only the lead token is used here, because its provider does the parsing. Commas are also
   // removed from qexpr.OrderTks as a side effect.
   BuildSorter(qexpr.OrderTks, out qtk);

   IExpressionNode filter = new VoteTypeFilter();

   string str = ""; QToken lastTk = null;
   // lastTk keeps the final filter token so the code below can decide whether to offer a closing
   // parenthesis.
   foreach(QToken qt in qexpr.FilterTks)
   {
    str += (str == "" ? "" : " ") + qt.TkName;
    lastTk = qt;
   }

   // Unlike GetRepoQuery, a result other than the root is accepted here, and its Parent_ chain is
   // walked further down.
   IExpressionNode fn = qtk.Provider.ParseBlock(filter, str);

   IExpressionNode cn;
			List<TextToken> tns; string hint;
			if(fn == null || !fn.MatchOps(0, tkstr.TrimStart(), out tns, out hint))
				throw new Exception("syntax error");
			TokenOptions ret = new TokenOptions();
			ret.Hint = hint;
			// The filter can be closed only when parsing came back to the root and that root is a
			// completed FilterExpr.
			ret.CanBeClosed = fn == filter && fn is FilterExpr && (fn as FilterExpr).IsCompleted;
			// For a closable, non-empty filter, refresh is true, so the cached predicate is
			// rebuilt and FilterExprCode matches this exact text.
			if(ret.CanBeClosed && qexpr.FilterTks.Count > 0)
			{
				var prov = (qtk.Provider as QueryProvider);
				prov.InitQuery(fn, true);
				ret.CurrentExpr = prov.FilterExprCode;
			}

			ret.Options = new List<QToken>();
			// Each candidate from MatchOps becomes an option whose name and display text are both
			// the raw token.
			foreach(var tc in tns)
			{
				QToken tk = new QToken() { TkType = tc.TokenType.ToString(), TkName = tc.Token_, DisplayAs = tc.Token_ };
				ret.Options.Add(tk);
			}
			// With no candidates, QuoteVal is set exactly when the hint equals the string-value
			// hint from the resources.
			if(ret.Options.Count == 0)
				ret.QuoteVal = (hint == GarreLix.RDB.Data.StackExchange.Resources.StringResources.StrValHint);
			else if(fn is FilterExpr && lastTk != null && lastTk.TkName != "(")
				for(cn = fn; cn != null; cn = cn.Parent_)
					if(cn is FilterExpr && (cn as FilterExpr).IsGroup)
					{
						// The walk starts at fn and stops at the first enclosing FilterExpr that
						// is a group, so ")" is added at most once. It is never offered directly
						// after a "(" token.
						ret.Options.Add(new QToken() { TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")" });
						break;
					}
			return ret;
		}

		#region Query Node/Provider Class declares

		/// <summary>
		/// Provider for the CurrentTable sort token. It has no parser and forwards node-based
		/// property lookups to the provider of the node selected after it, so CurrThenBy must be
		/// set.
		/// </summary>
		public class CurrentTableQueryProvider : QueryGenerator
		{
			SortToken[] _keys;

			public override string SetTypeID
			{
				get { return "VoteTypeSetDS"; }
			}

			public override string ParentSetTypeID
			{
				get { return "VoteTypeSetDS"; }
			}
			public override IExpressionNode CreateParser()
			{
				return null;
			}
			public CurrentTableQueryProvider(SortToken[] keys)
				: base()
			{
				_keys = keys;
			}

			/// <summary>
			/// The copy shares the same keys array and carries p over.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				var ret = new CurrentTableQueryProvider(this._keys)
				{
					p = this.p
				};
				return ret;
			}

			/// <summary>
			/// A lookup by name yields an empty string, reported as success, and counts one step.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				suc = true;
				expr = true;
				steps++;
				return "";
			}

			/// <summary>
			/// Counts this hop in steps, then lets the next selected node's provider produce the
			/// text.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps++;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
			}

			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				steps++;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
			}
		}

		/// <summary>
		/// Gives every VoteType provider the same set type ID for both itself and its parent set.
		/// </summary>
		public abstract class QueryProviderBase : QueryGenerator
		{
			public override string SetTypeID
			{
				get { return "VoteTypeSetDS"; }
			}

			public override string ParentSetTypeID
			{
				get { return "VoteTypeSetDS"; }
			}
		}

		/// <summary>
		/// Base of the Id and Name providers. It holds the current filter as an expression tree in
		/// _currFilter for IQueryable sources and as a compiled delegate in _currFilter0 for
		/// in-memory sequences. It also holds the key names used for tie-break ordering and for
		/// filtering past a last item.
		/// </summary>
		public abstract class QueryProvider : QueryProviderBase
		{
			/// <summary>
			/// _skeys are key tokens. RepoSqlQuery converts them to names in _keys when _keys is
			/// null.
			/// </summary>
			protected string[] _keys;
			protected SortToken[] _skeys;
			/// <summary>
			/// This parameter is reused across calls when no current filter supplies one, so the
			/// parameter check in the GenSeqPredicates cache keeps matching.
			/// </summary>
			protected ParameterExpression curr_lambda_para;
			protected IExpressionNode LocalFilterExpr;
			/// <summary>
			/// Holds the node last passed to InitQuery; RepoSqlQuery renders it to SQL.
			/// </summary>
			public IExpressionNode CurrFilterExpr;
			public IExpressionNode BuildinFilterExpr;
			protected Expression<Func<VoteType, bool>> _currFilter;
			protected Func<VoteType, bool> _currFilter0;

			public abstract IEnumerable<VoteType> GenQuery(CallContext cntx, VoteType lastItem, out bool suc);

			public QueryProvider()
				: base()
			{
			}

			/// <summary>
			/// The sequence that GenQuery orders and filters. IQueryable sources receive expression
			/// trees, and any other source receives compiled delegates.
			/// </summary>
			public IEnumerable<VoteType> Source { get; set; }

			public bool IsMainList
			{
				get { return true; }
			}

			public override IExpressionNode CreateParser()
			{
				return new VoteTypeFilter();
			}

			/// <summary>
			/// Builds the predicate that selects items after lastItem. GetSeqFilterExpression
			/// supplies filter text from lastItem and the keys. That text is parsed with a fresh
			/// VoteTypeFilter and output against d, with lastItem as a constant. Results are cached
			/// in SeqFilters under "&lt;Id&gt;_(&lt;text&gt;)", so Id 5 and text T give "5_(T)".
			/// With lastItem null, the method returns null, keeps suc true and leaves both
			/// predicates null.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, VoteType lastItem, string[] Keys, ParameterExpression d, out Expression<Func<VoteType, bool>> pred, out Func<VoteType, bool> pred0, out bool suc)
			{
				suc = true;
				pred = null;
				pred0 = null;
				IExpressionNode ret = null;

				if(lastItem != null)
				{
					var str = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
					if(!suc)
						return null;
					var key = lastItem.Id + "_(" + str + ")";
					ArrayList items = null;
					// A cache entry is [expression, delegate, parameter, node]. It is rebuilt when
					// it was made for another ParameterExpression, because a lambda bound to a
					// different parameter object cannot be joined with the caller's filter body.
					if(!SeqFilters.TryGetValue(key, out items) || (items[2] as ParameterExpression) != d)
					{
						var pexpr = CreateParser();
						var pn = ParseBlock(pexpr, str);
						// If the parse does not end at the root, suc is set to false and no
						// predicate is produced.
						if(pn != null && pexpr == pn)
						{
							var konst = Expression.Constant(lastItem);
							string gq;
							var p = pn.Output(d, konst, false, out gq);
							pred = Expression.Lambda<Func<VoteType, bool>>(p, new ParameterExpression[] { d });
							pred0 = pred.Compile();

							if(items == null)
							{
								items = new ArrayList();
								items.Add(pred);
								items.Add(pred0);
								items.Add(d);
								items.Add(pexpr);
								SeqFilters.Add(key, items);
							}
							else
							{
								items[0] = pred;
								items[1] = pred0;
								items[2] = d;
								items[3] = pexpr;
							}
							ret = pexpr;
						}
						else
							suc = false;
					}
					else
					{
						pred = items[0] as Expression<Func<VoteType, bool>>;
						pred0 = items[1] as Func<VoteType, bool>;
						ret = items[3] as IExpressionNode;
					}
					return ret;
				}
				return ret;
			}

			/// <summary>
			/// Maps a field name to member-path text prefixed with "lastItem.". With an empty Path
			/// and Name "Id" it returns "lastItem.Id". Unknown names return "" with suc false.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;
				VoteType vaulttype = GetItem(item, false);

				switch(Name)
				{
				case "Id":
					term = true;
					return "lastItem." + this.Path + "Id";
				case "Name":
					term = true;
					return "lastItem." + this.Path + "Name";
				default:
					suc = false;
					return "";
				}
			}

			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
			}

			/// <summary>
			/// Same mapping as above, driven by the node's name. With Prefix false the "lastItem."
			/// part is dropped, so Path "Type." and node Name give "Type.Name".
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;
				VoteType vaulttype = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);

				switch(Node.Name)
				{
				case "Id":
					term = true;
					if (Prefix)
						return "lastItem." + this.Path + "Id";
					else
						return this.Path + "Id";
				case "Name":
					term = true;
					if (Prefix)
						return "lastItem." + this.Path + "Name";
					else
						return this.Path + "Name";
				default:
					suc = false;
					return "";
				}
			}

			/// <summary>
			/// Follows Path by reflection from item to a VoteType, and an empty Path means item
			/// itself. With last true only the final segment is read from item; otherwise each
			/// segment is read in turn. Path "A.B." splits to [A, B]: last false reads item.A.B,
			/// and last true reads item.B.
			/// </summary>
			protected VoteType GetItem(object item, bool last)
			{
				if(Path.Trim() == "")
					return item as VoteType;

				var path_ar = Path.TrimEnd(new char[]{'.'}).Split(new char[]{'.'});
				object vaulttype = item;
				if(last)
				{
					PropertyInfo pi = vaulttype.GetType().GetProperty(path_ar[path_ar.Length - 1]);
					vaulttype = pi.GetValue(vaulttype, null);
				}
				else
				{
					for(int i = 0; i < path_ar.Length; i++)
					{
						PropertyInfo pi = vaulttype.GetType().GetProperty(path_ar[i]);
						vaulttype = pi.GetValue(vaulttype, null);
					}
				}
				return vaulttype as VoteType;
			}

			#region SqlSeq
			/// <summary>
			/// Used as the Predicates key when InitQuery receives a null filter, because Dictionary
			/// keys cannot be null.
			/// </summary>
			static IExpressionNode _nullExprKey = new VoteTypeFilter();
			/// <summary>
			/// These static caches are shared by all providers. Predicates maps a filter node to
			/// [expression, code text, delegate], and SeqFilters holds the seek predicates built by
			/// GenSeqPredicates.
			/// </summary>
			protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
			protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

			/// <summary>
			/// Text form of the current filter written by Output; NextFilters reports it.
			/// </summary>
			public string FilterExprCode = "";
			public void InitQuery(IExpressionNode pexpr)
			{
				InitQuery(pexpr, false);
			}
			/// <summary>
			/// Sets the current filter from pexpr and reuses the Predicates entry for that node
			/// unless refresh is true. With a built-in filter present, the result is (not
			/// IsRecorded or built-in) and pexpr. Without pexpr only the bracketed part remains.
			/// With no built-in filter, the pexpr lambda is used alone, or null when pexpr is null.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr, bool refresh)
			{
				LocalFilterExpr = pexpr;
				ArrayList l;
				var pkey = pexpr != null ? pexpr : _nullExprKey;
				if(refresh || !Predicates.TryGetValue(pkey, out l))
				{
					l = new ArrayList();
					Expression<Func<VoteType, bool>> pfunc = null;
					if(pexpr != null)
					{
						// The built-in lambda's parameter is reused so that both bodies can sit in
						// one lambda.
						var ptmp = BuildinFilter == null ? Expression.Parameter(typeof(VoteType), "d") : BuildinFilter.Parameters[0];
						var p = pexpr.Output(ptmp, out FilterExprCode);
						pfunc = Expression.Lambda<Func<VoteType, bool>>(p, new ParameterExpression[] { ptmp });
					}
					else
					{
						pfunc = null;
					}
					if (BuildinFilter == null)
					{
						_currFilter = pfunc;
						_currFilter0 = _currFilter == null ? null : _currFilter.Compile();
					}
					else if (pfunc != null)
					{
						var ptmp = BuildinFilter.Parameters[0];

						// Items whose IsRecorded is false pass the built-in part whatever it
						// tests.
						var n = Expression.Not(Expression.PropertyOrField(ptmp, "IsRecorded"));

						var o = Expression.OrElse(n, BuildinFilter.Body);

						_currFilter = Expression.Lambda<Func<VoteType, bool>>
						(Expression.AndAlso(o, pfunc.Body), ptmp);
						_currFilter0 = _currFilter.Compile();
					}
					else
					{
						var ptmp = BuildinFilter.Parameters[0];

						var n = Expression.Not(Expression.PropertyOrField(ptmp, "IsRecorded"));

						var o = Expression.OrElse(n, BuildinFilter.Body);

						_currFilter = Expression.Lambda<Func<VoteType, bool>>(o, ptmp);
						_currFilter0 = _currFilter.Compile();
					}

					l.Add(_currFilter);
					l.Add(FilterExprCode);
					l.Add(_currFilter0);
					// This branch adds a new entry, and overwrites an existing one only when
					// refresh is true.
					if(!refresh || !Predicates.ContainsKey(pkey))
						Predicates.Add(pkey, l);
					else
						Predicates[pkey] = l;
				}
				else
				{
					// On a cache hit, the stored expression, code and delegate are restored
					// without rebuilding anything.
					_currFilter = l[0] as Expression<Func<VoteType, bool>>;
					FilterExprCode = l[1] as string;
					_currFilter0 = l[2] as Func<VoteType, bool>;
				}
				// CurrFilterExpr is set on both paths and is later read by RepoSqlQuery.
				CurrFilterExpr = pexpr;
			}
			/// <summary>
			/// The built-in filter is shared by every provider and is changed only through
			/// InitGlobalFilter.
			/// </summary>
			protected static Expression<Func<VoteType, bool>> BuildinFilter = null;
			protected static Func<VoteType, bool> BuildinFilter0 = null;
			/// <summary>
			/// Returns the build-in filter code 
			/// </summary>
			/// <param name="pexpr">The default filter</param>
			public static string InitGlobalFilter(IExpressionNode pexpr)
			{
				// A null filter clears the built-in filter. Otherwise each call ANDs the new
				// filter onto the existing one, so calls accumulate. Predicates is cleared because
				// its entries were built with the old built-in filter.
				if(pexpr == null)
				{
					BuildinFilter = null;
					BuildinFilter0 = null;
					return "";
				}

				if(Predicates != null)
					Predicates.Clear();

				string gq;
				if(BuildinFilter == null)
				{
					var ptmp = Expression.Parameter(typeof(VoteType), "d");
					var p = pexpr.Output(ptmp, true, out gq);
					BuildinFilter = Expression.Lambda<Func<VoteType, bool>>(p, new ParameterExpression[] { ptmp });
					BuildinFilter0 = BuildinFilter.Compile();
				}
				else
				{
					// The existing parameter is reused so the old body and the new body can be
					// joined.
					var ptmp = BuildinFilter.Parameters[0];
					var p = pexpr.Output(ptmp, true, out gq);
					var band = Expression.AndAlso(BuildinFilter.Body, p);
					BuildinFilter = Expression.Lambda<Func<VoteType, bool>>(band, new ParameterExpression[] { ptmp });
					BuildinFilter0 = BuildinFilter.Compile();
				}
				return gq;
			}
			/// <summary>
			/// Drops one cached predicate, so the next InitQuery on that node rebuilds it.
			/// </summary>
			public void RemoveFilter(IExpressionNode key)
			{
				Predicates.Remove(key);
			}
			#endregion SqlSeq

			/// <summary>
			/// Fills a SqlQueryExpr with ORDER BY text and filter text. Sorter.ToSql writes the
			/// sort columns first, then key columns are added in the sorter's direction. After
			/// that, the seek predicate for lastItem, the current filter and the context's VoteType
			/// filter are ANDed, each addition wrapping the existing text in parentheses. If the
			/// seek filter fails, suc is false and null is returned.
			/// </summary>
			public SqlQueryExpr RepoSqlQuery(CallContext cntx, VoteTypeRepoBase repo, IRepoSpecs rspecs, VoteType lastItem, out bool suc, out SetRefTree joins)
			{
				// Key names are derived once from _skeys and then kept in _keys.
				if(_keys == null && _skeys != null)
				{
					List<string> kl = new List<string>();
					foreach(var k in _skeys)
						kl.Add(k.Name);
					_keys = kl.ToArray();
				}

				suc = true;
				var ret = new SqlQueryExpr();
				joins = new SetRefTree();
				Sorter.ToSql(cntx, rspecs, ret, joins);

				// Entity-access nodes, and nodes directly after one, are skipped, and keys already
				// on the forward path are not repeated. When sorting by Name with keys {Id}, the
				// Id column follows Name if Id is among its ThenBys.
				if(_keys != null && _keys.Length > 0)
					foreach(SortToken qt in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
					{
						if(qt.IsEntityAccess)
						{
							continue;
						}
						if(qt.PrevBy != null && qt.PrevBy.IsEntityAccess)
							continue;
						bool dup = false;
						foreach(SortToken dt in Sorter.ForwardPath)
							if(dt.Name == qt.Name)
							{
								dup = true;
								break;
							}
						if(!dup)
						{
							qt.CurrDir = Sorter.CurrDir;
							qt.ToSql(cntx, rspecs, ret, joins);
						}
					}

				Expression<Func<VoteType, bool>> spred = null;
				Func<VoteType, bool> pred0 = null;
				ParameterExpression ptmp = null;
				// The seek predicate has to share the filter's parameter, or use curr_lambda_para
				// when there is no filter.
				if(_currFilter != null)
					ptmp = _currFilter.Parameters[0];
				else
				{
					if (curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(VoteType), "d");
					ptmp = curr_lambda_para;
				}

				var e = GenSeqPredicates(cntx, lastItem, _keys, ptmp, out spred, out pred0, out suc);
				if(!suc)
					return null;

				string snapvar;
				// There are three cases: a seek predicate is present, only a current filter
				// exists, or only a context filter exists. In each case the context filter for
				// "VoteType" is ANDed last when it is an IExpressionNode.
				if(e != null)
				{
					e.ToSql(cntx, rspecs, ret, joins, lastItem, false, out snapvar);
					if(CurrFilterExpr != null)
					{
						var cfr = new SqlQueryExpr();
						CurrFilterExpr.ToSql(cntx, rspecs, cfr, joins, lastItem, false, out snapvar);
						// This wrapping produces "( seek ) And ( current )".
						ret.FilterExpr.Insert(0, "( ");
						ret.FilterExpr.Append(" ) And ( " + cfr.FilterExpr + " )");
					}

					if (cntx.ContextFilterExpr("VoteType") != null && cntx.ContextFilterExpr("VoteType") is IExpressionNode)
					{
						var fn = cntx.ContextFilterExpr("VoteType") as IExpressionNode;
						var cfr = new SqlQueryExpr();
						fn.ToSql(cntx, rspecs, cfr, joins, lastItem, false, out snapvar);
						// The text is already wrapped at this point, so the context filter becomes
						// another And term: "( seek ) And ( current ) And ( context )".
						if (CurrFilterExpr != null)
							ret.FilterExpr.Append(" And ( " + cfr.FilterExpr + " )");
						else
						{
							ret.FilterExpr.Insert(0, "( ");
							ret.FilterExpr.Append(" ) And ( " + cfr.FilterExpr + " )");
						}
					}
				}
				else if (CurrFilterExpr != null)
				{
					CurrFilterExpr.ToSql(cntx, rspecs, ret, joins, lastItem, false, out snapvar);

					if (cntx.ContextFilterExpr("VoteType") != null && cntx.ContextFilterExpr("VoteType") is IExpressionNode)
					{
						var fn = cntx.ContextFilterExpr("VoteType") as IExpressionNode;
						var cfr = new SqlQueryExpr();
						fn.ToSql(cntx, rspecs, cfr, joins, lastItem, false, out snapvar);
						ret.FilterExpr.Insert(0, "( ");
						ret.FilterExpr.Append(" ) And ( " + cfr.FilterExpr + " )");
					}
				}
				else if (cntx.ContextFilterExpr("VoteType") != null && cntx.ContextFilterExpr("VoteType") is IExpressionNode)
				{
					var fn = cntx.ContextFilterExpr("VoteType") as IExpressionNode;
					fn.ToSql(cntx, rspecs, ret, joins, lastItem, false, out snapvar);
				}

				return ret;
			}
		}

		/// <summary>
		/// Provider whose first ordering is by Id.
		/// </summary>
		public class QueryFromId : QueryProvider
		{
			public QueryFromId(string[] keys)
				: base()
			{
				_keys = keys;
			}

			/// <summary>
			/// The copy shares _keys and p with the original.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				var ret = new QueryFromId(this._keys)
				{
					p = this.p, _keys = this._keys
				};
				return ret;
			}

			/// <summary>
			/// Orders Source by Id in the sorter's direction and lets the selected follow-up node
			/// add its own ordering. It then appends key nodes as RepoSqlQuery does and finally
			/// applies the seek predicate and the current filter. A failed step returns null with
			/// suc false.
			/// </summary>
			public override IEnumerable<VoteType> GenQuery(CallContext cntx, VoteType lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<VoteType> enm;
				// Queryable sources are ordered through expression trees, and other sequences
				// through delegates.
				if(Sorter.Ascending)
				{
					if(Source is IQueryable<VoteType>)
						enm = (Source as IQueryable<VoteType>).OrderBy(d => d.Id);
					else
						enm = Source.OrderBy(d => d.Id);
				}
				else
				{
					if(Source is IQueryable<VoteType>)
						enm = (Source as IQueryable<VoteType>).OrderByDescending(d => d.Id);
					else
						enm = Source.OrderByDescending(d => d.Id);
				}

				if(Sorter.CurrThenBy != null)
				{
					// enm is already ordered at this point, so node Append calls add ThenBy rather
					// than OrderBy.
					Sorter.CurrThenBy.Node.UpdateQuery(ref enm, out suc);
					if(!suc)
						return null;
				}

				if(_keys != null && _keys.Length > 0)
					foreach(SortToken qt in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
					{
						if(qt.IsEntityAccess)
							continue;
						if(qt.PrevBy != null && qt.PrevBy.IsEntityAccess)
							continue;
						bool dup = false;
						foreach(SortToken dt in Sorter.ForwardPath)
							if(dt.Name == qt.Name)
							{
								dup = true;
								break;
							}
						if(!dup)
						{
							qt.CurrDir = Sorter.CurrDir;
							SortNode nd;
							// Key nodes are appended in the sorter's direction, not their own.
							qt.Node.Append<VoteType>(ref enm, Sorter.Ascending, out nd, out suc);
							if(!suc)
								return null;
						}
					}

				Expression<Func<VoteType, bool>> spred = null;
				Func<VoteType, bool> pred0 = null;
				Func<VoteType, bool> pred = null;
				ParameterExpression ptmp = null;
				if(_currFilter != null)
					ptmp = _currFilter.Parameters[0];
				else 
				{
					if (curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(VoteType), "d");
					ptmp = curr_lambda_para;
				}

				GenSeqPredicates(cntx, lastItem, _keys, ptmp, out spred, out pred0, out suc);
				if(!suc)
					return null;

				// With both a seek predicate and a filter, queryables get one lambda over the
				// shared parameter and sequences get a delegate that calls both. With only a
				// filter, the filter is used. With only a seek predicate, that predicate is used
				// alone.
				if(spred != null)
				{
					if(_currFilter != null)
					{
						spred = Expression.Lambda<Func<VoteType, bool>>
							(
							Expression.AndAlso(spred.Body, _currFilter.Body),
							ptmp
							);
						pred = (d => { return pred0(d) && _currFilter0(d); });
					}
				}
				else if(_currFilter != null)
				{
					spred = _currFilter;
					pred0 = _currFilter0;
				}

				if(spred != null)
					if(enm is IQueryable<VoteType>)
						enm = (enm as IQueryable<VoteType>).Where(spred);
					else
						enm = enm.Where(pred != null ? pred : pred0);
				return enm;
			}
		}

		/// <summary>
		/// Identical to QueryFromId except that the first ordering is by Name. The combining rules
		/// of QueryFromId.GenQuery apply here too.
		/// </summary>
		public class QueryFromName : QueryProvider
		{
			public QueryFromName(string[] keys)
				: base()
			{
				_keys = keys;
			}

			public override QueryGenerator CreateCopy()
			{
				var ret = new QueryFromName(this._keys)
				{
					p = this.p, _keys = this._keys
				};
				return ret;
			}

			/// <summary>
			/// Name ordering comes first; Id comes after it through _keys when Id is among the
			/// sorter's ThenBys.
			/// </summary>
			public override IEnumerable<VoteType> GenQuery(CallContext cntx, VoteType lastItem, out bool suc)
			{
				suc = true;
				IEnumerable<VoteType> enm;
				if(Sorter.Ascending)
				{
					if(Source is IQueryable<VoteType>)
						enm = (Source as IQueryable<VoteType>).OrderBy(d => d.Name);
					else
						enm = Source.OrderBy(d => d.Name);
				}
				else
				{
					if(Source is IQueryable<VoteType>)
						enm = (Source as IQueryable<VoteType>).OrderByDescending(d => d.Name);
					else
						enm = Source.OrderByDescending(d => d.Name);
				}

				if(Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery(ref enm, out suc);
					if(!suc)
						return null;
				}

				if(_keys != null && _keys.Length > 0)
					foreach(SortToken qt in Sorter.ThenBys.Where(d => _keys.Contains(d.Name)))
					{
						if(qt.IsEntityAccess)
							continue;
						if(qt.PrevBy != null && qt.PrevBy.IsEntityAccess)
							continue;
						bool dup = false;
						foreach(SortToken dt in Sorter.ForwardPath)
							if(dt.Name == qt.Name)
							{
								dup = true;
								break;
							}
						if(!dup)
						{
							qt.CurrDir = Sorter.CurrDir;
							SortNode nd;
							qt.Node.Append<VoteType>(ref enm, Sorter.Ascending, out nd, out suc);
							if(!suc)
								return null;
						}
					}

				Expression<Func<VoteType, bool>> spred = null;
				Func<VoteType, bool> pred0 = null;
				Func<VoteType, bool> pred = null;
				ParameterExpression ptmp = null;
				if(_currFilter != null)
					ptmp = _currFilter.Parameters[0];
				else 
				{
					if (curr_lambda_para == null)
						curr_lambda_para = Expression.Parameter(typeof(VoteType), "d");
					ptmp = curr_lambda_para;
				}

				GenSeqPredicates(cntx, lastItem, _keys, ptmp, out spred, out pred0, out suc);
				if(!suc)
					return null;

				if(spred != null)
				{
					if(_currFilter != null)
					{
						spred = Expression.Lambda<Func<VoteType, bool>>
							(
							Expression.AndAlso(spred.Body, _currFilter.Body),
							ptmp
							);
						pred = (d => { return pred0(d) && _currFilter0(d); });
					}
				}
				else if(_currFilter != null)
				{
					spred = _currFilter;
					pred0 = _currFilter0;
				}

				if(spred != null)
					if(enm is IQueryable<VoteType>)
						enm = (enm as IQueryable<VoteType>).Where(spred);
					else
						enm = enm.Where(pred != null ? pred : pred0);
				return enm;
			}
		}

		/// <summary>
		/// Sort node for the byte Id column. It appends LINQ ordering and writes SQL ORDER BY text.
		/// </summary>
		public class IdSort : SortNode
		{
			public IdSort() : base() { }
			public IdSort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}


			public override SortNode CreateNode()
			{
				var ret = new IdSort();
				return ret;
			}

			#region Declared Properties

			public override string Name
			{
				get { return "Id"; }
			}

			public override string Property
			{
				get { return "Id"; }
			}

			#endregion Declared Properties

			#region Associated links

			/// <summary>
			/// Always returns null and ignores assignment; chains continue through CurrThenBy
			/// instead.
			/// </summary>
			public override SortNode Next
			{
				get 
				{
					return null;
				}
				set
				{
				}
			}

			/// <summary>
			/// Appends this node's ordering, then recurses into the selected follow-up node. Id
			/// followed by Name therefore becomes OrderBy(Id).ThenBy(Name), or two ThenBy calls
			/// when the input is already ordered.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode nd;
				Append<T>(ref Enum, out nd, out Suc);
				if(nd.CurrThenBy != null)
				{
					if(Suc)
						nd.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}
			}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			/// <summary>
			/// When Asc is null, the node's own Ascending is used. The selector reads Id from the
			/// shared parameter, or from Provider.Accessor when one is set. The input's runtime
			/// type picks the call: an ordered queryable gets ThenBy, a queryable gets OrderBy, an
			/// ordered sequence gets ThenBy, and anything else gets OrderBy.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				var isc = Asc == null ? Ascending : Asc.Value;

				// Dependent
				Expression<Func<T, byte>> ss;
				// Reusing Provider.p keeps this selector on the same parameter as the expressions
				// of other nodes.
				var dtmp = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				if(Provider.Accessor == null)
					ss = Expression.Lambda(Expression.PropertyOrField(dtmp, "Id"), new ParameterExpression[] { dtmp }) as Expression<Func<T, byte>>;
				else
					ss = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), new ParameterExpression[] { dtmp }) as Expression<Func<T, byte>>;
				// Dependent
				Func<T, byte> s = ss.Compile();
				// Iteratively
				if(Enum is IOrderedQueryable<T>)
					if(isc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(ss);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(ss);
				else if(Enum is IQueryable<T>)
					if(isc)
						Enum = (Enum as IQueryable<T>).OrderBy(ss);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(ss);
				else if(Enum is IOrderedEnumerable<T>)
					if(isc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(s);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(s);
				else
					if(isc)
						Enum = Enum.OrderBy(s);
					else
						Enum = Enum.OrderByDescending(s);
			}

			/// <summary>
			/// Builds the selector from the given parameter and the member expression cac, and
			/// stores p on the provider.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				var isc = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;
				// Dependent
				Expression<Func<T, byte>> ss = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), new ParameterExpression[] { p }) as Expression<Func<T, byte>>;
				Func<T, byte> s = ss.Compile();
				// Iteratively
				if(Enum is IOrderedQueryable<T>)
					if(isc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(ss);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(ss);
				else if(Enum is IQueryable<T>)
					if(isc)
						Enum = (Enum as IQueryable<T>).OrderBy(ss);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(ss);
				else if(Enum is IOrderedEnumerable<T>)
					if(isc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(s);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(s);
				else
					if(isc)
						Enum = Enum.OrderBy(s);
					else
						Enum = Enum.OrderByDescending(s);
			}

			/// <summary>
			/// Appends the Id column with ASC or DESC, preceded by ", " when ORDER BY text already
			/// exists. Without a path, the column is qualified by the mapped schema and table name.
			/// With a path, CurrentPath is used as the prefix.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "VoteTypes" + rspecs._erq + "." + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}
			#endregion Associated links

			#region associated methods

			/// <summary>
			/// Name is always offered as the follow-up after Id. Below the top of the chain, those
			/// choices are flagged as non-top, and the first CurrentTable-style option of the
			/// previous node is also added.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> options = new List<SortNode>
				{
					new NameSort(false, false, false, false) 
				};

				if(!this.IsTopChain)
				{
					foreach(SortNode ol in options)
						ol.IsTopChain = false;
					if(this.PrevBy != null)
						foreach(SortNode os in this.PrevBy.ThenBys)
							if(os is CurrTableSortBase)
							{
								options.Add(os);
								break;
							}
				}
				this._thenBys = options.ToArray();
			}
			#endregion associated methods
		}

		/// <summary>
		/// Same shape as IdSort but for the string Name column. Append and ToSql follow the IdSort
		/// rules with "Name" in place of "Id".
		/// </summary>
		public class NameSort : SortNode
		{
			public NameSort() : base() { }
			public NameSort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			public NameSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}


			public override SortNode CreateNode()
			{
				var ret = new NameSort();
				return ret;
			}

			#region Declared Properties

			public override string Name
			{
				get { return "Name"; }
			}

			public override string Property
			{
				get { return "Name"; }
			}

			#endregion Declared Properties

			#region Associated links

			public override SortNode Next
			{
				get 
				{
					return null;
				}
				set
				{
				}
			}

			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode nd;
				Append<T>(ref Enum, out nd, out Suc);
				if(nd.CurrThenBy != null)
				{
					if(Suc)
						nd.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}
			}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				var isc = Asc == null ? Ascending : Asc.Value;

				// Dependent
				Expression<Func<T, string>> ss;
				var dtmp = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				if(Provider.Accessor == null)
					ss = Expression.Lambda(Expression.PropertyOrField(dtmp, "Name"), new ParameterExpression[] { dtmp }) as Expression<Func<T, string>>;
				else
					ss = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Name"), new ParameterExpression[] { dtmp }) as Expression<Func<T, string>>;
				// Dependent
				Func<T, string> s = ss.Compile();
				// Iteratively
				if(Enum is IOrderedQueryable<T>)
					if(isc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(ss);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(ss);
				else if(Enum is IQueryable<T>)
					if(isc)
						Enum = (Enum as IQueryable<T>).OrderBy(ss);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(ss);
				else if(Enum is IOrderedEnumerable<T>)
					if(isc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(s);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(s);
				else
					if(isc)
						Enum = Enum.OrderBy(s);
					else
						Enum = Enum.OrderByDescending(s);
			}

			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
				var isc = Asc == null ? Ascending : Asc.Value;
				Provider.p = p;
				// Dependent
				Expression<Func<T, string>> ss = Expression.Lambda(Expression.PropertyOrField(cac, "Name"), new ParameterExpression[] { p }) as Expression<Func<T, string>>;
				Func<T, string> s = ss.Compile();
				// Iteratively
				if(Enum is IOrderedQueryable<T>)
					if(isc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(ss);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(ss);
				else if(Enum is IQueryable<T>)
					if(isc)
						Enum = (Enum as IQueryable<T>).OrderBy(ss);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(ss);
				else if(Enum is IOrderedEnumerable<T>)
					if(isc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(s);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(s);
				else
					if(isc)
						Enum = Enum.OrderBy(s);
					else
						Enum = Enum.OrderByDescending(s);
			}

			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if(!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "VoteTypes" + rspecs._erq + "." + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else
					sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}
			#endregion Associated links

			#region associated methods

			/// <summary>
			/// Mirrors IdSort: Id is always offered after Name, with the same rule for the
			/// CurrentTable option below the top of the chain.
			/// </summary>
			protected override void loadOptions()
			{
				List<SortNode> options = new List<SortNode>
				{
					new IdSort(false, false, false, false) 
				};

				if(!this.IsTopChain)
				{
					foreach(SortNode ol in options)
						ol.IsTopChain = false;
					if(this.PrevBy != null)
						foreach(SortNode os in this.PrevBy.ThenBys)
							if(os is CurrTableSortBase)
							{
								options.Add(os);
								break;
							}
				}
				this._thenBys = options.ToArray();
			}
			#endregion associated methods
		}
		/// <summary>
		/// Sort node for the table itself. It orders nothing on its own and hands Append on to
		/// Next.
		/// </summary>
		public class CurrTableSort : CurrTableSortBase
		{
			public override string SetTypeID
			{
				get { return "VoteTypeSetDS"; }
			}

			/// <summary>
			/// IsEntityAccess being true makes NextSorters hide other CurrentTable choices after
			/// this node, and makes the key loops skip it.
			/// </summary>
			public CurrTableSort() : base() { this.IsEntityAccess = true; }
			private SortNode _next = null;

			#region Declared Properties

			public override string Name
			{
				get { return "CurrentTable"; }
			}

			public override string Property
			{
				get { return "CurrentTable"; }
			}

			#endregion Declared Properties

			#region Associated links

			public override SortNode Next
			{
				get 
				{
					return _next;
				}
				set
				{
					_next = value;
				}
			}

			public override SortNode CreateNode()
			{
				var ret = new CurrTableSort();
				return ret;
			}

			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode nd;
				Append<T>(ref Enum, out nd, out Suc);
				// nd is checked here because Append leaves it null when Next is null.
				if(nd != null && nd.CurrThenBy != null)
				{
					if(Suc)
						nd.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}
			}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}

			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;

				if(Next != null)
				{
					// Next receives this node's parameter, and clearing Accessor makes it read its
					// column straight from that parameter.
					Next.Provider.p = Provider.p;
					Next.Provider.Accessor = null;
					Next.Append(ref Enum, Asc, out next, out Suc);
				}
			}

			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;

				if(Next != null)
				{
					Next.Provider.p = p;
					Next.Provider.Accessor = null;
					Next.Append(ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// Resets the join cursor and the path, so the following nodes qualify their columns by
			/// the base table again.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// Absolutely no join for self

				joins.CurrentRef = null;
				sqlexpr.CurrentPath = "";
				sqlexpr.PathAppended = false;
			}
			#endregion Associated links

			#region associated methods

			protected override void loadOptions()
			{
			}
			#endregion associated methods
		}

		#endregion Query Node/Provider Class declares
	}
}
