/*
 * Builds ordered and filtered Post sequences and defines sort nodes over Post's Id and PostTypeId
 * columns. Each GenQuery starts from Source and applies the provider's Sorter node, that node's
 * CurrThenBy chain, and then every sort token's node. It then joins the predicate GenSeqPredicates
 * builds from lastItem with the current filter and applies the result with Where. Sort nodes use
 * OrderBy for the first key and ThenBy for later ones. They pass expression trees to IQueryable
 * sources and compiled delegates to in-memory ones. IdSort also writes SQL ORDER BY text and lists
 * the sort nodes that may follow it.
 */
#region ##### USINGS #####
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
#endregion
namespace GarreLix.RDB.Data.StackExchange {
	public abstract partial class PostRepoBase : IJointSet {
		public partial class QueryFromPostTypeRef : QueryProvider {
			/// <summary>
			/// Any failing step sets suc to false and returns default, which is null, so callers
			/// must check suc before enumerating; on success the ordered, filtered sequence is
			/// returned without being run.
			/// </summary>
			public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc) {
				suc = true;
				// The identity Select gives a fresh sequence to sort, and the IQueryable check
				// keeps the query-provider path so sorting and filtering stay as expression trees.
				IEnumerable<Post> iter = Source is IQueryable<Post> ? (Source as IQueryable<Post>).AsQueryable().Select(d => d) : Source.Select(d => d);
				SortNode lastNode;
				// Appends the primary sort node in the Sorter's direction; lastNode comes back as
				// the node that was applied, and its CurrThenBy gives the secondary ordering.
				Sorter.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
				if (!suc)
					return default;
				if (lastNode.CurrThenBy != null) {
					lastNode.CurrThenBy.UpdateQuery(ref iter, out suc);
					if (!suc)
						return default;
				}
				// Each sort token is appended after the Sorter chain using the same
				// Sorter.Ascending direction, so token keys act as tie-breakers in array order.
				if (_skeys != null && _skeys.Length > 0) {
					foreach (SortToken token in _skeys) {
						token.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
						if (!suc)
							return default;
					}
				}
				Expression<Func<Post, bool>> p = null;
				Func<Post, bool> bp = null, comppred = null;
				// Reusing the current filter's own parameter lets its body be joined with p into
				// one lambda; the fallback parameter is cached in curr_lambda_para so repeated
				// calls share it.
				var parexpr = (_currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para ??= Expression.Parameter(typeof(Post), "d")));
				// Token names, in sort order, tell GenSeqPredicates which keys of lastItem to
				// compare.
				List<string> keylist = new List<string>();
				foreach (var t in _skeys)
					keylist.Add(t.Name);
				// Yields both an expression predicate p for query providers and an equivalent
				// delegate bp for in-memory sequences.
				GenSeqPredicates(cntx, lastItem, keylist.ToArray(), parexpr, out p, out bp, out suc);
if (!suc)
	return default;
// Cases: sequence predicate and filter both present gives their AndAlso; only the filter uses the
// filter as is; only the sequence predicate keeps p and bp unchanged.
if (_currFilter != null) {
	if (p != null) {
		p = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(p.Body, _currFilter.Body), parexpr);
		// The delegate twin of the combined expression, used when the sequence is not IQueryable.
		comppred ??= d => bp(d) && _currFilter0(d);
	}
	else {
		p = _currFilter;
		bp = _currFilter0;
	}
}
// With neither a sequence predicate nor a filter, no Where is added and only the ordering applies.
if (p != null)
	iter = iter is IQueryable<Post> ? (iter as IQueryable<Post>).AsQueryable().Where(p) : iter.Where(comppred != null ? comppred : bp);
return iter;
			}

		}//end nested class QueryFromPostTypeRef : QueryProvider
		/// <summary>
		/// Query provider for Posts tied to a user set via LastEditorUserId; its GenQuery follows
		/// the same sort-then-filter steps as QueryFromPostTypeRef.GenQuery.
		/// </summary>
		public class QueryFromUser_LastEditorUserId : QueryProvider {
			public override string SetTypeID => "UserSetDS";
			public override string ParentSetTypeID => "PostSetDS";
			/// <summary>
			/// The keys array is stored by reference, not copied.
			/// </summary>
			public QueryFromUser_LastEditorUserId(SortToken[] keys) {
				_skeys = keys;
			}
			/// <summary>
			/// The clone shares this instance's key array and parameter p, so changes to either
			/// array's elements show in both.
			/// </summary>
			public override QueryGenerator CreateCopy() {
				var clone = new QueryFromUser_LastEditorUserId(_skeys) {
					p = this.p,
					_skeys = this._skeys,
				};
				return clone;
			}
			/// <summary>
			/// Same pipeline as in QueryFromPostTypeRef: Sorter node, its then-by chain, token
			/// nodes, then the combined predicate; null with suc false on any failure.
			/// </summary>
			public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc) {
				suc = true;
				IEnumerable<Post> iter = Source is IQueryable<Post> ? (Source as IQueryable<Post>).AsQueryable().Select(d => d) : Source.Select(d => d);
				SortNode lastNode;
				Sorter.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
				if (!suc)
					return default;
				if (lastNode.CurrThenBy != null) {
					lastNode.CurrThenBy.UpdateQuery(ref iter, out suc);
					if (!suc)
						return default;
				}
				if (_skeys != null && _skeys.Length > 0) {
					foreach (SortToken token in _skeys) {
						token.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
						if (!suc)
							return default;
					}
				}
				Expression<Func<Post, bool>> p = null;
				Func<Post, bool> bp = null, comppred = null;
				var parexpr = (_currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para ??= Expression.Parameter(typeof(Post), "d")));
				List<string> keylist = new List<string>();
				foreach (var t in _skeys)
					keylist.Add(t.Name);
				GenSeqPredicates(cntx, lastItem, keylist.ToArray(), parexpr, out p, out bp, out suc);
