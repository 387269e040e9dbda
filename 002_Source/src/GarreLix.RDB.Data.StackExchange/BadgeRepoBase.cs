/*
 * Defines the abstract data-access contract for Badge entities together with the machinery that
 * turns a token-based sort and filter request into LINQ queries or SQL text. _buildSorter parses
 * order tokens into a chain of SortToken objects, each pairing a QueryProvider subclass, which
 * builds the ordered and filtered enumeration in GenQuery or the ORDER BY and WHERE text in
 * RepoSqlQuery, with a SortNode subclass that contributes one Badge column or the UserRef hop.
 * Parsed filters become compiled predicates cached in static dictionaries shared by all providers,
 * optionally ANDed with a static built-in filter.
 */
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Linq.Expressions;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Concrete repositories implement the abstract members. The nested providers reach a concrete
    /// repository only through CallContext.CurrentDBContext, and only when a badge's UserRef must
    /// be loaded while a continuation expression is built.
    /// </summary>
    public abstract class BadgeRepoBase : IJointSet
    {

        public abstract string NextJoin(string membname, string psetid);

        public abstract bool RepoDoesExist(CallContext cntx);

        public abstract BadgeUpdateResult RepoAddOrUpdate(CallContext cntx, Badge entity);

        public abstract Badge RepoLookupByKey(CallContext cntx, int _Id);

        public abstract Badge RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        public abstract List<Badge> RepoLookupByNature(CallContext cntx, int _UserId, DateTime _Date, string _Name);

        /// <summary>
        /// GetEntityProperty calls this when a continuation expression must read through a badge's
        /// UserRef and the user is not yet attached to the entity.
        /// </summary>
        public abstract User LoadUpperUserRef(CallContext cntx, Badge entity);

        public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

        public abstract IEnumerable<Badge> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);

        public abstract IEnumerable<Badge> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);

        public abstract long RepoConstraintQueryCount(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr);

        public abstract ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, BadgeSetConstraints[] cnstSets, SortToken queryptr);

        public abstract IEnumerable<Badge> RepoConstraintQuery(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        public abstract IEnumerable<Badge> RepoConstraintQueryAll(CallContext cntx, BadgeSetConstraints constraints, SortToken queryptr, int? maxcount = null);

        public abstract BadgePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Badge prevlast, int? maxblocks = null);

        public abstract IEnumerable<Badge> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Badge prevlast);

        public StackExchangeRepoBase RDBContext
        {
            get;
            set;
        }

        #region QueryProviders

        /// <summary>
        /// Both set identifiers are fixed to the Badge set, so every provider derived from this
        /// class reports Badge as its own set and its parent set unless it overrides them, as
        /// QueryFromUserRef does.
        /// </summary>
        public abstract class QueryProviderBase : QueryGenerator
        {
            public override string SetTypeID
            {
                get { return "BadgeSetDS"; }
            }

            public override string ParentSetTypeID
            {
                get { return "BadgeSetDS"; }
            }

            protected QueryProviderBase()
            {
            }
        }

        /// <summary>
        /// Provider for a token that refers back to the current table. CreateParser returns null,
        /// so this provider has no filter parser. Property lookups are answered by forwarding to
        /// the provider of the next token in the chain.
        /// </summary>
        public class CurrentTableQueryProvider : QueryGenerator
        {
            private SortToken[] _keys;

            public override string SetTypeID
            {
                get { return "BadgeSetDS"; }
            }

            public override string ParentSetTypeID
            {
                get { return "BadgeSetDS"; }
            }

            public override IExpressionNode CreateParser()
            {
                return null;
            }

            public CurrentTableQueryProvider(SortToken[] keys) { _keys = keys; }

            /// <summary>
            /// The copy holds the same keys array reference, not a cloned array.
            /// </summary>
            public override QueryGenerator CreateCopy()
            {
                return new CurrentTableQueryProvider(_keys) { p = p };
            }

            /// <summary>
            /// A bare member name contributes an empty, successful fragment and counts one step, so
            /// the current table adds no text to the path being built.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                suc = true;
                expr = true;
                steps++;
                return "";
            }

            /// <summary>
            /// Adds one step for this hop, then hands the same ref counters to the provider of
            /// Node.CurrThenBy. After the call, steps holds the number of links the lookup passed
            /// through.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
            }

            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
            }
        }

        /// <summary>
        /// Common base of the per-column providers. It holds the source enumeration, the key names,
        /// the current filter in expression and compiled form, and static caches shared by all
        /// subclasses. A filter takes effect only after InitQuery has run. Until then _currFilter
        /// is null, and GenQuery applies only the sort and the continuation predicate.
        /// </summary>
        public abstract class QueryProvider : QueryProviderBase
        {

            public QueryProvider()
            {
            }

            /// <summary>
            /// The sequence GenQuery orders and filters. When it is an IQueryable, predicates are
            /// kept as expression trees so a LINQ provider can translate them; otherwise the
            /// compiled delegates are used.
            /// </summary>
            public IEnumerable<Badge> Source { get; set; }

            /// <summary>
            /// _keys are the names of tie-break columns, and they also feed the continuation
            /// predicate. _skeys is the SortToken form that QueryFromUserRef uses. RepoSqlQuery
            /// fills _keys from the names in _skeys the first time it runs with only _skeys set.
            /// </summary>
            protected string[] _keys;
            protected SortToken[] _skeys;

            /// <summary>
            /// Created lazily when no current filter supplies a parameter. Later calls on the same
            /// instance then reuse one parameter object, which keeps SeqFilters entries built
            /// against it valid for reuse.
            /// </summary>
            protected ParameterExpression curr_lambda_para;

            /// <summary>
            /// Dictionary keys cannot be null, so InitQuery uses this single static node as the
            /// Predicates key for a null filter. Every null-filter call therefore hits the same
            /// cache entry.
            /// </summary>
            private static IExpressionNode _nullExprKey = new BadgeFilter();

            /// <summary>
            /// Each entry is an ArrayList with three positional slots: expression filter,
            /// FilterExprCode text, compiled delegate. InitQuery writes and reads these slots by
            /// index, so their order must stay in step. The dictionary is static and is shared by
            /// every QueryProvider subclass.
            /// </summary>
            protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
            /// <summary>
            /// The key is "&lt;lastItem.Id&gt;_(&lt;sequence filter text&gt;)". Each entry has four
            /// slots: expression, delegate, the ParameterExpression it was built against, and the
            /// parsed node. Each distinct key adds one entry.
            /// </summary>
            protected static Dictionary<String, ArrayList> SeqFilters = new Dictionary<String, ArrayList>();

            /// <summary>
            /// InitQuery assigns the same node to LocalFilterExpr and CurrFilterExpr. RepoSqlQuery
            /// reads CurrFilterExpr to emit the SQL filter.
            /// </summary>
            protected IExpressionNode LocalFilterExpr;
            public IExpressionNode CurrFilterExpr;
            public IExpressionNode BuildinFilterExpr;

            /// <summary>
            /// Text that the filter node's Output writes during InitQuery. On a cache hit it is
            /// restored from the cached entry, and NextFilters returns it to the caller as
            /// CurrentExpr.
            /// </summary>
            public string FilterExprCode = "";

            /// <summary>
            /// The effective filter as an expression and as a delegate. The suffix-0 field is used
            /// when the source is an in-memory sequence rather than an IQueryable.
            /// </summary>
            protected Expression<Func<Badge, bool>> _currFilter;
            protected Func<Badge, bool> _currFilter0;
            /// <summary>
            /// The built-in filter set by InitGlobalFilter is static, so it applies to all
            /// providers at once. When it exists, InitQuery reuses its lambda parameter, so its
            /// body can be joined to a local filter body without rebinding the parameter.
            /// </summary>
            protected static Expression<Func<Badge, bool>> BuildinFilter = null;
            protected static Func<Badge, bool> BuildinFilter0 = null;

            public bool IsMainList
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Returns a fresh BadgeFilter root on every call. Callers treat a ParseBlock call that
            /// returns this same root object as a complete parse.
            /// </summary>
            public override IExpressionNode CreateParser()
            {
                return new BadgeFilter();
            }

            /// <summary>
            /// Returns the ordered, filtered sequence for this provider's leading column. It
            /// returns null with suc false when a sort step or the continuation predicate fails.
            /// </summary>
            public abstract IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc);

            /// <summary>
            /// Builds the predicate that selects items following lastItem in the current ordering.
            /// With no lastItem it returns null, with both predicate outputs null and suc true.
            /// Otherwise the text from GetSeqFilterExpression is parsed, bound to lastItem as a
            /// constant and compiled, and the result is cached in SeqFilters. A cached entry is
            /// reused only if it was built against the same parameter d, because bodies on
            /// different parameter objects cannot be joined with AndAlso.
            /// </summary>
            protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, Badge lastItem, string[] Keys, ParameterExpression d, out Expression<Func<Badge, bool>> pred, out Func<Badge, bool> pred0, out bool suc)
            {
                suc = true;
                pred = null;
                pred0 = null;
                IExpressionNode nd = null;
                if (lastItem != null)
                {
                    String seqfilterexpr = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
                    if (!suc) return null;

                    // For a lastItem with Id 42 and sequence text T, the key is "42_(T)". The same
                    // text at another item therefore gets its own entry.
                    String seqkey = lastItem.Id + "_(" + seqfilterexpr + ")";
                    ArrayList Result = null;
                    // The entry is rebuilt on a cache miss, or when the cached entry's slot 2
                    // holds a different parameter object than d.
                    if (!SeqFilters.TryGetValue(seqkey, out Result) || (Result[2] as ParameterExpression) != d)
                    {
                        IExpressionNode pexpr = CreateParser();
                        IExpressionNode _pexpr = ParseBlock(pexpr, seqfilterexpr);
                        // Any other ParseBlock result, including null, sets suc false and leaves
                        // all outputs null. RepoSqlQuery and GenQuery then return null.
                        if (_pexpr != null && pexpr == _pexpr)
                        {
                            // lastItem is wrapped as a constant expression and passed to Output
                            // together with parameter d to produce the predicate body.
                            ConstantExpression ce0 = Expression.Constant(lastItem);
                            string FilterExprCode0;
                            Expression e = _pexpr.Output(d, ce0, false, out FilterExprCode0);
                            pred = Expression.Lambda<Func<Badge, bool>>(e, d);

                            pred0 = pred.Compile();
                            // A cache miss adds a new four-slot entry. A parameter mismatch
                            // overwrites the existing slots in place, so each key keeps only the
                            // version built for the latest parameter.
                            if (Result == null)
                            {
                                Result = new ArrayList();
                                Result.Add(pred);
                                Result.Add(pred0);
                                Result.Add(d);
                                Result.Add(pexpr);
                                SeqFilters.Add(seqkey, Result);
                            }
                            else
                            {
                                Result[0] = pred;
                                Result[1] = pred0;
                                Result[2] = d;
                                Result[3] = pexpr;
                            }
                            nd = pexpr;
                        }
                        else
                            suc = false;

                    }
                    else
                    {
                        // On a cache hit the stored forms are returned unchanged; slot 2 is
                        // already known to equal d.
                        pred = Result[0] as Expression<Func<Badge, bool>>;
                        pred0 = Result[1] as Func<Badge, bool>;
                        nd = Result[3] as IExpressionNode;
                    }

                    return nd;
                }
                else
                    return nd;
            }

            /// <summary>
            /// Produces the text for one Badge member as it should appear in a continuation
            /// expression. Id, UserId and Name return a member path such as "lastItem.Id", with the
            /// provider's Path inserted after the dot, and leave expr true. Any unknown name sets
            /// suc false and returns an empty string. term is set true for every known member.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                Badge _item = GetItem(item, false);
                switch (Name)
                {
                    case "Id":
                        term = true;
                        return "lastItem." + Path + "Id";
                    case "UserId":
                        term = true;
                        return "lastItem." + Path + "UserId";
                    case "Date":
                        expr = false;
                        term = true;
                        // Date is emitted as the item's own value rather than a path: formatted
                        // invariantly as yyyy-MM-dd HH:mm:ss.fff with " Utc" appended. Setting
                        // expr false marks the result as a literal.
                        return _item.Date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
                    case "Name":
                        term = true;
                        return "lastItem." + Path + "Name";
                    default:
                        suc = false;
                        return "";
                }
            }

            /// <summary>
            /// Delegates with Prefix true, so a top-level lookup gets the "lastItem." head.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
            }

            /// <summary>
            /// Prefix decides whether the "lastItem." head is added. Nested lookups through UserRef
            /// pass false, so the head appears once, at the outermost level.
            /// </summary>
            public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
            {
                expr = true;
                suc = true;
                // When the previous token was an entity hop, only the last segment of Path is read
                // from item. Otherwise the whole Path is followed (see GetItem).
                Badge _item = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
                switch (Node.Name)
                {
                    case "Id":
                        term = true;
                        return (Prefix ? "lastItem." : "") + Path + "Id";
                    case "UserId":
                        term = true;
                        return (Prefix ? "lastItem." : "") + Path + "UserId";
                    case "Date":
                        expr = false;
                        term = true;
                        return _item.Date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
                    case "Name":
                        term = true;
                        return (Prefix ? "lastItem." : "") + Path + "Name";
                    // Without a following token there is nothing to read through the reference, so
                    // the lookup fails. Otherwise the next provider's Path is extended by
                    // "UserRef." and one step is counted.
                    case "UserRef":
                        if (Node.CurrThenBy == null)
                        {
                            suc = false;
                            return null;
                        }
                        steps++;
                        Node.CurrThenBy.Provider.Path = Path + "UserRef.";
                        // The referenced user is loaded through a repository created from the
                        // context only when it is missing. With a null context nothing is loaded.
                        if (cntx != null && _item.UserRef == null)
                        {
                            BadgeRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateBadgeRepo();
                            _item.UserRef = repo.LoadUpperUserRef(cntx, _item);
                        }
                        string refprop = Node.CurrThenBy.Provider.GetEntityProperty(cntx, _item, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                        if (!suc)
                            return null;
                        // A path result receives the "lastItem." head only if this call was
                        // prefixed. If the inner provider returns "UserRef.Id" with expr true, the
                        // result is "lastItem.UserRef.Id"; a literal (expr false) comes back bare.
                        return Prefix && expr ? "lastItem." + refprop : refprop;
                    default:
                        suc = false;
                        return "";
                }
            }

            /// <summary>
            /// Resolves the Badge that Path points at by reflection. A blank Path returns item
            /// itself cast to Badge.
            /// </summary>
            protected Badge GetItem(object item, bool last)
            {
                if (Path.Trim() == "")
                    return item as Badge;
                // Path ends with a dot, so "UserRef." becomes ["UserRef"] and "A.B." becomes ["A",
                // "B"].
                string[] props = Path.TrimEnd('.').Split('.');
                object obj = item;
                // With last true, only the final segment is read, directly from item. For "A.B."
                // that is item.B. This is for callers whose item already sits one step down the
                // chain.
                if (last)
                {
                    PropertyInfo pi = obj.GetType().GetProperty(props[props.Length - 1]);
                    obj = pi.GetValue(obj, null);
                }
                else
                {
                    foreach (string prop in props)
                    {
                        PropertyInfo pi = obj.GetType().GetProperty(prop);
                        obj = pi.GetValue(obj, null);
                    }
                }
                return obj as Badge;
            }

            /// <summary>
            /// Overload that reuses any cached predicate for the node.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr)
            {
                InitQuery(pexpr, false);
            }

            /// <summary>
            /// Installs pexpr as the effective filter, combining it with the static built-in filter
            /// when one exists, and caches the result in Predicates under the node, or under the
            /// shared null key. With refresh true the cache lookup is skipped and the entry is
            /// replaced; NextFilters uses this after the filter text changes.
            /// </summary>
            public void InitQuery(IExpressionNode pexpr, bool refresh)
            {
                LocalFilterExpr = pexpr;
                ArrayList Result = null;
                IExpressionNode __nullExprKey = pexpr != null ? pexpr : _nullExprKey;
                if (refresh || !Predicates.TryGetValue(__nullExprKey, out Result))
                {
                    Result = new ArrayList();
                    Expression<Func<Badge, bool>> __currFilter;
                    if (pexpr != null)
                    {
                        // Reusing the built-in filter's parameter lets both bodies be joined with
                        // AndAlso below. A new "d" parameter is made only when there is no
                        // built-in filter.
                        ParameterExpression d = BuildinFilter == null ? Expression.Parameter(typeof(Badge), "d") : BuildinFilter.Parameters[0];
                        Expression e = pexpr.Output(d, out FilterExprCode);
                        __currFilter = Expression.Lambda<Func<Badge, bool>>(e, d);
                    }
                    else
                        __currFilter = null;

                    // Without a built-in filter, the local filter is used alone, and both fields
                    // are null when pexpr is null.
                    if (BuildinFilter == null)
                    {
                        _currFilter = __currFilter;
                        _currFilter0 = _currFilter == null ? null : _currFilter.Compile();
                    }
                    else
                    {
                        if (__currFilter != null)
                        {
                            ParameterExpression d = BuildinFilter.Parameters[0];
                            // The built-in filter constrains only recorded items: the clause is
                            // !d.IsRecorded || builtin, so a Badge whose IsRecorded is false
                            // passes it whatever builtin says. The local filter is then ANDed on.
                            // This needs an IsRecorded member on Badge, or PropertyOrField throws.
                            var exprIsRecorded = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
                            var exprBuildInFilter = Expression.OrElse(exprIsRecorded, BuildinFilter.Body);

                            _currFilter = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(exprBuildInFilter, __currFilter.Body), d);
                            _currFilter0 = _currFilter.Compile();
                        }
                        else
                        {
                            ParameterExpression d = BuildinFilter.Parameters[0];
                            var exprIsRecorded = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));
                            var exprBuildInFilter = Expression.OrElse(exprIsRecorded, BuildinFilter.Body);

                            // With no local filter, only the built-in clause applies.
                            _currFilter = Expression.Lambda<Func<Badge, bool>>(exprBuildInFilter, d);
                            _currFilter0 = _currFilter.Compile();
                        }
                    }
                    Result.Add(_currFilter);
                    Result.Add(FilterExprCode);
                    Result.Add(_currFilter0);
                    // Add is used when refresh is false, because the lookup has just failed, or
                    // when the key is absent. An existing entry under refresh is overwritten
                    // instead, since Add would throw on a duplicate key.
                    if (!refresh || !Predicates.ContainsKey(__nullExprKey))
                        Predicates.Add(__nullExprKey, Result);
                    else
                        Predicates[__nullExprKey] = Result;
                }
                else
                {
                    // A cache hit restores all three slots, including the filter text.
                    _currFilter = Result[0] as Expression<Func<Badge, bool>>;
                    FilterExprCode = Result[1] as string;
                    _currFilter0 = Result[2] as Func<Badge, bool>;
                }
                // CurrFilterExpr is set on both paths, so a null pexpr clears the filter that
                // RepoSqlQuery would emit.
                CurrFilterExpr = pexpr;
            }

            /// <summary>
            /// Adds a filter applied by all providers through the static BuildinFilter fields. A
            /// null node removes the built-in filter and returns an empty string. Otherwise
            /// Predicates is cleared and the new node's body is ANDed onto any existing built-in
            /// body, so successive calls accumulate conditions. The return value is the Output text
            /// for the new node only.
            /// </summary>
            public static string InitGlobalFilter(IExpressionNode pexpr)
            {
                if (pexpr == null)
                {
                    BuildinFilter = null;
                    BuildinFilter0 = null;
                    return "";
                }

                // The cached entries were combined with the previous built-in filter, so the cache
                // is emptied before that filter changes.
                if (Predicates != null) Predicates.Clear();
                string frag;
                if (BuildinFilter == null)
                {
                    ParameterExpression d = Expression.Parameter(typeof(Badge), "d");
                    Expression e = pexpr.Output(d, true, out frag);
                    BuildinFilter = Expression.Lambda<Func<Badge, bool>>(e, d);
                    BuildinFilter0 = BuildinFilter.Compile();
                    
                }
                else
                {
                    // The existing parameter is reused so the old and new bodies refer to the same
                    // lambda parameter.
                    ParameterExpression d = BuildinFilter.Parameters[0];
                    Expression e = pexpr.Output(d, true, out frag);
                    Expression _e = Expression.AndAlso(BuildinFilter.Body, e);
                    BuildinFilter = Expression.Lambda<Func<Badge, bool>>(_e, d);
                    BuildinFilter0 = BuildinFilter.Compile();
                }
                return frag;
            }

            /// <summary>
            /// Removes one cached entry, so the next InitQuery with that node rebuilds it.
            /// </summary>
            public void RemoveFilter(IExpressionNode key)
            {
                Predicates.Remove(key);
            }

            /// <summary>
            /// SQL counterpart of GenQuery. It fills a SqlQueryExpr with ORDER BY text from the
            /// sort chain and tie-break keys, then with a WHERE fragment combining the continuation
            /// filter, the current filter and any "Badge" context filter. Joins that the fragments
            /// need are collected in joins. It returns null with suc false when the continuation
            /// predicate cannot be built.
            /// </summary>
            public SqlQueryExpr RepoSqlQuery(CallContext cntx, BadgeRepoBase repo, IRepoSpecs rspecs, Badge lastItem, out bool suc, out SetRefTree joins)
            {
                // Names are taken from _skeys once and stored in _keys, so later calls on this
                // instance skip this step.
                if (_keys == null && _skeys != null)
                {
                    List<String> keys = new List<string>();
                    foreach (SortToken tk in _skeys) keys.Add(tk.Name);
                    _keys = keys.ToArray();
                }
                suc = true;

                SqlQueryExpr Result = new SqlQueryExpr();
                joins = new SetRefTree();
                // The sorter writes its ORDER BY terms, and any joins for entity hops, first. The
                // tie-break keys appended below therefore come after them.
                Sorter.ToSql(cntx, rspecs, Result, joins);

                if (_keys != null && _keys.Length > 0)
                {
                    // Candidate tie-break columns are the sorter's ThenBy options whose names are
                    // in _keys. Example: sorting by Date with _keys {"Id"} appends the Id term in
                    // the sorter's direction, so rows with equal dates still have a fixed order.
                    IEnumerable<SortToken> orderNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] bbt = Sorter.ForwardPath;
                    foreach (SortToken tk in orderNodes)
                    {
                        // Only plain columns are added: tokens that are entity hops, or are
                        // reached through one, are skipped, as are columns already on the sorter's
                        // forward path. Adding a column already on the path would repeat it in
                        // ORDER BY.
                        if (!tk.IsEntityAccess && (tk.PrevBy == null || !tk.PrevBy.IsEntityAccess))
                        {
                            bool existsnode = false;
                            foreach (SortToken _tk in bbt)
                            {
                                if (_tk.Name == tk.Name)
                                {
                                    existsnode = true;
                                    break;
                                }
                            }
                            if (!existsnode)
                            {
                                tk.CurrDir = Sorter.CurrDir;
                                tk.ToSql(cntx, rspecs, Result, joins);
                            }
                        }
                    }

                }

                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                ParameterExpression lambda_para;

                // The parameter must be the one the current filter uses, so that SeqFilters
                // entries keyed on it match.
                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }

                // Only the parsed node is used here, because the SQL comes from the node. The
                // predicate outputs are not read.
                var seqFilterNode = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;

                if (seqFilterNode != null)
                {
                    String FilterExprCode0;
                    seqFilterNode.ToSql(cntx, rspecs, Result, joins, lastItem, false, out FilterExprCode0);

                    // With both a continuation filter and a current filter, the text becomes "(
                    // seq ) And ( current )". A context filter then adds " And ( ctx )" to that.
                    if (CurrFilterExpr != null)
                    {
                        SqlQueryExpr otherSectExpr =  new SqlQueryExpr();
                        CurrFilterExpr.ToSql(cntx, rspecs, otherSectExpr, joins, lastItem, false, out FilterExprCode0);
                        // The opening parenthesis is inserted at position 0 so it encloses the
                        // text the continuation node has already written.
                        Result.FilterExpr.Insert(0, "( ");
                        Result.FilterExpr.Append(" ) And ( " + otherSectExpr.FilterExpr + " )");
                    }
                    if (cntx.ContextFilterExpr("Badge") != null && cntx.ContextFilterExpr("Badge") is IExpressionNode)
                    {
                        IExpressionNode indpExprContext = cntx.ContextFilterExpr("Badge") as IExpressionNode;
                        var indpCondExpr = new SqlQueryExpr();
                        indpExprContext.ToSql(cntx, rspecs, indpCondExpr, joins, lastItem, false, out FilterExprCode0);
                        if (CurrFilterExpr != null)
                        {
                            Result.FilterExpr.Append(" And ( " + indpCondExpr.FilterExpr + " )");
                        }
                        else
                        {
                            Result.FilterExpr.Insert(0, "( ");
                            Result.FilterExpr.Append(" ) And ( " + indpCondExpr.FilterExpr + " )");
                        }
                    }
                }
                else if (CurrFilterExpr != null)
                {
                    String FilterExprCode0;
                    CurrFilterExpr.ToSql(cntx, rspecs, Result, joins, lastItem, false, out FilterExprCode0);

                    if (cntx.ContextFilterExpr("Badge") != null && cntx.ContextFilterExpr("Badge") is IExpressionNode)
                    {
                        IExpressionNode indpExprContext = cntx.ContextFilterExpr("Badge") as IExpressionNode;
                        var indpCondExpr = new SqlQueryExpr();
                        indpExprContext.ToSql(cntx, rspecs, indpCondExpr, joins, lastItem, false, out FilterExprCode0);
                        Result.FilterExpr.Insert(0, "( ");
                        Result.FilterExpr.Append(" ) And ( " + indpCondExpr.FilterExpr + " )");
                    }

                }
                else if (cntx.ContextFilterExpr("Badge") != null && cntx.ContextFilterExpr("Badge") is IExpressionNode)
                {
                    IExpressionNode indpExprContext = cntx.ContextFilterExpr("Badge") as IExpressionNode;
                    string FilterExprCode0;
                    indpExprContext.ToSql(cntx, rspecs, Result, joins, lastItem, false, out FilterExprCode0);
                        
                }

                return Result;

            }

        }

        /// <summary>
        /// Provider whose leading sort column is Id. GetSortOptions builds it with an empty key
        /// list, so the tie-break loop adds nothing for the top-level Id token.
        /// </summary>
        public class QueryFromId : QueryProvider
        {

            public QueryFromId(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                // The initializer assigns the same _keys array the constructor already stored.
                return new QueryFromId(_keys) { p = p,  _keys = _keys };
            }

            /// <summary>
            /// Orders Source by Id in the sorter's direction. The Queryable operators are used when
            /// Source is an IQueryable, so the chain stays translatable; the Enumerable operators
            /// are used otherwise. Because the result is already ordered, every node appended later
            /// uses ThenBy and ranks after Id.
            /// </summary>
            public override IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Badge> Enum;

                if (Sorter.Ascending)
                    if (Source is IQueryable<Badge>)
                        Enum = (Source as IQueryable<Badge>).OrderBy(d => d.Id);
                    else
                        Enum = Source.OrderBy(d => d.Id);
                else
                    if (Source is IQueryable<Badge>)
                    Enum = (Source as IQueryable<Badge>).OrderByDescending(d => d.Id);
                else
                    Enum = Source.OrderByDescending(d => d.Id);

                // A follow-up node chosen after the leading column is applied next. It ranks ahead
                // of the tie-break keys added below.
                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Enum, out suc);
                    if (!suc) return null;
                }

                // Same tie-break rule as in RepoSqlQuery, applied as LINQ ordering. A failing node
                // stops the method and returns null.
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> orderNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] bbt = Sorter.ForwardPath;
                    foreach (SortToken tk in orderNodes)
                    {
                        if (!tk.IsEntityAccess && (tk.PrevBy == null || !tk.PrevBy.IsEntityAccess))
                        {
                            bool existsnode = false;
                            foreach (SortToken _tk in bbt)
                            {
                                if (_tk.Name == tk.Name)
                                {
                                    existsnode = true;
                                    break;
                                }
                            }
                            if (!existsnode)
                            {
                                tk.CurrDir = Sorter.CurrDir;
                                SortNode n;
                                tk.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                                if (!suc) return null;
                            }
                        }
                    }

                }

                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                Func<Badge, bool> __pred0 = null;
                ParameterExpression lambda_para;

                // The parameter must match the one in _currFilter's body, because the two bodies
                // are joined with AndAlso below.
                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }

                // The continuation predicate and the current filter are merged. Expression bodies
                // are joined with AndAlso on the shared parameter, and for in-memory sources a
                // wrapper delegate calls both compiled forms. If only one of them exists it is
                // used alone; if neither exists, no Where is added.
                IExpressionNode seqFilterNode = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (_pred != null)
                    {
                        _pred = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(_pred.Body, _currFilter.Body), lambda_para);
                        __pred0 = (d) => { return pred0.Invoke(d) && _currFilter0.Invoke(d); };
                    }
                    else
                    {
                        _pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                // IQueryable sources get the expression form. Otherwise the combined wrapper is
                // used when both parts exist, and the single delegate when only one does.
                if (_pred != null)
                {
                    if (Enum is IQueryable<Badge>)
                        Enum = (Enum as IQueryable<Badge>).Where(_pred);
                    else
                        Enum = Enum.Where(__pred0 != null ? __pred0 : pred0);
                }

                return Enum;
            }
        }

        /// <summary>
        /// Provider leading with UserId. GetSortOptions gives it the keys {"Id"}, so badges with
        /// equal UserId are ordered by Id through the tie-break loop below.
        /// </summary>
        public class QueryFromUserId : QueryProvider
        {

            public QueryFromUserId(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromUserId(_keys) { p = p,  _keys = _keys };
            }

            /// <summary>
            /// Same pipeline as QueryFromId: leading order, then the chosen follow-up node,
            /// tie-break keys, and the merged continuation and current filter.
            /// </summary>
            public override IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Badge> Enum;

                // UserId is the first sort key here; anything appended later is a ThenBy.
                if (Sorter.Ascending)
                    if (Source is IQueryable<Badge>)
                        Enum = (Source as IQueryable<Badge>).OrderBy(d => d.UserId);
                    else
                        Enum = Source.OrderBy(d => d.UserId);
                else
                    if (Source is IQueryable<Badge>)
                    Enum = (Source as IQueryable<Badge>).OrderByDescending(d => d.UserId);
                else
                    Enum = Source.OrderByDescending(d => d.UserId);

                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Enum, out suc);
                    if (!suc) return null;
                }

                // With keys {"Id"}, an Id option among the sorter's ThenBys is appended in the
                // sorter's direction, unless Id is already on the forward path.
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> orderNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] bbt = Sorter.ForwardPath;
                    foreach (SortToken tk in orderNodes)
                    {
                        if (!tk.IsEntityAccess && (tk.PrevBy == null || !tk.PrevBy.IsEntityAccess))
                        {
                            bool existsnode = false;
                            foreach (SortToken _tk in bbt)
                            {
                                if (_tk.Name == tk.Name)
                                {
                                    existsnode = true;
                                    break;
                                }
                            }
                            if (!existsnode)
                            {
                                tk.CurrDir = Sorter.CurrDir;
                                SortNode n;
                                tk.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                                if (!suc) return null;
                            }
                        }
                    }

                }

                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                Func<Badge, bool> __pred0 = null;
                ParameterExpression lambda_para;

                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }

                IExpressionNode seqFilterNode = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (_pred != null)
                    {
                        _pred = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(_pred.Body, _currFilter.Body), lambda_para);
                        __pred0 = (d) => { return pred0.Invoke(d) && _currFilter0.Invoke(d); };
                    }
                    else
                    {
                        _pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (_pred != null)
                {
                    if (Enum is IQueryable<Badge>)
                        Enum = (Enum as IQueryable<Badge>).Where(_pred);
                    else
                        Enum = Enum.Where(__pred0 != null ? __pred0 : pred0);
                }

                return Enum;
            }
        }

        /// <summary>
        /// Provider leading with Date, also built with tie-break keys {"Id"} by GetSortOptions.
        /// </summary>
        public class QueryFromDate : QueryProvider
        {

            public QueryFromDate(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromDate(_keys) { p = p,  _keys = _keys };
            }

            /// <summary>
            /// Same pipeline as QueryFromId, with Date as the leading key.
            /// </summary>
            public override IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Badge> Enum;

                // In memory, Date values are compared by DateTime's default comparer; for an
                // IQueryable source, the ordering is left to the query provider.
                if (Sorter.Ascending)
                    if (Source is IQueryable<Badge>)
                        Enum = (Source as IQueryable<Badge>).OrderBy(d => d.Date);
                    else
                        Enum = Source.OrderBy(d => d.Date);
                else
                    if (Source is IQueryable<Badge>)
                    Enum = (Source as IQueryable<Badge>).OrderByDescending(d => d.Date);
                else
                    Enum = Source.OrderByDescending(d => d.Date);

                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Enum, out suc);
                    if (!suc) return null;
                }

                // Badges with equal Date are separated by Id when Id is among the sorter's
                // follow-up options and not already on its path.
                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> orderNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] bbt = Sorter.ForwardPath;
                    foreach (SortToken tk in orderNodes)
                    {
                        if (!tk.IsEntityAccess && (tk.PrevBy == null || !tk.PrevBy.IsEntityAccess))
                        {
                            bool existsnode = false;
                            foreach (SortToken _tk in bbt)
                            {
                                if (_tk.Name == tk.Name)
                                {
                                    existsnode = true;
                                    break;
                                }
                            }
                            if (!existsnode)
                            {
                                tk.CurrDir = Sorter.CurrDir;
                                SortNode n;
                                tk.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                                if (!suc) return null;
                            }
                        }
                    }

                }

                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                Func<Badge, bool> __pred0 = null;
                ParameterExpression lambda_para;

                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }

                IExpressionNode seqFilterNode = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (_pred != null)
                    {
                        _pred = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(_pred.Body, _currFilter.Body), lambda_para);
                        __pred0 = (d) => { return pred0.Invoke(d) && _currFilter0.Invoke(d); };
                    }
                    else
                    {
                        _pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (_pred != null)
                {
                    if (Enum is IQueryable<Badge>)
                        Enum = (Enum as IQueryable<Badge>).Where(_pred);
                    else
                        Enum = Enum.Where(__pred0 != null ? __pred0 : pred0);
                }

                return Enum;
            }
        }

        /// <summary>
        /// Provider leading with Name, also with tie-break keys {"Id"}.
        /// </summary>
        public class QueryFromName : QueryProvider
        {

            public QueryFromName(string[] keys)
            {
                _keys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromName(_keys) { p = p,  _keys = _keys };
            }

            /// <summary>
            /// Same pipeline as QueryFromId, with Name as the leading key.
            /// </summary>
            public override IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Badge> Enum;

                // In memory, strings are ordered by Comparer<string>.Default, which is
                // culture-sensitive. For an IQueryable source, the data source's collation decides
                // instead.
                if (Sorter.Ascending)
                    if (Source is IQueryable<Badge>)
                        Enum = (Source as IQueryable<Badge>).OrderBy(d => d.Name);
                    else
                        Enum = Source.OrderBy(d => d.Name);
                else
                    if (Source is IQueryable<Badge>)
                    Enum = (Source as IQueryable<Badge>).OrderByDescending(d => d.Name);
                else
                    Enum = Source.OrderByDescending(d => d.Name);

                if (Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref Enum, out suc);
                    if (!suc) return null;
                }

                if (_keys != null && _keys.Length > 0)
                {
                    IEnumerable<SortToken> orderNodes = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
                    SortToken[] bbt = Sorter.ForwardPath;
                    foreach (SortToken tk in orderNodes)
                    {
                        if (!tk.IsEntityAccess && (tk.PrevBy == null || !tk.PrevBy.IsEntityAccess))
                        {
                            bool existsnode = false;
                            foreach (SortToken _tk in bbt)
                            {
                                if (_tk.Name == tk.Name)
                                {
                                    existsnode = true;
                                    break;
                                }
                            }
                            if (!existsnode)
                            {
                                tk.CurrDir = Sorter.CurrDir;
                                SortNode n;
                                tk.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                                if (!suc) return null;
                            }
                        }
                    }

                }

                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                Func<Badge, bool> __pred0 = null;
                ParameterExpression lambda_para;

                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }

                IExpressionNode seqFilterNode = GenSeqPredicates(cntx, lastItem, _keys, lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;
                if (_currFilter != null)
                {
                    if (_pred != null)
                    {
                        _pred = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(_pred.Body, _currFilter.Body), lambda_para);
                        __pred0 = (d) => { return pred0.Invoke(d) && _currFilter0.Invoke(d); };
                    }
                    else
                    {
                        _pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (_pred != null)
                {
                    if (Enum is IQueryable<Badge>)
                        Enum = (Enum as IQueryable<Badge>).Where(_pred);
                    else
                        Enum = Enum.Where(__pred0 != null ? __pred0 : pred0);
                }

                return Enum;
            }
        }

        /// <summary>
        /// Provider for sorting badges by a member of the referenced user. Its keys are SortTokens
        /// rather than names: GetSortOptions passes the two Id tokens.
        /// </summary>
        public class QueryFromUserRef : QueryProvider
        {

            /// <summary>
            /// Reports the User set as its own set while the parent set stays Badge, because the
            /// sorted member lives on the user.
            /// </summary>
            public override string SetTypeID
            {
                get { return "UserSetDS"; }
            }

            public override string ParentSetTypeID
            {
                get { return "BadgeSetDS"; }
            }

            /// <summary>
            /// Only _skeys is set. RepoSqlQuery later fills _keys from the token names.
            /// </summary>
            public QueryFromUserRef(SortToken[] keys)
            {
                _skeys = keys;
            }

            public override QueryGenerator CreateCopy()
            {
                return new QueryFromUserRef(_skeys) { p = p,  _skeys = _skeys };
            }

            public override IEnumerable<Badge> GenQuery(CallContext cntx, Badge lastItem, out bool suc)
            {
                suc = true;
                IEnumerable<Badge> Enum;

                // No leading order is applied here: Source passes through an identity Select, as
                // an expression for IQueryable sources, so all ordering comes from the node chain
                // below. Both branches of the direction test build the same thing. For in-memory
                // sources the Select result is not an IOrderedEnumerable, so the first append
                // starts with OrderBy.
                if (Sorter.Ascending)
                    if (Source is IQueryable<Badge>)
                    {
                        IQueryable<Badge> subqry = (Source as IQueryable<Badge>);
                        ParameterExpression _d = Expression.Parameter(typeof(Badge), "d");
                        Enum = subqry.Select(Expression.Lambda<Func<Badge, Badge>>(_d, _d));
                    }
                    else
                        Enum = Source.Select((d) => { return d; });
                else
                    if (Source is IQueryable<Badge>)
                {
                    IQueryable<Badge> subqry = (Source as IQueryable<Badge>);
                    ParameterExpression _d = Expression.Parameter(typeof(Badge), "d");
                    Enum = subqry.Select(Expression.Lambda<Func<Badge, Badge>>(_d, _d));
                }
                else
                    Enum = Source.Select((d) => { return d; });

                // For the UserRef token the node is a UserRefSort, whose Append forwards to the
                // user-side node and returns that node as n.
                SortNode n;
                Sorter.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                if (!suc) return null;

                // A follow-up chosen on the user-side node is applied next.
                if (n.CurrThenBy != null)
                {
                    n.CurrThenBy.UpdateQuery(ref Enum, out suc);
                    if (!suc) return null;
                }

                // Unlike the name-filtered loop in the other providers, each key token is appended
                // without checks, in the sorter's direction.
                if (_skeys != null && _skeys.Length > 0)
                {
                    foreach (SortToken tk in _skeys)
                    {
                        tk.Node.Append<Badge>(ref Enum, Sorter.Ascending, out n, out suc);
                        if (!suc) return null;
                    }
                }


                Expression<Func<Badge, bool>> _pred = null;
                Func<Badge, bool> pred0 = null;
                Func<Badge, bool> __pred0 = null;
                ParameterExpression lambda_para;

                if (_currFilter != null)
                    lambda_para = _currFilter.Parameters[0];
                else
                {
                    if (curr_lambda_para == null) curr_lambda_para = Expression.Parameter(typeof(Badge), "d");
                    lambda_para = curr_lambda_para;
                }
                // The token names are passed as a string array so GenSeqPredicates receives the
                // same shape as in the other providers.
                List<string> okeys = new List<string>();
                foreach (SortToken tk in _skeys) okeys.Add(tk.Name);

                IExpressionNode seqFilterNode = GenSeqPredicates(cntx, lastItem, okeys.ToArray(), lambda_para, out _pred, out pred0, out suc);
                if (!suc) return null;

                // Same merge of continuation predicate and current filter as in the column
                // providers.
                if (_currFilter != null)
                {
                    if (_pred != null)
                    {
                        _pred = Expression.Lambda<Func<Badge, bool>>(Expression.AndAlso(_pred.Body, _currFilter.Body), lambda_para);
                        __pred0 = (d) => { return pred0.Invoke(d) && _currFilter0.Invoke(d); };
                    }
                    else
                    {
                        _pred = _currFilter;
                        pred0 = _currFilter0;
                    }
                }

                if (_pred != null)
                {
                    if (Enum is IQueryable<Badge>)
                        Enum = (Enum as IQueryable<Badge>).Where(_pred);
                    else
                        Enum = Enum.Where(__pred0 != null ? __pred0 : pred0);
                }

                return Enum;
            }
        }
    

        #endregion QueryProviders



        #region SortNodes

        /// <summary>
        /// Sort node for Badge.Id. It turns the column into an OrderBy or ThenBy step on LINQ
        /// sources, or an ORDER BY term in SQL, and lists the nodes that may follow it.
        /// </summary>
        public class IdSort : SortNode
        {
            public IdSort() : base() { }


            /// <summary>
            /// The three-flag constructor leaves IsBool at its default.
            /// </summary>
            public IdSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new IdSort();
            }

            public override string Name
            {
                get { return "Id"; }
            }

            public override string Property
            {
                get { return "Id"; }
            }

            /// <summary>
            /// A plain column ends a reference chain: Next always returns null and assignments are
            /// ignored.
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
            /// Applies this node's ordering, then recurses into the selected follow-up node. A
            /// chain Id then Name becomes OrderBy(Id) then ThenBy(Name). Recursion stops at the
            /// first failure or when no follow-up is selected.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode n;
                Append<T>(ref Enum, out n, out Suc);
                if (n.CurrThenBy != null)
                    if (Suc)
                        n.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T>(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Adds this column as the next sort key, in ascending or descending order.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                // An explicit direction argument overrides the node's own Ascending.
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Expression<Func<T, int>> lambda;
                ParameterExpression p;
                // The provider's stored parameter is reused when present, so this lambda matches
                // others built on the same parameter.
                if (Provider.p == null)
                    p = Expression.Parameter(typeof(T), "d");
                else
                    p = Provider.p;

                // When the provider carries an accessor expression, set by UserRefSort on the node
                // after it, Id is read from that expression instead of directly from the
                // parameter.
                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(p, "Id"), p) as Expression<Func<T, int>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), p) as Expression<Func<T, int>>;

                Func<T, int> lmd = lambda.Compile();
                // IOrderedQueryable is tested before IQueryable, and IOrderedEnumerable before a
                // plain sequence, because the ordered interfaces extend the plain ones. Reversing
                // the tests would restart the ordering with OrderBy and drop earlier keys. The
                // expression form goes to IQueryable sources and the compiled delegate to
                // in-memory ones.
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            /// <summary>
            /// Overload used when a reference node forwards to this one. It stores the parameter on
            /// the provider and keys on cac.Id, where cac is the member-access expression the
            /// caller has built.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                // The parameter is stored on the provider, so later nodes using Provider.p share
                // it.
                Provider.p = p;
                var lambda = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, int>>;
                Func<T, int> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            /// <summary>
            /// Adds one ORDER BY term for Id.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                // A ", " separator is added only when earlier terms exist.
                string delimit = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                // Before any join hop, the column is qualified with the mapped schema and the
                // Badges table. After a hop has set PathAppended, it is qualified with the join
                // path in CurrentPath instead. The direction always comes from this node's own
                // Ascending.
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delimit + rspecs.mapSchema("dbo") + rspecs._elq + "Badges" + rspecs._erq + "." + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delimit + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }

            /// <summary>
            /// Lists the nodes that may follow Id: new UserId, Date and Name nodes plus a UserRef
            /// hop.
            /// </summary>
            protected override void loadOptions()
            {

                List<SortNode> nodes = new List<SortNode>(new SortNode[]
                {
                new UserIdSort(false,false,false,false),
                new DateSort(false,false,false,false),
                new NameSort(false,false,false,false),
                });

                nodes.AddRange(new SortNode[]{
                    new UserRefSort(false,false,false)
                });

                // Below the top of a chain, each option is marked non-top, and the first
                // CurrTableSortBase option of PrevBy is carried over so it stays selectable at
                // this level.
                if (!IsTopChain)
                {
                    foreach (SortNode sn in nodes)
                        sn.IsTopChain = false;

                    // Only the first matching option is taken, so at most one such node is added.
                    if (PrevBy != null)
                    {
                        foreach (SortNode sn in PrevBy.ThenBys)
                        {
                            if (sn is CurrTableSortBase)
                            {
                                nodes.Add(sn);
                                break;
                            }
                        }
                    }
                }

                _thenBys = nodes.ToArray();
            }
        }

        /// <summary>
        /// Sort node for Badge.UserId. It works like IdSort: int key, same source-shape dispatch,
        /// same ORDER BY qualification.
        /// </summary>
        public class UserIdSort : SortNode
        {
            public UserIdSort() : base() { }


            public UserIdSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public UserIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new UserIdSort();
            }

            public override string Name
            {
                get { return "UserId"; }
            }

            public override string Property
            {
                get { return "UserId"; }
            }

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

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode n;
                Append<T>(ref Enum, out n, out Suc);
                if (n.CurrThenBy != null)
                    if (Suc)
                        n.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T>(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Direction, parameter and accessor rules are as in IdSort.Append, with UserId as the
            /// key.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Expression<Func<T, int>> lambda;
                ParameterExpression p;
                if (Provider.p == null)
                    p = Expression.Parameter(typeof(T), "d");
                else
                    p = Provider.p;

                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(p, "UserId"), p) as Expression<Func<T, int>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "UserId"), p) as Expression<Func<T, int>>;

                Func<T, int> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Provider.p = p;
                var lambda = Expression.Lambda(Expression.PropertyOrField(cac, "UserId"), p) as Expression<Func<T, int>>;
                Func<T, int> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            /// <summary>
            /// Appends the UserId term, qualified by table or by join path as in IdSort.ToSql.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string delimit = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delimit + rspecs.mapSchema("dbo") + rspecs._elq + "Badges" + rspecs._erq + "." + rspecs._elq + "UserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delimit + sqlexpr.CurrentPath + rspecs._elq + "UserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }

            /// <summary>
            /// Follow-up options are Id, Date and Name plus the UserRef hop, with the same non-top
            /// adjustments as IdSort.
            /// </summary>
            protected override void loadOptions()
            {

                List<SortNode> nodes = new List<SortNode>(new SortNode[]
                {
                new IdSort(false,false,false,false),
                new DateSort(false,false,false,false),
                new NameSort(false,false,false,false),
                });

                nodes.AddRange(new SortNode[]{
                    new UserRefSort(false,false,false)
                });

                if (!IsTopChain)
                {
                    foreach (SortNode sn in nodes)
                        sn.IsTopChain = false;

                    if (PrevBy != null)
                    {
                        foreach (SortNode sn in PrevBy.ThenBys)
                        {
                            if (sn is CurrTableSortBase)
                            {
                                nodes.Add(sn);
                                break;
                            }
                        }
                    }
                }

                _thenBys = nodes.ToArray();
            }
        }

        /// <summary>
        /// Sort node for Badge.Date, keyed as a DateTime. It otherwise matches IdSort.
        /// </summary>
        public class DateSort : SortNode
        {
            public DateSort() : base() { }


            public DateSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public DateSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new DateSort();
            }

            public override string Name
            {
                get { return "Date"; }
            }

            public override string Property
            {
                get { return "Date"; }
            }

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

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode n;
                Append<T>(ref Enum, out n, out Suc);
                if (n.CurrThenBy != null)
                    if (Suc)
                        n.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T>(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Same construction as IdSort.Append. The lambda is typed Func&lt;T, DateTime&gt;, so
            /// the as-cast succeeds only if Date is a non-nullable DateTime.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Expression<Func<T, DateTime>> lambda;
                ParameterExpression p;
                if (Provider.p == null)
                    p = Expression.Parameter(typeof(T), "d");
                else
                    p = Provider.p;

                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(p, "Date"), p) as Expression<Func<T, DateTime>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Date"), p) as Expression<Func<T, DateTime>>;

                Func<T, DateTime> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Provider.p = p;
                var lambda = Expression.Lambda(Expression.PropertyOrField(cac, "Date"), p) as Expression<Func<T, DateTime>>;
                Func<T, DateTime> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            /// <summary>
            /// Appends the Date term, qualified by table or by join path.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string delimit = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delimit + rspecs.mapSchema("dbo") + rspecs._elq + "Badges" + rspecs._erq + "." + rspecs._elq + "Date" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delimit + sqlexpr.CurrentPath + rspecs._elq + "Date" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }

            protected override void loadOptions()
            {

                List<SortNode> nodes = new List<SortNode>(new SortNode[]
                {
                new IdSort(false,false,false,false),
                new UserIdSort(false,false,false,false),
                new NameSort(false,false,false,false),
                });

                nodes.AddRange(new SortNode[]{
                    new UserRefSort(false,false,false)
                });

                if (!IsTopChain)
                {
                    foreach (SortNode sn in nodes)
                        sn.IsTopChain = false;

                    if (PrevBy != null)
                    {
                        foreach (SortNode sn in PrevBy.ThenBys)
                        {
                            if (sn is CurrTableSortBase)
                            {
                                nodes.Add(sn);
                                break;
                            }
                        }
                    }
                }

                _thenBys = nodes.ToArray();
            }
        }

        /// <summary>
        /// Sort node for Badge.Name, keyed as a string. It otherwise matches IdSort.
        /// </summary>
        public class NameSort : SortNode
        {
            public NameSort() : base() { }


            public NameSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            public NameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override SortNode CreateNode()
            {
                return new NameSort();
            }

            public override string Name
            {
                get { return "Name"; }
            }

            public override string Property
            {
                get { return "Name"; }
            }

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

            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode n;
                Append<T>(ref Enum, out n, out Suc);
                if (n.CurrThenBy != null)
                    if (Suc)
                        n.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T>(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Same construction as IdSort.Append, with a string key.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Expression<Func<T, string>> lambda;
                ParameterExpression p;
                if (Provider.p == null)
                    p = Expression.Parameter(typeof(T), "d");
                else
                    p = Provider.p;

                if (Provider.Accessor == null)
                    lambda = Expression.Lambda(Expression.PropertyOrField(p, "Name"), p) as Expression<Func<T, string>>;
                else
                    lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Name"), p) as Expression<Func<T, string>>;

                // The compiled delegate is used only for in-memory sources, where
                // Comparer<string>.Default decides the order.
                Func<T, string> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = this;
                bool isAsc = Asc.HasValue ? Asc.Value : Ascending;
                Provider.p = p;
                var lambda = Expression.Lambda(Expression.PropertyOrField(cac, "Name"), p) as Expression<Func<T, string>>;
                Func<T, string> lmd = lambda.Compile();
                if (Enum is IOrderedQueryable<T>)
                    if (isAsc)
                    Enum = (Enum as IOrderedQueryable<T>).ThenBy(lambda);
                else
                    Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(lambda);
                else
                    if (Enum is IQueryable<T>)
                    if (isAsc)
                        Enum = (Enum as IQueryable<T>).OrderBy(lambda);
                    else
                        Enum = (Enum as IQueryable<T>).OrderByDescending(lambda);
                else if (Enum is IOrderedEnumerable<T>)
                    if (isAsc)
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(lmd);
                    else
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(lmd);
                else
                    if (isAsc)
                        Enum = Enum.OrderBy(lmd);
                    else
                        Enum = Enum.OrderByDescending(lmd);
            }

            /// <summary>
            /// Appends the Name term, qualified by table or by join path.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                string delimit = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
                if (!sqlexpr.PathAppended)
                    sqlexpr.OrderExpr.Append(delimit + rspecs.mapSchema("dbo") + rspecs._elq + "Badges" + rspecs._erq + "." + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                else
                    sqlexpr.OrderExpr.Append(delimit + sqlexpr.CurrentPath + rspecs._elq + "Name" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));

            }

            /// <summary>
            /// Follow-up options are Id, UserId and Date plus the UserRef hop.
            /// </summary>
            protected override void loadOptions()
            {

                List<SortNode> nodes = new List<SortNode>(new SortNode[]
                {
                new IdSort(false,false,false,false),
                new UserIdSort(false,false,false,false),
                new DateSort(false,false,false,false),
                });

                nodes.AddRange(new SortNode[]{
                    new UserRefSort(false,false,false)
                });

                if (!IsTopChain)
                {
                    foreach (SortNode sn in nodes)
                        sn.IsTopChain = false;

                    if (PrevBy != null)
                    {
                        foreach (SortNode sn in PrevBy.ThenBys)
                        {
                            if (sn is CurrTableSortBase)
                            {
                                nodes.Add(sn);
                                break;
                            }
                        }
                    }
                }

                _thenBys = nodes.ToArray();
            }
        }

        /// <summary>
        /// Reference hop from a Badge to its User. It adds no ordering itself. It forwards to Next,
        /// a user-side sort node, with the member access extended by .UserRef, and in SQL it
        /// registers a join from Badges.UserId to Users.Id.
        /// </summary>
        public class UserRefSort : SortNode
        {
            /// <summary>
            /// Marked as an entity access and never the top of a chain, which the tie-break loops
            /// and NextSorters check.
            /// </summary>
            public UserRefSort() : base()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public UserRefSort(bool nullable, bool wrapped, bool isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override SortNode CreateNode()
            {
                return new UserRefSort();
            }

            /// <summary>
            /// The copy also takes over the set field, which the base copy does not set.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as UserRefSort).set = set;
                return node;
            }

            public override string Name
            {
                get { return "UserRef"; }
            }

            public override string Property
            {
                get { return "UserRef"; }
            }

            private SortNode _next;
            /// <summary>
            /// Unlike the column nodes, Next can be assigned: it holds the user-side node this hop
            /// forwards to.
            /// </summary>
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

            /// <summary>
            /// Append leaves n null when no Next is set, so n is checked before the follow-up is
            /// read.
            /// </summary>
            public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
            {
                SortNode n;
                Append<T>(ref Enum, out n, out Suc);
                if (n != null && n.CurrThenBy != null)
                    if (Suc)
                        n.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
            }

            public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc)
            {
                Append<T>(ref Enum, null, out next, out Suc);
            }

            /// <summary>
            /// Carried across copies by CreateCopy.
            /// </summary>
            protected UserRepoBase set;

            /// <summary>
            /// With no Next, nothing is appended: next is null and Suc stays true.
            /// </summary>
            public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Expression pac; 
                    ParameterExpression p;
                    if (Provider.p == null)
                        p = Expression.Parameter(typeof(T), "d");
                    else
                        p = Provider.p;

                    // Builds d.UserRef, or accessor.UserRef when this hop is itself reached
                    // through an accessor.
                    if (Provider.Accessor == null)
                        pac = Expression.PropertyOrField(p, "UserRef");
                    else
                        pac = Expression.PropertyOrField(Provider.Accessor, "UserRef");

                    // Next must get the same parameter and the extended accessor. Its lambda then
                    // reads d.UserRef.<member> and binds to the parameter of this query.
                    Next.Provider.p = p;
                    Next.Provider.Accessor = pac;
                    Next.Append<T>(p, pac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Nested form used when this hop follows another reference. The incoming cac becomes
            /// this node's accessor and is extended by .UserRef, so two hops produce
            /// cac.UserRef.&lt;member&gt;.
            /// </summary>
            public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
            {
                Suc = true;
                next = null;
                if (Next != null)
                {
                    Provider.p = p;
                    Provider.Accessor = cac;
                    // The extension must happen before forwarding. Otherwise Next would read its
                    // member from the outer object instead of the user.
                    cac = Expression.PropertyOrField(cac, "UserRef");
                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;
                    Next.Append<T>(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            /// <summary>
            /// Finds or creates the join node for UserRef at the current join level, then makes it
            /// current.
            /// </summary>
            public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
            {
                SetRefInfo refnd;
                // With no current join, the node is a root; otherwise it is a child of the current
                // join. Looking it up by MemberRef first means repeated hops at one level reuse
                // one join.
                if (joins.CurrentRef == null)
                {
                    refnd = joins.RefRoots.Where((d) => d.MemberRef == "UserRef").SingleOrDefault();
                    if (refnd == null)
                    {
                        refnd = new SetRefInfo();
                        refnd.JointSetPath_ = rspecs.mapSchema("dbo");
                        refnd.JointSetName_ = "Users";
                        refnd.JointKeys_ = new string[] { "Id"};
                        refnd.CurrSetPath_ = rspecs.mapSchema("dbo");
                        refnd.CurrSetName_ = "Badges";
                        refnd.CurrKeys_ = new string[] { "UserId"};
                        refnd.MemberRef = "UserRef";
                        joins.RefRoots.Add(refnd);
                    }
                }
                else
                {
                    // New child joins record their parent so the alias path can be built upward.
                    refnd = joins.CurrentRef.ChildRefs.Where((d) => d.MemberRef == "UserRef").SingleOrDefault();
                    if (refnd == null)
                    {
                        refnd = new SetRefInfo();
                        refnd.JointSetPath_ = rspecs.mapSchema("dbo");
                        refnd.JointSetName_ = "Users";
                        refnd.JointKeys_ = new string[] { "Id"};
                        refnd.CurrSetPath_ = rspecs.mapSchema("dbo");
                        refnd.CurrSetName_ = "Badges";
                        refnd.CurrKeys_ = new string[] { "UserId"};
                        refnd.MemberRef = "UserRef";
                        joins.CurrentRef.ChildRefs.Add(refnd);
                        refnd.ParentRef = joins.CurrentRef;
                    }
                }
                // Later column nodes append to this join: CurrentPath becomes its alias path plus
                // ".", and PathAppended switches them to path qualification.
                joins.CurrentRef = refnd;
                sqlexpr.CurrentPath = refnd.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;

            }

            /// <summary>
            /// The options after a UserRef hop are the User sort options (with backtracking), each
            /// marked non-top.
            /// </summary>
            protected override void loadOptions()
            {
                List<SortToken> nodetks = UserRepoBase.GetSortOptions(true);
                List<SortNode> nodes = new List<SortNode>();

                foreach (SortToken tk in nodetks)
                {
                    nodes.Add(tk.Node);
                    tk.Node.IsTopChain = false;
                }

                _thenBys = nodes.ToArray();

            }
        }


        #endregion


        #region SearchOptions

        /// <summary>
        /// Builds the lead SortToken for a query and installs its filter on the lead provider.
        /// </summary>
        public SortToken GetRepoQuery(QueryExpresion qexpr, BadgeSet set)
        {
            SortToken lead;
            // Without a query, the lead is the Id option. Otherwise BuildSorter parses the order
            // tokens, and lead is the first token of the chain.
            if (qexpr == null)
            {
                List<SortToken> tks = GetSortOptions();
                lead = tks.Where((d) => d.Name == "Id").SingleOrDefault();
            }
            else
                BuildSorter(qexpr.OrderTks, out lead);

            IExpressionNode pexpr = new BadgeFilter();
            string filter = "";
            // Filter tokens are joined with single spaces to form the filter text.
            if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                foreach (QToken tk in qexpr.FilterTks)
                    filter += (filter == "" ? "" : " ") + tk.TkName;
            }
            // The set's own SetFilter is ANDed on: "a" plus "b" becomes "( a ) && ( b )". When no
            // tokens were given, SetFilter is used alone.
            if (!string.IsNullOrEmpty(set.SetFilter))
            {
                if (string.IsNullOrEmpty(filter))
                    filter = set.SetFilter;
                else
                    filter = "( " + filter + " ) && ( " + set.SetFilter + " )";
            }
            if (filter != "")
            {
                // A parse that does not return the root node throws, so a partial filter never
                // reaches InitQuery.
                IExpressionNode _pexpr = lead.Provider.ParseBlock(pexpr, filter);
                if (_pexpr != pexpr)
                    throw new Exception("filter expression error");
                (lead.Provider as QueryProvider).InitQuery(pexpr);
            }
            return lead;
        }

        /// <summary>
        /// Returns new top-level tokens on each call: Id, UserId, Date, Name and UserRef, indexed 1
        /// to 5. Because every call builds new objects, tokens can be changed, for example their
        /// direction, without affecting other callers.
        /// </summary>
        public static List<SortToken> GetSortOptions(bool BackTracking = false)
        {
            List<SortToken> tks = new List<SortToken>();

            List<SortToken> idsltks = new List<SortToken>();
            // This index-0 Id token goes only into the UserRef provider's keys; it is not in the
            // returned list.
            SortToken tk = new SortToken(new QueryFromId(new string[] { }), new IdSort(false, false, false), 0);
            idsltks.Add(tk);

            tk = new SortToken(new QueryFromId(new string[] { }), new IdSort(false, false, false), 1);
            tks.Add(tk);
            idsltks.Add(tk);

            // The non-Id columns get {"Id"} as tie-break keys.
            tk = new SortToken(new QueryFromUserId(new string[]{"Id"}), new UserIdSort(false, false, false), 2);
            tks.Add(tk);

            tk = new SortToken(new QueryFromDate(new string[]{"Id"}), new DateSort(false, false, false), 3);
            tks.Add(tk);

            tk = new SortToken(new QueryFromName(new string[]{"Id"}), new NameSort(false, false, false), 4);
            tks.Add(tk);

            // The UserRef provider receives both Id tokens as its sort keys.
            tks.Add(new SortToken(new QueryFromUserRef(idsltks.ToArray()), new UserRefSort(false, false, false) { }, 5));

            return tks;
        }

        /// <summary>
        /// Removes every "," token in place, comparing after Trim, which changes the caller's list.
        /// </summary>
        private static void trimOrderExpr(List<QToken> l)
        {
            int c = l.Count;
            int ccv = 0;
            // The loop runs the original Count times with a separate cursor ccv that advances only
            // when a token is kept, so a removal does not skip the next token. Example: [Date,
            // ",", Id]: Date is kept (ccv 1), the comma at index 1 is removed, then Id is kept,
            // leaving [Date, Id].
            for (int I = 0; I < c; I++)
            {
                if (l[ccv].TkName.Trim() == ",")
                    l.RemoveAt(ccv);
                else
                    ccv++;
            }
        }

        /// <summary>
        /// (pseudo) Parsing query node 
        /// </summary>
        /// <param name="sorters"></param>
        /// <param name="lead">Current situation object</param>
        /// <returns></returns>
        public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
        {
            // The direction flag is discarded; NextSorters calls _buildSorter directly to get it.
            bool IsDir;
            return _buildSorter(sorters, out IsDir, out lead);
        }

        /// <summary>
        /// Parses order tokens into a SortToken chain. lead receives the first token, the return
        /// value is the last token matched, and IsDir tells whether the final token was a
        /// direction. Example: [Date, desc, Id] yields lead Date with its descending direction and
        /// returns Id with IsDir false.
        /// </summary>
        public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
        {
            lead = null;
            SortToken current = null;
            List<SortToken> tks;
            // Commas are removed before parsing, so "Date, Id" and "Date Id" parse the same.
            trimOrderExpr(sorters);
            int i = 0;
            IsDir = false;
            while (i < sorters.Count)
            {
                // The first token must name a top-level option exactly; otherwise an exception is
                // thrown. A leading "asc" therefore throws too.
                if (i == 0)
                {
                    tks = GetSortOptions();
                    current = tks.Where((d) => d.Name == sorters[i].TkName).SingleOrDefault();
                    if (current == null)
                        throw new Exception("sort syntax error");
                    lead = current;
                }
                else if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
                {
                    // Directions[0] is used for "asc" and Directions[1] for "desc", compared
                    // case-insensitively.
                    current.CurrDir = sorters[i].TkName.ToLower() == "asc" ? current.Directions[0] : current.Directions[1];
                    IsDir = true;
                }
                else
                {
                    // Any other name must match exactly one follow-up of the current token. A
                    // missing match throws, and a duplicate also throws from SingleOrDefault.
                    tks = current.ThenBys.Where((d) => d.Name == sorters[i].TkName).ToList();
                    current = tks.SingleOrDefault();
                    if (current == null)
                        throw new Exception("sort syntax error");
                    IsDir = false;
                }
                i++;
            }
            // Only the final token is marked as selected.
            if (current != null)
                current.IsNodeSelected = true;

            return current;
        }

        /// <summary>
        /// Options for sorting objects 
        /// </summary>
        /// <param name="sorters"></param>
        /// <returns>TokenOptions object with members including display names, TkName to use in the sort expression and CanBeClosed flag </returns>
        public static TokenOptions NextSorters(List<QToken> sorters)
        {
            SortToken current, lead;
            bool IsDir;

            // Suggests what may come next in an order expression, from the tokens entered so far.
            current = _buildSorter(sorters, out IsDir, out lead);

            bool _isentityacess = false;
            IEnumerable<SortToken> tks;
            // With nothing parsed, the top-level options are offered; otherwise the current
            // token's follow-ups are.
            if (current == null)
                tks = GetSortOptions();
            else
            {
                tks = current.ThenBys;
                _isentityacess = current.IsEntityAccess;
            }

            TokenOptions _options = new TokenOptions();
            _options.Hint = "";
            _options.CanBeClosed = false;
            _options.Options = new List<QToken>();

            // Follow-up names are offered when nothing has been entered, when the last token was a
            // direction, or when it was an entity hop. After a plain column such as [Date], only
            // asc and desc are offered.
            if (current == null || IsDir || current.IsEntityAccess)
            {
                foreach (SortToken tk in tks)
                {
                    // After an entity hop, CurrTableSortBase options are hidden, so a reference
                    // cannot point back to the current table.
                    if (!_isentityacess || !(tk.Node is CurrTableSortBase))
                    {
                        QToken toktk = new QToken();
                        toktk.TkName = tk.Name;
                        // A current-table option is shown as "this"; the others use their display
                        // label.
                        if (tk.Node is CurrTableSortBase)
                            toktk.DisplayAs = "this";
                        else
                            toktk.DisplayAs = tk.DisplayLabel;
                        toktk.IsEntityAccess = tk.IsEntityAccess;
                        _options.Options.Add(toktk);
                    }
                }
                // Once a lead exists, the expression can be closed and its current sort text is
                // returned.
                if (lead != null)
                {
                    _options.CurrentExpr = lead.SortExprCode;
                    _options.CanBeClosed = true;
                }
            }
            else
            {
                QToken toktk = new QToken();
                toktk.TkName = "asc";
                toktk.DisplayAs = StringResources.Ascending;
                toktk.IsExternal = true;
                _options.Options.Add(toktk);

                toktk = new QToken();
                toktk.TkName = "desc";
                toktk.DisplayAs = StringResources.Descending;
                toktk.IsExternal = true;
                _options.Options.Add(toktk);
            }

            return _options;
        }

        public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
        {
            SortToken current;
            // Only the chain head is needed here: the lead's provider parses the filter and
            // receives it.
            BuildSorter(qexpr.OrderTks, out current);

            BadgeFilter nd = new BadgeFilter();
            string fltrstr = "";
            QToken toklast = null;
            // Filter tokens are joined with single spaces. toklast keeps the final token for the
            // group-closing check below.
            foreach (QToken tk in qexpr.FilterTks)
            {
                fltrstr += (fltrstr == "" ? "" : " ") + tk.TkName;
                toklast = tk;
            }
            // A null parse throws. A non-root result means the filter is still open, which blocks
            // closing below.
            IExpressionNode _nd = current.Provider.ParseBlock(nd, fltrstr);

            if (_nd == null)
            {
                throw new Exception("syntax error");
            }
            List<TextToken> tokens;
            string hint;
            // The partial text being typed must match an operator or value pattern of the parsed
            // node, or an exception is thrown.
            if (!_nd.MatchOps(0, tkstr.TrimStart(), out tokens, out hint))
                throw new Exception("syntax error");

            TokenOptions colvals = new TokenOptions();
            colvals.Hint = hint;
            // Closing is allowed only when parsing returned the root and that root reports
            // IsCompleted.
            colvals.CanBeClosed = (_nd == nd && (_nd as FilterExpr) != null && (_nd as FilterExpr).IsCompleted);
            // A closable filter is rebuilt with refresh true, so the cached predicate reflects the
            // current text, and its text is returned as CurrentExpr.
            if (colvals.CanBeClosed && qexpr.FilterTks.Count > 0)
            {
                var __qp = current.Provider as QueryProvider;
                __qp.InitQuery(_nd, true);
                colvals.CurrentExpr = __qp.FilterExprCode;
            }
            colvals.Options = new List<QToken>();
            foreach (TextToken txtk in tokens)
            {
                QToken tk = new QToken()
                {
                    TkType = txtk.TokenType.ToString(),
                    TkName = txtk.Token_,
                    DisplayAs = txtk.Token_
                };
                colvals.Options.Add(tk);

            }

            // With no candidate tokens, QuoteVal tells the caller whether a quoted string value is
            // expected, based on the hint.
            if (colvals.Options.Count == 0)
            {
                colvals.QuoteVal = hint == StringResources.StrValHint;
            }
            else if (_nd is FilterExpr && toklast != null && toklast.TkName != "(")
            {
                IExpressionNode g;
                // Climbs Parent_ links to the first open group and offers ")" once. The climb is
                // skipped right after "(" because an empty group cannot be closed.
                for (g = _nd; g != null; g = g.Parent_)
                {
                    if (g is FilterExpr && (g as FilterExpr).IsGroup)
                    {
                        colvals.Options.Add(new QToken()
                        {
                            TkType = TextToken.Kind.EndGroup.ToString(),
                            TkName = ")",
                            DisplayAs = ")"
                        });
                        break;
                    }
                }
            }
            return colvals;
        }

        #endregion


    }


}
