/*
 * Defines the filter node for post history types in the filter expression language. The
 * constructor records which leads can start a predicate: Id, Name, a PostHistory. hop into related
 * history rows, and, at top level, brackets and negation. Options decides which of these lists the
 * parser is offered. GetFilter creates the nested PostHistory filter the first time it is asked
 * for. Once that nested filter exists, ChainTrans turns it into a LINQ Any call over the related
 * rows and SqlChainTrans registers a join and emits SQL through it. Without it, both methods defer
 * to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
namespace GarreLix.RDB.Data.StackExchange
{
	public class PostHistoryTypeFilter : FilterExpr
	{

		/// <summary>
		/// Nested filter for the related PostHistory rows. It stays null until GetFilter receives
		/// the PostHistory. lead, and being non-null is what switches ChainTrans and SqlChainTrans
		/// onto the member-access path.
		/// </summary>
		private PostHistoryFilter __PostHistory;
		/// <summary>
		/// Leads offered when this node starts a fresh predicate. The list is built once in the
		/// constructor and never changed afterwards in this class.
		/// </summary>
		private List<PredicateMap> _options;
		
		protected Type EntityType;

		/// <summary>
		/// The default constructor makes a top-level node, so the bracket and negation leads are
		/// included.
		/// </summary>
		public PostHistoryTypeFilter() : this(false)
		{
		}
		/// <summary>
		/// When MemberOpts is true, the node sits behind a member access, as GetFilter does for
		/// PostHistory. nodes. The bracket and negation leads are then left out of both lists, and
		/// MemberAccess records the mode at the end.
		/// </summary>
		public PostHistoryTypeFilter(Boolean MemberOpts) : base()
		{
			_options = new List<PredicateMap>();
			#region predicate-def-map
			EntityType = typeof(PostHistoryType);
			PredicateMap predmap;
			#region for basic filter lead Id = (?)
			// Id text is turned into a value by Byte.Parse, so non-numeric text or numbers outside
			// 0 to 255 throw from this delegate.
			NumericPredicate Idfilter = new NumericPredicate("dbo", "PostHistoryTypes", typeof(PostHistoryType), typeof(Byte),"Id", "Id", 
			false, false, 
			delegate(String v) { return Byte.Parse(v); }
			);
			Idfilter.Parent_ = this;
			predmap = new PredicateMap("dbo", "PostHistoryTypes", "Id", "Id", Idfilter);
			_options.Add(predmap);

			#endregion
			#region for literal comparation filter lead Name = (?)
			// Name accepts one of a fixed list of names. Comparison on the value is delegated to
			// the StringPredicate set as ValueFilter, which is typed as String and mapped to the
			// NVarChar column type.
			DiscreteValuePredicate<String> Namefilter = new DiscreteValuePredicate<String>("dbo", "PostHistoryTypes", typeof(PostHistoryType), typeof(String),"Name", "Name", 
			false, false, 
			new String [] {"Initial Title","Initial Body","Initial Tags","Edit Title","Edit Body","Edit Tags","Rollback Title","Rollback Body","Rollback Tags","Post Closed","Post Reopened","Post Deleted","Post Undeleted","Post Locked","Post Unlocked","Community Owned","Post Migrated","Question Merged","Question Protected","Question Unprotected","Post Disassociated","Question Unmerged","Suggested Edit Applied","Post Tweeted","Discussion moved to chat","Post Notice Added","Post Notice Removed","Post Migrated Away","Post Migrated Here","Post Merge Source","Post Merge Destination"}
			, true);
			Namefilter.ValueFilter = new StringPredicate("dbo", "PostHistoryTypes", typeof(PostHistoryType), typeof(String),"Name", "Name", 
			false, false 
			);
			(Namefilter.ValueFilter as StringPredicate).xType_ = "String";
			(Namefilter.ValueFilter as StringPredicate).dbType_ = "NVarChar";
			Namefilter.Parent_ = this;
			predmap = new PredicateMap("dbo", "PostHistoryTypes", "Name", "Name", Namefilter);
			_options.Add(predmap);

			#endregion
			#region for parent access lead PostHistory. = (?)
			// The PostHistory. lead carries no predicate of its own. IsParentAccess and GetFilter
			// recognise it and hand further parsing to the nested filter.
			predmap = new PredicateMap("dbo", "PostHistoryTypes", "PostHistoryDot", "PostHistory.", null);
			_options.Add(predmap);
			#endregion

			#region bracket expr lead ( = (...)
			// Brackets and negation are only added for a top-level node and are skipped when the
			// node is built for member access.
			if(!MemberOpts){
				predmap = new PredicateMap("dbo", "PostHistoryTypes", "", "(", null);
				predmap.Description = "Sub-expression";
				_options.Add(predmap);
			}
			#endregion
			#region negation op lead !
			if(!MemberOpts){
				predmap = new PredicateMap("dbo", "PostHistoryTypes", "", "!", null);
				predmap.Description = "Not";
				_options.Add(predmap);
			}
			#endregion
			#endregion
			
			#region alternative-options
			// Options returns this list when childUop is set, or when Uop is set outside a group.
			// In that position only the bracket lead is offered, and under MemberOpts the list is
			// empty.
			_alterOptions = new List<PredicateMap>();
			#region bracket expr lead ( = (...)
			if(!MemberOpts){
				predmap = new PredicateMap("dbo", "PostHistoryTypes", "", "(", null);
				predmap.Description = "Sub-expression";
				_alterOptions.Add(predmap);
			}
			#endregion
			#endregion

			MemberAccess = MemberOpts;

		}
		#region protected-stuff
		protected PostHistoryFilter _PostHistory {
			get { return __PostHistory; }
			set { 	
				__PostHistory = value;
			}
		}

        #endregion
		/// <summary>
		/// The copy keeps EOF but not the nested PostHistory filter, and it is always built as a
		/// top-level node.
		/// </summary>
		public override IExpressionNode CreateNew()
        {
            return new PostHistoryTypeFilter(){EOF = this.EOF};
        }
        public override FilterExpr CreateNew(Boolean host)
        {
            return new PostHistoryTypeFilter(){IsHost = host, EOF = this.EOF};
        }

		/// <summary>
		/// For example, with childUop set the parser sees only "(", while with neither childUop nor
		/// Uop set it sees the full _options list.
		/// </summary>
		public override List<PredicateMap> Options {
			get {
				if (childUop != null || (Uop != null && !IsGroup))
				{
					return _alterOptions;
				} 
				return _options;
			}
		}

		/// <summary>
		/// This is an exact, case-sensitive match, so only the literal "PostHistory." counts as
		/// parent access.
		/// </summary>
		public override Boolean IsParentAccess(String Lead) {
			switch(Lead)
			{
				case "PostHistory.":
					return true;
			}
			return false;
		}

        /// <summary>
        /// Repeated PostHistory. leads reuse the same nested filter instance, and OutterExpr links
        /// that filter back to this node. Any other lead returns null.
        /// </summary>
        public override IExpressionNode GetFilter(String Lead)
        {
			switch (Lead)
			{
				case "PostHistory.":
					if (_PostHistory == null)
                    {
                        _PostHistory = new PostHistoryFilter(true);
                        _PostHistory.OutterExpr = this;
                    }
					return _PostHistory;
			}
			return null;
        }

		/// <summary>
		/// d is the entity expression. When p is given, its PostHistoryEnum member replaces
		/// d.PostHistoryEnum as the collection that Any runs over.
		/// </summary>
		public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
		{
			if(_PostHistory != null)
			{
				if(p != null)
				{
					p =Expression.PropertyOrField(p, "PostHistoryEnum");
				}
				var ptrs = Expression.PropertyOrField(d, "PostHistoryEnum");
				// The check is by interface name. When the collection implements the non-generic
				// IQueryable, Queryable.Any is used so the predicate stays an expression tree;
				// otherwise Enumerable.Any is used.
				Boolean iQ = ptrs.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();

				// The nested filter is built against its own parameter x, which then becomes the
				// parameter of the lambda passed to Any.
				var pltpobj = Expression.Parameter(typeof(PostHistory), "x");
				string strexpr2;
				var subexpr = _PostHistory.Output(pltpobj, null, translatestr, out strexpr2);

				var pltp2 = Expression.Lambda<Func<PostHistory, bool>>(subexpr, new[] { pltpobj });
				var ptrsall = p == null ? ptrs : p;

				// call Any(...)
				MethodInfo[] emmis;
				var anymi = null as MethodInfo;
				if(!iQ){
					emmis = typeof(Enumerable).GetMethods();
					// Reflection picks the two-argument generic Any whose parameters are
					// IEnumerable<> and Func<,>, which excludes the one-argument overload. Single
					// throws if no method or more than one method matches.
					anymi = emmis.Where(m => 
						m.Name == "Any" && 
						m.GetParameters().Length == 2 && 
						m.IsGenericMethod &&
                            m.GetParameters()[0].ParameterType.IsGenericType &&
                            m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)
						).Single();
					anymi = anymi.MakeGenericMethod(typeof(PostHistory));
					} else {

					// This branch selects the Queryable overload whose second parameter is an
					// Expression<> rather than a delegate.
					emmis = typeof(Queryable).GetMethods();
					anymi = emmis.Where(m => 
						m.Name == "Any" && 
						m.GetParameters().Length == 2 && 
						m.IsGenericMethod &&
                            m.GetParameters()[0].ParameterType.IsGenericType &&
                            m.GetParameters()[1].ParameterType.IsGenericType &&
                        m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) &&
                        m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(System.Linq.Expressions.Expression<>)
						).Single();
					
					anymi = anymi.MakeGenericMethod(typeof(PostHistory), typeof(Func<PostHistory, bool>));
					}

				// Any is static, hence the null instance. The result is a bool expression shaped
				// like d.PostHistoryEnum.Any(x => ...).
				var callany = Expression.Call(null, anymi, new Expression[] {ptrsall, pltp2});
				// The text form is built only when translatestr is true, from the translated
				// member name and the nested filter's own text; otherwise it is empty.
				strexpr = translatestr ? String.Format(GarreLix.RDB.Data.StackExchange.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistory", null), strexpr2) : "";
				return callany;
			}
			return base.ChainTrans(d, p, translatestr, out strexpr);
		}

        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, Object entity, Boolean translatestr, out string expr)
        {
			// This path emits SQL for the nested filter through a join from PostHistoryTypes.Id to
			// PostHistory.PostHistoryTypeId.
			if(_PostHistory != null)
			{
				joins.UniqueRequired = true;
				var postHistoryTypeRepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryTypeRepo();
				
				// Any loaded PostHistorys collection on the entity is set to null before the
				// nested filter is translated.
				var postHistoryType = entity as PostHistoryType;
				if(postHistoryType != null)
				{ postHistoryType.PostHistorys = null; }
				SetRefInfo refInfo;
				// At the root, the join reference lives in RefRoots; inside another join it
				// becomes a child of CurrentRef. Looking it up by the _PostHistory_ tag means a
				// second PostHistory. access at the same level reuses the existing join instead of
				// adding a new one.
				if(joins.CurrentRef == null)
				{
                    refInfo = joins.RefRoots.Where(d => d.MemberRef == "_PostHistory_").SingleOrDefault();
                    if (refInfo == null)
					{
						// not yet build a member reference
						refInfo = new SetRefInfo();
						refInfo.JointSetPath_ = rspecs.mapSchema("dbo");
						refInfo.JointSetName_ = "PostHistory";
						refInfo.JointKeys_ = new String[]{"PostHistoryTypeId"};
						refInfo.CurrSetPath_ = rspecs.mapSchema("dbo");
						refInfo.CurrSetName_ = "PostHistoryTypes";
						refInfo.CurrKeys_ = new String[]{"Id"};
						refInfo.MemberRef = "_PostHistory_";
						joins.RefRoots.Add(refInfo);
					}
				} else {
                    refInfo = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostHistory_").SingleOrDefault();
                    if (refInfo == null)
                    {
                        // not yet build a member reference
                        refInfo = new SetRefInfo();
                        refInfo.JointSetPath_ = rspecs.mapSchema("dbo");
                        refInfo.JointSetName_ = "PostHistory";
                        refInfo.JointKeys_ = new String[] { "PostHistoryTypeId" };
                        refInfo.CurrSetPath_ = rspecs.mapSchema("dbo");
                        refInfo.CurrSetName_ = "PostHistoryTypes";
                        refInfo.CurrKeys_ = new String[] { "Id" };
                        refInfo.MemberRef = "_PostHistory_";
                        joins.CurrentRef.ChildRefs.Add(refInfo);
						refInfo.ParentRef = joins.CurrentRef;
					}
				}
				// CurrentRef points at this join only while the nested filter writes its SQL and
				// is restored afterwards. Without the restore, later predicates at this level
				// would resolve against the PostHistory join.
				var rootRef = joins.CurrentRef;
				joins.CurrentRef = refInfo;
				refInfo.SetRef = postHistoryTypeRepo;

				// Column references written by the nested filter are prefixed with this
				// reference's path.
				sqlexpr.CurrentPath = refInfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string subexpr;
				this._PostHistory.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out subexpr);
				expr = translatestr ? String.Format(GarreLix.RDB.Data.StackExchange.Resources.StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostHistory", null), subexpr) : "";
				joins.CurrentRef = rootRef;
			}
			else {
				base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
			}
        }
	}
}
