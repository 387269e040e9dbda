/*
 * Describes which members of a Comment can be filtered in a text query language, and turns a
 * parsed filter into either a LINQ expression or a SQL WHERE fragment. CommentFilter's constructor
 * builds the menu of per-member predicates. The "PostRef." and "UserRef." entries switch parsing
 * into nested PostFilter and UserFilter instances, which GetFilter creates on demand. ChainTrans
 * and SqlChainTrans descend into whichever nested filter exists, wrapping it in a null guard or a
 * SQL join. The nested TextSearcher is a full-text predicate driven by a small state machine over
 * keyword, limit and page-size tokens. It is resolved by querying the text index and matching the
 * comment Id against the returned ids.
 */
using System;
using System.Collections.Generic;
using System.Linq; 

using GarreLix.RDB.Data.StackExchange.Resources;

using System.Linq.Expressions;
using System.Reflection;

namespace GarreLix.RDB.Data.StackExchange
{
	/// <summary>
	/// Filter node for Comment entities. An instance acts either as a top-level filter or, when
	/// built with MemberOpts true, as the target of another entity's member access.
	/// </summary>
	public class CommentFilter : FilterExpr
	{
		/// <summary>
		/// Nested post filter, created only through GetFilter("PostRef."). Once it is non-null,
		/// both translation methods handle the post navigation instead of the comment's own
		/// predicates.
		/// </summary>
		private PostFilter __PostRef;
		private UserFilter __UserRef;

		/// <summary>
		/// Menu of predicates and navigation entries offered for a comment. It is filled once in
		/// the constructor, in the order the entries are added.
		/// </summary>
		private List<PredicateMap> _options;

		/// <summary>
		/// Field initializers run before the constructor body, so the provider check in the
		/// constructor sees this searcher and adds the TextContent option. The TextSearcher keeps
		/// its own reference, so reassigning this field later does not reach an already built
		/// searcher.
		/// </summary>
		public CommentRepoBase.ITextIndexProvider TextIndexProvider = new CommentLuceneSearcher(); protected Type EntityType;
		/// <summary>
		/// Parameterless construction yields a top-level filter, which also offers the "("
		/// sub-expression and "!" negation entries.
		/// </summary>
		public CommentFilter() : this(false)
		{
		}

		/// <summary>
		/// MemberOpts is true when this filter sits behind another entity's "X." member access. In
		/// that case grouping and negation are not offered, and the flag is stored in MemberAccess,
		/// which TextSearcher reads to decide where to hand control back.
		/// </summary>
		public CommentFilter(bool MemberOpts)
		{
			_options = new List<PredicateMap>();
			EntityType = typeof(Comment);

			PredicateMap _el;
			// Each predicate receives schema "dbo", set "Comments", member and display names, two
			// flags and a converter from typed text to the member value. Parent_ links it back to
			// this filter so it can delegate matching. Id and PostId use int.Parse, which throws
			// on non-numeric text.
			NumericPredicate _Idpred = new NumericPredicate("dbo", "Comments", typeof(Comment), typeof(int),"Id","Id",false,false,v=>int.Parse(v));_Idpred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","Id","Id", _Idpred);
			_options.Add(_el);
			NumericPredicate _PostIdpred = new NumericPredicate("dbo", "Comments", typeof(Comment), typeof(int),"PostId","PostId",false,false,v=>int.Parse(v));_PostIdpred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","PostId","PostId", _PostIdpred);
			_options.Add(_el);
			// UserId is nullable, so its converter uses TryParse: "42" becomes 42, while "abc"
			// becomes null instead of throwing. Score below uses the same converter.
			NumericPredicate _UserIdpred = new NumericPredicate("dbo", "Comments", typeof(Comment), typeof(Nullable<int>),"UserId","UserId",true,true,v=>{int rt;bool _r=int.TryParse(v,out rt);return _r?(Nullable<int>)rt:(Nullable<int>)null;});_UserIdpred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","UserId","UserId", _UserIdpred);
			_options.Add(_el);
			// Date values typed into this predicate are interpreted with DateTimeKind.Utc.
			DateTimePredicate _CreationDatepred = new DateTimePredicate("dbo", "Comments", typeof(Comment), typeof(System.DateTime),"CreationDate","CreationDate",false,false,System.DateTimeKind.Utc);_CreationDatepred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","CreationDate","CreationDate", _CreationDatepred);
			_options.Add(_el);
			// String predicates additionally carry xType_ "String" and dbType_ "NVarChar"
			// alongside the member type.
			StringPredicate _Textpred = new StringPredicate("dbo", "Comments", typeof(Comment), typeof(System.String),"Text","Text",false,false);_Textpred.xType_ = "String";_Textpred.dbType_ = "NVarChar";_Textpred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","Text","Text", _Textpred);
			_options.Add(_el);
			NumericPredicate _Scorepred = new NumericPredicate("dbo", "Comments", typeof(Comment), typeof(Nullable<int>),"Score","Score",true,true,v=>{int rt;bool _r=int.TryParse(v,out rt);return _r?(Nullable<int>)rt:(Nullable<int>)null;});_Scorepred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","Score","Score", _Scorepred);
			_options.Add(_el);
			StringPredicate _UserDisplayNamepred = new StringPredicate("dbo", "Comments", typeof(Comment), typeof(System.String),"UserDisplayName","UserDisplayName",true,false);_UserDisplayNamepred.xType_ = "String";_UserDisplayNamepred.dbType_ = "NVarChar";_UserDisplayNamepred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","UserDisplayName","UserDisplayName", _UserDisplayNamepred);
			_options.Add(_el);
			// These two entries have no predicate. Their display texts "PostRef." and "UserRef."
			// are exactly the leads accepted by IsParentAccess and GetFilter, so picking one moves
			// parsing into the related entity's filter.
			_el = new PredicateMap("dbo","Comments","PostRefDot","PostRef.", null);
			_options.Add(_el);
			_el = new PredicateMap("dbo","Comments","UserRefDot","UserRef.", null);
			_options.Add(_el);


			// Object predicate on the related User, keyed through the comment's UserId column.
			ObjectPredicate _UserRefpred = new ObjectPredicate("dbo", "Comments", typeof(Comment), typeof(User),"UserRef","UserRef","UserId","UserId",true,false);_UserRefpred.Parent_ = this;
			_el = new PredicateMap("dbo","Comments","UserRef","UserRef", _UserRefpred);
			_options.Add(_el);

			if(TextIndexProvider != null)
			{
				// Full-text predicate over the index. Its property is "Id" with member type int,
				// so a comment matches when its Id is among the ids the index search returns.
				TextSearcher _TextContentpred = new TextSearcher("dbo","Comments",typeof(Comment),typeof(int),"Id","TextContent","TextContent",TextIndexProvider);_TextContentpred.Parent_ = this;
				_el = new PredicateMap("dbo","Comments","TextContent","TextContent", _TextContentpred);
				_options.Add(_el);
			}
			if(!MemberOpts)
			{
				// Sub-expression and negation entries exist only at top level. A member-access
				// filter cannot open a group or negate.
				_el = new PredicateMap("dbo", "Comments","","(", null);
				_el.Description = "Sub-expression";
				_options.Add(_el);
			}
			if(!MemberOpts)
			{
				_el = new PredicateMap("dbo", "Comments","","!", null);
				_el.Description = "Not";
				_options.Add(_el);
			}

			// Reduced menu returned by Options once a unary operator is pending. At top level it
			// holds only "(", and for member filters it is empty.
			_alterOptions = new List<PredicateMap>();
			if(!MemberOpts)
			{
				_el = new PredicateMap("dbo", "Comments","","(", null);
				_el.Description = "Sub-expression";
				_alterOptions.Add(_el);
			}

			MemberAccess = MemberOpts;
		}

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
		protected UserFilter _UserRef
		{
			get
			{
				return __UserRef;
			}
			set
			{
				__UserRef = value;
			}
		}

