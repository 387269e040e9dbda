/*
 * Builds filter expression nodes for Badge records in a token-driven expression editor, and turns
 * them into LINQ expressions or SQL. BadgeFilter registers typed predicates for the Id, UserId,
 * Date and Name columns, plus a "UserRef." lead. That lead hands both LINQ building (ChainTrans)
 * and SQL building (SqlChainTrans) to a nested UserFilter; the SQL path joins Badges.UserId to
 * Users.Id in the shared SetRefTree. ObjectPredicate first matches or parses an operator, then a
 * value, keeping its progress in State and MatchState. Its operator list is filled from NullOps
 * only for nullable members. It emits a LINQ Equal/NotEqual against a null constant, or an SQL "Is
 * Null"/"Is Not Null" on a foreign-key column.
 */
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
namespace GarreLix.RDB.Data.StackExchange{
	using System;
	using System.Collections.Generic;
	
	using System.Linq;
	
	using System.Linq.Expressions;
	
	using System.Reflection;
	
	
	
	
	using System.Text.RegularExpressions;
	using GarreLix.RDB.Data.StackExchange.Resources;
	
	
	
	
	public class BadgeFilter:FilterExpr{
	
	    /// <summary>
	    /// Nested filter for the "UserRef." path, created on first request in GetFilter and then
	    /// reused. While it is non-null, ChainTrans and SqlChainTrans render through it instead of
	    /// through the base implementation.
	    /// </summary>
	    private UserFilter __UserRef;
	    /// <summary>
	    /// Predicate choices offered in the normal state; the Options getter switches to
	    /// _alterOptions when a unary operator is pending.
	    /// </summary>
	    private List<PredicateMap> _options;
	    protected System.Type EntityType;
		
	    
	    public BadgeFilter()
	    : this(false)
	    {}
	    
	    
	    /// <summary>
	    /// MemberOpts true builds this filter as the target of a member path, as GetFilter does
	    /// with UserFilter(true). In that mode the "(" sub-expression and "!" not entries are left
	    /// out, _alterOptions stays empty, and MemberAccess records the mode for predicates that
	    /// finish inside it.
	    /// </summary>
	    public BadgeFilter(bool MemberOpts)
	    {
	    	_options = new List<PredicateMap>();
	    	EntityType = typeof(GarreLix.RDB.Data.StackExchange.Badge);
			
			// Each column gets a typed predicate parented to this filter and wrapped in a
			// PredicateMap keyed by column and display lead. The integer columns convert typed
			// text with int.Parse, which throws FormatException on non-numeric text.
			var c_1 = new NumericPredicate("dbo","Badges",
			typeof(GarreLix.RDB.Data.StackExchange.Badge),
			typeof(System.Int32),
			"Id","Id",false,false,
			v=> int.Parse(v));
			c_1.Parent_ = this;
			var p_1 = new PredicateMap("dbo","Badges","Id",
			"Id",c_1);
			_options.Add(p_1);
            var c_2 = new NumericPredicate("dbo","Badges",
			typeof(GarreLix.RDB.Data.StackExchange.Badge),
			typeof(System.Int32),
			"UserId","UserId",false,false,
			v=> int.Parse(v));
			c_2.Parent_ = this;
			var p_2 = new PredicateMap("dbo","Badges","UserId",
			"UserId",c_2);
			_options.Add(p_2);
            // Date values are handled as UTC through the DateTimeKind passed here.
            var c_3 = new DateTimePredicate("dbo","Badges",
			typeof(GarreLix.RDB.Data.StackExchange.Badge),
			typeof(System.DateTime),
			"Date","Date",false,false,DateTimeKind.Utc);
			c_3.Parent_ = this;
			var p_3 = new PredicateMap("dbo","Badges","Date",
			"Date",c_3);
			_options.Add(p_3);
            var c_4 = new StringPredicate("dbo","Badges",
			typeof(GarreLix.RDB.Data.StackExchange.Badge),
			typeof(System.String),
			"Name","Name",false,false);
			c_4.xType_ = "String";
			c_4.dbType_ = "NVarChar";
			c_4.Parent_ = this;
			var p_4 = new PredicateMap("dbo","Badges","Name",
			"Name",c_4);
			_options.Add(p_4);
            // This entry has no predicate attached; choosing the "UserRef." lead goes through
            // IsParentAccess and GetFilter instead.
            var m_1 = new PredicateMap("dbo","Badges","UserRefDot","UserRef.");
			_options.Add(m_1);
						
			if (!MemberOpts){
				var m_2 = new PredicateMap("dbo","Badges","","(") { Description = "Sub-expression" };
				_options.Add(m_2);
			    
			}
			
			if (!MemberOpts){
			var l_3 = new PredicateMap("dbo","Badges","","!"){ Description="Not"};
			_options.Add(l_3);
			}
					
			// Reduced choice list used while a unary operator applies: only the sub-expression
			// opener, or nothing at all in member-access mode.
			_alterOptions = new List<PredicateMap>();
			if (!MemberOpts){
				var m_2 = new PredicateMap("dbo","Badges","","(") { Description = "Sub-expression" };
				_alterOptions.Add(m_2);
			}
			MemberAccess = MemberOpts;
					
			
	    }
		
