/*
 * Orders and filters sequences of User records for two primary sort columns, Views and WebsiteUrl,
 * and defines the sort nodes for Id, CreationDate and DisplayName that those orderings chain onto.
 * Each GenQuery first sorts the provider's Source by its column. It then applies the selected
 * then-by chain from Sorter, appends tie-break orderings for its key columns, and finally narrows
 * the result with a paging predicate built from the last item seen, combined with the provider's
 * current filter. Each sort node appends its own OrderBy or ThenBy to a sequence, renders an ORDER
 * BY term for SQL, and lists which nodes may follow it.
 */
namespace GarreLix.RDB.Data.StackExchange { using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    using GarreLix;

    public abstract partial class UserRepoBase : IJointSet {

        public partial class QueryFromViews : QueryProvider {


            /// <summary>
            /// Returns Source ordered by Views, then by the selected then-by chain and any unused
            /// key columns, and filtered to the rows after lastItem under the current filter. On
            /// any failed step, suc is false and null is returned, so callers must check suc before
            /// using the result. The result is still an IQueryable when Source was one, so ordering
            /// and filtering stay translatable by the underlying provider.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc) { Func<User, bool> pred0 = null;

                IEnumerable<User> Source0;
                // Queryable and in-memory sources are split so a queryable source gets
                // expression-based OrderBy; the result is typed as IEnumerable but keeps its
                // runtime queryable type for the later checks on Source0.
                if (Sorter.Ascending)
                    if (Source is IQueryable<User>)
                        Source0 = (IEnumerable<User>)((IQueryable<User>)(Source)).OrderBy(d => d.Views);
                    else
                        Source0 = (IEnumerable<User>)((Source).OrderBy(d => d.Views));
                else
                    if (Source is IQueryable<User>)
                        Source0 = (IEnumerable<User>)((IQueryable<User>)(Source)).OrderByDescending(d => d.Views);
                    else
                        Source0 = (IEnumerable<User>)((Source).OrderByDescending(d => d.Views));

                suc = true;
                var currthenby = Sorter.CurrThenBy;
                if (currthenby != null) {
                    // The selected then-by node adds its ordering and recurses into its own
                    // selected successor; a failure anywhere in that chain aborts the whole query.
                    currthenby.Node.UpdateQuery<User>(ref Source0, out suc); if (!suc) return null; }

