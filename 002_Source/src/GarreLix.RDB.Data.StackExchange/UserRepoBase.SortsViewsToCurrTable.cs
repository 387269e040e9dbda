/*
 * Defines three sort nodes for the Users entity: ViewsSort, WebsiteUrlSort and CurrTableSort.
 * ViewsSort and WebsiteUrlSort apply ordering in memory or to a query by building a lambda over
 * one property. Each picks OrderBy or ThenBy from the sequence's runtime type, appends a matching
 * SQL ORDER BY fragment in ToSql, and lists in loadOptions which sorts may follow. CurrTableSort
 * applies no ordering of its own: it hands the shared parameter to its Next node and delegates to
 * it, and its ToSql clears the join path so later fragments are qualified with the Users table.
 */
#pragma warning disable 1591

using System;
using System.Linq;

namespace GarreLix.RDB.Data.StackExchange
{

    #region Helper classes
    
    public abstract partial class UserRepoBase: IJointSet
    {



        /// <summary>
        /// entity sort class for the property 'Views'.
        /// </summary>
        public partial class ViewsSort: SortNode
        {
            #region sorting

            /// <summary>
            /// Sorts on Views, reading it from the expression cac, which is built on the parameter
            /// p. The lambda therefore has the form p =&gt; cac.Views.
            /// </summary>
            public override void Append<T>( System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc,out SortNode next, out bool Suc)
            {
                Suc = true; next = this;
                // An explicit Asc overrides the node's own Ascending flag. For example, Asc =
                // false with Ascending = true sorts descending, and Asc = null keeps Ascending.
                bool a = Asc != null ? (bool)Asc : this.Ascending;
                // Stores p on the Provider so later appends on this node reuse the same parameter
                // expression.
                Provider.p = p;
                // The non-generic Lambda gives a runtime type of Expression<Func<T, int?>> only
                // when p is of type T and Views is int?. Otherwise the as cast yields null and
                // Compile throws.
                System.Linq.Expressions.Expression<Func<T, Nullable<int>>> exp = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(cac, "Views"), p) as System.Linq.Expressions.Expression<Func<T, Nullable<int>>>;
                Func<T, Nullable<int>> Fn = exp.Compile();
                // IOrderedQueryable is tested before IQueryable, and IOrderedEnumerable before the
                // plain fallback, because an ordered sequence also matches the wider type. Testing
                // the wider type first would call OrderBy and drop earlier keys. Queryables get
                // the expression tree so their provider can translate it; enumerables get the
                // compiled delegate.
                if (Enum is System.Linq.IOrderedQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenBy(exp);
                    else
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenByDescending(exp);
                else if (Enum is System.Linq.IQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderBy(exp);
                    else
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderByDescending(exp);
                else if (Enum is System.Linq.IOrderedEnumerable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenBy(Fn);
                    else
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenByDescending(Fn);
                else
                    if (a)
                        Enum = Enum.OrderBy(Fn);
                    else
                        Enum = Enum.OrderByDescending(Fn);
            }

            /// <summary>
            /// Generates sql ORDER BY expression for the currently sorting node.
            /// </summary>
            /// <param name="cntx">Current request execution context, containing the custom data of the application</param>
            /// <param name="joins">Data for generating "join"s in the sql code</param>
            /// <param name="sqlexpr">On return collects the ORDER BY expression</param> 
            public override void ToSql (CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Adds a ", " separator only when an earlier node has already written an ORDER BY
                // clause. The first clause starts the expression bare.
                string s = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // Without an appended join path, the column is qualified with the schema-mapped
                // "dbo", the quoted Users table and the quoted column. Otherwise CurrentPath is
                // used as the prefix. Only the node's Ascending flag picks ASC or DESC.
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append (s + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "Views" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append (s + sqlexpr.CurrentPath + rspecs._elq + "Views" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Fills the options of current node and all nodes descending of the current node.
            /// </summary>
            protected override void loadOptions()
            {
                // Candidate follow-up sorts cover every other Users property but not Views itself,
                // so the same key is not chained twice in a row.
                var tbys = new System.Collections.Generic.List<SortNode> ( new SortNode[] { 
                    new IdSort (false, false, false, false), 
                    new CreationDateSort (false, false, false, false), 
                    new DisplayNameSort (false, false, false, false), 
                    new DownVotesSort (false, false, false, false), 
                    new UpVotesSort (false, false, false, false), 
                    new AgeSort (true, true, false, false), 
                    new LastAccessDateSort (true, true, false, false),
                    new LocationSort (true, false, false, false),
                    new ReputationSort (true, true, false, false),
                    new WebsiteUrlSort (true, false, false, false)
                });
                // when CurrentTable is not the first sort, the CurrentTable sort must be removed and replaced by the later sort clause used
                if (!IsTopChain)
                {
                    // Below the top of the chain, every new candidate is marked as not
                    // top-of-chain as well.
                    foreach (var tby in tbys)
                        tby.IsTopChain = false;
                    // Reuses the first current-table sort offered after the previous node, and at
                    // most one is added because of the break. The same instance is added, not a
                    // new one.
                    if (PrevBy != null)
                        foreach (var pby in PrevBy.ThenBys)
                            if (pby is CurrTableSortBase)
                            {
                                tbys.Add (pby);
                                break;
                            }
                }
                // The candidate list becomes the ThenBy options only after any current-table sort
                // has been appended.
                _thenBys = tbys.ToArray();
            }

            #endregion

        }


        /// <summary>
        /// entity sort class for the property 'WebsiteUrl'.
        /// </summary>
        public class WebsiteUrlSort: SortNode
        {
            /// <summary>
            /// Used by CreateNode; leaves every flag at its default.
            /// </summary>
            public WebsiteUrlSort() { }

            public WebsiteUrlSort (bool nullable, bool wrapped, bool isnamed)
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsItemNamed = isnamed;
            }

            /// <summary>
            /// Sets IsNullable, IsNullWrapped, IsBool and IsItemNamed in that order. For example,
            /// (true, false, false, false) in the sibling lists marks WebsiteUrl as nullable but
            /// not null-wrapped.
            /// </summary>
            public WebsiteUrlSort (bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                this.IsNullable = nullable;
                this.IsNullWrapped = wrapped;
                this.IsBool = isbool;
                this.IsItemNamed = isnamed;
            }


            /// <summary>
            /// Returns a fresh node with default flags, not a copy of this one.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new WebsiteUrlSort ();
            }

            public override string Name
            {
                get
                {
                    return "WebsiteUrl";
                }
            }

            public override string Property
            {
                get
                {
                    return "WebsiteUrl";
                }
            }

            /// <summary>
            /// Leaf node: Next always reads null and assignments are ignored, so chaining goes
            /// through CurrThenBy instead.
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

            #region sorting

            /// <summary>
            /// Applies this node's key, then recurses into the chosen follow-up sort. The recursion
            /// continues only while every step succeeds.
            /// </summary>
            public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next; 
                Append(ref Enum, out next, out Suc);
                // Append sets next to this node, so the recursion follows this node's own
                // CurrThenBy.
                if (next.CurrThenBy != null)
                    if (Suc)
                        next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>( ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T> (ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Sorts on WebsiteUrl using whatever parameter and accessor the Provider currently
            /// holds. An explicit Asc overrides Ascending, and null keeps it.
            /// </summary>
            public override void Append<T>( ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc,out SortNode next, out bool Suc)
            {
                Suc = true; next = this;
                bool a = Asc != null ? (bool)Asc : this.Ascending;
                System.Linq.Expressions.Expression<Func<T, string>> exp; 
                System.Linq.Expressions.ParameterExpression p;
                // With no shared parameter, a new one named "d" of type T is made. The lambda then
                // has the form d => d.WebsiteUrl.
                if (Provider.p == null)
                    p = System.Linq.Expressions.Expression.Parameter(typeof(T), "d");
                else
                    p = Provider.p;
                // When an Accessor is set, the property is read from it instead of directly from
                // the parameter. This lets the sort reach WebsiteUrl through another expression.
                if (Provider.Accessor == null)
                    exp = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(p, "WebsiteUrl"), p) as System.Linq.Expressions.Expression<Func<T, string>>;
                else
                    exp =  System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "WebsiteUrl"), p) as System.Linq.Expressions.Expression<Func<T, string>>;
                Func<T, string> Fn = exp.Compile();
                // The branch order matches the one in ViewsSort: ordered types are tested first so
                // that earlier sort keys are kept.
                if (Enum is System.Linq.IOrderedQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenBy(exp);
                    else
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenByDescending(exp);
                else if (Enum is System.Linq.IQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderBy(exp);
                    else
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderByDescending(exp);
                else if (Enum is System.Linq.IOrderedEnumerable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenBy(Fn);
                    else
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenByDescending(Fn);
                else
                    if (a)
                        Enum = Enum.OrderBy(Fn);
                    else
                        Enum = Enum.OrderByDescending(Fn);
            }

            /// <summary>
            /// Same as ViewsSort's overload but for the string WebsiteUrl. The lambda has the form
            /// p =&gt; cac.WebsiteUrl.
            /// </summary>
            public override void Append<T>( System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true; next = this;
                bool a = Asc != null ? (bool)Asc : this.Ascending;
                // Saves p on the Provider so the overload without a parameter builds later lambdas
                // on the same parameter.
                Provider.p = p;
                System.Linq.Expressions.Expression<Func<T, string>> exp = System.Linq.Expressions.Expression.Lambda(System.Linq.Expressions.Expression.PropertyOrField(cac, "WebsiteUrl"), p) as System.Linq.Expressions.Expression<Func<T, string>>;
                Func<T, string> Fn = exp.Compile();
                if (Enum is System.Linq.IOrderedQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenBy(exp);
                    else
                        Enum = (Enum as System.Linq.IOrderedQueryable<T>).ThenByDescending(exp);
                else if (Enum is System.Linq.IQueryable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderBy(exp);
                    else
                        Enum = (Enum as System.Linq.IQueryable<T>).OrderByDescending(exp);
                else if (Enum is System.Linq.IOrderedEnumerable<T>)
                    if (a)
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenBy(Fn);
                    else
                        Enum = (Enum as System.Linq.IOrderedEnumerable<T>).ThenByDescending(Fn);
                else
                    if (a)
                        Enum = Enum.OrderBy(Fn);
                    else
                        Enum = Enum.OrderByDescending(Fn);
            }

            /// <summary>
            /// Generates sql ORDER BY expression for the currently sorting node.
            /// </summary>
            /// <param name="cntx">Current request execution context, containing the custom data of the application</param>
            /// <param name="sqlexpr">Base collects the sql generating data</param>
            /// <param name="joins">Data for generating "join"s in the sql code</param>
            public override void ToSql (CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Follows the same separator and path rules as ViewsSort.ToSql, with WebsiteUrl as
                // the column.
                string s = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append (s + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "WebsiteUrl" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append (s + sqlexpr.CurrentPath + rspecs._elq + "WebsiteUrl" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
            }

            /// <summary>
            /// Fills the options of current node and all nodes descending of the current node.
            /// </summary>
            protected override void loadOptions()
            {
                // Offers every Users property except WebsiteUrl as a follow-up. Views is included
                // here, flagged nullable and null-wrapped.
                var tbys = new System.Collections.Generic.List<SortNode> ( new SortNode[] { 
                    new IdSort (false, false, false, false), 
                    new CreationDateSort (false, false, false, false), 
                    new DisplayNameSort (false, false, false, false), 
                    new DownVotesSort (false, false, false, false), 
                    new UpVotesSort (false, false, false, false), 
                    new AgeSort (true, true, false, false), 
                    new LastAccessDateSort (true, true, false, false),
                    new LocationSort (true, false, false, false),
                    new ReputationSort (true, true, false, false),
                    new ViewsSort (true, true, false, false)
                });
                // when CurrentTable is not the first sort, the CurrentTable sort must be removed and replaced by the later sort clause used
                if (!IsTopChain)
                {
                    foreach (var tby in tbys)
                        tby.IsTopChain = false;
                    if (PrevBy != null)
                        foreach (var pby in PrevBy.ThenBys)
                            if (pby is CurrTableSortBase)
                            {
                                tbys.Add (pby);
                                break;
                            }
                }
                _thenBys = tbys.ToArray();
            }

            #endregion

        }





        /// <summary>
        /// entity sort class for the current table.
        /// </summary>
        public class CurrTableSort: CurrTableSortBase
        {
            /// <summary>
            /// The set type identifier this current-table sort reports is "UserSetDS".
            /// </summary>
            public override string SetTypeID { get { return "UserSetDS";}}
            public CurrTableSort ()
                    : base ()
            {
                // Marks the node as giving access to the whole entity rather than one property.
                IsEntityAccess = true;
            }

            public override string Name
            {
                get
                {
                    return "CurrentTable";
                }
            }

            public override string Property
            {
                get
                {
                    return "CurrentTable";
                }
            }

            /// <summary>
            /// Backs Next, the node this sort delegates its ordering to.
            /// </summary>
            SortNode _next;
            public override SortNode Next
            {
                get
                {
                    return _next;
                }
                set
                {
                    _next = value;
                }
            }

            public override SortNode CreateNode()
            {
                return new CurrTableSort ();
            }

            #region sorting

            public override void UpdateQuery<T>(ref System.Collections.Generic.IEnumerable<T> Enum, out bool Suc)
            {
                SortNode next; 
                Append(ref Enum, out next, out Suc);
                // Unlike the leaf sorts, next can be null here, because Append leaves it null when
                // Next is unset, so it is checked first.
                if (next != null && next.CurrThenBy != null)
                    if (Suc)
                        next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>( ref System.Collections.Generic.IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T> (ref Enum, null, out next, out Suc);
            }

            public override void Append<T>( ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc,out SortNode next, out bool Suc)
            {
                // With no Next node this is a successful no-op: Enum is left unchanged and next
                // stays null.
                Suc = true; next = null;
                if (Next != null)
                {
                    // Passes the shared parameter on and clears the accessor. The next node then
                    // builds its lambda directly on the parameter, for example d => d.WebsiteUrl.
                    Next.Provider.p = Provider.p;
                    Next.Provider.Accessor = null;
                    Next.Append<T> (ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Gives Next the caller's parameter p and delegates to it. Next's Asc overload reads
            /// the property directly from p, because the accessor is cleared.
            /// </summary>
            public override void Append<T>( System.Linq.Expressions.ParameterExpression p, System.Linq.Expressions.Expression cac, ref System.Collections.Generic.IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true; next = null;
                if (Next != null)
                {
                    Next.Provider.p = p;
                    Next.Provider.Accessor = null;
                    Next.Append<T> (ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Generates sql ORDER BY expression for the currently sorting node.
            /// </summary>
            /// <param name="cntx">Current request execution context, containing the custom data of the application</param>
            /// <param name="sqlexpr">Base collects the sql generating data</param>
            /// <param name="joins">Data for generating "join"s in the sql code</param>
            public override void ToSql (CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // Resets the join reference and path so the following nodes' ToSql calls qualify
                // columns with the Users table again. This node adds no ORDER BY text itself.
                joins.CurrentRef = null;
                sqlexpr.CurrentPath = "";
                sqlexpr.PathAppended = false;
            }

            /// <summary>
            /// Fills the options of current node and all nodes descending of the current node.
            /// </summary>
            protected override void loadOptions()
            {
            }

            #endregion

        }





    }

    #endregion
}
#pragma warning restore 1591