		protected UserFilter _UserRef{
		   get{return __UserRef;}
		   set{__UserRef= value; }
	   }
		
		#region new/transform
		/// <summary>
		/// Copies are built with the parameterless constructor, so they are never in member-access
		/// mode; only EOF (and IsHost in the overload) carries over.
		/// </summary>
		public override  IExpressionNode CreateNew()
		{
			return new BadgeFilter(){EOF=this.EOF};
		}
		public override FilterExpr CreateNew(bool host)
		{
			return new BadgeFilter(){IsHost=host,EOF=this.EOF};
		}
		#endregion
		
		
		
		
		/// <summary>
		/// For example, once "!" has set Uop on a node that is not a group, the only offer left is
		/// "(", so the negation is followed by a sub-expression.
		/// </summary>
		public override List<PredicateMap> Options{
			get{
				if (childUop != null || (Uop != null && !this.IsGroup))
					return _alterOptions;
				return _options;
			}
		}
		
		#region implementations
		
		public override bool IsParentAccess(string Lead)
		{
			return Lead == "UserRef.";
		}
		
		/// <summary>
		/// Only "UserRef." yields a filter. It is created once with OutterExpr pointing back here,
		/// which ObjectPredicate uses to hand finished tokens to this outer filter rather than to
		/// the member filter.
		/// </summary>
		public override IExpressionNode GetFilter(string Lead)
		{
			switch(Lead)
			{
				case "UserRef."
				:
					if (_UserRef == null)
					{ _UserRef = new UserFilter(true); _UserRef.OutterExpr = this;}
					return _UserRef;
			 default:
					return null;
			}
		}
		
		 
		/// <summary>
		/// With a UserRef sub-filter, d.UserRef (and p.UserRef when p is given) is passed down, and
		/// the text joins the translated "UserRef" name with the nested text via MemberAccessFmt.
		/// Without one, the base class renders this filter's own predicates.
		/// </summary>
		public override System.Linq.Expressions.Expression ChainTrans(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p,bool translatestr,out string strexpr)
		{
			if (_UserRef != null)
			{
				if (p!=null) p = System.Linq.Expressions.Expression.PropertyOrField(p, "UserRef");
				string UserReflext;
				var exprResult_1 = _UserRef.Output(System.Linq.Expressions.Expression.PropertyOrField(d, "UserRef"), p,translatestr,out UserReflext); 
				
				strexpr = translatestr?string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef",null), UserReflext):"";
    			return exprResult_1;
			}
			else
			{
				return base.ChainTrans(d, p,translatestr,out strexpr);
			}
		}
		