		/// <summary>
		/// Produces a fresh top-level filter carrying only EOF. Nested filters and any parse state
		/// of this instance are not copied.
		/// </summary>
		public override IExpressionNode CreateNew()
		{
			return new CommentFilter(){ EOF=this.EOF};
		}
		public override FilterExpr CreateNew(bool host)
		{
			return new CommentFilter(){ IsHost = host, EOF=this.EOF};
		}
		/// <summary>
		/// After a unary operator, only the alternative list applies. This happens when the child
		/// has one, or when this node has one and is not itself a group.
		/// </summary>
		public override List<PredicateMap> Options
		{
			get
			{
				if((childUop != null) || (Uop != null && !IsGroup))
				   return _alterOptions;

				return _options;
			}
		}
		/// <summary>
		/// Only the exact strings with their trailing dot count, matching the display texts of the
		/// two navigation entries.
		/// </summary>
		public override bool IsParentAccess(string Lead)
		{
			if (Lead=="PostRef." || Lead=="UserRef.")
				return true;
			return false;
		}
		/// <summary>
		/// The nested filter is created once and then reused, so repeated "PostRef." leads keep
		/// building into the same PostFilter. OutterExpr points back here so the nested filter can
		/// return control. Any other lead yields null.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{
			switch(Lead)
			{
			case "PostRef.":
				if(_PostRef == null)
				{
					_PostRef = new PostFilter(true);
					_PostRef.OutterExpr = this;
				}
				return _PostRef;
			case "UserRef.":
				if(_UserRef == null)
				{
					_UserRef = new UserFilter(true);
					_UserRef.OutterExpr = this;
				}
				return _UserRef;
			}
			return null;
		}

