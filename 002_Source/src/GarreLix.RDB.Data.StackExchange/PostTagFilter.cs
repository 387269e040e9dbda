/*
 * Encapsulates all Predicate definitions for the _PostTag_ (StackExchangeRepo Model) entity
 *
 * The state and structure of the filter is defined using _options_ of PredicateMap objects.
 */


using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Runtime.Caching;

using GarreLix.RDB.Data.StackExchange.Resources;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{	
	/// <summary>
	/// Filter node for PostTag rows. It offers numeric predicates on PostId and TagId, plus two
	/// navigation leads, "PostRef." and "TagRef.". Each lead opens a nested PostFilter or
	/// TagFilter. When a nested filter exists, both the LINQ and the SQL translation go through
	/// that filter instead of the base class.
	/// </summary>
	public class PostTagFilter : FilterExpr
	{
	  /// <summary>
	  /// Stays null until GetFilter("PostRef.") creates it. Once it is set, ChainTrans and
	  /// SqlChainTrans translate only through it, and the TagRef branch is skipped.
	  /// </summary>
	  private PostFilter __PostRef;
    /// <summary>
    /// Used by the translation methods only while __PostRef is null, because the PostRef branch is
    /// checked first and returns.
    /// </summary>
    private TagFilter __TagRef;
    /// <summary>
    /// Filled once in the constructor. Options returns it except while a unary operator is pending.
    /// </summary>
    private List<PredicateMap> _options;
		
        /// <summary>
        /// A top-level filter: MemberOpts is false, so the "(" and "!" entries are included.
        /// </summary>
        public PostTagFilter() : this(false)
        {
        }
		
        /// <summary>
        /// GetFilter builds nested filters with MemberOpts true. That leaves out the "(" and "!"
        /// entries and leaves _alterOptions empty, so a member-access filter offers only fields and
        /// navigations.
        /// </summary>
        public PostTagFilter(bool MemberOpts)
            : base()
		{
            _options = new List<PredicateMap>();
            EntityType = typeof(PostTag);
			
	        // Static data members - PropType.Terminal 

      PredicateMap _PostId_ = new PredicateMap("dbo","PostTags", "PostId", "PostId",new NumericPredicate("dbo","PostTags", typeof(PostTag), typeof(Int32), "PostId", "PostId", false, false, (string v) => Int32.Parse(v)));
      (_PostId_.Predicate as NumericPredicate).Parent_ = this;
      // The value parser is Int32.Parse, which throws on text that is not numeric or is outside
      // the Int32 range. Parent_ is linked to this filter before the map is listed.
      _options.Add(_PostId_);

      // TagId is built the same way as PostId: an Int32 column with an Int32.Parse value parser.
      PredicateMap _TagId_ = new PredicateMap("dbo","PostTags", "TagId", "TagId",new NumericPredicate("dbo","PostTags", typeof(PostTag), typeof(Int32), "TagId", "TagId", false, false, (string v) => Int32.Parse(v)));
      (_TagId_.Predicate as NumericPredicate).Parent_ = this;
      _options.Add(_TagId_);

	        //
            // Request PropType.ReferenceNavigation objects if the host type db table
            // Has corresponding foreign keys
            //
            PredicateMap BinOp = new PredicateMap("dbo","PostTags", "PostRefDot", "PostRef.");
            // The lead text "PostRef." must match the strings tested in IsParentAccess and
            // GetFilter exactly, trailing dot included.
            _options.Add(BinOp);

            PredicateMap teOp = new PredicateMap("dbo","PostTags", "TagRefDot", "TagRef.");
            _options.Add(teOp);

			// Grouping and negation are offered only on a filter that is not a member access.
			if (!MemberOpts)
			{
				BinOp = new PredicateMap("dbo","PostTags", "", "(");
                BinOp.Description = "Sub-expression";
				_options.Add(BinOp);
			}
			
			if (!MemberOpts)
			{
				BinOp = new PredicateMap("dbo","PostTags", "", "!");
                BinOp.Description = "Not";
				_options.Add(BinOp);
			}

            // Options returns this list instead of _options when a unary operator applies. For a
            // member filter the list stays empty.
            _alterOptions = new List<PredicateMap>();
			
			if (!MemberOpts)
			{
                BinOp = new PredicateMap("dbo","PostTags", "", "(");
                BinOp.Description = "Sub-expression";
				_alterOptions.Add(BinOp);
			}

            // Stored last. It records which kind of option set was built.
            MemberAccess = MemberOpts;
		}

        /// <summary>
        /// Backing accessor for the nested Post filter. GetFilter assigns it lazily.
        /// </summary>
        protected PostFilter _PostRef
		{
			get
			{
				return __PostRef;
			}
			set
			{
				__PostRef = value;
			}
		}
		
        /// <summary>
        /// Backing accessor for the nested Tag filter. GetFilter assigns it lazily.
        /// </summary>
        protected TagFilter _TagRef
		{
			get
			{
				return __TagRef;
			}
			set
			{
				__TagRef = value;
			}
		}
		

		/// <summary>
		/// The copy is built with the parameterless constructor, so it is a top-level filter. Only
		/// EOF is carried over; nested filters and operator state are not.
		/// </summary>
		public override IExpressionNode CreateNew()
		{
            return new PostTagFilter() { EOF = this.EOF };
		}

		/// <summary>
		/// Works like CreateNew(), and also sets IsHost from the argument.
		/// </summary>
		public override FilterExpr CreateNew(bool host)
		{
            return new PostTagFilter() { IsHost = host, EOF = this.EOF };
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so the test reads childUop != null || (Uop != null
		/// &amp;&amp; !IsGroup). For example, Uop set with IsGroup true and childUop null returns
		/// _options.
		/// </summary>
		public override List<PredicateMap> Options
		{
			get
			{
                if (childUop != null || Uop != null && !IsGroup)
					return _alterOptions;
				else
					return _options;
			}
		}


        /// <summary>
        /// Set to typeof(PostTag) in the constructor.
        /// </summary>
        protected Type EntityType;

		/// <summary>
		/// Uses an exact, case-sensitive comparison. "PostRef" without the dot returns false.
		/// </summary>
		public override bool IsParentAccess(string Lead)
		{ 
						
			return ( Lead == "PostRef." || Lead == "TagRef."  );
		}
		
		/// <summary>
		/// Creates each nested filter once and returns the same instance on later calls. OutterExpr
		/// links the nested filter back to this one. Any other lead returns null.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{ 
			switch (Lead)
			{
				case "PostRef.":
				
					if (_PostRef == null)
					{
						_PostRef = new PostFilter(true);
						_PostRef.OutterExpr = this;
					}
					
					return _PostRef;
				
				case "TagRef.":
				
					if (_TagRef == null)
					{
						_TagRef = new TagFilter(true);
						_TagRef.OutterExpr = this;
					}
					
					return _TagRef;
				
                default:
					break;
			}
			
			return null;
		}

        /// <summary>
        /// Shifts both the data expression d and the optional prior expression p onto the PostRef
        /// member, then lets the nested filter build the predicate. When translatestr is false,
        /// strexpr is set to "".
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p /* Context Prior Props/Lead */, bool translatestr, out string strexpr)
        {
			if (_PostRef != null)
			{
                // Enclose all external references in the predicate form a dynamic source
                // by joining it to a parameter so its available on first recursion
				//
				if (p != null)
					p = Expression.PropertyOrField(p, "PostRef");
				
				// The nested filter sees d.PostRef as its own root, so its predicates apply to the
				// referenced Post.
				Expression next = _PostRef.Output(Expression.PropertyOrField(d, "PostRef"), p, translatestr, out strexpr);
				
                // The nested filter's text is overwritten here with the translated member name
                // wrapped by MemberAccessFmt.
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), strexpr) : "";              
				
				// Done
				return next;
			}
			// Same projection as PostRef, using the TagRef member.
			if (_TagRef != null)
			{
                // Enclose all external references in the predicate form a dynamic source
                // by joining it to a parameter so its available on first recursion
				//
				if (p != null)
					p = Expression.PropertyOrField(p, "TagRef");
				
				Expression next = _TagRef.Output(Expression.PropertyOrField(d, "TagRef"), p, translatestr, out strexpr);
				
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("TagRef"), strexpr) : "";              
				
				// Done
				return next;
			}

            else
                return base.ChainTrans(d, p, translatestr, out strexpr);
		}
		
        /// <summary>
        /// This method overrides the base class (FilterExpr) method for inter-repository support.
        /// Thanks to this method, outer references to PostTagRepo from other repositories are
        /// supported.
        /// </summary>
        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, /* Specifies repo for output*/
                                      SqlQueryExpr sqlexpr,
                                      SetRefTree joins,
                                      Object entity,
                                      bool translatestr, out string expr)
        {
            // Shared prefix for parent reference at current depth 
            //
			if (_PostRef != null)
			{
                // Set to false for this many-to-one reference. PostTypeFilter sets it to true for
                // its one-to-many navigation.
                joins.UniqueRequired = false;
                
                PostTagRepoBase childrepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostTagRepo();
                PostTag __entity = entity as PostTag;
                // Loads the parent Post only when the entity is a PostTag that lacks one, so the
                // nested ToSql gets a concrete parent.
                if (__entity != null && __entity.PostRef == null)
                {
                    __entity.PostRef = childrepo.LoadUpperPostRef(cntx, __entity);
                }

				SetRefInfo refnode;
				// Find-or-add on MemberRef "_PostRef_". At root level the search is in RefRoots;
				// otherwise it is among CurrentRef's children. Reusing an existing node lets
				// repeated references share one join and keeps at most one match for
				// SingleOrDefault.
				if (joins.CurrentRef == null)
				{
                    refnode = joins.RefRoots.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    // Describes the join PostTags.PostId = Posts.Id. Schema names are mapped
	                    // through rspecs.
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Posts";
	                    refnode.JointKeys_ = new String[] { "Id" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTags";
	                    refnode.CurrKeys_ = new String[] { "PostId" };
	                    refnode.MemberRef = "_PostRef_";
	                    joins.RefRoots.Add(refnode);
					}
				}
				else 
				{
					refnode = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_PostRef_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Posts";
	                    refnode.JointKeys_ = new String[] { "Id" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTags";
	                    refnode.CurrKeys_ = new String[] { "PostId" };
	                    refnode.MemberRef = "_PostRef_";
	                    joins.CurrentRef.ChildRefs.Add(refnode);
						
						// The parent link is set only on newly created child nodes. Reused nodes
						// already have it.
						refnode.ParentRef = joins.CurrentRef;
					}
				}
				
                // The current node is saved and restored after the nested call. Without the
                // restore, later sibling references would nest under this join.
                SetRefInfo next = joins.CurrentRef;
                joins.CurrentRef = refnode;

                refnode.SetRef = childrepo;

                //
                // Prepare SqlQueryExpr to support inter-repository refrences
                // in helper functions
				sqlexpr.CurrentPath = refnode.GetRefPath("_") + ".";
				// The path comes from GetRefPath("_") plus "." and lets helper functions qualify
				// columns with this join's alias.
				sqlexpr.PathAppended = true;

                String strPostRef;
				// Passes the loaded parent Post, or null when no PostTag entity was given.
				_PostRef.ToSql(cntx, rspecs, sqlexpr, joins, __entity != null ? __entity.PostRef : null,  translatestr,
                               out strPostRef);

                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("PostRef"), strPostRef) : "";              
				
				// Done
                joins.CurrentRef = next;
				// Returns after restoring CurrentRef, so the TagRef branch and the base call do
				// not run.
				return;
			}
			// Mirrors the PostRef branch for the join PostTags.TagId = Tags.Id under MemberRef
			// "_TagRef_".
			if (_TagRef != null)
			{
                // Shared prefix for parent reference at current depth 
                //
                joins.UniqueRequired = false;

                PostTagRepoBase childrepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostTagRepo();
                PostTag __entity = entity as PostTag;
                if (__entity != null && __entity.TagRef == null)
                {
                    // Loads the parent Tag only when the entity is a PostTag whose TagRef is
                    // unset.
                    __entity.TagRef = childrepo.LoadUpperTagRef(cntx, __entity);
                }

				SetRefInfo refnode;
				if (joins.CurrentRef == null)
				{
                    // Find-or-add at root level, keyed by "_TagRef_".
                    refnode = joins.RefRoots.Where(d => d.MemberRef == "_TagRef_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Tags";
	                    refnode.JointKeys_ = new String[] { "Id" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTags";
	                    refnode.CurrKeys_ = new String[] { "TagId" };
	                    refnode.MemberRef = "_TagRef_";
	                    joins.RefRoots.Add(refnode);
					}
				}
				else 
				{
					// Find-or-add among the current node's children. A new child gets its
					// ParentRef link.
					refnode = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_TagRef_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Tags";
	                    refnode.JointKeys_ = new String[] { "Id" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTags";
	                    refnode.CurrKeys_ = new String[] { "TagId" };
	                    refnode.MemberRef = "_TagRef_";
	                    joins.CurrentRef.ChildRefs.Add(refnode);
						
						refnode.ParentRef = joins.CurrentRef;
					}
				}
				
                // The saved node is restored once the nested Tag filter has finished.
                SetRefInfo next = joins.CurrentRef;
                joins.CurrentRef = refnode;

                refnode.SetRef = childrepo;

                //
                // Prepare SqlQueryExpr to support inter-repository refrences
                // in helper functions
				sqlexpr.CurrentPath = refnode.GetRefPath("_") + ".";
				// Lets helper functions inside the nested Tag filter qualify columns with this
				// join's alias path.
				sqlexpr.PathAppended = true;

                String strTagRef;
				// Passes the loaded parent Tag, or null.
				_TagRef.ToSql(cntx, rspecs, sqlexpr, joins, __entity != null ? __entity.TagRef : null,  translatestr,
                              out strTagRef);

                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("TagRef"), strTagRef) : "";              
				
				// Done
                joins.CurrentRef = next;
				// Returns after restoring CurrentRef, so the base SqlChainTrans is not called.
				return;
			}

            else
                base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }

}
}