                // Appends orderings for the key columns (for example Id) as tie-breakers, so rows
                // with equal Views get a stable order and the paging predicate from lastItem can
                // pick up exactly where the previous page stopped.
                if (_keys != null && _keys.Length > 0) {
                    var ordpath = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var bpath = Sorter.ForwardPath;

                    foreach (var n in ordpath) {
                        if (n.IsEntityAccess)
                            continue;
                        var par = n.PrevBy;
                        // Keys reached through an entity-access parent are skipped, as are keys
                        // whose name already appears on Sorter.ForwardPath, because that column is
                        // already in the ordering and appending it again would add nothing.
                        if (par == null || !par.IsEntityAccess) {
                            bool found = false;
                            foreach (var item in bpath) {
                                if (item.Name == n.Name) {
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                                continue;
                            // The tie-break follows the main sort direction: the node gets
                            // Sorter.CurrDir and is appended with Sorter.Ascending rather than its
                            // own default.
                            n.CurrDir = Sorter.CurrDir;
                            SortNode __;
                            n.Node.Append<User>(ref Source0, Sorter.Ascending, out __, out suc); if (!suc) return null;
                        }
                    }
                }


                Expression<Func<User, bool>> currpred = null;
                Func<User, bool> comppred = null;
                ParameterExpression para;
                // When a current filter exists, its lambda parameter is reused so the paging
                // predicate body can be combined with the filter body under one parameter;
                // otherwise a parameter named d is created once and kept in curr_lambda_para for
                // later calls.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");

                    para = curr_lambda_para;
                }

                // Yields both an expression predicate and its compiled delegate for rows after
                // lastItem over the key columns; with no lastItem both stay null and only the
                // filter applies.
                GenSeqPredicates(cntx, lastItem, _keys, para,
                                 out currpred, out pred0, out suc);
                if (!suc) return null;
                // Four cases: no filter and no paging predicate leaves the sequence unfiltered;
                // paging only uses pred0; filter only uses _currFilter and _currFilter0; both are
                // joined with AndAlso in expression form and with && in comppred for in-memory
                // use.
                if (_currFilter != null) {
                    if (currpred != null) {
                        currpred = Expression.Lambda<Func<User, bool>>(
                            Expression.AndAlso(currpred.Body, _currFilter.Body), para);
                        comppred = d => pred0(d) && _currFilter0(d);
                    } else
                    {
                        currpred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                // The expression predicate goes to queryable sources; in-memory sources get the
                // compiled form, where comppred takes precedence when both predicates were
                // combined.
                if (currpred != null)
                    if (Source0 is IQueryable<User>)
                        Source0 = ((IQueryable<User>)Source0).Where(currpred);
                    else
                        Source0 = Source0.Where(comppred ?? pred0);



                return Source0;

            }


        }

        /// <summary>
        /// Provider that orders User rows by WebsiteUrl, with the given key columns used as
        /// tie-breakers and as the basis of the paging predicate.
        /// </summary>
        public class QueryFromWebsiteUrl : QueryProvider {

            public QueryFromWebsiteUrl(string[] keys) {
                _keys = keys; }

            /// <summary>
            /// The copy shares the same keys array and parameter expression p, so a parameter
            /// already bound on the original stays consistent in the copy.
            /// </summary>
            public override QueryGenerator CreateCopy() {
                return new QueryFromWebsiteUrl(_keys) { p = this.p, _keys = this._keys };
            }

            /// <summary>
            /// Same pipeline as the Views provider: primary sort, selected then-by chain, key
            /// tie-breaks, then paging and filter predicates; only the primary column differs.
            /// </summary>
            public override IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc) { Func<User, bool> pred0 = null;

                IEnumerable<User> Source0;
                // A null WebsiteUrl is a valid sort value here; the key tie-breaks below give such
                // rows their order.
                if (Sorter.Ascending)
                    if (Source is IQueryable<User>)
                        Source0 = (IEnumerable<User>)((IQueryable<User>)(Source)).OrderBy(d => d.WebsiteUrl);
                    else
                        Source0 = (IEnumerable<User>)((Source).OrderBy(d => d.WebsiteUrl));
                else
                    if (Source is IQueryable<User>)
                        Source0 = (IEnumerable<User>)((IQueryable<User>)(Source)).OrderByDescending(d => d.WebsiteUrl);
                    else
                        Source0 = (IEnumerable<User>)((Source).OrderByDescending(d => d.WebsiteUrl));

                suc = true;
                var currthenby = Sorter.CurrThenBy;
                if (currthenby != null) {
                    currthenby.Node.UpdateQuery<User>(ref Source0, out suc); if (!suc) return null; }

                // With keys { "Id" }, an Id then-by not already on the forward path is appended,
                // so equal URLs are ordered by Id.
                if (_keys != null && _keys.Length > 0) {
                    var ordpath = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    var bpath = Sorter.ForwardPath;

                    foreach (var n in ordpath) {
                        if (n.IsEntityAccess)
                            continue;
                        var par = n.PrevBy;
                        if (par == null || !par.IsEntityAccess) {
                            bool found = false;
                            foreach (var item in bpath) {
                                if (item.Name == n.Name) {
                                    found = true;
                                    break;
                                }
                            }
                            if (found)
                                continue;
                            n.CurrDir = Sorter.CurrDir;
                            SortNode __;
                            n.Node.Append<User>(ref Source0, Sorter.Ascending, out __, out suc); if (!suc) return null;
                        }
                    }
                }


                Expression<Func<User, bool>> currpred = null;
                Func<User, bool> comppred = null;
                ParameterExpression para;
                // Parameter reuse matters for the AndAlso below; bodies built on different
                // parameter objects could not be merged into one lambda.
                if (_currFilter != null)
                    para = _currFilter.Parameters[0];
                else {
                    if (curr_lambda_para == null)
                        curr_lambda_para = Expression.Parameter(typeof(User), "d");

                    para = curr_lambda_para;
                }

                GenSeqPredicates(cntx, lastItem, _keys, para,
                                 out currpred, out pred0, out suc);
                if (!suc) return null;
                // The combined filter keeps the paging condition first, so rows before lastItem
                // are excluded before the filter test runs in memory.
                if (_currFilter != null) {
                    if (currpred != null) {
                        currpred = Expression.Lambda<Func<User, bool>>(
                            Expression.AndAlso(currpred.Body, _currFilter.Body), para);
                        comppred = d => pred0(d) && _currFilter0(d);
                    } else
                    {
                        currpred = _currFilter;
                        pred0 = _currFilter0;
                    }

                }
                if (currpred != null)
                    if (Source0 is IQueryable<User>)
                        Source0 = ((IQueryable<User>)Source0).Where(currpred);
                    else
                        Source0 = Source0.Where(comppred ?? pred0);



                return Source0;

            }


        }