		/// <summary>
		/// d is the comment expression, and p is an optional parallel expression navigated the same
		/// way. PostRef is checked first, so when both nested filters exist only the post side is
		/// translated.
		/// </summary>
		public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
		{
			if(_PostRef != null)
			{
				if (p != null)
					p = Expression.PropertyOrField(p, "PostRef");

				var UpperComp = _PostRef.Output(Expression.PropertyOrField(d,"PostRef"),p, translatestr, out string _s2);
				strexpr = translatestr?string.Format(StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostRef"),_s2):"";
				return UpperComp;
			}
			if(_UserRef != null)
			{
				if (p != null)
					p = Expression.PropertyOrField(p, "UserRef");

				// UserId is nullable, so UserRef can be null. AndAlso short-circuits, so a comment
				// with no user evaluates to false before the nested user predicate would
				// dereference it.
				var UpperCheck =  Expression.NotEqual(Expression.PropertyOrField(d,"UserRef"),Expression.Constant(null));
				var UpperComp = _UserRef.Output(Expression.PropertyOrField(d,"UserRef"),p, translatestr, out string _s2);
				var UpperClause = Expression.AndAlso(UpperCheck,UpperComp);
				strexpr = translatestr?string.Format(StringResources.MemberAccessFmt,LexicContext.TranslateResource("UserRef"),_s2):"";
				return UpperClause;
			}

			return base.ChainTrans(d, p, translatestr, out strexpr);
		}
		/// <summary>
		/// Builds the SQL for a navigation by registering a join node and letting the nested filter
		/// write its conditions under that join's alias path. Entity, when it is a Comment,
		/// provides concrete related objects to the nested filter.
		/// </summary>
		public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
		{
			if(_PostRef != null)
			{
				// A navigation join is recorded here, so uniqueness is no longer required for this
				// join tree.
				joins.UniqueRequired = false;
				CommentRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateCommentRepo();
				Comment _e = entity as Comment;
				// With a concrete comment whose post is not yet loaded, the post is fetched
				// through the repository so the nested ToSql receives the real related object.
				if(_e != null && _e.PostRef == null)
					_e.PostRef = repo.LoadUpperPostRef(cntx, _e);

				// An existing join for this navigation is reused. The search covers the roots when
				// no join is current, or else the current join's children. The same navigation
				// reached from different parents therefore gets separate join nodes, and
				// SingleOrDefault expects at most one per scope.
				SetRefInfo theref = joins.CurrentRef == null ? joins.RefRoots.Where(d=>d.MemberRef == "_PostRef_").SingleOrDefault() : joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "_PostRef_").SingleOrDefault();
				if(theref == null)
				{
					if(joins.CurrentRef == null)
					{
						theref = new SetRefInfo{};
						// The join condition pairs Posts.Id with Comments.PostId, with the schema
						// mapped through the repository specs.
						theref.JointSetPath_ = rspecs.mapSchema("dbo");theref.JointSetName_ = "Posts";theref.JointKeys_ = new [] {"Id"};theref.CurrSetPath_ = rspecs.mapSchema("dbo");theref.CurrSetName_ = "Comments";theref.CurrKeys_ = new [] {"PostId"};theref.MemberRef = "_PostRef_";
						joins.RefRoots.Add(theref);
					}
					else
					{
						theref = new SetRefInfo{};
						theref.JointSetPath_ = rspecs.mapSchema("dbo");theref.JointSetName_ = "Posts";theref.JointKeys_ = new [] {"Id"};theref.CurrSetPath_ = rspecs.mapSchema("dbo");theref.CurrSetName_ = "Comments";theref.CurrKeys_ = new [] {"PostId"};theref.MemberRef = "_PostRef_";
						joins.CurrentRef.ChildRefs.Add(theref);
						theref.ParentRef = joins.CurrentRef;
					}
				}
				// CurrentRef is swapped in for the nested call and restored afterwards. Without
				// the restore, later predicates of this comment would be resolved against the
				// post's join.
				SetRefInfo _saveRef = joins.CurrentRef;
				joins.CurrentRef = theref;
				theref.SetRef = repo as IJointSet;

				// The alias path is built from the join tree with "_" and followed by ".".
				// PathAppended tells nested predicates, such as TextSearcher.ToSql, to qualify
				// columns with this path instead of schema and table.
				sqlexpr.CurrentPath = theref.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				_PostRef.ToSql(cntx,rspecs,sqlexpr,joins,_e == null ? null : _e.PostRef, translatestr, out string _s2);
				expr = translatestr?string.Format(StringResources.MemberAccessFmt,LexicContext.TranslateResource("PostRef"),_s2):"";

				joins.CurrentRef = _saveRef;
				return;
			}
			if(_UserRef != null)
			{
				joins.UniqueRequired = false;
				CommentRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateCommentRepo();
				Comment _e = entity as Comment;
				// The user is loaded only when UserId has a value. A comment without a user passes
				// a null related entity to the nested filter.
				if(_e != null)
					if(_e.UserId.HasValue)
					{
						if(_e.UserRef == null)
							_e.UserRef = repo.LoadUpperUserRef(cntx, _e);
					}
				SetRefInfo theref = joins.CurrentRef == null ? joins.RefRoots.Where(d=>d.MemberRef == "_UserRef_").SingleOrDefault() : joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "_UserRef_").SingleOrDefault();
				if(theref == null)
				{
					if(joins.CurrentRef == null)
					{
						theref = new SetRefInfo{};
						// The join condition pairs Users.Id with Comments.UserId.
						theref.JointSetPath_ = rspecs.mapSchema("dbo");theref.JointSetName_ = "Users";theref.JointKeys_ = new [] {"Id"};theref.CurrSetPath_ = rspecs.mapSchema("dbo");theref.CurrSetName_ = "Comments";theref.CurrKeys_ = new [] {"UserId"};theref.MemberRef = "_UserRef_";
						joins.RefRoots.Add(theref);
					}
					else
					{
						theref = new SetRefInfo{};
						theref.JointSetPath_ = rspecs.mapSchema("dbo");theref.JointSetName_ = "Users";theref.JointKeys_ = new [] {"Id"};theref.CurrSetPath_ = rspecs.mapSchema("dbo");theref.CurrSetName_ = "Comments";theref.CurrKeys_ = new [] {"UserId"};theref.MemberRef = "_UserRef_";
						joins.CurrentRef.ChildRefs.Add(theref);
						theref.ParentRef = joins.CurrentRef;
					}
				}
				SetRefInfo _saveRef = joins.CurrentRef;
				joins.CurrentRef = theref;
				theref.SetRef = repo as IJointSet;

				sqlexpr.CurrentPath = theref.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				_UserRef.ToSql(cntx,rspecs,sqlexpr,joins,_e == null ? null : _e.UserRef, translatestr, out string _s2);
				expr = translatestr?string.Format(StringResources.MemberAccessFmt,LexicContext.TranslateResource("UserRef"),_s2):"";

				joins.CurrentRef = _saveRef;
				return;
			}

