/*
 * Defines sort nodes over User columns that each add one ordering key to a LINQ sequence or one
 * term to an SQL ORDER BY clause. Append uses ThenBy when the sequence is already ordered and
 * OrderBy otherwise. It passes an expression tree to IQueryable input and a compiled delegate to
 * in-memory input. UpdateQuery follows CurrThenBy so that a whole then-by path is applied in
 * order. loadOptions lists which other columns may follow a node and, below the top of a chain,
 * carries one CurrTableSortBase option forward from the previous node. The cac overload of Append
 * writes Provider.p, and the plain overloads read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreLix.RDB.Data.StackExchange
{
        public abstract partial class UserRepoBase : IJointSet
        {
            #region = - = - = - = - = - = - = - = - = - = - =[ SORT IMPL ]= - = - = - = - = - = - = - = - = - = -

            public partial class AgeSort : SortNode
            {
            #region *** ABSTRACT-BASE IMPLEMENTATION ***

                #region *** ABSTRACTED MODEL LOGIC ***

                /// <summary>
                /// Offers every other User column as a follow-up sort and leaves Age itself out.
                /// The nullable value columns get their first two flags true, the string columns
                /// Location and WebsiteUrl only the first, and the rest none.
                /// </summary>
                protected override void loadOptions()
                {
                    var result = new List<SortNode>(new SortNode[] {
                        new IdSort(false, false, false, false),
                        new CreationDateSort(false, false, false, false),
                        new DisplayNameSort(false, false, false, false),
                        new DownVotesSort(false, false, false, false),
                        new UpVotesSort(false, false, false, false),
                        new LastAccessDateSort(true, true, false, false),
                        new LocationSort(true, false, false, false),
                        new ReputationSort(true, true, false, false),
                        new ViewsSort(true, true, false, false),
                        new WebsiteUrlSort(true, false, false, false)
                    });

                    // Below the top of a chain, every listed option is marked as not top-chain.
                    // The first CurrTableSortBase among the previous node's options is then
                    // appended; the break keeps it to one.
                    if (!IsTopChain)
                    {
                        foreach (var n in result)
                            n.IsTopChain = false;

                        if (PrevBy != null)
                            foreach (var tn in PrevBy.ThenBys)
                                if ((tn as CurrTableSortBase) != null)
                                {
                                    result.Add(tn);
                                    break;
                                }
                    }

                    // _thenBys is replaced on each call, so calling loadOptions again rebuilds the
                    // list rather than adding to it.
                    _thenBys = result.ToArray();
                }
                #endregion
            #endregion
            }
            /// <summary>
            /// Sorts User rows by LastAccessDate, whose lambdas are typed DateTime?.
            /// </summary>
            public class LastAccessDateSort : SortNode
            {
                public LastAccessDateSort() { }
                /// <summary>
                /// The three-flag constructor leaves IsBool at its default value.
                /// </summary>
                public LastAccessDateSort(bool nullable, bool wrapped, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
                public LastAccessDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }

                #region *** ABSTRACT-BASE IMPLEMENTATION ***

                /// <summary>
                /// Returns a new node with default flags, not a copy of this node's flags or
                /// direction.
                /// </summary>
                public override SortNode CreateNode() { return new LastAccessDateSort(); }

                #region *** ABSTRACTED MODEL LOGIC ***

                public override string Name { get { return "LastAccessDate"; } }
                public override string Property { get { return "LastAccessDate"; } }
            #region = - = - = - = = - = - = =[ LinkedList ]= - = - = - = - = - = - = - = -

                /// <summary>
                /// Next is fixed at null and assignments are ignored, so further keys come only
                /// through CurrThenBy.
                /// </summary>
                public override SortNode Next { get { return null; } set { } }
            #endregion

                /// <summary>
                /// Applies this node's key in its own Ascending direction, then recurses into
                /// CurrThenBy of the node Append returned, which is this node. It stops when a step
                /// fails or no then-by remains. For example, an unordered input with Reputation as
                /// CurrThenBy becomes OrderBy(LastAccessDate).ThenBy(Reputation).
                /// </summary>
                public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
                {
                    SortNode LtO;
                    Append(ref Enum, out LtO, out Suc);

                    if (LtO.CurrThenBy != null && Suc)
                        LtO.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
                /// <summary>
                /// A null direction makes the next overload fall back to the node's own Ascending.
                /// </summary>
                public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
                {
                    Append(ref Enum, null, out next, out Suc);
                }
                /// <summary>
                /// Builds d =&gt; d.LastAccessDate over Provider.p, or over a new parameter named d
                /// when none is stored. When Provider.Accessor is set, the column is read off that
                /// expression, with pt still the lambda's parameter.
                /// </summary>
                public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    var pt = Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p;
                    var s = (Provider.Accessor == null ?
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(pt, "LastAccessDate"), pt) :
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "LastAccessDate"), pt)) as System.Linq.Expressions.Expression<Func<T, DateTime?>>;
                    // The as-cast gives an Expression<Func<T, DateTime?>> only when the member is
                    // typed exactly DateTime?. The expression s serves query providers, and its
                    // compiled form f serves in-memory sorting.
                    var f = s.Compile();

                    // The ordered interfaces are checked before the plain ones because an ordered
                    // sequence must get ThenBy to keep its earlier keys; OrderBy would discard
                    // them. For example, an input already ordered by Age, with IsA false, becomes
                    // ThenByDescending on LastAccessDate.
                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// Variant for a column reached through cac, an expression built on parameter p. It
                /// stores p in Provider.p, so later calls to the plain overloads reuse that
                /// parameter.
                /// </summary>
                public override void Append<T>(System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    Provider.p = p;
                    var s = System.Linq.Expressions.Expression.Lambda(
                        System.Linq.Expressions.Expression.PropertyOrField(cac, "LastAccessDate"),
                        p
                    ) as System.Linq.Expressions.Expression<Func<T, DateTime?>>;
                    var f = s.Compile();

                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// Adds one ORDER BY term to sqlexpr.OrderExpr, with a leading ", " only when terms
                /// are already present. Without an appended path, the column is qualified by the
                /// mapped dbo schema and the quoted Users table; with one, sqlexpr.CurrentPath goes
                /// in front. For example, with "[" and "]" as quote marks, an empty OrderExpr and
                /// Ascending false, the term ends in [Users].[LastAccessDate] DESC.
                /// </summary>
                public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
                {
                    var _comma_ = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                    if (!sqlexpr.PathAppended)
                        sqlexpr.OrderExpr.Append(_comma_ + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "LastAccessDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                    else
                        sqlexpr.OrderExpr.Append(_comma_ + sqlexpr.CurrentPath + rspecs._elq + "LastAccessDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }

                #region *** SORT OPTIONS IMPL ***

                /// <summary>
                /// Offers every User column except LastAccessDate as a follow-up, with Age now
                /// included.
                /// </summary>
                protected override void loadOptions()
                {
                    var result = new List<SortNode>(new SortNode[] {
                        new IdSort(false, false, false, false),
                        new CreationDateSort(false, false, false, false),
                        new DisplayNameSort(false, false, false, false),
                        new DownVotesSort(false, false, false, false),
                        new UpVotesSort(false, false, false, false),
                        new AgeSort(true, true, false, false),
                        new LocationSort(true, false, false, false),
                        new ReputationSort(true, true, false, false),
                        new ViewsSort(true, true, false, false),
                        new WebsiteUrlSort(true, false, false, false)
                    });

                    // Same carry-over as in AgeSort: the first CurrTableSortBase option of PrevBy
                    // goes after the ten column options.
                    if (!IsTopChain)
                    {
                        foreach (var n in result)
                            n.IsTopChain = false;

                        if (PrevBy != null)
                            foreach (var tn in PrevBy.ThenBys)
                                if ((tn as CurrTableSortBase) != null)
                                {
                                    result.Add(tn);
                                    break;
                                }
                    }
                    _thenBys = result.ToArray();
                }
                #endregion
                #endregion
            #endregion
            }
            /// <summary>
            /// Sorts by the string Location column, whose lambdas are typed Func&lt;T, string&gt;.
            /// </summary>
            public class LocationSort : SortNode
            {
                public LocationSort() { }
                public LocationSort(bool nullable, bool wrapped, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
                public LocationSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }

                #region *** ABSTRACT-BASE IMPLEMENTATION ***

                public override SortNode CreateNode() { return new LocationSort(); }

                #region *** ABSTRACTED MODEL LOGIC ***

                public override string Name { get { return "Location"; } }
                public override string Property { get { return "Location"; } }
            #region = - = - = - = = - = - = =[ LinkedList ]= - = - = - = - = - = - = - = -

                /// <summary>
                /// As in the other nodes here, Next is always null and further keys come only
                /// through CurrThenBy.
                /// </summary>
                public override SortNode Next { get { return null; } set { } }
            #endregion

                public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
                {
                    SortNode LtO;
                    Append(ref Enum, out LtO, out Suc);

                    if (LtO.CurrThenBy != null && Suc)
                        LtO.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
                public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
                {
                    Append(ref Enum, null, out next, out Suc);
                }
                /// <summary>
                /// The as-cast needs a string-typed Location member. In-memory sorting then uses
                /// the default string comparer.
                /// </summary>
                public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    var pt = Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p;
                    var s = (Provider.Accessor == null ?
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(pt, "Location"), pt) :
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "Location"), pt)) as System.Linq.Expressions.Expression<Func<T, string>>;
                    var f = s.Compile();

                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// Overwrites Provider.p with p on every call, which changes the parameter later
                /// plain Append calls will use.
                /// </summary>
                public override void Append<T>(System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    Provider.p = p;
                    var s = System.Linq.Expressions.Expression.Lambda(
                        System.Linq.Expressions.Expression.PropertyOrField(cac, "Location"),
                        p
                    ) as System.Linq.Expressions.Expression<Func<T, string>>;
                    var f = s.Compile();

                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// Same ORDER BY term layout as LastAccessDate, with Location as the column. The
                /// direction comes only from Ascending.
                /// </summary>
                public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
                {
                    var _comma_ = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                    if (!sqlexpr.PathAppended)
                        sqlexpr.OrderExpr.Append(_comma_ + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "Location" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                    else
                        sqlexpr.OrderExpr.Append(_comma_ + sqlexpr.CurrentPath + rspecs._elq + "Location" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }

                #region *** SORT OPTIONS IMPL ***

                /// <summary>
                /// Location is left out of its own options, while Age and LastAccessDate both
                /// appear.
                /// </summary>
                protected override void loadOptions()
                {
                    var result = new List<SortNode>(new SortNode[] {
                        new IdSort(false, false, false, false),
                        new CreationDateSort(false, false, false, false),
                        new DisplayNameSort(false, false, false, false),
                        new DownVotesSort(false, false, false, false),
                        new UpVotesSort(false, false, false, false),
                        new AgeSort(true, true, false, false),
                        new LastAccessDateSort(true, true, false, false),
                        new ReputationSort(true, true, false, false),
                        new ViewsSort(true, true, false, false),
                        new WebsiteUrlSort(true, false, false, false)
                    });

                    // The loop runs before the carried option is added, so that instance, shared
                    // with PrevBy, keeps its own IsTopChain value.
                    if (!IsTopChain)
                    {
                        foreach (var n in result)
                            n.IsTopChain = false;

                        if (PrevBy != null)
                            foreach (var tn in PrevBy.ThenBys)
                                if ((tn as CurrTableSortBase) != null)
                                {
                                    result.Add(tn);
                                    break;
                                }
                    }
                    _thenBys = result.ToArray();
                }
                #endregion
                #endregion
            #endregion
            }
            /// <summary>
            /// Sorts by Reputation, whose lambdas are typed int?.
            /// </summary>
            public class ReputationSort : SortNode
            {
                public ReputationSort() { }
                public ReputationSort(bool nullable, bool wrapped, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
                public ReputationSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }

                #region *** ABSTRACT-BASE IMPLEMENTATION ***

                public override SortNode CreateNode() { return new ReputationSort(); }

                #region *** ABSTRACTED MODEL LOGIC ***

                public override string Name { get { return "Reputation"; } }
                public override string Property { get { return "Reputation"; } }
            #region = - = - = - = = - = - = =[ LinkedList ]= - = - = - = - = - = - = - = -

                public override SortNode Next { get { return null; } set { } }
            #endregion

                public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
                {
                    SortNode LtO;
                    Append(ref Enum, out LtO, out Suc);

                    if (LtO.CurrThenBy != null && Suc)
                        LtO.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
                public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
                {
                    Append(ref Enum, null, out next, out Suc);
                }
                /// <summary>
                /// Needs a Reputation member typed int?; for any other type the as-cast leaves s
                /// null.
                /// </summary>
                public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    var pt = Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p;
                    var s = (Provider.Accessor == null ?
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(pt, "Reputation"), pt) :
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "Reputation"), pt)) as System.Linq.Expressions.Expression<Func<T, int?>>;
                    var f = s.Compile();

                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// Builds the key lambda on cac under p and records p in Provider.p for later
                /// calls.
                /// </summary>
                public override void Append<T>(System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    Provider.p = p;
                    var s = System.Linq.Expressions.Expression.Lambda(
                        System.Linq.Expressions.Expression.PropertyOrField(cac, "Reputation"),
                        p
                    ) as System.Linq.Expressions.Expression<Func<T, int?>>;
                    var f = s.Compile();

                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                /// <summary>
                /// The direction comes only from Ascending. A direction passed to Append has no
                /// effect on the SQL text.
                /// </summary>
                public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
                {
                    var _comma_ = (sqlexpr.OrderExpr.Length > 0) ? ", " : "";
                    if (!sqlexpr.PathAppended)
                        sqlexpr.OrderExpr.Append(_comma_ + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "Reputation" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                    else
                        sqlexpr.OrderExpr.Append(_comma_ + sqlexpr.CurrentPath + rspecs._elq + "Reputation" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }

                #region *** SORT OPTIONS IMPL ***

                /// <summary>
                /// Reputation is left out of its own options, and the other ten columns are
                /// offered.
                /// </summary>
                protected override void loadOptions()
                {
                    var result = new List<SortNode>(new SortNode[] {
                        new IdSort(false, false, false, false),
                        new CreationDateSort(false, false, false, false),
                        new DisplayNameSort(false, false, false, false),
                        new DownVotesSort(false, false, false, false),
                        new UpVotesSort(false, false, false, false),
                        new AgeSort(true, true, false, false),
                        new LastAccessDateSort(true, true, false, false),
                        new LocationSort(true, false, false, false),
                        new ViewsSort(true, true, false, false),
                        new WebsiteUrlSort(true, false, false, false)
                    });

                    // Only the first CurrTableSortBase found in PrevBy.ThenBys is carried over, in
                    // that list's order.
                    if (!IsTopChain)
                    {
                        foreach (var n in result)
                            n.IsTopChain = false;

                        if (PrevBy != null)
                            foreach (var tn in PrevBy.ThenBys)
                                if ((tn as CurrTableSortBase) != null)
                                {
                                    result.Add(tn);
                                    break;
                                }
                    }
                    _thenBys = result.ToArray();
                }
                #endregion
                #endregion
            #endregion
            }
            public partial class ViewsSort : SortNode
            {
                /// <summary>
                /// The parameterless constructor is the one CreateNode uses, and it leaves all
                /// flags at their defaults.
                /// </summary>
                public ViewsSort() { }
                public ViewsSort(bool nullable, bool wrapped, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsItemNamed = isnamed; }
                public ViewsSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base() { this.IsNullable = nullable; this.IsNullWrapped = wrapped; this.IsBool = isbool; this.IsItemNamed = isnamed; }

                #region *** ABSTRACT-BASE IMPLEMENTATION ***

                /// <summary>
                /// Returns a fresh ViewsSort with default flags and direction.
                /// </summary>
                public override SortNode CreateNode() { return new ViewsSort(); }

                #region *** ABSTRACTED MODEL LOGIC ***

                public override string Name { get { return "Views"; } }
                public override string Property { get { return "Views"; } }
            #region = - = - = - = = - = - = =[ LinkedList ]= - = - = - = - = - = - = - = -

                /// <summary>
                /// Views never links forward through Next, and its setter ignores assignments.
                /// </summary>
                public override SortNode Next { get { return null; } set { } }
            #endregion

                /// <summary>
                /// Applies the Views key, then continues with CurrThenBy while every step succeeds.
                /// </summary>
                public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
                {
                    SortNode LtO;
                    Append(ref Enum, out LtO, out Suc);

                    if (LtO.CurrThenBy != null && Suc)
                        LtO.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
                public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
                {
                    Append(ref Enum, null, out next, out Suc);
                }
                /// <summary>
                /// Uses the given direction, or Ascending when none is passed, and requires a Views
                /// member typed int? for the as-cast.
                /// </summary>
                public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
                {
                    Suc = true;
                    next = this;
                    var IsA = Asc == null ? Ascending : (bool)Asc;
                    // Reuses Provider.p when set so the lambda shares the parameter of expressions
                    // built earlier.
                    var pt = Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p;
                    var s = (Provider.Accessor == null ?
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(pt, "Views"), pt) :
                        System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "Views"), pt)) as System.Linq.Expressions.Expression<Func<T, int?>>;
                    var f = s.Compile();

                    // Picks ThenBy for ordered input and OrderBy otherwise, using s for IQueryable
                    // input and the compiled f in memory.
                    if (Enum is IOrderedQueryable<T>) Enum = IsA ? (Enum as IOrderedQueryable<T>).ThenBy(s) : (Enum as IOrderedQueryable<T>).ThenByDescending(s);
                    else if (Enum is IQueryable<T>) Enum = IsA ? (Enum as IQueryable<T>).OrderBy(s) : (Enum as IQueryable<T>).OrderByDescending(s);
                    else if (Enum is IOrderedEnumerable<T>) Enum = IsA ? (Enum as IOrderedEnumerable<T>).ThenBy(f) : (Enum as IOrderedEnumerable<T>).ThenByDescending(f);
                    else Enum = IsA ? Enum.OrderBy(f) : Enum.OrderByDescending(f);
                }
                #endregion
            #endregion
            }
            #endregion
        }
}