        #region SortNodeClasses

        /// <summary>
        /// Sort node for the integer Id column of User. It adds the Id ordering to a sequence,
        /// writes the Id ORDER BY term for SQL, and offers every other User column as a possible
        /// then-by.
        /// </summary>
        public class IdSort : SortNode {

            public IdSort() { }
            public IdSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }



            public override SortNode CreateNode() {
                return new IdSort(); }


            public override string Name { get { return "Id"; } }
            public override string Property { get { return "Id"; } }

            /// <summary>
            /// This node has no fixed successor; what follows it comes from the selected then-by
            /// instead, and assignments to Next are ignored.
            /// </summary>
            public override SortNode Next { get { return null; } set {} }

            /// <summary>
            /// Applies this node's ordering in its default direction and then, while each step
            /// succeeds, the selected then-by chain, so a chain such as Reputation then Id desc is
            /// applied in that order.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (next.CurrThenBy != null)
                    if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
                Append(ref Enum, null, out next, out Suc); }

            /// <summary>
            /// Picks the direction from Asc when given, else from the node's own Ascending. The key
            /// lambda reads Id either straight from the element or through Provider.Accessor when
            /// the sort reaches the column via a navigation path; both forms keep the same
            /// parameter.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) { Suc = true;

                next = this;

                bool asc = Asc.HasValue ? Asc.Value : Ascending;

               
                // Reuses the provider's bound parameter when present so the Accessor expression,
                // which is built on that parameter, stays valid inside the lambda.
                var ex0 = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

