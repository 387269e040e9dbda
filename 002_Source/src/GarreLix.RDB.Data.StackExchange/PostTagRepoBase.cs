/*
 * Builds ordered, filtered, paged queries over PostTag rows, each keyed by PostId and TagId, for a
 * derived repository that supplies the abstract data access. BuildSorter parses order tokens into
 * a chain of SortToken objects taken from GetSortOptions. GetRepoQuery parses the filter text and
 * calls InitQuery on the lead token's provider. A QueryProvider subclass turns the chain into a
 * LINQ sequence (GenQuery) or SQL ORDER BY and WHERE text (RepoSqlQuery), adding a continuation
 * predicate built from the previous page's last item. Compiled filters sit in static caches shared
 * by all providers, and InitGlobalFilter clears the per-filter cache, so it must run before the
 * InitQuery calls meant to see it.
 */
using System;
using System.Data;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Caching;

using GarreLix.RDB.Data.StackExchange.Resources;


namespace GarreLix.RDB.Data.StackExchange {
	/// <summary>
	/// The abstract members are filled in by a derived repository, while the nested providers, sort
	/// nodes and static helpers below need no instance. GetEntityProperty reaches this type through
	/// cntx.CurrentDBContext to load a missing PostRef or TagRef.
	/// </summary>
	public abstract class PostTagRepoBase : IJointSet {

