/*
 * Encapsulates all Predicate definitions for the _PostType_ (StackExchangeRepo Model) entity
 *
 * The state and structure of the filter is defined using _options_ of PredicateMap objects.
 */


using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Caching;

using GarreLix.RDB.Data.StackExchange.Resources;

using GarreLix.RDB.Data.StackExchange;


namespace GarreLix.RDB.Data.StackExchange
{	
	/// <summary>
	/// Filter node for PostType rows. It offers an Id predicate, a Name predicate limited to a
	/// fixed list of values, and the one-to-many lead "Post.". That lead is translated into an
	/// Any() over the related posts.
	/// </summary>
	public class PostTypeFilter : FilterExpr
	{
	  /// <summary>
	  /// Stays null until GetFilter("Post.") creates it. While it is set, both translation methods
	  /// go through it.
	  /// </summary>
	  private PostFilter __Post;
    private List<PredicateMap> _options;
		
        public PostTypeFilter() : this(false)
        {
        }
		
        public PostTypeFilter(bool MemberOpts)
            : base()
		{
            // The options list is built once here. MemberOpts decides whether grouping and
            // negation entries are added.
            _options = new List<PredicateMap>();
            EntityType = typeof(PostType);
			
	        // Static data members - PropType.Terminal 

      PredicateMap _Id_ = new PredicateMap("dbo","PostTypes", "Id", "Id",new NumericPredicate("dbo","PostTypes", typeof(PostType), typeof(System.Byte), "Id", "Id", false, false, (string v) => System.Byte.Parse(v)));
      (_Id_.Predicate as NumericPredicate).Parent_ = this;
      // The parser is Byte.Parse, so only text for 0 through 255 is accepted. Other text makes
      // Byte.Parse throw.
      _options.Add(_Id_);

      // Name is limited to the eight listed strings. Its ValueFilter is a string predicate typed
      // as String with database type NVarChar.
      DiscreteValuePredicate<String> discpred_0 = new DiscreteValuePredicate<String>("dbo","PostTypes", typeof(PostType), typeof(String), "Name", "Name", false, false, new String[] { "Question", "Answer", "Wiki", "TagWikiExcerpt", "TagWiki", "ModeratorNomination", "WikiPlaceholder", "PrivilegeWiki" }, true);
      discpred_0.ValueFilter = new StringPredicate("dbo","PostTypes", typeof(PostType), typeof(String), "Name", "Name", false, false);
      (discpred_0.ValueFilter as StringPredicate).xType_ = "String";
      (discpred_0.ValueFilter as StringPredicate).dbType_ = "NVarChar";
      (discpred_0 as UnitPredicateBase).Parent_ = this;
      // Listed under the key "Name".
      _options.Add(new PredicateMap("dbo","PostTypes", "Name", "Name", discpred_0));
	        //
            // Request PropType.ReferenceNavigation objects if the host type db table
            // Has corresponding foreign keys
            //
            PredicateMap BinOp = new PredicateMap("dbo","PostTypes", "PostDot", "Post.");
            // The lead "Post." must match IsParentAccess and GetFilter exactly.
            _options.Add(BinOp);

			// Grouping and negation entries exist only on a filter that is not a member access.
			if (!MemberOpts)
			{
				BinOp = new PredicateMap("dbo","PostTypes", "", "(");
                BinOp.Description = "Sub-expression";
				_options.Add(BinOp);
			}
			
			if (!MemberOpts)
			{
				BinOp = new PredicateMap("dbo","PostTypes", "", "!");
                BinOp.Description = "Not";
				_options.Add(BinOp);
			}

            // Holds only "(" for a top-level filter and stays empty for a member filter. Options
            // switches to it when a unary operator applies.
            _alterOptions = new List<PredicateMap>();
			
			if (!MemberOpts)
			{
                BinOp = new PredicateMap("dbo","PostTypes", "", "(");
                BinOp.Description = "Sub-expression";
				_alterOptions.Add(BinOp);
			}

            // Stored after both option lists are built.
            MemberAccess = MemberOpts;
		}