                var l = Provider.Accessor == null
                            ? Expression.Lambda(Expression.PropertyOrField(ex0, "Id"), ex0) as Expression<Func<T, int>>
                            : Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), ex0) as Expression<Func<T, int>>;

                var lc = l.Compile();
                // An already ordered sequence gets ThenBy so earlier sort keys keep priority; an
                // unordered one gets OrderBy. Queryable checks come first so expression trees are
                // kept for translatable sources, and the compiled delegate is used only for
                // in-memory sequences.
                if (Enum as IOrderedQueryable<T> != null)
                    if (asc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(l);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(l);
                else
                    if (Enum as IQueryable<T> != null)
                        if (asc)
                            Enum = (Enum as IQueryable<T>).OrderBy(l);
                        else
                            Enum = (Enum as IQueryable<T>).OrderByDescending(l);
                    else
                        if (Enum as IOrderedEnumerable<T> != null)
                            if (asc)
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lc);
                            else
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lc);
                        else
                            if (asc)
                                Enum = Enum.OrderBy(lc);
                            else
                                Enum = Enum.OrderByDescending(lc);
            }

            /// <summary>
            /// Variant for a caller that supplies both the lambda parameter p and the expression
            /// cac reaching the entity; p is stored on the provider so later lambdas built through
            /// Provider.p use the same parameter.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) { Suc = true;

                next = this;

                bool asc = Asc.HasValue ? Asc.Value : Ascending;

                Provider.p = p;

                var l = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, int>>;

                var lc = l.Compile();

                if (Enum as IOrderedQueryable<T> != null)
                    if (asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(l);
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(l);
                else
                    if (Enum as IQueryable<T> != null)
                        if (asc) Enum = (Enum as IQueryable<T>).OrderBy(l);
                        else Enum = (Enum as IQueryable<T>).OrderByDescending(l);
                    else
                        if (Enum as IOrderedEnumerable<T> != null)
                            if (asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lc);
                            else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lc);
                        else
                            if (asc) Enum = Enum.OrderBy(lc);
                            else Enum = Enum.OrderByDescending(lc);
            }

            /// <summary>
            /// Appends one ORDER BY term for Id. A separator ", " is added only when OrderExpr
            /// already holds a term, so the first term has no leading comma. Without a path prefix
            /// the column is qualified by the mapped dbo schema and the quoted Users table;
            /// otherwise by sqlexpr.CurrentPath. With Ascending false the term ends in " DESC".
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {

                var sp = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(sp + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "Id" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(sp + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));

            }



            /// <summary>
            /// Builds the list of nodes that may follow Id: one node per other User column, each
            /// created with its nullable and wrapped flags.
            /// </summary>
            protected override void loadOptions() {
                var thl = new List<SortNode>(new SortNode[] { 
				new CreationDateSort (false,false, false,false),
new DisplayNameSort (false,false, false,false),
new DownVotesSort (false,false, false,false),
new UpVotesSort (false,false, false,false),
new AgeSort (true,true, false,false),
new LastAccessDateSort (true,true, false,false),
new LocationSort (true,false, false,false),
new ReputationSort (true,true, false,false),
new ViewsSort (true,true, false,false),
new WebsiteUrlSort (true,false, false,false)
                });



                // In a chain not at the top, each candidate is marked as such too, and the first
                // CurrTableSortBase among the parent's then-bys is appended as one more option.
                if (!IsTopChain) {
                    foreach (var ch in thl)
                        ch.IsTopChain = false;

                    if (this.PrevBy != null)
                        foreach (var ch in this.PrevBy.ThenBys)
                            if (ch is CurrTableSortBase) {
                                thl.Add(ch);
                                break;
                            }
                }
                _thenBys = thl.ToArray();
            }

        }



        /// <summary>
        /// Sort node for the CreationDate column; it works like IdSort but with a DateTime key and
        /// Id listed among its then-by options.
        /// </summary>
        public class CreationDateSort : SortNode {

            public CreationDateSort() { }
            public CreationDateSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public CreationDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }



            public override SortNode CreateNode() {
                return new CreationDateSort(); }


            public override string Name { get { return "CreationDate"; } }
            public override string Property { get { return "CreationDate"; } }

            public override SortNode Next { get { return null; } set {} }

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (next.CurrThenBy != null)
                    if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
                Append(ref Enum, null, out next, out Suc); }

            /// <summary>
            /// The DateTime key lambda follows the same parameter and Accessor rules as the Id
            /// node.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) { Suc = true;

                next = this;

                bool asc = Asc.HasValue ? Asc.Value : Ascending;

               
                var ex0 = Provider.p == null ? Expression.Parameter(typeof(T), "d") : Provider.p;

                var l = Provider.Accessor == null
                            ? Expression.Lambda(Expression.PropertyOrField(ex0, "CreationDate"), ex0) as Expression<Func<T, DateTime>>
                            : Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CreationDate"), ex0) as Expression<Func<T, DateTime>>;

                var lc = l.Compile();
                if (Enum as IOrderedQueryable<T> != null)
                    if (asc)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(l);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(l);
                else
                    if (Enum as IQueryable<T> != null)
                        if (asc)
                            Enum = (Enum as IQueryable<T>).OrderBy(l);
                        else
                            Enum = (Enum as IQueryable<T>).OrderByDescending(l);
                    else
                        if (Enum as IOrderedEnumerable<T> != null)
                            if (asc)
                                Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lc);
                            else
                                Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lc);
                        else
                            if (asc)
                                Enum = Enum.OrderBy(lc);
                            else
                                Enum = Enum.OrderByDescending(lc);
            }

            /// <summary>
            /// As in the Id node, p is stored on the provider before the lambda is built on it.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc) { Suc = true;

                next = this;

                bool asc = Asc.HasValue ? Asc.Value : Ascending;

                Provider.p = p;

                var l = Expression.Lambda(Expression.PropertyOrField(cac, "CreationDate"), p) as Expression<Func<T, DateTime>>;

                var lc = l.Compile();

                if (Enum as IOrderedQueryable<T> != null)
                    if (asc) Enum = (Enum as IOrderedQueryable<T>).ThenBy(l);
                    else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(l);
                else
                    if (Enum as IQueryable<T> != null)
                        if (asc) Enum = (Enum as IQueryable<T>).OrderBy(l);
                        else Enum = (Enum as IQueryable<T>).OrderByDescending(l);
                    else
                        if (Enum as IOrderedEnumerable<T> != null)
                            if (asc) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lc);
                            else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lc);
                        else
                            if (asc) Enum = Enum.OrderBy(lc);
                            else Enum = Enum.OrderByDescending(lc);
            }

            /// <summary>
            /// Same ORDER BY layout as the Id node, naming the CreationDate column.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins) {

                var sp = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(sp + rspecs.mapSchema("dbo") + rspecs._elq + "Users" + rspecs._erq + "." + rspecs._elq + "CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(sp + sqlexpr.CurrentPath + rspecs._elq + "CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));

            }



            /// <summary>
            /// Id appears as the first then-by option here, giving equal creation dates a defined
            /// order.
            /// </summary>
            protected override void loadOptions() {
                var thl = new List<SortNode>(new SortNode[] { 
				new IdSort (false,false, false,false),
new DisplayNameSort (false,false, false,false),
new DownVotesSort (false,false, false,false),
new UpVotesSort (false,false, false,false),
new AgeSort (true,true, false,false),
new LastAccessDateSort (true,true, false,false),
new LocationSort (true,false, false,false),
new ReputationSort (true,true, false,false),
new ViewsSort (true,true, false,false),
new WebsiteUrlSort (true,false, false,false)
                });



                if (!IsTopChain) {
                    foreach (var ch in thl)
                        ch.IsTopChain = false;

                    if (this.PrevBy != null)
                        foreach (var ch in this.PrevBy.ThenBys)
                            if (ch is CurrTableSortBase) {
                                thl.Add(ch);
                                break;
                            }
                }
                _thenBys = thl.ToArray();
            }

        }



        public partial class DisplayNameSort : SortNode {

            /// <summary>
            /// The three-argument constructor leaves IsBool at its default; the four-argument one
            /// sets every flag.
            /// </summary>
            public DisplayNameSort() { }
            public DisplayNameSort(bool nullable, bool wrapped, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsItemNamed = isnamed; }
            public DisplayNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed) { IsNullable = nullable; IsNullWrapped = wrapped; IsBool = isbool; IsItemNamed = isnamed; }



            public override SortNode CreateNode() {
                return new DisplayNameSort(); }


            public override string Name { get { return "DisplayName"; } }
            public override string Property { get { return "DisplayName"; } }

            public override SortNode Next { get { return null; } set {} }

            /// <summary>
            /// Applies the DisplayName ordering and then the selected then-by chain, stopping at
            /// the first failure.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc) {
                SortNode next;
                this.Append(ref Enum, out next, out Suc);
                if (next.CurrThenBy != null)
                    if (Suc) next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) {
                Append(ref Enum, null, out next, out Suc); }
        }



        #endregion SortNodeClasses


    }
}