		public abstract string NextJoin(string membname, string psetid);
		/// <summary>
		/// Each abstract member takes the CallContext of the current call, and the ones that look
		/// up single rows identify them by the pair _PostId and _TagId.
		/// </summary>
		public abstract bool RepoDoesExist(CallContext cntx);
		public abstract PostTagUpdateResult RepoAddOrUpdate(CallContext cntx, PostTag entity);
		public abstract PostTag RepoLookupByKey(CallContext cntx, int _PostId, int _TagId);
		public abstract PostTag RepoLoadEntityGraphRecurs(CallContext cntx, int _PostId, int _TagId, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
		public abstract List<PostTag> RepoLookupByNature(CallContext cntx, int _PostId, int _TagId);
		/// <summary>
		/// QueryProvider.GetEntityProperty calls LoadUpperPostRef and LoadUpperTagRef on a
		/// repository made by CreatePostTagRepo when an entity's reference is still null, so the
		/// reference's values can appear in a property path.
		/// </summary>
		public abstract Post LoadUpperPostRef(CallContext cntx, PostTag entity);
		public abstract Tag LoadUpperTagRef(CallContext cntx, PostTag entity);
		public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);
		public abstract IEnumerable<PostTag> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);
		public abstract IEnumerable<PostTag> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);
		public abstract long RepoConstraintQueryCount(CallContext cntx, PostTagSetConstraints constraints, SortToken queryptr);
		public abstract ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, PostTagSetConstraints[] cnstSets, SortToken queryptr);
		public abstract IEnumerable<PostTag> RepoConstraintQuery(CallContext cntx, PostTagSetConstraints constraints, SortToken queryptr, int? maxcount = null);
		public abstract IEnumerable<PostTag> RepoConstraintQueryAll(CallContext cntx, PostTagSetConstraints constraints, SortToken queryptr, int? maxcount = null);
		public abstract PostTagPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, PostTag prevlast, int? maxblocks = null);
		public abstract IEnumerable<PostTag> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, PostTag prevlast);
		
		// class QueryProvider
        public abstract class QueryProviderBase : QueryGenerator {
			/// <summary>
			/// Both set type IDs are the PostTag set. QueryFromPostRef and QueryFromTagRef replace
			/// SetTypeID with the set of the entity they sort through.
			/// </summary>
			public override string SetTypeID {
				get	{ return "PostTagSetDS";}
			}
			public override string ParentSetTypeID {
				get	{ return "PostTagSetDS"; }
			}
		}

		/// <summary>
		/// A provider with no filter parser (CreateParser returns null) that does no property
		/// lookup of its own: the SortToken overloads hand the lookup to the provider of the node's
		/// CurrThenBy.
		/// </summary>
		public class CurrentTableQueryProvider : QueryGenerator
		{
			/// <summary>
			/// The key tokens are kept only so CreateCopy can pass the same array to the copy.
			/// </summary>
			private SortToken[] _keys;
			public override string SetTypeID { 
				get { return "PostTagSetDS"; } 
			}
			public override string ParentSetTypeID {
				get { return "PostTagSetDS"; }
			}
			public override IExpressionNode CreateParser()
			{
				return null;
			}
			public CurrentTableQueryProvider(SortToken[] keys) {
                _keys = keys;
			}
			/// <summary>
			/// The copy shares the keys array and the parameter p with the original rather than
			/// creating new ones.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{ 
				CurrentTableQueryProvider q = new CurrentTableQueryProvider( _keys);
				q.p = this.p;
				return q;
			}
            /// <summary>
            /// For any name this overload returns an empty string with suc and expr true, counting
            /// one step.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
				steps++;
                return "";
            }
			/// <summary>
			/// Node.CurrThenBy must be set, since its provider is called directly. The step count
			/// grows by one here and again in whatever the next provider adds.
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
		/// Base of the providers that order Source and filter it. Static fields are shared by every
		/// QueryProvider subclass and instance, so a filter cached by one provider is seen by all.
		/// Instance fields hold the filter chosen by the last InitQuery call.
		/// </summary>
		public abstract class QueryProvider : QueryProviderBase {
            /// <summary>
            /// _keys holds tie-break key names for the id providers. _skeys holds tie-break tokens
            /// for the reference providers, and RepoSqlQuery fills _keys from their names the first
            /// time it runs with _keys null.
            /// </summary>
            protected string[] _keys;
            protected SortToken[] _skeys;

			/// <summary>
			/// When Source is an IQueryable, GenQuery keeps the result queryable and uses
			/// expression trees; otherwise it uses the compiled delegates.
			/// </summary>
			public System.Collections.Generic.IEnumerable<PostTag> Source { get; set; }

			public bool IsMainList { get { return true; } }

			/// <summary>
			/// Created on first need and then reused, so repeated GenQuery or RepoSqlQuery calls
			/// with no current filter pass the same parameter to GenSeqPredicates and can hit its
			/// cache, which compares parameters by identity.
			/// </summary>
			protected ParameterExpression curr_lambda_para;

            /// <summary>
            /// Used as the Predicates key when InitQuery receives a null expression, because a
            /// Dictionary key cannot be null.
            /// </summary>
            private static IExpressionNode _nullExprKey = new PostTagFilter();
            /// <summary>
            /// Each entry is keyed by the filter node object. Slot 0 holds the expression, slot 1
            /// the filter code text and slot 2 the compiled delegate, in the order InitQuery writes
            /// and reads them.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            /// <summary>
            /// Keyed by PostId, TagId and filter text of a last item. Slot 0 holds the expression,
            /// 1 the compiled delegate, 2 the parameter it was built on and 3 the parser.
            /// </summary>
            protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();
            /// <summary>
            /// The global filter set by InitGlobalFilter. When present, InitQuery folds it into
            /// every current filter and reuses its parameter.
            /// </summary>
            protected static Expression<Func<PostTag, Boolean>> BuildinFilter = null;
            protected static Func<PostTag, Boolean> BuildinFilter0 = null;
            protected IExpressionNode LocalFilterExpr = null;	
			public	IExpressionNode CurrFilterExpr = null;
			public	IExpressionNode BuildinFilterExpr = null;

			/// <summary>
			/// The current filter as an expression and as its compiled form. Both are set together
			/// by InitQuery and stay null when there is neither a filter nor a global filter.
			/// </summary>
			protected Expression<Func<PostTag, Boolean>> _currFilter = null;
			protected Func<PostTag, Boolean> _currFilter0 = null;
			/// <summary>
			/// Receives the filter text from Output in InitQuery, and in RepoSqlQuery from every
			/// ToSql call, so it holds whatever the last of them wrote.
			/// </summary>
			public string FilterExprCode = "";

			public QueryProvider() {
			}

			/// <summary>
			/// On failure implementations set suc false and return null.
			/// </summary>
			public abstract System.Collections.Generic.IEnumerable<PostTag> GenQuery(CallContext cntx, PostTag lastItem, out bool suc);
			
			/// <summary>
			/// A fresh parser on each call; ParseBlock signals success by returning this same
			/// object, which callers test by reference.
			/// </summary>
			public override IExpressionNode CreateParser()
			{
				return new PostTagFilter();
			}

			/// <summary>
			/// Builds the predicate that keeps only rows after lastItem in the current order. With
			/// lastItem null there is no continuation, so it returns null with suc true and both
			/// predicates null. Otherwise the filter text comes from GetSeqFilterExpression. It is
			/// parsed and turned into a lambda over p, with lastItem embedded as a constant, then
			/// compiled and cached in SeqFilters. The returned parser lets RepoSqlQuery emit the
			/// same condition as SQL.
			/// </summary>
			protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, PostTag lastItem, string[] Keys, ParameterExpression p, out Expression<Func<PostTag, Boolean>> pred, out Func<PostTag, Boolean> pred0, out bool suc) {
				suc = true;
				pred = null;
				pred0 = null;
				IExpressionNode outParser = null;

				if (lastItem != null) {
					string filterexpr = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
					if(!suc) return null;

                    // For a last item with PostId 7 and TagId 3 and filter text F, the key is
                    // "7_3_(F)", so two items with the same ids and order share an entry.
                    string sKey = lastItem.PostId + "_" + lastItem.TagId + "_(" + filterexpr + ")";
					ArrayList seqFilterInf = null;

					// A cached entry counts only when it was built on this same parameter object.
					// The lambda body refers to its own parameter, and callers join it with the
					// current filter's body using AndAlso under p, so a body tied to another
					// parameter could not be combined.
					if (!SeqFilters.TryGetValue(sKey, out seqFilterInf) || (seqFilterInf[2] as ParameterExpression) != p)
					{
						IExpressionNode parser = this.CreateParser();
						IExpressionNode outerr= this.ParseBlock(parser, filterexpr);
						// Any result other than the parser itself, null or an inner node, means
						// the text did not parse as a whole expression, and the call fails with
						// suc false.
						if (outerr != null && outerr == parser) {
							ConstantExpression cac = Expression.Constant(lastItem);
							string sOperator = null;
							Expression box= outerr.Output( p, cac, false, out sOperator);

							pred = Expression.Lambda<Func<PostTag, Boolean>>(
								box, new ParameterExpression[] { p });
							pred0 = pred.Compile();

							// A null entry means the key was new. Otherwise the key existed with
							// another parameter, and its four slots are overwritten in the order
							// the cached branch reads them.
							if (seqFilterInf == null) { // build now 
								seqFilterInf = new ArrayList();
								seqFilterInf.Add(pred);
								seqFilterInf.Add(pred0);
								seqFilterInf.Add(p);
								seqFilterInf.Add(parser);
								SeqFilters.Add(sKey, seqFilterInf);
							}
							else {
								seqFilterInf[0] = pred;
								seqFilterInf[1] = pred0;
								seqFilterInf[2] = p;
								seqFilterInf[3] = parser;
							}
							outParser = parser;
						}
						else {
							suc = false;
						}
					}
					else {
						// Cache hit: pred, pred0 and the parser come back without parsing or
						// compiling again.
						pred = seqFilterInf[0] as Expression<Func<PostTag, Boolean>>;
						pred0 = seqFilterInf[1] as Func<PostTag, Boolean>;
						outParser = seqFilterInf[3] as IExpressionNode;
					}
					return outParser;
				}
				return null;
			}

			/// <summary>
			/// Maps a key name to the text of the matching member on the last item, qualified by
			/// this provider's Path. With an empty Path, "PostId" gives "lastItem.PostId". Other
			/// names return an empty string with suc false.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;

				PostTag oEntt = this.GetItem(item, false);

 				switch (Name)
				{
					case "PostId":
						term = true;
                        return "lastItem." + this.Path + "PostId";
					case "TagId":
						term = true;
                        return "lastItem." + this.Path + "TagId";
				}
				suc = false;
				return "";
			}

			/// <summary>
			/// Same lookup with the "lastItem." prefix switched on.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
			{ 
				return this.GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
			}

			/// <summary>
			/// Returns the text of the member that Node names, with or without the "lastItem."
			/// prefix. For PostRef and TagRef it recurses into the provider of the next token in
			/// the chain. That provider's Path is first extended by the reference name, so the text
			/// it produces is qualified through the reference.
			/// </summary>
			public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
			{
				expr = true;
				suc = true;

				// When the previous token already reached into a referenced entity, GetItem reads
				// only the last Path segment.
				PostTag oEntt =  this.GetItem(item, (Node.PrevBy != null && Node.PrevBy.IsEntityAccess) );
				switch (Node.Name)
				{
					case "PostId":
						term = true;
						if(Prefix) return  "lastItem." + this.Path + "PostId";
						else return this.Path + "PostId";
					case "TagId":
						term = true;
						if(Prefix) return "lastItem." + this.Path + "TagId";
						else return this.Path + "TagId";
					// A reference token cannot end a chain. With no following token there is no
					// member to name, so the lookup fails.
					case "PostRef":
						if (Node.CurrThenBy == null) {
							suc = false;
							return null;
						}

						steps++;
						string sPath = Node.CurrThenBy.Provider.Path;
						// The child's Path is this Path plus "PostRef.". With this Path empty, a
						// child member named Id would come back as "PostRef.Id".
						Node.CurrThenBy.Provider.Path = this.Path + "PostRef.";

                        PostTag oParentRef = (  oEntt );
						// The reference is loaded only when a context is given and it is still
						// null. The context's CurrentDBContext must be a StackExchangeRepoBase for
						// CreatePostTagRepo to be reached.
						if(cntx!=null && oParentRef.PostRef==null) { 
							PostTagRepoBase pre = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostTagRepo ();
							oParentRef.PostRef = pre.LoadUpperPostRef(cntx, oParentRef);
						}
                        string sRef, sRef2;
						// The child is asked without a prefix. "lastItem." is added here only when
						// the child reports expr true, so a non-expression result is passed back
						// unchanged.
						if (Prefix)
						{
							sRef2 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, oEntt, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
							if(expr) sRef = "lastItem." + sRef2;
							else sRef = sRef2;
						}
						else {
							sRef = Node.CurrThenBy.Provider.GetEntityProperty(cntx, oEntt, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
						}
						// A failure inside the child is passed up as null with suc false.
						if(!suc) return null;
						return sRef;
					case "TagRef":
						if (Node.CurrThenBy == null) {
							suc = false;
							return null;
						}

						steps++;
						string sPath2 = Node.CurrThenBy.Provider.Path;
						// Same steps as PostRef, with the child Path extended by "TagRef." and the
						// Tag reference loaded when missing.
						Node.CurrThenBy.Provider.Path = this.Path + "TagRef.";

                        PostTag oParentRef2 = (  oEntt );
						if(cntx!=null && oParentRef2.TagRef==null) { 
							PostTagRepoBase pre2 = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostTagRepo ();
							oParentRef2.TagRef = pre2.LoadUpperTagRef(cntx, oParentRef2);
						}
                        string sRef3, sRef4;
						if (Prefix)
						{
							sRef4 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, oEntt, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
							if(expr) sRef3 = "lastItem." + sRef4;
							else sRef3 = sRef4;
						}
						else {
							sRef3 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, oEntt, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
						}
						if(!suc) return null;
						return sRef3;
				}
				suc = false;
				return "";
			}

			/// <summary>
			/// Resolves the object this provider works on by walking Path with reflection from
			/// item. A blank Path returns item itself.
			/// </summary>
			protected PostTag GetItem(object item, bool last) {
				if (this.Path.Trim() == "") return item as PostTag;

				// A Path of "PostRef." becomes the single key "PostRef" once the trailing dot is
				// removed and the rest is split on dots.
				string sPath = this.Path.TrimEnd(new char[]{'.'});
				string[] Keys =  sPath.Split( new char[]{'.'});
				object curr = item;
				
				// With last set, only the final segment is read, directly from item. Otherwise
				// each segment is read in turn from the previous value. The result is null when
				// the final value is not a PostTag.
				if (last)
				{					
					PropertyInfo pi = curr.GetType().GetProperty(Keys[Keys.Length-1]);
					curr = pi.GetValue(curr, null);
				}
				else 
				{
					for (int i=0; i<Keys.Length; i++) {
						PropertyInfo pi = curr.GetType().GetProperty(Keys[i]);
						curr = pi.GetValue(curr, null);
					}
				}

				return curr as PostTag;
			}

			public void InitQuery(IExpressionNode pexpr)
			{
				this.InitQuery(pexpr, false);
			}

			/// <summary>
			/// Sets the current filter from pexpr and caches the built result per expression node.
			/// With refresh false, a cached entry is reused as is. With refresh true, the filter is
			/// rebuilt and the entry replaced, as NextFilters does after a completed edit.
			/// </summary>
			public void InitQuery(IExpressionNode pexpr, bool refresh)
			{
				this.LocalFilterExpr =  pexpr;

                ArrayList al;
                IExpressionNode key = pexpr != null ? pexpr : _nullExprKey;
                if (refresh || !Predicates.TryGetValue(key, out al))
                {
                    al = new ArrayList();
                    Expression<Func<PostTag, Boolean>> filter;
                    if (pexpr != null)
                    {
                        // Reusing the global filter's parameter keeps every body in one lambda
                        // bound to one parameter, which the AndAlso steps below require.
                        ParameterExpression p = BuildinFilter == null ? Expression.Parameter(typeof(PostTag), "d") : BuildinFilter.Parameters[0];
                        // Output builds the expression body and also writes the filter's text form
                        // into FilterExprCode.
                        Expression box = pexpr.Output( p, out FilterExprCode);
                        filter = Expression.Lambda<Func<PostTag, Boolean>>(box, new ParameterExpression[] { p });
                        
                    }
                    else {
                        filter = null;
                    }
                    // With no global filter the current filter is pexpr alone, or nothing when
                    // pexpr is null.
                    if(BuildinFilter==null) {
                        _currFilter = filter;
                        _currFilter0 = _currFilter==null ? null : _currFilter.Compile();
                    }
					else {
						// With a global filter the result is (!IsRecorded || global) && filter, so
						// a row whose IsRecorded is false passes the global part and is judged by
						// the filter alone. With no filter, only the first part remains.
						if(filter!=null) {
							ParameterExpression p = BuildinFilter.Parameters[0];
							UnaryExpression condNotRecord = Expression.Not(Expression.PropertyOrField( p, "IsRecorded") );
							BinaryExpression condSurely = Expression.OrElse(condNotRecord, BuildinFilter.Body);
							_currFilter =  Expression.Lambda<Func<PostTag, Boolean>>(Expression.AndAlso(condSurely, filter.Body), new ParameterExpression[] { p });
							_currFilter0 = _currFilter.Compile();
						}
						else { 
							ParameterExpression p = BuildinFilter.Parameters[0];
							UnaryExpression condNotRecord = Expression.Not(Expression.PropertyOrField(p, "IsRecorded"));
							BinaryExpression condSurely = Expression.OrElse(condNotRecord, BuildinFilter.Body);
							_currFilter = Expression.Lambda<Func<PostTag, Boolean>>( condSurely, new ParameterExpression[] { p });
							_currFilter0 = _currFilter.Compile();
						}
                    }
                    
                    al.Add(_currFilter);
                    al.Add(FilterExprCode);
					al.Add(_currFilter0);
                    // Reaching here with refresh false means the key was missing, so Add is used.
                    // With refresh true an existing entry is replaced by index, since Add would
                    // throw on a duplicate key.
                    if (!refresh || !Predicates.ContainsKey(key)) Predicates.Add(key, al);
                    else Predicates[key] = al;

                }
                else {
					// Cache hit: the three values come back in the slot order written above.
					_currFilter = al[0] as Expression<Func<PostTag, Boolean>>;
					FilterExprCode = al[1] as string;
					_currFilter0 = al[2] as Func<PostTag, Boolean>;
				}

				// RepoSqlQuery reads CurrFilterExpr to emit the same filter as SQL.
				this.CurrFilterExpr = pexpr;
			}
			
			/// <summary>
			/// Sets or extends the global filter shared by all providers and returns the operator
			/// text from Output.
			/// </summary>
			public static string InitGlobalFilter(IExpressionNode pexpr) {
				// A null expression removes the global filter and returns an empty string.
				// Predicates is left as is in this case.
				if (pexpr == null) {
					BuildinFilter = null;
					BuildinFilter0 = null;
					return "";
				}
				// Cached predicates embed the previous global filter, so they are dropped to be
				// rebuilt by later InitQuery calls.
				if(Predicates!=null) Predicates.Clear();
				string sOperator;
				// The first call makes a new parameter. Later calls join each new expression onto
				// the existing body with AndAlso under the same parameter, so filters add up until
				// a call with null resets them.
				if (BuildinFilter == null) { 
                    ParameterExpression p = Expression.Parameter(typeof(PostTag), "d");
					Expression box= pexpr.Output(p, true, out sOperator);
					BuildinFilter =  Expression.Lambda<Func<PostTag, Boolean>>(box, new ParameterExpression[] { p });
					BuildinFilter0 = BuildinFilter.Compile();
				}
				else {
					ParameterExpression p = BuildinFilter.Parameters[0];

					Expression box = pexpr.Output( p, true, out sOperator);
					BinaryExpression cb = Expression.AndAlso(BuildinFilter.Body, box);

					BuildinFilter = Expression.Lambda<Func<PostTag, Boolean>>( cb, new ParameterExpression[] { p });
					BuildinFilter0 = BuildinFilter.Compile();
				}
				return sOperator;
			}

			/// <summary>
			/// Only the Predicates entry is removed. SeqFilters entries and the provider's current
			/// filter stay.
			/// </summary>
			public void RemoveFilter(IExpressionNode key)
			{
				Predicates.Remove(key);
			}

			/// <summary>
			/// Builds the SQL form of the query. The sorter's ORDER BY comes first, then tie-break
			/// keys, then the WHERE text. joins collects the reference joins the sort and filters
			/// need. suc false with a null result means the continuation filter could not be
			/// parsed.
			/// </summary>
			public SqlQueryExpr RepoSqlQuery(CallContext cntx, PostTagRepoBase repo, IRepoSpecs rspecs, PostTag lastItem, out bool suc, out SetRefTree joins)
			{
				// Reference providers are built with tokens, not names, so the names are derived
				// once here and kept in _keys.
				if (this._keys == null && this._skeys!=null)
				{
					List<string> keys = new List<string>();
					foreach (SortToken stk in this._skeys)
					{
						keys.Add(stk.Name);
					}
					this._keys = keys.ToArray();
				}

				suc = true;
                SqlQueryExpr sqlstruct = new SqlQueryExpr();
				joins = new SetRefTree();
                // The sorter writes its ORDER BY terms and any joins first, so tie-break keys
                // appended below come after them.
                this.Sorter.ToSql(cntx, rspecs, sqlstruct, joins);

				// Tie-break keys are added so equal sort values still come out in a fixed order.
				// Tokens that reach into an entity, or follow one, are skipped. A key already
				// present by name in the sorter's ForwardPath is not repeated. An added key takes
				// the sorter's direction.
				if (this._keys != null && this._keys.Length > 0) { 
					SortToken[] fwPath = this.Sorter.ThenBys;
					foreach (SortToken skey in fwPath)
					{
						if (_keys.Contains(skey.Name)) {
							if (skey.IsEntityAccess) continue;
							if(skey.PrevBy!=null && skey.PrevBy.IsEntityAccess ) continue;

							bool BeDuplicated = false;
							SortToken[] newPath = this.Sorter.ForwardPath;
							foreach (SortToken issuedNode in newPath)
							{
								if (issuedNode.Name != skey.Name) continue;
								BeDuplicated = true;
                                break;
							}
							if (!BeDuplicated)
							{
								skey.CurrDir = this.Sorter.CurrDir;
								skey.ToSql(cntx, rspecs, sqlstruct, joins);
							}
						}
					}
				}				

				Expression<Func<PostTag, Boolean>> newfilter = null; 
				Func<PostTag, Boolean> newfilter0 = null; 
	
				// The parameter must match the current filter's parameter so the continuation
				// predicate can be cached and used with it. With no current filter, a parameter
				// kept on the provider is used instead.
				ParameterExpression p;				
				if (_currFilter != null) p = _currFilter.Parameters[0];
				else {
					if(curr_lambda_para==null) curr_lambda_para = Expression.Parameter(typeof(PostTag), "d");
					p = curr_lambda_para;
				}
				IExpressionNode sNode = this.GenSeqPredicates(cntx, lastItem, _keys, p, out newfilter, out newfilter0, out suc);
				if (!suc) return null;
				
				// With a continuation predicate the clauses are joined as follows. Continuation A
				// with current filter B and context filter C gives "( A ) And ( B ) And ( C )".
				// Without B it gives "( A ) And ( C )", and without C it gives "( A ) And ( B )".
				if (sNode != null)
				{
					sNode.ToSql(cntx, rspecs, sqlstruct, joins, lastItem, false, out FilterExprCode);

					if (this.CurrFilterExpr != null) {
						SqlQueryExpr sqlstruct2 = new SqlQueryExpr();
						this.CurrFilterExpr.ToSql ( cntx, rspecs, sqlstruct2, joins, lastItem, false, out FilterExprCode);				
						sqlstruct.FilterExpr.Insert(0, "( ");
						sqlstruct.FilterExpr.Append(" ) And ( " + sqlstruct2.FilterExpr + " )");
					}
		
					// The context filter for "PostTag" is used only when it is an IExpressionNode.
					// Its SQL is built in a separate SqlQueryExpr so it can be wrapped before
					// joining.
					if (cntx.ContextFilterExpr("PostTag") != null && cntx.ContextFilterExpr("PostTag") is IExpressionNode) {	
						IExpressionNode cfe = cntx.ContextFilterExpr("PostTag") as IExpressionNode;
						SqlQueryExpr sqlstruct2 = new SqlQueryExpr();
						cfe.ToSql (cntx, rspecs, sqlstruct2, joins, lastItem, false, out FilterExprCode);

						// After B was added the text is already wrapped, so only " And ( C )" is
						// appended. Otherwise A is wrapped here.
						if (this.CurrFilterExpr != null) {
							sqlstruct.FilterExpr.Append(" And ( " + sqlstruct2.FilterExpr + " )");
						}
						else { 
							sqlstruct.FilterExpr.Insert(0, "( ");
							sqlstruct.FilterExpr.Append(" ) And ( " + sqlstruct2.FilterExpr + " )");
						}
					}
				}
				else if (this.CurrFilterExpr != null) {
					// No continuation: the current filter writes straight into the result, and a
					// context filter C turns B into "( B ) And ( C )".
					this.CurrFilterExpr.ToSql(cntx, rspecs, sqlstruct, joins, lastItem, false, out FilterExprCode);

					if (cntx.ContextFilterExpr("PostTag") != null && cntx.ContextFilterExpr("PostTag") is IExpressionNode) {	
						IExpressionNode cfe = cntx.ContextFilterExpr("PostTag") as IExpressionNode;
						SqlQueryExpr sqlstruct2 = new SqlQueryExpr();
						cfe.ToSql(cntx, rspecs, sqlstruct2, joins, lastItem, false, out FilterExprCode);
						sqlstruct.FilterExpr.Insert(0, "( ");
						sqlstruct.FilterExpr.Append(" ) And ( " + sqlstruct2.FilterExpr + " )");
					}
				}
				else if (cntx.ContextFilterExpr("PostTag") != null && cntx.ContextFilterExpr("PostTag") is IExpressionNode) {	
					// Only a context filter applies, so it writes straight into the result
					// unwrapped.
					IExpressionNode cfe = cntx.ContextFilterExpr("PostTag") as IExpressionNode;
					cfe.ToSql(cntx, rspecs, sqlstruct, joins, lastItem, false, out FilterExprCode);
				}

				return sqlstruct;
			}
		}

		/// <summary>
		/// Provider whose sequence is ordered first by PostId and then by the chosen further tokens
		/// and tie-break keys, with the continuation and current filters applied.
		/// </summary>
		public class QueryFromPostId : QueryProvider
		{
			/// <summary>
			/// GetSortOptions passes {"TagId"}, so rows with equal PostId get TagId as tie-breaker.
			/// </summary>
			public QueryFromPostId (string[] keys) {
                _keys = keys;
			}
			
			/// <summary>
			/// The copy shares the keys array and the parameter p with this provider.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{ 
				QueryFromPostId q = new QueryFromPostId( _keys);

				q.p = this.p;
				q._keys = this._keys;
				return q;
			}

			/// <summary>
			/// Orders Source by PostId in the sorter's direction, adds the next token's ordering,
			/// then tie-break keys, then filters. The queryable branches keep expression trees so a
			/// LINQ provider can translate them. The other branches run in memory. Returns null
			/// with suc false when any step fails.
			/// </summary>
			public override System.Collections.Generic.IEnumerable<PostTag> GenQuery(CallContext cntx, PostTag lastItem, out bool suc)
			{ 
				suc = true;


				System.Collections.Generic.IEnumerable<PostTag> sourceToTake2;
				if (this.Sorter.Ascending)
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().OrderBy(d => d.PostId)) ;
					}
					else 
					{
						sourceToTake2 = ( this.Source.OrderBy(d => d.PostId)) ;
					}
				}
				else
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().OrderByDescending(d => d.PostId)) ;
					}
					else 
					{
						sourceToTake2 = ( this.Source.OrderByDescending(d => d.PostId)) ;
					}
				}


				// Source is now ordered, so the next token's node adds its key as a ThenBy and
				// keeps the PostId order.
				if (Sorter.CurrThenBy != null) { 
					Sorter.CurrThenBy.Node.UpdateQuery(ref sourceToTake2, out suc);
					if(!suc) return null;
				}
				// Same tie-break rules as RepoSqlQuery. For a sorter on PostId alone, TagId is
				// appended in the same direction, so rows sharing a PostId come out by TagId.
				if (this._keys != null && this._keys.Length > 0) { 
					SortToken[] fwPath = this.Sorter.ThenBys;
					foreach (SortToken skey in fwPath)
					{

						if (_keys.Contains(skey.Name)) { 
							if (skey.IsEntityAccess) continue;
							if(skey.PrevBy!=null && skey.PrevBy.IsEntityAccess) continue;

							bool BeDuplicated = false;
							SortToken[] newPath = this.Sorter.ForwardPath;
							foreach (SortToken issuedNode in newPath)
							{
								if (issuedNode.Name != skey.Name) continue;
								BeDuplicated = true;
                                break;
							}
							if (!BeDuplicated)
							{
								skey.CurrDir = this.Sorter.CurrDir;

								SortNode nextOne;
								skey.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nextOne, out suc);
								if (!suc) return null;
							}
						}
					}
				}				

				Expression<Func<PostTag, Boolean>> newfilter = null; 
				Func<PostTag, Boolean> newfilter0 = null; 

				// The parameter is chosen as in RepoSqlQuery, so the continuation predicate is
				// built on the same parameter as _currFilter and the two bodies can be joined.
				ParameterExpression p;				
				if (_currFilter != null) p = _currFilter.Parameters[0];
				else {
					if(curr_lambda_para==null) curr_lambda_para = Expression.Parameter(typeof(PostTag), "d");
					p = curr_lambda_para;
				}
				// Only the predicates are used here; the returned parser matters to RepoSqlQuery.
				GenSeqPredicates(cntx, lastItem, this._keys, p, out newfilter, out newfilter0, out suc);
				if (!suc) return null;

				if (_currFilter != null) {
					if (newfilter != null) {
						// Both bodies refer to p, so AndAlso gives one lambda over p. The delegate
						// form calls the two compiled delegates in turn instead of compiling the
						// joined lambda again.
						newfilter = Expression.Lambda<Func<PostTag, Boolean>>(Expression.AndAlso(newfilter.Body, this._currFilter.Body),  new ParameterExpression[] { p });
						var _seqFilter0 = newfilter0; 
						var _currFilter0 = this._currFilter0; 
						newfilter0 = new Func<PostTag, Boolean>((d) => (_seqFilter0(d) && _currFilter0(d)) );
					}
					else {
						// No continuation: the current filter is used alone.
						newfilter = this._currFilter;
						newfilter0 = this._currFilter0;
					}
				}
				// Queryable sources get the expression form, other sources the compiled form.
				if (newfilter != null) {
					if(sourceToTake2 is System.Linq.IQueryable<PostTag>) {
						sourceToTake2 = sourceToTake2.AsQueryable<PostTag>().Where(newfilter);
					}
					else {
						sourceToTake2 = sourceToTake2.Where(newfilter0==null ? newfilter0 : newfilter0);
					}
				}
				
				return sourceToTake2;
			}			
		}

		/// <summary>
		/// Same as QueryFromPostId with the roles swapped: ordered first by TagId, with PostId as
		/// the tie-break key passed by GetSortOptions.
		/// </summary>
		public class QueryFromTagId : QueryProvider
		{
			public QueryFromTagId (string[] keys) {
                _keys = keys;
			}
			
			public override QueryGenerator CreateCopy()
			{ 
				QueryFromTagId q = new QueryFromTagId( _keys);

				q.p = this.p;
				q._keys = this._keys;
				return q;
			}

			/// <summary>
			/// Steps and failure handling match QueryFromPostId.GenQuery, with TagId as the first
			/// key.
			/// </summary>
			public override System.Collections.Generic.IEnumerable<PostTag> GenQuery(CallContext cntx, PostTag lastItem, out bool suc)
			{ 
				suc = true;


				System.Collections.Generic.IEnumerable<PostTag> sourceToTake2;
				if (this.Sorter.Ascending)
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().OrderBy(d => d.TagId)) ;
					}
					else 
					{
						sourceToTake2 = ( this.Source.OrderBy(d => d.TagId)) ;
					}
				}
				else
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().OrderByDescending(d => d.TagId)) ;
					}
					else 
					{
						sourceToTake2 = ( this.Source.OrderByDescending(d => d.TagId)) ;
					}
				}


				// The next token's ordering is added as a ThenBy after the TagId order.
				if (Sorter.CurrThenBy != null) { 
					Sorter.CurrThenBy.Node.UpdateQuery(ref sourceToTake2, out suc);
					if(!suc) return null;
				}
				// Tie-break keys are skipped when they reach into or follow an entity, or already
				// appear in ForwardPath, as in RepoSqlQuery.
				if (this._keys != null && this._keys.Length > 0) { 
					SortToken[] fwPath = this.Sorter.ThenBys;
					foreach (SortToken skey in fwPath)
					{

						if (_keys.Contains(skey.Name)) { 
							if (skey.IsEntityAccess) continue;
							if(skey.PrevBy!=null && skey.PrevBy.IsEntityAccess) continue;

							bool BeDuplicated = false;
							SortToken[] newPath = this.Sorter.ForwardPath;
							foreach (SortToken issuedNode in newPath)
							{
								if (issuedNode.Name != skey.Name) continue;
								BeDuplicated = true;
                                break;
							}
							if (!BeDuplicated)
							{
								skey.CurrDir = this.Sorter.CurrDir;

								SortNode nextOne;
								skey.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nextOne, out suc);
								if (!suc) return null;
							}
						}
					}
				}				

				Expression<Func<PostTag, Boolean>> newfilter = null; 
				Func<PostTag, Boolean> newfilter0 = null; 

				ParameterExpression p;				
				if (_currFilter != null) p = _currFilter.Parameters[0];
				else {
					if(curr_lambda_para==null) curr_lambda_para = Expression.Parameter(typeof(PostTag), "d");
					p = curr_lambda_para;
				}
				GenSeqPredicates(cntx, lastItem, this._keys, p, out newfilter, out newfilter0, out suc);
				if (!suc) return null;

				if (_currFilter != null) {
					if (newfilter != null) {
						// Both bodies use p, so they can be joined; the delegate form calls the
						// compiled parts in turn.
						newfilter = Expression.Lambda<Func<PostTag, Boolean>>(Expression.AndAlso(newfilter.Body, this._currFilter.Body),  new ParameterExpression[] { p });
						var _seqFilter0 = newfilter0; 
						var _currFilter0 = this._currFilter0; 
						newfilter0 = new Func<PostTag, Boolean>((d) => (_seqFilter0(d) && _currFilter0(d)) );
					}
					else {
						newfilter = this._currFilter;
						newfilter0 = this._currFilter0;
					}
				}
				if (newfilter != null) {
					if(sourceToTake2 is System.Linq.IQueryable<PostTag>) {
						sourceToTake2 = sourceToTake2.AsQueryable<PostTag>().Where(newfilter);
					}
					else {
						sourceToTake2 = sourceToTake2.Where(newfilter0==null ? newfilter0 : newfilter0);
					}
				}
				
				return sourceToTake2;
			}			
		}

		/// <summary>
		/// Provider for sorting through the referenced Post, so its SetTypeID is the Post set while
		/// the parent stays the PostTag set. Tie-breaking uses the id tokens passed from
		/// GetSortOptions.
		/// </summary>
		public class QueryFromPostRef : QueryProvider
		{
			public override string SetTypeID {
				get { return "PostSetDS"; }
			}
			
			public override string ParentSetTypeID {
				get { return "PostTagSetDS"; }
			}
		
			/// <summary>
			/// GetSortOptions passes four id tokens: two for PostId and two for TagId.
			/// </summary>
			public QueryFromPostRef (SortToken[] keys) {
                _skeys = keys;
			}
			
			public override QueryGenerator CreateCopy()
			{ 
				// The copy shares the token array and parameter with this provider.
				QueryFromPostRef q = new QueryFromPostRef( _skeys);

				q.p = this.p;
				q._skeys = this._skeys;
				return q;
			}

			/// <summary>
			/// Source gets no first ordering here: both branches pass rows through unchanged. All
			/// ordering comes from the sorter's node, which for PostRefSort sorts by a member of
			/// the referenced Post. Then the next node's chain is added, then every tie-break token
			/// without the duplicate check the id providers use. Filters are applied as in
			/// QueryFromPostId.
			/// </summary>
			public override System.Collections.Generic.IEnumerable<PostTag> GenQuery(CallContext cntx, PostTag lastItem, out bool suc)
			{ 
				suc = true;


				System.Collections.Generic.IEnumerable<PostTag> sourceToTake2;
				if (this.Sorter.Ascending)
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().Select(d => d));
					}
					else 
					{
						sourceToTake2 = ( this.Source.Select(d => d)) ;
					}
				}
				else
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = ( this.Source.AsQueryable<PostTag>().Select(d => d)) ;
					}
					else 
					{
						sourceToTake2 = ( this.Source.Select(d => d)) ;
					}
				}

				SortNode nodelet;
				// nodelet is the node that did the last ordering step, and its following chain is
				// added next.
				Sorter.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nodelet, out suc);
				if(!suc) return null;
				if (nodelet.CurrThenBy != null) { 
					nodelet.CurrThenBy.UpdateQuery(ref sourceToTake2, out suc);
					if(!suc) return null;
				}
				if (this._skeys != null && this._skeys.Length > 0) 
				{ 
					foreach (SortToken newOneSort in this._skeys)
					{
						newOneSort.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nodelet, out suc);
						if (!suc) return null;
					}
				}				

				Expression<Func<PostTag, Boolean>> newfilter = null; 
				Func<PostTag, Boolean> newfilter0 = null; 

				ParameterExpression p;				
				if (_currFilter != null) p = _currFilter.Parameters[0];
				else {
					if(curr_lambda_para==null) curr_lambda_para = Expression.Parameter(typeof(PostTag), "d");
					p = curr_lambda_para;
				}
				
				// _skeys must be non-null here since it is read without a check. Their names
				// become the key list for the continuation predicate.
				List<string> keys = new List<string>();
				foreach (SortToken stk in this._skeys)
				{
					keys.Add(stk.Name);
				}

				GenSeqPredicates(cntx, lastItem, keys.ToArray(), p, out newfilter, out newfilter0, out suc);
				if (!suc) return null;

				if (_currFilter != null) {
					if (newfilter != null) {
						// The two bodies are joined under the shared parameter p, and the compiled
						// parts are called in turn.
						newfilter = Expression.Lambda<Func<PostTag, Boolean>>(Expression.AndAlso(newfilter.Body, this._currFilter.Body),  new ParameterExpression[] { p });
						var _seqFilter0 = newfilter0; 
						var _currFilter0 = this._currFilter0; 
						newfilter0 = new Func<PostTag, Boolean>((d) => (_seqFilter0(d) && _currFilter0(d)) );
					}
					else {
						newfilter = this._currFilter;
						newfilter0 = this._currFilter0;
					}
				}
				if (newfilter != null) {
					if(sourceToTake2 is System.Linq.IQueryable<PostTag>) {
						sourceToTake2 = sourceToTake2.AsQueryable<PostTag>().Where(newfilter);
					}
					else {
						sourceToTake2 = sourceToTake2.Where(newfilter0==null ? newfilter0 : newfilter0);
					}
				}
				
				return sourceToTake2;
			}		
		}

		/// <summary>
		/// Same as QueryFromPostRef, but the sort goes through the referenced Tag, so SetTypeID is
		/// the Tag set.
		/// </summary>
		public class QueryFromTagRef : QueryProvider
		{
			public override string SetTypeID {
				get { return "TagSetDS"; }
			}

			public override string ParentSetTypeID {
				get { return "PostTagSetDS"; }
			}

			public QueryFromTagRef (SortToken[] keys) {
                _skeys = keys;
			}

			public override QueryGenerator CreateCopy()
			{ 
				QueryFromTagRef q = new QueryFromTagRef( _skeys);

				q.p = this.p;
				q._skeys = this._skeys;
				return q;
			}

			/// <summary>
			/// Steps match QueryFromPostRef.GenQuery, with the sorter's node reaching into TagRef.
			/// </summary>
			public override System.Collections.Generic.IEnumerable<PostTag> GenQuery(CallContext cntx, PostTag lastItem, out bool suc)
			{ 
				suc = true;


				System.Collections.Generic.IEnumerable<PostTag> sourceToTake2;
				if (this.Sorter.Ascending)
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = (this.Source.AsQueryable<PostTag>().Select(d => d)) ;
					}
					else 
					{
						sourceToTake2 = (this.Source.Select(d => d)) ;
					}
				}
				else
				{
					if (this.Source is System.Linq.IQueryable<PostTag>)
					{
						sourceToTake2 = (this.Source.AsQueryable<PostTag>().Select(d => d)) ;
					}
					else 
					{
						sourceToTake2 = (this.Source.Select(d => d)) ;
					}
				}


				SortNode nodelet;
				// The sorter's node supplies all ordering, and its chain and the tie-break tokens
				// follow.
				Sorter.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nodelet, out suc);
				if(!suc) return null;
				if (nodelet.CurrThenBy != null) { 
					nodelet.CurrThenBy.UpdateQuery(ref sourceToTake2, out suc);
					if(!suc) return null;
				}
				if (this._skeys != null && this._skeys.Length > 0) 
				{ 
					foreach (SortToken newOneSort in this._skeys)
					{
						newOneSort.Node.Append(ref sourceToTake2, this.Sorter.Ascending, out nodelet, out suc);
						if (!suc) return null;
					}
				}				

				Expression<Func<PostTag, Boolean>> newfilter = null; 
				Func<PostTag, Boolean> newfilter0 = null; 

				ParameterExpression p;				
				if (_currFilter != null) p = _currFilter.Parameters[0];
				else {
					if(curr_lambda_para==null) curr_lambda_para = Expression.Parameter(typeof(PostTag), "d");
					p = curr_lambda_para;
				}
				
				// _skeys is read without a null check, and its names feed GenSeqPredicates.
				List<string> keys = new List<string>();
				foreach (SortToken stk in this._skeys)
				{
					keys.Add(stk.Name);
				}

				GenSeqPredicates(cntx, lastItem, keys.ToArray(), p, out newfilter, out newfilter0, out suc);
				if (!suc) return null;

				if (_currFilter != null) {
					if (newfilter != null) {
						newfilter = Expression.Lambda<Func<PostTag, Boolean>>(Expression.AndAlso(newfilter.Body, this._currFilter.Body),  new ParameterExpression[] { p });
						var _seqFilter0 = newfilter0; 
						var _currFilter0 = this._currFilter0; 
						newfilter0 = new Func<PostTag, Boolean>((d) => (_seqFilter0(d) && _currFilter0(d)) );
					}
					else {
						newfilter = this._currFilter;
						newfilter0 = this._currFilter0;
					}
				}
				if (newfilter != null) {
					if(sourceToTake2 is System.Linq.IQueryable<PostTag>) {
						sourceToTake2 = sourceToTake2.AsQueryable<PostTag>().Where(newfilter);
					}
					else {
						sourceToTake2 = sourceToTake2.Where(newfilter0==null ? newfilter0 : newfilter0);
					}
				}
				
				return sourceToTake2;
			}		
		}

		// Order By

		protected PostTagRepoBase () {
		}

		/// <summary>
		/// The context set on this repository. Nothing in this type reads it.
		/// </summary>
		public StackExchangeRepoBase RDBContext {
			get; 
			set; 
		}

		/// <summary>
		/// Returns the lead token of a sorter built from qexpr, with the filter from qexpr and the
		/// set applied to its provider. A null qexpr means ordering by PostId then TagId with no
		/// query filter.
		/// </summary>
		public SortToken GetRepoQuery(QueryExpresion qexpr, PostTagSet set ) {

			if(qexpr == null){
				qexpr = new QueryExpresion(); // default query
				qexpr.OrderTks=new List<QToken>();
				qexpr.OrderTks.Add(new QToken() { TkName = "PostId" });
				qexpr.OrderTks.Add(new QToken() { TkName = "TagId" });
				
			}

			SortToken sortTk;
			PostTagRepoBase.BuildSorter(qexpr.OrderTks, out sortTk);

			IExpressionNode pexpr = new PostTagFilter();
			string setPred="", qPred="";

            // Filter tokens are joined with single spaces, so tokens X and Y give "X Y".
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
			{
				foreach(QToken tk in qexpr.FilterTks)
				{
					qPred = qPred  + (qPred=="" ? "" : " ") + tk.TkName;
				}
			}
			
			// The set's own filter S is combined with the query filter: "( X Y ) && ( S )", or S
			// alone when there are no tokens. set must not be null.
			if(!string.IsNullOrEmpty(set.SetFilter)) { 
				if(string.IsNullOrEmpty(qPred))qPred=set.SetFilter;
				else qPred = "( " + qPred + " ) && ( " + set.SetFilter + " )";
			}
			setPred = qPred;

			if(setPred!="")
			{
				// ParseBlock must return the root parser object for the whole text to count as
				// parsed; any other result throws.
				IExpressionNode parsed = sortTk.Provider.ParseBlock(pexpr, setPred);

				if (parsed != pexpr) {
					throw new System.Exception("filter expression error");
				}
				(sortTk.Provider as QueryProvider).InitQuery(pexpr);
			}

            return  sortTk;
		}

		/// <summary>
		/// Builds a new set of root sort tokens on every call, so sorters from different calls
		/// never share token objects. The returned list offers PostId, TagId, PostRef and TagRef as
		/// roots, numbered 1, 3, 4 and 5.
		/// </summary>
		public static List<SortToken> GetSortOptions(bool BackTracking=false)
		{
			List<SortToken> keys = new List<SortToken>();
			List<SortToken> keys2 = new List<SortToken>();
			SortToken key;
			
			// keys2 gathers tokens 0 to 3, two per id, as tie-break tokens for the reference
			// providers. Tokens 1 and 3 are the same objects as the PostId and TagId roots.
			keys2.Add(new SortToken(new QueryFromPostId(new string[] {"TagId"}), new PostIdSort(false, false, false), 0));
			key = new SortToken(new QueryFromPostId(new string[] {"TagId"}), new PostIdSort(false, false, false), 1);
			keys.Add(key);
			keys2.Add(key);

			keys2.Add(new SortToken(new QueryFromTagId(new string[] {"PostId"}), new TagIdSort(false, false, false), 2));
			key = new SortToken(new QueryFromTagId(new string[] {"PostId"}), new TagIdSort(false, false, false), 3);
			keys.Add(key);
			keys2.Add(key);

			// Each reference provider gets its own array copy of keys2.
			keys.Add(new SortToken(new QueryFromPostRef(keys2.ToArray()), new PostRefSort(false, false, false), 4));
			keys.Add(new SortToken(new QueryFromTagRef(keys2.ToArray()), new TagRefSort(false, false, false), 5));
			return keys;
		}

		/// <summary>
		/// Removes comma tokens (after trimming spaces) from the list in place. ["PostId", ",",
		/// "TagId"] becomes ["PostId", "TagId"]. The loop runs once per original item, and j
		/// advances only past kept items, so every item is checked exactly once.
		/// </summary>
		private static void trimOrderExpr(List<QToken> l) 
            {
                int iLen = l.Count;
                int j = 0;
                for(int i=0; i<iLen;i++){
                    if(l[j].TkName.Trim()==",") { 
                        l.RemoveAt(j);
                    }
                    else j++;
                }
            }

		/// <summary>
		/// Returns the last token of the chain and gives the first one through lead.
		/// </summary>
		public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead) {
			bool IsDir;
			return _buildSorter(sorters, out IsDir, out lead);
		}
		
		/// <summary>
		/// Parses order tokens into a chain of sort tokens. The first must name a root from
		/// GetSortOptions. "asc" or "desc", in any case, sets the current token's direction. Any
		/// other token must name one of the current token's ThenBys, or "sort syntax error" is
		/// thrown. IsDir tells whether the last token was a direction. An empty list returns null
		/// with lead null. The list is changed in place, since commas are removed.
		/// </summary>
		public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead) {
			lead = null;
			SortToken curr = null;

			List<SortToken> nodes;

			
            trimOrderExpr(sorters);

            int i = 0;
			IsDir = false;

			while (i<sorters.Count)
			{
				if (i == 0)
				{
                    nodes = GetSortOptions();

					// SingleOrDefault also throws when more than one root has the given name.
					curr = nodes.Where(d => ( d.Name == sorters[i].TkName) ).SingleOrDefault();
                    if( curr == null) throw (new System.Exception("sort syntax error"));
					lead = curr;
				}
				else {
					if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
					{
						 // Directions[0] is used for "asc" and Directions[1] for "desc".
						 // ["PostId","desc","TagId"] gives a lead PostId token set to descending
						 // and returns the TagId token found among its ThenBys.
						 curr.CurrDir = sorters [i].TkName.ToLower() == "asc" ? curr.Directions [0] : curr.Directions [1];
                    	 IsDir = true;
					}
					else {
						curr = curr.ThenBys.Where(d => ( d.Name == sorters[i].TkName) ).SingleOrDefault();
						if( curr == null ) throw (new System.Exception("sort syntax error"));
                    	IsDir = false;
					}
				}
				i++;
			}

			// The returned token is flagged as selected; a null result leaves nothing to flag.
			if (curr != null)	curr.IsNodeSelected = true;
			return curr;
		}

		/// <summary>
		/// Suggests the tokens that may come next in an order expression. Names are offered after
		/// nothing, after a direction, or after an entity reference. After a plain field, asc and
		/// desc are offered.
		/// </summary>
		public static TokenOptions NextSorters(List<QToken> sorters) {
			TokenOptions sug = new TokenOptions ();
			SortToken curr, lead;
			IEnumerable<SortToken> opts;
			bool lastWas_Dir;

			curr = _buildSorter(sorters, out lastWas_Dir, out lead);

			bool IsRootOnEntity = false;
			if (curr == null) {
				opts = GetSortOptions();
			}
			else{
				opts = curr.ThenBys;
				IsRootOnEntity = curr.IsEntityAccess;
			}

			sug.Hint = "";
			sug.CanBeClosed = false;
			sug.Options = new List<QToken>();
			// Names come from the roots when nothing was parsed, otherwise from the current
			// token's ThenBys.
			if (curr == null || lastWas_Dir || curr.IsEntityAccess) {
				foreach (SortToken node in  opts)
				{ 
					// After an entity reference, nodes of the current table are left out.
					// Elsewhere they are shown as "this" instead of their label.
					if(IsRootOnEntity && node.Node is CurrTableSortBase) continue;
					QToken tk = new QToken();

					tk.TkName = node.Name;
					if(node.Node is CurrTableSortBase) tk.DisplayAs = "this";
					else tk.DisplayAs = node.DisplayLabel;
					tk.IsEntityAccess = node.IsEntityAccess;

					sug.Options.Add(tk);
				}
				
				// An expression with a lead token is valid as typed, so it may be closed and its
				// current text is returned.
				if(lead!=null) 
				{
					sug.CurrentExpr=lead.SortExprCode;
                	sug.CanBeClosed = true;
				}

			}			
			else { 
			
				// The last token was a field, so only a direction may follow; both are flagged
				// external.
				QToken tk = new QToken ();
				tk.TkName = "asc";
				tk.DisplayAs = StringResources.Ascending;
				tk.IsExternal = true;
				sug.Options.Add(tk);
				
				tk = new QToken ();
				tk.TkName = "desc";
				tk.DisplayAs = StringResources.Descending;
				tk.IsExternal = true;
				sug.Options.Add(tk);				
			}
			

			return sug;
		}

		/// <summary>
		/// Suggests the next filter tokens after those already in qexpr, checked against the
		/// partial text tkstr. Throws "syntax error" when the tokens do not parse or tkstr fits no
		/// allowed continuation.
		/// </summary>
		public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr) {

            string tkFilterStr = "";
            QToken lastTk = null;

			SortToken curr;
			// The sorter is built only to reach a provider, whose ParseBlock parses the filter
			// tokens.
			PostTagRepoBase.BuildSorter(qexpr.OrderTks, out curr);


            PostTagFilter parser = new PostTagFilter();
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken tk in qexpr.FilterTks)
                {
                    tkFilterStr = tkFilterStr + (tkFilterStr == "" ? "" : " ") + tk.TkName;
                    lastTk = tk;
                }
            }


            IExpressionNode pexpr = curr.Provider.ParseBlock(parser, tkFilterStr );
            List<TextToken> opts;
            string hint;
            // TrimStart with an empty character array removes leading white space. MatchOps fills
            // the allowed next tokens and a hint.
            if(pexpr  == null || !pexpr.MatchOps(0, tkstr.TrimStart(new char[]{}), out opts, out hint)) 
                {
            	throw(new System.Exception("syntax error"));
			}

            TokenOptions sug = new TokenOptions ();
			sug.Hint = hint;
			// The filter may be closed only when the root parser was returned and is a completed
			// FilterExpr.
			sug.CanBeClosed = (pexpr == (parser as IExpressionNode) && pexpr is FilterExpr && (pexpr as FilterExpr).IsCompleted ) ;
			// With a closable, non-empty filter, the cached predicate for this node is rebuilt
			// with refresh, and its text is returned as the current expression.
			if(sug.CanBeClosed && qexpr.FilterTks.Count > 0) { 
				QueryProvider q = curr.Provider as QueryProvider;
				q.InitQuery(pexpr,true);

				sug.CurrentExpr = q.FilterExprCode;
            }

			sug.Options = new List<QToken>();

            foreach (TextToken tk in opts)
            {
                QToken sugtk = new QToken();
                sugtk.TkType = tk.TokenType.ToString();
                sugtk.TkName = tk.Token_;
                sugtk.DisplayAs = tk.Token_;


                sug.Options.Add(sugtk);
            }

            // No token options means a literal value is expected. QuoteVal is set when the hint is
            // the string-value hint.
            if(sug.Options.Count==0) {
                sug.QuoteVal = hint==StringResources.StrValHint;
            }
			else if(   ( pexpr as FilterExpr!=null) &&  ( lastTk != null && lastTk.TkName != "(") )
			{
				// Unless the last token was "(", the parse tree is walked up through Parent_ to
				// the nearest group, and ")" is offered once to close it.
				IExpressionNode _pexpr;
				for(_pexpr = pexpr; _pexpr!=null; _pexpr = _pexpr.Parent_) { 
					if( _pexpr as FilterExpr!=null && ( _pexpr as FilterExpr).IsGroup) { 
						sug.Options.Add(new QToken()
                                            {
                                                TkType = TextToken.Kind.EndGroup.ToString(),
                                                TkName = ")",
                                                DisplayAs = ")"
                                            });
						break;
					}
				}
			}

            return sug;
		}

		/// <summary>
		/// Sort node for the int PostId member. Next is always null, so this node orders the
		/// sequence itself and ends a chain of references.
		/// </summary>
		public class PostIdSort : SortNode 
		{
			public PostIdSort () {}
            public PostIdSort (bool nullable, bool wrapped, bool isnamed)
            {
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
			}

			public PostIdSort (bool nullable, bool wrapped, bool isbool, bool isnamed)
			{
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode()
			{
				return new PostIdSort();
			}

            public override String Name
            {
                get { return "PostId";}
            }

			public override string Property 
			{
				get {return "PostId"; }
			}

			public override SortNode Next {
				get { return null; }
				set { }
			}

			/// <summary>
			/// Append sets next to this node, so the node's following chain is added after its own
			/// ordering, and only while each step succeeds.
			/// </summary>
			public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
			{      
				SortNode nextOne;
				Append(ref Enum, out nextOne, out Suc);

				if (nextOne.CurrThenBy != null) { 
					if (Suc) nextOne.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}			
			}

			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{ 
				Append(ref Enum, null, out next, out Suc);
			}
            /// <summary>
            /// Asc null means the node's own direction. The parameter comes from the provider when
            /// set, so the lambda shares it with other expressions. With an Accessor the key is
            /// Accessor.PostId, with the parameter p as root, instead of p.PostId.
            /// </summary>
            public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
				Suc = true;

                next = this;

                bool Ascending = Asc == null ? this.Ascending : Asc.Value;

                Expression<Func<T, int>> sortfunc;
                ParameterExpression p;
				if (this.Provider.p == null) { 
					p = Expression.Parameter(typeof(T), "d");
				}
				else p = this.Provider.p;

				if (this.Provider.Accessor == null) { 
					sortfunc = Expression.Lambda(Expression.PropertyOrField(p, "PostId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;
				}
				else { 
					sortfunc = Expression.Lambda(Expression.PropertyOrField(this.Provider.Accessor, "PostId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;
				} 

				// The compiled form serves in-memory sequences and the expression form serves
				// queryables.
				Func<T, int> _sortfunc = sortfunc.Compile();

                // Ordered types are checked first, because an ordered queryable or sequence is
                // also a plain one. ThenBy keeps the earlier ordering, while OrderBy starts a new
                // one. After GenQuery's first OrderBy, this node therefore adds a secondary key.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending) Enum = ((IOrderedQueryable<T>)Enum).ThenBy(sortfunc);
                    else Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(sortfunc);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending) Enum = ((IQueryable<T>)Enum).OrderBy(sortfunc);
                    else Enum = ((IQueryable<T>)Enum).OrderByDescending(sortfunc);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending) Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(_sortfunc);
                    else Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(_sortfunc);

                }
                else
                {
                    if (Ascending) Enum = Enum.OrderBy(_sortfunc);
                    else Enum = Enum.OrderByDescending(_sortfunc);
                }
            }

			/// <summary>
			/// Used when a reference node passes on its accessor: the key is cac.PostId in a lambda
			/// over p, and p is stored on this provider for later nodes.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = this;
				
				bool Ascending = Asc == null ? this.Ascending : Asc.Value;

				this.Provider.p = p;

				Expression<Func<T, int>> sortfunc = Expression.Lambda(Expression.PropertyOrField(cac, "PostId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;

				Func<T, int> _sortfunc = sortfunc.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (Ascending) Enum = ((IOrderedQueryable<T>)Enum).ThenBy(sortfunc);
					else Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(sortfunc);
				}
				else if (Enum is IQueryable<T>)
				{
					if (Ascending) Enum = ((IQueryable<T>)Enum).OrderBy(sortfunc);
					else Enum = ((IQueryable<T>)Enum).OrderByDescending(sortfunc);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (Ascending) Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(_sortfunc);
					else Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(_sortfunc);
				}
				else
				{
					if (Ascending) Enum = Enum.OrderBy(_sortfunc);
					else Enum = Enum.OrderByDescending(_sortfunc);
				}
			}

			/// <summary>
			/// Appends this key to the ORDER BY text, adding ", " when terms already exist. Before
			/// any reference join the column is qualified by the mapped schema and PostTags table.
			/// After a join has set PathAppended, it is qualified by the join's CurrentPath. Names
			/// are quoted with the specs' quote marks, followed by ASC or DESC.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{ 
				string sep = sqlexpr.OrderExpr.Length>0?", ":"" ;

                if(!sqlexpr.PathAppended) { 
				    sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq + "PostTags" + rspecs._erq + "." + rspecs._elq + "PostId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC") ); 
                }
                else {
                    sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath + rspecs._elq + "PostId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC") ); 
                }
			}

			/// <summary>
			/// Further sort choices after PostId are TagId, PostRef and TagRef. Inside a reference
			/// chain they are marked off the top chain, and the previous node's first current-table
			/// option is added as well.
			/// </summary>
			protected override void loadOptions ()
			{
				List<SortNode> options = new List<SortNode>{new TagIdSort(false, false, false, false)};

				options.Add(new PostRefSort(false, false, false));
				options.Add(new TagRefSort(false, false, false));

				if (!this.IsTopChain) { 
					foreach (var nd in options)
					{
						nd.IsTopChain = false;
					}

					if (PrevBy != null) { 
						foreach (var omom2 in PrevBy.ThenBys)
						{
							if (omom2 is CurrTableSortBase)
							{
								options.Add(omom2);
								break;
							}
						}
					}
				}
				this._thenBys = options.ToArray();
			}
		}

		/// <summary>
		/// Sort node for the int TagId member. Next is always null, so this node orders by its own
		/// key and ends a chain.
		/// </summary>
		public class TagIdSort : SortNode 
		{
			public TagIdSort () {}
            public TagIdSort (bool nullable, bool wrapped, bool isnamed)
            {
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
			}

			public TagIdSort (bool nullable, bool wrapped, bool isbool, bool isnamed)
			{
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode()
			{
				return new TagIdSort();
			}

            public override String Name
            {
                get { return "TagId";}
            }

			public override string Property 
			{
				get {return "TagId"; }
			}

			public override SortNode Next {
				get { return null; }
				set { }
			}

			/// <summary>
			/// next is this node, so the chain after it is added once its own ordering succeeds.
			/// </summary>
			public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
			{      
				SortNode nextOne;
				Append(ref Enum, out nextOne, out Suc);

				if (nextOne.CurrThenBy != null) { 
					if (Suc) nextOne.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}			
			}

			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{ 
				Append(ref Enum, null, out next, out Suc);
			}
            /// <summary>
            /// Builds the TagId key lambda on the provider's parameter, through Accessor when set,
            /// and adds it with the same ordering dispatch as PostIdSort.
            /// </summary>
            public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
				Suc = true;

                next = this;

                bool Ascending = Asc == null ? this.Ascending : Asc.Value;

                Expression<Func<T, int>> sortfunc;
                ParameterExpression p;
				if (this.Provider.p == null) { 
					p = Expression.Parameter(typeof(T), "d");
				}
				else p = this.Provider.p;

				if (this.Provider.Accessor == null) { 
					sortfunc = Expression.Lambda(Expression.PropertyOrField(p, "TagId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;
				}
				else { 
					sortfunc = Expression.Lambda(Expression.PropertyOrField(this.Provider.Accessor, "TagId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;
				} 

				Func<T, int> _sortfunc = sortfunc.Compile();

                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending) Enum = ((IOrderedQueryable<T>)Enum).ThenBy(sortfunc);
                    else Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(sortfunc);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending) Enum = ((IQueryable<T>)Enum).OrderBy(sortfunc);
                    else Enum = ((IQueryable<T>)Enum).OrderByDescending(sortfunc);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending) Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(_sortfunc);
                    else Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(_sortfunc);

                }
                else
                {
                    if (Ascending) Enum = Enum.OrderBy(_sortfunc);
                    else Enum = Enum.OrderByDescending(_sortfunc);
                }
            }

			public override void Append<T>(ParameterExpression p, Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = this;
				
				bool Ascending = Asc == null ? this.Ascending : Asc.Value;

				this.Provider.p = p;
				Expression<Func<T, int>> sortfunc = Expression.Lambda(Expression.PropertyOrField(cac, "TagId"), new ParameterExpression[]{p}) as Expression<Func<T, int>>;

				Func<T, int> _sortfunc = sortfunc.Compile();

				if (Enum is IOrderedQueryable<T>)
				{
					if (Ascending) Enum = ((IOrderedQueryable<T>)Enum).ThenBy(sortfunc);
					else Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(sortfunc);
				}
				else if (Enum is IQueryable<T>)
				{
					if (Ascending) Enum = ((IQueryable<T>)Enum).OrderBy(sortfunc);
					else Enum = ((IQueryable<T>)Enum).OrderByDescending(sortfunc);
				}
				else if (Enum is IOrderedEnumerable<T>)
				{
					if (Ascending) Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(_sortfunc);
					else Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(_sortfunc);
				}
				else
				{
					if (Ascending) Enum = Enum.OrderBy(_sortfunc);
					else Enum = Enum.OrderByDescending(_sortfunc);
				}
			}

			/// <summary>
			/// Writes the TagId ORDER BY term, qualified by the table or by the current join path
			/// as PostIdSort does.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{ 
				string sep = sqlexpr.OrderExpr.Length>0?", ":"" ;

                if(!sqlexpr.PathAppended) { 
				    sqlexpr.OrderExpr.Append(sep + rspecs.mapSchema("dbo") + rspecs._elq + "PostTags" + rspecs._erq + "." + rspecs._elq + "TagId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC") ); 
                }
                else {
                    sqlexpr.OrderExpr.Append(sep + sqlexpr.CurrentPath + rspecs._elq + "TagId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC") ); 
                }
			}

			/// <summary>
			/// Further choices after TagId are PostId, PostRef and TagRef, with the same extra
			/// current-table option when inside a reference chain.
			/// </summary>
			protected override void loadOptions ()
			{
				List<SortNode> options = new List<SortNode>{new PostIdSort(false, false, false, false)};

				options.Add(new PostRefSort(false, false, false));
				options.Add(new TagRefSort(false, false, false));

				if (!this.IsTopChain) { 
					foreach (var nd in options)
					{
						nd.IsTopChain = false;
					}

					if (PrevBy != null) { 
						foreach (var omom2 in PrevBy.ThenBys)
						{
							if (omom2 is CurrTableSortBase)
							{
								options.Add(omom2);
								break;
							}
						}
					}
				}
				this._thenBys = options.ToArray();
			}
		}

		/// <summary>
		/// Entity-reference node that sorts by a member of the referenced Post. It adds no key of
		/// its own: it builds the access expression and hands it to Next.
		/// </summary>
		public class PostRefSort : SortNode 
		{
			protected PostRepoBase set;
			private SortNode _next = null;
	
			public PostRefSort() {
                IsEntityAccess = true;
				IsTopChain = false;
			}

			public PostRefSort (bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
				IsEntityAccess = true;
				IsItemNamed = isnamed;
				IsTopChain = false;
			}

			public override SortNode CreateNode()
			{
				return new PostRefSort();
			}

            /// <summary>
            /// The copy also gets the set field, which the base copy does not set.
            /// </summary>
            public override SortNode CreateCopy()
            {
				SortNode _new = base.CreateCopy();
				(_new as PostRefSort).set = set;
				return _new;
            }
			
			public override string Name 
			{
                get {return "PostRef"; }
			}

			public override string Property 
			{
				get {return "PostRef"; }
			}

			public override SortNode Next {
				get { return _next; }
				set { _next = value; }
			}

			/// <summary>
			/// Append leaves next null when Next is null, so it is checked before the chain is
			/// followed.
			/// </summary>
			public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
			{      
				SortNode nextOne;
				Append(ref Enum, out nextOne, out Suc);

				if (nextOne != null && nextOne.CurrThenBy != null) { 
					if (Suc) nextOne.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}			
			}

			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{ 
				Append(ref Enum, null, out next, out Suc);
			}

			/// <summary>
			/// With no Next nothing is ordered, and the call reports success with next null.
			/// Otherwise the access expression becomes p.PostRef, or Accessor.PostRef when an
			/// accessor exists. It is given to Next's provider, and Next orders by its member of
			/// that Post, for example d.PostRef.Id for a node on Id.
			/// </summary>
			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = null;

				if (Next != null) {

	                Expression cac;
	                ParameterExpression p;
					if (this.Provider.p == null) { 
						p = Expression.Parameter(typeof(T), "d");
					}
					else p = this.Provider.p;

					if (this.Provider.Accessor == null) { 
						cac = Expression.PropertyOrField(p, "PostRef");
					}
					else { 
						cac = Expression.PropertyOrField(this.Provider.Accessor, "PostRef");
					} 
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;
					Next.Append (p, cac, ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// Used when this node is itself reached through an earlier reference: an incoming d.X
			/// becomes d.X.PostRef before Next is called.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = null;

				if (Next != null) {
					this.Provider.p = p;
					this.Provider.Accessor = cac;

					cac = Expression.PropertyOrField(cac, "PostRef");
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;

					Next.Append (p, cac, ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// Joins Posts.Id to PostTags.PostId for the SQL query. An existing PostRef join at the
			/// same level is reused by MemberRef, so repeated uses add one join. At the root level
			/// the join is a root. Otherwise it becomes a child of the current join, linked back
			/// through ParentRef.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
                SetRefInfo newRef;
				if (joins.CurrentRef == null)
				{
					newRef = joins.RefRoots.Where(d => (d.MemberRef == "PostRef") ).SingleOrDefault();

					if (newRef == null) { 
						newRef = new SetRefInfo();
						newRef.JointSetPath_ =  rspecs.mapSchema("dbo");
						newRef.JointSetName_ = "Posts";
						newRef.JointKeys_ = new string[] {"Id"};

						newRef.CurrSetPath_ = rspecs.mapSchema("dbo");
       					 newRef.CurrSetName_ = "PostTags";
						newRef.CurrKeys_ = new string[] {"PostId"};
						newRef.MemberRef = "PostRef";

						joins.RefRoots.Add(newRef);                  
					}
				}
				else {

					newRef = joins.CurrentRef.ChildRefs.Where(d => (d.MemberRef == "PostRef") ).SingleOrDefault();

					if (newRef == null) { 
						newRef = new SetRefInfo();

						newRef.JointSetPath_ =  rspecs.mapSchema("dbo");
						newRef.JointSetName_ = "Posts";
						newRef.JointKeys_ = new string[] {"Id"};

						newRef.CurrSetPath_ = rspecs.mapSchema("dbo");
  						 newRef.CurrSetName_ = "PostTags";
						newRef.CurrKeys_ = new string[] {"PostId"};
						newRef.MemberRef = "PostRef";
						joins.CurrentRef.ChildRefs.Add(newRef);
						newRef.ParentRef = joins.CurrentRef;
					}
				}

				// Later column nodes must name the joined table, so the current join and its path,
				// built with "_" and ending in ".", are recorded and PathAppended is set.
				joins.CurrentRef = newRef;
				sqlexpr.CurrentPath = newRef.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
			}

			/// <summary>
			/// The choices after PostRef are the root sort nodes of the Post repository, marked off
			/// the top chain.
			/// </summary>
			protected override void loadOptions ()
			{	
				
				List<SortToken> keys= PostRepoBase.GetSortOptions(true);
				List<SortNode> options = new List<SortNode>();

				foreach (SortToken key in keys)
				{
					options.Add(key.Node);
                    key.Node.IsTopChain = false;
				}
				this._thenBys = options.ToArray();
			}
		}

		/// <summary>
		/// Entity-reference node that sorts by a member of the referenced Tag, passing the access
		/// expression to Next as PostRefSort does.
		/// </summary>
		public class TagRefSort : SortNode 
		{
			protected TagRepoBase set;
			private SortNode _next = null;
	
			public TagRefSort() {
                IsEntityAccess = true;
				IsTopChain = false;
			}

			public TagRefSort (bool nullable, bool wrapped, bool isnamed)
			{
				IsNullable = nullable; 
				IsNullWrapped = wrapped;
				IsEntityAccess = true;
				IsItemNamed = isnamed;
				IsTopChain = false;
			}

			public override SortNode CreateNode()
			{
				return new TagRefSort();
			}

            /// <summary>
            /// The copy also receives the set field.
            /// </summary>
            public override SortNode CreateCopy()
            {
				SortNode _new = base.CreateCopy();
				(_new as TagRefSort).set = set;
				return _new;
            }
			
			public override string Name 
			{
                get {return "TagRef"; }
			}

			public override string Property 
			{
				get {return "TagRef"; }
			}

			public override SortNode Next {
				get { return _next; }
				set { _next = value; }
			}

			/// <summary>
			/// next is null when Next is missing, so the chain is followed only when present.
			/// </summary>
			public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
			{      
				SortNode nextOne;
				Append(ref Enum, out nextOne, out Suc);

				if (nextOne != null && nextOne.CurrThenBy != null) { 
					if (Suc) nextOne.CurrThenBy.UpdateQuery(ref Enum, out Suc);
				}			
			}

			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{ 
				Append(ref Enum, null, out next, out Suc);
			}

			/// <summary>
			/// Builds p.TagRef, or Accessor.TagRef when an accessor exists, and has Next order by
			/// its member of the Tag. Without Next nothing happens and success is reported.
			/// </summary>
			public override void Append<T>(ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = null;

				if (Next != null) {

	                Expression cac;
	                ParameterExpression p;
					if (this.Provider.p == null) { 
						p = Expression.Parameter(typeof(T), "d");
					}
					else p = this.Provider.p;

					if (this.Provider.Accessor == null) { 
						cac = Expression.PropertyOrField(p, "TagRef");
					}
					else { 
						cac = Expression.PropertyOrField(this.Provider.Accessor, "TagRef");
					} 
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;
					Next.Append (p, cac, ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// An incoming accessor d.X is extended to d.X.TagRef before Next is called.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{ 
				Suc = true;
				next = null;

				if (Next != null) {
					this.Provider.p = p;
					this.Provider.Accessor = cac;

					cac = Expression.PropertyOrField(cac, "TagRef");
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;

					Next.Append (p, cac, ref Enum, Asc, out next, out Suc);
				}
			}

			/// <summary>
			/// Joins Tags.Id to PostTags.TagId, reusing a TagRef join already present at the same
			/// level. It then records the join as current, so following columns use its path.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
                SetRefInfo newRef;
				if (joins.CurrentRef == null)
				{
					newRef = joins.RefRoots.Where(d => (d.MemberRef == "TagRef") ).SingleOrDefault();

					if (newRef == null) { 
						newRef = new SetRefInfo();
						newRef.JointSetPath_ =  rspecs.mapSchema("dbo");
						newRef.JointSetName_ = "Tags";
						newRef.JointKeys_ = new string[] {"Id"};

						newRef.CurrSetPath_ = rspecs.mapSchema("dbo");
       					 newRef.CurrSetName_ = "PostTags";
						newRef.CurrKeys_ = new string[] {"TagId"};
						newRef.MemberRef = "TagRef";

						joins.RefRoots.Add(newRef);                  
					}
				}
				else {

					newRef = joins.CurrentRef.ChildRefs.Where(d => (d.MemberRef == "TagRef") ).SingleOrDefault();

					if (newRef == null) { 
						newRef = new SetRefInfo();

						newRef.JointSetPath_ =  rspecs.mapSchema("dbo");
						newRef.JointSetName_ = "Tags";
						newRef.JointKeys_ = new string[] {"Id"};

						newRef.CurrSetPath_ = rspecs.mapSchema("dbo");
  						 newRef.CurrSetName_ = "PostTags";
						newRef.CurrKeys_ = new string[] {"TagId"};
						newRef.MemberRef = "TagRef";
						joins.CurrentRef.ChildRefs.Add(newRef);
						newRef.ParentRef = joins.CurrentRef;
					}
				}

				joins.CurrentRef = newRef;
				sqlexpr.CurrentPath = newRef.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
			}

			/// <summary>
			/// The choices after TagRef are the root sort nodes of the Tag repository, marked off
			/// the top chain.
			/// </summary>
			protected override void loadOptions ()
			{	
				
				List<SortToken> keys= TagRepoBase.GetSortOptions(true);
				List<SortNode> options = new List<SortNode>();

				foreach (SortToken key in keys)
				{
					options.Add(key.Node);
                    key.Node.IsTopChain = false;
				}
				this._thenBys = options.ToArray();
			}
		}
	}
}
