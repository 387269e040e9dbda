/*
 * Defines more post sort-key nodes: the SQL and follow-up-option parts of ParentIdSort, full nodes
 * for the LastEditorDisplayName, OwnerDisplayName and Tags text columns, and the identity members
 * of TitleSort. Each full node orders a sequence by its string column, through the expression tree
 * when the sequence is an IQueryable and through a compiled delegate otherwise. It also writes the
 * same column into a SQL ORDER BY clause in ToSql, and recurses into the node stored in CurrThenBy
 * after adding its own key. loadOptions lists every other column sort plus the four reference
 * sorts as the nodes allowed to follow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
		public abstract partial class PostRepoBase
		{
			#region Sorting

						public partial class ParentIdSort : SortNode
						{	

						/// <summary>
						/// Adds ParentId to the ORDER BY text, prefixed by ", " unless it is the
						/// first key in OrderExpr.
						/// </summary>
						public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
						{
							string c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
							// When no path is appended, the column is qualified by the mapped
							// schema and the Posts table; otherwise the current path prefix stands
							// in for both.
							if (!sqlexpr.PathAppended)
							{
								// Example: as the first key, ascending, with bracket quotes,
								// OrderExpr receives the mapSchema result followed by
								// [Posts].[ParentId] ASC.
								sqlexpr.OrderExpr.Append(c + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "ParentId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							}
							else
							{
								// CurrentPath is joined with no dot, so it has to end in its own
								// separator for the column reference to be valid.
								sqlexpr.OrderExpr.Append(c + sqlexpr.CurrentPath + rspecs._elq + "ParentId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							} // ELSE END
						} // Function END

						/// <summary>
						/// ParentId's follow-up list drops ParentId itself and keeps the other 18
						/// column sorts as fresh instances, then adds the reference sorts
						/// unconditionally.
						/// </summary>
						protected override void loadOptions()
						{
							List<SortNode> h = new List<SortNode> {
				new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false)
			};
							h.AddRange(new SortNode[] {
				new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false)
			});
							// In a nested chain, every option is marked as not top and one
							// CurrTableSortBase is borrowed from the previous node's options.
							if (this.IsTopChain != true)
							{
								foreach (SortNode h1 in h)
								{
									h1.IsTopChain = false;
								}
								if (this.PrevBy != null)
								{
									foreach (SortNode h2 in this.PrevBy.ThenBys)
									{
										if (h2 is CurrTableSortBase)
										{
											// Only the first match is borrowed; break ends the
											// scan, so at most one node is added.
											h.Add(h2);
											break;
										}
									}
								}
							} // IF END
							// Each call replaces _thenBys with a new array, so earlier option
							// instances are not reused.
							_thenBys = h.ToArray();
						} // Loadsortingoptions Function End
					} // ParentIdSort Class END



						/// <summary>
						/// Sort node for the LastEditorDisplayName text column; as a column leaf it
						/// never leads on to a Next node.
						/// </summary>
						public class LastEditorDisplayNameSort : SortNode
						{
						/// <summary>
						/// Parameterless form used by CreateNode; every flag keeps its default.
						/// </summary>
						public LastEditorDisplayNameSort()
						{
						}

						/// <summary>
						/// The option lists build this node with nullable true and wrapped false,
						/// the pattern used for all text keys.
						/// </summary>
						public LastEditorDisplayNameSort(bool nullable, bool wrapped, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsItemNamed = isnamed;
						}

						public LastEditorDisplayNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsBool = isbool;
							this.IsItemNamed = isnamed;
						}

						/// <summary>
						/// Returns a bare node with default flags; flags set by the list
						/// constructors are not carried over.
						/// </summary>
						public override SortNode CreateNode()
						{
							return new LastEditorDisplayNameSort();
						}

						/// <summary>
						/// Name and Property match the literal member name used in Append and
						/// ToSql.
						/// </summary>
						public override string Name
						{
							get
							{
								return "LastEditorDisplayName";
							}
						} // Property END

						public override string Property
						{
							get
							{
								return "LastEditorDisplayName";
							}
						} // Property END

						/// <summary>
						/// The getter is always null and the setter discards its value, so this
						/// column can't be followed by a reference step.
						/// </summary>
						public override SortNode Next
						{
							get
							{
								return null;
							}

							set
							{
							}
						}

						/// <summary>
						/// Appends this key, then hands the sequence to the follow-up in CurrThenBy
						/// if one is set and Suc stayed true. foundNode is always this node, and
						/// &amp;&amp; tests the null case first.
						/// </summary>
						public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
						{
							SortNode foundNode;
							this.Append(ref Enum, out foundNode, out Suc);
							if ((foundNode.CurrThenBy != null) && Suc)
							{
								foundNode.CurrThenBy.UpdateQuery(ref Enum, out Suc);
							} // IF END
						} // Function END

		        /// <summary>
		        /// A null direction lets the Ascending flag decide.
		        /// </summary>
		        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
		        {
            Append(ref Enum, null, out next, out Suc);
		        } // Function END

            /// <summary>
            /// Picks the direction and builds d =&gt; d.LastEditorDisplayName, or the same member
            /// read through Provider.Accessor. It then adds the key as first or further key
            /// depending on the sequence's runtime type.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
			     Expression<Func<T, string>> e;
				    ParameterExpression p;
					  // Provider.p is reused when a reference node has stored one, so the
					  // parameter matches the one inside Provider.Accessor.
					  p = (Provider.p == null) ? (Expression.Parameter(typeof(T), "d")) : Provider.p;
					    // The cast to Expression<Func<T, string>> needs the member to be declared
					    // as string.
					    e = (Provider.Accessor == null) ? (Expression.Lambda(Expression.PropertyOrField(p, "LastEditorDisplayName"), p) as Expression<Func<T, string>>) : (Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastEditorDisplayName"), p) as Expression<Func<T, string>>);
					    // In memory, ordering on strings uses the default string comparer, which
					    // is culture-sensitive and places null first in ascending order; queryable
					    // sources leave comparison to their provider.
					    Func<T, string> d = e.Compile();

		        next = this;
		        Suc = true;
		        // IOrderedQueryable is tested before IQueryable because every ordered query is
		        // also a query; testing IQueryable first would start a new OrderBy instead of
		        // adding ThenBy to earlier keys.
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            // An in-memory sequence that is already sorted takes this as a secondary key;
		            // after OrderBy on Score, posts with equal Score are then ordered by editor
		            // name.
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            // An unordered sequence gets a new primary key. Example: names B, null, A in
		            // ascending order come out null, A, B.
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END

            /// <summary>
            /// Takes the member path from cac as given by a reference node, so d.UpperRef gives d
            /// =&gt; d.UpperRef.LastEditorDisplayName, and saves p for later calls on this node.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
					    Provider.p = p;
					    Expression<Func<T, string>> e = Expression.Lambda(Expression.PropertyOrField(cac, "LastEditorDisplayName"), p) as Expression<Func<T, string>>;
					    Func<T, string> d = e.Compile();

		        // next is this node, so UpdateQuery walks this node's own CurrThenBy.
		        next = this;
		        Suc = true;
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END


						/// <summary>
						/// Direction comes only from Ascending; an Asc value given to Append has no
						/// effect on the SQL term.
						/// </summary>
						public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
						{
							string c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
							if (!sqlexpr.PathAppended)
							{
								// Example: after one earlier key with Ascending false, the term
								// reads ", " then the mapped schema and
								// [Posts].[LastEditorDisplayName] DESC under bracket quotes.
								sqlexpr.OrderExpr.Append(c + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "LastEditorDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							}
							else
							{
								sqlexpr.OrderExpr.Append(c + sqlexpr.CurrentPath + rspecs._elq + "LastEditorDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							} // ELSE END
						} // Function END

						/// <summary>
						/// The options are all column sorts except LastEditorDisplayName, then the
						/// four reference sorts: 23 before any borrowed node.
						/// </summary>
						protected override void loadOptions()
						{
							List<SortNode> h = new List<SortNode> {
				new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new OwnerDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false)
			};
							h.AddRange(new SortNode[] {
				new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false)
			});
							// Below the chain top, options are flagged as not top, and the first
							// CurrTableSortBase from PrevBy is appended as a 24th entry.
							if (this.IsTopChain != true)
							{
								foreach (SortNode h1 in h)
								{
									h1.IsTopChain = false;
								}
								if (this.PrevBy != null)
								{
									foreach (SortNode h2 in this.PrevBy.ThenBys)
									{
										if (h2 is CurrTableSortBase)
										{
											h.Add(h2);
											break;
										}
									}
								}
							} // IF END
							_thenBys = h.ToArray();
						} // Loadsortingoptions Function End
					} // LastEditorDisplayNameSort Class END



						/// <summary>
						/// Sort node for the OwnerDisplayName text column, built the same way as
						/// the other string leaves.
						/// </summary>
						public class OwnerDisplayNameSort : SortNode
						{
						public OwnerDisplayNameSort()
						{
						}

						/// <summary>
						/// Sets the nullable, wrapped and named flags; IsBool keeps its default.
						/// </summary>
						public OwnerDisplayNameSort(bool nullable, bool wrapped, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsItemNamed = isnamed;
						}

						public OwnerDisplayNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsBool = isbool;
							this.IsItemNamed = isnamed;
						}

						/// <summary>
						/// Gives a blank node with default flags for copying.
						/// </summary>
						public override SortNode CreateNode()
						{
							return new OwnerDisplayNameSort();
						}

						public override string Name
						{
							get
							{
								return "OwnerDisplayName";
							}
						} // Property END

						public override string Property
						{
							get
							{
								return "OwnerDisplayName";
							}
						} // Property END

						/// <summary>
						/// Always null, and a write is ignored, so ordering never continues through
						/// this node into another entity.
						/// </summary>
						public override SortNode Next
						{
							get
							{
								return null;
							}

							set
							{
							}
						}

						/// <summary>
						/// The node adds OwnerDisplayName first, and only then its chosen
						/// follow-up, so the follow-up key acts as a tie-breaker for equal owner
						/// names.
						/// </summary>
						public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
						{
							SortNode foundNode;
							this.Append(ref Enum, out foundNode, out Suc);
							if ((foundNode.CurrThenBy != null) && Suc)
							{
								foundNode.CurrThenBy.UpdateQuery(ref Enum, out Suc);
							} // IF END
						} // Function END

		        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
		        {
            Append(ref Enum, null, out next, out Suc);
		        } // Function END

            /// <summary>
            /// With Asc null and Ascending true, the key is added ascending; Asc false overrides
            /// that to descending for this call only.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
			     Expression<Func<T, string>> e;
				    ParameterExpression p;
					  // A fresh parameter named d is made only when no reference node has stored
					  // one in Provider.p.
					  p = (Provider.p == null) ? (Expression.Parameter(typeof(T), "d")) : Provider.p;
					    e = (Provider.Accessor == null) ? (Expression.Lambda(Expression.PropertyOrField(p, "OwnerDisplayName"), p) as Expression<Func<T, string>>) : (Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "OwnerDisplayName"), p) as Expression<Func<T, string>>);
					    // The delegate is used only when the sequence is not an IQueryable; query
					    // providers get the expression tree e instead.
					    Func<T, string> d = e.Compile();

		        next = this;
		        Suc = true;
		        // Ordered queries get ThenBy, plain queries OrderBy, ordered in-memory sequences
		        // ThenBy on the delegate, and anything else OrderBy on the delegate.
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END

            /// <summary>
            /// Builds the key from cac, the path a reference node passes down. With cac d.UpperRef,
            /// the lambda is d =&gt; d.UpperRef.OwnerDisplayName.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
					    Provider.p = p;
					    // The resulting lambda has p as its only parameter, so cac must be built
					    // on that same p for the compile below to succeed.
					    Expression<Func<T, string>> e = Expression.Lambda(Expression.PropertyOrField(cac, "OwnerDisplayName"), p) as Expression<Func<T, string>>;
					    Func<T, string> d = e.Compile();

		        next = this;
		        Suc = true;
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END


						/// <summary>
						/// Appends one OwnerDisplayName term, qualified either by schema and table
						/// or by the current path.
						/// </summary>
						public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
						{
							string c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
							if (!sqlexpr.PathAppended)
							{
								// OrderExpr is appended to, never reset, so terms from earlier
								// nodes stay in front in chain order.
								sqlexpr.OrderExpr.Append(c + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "OwnerDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							}
							else
							{
								sqlexpr.OrderExpr.Append(c + sqlexpr.CurrentPath + rspecs._elq + "OwnerDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							} // ELSE END
						} // Function END

						/// <summary>
						/// OwnerDisplayName leaves itself out of its own follow-up list and keeps
						/// LastEditorDisplayName.
						/// </summary>
						protected override void loadOptions()
						{
							List<SortNode> h = new List<SortNode> {
				new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new TagsSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false)
			};
							h.AddRange(new SortNode[] {
				new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false)
			});
							// A non-top node inherits one CurrTableSortBase option from the node
							// before it, if that node lists one.
							if (this.IsTopChain != true)
							{
								foreach (SortNode h1 in h)
								{
									h1.IsTopChain = false;
								}
								if (this.PrevBy != null)
								{
									foreach (SortNode h2 in this.PrevBy.ThenBys)
									{
										if (h2 is CurrTableSortBase)
										{
											h.Add(h2);
											break;
										}
									}
								}
							} // IF END
							_thenBys = h.ToArray();
						} // Loadsortingoptions Function End
					} // OwnerDisplayNameSort Class END



						/// <summary>
						/// Sort node for the Tags text column, ordering by the whole stored string
						/// rather than by individual tags.
						/// </summary>
						public class TagsSort : SortNode
						{
						public TagsSort()
						{
						}

						/// <summary>
						/// Reference-style three-flag constructor; the option lists use the
						/// four-flag form with nullable true and wrapped false.
						/// </summary>
						public TagsSort(bool nullable, bool wrapped, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsItemNamed = isnamed;
						}

						public TagsSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsBool = isbool;
							this.IsItemNamed = isnamed;
						}

						public override SortNode CreateNode()
						{
							return new TagsSort();
						}

						public override string Name
						{
							get
							{
								return "Tags";
							}
						} // Property END

						public override string Property
						{
							get
							{
								return "Tags";
							}
						} // Property END

						public override SortNode Next
						{
							get
							{
								return null;
							}

							set
							{
							}
						}

						/// <summary>
						/// Runs Append, then passes the reordered Enum to CurrThenBy only if both
						/// Suc and the follow-up are set, so a chain stops at the first node with
						/// no follow-up.
						/// </summary>
						public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
						{
							SortNode foundNode;
							this.Append(ref Enum, out foundNode, out Suc);
							if ((foundNode.CurrThenBy != null) && Suc)
							{
								foundNode.CurrThenBy.UpdateQuery(ref Enum, out Suc);
							} // IF END
						} // Function END

		        public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
		        {
            Append(ref Enum, null, out next, out Suc);
		        } // Function END

            /// <summary>
            /// Adds Tags as a key in the direction from Asc or Ascending, through the expression
            /// tree for queries or the delegate for in-memory sequences.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
			     Expression<Func<T, string>> e;
				    ParameterExpression p;
					  p = (Provider.p == null) ? (Expression.Parameter(typeof(T), "d")) : Provider.p;
					    // Without an accessor the key is d => d.Tags; behind a reference the
					    // member is read from the stored path.
					    e = (Provider.Accessor == null) ? (Expression.Lambda(Expression.PropertyOrField(p, "Tags"), p) as Expression<Func<T, string>>) : (Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Tags"), p) as Expression<Func<T, string>>);
					    Func<T, string> d = e.Compile();

		        next = this;
		        Suc = true;
		        // Example: a query already ordered by CreationDate becomes ThenBy(d => d.Tags), so
		        // posts created at the same time are ordered by tag text.
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END

            /// <summary>
            /// Used by a reference node; stores p so that a later parameterless Append on this node
            /// builds its lambda on the same parameter.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
		        {
           bool Asc1 = Asc.HasValue ? Asc.Value : this.Ascending;
					    Provider.p = p;
					    Expression<Func<T, string>> e = Expression.Lambda(Expression.PropertyOrField(cac, "Tags"), p) as Expression<Func<T, string>>;
					    Func<T, string> d = e.Compile();

		        next = this;
		        Suc = true;
		        if (Enum is IOrderedQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedQueryable<T>).ThenByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IQueryable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IQueryable<T>).OrderBy(e));
		            }
		            else
		            {
		                Enum = ((Enum as IQueryable<T>).OrderByDescending(e));
		            } // IF END
		        }
		        else if (Enum is IOrderedEnumerable<T>)
		        {
		            if (Asc1)
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenBy(d));
		            }
		            else
		            {
		                Enum = ((Enum as IOrderedEnumerable<T>).ThenByDescending(d));
		            } // IF END
		        } // IF END
		        else
		        {
		            if (Asc1)
		            {
		                Enum = Enum.OrderBy(d);
		            }
		            else
		            {
		                Enum = Enum.OrderByDescending(d);
		            } // IF END
		        } // IF END
		        } // Function END


						/// <summary>
						/// Adds the Tags column to the ORDER BY clause, starting with ", " when
						/// other keys are already present.
						/// </summary>
						public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
						{
							string c = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
							if (!sqlexpr.PathAppended)
							{
								sqlexpr.OrderExpr.Append(c + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "Tags" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							}
							else
							{
								// With a path appended, the prefix comes entirely from CurrentPath
								// and the Posts table name is not written.
								sqlexpr.OrderExpr.Append(c + sqlexpr.CurrentPath + rspecs._elq + "Tags" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
							} // ELSE END
						} // Function END

						/// <summary>
						/// Tags' options exclude TagsSort and otherwise match the other text
						/// columns' lists.
						/// </summary>
						protected override void loadOptions()
						{
							List<SortNode> h = new List<SortNode> {
				new IdSort(false, false, false, false), new PostTypeIdSort(false, false, false, false), new LastEditorUserIdSort(true, true, false, false), new OwnerUserIdSort(true, true, false, false), new ParentIdSort(true, true, false, false), new LastEditorDisplayNameSort(true, false, false, false), new OwnerDisplayNameSort(true, false, false, false), new TitleSort(true, false, false, false), new AcceptedAnswerIdSort(true, true, false, false), new CreationDateSort(false, false, false, false), new AnswerCountSort(true, true, false, false), new ClosedDateSort(true, true, false, false), new CommentCountSort(true, true, false, false), new CommunityOwnedDateSort(true, true, false, false), new FavoriteCountSort(true, true, false, false), new LastActivityDateSort(true, true, false, false), new LastEditDateSort(true, true, false, false), new ScoreSort(true, true, false, false), new ViewCountSort(true, true, false, false)
			};
							h.AddRange(new SortNode[] {
				new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false), new User_OwnerUserIdSort(true, false, false)
			});
							// Nested nodes mark every option as not top and add the first
							// CurrTableSortBase found among PrevBy's options.
							if (this.IsTopChain != true)
							{
								foreach (SortNode h1 in h)
								{
									h1.IsTopChain = false;
								}
								if (this.PrevBy != null)
								{
									foreach (SortNode h2 in this.PrevBy.ThenBys)
									{
										if (h2 is CurrTableSortBase)
										{
											h.Add(h2);
											break;
										}
									}
								}
							} // IF END
							// The options array is rebuilt on each call from the new list.
							_thenBys = h.ToArray();
						} // Loadsortingoptions Function End
					} // TagsSort Class END



						public partial class TitleSort : SortNode
						{
						/// <summary>
						/// Blank Title node; flags keep their defaults until a caller sets them.
						/// </summary>
						public TitleSort()
						{
						}

						public TitleSort(bool nullable, bool wrapped, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsItemNamed = isnamed;
						}

						/// <summary>
						/// Four-flag form used in the option lists; there, Title is built as
						/// nullable, not wrapped, not bool and not named.
						/// </summary>
						public TitleSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
						{
							this.IsNullable = nullable;
							this.IsNullWrapped = wrapped;
							this.IsBool = isbool;
							this.IsItemNamed = isnamed;
						}

						/// <summary>
						/// Returns a new TitleSort with default flags, not a copy of this node's
						/// flags.
						/// </summary>
						public override SortNode CreateNode()
						{
							return new TitleSort();
						}

						/// <summary>
						/// Name and Property both read Title.
						/// </summary>
						public override string Name
						{
							get
							{
								return "Title";
							}
						} // Property END

						public override string Property
						{
							get
							{
								return "Title";
							}
						} // Property END

						/// <summary>
						/// As with the other column nodes, Next is always null and ignores writes,
						/// so Title is a leaf of any reference path.
						/// </summary>
						public override SortNode Next
						{
							get
							{
								return null;
							}

							set
							{
							}
						}
					} // TitleSort Class END



			#endregion Sorting
		} // Class END
} // NameSpace END