        /// <summary>
        /// Backing accessor for the nested Post filter. GetFilter assigns it lazily.
        /// </summary>
        protected PostFilter _Post
		{
			get
			{
				return __Post;
			}
			set
			{
				__Post = value;
			}
		}
		

		/// <summary>
		/// The copy is a fresh top-level filter that keeps only EOF.
		/// </summary>
		public override IExpressionNode CreateNew()
		{
            return new PostTypeFilter() { EOF = this.EOF };
		}

		/// <summary>
		/// Also sets IsHost from the argument.
		/// </summary>
		public override FilterExpr CreateNew(bool host)
		{
            return new PostTypeFilter() { IsHost = host, EOF = this.EOF };
		}

		/// <summary>
		/// Same precedence as PostTagFilter: childUop != null || (Uop != null &amp;&amp; !IsGroup).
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
        /// Set to typeof(PostType) in the constructor.
        /// </summary>
        protected Type EntityType;

		/// <summary>
		/// This type has one navigation lead, compared exactly with its trailing dot.
		/// </summary>
		public override bool IsParentAccess(string Lead)
		{ 
						
			return ( Lead == "Post." );
		}
		
		/// <summary>
		/// Creates the nested PostFilter once, linked back through OutterExpr. Any other lead
		/// returns null.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{ 
            switch (Lead)
			{
				case "Post.":
				
					if (_Post == null)
					{
						_Post = new PostFilter(true);
						_Post.OutterExpr = this;
					}
					
					return _Post;
				
				default:
					break;
			}
			
			return null;
		}

