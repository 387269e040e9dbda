/*
 * Builds the filter-expression node for Post records, which a token-by-token query parser fills in
 * and which can later be turned into either a LINQ predicate or a SQL WHERE fragment. The
 * constructor registers the predicates the parser may offer for this node: one per column, dotted
 * leads that step into related-entity filters, an optional full-text entry, and grouping and
 * negation entries for top-level filters. GetFilter creates the nested filter for a lead and
 * caches it. ChainTrans and SqlChainTrans then translate through that nested filter, using Any()
 * or a join node for collections. The nested TextSearcher parses a full-text clause through three
 * small state machines and resolves it against a text index provider, either inside the LINQ tree
 * or by running the search up front and inlining the resulting ids.
 */
namespace GarreLix.RDB.Data.StackExchange
{
	using System;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Collections;
	using System.Collections.Generic;
	using System.Reflection;
	
	/// <summary>
	/// Filter node whose navigation fields stay null until the parser reads the matching dotted
	/// lead. Several of them may be set, but ChainTrans and SqlChainTrans act only on the first
	/// non-null one, checked in this fixed order: UpperRef, PostTypeRef, User_LastEditorUserId,
	/// User_OwnerUserId, Comment, PostHistory, Post, PostTag, Vote.
	/// </summary>
	public class PostFilter : FilterExpr 
	{
	    /// <summary>
	    /// Nested Post filter for the parent post reached through ParentId. GetFilter creates it on
	    /// the first "UpperRef." lead.
	    /// </summary>
	    private PostFilter __UpperRef;
	    /// <summary>
	    /// Nested filter for the post type reached through PostTypeId. SqlChainTrans joins
	    /// PostTypes.Id on it.
	    /// </summary>
	    private PostTypeFilter __PostTypeRef;
	    /// <summary>
	    /// Nested User filter for the row whose Id equals this post's LastEditorUserId.
	    /// </summary>
	    private UserFilter __User_LastEditorUserId;
	    /// <summary>
	    /// Nested User filter for the row whose Id equals this post's OwnerUserId.
	    /// </summary>
	    private UserFilter __User_OwnerUserId;
	    /// <summary>
	    /// Collection navigation: comments whose PostId equals this post's Id. The LINQ form tests
	    /// them through Any() over CommentEnum.
	    /// </summary>
	    private CommentFilter __Comment;
	    private PostHistoryFilter __PostHistory;
	    /// <summary>
	    /// Nested Post filter for the child posts whose ParentId equals this post's Id. This runs
	    /// the opposite way to the UpperRef self-join.
	    /// </summary>
	    private PostFilter __Post;
	    private PostTagFilter __PostTag;
	    private VoteFilter __Vote;
	    /// <summary>
	    /// Predicate entries offered to the parser while no unary operator is pending. The
	    /// constructor fills it, and the Options getter returns it.
	    /// </summary>
	    private List<PredicateMap> _options;
	    /// <summary>
	    /// Always typeof(Post) once the constructor has run.
	    /// </summary>
	    protected Type EntityType;
	    /// <summary>
	    /// The protected wrappers add no logic of their own. GetFilter, ChainTrans and
	    /// SqlChainTrans reach the nested filters through them.
	    /// </summary>
	    protected PostFilter _UpperRef
	    {
	    	get
	    	{
	    		return this.__UpperRef;
			}
		    set
		    {
		        this.__UpperRef = value;
		    }
	    }
	    protected PostTypeFilter _PostTypeRef
	    {
	    	get
	    	{
	    		return this.__PostTypeRef;
			}
		    set
		    {
		        this.__PostTypeRef = value;
		    }
	    }
	    protected UserFilter _User_LastEditorUserId
	    {
	    	get
	    	{
	    		return this.__User_LastEditorUserId;
			}
		    set
		    {
		        this.__User_LastEditorUserId = value;
		    }
	    }
	    protected UserFilter _User_OwnerUserId
	    {
	    	get
	    	{
	    		return this.__User_OwnerUserId;
			}
		    set
		    {
		        this.__User_OwnerUserId = value;
		    }
	    }
	    protected CommentFilter _Comment
	    {
	    	get
	    	{
	    		return this.__Comment;
			}
		    set
		    {
		        this.__Comment = value;
		    }
	    }
	    protected PostHistoryFilter _PostHistory
	    {
	    	get
	    	{
	    		return this.__PostHistory;
			}
		    set
		    {
		        this.__PostHistory = value;
		    }
	    }
	    protected PostFilter _Post
	    {
	    	get
	    	{
	    		return this.__Post;
			}
		    set
		    {
		        this.__Post = value;
		    }
	    }
	    protected PostTagFilter _PostTag
	    {
	    	get
	    	{
	    		return this.__PostTag;
			}
		    set
		    {
		        this.__PostTag = value;
		    }
	    }
	    protected VoteFilter _Vote
	    {
	    	get
	    	{
	    		return this.__Vote;
			}
		    set
		    {
		        this.__Vote = value;
		    }
	    }
	