			// With no navigation pending, the base class translates this comment's own predicates.
			base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr );
		}

		/// <summary>
		/// Full-text predicate with the grammar: member, match operator, keyword operator plus
		/// search text, then a limit. The "take max" limit ends the predicate, "first" takes a
		/// number, and "at page" takes a number, a page-size operator and a second number. Progress
		/// is tracked by the inherited State, then LimitState, then PageSizeState.
		/// </summary>
		public class TextSearcher : UnitPredicateBase
		{
			/// <summary>
			/// One operator list per grammar stage: match operator, keyword operator, limit
			/// operators and page-size operator.
			/// </summary>
			public CommentRepoBase.ITextIndexProvider TextIndexProvider;			private List<OperatorBase> _ops = new List<OperatorBase> {new UniMatchesOp()};
			private List<OperatorBase> _values = new List<OperatorBase>{new KeywordsOp()}; private List<OperatorBase> _limits = new List<OperatorBase>{new TakeAllOp(), new FirstBlockOp(), new AtPageOp()};			private List<OperatorBase> _pageSizeOps = new List<OperatorBase>{new PageSizeOp()};
			/// <summary>
			/// Value is the keyword operator that was parsed. dtParser is the provider's parser for
			/// the search text, created during parsing and later used by Output and ToSql.
			/// </summary>
			private OperatorBase Value;
			private DataParserBase dtParser;
			public TextSearcher() : base()
			{
			}

			/// <summary>
			/// The property names the entity member compared against the returned ids, and searcher
			/// is the index provider used both for parsing and for searching.
			/// </summary>
			public TextSearcher(string setpath, string setname, Type etype, Type mtype, string property, string displayname, string name, CommentRepoBase.ITextIndexProvider searcher)
			{
				
				SetPath_ = setpath;
				SetName_ = setname;
				EntityType = etype;
				MemberType = mtype;
				PropertyName_ = property;
				DisplayName_ = displayname;
				DisplayLabel = name;
				TextIndexProvider = searcher;
			}
			protected string DisplayName_ { get; set;}

			/// <summary>
			/// Copies configuration only. Parse state such as limits, values and the data parser
			/// starts fresh in the copy.
			/// </summary>
			public override UnitPredicateBase Clone()
			{
				return new TextSearcher(SetPath_,SetName_,EntityType,MemberType,PropertyName_, DisplayName_, DisplayLabel, TextIndexProvider);
			}

			/// <summary>
			/// Returns an instance without set names, property or provider.
			/// </summary>
			public override IExpressionNode CreateNew()
			{
				return new TextSearcher();
			}

			public override List<OperatorBase> Operators
			{
				get
				{
					return _ops;
				}
				set
				{
					_ops = value;
				}
			}
			public List<OperatorBase> ValueOptions
			{
				get
				{
					return _values;
				}
				set
				{
					_values = value;
				}
			}
			public List<OperatorBase> Limits
			{
				get
				{
					return _limits;
				}
				set
				{
					_limits = value;
				}
			}
			public List<OperatorBase> PageSizeOps
			{
				get
				{
					return _pageSizeOps;
				}
				set
				{
					_pageSizeOps = value;
				}
			}
			public override string SetPath_ {get; set;}
			public override string SetName_ {get; set;}
			public override string PropertyName_ {get; set;}
			public string DisplayLabel {get; set;}
			/// <summary>
			/// This predicate never admits null values, and the setter ignores assignments.
			/// </summary>
			public override bool NullableVal {get {return false;} set {}}			public enum BinOpStates
			{
				First,
				OP,
				Second,
				Next
			}
			public enum UOPStates
			{
				OP,
				Value
			}
			/// <summary>
			/// LimitValue and SizeValue hold the raw typed numbers. They are converted with
			/// int.Parse only when Output or ToSql runs.
			/// </summary>
			private BinOpStates LimitState = BinOpStates.First;			private UOPStates PageSizeState = UOPStates.OP;			private string LimitValue = ""; private string SizeValue = ""; private OperatorBase CurrLimit;			private OperatorBase CurrPageSize;
			private MemberExpression MembExpr;
			public override void SetValue(object val)
			{

			}
			/// <summary>
			/// Suggestion side of the grammar. It lists candidate tokens for the text being typed
			/// without consuming input. Apart from the Param case, it does not advance State.
			/// </summary>
			public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
			{
				Error = "";
				Hints = "";
				// While an empty token is being deleted, no suggestions are computed and the call
				// reports success.
				if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
				{
					Hits = null;
					return true;
				}

				switch(State)
				{
				case TextToken.Kind.Param:
					// At the member-name stage, matching is delegated to the owning filter. A
					// single unambiguous hit moves this node on to operator matching.
					bool okm = Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
					if(okm && Hits.Count == 1)
					{
						State = TextToken.Kind.Op;
					}
					MatchState = ExprMatchState.Delegated;
					return okm;
				case TextToken.Kind.Op:
					// When the input ends in a separator, the text after it is matched as a
					// finished token. If that separator, or the whole token when there is none, is
					// listed in NoSepOpPrefix, the input counts as not ended and the full text is
					// matched as a prefix.
					var hitsOp = _ops.Where(s=>{
						bool Ended;
						string lastsep;
						Ended = LexicContext.IsInputEnded(TokenStr,out lastsep);
						if(Ended)
						{
							if(lastsep == "")
								Ended = !NoSepOpPrefix.Contains(TokenStr);
							else
								Ended = !NoSepOpPrefix.Contains(lastsep);
						}

						string tkstr = Ended ? lastsep : TokenStr;
						return s.IsAMatch(tkstr, Ended);
					});
					if (hitsOp.Count() > 0)
					{
						Hits = new List<TextToken>();
						foreach(var op in hitsOp)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = op.OP;
							t.Alias = op.Alias;
							t.Pos = pos;
							t.TokenType = TextToken.Kind.Op;
							t.ExprNode = this;
							Hits.Add(t);
						}
						// Several candidates, or a single one while deleting, leave the match
						// Incomplete so the editor keeps offering choices. Exactly one candidate
						// otherwise counts as Matched.
						if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
							MatchState = ExprMatchState.Incomplete;
						else
							MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hits = null;
						MatchState = ExprMatchState.NotMatchStop;
						return false;
					}
				case TextToken.Kind.Value:
					return MatchValue(pos, TokenStr, out Hits, out Hints);
				default:
					MatchState = ExprMatchState.NotMatchStop;
					Hits = null;
					return false;
				}
			}
			/// <summary>
			/// Suggestion counterpart of ParseValue. It follows LimitState to offer keyword
			/// operators, limit operators, a number, or page-size suggestions.
			/// </summary>
			private bool MatchValue(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
			{
				Error = "";
				Hints = "";
				switch(LimitState)
				{
				case BinOpStates.First:
					var hitV1 = _values.Where(s=>{
						bool Ended;
						string lastsep;
						Ended = LexicContext.IsInputEnded(TokenStr,out lastsep);
						if(Ended)
						{
							if(lastsep == "")
								Ended = !NoSepOpPrefix.Contains(TokenStr);
							else
								Ended = !NoSepOpPrefix.Contains(lastsep);
						}

						string tkstr = Ended ? lastsep : TokenStr;
						return s.IsAMatch(tkstr, Ended);
					});
					if (hitV1.Count() > 0)
					{
						Hits = new List<TextToken>();
						foreach(var op in hitV1)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = op.OP;
							t.Alias = op.Alias;
							t.Pos = pos;
							t.TokenType = TextToken.Kind.Op;
							t.ExprNode = this;
							Hits.Add(t);
						}
						if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
							MatchState = ExprMatchState.Incomplete;
						else
							MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hits = null;
						MatchState = ExprMatchState.NotMatchStop;
						return false;
					}
				case BinOpStates.OP:
					var hitLM = _limits.Where(s=>{
						bool Ended;
						string lastsep;
						Ended = LexicContext.IsInputEnded(TokenStr,out lastsep);
						if(Ended)
						{
							if(lastsep == "")
								Ended = !NoSepOpPrefix.Contains(TokenStr);
							else
								Ended = !NoSepOpPrefix.Contains(lastsep);
						}

						string tkstr = Ended ? lastsep : TokenStr;
						return s.IsAMatch(tkstr, Ended);
					});
					if (hitLM.Count() > 0)
					{
						Hits = new List<TextToken>();
						foreach(var op in hitLM)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = op.OP;
							t.Alias = op.Alias;
							t.Pos = pos;
							t.TokenType = TextToken.Kind.Op;
							t.ExprNode = this;
							Hits.Add(t);
						}
						if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
							MatchState = ExprMatchState.Incomplete;
						else
							MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hits = null;
						MatchState = ExprMatchState.NotMatchStop;
						return false;
					}
				case BinOpStates.Second:
					// In the number stage, a token is produced only once IsValueEnded finds its
					// end. Otherwise the numeric hint is shown and the match stays Incomplete.
					Hits = new List<TextToken>();
					int offst;
					string expsep;
					if (IsValueEnded(0, TokenStr, out offst, out expsep))
					{
						var t = LexicContext.SeedToken.CreateNew();
						t.Token_ = TokenStr.Substring(0, offst);
						t.Pos= pos;
						t.TokenType = TextToken.Kind.Value;
						// The value token is attributed to the owning filter rather than to this
						// predicate.
						t.ExprNode = this.Parent_;
						t.Separator = expsep;
						Hits.Add(t);
						MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hints = StringResources.NumValHint;
						MatchState = ExprMatchState.Incomplete;
						return true;
					}
				case BinOpStates.Next:
					return MatchSize(pos, TokenStr, out Hits, out Hints);
				default:
					MatchState= ExprMatchState.NotMatchStop;
					Hits = null;
					return false;
				}
			}

			/// <summary>
			/// Suggestion counterpart of ParseSize, following PageSizeState.
			/// </summary>
			private bool MatchSize(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
			{
				Error = "";
				Hints = "";
				switch(PageSizeState)
				{
				case UOPStates.OP:
					var hitNO = _pageSizeOps.Where(s=>{
						bool Ended;
						string lastsep;
						Ended = LexicContext.IsInputEnded(TokenStr,out lastsep);
						if(Ended)
						{
							if(lastsep == "")
								Ended = !NoSepOpPrefix.Contains(TokenStr);
							else
								Ended = !NoSepOpPrefix.Contains(lastsep);
						}

						string tkstr = Ended ? lastsep : TokenStr;
						return s.IsAMatch(tkstr, Ended);
					});
					if (hitNO.Count() > 0)
					{
						Hits = new List<TextToken>();
						foreach(var op in hitNO)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = op.OP;
							t.Alias = op.Alias;
							t.Pos = pos;
							t.TokenType = TextToken.Kind.Op;
							t.ExprNode = this;
							Hits.Add(t);
						}
						if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
							MatchState = ExprMatchState.Incomplete;
						else
							MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hits = null;
						MatchState = ExprMatchState.NotMatchStop;
						return false;
					}
				case UOPStates.Value:
					Hits = new List<TextToken>();
					int offst;
					string expsep;
					if (IsValueEnded(0, TokenStr, out offst, out expsep))
					{
						var t = LexicContext.SeedToken.CreateNew();
						t.Token_ = TokenStr.Substring(0, offst);
						t.Pos= pos;
						t.TokenType = TextToken.Kind.Value;
						t.ExprNode = this.Parent_;
						t.Separator = expsep;
						Hits.Add(t);
						MatchState = ExprMatchState.Matched;
						return true;
					}
					else
					{
						Hints = StringResources.NumValHint;
						MatchState = ExprMatchState.Incomplete;
						return true;
					}
				default:
					MatchState= ExprMatchState.NotMatchStop;
					Hits = null;
					return false;
				}
			}

			/// <summary>
			/// Consumes input starting at pos. The member name is parsed by the owning filter, so
			/// reaching the Param branch here throws.
			/// </summary>
			public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
			{
				Error = "";
				offset = 0;
				failPos = -1;
				Tokens = null;

				switch(State)
				{
				case TextToken.Kind.Param:
					throw new System.Exception("shouldn't call this branch.");
				case TextToken.Kind.Op:
					// Operators starting at pos are keyed by their text length, so Last picks the
					// longest match. For example, operators of length 5 and 9 that both match at
					// pos resolve to the 9-character one.
					var sots = new SortedDictionary<int, OperatorBase> ();
					foreach (var s in _ops)
					{
						if (LexicContext.StartAt(s.OP, pos, InStr))
							sots.Add (s.OP.Length, s);
					}
					if (sots.Count > 0)
					{
						var kp = sots.Last ();
						Tokens = new List<TextToken> ();						var th = LexicContext.SeedToken.CreateNew ();
						th.Pos = pos;
						th.Token_ = kp.Value.OP;
						// Attach registers a rollback that runs when this token is removed. It
						// clears CompareOp and drops the token from this node's entries.
						th.TokenType = TextToken.Kind.Op;						th.Attach(delegate(TextToken t){CompareOp = null; Entries.Remove(t); RemoveMember(t); });
						Tokens.Add (th);
						offset += kp.Key;
						LexicContext.SkipSpace(pos, InStr, Tokens, ref offset); 
						CompareOp = kp.Value;
						// The state passed here, 6, is the same value the data parser receives as
						// ExitState.
						SetToken (th, this, 6, NextToken);                        
						MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						// On failure, the next word is checked as a prefix of any match operator.
						// A possible prefix reports Incomplete, and anything else reports
						// NotMatchStop. Either way failPos is the start position.
						string nexttk = LexicContext.GetNextToken (pos, InStr, ref offset); 
						var ops = _ops.Where(s => s.OP.StartsWith(nexttk));
						if(ops.Count() == 0) 
							MatchState = ExprMatchState.NotMatchStop;
						else
							MatchState = ExprMatchState.Incomplete;
						failPos = pos;
						return false;
					}
				case TextToken.Kind.Value:
					return ParseValue(pos, InStr, NextToken, out offset, out Tokens, out failPos);
				default:
					MatchState = ExprMatchState.NotMatchStop;
					return false;
				}
			}
			/// <summary>
			/// Parsing side of the value part, following LimitState: keyword operator, limit
			/// operator, limit number, then page size.
			/// </summary>
			private bool ParseValue(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
			{
				Error = "";
				offset = 0;
				failPos = -1;
				Tokens = null;

				switch(LimitState)
				{
				case BinOpStates.First:
					var sots = new SortedDictionary<int, OperatorBase> ();
					foreach (var s in _values)
					{
						if (LexicContext.StartAt(s.OP, pos, InStr))
							sots.Add (s.OP.Length, s);
					}
					if (sots.Count > 0)
					{
						var kp = sots.Last ();
						Tokens = new List<TextToken> ();						var th = LexicContext.SeedToken.CreateNew ();
						th.Pos = pos;
						th.Token_ = kp.Value.OP;
						th.TokenType = TextToken.Kind.Op;						th.Attach(delegate(TextToken t){Value = null; State = TextToken.Kind.Op;Entries.Remove(t); RemoveMember(t); });
						Tokens.Add (th);
						offset += kp.Key;
 						LexicContext.SkipSpace(pos, InStr, Tokens, ref offset); 																														
						Value = kp.Value;

						// The provider supplies the parser for the search text. ExitNode and
						// ExitState make that parser return control to this node when its text
						// ends. LimitState moves to OP, so the next token read here is a limit.
						dtParser = TextIndexProvider.Parser.CreateNew() as DataParserBase;
						dtParser.DataProperty = PropertyName_;
						dtParser.Parent_ = this;
						dtParser.ExitNode = this;
						dtParser.ExitState = 6;
						dtParser.SetToken (th, this, -1, NextToken);							LimitState = BinOpStates.OP;												MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						string nexttk = LexicContext.GetNextToken (pos, InStr, ref offset); 
						var ops = _ops.Where(s => s.OP.StartsWith(nexttk));
						if(ops.Count() == 0) 
							MatchState = ExprMatchState.NotMatchStop;
						else
							MatchState = ExprMatchState.Incomplete;
						failPos = pos;
						return false;
					}
				case BinOpStates.OP:
					var lts = new SortedDictionary<int, OperatorBase> ();
					foreach (var s in _limits)
					{
						if (LexicContext.StartAt(s.OP, pos, InStr))
							lts.Add (s.OP.Length, s);
					}
					if (lts.Count > 0)
					{
						var kp = lts.Last ();
						Tokens = new List<TextToken> ();						var th = LexicContext.SeedToken.CreateNew ();
						th.Pos = pos;
						th.Token_ = kp.Value.OP;
						// Removing the limit token clears the chosen limit and puts the stage back
						// to expecting a limit.
						th.TokenType = TextToken.Kind.Op;						th.Attach(delegate(TextToken t){CurrLimit = null; LimitState = BinOpStates.OP;Entries.Remove(t); RemoveMember(t); });
						Tokens.Add (th);
						offset += kp.Key;
						CurrLimit = kp.Value;
						// "take max" needs no number, so the predicate is complete and control
						// returns to the owning filter. When that filter is a member-access
						// filter, control goes to its outer expression instead. The exit state is
						// ExitState, or 1 when ExitState is -1.
						if(CurrLimit.OP == "take max")
						{
							LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset); 																														
							if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
								(Parent_ as FilterExpr).OutterExpr.SetToken(th, this, ExitState == -1?1:ExitState, NextToken);
							else
								Parent_.SetToken(th, this, ExitState == -1?1:ExitState, NextToken);
						}
						else
						{
							LexicContext.SkipSpace(pos, InStr, Tokens, ref offset); 																														
							// Other limits continue within this node and wait for their number.
							SetToken (th, this, -1, NextToken);							LimitState = BinOpStates.Second;
						}
						MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						string nexttk = LexicContext.GetNextToken (pos, InStr, ref offset); 
						var ops = _ops.Where(s => s.OP.StartsWith(nexttk));
						if(ops.Count() == 0) 
							MatchState = ExprMatchState.NotMatchStop;
						else
							MatchState = ExprMatchState.Incomplete;
						failPos = pos;
						return false;
					}
				case BinOpStates.Second:
					Tokens = new List<TextToken> ();
					int offst;
					string expsep;
					// IsValueEnded yields the absolute end offset, so the number runs from pos to
					// that offset.
					if (IsValueEnded(pos, InStr, out offst, out expsep))
					{
						var t = LexicContext.SeedToken.CreateNew();
						t.Token_ = InStr.Substring(pos, offst - pos);
						t.Pos= pos;
						t.TokenType = TextToken.Kind.Value;						t.Attach(delegate(TextToken th){LimitValue = ""; LimitState = BinOpStates.OP;Parent_.Entries.Remove(th); RemoveMember(th); });
						Tokens.Add(t);
						LimitValue = t.Token_;
						offset = offset + t.Token_.Length;
						// "first" is complete after its number and hands control back like "take
						// max". Any other limit, such as "at page", moves on to page-size parsing.
						if(CurrLimit.OP == "first")
						{
							LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset); 																														
							if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
								(Parent_ as FilterExpr).OutterExpr.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
							else
								Parent_.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
						}
						else
						{
							LexicContext.SkipSpace(pos, InStr, Tokens, ref offset); 																														
							SetToken (t, this, -1, NextToken);
							LimitState = BinOpStates.Next;
						}
						MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						// With no terminating separator, the rest of the input counts as the
						// number only at end of stream or during block parsing. For example, "3  "
						// becomes "3". Otherwise parsing fails at pos.
						if(EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = (pos > 0 ? InStr.Substring(pos) : InStr).TrimEnd();
							t.Pos= pos;
							t.TokenType = TextToken.Kind.Value;							t.Attach(delegate(TextToken th){LimitValue = ""; LimitState = BinOpStates.OP; Parent_.Entries.Remove(th); RemoveMember(th); });
							Tokens.Add(t);
							LimitValue = t.Token_;
							offset = offset + t.Token_.Length;
							if(CurrLimit.OP == "first")
							{
								if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
									(Parent_ as FilterExpr).OutterExpr.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
								else
									Parent_.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
							}
							else
							{
								SetToken (t, this, -1, NextToken);
								LimitState = BinOpStates.Next;
							}
							MatchState = ExprMatchState.SuccessMatch;
							return true;
						}
						else
						{
							failPos = pos;
							MatchState = ExprMatchState.NotMatchStop;
							return false;
						}
					}
				case BinOpStates.Next:
					return ParseSize(pos, InStr, NextToken, out offset, out Tokens, out failPos);
				default:
					MatchState = ExprMatchState.NotMatchStop;
					return false;
				}
			}

			/// <summary>
			/// Parsing side of the page-size part: the size operator, then a number that completes
			/// the predicate and hands control back.
			/// </summary>
			private bool ParseSize(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
			{
				Error = "";
				offset = 0;
				failPos = -1;
				Tokens = null;

				switch(PageSizeState)
				{
				case UOPStates.OP:
					var sotNO = new SortedDictionary<int, OperatorBase> ();
					foreach (var s in _pageSizeOps)
					{
						if (LexicContext.StartAt(s.OP, pos, InStr))
							sotNO.Add (s.OP.Length, s);
					}
					if (sotNO.Count > 0)
					{
						var kp = sotNO.Last ();
						Tokens = new List<TextToken> ();						var th = LexicContext.SeedToken.CreateNew ();
						th.Pos = pos;
						th.Token_ = kp.Value.OP;
						// Removing the size operator token clears it and returns LimitState to
						// Second.
						th.TokenType = TextToken.Kind.Op;						th.Attach(delegate(TextToken t){CurrPageSize = null; LimitState = BinOpStates.Second;Entries.Remove(t); RemoveMember(t); });
						Tokens.Add (th);
						offset += kp.Key;
						LexicContext.SkipSpace(pos, InStr, Tokens, ref offset); 																														
						CurrPageSize = kp.Value;
						SetToken (th, this, -1, NextToken);						PageSizeState = UOPStates.Value;												
						MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						string nexttk = LexicContext.GetNextToken (pos, InStr, ref offset); 
						var ops = _ops.Where(s => s.OP.StartsWith(nexttk));
						if(ops.Count() == 0) 
							MatchState = ExprMatchState.NotMatchStop;
						else
							MatchState = ExprMatchState.Incomplete;
						failPos = pos;
						return false;
					}
				case UOPStates.Value:
					Tokens = new List<TextToken> ();
					int offsz;
					string sizesep;
					if (IsValueEnded(pos, InStr, out offsz, out sizesep))
					{
						var t = LexicContext.SeedToken.CreateNew();
						t.Token_ = InStr.Substring(pos, offsz - pos);
						t.Pos= pos;
						t.TokenType = TextToken.Kind.Value;						t.Attach(delegate(TextToken th){SizeValue = ""; PageSizeState = UOPStates.OP;Parent_.Entries.Remove(th); RemoveMember(th); });
						Tokens.Add(t);
						SizeValue = t.Token_;
						offset = offset + t.Token_.Length;
						LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset); 																														
						if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
							(Parent_ as FilterExpr).OutterExpr.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
						else
							Parent_.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
						MatchState = ExprMatchState.SuccessMatch;
						return true;
					}
					else
					{
						if(EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
						{
							var t = LexicContext.SeedToken.CreateNew();
							t.Token_ = (pos > 0 ? InStr.Substring(pos) : InStr).TrimEnd();
							t.Pos= pos;
							t.TokenType = TextToken.Kind.Value;							t.Attach(delegate(TextToken th){SizeValue = ""; PageSizeState = UOPStates.OP;Parent_.Entries.Remove(th); RemoveMember(th); });
							Tokens.Add(t);
							SizeValue = t.Token_;
							offset = offset + t.Token_.Length;
							if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
								(Parent_ as FilterExpr).OutterExpr.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
							else
								Parent_.SetToken(t, this, ExitState == -1?1:ExitState, NextToken);
							MatchState = ExprMatchState.SuccessMatch;
							return true;
						}
						else
						{
							failPos = pos;
							MatchState = ExprMatchState.NotMatchStop;
							return false;
						}
					}
				default:
					MatchState = ExprMatchState.NotMatchStop;
					return false;
				}
			}
			/// <summary>
			/// Convenience overloads default translatestr to true and the parallel expression to
			/// null.
			/// </summary>
			public override Expression Output(Expression d, out string strexpr)
			{
				return Output(d,null, true, out strexpr);
			}
			public override Expression Output(Expression d, bool translatestr, out string strexpr)
			{
				return Output(d,null, translatestr, out strexpr);
			}
			public override Expression Output(Expression d, Expression p, out string strexpr)
			{
				return Output(d, p, true, out strexpr);
			}
			/// <summary>
			/// Builds provider.SearchX(context, searchText).Contains(d.Id). The Contains method is
			/// looked up on whatever type the chosen search method returns, taking MemberType. The
			/// provider and a new CallContext are embedded as constants, so evaluating the
			/// expression runs the index search.
			/// </summary>
			public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
			{
				// The member compared against the returned ids, read from the entity expression.
				MembExpr = Expression.PropertyOrField(d, PropertyName_);

				ConstantExpression cprov = Expression.Constant(TextIndexProvider, typeof(CommentRepoBase.ITextIndexProvider));
                switch(CurrLimit.OP)
                {
                case "take max":
					var mif = typeof(CommentRepoBase.ITextIndexProvider).GetMethod("SearchAll");
					var mifec = mif.ReturnType.GetMethod("Contains", new Type[]{MemberType});
					ConstantExpression pscList = Expression.Constant(new CallContext());
					var mcall = Expression.Call(cprov, mif, new []{pscList, dtParser.Output(d,p, translatestr, out string textstr1)});
					var mcallec = Expression.Call(mcall, mifec, new []{MembExpr});
					strexpr = translatestr?string.Format(CompareOp.Format,LexicContext.TranslateResource(DisplayName_),string.Format(Value.Format, textstr1)):"";
					return mcallec;
                case "first":
					var fif = typeof(CommentRepoBase.ITextIndexProvider).GetMethod("SearchFirst");
					var fifec = fif.ReturnType.GetMethod("Contains", new Type[]{MemberType});
					ConstantExpression pscFirst = Expression.Constant(new CallContext());
					// LimitValue is parsed here, so non-numeric text throws a FormatException from
					// int.Parse.
					ConstantExpression pscNum = Expression.Constant(int.Parse(LimitValue));
					var fcall = Expression.Call(cprov, fif, new []{pscFirst, dtParser.Output(d, p, translatestr, out string textstr2), pscNum});
					var fcallec = Expression.Call(fcall, fifec, new []{MembExpr});
					strexpr = translatestr?string.Format(CurrLimit.Format, string.Format(CompareOp.Format,LexicContext.TranslateResource(DisplayName_),string.Format(Value.Format, textstr2)), pscNum):"";
					return fcallec;
                case "at page":
					var paif = typeof(CommentRepoBase.ITextIndexProvider).GetMethod("SearchBlock");
					var paifec = paif.ReturnType.GetMethod("Contains", new Type[]{MemberType});
					ConstantExpression pscBlock = Expression.Constant(new CallContext());
					// The typed page number is 1-based and the search takes a 0-based block. A
					// LimitValue of 3 with a SizeValue of 20 searches block 2 with 20 ids per
					// block.
					ConstantExpression pscNo = Expression.Constant(int.Parse(LimitValue)-1);
					ConstantExpression pscSize = Expression.Constant(int.Parse(SizeValue));
					var pacall = Expression.Call(cprov, paif, new []{pscBlock, dtParser.Output(d,p, translatestr, out string textstr3), pscNo, pscSize});
					var pacallec = Expression.Call(pacall, paifec, new []{MembExpr});
					strexpr = translatestr?
						string.Format(CurrLimit.Format, string.Format(CompareOp.Format,LexicContext.TranslateResource(DisplayName_),string.Format(Value.Format, textstr3)), LimitValue):"";
					// The readable text nests three formats: the page-size format wraps the limit
					// format, which wraps the comparison format.
					strexpr = translatestr?string.Format(CurrPageSize.Format, strexpr, SizeValue):"";
					return pacallec;
                default:
					strexpr = "";return null;
                }
			}
			/// <summary>
			/// Runs the index search while the SQL is built and embeds the returned ids as
			/// literals, so the database query itself never touches the index.
			/// </summary>
			public override void ToSql(CallContext cntx,IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
			{
				// The data parser writes into a scratch query, whose filter text becomes the index
				// query string. The readable expr it produces is then reset to empty.
				SqlQueryExpr _expr = new SqlQueryExpr();
				dtParser.ToSql(cntx, rspecs, _expr,joins, out expr);
				string result = "";
				var theindex = _expr.FilterExpr.ToString();
				List<int> retIds = null;
				switch(CurrLimit.OP)
				{
					case "take max":
						retIds = TextIndexProvider.SearchAll(cntx, theindex);
                        break;
					case "first":
						retIds = TextIndexProvider.SearchFirst(cntx, theindex, Int32.Parse(LimitValue));
						break;
					case "at page":
						retIds = TextIndexProvider.SearchBlock(cntx, theindex, Int32.Parse(LimitValue) - 1, Int32.Parse(SizeValue));
						break;
				}
				expr = "";
				// An empty result becomes "1<>1", which matches no rows. This avoids writing an IN
				// list with no elements.
				if (retIds.Count > 0)
				{
					string rpath;
					// Inside a navigation, the join alias path set by SqlChainTrans qualifies the
					// column. Otherwise the column is qualified by the mapped schema and the
					// quoted set name.
					if(sqlexpr.PathAppended)
					 	rpath = sqlexpr.CurrentPath;
					else
					 	rpath = rspecs.mapSchema(SetPath_) + rspecs._elq + SetName_ +rspecs._erq + ".";
					rpath = rpath + rspecs._elq + "Id" +rspecs._erq;
					sqlexpr.FilterExpr.Append(rpath + " IN ( ");
					// Ids are joined with ", ". For example, ids 5, 9 and 12 give an Id column
					// followed by "IN ( 5, 9, 12 )".
					for (int i = 0; i < retIds.Count; i++)
					{
						result = result + (i == 0 ? "" : ", ") + retIds[i];
					}
					sqlexpr.FilterExpr.Append(result + " )");
				}
				else
					sqlexpr.FilterExpr.Append("1<>1");
				return;
			}
		}
	}
}
