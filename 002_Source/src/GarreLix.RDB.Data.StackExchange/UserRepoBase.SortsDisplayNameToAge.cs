/*
 * Defines sort nodes of UserRepoBase for the DisplayName, DownVotes, UpVotes and Age columns. Each
 * node can order data two ways: by adding LINQ OrderBy/ThenBy calls to an IEnumerable<T> or
 * IQueryable<T>, or by writing an ORDER BY term through ToSql. The Append methods build a
 * member-access lambda over a ParameterExpression kept in Provider.p, and optionally over
 * Provider.Accessor, so nodes applied in turn share one parameter. The overload that takes p and
 * cac stores p into Provider.p for later calls. The UpdateQuery methods apply a node's key and
 * then recurse into CurrThenBy, so a chain becomes one primary key followed by ThenBy keys, while
 * loadOptions fills _thenBys with the nodes that may follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange {
public abstract partial class UserRepoBase : IJointSet
{


#region "Sort Node Types"

        
    public partial class DisplayNameSort:SortNode
    {
            /// <summary>
            /// Orders Enum by DisplayName in place. The key selector reads from Provider's shared
            /// parameter or accessor, and the extension method used depends on whether Enum is
            /// already ordered and whether it is a query or an in-memory sequence.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            // A non-null Asc overrides the node's own Ascending for this call only. For example,
            // Asc = false on a node with Ascending = true sorts descending.
            var Ascx = Asc.HasValue ? Asc.Value : Ascending;
            #region "Expression"
            
                 System.Linq.Expressions.Expression<Func<T, string>> Xpr;
 System.Linq.Expressions.ParameterExpression par;

 // Provider.p is reused when set, so lambdas built by successive nodes share one parameter
 // instance. A new parameter named "d" is made only when none has been stored yet.
 if (Provider.p == null) {

 par = System.Linq.Expressions.Expression.Parameter(typeof(T), "d");

 } else {

 par = Provider.p;

 }

 // With no accessor, the member is read straight off the element. Otherwise it is read off
 // Provider.Accessor, which must itself be built from par for the lambda to bind.
 if (Provider.Accessor == null) {

 // Expression.Lambda infers the delegate type from the member's type. The as-cast gives a non-null
 // Expression<Func<T, string>> only when DisplayName is declared exactly as string.
 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						par, "DisplayName"), par) as Expression<Func<T, string>>;

 } else {
			
 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						Provider.Accessor, "DisplayName"), par) as Expression<Func<T, string>>;

 }

 // The compiled delegate serves the in-memory branches, while queryable branches keep the
 // expression tree so the query provider can translate it.
 Func<T, string> RxEpr = Xpr.Compile(); 
 

			#endregion
			// IOrderedQueryable must be tested before IQueryable, since every ordered queryable is
			// also a queryable. Taking ThenBy here keeps the earlier key as the primary one.
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			// OrderBy on an unordered query starts a new ordering. Its result is an
			// IOrderedQueryable, so the next node in a chain takes the ThenBy branch.
			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			// In-memory sequence already ordered by an earlier node: the compiled delegate becomes
			// a secondary key.
			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			// Plain sequence such as a List<T>: OrderBy with the delegate. The result is an
			// IOrderedEnumerable, so a following node adds ThenBy keys.
			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}

			}

			        /// <summary>
			        /// Variant where the caller supplies the lambda parameter p and the accessor
			        /// cac instead of taking them from Provider; the ordering choice is the same as
			        /// in the first overload.
			        /// </summary>
			        public override void Append<T>(
         ParameterExpression p,
         Expression cac,
         ref IEnumerable<T> Enum,
         bool? Asc,
         out SortNode next,
         out bool Suc) {

         Suc = true;
         next = this;
         var Ascx = Asc.HasValue ? Asc.Value : Ascending;
	// Stores p in shared state, so later calls to the first overload on the same Provider build
	// their lambdas on this same parameter.
	Provider.p = p;
 System.Linq.Expressions.Expression<Func<T, string>> Xpr;

 
  // Reads the member off cac rather than Provider.Accessor; cac has to be rooted in p or the
  // lambda cannot be evaluated.
  Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						cac, "DisplayName"), p) as Expression<Func<T, string>>;

 Func<T, string> RxEpr = Xpr.Compile(); 
 

			#region "Cot"
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}
  
			#endregion

			}



			/// <summary>
			/// Appends the SQL ORDER BY term for DisplayName to sqlexpr.OrderExpr. The direction
			/// comes from Ascending alone, so an Asc override given to Append does not reach the
			/// SQL.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
   
			// A comma goes in only when earlier terms exist. For example, if OrderExpr holds "X
			// ASC", the text becomes "X ASC, …".
			var _c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
			// Without an appended path, the column is qualified by the mapped schema and the Users
			// table; otherwise by CurrentPath, the prefix built for the current join path.
			if (!(sqlexpr.PathAppended)) {
			
			#region "Direct"
			// If _elq and _erq are "[" and "]", this appends the mapSchema result followed by
			// "[Users].[DisplayName] ASC" or "DESC". mapSchema's output is joined directly, so it
			// must carry its own separator.
			sqlexpr.OrderExpr.Append(_c + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + 
			rspecs._erq + "." + 
			rspecs._elq + "DisplayName" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			} else {

			#region "Branch"
			// CurrentPath is concatenated without a dot, so it must already end with one.
			sqlexpr.OrderExpr.Append(_c + sqlexpr.CurrentPath + rspecs._elq + "DisplayName" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			}

			}


			/// <summary>
			/// Builds the list of sort nodes that can follow DisplayName as secondary keys and
			/// stores it in _thenBys.
			/// </summary>
			protected override void loadOptions() {


			#region "TopOptions"

			// Lists the other Users columns but not DisplayName itself. The first flag is true for
			// Age, LastAccessDate, Location, Reputation, Views and WebsiteUrl; the second for Age,
			// LastAccessDate, Reputation and Views.
			List<SortNode> Options = new List<SortNode>(new SortNode[]{

			
			new UserRepoBase.IdSort(false, false, false, false),

			new UserRepoBase.CreationDateSort(false, false, false, false),

			new UserRepoBase.DownVotesSort(false, false, false, false),

			new UserRepoBase.UpVotesSort(false, false, false, false),

			new UserRepoBase.AgeSort(true, true, false, false),

			new UserRepoBase.LastAccessDateSort(true, true, false, false),

			new UserRepoBase.LocationSort(true, false, false, false),

			new UserRepoBase.ReputationSort(true, true, false, false),

			new UserRepoBase.ViewsSort(true, true, false, false),

			new UserRepoBase.WebsiteUrlSort(true, false, false, false)

			});
		

			#endregion

			// For a node below the top of the chain, every option is marked non-top. From the
			// previous node's ThenBys only the first CurrTableSortBase is added, because the loop
			// breaks after it, so at most one is taken.
			if (!IsTopChain) {

			#region "BottomOptions"
			foreach(var S in Options) S.IsTopChain = false;
			if (PrevBy != null) {
			foreach(var S in PrevBy.ThenBys) {
			if (S is CurrTableSortBase) {
			Options.Add(S);
			break;
			}
			}
			}
			#endregion
				}
				// Replaces any earlier _thenBys with the freshly built array.
				_thenBys = Options.ToArray(); 

			}

			}



        /// <summary>
        /// Sort node for the int DownVotes column. Append, ToSql and loadOptions follow the same
        /// pattern as DisplayNameSort, with an int key.
        /// </summary>
        public class DownVotesSort:SortNode
    {
        /// <summary>
        /// Used by CreateNode; all flags keep their defaults.
        /// </summary>
        public DownVotesSort() { }

					/// <summary>
					/// Sets three flags and leaves IsBool at its default.
					/// </summary>
					public DownVotesSort(
						bool nullable,
			bool wrapped,

			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
 

						IsItemNamed = isnamed;

						}

					/// <summary>
					/// Four-flag form, the one used by the loadOptions lists.
					/// </summary>
					public DownVotesSort(
						bool nullable,
			bool wrapped,
			bool isbool,
			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
						IsBool = isbool;

						IsItemNamed = isnamed;

						}
		/// <summary>
		/// Returns a new node with default flags and direction, not a copy of this node's state.
		/// </summary>
		public override SortNode CreateNode() {
			  return new UserRepoBase.DownVotesSort();
		}

		public override string Name {
			  get {return "DownVotes";}
		}

		public override string Property {
			  get {return "DownVotes";}
		}

			    /// <summary>
			    /// Always null, and the setter discards values; chaining runs through CurrThenBy
			    /// instead.
			    /// </summary>
			    public override SortNode Next {
					get {return null;}
					set {} //not settable
				}

				  /// <summary>
				  /// Applies this node's key, then lets CurrThenBy add its own. For example, on an
				  /// IQueryable&lt;T&gt; with a following AgeSort whose Ascending is false, this
				  /// gives OrderBy(d =&gt; d.DownVotes).ThenByDescending(d =&gt; d.Age).
				  /// </summary>
				  public override void UpdateQuery<T>(
		  ref IEnumerable<T> Enum,
		  out bool Suc) {
					SortNode thenSort;
					this.Append(ref Enum, out thenSort, out Suc);

					// Append always returns this node as next, so thenSort.CurrThenBy is this
					// node's own follower. The recursion continues only while Suc is true.
					if (thenSort.CurrThenBy != null) {
						if (Suc) thenSort.CurrThenBy.UpdateQuery(ref Enum, out Suc);
						
					}
				}

			/// <summary>
			/// No direction given, so Asc is null and the node's Ascending decides.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
			Append(ref Enum, null,  out next, out Suc);
			}
			/// <summary>
			/// Same steps as DisplayNameSort.Append, but typed Func&lt;T, int&gt;; the cast yields
			/// a non-null expression only when DownVotes is declared exactly as int.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            var Ascx = Asc.HasValue ? Asc.Value : Ascending;
            #region "Expression"
            
                 System.Linq.Expressions.Expression<Func<T, int>> Xpr;
 System.Linq.Expressions.ParameterExpression par;

 // The shared parameter is reused when present, so this key binds to the same parameter as earlier
 // nodes.
 if (Provider.p == null) {

 par = System.Linq.Expressions.Expression.Parameter(typeof(T), "d");

 } else {

 par = Provider.p;

 }

 if (Provider.Accessor == null) {

 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						par, "DownVotes"), par) as Expression<Func<T, int>>;

 } else {
			
 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						Provider.Accessor, "DownVotes"), par) as Expression<Func<T, int>>;

 }

 Func<T, int> RxEpr = Xpr.Compile(); 
 

			#endregion
			// The ordered-query test comes first, as in DisplayNameSort, so an existing key stays
			// primary.
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}

			}

			        /// <summary>
			        /// Caller-supplied parameter and accessor, as in the DisplayNameSort overload.
			        /// </summary>
			        public override void Append<T>(
         ParameterExpression p,
         Expression cac,
         ref IEnumerable<T> Enum,
         bool? Asc,
         out SortNode next,
         out bool Suc) {

         Suc = true;
         next = this;
         var Ascx = Asc.HasValue ? Asc.Value : Ascending;
	// Later first-overload calls on this Provider pick up p from here.
	Provider.p = p;
 System.Linq.Expressions.Expression<Func<T, int>> Xpr;

 
  Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						cac, "DownVotes"), p) as Expression<Func<T, int>>;

 Func<T, int> RxEpr = Xpr.Compile(); 
 

			#region "Cot"
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}
  
			#endregion

			}



			/// <summary>
			/// Writes "DownVotes" with the same comma, schema and path rules as
			/// DisplayNameSort.ToSql, with the direction taken from Ascending.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
   
			var _c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
			if (!(sqlexpr.PathAppended)) {
			
			#region "Direct"
			sqlexpr.OrderExpr.Append(_c + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + 
			rspecs._erq + "." + 
			rspecs._elq + "DownVotes" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			} else {

			#region "Branch"
			sqlexpr.OrderExpr.Append(_c + sqlexpr.CurrentPath + rspecs._elq + "DownVotes" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			}

			}


			/// <summary>
			/// Offers the other Users columns, including DisplayNameSort and leaving out DownVotes
			/// itself, as follow-up keys.
			/// </summary>
			protected override void loadOptions() {


			#region "TopOptions"

			List<SortNode> Options = new List<SortNode>(new SortNode[]{

			
			new UserRepoBase.IdSort(false, false, false, false),

			new UserRepoBase.CreationDateSort(false, false, false, false),

			new UserRepoBase.DisplayNameSort(false, false, false, false),

			new UserRepoBase.UpVotesSort(false, false, false, false),

			new UserRepoBase.AgeSort(true, true, false, false),

			new UserRepoBase.LastAccessDateSort(true, true, false, false),

			new UserRepoBase.LocationSort(true, false, false, false),

			new UserRepoBase.ReputationSort(true, true, false, false),

			new UserRepoBase.ViewsSort(true, true, false, false),

			new UserRepoBase.WebsiteUrlSort(true, false, false, false)

			});
		

			#endregion

			// Below the top, options become non-top and at most one CurrTableSortBase from
			// PrevBy.ThenBys is added.
			if (!IsTopChain) {

			#region "BottomOptions"
			foreach(var S in Options) S.IsTopChain = false;
			if (PrevBy != null) {
			foreach(var S in PrevBy.ThenBys) {
			if (S is CurrTableSortBase) {
			Options.Add(S);
			break;
			}
			}
			}
			#endregion
				}
				_thenBys = Options.ToArray(); 

			}

			}



        /// <summary>
        /// Sort node for the int UpVotes column, laid out the same way as DownVotesSort.
        /// </summary>
        public class UpVotesSort:SortNode
    {
        public UpVotesSort() { }

					public UpVotesSort(
						bool nullable,
			bool wrapped,

			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
 

						IsItemNamed = isnamed;

						}

					public UpVotesSort(
						bool nullable,
			bool wrapped,
			bool isbool,
			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
						IsBool = isbool;

						IsItemNamed = isnamed;

						}
		/// <summary>
		/// New node with default flags; nothing of this instance is carried over.
		/// </summary>
		public override SortNode CreateNode() {
			  return new UserRepoBase.UpVotesSort();
		}

		public override string Name {
			  get {return "UpVotes";}
		}

		public override string Property {
			  get {return "UpVotes";}
		}

			    public override SortNode Next {
					get {return null;}
					set {} //not settable
				}

				  /// <summary>
				  /// Adds the UpVotes key, then hands the now-ordered Enum to CurrThenBy, whose
				  /// Append takes a ThenBy branch.
				  /// </summary>
				  public override void UpdateQuery<T>(
		  ref IEnumerable<T> Enum,
		  out bool Suc) {
					SortNode thenSort;
					this.Append(ref Enum, out thenSort, out Suc);

					if (thenSort.CurrThenBy != null) {
						if (Suc) thenSort.CurrThenBy.UpdateQuery(ref Enum, out Suc);
						
					}
				}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
			Append(ref Enum, null,  out next, out Suc);
			}
			/// <summary>
			/// Typed Func&lt;T, int&gt;; UpVotes must be declared exactly int for the cast to
			/// succeed.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            var Ascx = Asc.HasValue ? Asc.Value : Ascending;
            #region "Expression"
            
                 System.Linq.Expressions.Expression<Func<T, int>> Xpr;
 System.Linq.Expressions.ParameterExpression par;

 if (Provider.p == null) {

 par = System.Linq.Expressions.Expression.Parameter(typeof(T), "d");

 } else {

 par = Provider.p;

 }

 if (Provider.Accessor == null) {

 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						par, "UpVotes"), par) as Expression<Func<T, int>>;

 } else {
			
 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						Provider.Accessor, "UpVotes"), par) as Expression<Func<T, int>>;

 }

 Func<T, int> RxEpr = Xpr.Compile(); 
 

			#endregion
			// Ordered-query test comes before the plain-query test, so a prior key is not
			// replaced.
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}

			}

			        /// <summary>
			        /// Binds the UpVotes member on cac with parameter p.
			        /// </summary>
			        public override void Append<T>(
         ParameterExpression p,
         Expression cac,
         ref IEnumerable<T> Enum,
         bool? Asc,
         out SortNode next,
         out bool Suc) {

         Suc = true;
         next = this;
         var Ascx = Asc.HasValue ? Asc.Value : Ascending;
	// Stored for use by later Append calls on the same Provider.
	Provider.p = p;
 System.Linq.Expressions.Expression<Func<T, int>> Xpr;

 
  Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						cac, "UpVotes"), p) as Expression<Func<T, int>>;

 Func<T, int> RxEpr = Xpr.Compile(); 
 

			#region "Cot"
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}
  
			#endregion

			}



			/// <summary>
			/// Writes "UpVotes" followed by ASC or DESC from Ascending, with a leading comma only
			/// when OrderExpr is non-empty.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
   
			var _c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
			if (!(sqlexpr.PathAppended)) {
			
			#region "Direct"
			sqlexpr.OrderExpr.Append(_c + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + 
			rspecs._erq + "." + 
			rspecs._elq + "UpVotes" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			} else {

			#region "Branch"
			sqlexpr.OrderExpr.Append(_c + sqlexpr.CurrentPath + rspecs._elq + "UpVotes" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			}

			}


			/// <summary>
			/// Follow-up options exclude UpVotes itself and include DownVotesSort.
			/// </summary>
			protected override void loadOptions() {


			#region "TopOptions"

			List<SortNode> Options = new List<SortNode>(new SortNode[]{

			
			new UserRepoBase.IdSort(false, false, false, false),

			new UserRepoBase.CreationDateSort(false, false, false, false),

			new UserRepoBase.DisplayNameSort(false, false, false, false),

			new UserRepoBase.DownVotesSort(false, false, false, false),

			new UserRepoBase.AgeSort(true, true, false, false),

			new UserRepoBase.LastAccessDateSort(true, true, false, false),

			new UserRepoBase.LocationSort(true, false, false, false),

			new UserRepoBase.ReputationSort(true, true, false, false),

			new UserRepoBase.ViewsSort(true, true, false, false),

			new UserRepoBase.WebsiteUrlSort(true, false, false, false)

			});
		

			#endregion

			// Below the top, options become non-top and at most one CurrTableSortBase from
			// PrevBy.ThenBys is added.
			if (!IsTopChain) {

			#region "BottomOptions"
			foreach(var S in Options) S.IsTopChain = false;
			if (PrevBy != null) {
			foreach(var S in PrevBy.ThenBys) {
			if (S is CurrTableSortBase) {
			Options.Add(S);
			break;
			}
			}
			}
			#endregion
				}
				_thenBys = Options.ToArray(); 

			}

			}



        public partial class AgeSort:SortNode
    {
        /// <summary>
        /// Sort node for the nullable Age column; it has the same members as DownVotesSort, with an
        /// int? key.
        /// </summary>
        public AgeSort() { }

					public AgeSort(
						bool nullable,
			bool wrapped,

			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
 

						IsItemNamed = isnamed;

						}

					/// <summary>
					/// Four-flag form; loadOptions lists build AgeSort with the first two flags
					/// true.
					/// </summary>
					public AgeSort(
						bool nullable,
			bool wrapped,
			bool isbool,
			bool isnamed)
						{
						IsNullable = nullable;
						IsNullWrapped = wrapped;
						IsBool = isbool;

						IsItemNamed = isnamed;

						}
		/// <summary>
		/// Fresh node with default flags and direction.
		/// </summary>
		public override SortNode CreateNode() {
			  return new UserRepoBase.AgeSort();
		}

		public override string Name {
			  get {return "Age";}
		}

		public override string Property {
			  get {return "Age";}
		}

			    public override SortNode Next {
					get {return null;}
					set {} //not settable
				}

				  /// <summary>
				  /// Orders by Age, then recurses into CurrThenBy while Suc stays true.
				  /// </summary>
				  public override void UpdateQuery<T>(
		  ref IEnumerable<T> Enum,
		  out bool Suc) {
					SortNode thenSort;
					this.Append(ref Enum, out thenSort, out Suc);

					if (thenSort.CurrThenBy != null) {
						if (Suc) thenSort.CurrThenBy.UpdateQuery(ref Enum, out Suc);
						
					}
				}

			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
			Append(ref Enum, null,  out next, out Suc);
			}
			/// <summary>
			/// Same steps as the other Append overloads, but the key type is int?.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
            Suc = true;
            next = this;
            var Ascx = Asc.HasValue ? Asc.Value : Ascending;
            #region "Expression"
            
                 // int? must match Age's declared type exactly, or the as-cast leaves Xpr null.
                 System.Linq.Expressions.Expression<Func<T, int?>> Xpr;
 System.Linq.Expressions.ParameterExpression par;

 if (Provider.p == null) {

 par = System.Linq.Expressions.Expression.Parameter(typeof(T), "d");

 } else {

 par = Provider.p;

 }

 if (Provider.Accessor == null) {

 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						par, "Age"), par) as Expression<Func<T, int?>>;

 } else {
			
 Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						Provider.Accessor, "Age"), par) as Expression<Func<T, int?>>;

 }

 // For in-memory sorts, the default comparer for int? places nulls before any value in ascending
 // order and after all values in descending order.
 Func<T, int?> RxEpr = Xpr.Compile(); 
 

			#endregion
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			// Example: ages {30, null, 25} ascending give {null, 25, 30}.
			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}

			}

			        /// <summary>
			        /// Caller-supplied parameter and accessor; Age is read off cac.
			        /// </summary>
			        public override void Append<T>(
         ParameterExpression p,
         Expression cac,
         ref IEnumerable<T> Enum,
         bool? Asc,
         out SortNode next,
         out bool Suc) {

         Suc = true;
         next = this;
         var Ascx = Asc.HasValue ? Asc.Value : Ascending;
	// Shares p with later Append calls through Provider.
	Provider.p = p;
 System.Linq.Expressions.Expression<Func<T, int?>> Xpr;

 
  Xpr = System.Linq.Expressions.Expression.Lambda(
					System.Linq.Expressions.Expression.PropertyOrField(
						cac, "Age"), p) as Expression<Func<T, int?>>;

 Func<T, int?> RxEpr = Xpr.Compile(); 
 

			#region "Cot"
			if (Enum is IOrderedQueryable<T>) {if (Ascx) {

			Enum = ((IOrderedQueryable<T>)Enum).ThenBy(Xpr);

					} else {
					
			Enum = ((IOrderedQueryable<T>)Enum).ThenByDescending(Xpr);
					}

					} else if (Enum is IQueryable<T>) { if (Ascx) {

			Enum = ((IQueryable<T>)Enum).OrderBy(Xpr);

					} else {
					
			Enum = ((IQueryable<T>)Enum).OrderByDescending(Xpr);
					}

					} else if (Enum is IOrderedEnumerable<T>) { if (Ascx) {

			Enum = ((IOrderedEnumerable<T>)Enum).ThenBy(RxEpr);

					} else {
					
			Enum = ((IOrderedEnumerable<T>)Enum).ThenByDescending(RxEpr);
					}

					} else { if (Ascx) {

			Enum = Enum.OrderBy(RxEpr);

					} else {
					
			Enum = Enum.OrderByDescending(RxEpr);
					}

					}
  
			#endregion

			}



			/// <summary>
			/// Emits the Age column term, with the direction from Ascending; null ordering in SQL
			/// is left to the database.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
   
			// A comma is added only after an existing term, so the first term has no leading
			// separator.
			var _c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
			if (!(sqlexpr.PathAppended)) {
			
			#region "Direct"
			sqlexpr.OrderExpr.Append(_c + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + 
			rspecs._erq + "." + 
			rspecs._elq + "Age" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			} else {

			#region "Branch"
			sqlexpr.OrderExpr.Append(_c + sqlexpr.CurrentPath + rspecs._elq + "Age" +
			rspecs._erq + " " + (this.Ascending? "ASC": "DESC"));
			#endregion
			
			}

			}

			}



#endregion


}}