		/// <summary>
		/// A parameterless filter is a top-level filter, so the "(" sub-expression and "!" negation
		/// entries are included.
		/// </summary>
		public PostFilter(): this(false){}
		/// <summary>
		/// Field initializers run before the constructor body, so the provider already exists when
		/// the constructor tests it. Every PostFilter instance builds its own searcher, including
		/// nested ones created by GetFilter or CreateNew.
		/// </summary>
		public PostRepoBase.ITextIndexProvider TextIndexProvider = new PostLuceneSearcher();
		/// <summary>
		/// MemberOpts is true for filters reached through a dotted lead. These member-access
		/// filters omit the grouping and negation entries, and the flag is stored in MemberAccess
		/// at the end.
		/// </summary>
		public PostFilter(bool MemberOpts)
		{
			// Entries are added in a fixed sequence: columns first, then navigation leads and
			// object predicates, then text search, then "(" and "!".
			this._options = new List<PredicateMap> ();
			this.EntityType = typeof(Post);
			PredicateMap pdm;
			{
			    // Non-nullable columns parse their text with int.Parse, which throws
			    // FormatException on input such as "12x". The nullable columns below use TryParse
			    // instead.
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int),"Id","Id",false,false,(v) => int.Parse(v));
			    // Parent_ ties each predicate back to this filter node.
			    np.Parent_ = this;
			    // The map records schema "dbo", set "Posts", the property key, the display key and
			    // the predicate that handles the column.
			    pdm = new PredicateMap("dbo","Posts","Id","Id",np);
				this._options.Add(pdm);
			}
			{
			    // PostTypeId is a byte. byte.Parse throws OverflowException for "300", since a
			    // byte only holds 0 to 255.
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(byte),"PostTypeId","PostTypeId",false,false,(v) => byte.Parse(v));
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","PostTypeId","PostTypeId",np);
				this._options.Add(pdm);
			}
			{
			    // Nullable int columns swallow bad input: "abc" fails TryParse and yields null
			    // instead of an exception.
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"LastEditorUserId","LastEditorUserId",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","LastEditorUserId","LastEditorUserId",np);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"OwnerUserId","OwnerUserId",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","OwnerUserId","OwnerUserId",np);
				this._options.Add(pdm);
			}
			{
			    // ParentId is the key that SqlChainTrans joins on for both the UpperRef and the
			    // child-Post navigations.
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"ParentId","ParentId",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","ParentId","ParentId",np);
				this._options.Add(pdm);
			}
			{
			    // Every string column is tagged with xType_ "String" and dbType_ "NVarChar" so the
			    // predicate knows how to type its value.
			    StringPredicate sp = new StringPredicate("dbo","Posts",typeof(Post),typeof(string),"Body","Body",false,false);
			    sp.xType_ = "String";
			    sp.dbType_ = "NVarChar";
			    sp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","Body","Body",sp);
				this._options.Add(pdm);
			}
			{
			    StringPredicate sp = new StringPredicate("dbo","Posts",typeof(Post),typeof(string),"LastEditorDisplayName","LastEditorDisplayName",true,false);
			    sp.xType_ = "String";
			    sp.dbType_ = "NVarChar";
			    sp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","LastEditorDisplayName","LastEditorDisplayName",sp);
				this._options.Add(pdm);
			}
			{
			    StringPredicate sp = new StringPredicate("dbo","Posts",typeof(Post),typeof(string),"OwnerDisplayName","OwnerDisplayName",true,false);
			    sp.xType_ = "String";
			    sp.dbType_ = "NVarChar";
			    sp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","OwnerDisplayName","OwnerDisplayName",sp);
				this._options.Add(pdm);
			}
			{
			    StringPredicate sp = new StringPredicate("dbo","Posts",typeof(Post),typeof(string),"Tags","Tags",true,false);
			    sp.xType_ = "String";
			    sp.dbType_ = "NVarChar";
			    sp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","Tags","Tags",sp);
				this._options.Add(pdm);
			}
			{
			    StringPredicate sp = new StringPredicate("dbo","Posts",typeof(Post),typeof(string),"Title","Title",true,false);
			    sp.xType_ = "String";
			    sp.dbType_ = "NVarChar";
			    sp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","Title","Title",sp);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"AcceptedAnswerId","AcceptedAnswerId",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","AcceptedAnswerId","AcceptedAnswerId",np);
				this._options.Add(pdm);
			}
			{
			    // CreationDate is the only non-nullable DateTime column. All date predicates here
			    // use DateTimeKind.Utc.
			    DateTimePredicate dp = new DateTimePredicate("dbo","Posts",typeof(Post),typeof(DateTime),"CreationDate","CreationDate",false,false,DateTimeKind.Utc);
			    dp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","CreationDate","CreationDate",dp);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"AnswerCount","AnswerCount",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","AnswerCount","AnswerCount",np);
				this._options.Add(pdm);
			}
			{
			    // The remaining date columns are typed DateTime? and built with both trailing
			    // flags true, matching the nullable int columns.
			    DateTimePredicate dp = new DateTimePredicate("dbo","Posts",typeof(Post),typeof(DateTime?),"ClosedDate","ClosedDate",true,true,DateTimeKind.Utc);
			    dp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","ClosedDate","ClosedDate",dp);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"CommentCount","CommentCount",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","CommentCount","CommentCount",np);
				this._options.Add(pdm);
			}
			{
			    DateTimePredicate dp = new DateTimePredicate("dbo","Posts",typeof(Post),typeof(DateTime?),"CommunityOwnedDate","CommunityOwnedDate",true,true,DateTimeKind.Utc);
			    dp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","CommunityOwnedDate","CommunityOwnedDate",dp);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"FavoriteCount","FavoriteCount",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","FavoriteCount","FavoriteCount",np);
				this._options.Add(pdm);
			}
			{
			    DateTimePredicate dp = new DateTimePredicate("dbo","Posts",typeof(Post),typeof(DateTime?),"LastActivityDate","LastActivityDate",true,true,DateTimeKind.Utc);
			    dp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","LastActivityDate","LastActivityDate",dp);
				this._options.Add(pdm);
			}
			{
			    DateTimePredicate dp = new DateTimePredicate("dbo","Posts",typeof(Post),typeof(DateTime?),"LastEditDate","LastEditDate",true,true,DateTimeKind.Utc);
			    dp.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","LastEditDate","LastEditDate",dp);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"Score","Score",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","Score","Score",np);
				this._options.Add(pdm);
			}
			{
			    NumericPredicate np = new NumericPredicate("dbo","Posts",typeof(Post),typeof(int?),"ViewCount","ViewCount",true,true,(v) => { int val; if(int.TryParse(v, out val)) return val; return default(int?); });
			    np.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","ViewCount","ViewCount",np);
				this._options.Add(pdm);
			}
			// An entry with a null predicate and a display ending in "." is a navigation lead. Its
			// key ends in "Dot" so it stays distinct from the "UpperRef" object predicate added
			// next. Reading this lead hands parsing over to GetFilter("UpperRef.").
			pdm = new PredicateMap("dbo","Posts","UpperRefDot","UpperRef.", null);
			this._options.Add(pdm);
			{
			    // Registers UpperRef as an object-valued Post member linked through ParentId,
			    // alongside the dotted lead above.
			    ObjectPredicate op = new ObjectPredicate("dbo","Posts",typeof(Post),typeof(Post),"UpperRef","UpperRef","ParentId","ParentId",true,false);
			    op.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","UpperRef","UpperRef",op);
				this._options.Add(pdm);
			}
			// PostTypeRef only gets a dotted lead. No ObjectPredicate is registered for it, unlike
			// UpperRef and the two User references.
			pdm = new PredicateMap("dbo","Posts","PostTypeRefDot","PostTypeRef.", null);
			this._options.Add(pdm);
			// Both User references get a dotted lead plus an ObjectPredicate, keyed by
			// LastEditorUserId and OwnerUserId respectively.
			pdm = new PredicateMap("dbo","Posts","User_LastEditorUserIdDot","User_LastEditorUserId.", null);
			this._options.Add(pdm);
			{
			    ObjectPredicate op = new ObjectPredicate("dbo","Posts",typeof(Post),typeof(User),"User_LastEditorUserId","User_LastEditorUserId","LastEditorUserId","LastEditorUserId",true,false);
			    op.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","User_LastEditorUserId","User_LastEditorUserId",op);
				this._options.Add(pdm);
			}
			pdm = new PredicateMap("dbo","Posts","User_OwnerUserIdDot","User_OwnerUserId.", null);
			this._options.Add(pdm);
			{
			    ObjectPredicate op = new ObjectPredicate("dbo","Posts",typeof(Post),typeof(User),"User_OwnerUserId","User_OwnerUserId","OwnerUserId","OwnerUserId",true,false);
			    op.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","User_OwnerUserId","User_OwnerUserId",op);
				this._options.Add(pdm);
			}
			// The collection navigations (Comment, PostHistory, Post, PostTag, Vote) only get
			// dotted leads. Their nested filters are applied through Any() in ChainTrans and
			// through one-to-many join nodes in SqlChainTrans.
			pdm = new PredicateMap("dbo","Posts","CommentDot","Comment.", null);
			this._options.Add(pdm);
			pdm = new PredicateMap("dbo","Posts","PostHistoryDot","PostHistory.", null);
			this._options.Add(pdm);
			pdm = new PredicateMap("dbo","Posts","PostDot","Post.", null);
			this._options.Add(pdm);
			pdm = new PredicateMap("dbo","Posts","PostTagDot","PostTag.", null);
			this._options.Add(pdm);
			pdm = new PredicateMap("dbo","Posts","VoteDot","Vote.", null);
			this._options.Add(pdm);
			// The text search entry is added only when a provider is present.
			if(this.TextIndexProvider != null)
			{
			    // The searcher compares search-result ids with the Post's int Id property.
			    // "TextContent" is both its display name and its label.
			    PostFilter.TextSearcher ts = new PostFilter.TextSearcher("dbo","Posts",typeof(Post),typeof(int),"Id","TextContent","TextContent",this.TextIndexProvider);
			    ts.Parent_ = this;
			    pdm = new PredicateMap("dbo","Posts","TextContent","TextContent",ts);
			    this._options.Add(pdm);
			}
			
			// Only top-level filters offer "(" to open a sub-expression and "!" to negate. Both
			// entries have an empty property key and no predicate.
			if(!MemberOpts)
			{
				pdm = new PredicateMap("dbo","Posts","","(",null);
				pdm.Description = "Sub-expression";
				this._options.Add(pdm);
			}
			
			if(!MemberOpts)
			{
				pdm = new PredicateMap("dbo","Posts","","!",null);
				pdm.Description = "Not";
				this._options.Add(pdm);
			}
			
			// The reduced option list used while a unary operator is pending. It holds only "(" on
			// a top-level filter and is empty on a member-access filter.
			this._alterOptions = new List<PredicateMap> ();
			if(!MemberOpts)
			{
				pdm = new PredicateMap("dbo","Posts","","(",null);
				pdm.Description = "Sub-expression";
				this._alterOptions.Add(pdm);
			}
			
			// TextSearcher reads this flag on its parent to decide whether a finished clause hands
			// control to the parent or to the parent's OutterExpr.
			this.MemberAccess = MemberOpts;
		}

		/// <summary>
		/// Always makes a top-level filter (MemberOpts false) and copies only EOF. Nested
		/// navigation filters and parse state are not carried over.
		/// </summary>
		public override IExpressionNode CreateNew()
        {
            return new PostFilter(false){ EOF = this.EOF };
        }
		
		/// <summary>
		/// Same as CreateNew, but also marks the new filter as a host through IsHost.
		/// </summary>
		public override FilterExpr CreateNew(bool host)
		{
			return new PostFilter(false){ IsHost = host, EOF=this.EOF };
		}

		/// <summary>
		/// Chooses _alterOptions when a child unary operator is set, or when this node has its own
		/// Uop and is not a group. In that case only the sub-expression entry, or nothing, is
		/// offered.
		/// </summary>
		public override List<PredicateMap> Options
	    {
	        get
	        {
		        if(this.childUop != null || (this.Uop != null && !this.IsGroup))
				{
			        return _alterOptions;
				}
				
				return _options;
	        }
	    }

		/// <summary>
		/// Exact string comparison against the nine navigation leads, each with its trailing dot.
		/// For example, "UpperRef." returns true but "UpperRef" returns false.
		/// </summary>
		public override bool IsParentAccess(string Lead)
		{
			return Lead == "UpperRef." || Lead == "PostTypeRef." || Lead == "User_LastEditorUserId." 
				|| Lead == "User_OwnerUserId." || Lead == "Comment." || Lead == "PostHistory." 
				|| Lead == "Post." || Lead == "PostTag." || Lead == "Vote.";
		}

		/// <summary>
		/// Returns the nested filter for a lead, creating it once and reusing it afterwards, so
		/// repeated leads extend the same node. New nested filters are member-access filters whose
		/// OutterExpr points back here. Any other lead returns null.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{
			switch(Lead)
			{
				// The parent-post lead gets another PostFilter, so the chain can continue, for
				// example "UpperRef.UpperRef.".
				case "UpperRef.":
					if(this._UpperRef == null)
					{
					    this._UpperRef = new PostFilter(true);
						this._UpperRef.OutterExpr = this;
					}
					
					return this._UpperRef;
				case "PostTypeRef.":
					if(this._PostTypeRef == null)
					{
					    this._PostTypeRef = new PostTypeFilter(true);
						this._PostTypeRef.OutterExpr = this;
					}
					
					return this._PostTypeRef;
				case "User_LastEditorUserId.":
					if(this._User_LastEditorUserId == null)
					{
					    this._User_LastEditorUserId = new UserFilter(true);
						this._User_LastEditorUserId.OutterExpr = this;
					}
					
					return this._User_LastEditorUserId;
				case "User_OwnerUserId.":
					if(this._User_OwnerUserId == null)
					{
					    this._User_OwnerUserId = new UserFilter(true);
						this._User_OwnerUserId.OutterExpr = this;
					}
					
					return this._User_OwnerUserId;
				case "Comment.":
					if(this._Comment == null)
					{
					    this._Comment = new CommentFilter(true);
						this._Comment.OutterExpr = this;
					}
					
					return this._Comment;
				case "PostHistory.":
					if(this._PostHistory == null)
					{
					    this._PostHistory = new PostHistoryFilter(true);
						this._PostHistory.OutterExpr = this;
					}
					
					return this._PostHistory;
				// "Post." also creates a PostFilter, but it stands for child posts. SqlChainTrans
				// joins Posts.ParentId to this post's Id for it.
				case "Post.":
					if(this._Post == null)
					{
					    this._Post = new PostFilter(true);
						this._Post.OutterExpr = this;
					}
					
					return this._Post;
				case "PostTag.":
					if(this._PostTag == null)
					{
					    this._PostTag = new PostTagFilter(true);
						this._PostTag.OutterExpr = this;
					}
					
					return this._PostTag;
				case "Vote.":
					if(this._Vote == null)
					{
					    this._Vote = new VoteFilter(true);
						this._Vote.OutterExpr = this;
					}
					
					return this._Vote;
			}

			return null;
		}
		
		/// <summary>
		/// Builds the LINQ fragment for the first non-null navigation filter, with d as the current
		/// Post expression. When p is supplied, it advances along the same member and, for
		/// collections, becomes the source of Any(). strexpr returns the nested readable text
		/// wrapped in MemberAccessFmt together with the translated member name. With no navigation
		/// filter set, the base class handles the node's own predicates.
		/// </summary>
		public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
		{
			if(this._UpperRef != null)
		    {
					// Keeps p pointing at the same member as d, so a caller-supplied source
					// follows the navigation step.
					if(p != null){	p = Expression.PropertyOrField(p, "UpperRef");	}
					
		    	    // AndAlso short-circuits, so the nested predicate never runs against a null
		    	    // parent. For a post whose ParentId is null, UpperRef is null and the whole
		    	    // clause evaluates to false.
		    	    BinaryExpression be2200 = Expression.NotEqual((Expression)Expression.PropertyOrField(d,"UpperRef"), (Expression)Expression.Constant(null));
					// Output assigns strexpr through its out parameter first. The line below then
					// replaces it with the wrapped form.
					Expression nextexpr = this._UpperRef.Output((Expression)Expression.PropertyOrField(d,"UpperRef"),p,translatestr,out strexpr);
					BinaryExpression ChainExpr = Expression.AndAlso(be2200, nextexpr);
					strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("UpperRef",null),strexpr) : "";

					return ChainExpr;
		    }
			
			
			// The nested PostTypeRef output is returned directly, without the NotEqual null check
			// used for UpperRef and the User references.
			if(this._PostTypeRef != null)
		    {
					if(p != null){	p = Expression.PropertyOrField(p, "PostTypeRef");	}
					
					Expression nextexpr = this._PostTypeRef.Output((Expression)Expression.PropertyOrField(d,"PostTypeRef"),p,translatestr,out strexpr);
					strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostTypeRef",null),strexpr) : "";
					return nextexpr;
			}
			
			
			if(this._User_LastEditorUserId != null)
		    {
					if(p != null){	p = Expression.PropertyOrField(p, "User_LastEditorUserId");	}
					
		    	    // Same null guard as for UpperRef: a post with no last editor makes the clause
		    	    // false instead of evaluating the nested User predicate.
		    	    BinaryExpression be2203 = Expression.NotEqual((Expression)Expression.PropertyOrField(d,"User_LastEditorUserId"), (Expression)Expression.Constant(null));
					Expression nextexpr = this._User_LastEditorUserId.Output((Expression)Expression.PropertyOrField(d,"User_LastEditorUserId"),p,translatestr,out strexpr);
					BinaryExpression ChainExpr = Expression.AndAlso(be2203, nextexpr);
					strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("User_LastEditorUserId",null),strexpr) : "";

					return ChainExpr;
		    }
			
			
			if(this._User_OwnerUserId != null)
		    {
					if(p != null){	p = Expression.PropertyOrField(p, "User_OwnerUserId");	}
					
		    	    // The owner reference is guarded the same way, keyed on the User_OwnerUserId
		    	    // member.
		    	    BinaryExpression be2206 = Expression.NotEqual((Expression)Expression.PropertyOrField(d,"User_OwnerUserId"), (Expression)Expression.Constant(null));
					Expression nextexpr = this._User_OwnerUserId.Output((Expression)Expression.PropertyOrField(d,"User_OwnerUserId"),p,translatestr,out strexpr);
					BinaryExpression ChainExpr = Expression.AndAlso(be2206, nextexpr);
					strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("User_OwnerUserId",null),strexpr) : "";

					return ChainExpr;
		    }
			
			
			// Collection members are tested with Any(x => nested predicate) over the CommentEnum
			// member of the Post.
			if(this._Comment != null)
			{
				if(p != null){	p = Expression.PropertyOrField(p,"CommentEnum");	}
				MemberExpression mbe2212 = Expression.PropertyOrField(d, "CommentEnum");
				// The interface check compares names, so it finds the non-generic IQueryable. The
				// generic IQueryable<T> is named "IQueryable`1" and would not match this test.
				bool isqr2212 = mbe2212.Type.GetInterfaces().Where((Type t) => t.Name == "IQueryable").Any();
					{
					    // The nested filter is given a fresh lambda parameter and a null p, so its
					    // predicate refers only to the comment being tested.
					    var x = Expression.Parameter(typeof(Comment), "x");
						Expression exin2212 = this._Comment.Output(x, null, translatestr, out strexpr);
						Expression<Func<Comment, bool>> exout2212 = Expression.Lambda<Func<Comment, bool>>(exin2212, new ParameterExpression[] {x});
						// A caller-supplied p replaces the member as the sequence Any() runs over.
						Expression p2212 = p == null ? (Expression)mbe2212 : (Expression)p;
						MethodInfo mi2212;
						if(!isqr2212)
						{
							// Picks the two-argument Enumerable.Any(IEnumerable<T>, Func<T,bool>)
							// overload and leaves out the one-argument Any(source). Single throws
							// if the filter matches zero or several methods.
							mi2212 = typeof(Enumerable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
							// Closes the generic method over Comment so its parameter types fit
							// the member and the lambda.
							mi2212 = mi2212.MakeGenericMethod(new Type[] {typeof(Comment)});
						}
						else
						{
							// For queryable members, picks Queryable.Any(IQueryable<T>,
							// Expression<Func<T,bool>>) so the lambda stays an expression tree.
							mi2212 = typeof(Queryable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
							mi2212 = mi2212.MakeGenericMethod(new Type[] {typeof(Comment),typeof(Func<Comment,bool>)});
						}
						// Any is static, so the instance argument is null. The sequence and the
						// lambda are passed in the overload's parameter order.
						MethodCallExpression mce2212 = Expression.Call(null, mi2212, new Expression[] { p2212, exout2212 });
						strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Comment",null),strexpr) : "";
						
						return mce2212;
					}
			}
			
			
			// PostHistory uses the same Any() pattern over the PostHistoryEnum member.
			if(this._PostHistory != null)
			{
				if(p != null){	p = Expression.PropertyOrField(p,"PostHistoryEnum");	}
				MemberExpression mbe2215 = Expression.PropertyOrField(d, "PostHistoryEnum");
				bool isqr2215 = mbe2215.Type.GetInterfaces().Where((Type t) => t.Name == "IQueryable").Any();
					{
					    var x = Expression.Parameter(typeof(PostHistory), "x");
						Expression exin2215 = this._PostHistory.Output(x, null, translatestr, out strexpr);
						Expression<Func<PostHistory, bool>> exout2215 = Expression.Lambda<Func<PostHistory, bool>>(exin2215, new ParameterExpression[] {x});
						Expression p2215 = p == null ? (Expression)mbe2215 : (Expression)p;
						MethodInfo mi2215;
						if(!isqr2215)
						{
							mi2215 = typeof(Enumerable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
							mi2215 = mi2215.MakeGenericMethod(new Type[] {typeof(PostHistory)});
						}
						else
						{
							mi2215 = typeof(Queryable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
							mi2215 = mi2215.MakeGenericMethod(new Type[] {typeof(PostHistory),typeof(Func<PostHistory,bool>)});
						}
						MethodCallExpression mce2215 = Expression.Call(null, mi2215, new Expression[] { p2215, exout2215 });
						strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostHistory",null),strexpr) : "";
						
						return mce2215;
					}
			}
			
			
			// Child posts use the same Any() pattern over PostEnum, with the nested PostFilter
			// building the inner lambda.
			if(this._Post != null)
			{
				if(p != null){	p = Expression.PropertyOrField(p,"PostEnum");	}
				MemberExpression mbe2218 = Expression.PropertyOrField(d, "PostEnum");
				bool isqr2218 = mbe2218.Type.GetInterfaces().Where((Type t) => t.Name == "IQueryable").Any();
					{
					    var x = Expression.Parameter(typeof(Post), "x");
						Expression exin2218 = this._Post.Output(x, null, translatestr, out strexpr);
						Expression<Func<Post, bool>> exout2218 = Expression.Lambda<Func<Post, bool>>(exin2218, new ParameterExpression[] {x});
						Expression p2218 = p == null ? (Expression)mbe2218 : (Expression)p;
						MethodInfo mi2218;
						if(!isqr2218)
						{
							mi2218 = typeof(Enumerable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
							mi2218 = mi2218.MakeGenericMethod(new Type[] {typeof(Post)});
						}
						else
						{
							mi2218 = typeof(Queryable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
							mi2218 = mi2218.MakeGenericMethod(new Type[] {typeof(Post),typeof(Func<Post,bool>)});
						}
						MethodCallExpression mce2218 = Expression.Call(null, mi2218, new Expression[] { p2218, exout2218 });
						strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Post",null),strexpr) : "";
						
						return mce2218;
					}
			}
			
			
			// Post tags use the same Any() pattern over PostTagEnum.
			if(this._PostTag != null)
			{
				if(p != null){	p = Expression.PropertyOrField(p,"PostTagEnum");	}
				MemberExpression mbe2221 = Expression.PropertyOrField(d, "PostTagEnum");
				bool isqr2221 = mbe2221.Type.GetInterfaces().Where((Type t) => t.Name == "IQueryable").Any();
					{
					    var x = Expression.Parameter(typeof(PostTag), "x");
						Expression exin2221 = this._PostTag.Output(x, null, translatestr, out strexpr);
						Expression<Func<PostTag, bool>> exout2221 = Expression.Lambda<Func<PostTag, bool>>(exin2221, new ParameterExpression[] {x});
						Expression p2221 = p == null ? (Expression)mbe2221 : (Expression)p;
						MethodInfo mi2221;
						if(!isqr2221)
						{
							mi2221 = typeof(Enumerable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
							mi2221 = mi2221.MakeGenericMethod(new Type[] {typeof(PostTag)});
						}
						else
						{
							mi2221 = typeof(Queryable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
							mi2221 = mi2221.MakeGenericMethod(new Type[] {typeof(PostTag),typeof(Func<PostTag,bool>)});
						}
						MethodCallExpression mce2221 = Expression.Call(null, mi2221, new Expression[] { p2221, exout2221 });
						strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostTag",null),strexpr) : "";
						
						return mce2221;
					}
			}
			
			
			// Votes use the same Any() pattern over VoteEnum.
			if(this._Vote != null)
			{
				if(p != null){	p = Expression.PropertyOrField(p,"VoteEnum");	}
				MemberExpression mbe2224 = Expression.PropertyOrField(d, "VoteEnum");
				bool isqr2224 = mbe2224.Type.GetInterfaces().Where((Type t) => t.Name == "IQueryable").Any();
					{
					    var x = Expression.Parameter(typeof(Vote), "x");
						Expression exin2224 = this._Vote.Output(x, null, translatestr, out strexpr);
						Expression<Func<Vote, bool>> exout2224 = Expression.Lambda<Func<Vote, bool>>(exin2224, new ParameterExpression[] {x});
						Expression p2224 = p == null ? (Expression)mbe2224 : (Expression)p;
						MethodInfo mi2224;
						if(!isqr2224)
						{
							mi2224 = typeof(Enumerable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
							mi2224 = mi2224.MakeGenericMethod(new Type[] {typeof(Vote)});
						}
						else
						{
							mi2224 = typeof(Queryable).GetMethods().Where((MethodInfo m) => m.Name == "Any" 
							                                                   && m.GetParameters().Length == 2 
							                                                   && m.IsGenericMethod
							                                                   && m.GetParameters()[0].ParameterType.IsGenericType
							                                                   && m.GetParameters()[1].ParameterType.IsGenericType
							                                                   && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>)
							                                                   && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
							mi2224 = mi2224.MakeGenericMethod(new Type[] {typeof(Vote),typeof(Func<Vote,bool>)});
						}
						MethodCallExpression mce2224 = Expression.Call(null, mi2224, new Expression[] { p2224, exout2224 });
						strexpr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Vote",null),strexpr) : "";
						
						return mce2224;
					}
			}
			
			
			// No navigation filter is set, so the node's own predicates are translated by the base
			// class.
			return base.ChainTrans(d,p,translatestr,out strexpr);
		}
		
		/// <summary>
		/// SQL counterpart of ChainTrans. For the first non-null navigation it finds or creates a
		/// join node in the joins tree and makes that node current. It then sets the column-path
		/// prefix, lets the nested filter write its condition, and restores the previous current
		/// node. To-one references set UniqueRequired false, collections set it true. expr receives
		/// the readable text when translatestr is true.
		/// </summary>
		public override void SqlChainTrans(CallContext cntx,IRepoSpecs rspecs,SqlQueryExpr sqlexpr,SetRefTree joins,object entity,bool translatestr,out string expr)
		{
			if(this._UpperRef != null)
		    {
		    	// UpperRef is a to-one reference, so UniqueRequired is cleared. Every collection
		    	// branch below sets it instead.
		    	joins.UniqueRequired = false;
				// The current DB context is cast with as, and the join node's SetRef is always a
				// Post repository, whichever navigation is followed.
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				//if the right entity is already loaded, no need to do further set ref
				if(exprtype != null)
				{
					// When a Post entity is supplied and its parent is not loaded yet, the parent
					// is fetched so the nested ToSql receives it. For example, a post with
					// ParentId 7 and UpperRef null gets UpperRef loaded through the repository.
					if(exprtype.ParentId != null && exprtype.UpperRef == null)
					{
						exprtype.UpperRef = t.LoadUpperUpperRef(cntx,exprtype);
					}
				}
				
				SetRefInfo nestinfo;
				// Join nodes are looked up by their MemberRef key: among the roots when no node is
				// current, otherwise among the current node's children. Repeated clauses therefore
				// reuse one node per navigation per level. SingleOrDefault throws if two nodes
				// share the key.
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_UpperRef_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// Self-join of Posts: the joined Posts.Id matches the current
						// Posts.ParentId. Schema names go through rspecs.mapSchema.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Posts";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"ParentId"};  nestinfo.MemberRef = "_UpperRef_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_UpperRef_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// Child nodes also record ParentRef, linking the node to the join it hangs
						// under.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Posts";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"ParentId"};  nestinfo.MemberRef = "_UpperRef_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				// The previous current node is saved here and restored after the nested call, so
				// sibling clauses stay anchored at this level.
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				// Nested predicates prefix their columns with this node's path, built by
				// GetRefPath("_") plus ".". PathAppended tells them (TextSearcher.ToSql, for one)
				// to use it instead of schema.table.
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				// Passes the loaded parent entity along when there is one, and null otherwise.
				_UpperRef.ToSql(cntx, rspecs, sqlexpr, joins, (exprtype != null ? exprtype.UpperRef : null), translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("UpperRef",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
		    }
			
			
			// PostTypeRef follows the same join steps as UpperRef, with its own key and target
			// set.
			if(this._PostTypeRef != null)
		    {
		    	joins.UniqueRequired = false;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				//if the right entity is already loaded, no need to do further set ref
				if(exprtype != null && exprtype.PostTypeRef == null)
				{
					exprtype.PostTypeRef = t.LoadUpperPostTypeRef(cntx,exprtype);
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_PostTypeRef_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined PostTypes.Id matches the current Posts.PostTypeId.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostTypes";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"PostTypeId"};  nestinfo.MemberRef = "_PostTypeRef_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_PostTypeRef_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostTypes";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"PostTypeId"};  nestinfo.MemberRef = "_PostTypeRef_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_PostTypeRef.ToSql(cntx, rspecs, sqlexpr, joins, (exprtype != null ? exprtype.PostTypeRef : null), translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostTypeRef",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
		    }
			
			
			if(this._User_LastEditorUserId != null)
		    {
		    	joins.UniqueRequired = false;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				//if the right entity is already loaded, no need to do further set ref
				if(exprtype != null)
				{
					// The last editor is loaded only when the post has a LastEditorUserId and the
					// reference is still empty.
					if(exprtype.LastEditorUserId != null && exprtype.User_LastEditorUserId == null)
					{
						exprtype.User_LastEditorUserId = t.LoadUpperUser_LastEditorUserId(cntx,exprtype);
					}
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_User_LastEditorUserId_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined Users.Id matches the current Posts.LastEditorUserId.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Users";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"LastEditorUserId"};  nestinfo.MemberRef = "_User_LastEditorUserId_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_User_LastEditorUserId_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Users";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"LastEditorUserId"};  nestinfo.MemberRef = "_User_LastEditorUserId_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_User_LastEditorUserId.ToSql(cntx, rspecs, sqlexpr, joins, (exprtype != null ? exprtype.User_LastEditorUserId : null), translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("User_LastEditorUserId",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
		    }
			
			
			if(this._User_OwnerUserId != null)
		    {
		    	joins.UniqueRequired = false;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				//if the right entity is already loaded, no need to do further set ref
				if(exprtype != null)
				{
					// Same loading rule for the owner: a post with no OwnerUserId is left alone.
					if(exprtype.OwnerUserId != null && exprtype.User_OwnerUserId == null)
					{
						exprtype.User_OwnerUserId = t.LoadUpperUser_OwnerUserId(cntx,exprtype);
					}
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_User_OwnerUserId_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined Users.Id matches Posts.OwnerUserId. The "_User_OwnerUserId_"
						// key keeps this join apart from the last-editor join on the same Users
						// set.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Users";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"OwnerUserId"};  nestinfo.MemberRef = "_User_OwnerUserId_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_User_OwnerUserId_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Users";  nestinfo.JointKeys_ = new string[]{"Id"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"OwnerUserId"};  nestinfo.MemberRef = "_User_OwnerUserId_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_User_OwnerUserId.ToSql(cntx, rspecs, sqlexpr, joins, (exprtype != null ? exprtype.User_OwnerUserId : null), translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("User_OwnerUserId",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
		    }
			
			
			// Collection navigations follow the same node steps, but mark UniqueRequired and pass
			// a null entity to the nested ToSql, since no single related row applies.
			if(this._Comment != null)
			{
				joins.UniqueRequired = true;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				if(exprtype != null)
				{
					// Any loaded Comments collection on the supplied entity is reset to null.
					exprtype.Comments = null;
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_Comment_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// One-to-many join: the joined Comments.PostId matches the current
						// Posts.Id.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Comments";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Comment_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_Comment_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Comments";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Comment_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_Comment.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Comment",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
			}
			
			
			if(this._PostHistory != null)
			{
				joins.UniqueRequired = true;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				if(exprtype != null)
				{
					// Any loaded PostHistorys collection on the supplied entity is reset to null.
					exprtype.PostHistorys = null;
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_PostHistory_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined PostHistory.PostId matches the current Posts.Id.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostHistory";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_PostHistory_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_PostHistory_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostHistory";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_PostHistory_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_PostHistory.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostHistory",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
			}
			
			
			if(this._Post != null)
			{
				joins.UniqueRequired = true;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				if(exprtype != null)
				{
					// Any loaded child Posts collection on the supplied entity is reset to null.
					exprtype.Posts = null;
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_Post_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined Posts.ParentId matches the current Posts.Id, which selects
						// this post's children.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Posts";  nestinfo.JointKeys_ = new string[]{"ParentId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Post_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_Post_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Posts";  nestinfo.JointKeys_ = new string[]{"ParentId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Post_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_Post.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Post",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
			}
			
			
			if(this._PostTag != null)
			{
				joins.UniqueRequired = true;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				if(exprtype != null)
				{
					// Any loaded PostTags collection on the supplied entity is reset to null.
					exprtype.PostTags = null;
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_PostTag_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined PostTags.PostId matches the current Posts.Id.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostTags";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_PostTag_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_PostTag_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "PostTags";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_PostTag_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_PostTag.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostTag",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
			}
			
			
			if(this._Vote != null)
			{
				joins.UniqueRequired = true;
				var d = cntx.CurrentDBContext as StackExchangeRepoBase;
				var t = d.CreatePostRepo();
				
				var exprtype = entity as Post;
				if(exprtype != null)
				{
					// Any loaded Votes collection on the supplied entity is reset to null.
					exprtype.Votes = null;
				}
				
				SetRefInfo nestinfo;
				if(joins.CurrentRef == null)
				{
					nestinfo = joins.RefRoots.Where((SetRefInfo r) => r.MemberRef=="_Vote_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						// The joined Votes.PostId matches the current Posts.Id.
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Votes";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Vote_"; joins.RefRoots.Add(nestinfo);
					}
				}
				else
				{
					nestinfo = joins.CurrentRef.ChildRefs.Where((SetRefInfo r) => r.MemberRef=="_Vote_").SingleOrDefault();
					if(nestinfo == null)
					{
						nestinfo = new SetRefInfo();
						nestinfo.JointSetPath_ = rspecs.mapSchema("dbo");  nestinfo.JointSetName_ = "Votes";  nestinfo.JointKeys_ = new string[]{"PostId"};  nestinfo.CurrSetPath_ = rspecs.mapSchema("dbo");  nestinfo.CurrSetName_ = "Posts";  nestinfo.CurrKeys_ = new string[]{"Id"};  nestinfo.MemberRef = "_Vote_"; joins.CurrentRef.ChildRefs.Add(nestinfo); nestinfo.ParentRef = joins.CurrentRef;
					}
				}
				
				var prevref = joins.CurrentRef;
				joins.CurrentRef = nestinfo;
				nestinfo.SetRef = t;
				sqlexpr.CurrentPath = nestinfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string nestexpr;
				_Vote.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out nestexpr);
				expr = translatestr ? string.Format(Resources.StringResources.MemberAccessFmt,LexicContext.TranslateResource("Vote",null),nestexpr) : "";
				joins.CurrentRef = prevref;
				return;
			}
			
			
			// No navigation filter is set, so the base class writes the node's own column
			// predicates.
			base.SqlChainTrans(cntx,rspecs,sqlexpr,joins,entity,translatestr,out expr);
		}
		
		/**========Plugin Section========**/
	
		public class TextSearcher : UnitPredicateBase
		{
		    /// <summary>
		    /// Source of both the keyword parser (through its Parser) and the SearchAll,
		    /// SearchFirst and SearchBlock calls.
		    /// </summary>
		    public PostRepoBase.ITextIndexProvider TextIndexProvider;
		    /// <summary>
		    /// LimitState phases: First expects a keyword operator, OP expects a limit operator,
		    /// Second expects the limit number, and Next hands over to the page-size machine.
		    /// </summary>
		    public enum BinOpStates
		    {
		        First,
		        OP,
		        Second,
		        Next
		    };
		
		    /// <summary>
		    /// PageSizeState phases: OP expects the page-size operator and Value expects its
		    /// number.
		    /// </summary>
		    public enum UOPStates
		    {
		        OP,
		        Value
		    };
		
		    /// <summary>
		    /// Created from the provider's parser once a keyword operator is read. Its Output and
		    /// ToSql produce the search query used by Output and ToSql here.
		    /// </summary>
		    private DataParserBase dtParser;
		    private BinOpStates LimitState;
		    private UOPStates PageSizeState;
		    /// <summary>
		    /// The chosen limit operator. Its OP text ("take max", "first" or "at page") selects
		    /// the search method in Output and ToSql.
		    /// </summary>
		    private OperatorBase CurrLimit;
		    private OperatorBase CurrPageSize;
		    /// <summary>
		    /// Set by Output to d's PropertyName_ member, the Post Id compared against the search
		    /// results.
		    /// </summary>
		    private MemberExpression MembExpr;
		
		    public TextSearcher() { }
		    /// <summary>
		    /// The property is the member compared against the result ids, the display name is
		    /// shown in readable text, and the name becomes DisplayLabel.
		    /// </summary>
		    public TextSearcher(string setpath, string setname, Type etype, Type mtype, string property, string displayname, string name, PostRepoBase.ITextIndexProvider searcher)
		    {
		        this.SetPath_ = setpath;
		        this.SetName_ = setname;
		        this.EntityType = etype;
		        this.MemberType = mtype;
		        this.PropertyName_ = property;
		        this.DisplayName_ = displayname;
		        this.DisplayLabel = name;
		        this.TextIndexProvider = searcher;
		    }
		
		    protected string DisplayName_ { get; set; }
		
		    /// <summary>
		    /// Copies only the construction arguments. Parse state such as the chosen operators,
		    /// values and parser starts empty in the copy.
		    /// </summary>
		    public override UnitPredicateBase Clone()
		    {
		        return new PostFilter.TextSearcher(this.SetPath_,this.SetName_,this.EntityType,this.MemberType,this.PropertyName_,this.DisplayName_,this.DisplayLabel,this.TextIndexProvider);
		    }
		
		    /// <summary>
		    /// Returns an empty searcher with no provider, property or set names.
		    /// </summary>
		    public override IExpressionNode CreateNew()
		    {
		        return new PostFilter.TextSearcher();
		    }
		
		    /// <summary>
		    /// The only operator accepted in the Op state, right after the member name.
		    /// </summary>
		    private List<OperatorBase> _ops = new List<OperatorBase> { new UniMatchesOp()
		                                                  };
		    public override List<OperatorBase> Operators
		    {
		        get { return this._ops; }
		        set { this._ops = value; }
		    }
		
		    /// <summary>
		    /// Keyword operators accepted in the First phase. A match there starts the data parser.
		    /// </summary>
		    private List<OperatorBase> _values = new List<OperatorBase> { new KeywordsOp() 
		                                                    };
		    public List<OperatorBase> ValueOptions
		    {
		        get { return this._values; }
		        set { this._values = value; }
		    }
		
		    /// <summary>
		    /// Limit operators accepted in the OP phase. Their OP text drives the later branches.
		    /// </summary>
		    private List<OperatorBase> _limits = new List<OperatorBase> { new TakeAllOp(),
		                                                  new FirstBlockOp(),
		                                                  new AtPageOp()
		                                                  };
		    public List<OperatorBase> Limits
		    {
		        get { return this._limits; }
		        set { this._limits = value; }
		    }
		
		    /// <summary>
		    /// Raw limit text, parsed with int.Parse only when the expression or SQL is built. For
		    /// "at page" it is a 1-based page number: "3" becomes block index 2.
		    /// </summary>
		    private string LimitValue = "";
		
		    /// <summary>
		    /// Raw page-size text, used only by "at page".
		    /// </summary>
		    private string SizeValue = "";
		
		    /// <summary>
		    /// The single operator accepted after an "at page" number.
		    /// </summary>
		    private List<OperatorBase> _pageSizeOps = new List<OperatorBase> { new PageSizeOp() };
		    public List<OperatorBase> PageSizeOps
		    {
		        get { return this._pageSizeOps; }
		        set { this._pageSizeOps = value; }
		    }
		
		    public override string SetPath_
		    {
		        get;
		        set;
		    }
		
		    public override string SetName_
		    {
		        get;
		        set;
		    }
		
		    public override string PropertyName_
		    {
		        get;
		        set;
		    }
		
		    public string DisplayLabel
		    {
		        get;
		        set;
		    }
		
		    /// <summary>
		    /// Always reports non-nullable, and the setter discards any value.
		    /// </summary>
		    public override bool NullableVal
		    {
		        get
		        {
		            return false;
		        }
		        set
		        {
		           
		        }
		    }
		
		    /// <summary>
		    /// Values arrive through parsing, not SetValue, so this override does nothing.
		    /// </summary>
		    public override void SetValue(object val)
		    {
		        
		    }
		
		    private OperatorBase Value;
		
		    /// <summary>
		    /// Completion matching for the token being typed. It reports candidate tokens and sets
		    /// MatchState, and changes parse state only in the Param case. While deleting an empty
		    /// token it reports success with no hits.
		    /// </summary>
		    public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
		    {
		        this.Error = "";
		        Hints = "";
		
		        if(TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
		        {
		            Hits = null;
		            return true;
		        }
		
		        switch(State)
		        {
		            case TextToken.Kind.Param:
		                // The member name belongs to the parent filter, so matching is delegated.
		                // A unique hit moves this node on to the operator.
		                bool matched = Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
		                if(matched && Hits.Count == 1)
		                {
		                    State = TextToken.Kind.Op;
		                }
		                this.MatchState = ExprMatchState.Delegated;
		                return matched;
		            case TextToken.Kind.Op:
		                string moretk;
		                // Even when the input looks finished, it is treated as still open if the
		                // text under test is in NoSepOpPrefix. That text is TokenStr when nothing
		                // follows, otherwise the remainder moretk. This keeps an operator that may
		                // continue without a separator from being cut short.
		                bool ended = LexicContext.IsInputEnded(TokenStr, out moretk);
		                if(ended)
		                {
		                    if(moretk == "")
		                    {
		                        ended = !NoSepOpPrefix.Contains(TokenStr);
		                    }
		                    else
		                    {
		                        ended = !NoSepOpPrefix.Contains(moretk);
		                    }
		                }
		                // A finished token is matched using the remainder text, and an open one
		                // using the raw token.
		                var tkstr = ended ? moretk : TokenStr;
		
		                var hitsel = from s in _ops
		                             where s.IsAMatch(tkstr,ended)
		                             select s;
		                if(hitsel.Count() == 0)
		                {
		                    Hits = null;
		                    this.MatchState = ExprMatchState.NotMatchStop;
		                    return false;
		                }
		                else
		                {
		                    Hits = new List<TextToken>();
		                    foreach(var op in hitsel)
		                    {
		                        var token = LexicContext.SeedToken.CreateNew();
		                        token.Token_ = op.OP;
		                        token.Alias = op.Alias;
		                        token.Pos = pos;
		                        token.TokenType = TextToken.Kind.Op;
		                        token.ExprNode = this;
		                        Hits.Add(token);
		                    }
		                    // Several candidates, or one candidate while deleting, leave the match
		                    // Incomplete so editing can continue. Exactly one candidate otherwise
		                    // counts as Matched.
		                    if(Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Matched;
		                    }
		                    return true;
		                }
		            case TextToken.Kind.Value:
		                // Once past the operator, matching follows LimitState in MatchValue.
		                return MatchValue(pos, TokenStr, out Hits, out Hints);
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                Hits = null;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// Completion counterpart of ParseValue, with one branch per LimitState phase. It
		    /// builds candidates from _values, _limits or a typed value, and hands the Next phase
		    /// to MatchSize.
		    /// </summary>
		    private bool MatchValue(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
		    {
		        this.Error = "";
		        Hints = "";
		
		        string moretk;
		        switch(LimitState)
		        {
		            case BinOpStates.First:
		                bool ended = LexicContext.IsInputEnded(TokenStr, out moretk);
		                if(ended)
		                {
		                    if(moretk == "")
		                    {
		                        ended = !NoSepOpPrefix.Contains(TokenStr);
		                    }
		                    else
		                    {
		                        ended = !NoSepOpPrefix.Contains(moretk);
		                    }
		                }
		                var tkstr = ended ? moretk : TokenStr;
		
		                var hitsel = from s in _values
		                             where s.IsAMatch(tkstr, ended)
		                             select s;
		                if(hitsel.Count() == 0)
		                {
		                    Hits = null;
		                    this.MatchState = ExprMatchState.NotMatchStop;
		                    return false;
		                }
		                else
		                {
		                    Hits = new List<TextToken>();
		                    foreach(var op in hitsel)
		                    {
		                        var token = LexicContext.SeedToken.CreateNew();
		                        token.Token_ = op.OP;
		                        token.Alias = op.Alias;
		                        token.Pos = pos;
		                        token.TokenType = TextToken.Kind.Op;
		                        token.ExprNode = this;
		                        Hits.Add(token);
		                    }
		                    if(Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Matched;
		                    }
		                    return true;
		                }
		            case BinOpStates.OP:
		                ended = LexicContext.IsInputEnded(TokenStr, out moretk);
		                if(ended)
		                {
		                    if(moretk == "")
		                    {
		                        ended = !NoSepOpPrefix.Contains(TokenStr);
		                    }
		                    else
		                    {
		                        ended = !NoSepOpPrefix.Contains(moretk);
		                    }
		                }
		                tkstr = ended ? moretk : TokenStr;
		
		                var opsel = from op in _limits
		                            where op.IsAMatch(tkstr, ended)
		                            select op;
		
		                if(opsel.Count() == 0)
		                {
		                    Hits = null;
		                    this.MatchState = ExprMatchState.NotMatchStop;
		                    return false;
		                }
		                else
		                {
		                    Hits = new List<TextToken>();
		                    foreach(var op in opsel)
		                    {
		                        var token = LexicContext.SeedToken.CreateNew();
		                        token.Token_ = op.OP;
		                        token.Alias = op.Alias;
		                        token.Pos = pos;
		                        token.TokenType = TextToken.Kind.Op;
		                        token.ExprNode = this;
		                        Hits.Add(token);
		                    }
		                    if(Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Matched;
		                    }
		                    return true;
		                }
		            case BinOpStates.Second:
		                Hits = new List<TextToken>();
		                int endpos;
		                string sep;
		                // A value typed after a limit operator is accepted once IsValueEnded finds
		                // its end. The token covers the text up to endpos and keeps the separator
		                // found.
		                if(this.IsValueEnded(0, TokenStr, out endpos, out sep))
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = TokenStr.Substring(0, endpos);
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    // Value tokens are attributed to the parent node, while operator
		                    // tokens name this searcher.
		                    token.ExprNode = Parent_;
		                    token.Separator = sep;
		                    Hits.Add(token);
		                    this.MatchState = ExprMatchState.Matched;
		                    return true;
		                }
		                // An unfinished value still returns true, with a numeric hint and an
		                // Incomplete state.
		                Hints = Resources.StringResources.NumValHint;
		                this.MatchState = ExprMatchState.Incomplete;
		                return true;
		            case BinOpStates.Next:
		                return MatchSize(pos, TokenStr, out Hits, out Hints);
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                Hits = null;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// Completion counterpart of ParseSize: the page-size operator first, then its number.
		    /// </summary>
		    private bool MatchSize(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
		    {
		        this.Error = "";
		        Hints = "";
		
		        switch(PageSizeState)
		        {
		            case UOPStates.OP:
		                string moretk;
		                bool ended = LexicContext.IsInputEnded(TokenStr, out moretk);
		                if(ended)
		                {
		                    if(moretk == "")
		                    {
		                        ended = !NoSepOpPrefix.Contains(TokenStr);
		                    }
		                    else
		                    {
		                        ended = !NoSepOpPrefix.Contains(moretk);
		                    }
		                }
		                var tkstr = ended ? moretk : TokenStr;
		
		                var opsel = from op in _pageSizeOps
		                            where op.IsAMatch(tkstr, ended)
		                            select op;
		
		                if(opsel.Count() == 0)
		                {
		                    Hits = null;
		                    this.MatchState = ExprMatchState.NotMatchStop;
		                    return false;
		                }
		                else
		                {
		                    Hits = new List<TextToken>();
		                    foreach(var op in opsel)
		                    {
		                        var token = LexicContext.SeedToken.CreateNew();
		                        token.Token_ = op.OP;
		                        token.Alias = op.Alias;
		                        token.Pos = pos;
		                        token.TokenType = TextToken.Kind.Op;
		                        token.ExprNode = this;
		                        Hits.Add(token);
		                    }
		                    if(Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Matched;
		                    }
		                    return true;
		                }
		            case UOPStates.Value:
		                Hits = new List<TextToken>();
		                int endpos;
		                string sep;
		                if(this.IsValueEnded(0, TokenStr, out endpos, out sep))
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = TokenStr.Substring(0, endpos);
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    token.ExprNode = Parent_;
		                    token.Separator = sep;
		                    Hits.Add(token);
		                    this.MatchState = ExprMatchState.Matched;
		                    return true;
		                }
		                Hints = Resources.StringResources.NumValHint;
		                this.MatchState = ExprMatchState.Incomplete;
		                return true;
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                Hits = null;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// Committing parse at pos: returns the tokens read, how many characters were consumed
		    /// (offset), and failPos on failure. The Param case throws because the member name is
		    /// consumed before this node takes over.
		    /// </summary>
		    public override bool ParseExpr(int pos, string InStr,TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
		    {
		        this.Error = "";
		        offset = 0;
		        failPos = -1;
		        Tokens = null;
		
		        switch(State)
		        {
		            case TextToken.Kind.Param:
		                throw new Exception("shouldn't call this branch.");
		            case TextToken.Kind.Op:
		                // Operators starting at pos are keyed by their length, so Last picks the
		                // longest. If "ab" and "a" both start at pos, "ab" wins.
		                var sortedops = new SortedDictionary<int, OperatorBase>();
		                foreach(var op in _ops)
		                {
		                    if(LexicContext.StartAt(op.OP, pos, InStr))
		                    {
		                        sortedops.Add(op.OP.Length, op);
		                    }
		                }
		                if(sortedops.Count > 0)
		                {
		                    var op = sortedops.Last();
		                    Tokens = new List<TextToken>();
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Pos = pos;
		                    token.Token_ = op.Value.OP;
		                    token.TokenType = TextToken.Kind.Op;
		                    // The callback attached to the token undoes this step: it clears
		                    // CompareOp and drops the token from Entries and the node's members.
		                    token.Attach((t) =>
		                    {
		                        CompareOp = null;
		                        Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    // Consumes the operator's length, then SkipSpace counts the whitespace
		                    // that follows.
		                    offset += op.Key;
		                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
		                    CompareOp = op.Value;
		                    // Moving to the Value state makes the next ParseExpr call go to
		                    // ParseValue.
		                    SetToken(token, this, (int)TextToken.Kind.Value, NextToken);
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else
		                {
		                    // No operator starts at pos. If the next token is a prefix of some
		                    // operator the parse is Incomplete, otherwise NotMatchStop. Both
		                    // report failPos equal to pos.
		                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
		                    var nsel = from s in _ops
		                               where s.OP.StartsWith(nexttk)
		                               select s;
		                    if(nsel.Count() == 0)
		                    {
		                        this.MatchState = ExprMatchState.NotMatchStop;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    failPos = pos;
		                    return false;
		                }
		            case TextToken.Kind.Value:
		                return ParseValue(pos, InStr, NextToken, out offset, out Tokens, out failPos);
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// Parses everything after the match operator by LimitState: the keyword operator, then
		    /// the limit operator, then the limit number. The Next phase is left to ParseSize.
		    /// </summary>
		    private bool ParseValue(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
		    {
		        this.Error = "";
		        offset = 0;
		        failPos = -1;
		        Tokens = null;
		
		        switch(LimitState)
		        {
		            case BinOpStates.First:
		                var sortedops = new SortedDictionary<int, OperatorBase>();
		                foreach(var op in _values)
		                {
		                    if(LexicContext.StartAt(op.OP, pos, InStr))
		                    {
		                        sortedops.Add(op.OP.Length, op);
		                    }
		                }
		                if(sortedops.Count > 0)
		                {
		                    var op = sortedops.Last();
		                    Tokens = new List<TextToken>();
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Pos = pos;
		                    token.Token_ = op.Value.OP;
		                    token.TokenType = TextToken.Kind.Op;
		                    token.Attach((t) =>
		                    {
		                        Value = null;
		                        State = TextToken.Kind.Op;
		                        Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    offset += op.Key;
		                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
		                    Value = op.Value;
		                    // Each keyword operator gets a fresh data parser on PropertyName_,
		                    // wired back to this node through Parent_, ExitNode and ExitState so
		                    // control returns here when the search text ends.
		                    dtParser = this.TextIndexProvider.Parser.CreateNew() as DataParserBase;
		                    dtParser.DataProperty = PropertyName_;
		                    dtParser.Parent_ = this;
		                    dtParser.ExitNode = this;
		                    dtParser.ExitState = 6;
		                    dtParser.SetToken(token, this, -1, NextToken);
		                    // After the search text, the next token is expected to be a limit
		                    // operator.
		                    LimitState = BinOpStates.OP;
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else
		                {
		                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
		                    var nsel = from s in _ops
		                               where s.OP.StartsWith(nexttk)
		                               select s;
		                    if(nsel.Count() == 0)
		                    {
		                        this.MatchState = ExprMatchState.NotMatchStop;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    failPos = pos;
		                    return false;
		                }
		            case BinOpStates.OP:
		                sortedops = new SortedDictionary<int, OperatorBase>();
		                foreach(var op in _limits)
		                {
		                    if(LexicContext.StartAt(op.OP, pos, InStr))
		                    {
		                        sortedops.Add(op.OP.Length, op);
		                    }
		                }
		                if(sortedops.Count > 0)
		                {
		                    var op = sortedops.Last();
		                    Tokens = new List<TextToken>();
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Pos = pos;
		                    token.Token_ = op.Value.OP;
		                    token.TokenType = TextToken.Kind.Op;
		                    token.Attach((t) =>
		                    {
		                        CurrLimit = null;
		                        LimitState = BinOpStates.OP;
		                        Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    offset += op.Key;
		                    CurrLimit = op.Value;
		                    // "take max" takes no number, so the clause ends here and the next
		                    // token goes to the parent. ExitState defaults to 1 when it is still
		                    // -1.
		                    if(CurrLimit.OP == "take max")
		                    {
		                        LexicContext.SkipSpace(pos, InStr, Tokens, this.BlockMode, ref offset);
		
		                        //break nest FilterExpr
		                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		                        {
		                            (Parent_ as FilterExpr).OutterExpr.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                        else
		                        {
		                            Parent_.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                    }
		                    else
		                    {
		                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
		                        SetToken(token, this, -1, NextToken);
		                        // "first" and "at page" both need a number next.
		                        LimitState = BinOpStates.Second;
		                    }
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else
		                {
		                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
		                    var nsel = from s in _ops
		                               where s.OP.StartsWith(nexttk)
		                               select s;
		                    if(nsel.Count() == 0)
		                    {
		                        this.MatchState = ExprMatchState.NotMatchStop;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    failPos = pos;
		                    return false;
		                }
		            case BinOpStates.Second:
		                Tokens = new List<TextToken>();
		                int endpos;
		                string sep;
		                // For InStr "first 10 " with pos 6, an endpos of 8 gives Substring(6, 2),
		                // which is "10".
		                if(this.IsValueEnded(pos, InStr, out endpos, out sep))
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = InStr.Substring(pos, endpos - pos);
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    token.Attach((t) =>
		                    {
		                        LimitValue = "";
		                        LimitState = BinOpStates.OP;
		                        Parent_.Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    LimitValue = token.Token_;
		                    offset += token.Token_.Length;
		                    // "first" is complete once its number is read. "at page" continues
		                    // with a page size in the Next phase.
		                    if(CurrLimit.OP == "first")
		                    {
		                        LexicContext.SkipSpace(pos, InStr, Tokens, this.BlockMode, ref offset);
		
		                        //break nest FilterExpr
		                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		                        {
		                            (Parent_ as FilterExpr).OutterExpr.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                        else
		                        {
		                            Parent_.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                    }
		                    else
		                    {
		                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
		                        SetToken(token, this, -1, NextToken);
		                        LimitState = BinOpStates.Next;
		                    }
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else if(UnitPredicateBase.EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = pos > 0 ? InStr.Substring(pos).TrimEnd(new char[] { }) : InStr.TrimEnd(new char[] { });
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    token.Attach((t) =>
		                    {
		                        LimitValue = "";
		                        LimitState = BinOpStates.OP;
		                        Parent_.Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    LimitValue = token.Token_;
		                    offset += token.Token_.Length;
		                    if(CurrLimit.OP == "first")
		                    {
		                        //break nest FilterExpr
		                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		                        {
		                            (Parent_ as FilterExpr).OutterExpr.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                        else
		                        {
		                            Parent_.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                        }
		                    }
		                    else
		                    {
		                        SetToken(token, this, -1, NextToken);
		                        LimitState = BinOpStates.Next;
		                    }
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                // Anything else stops the parse at pos.
		                failPos = pos;
		                this.MatchState = ExprMatchState.NotMatchStop;
		                return false;
		            case BinOpStates.Next:
		                return ParseSize(pos, InStr, NextToken, out offset, out Tokens, out failPos);
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// Parses the page-size operator and its number for "at page". The size number always
		    /// ends the clause.
		    /// </summary>
		    private bool ParseSize(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
		    {
		        this.Error = "";
		        offset = 0;
		        failPos = -1;
		        Tokens = null;
		
		        switch(PageSizeState)
		        {
		            case UOPStates.OP:
		                var sortedops = new SortedDictionary<int, OperatorBase>();
		                foreach(var op in _pageSizeOps)
		                {
		                    if(LexicContext.StartAt(op.OP, pos, InStr))
		                    {
		                        sortedops.Add(op.OP.Length, op);
		                    }
		                }
		                if(sortedops.Count > 0)
		                {
		                    var op = sortedops.Last();
		                    Tokens = new List<TextToken>();
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Pos = pos;
		                    token.Token_ = op.Value.OP;
		                    token.TokenType = TextToken.Kind.Op;
		                    token.Attach((t) =>
		                    {
		                        CurrPageSize = null;
		                        LimitState = BinOpStates.Second;
		                        Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    // Consumes the operator's length plus trailing spaces, then waits for
		                    // the size value.
		                    offset += op.Key;
		                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
		                    CurrPageSize = op.Value;
		                    SetToken(token, this, -1, NextToken);
		                    PageSizeState = UOPStates.Value;
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else
		                {
		                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
		                    var nsel = from s in _ops
		                               where s.OP.StartsWith(nexttk)
		                               select s;
		                    if(nsel.Count() == 0)
		                    {
		                        this.MatchState = ExprMatchState.NotMatchStop;
		                    }
		                    else
		                    {
		                        this.MatchState = ExprMatchState.Incomplete;
		                    }
		                    failPos = pos;
		                    return false;
		                }
		            case UOPStates.Value:
		                Tokens = new List<TextToken>();
		                int endpos;
		                string sep;
		                if(this.IsValueEnded(pos, InStr, out endpos, out sep))
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = InStr.Substring(pos, endpos - pos);
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    token.Attach((t) =>
		                    {
		                        SizeValue = "";
		                        PageSizeState = UOPStates.OP;
		                        Parent_.Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    SizeValue = token.Token_;
		                    offset += token.Token_.Length;
		                    // After the size, control returns to the parent, or to its outer
		                    // filter when the parent is a member-access filter, as with the other
		                    // finishing tokens.
		                    LexicContext.SkipSpace(pos, InStr, Tokens, this.BlockMode, ref offset);
		                    //break nest FilterExpr
		                    if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		                    {
		                        (Parent_ as FilterExpr).OutterExpr.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                    }
		                    else
		                    {
		                        Parent_.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                    }
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                else if(UnitPredicateBase.EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
		                {
		                    var token = LexicContext.SeedToken.CreateNew();
		                    token.Token_ = pos > 0 ? InStr.Substring(pos).TrimEnd(new char[] { }) : InStr.TrimEnd(new char[] { });
		                    token.Pos = pos;
		                    token.TokenType = TextToken.Kind.Value;
		                    token.Attach((t) =>
		                    {
		                        SizeValue = "";
		                        PageSizeState = UOPStates.OP;
		                        Parent_.Entries.Remove(t);
		                        RemoveMember(t);
		                    });
		                    Tokens.Add(token);
		                    SizeValue = token.Token_;
		                    offset += token.Token_.Length;
		                    //break nest FilterExpr
		                    if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		                    {
		                        (Parent_ as FilterExpr).OutterExpr.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                    }
		                    else
		                    {
		                        Parent_.SetToken(token, this, ExitState == -1 ? 1 : ExitState, NextToken);
		                    }
		                    this.MatchState = ExprMatchState.SuccessMatch;
		                    return true;
		                }
		                failPos = pos;
		                this.MatchState = ExprMatchState.NotMatchStop;
		                return false;
		            default:
		                this.MatchState = ExprMatchState.NotMatchStop;
		                return false;
		        }
		    }
		
		    /// <summary>
		    /// The shorter Output overloads forward to the full one, with p null and translatestr
		    /// true unless given.
		    /// </summary>
		    public override Expression Output(Expression d, out string strexpr)
		    {
		        return this.Output(d, null, true, out strexpr);
		    }
		
		    public override Expression Output(Expression d, bool translatestr, out string strexpr)
		    {
		        return this.Output(d, null, translatestr, out strexpr);
		    }
		
		    public override Expression Output(Expression d, Expression p, out string strexpr)
		    {
		        return this.Output(d, p, true, out strexpr);
		    }
		
		    /// <summary>
		    /// Builds provider.SearchX(new CallContext(), query, ...).Contains(d.Id). The
		    /// CallContext is created once while building and embedded as a constant. Contains is
		    /// looked up on the search method's return type with MemberType as the argument type.
		    /// CurrLimit must already be set by parsing.
		    /// </summary>
		    public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
		    {
		        MembExpr = Expression.PropertyOrField(d, PropertyName_);
		        var indexer = Expression.Constant(this.TextIndexProvider, typeof(PostRepoBase.ITextIndexProvider));
		        switch(CurrLimit.OP)
		        {
		            case "take max":
		                {
		                    var sinfo = typeof(PostRepoBase.ITextIndexProvider).GetMethod("SearchAll");
		                    var cinfo = sinfo.ReturnType.GetMethod("Contains", new Type[] { MemberType });
		                    var cntxt = Expression.Constant(new CallContext());
		                    // dtParser.Output returns the query expression and fills strexpr with
		                    // its readable text, which is then wrapped with the operator and
		                    // keyword formats.
		                    var caller = Expression.Call(indexer, sinfo, new Expression[] { cntxt, dtParser.Output(d, p, translatestr,out strexpr) });
		                    var chker = Expression.Call(caller, cinfo, new Expression[] { MembExpr });
		                    strexpr = translatestr ? string.Format(this.CompareOp.Format, LexicContext.TranslateResource(this.DisplayName_,null), string.Format(this.Value.Format,strexpr)) : "";
		                    return chker;
		                }
		            case "first":
		                {
		                    var sinfo = typeof(PostRepoBase.ITextIndexProvider).GetMethod("SearchFirst");
		                    var cinfo = sinfo.ReturnType.GetMethod("Contains", new Type[] { MemberType });
		                    var cntxt = Expression.Constant(new CallContext());
		                    // int.Parse throws FormatException if the limit text is not a number.
		                    var lmt = Expression.Constant(int.Parse(this.LimitValue));
		                    var caller = Expression.Call(indexer, sinfo, new Expression[] { cntxt, dtParser.Output(d, p, translatestr, out strexpr), lmt });
		                    var chker = Expression.Call(caller, cinfo, new Expression[] { MembExpr });
		                    strexpr = translatestr ? string.Format(this.CurrLimit.Format, string.Format(this.CompareOp.Format, LexicContext.TranslateResource(this.DisplayName_,null), string.Format(this.Value.Format,strexpr)),lmt) : "";
		                    return chker;
		                }
		            case "at page":
		                {
		                    var sinfo = typeof(PostRepoBase.ITextIndexProvider).GetMethod("SearchBlock");
		                    var cinfo = sinfo.ReturnType.GetMethod("Contains", new Type[] { MemberType });
		                    var cntxt = Expression.Constant(new CallContext());
		                    // The page number is 1-based in the text and 0-based for SearchBlock,
		                    // so "3" is passed as 2.
		                    var lmt = Expression.Constant(int.Parse(this.LimitValue) - 1);
		                    var sz = Expression.Constant(int.Parse(this.SizeValue));
		                    var caller = Expression.Call(indexer, sinfo, new Expression[] { cntxt, dtParser.Output(d, p, translatestr, out strexpr), lmt, sz });
		                    var chker = Expression.Call(caller, cinfo, new Expression[] { MembExpr });
		                    // The readable text is built in two passes: first the limit format
		                    // with the page number, then the page-size format with the size.
		                    strexpr = translatestr ? string.Format(this.CurrLimit.Format, string.Format(this.CompareOp.Format, LexicContext.TranslateResource(this.DisplayName_,null), string.Format(this.Value.Format,strexpr)), LimitValue) : "";
		                    strexpr = translatestr ? string.Format(this.CurrPageSize.Format, strexpr, SizeValue) : "";
		                    return chker;
		                }
		            default: break;
		        }
		        // An unrecognized limit operator yields a null expression and empty text.
		        strexpr = "";
		        return null;
		    }

			/// <summary>
			/// Runs the text search while the SQL is being built. The data parser writes its
			/// condition into a separate SqlQueryExpr, whose text becomes the search query. The
			/// returned ids are inlined as an Id IN list, and the readable text in expr is cleared.
			/// </summary>
			public override void ToSql(CallContext cntx,IRepoSpecs rspecs,SqlQueryExpr sqlexpr,SetRefTree joins,object entity,bool translatestr,out string expr)
			{
		        SqlQueryExpr sqlexprPart2 = new SqlQueryExpr();
		        this.dtParser.ToSql(cntx,rspecs,sqlexprPart2,joins,out expr);
		        string ids = "";
		        string actualcondexpr = sqlexprPart2.FilterExpr.ToString();
		        List<int> idlist = null;
		        switch(CurrLimit.OP)
		        {
		            case "take max":
		                idlist = this.TextIndexProvider.SearchAll(cntx, actualcondexpr);
		                break;
		            case "first":
		                // "first" takes the first LimitValue ids. "at page" converts the page to
		                // 0-based and passes SizeValue as the block size.
		                idlist = this.TextIndexProvider.SearchFirst(cntx, actualcondexpr, int.Parse(this.LimitValue));
		                break;
		            case "at page":
		                idlist = this.TextIndexProvider.SearchBlock(cntx, actualcondexpr, int.Parse(LimitValue) - 1, int.Parse(this.SizeValue));
		                break;
		            default: break;
		        }
		        expr = "";
		        if(idlist.Count > 0)
		        {
		            string Column;
		            // Inside a join the column is prefixed by the current join path. Otherwise it
		            // is prefixed by the mapped schema and the quoted set name.
		            if(sqlexpr.PathAppended)
		            {
		                Column = sqlexpr.CurrentPath;
		            }
		            else
		            {
		                Column = rspecs.mapSchema(this.SetPath_) + rspecs._elq + this.SetName_ + rspecs._erq + ".";
		            }
		            // With "[" and "]" as the quote characters and ids 3, 5 and 8, the fragment
		            // ends in "[Posts].[Id] IN ( 3, 5, 8 )", preceded by the mapped schema.
		            Column = Column + rspecs._elq + "Id" + rspecs._erq;
		            sqlexpr.FilterExpr.Append(Column + " IN ( ");
		            for(int i = 0; i < idlist.Count; i++)
		            {
		                // Ids are joined with ", ", and no separator is placed before the first
		                // one.
		                ids = ids + (i == 0 ? "" : ", ") + idlist[i];
		            }
		            sqlexpr.FilterExpr.Append(ids + " )");
		        }
		        else
		        {
		            // An empty result becomes the always-false condition "1<>1", so no row matches
		            // and no empty IN list is written.
		            sqlexpr.FilterExpr.Append("1<>1");
		        }
            }
		}
		
	}
}
