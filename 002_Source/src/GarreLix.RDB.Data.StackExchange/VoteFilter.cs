/*
 * Builds the filter node for Vote rows. The constructor registers a PredicateMap for each column,
 * plus dotted leads ("PostRef.", "UserRef.", "VoteTypeRef.") that step into a nested filter for
 * the related entity. Top-level filters also get "(" and "!" entries. GetFilter creates each
 * nested filter lazily on first use. Once a nested filter exists, ChainTrans and SqlChainTrans
 * route through it, producing either a LINQ condition or a SQL join for the related row. PostRef
 * is checked first, then UserRef, then VoteTypeRef, and only the first one set is used. With none
 * set, the base class handles the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Holds two option lists: _options for normal parsing and _alterOptions, which Options returns
	/// while a unary operator is pending.
	/// </summary>
	public class VoteFilter: FilterExpr
	{
		/// <summary>
		/// A top-level filter is built with MemberOpts false, so it gets the "(" and "!" entries.
		/// </summary>
		public VoteFilter()
			: this(false)
		{        
		}
	
		/// <summary>
		/// MemberOpts is true when this filter is nested under another filter's dotted lead, as in
		/// VoteTypeFilter.GetFilter. In that case "(" and "!" are left out and _alterOptions stays
		/// empty.
		/// </summary>
		public VoteFilter(bool MemberOpts)
			: base()
		{
			this._options = new List<PredicateMap>();
			EntityType = typeof(Vote);

			PredicateMap p;
// int.Parse throws on text like "abc" or on values above int.MaxValue, so an Id filter only
// accepts whole numbers in int range.
p = new PredicateMap("dbo","Votes","Id","Id",new NumericPredicate("dbo","Votes",typeof(Vote), typeof(int),"Id", "Id", false, false, new ValueParser((string v)=>{ return (object)(int.Parse(v));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

p = new PredicateMap("dbo","Votes","PostId","PostId",new NumericPredicate("dbo","Votes",typeof(Vote), typeof(int),"PostId", "PostId", false, false, new ValueParser((string v)=>{ return (object)(int.Parse(v));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

// VoteTypeId is a byte column. "200" parses, but "300" makes byte.Parse throw an
// OverflowException.
p = new PredicateMap("dbo","Votes","VoteTypeId","VoteTypeId",new NumericPredicate("dbo","Votes",typeof(Vote), typeof(byte),"VoteTypeId", "VoteTypeId", false, false, new ValueParser((string v)=>{ return (object)(byte.Parse(v));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

// UserId is nullable, so the parser uses TryParse and never throws. "42" yields a boxed 42, while
// "" or "x" yields null.
p = new PredicateMap("dbo","Votes","UserId","UserId",new NumericPredicate("dbo","Votes",typeof(Vote), typeof(int?),"UserId", "UserId", true, true, new ValueParser((string v)=>{ int t; if(int.TryParse(v, out t)) { return (object)(t); } return (object)(default(int?));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

// CreationDate values are compared as UTC DateTime values through DateTimePredicate.
p = new PredicateMap("dbo","Votes","CreationDate","CreationDate",new DateTimePredicate("dbo","Votes",typeof(Vote), typeof(DateTime),"CreationDate", "CreationDate", false, false, DateTimeKind.Utc)
		{
			Parent_ = this,
        });
this._options.Add(p);

// BountyAmount is nullable like UserId, so unparsable text becomes null instead of an exception.
p = new PredicateMap("dbo","Votes","BountyAmount","BountyAmount",new NumericPredicate("dbo","Votes",typeof(Vote), typeof(int?),"BountyAmount", "BountyAmount", true, true, new ValueParser((string v)=>{ int t; if(int.TryParse(v, out t)) { return (object)(t); } return (object)(default(int?));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

// Entries with a null predicate only mark a lead. Their texts must match the strings in
// IsParentAccess and GetFilter, or the nested filter is never reached.
p = new PredicateMap("dbo","Votes","PostRefDot","PostRef.",null);
this._options.Add(p);

p = new PredicateMap("dbo","Votes","UserRefDot","UserRef.",null);
this._options.Add(p);

// Object-level predicate on the UserRef reference, tied to the nullable UserId key column.
p = new PredicateMap("dbo","Votes","UserRef","UserRef",new ObjectPredicate("dbo","Votes",typeof(Vote), typeof(User),"UserRef","UserRef","UserId","UserId", true, false)
		{
			Parent_ = this,
        });
this._options.Add(p);

p = new PredicateMap("dbo","Votes","VoteTypeRefDot","VoteTypeRef.",null);
this._options.Add(p);


            // Grouping and negation are offered only on a top-level filter.
            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","Votes","","(",null)
                {
                    Description = "Sub-expression",
                };
                this._options.Add(p);
            }

            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","Votes","","!",null)
                {
                    Description = "Not",
                };
                this._options.Add(p);
            }
               // special filters called upon chaining

this._alterOptions = new List<PredicateMap>();
            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","Votes","","(",null)
                {
                    Description = "Sub-expression",
                };
                this._alterOptions.Add(p);
            }

	// Stored last, after both option lists are built from the same flag.
	this.MemberAccess = MemberOpts;
       }


		#region Members		

		/// <summary>
		/// Stays null until GetFilter("PostRef.") creates it. Its being non-null is what makes
		/// ChainTrans and SqlChainTrans follow PostRef.
		/// </summary>
		protected PostFilter _PostRef
		{
			get { return __PostRef; }
			set { __PostRef = value; }
		}
		private PostFilter __PostRef;

		/// <summary>
		/// Set by GetFilter("UserRef."). It is checked only when _PostRef is null.
		/// </summary>
		protected UserFilter _UserRef
		{
			get { return __UserRef; }
			set { __UserRef = value; }
		}
		private UserFilter __UserRef;

		/// <summary>
		/// Set by GetFilter("VoteTypeRef."). It is used only when neither _PostRef nor _UserRef is
		/// set.
		/// </summary>
		protected VoteTypeFilter _VoteTypeRef
		{
			get { return __VoteTypeRef; }
			set { __VoteTypeRef = value; }
		}
		private VoteTypeFilter __VoteTypeRef;



		#endregion

		#region FilterExpr member implementations

		/// <summary>
		/// Copies only EOF. The new node is built with MemberOpts false and has no nested filters.
		/// </summary>
		public override IExpressionNode CreateNew()
		{
			return new VoteFilter { EOF = EOF };
		}

		/// <summary>
		/// Like CreateNew(), but also carries the host flag onto the new node.
		/// </summary>
		public override FilterExpr CreateNew(bool host)
		{
			return new VoteFilter { IsHost = host, EOF = EOF};
		}

        /// <summary>
        /// Returns _alterOptions when childUop is set, or when Uop is set on a node that is not a
        /// group. Otherwise it returns _options.
        /// </summary>
        public override List<PredicateMap> Options { get { if (childUop != null || (Uop != null && IsGroup == false)) return _alterOptions; return _options; } }
		
		/// <summary>
		/// True only for the three dotted leads that open a nested filter.
		/// </summary>
		public override bool IsParentAccess(string Lead)
		{
			return (Lead == "PostRef." || Lead == "UserRef." || Lead == "VoteTypeRef.");
		}

		/// <summary>
		/// Creates the nested filter once and returns the same instance on later calls. The
		/// OutterExpr back-link lets the child reach this node. An unknown lead returns null.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{
			switch (Lead)
			{
                case "PostRef.":
                    if (_PostRef == null) { _PostRef = new PostFilter(true); _PostRef.OutterExpr = this; }
                    return _PostRef;
                case "UserRef.":
                    if (_UserRef == null) { _UserRef = new UserFilter(true); _UserRef.OutterExpr = this; }
                    return _UserRef;
                case "VoteTypeRef.":
                    if (_VoteTypeRef == null) { _VoteTypeRef = new VoteTypeFilter(true); _VoteTypeRef.OutterExpr = this; }
                    return _VoteTypeRef;
			}
			return null;
		}

		/// <summary>
		/// d is the expression for the Vote being tested, and p is an optional second expression
		/// kept in step with d. Only one reference branch runs, in the order PostRef, UserRef,
		/// VoteTypeRef.
		/// </summary>
		public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
		{
            if (_PostRef != null)
            {
                // Advances p to the same member as d, so the child builds against matching paths.
                if (p != null) p = Expression.PropertyOrField(p, "PostRef");
                string sChain;
                Expression c = _PostRef.Output(Expression.PropertyOrField(d, "PostRef"), p, translatestr, out sChain);
                // When translatestr is true, wraps the child's text with the translated member
                // name via MemberAccessFmt. Otherwise the text is empty.
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), sChain) : "";
                return c;
            }
            else if (_UserRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "UserRef");
                string sChain;
                    // UserRef can be null, for example when UserId has no value. AndAlso
                    // short-circuits, so the child's member accesses are not evaluated on a null
                    // UserRef. The PostRef and VoteTypeRef branches have no such guard.
                    var j1 = Expression.NotEqual(Expression.PropertyOrField(d, "UserRef"), Expression.Constant(null));
                    Expression c = _UserRef.Output(Expression.PropertyOrField(d, "UserRef"), p, translatestr, out sChain);
                    var j2 = Expression.AndAlso(j1, c);
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef"), sChain) : "";
                return j2;
            }
            else if (_VoteTypeRef != null)
            {
                if (p != null) p = Expression.PropertyOrField(p, "VoteTypeRef");
                string sChain;
                Expression c = _VoteTypeRef.Output(Expression.PropertyOrField(d, "VoteTypeRef"), p, translatestr, out sChain);
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("VoteTypeRef"), sChain) : "";
                return c;
            }
			return base.ChainTrans(d, p, translatestr, out strexpr);
		}

        /// <summary>
        /// For the set reference, finds or creates a SetRefInfo join node and makes it current
        /// while the child writes SQL. It then restores the previous current node so later siblings
        /// join from the right place.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (this._PostRef != null)
            {
                // Set to false for this Vote-to-parent reference. VoteTypeFilter sets it to true
                // for its Votes collection.
                joins.UniqueRequired = false;
                // The cast requires CurrentDBContext to be a StackExchangeRepoBase, because the
                // repo is used right away.
                var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                var obj = entity as global::GarreLix.RDB.Data.StackExchange.Vote;
                if (obj != null)
                {
                    // Loads PostRef onto the passed entity only if it is not loaded yet, so the
                    // child ToSql gets a related Post to work with.
                    if (obj.PostRef == null) obj.PostRef = repo.LoadUpperPostRef(cntx, obj);
                }
                SetRefInfo pref;
                if (joins.CurrentRef == null)
                {
                    // Looks up an existing root join by MemberRef. SingleOrDefault throws if two
                    // nodes share it, and find-or-create keeps it unique so repeated chains reuse
                    // one join.
                    pref = joins.RefRoots.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        // Join rule: Posts.Id = Votes.PostId, with both schemas mapped through
                        // rspecs.mapSchema.
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Posts";
                            (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                            (pref.CurrKeys_) = new string[] { "PostId", };
							pref.MemberRef = "_PostRef_";
                        joins.RefRoots.Add(pref);
                    }
                }
                else
                {
                    pref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Posts";
                        (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                        (pref.CurrKeys_) = new string[] { "PostId", };
                        pref.MemberRef = "_PostRef_";
                        joins.CurrentRef.ChildRefs.Add(pref);
                        // The parent link lets GetRefPath build the full path from the root to
                        // this node.
                        pref.ParentRef = joins.CurrentRef;
                    }
                }
                // Saves the current node so it can be restored after the child finishes.
                var sv = joins.CurrentRef;
                joins.CurrentRef = pref;
                pref.SetRef = repo;
                // Child columns are qualified by this path. For a root node the path comes from
                // GetRefPath("_") with "." appended.
                sqlexpr.CurrentPath = pref.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                    string rep;
                this._PostRef.ToSql(cntx, rspecs, sqlexpr, joins, obj != null ? obj.PostRef : null, translatestr, out rep);
                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), rep) : "";
                joins.CurrentRef = sv;
                return;
            }
            if (this._UserRef != null)
            {
                joins.UniqueRequired = false;
                var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                var obj = entity as global::GarreLix.RDB.Data.StackExchange.Vote;
                if (obj != null)
                {
                    // A Vote without UserId has no user to load, so UserRef is left as it is.
                    if(obj.UserId.HasValue) 
                    {
                        if(obj.UserRef == null) obj.UserRef = repo.LoadUpperUserRef(cntx, obj);
                    }
                }
                SetRefInfo pref;
                if (joins.CurrentRef == null)
                {
                    pref = joins.RefRoots.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Users";
                            (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                            (pref.CurrKeys_) = new string[] { "UserId", };
							pref.MemberRef = "_UserRef_";
                        joins.RefRoots.Add(pref);
                    }
                }
                else
                {
                    pref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_UserRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Users";
                        (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                        (pref.CurrKeys_) = new string[] { "UserId", };
                        pref.MemberRef = "_UserRef_";
                        joins.CurrentRef.ChildRefs.Add(pref);
                        pref.ParentRef = joins.CurrentRef;
                    }
                }
                var sv = joins.CurrentRef;
                joins.CurrentRef = pref;
                pref.SetRef = repo;
                sqlexpr.CurrentPath = pref.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                    string rep;
                this._UserRef.ToSql(cntx, rspecs, sqlexpr, joins, obj != null ? obj.UserRef : null, translatestr, out rep);
                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef"), rep) : "";
                joins.CurrentRef = sv;
                return;
            }
            // Same find-or-create and save/restore pattern, joining VoteTypes.Id =
            // Votes.VoteTypeId.
            if (this._VoteTypeRef != null)
            {
                joins.UniqueRequired = false;
                var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                var obj = entity as global::GarreLix.RDB.Data.StackExchange.Vote;
                if (obj != null)
                {
                    if (obj.VoteTypeRef == null) obj.VoteTypeRef = repo.LoadUpperVoteTypeRef(cntx, obj);
                }
                SetRefInfo pref;
                if (joins.CurrentRef == null)
                {
                    pref = joins.RefRoots.Where(d => d.MemberRef == "_VoteTypeRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "VoteTypes";
                            (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                            (pref.CurrKeys_) = new string[] { "VoteTypeId", };
							pref.MemberRef = "_VoteTypeRef_";
                        joins.RefRoots.Add(pref);
                    }
                }
                else
                {
                    pref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_VoteTypeRef_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "VoteTypes";
                        (pref.JointKeys_) = new string[] { "Id", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "Votes";
                        (pref.CurrKeys_) = new string[] { "VoteTypeId", };
                        pref.MemberRef = "_VoteTypeRef_";
                        joins.CurrentRef.ChildRefs.Add(pref);
                        pref.ParentRef = joins.CurrentRef;
                    }
                }
                var sv = joins.CurrentRef;
                joins.CurrentRef = pref;
                pref.SetRef = repo;
                sqlexpr.CurrentPath = pref.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
                    string rep;
                // Passes the loaded VoteTypeRef when an entity was given, otherwise null.
                this._VoteTypeRef.ToSql(cntx, rspecs, sqlexpr, joins, obj != null ? obj.VoteTypeRef : null, translatestr, out rep);
                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("VoteTypeRef"), rep) : "";
                joins.CurrentRef = sv;
                return;
            }
            // No reference was chained, so the base class handles the call.
            base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
		#endregion


		private List<PredicateMap> _options;
		/// <summary>
		/// Set to typeof(Vote) in the constructor.
		/// </summary>
		protected Type EntityType = null;
	}
}
