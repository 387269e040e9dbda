/*
 * Builds sort and filter queries for PostHistoryType entities, which carry a byte Id and a string
 * Name. The same parsed expression can become either a LINQ query over a Source sequence or the
 * ORDER BY and WHERE text of an SQL query. GetRepoQuery resolves the lead SortToken from the order
 * tokens, joins the filter tokens with the set's own filter, parses the result through the lead's
 * provider and calls InitQuery, which caches a compiled predicate. The QueryFromId and
 * QueryFromName providers then order by their key and append the chained and tie-break sort nodes.
 * After that they add a seek predicate built from the previous page's last item, and finally the
 * current filter. Predicates, SeqFilters and the global BuildinFilter are static, so every
 * QueryProvider instance shares them. NextSorters and NextFilters use the same parsing to list the
 * tokens that may come next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using GarreLix.RDB.Data.StackExchange.Resources;

namespace  GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Abstract repository base; derived classes supply NextJoin and every Repo* data method, while
	/// this class holds the query parsing, sorting and filtering logic they receive through
	/// SortToken.
	/// </summary>
	public  abstract class PostHistoryTypeRepoBase : IJointSet
	{
		#region Query Generator Code
		
		public abstract string NextJoin(string membname, string psetid);

		#endregion
		
		
		public StackExchangeRepoBase RDBContext { get; set; }
		
		
		//// RepoQuery 
		
		public SortToken GetRepoQuery(QueryExpresion qexpr, PostHistoryTypeSet set)
		{
			// Picks the lead sort token. With no query expression it falls back to the Id option
			// from GetSortOptions; otherwise BuildSorter parses the order tokens and hands the
			// first one back through lead.
			SortToken lead;
			List<SortToken> sorters;
			
			if(qexpr == null)
			{
				sorters = GetSortOptions(false);
				lead = sorters.Where(d=> d.Name == "Id").SingleOrDefault();
			}
			else
				BuildSorter(qexpr.OrderTks, out lead);
				
	
			// Fresh root node for the filter grammar; ParseBlock must end on this very object for
			// the text to count as one accepted expression.
			IExpressionNode PredExpr = new PostHistoryTypeFilter();
			
			string filterexpr ="";
		
			// Filter tokens are joined with single spaces, so the tokens "a", "b", "c" become "a b
			// c".
			if(qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
			{
				foreach(QToken tk in qexpr.FilterTks)
				{
					filterexpr += (filterexpr == ""? "" :" ") + tk.TkName;
				}			
					
			}
			
			// The set's own filter is ANDed onto any query filter. Query text A and set text B
			// give "( A ) && ( B )"; the parentheses stop operators on either side from binding
			// across the join.
			if(!string.IsNullOrEmpty(set.SetFilter))
			{
				if(string.IsNullOrEmpty(filterexpr))
				{
					filterexpr = set.SetFilter;
				}
				else
				{
					filterexpr = "( " + filterexpr + " ) && ( " + set.SetFilter + " )";
				}
				
					
			}
			
			// With no filter text at all, InitQuery is not called, so the provider's filter fields
			// keep the values they had before this call.
			if(filterexpr != "")
			{		
					// Parsing goes through the lead token's provider, so the filter is interpreted
					// against the same provider that will later run the query.
					IExpressionNode node = lead.Provider.ParseBlock(PredExpr, filterexpr);
					
					if(node != PredExpr)
					{
						// ParseBlock returns the node where parsing stopped; any node other than
						// the root PredExpr is treated as a malformed filter.
						throw new Exception("filter expression error");
					}
					
					(lead.Provider as QueryProvider).InitQuery(PredExpr);
			}
			
			// The returned token's provider now holds the compiled filter state that GenQuery and
			// RepoSqlQuery read.
			return lead;
		}
	
		/// <summary>
		/// Creates new token objects on every call, so callers may set directions and selections on
		/// them without affecting other queries. The returned list holds two options, Id and Name,
		/// plus a third CurrentTable option when BackTracking is true.
		/// </summary>
		public static List<SortToken> GetSortOptions(bool BackTracking = false)
		{
			List<SortToken> options = new List<SortToken>();
			List<SortToken> currKeys = new List<SortToken>();
			
			// This Id token goes only into currKeys, which the back-tracking provider receives; it
			// is never returned as an option itself.
			SortToken token = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 0);
			currKeys.Add(token);
			
			token = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 1);
			options.Add(token);
			currKeys.Add(token);
			
			// The Name provider gets the key list {"Id"}, so its GenQuery and RepoSqlQuery append
			// an Id sort as a tie-breaker and pass Id to the seek predicate. The Id provider gets
			// an empty key list.
			token = new SortToken(new QueryFromName(new string[]{"Id"}), new NameSort(false, false, false), 2);
			options.Add(token);
			
			if(BackTracking)
			{
				// The CurrentTable option wraps both Id tokens as its keys and uses CurrTableSort
				// as its node.
				options.Add(new SortToken(new CurrentTableQueryProvider(currKeys.ToArray()), new CurrTableSort(), 3));
			}
			
			return options;
		}
		
	
		protected PostHistoryTypeRepoBase(){}
		
		//// abstract 
		
		public abstract bool RepoDoesExist(CallContext cntx);
		
		public abstract PostHistoryTypeUpdateResult RepoAddOrUpdate(CallContext cntx, PostHistoryType entity);
		
		/// <summary>
		/// Entity keys are bytes, matching the byte sort key that IdSort builds.
		/// </summary>
		public abstract PostHistoryType RepoLookupByKey(CallContext cntx, byte _Id);		
		
		public abstract PostHistoryType RepoLoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

		
		public abstract List<PostHistoryType> RepoLookupByNature(CallContext  cntx,  string _Name);

		
		public abstract IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx,PostHistoryType entity,SortToken queryptr);
		
		
		public abstract IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx,PostHistoryType entity, SortToken  queryptr);
		
		public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);
		
		public abstract IEnumerable<PostHistoryType> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);
		
		public abstract IEnumerable<PostHistoryType> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);
		
		public abstract PostHistoryTypePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostHistoryType prevlast, int? maxblocks = null);
		
		public abstract IEnumerable<PostHistoryType> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostHistoryType prevlast);
		

		/// <summary>
		/// Both set identifiers return the same value, so these providers report this set as its
		/// own parent set.
		/// </summary>
		public abstract class QueryProviderBase : QueryGenerator
		{
			public override string SetTypeID { 
				get{
					return "PostHistoryTypeSetDS";
			}}
			
			
			
			public override string ParentSetTypeID {
				get {
				return "PostHistoryTypeSetDS";}
			}
		}

		#region Data

		/// <summary>
		/// Provider behind the CurrentTable sort option. It has no filter parser, and its property
		/// lookups are forwarded to the provider of the node's next chosen sort.
		/// </summary>
		public class CurrentTableQueryProvider :  QueryGenerator
		{
			public override string SetTypeID
			{
				get{
					return "PostHistoryTypeSetDS";
				}
			}
			public override string ParentSetTypeID
			{
				get{return "PostHistoryTypeSetDS";}
			}
			/// <summary>
			/// Only stored here and passed on by CreateCopy.
			/// </summary>
			SortToken[] _keys;
			
			/// <summary>
			/// Returning null means no filter can be parsed through this provider.
			/// </summary>
			public override IExpressionNode CreateParser()
			{
				return null;
			}
			
			public CurrentTableQueryProvider(SortToken[] keys)
			{
				_keys = keys;
			}
			/// <summary>
			/// The copy keeps the same lambda parameter p, so key expressions built from either
			/// instance can be combined.
			/// </summary>
			public override QueryGenerator CreateCopy() {
		      return new CurrentTableQueryProvider(_keys){p = p};
		   }
			
			/// <summary>
			/// Name lookups always succeed with empty text; the only effect is one more counted
			/// step.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx,  object item, string  Name,ref int steps,ref bool term, out bool expr,out bool suc)
			{
				suc = true;
				expr = true;
				steps++;
				return "";
			}
		
			
		

			/// <summary>
			/// Adds one step for this hop and then asks the next selected sort's provider for the
			/// property text, so steps counts every provider passed through.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item,  SortToken Node,ref int steps, ref bool term,  out bool expr,out bool suc)
			{
				steps++;
				return 
					Node.CurrThenBy.Provider.GetEntityProperty(
						cntx, item,
						Node.CurrThenBy,
						ref steps,ref term, out expr,out suc);
			}
	
			/// <summary>
			/// Same forwarding as above, with the Prefix flag passed through unchanged.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx,  object item, SortToken Node, bool Prefix, ref int steps,ref bool term,  out bool expr,out bool suc)
			{
				steps++;
				return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps,ref term, out expr,out suc);
			}
			
		}
		
		/// <summary>
		/// Provider for one sort key. Each instance keeps its own current filter, while compiled
		/// filters and seek predicates are cached in static dictionaries shared by every instance.
		/// </summary>
		public abstract class QueryProvider : QueryProviderBase
		{
			/// <summary>
			/// Names of the tie-break key columns, which also feed GenSeqPredicates. RepoSqlQuery
			/// fills this lazily from _skeys when it is null.
			/// </summary>
			protected string[] _keys;
			protected SortToken[] _skeys;
			
			/// <summary>
			/// Created once and reused when no current filter supplies a parameter. The SeqFilters
			/// cache matches the parameter by reference, so a new parameter on each call would
			/// force a rebuild every time.
			/// </summary>
			protected  System.Linq.Expressions.ParameterExpression curr_lambda_para;
			
			/// <summary>
			/// Set by InitQuery to the most recently initialised filter node.
			/// </summary>
			protected IExpressionNode LocalFilterExpr;
			public IExpressionNode CurrFilterExpr;
			
			/// <summary>
			/// Stands in for "no filter" as a dictionary key, because Dictionary does not accept
			/// null keys.
			/// </summary>
			private static IExpressionNode _nullExprKey = new PostHistoryTypeFilter();  
			/// <summary>
			/// Keyed by filter node object. Each ArrayList holds, in order, the filter expression,
			/// the generated code text and the compiled delegate, as InitQuery writes them.
			/// </summary>
			protected static Dictionary<IExpressionNode,ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>(); 
			/// <summary>
			/// Keyed by "&lt;lastItem.Id&gt;_(&lt;seek text&gt;)". Each entry holds the predicate
			/// expression, its compiled delegate, the parameter it was built on and the parsed
			/// node.
			/// </summary>
			protected static Dictionary<string,ArrayList> SeqFilters = new Dictionary<string, ArrayList>();

			/// <summary>
			/// Not written by any code in this class.
			/// </summary>
			public IExpressionNode BuildinFilterExpr;
			/// <summary>
			/// Global filter, static and shared by every provider. InitQuery folds it into each
			/// current filter, and InitGlobalFilter creates or extends it.
			/// </summary>
			protected static System.Linq.Expressions.Expression<Func<PostHistoryType, bool>> BuildinFilter = null;
			protected static Func<PostHistoryType, bool> BuildinFilter0 = null;

			
			/// <summary>
			/// The filter in effect for this provider, as an expression for IQueryable sources,
			/// with the compiled twin on the next line for in-memory sequences.
			/// </summary>
			protected System.Linq.Expressions.Expression<Func<PostHistoryType,bool>> _currFilter = null;
			protected Func<PostHistoryType,bool> _currFilter0 = null;
			
			/// <summary>
			/// Code text produced when the filter expression was output; NextFilters shows it to
			/// the user.
			/// </summary>
			public string FilterExprCode = "";
			
			
			/// <summary>
			/// Implemented by QueryFromId and QueryFromName: each orders Source by its key, appends
			/// the rest of the sort chain and applies the seek predicate and the current filter. It
			/// returns null with suc false when a step fails.
			/// </summary>
			public abstract IEnumerable<PostHistoryType> GenQuery(CallContext cntx, PostHistoryType lastItem, out bool suc);
			
			public QueryProvider(){}
			
			public IEnumerable<PostHistoryType> Source{get;set;}

			/// <summary>
			/// Always true for these providers.
			/// </summary>
			public bool IsMainList
			{
				get {return true;}
			}
			
			/// <summary>
			/// Each call gives a new root node, so separate parses never share state.
			/// </summary>
			public override IExpressionNode CreateParser()
			{
				return new PostHistoryTypeFilter();
			}
			
		
			
			/// <summary>
			/// Builds the filter that limits results to items relative to lastItem, the last item
			/// of the previous page, over the given key columns. With no lastItem it returns null
			/// with suc true and both predicates null, which means no seek filter. A parse failure
			/// sets suc to false.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, PostHistoryType lastItem, string[] Keys, System.Linq.Expressions.ParameterExpression d, out System.Linq.Expressions.Expression<Func<PostHistoryType, bool>> pred, out Func<PostHistoryType,bool> pred0, out bool suc)
			{
				suc = true;
				pred = null; 
				pred0 = null;
				IExpressionNode pexpr = null;
				if(lastItem != null )
				{
					// The filter text comes from GetSeqFilterExpression, using lastItem and Keys;
					// a failure there ends the call with suc false.
					string str = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
					
					if(!suc)
						return null;
					
					// Cache key example: lastItem.Id 5 and text T give "5_(T)". The same text for
					// a different last item therefore gets its own entry.
					string xkey = lastItem.Id+"_("+str+")";
					
					ArrayList l = null;
					
					// A cached entry is reused only when it was built on the same parameter object
					// d; otherwise the predicate would refer to a parameter the caller's lambda
					// does not use, so it is rebuilt.
					if(!SeqFilters.TryGetValue(xkey, out l) || ((l[2] as System.Linq.Expressions.ParameterExpression) != d))
					{
						IExpressionNode exp = this.CreateParser();
						IExpressionNode Pexpr = this.ParseBlock(exp, str);
						// The parse is accepted only when it ends on the root node it started
						// from.
						if(Pexpr!=null && (object)exp == (object)Pexpr)
						{
							// lastItem is embedded as a constant, so the compiled predicate
							// compares each item against this fixed previous-page item.
							System.Linq.Expressions.ConstantExpression p = System.Linq.Expressions.Expression.Constant(lastItem);
							
							string code;
							System.Linq.Expressions.Expression expr = Pexpr.Output(d, p, false, out code);
							
							pred = System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType,bool>>(expr, new System.Linq.Expressions.ParameterExpression[]{d});
							
							// Compiled once here and cached, so in-memory filtering does not
							// compile again on later calls with the same key.
							pred0 = pred.Compile();
							
							if(l == null)
							{
								l = new ArrayList();
								l.Add(pred);
								l.Add(pred0);
								l.Add(d);
								l.Add(exp);
								SeqFilters.Add(xkey,l);
							}else{
								// A stale entry built on another parameter is overwritten in place
								// rather than added, because Add would throw on the existing key.
								l[0] = pred;
								l[1] = pred0;
								l[2] = d;
								l[3] = exp;
							}
							pexpr = exp;
						}
						else
						{
							suc = false;
						}
					}else{
						// Cache hit: the stored predicate, delegate and parsed node are returned
						// without reparsing.
						pred = l[0] as System.Linq.Expressions.Expression<Func<PostHistoryType, bool>>;
						pred0 = l[1] as Func<PostHistoryType,bool>;
						pexpr = l[3] as IExpressionNode;
					}
				
					return pexpr;
				}
				
				return null;
			}

			/// <summary>
			/// Turns a property name into code text rooted at lastItem; Path "A." gives
			/// "lastItem.A.Id". It sets term for a known property. An unknown name returns empty
			/// text with suc false.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item,  string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
	
				suc = true;
				
				PostHistoryType curr = this.GetItem(item, false);
																			
				switch(Name)
				{
				case "Id":
						term = true;
						return "lastItem."+Path+"Id";
				
				case "Name":
						term = true;
						return "lastItem."+Path+"Name";
					
				default:
				break;
				}
				
				suc = false;
				return "";
			}

			/// <summary>
			/// Shorthand for the Prefix form with Prefix set to true.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx,  object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc) ;
			}
			
			/// <summary>
			/// With Prefix false the "lastItem." root is left out: Path "" gives "Id" instead of
			/// "lastItem.Id".
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr,out bool suc)
			{
			
				expr = true;
			
				suc = true;
				PostHistoryType curr = this.GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
				
				switch(Node.Name)
				{
				case "Id":
						term = true;
						if(Prefix)
							return "lastItem."+Path+"Id";
						else
							return Path+"Id";
				
				case "Name":
						term = true;
						if(Prefix)
							return "lastItem."+Path+"Name";
						else
							return Path+"Name";
					
				default:
				break;
				}
				
				suc = false;
				return "";
			}

			/// <summary>
			/// Resolves item down Path by reflection. A blank Path returns item itself. Path "A.B."
			/// is trimmed to "A.B" and split into A and B; with last false the code reads item.A.B,
			/// and with last true only the final segment, item.B. A result that is not a
			/// PostHistoryType comes back as null.
			/// </summary>
			protected PostHistoryType GetItem(object item, bool last)
			{
				
				if(this.Path.Trim() == "")
				{
					return item as PostHistoryType;
				}
				
				string path = this.Path.TrimEnd(new char[]{'.'});
				
				string[] path1 = path.Split(new char[]{'.'}); 
				
				object curr = item;
				
				if(last)
				{
					var prop = curr.GetType().GetProperty(path1[path1.Length-1]);
							
					curr = prop.GetValue(curr,null);
				}
				else
				{
					for(int i = 0; i<path1.Length; i++)
					{
							var prop = curr.GetType().GetProperty(path1[i]);
							
							curr = prop.GetValue(curr,null);
						}
				}
												
				return curr as PostHistoryType;
			}
			
			/// <summary>
			/// Uses the cached filter when there is one.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr)
			{
				InitQuery(pexpr, false);
			}
			
			/// <summary>
			/// Sets up the current filter for pexpr. On a cache miss, or when refresh is true, it
			/// builds the lambda, folds in the global filter, compiles it and stores it in
			/// Predicates. On a hit it restores the stored filter, code text and delegate.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr, bool refresh)
			{
				this.LocalFilterExpr = pexpr;
				ArrayList l;
				// A null filter is cached under the sentinel node instead of a null key.
				IExpressionNode key = (pexpr != null? pexpr : _nullExprKey);
				
				if(refresh || !Predicates.TryGetValue(key,out l))
				{
					l = new ArrayList();
					System.Linq.Expressions.Expression<Func<PostHistoryType, bool>> l1;
					
					if(pexpr != null)
					{
						// The lambda reuses the global filter's parameter when one exists, because
						// expression bodies can only be joined when they refer to the same
						// ParameterExpression object.
						var d = BuildinFilter == null? System.Linq.Expressions.Expression.Parameter(typeof(PostHistoryType), "d"):BuildinFilter.Parameters[0];
						
						var expr = pexpr.Output(d, out FilterExprCode);
						l1 =
							System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(expr, new System.Linq.Expressions.ParameterExpression[]{d});
						
						
					}else{
						l1 = null;
					}
						
					// Without a global filter the current filter is just the local one, or null
					// when there is none.
					if(BuildinFilter == null)
					{
						_currFilter = l1;
						
						_currFilter0 = _currFilter == null ? null : _currFilter.Compile();
					}
					else
					{
						if(l1 != null)
						{
							var param = BuildinFilter.Parameters[0];
							// With a global filter the result is (!d.IsRecorded || global) &&
							// local. An item whose IsRecorded is false passes the global part
							// whatever the global test says.
							var mbexpr11 = System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.PropertyOrField(param, "IsRecorded"));
							var body1 = System.Linq.Expressions.Expression.OrElse(mbexpr11, BuildinFilter.Body);
							var body = System.Linq.Expressions.Expression.AndAlso(body1, l1.Body);
							
							_currFilter = System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(body, new[] {param});
							
							_currFilter0 = _currFilter.Compile();
						}
						else
						{
							// With no local filter, only (!d.IsRecorded || global) remains, so the
							// global filter still applies.
							var param = BuildinFilter.Parameters[0];
							var mbexpr11 = System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.PropertyOrField(param, "IsRecorded"));
							var body1 = System.Linq.Expressions.Expression.OrElse(mbexpr11, BuildinFilter.Body);
							
							_currFilter = System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(body1, new[] {param});
							
							_currFilter0 = _currFilter.Compile();
						}
						
					}
					
					// Order matters: index 0 holds the expression, 1 the code text and 2 the
					// delegate, and the cache-hit branch reads them back by these positions.
					l.Add(_currFilter);
					l.Add(FilterExprCode);
					l.Add(_currFilter0);
					
					// Replaces an existing entry on refresh; otherwise the key is absent and Add
					// cannot collide.
					if(refresh && Predicates.ContainsKey(key))
					{
						Predicates[key] = l;
					}
					else
					{
						Predicates.Add(key, l);
					}
					
				}
				else
				{
					_currFilter = l[0] as System.Linq.Expressions.Expression<Func<PostHistoryType, bool>>;
				
					FilterExprCode = l[1] as string;
					
					_currFilter0 = l[2] as Func<PostHistoryType,bool>;
				}
				
				// Recorded on both the build path and the cache-hit path, so RepoSqlQuery always
				// sees the last filter passed in.
				CurrFilterExpr = pexpr;
			}
			
			
			/// <summary>
			/// Sets or extends the global filter. A null argument clears it and returns empty text.
			/// Otherwise it returns the code text of the newly added part only.
			/// </summary>
			public static string InitGlobalFilter(IExpressionNode pexpr)
			{
				if(pexpr == null)
				{
					BuildinFilter = null;
					BuildinFilter0 = null;
					return "";
				}
				
				// Every cached current filter has the old global filter folded in, so the cache is
				// emptied before the global filter changes.
				if(Predicates != null)
					Predicates.Clear();
				
				string expr;
				
				// The first global filter gets a new parameter named "d". Later calls AND their
				// filter onto the existing body and reuse that parameter, so the filters
				// accumulate: a first F and then G give F && G.
				if(BuildinFilter == null)
				{
					var param = System.Linq.Expressions.Expression.Parameter(typeof(PostHistoryType), "d");
					var expr0 = pexpr.Output(param, true, out expr);
						
					BuildinFilter = 
							System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(expr0, new System.Linq.Expressions.ParameterExpression[]{param});
							
					BuildinFilter0 = BuildinFilter.Compile();
				}
				else
				{
					var param = BuildinFilter.Parameters[0];
					var expr0 = pexpr.Output(param, true, out expr);
					
					var body = System.Linq.Expressions.Expression.AndAlso(BuildinFilter.Body, expr0);
					
					BuildinFilter = 
						System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(body, new[] {param});
						
					BuildinFilter0 = BuildinFilter.Compile();
				}
				return expr;
			}
			
			/// <summary>
			/// Drops one cached filter, so the next InitQuery with that node builds it again.
			/// </summary>
			public void RemoveFilter(IExpressionNode key)
			{
				Predicates.Remove(key);
			}
			
			/// <summary>
			/// Writes the SQL form of the query into a new SqlQueryExpr: ORDER BY text from the
			/// sort chain and tie-break keys, and WHERE text combining the seek predicate, the
			/// current filter and any context filter for this type. Join references collect in
			/// joins. It returns null with suc false when the seek predicate cannot be built.
			/// </summary>
			public  SqlQueryExpr RepoSqlQuery(CallContext cntx, PostHistoryTypeRepoBase repo,  IRepoSpecs rspecs, PostHistoryType lastItem, out bool suc, out SetRefTree joins)
			{
				// Fills the key names from the sort tokens once, only when no names were given
				// directly.
				if(_keys == null && _skeys != null)
				{
					var keys = new List<string>();
					foreach(var sk in _skeys)
					{
						keys.Add(sk.Name);
					}
					_keys = keys.ToArray();
				}
				suc = true;
							
				SqlQueryExpr sexpr = new SqlQueryExpr();
				
				joins =  new SetRefTree();
				
				// The lead sort and its chain are written first, so tie-break keys appended below
				// come after them in the ORDER BY.
				this.Sorter.ToSql(cntx,rspecs, sexpr,joins);
				
				//from view that is enumerated, some sorters may be already in the db order
				// by clause, so we need to exclude these sorters.
				
				if(_keys != null && _keys.Length >0)
				{
					var sorters = this.Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
					var frp = Sorter.ForwardPath;
					
					foreach(var q in sorters)
					{
						// Entity-access nodes, and nodes that follow one, are not added as
						// tie-breaks; only plain columns of this table are.
						if(!(q.IsEntityAccess))
						{
							if((q.PrevBy == null || !q.PrevBy.IsEntityAccess))
							{
								var skip = false;
								foreach(var f in frp)
								{
									if(f.Name == q.Name)
									{
										skip = true;
										break;
									}
								}
							
								
								
								if(!skip)
								{
										// A tie-break key takes the lead sort's direction, so all
										// keys run the same way.
										q.CurrDir = Sorter.CurrDir;
										q.ToSql(cntx,rspecs,sexpr,joins);
								}
							
							}
							
						}
					}
				}
				
				System.Linq.Expressions.Expression<Func<PostHistoryType,bool>> pred = null;
				
				Func<PostHistoryType,bool> pred0 = null;
				
				System.Linq.Expressions.ParameterExpression para;
				
				// The seek predicate is built on the current filter's parameter when there is one,
				// matching the parameter that GenQuery combines against.
				if(_currFilter != null)
					para = _currFilter.Parameters[0];
				else{
					if(curr_lambda_para == null)
						curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistoryType), "d");
						
					para = curr_lambda_para;
				}
				
				// Only the returned node is turned into SQL here; the predicate outputs are not
				// used in this method.
				IExpressionNode keyNode = 
					GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
				
				
				if(!suc)
					return null;
					
				// Worked combination: seek text S, current filter C and context filter X give "( S
				// ) And ( C ) And ( X )". Without C the result is "( S ) And ( X )".
				if(keyNode != null)
				{
					string filterCode;
					keyNode.ToSql(cntx, rspecs, sexpr, joins, lastItem, false, out filterCode);
					
					if(CurrFilterExpr != null)
					{
						SqlQueryExpr currFilterExpr = new SqlQueryExpr();
						CurrFilterExpr.ToSql(cntx, rspecs, currFilterExpr, joins, lastItem, false, out filterCode);
							
						// Wrapping the seek text in parentheses keeps its operators from binding
						// with the appended And.
						sexpr.FilterExpr.Insert(0, "( ");
						sexpr.FilterExpr.Append(" ) And ( "+currFilterExpr.FilterExpr+" )");
					}
					
					if(cntx.ContextFilterExpr("PostHistoryType") != null && cntx.ContextFilterExpr("PostHistoryType") is IExpressionNode)
					{
						var cfilter = cntx.ContextFilterExpr("PostHistoryType") as IExpressionNode;
						
						var csexpr = new SqlQueryExpr();
						cfilter.ToSql(cntx, rspecs, csexpr, joins, lastItem, false, out filterCode);
						
						// When C was already joined, the seek text is already wrapped, so X is
						// appended without another opening bracket.
						if(CurrFilterExpr != null)
						{
							sexpr.FilterExpr.Append(" And ( "+csexpr.FilterExpr+" )");
						}
						else
						{
							sexpr.FilterExpr.Insert(0, "( ");
							sexpr.FilterExpr.Append(" ) And ( "+csexpr.FilterExpr+" )");	
						}
					}
				}
				else if(CurrFilterExpr != null)
				{
					
						// With no seek predicate the current filter is written directly; adding X
						// then gives "( C ) And ( X )".
						string filterCode;
						CurrFilterExpr.ToSql(cntx, rspecs, sexpr, joins, lastItem, false, out filterCode);
						
						if(cntx.ContextFilterExpr("PostHistoryType") != null && cntx.ContextFilterExpr("PostHistoryType") is IExpressionNode)
						{
							var cfilter = cntx.ContextFilterExpr("PostHistoryType") as IExpressionNode;
							
							var csexpr = new SqlQueryExpr();
							cfilter.ToSql(cntx, rspecs, csexpr, joins, lastItem, false, out filterCode);
							
							sexpr.FilterExpr.Insert(0, "( ");
							sexpr.FilterExpr.Append(" ) And ( "+csexpr.FilterExpr+" )");
						}
				}
				else if(cntx.ContextFilterExpr("PostHistoryType") != null && cntx.ContextFilterExpr("PostHistoryType") is IExpressionNode)
				{
					// With only a context filter, its text is the whole WHERE expression.
					var cfilter = cntx.ContextFilterExpr("PostHistoryType") as IExpressionNode;
					
					string filterCode;
					cfilter.ToSql(cntx, rspecs, sexpr, joins, lastItem, false, out filterCode);
				}
				
				return sexpr;
			}
				
		}
		
		/// <summary>
		/// Provider that orders by Id; Name is the only further sort that the Id node offers.
		/// </summary>
		public class QueryFromId :  QueryProvider
		{
			public QueryFromId(string[] keys){_keys = keys;}
			
			public override QueryGenerator CreateCopy()
			{
		      // The copy shares the same _keys array and parameter p.
		      return new QueryFromId(_keys){p = p, _keys = _keys};
		   	}
			
					
			public override IEnumerable<PostHistoryType> GenQuery(CallContext cntx, PostHistoryType lastItem, out bool suc)
			{
				IEnumerable<PostHistoryType> e;
				suc = true;
				// An IQueryable source is ordered through Queryable, so the ordering stays an
				// expression a query provider can translate. Any other source is ordered in memory
				// with Enumerable.
				if(this.Sorter.Ascending)
				{
					if(Source is IQueryable<PostHistoryType>)
						e = Source.AsQueryable().OrderBy(d=>d.Id);
					else
						e = Source.OrderBy(d=>d.Id);
				}
				else
				{
					if(Source is IQueryable<PostHistoryType >)
						e = Source.AsQueryable().OrderByDescending(d=>d.Id);
					else
						e = Source.OrderByDescending(d=>d.Id);
				}
				
				
				// Appends the rest of the chosen chain. Because e is already ordered, the nodes
				// use ThenBy and the Id order stays primary.
				if(this.Sorter.CurrThenBy != null)
				{
					this.Sorter.CurrThenBy.Node.UpdateQuery(ref e, out suc);
					if(!suc)
						return null;
				}
					
				
				// Same tie-break selection as in RepoSqlQuery, here applied to e with the lead's
				// direction.
				if(_keys != null && _keys.Length >0)
				{
					var sorters = this.Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
					var frp = Sorter.ForwardPath;
					
					foreach(var q in sorters)
					{
						if(!(q.IsEntityAccess))
						{
							if((q.PrevBy == null || !q.PrevBy.IsEntityAccess))
							{
								var skip = false;
								foreach(var f in frp)
								{
									if(f.Name == q.Name)
									{
										skip = true;
										break;
									}
								}
							
								
								
								if(!skip)
								{
										SortNode next;
										q.CurrDir = Sorter.CurrDir;
										q.Node.Append(ref e, this.Sorter.Ascending, out next, out suc);
										if(!suc)
											return null;
								}
							
							}
							
						}
					}
				}
				
				System.Linq.Expressions.Expression<Func<PostHistoryType,bool>> pred = null; 
				
				Func<PostHistoryType,bool> pred0 = null;
				
				System.Linq.Expressions.ParameterExpression para;
				
				if(_currFilter != null)
					para = _currFilter.Parameters[0];
				else{
					if(curr_lambda_para == null)
						curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistoryType), "d");
						
					para = curr_lambda_para;
				}
				
				// Only the predicate outputs are used here; a null result with suc true means
				// there is no seek filter.
				this.GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
				
				if(!suc)
					return null;
										
				Func<PostHistoryType,bool> pred00 = null;
					
				// Both present: the bodies are joined with AndAlso under the shared parameter for
				// queryables, and a delegate calling both compiled parts is used for in-memory
				// sources. Filter only: the filter is used. Seek only: pred is used as it is.
				if(_currFilter != null)
				{
					if(pred != null)
					{
						pred = System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(System.Linq.Expressions.Expression.AndAlso(pred.Body,_currFilter.Body), new System.Linq.Expressions.ParameterExpression[]{para});
					
						if(pred00 == null)
							pred00 = p=> pred0(p) && _currFilter0(p);
					}else{
						
						pred = _currFilter;
						pred0 = _currFilter0;
						
					}
				}
				
				// Queryables receive the expression, other sequences receive the delegate.
				if(pred != null)
				{
					if(e is IQueryable<PostHistoryType>)
						e = (e as IQueryable<PostHistoryType>).Where(pred);
					else
						e = e.Where(pred00 != null ? pred00 : pred0);
				}
				// Returned unenumerated, so nothing runs until the caller enumerates the result.
				return e;
				}
				
						
		}
		
		
		/// <summary>
		/// Same steps as QueryFromId with Name as the primary key. GetSortOptions gives this
		/// provider the key list {"Id"}, so Id is appended as the tie-break.
		/// </summary>
		public class QueryFromName :  QueryProvider
		{
			public QueryFromName(string[] keys){_keys = keys;}
			
			public override QueryGenerator CreateCopy()
			{
		      return new QueryFromName(_keys){p = p, _keys = _keys};
		   	}
			
					
			public override IEnumerable<PostHistoryType> GenQuery(CallContext cntx, PostHistoryType lastItem, out bool suc)
			{
				IEnumerable<PostHistoryType> e;
				suc = true;
				if(this.Sorter.Ascending)
				{
					if(Source is IQueryable<PostHistoryType>)
						e = Source.AsQueryable().OrderBy(d=>d.Name);
					else
						e = Source.OrderBy(d=>d.Name);
				}
				else
				{
					if(Source is IQueryable<PostHistoryType >)
						e = Source.AsQueryable().OrderByDescending(d=>d.Name);
					else
						e = Source.OrderByDescending(d=>d.Name);
				}
				
				
				if(this.Sorter.CurrThenBy != null)
				{
					this.Sorter.CurrThenBy.Node.UpdateQuery(ref e, out suc);
					if(!suc)
						return null;
				}
					
				
				if(_keys != null && _keys.Length >0)
				{
					var sorters = this.Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
					var frp = Sorter.ForwardPath;
					
					foreach(var q in sorters)
					{
						if(!(q.IsEntityAccess))
						{
							if((q.PrevBy == null || !q.PrevBy.IsEntityAccess))
							{
								var skip = false;
								foreach(var f in frp)
								{
									if(f.Name == q.Name)
									{
										skip = true;
										break;
									}
								}
							
								
								
								if(!skip)
								{
										SortNode next;
										q.CurrDir = Sorter.CurrDir;
										q.Node.Append(ref e, this.Sorter.Ascending, out next, out suc);
										if(!suc)
											return null;
								}
							
							}
							
						}
					}
				}
				
				System.Linq.Expressions.Expression<Func<PostHistoryType,bool>> pred = null; 
				
				Func<PostHistoryType,bool> pred0 = null;
				
				System.Linq.Expressions.ParameterExpression para;
				
				if(_currFilter != null)
					para = _currFilter.Parameters[0];
				else{
					if(curr_lambda_para == null)
						curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistoryType), "d");
						
					para = curr_lambda_para;
				}
				
				this.GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);
				
				if(!suc)
					return null;
										
				Func<PostHistoryType,bool> pred00 = null;
					
				if(_currFilter != null)
				{
					if(pred != null)
					{
						pred = System.Linq.Expressions.Expression.Lambda<Func<PostHistoryType, bool>>(System.Linq.Expressions.Expression.AndAlso(pred.Body,_currFilter.Body), new System.Linq.Expressions.ParameterExpression[]{para});
					
						if(pred00 == null)
							pred00 = p=> pred0(p) && _currFilter0(p);
					}else{
						
						pred = _currFilter;
						pred0 = _currFilter0;
						
					}
				}
				
				if(pred != null)
				{
					if(e is IQueryable<PostHistoryType>)
						e = (e as IQueryable<PostHistoryType>).Where(pred);
					else
						e = e.Where(pred00 != null ? pred00 : pred0);
				}
				return e;
				}
				
		
			}

		#endregion

		#region Sorter

		/// <summary>
		/// Sort node for the byte Id column; it builds LINQ key selectors and SQL ORDER BY text.
		/// </summary>
		public class IdSort : SortNode
		{
			public IdSort(){}
			/// <summary>
			/// The flags are only stored here; the three-argument form leaves IsBool at its
			/// default.
			/// </summary>
			public IdSort(bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			
			public IdSort(bool nullable, bool wrapped, bool isbool,bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			
			public override SortNode CreateNode()
			{
		      return new IdSort();
		   	}
			
			public override string Name{get{return "Id";}}
			
			public override string Property{get{return "Id";}}
			
			/// <summary>
			/// This node never has a Next, and assignments to it are ignored.
			/// </summary>
			public override SortNode Next {get{return null;}set{}}
			

			/// <summary>
			/// Appends this key, then recurses into the next chosen sort while every step succeeds.
			/// next is always this node here, so it is never null.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				
				Append<T>(ref Enum, out next, out Suc);
				
				if(next.CurrThenBy != null)
				{
					if(Suc)
					{
						next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
					}
				}
			}
			
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			
			/// <summary>
			/// An Asc value given by the caller overrides the node's own direction; GenQuery uses
			/// this to impose the lead's direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
							
				var asc = Asc.HasValue? Asc.Value : this.Ascending;
				System.Linq.Expressions.Expression<Func<T, byte>> keyls;

				System.Linq.Expressions.ParameterExpression pex;
				
				// Reuses the provider's shared parameter when set, so this key selector matches
				// other expressions built on it.
				if(Provider.p == null)
				{
					pex = System.Linq.Expressions.Expression.Parameter(typeof(T),"d");
				}else{
					pex = Provider.p;
				}
				
				if(Provider.Accessor == null)
				{
					keyls = 
						System.Linq.Expressions.Expression.Lambda<Func<T,byte>>(
								System.Linq.Expressions.Expression.PropertyOrField(pex, "Id"), new System.Linq.Expressions.ParameterExpression[]{pex} ) as  System.Linq.Expressions.Expression<Func<T, byte>>;
				}else{
					
					// With an Accessor the key reads Id from that expression rather than from the
					// parameter directly; the lambda still takes pex as its parameter.
					keyls = 
						System.Linq.Expressions.Expression.Lambda<Func<T,byte>>(
						System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor,"Id"), new System.Linq.Expressions.ParameterExpression[]{pex} ) as System.Linq.Expressions.Expression<Func<T, byte>>;
				}
					
				// Compiled for the in-memory branches; the queryable branches use the expression
				// itself.
				Func<T,byte> keyls0 = keyls.Compile();
				
				// IOrderedQueryable is tested before IQueryable, and IOrderedEnumerable before the
				// plain case, because each ordered interface derives from the unordered one. An
				// already ordered source gets ThenBy so earlier keys stay primary; an unordered
				// source starts with OrderBy.
				if(Enum is IOrderedQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(keyls);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keyls);
					
				}else if(Enum is IQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IQueryable<T>).OrderBy(keyls);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(keyls);
				}else if(Enum is IOrderedEnumerable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keyls0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keyls0);
				}else
				{
					if(asc)
						Enum = (Enum  ).OrderBy(keyls0);
					else
						Enum = (Enum  ).OrderByDescending(keyls0);
				}
			}
			
			
			
			/// <summary>
			/// Variant for a caller-supplied parameter p and access expression cac. It stores p on
			/// the provider, so later Append calls on this provider reuse it.
			/// </summary>
			public override void Append<T>(System.Linq.Expressions.ParameterExpression p,
			System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
							
				var asc = Asc.HasValue? Asc.Value : this.Ascending;
				
				Provider.p = p;
				System.Linq.Expressions.Expression<Func<T, byte>> keyls = 
							System.Linq.Expressions.Expression.Lambda<Func<T,byte>>(
							System.Linq.Expressions.Expression.PropertyOrField(cac,"Id"), new System.Linq.Expressions.ParameterExpression[]{p} ) as System.Linq.Expressions.Expression<Func<T, byte>>;
				
				Func<T,byte> keyls0 = keyls.Compile();
				
				if(Enum is IOrderedQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(keyls);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keyls);
					
				}else if(Enum is IQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IQueryable<T>).OrderBy(keyls);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(keyls);
				}else if(Enum is IOrderedEnumerable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keyls0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keyls0);
				}else
				{
					if(asc)
						Enum = (Enum  ).OrderBy(keyls0);
					else
						Enum = (Enum  ).OrderByDescending(keyls0);
				}
			}
			
		
			/// <summary>
			/// Appends this column to the ORDER BY text, with ", " first when text is already
			/// there. Without a join path the column is schema- and table-qualified using the
			/// rspecs quote marks; with a path the current path prefix is used. Existing text "X
			/// ASC" and a descending sort give "X ASC, &lt;qualified Id&gt; DESC".
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string comma = sqlexpr.OrderExpr.Length > 0? ", " : "";
				
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(comma+rspecs.mapSchema("dbo") + rspecs._elq+"PostHistoryTypes" + rspecs._erq+"."+rspecs._elq+"Id"+rspecs._erq+(this.Ascending? " ASC" : " DESC"));
					
				}else
				{
					sqlexpr.OrderExpr.Append(comma+sqlexpr.CurrentPath+rspecs._elq+"Id"+rspecs._erq+(this.Ascending? " ASC" : " DESC"));
				}
			}
			
			/// <summary>
			/// After Id the only further option is Name. Below the top chain the option is marked
			/// as not top, and the parent's first CurrTableSortBase option is offered as well.
			/// </summary>
			protected override void loadOptions()
			{
				var opt = new List<SortNode>(new[]{
				new NameSort(false,false,false,false)});
				
				if(!IsTopChain)
				{
					foreach(var p in opt)
					{
						p.IsTopChain = false;
					}
					
					if(this.PrevBy != null)
					{
						foreach(var p in this.PrevBy.ThenBys)
						{
							if(p is CurrTableSortBase)
							{
								opt.Add(p);
								break;
							}
						}
					}
				}
				
				
				_thenBys = opt.ToArray();
			}
		}
		
		/// <summary>
		/// Sort node for the string Name column, built the same way as IdSort with a string key.
		/// </summary>
		public class NameSort : SortNode
		{
			public NameSort(){}
			public NameSort(bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			
			public NameSort(bool nullable, bool wrapped, bool isbool,bool isnamed)
			{
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			
			public override SortNode CreateNode()
			{
		      return new NameSort();
		   	}
			
			public override string Name{get{return "Name";}}
			
			public override string Property{get{return "Name";}}
			
			public override SortNode Next {get{return null;}set{}}
			

			/// <summary>
			/// Appends Name, then continues into the next chosen sort while steps succeed.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				
				Append<T>(ref Enum, out next, out Suc);
				
				if(next.CurrThenBy != null)
				{
					if(Suc)
					{
						next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
					}
				}
			}
			
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			
			/// <summary>
			/// Same parameter, accessor and ordering rules as IdSort.Append, with a string key
			/// selector.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
							
				var asc = Asc.HasValue? Asc.Value : this.Ascending;
				System.Linq.Expressions.Expression<Func<T, string>> keyls;

				System.Linq.Expressions.ParameterExpression pex;
				
				if(Provider.p == null)
				{
					pex = System.Linq.Expressions.Expression.Parameter(typeof(T),"d");
				}else{
					pex = Provider.p;
				}
				
				if(Provider.Accessor == null)
				{
					keyls = 
						System.Linq.Expressions.Expression.Lambda<Func<T,string>>(
								System.Linq.Expressions.Expression.PropertyOrField(pex, "Name"), new System.Linq.Expressions.ParameterExpression[]{pex} ) as  System.Linq.Expressions.Expression<Func<T, string>>;
				}else{
					
					keyls = 
						System.Linq.Expressions.Expression.Lambda<Func<T,string>>(
						System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor,"Name"), new System.Linq.Expressions.ParameterExpression[]{pex} ) as System.Linq.Expressions.Expression<Func<T, string>>;
				}
					
				Func<T,string> keyls0 = keyls.Compile();
				
				if(Enum is IOrderedQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(keyls);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keyls);
					
				}else if(Enum is IQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IQueryable<T>).OrderBy(keyls);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(keyls);
				}else if(Enum is IOrderedEnumerable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keyls0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keyls0);
				}else
				{
					if(asc)
						Enum = (Enum  ).OrderBy(keyls0);
					else
						Enum = (Enum  ).OrderByDescending(keyls0);
				}
			}
			
			
			
			public override void Append<T>(System.Linq.Expressions.ParameterExpression p,
			System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = this;
							
				var asc = Asc.HasValue? Asc.Value : this.Ascending;
				
				Provider.p = p;
				System.Linq.Expressions.Expression<Func<T, string>> keyls = 
							System.Linq.Expressions.Expression.Lambda<Func<T,string>>(
							System.Linq.Expressions.Expression.PropertyOrField(cac,"Name"), new System.Linq.Expressions.ParameterExpression[]{p} ) as System.Linq.Expressions.Expression<Func<T, string>>;
				
				Func<T,string> keyls0 = keyls.Compile();
				
				if(Enum is IOrderedQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedQueryable<T>).ThenBy(keyls);
					else
						Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keyls);
					
				}else if(Enum is IQueryable<T>)
				{
					if(asc)
						Enum = (Enum as IQueryable<T>).OrderBy(keyls);
					else
						Enum = (Enum as IQueryable<T>).OrderByDescending(keyls);
				}else if(Enum is IOrderedEnumerable<T>)
				{
					if(asc)
						Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keyls0);
					else
						Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keyls0);
				}else
				{
					if(asc)
						Enum = (Enum  ).OrderBy(keyls0);
					else
						Enum = (Enum  ).OrderByDescending(keyls0);
				}
			}
			
		
			/// <summary>
			/// Same ORDER BY rules as IdSort.ToSql, for the Name column.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string comma = sqlexpr.OrderExpr.Length > 0? ", " : "";
				
				if(!sqlexpr.PathAppended)
				{
					sqlexpr.OrderExpr.Append(comma+rspecs.mapSchema("dbo") + rspecs._elq+"PostHistoryTypes" + rspecs._erq+"."+rspecs._elq+"Name"+rspecs._erq+(this.Ascending? " ASC" : " DESC"));
					
				}else
				{
					sqlexpr.OrderExpr.Append(comma+sqlexpr.CurrentPath+rspecs._elq+"Name"+rspecs._erq+(this.Ascending? " ASC" : " DESC"));
				}
			}
			
			/// <summary>
			/// After Name the only further option is Id, plus the parent's CurrentTable option
			/// below the top chain.
			/// </summary>
			protected override void loadOptions()
			{
				var opt = new List<SortNode>(new[]{
				new IdSort(false,false,false,false)});
				
				if(!IsTopChain)
				{
					foreach(var p in opt)
					{
						p.IsTopChain = false;
					}
					
					if(this.PrevBy != null)
					{
						foreach(var p in this.PrevBy.ThenBys)
						{
							if(p is CurrTableSortBase)
							{
								opt.Add(p);
								break;
							}
						}
					}
				}
				
				
				_thenBys = opt.ToArray();
			}
		}
		
		/// <summary>
		/// Entity-access node named "CurrentTable". It has no key of its own and passes ordering on
		/// to the node held in Next.
		/// </summary>
		public class CurrTableSort : CurrTableSortBase
		{
			
			private SortNode _next;
			
			public override string SetTypeID
			{
				get{
					return "PostHistoryTypeSetDS";
				}
			}

			public CurrTableSort()
			{
				this.IsEntityAccess = true;
			}
			
			public override string Name
			{
				get{return "CurrentTable";}
			}
			
			public override string Property
			{
				get{return "CurrentTable";}
			}
			
			/// <summary>
			/// Unlike the column sorts, Next can be set here, and Append delegates to it.
			/// </summary>
			public override SortNode Next
			{
				get{return _next;}
				set{_next = value;}
			}
			
			public override SortNode CreateNode()
			{
		      return new CurrTableSort();
		   	}

			/// <summary>
			/// next can be null when Next is unset, so it is checked before recursing.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				
				Append<T>(ref Enum, out next, out Suc);
				
				if(next != null && next.CurrThenBy != null)
				{
					if(Suc)
					{
						next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
					}
				}
			}
			
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			
			/// <summary>
			/// Does nothing when Next is null.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true;
				next = null;
				
				if(Next != null)
				{
					// Next gets this provider's parameter and a null Accessor, so IdSort or
					// NameSort reads its key straight off the parameter.
					Next.Provider.p = Provider.p;
					Next.Provider.Accessor = null;
					
					Next.Append(ref Enum, Asc, out next, out Suc);
				}
			}
			
			/// <summary>
			/// Same delegation using the caller's parameter p; cac is not passed on.
			/// </summary>
			public override void Append<T>(System.Linq.Expressions.ParameterExpression p,
			System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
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
			/// Resets the join reference and the path, so sorts written after this node address the
			/// base table.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				joins.CurrentRef = null;
				sqlexpr.CurrentPath = "";
				
				sqlexpr.PathAppended = false;
				
			}
				
			/// <summary>
			/// Leaves _thenBys unset, so this node offers no further sorts of its own.
			/// </summary>
			protected override void loadOptions()
			{
				return;
			}
		}
		#endregion
		
		/// <summary>
		/// Returns the last parsed token and hands back the first through lead.
		/// </summary>
		public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
		{
			return _buildSorter(sorters, out _, out lead);
		}
		
		
		/// <summary>
		/// Removes comma tokens in place: ["Id", ",", "Name"] becomes ["Id", "Name"]. h stays put
		/// after a removal because the next token shifts into its slot. Since h plus the removals
		/// equals the number of passes made, h stays below the shrinking count.
		/// </summary>
		private static void trimOrderExpr(List<QToken> l)
		{
			int len = l.Count;
			int h = 0;
			
			for(int i = 0;i<len;i++)
			{
				if(l[h].TkName.Trim() == ",")
				{
					l.RemoveAt(h);
				}else
				{
					h++;
					
				}
			}
		}
		/// <summary>
		/// Parses order tokens into a chain of sort tokens. The first must name a top option; "asc"
		/// or "desc" in any case sets the current token's direction; any other token must name one
		/// of the current token's ThenBys. The list passed in is modified because commas are
		/// removed. An empty list gives a null lead and a null result.
		/// </summary>
		public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
		{
			lead = null;
			SortToken next=null;
			
			PostHistoryTypeRepoBase.trimOrderExpr(sorters);
			
			IsDir = false;
			
			for(int i =0;i<sorters.Count; i++)
			{
				// A direction as the first token goes through this branch and fails the name
				// lookup, so it raises a sort syntax error.
				if(i==0)
				{
					List<SortToken> opts_ = GetSortOptions(false);
					next = opts_.Where(d=>d.Name == sorters[i].TkName).SingleOrDefault();
					if(next == null)
						throw new Exception("sort syntax error");
					
					lead = next;
				}else if(sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
				{
					// Directions[0] holds the ascending choice and Directions[1] the descending
					// one. Example: ["Name", "desc", "Id"] gives Name descending followed by Id.
					next.CurrDir = sorters[i].TkName.ToLower() == "asc"?  next.Directions[0] : next.Directions[1];
					IsDir = true;
				}else
				{
					next = next.ThenBys.Where(d=>d.Name == sorters[i].TkName).SingleOrDefault();
					if(next == null)
						throw new Exception("sort syntax error");
					
					// IsDir reports whether the last token was a direction; NextSorters uses it to
					// decide what to offer.
					IsDir = false;
				}
			}
			
			if(next != null)
			{
				
				
				// Only the final token of the chain is marked as selected.
				next.IsNodeSelected=true;
			}
			
			return next;
		}
		
		/// <summary>
		/// Lists the tokens that may follow the given order tokens. Field names are offered when
		/// nothing is parsed yet, when a direction was just given, or when the current token is an
		/// entity access. Otherwise asc and desc are offered.
		/// </summary>
		public static TokenOptions NextSorters(List<QToken> sorters)
		{
			SortToken next = null;
			bool IsDir; 
			SortToken lead;
			
			next = _buildSorter(sorters, out IsDir, out lead);
			
			bool isEntity = false;
			System.Collections.Generic.IEnumerable<SortToken>  ops; 
			if(next == null)
				ops = GetSortOptions(false);
			else
			{
				ops = next.ThenBys;
				isEntity = next.IsEntityAccess;
			}
								
			var ops1 = new List<QToken>();
			
			TokenOptions topts = new TokenOptions();
			topts.Hint = "";
			topts.CanBeClosed = false;
			topts.Options = new List<QToken>();
			
			if(next == null || IsDir || next.IsEntityAccess)
			{
				foreach(var op in ops)
				{
					// Under an entity-access token the CurrentTable option is left out, and
					// elsewhere it is shown as "this".
					if(isEntity && op.Node is CurrTableSortBase )
					continue;
			
					QToken tk = new QToken();
					tk.TkName = op.Name;
					if(op.Node is CurrTableSortBase)
					{
						tk.DisplayAs = "this";
					}else
					tk.DisplayAs = op.DisplayLabel;
					tk.IsEntityAccess = op.IsEntityAccess;
					topts.Options.Add(tk);		
				}
				
				// Once a lead exists the expression can be closed, and its sort code is shown as
				// the current expression.
				if(lead != null)
				{
					topts.CurrentExpr = lead.SortExprCode;
					topts.CanBeClosed = true;
				}
			}else
			{
				// Directly after a field name, only the two direction tokens are offered, with
				// display text from the resources.
				var qt = new QToken();
				qt.TkName = "asc";
				qt.DisplayAs = StringResources.Ascending;
				qt.IsExternal = true;
				topts.Options.Add(qt);
				
				qt = new QToken();
				qt.TkName = "desc";
				qt.DisplayAs = StringResources.Descending;
				qt.IsExternal = true;
				topts.Options.Add(qt);
				
			}
			
			return topts;
		}
		
		/// <summary>
		/// Lists the filter tokens that may follow: the order tokens give the provider, the filter
		/// tokens are parsed, and MatchOps on the trimmed tkstr supplies the candidate tokens and a
		/// hint.
		/// </summary>
		public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
		{
			SortToken next;
			
			BuildSorter(qexpr.OrderTks, out next);
			
			IExpressionNode PredExpr = new PostHistoryTypeFilter();
			
			string filterexpr ="";
			
			QToken lastqt = null;
			
			foreach(QToken tk in qexpr.FilterTks)
			{
				filterexpr += (filterexpr == ""? "" :" ") + tk.TkName;
				lastqt = tk;
			}
			
			
			
			// The filter is parsed with the lead provider's grammar, the same one GetRepoQuery
			// uses.
			IExpressionNode node = next.Provider.ParseBlock(PredExpr, filterexpr);
					
			// A null node or a failed match is reported as a syntax error.
			if(node == null || !node.MatchOps(0,tkstr.TrimStart(), out List<TextToken> tks, out string hint))
			{
				throw new Exception("syntax error");
			}
			
			TokenOptions topts = new TokenOptions();
			topts.Hint = hint;
			// The filter can be closed only when parsing ended on the root node, that node is a
			// FilterExpr and it is complete.
			topts.CanBeClosed = ((object)node == (object)PredExpr) 
						&& (((object)node) is FilterExpr)
							&&((node as FilterExpr).IsCompleted);
			
			if(topts.CanBeClosed)
			{
				// A closable filter is initialised with refresh so the cached predicate is
				// rebuilt, and its code text is shown; with no filter tokens this step is skipped.
				if(qexpr.FilterTks.Count >0)
				{
					var prov = (next.Provider as QueryProvider);
					prov.InitQuery(node, true);
				
					topts.CurrentExpr = prov.FilterExprCode;
				}
			}
						
				
			topts.Options = new List<QToken>();
			
			foreach(var tk in tks)
			{
				var qt =  new QToken{TkType = tk.TokenType.ToString(), TkName = tk.Token_, DisplayAs=tk.Token_};
				topts.Options.Add(qt);
			}
			
			// With no candidates the value is quoted only when the hint is the string-value hint.
			if(topts.Options.Count == 0)
			{
				topts.QuoteVal = hint == StringResources.StrValHint;
			}
			else if (((object)node) is FilterExpr  && lastqt != null && lastqt.TkName != "(")
			{
				// Walks up from the node where parsing stopped; the first open group found means a
				// ")" may follow. It is not offered right after a "(".
				for(var p = node; p != null; p = p.Parent_)
				{
					if(p is FilterExpr && ((p as FilterExpr)).IsGroup)
					{
						topts.Options.Add(new QToken {TkType = TextToken.Kind.EndGroup.ToString(), TkName=")", DisplayAs=")"}  );
						break;
					}
				}
			}
						
			return topts;
		}
	}
}
