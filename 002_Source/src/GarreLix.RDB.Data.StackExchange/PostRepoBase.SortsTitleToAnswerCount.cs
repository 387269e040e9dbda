/*
 * Orders Posts data by a single column (Title, AcceptedAnswerId, CreationDate or AnswerCount),
 * either by reshaping a LINQ source in memory or as a query provider, or by writing an ORDER BY
 * fragment for SQL. UpdateQuery applies a node's own key through Append and then hands the same
 * source to the node in CurrThenBy, so a chain of nodes becomes one primary ordering plus ThenBy
 * tie-breakers. Append shares the lambda parameter through Provider.p, so every key in one chain
 * is bound to the same parameter object. loadOptions fills _thenBys with the sort nodes that may
 * follow this one.
 */
namespace GarreLix.RDB.Data.StackExchange
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Dynamic;
    using System.Linq;
    using System.Linq.Expressions;
    public abstract partial class PostRepoBase : IJointSet
    {
        public partial class TitleSort : SortNode
        {
            /// <summary>
            /// Sorts by this node and then walks the chain: Append reports this node back as
            /// currtv, so the recursion follows this node's own CurrThenBy. For example, Title then
            /// CreationDate on an IQueryable first gives OrderBy(Title); the CreationDate node then
            /// sees an IOrderedQueryable and adds ThenBy(CreationDate).
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode currtv = default(SortNode);
                this.Append(ref Enum, out currtv, out Suc);
                // The chain stops at the first node with no CurrThenBy, or as soon as an Append
                // reports failure.
                if (currtv.CurrThenBy != null)
                {
                    if (Suc)
                    {
                        currtv.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                    }
                }
            }
            /// <summary>
            /// Passes no direction override, so the node's own Ascending setting decides the
            /// direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
            {
                Append(ref Enum, default(Nullable<Boolean>), out next, out Suc);
            }
            /// <summary>
            /// Asc, when it has a value, overrides this.Ascending for this call only; ToSql always
            /// uses this.Ascending.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                // Returning this node as next is what lets UpdateQuery continue through this
                // node's CurrThenBy.
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                Expression<Func<T, System.String>> keySelector = default(Expression<Func<T, System.String>>);
                // Reusing Provider.p keeps this key bound to the same parameter as the other keys
                // in the chain. A fresh parameter is made only when none has been stored yet.
                ParameterExpression param
                     = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                // With no Accessor, Title is read straight off the element. With an Accessor,
                // Title is read off that expression, which has to be built on the same param for
                // the lambda to be valid. Title must have type String exactly, or the as-cast to
                // Expression<Func<T, String>> gives null.
                if (Provider.Accessor == null)
                    keySelector = Expression.Lambda(Expression.PropertyOrField(param, "Title"), param) as Expression<Func<T, System.String>>;
                else keySelector = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Title"), param) as Expression<Func<T, System.String>>;
                // The compiled delegate serves the in-memory branches. The query branches pass the
                // expression tree itself so a provider can translate it.
                Func<T, System.String> okeySelector = keySelector.Compile() as Func<T, System.String>;
                // IOrderedQueryable is tested before IQueryable because every ordered queryable is
                // also a queryable. Testing them the other way round would turn a secondary key
                // into a new OrderBy that replaces the earlier ordering.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    // An unordered query starts a new ordering, making Title the primary key.
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // An ordered in-memory sequence keeps its earlier keys, and Title only breaks
                    // ties. String keys here use the default comparer, which need not match the
                    // database collation used by the SQL path.
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    // A plain enumerable, including an array or list, gets a fresh in-memory
                    // ordering.
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// Builds the key from a caller-given path expression cac over parameter p, instead of
            /// from Provider state. The branch logic is the same as in the overload above.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                // Storing p in Provider means later Append calls that take no path reuse this
                // parameter, keeping the whole chain on one lambda parameter.
                Provider.p = p;
                // cac must be an expression over p whose Title member is a String, or the lambda
                // cannot be cast to the expected delegate type.
                Expression<Func<T, System.String>> keySelector = Expression.Lambda(Expression.PropertyOrField(cac, "Title"), p) as Expression<Func<T, System.String>>;
                Func<T, System.String> okeySelector = keySelector.Compile() as Func<T, System.String>;
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// Appends one "column direction" item to the ORDER BY text being built. The direction
            /// comes from this.Ascending, not from any Asc override passed to Append.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A comma goes in only when earlier items exist. For example, an OrderExpr already
                // holding "A ASC" gets ", …Title DESC" added, while an empty one gets no leading
                // separator.
                String joiner = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // With no join path, the column is qualified by the mapped schema and the Posts
                // table, with rspecs._elq and rspecs._erq as the identifier quotes. With a path,
                // sqlexpr.CurrentPath is used as the prefix in place of schema and table.
                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(joiner + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "Title" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(joiner + sqlexpr.CurrentPath + rspecs._elq + "Title" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Builds the list of sort nodes offered after this one. It holds 19 other Posts
            /// columns (Title itself is left out) followed by 4 reference sorts.
            /// </summary>
            protected override void loadOptions()
            {
                // Each node is a fresh instance, so flags set on one list's entries never reach
                // another node's list. Id, PostTypeId and CreationDate are built non-nullable;
                // most other columns are built nullable.
                List<SortNode> l = new List<SortNode>(new SortNode[]{
					new IdSort(false, false, false, false), 
					new PostTypeIdSort(false, false, false, false), 
					new LastEditorUserIdSort(true, true, false, false), 
					new OwnerUserIdSort(true, true, false, false), 
					new ParentIdSort(true, true, false, false), 
					new LastEditorDisplayNameSort(true, false, false, false), 
					new OwnerDisplayNameSort(true, false, false, false), 
					new TagsSort(true, false, false, false), 
					new AcceptedAnswerIdSort(true, true, false, false), 
					new CreationDateSort(false, false, false, false), 
					new AnswerCountSort(true, true, false, false), 
					new ClosedDateSort(true, true, false, false), 
					new CommentCountSort(true, true, false, false), 
					new CommunityOwnedDateSort(true, true, false, false), 
					new FavoriteCountSort(true, true, false, false), 
					new LastActivityDateSort(true, true, false, false), 
					new LastEditDateSort(true, true, false, false), 
					new ScoreSort(true, true, false, false), 
					new ViewCountSort(true, true, false, false)
				});
                // The reference sorts use their three-argument constructors.
                l.AddRange(new SortNode[]{
					new UpperRefSort(true, false, false), 
					new PostTypeRefSort(false, false, false), 
					new User_LastEditorUserIdSort(true, false, false), 
					new User_OwnerUserIdSort(true, false, false)
				});
                // Below the top of a chain, every candidate is marked as not top-level too. At
                // most one current-table sort from the previous node's options is also carried
                // over: the loop breaks after the first CurrTableSortBase it finds.
                if (!IsTopChain)
                {
                    foreach (SortNode sn in l) sn.IsTopChain = false;
                    if (PrevBy != null) foreach (SortNode sn in PrevBy.ThenBys) if (sn is CurrTableSortBase)
                            {
                                l.Add(sn);
                                break;
                            };
                }

                // The list is copied into _thenBys, so later changes to l have no effect.
                _thenBys = l.ToArray();
            }
        }
        /// <summary>
        /// Orders Posts by AcceptedAnswerId, a nullable int. Its members mirror TitleSort apart
        /// from the key type and column name.
        /// </summary>
        public class AcceptedAnswerIdSort : SortNode
        {
            public AcceptedAnswerIdSort() : base()
            {
            }
            /// <summary>
            /// Leaves IsBool at its base default. The four-argument form below is the one the
            /// loadOptions lists use.
            /// </summary>
            public AcceptedAnswerIdSort(bool nullable, bool wrapped, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// The arguments map in order to IsNullable, IsNullWrapped, IsBool and IsItemNamed. For
            /// example, (true, true, false, false) marks the column nullable and null-wrapped.
            /// </summary>
            public AcceptedAnswerIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsBool = isbool;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// Returns a new node with only the parameterless base setup, so none of the flags from
            /// the other constructors are copied.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new AcceptedAnswerIdSort();
            }
            /// <summary>
            /// Name and Property both give the column name that the key selectors and ToSql use
            /// literally.
            /// </summary>
            public override String Name { get { return "AcceptedAnswerId"; } }
            public override string Property { get { return "AcceptedAnswerId"; } }
            /// <summary>
            /// Next always reads null, and any value assigned to it is discarded. Chaining goes
            /// through CurrThenBy instead.
            /// </summary>
            public override SortNode Next { get { return null; } set { value = null; } }
            /// <summary>
            /// Same walk as TitleSort.UpdateQuery: apply this key, then recurse into this node's
            /// CurrThenBy while Suc stays true.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode currtv = default(SortNode);
                this.Append(ref Enum, out currtv, out Suc);
                if (currtv.CurrThenBy != null)
                {
                    if (Suc)
                    {
                        currtv.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                    }
                }
            }
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
            {
                Append(ref Enum, default(Nullable<Boolean>), out next, out Suc);
            }
            /// <summary>
            /// Same source-shape dispatch as TitleSort.Append, with an int? key.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                // The member must have type Nullable<int> exactly, or the as-cast yields null.
                Expression<Func<T, System.Nullable<int>>> keySelector = default(Expression<Func<T, System.Nullable<int>>>);
                ParameterExpression param
                     = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                if (Provider.Accessor == null)
                    keySelector = Expression.Lambda(Expression.PropertyOrField(param, "AcceptedAnswerId"), param) as Expression<Func<T, System.Nullable<int>>>;
                else keySelector = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "AcceptedAnswerId"), param) as Expression<Func<T, System.Nullable<int>>>;
                // In the in-memory branches the default comparer for int? puts null before every
                // value when ascending, so posts with no accepted answer come first. In SQL the
                // place of NULLs depends on the database.
                Func<T, System.Nullable<int>> okeySelector = keySelector.Compile() as Func<T, System.Nullable<int>>;
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// The path-based overload. It stores p in Provider for later calls and reads
            /// AcceptedAnswerId off cac.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                // Overwrites any parameter stored by an earlier node, so nodes built after this
                // one bind to p.
                Provider.p = p;
                Expression<Func<T, System.Nullable<int>>> keySelector = Expression.Lambda(Expression.PropertyOrField(cac, "AcceptedAnswerId"), p) as Expression<Func<T, System.Nullable<int>>>;
                Func<T, System.Nullable<int>> okeySelector = keySelector.Compile() as Func<T, System.Nullable<int>>;
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// Writes the AcceptedAnswerId ORDER BY item using the same comma and qualification
            /// rules as TitleSort.ToSql.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                String joiner = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(joiner + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "AcceptedAnswerId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(joiner + sqlexpr.CurrentPath + rspecs._elq + "AcceptedAnswerId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Candidate follow-ups: the same set as TitleSort uses, but with TitleSort in and
            /// AcceptedAnswerId out, so a node is never offered as its own follow-up.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l = new List<SortNode>(new SortNode[]{
					new IdSort(false, false, false, false), 
					new PostTypeIdSort(false, false, false, false), 
					new LastEditorUserIdSort(true, true, false, false), 
					new OwnerUserIdSort(true, true, false, false), 
					new ParentIdSort(true, true, false, false), 
					new LastEditorDisplayNameSort(true, false, false, false), 
					new OwnerDisplayNameSort(true, false, false, false), 
					new TagsSort(true, false, false, false), 
					new TitleSort(true, false, false, false), 
					new CreationDateSort(false, false, false, false), 
					new AnswerCountSort(true, true, false, false), 
					new ClosedDateSort(true, true, false, false), 
					new CommentCountSort(true, true, false, false), 
					new CommunityOwnedDateSort(true, true, false, false), 
					new FavoriteCountSort(true, true, false, false), 
					new LastActivityDateSort(true, true, false, false), 
					new LastEditDateSort(true, true, false, false), 
					new ScoreSort(true, true, false, false), 
					new ViewCountSort(true, true, false, false)
				});
                l.AddRange(new SortNode[]{
					new UpperRefSort(true, false, false), 
					new PostTypeRefSort(false, false, false), 
					new User_LastEditorUserIdSort(true, false, false), 
					new User_OwnerUserIdSort(true, false, false)
				});
                // Same rule as for TitleSort: inner nodes mark candidates as not top-level and
                // carry over at most the first CurrTableSortBase from PrevBy.
                if (!IsTopChain)
                {
                    foreach (SortNode sn in l) sn.IsTopChain = false;
                    if (PrevBy != null) foreach (SortNode sn in PrevBy.ThenBys) if (sn is CurrTableSortBase)
                            {
                                l.Add(sn);
                                break;
                            };
                }

                _thenBys = l.ToArray();
            }
        }
        /// <summary>
        /// Orders Posts by the non-nullable CreationDate. Its structure matches the other column
        /// sorts.
        /// </summary>
        public class CreationDateSort : SortNode
        {
            public CreationDateSort() : base()
            {
            }
            public CreationDateSort(bool nullable, bool wrapped, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// (nullable, wrapped, isbool, isnamed) set the matching flags. The lists elsewhere
            /// build this sort with all four false.
            /// </summary>
            public CreationDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsBool = isbool;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// Gives a fresh default node, with flags left at the base values.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new CreationDateSort();
            }
            public override String Name { get { return "CreationDate"; } }
            public override string Property { get { return "CreationDate"; } }
            /// <summary>
            /// Next is fixed at null, and the setter ignores its value.
            /// </summary>
            public override SortNode Next { get { return null; } set { value = null; } }
            /// <summary>
            /// Applies CreationDate, then continues with CurrThenBy while Append reports success.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode currtv = default(SortNode);
                this.Append(ref Enum, out currtv, out Suc);
                if (currtv.CurrThenBy != null)
                {
                    if (Suc)
                    {
                        currtv.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                    }
                }
            }
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
            {
                Append(ref Enum, default(Nullable<Boolean>), out next, out Suc);
            }
            /// <summary>
            /// Same dispatch as the other column sorts. A DateTime key never holds null, so no null
            /// ordering case arises here.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                // CreationDate must have type DateTime exactly, or the cast to the typed
                // expression gives null.
                Expression<Func<T, System.DateTime>> keySelector = default(Expression<Func<T, System.DateTime>>);
                ParameterExpression param
                     = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;
                if (Provider.Accessor == null)
                    keySelector = Expression.Lambda(Expression.PropertyOrField(param, "CreationDate"), param) as Expression<Func<T, System.DateTime>>;
                else keySelector = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CreationDate"), param) as Expression<Func<T, System.DateTime>>;
                Func<T, System.DateTime> okeySelector = keySelector.Compile() as Func<T, System.DateTime>;
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// Path-based form: the key is cac.CreationDate bound to p, and p is stored in
            /// Provider.p for the rest of the chain.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, Nullable<Boolean> Asc, out SortNode next, out Boolean Suc)
            {
                Suc = true;
                next = this;
                Boolean Ascending = Asc.HasValue ? Asc.Value : this.Ascending;
                Provider.p = p;
                Expression<Func<T, System.DateTime>> keySelector = Expression.Lambda(Expression.PropertyOrField(cac, "CreationDate"), p) as Expression<Func<T, System.DateTime>>;
                Func<T, System.DateTime> okeySelector = keySelector.Compile() as Func<T, System.DateTime>;
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(keySelector);
                    }
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(keySelector);
                }
                else if (Enum is IQueryable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(keySelector);
                    }
                    else Enum = (Enum as IQueryable<T>).OrderByDescending(keySelector);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Ascending)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(okeySelector);
                    }
                    else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(okeySelector);
                }
                else
                {
                    if (Ascending)
                    {
                        Enum = Enum.OrderBy(okeySelector);
                    }
                    else Enum = Enum.OrderByDescending(okeySelector);
                }
            }

            /// <summary>
            /// Adds the CreationDate item to the ORDER BY text, with a leading ", " only after
            /// earlier items.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                String joiner = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(joiner + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(joiner + sqlexpr.CurrentPath + rspecs._elq + "CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Offers the 19 other Posts columns and the 4 reference sorts as follow-ups, leaving
            /// CreationDate out.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> l = new List<SortNode>(new SortNode[]{
					new IdSort(false, false, false, false), 
					new PostTypeIdSort(false, false, false, false), 
					new LastEditorUserIdSort(true, true, false, false), 
					new OwnerUserIdSort(true, true, false, false), 
					new ParentIdSort(true, true, false, false), 
					new LastEditorDisplayNameSort(true, false, false, false), 
					new OwnerDisplayNameSort(true, false, false, false), 
					new TagsSort(true, false, false, false), 
					new TitleSort(true, false, false, false), 
					new AcceptedAnswerIdSort(true, true, false, false), 
					new AnswerCountSort(true, true, false, false), 
					new ClosedDateSort(true, true, false, false), 
					new CommentCountSort(true, true, false, false), 
					new CommunityOwnedDateSort(true, true, false, false), 
					new FavoriteCountSort(true, true, false, false), 
					new LastActivityDateSort(true, true, false, false), 
					new LastEditDateSort(true, true, false, false), 
					new ScoreSort(true, true, false, false), 
					new ViewCountSort(true, true, false, false)
				});
                l.AddRange(new SortNode[]{
					new UpperRefSort(true, false, false), 
					new PostTypeRefSort(false, false, false), 
					new User_LastEditorUserIdSort(true, false, false), 
					new User_OwnerUserIdSort(true, false, false)
				});
                // Inner chain nodes pass the not-top flag down to every candidate and carry over
                // at most one current-table sort from PrevBy.
                if (!IsTopChain)
                {
                    foreach (SortNode sn in l) sn.IsTopChain = false;
                    if (PrevBy != null) foreach (SortNode sn in PrevBy.ThenBys) if (sn is CurrTableSortBase)
                            {
                                l.Add(sn);
                                break;
                            };
                }

                _thenBys = l.ToArray();
            }
        }
        public partial class AnswerCountSort : SortNode
        {
            public AnswerCountSort() : base()
            {
            }
            /// <summary>
            /// The three-flag form leaves IsBool at its base default.
            /// </summary>
            public AnswerCountSort(bool nullable, bool wrapped, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// Sets the four flags in argument order: nullable, wrapped, isbool, isnamed.
            /// </summary>
            public AnswerCountSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsBool = isbool;
                this.IsItemNamed = isnamed;
            }
            /// <summary>
            /// A fresh AnswerCountSort with default flags, used when a new node of this kind is
            /// needed.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new AnswerCountSort();
            }
            public override String Name { get { return "AnswerCount"; } }
            public override string Property { get { return "AnswerCount"; } }
            /// <summary>
            /// Next is always null, and assigned values are dropped.
            /// </summary>
            public override SortNode Next { get { return null; } set { value = null; } }
            /// <summary>
            /// Applies the AnswerCount key through Append, then follows this node's CurrThenBy
            /// while Suc is true.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode currtv = default(SortNode);
                this.Append(ref Enum, out currtv, out Suc);
                if (currtv.CurrThenBy != null)
                {
                    if (Suc)
                    {
                        currtv.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                    }
                }
            }
            /// <summary>
            /// Passes a null direction so the node's own Ascending value decides the direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
            {
                Append(ref Enum, default(Nullable<Boolean>), out next, out Suc);
            }
        }
    }
}
