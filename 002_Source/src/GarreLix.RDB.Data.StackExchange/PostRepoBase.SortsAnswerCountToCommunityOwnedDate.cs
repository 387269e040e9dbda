/*
 * Leaf sort nodes for single post columns. AnswerCount, ClosedDate and CommentCount each build a
 * key lambda over the element, or over an accessor handed down by a ref sort. An IQueryable is
 * ordered with the expression, and any other sequence with a compiled delegate, choosing OrderBy
 * or ThenBy by whether the sequence is already ordered. ToSql appends one comma-separated ORDER BY
 * term, qualified by the Posts table or by the path a ref sort set. loadOptions lists the sorts
 * that may follow, and UpdateQuery walks that then-by chain; CommunityOwnedDateSort gets its
 * constructors, names and UpdateQuery.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {
		public partial class AnswerCountSort:SortNode
		{
			/// <summary>
			/// Entry without a handed-down accessor. next is always this node, because a column
			/// sort ends the chain. The direction is Asc when given, otherwise the node's own
			/// Ascending.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
		        Suc = true; next = this;  bool asc = Asc.HasValue ? Asc.Value : Ascending; 
				// The key is d.AnswerCount, or Provider.Accessor.AnswerCount when an earlier node
				// left one, and the member must be typed int? for the as-cast to yield a lambda.
				// IOrderedQueryable is tested before IQueryable because every ordered query is
				// also a query; in this order a second key becomes ThenBy instead of an OrderBy
				// that would replace the first. Queryables get the expression so their provider
				// can translate it.
				Expression<Func<T,int?>> lambda; ParameterExpression p;if(Provider.p == null){p = Expression.Parameter(typeof(T), "d");} else{p = Provider.p;} if(Provider.Accessor == null){ lambda = Expression.Lambda(Expression.PropertyOrField(p, "AnswerCount"), p) as Expression<Func<T,int?>>;} else {lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "AnswerCount"), p) as Expression<Func<T,int?>>;} Func<T,int?> del =lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			/// <summary>
			/// Entry from a ref sort: it stores p in Provider and reads the member off cac. For
			/// example, with cac d.UpperRef the key is d =&gt; d.UpperRef.AnswerCount over the
			/// original element type.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
				Suc = true; next = this; bool asc = Asc.HasValue ? Asc.Value : Ascending;  Provider.p = p;
				Expression<Func<T,int?>> lambda = Expression.Lambda( Expression.PropertyOrField(cac, "AnswerCount"), p) as Expression<Func<T,int?>>;Func<T,int?> del = lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			/// <summary>
			/// Builds one ORDER BY term from Ascending, not from any Asc given to Append. apd is ",
			/// " only when terms already exist, so a second sort yields "&lt;first term&gt;,
			/// &lt;column&gt; DESC". Without a ref path, the column is qualified by the mapped
			/// schema and the quoted Posts table. After a ref sort, it follows CurrentPath, and
			/// names are quoted with rspecs._elq and _erq.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string apd = sqlexpr.OrderExpr.Length > 0 ? ", " : ""; if( ! sqlexpr.PathAppended){ sqlexpr.OrderExpr.Append(apd + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "AnswerCount" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); }else{ sqlexpr.OrderExpr.Append(apd + sqlexpr.CurrentPath +rspecs._elq + "AnswerCount" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); } 
			}
			/// <summary>
			/// Then-by options: every other post column sort plus the four ref sorts, built fresh
			/// on each call. AnswerCountSort is left out, so the same column is not offered twice
			/// in a row.
			/// </summary>
			protected override void loadOptions()
			{
				 List <SortNode> ts = new List<SortNode>(new SortNode[]{new PostRepoBase.IdSort(false, false, false, false), new PostRepoBase.PostTypeIdSort(false, false, false, false), new PostRepoBase.LastEditorUserIdSort(true, true, false, false),new PostRepoBase.OwnerUserIdSort(true, true, false, false),new PostRepoBase.ParentIdSort(true, true, false, false),new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false), new PostRepoBase.OwnerDisplayNameSort(true, false, false, false), new PostRepoBase.TagsSort(true, false, false, false), new PostRepoBase.TitleSort(true, false, false, false), new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false), new PostRepoBase.CreationDateSort(false, false, false, false), new PostRepoBase.ClosedDateSort(true, true, false, false), new PostRepoBase.CommentCountSort(true, true, false, false),new PostRepoBase.CommunityOwnedDateSort(true, true, false, false), new PostRepoBase.FavoriteCountSort(true, true, false, false), new PostRepoBase.LastActivityDateSort(true, true, false, false),new PostRepoBase.LastEditDateSort(true, true, false, false), new PostRepoBase.ScoreSort(true, true, false, false), new PostRepoBase.ViewCountSort(true, true, false, false)});  
 				 ts.AddRange( new SortNode[]{new PostRepoBase.UpperRefSort(true, false, false),new PostRepoBase.PostTypeRefSort(false, false, false),new PostRepoBase.User_LastEditorUserIdSort(true, false, false),new PostRepoBase.User_OwnerUserIdSort(true, false, false)});   
				// Below the head of a chain, every option is marked non-top. The first
				// CurrTableSortBase among the previous node's ThenBys is then added, giving a way
				// back to the root table after a ref. A top-chain node gets no such option.
				if(! IsTopChain){ foreach(SortNode t in ts){ t.IsTopChain = false; } if(PrevBy != null){foreach(SortNode t in PrevBy.ThenBys){ if(t is CurrTableSortBase){ ts.Add(t); break; }} } } _thenBys = ts.ToArray();
			}
		}
        /// <summary>
        /// Leaf sort on ClosedDate with a DateTime? key, using the same LINQ and SQL pattern as
        /// AnswerCount.
        /// </summary>
        public class ClosedDateSort : SortNode
		{
            public ClosedDateSort() : base() { }
            /// <summary>
            /// The three-flag form matches the ref sort constructors; the four-flag form adds
            /// IsBool and is the one the option lists use.
            /// </summary>
            public ClosedDateSort(bool nullable, bool wrapped, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
            public ClosedDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }
            public override SortNode CreateNode() { return new ClosedDateSort(); }
            public override string Name { get { return "ClosedDate"; } }
            public override string Property { get { return "ClosedDate"; } }

            /// <summary>
            /// Next always reads null and ignores assignment, so nothing can be chained after a
            /// column sort.
            /// </summary>
            public override SortNode Next { get { return null; } set { } }
            /// <summary>
            /// Append sets m to this, so m is never null here. The then-by runs only when one is
            /// chosen and this step succeeded.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum,out bool Suc)
            { SortNode m; Append<T>(ref Enum, out m, out Suc); if (m.CurrThenBy != null) { if (Suc){ m.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc); } } }
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next,out bool Suc) { Append(ref Enum, null, out next, out Suc); }
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
		        Suc = true; next = this;  bool asc = Asc.HasValue ? Asc.Value : Ascending; 
				// In LINQ to Objects, a null DateTime? compares lower than any date, so ascending
				// order puts posts without a ClosedDate first; a query provider may order nulls
				// its own way.
				Expression<Func<T,DateTime?>> lambda; ParameterExpression p;if(Provider.p == null){p = Expression.Parameter(typeof(T), "d");} else{p = Provider.p;} if(Provider.Accessor == null){ lambda = Expression.Lambda(Expression.PropertyOrField(p, "ClosedDate"), p) as Expression<Func<T,DateTime?>>;} else {lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ClosedDate"), p) as Expression<Func<T,DateTime?>>;} Func<T,DateTime?> del =lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
				Suc = true; next = this; bool asc = Asc.HasValue ? Asc.Value : Ascending;  Provider.p = p;
				Expression<Func<T,DateTime?>> lambda = Expression.Lambda( Expression.PropertyOrField(cac, "ClosedDate"), p) as Expression<Func<T,DateTime?>>;Func<T,DateTime?> del = lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// With PathAppended false, the term is the mapped schema, the quoted Posts table,
				// a dot and the quoted ClosedDate, then ASC or DESC.
				string apd = sqlexpr.OrderExpr.Length > 0 ? ", " : ""; if( ! sqlexpr.PathAppended){ sqlexpr.OrderExpr.Append(apd + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "ClosedDate" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); }else{ sqlexpr.OrderExpr.Append(apd + sqlexpr.CurrentPath +rspecs._elq + "ClosedDate" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); } 
			}
			protected override void loadOptions()
			{
				 // Same option list as AnswerCount's, but with ClosedDateSort left out and
				 // AnswerCountSort included.
				 List <SortNode> ts = new List<SortNode>(new SortNode[]{new PostRepoBase.IdSort(false, false, false, false), new PostRepoBase.PostTypeIdSort(false, false, false, false), new PostRepoBase.LastEditorUserIdSort(true, true, false, false),new PostRepoBase.OwnerUserIdSort(true, true, false, false),new PostRepoBase.ParentIdSort(true, true, false, false),new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false), new PostRepoBase.OwnerDisplayNameSort(true, false, false, false), new PostRepoBase.TagsSort(true, false, false, false), new PostRepoBase.TitleSort(true, false, false, false), new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false), new PostRepoBase.CreationDateSort(false, false, false, false), new PostRepoBase.AnswerCountSort(true, true, false, false), new PostRepoBase.CommentCountSort(true, true, false, false),new PostRepoBase.CommunityOwnedDateSort(true, true, false, false), new PostRepoBase.FavoriteCountSort(true, true, false, false), new PostRepoBase.LastActivityDateSort(true, true, false, false),new PostRepoBase.LastEditDateSort(true, true, false, false), new PostRepoBase.ScoreSort(true, true, false, false), new PostRepoBase.ViewCountSort(true, true, false, false)});  
 				 ts.AddRange( new SortNode[]{new PostRepoBase.UpperRefSort(true, false, false),new PostRepoBase.PostTypeRefSort(false, false, false),new PostRepoBase.User_LastEditorUserIdSort(true, false, false),new PostRepoBase.User_OwnerUserIdSort(true, false, false)});   
				if(! IsTopChain){ foreach(SortNode t in ts){ t.IsTopChain = false; } if(PrevBy != null){foreach(SortNode t in PrevBy.ThenBys){ if(t is CurrTableSortBase){ ts.Add(t); break; }} } } _thenBys = ts.ToArray();
			}
		}
		/// <summary>
		/// Leaf sort on CommentCount with an int? key, built and emitted the same way as
		/// AnswerCount.
		/// </summary>
		public class CommentCountSort : SortNode
		{
            public CommentCountSort() : base() { }
            public CommentCountSort(bool nullable, bool wrapped, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
            public CommentCountSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }
            public override SortNode CreateNode() { return new CommentCountSort(); }
            public override string Name { get { return "CommentCount"; } }
            public override string Property { get { return "CommentCount"; } }

            public override SortNode Next { get { return null; } set { } }
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum,out bool Suc)
            { SortNode m; Append<T>(ref Enum, out m, out Suc); if (m.CurrThenBy != null) { if (Suc){ m.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc); } } }
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next,out bool Suc) { Append(ref Enum, null, out next, out Suc); }
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
		        Suc = true; next = this;  bool asc = Asc.HasValue ? Asc.Value : Ascending; 
				Expression<Func<T,int?>> lambda; ParameterExpression p;if(Provider.p == null){p = Expression.Parameter(typeof(T), "d");} else{p = Provider.p;} if(Provider.Accessor == null){ lambda = Expression.Lambda(Expression.PropertyOrField(p, "CommentCount"), p) as Expression<Func<T,int?>>;} else {lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CommentCount"), p) as Expression<Func<T,int?>>;} Func<T,int?> del =lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next,out bool Suc) 
			{ 
				Suc = true; next = this; bool asc = Asc.HasValue ? Asc.Value : Ascending;  Provider.p = p;
				// Through a ref, the accessor has already been deepened by the ref node, so only
				// CommentCount is appended to it here.
				Expression<Func<T,int?>> lambda = Expression.Lambda( Expression.PropertyOrField(cac, "CommentCount"), p) as Expression<Func<T,int?>>;Func<T,int?> del = lambda.Compile(); if (Enum is IOrderedQueryable<T>) { if (asc) {Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);} else {Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda); }} else if (Enum is IQueryable<T>) { if (asc) {Enum = (Enum as IQueryable<T>).OrderBy(lambda);} else {Enum = (Enum as IQueryable<T>).OrderByDescending(lambda); } } else if (Enum is IOrderedEnumerable<T>) { if (asc) {Enum = (Enum as IOrderedEnumerable<T>).ThenBy(del);} else { Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(del); } } else { if (asc) { Enum = Enum.OrderBy(del); } else { Enum = Enum.OrderByDescending(del); } } 
			}
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				// CurrentPath already ends with a dot, so it is joined directly to the quoted
				// column.
				string apd = sqlexpr.OrderExpr.Length > 0 ? ", " : ""; if( ! sqlexpr.PathAppended){ sqlexpr.OrderExpr.Append(apd + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "CommentCount" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); }else{ sqlexpr.OrderExpr.Append(apd + sqlexpr.CurrentPath +rspecs._elq + "CommentCount" +rspecs._erq +" " + (Ascending ? "ASC" : "DESC")); } 
			}
			protected override void loadOptions()
			{
				 // Offers every other post column sort and the four refs, leaving out
				 // CommentCountSort.
				 List <SortNode> ts = new List<SortNode>(new SortNode[]{new PostRepoBase.IdSort(false, false, false, false), new PostRepoBase.PostTypeIdSort(false, false, false, false), new PostRepoBase.LastEditorUserIdSort(true, true, false, false),new PostRepoBase.OwnerUserIdSort(true, true, false, false),new PostRepoBase.ParentIdSort(true, true, false, false),new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false), new PostRepoBase.OwnerDisplayNameSort(true, false, false, false), new PostRepoBase.TagsSort(true, false, false, false), new PostRepoBase.TitleSort(true, false, false, false), new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false), new PostRepoBase.CreationDateSort(false, false, false, false), new PostRepoBase.AnswerCountSort(true, true, false, false), new PostRepoBase.ClosedDateSort(true, true, false, false),new PostRepoBase.CommunityOwnedDateSort(true, true, false, false), new PostRepoBase.FavoriteCountSort(true, true, false, false), new PostRepoBase.LastActivityDateSort(true, true, false, false),new PostRepoBase.LastEditDateSort(true, true, false, false), new PostRepoBase.ScoreSort(true, true, false, false), new PostRepoBase.ViewCountSort(true, true, false, false)});  
 				 ts.AddRange( new SortNode[]{new PostRepoBase.UpperRefSort(true, false, false),new PostRepoBase.PostTypeRefSort(false, false, false),new PostRepoBase.User_LastEditorUserIdSort(true, false, false),new PostRepoBase.User_OwnerUserIdSort(true, false, false)});   
				if(! IsTopChain){ foreach(SortNode t in ts){ t.IsTopChain = false; } if(PrevBy != null){foreach(SortNode t in PrevBy.ThenBys){ if(t is CurrTableSortBase){ ts.Add(t); break; }} } } _thenBys = ts.ToArray();
			}
		}
		public partial class CommunityOwnedDateSort : SortNode
		{
            /// <summary>
            /// Constructors and identity follow the same pattern as the other column sorts, with
            /// CommunityOwnedDate as the member.
            /// </summary>
            public CommunityOwnedDateSort() : base() { }
            public CommunityOwnedDateSort(bool nullable, bool wrapped, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
            public CommunityOwnedDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }
            public override SortNode CreateNode() { return new CommunityOwnedDateSort(); }
            public override string Name { get { return "CommunityOwnedDate"; } }
            public override string Property { get { return "CommunityOwnedDate"; } }

            /// <summary>
            /// Leaf node: Next reads null and drops assignments.
            /// </summary>
            public override SortNode Next { get { return null; } set { } }
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum,out bool Suc)
            { SortNode m; Append<T>(ref Enum, out m, out Suc); if (m.CurrThenBy != null) { if (Suc){ m.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc); } } }
			/// <summary>
			/// Forwards with a null Asc, so the node's own Ascending decides the direction.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next,out bool Suc) { Append(ref Enum, null, out next, out Suc); }
		}
	}
}
