/*
 * Builds the filter node for VoteType rows: a byte Id, a Name chosen from a fixed set of names,
 * and a "Vote." lead into a nested VoteFilter over the type's votes. Because one type has many
 * votes, ChainTrans turns the nested vote condition into an Any call over the VoteEnum collection.
 * It picks Queryable.Any or Enumerable.Any from the collection's type. SqlChainTrans joins
 * Votes.VoteTypeId to VoteTypes.Id and marks the join as UniqueRequired. The option lists and the
 * Options switch follow the same pattern as VoteFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
	public class VoteTypeFilter: FilterExpr
	{
		public VoteTypeFilter()
			: this(false)
		{        
		}
	
		public VoteTypeFilter(bool MemberOpts)
			: base()
		{
			this._options = new List<PredicateMap>();
			EntityType = typeof(VoteType);

			PredicateMap p;
// byte.Parse throws on non-numeric text or values above 255.
p = new PredicateMap("dbo","VoteTypes","Id","Id",new NumericPredicate("dbo","VoteTypes",typeof(VoteType), typeof(byte),"Id", "Id", false, false, new ValueParser((string v)=>{ return (object)(byte.Parse(v));}))
		{
			Parent_ = this,
        });
this._options.Add(p);

// Name is matched against the fixed list of names. ValueFilter adds a plain string predicate typed
// as NVarChar for the same column.
p = new PredicateMap("dbo","VoteTypes","Name","Name",new DiscreteValuePredicate<string>("dbo","VoteTypes",typeof(VoteType), typeof(string),"Name", "Name", false, false, new string[] { "AcceptedByOriginator","UpMod","DownMod","Offensive","Favorite","Close","Reopen","BountyStart","BountyClose","Deletion","Undeletion","Spam","InformModerator","ModeratorReview","ApproveEditSuggestion"}, true)
		{
			ValueFilter = new StringPredicate("dbo","VoteTypes",typeof(VoteType), typeof(string),"Name", "Name", false, false)
		{
			xType_ = "String",
			dbType_ = "NVarChar",
        },        
			Parent_ = this,
        });
this._options.Add(p);

// The lead text must match IsParentAccess and GetFilter for the nested VoteFilter to be reached.
p = new PredicateMap("dbo","VoteTypes","VoteDot","Vote.",null);
this._options.Add(p);


            // "(" and "!" are offered only when the filter is not nested.
            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","VoteTypes","","(",null)
                {
                    Description = "Sub-expression",
                };
                this._options.Add(p);
            }

            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","VoteTypes","","!",null)
                {
                    Description = "Not",
                };
                this._options.Add(p);
            }
               // special filters called upon chaining

this._alterOptions = new List<PredicateMap>();
            if (MemberOpts == false)
            {
                p = new PredicateMap("dbo","VoteTypes","","(",null)
                {
                    Description = "Sub-expression",
                };
                this._alterOptions.Add(p);
            }

	this.MemberAccess = MemberOpts;
       }


		#region Members		

		/// <summary>
		/// Stays null until GetFilter("Vote.") runs. Once set, the chain methods go through the
		/// votes collection.
		/// </summary>
		protected VoteFilter _Vote
		{
			get { return __Vote; }
			set { __Vote = value; }
		}
		private VoteFilter __Vote;



		#endregion

		#region FilterExpr member implementations

		public override IExpressionNode CreateNew()
		{
			return new VoteTypeFilter { EOF = EOF };
		}

		public override FilterExpr CreateNew(bool host)
		{
			return new VoteTypeFilter { IsHost = host, EOF = EOF};
		}

        /// <summary>
        /// Switches to _alterOptions while a unary operator applies to a non-group node.
        /// </summary>
        public override List<PredicateMap> Options { get { if (childUop != null || (Uop != null && IsGroup == false)) return _alterOptions; return _options; } }
		
		public override bool IsParentAccess(string Lead)
		{
			return (Lead == "Vote.");
		}

		public override IExpressionNode GetFilter(string Lead)
		{
			switch (Lead)
			{
                case "Vote.":
                    // The nested VoteFilter is created with MemberOpts true, so it offers no "("
                    // or "!". It is reused on later calls.
                    if (_Vote == null) { _Vote = new VoteFilter(true); _Vote.OutterExpr = this; }
                    return _Vote;
			}
			return null;
		}

		public override Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
		{
            // The relation is one-to-many, so the nested condition is applied per vote and
            // combined with Any.
            if (_Vote != null)
            {
                // The collection member is VoteEnum, not Vote. Both p and d are advanced to it.
                if (p != null) p = Expression.PropertyOrField(p, "VoteEnum");
                var p0 = Expression.PropertyOrField(d, "VoteEnum");
                // Matches the non-generic IQueryable interface by exact name. Any IQueryable<T>
                // implements it, which selects the Queryable overload.
                var bQueryable = p0.Type.GetInterfaces().Where(t => t.Name == "IQueryable").Any();
                string sChain;
                // The child builds its condition against a fresh parameter x with no paired
                // expression, giving the body of x => condition.
                var xp = Expression.Parameter(typeof(Vote), "x");
                Expression c = _Vote.Output(xp, null, translatestr, out sChain);
                var lambda = Expression.Lambda<Func<Vote, bool>>(c, xp);
                // Uses the paired p collection when one was given, otherwise d.VoteEnum.
                var ob = p == null ? (Expression)p0 : p;
                MethodInfo[] ims;
                MethodInfo m;
                if (bQueryable == false)
                {
                    ims = typeof(System.Linq.Enumerable).GetMethods();
                     // Selects the two-argument Enumerable.Any(IEnumerable<T>, Func<T,bool>).
                     // Single throws if the lookup finds no overload or more than one.
                     m = ims.Where(m1 => m1.Name == "Any" &&  m1.GetParameters().Length == 2 && m1.IsGenericMethod &&
m1.GetParameters()[0].ParameterType.IsGenericType && 
m1.GetParameters()[1].ParameterType.IsGenericType &&
m1.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>) && m1.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>)).Single();
                    m = m.MakeGenericMethod(typeof(Vote));
                }
                else
                {
                    ims = typeof(System.Linq.Queryable).GetMethods();
                    // Selects Queryable.Any(IQueryable<T>, Expression<Func<T,bool>>), so the
                    // lambda stays an expression tree for the query provider.
                    m = ims.Where(m1 => m1.Name == "Any" &&  m1.GetParameters().Length == 2 && m1.IsGenericMethod &&
m1.GetParameters()[0].ParameterType.IsGenericType && 
m1.GetParameters()[1].ParameterType.IsGenericType &&
m1.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IQueryable<>) && m1.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>)).Single();
                    m = m.MakeGenericMethod(typeof(Vote));
                }
                // Static call, for example VoteEnum.Any(x => x.BountyAmount > 0), which is true
                // when at least one vote matches.
                var call = Expression.Call(null, m, ob, lambda);
                strexpr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Vote"), sChain) : "";
                return call;
            }
			return base.ChainTrans(d, p, translatestr, out strexpr);
		}

        public override void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            // Joins from the type into its votes, with the nested filter writing conditions on the
            // Votes columns.
            if (this._Vote != null)
            {
                joins.UniqueRequired = true;
                var repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteTypeRepo();
                var obj = entity as global::GarreLix.RDB.Data.StackExchange.VoteType;
                // Clears any Votes collection already loaded on the passed entity.
                if (obj != null) obj.Votes = null;
                SetRefInfo pref;
                if (joins.CurrentRef == null)
                {
                    pref = joins.RefRoots.Where(d => d.MemberRef == "_Vote_").SingleOrDefault();
                    if (pref == null)
                    {
                        // Join rule: Votes.VoteTypeId = VoteTypes.Id, the reverse of VoteFilter's
                        // VoteTypeRef join.
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Votes";
                            (pref.JointKeys_) = new string[] { "VoteTypeId", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "VoteTypes";
                            (pref.CurrKeys_) = new string[] { "Id", };
							pref.MemberRef = "_Vote_";
                        joins.RefRoots.Add(pref);
                    }
                }
                else
                {
                    pref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "_Vote_").SingleOrDefault();
                    if (pref == null)
                    {
                        pref = new SetRefInfo();
                        (pref.JointSetPath_) = rspecs.mapSchema("dbo");
                        (pref.JointSetName_) = "Votes";
                        (pref.JointKeys_) = new string[] { "VoteTypeId", };
                        (pref.CurrSetPath_) = rspecs.mapSchema("dbo");
                        (pref.CurrSetName_) = "VoteTypes";
                        (pref.CurrKeys_) = new string[] { "Id", };
                        pref.MemberRef = "_Vote_";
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
                // No single Vote matches the passed type, so the child gets a null entity.
                this._Vote.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out rep);
                expr = translatestr ? String.Format(StringResources.MemberAccessFmt, LexicContext.TranslateResource("Vote"), rep) : "";
                joins.CurrentRef = sv;
                return;
            }
            // No "Vote." chain was set, so the base class handles the call.
            base.SqlChainTrans(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
		#endregion


		private List<PredicateMap> _options;
		protected Type EntityType = null;
	}
}
