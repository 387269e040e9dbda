/*
 * Post sort nodes that each order a sequence of posts by one column, either in memory or inside a
 * LINQ query, and that also write the same ordering as SQL ORDER BY text. Append builds a
 * member-access lambda over a parameter shared through Provider.p, then picks OrderBy or ThenBy
 * from the runtime type of the sequence. The first sort applied becomes the primary key and later
 * ones break its ties. UpdateQuery applies one node and then recurses into its CurrThenBy, walking
 * a chain of nodes in order. loadOptions fills _thenBys with the sorts that may follow the current
 * one, and below the top of a chain it also carries over one table sort from the preceding node.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;


namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase
    {
        public partial class CommunityOwnedDateSort : SortNode
        {
            /// <summary>
            /// Applies the CommunityOwnedDate ordering to Enum in place. Asc overrides the node's
            /// Ascending flag only when it has a value, so null keeps the configured direction;
            /// this body always reports Suc as true and returns this node as next.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the parameter recorded by the cac overload so that this lambda and
                // Provider.Accessor refer to the same parameter; when none is recorded, a fresh
                // one named d is made. The lambda binds only pe, so if Accessor holds any other
                // parameter, Compile throws.
                var pe = Provider.p == null ?
                    Expression.Parameter(typeof(T), "d") : Provider.p;

                // Expression.Lambda infers the delegate type from the member's type, so this cast
                // succeeds only when CommunityOwnedDate is declared as DateTime?; a plain DateTime
                // member makes the cast throw, and a missing member makes PropertyOrField throw an
                // ArgumentException.
                Expression<Func<T, DateTime?>> de =
                    (Expression<Func<T, DateTime?>>)Expression.Lambda(
                        Expression.PropertyOrField(
                            Provider.Accessor == null ? (Expression)pe : Provider.Accessor,
                            "CommunityOwnedDate"), pe);

                // The compiled delegate serves the two in-memory branches; the queryable branches
                // pass the expression tree itself so a query provider can translate it rather than
                // run it.
                var del = (Func<T, DateTime?>)de.Compile();

                // The order of the type tests matters: IOrderedQueryable derives from IQueryable
                // and IOrderedEnumerable from IEnumerable, so the ordered checks must come first,
                // or ThenBy would never run and each new sort would replace the earlier ones
                // instead of breaking their ties. For example, a queryable already ordered by
                // Score gets ThenBy on CommunityOwnedDate, while an unordered in-memory list gets
                // OrderBy with the compiled delegate.
                if (Enum is IOrderedQueryable<T>)
                    if (asc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(de);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(de);

                else if (Enum is IQueryable<T>)
                    if (asc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(de);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(de);

                else if (Enum is IOrderedEnumerable<T>)
                    if (asc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(del);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(del);

                else
                    if (asc) Enum = Enum
                        .OrderBy(del);
                    else Enum = Enum
                        .OrderByDescending(del);
            }
            /// <summary>
            /// Variant for reading the member through a path: the member is read from cac, and the
            /// lambda binds only p, so cac must be built on p for Compile to succeed.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var asc = Asc.HasValue ? Asc.Value : Ascending;

                // Stores p as shared state on Provider, overwriting any earlier value, so calls to
                // the other overload made after this one build their lambdas on the same
                // parameter.
                Provider.p = p;

                Expression<Func<T, DateTime?>> de =
                    (Expression<Func<T, DateTime?>>)Expression.Lambda(
                        Expression.PropertyOrField(cac, "CommunityOwnedDate"), p);

                // The same member-type rule holds here: the cast requires the member reached
                // through cac to be DateTime?.
                var del = (Func<T, DateTime?>)de.Compile();

                if (Enum is IOrderedQueryable<T>)
                    if (asc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(de);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(de);

                else if (Enum is IQueryable<T>)
                    if (asc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(de);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(de);

                else if (Enum is IOrderedEnumerable<T>)
                    if (asc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(del);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(del);

                else
                    if (asc) Enum = Enum
                        .OrderBy(del);
                    else Enum = Enum
                        .OrderByDescending(del);
            }

            /// <summary>
            /// Writes this column into the ORDER BY text; the direction comes from the node's
            /// Ascending flag, not from any Asc override given to Append.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A separator goes in only when earlier sorts have already written text, so the
                // first column gets none and each later one a leading comma.
                string com = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

                // Without an appended path, the column is qualified by the mapped dbo schema and
                // the Posts table; otherwise it is qualified by sqlexpr.CurrentPath. Example: with
                // _elq "[" and _erq "]", an empty OrderExpr and Ascending false, the text after
                // the mapped schema is [Posts].[CommunityOwnedDate] DESC, and a second sort then
                // adds ", " before its own column.
                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(com + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" +
                    rspecs._erq + "." + rspecs._elq + "CommunityOwnedDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(com + sqlexpr.CurrentPath + rspecs._elq + "CommunityOwnedDate" +
                        rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Builds _thenBys, the sorts that may follow this one: every other Posts column, with
            /// this node's own column left out, followed by the reference sorts.
            /// </summary>
            protected override void loadOptions()
            {
                // In these four-flag constructors, nullable is false only for Id, PostTypeId and
                // CreationDate, and the wrapped flag matches nullable except on the four text
                // columns, where it stays false.
                List<SortNode> list = new List<SortNode>(new SortNode[]
                {
            new PostRepoBase.IdSort(false, false, false, false),
            new PostRepoBase.PostTypeIdSort(false, false, false, false),

            new PostRepoBase.LastEditorUserIdSort(true, true, false, false),
            new PostRepoBase.OwnerUserIdSort(true, true, false, false),
            new PostRepoBase.ParentIdSort(true, true, false, false),

            new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false),
            new PostRepoBase.OwnerDisplayNameSort(true, false, false, false),
            new PostRepoBase.TagsSort(true, false, false, false),
            new PostRepoBase.TitleSort(true, false, false, false),

            new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false),
            new PostRepoBase.CreationDateSort(false, false, false, false),
            new PostRepoBase.AnswerCountSort(true, true, false, false),
            new PostRepoBase.ClosedDateSort(true, true, false, false),
            new PostRepoBase.CommentCountSort(true, true, false, false),
            new PostRepoBase.FavoriteCountSort(true, true, false, false),
            new PostRepoBase.LastActivityDateSort(true, true, false, false),
            new PostRepoBase.LastEditDateSort(true, true, false, false),
            new PostRepoBase.ScoreSort(true, true, false, false),
            new PostRepoBase.ViewCountSort(true, true, false, false),
                });

                // Reference sorts use the three-flag constructors, and PostTypeRefSort is the only
                // one not marked nullable.
                list.AddRange(new SortNode[]
                {
            new PostRepoBase.UpperRefSort(true, false, false),
            new PostRepoBase.PostTypeRefSort(false, false, false),

            new PostRepoBase.User_LastEditorUserIdSort(true, false, false),
            new PostRepoBase.User_OwnerUserIdSort(true, false, false),
                });
                // Below the top of a chain, the candidates are flagged as non-top before any
                // inherited node is added, so the node carried over from PrevBy keeps its own
                // flag.
                if (!IsTopChain)
                {
                    //##: Removes unpaired sequential column ordering. Dissallow non-table sorts
                    foreach (SortNode node in list)
                        node.IsTopChain = false;

                    //##: Appends upper table sorts
                    if (PrevBy != null)
                        foreach (SortNode node in PrevBy.ThenBys)
                            if (node is CurrTableSortBase)
                            {
                                // Only the first CurrTableSortBase found among the previous node's
                                // options is added, and the break stops at that one. If there is
                                // none, nothing is added. The added entry is the same instance
                                // that PrevBy holds.
                                list.Add(node);
                                break;
                            }
                }
                // A top-of-chain node ends with the 23 entries listed above; any other node can
                // end with 24.
                _thenBys = list.ToArray();
            }
        }
        /// <summary>
        /// Orders posts by the int? member FavoriteCount and works like the CommunityOwnedDate sort
        /// apart from the member's name and type.
        /// </summary>
        public class FavoriteCountSort : SortNode
        {
            /// <summary>
            /// Leaves every flag at its base default; CreateNode uses this form.
            /// </summary>
            public FavoriteCountSort() : base() { }
            /// <summary>
            /// Three-flag form that leaves IsBool unset.
            /// </summary>
            public FavoriteCountSort(bool nullable, bool wrapped, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public FavoriteCountSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }

            /// <summary>
            /// Returns a fresh node of the same kind with default flags, not a copy of this node's
            /// settings.
            /// </summary>
            public override SortNode CreateNode() { return new PostRepoBase.FavoriteCountSort(); }

            public override string Name { get { return "FavoriteCount"; } }
            public override string Property { get { return "FavoriteCount"; } }
            /// <summary>
            /// Next always reads null and discards assignments; the chain is followed through
            /// CurrThenBy instead.
            /// </summary>
            public override SortNode Next { get { return null; } set { } }

            /// <summary>
            /// Applies this sort and then, while Suc stays true, has CurrThenBy apply itself, so a
            /// chain A, B, C adds its orderings in that order and stops at the first node without a
            /// follower.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                // Append returns this node as next, so node.CurrThenBy here is this node's own
                // follower.
                if (node.CurrThenBy != null)
                    if (Suc) node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            /// <summary>
            /// Forwards with a null Asc, so the node's Ascending flag decides the direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) { Append(ref Enum, null, out next, out Suc); }
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var gasc = Asc.HasValue ? Asc.Value : Ascending;

                // Shares the parameter set by the cac overload; the lambda binds only gpe, so
                // Provider.Accessor must be built on that same parameter.
                var gpe = Provider.p == null ?
                    Expression.Parameter(typeof(T), "d") : Provider.p;

                // The cast requires FavoriteCount to be declared as int?; a plain int member makes
                // it throw.
                Expression<Func<T, int?>> gde =
                    (Expression<Func<T, int?>>)Expression.Lambda(
                        Expression.PropertyOrField(
                            Provider.Accessor == null ? (Expression)gpe : Provider.Accessor,
                            "FavoriteCount"), gpe);

                var gdel = (Func<T, int?>)gde.Compile();

                // Same branch order as the CommunityOwnedDate sort: ordered types are checked
                // first, so an existing order gets this column as a tie-breaker rather than being
                // replaced.
                if (Enum is IOrderedQueryable<T>)
                    if (gasc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(gde);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(gde);

                else if (Enum is IQueryable<T>)
                    if (gasc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(gde);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(gde);

                else if (Enum is IOrderedEnumerable<T>)
                    if (gasc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(gdel);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(gdel);

                else
                    if (gasc) Enum = Enum
                        .OrderBy(gdel);
                    else Enum = Enum
                        .OrderByDescending(gdel);
            }
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var gasc = Asc.HasValue ? Asc.Value : Ascending;

                // Records p for later calls to the other overload, overwriting any parameter
                // stored before.
                Provider.p = p;

                Expression<Func<T, int?>> gde =
                    (Expression<Func<T, int?>>)Expression.Lambda(
                        Expression.PropertyOrField(cac, "FavoriteCount"), p);

                var gdel = (Func<T, int?>)gde.Compile();

                if (Enum is IOrderedQueryable<T>)
                    if (gasc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(gde);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(gde);

                else if (Enum is IQueryable<T>)
                    if (gasc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(gde);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(gde);

                else if (Enum is IOrderedEnumerable<T>)
                    if (gasc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(gdel);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(gdel);

                else
                    if (gasc) Enum = Enum
                        .OrderBy(gdel);
                    else Enum = Enum
                        .OrderByDescending(gdel);
            }

            /// <summary>
            /// Emits FavoriteCount into the ORDER BY text, qualified by schema and Posts or by the
            /// current path. When OrderExpr already holds one column, the appended text starts with
            /// ", ".
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string com = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(com + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" +
                    rspecs._erq + "." + rspecs._elq + "FavoriteCount" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(com + sqlexpr.CurrentPath + rspecs._elq + "FavoriteCount" +
                        rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Same option list as the other nodes, here with CommunityOwnedDateSort included and
            /// FavoriteCountSort left out, so this node never offers itself as its own follower.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> list = new List<SortNode>(new SortNode[]
                {
            new PostRepoBase.IdSort(false, false, false, false),
            new PostRepoBase.PostTypeIdSort(false, false, false, false),

            new PostRepoBase.LastEditorUserIdSort(true, true, false, false),
            new PostRepoBase.OwnerUserIdSort(true, true, false, false),
            new PostRepoBase.ParentIdSort(true, true, false, false),

            new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false),
            new PostRepoBase.OwnerDisplayNameSort(true, false, false, false),
            new PostRepoBase.TagsSort(true, false, false, false),
            new PostRepoBase.TitleSort(true, false, false, false),

            new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false),
            new PostRepoBase.CreationDateSort(false, false, false, false),
            new PostRepoBase.AnswerCountSort(true, true, false, false),
            new PostRepoBase.ClosedDateSort(true, true, false, false),
            new PostRepoBase.CommentCountSort(true, true, false, false),
            new PostRepoBase.CommunityOwnedDateSort(true, true, false, false),
            new PostRepoBase.LastActivityDateSort(true, true, false, false),
            new PostRepoBase.LastEditDateSort(true, true, false, false),
            new PostRepoBase.ScoreSort(true, true, false, false),
            new PostRepoBase.ViewCountSort(true, true, false, false),
                });

                list.AddRange(new SortNode[]
                {
            new PostRepoBase.UpperRefSort(true, false, false),
            new PostRepoBase.PostTypeRefSort(false, false, false),

            new PostRepoBase.User_LastEditorUserIdSort(true, false, false),
            new PostRepoBase.User_OwnerUserIdSort(true, false, false),
                });
                // As above, a node that is not top of its chain carries over at most one
                // CurrTableSortBase from PrevBy.
                if (!IsTopChain)
                {
                    //##: Removes unpaired sequential column ordering. Dissallow non-table sorts
                    foreach (SortNode node in list)
                        node.IsTopChain = false;

                    //##: Appends upper table sorts
                    if (PrevBy != null)
                        foreach (SortNode node in PrevBy.ThenBys)
                            if (node is CurrTableSortBase)
                            {
                                list.Add(node);
                                break;
                            }
                }
                _thenBys = list.ToArray();
            }
        }
        /// <summary>
        /// Orders posts by the DateTime? member LastActivityDate, following the same pattern as the
        /// other column sorts.
        /// </summary>
        public class LastActivityDateSort : SortNode
        {
            public LastActivityDateSort() : base() { }
            public LastActivityDateSort(bool nullable, bool wrapped, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public LastActivityDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }

            public override SortNode CreateNode() { return new PostRepoBase.LastActivityDateSort(); }

            public override string Name { get { return "LastActivityDate"; } }
            public override string Property { get { return "LastActivityDate"; } }
            public override SortNode Next { get { return null; } set { } }

            /// <summary>
            /// Applies this sort, then continues into CurrThenBy only while every step so far has
            /// succeeded.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null)
                    if (Suc) node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) { Append(ref Enum, null, out next, out Suc); }
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var gasc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses Provider.p when it is set, so the parameter matches the one inside
                // Provider.Accessor.
                var gpe = Provider.p == null ?
                    Expression.Parameter(typeof(T), "d") : Provider.p;

                // Succeeds only if LastActivityDate is declared as DateTime?; other member types
                // make the cast throw.
                Expression<Func<T, DateTime?>> gde =
                    (Expression<Func<T, DateTime?>>)Expression.Lambda(
                        Expression.PropertyOrField(
                            Provider.Accessor == null ? (Expression)gpe : Provider.Accessor,
                            "LastActivityDate"), gpe);

                var gdel = (Func<T, DateTime?>)gde.Compile();

                // Ordered sources get ThenBy or ThenByDescending; unordered ones start a new
                // order.
                if (Enum is IOrderedQueryable<T>)
                    if (gasc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(gde);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(gde);

                else if (Enum is IQueryable<T>)
                    if (gasc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(gde);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(gde);

                else if (Enum is IOrderedEnumerable<T>)
                    if (gasc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(gdel);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(gdel);

                else
                    if (gasc) Enum = Enum
                        .OrderBy(gdel);
                    else Enum = Enum
                        .OrderByDescending(gdel);
            }
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;

                var gasc = Asc.HasValue ? Asc.Value : Ascending;

                // Shared-state write: later two-argument Append calls on any node using this
                // Provider build on p.
                Provider.p = p;

                Expression<Func<T, DateTime?>> gde =
                    (Expression<Func<T, DateTime?>>)Expression.Lambda(
                        Expression.PropertyOrField(cac, "LastActivityDate"), p);

                var gdel = (Func<T, DateTime?>)gde.Compile();

                if (Enum is IOrderedQueryable<T>)
                    if (gasc) Enum = (Enum as IOrderedQueryable<T>)
                        .ThenBy(gde);
                    else Enum = (Enum as IOrderedQueryable<T>)
                        .ThenByDescending(gde);

                else if (Enum is IQueryable<T>)
                    if (gasc) Enum = (Enum as IQueryable<T>)
                        .OrderBy(gde);
                    else Enum = (Enum as IQueryable<T>)
                        .OrderByDescending(gde);

                else if (Enum is IOrderedEnumerable<T>)
                    if (gasc) Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenBy(gdel);
                    else Enum = (Enum as IOrderedEnumerable<T>)
                        .ThenByDescending(gdel);

                else
                    if (gasc) Enum = Enum
                        .OrderBy(gdel);
                    else Enum = Enum
                        .OrderByDescending(gdel);
            }

            /// <summary>
            /// Direction again comes from Ascending; a comma is prefixed when earlier columns
            /// exist.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string com = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

                if (!sqlexpr.PathAppended) sqlexpr.OrderExpr.Append(com + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" +
                    rspecs._erq + "." + rspecs._elq + "LastActivityDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else sqlexpr.OrderExpr.Append(com + sqlexpr.CurrentPath + rspecs._elq + "LastActivityDate" +
                        rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Candidate followers include CommunityOwnedDateSort and FavoriteCountSort but not
            /// this node's own column.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortNode> list = new List<SortNode>(new SortNode[]
                {
            new PostRepoBase.IdSort(false, false, false, false),
            new PostRepoBase.PostTypeIdSort(false, false, false, false),

            new PostRepoBase.LastEditorUserIdSort(true, true, false, false),
            new PostRepoBase.OwnerUserIdSort(true, true, false, false),
            new PostRepoBase.ParentIdSort(true, true, false, false),

            new PostRepoBase.LastEditorDisplayNameSort(true, false, false, false),
            new PostRepoBase.OwnerDisplayNameSort(true, false, false, false),
            new PostRepoBase.TagsSort(true, false, false, false),
            new PostRepoBase.TitleSort(true, false, false, false),

            new PostRepoBase.AcceptedAnswerIdSort(true, true, false, false),
            new PostRepoBase.CreationDateSort(false, false, false, false),
            new PostRepoBase.AnswerCountSort(true, true, false, false),
            new PostRepoBase.ClosedDateSort(true, true, false, false),
            new PostRepoBase.CommentCountSort(true, true, false, false),
            new PostRepoBase.CommunityOwnedDateSort(true, true, false, false),
            new PostRepoBase.FavoriteCountSort(true, true, false, false),
            new PostRepoBase.LastEditDateSort(true, true, false, false),
            new PostRepoBase.ScoreSort(true, true, false, false),
            new PostRepoBase.ViewCountSort(true, true, false, false),
                });

                list.AddRange(new SortNode[]
                {
            new PostRepoBase.UpperRefSort(true, false, false),
            new PostRepoBase.PostTypeRefSort(false, false, false),

            new PostRepoBase.User_LastEditorUserIdSort(true, false, false),
            new PostRepoBase.User_OwnerUserIdSort(true, false, false),
                });
                // Non-top nodes mark every candidate as non-top and inherit at most one table sort
                // from PrevBy.
                if (!IsTopChain)
                {
                    //##: Removes unpaired sequential column ordering. Dissallow non-table sorts
                    foreach (SortNode node in list)
                        node.IsTopChain = false;

                    //##: Appends upper table sorts
                    if (PrevBy != null)
                        foreach (SortNode node in PrevBy.ThenBys)
                            if (node is CurrTableSortBase)
                            {
                                list.Add(node);
                                break;
                            }
                }
                _thenBys = list.ToArray();
            }
        }
        public partial class LastEditDateSort : SortNode
        {
            /// <summary>
            /// Leaves every flag at its base default for CreateNode.
            /// </summary>
            public LastEditDateSort() : base() { }
            public LastEditDateSort(bool nullable, bool wrapped, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public LastEditDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) : base()
            { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }

            public override SortNode CreateNode() { return new PostRepoBase.LastEditDateSort(); }

            public override string Name { get { return "LastEditDate"; } }
            public override string Property { get { return "LastEditDate"; } }
            public override SortNode Next { get { return null; } set { } }

            /// <summary>
            /// Runs the two-argument Append and, while Suc is true, hands the sequence on to
            /// CurrThenBy.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode node;
                Append(ref Enum, out node, out Suc);
                if (node.CurrThenBy != null)
                    if (Suc) node.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            /// <summary>
            /// A null Asc lets the node's Ascending flag choose the direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) { Append(ref Enum, null, out next, out Suc); }
        }
    }
}