if (!suc)
	return default;
if (_currFilter != null) {
	if (p != null) {
		p = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(p.Body, _currFilter.Body), parexpr);
		comppred ??= d => bp(d) && _currFilter0(d);
	}
	else {
		p = _currFilter;
		bp = _currFilter0;
	}
}
if (p != null)
	iter = iter is IQueryable<Post> ? (iter as IQueryable<Post>).AsQueryable().Where(p) : iter.Where(comppred != null ? comppred : bp);
return iter;
			}

		}//end nested class QueryFromUser_LastEditorUserId : QueryProvider
		/// <summary>
		/// Query provider for Posts tied to a user set via OwnerUserId, with the same GenQuery
		/// pipeline and the same shallow CreateCopy.
		/// </summary>
		public class QueryFromUser_OwnerUserId : QueryProvider {
			public override string SetTypeID => "UserSetDS";
			public override string ParentSetTypeID => "PostSetDS";
			public QueryFromUser_OwnerUserId(SortToken[] keys) {
				_skeys = keys;
			}
			public override QueryGenerator CreateCopy() {
				var clone = new QueryFromUser_OwnerUserId(_skeys) {
					p = this.p,
					_skeys = this._skeys,
				};
				return clone;
			}
			public override IEnumerable<Post> GenQuery(CallContext cntx, Post lastItem, out bool suc) {
				suc = true;
				IEnumerable<Post> iter = Source is IQueryable<Post> ? (Source as IQueryable<Post>).AsQueryable().Select(d => d) : Source.Select(d => d);
				SortNode lastNode;
				Sorter.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
				if (!suc)
					return default;
				if (lastNode.CurrThenBy != null) {
					lastNode.CurrThenBy.UpdateQuery(ref iter, out suc);
					if (!suc)
						return default;
				}
				if (_skeys != null && _skeys.Length > 0) {
					foreach (SortToken token in _skeys) {
						token.Node.Append(ref iter, Sorter.Ascending, out lastNode, out suc);
						if (!suc)
							return default;
					}
				}
				Expression<Func<Post, bool>> p = null;
				Func<Post, bool> bp = null, comppred = null;
				var parexpr = (_currFilter != null ? _currFilter.Parameters[0] : (curr_lambda_para ??= Expression.Parameter(typeof(Post), "d")));
				List<string> keylist = new List<string>();
				foreach (var t in _skeys)
					keylist.Add(t.Name);
				GenSeqPredicates(cntx, lastItem, keylist.ToArray(), parexpr, out p, out bp, out suc);
if (!suc)
	return default;
if (_currFilter != null) {
	if (p != null) {
		p = Expression.Lambda<Func<Post, bool>>(Expression.AndAlso(p.Body, _currFilter.Body), parexpr);
		comppred ??= d => bp(d) && _currFilter0(d);
	}
	else {
		p = _currFilter;
		bp = _currFilter0;
	}
}
if (p != null)
	iter = iter is IQueryable<Post> ? (iter as IQueryable<Post>).AsQueryable().Where(p) : iter.Where(comppred != null ? comppred : bp);
return iter;
			}

		}//end nested class QueryFromUser_OwnerUserId : QueryProvider
		/// <summary>
		/// Sort node on the int Id column of Post; it can be a first key or a tie-breaker after
		/// other nodes.
		/// </summary>
		public class IdSort : SortNode {
			public IdSort() { }
			public IdSort(bool nullable, bool wrapped, bool isnamed) {
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			/// <summary>
			/// Same as the three-flag constructor, but also sets IsBool.
			/// </summary>
			public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) {
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode() => new IdSort();
			public override string Name => "Id";
			public override string Property => "Id";
			/// <summary>
			/// Next always reads null and ignores writes; follow-on sorting goes through CurrThenBy
			/// instead.
			/// </summary>
			public override SortNode Next { get => null; set { } }

			/// <summary>
			/// Applies this node, then recurses into the returned node's CurrThenBy only if the
			/// append succeeded, so a whole then-by chain is added in order.
			/// </summary>
			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
				this.Append(ref Enum, out var last, out Suc);
				if (!(last.CurrThenBy is null))
					if (Suc)
						last.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
				Append(ref Enum, null, out next, out Suc);
			}
			/// <summary>
			/// A null Asc falls back to the node's Ascending property. Reusing Provider.p keeps the
			/// key selector's parameter the same as in other lambdas on the provider. When
			/// Provider.Accessor is set, Id is read through that expression instead of directly
			/// from the parameter.
			/// </summary>
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
				Suc = true;
				next = this;
				var asc = Asc.HasValue ? Asc.Value : Ascending;
				var p = Provider.p is null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				var keySelector = (Provider.Accessor is null ? Expression.Lambda(Expression.PropertyOrField(p, "Id"), p) : Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), p)) as Expression<Func<T, int>>;
				var compiled = keySelector.Compile();
				// IOrderedQueryable must be tested before IQueryable because an ordered query also
				// implements IQueryable; ThenBy keeps earlier keys, e.g. a query ordered by
				// PostTypeId becomes PostTypeId then Id.
				if (Enum is IOrderedQueryable<T> orderedSource) {
					if (asc)
						Enum = orderedSource.ThenBy(keySelector);
					else
						Enum = orderedSource.ThenByDescending(keySelector);
				}
				else if (Enum is IQueryable<T> sourc) {
					if (asc)
						Enum = sourc.OrderBy(keySelector);
					else
						Enum = sourc.OrderByDescending(keySelector);
				}
				else if (Enum is IOrderedEnumerable<T> orddsrc) {
					// In-memory sequences use the compiled delegate; an already ordered one gets
					// ThenBy, otherwise a fresh OrderBy starts the ordering.
					if (asc)
						Enum = orddsrc.ThenBy(compiled);
					else
						Enum = orddsrc.ThenByDescending(compiled);
				}
				else if (asc)
					Enum = Enum.OrderBy(compiled);
				else
					Enum = Enum.OrderByDescending(compiled);
			}
			/// <summary>
			/// Variant with a caller-given parameter and accessor expression cac; it stores p on
			/// the provider so later Append calls build selectors over the same parameter.
			/// </summary>
			public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
				Suc = true;
				next = this;
				var asc = Asc.HasValue ? Asc.Value : Ascending;
				Provider.p = p;
				var keySelector = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, int>>;
				var compiled = keySelector.Compile();
				if (Enum is IOrderedQueryable<T> orderedSource) {
					if (asc)
						Enum = orderedSource.ThenBy(keySelector);
					else
						Enum = orderedSource.ThenByDescending(keySelector);
				}
				else if (Enum is IQueryable<T> sourc) {
					if (asc)
						Enum = sourc.OrderBy(keySelector);
					else
						Enum = sourc.OrderByDescending(keySelector);
				}
				else if (Enum is IOrderedEnumerable<T> orddsrc) {
					if (asc)
						Enum = orddsrc.ThenBy(compiled);
					else
						Enum = orddsrc.ThenByDescending(compiled);
				}
				else if (asc)
					Enum = Enum.OrderBy(compiled);
				else
					Enum = Enum.OrderByDescending(compiled);
			}

			/// <summary>
			/// Writes to the SQL ORDER BY text using the node's own Ascending, not a per-call
			/// direction. A comma is added only after earlier entries, so an empty OrderExpr with
			/// ascending order gets the mapped schema, quoted Posts, a dot, quoted Id and ASC.
			/// </summary>
			public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {
				var comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
				if (!sqlexpr.PathAppended) {
					sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
				else {
					// Under a join path the column is qualified by CurrentPath, which is appended
					// directly before the quoted name, so it must already end with its separator.
					sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
				}
			}

			/// <summary>
			/// Builds the list of nodes that may follow Id: first the plain column sorts with their
			/// nullable and wrapped flags, then the reference sorts through related sets.
			/// </summary>
			protected override void loadOptions() {
				List<SortNode> sns = new List<SortNode>(new SortNode[] { new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false), });
				sns.AddRange(new SortNode[] {
new UpperRefSort(true, false, false),
new PostTypeRefSort(false, false, false),
new User_LastEditorUserIdSort(true, false, false),
new User_OwnerUserIdSort(true, false, false),
});
				
				// Inside a nested chain all candidates are marked non-top, and the first
				// CurrTableSortBase among the previous node's then-bys is added so ordering can
				// return to the current table.
				if (!IsTopChain) {
					foreach (var n in sns)
						n.IsTopChain = false;
					
					if (!(PrevBy is null)) {
						foreach (var n in PrevBy.ThenBys) {
							if (n is CurrTableSortBase) {
								sns.Add(n);
								break;
							}
						}
					}
				}
				
				// The finished candidate list becomes this node's then-by options.
				_thenBys = sns.ToArray();
			}
		}//end inner class IdSort

		public partial class PostTypeIdSort : SortNode {
			/// <summary>
			/// Sort node on PostTypeId, typed as byte in its key selector; its UpdateQuery and
			/// Append follow the same rules as IdSort, with the same choice between expression
			/// trees and compiled delegates.
			/// </summary>
			public PostTypeIdSort() { }
			public PostTypeIdSort(bool nullable, bool wrapped, bool isnamed) {
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsItemNamed = isnamed;
			}
			public PostTypeIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) {
				IsNullable = nullable;
				IsNullWrapped = wrapped;
				IsBool = isbool;
				IsItemNamed = isnamed;
			}
			public override SortNode CreateNode() => new PostTypeIdSort();
			public override string Name => "PostTypeId";
			public override string Property => "PostTypeId";
			public override SortNode Next { get => null; set { } }

			public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
				this.Append(ref Enum, out var last, out Suc);
				if (!(last.CurrThenBy is null))
					if (Suc)
						last.CurrThenBy.UpdateQuery(ref Enum, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
				Append(ref Enum, null, out next, out Suc);
			}
			public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) {
				Suc = true;
				next = this;
				var asc = Asc.HasValue ? Asc.Value : Ascending;
				var p = Provider.p is null ? Expression.Parameter(typeof(T), "d") : Provider.p;
				// The cast expects a byte-typed PostTypeId; the selector is built directly on the
				// parameter or through Provider.Accessor, as in IdSort.
				var keySelector = (Provider.Accessor is null ? Expression.Lambda(Expression.PropertyOrField(p, "PostTypeId"), p) : Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PostTypeId"), p)) as Expression<Func<T, byte>>;
				var compiled = keySelector.Compile();
				if (Enum is IOrderedQueryable<T> orderedSource) {
					if (asc)
						Enum = orderedSource.ThenBy(keySelector);
					else
						Enum = orderedSource.ThenByDescending(keySelector);
				}
				else if (Enum is IQueryable<T> sourc) {
					if (asc)
						Enum = sourc.OrderBy(keySelector);
					else
						Enum = sourc.OrderByDescending(keySelector);
				}
				else if (Enum is IOrderedEnumerable<T> orddsrc) {
					if (asc)
						Enum = orddsrc.ThenBy(compiled);
					else
						Enum = orddsrc.ThenByDescending(compiled);
				}
				else if (asc)
					Enum = Enum.OrderBy(compiled);
				else
					Enum = Enum.OrderByDescending(compiled);
			}
		}//end inner class PostTypeIdSort
	}//end unit class PostRepoBase : IJointSet
}//end namespace GarreLix.RDB.Data.StackExchange
