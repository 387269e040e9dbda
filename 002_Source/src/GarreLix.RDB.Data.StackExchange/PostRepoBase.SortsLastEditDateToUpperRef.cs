/*
 * Defines sort-key nodes for post records. Each column node orders a sequence by one column: it
 * adds OrderBy or ThenBy to a LINQ sequence, or it writes an ORDER BY term into a SQL builder.
 * UpperRefSort orders by a column of the record reached through the UpperRef member. Append picks
 * the query-tree or in-memory overload from the sequence's runtime type, and UpdateQuery appends
 * its own key and then walks into the node held in CurrThenBy. The shared Provider carries the
 * lambda parameter and member path from a reference node to the node after it. loadOptions fills
 * the list of nodes allowed to follow each node.
 */
using System.Linq.Expressions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace GarreLix.RDB.Data.StackExchange
{
	public abstract partial class PostRepoBase : IJointSet
	{
		#region [ SORT REFERENCING ]

		public partial class LastEditDateSort : SortNode
		{
			/// <summary>
			/// Orders Enum by LastEditDate, using Asc when it is given and the node's Ascending
			/// flag otherwise. next is set to this node and Suc is always true. The key is read
			/// straight from the lambda parameter, or through Provider.Accessor when a reference
			/// node has set one, so d =&gt; d.LastEditDate becomes d =&gt; d.UpperRef.LastEditDate
			/// behind an UpperRefSort.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				// Example: Asc null with Ascending false gives a descending key, while Asc true
				// overrides it to ascending for this call only.
				bool _Asc = Asc != null ? (bool)Asc : Ascending;

				Expression<Func<T, DateTime?>> expr;
				// Provider.p is reused when set because it must be the same parameter object the
				// accessor was built on; a lambda whose body refers to a different parameter
				// throws when compiled.
				var param = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				// The as-cast yields a typed lambda only when the member is declared DateTime?,
				// and the typed form is what the Queryable and Enumerable overloads below accept.
				if (Provider.Accessor == null) { expr = Expression.Lambda(Expression.PropertyOrField(param, "LastEditDate"), param) as Expression<Func<T, DateTime?>>; }
				else { expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastEditDate"), param) as Expression<Func<T, DateTime?>>; }

				// The compiled delegate serves only the in-memory branches; the query branches
				// pass the expression tree so the provider can translate the key itself.
				Func<T, DateTime?> keySelectro = expr.Compile();

				// Ordered types are tested before their base interfaces, because an
				// IOrderedQueryable is also an IQueryable and an IOrderedEnumerable is also an
				// IEnumerable. An already ordered source gets this as a secondary ThenBy key, and
				// any other source gets OrderBy, which starts the ordering.
				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			/// <summary>
			/// Same ordering as the overload above, but the key path is cac as handed in by a
			/// reference node rather than Provider.Accessor, and p is stored in Provider.p for
			/// later calls on this node.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				bool _Asc = Asc != null ? (bool)Asc : Ascending;
				Provider.p = p;
				var expr = Expression.Lambda(Expression.PropertyOrField(cac, "LastEditDate"), p) as Expression<Func<T, DateTime?>>;
				Func<T, DateTime?> keySelectro = expr.Compile();

				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			/// <summary>
			/// Writes this column into the ORDER BY text, with ", " in front only when OrderExpr
			/// already holds a key, so the first key has no leading comma. Direction comes from
			/// Ascending alone; an Asc value given to Append has no effect here.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string delim = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				// Without an appended path, the column is qualified by the mapped schema and the
				// quoted Posts table. With a path, CurrentPath sits directly before the quoted
				// column with no dot, so it must end in its own separator. Example: with bracket
				// quotes, one key already present and Ascending false, this adds ", ", then the
				// mapSchema result, then [Posts].[LastEditDate] DESC.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delim + rspecs.mapSchema("dbo") + rspecs._elq + ("Posts") + rspecs._erq + "." + rspecs._elq + ("LastEditDate") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else sqlexpr.OrderExpr.Append(delim + sqlexpr.CurrentPath + rspecs._elq + ("LastEditDate") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}
			/// <summary>
			/// Builds the nodes allowed after this one: a fresh instance of each Posts column sort
			/// except LastEditDate, 19 in all. Id, PostTypeId and CreationDate are not nullable,
			/// the integer and date keys are nullable and wrapped, and the text keys are nullable
			/// but not wrapped.
			/// </summary>
			protected override void loadOptions() { List<SortNode> copy = new List<SortNode>(new SortNode[] { new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false) });
				// The four reference sorts follow the column sorts, which gives 23 options before
				// any borrowed node.
				if (true)
					copy.AddRange(new SortNode[] { new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false) });
				// Below the top of a chain, every option is flagged as not top. The first
				// CurrTableSortBase among the previous node's options is then appended, which
				// gives a 24th entry; the scan stops at the first match.
				if (!IsTopChain)
				{
					foreach (var node in copy) node.IsTopChain = false;
					if (this.PrevBy != null)
						foreach (var pnode in this.PrevBy.ThenBys) if (pnode is CurrTableSortBase) { copy.Add(pnode); break; }
				}
				// The array replaces any earlier options, so each call rebuilds them from new
				// instances.
				_thenBys = copy.ToArray();
			}
		}

		/// <summary>
		/// Sort node for the integer Score column. It has no reference step, so Next always reads
		/// null and ignores writes.
		/// </summary>
		public class ScoreSort : SortNode
		{
			public ScoreSort() : base() { }
			/// <summary>
			/// The three-argument form leaves IsBool at its default, while the four-argument form
			/// sets it as well.
			/// </summary>
			public ScoreSort(bool nullable, bool wrapped, bool isnamed) : base() { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public ScoreSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new ScoreSort(); }
			public override string Name { get { return "Score"; } }
			public override string Property { get { return "Score"; } }
			public override SortNode Next
			{
				get { return null; }
				set { }
			}
			/// <summary>
			/// Appends the Score key. If the append succeeded and a follow-up node is set in
			/// CurrThenBy, that node adds its own key, and so on down the chain. next is always
			/// this node here, so it needs no null check.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);
				if (next.CurrThenBy != null)
					if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			}
			/// <summary>
			/// Passes a null direction, so the node's own Ascending flag decides.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				bool _Asc = Asc != null ? (bool)Asc : Ascending;

				Expression<Func<T, int?>> expr;
				var param = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				// The member must be declared int? for the as-cast to produce the typed lambda
				// used below.
				if (Provider.Accessor == null) { expr = Expression.Lambda(Expression.PropertyOrField(param, "Score"), param) as Expression<Func<T, int?>>; }
				else { expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Score"), param) as Expression<Func<T, int?>>; }

				// Compiled up front; only the IOrderedEnumerable and plain IEnumerable branches
				// call it.
				Func<T, int?> keySelectro = expr.Compile();

				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				bool _Asc = Asc != null ? (bool)Asc : Ascending;
				Provider.p = p;
				// Example: with p as d and cac as d.UpperRef, this builds d => d.UpperRef.Score.
				var expr = Expression.Lambda(Expression.PropertyOrField(cac, "Score"), p) as Expression<Func<T, int?>>;
				Func<T, int?> keySelectro = expr.Compile();

				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string delim = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				// Example: as the first key with Ascending true, OrderExpr receives the mapSchema
				// result, then the quoted Posts, a dot, the quoted Score and ASC.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delim + rspecs.mapSchema("dbo") + rspecs._elq + ("Posts") + rspecs._erq + "." + rspecs._elq + ("Score") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else sqlexpr.OrderExpr.Append(delim + sqlexpr.CurrentPath + rspecs._elq + ("Score") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}
			/// <summary>
			/// The options are the column sorts other than Score, with LastEditDate listed in
			/// Score's place, followed by the reference sorts.
			/// </summary>
			protected override void loadOptions() { List<SortNode> copy = new List<SortNode>(new SortNode[] { new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ViewCountSort(true, true, false, false) });
				if (true)
					copy.AddRange(new SortNode[] { new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false) });
				if (!IsTopChain)
				{
					foreach (var node in copy) node.IsTopChain = false;
					if (this.PrevBy != null)
						foreach (var pnode in this.PrevBy.ThenBys) if (pnode is CurrTableSortBase) { copy.Add(pnode); break; }
				}
				_thenBys = copy.ToArray();
			}
		}

		/// <summary>
		/// Sort node for the integer ViewCount column; like ScoreSort, it is a leaf with no Next.
		/// </summary>
		public class ViewCountSort : SortNode
		{
			public ViewCountSort() : base() { }
			public ViewCountSort(bool nullable, bool wrapped, bool isnamed) : base() { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
			public ViewCountSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }
			public override SortNode CreateNode() { return new ViewCountSort(); }
			public override string Name { get { return "ViewCount"; } }
			public override string Property { get { return "ViewCount"; } }
			public override SortNode Next
			{
				get { return null; }
				set { }
			}
			/// <summary>
			/// Same walk as ScoreSort: its own key first, then the follow-up in CurrThenBy while
			/// Suc stays true.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);
				if (next.CurrThenBy != null)
					if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				bool _Asc = Asc != null ? (bool)Asc : Ascending;

				Expression<Func<T, int?>> expr;
				var param = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				// Without an accessor the key is d => d.ViewCount; behind a reference it is read
				// through the stored path instead.
				if (Provider.Accessor == null) { expr = Expression.Lambda(Expression.PropertyOrField(param, "ViewCount"), param) as Expression<Func<T, int?>>; }
				else { expr = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ViewCount"), param) as Expression<Func<T, int?>>; }

				Func<T, int?> keySelectro = expr.Compile();

				// A query that is already ordered gets ViewCount as a tie-breaker; for example,
				// ThenByDescending after OrderBy(Score) sorts posts with equal Score by falling
				// ViewCount.
				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = this;
				bool _Asc = Asc != null ? (bool)Asc : Ascending;
				Provider.p = p;
				// Example: cac d.UpperRef with Asc false gives OrderByDescending(d =>
				// d.UpperRef.ViewCount) on an unordered source.
				var expr = Expression.Lambda(Expression.PropertyOrField(cac, "ViewCount"), p) as Expression<Func<T, int?>>;
				Func<T, int?> keySelectro = expr.Compile();

				if (Enum is IOrderedQueryable<T>) { if (_Asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(expr); else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(expr); }
				else if (Enum is IQueryable<T>) { if (_Asc) Enum = (Enum as IQueryable<T>).OrderBy(expr); else Enum = (Enum as IQueryable<T>).OrderByDescending(expr); }
				else if (Enum is IOrderedEnumerable<T>) { if (_Asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(keySelectro); else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(keySelectro); }
				else { if (_Asc) Enum = Enum.OrderBy(keySelectro); else Enum = Enum.OrderByDescending(keySelectro); }
			}
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
			{
				string delim = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				// A leading ", " appears only after an earlier key, so a chain of Score then
				// ViewCount yields two terms separated by one comma.
				if (!sqlexpr.PathAppended)
					sqlexpr.OrderExpr.Append(delim + rspecs.mapSchema("dbo") + rspecs._elq + ("Posts") + rspecs._erq + "." + rspecs._elq + ("ViewCount") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				else sqlexpr.OrderExpr.Append(delim + sqlexpr.CurrentPath + rspecs._elq + ("ViewCount") + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
			}
			/// <summary>
			/// ViewCount leaves itself out and lists Score instead; the rest matches the other
			/// column nodes.
			/// </summary>
			protected override void loadOptions() { List<SortNode> copy = new List<SortNode>(new SortNode[] { new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false) });
				if (true)
					copy.AddRange(new SortNode[] { new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false) });
				if (!IsTopChain)
				{
					foreach (var node in copy) node.IsTopChain = false;
					if (this.PrevBy != null)
						foreach (var pnode in this.PrevBy.ThenBys) if (pnode is CurrTableSortBase) { copy.Add(pnode); break; }
				}
				_thenBys = copy.ToArray();
			}
		}


		public partial class UpperRefSort : SortNode
		{
			/// <summary>
			/// Node that follows the UpperRef step. It is null until assigned, and while it is null
			/// this node adds no ordering.
			/// </summary>
			private SortNode _next;
			/// <summary>
			/// Copied to each copy by CreateCopy.
			/// </summary>
			protected PostRepoBase set;

			/// <summary>
			/// Reference nodes access an entity and are never the top of a chain, whichever
			/// constructor runs.
			/// </summary>
			public UpperRefSort() : base()
			{
				IsEntityAccess = true;
				IsTopChain = false;
			}
			public UpperRefSort(bool nullable, bool wrapped, bool isnamed) : base()
			{
				IsNullable = nullable; IsNullWrapped = wrapped;
				IsEntityAccess = true;
				IsItemNamed = isnamed;
				IsTopChain = false;
			}
			public override SortNode CreateNode() { return new UpperRefSort(); }
			/// <summary>
			/// The copy gets the same set reference as this node; the cast assumes base.CreateCopy
			/// returns an UpperRefSort.
			/// </summary>
			public override SortNode CreateCopy()
			{
				SortNode copy = base.CreateCopy();
				(copy as UpperRefSort).set = set;
				return copy;
			}

			public override string Name { get { return "UpperRef"; } }
			public override string Property { get { return "UpperRef"; } }
			public override SortNode Next
			{
				get { return _next; }
				set { _next = value; }
			}
			/// <summary>
			/// next comes from the node after UpperRef and stays null when Next is unset, hence the
			/// extra null check before walking to CurrThenBy.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
			{
				SortNode next;
				Append(ref Enum, out next, out Suc);
				if (next != null)
					if (next.CurrThenBy != null)
						if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
			{
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// Builds d.UpperRef, or Accessor.UpperRef when this node is itself behind a reference,
			/// hands the parameter and path to Next's Provider, and lets Next order by its column
			/// through that path. Example: with Next a ScoreSort on a list of posts, the key
			/// becomes d =&gt; d.UpperRef.Score and runs through the compiled delegate. With Next
			/// null, Enum is unchanged, Suc is true and next is null.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = null;
				if (Next != null)
				{
					Expression expr;
					var param = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
					if (Provider.Accessor == null) { expr = Expression.PropertyOrField(param, "UpperRef"); }
					else { expr = Expression.PropertyOrField(Provider.Accessor, "UpperRef"); }
					// Next's Provider must hold the same parameter the path is built on, so its
					// own later Append calls compile.
					Next.Provider.p = param;
					Next.Provider.Accessor = expr;
					Next.Append(param, expr, ref Enum, Asc, out next, out Suc);
				}
			}
			/// <summary>
			/// Used when this node is itself reached through a reference. It records the incoming
			/// path, extends it by one UpperRef step and passes it on, so two nested nodes give
			/// d.UpperRef.UpperRef.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
			{
				Suc = true; next = null;
				if (Next != null)
				{
					Provider.p = p;
					Provider.Accessor = cac;
					cac = Expression.PropertyOrField(cac, "UpperRef");
					Next.Provider.p = p;
					Next.Provider.Accessor = cac;
					Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
				}
			}
		}
		#endregion

	}
}
