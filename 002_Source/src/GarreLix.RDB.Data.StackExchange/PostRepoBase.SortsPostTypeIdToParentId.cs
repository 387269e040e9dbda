/*
 * Orders Post rows by one column per node (PostTypeId, LastEditorUserId, OwnerUserId or ParentId),
 * either through LINQ OrderBy/ThenBy calls on a sequence or as text appended to a SQL ORDER BY
 * clause. Each Append builds a lambda that reads the column from the element type, then uses
 * ThenBy if the sequence is already ordered and OrderBy if not, and returns the node itself as the
 * next node. UpdateQuery applies a node and then recurses into that node's CurrThenBy, so a chain
 * of nodes produces a sort on several keys. The lambda parameter is shared through Provider.p: the
 * overload that receives a parameter stores it there, and the other overloads reuse it and may
 * read the column through Provider.Accessor. loadOptions fills each node's follow-on list with the
 * other Posts column sorts and four reference sorts, and a node below the top of a chain also
 * takes one current-table sort from the node before it.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using System.Collections;


#endregion

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract partial class PostRepoBase : IJointSet
    {

        public partial class PostTypeIdSort : SortNode
        {
            /// <summary>
            /// Sorts by PostTypeId read from the expression cac, with p as the lambda parameter, so
            /// the column can come from a member nested inside T rather than from T itself. The
            /// built lambda only casts to Func&lt;T, byte&gt; when that member is typed byte; with
            /// any other type the as-cast gives null and Compile throws.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                // Suc is always true on return, because no path here reports a failure; next is
                // always this node, so a caller that follows next goes on with this node's own
                // CurrThenBy.
                Suc = true;
                next = this;
                // A non-null Asc overrides the node's own direction for this call only. For
                // example, Ascending true with Asc false sorts descending, and Asc null with
                // Ascending true sorts ascending. ToSql does not use Asc.
                var Asf = Asc == null ? Ascending : Asc.Value;


                // Storing p makes later Append calls without a parameter, on this or other nodes
                // sharing Provider, build their lambdas over the same parameter, so cac and the
                // lambda agree.
                Provider.p = p;
                // PropertyOrField throws if the type of cac has no PostTypeId member.
                Expression<Func<T, byte>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "PostTypeId"), p) as Expression<Func<T, byte>>;
                // The compiled delegate serves the in-memory branches, and the expression tree
                // serves the queryable branches so that a query provider can translate it.
                var q = lambda.Compile();
                // IOrderedQueryable is tested before IQueryable because every ordered queryable is
                // also a queryable; with the order reversed, ThenBy would never be reached and a
                // second key would replace the first.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    // An unordered queryable starts a new ordering here, so the next node to
                    // append sees an IOrderedQueryable and adds a secondary key.
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    // An in-memory sequence that is already ordered gets this column as a
                    // tie-breaker; any other sequence falls through to OrderBy, which starts the
                    // ordering on this column.
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);

            }


            /// <summary>
            /// Appends this column to the ORDER BY text, always in the node's own Ascending
            /// direction. When no path has been appended, the column is qualified with the mapped
            /// dbo schema and the quoted Posts table; otherwise sqlexpr.CurrentPath is used as its
            /// prefix.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A separator is needed only when an earlier key is already in the clause. With "A
                // ASC" already present, this appends ", " and then the column; with an empty
                // clause, nothing comes before the column.
                var comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // _elq and _erq are the identifier quote characters from rspecs. If they were "["
                // and "]", the column would read [PostTypeId] DESC when Ascending is false.
                if (!sqlexpr.PathAppended) 
                    sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "PostTypeId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "PostTypeId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));



            }

            /// <summary>
            /// Builds the sorts that may follow PostTypeId: every other Posts column plus the
            /// reference sorts. PostTypeIdSort is left out of its own list, so the same column
            /// cannot be chosen twice in a row.
            /// </summary>
            protected override void loadOptions()
            { 
                // The 4-argument constructors set nullable, wrapped, isbool and isnamed in that
                // order. IdSort and CreationDateSort are passed nullable false; most other columns
                // are passed nullable and wrapped true.
                var l1 = new List<SortNode> {new IdSort(false, false, false, false),
new LastEditorUserIdSort(true, true, false, false),
new OwnerUserIdSort(true, true, false, false),
new ParentIdSort(true, true, false, false),
new LastEditorDisplayNameSort(true, false, false, false),
new OwnerDisplayNameSort(true, false, false, false),
new TagsSort(true, false, false, false),
new TitleSort(true, false, false, false),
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
new ViewCountSort(true, true, false, false)};
                // These reference sorts use the 3-argument constructors; they are appended after
                // the plain columns, so they sit at the end of the options array.
                l1.AddRange(new SortNode[] {new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false),
new User_OwnerUserIdSort(true, false, false)});
                // A node that is not at the top of a chain passes that status on to every option
                // it offers.
                if (!IsTopChain)
                {
                    // Each option is a new instance, so setting IsTopChain here affects only this
                    // node's list.
                    foreach (var n in l1)
                        n.IsTopChain = false;
                    // With a previous node, the loop takes the first current-table sort from that
                    // node's options and adds that same instance, not a copy. The break limits the
                    // addition to one, even if several match.
                    if (PrevBy != null)
                        foreach (var p in PrevBy.ThenBys)
                            if (p is CurrTableSortBase)
                            {
                                l1.Add(p);
                                break;
                            }
                }
 
                // _thenBys becomes a fixed array, so options added to l1 after this point would
                // not be seen.
                _thenBys = l1.ToArray();
            }
        }

        /// <summary>
        /// Sorts Posts by the nullable integer LastEditorUserId. Its Append overloads, UpdateQuery
        /// and ToSql follow the same path as the other column sorts in this file.
        /// </summary>
        public class LastEditorUserIdSort : SortNode
        {
            /// <summary>
            /// The parameterless form is what CreateNode returns; it leaves the nullable, wrapped,
            /// bool and named flags at their defaults.
            /// </summary>
            public LastEditorUserIdSort() { }


            /// <summary>
            /// This 3-argument form leaves IsBool at its default value.
            /// </summary>
            public LastEditorUserIdSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;

            }


            /// <summary>
            /// Arguments map in order to IsNullable, IsNullWrapped, IsBool and IsItemNamed, which
            /// matches how loadOptions lists call it.
            /// </summary>
            public LastEditorUserIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;

            }

            /// <summary>
            /// Returns a new instance with default flags, not a copy of this node's flags or
            /// options.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new LastEditorUserIdSort();

            }

            #region SortOrder Method Overridess

            /// <summary>
            /// Name and Property both give the column name that the Append lambdas and ToSql use as
            /// literals.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "LastEditorUserId";
                }
            }

            public override string Property
            {
                get
                {
                    return "LastEditorUserId"; 
                }
            }

            /// <summary>
            /// This node never reports a next node through this property, and assignments to it are
            /// discarded; chaining goes through CurrThenBy instead.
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
            /// Applies this column and then walks the chain: because Append sets the next node to
            /// this node, the recursion continues with this node's CurrThenBy. It stops at a node
            /// without a CurrThenBy or when Suc comes back false.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                // This local hides the Next property, which always returns null, so the CurrThenBy
                // check below reads the node returned by Append.
                SortNode Next;


                Append(ref Enum, out Next, out Suc);
                if (Next.CurrThenBy != null)
                {

                    // A failed step stops the chain, so the later keys are not applied to a partly
                    // sorted sequence.
                    if (Suc)
                        Next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }

            /// <summary>
            /// Passing null for Asc keeps the node's own Ascending direction.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);

            }

            /// <summary>
            /// Sorts by LastEditorUserId using the parameter shared in Provider.p, or a new one
            /// named d when none is stored. The column is read from Provider.Accessor when one is
            /// set, and from the parameter otherwise.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                // Asc null falls back to Ascending; for example, Asc true sorts ascending even
                // when Ascending is false.
                var Asf = Asc == null ? Ascending : Asc.Value;

                // The column must be typed int?; otherwise the as-cast leaves lambda null and
                // Compile throws.
                Expression<Func<T, int?>> lambda;
                ParameterExpression d;
                // Reusing the stored parameter keeps this lambda consistent with an Accessor
                // expression that was built over it.
                if (Provider.p == null)
                    d = Expression.Parameter(typeof(T), "d");
                else
                    d = Provider.p;
                // With an Accessor, the lambda's parameter is still d while its body reads through
                // the Accessor, so the Accessor must be written over that same parameter.
                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(d, "LastEditorUserId"), d) as Expression<Func<T, int?>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "LastEditorUserId"), d) as Expression<Func<T, int?>>;


                // Only the in-memory branches use the compiled delegate; the queryable branches
                // keep the expression so that it can be translated.
                var q = lambda.Compile();

                // Ordered queryables must be tested first, since they also match IQueryable and
                // would otherwise have their earlier keys replaced by OrderBy.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                    
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);
            }

            /// <summary>
            /// Like the overload above, but it takes the parameter and the source expression
            /// explicitly and stores the parameter in Provider.p for later calls. The member named
            /// LastEditorUserId on cac must be typed int? for the cast to succeed.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                var Asf = Asc == null ? Ascending : Asc.Value;


                // Every Append without a parameter after this point reuses p, even on other nodes
                // that share this Provider.
                Provider.p = p;
                // cac must be an expression over p; a body that refers to a different parameter
                // makes the lambda fail when it is compiled.
                Expression<Func<T, int?>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "LastEditorUserId"), p) as Expression<Func<T, int?>>;
                var q = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);

            }


            /// <summary>
            /// Adds LastEditorUserId to ORDER BY in the node's stored direction, schema- and
            /// table-qualified unless a path is already set. For example, with "X DESC" already
            /// present, the text added starts with ", ".
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                var comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // PathAppended decides the qualifier: false uses the mapped dbo schema and the
                // quoted Posts table, and true uses CurrentPath.
                if (!sqlexpr.PathAppended) 
                    sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "LastEditorUserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "LastEditorUserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }
            #endregion
            /// <summary>
            /// Offers every Posts column except LastEditorUserId, plus the reference sorts, as
            /// possible next keys.
            /// </summary>
            protected override void loadOptions()
            {
                // PostTypeIdSort is passed nullable false here, the reverse of how
                // LastEditorUserIdSort is passed in the PostTypeId list.
                var l1 = new List<SortNode>{new IdSort(false, false, false, false),
new PostTypeIdSort(false, false, false, false),
new OwnerUserIdSort(true, true, false, false),
new ParentIdSort(true, true, false, false),
new LastEditorDisplayNameSort(true, false, false, false),
new OwnerDisplayNameSort(true, false, false, false),
new TagsSort(true, false, false, false),
new TitleSort(true, false, false, false),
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
new ViewCountSort(true, true, false, false)};
                l1.AddRange(new SortNode[] {new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false),
new User_OwnerUserIdSort(true, false, false)});

                // Below the top of the chain, options are marked as non-top and one current-table
                // sort is carried over from the previous node.
                if (!IsTopChain)
                {
                    foreach (var n in l1)
                        n.IsTopChain = false;
                    if (PrevBy != null)
                        foreach (var p in PrevBy.ThenBys)
                            if (p is CurrTableSortBase)
                            {
                                // The added node is the previous node's own instance, so its state
                                // is shared between the two lists.
                                l1.Add(p);
                                break;
                            }
                }

                // loadOptions has no return value; _thenBys is the only result it leaves behind.
                _thenBys = l1.ToArray();
            }

        }

        /// <summary>
        /// Sorts Posts by the nullable integer OwnerUserId. The structure matches
        /// LastEditorUserIdSort, with only the column name changed.
        /// </summary>
        public class OwnerUserIdSort : SortNode
        {
            /// <summary>
            /// CreateNode relies on this form; all flags keep their defaults.
            /// </summary>
            public OwnerUserIdSort() { }


            public OwnerUserIdSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;

            }


            /// <summary>
            /// Sets the four flags in argument order: nullable, wrapped, isbool, isnamed.
            /// </summary>
            public OwnerUserIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;

            }

            /// <summary>
            /// The new node does not receive this node's flags or its _thenBys.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new OwnerUserIdSort();

            }

            #region SortOrder Method Overridess

            public override string Name
            {
                get
                {
                    return "OwnerUserId";
                }
            }

            public override string Property
            {
                get
                {
                    return "OwnerUserId"; 
                }
            }

            /// <summary>
            /// Always null, and the setter ignores any value; UpdateQuery follows CurrThenBy.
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
            /// Sorts by OwnerUserId, then hands the sequence to this node's CurrThenBy while Suc
            /// stays true.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode Next;


                // Append always sets Next to this node, so the following check tests this node's
                // CurrThenBy.
                Append(ref Enum, out Next, out Suc);
                if (Next.CurrThenBy != null)
                {

                    if (Suc)
                        Next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);

            }

            /// <summary>
            /// Builds the OwnerUserId key over Provider.p, or over a fresh d parameter when none is
            /// stored, and through Provider.Accessor when one is set.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                var Asf = Asc == null ? Ascending : Asc.Value;

                // OwnerUserId must have the type int?, or the as-cast gives null and Compile
                // fails.
                Expression<Func<T, int?>> lambda;
                ParameterExpression d;
                if (Provider.p == null)
                    d = Expression.Parameter(typeof(T), "d");
                else
                    d = Provider.p;
                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(d, "OwnerUserId"), d) as Expression<Func<T, int?>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "OwnerUserId"), d) as Expression<Func<T, int?>>;


                var q = lambda.Compile();

                // The tests go from most to least specific, so an existing ordering is extended
                // rather than replaced.
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                    
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);
            }

            /// <summary>
            /// Explicit-parameter form: stores p in Provider.p and reads OwnerUserId from cac.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                var Asf = Asc == null ? Ascending : Asc.Value;


                Provider.p = p;
                // cac has to be built over p, since p is the lambda's only parameter.
                Expression<Func<T, int?>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "OwnerUserId"), p) as Expression<Func<T, int?>>;
                var q = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);

            }


            /// <summary>
            /// Emits the OwnerUserId ORDER BY item with a leading comma when the clause is not
            /// empty; the Asc override from Append has no effect here.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                var comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended) 
                    sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Posts" + rspecs._erq + "." + rspecs._elq + "OwnerUserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq + "OwnerUserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }
            #endregion
            /// <summary>
            /// Lists every Posts column sort except OwnerUserId, plus the reference sorts; a
            /// non-top node also inherits one current-table sort.
            /// </summary>
            protected override void loadOptions()
            {
                var l1 = new List<SortNode>{new IdSort(false, false, false, false),
new PostTypeIdSort(false, false, false, false),
new LastEditorUserIdSort(true, true, false, false),
new ParentIdSort(true, true, false, false),
new LastEditorDisplayNameSort(true, false, false, false),
new OwnerDisplayNameSort(true, false, false, false),
new TagsSort(true, false, false, false),
new TitleSort(true, false, false, false),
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
new ViewCountSort(true, true, false, false)};
                l1.AddRange(new SortNode[] {new UpperRefSort(true, false, false), new PostTypeRefSort(false, false, false), new User_LastEditorUserIdSort(true, false, false),
new User_OwnerUserIdSort(true, false, false)});

                // The carried-over node is added after the reference sorts, so it is the last
                // option in the array.
                if (!IsTopChain)
                {
                    foreach (var n in l1)
                        n.IsTopChain = false;
                    if (PrevBy != null)
                        foreach (var p in PrevBy.ThenBys)
                            if (p is CurrTableSortBase)
                            {
                                l1.Add(p);
                                break;
                            }
                }

                // Later nodes read the options from this array.
                _thenBys = l1.ToArray();
            }
        }

        public partial class ParentIdSort : SortNode
        {
            /// <summary>
            /// ParentIdSort sorts by the nullable integer ParentId, following the same Append and
            /// UpdateQuery path as the sorts above.
            /// </summary>
            public ParentIdSort() { }


            public ParentIdSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;

            }


            public ParentIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;

            }

            /// <summary>
            /// CreateNode gives a default ParentIdSort without this node's flags.
            /// </summary>
            public override SortNode CreateNode()
            {
                return new ParentIdSort();

            }

            #region SortOrder Method Overridess

            /// <summary>
            /// Both names are the ParentId column, which is used as a literal in the lambdas below.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "ParentId";
                }
            }

            public override string Property
            {
                get
                {
                    return "ParentId"; 
                }
            }

            /// <summary>
            /// Always reports no next node; chaining goes through CurrThenBy.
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
            /// Adds ParentId as a sort key, then recurses into CurrThenBy until a node has none or
            /// a step fails.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode Next;


                Append(ref Enum, out Next, out Suc);
                if (Next.CurrThenBy != null)
                {

                    if (Suc)
                        Next.CurrThenBy.UpdateQuery(ref Enum, out Suc);
                }
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append(ref Enum, null, out next, out Suc);

            }

            /// <summary>
            /// Sorts by ParentId, taking the parameter from Provider.p or creating d, and reading
            /// through Provider.Accessor if present.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                var Asf = Asc == null ? Ascending : Asc.Value;

                Expression<Func<T, int?>> lambda;
                ParameterExpression d;
                if (Provider.p == null)
                    d = Expression.Parameter(typeof(T), "d");
                else
                    d = Provider.p;
                // ParentId must be typed int?; otherwise the cast yields null and Compile throws.
                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(d, "ParentId"), d) as Expression<Func<T, int?>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "ParentId"), d) as Expression<Func<T, int?>>;


                var q = lambda.Compile();

                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                    
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);
            }

            /// <summary>
            /// Stores p in Provider.p for later calls and orders by ParentId read from cac; Suc is
            /// true and next is this node on every path.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                var Asf = Asc == null ? Ascending : Asc.Value;


                // After this assignment, any Append without a parameter on a node sharing this
                // Provider builds its lambda over p.
                Provider.p = p;
                // The lambda only casts to Func<T, int?> when cac exposes ParentId as int?.
                Expression<Func<T, int?>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "ParentId"), p) as Expression<Func<T, int?>>;
                var q = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                    else
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);

                }
                else if (Enum is IQueryable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                }
                else if (Enum is IOrderedEnumerable<T>)
                {
                    if (Asf)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(q);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(q);

                }
                else
                if (Asf)
                    Enum = Enum.OrderBy(q);
                else
                    Enum = Enum.OrderByDescending(q);

            }
            #endregion


        }
    }
}