		public override void SqlChainTrans(CallContext cntx,IRepoSpecs rspecs, SqlQueryExpr sqlexpr,SetRefTree joins,
			object entity,
			bool translatestr,
			out string expr)		
		{
			if (_UserRef != null)
			{
				joins.UniqueRequired = false;
				
                // Requires the current DB context to be a StackExchangeRepoBase, since its Badge
                // repository serves both to load the related user and as the join's SetRef.
                var selfRepo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateBadgeRepo();
				var currEntity = entity as GarreLix.RDB.Data.StackExchange.Badge;
				// When rendering against a concrete Badge whose UserRef is not loaded yet, it is
				// loaded first so the nested filter receives the related user as its entity.
				if (currEntity != null && currEntity.UserRef == null)
				{ currEntity.UserRef = selfRepo.LoadUpperUserRef(cntx,currEntity); }
				
				SetRefInfo jnfo;
				// At the top level the join is looked up among the root references, otherwise
				// among the children of the current reference. Keying on MemberRef "_UserRef_"
				// makes repeated UserRef conditions reuse one join, Badges.UserId = Users.Id,
				// instead of adding another.
				if (joins.CurrentRef == null)
				{
					jnfo = joins.RefRoots.Where(d=>d.MemberRef == "_UserRef_").SingleOrDefault();
					if (jnfo == null)
					{
					  jnfo = new SetRefInfo();
					  jnfo.JointSetPath_ = rspecs.mapSchema("dbo");
						jnfo.JointSetName_ = "Users";
						jnfo.JointKeys_ = new string[]{"Id"};
						jnfo.CurrSetPath_ = rspecs.mapSchema("dbo");
						jnfo.CurrSetName_ = "Badges";
						jnfo.CurrKeys_ = new string[]{
							"UserId"};
						jnfo.MemberRef = "_UserRef_";
					
					  joins.RefRoots.Add(jnfo);
				    }
				}
				else
				{
					jnfo = joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "_UserRef_").SingleOrDefault();
					if (jnfo == null)
					{
						jnfo = new SetRefInfo();
						jnfo.JointSetPath_ = rspecs.mapSchema("dbo");
						jnfo.JointSetName_ = "Users";
						jnfo.JointKeys_ = new string[]{"Id"};
						jnfo.CurrSetPath_ = rspecs.mapSchema("dbo");
						jnfo.CurrSetName_ = "Badges";
						jnfo.CurrKeys_ = new string[]{
							"UserId"};
						jnfo.MemberRef = "_UserRef_";
						
						joins.CurrentRef.ChildRefs.Add(jnfo);
					    // The back link lets GetRefPath build the nested join's path through its
					    // ancestors.
					    jnfo.ParentRef = joins.CurrentRef;
					}
				}
				
				// The current reference is swapped to this join while the nested filter renders,
				// so its columns are prefixed with the join path from GetRefPath("_") plus ".".
				// PathAppended tells predicates such as ObjectPredicate.ToSql to use that path
				// instead of schema.table. The saved reference is restored afterwards so later
				// sibling predicates resolve against the original table.
				var currRef = joins.CurrentRef;
				joins.CurrentRef = jnfo;
				jnfo.SetRef = selfRepo;
				sqlexpr.CurrentPath = jnfo.GetRefPath("_") + ".";
				sqlexpr.PathAppended = true;
				string UserReflext;
				_UserRef.ToSql(cntx,rspecs,sqlexpr,joins,currEntity == null ? null : currEntity.UserRef,
					translatestr,out UserReflext); 
				
				expr = translatestr?string.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("UserRef",null), UserReflext):"";
				joins.CurrentRef = currRef;
    			return;
			}
			else
			{
				base.SqlChainTrans(cntx,rspecs, sqlexpr, joins, entity, translatestr,out expr);
			}
		}
		
	 #endregion
	}
	
	/// <summary>
	/// Predicate for an object-valued member that can only be tested against null. Operators come
	/// from NullOps, and the only value literal is "null".
	/// </summary>
	public class ObjectPredicate:UnitPredicateBase{
		  
		  private List<OperatorBase> _ops = new List<OperatorBase>();
	      /// <summary>
	      /// Candidate value literals; typed text is lower-cased before prefix comparison, so
	      /// matching ignores case.
	      /// </summary>
	      private string[] Values = new string[]{"null"};
		  /// <summary>
		  /// Holds an empty Nullable&lt;bool&gt;, which boxes to null, and otherwise stays null;
		  /// Output uses it as the constant compared with the member.
		  /// </summary>
		  private object nullValue;
		  /// <summary>
		  /// Member-path pattern, built on first use from PropertyName_ and kept for this instance.
		  /// </summary>
		  private Regex reg_memb;
		  private MemberExpression MembExpr;
		  
		  public ObjectPredicate():base(){}
		  public ObjectPredicate(string setpath, string setname,
		      System.Type etype,
		      System.Type mtype,
		      string property,
		      string name,
		      string fkeyprop, string fkeyname,
		      bool canbenull,bool wrapped)
		  {
		  	SetPath_ = setpath;
		  	SetName_ = setname;
		  	EntityType = etype;
		  	MemberType = mtype;
		  	PropertyName_ = property;
		  	DisplayLabel = name;
		  	FKeyProperty = fkeyprop;
		  	FKeyName = fkeyname;
		  	NullableVal = canbenull;
		  	Wrapped = wrapped;
		  	
		  	// Only nullable members receive operators; a non-nullable member keeps an empty _ops,
		  	// so the Op state of MatchOps and ParseExpr never matches.
		  	if (NullableVal) 
		  	{
		  		foreach (var op in NullOps)
		  		{
		  			this._ops.Add(op);
		  		}
		  		nullValue=new System.Nullable<bool>();
		  		
		  	}
		  }
		     
						
		  /// <summary>
		  /// Runs the constructor again so the operator list is rebuilt from NullOps; only EOF is
		  /// copied besides the constructor arguments, so a chosen CompareOp does not carry over.
		  /// </summary>
		  public override UnitPredicateBase Clone()
		  {
		  	return new ObjectPredicate(SetPath_,SetName_,EntityType,MemberType,PropertyName_,DisplayLabel,FKeyProperty,FKeyName
		  	,this.NullableVal,this.Wrapped){EOF=this.EOF};
		  }
		  
		  public override IExpressionNode CreateNew()
		  {
		  	return new ObjectPredicate(){EOF=this.EOF};
		  }
		  
		  public override List<OperatorBase> Operators
		  {
		  	 get{return _ops;}
		  	 set{_ops = value;}
		  }
		  
		  public override string SetPath_
		  {get;set;}
		  public override string SetName_ 
		  {get;set;}
		  public override string PropertyName_ 
		  {get;set;}
		  
		  public string DisplayLabel
		  {get;set;}
		  
		  public string FKeyProperty
		  {get;set;}
		  
		  public string FKeyName
		  {get;set;}
		  
		  
		  public override bool NullableVal
		  {get;set;}
		  
		  /// <summary>
		  /// Ignores the value, since the comparison is always against null.
		  /// </summary>
		  public override void SetValue(object val)
		  {
		  	
		  }
		   	  
		  /// <summary>
		  /// Produces completion candidates for the text being typed in the current State. Deleting
		  /// an empty token succeeds with no hits.
		  /// </summary>
		  public override bool MatchOps(int pos,string TokenStr,out List<TextToken> Hits,out string Hints)
		  {
		  	string currtk;bool ended;
		  	Error = "";
		  	Hints = "";
		  	
		  	if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
		  	{
		  		Hits = null;
		  		return true;
		  	}
		  	
		  	switch(State){
		  	  // In the parameter state, matching is delegated to the parent; one unambiguous hit
		  	  // moves this predicate on to operator matching.
		  	  case TextToken.Kind.Param:
		  	  	     
		  	       var rslt = Parent_.MatchOps(pos,TokenStr,out Hits,out Hints);
		  	       if (rslt && Hits.Count == 1)
		  	       {
		  	       	State = TextToken.Kind.Op;
		  	       }
		  	       
		  	       MatchState = ExprMatchState.Delegated;
		  	       return rslt;
		  	      
		  	         
		  	  case TextToken.Kind.Op:
		  	  	  
		  	  	  // When the input looks ended but the text (or its current token) is in
		  	  	  // NoSepOpPrefix, it is still treated as open, so the whole typed text is matched
		  	  	  // as a partial operator.
		  	  	  ended = LexicContext.IsInputEnded(TokenStr,out currtk);
		  	  	  if (ended)
		  	  	  {
		  	  	  	if (currtk == "")
		  	  	  	{
		  	  	  		
		  	  	  		ended = !this.NoSepOpPrefix.Contains(TokenStr);
		  	  	  	}
		  	  	  	else
		  	  	  	{
		  	  	  		
		  	  	  		ended = !this.NoSepOpPrefix.Contains(currtk);
		  	  	  	}
		  	  	  }
		  	  	  
		  	  	  var tkstr = ended ? currtk : TokenStr; 
		  	  	  
		  	  	  var hitOp = _ops.Where(s=>s.IsAMatch(tkstr,ended));
		  	  	 
		  	  	  
		  	  	  if (hitOp.Count() == 0)
		  	  	  {
		  	  	  	Hits = null;
		  	  	  	MatchState = ExprMatchState.NotMatchStop;
		  	  	  	return false;
		  	  	  }
		  	  	  
		  	  	  Hits = new List<TextToken>();
		  	  	  
		  	  	  foreach(var op in hitOp)
		  	  	  {
		  	  	  	TextToken resulttk = LexicContext.SeedToken.CreateNew();
		  	  	  	resulttk.Token_ = op.OP;
		  	  	  	resulttk.Alias = op.Alias;
		  	  	  	resulttk.Pos = pos;
		  	  	  	resulttk.TokenType = TextToken.Kind.Op;
		  	  	  	resulttk.ExprNode = this;
		  	  	  	Hits.Add(resulttk);
		  	  	  }
		  	  	  // Several candidates, or a single one while the user is deleting, leave the
		  	  	  // match Incomplete so no choice is forced; one candidate otherwise counts as
		  	  	  // Matched.
		  	  	  if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
		  	  	  { MatchState = ExprMatchState.Incomplete; }
		  	  	  else { MatchState = ExprMatchState.Matched; }
		  	  	  return true;
		  	  	
		  	  case TextToken.Kind.Value:
		  	  	  Hits = new List<TextToken>();
		  	  	  
		  	  	  // Example: "Nu" lowers to "nu", a prefix of "null", giving one hit and Matched;
		  	  	  // "x" gives none and NotMatchStop. Value hits name the parent as their node.
		  	  	  var matches = Values.Where(s=>s.StartsWith(TokenStr.ToLower()));
		  	  	  
		  	  	  if (matches.Count() == 0)
		  	  	  {
		  	  	  	MatchState = ExprMatchState.NotMatchStop;
		  	  	  	return false;
		  	  	  }
		  	  	  
		  	  	  foreach(var m in matches)
		  	  	  {
		  	  	    TextToken resulttk = LexicContext.SeedToken.CreateNew();
		  	  	    resulttk.Token_ = m;
		  	  	    resulttk.Pos = pos;
		  	  	    resulttk.TokenType = TextToken.Kind.Value;
		  	  	    resulttk.ExprNode = this.Parent_;
		  	        Hits.Add(resulttk);
		  	  	  }
		  	  	  
		  	  	  
		  	  	  if (Hits.Count == 1){MatchState = ExprMatchState.Matched;}
		  	  	  else {MatchState = ExprMatchState.Incomplete;}
		  	  	  return true;
		  	  	  
		  	  default:
		  	  	   MatchState = ExprMatchState.NotMatchStop;
		  	  	   Hits = null;
		  	  	   return false; 
		  	}
		  	
		  }
		  
		  
		  
		  /// <summary>
		  /// Consumes the operator or value text at pos in InStr, advances offset past it and
		  /// trailing space, and passes the resulting token to the node that continues parsing. The
		  /// parameter state is handled elsewhere and throws here.
		  /// </summary>
		  public override bool ParseExpr(int pos,string InStr,TextToken NextToken,out int offset,out List<TextToken> Tokens,out int failPos)
		  {
		  	string nexttk;
		  	
		  	Error = "";
		  	offset=0;
		  	failPos=-1;
		  	Tokens = null;
		  	
		  	switch(State){
		  	  case TextToken.Kind.Param:
		  	  	  throw new Exception("shouldn't call this branch.");
		  	  	  
		  	  case TextToken.Kind.Op:
		  	  	  
		  	  	
		  	  	  
		  	  	  // Operators are keyed by length, so when several start at pos, Last() picks the
		  	  	  // longest one.
		  	  	  var matches = new SortedDictionary<int,OperatorBase>();
		  	  	  
		  	  	  foreach (var op in this._ops)
		  	  	  {
		  	  	    if (LexicContext.StartAt(op.OP,pos,InStr)){matches.Add(op.OP.Length,op);}
		  	  	  }
		  	  	  
		  	  	  if (matches.Count > 0){
		  	  	  	
		  	  	    var lastop = matches.Last();
		  	  	  	
		  	  	  	
		  	  	  	
		  	  	  	Tokens = new List<TextToken>();
		  	  	  	TextToken mattk = LexicContext.SeedToken.CreateNew();
		  	  	  	mattk.Pos = pos;
		  	  	  	mattk.Token_ = lastop.Value.OP;
		  	  	  	mattk.TokenType = TextToken.Kind.Op;
		  	  	  	// The attached callback undoes the match when the token is removed: it clears
		  	  	  	// CompareOp, drops the token and its members, and calls Resetter if parsing
		  	  	  	// began at the operator.
		  	  	  	mattk.Attach((t)=>{
		  	  	  		                           
		  	  	  		//remove tokem and dummy.Then members on exit
		  	  	  		CompareOp = null;
		  	  	  		Entries.Remove(t);
		  	  	  		RemoveMember(t);
		  	  	  		if (Resetter != null && InitState == TextToken.Kind.Op) Resetter(t);
		  	  	  		});
		  	  	  	Tokens.Add(mattk);
		  	  	  	
		  	  	  	offset += lastop.Key;
		  	  	  	LexicContext.SkipSpace(pos,InStr,Tokens,ref offset);
		  	  	  	CompareOp = lastop.Value;
		  	  	  	// An operator not ending in "null" goes back to this predicate with state 6 to
		  	  	  	// await a value. An operator ending in "null" completes the predicate: the
		  	  	  	// token goes to the parent, or to the outer filter when the parent is a
		  	  	  	// member-access filter, with ExitState or 1 when it is -1.
		  	  	  	if (!CompareOp.OP.EndsWith("null"))
		  	  	  	{
		  	  	  		SetToken(mattk,this,6,NextToken);
		  	  	  	}
		  	  	  	else
		  	  	  	{
		  	  	  		if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		  	  	  		{
		  	  	  			(Parent_ as FilterExpr).OutterExpr.SetToken(mattk,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		}
		  	  	  		else
		  	  	  		{
		  	  	  			Parent_.SetToken(mattk,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		}
		  	  	  	}
		  	  	  	
		  	  	  	MatchState = ExprMatchState.SuccessMatch;
		  	  	  	return true;
		  	  	  }
		  	  	  else
		  	  	  {
		  	  	  	
		  	  	  	//incomplete
		  	  	  	//end if no operator matchs
		  	  	  	
		  	  	  	nexttk = LexicContext.GetNextToken(pos,InStr,ref offset);
		  	  	  	// With no operator at pos, the next word decides the outcome: if it is a
		  	  	  	// prefix of some operator, the input is Incomplete, otherwise NotMatchStop;
		  	  	  	// failPos marks where parsing stopped.
		  	  	  	var dtstm_matches = _ops.Where(s=>s.OP.StartsWith(nexttk));
		  	  	  	if (dtstm_matches.Count() == 0)
		  	  	  	{MatchState = ExprMatchState.NotMatchStop;}	
		  	  	  	else
		  	  	  	{MatchState = ExprMatchState.Incomplete;}	
		  	  	  	
		  	  	  	failPos = pos;
		  	  	  	return false;
		  	  	  }
		  	  	  
		  	  	  case TextToken.Kind.Value:
		  	  	  	
		  	  	  	 Tokens = new List<TextToken>();
		  	  	  	 
		  	  	  	 var matvals = Values.Where(s=> LexicContext.StartAt(s,pos,InStr));
		  	  	  	 if (matvals.Count() == 0)
		  	  	  	 {
	  	  	             if (reg_memb == null)
	  	  	             {reg_memb = new Regex(@"\b(?<n>\w+(?:\.\w+)*)\."+PropertyName_+@"(?<v>\.Value)?\b",RegexOptions.Compiled);}
	  	  	             nexttk = LexicContext.GetNextToken(pos,InStr,ref offset);
	  	  	             var mtc = reg_memb.Match(nexttk);
	  	  	             
	    	 	           	 if (offset > (nexttk.Length - pos) && mtc.Success){
	    	 	           	 	
	    	 	           	 	TextToken mattk2 = LexicContext.SeedToken.CreateNew();
	  	  	  	  	 	     mattk2.Token_ = nexttk; 
	    	 	           	 	mattk2.Pos = pos;
	    	 	           	 	mattk2.TokenType = TextToken.Kind.Value;
	    	 	           	 	mattk2.Attach( t=>{
	    	 	           	 		                          //remove tokem and dummy.Then members on exit 
	    	 	           	 		                          State = TextToken.Kind.Op;	
		  	  	  	  	 	     Parent_.Entries.Remove(t);
		  	  	  		         RemoveMember(t);
		  	  	  		         if (Resetter != null && InitState == TextToken.Kind.Value) Resetter(t);
		  	  	  		         });
	    	 	           	 	
	    	 	           	 	Tokens.Add(mattk2);
	    	 	           	 	
	    	 	           	 	LexicContext.SkipSpace(pos,InStr,Tokens,BlockMode,ref offset);
	    	 	           	 	
	    	 	           	 	if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		  	  	  		    {
		  	  	  			   (Parent_ as FilterExpr).OutterExpr.SetToken(mattk2,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		    }
		  	  	  		    else
		  	  	  		    {
		  	  	  			   Parent_.SetToken(mattk2,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		    }
	    	 	           	 	MatchState = ExprMatchState.SuccessMatch;
	    	 	           	 	return true;
	    	 	           	 }
	    	 	           	 
		  	  	  	  	 MatchState = ExprMatchState.NotMatchStop;	
		  	  	  	  	 failPos = pos;
		  	  	  	  	 return false;
		  	  	  	 }
	  	  	  	     else if (matvals.Count() == 1)
	  	  	  	     {
	  	  	  	     	
	  	  	  	     	TextToken mattk3 = LexicContext.SeedToken.CreateNew();
	  	  	  	     	mattk3.Token_ = matvals.First();
	  	  	  	     	mattk3.Pos = pos;
	  	  	  	     	mattk3.TokenType = TextToken.Kind.Value;
	  	  	  	     	mattk3.Attach((t)=>{
	    	 	           	 		                          //remove tokem and dummy.Then members on exit 
	    	 	           	 		                          State = TextToken.Kind.Op;	
		  	  	  	  	 	     Parent_.Entries.Remove(t);
		  	  	  		         RemoveMember(t);
		  	  	  		         if (Resetter != null && InitState == TextToken.Kind.Value) Resetter(t);
		  	  	  		         });
	    	 	           	 	
	    	 	           	 	Tokens.Add(mattk3);
	    	 	           	 	// The offset moves past the literal, then past any following
	    	 	           	 	// whitespace.
	    	 	           	 	offset += mattk3.Token_.Length;
	    	 	           	 	LexicContext.SkipSpace(pos,InStr,Tokens,BlockMode,ref offset);
	    	 	           	 	
	    	 	           	 	
	    	 	           	 	
		  	  	  		    if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
		  	  	  		    {
		  	  	  			   (Parent_ as FilterExpr).OutterExpr.SetToken(mattk3,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		    }
		  	  	  		    else
		  	  	  		    {
		  	  	  			   Parent_.SetToken(mattk3,this,this.ExitState == -1 ? 1 : ExitState,NextToken);
		  	  	  		    }
	    	 	           	 	MatchState = ExprMatchState.SuccessMatch;
	    	 	           	 	return true;
	    	 	           	 
	  	  	  	     }
	  	  	  	     
	  	  	  	     MatchState = ExprMatchState.Incomplete;	
		  	  	  	  	 failPos = pos;
		  	  	  	  	 return false;
		  	  	  	  	 
		  	  	  	  	 
		  	  	default:
		  	  	  	 MatchState = ExprMatchState.NotMatchStop;
		  	  	  	 return false;
		  	}
		  	
		  }
		  
		
		  public override Expression Output(Expression d,out string strexpr)
		  {
		  	return this.Output(d,null,true,out strexpr);
		  }
		  
		  public override Expression Output(Expression d,bool translatestr,out string strexpr)
		  {
		  	return this.Output(d,null,translatestr,out strexpr);
		  }
		  
		  public override Expression Output(Expression d, Expression p,out string strexpr)
		  {
		  	return this.Output(d,p,true,out strexpr);
		  }
		  
		  /// <summary>
		  /// Resolves PropertyName_ on EntityType by reflection and compares it with a null
		  /// constant of MemberType: Equal for "is null", NotEqual for any other operator.
		  /// CompareOp must already be set by ParseExpr. The text fills CompareOp.Format with the
		  /// translated property name.
		  /// </summary>
		  public override Expression Output(Expression d, Expression p,bool translatestr,out string strexpr)
		  {
		  	var memprop_1 = EntityType.GetProperty(PropertyName_);
		  	MembExpr = Expression.MakeMemberAccess(d, (memprop_1 as System.Reflection.MemberInfo));
			Expression valcst = Expression.Constant(nullValue, MemberType);
			Expression result;
			
			if (CompareOp.OP == "is null")
			{
				result = Expression.Equal(MembExpr, valcst);
			}
			else
			{
				result = Expression.NotEqual(MembExpr, valcst);
			}
			
			strexpr = translatestr ? string.Format(this.CompareOp.Format, LexicContext.TranslateResource(PropertyName_,null)) : "";
			return result;
		  }
		  
		  /// <summary>
		  /// Emits the null test on the foreign-key column FKeyName rather than on the navigation
		  /// property. The column prefix comes from the join path when a parent set PathAppended;
		  /// otherwise it is the mapped schema plus the set name quoted with rspecs._elq/_erq.
		  /// </summary>
		  public override void ToSql(CallContext cntx,IRepoSpecs rspecs, SqlQueryExpr sqlexpr,SetRefTree joins,
			object entity,
			bool translatestr,
			out string expr)
		  {
		  	string pathexpr;
		  	
		  	if (sqlexpr.PathAppended == true)
		  	{
		  		// Inside a join, CurrentPath ends with "."; the text before its last dot becomes
		  		// the prefix, and a path with no dot gives an empty prefix.
		  		var idAt = sqlexpr.CurrentPath.LastIndexOf('.');
		  		if (idAt == -1)
		  		{
		  			pathexpr = "";
		  		}
		  		else
		  		{
		  			pathexpr = sqlexpr.CurrentPath.Substring(0,idAt);
		  		}
		  	}
		  	else
		  	{
		  		pathexpr = rspecs.mapSchema(this.SetPath_) + rspecs._elq + this.SetName_ + rspecs._erq + ".";
		  	}
		  	
		  	pathexpr = pathexpr + rspecs._elq + FKeyName + rspecs._erq;
		  	
		  	
		  	if (CompareOp.OP == "is null")
		  	{
		  		sqlexpr.FilterExpr.Append(pathexpr + " Is Null");
		  	}
		  	else
		  	{
		  		sqlexpr.FilterExpr.Append(pathexpr + " Is Not Null");
		  	}
		  	
		  	expr = translatestr ? string.Format(this.CompareOp.Format,LexicContext.TranslateResource(PropertyName_,null)) : "";

		  }
	}
}