        /// <summary>
        /// One-to-many translation. The collection member "PostEnum" is read from d, or from p when
        /// p is given, and the nested filter becomes the body of an Any() call.
        /// </summary>
        public override Expression ChainTrans(Expression d, Expression p /* Context Prior Props/Lead */, bool translatestr, out string strexpr)
        {
			if (_Post != null)
			{
                // Enclose all external references in the predicate form a dynamic source
                // by joining it to a parameter so its available on first recursion
				//
				if (p != null)
					p = Expression.PropertyOrField(p, "PostEnum");
				
				// The interface check matches by simple name. It finds the non-generic IQueryable,
				// which IQueryable<T> also implements, so a queryable source selects
				// Queryable.Any.
				var d_ = Expression.PropertyOrField(d, "PostEnum");
				bool isQueryBased = d_.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();

                // Post.Any(x => _Post.Output(x, null, empty)) for one-to-many
                String strPost;
                // The nested filter is built against a fresh parameter x with no prior expression.
                // Each element is tested on its own.
                ParameterExpression param =
                    Expression.Parameter(typeof(Post), "x");

                Expression childexpr =       
				    _Post.Output(param, null, translatestr, out strPost);
                
                // Wraps the nested predicate as x => predicate, of type Func<Post, bool>.
                LambdaExpression fcnchild = 
                    Expression.Lambda<Func<Post, bool>>(childexpr, new ParameterExpression[] { param });
                
                // .Any(x => _Post.Output(x, null, empty))
                Expression next =
                    ((p == null) ? d_ : p);

                // The Any source is p.PostEnum when a prior expression exists; otherwise it is
                // d.PostEnum.
                MethodInfo[] queryMethods;
                MethodInfo anyMethod;
				// Enumerable.Any takes a Func delegate and Queryable.Any takes an Expression, so
				// the overload must follow the source type.
				if (!isQueryBased)
				{
					queryMethods = typeof(Enumerable).GetMethods();
					// Picks the single two-parameter Any(IEnumerable<T>, Func<T,bool>). Single()
					// throws unless exactly one overload matches.
					anyMethod = queryMethods
						.Where(m => m.Name == "Any"
							&& m.GetParameters().Length == 2 // overload with two parameters
							&& m.IsGenericMethod == true
							&& m.GetParameters()[0].ParameterType.IsGenericType == true
							&& m.GetParameters()[1].ParameterType.IsGenericType == true
							&& m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>) // first parameter should be IEnumerable
							&& m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>) // second parameter should be Func
						)
						.Single();

					// Closes the generic method over Post so it accepts the collection and the
					// lambda.
					anyMethod = anyMethod.MakeGenericMethod(new Type[] { typeof(Post) });
				}
				else
				{
					// Same search on Queryable, for the IQueryable<T> and Expression<...>
					// overload.
					queryMethods = typeof(Queryable).GetMethods();
					anyMethod = queryMethods
						.Where(m => m.Name == "Any"
							&& m.GetParameters().Length == 2 // overload with two parameters
							&& m.IsGenericMethod == true
							&& m.GetParameters()[0].ParameterType.IsGenericType == true
							&& m.GetParameters()[1].ParameterType.IsGenericType == true
							&& m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) // first parameter should be IQueryable
							&& m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>) // second parameter should be Expression
		 				)
    					.Single();
					
					// Closed over Post, like the Enumerable branch.
					anyMethod = anyMethod.MakeGenericMethod(new Type[] { typeof(Post) });
				}
                // Any is static, so the instance argument is null. The result is, for example,
                // d.PostEnum.Any(x => ...).
                Expression anyCall = Expression.Call(null, anyMethod , next, fcnchild);
				
                // When translatestr is false, strexpr is "".
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post"), strPost) : "";              
				
				// Done
				return anyCall;
			}

            else
                return base.ChainTrans(d, p, translatestr, out strexpr);
		}
		
        /// <summary>
        /// This method overrides the base class (FilterExpr) method for inter-repository support.
        /// Thanks to this method, outer references to PostTypeRepo from other repositories are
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
			if (_Post != null)
			{
                // Set to true for this one-to-many navigation, unlike the many-to-one references
                // in PostTagFilter.
                joins.UniqueRequired = true;
                PostTypeRepoBase childrepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostTypeRepo();
                PostType __entity = entity as PostType;
                // Clears the entity's Posts collection. The nested ToSql below always receives
                // null rather than a loaded entity.
                if (__entity != null)
                {
                    __entity.Posts = null;
                }

				SetRefInfo refnode;
				if (joins.CurrentRef == null)
				{
                    // Find-or-add on "_Post_". The join runs from PostTypes.Id to
                    // Posts.PostTypeId, the reverse direction of PostTag's Post join.
                    refnode = joins.RefRoots.Where(d => d.MemberRef == "_Post_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Posts";
	                    refnode.JointKeys_ = new String[] { "PostTypeId" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTypes";
	                    refnode.CurrKeys_ = new String[] { "Id" };
	                    refnode.MemberRef = "_Post_";
	                    joins.RefRoots.Add(refnode);
					}
				}
				else 
				{
					// Nested level: the node is searched among the current node's children, and a
					// new node gets its ParentRef link.
					refnode = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Post_").SingleOrDefault();
					if (refnode == null)
					{
                        refnode = new SetRefInfo();
						
	                    refnode.JointSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.JointSetName_ = "Posts";
	                    refnode.JointKeys_ = new String[] { "PostTypeId" };
	                    refnode.CurrSetPath_ = rspecs.mapSchema("dbo");
	                    refnode.CurrSetName_ = "PostTypes";
	                    refnode.CurrKeys_ = new String[] { "Id" };
	                    refnode.MemberRef = "_Post_";
	                    joins.CurrentRef.ChildRefs.Add(refnode);
						
						refnode.ParentRef = joins.CurrentRef;
					}
				}
				
                // CurrentRef is saved, then restored after the nested call, so later references
                // attach at this depth.
                SetRefInfo next = joins.CurrentRef;
                joins.CurrentRef = refnode;

                refnode.SetRef = childrepo;

                //
                // Prepare SqlQueryExpr to support inter-repository refrences
                // in helper functions
				sqlexpr.CurrentPath = refnode.GetRefPath("_") + ".";
				// Marks that CurrentPath has been set from this join's alias path for use by
				// helper functions.
				sqlexpr.PathAppended = true;

                String strPost;
				// No entity is passed to the nested Post filter.
				_Post.ToSql(cntx, rspecs, sqlexpr, joins, null,  translatestr,
                              out strPost);
                
                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Post"), strPost) : "";              
				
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
