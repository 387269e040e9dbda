/*
 * Builds the LINQ query that lists User records sorted first by one column, with one nested
 * provider class per column: UpVotes, Age, LastAccessDate, Location, Reputation and Views. Each
 * GenQuery orders Source by its column in the direction given by Sorter.Ascending. The sorter's
 * current then-by node and any then-by tokens that match _keys then add secondary orderings. A
 * Where is added last, built by GenSeqPredicates from lastItem and _keys and AND-ed with
 * _currFilter when a filter is set. IQueryable input keeps every step as an expression tree, while
 * in-memory input uses compiled delegates, and any failing step makes GenQuery return null with
 * suc false.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.StackExchange
{
	public abstract partial class UserRepoBase : IJointSet
	{
		public partial class QueryFromUpVotes : QueryProvider
		{
			#region QueryProvider Members

			/// <summary>
			/// Returns the ordered and filtered sequence. suc starts true, so a run with no
			/// then-bys and no predicate succeeds; the first failing step returns null and leaves
			/// suc false.
			/// </summary>
			public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
			{
				suc = true;
				
				//
				// Generate initial sort query
				//
				IEnumerable<User> currSet1;
				// Only this first UpVotes key follows Sorter.Ascending directly. The current
				// then-by node below applies its own direction.
				if (Sorter.Ascending)
				{
					// AsQueryable returns an IQueryable unchanged, so the OrderBy stays an
					// expression tree that the provider behind Source can translate. A plain
					// enumerable is sorted in memory instead.
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderBy(d => d.UpVotes);
					}
					else
					{
						currSet1 = Source.OrderBy(d => d.UpVotes);
					}
				}
				else
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderByDescending(d => d.UpVotes);
					}
					else
					{
						currSet1 = Source.OrderByDescending(d => d.UpVotes);
					}
				}

				//
				// Add curr column thenby
				//
				if (Sorter.CurrThenBy != null)
				{
					// UpdateQuery adds this node's ordering and then follows its own CurrThenBy
					// chain, replacing currSet1 through the ref argument.
					Sorter.CurrThenBy.Node.UpdateQuery(ref currSet1, out suc);
					if (!suc) return null;
				}
				
				//
				// Add alternative column thenby
				//
				if (_keys != null && _keys.Length > 0)
				{
					// Only then-by tokens whose Name appears in _keys are considered, so _keys
					// decides which extra columns may join the ordering. This deferred query is
					// run by the foreach below.
					var thenBys1 = (from d in Sorter.ThenBys
					where _keys.Contains(d.Name)
					select d);
					SortToken[] forwardPath = Sorter.ForwardPath;
					foreach (SortToken thenBy in thenBys1)
					{
						// Tokens that access a related entity, and tokens that directly follow
						// one, are not appended here.
						if (thenBy.IsEntityAccess) continue;
						if (thenBy.PrevBy == null || !thenBy.PrevBy.IsEntityAccess)
						{
							bool f = false;
							// A token whose Name is already on Sorter.ForwardPath is skipped, so
							// no key is added twice. For example, if ForwardPath holds UpVotes and
							// Id and _keys holds Id, the Id token is passed over.
							foreach (SortToken st in forwardPath) if (st.Name == thenBy.Name) {f = true; break;}
							if (!f)
							{
								// The token takes the sorter's current direction, and Append is
								// given Sorter.Ascending explicitly instead of relying on the
								// node's own setting.
								thenBy.CurrDir = Sorter.CurrDir;
								SortNode sn;
								thenBy.Node.Append(ref currSet1, Sorter.Ascending, out sn, out suc);
								if (!suc) return null;
							}
						}
					}
				}
				Expression<Func<User, bool>> pred = null;
				Func<User, bool> pred0 = null;
				Func<User, bool> pred1 = null;
				ParameterExpression param;
				// Reusing the filter's own parameter lets its body be joined with the sequence
				// predicate inside one lambda. Expression parameters are matched by instance, not
				// by name.
				if (_currFilter != null)
					param = _currFilter.Parameters[0];
				else
				{
					// Without a filter, one parameter is created on first use and cached in
					// curr_lambda_para, so later calls pass the same instance.
					if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(User), "d");
					param = curr_lambda_para;
				}
				// Fills pred (expression form) and pred0 (delegate form) from lastItem and _keys.
				// pred may come back null, and then only a filter can still add a Where.
				GenSeqPredicates(cntx, lastItem, _keys, param, out pred, out pred0, out suc);
				if (!suc) return null;
				if (_currFilter != null)
				{
					if (pred != null)
					{
						// Both conditions must hold. The expression AND-s the two bodies under the
						// shared param, and pred1 does the same with delegates, calling
						// _currFilter0 only after pred0 passes.
						pred = Expression.Lambda<Func<User,bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
						pred1 = (d) => pred0(d) && _currFilter0(d);
					}
					else
					{
						// With no sequence predicate, the filter is used alone, in both its
						// expression form and its compiled form.
						pred = _currFilter;
						pred0 = _currFilter0;
					}
				}
				if (pred != null)
				{
					// IQueryable sequences get the expression form. In-memory sequences get pred1
					// when both parts exist, otherwise pred0, which by now holds either the
					// sequence predicate or the filter's delegate.
					if (currSet1 is IQueryable<User>)
					{
						currSet1 = currSet1.AsQueryable().Where(pred);
					}
					else currSet1 = currSet1.Where(pred1 != null ? pred1 : pred0);
				}
				return currSet1;
			}
			#endregion
		}
		/// <summary>
		/// Same pipeline as the UpVotes provider, with Age as the first sort column.
		/// </summary>
		public class QueryFromAge : QueryProvider
		{
			/// <summary>
			/// The key names decide which then-by tokens GenQuery may append and feed
			/// GenSeqPredicates.
			/// </summary>
			public QueryFromAge(string[] keys) {_keys = keys;}
			#region QueryProvider Members

			/// <summary>
			/// The copy shares the same _keys array and the same p. This expression sets no other
			/// state, such as a filter or the cached parameter.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return (new QueryFromAge(_keys) {p = this.p, _keys = this._keys});
			}
			/// <summary>
			/// Orders by Age, then adds then-bys and the Where exactly as the UpVotes version does.
			/// </summary>
			public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
			{
				suc = true;
				
				//
				// Generate initial sort query
				//
				IEnumerable<User> currSet1;
				if (Sorter.Ascending)
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderBy(d => d.Age);
					}
					else
					{
						currSet1 = Source.OrderBy(d => d.Age);
					}
				}
				else
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderByDescending(d => d.Age);
					}
					else
					{
						currSet1 = Source.OrderByDescending(d => d.Age);
					}
				}

				//
				// Add curr column thenby
				//
				if (Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery(ref currSet1, out suc);
					if (!suc) return null;
				}
				
				//
				// Add alternative column thenby
				//
				if (_keys != null && _keys.Length > 0)
				{
					var thenBys1 = (from d in Sorter.ThenBys
					where _keys.Contains(d.Name)
					select d);
					SortToken[] forwardPath = Sorter.ForwardPath;
					foreach (SortToken thenBy in thenBys1)
					{
						if (thenBy.IsEntityAccess) continue;
						if (thenBy.PrevBy == null || !thenBy.PrevBy.IsEntityAccess)
						{
							bool f = false;
							foreach (SortToken st in forwardPath) if (st.Name == thenBy.Name) {f = true; break;}
							if (!f)
							{
								thenBy.CurrDir = Sorter.CurrDir;
								SortNode sn;
								thenBy.Node.Append(ref currSet1, Sorter.Ascending, out sn, out suc);
								if (!suc) return null;
							}
						}
					}
				}
				Expression<Func<User, bool>> pred = null;
				Func<User, bool> pred0 = null;
				Func<User, bool> pred1 = null;
				ParameterExpression param;
				if (_currFilter != null)
					param = _currFilter.Parameters[0];
				else
				{
					// The parameter is cached per instance, so a copy made by CreateCopy builds
					// its own.
					if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(User), "d");
					param = curr_lambda_para;
				}
				GenSeqPredicates(cntx, lastItem, _keys, param, out pred, out pred0, out suc);
				if (!suc) return null;
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<User,bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
						pred1 = (d) => pred0(d) && _currFilter0(d);
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}
				}
				if (pred != null)
				{
					if (currSet1 is IQueryable<User>)
					{
						currSet1 = currSet1.AsQueryable().Where(pred);
					}
					else currSet1 = currSet1.Where(pred1 != null ? pred1 : pred0);
				}
				return currSet1;
			}
			#endregion
		}
		/// <summary>
		/// Same pipeline with LastAccessDate as the first sort column.
		/// </summary>
		public class QueryFromLastAccessDate : QueryProvider
		{
			public QueryFromLastAccessDate(string[] keys) {_keys = keys;}
			#region QueryProvider Members

			/// <summary>
			/// The copy keeps p and the same _keys array reference.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return (new QueryFromLastAccessDate(_keys) {p = this.p, _keys = this._keys});
			}
			public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
			{
				suc = true;
				
				//
				// Generate initial sort query
				//
				IEnumerable<User> currSet1;
				if (Sorter.Ascending)
				{
					if (Source is IQueryable<User>)
					{
						// On the queryable path the key lambda stays an expression, so the
						// provider orders by LastAccessDate itself.
						currSet1 = Source.AsQueryable().OrderBy(d => d.LastAccessDate);
					}
					else
					{
						currSet1 = Source.OrderBy(d => d.LastAccessDate);
					}
				}
				else
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderByDescending(d => d.LastAccessDate);
					}
					else
					{
						currSet1 = Source.OrderByDescending(d => d.LastAccessDate);
					}
				}

				//
				// Add curr column thenby
				//
				if (Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery(ref currSet1, out suc);
					if (!suc) return null;
				}
				
				//
				// Add alternative column thenby
				//
				if (_keys != null && _keys.Length > 0)
				{
					var thenBys1 = (from d in Sorter.ThenBys
					where _keys.Contains(d.Name)
					select d);
					SortToken[] forwardPath = Sorter.ForwardPath;
					foreach (SortToken thenBy in thenBys1)
					{
						if (thenBy.IsEntityAccess) continue;
						if (thenBy.PrevBy == null || !thenBy.PrevBy.IsEntityAccess)
						{
							bool f = false;
							foreach (SortToken st in forwardPath) if (st.Name == thenBy.Name) {f = true; break;}
							if (!f)
							{
								thenBy.CurrDir = Sorter.CurrDir;
								SortNode sn;
								thenBy.Node.Append(ref currSet1, Sorter.Ascending, out sn, out suc);
								if (!suc) return null;
							}
						}
					}
				}
				Expression<Func<User, bool>> pred = null;
				Func<User, bool> pred0 = null;
				Func<User, bool> pred1 = null;
				ParameterExpression param;
				if (_currFilter != null)
					param = _currFilter.Parameters[0];
				else
				{
					if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(User), "d");
					param = curr_lambda_para;
				}
				GenSeqPredicates(cntx, lastItem, _keys, param, out pred, out pred0, out suc);
				if (!suc) return null;
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<User,bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
						pred1 = (d) => pred0(d) && _currFilter0(d);
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}
				}
				if (pred != null)
				{
					if (currSet1 is IQueryable<User>)
					{
						currSet1 = currSet1.AsQueryable().Where(pred);
					}
					else currSet1 = currSet1.Where(pred1 != null ? pred1 : pred0);
				}
				return currSet1;
			}
			#endregion
		}
		/// <summary>
		/// Same pipeline with Location as the first sort column.
		/// </summary>
		public class QueryFromLocation : QueryProvider
		{
			public QueryFromLocation(string[] keys) {_keys = keys;}
			#region QueryProvider Members

			public override QueryGenerator CreateCopy()
			{
				return (new QueryFromLocation(_keys) {p = this.p, _keys = this._keys});
			}
			public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
			{
				suc = true;
				
				//
				// Generate initial sort query
				//
				IEnumerable<User> currSet1;
				if (Sorter.Ascending)
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderBy(d => d.Location);
					}
					else
					{
						// Location is a string, so the in-memory OrderBy uses the default string
						// comparer.
						currSet1 = Source.OrderBy(d => d.Location);
					}
				}
				else
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderByDescending(d => d.Location);
					}
					else
					{
						currSet1 = Source.OrderByDescending(d => d.Location);
					}
				}

				//
				// Add curr column thenby
				//
				if (Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery(ref currSet1, out suc);
					if (!suc) return null;
				}
				
				//
				// Add alternative column thenby
				//
				if (_keys != null && _keys.Length > 0)
				{
					var thenBys1 = (from d in Sorter.ThenBys
					where _keys.Contains(d.Name)
					select d);
					SortToken[] forwardPath = Sorter.ForwardPath;
					foreach (SortToken thenBy in thenBys1)
					{
						if (thenBy.IsEntityAccess) continue;
						if (thenBy.PrevBy == null || !thenBy.PrevBy.IsEntityAccess)
						{
							bool f = false;
							foreach (SortToken st in forwardPath) if (st.Name == thenBy.Name) {f = true; break;}
							if (!f)
							{
								thenBy.CurrDir = Sorter.CurrDir;
								SortNode sn;
								thenBy.Node.Append(ref currSet1, Sorter.Ascending, out sn, out suc);
								if (!suc) return null;
							}
						}
					}
				}
				Expression<Func<User, bool>> pred = null;
				Func<User, bool> pred0 = null;
				Func<User, bool> pred1 = null;
				ParameterExpression param;
				if (_currFilter != null)
					param = _currFilter.Parameters[0];
				else
				{
					if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(User), "d");
					param = curr_lambda_para;
				}
				GenSeqPredicates(cntx, lastItem, _keys, param, out pred, out pred0, out suc);
				if (!suc) return null;
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<User,bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
						pred1 = (d) => pred0(d) && _currFilter0(d);
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}
				}
				if (pred != null)
				{
					if (currSet1 is IQueryable<User>)
					{
						currSet1 = currSet1.AsQueryable().Where(pred);
					}
					else currSet1 = currSet1.Where(pred1 != null ? pred1 : pred0);
				}
				return currSet1;
			}
			#endregion
		}
		/// <summary>
		/// Same pipeline with Reputation as the first sort column.
		/// </summary>
		public class QueryFromReputation : QueryProvider
		{
			public QueryFromReputation(string[] keys) {_keys = keys;}
			#region QueryProvider Members

			public override QueryGenerator CreateCopy()
			{
				// The copy keeps p and shares _keys with this instance.
				return (new QueryFromReputation(_keys) {p = this.p, _keys = this._keys});
			}
			public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc)
			{
				suc = true;
				
				//
				// Generate initial sort query
				//
				IEnumerable<User> currSet1;
				if (Sorter.Ascending)
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderBy(d => d.Reputation);
					}
					else
					{
						currSet1 = Source.OrderBy(d => d.Reputation);
					}
				}
				else
				{
					if (Source is IQueryable<User>)
					{
						currSet1 = Source.AsQueryable().OrderByDescending(d => d.Reputation);
					}
					else
					{
						currSet1 = Source.OrderByDescending(d => d.Reputation);
					}
				}

				//
				// Add curr column thenby
				//
				if (Sorter.CurrThenBy != null)
				{
					Sorter.CurrThenBy.Node.UpdateQuery(ref currSet1, out suc);
					if (!suc) return null;
				}
				
				//
				// Add alternative column thenby
				//
				if (_keys != null && _keys.Length > 0)
				{
					var thenBys1 = (from d in Sorter.ThenBys
					where _keys.Contains(d.Name)
					select d);
					SortToken[] forwardPath = Sorter.ForwardPath;
					foreach (SortToken thenBy in thenBys1)
					{
						if (thenBy.IsEntityAccess) continue;
						if (thenBy.PrevBy == null || !thenBy.PrevBy.IsEntityAccess)
						{
							bool f = false;
							foreach (SortToken st in forwardPath) if (st.Name == thenBy.Name) {f = true; break;}
							if (!f)
							{
								thenBy.CurrDir = Sorter.CurrDir;
								SortNode sn;
								thenBy.Node.Append(ref currSet1, Sorter.Ascending, out sn, out suc);
								if (!suc) return null;
							}
						}
					}
				}
				Expression<Func<User, bool>> pred = null;
				Func<User, bool> pred0 = null;
				Func<User, bool> pred1 = null;
				ParameterExpression param;
				if (_currFilter != null)
					param = _currFilter.Parameters[0];
				else
				{
					if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(User), "d");
					param = curr_lambda_para;
				}
				GenSeqPredicates(cntx, lastItem, _keys, param, out pred, out pred0, out suc);
				if (!suc) return null;
				if (_currFilter != null)
				{
					if (pred != null)
					{
						pred = Expression.Lambda<Func<User,bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), param);
						pred1 = (d) => pred0(d) && _currFilter0(d);
					}
					else
					{
						pred = _currFilter;
						pred0 = _currFilter0;
					}
				}
				if (pred != null)
				{
					if (currSet1 is IQueryable<User>)
					{
						currSet1 = currSet1.AsQueryable().Where(pred);
					}
					else currSet1 = currSet1.Where(pred1 != null ? pred1 : pred0);
				}
				return currSet1;
			}
			#endregion
		}
		public partial class QueryFromViews : QueryProvider
		{
			/// <summary>
			/// Stores the key names that GenQuery uses for then-by selection and predicate
			/// building.
			/// </summary>
			public QueryFromViews(string[] keys) {_keys = keys;}
			#region QueryProvider Members

			/// <summary>
			/// The copy keeps p and the same _keys array reference.
			/// </summary>
			public override QueryGenerator CreateCopy()
			{
				return (new QueryFromViews(_keys) {p = this.p, _keys = this._keys});
			}
			#endregion
		}
	}
}
