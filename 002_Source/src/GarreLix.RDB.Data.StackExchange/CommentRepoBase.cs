/*
 * Defines the abstract Comment repository contract and the machinery that turns order and filter
 * tokens into sorted, filtered and resumable Comment queries, either as LINQ (GenQuery) or as SQL
 * text (RepoSqlQuery). GetSortOptions builds a fresh tree of SortTokens, each pairing a
 * QueryProvider for the lead column with a SortNode whose then-bys list what may follow;
 * _buildSorter walks tokens through that tree, and NextSorters and NextFilters offer completions
 * from it. GetRepoQuery calls InitQuery, which compiles the filter into the provider and caches it
 * in static dictionaries shared by every QueryProvider; InitGlobalFilter clears that cache, so a
 * provider sees a new global filter only after its next InitQuery. Paging resumes through
 * GenSeqPredicates, which turns the last item seen into an extra predicate, while PostRefSort and
 * UserRefSort step from a comment into its post or user, extending member access and registering
 * SQL joins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarreLix.RDB.Data;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
  /// <summary>
  /// Concrete repositories derive from this and supply the abstract storage members; the static and
  /// nested members need no repository instance and plan queries over Comment sets.
  /// </summary>
  public abstract class CommentRepoBase
    : IJointSet
  {
    #region Query Provider
    /// <summary>
    /// Settable context reference for subclasses; the query code in this class does not read it and
    /// reaches repositories through cntx.CurrentDBContext instead.
    /// </summary>
    public StackExchangeRepoBase RDBContext
    {
      get;set;
    }

    /// <summary>
    /// IJointSet member; its body is left to each concrete repository.
    /// </summary>
    public abstract string NextJoin(string membname, string psetid);

    /// <summary>
    /// The Repo* members are the storage side and are left to each concrete repository; of the
    /// abstract members, the query-planning code here calls only LoadUpperPostRef and
    /// LoadUpperUserRef.
    /// </summary>
    public abstract bool RepoDoesExist(CallContext cntx);

    public abstract CommentUpdateResult RepoAddOrUpdate(CallContext cntx, Comment entity);

    public abstract Comment RepoLookupByKey(CallContext cntx, int _Id);

    public abstract Comment RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

    public abstract List<Comment> RepoLookupByNature(CallContext cntx, int _PostId, int? _UserId, DateTime _CreationDate);

    public abstract Tuple<string, bool> RepoLoadEntityText(CallContext cntx, int _Id);

    /// <summary>
    /// Called from QueryProvider.GetEntityProperty, through a repository made from
    /// cntx.CurrentDBContext, when a row's PostRef is still null, so continuation filters can read
    /// the post's values.
    /// </summary>
    public abstract Post LoadUpperPostRef(CallContext cntx, Comment entity);

    /// <summary>
    /// Called from QueryProvider.GetEntityProperty only when the comment has a UserId and its
    /// UserRef is still null.
    /// </summary>
    public abstract User LoadUpperUserRef(CallContext cntx, Comment entity);

    public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);

    public abstract IEnumerable<Comment> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);

    public abstract IEnumerable<Comment> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);

    public abstract long RepoConstraintQueryCount(CallContext cntx, CommentSetConstraints constraints, SortToken queryptr);

    public abstract ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, CommentSetConstraints[] cnstSets, SortToken queryptr);

    public abstract IEnumerable<Comment> RepoConstraintQuery(CallContext cntx, CommentSetConstraints constraints, SortToken queryptr, int? maxcount = null);

    public abstract IEnumerable<Comment> RepoConstraintQueryAll(CallContext cntx, CommentSetConstraints constraints, SortToken queryptr, int? maxcount = null);

    public abstract CommentPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Comment prevlast, int? maxblocks = null);

    public abstract IEnumerable<Comment> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Comment prevlast);

    /// <summary>
    /// Builds the sort chain for a query expression, merges the set's own filter into the user's
    /// filter tokens and primes the lead provider with the parsed filter. The token returned is the
    /// lead of the chain, not its last node, because BuildSorter hands the lead back through its
    /// out parameter. With qexpr null the chain falls back to the Id option and only the set's
    /// filter, if any, applies.
    /// </summary>
    public SortToken GetRepoQuery(QueryExpresion qexpr, CommentSet set)
    {
      SortToken sorter;

      if (qexpr == null)
      {
        List<SortToken> sopts = GetSortOptions();
        // SingleOrDefault yields null when no option has this name and throws if more than one
        // does.
        sorter = sopts.Where(d => d.Name == "Id").SingleOrDefault();
      }
      else
      {
        // Consumes qexpr.OrderTks, and through trimOrderExpr also strips comma tokens from that
        // very list.
        BuildSorter(qexpr.OrderTks, out sorter);
      }

      IExpressionNode filter = new CommentFilter();
      string filter_expr = "";
      // Filter tokens are joined with single spaces, e.g. tokens Score, > and 5 become "Score >
      // 5"; a null or empty token list leaves the text empty.
      if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
      {
        foreach (var tk in qexpr.FilterTks)
        {
          filter_expr += (filter_expr == "" ? "" : " ") + tk.TkName;
        }
      }

      #region Filter From Set Declare
      // A filter declared on the set is always enforced: used alone when the user gave none,
      // otherwise ANDed after the user's text, e.g. "( Score > 5 ) && ( setfilter )".
      if (!string.IsNullOrEmpty(set.SetFilter))
      {
        if (string.IsNullOrEmpty(filter_expr))
        {
          filter_expr = set.SetFilter;
        }
        else
        {
          filter_expr = "( " + filter_expr + " ) && ( " + set.SetFilter + " )";
        }
      }
      #endregion

      // With no text InitQuery is not called, and the provider, freshly built by GetSortOptions,
      // keeps a null _currFilter, so GenQuery adds no filter of its own.
      if (filter_expr != "")
      {
        // ParseBlock is given the root CommentFilter and must hand back that same node; any other
        // result, null included, is rejected with this exception.
        var _filter = sorter.Provider.ParseBlock(filter, filter_expr);
        if (_filter != filter)
        {
          throw new Exception("filter expression error");
        }

        (sorter.Provider as QueryProvider).InitQuery(filter);
      }

      return sorter;
    }

    /// <summary>
    /// Returns a newly built list of eight lead options: Id, PostId, UserId, CreationDate, Score
    /// and UserDisplayName, then the PostRef and UserRef references. Each call makes new tokens,
    /// providers and nodes, so directions and selections set on them by _buildSorter stay with that
    /// call's tokens. Column providers other than Id get the key list { "Id" }, so Id can be added
    /// as a final ordering and continuation key; the two reference providers get the dtToSorter
    /// tokens instead.
    /// </summary>
    public static List<SortToken> GetSortOptions(bool BackTracking = false)
    {
      List<SortToken> spool = new List<SortToken>();

      List<SortToken> dtToSorter = new List<SortToken>();
      // This Id token goes only into dtToSorter; together with the next one it forms the key
      // tokens handed to QueryFromPostRef and QueryFromUserRef.
      SortToken dt = new SortToken(new QueryFromId(new string[] { }), new IdSort(false, false, false), 0);
      dtToSorter.Add(dt);

      // Shared by both lists: it is the Id lead option and also the second key token of the
      // reference providers.
      dt = new SortToken(new QueryFromId(new string[] { }), new IdSort(false, false, false), 1);
      spool.Add(dt);
      dtToSorter.Add(dt);

      dt = new SortToken(new QueryFromPostId(new string[] { "Id" }), new PostIdSort(false, false, false), 2);
      spool.Add(dt);

      // UserId is flagged nullable and null-wrapped, matching the int? lambdas UserIdSort builds;
      // Score below is flagged the same way.
      dt = new SortToken(new QueryFromUserId(new string[] { "Id" }), new UserIdSort(true, true, false), 3);
      spool.Add(dt);

      dt = new SortToken(new QueryFromCreationDate(new string[] { "Id" }), new CreationDateSort(false, false, false), 4);
      spool.Add(dt);

      dt = new SortToken(new QueryFromScore(new string[] { "Id" }), new ScoreSort(true, true, false), 5);
      spool.Add(dt);

      dt = new SortToken(new QueryFromUserDisplayName(new string[] { "Id" }), new UserDisplayNameSort(true, false, false), 6);
      spool.Add(dt);

      // Reference options take SortToken keys rather than names; their providers turn them into
      // names lazily in RepoSqlQuery and on every call in GenQuery.
      spool.Add(new SortToken(new QueryFromPostRef(dtToSorter.ToArray()), new PostRefSort(false, false, false), 7));
      spool.Add(new SortToken(new QueryFromUserRef(dtToSorter.ToArray()), new UserRefSort(true, false, false), 8));

      return spool;
    }

    /// <summary>
    /// Removes comma tokens from the list in place, so the caller's OrderTks loses them too. The
    /// loop runs once per original element while dj only advances past kept tokens, e.g. Score ,
    /// Id: i=0 keeps Score (dj=1), i=1 removes the comma at index 1, i=2 keeps Id now at index 1.
    /// </summary>
    private static void trimOrderExpr(List<QToken> l)
    {
      int j = l.Count;

      int dj = 0;
      for (int i = 0; i < j; i++)
      {
        if (l[dj].TkName.Trim() == ",")
        {
          l.RemoveAt(dj);
        }
        else
        {
          dj++;
        }
      }
    }

    /// <summary>
    /// Returns the last node of the parsed chain and reports the first through lead; GetRepoQuery
    /// and NextFilters use only lead.
    /// </summary>
    public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
    {
      bool IsDir;
      return _buildSorter(sorters, out IsDir, out lead);
    }

    /// <summary>
    /// Walks order tokens through the option tree: the first must name a lead option, asc or desc
    /// set the direction of the token just named, and any other name must be a then-by of the
    /// current token. Example: CreationDate desc Id gives lead CreationDate with Directions[1],
    /// then its Id then-by, with IsDir false. Names match case-sensitively while asc and desc do
    /// not; an unknown name throws "sort syntax error", and an empty list returns null with lead
    /// null.
    /// </summary>
    public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
    {
      SortToken dt = null;
      lead = null;

      trimOrderExpr(sorters);

      IsDir = false;
      for (int i = 0; i < sorters.Count; i++)
      {
        if (i == 0)
        {
          List<SortToken> sopts = GetSortOptions();
          // The lambda reads sorters[i] safely because SingleOrDefault runs it at once, before i
          // changes.
          dt = sopts.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
          if (dt == null)
          {
            throw new Exception("sort syntax error");
          }
          lead = dt;
        }
        else
        {
          // A direction after another direction just overwrites CurrDir on the same token, e.g.
          // Score asc desc ends descending.
          if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
          {
            dt.CurrDir = (sorters[i].TkName.ToLower() == "asc") ? dt.Directions[0] : dt.Directions[1];
            // IsDir records that the chain ended on a direction, which NextSorters uses to choose
            // between offering columns and offering asc/desc.
            IsDir = true;
          }
          else
          {
            dt = dt.ThenBys.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();
            if (dt == null)
            {
              throw new Exception("sort syntax error");
            }
            IsDir = false;
          }
        }
      }

      // Only the final token is flagged IsNodeSelected; with no tokens nothing is flagged.
      if (dt != null)
      {
        dt.IsNodeSelected = true;
      }
      return dt;
    }

    /// <summary>
    /// Computes the completion list for an order expression in progress. At the start, after a
    /// direction or after a reference step it offers the next columns; right after a plain column
    /// it offers only asc and desc. In the first case the expression counts as closable whenever a
    /// lead exists, and CurrentExpr then carries the lead's SortExprCode.
    /// </summary>
    public static TokenOptions NextSorters(List<QToken> sorters)
    {
      SortToken lead, last;
      bool IsDir;

      // The whole token list is re-parsed on every call, which also strips its commas.
      last = _buildSorter(sorters, out IsDir, out lead);

      IEnumerable<SortToken> candidates;
      bool IsEntityCandidates = false;

      // No tokens yet: the lead options of a fresh GetSortOptions list are offered.
      if (last == null)
      {
        candidates = GetSortOptions();
      }
      else
      {
        // IsEntityCandidates records whether the candidates sit behind a reference step, which
        // changes what is offered below.
        candidates = last.ThenBys;
        IsEntityCandidates = last.IsEntityAccess;
      }

      TokenOptions result = new TokenOptions();
      result.Hint = "";
      result.CanBeClosed = false;
      result.Options = new List<QToken>();

      // Column names are offered whenever no direction is expected: at the start, after asc or
      // desc, or after a PostRef/UserRef step.
      if (last == null || IsDir || last.IsEntityAccess)
      {
        #region When when last records Entity Rerefer
        foreach (SortToken sp_i in candidates)
        {
          // Behind a reference, nodes of CurrTableSortBase type are left out of the options.
          if (IsEntityCandidates)
          {
            if (sp_i.Node is CurrTableSortBase)
              continue;
          }

          QToken tk_i = new QToken();
          tk_i.TkName = sp_i.Name;
          // Outside a reference, a CurrTableSortBase node is displayed as this instead of its
          // label.
          if (sp_i.Node is CurrTableSortBase)
          {
            tk_i.DisplayAs = "this";
          }
          else
          {
            tk_i.DisplayAs = sp_i.DisplayLabel;
          }
          tk_i.IsEntityAccess = sp_i.IsEntityAccess;

          result.Options.Add(tk_i);
        }
        #endregion

        // lead is null only when no token was parsed, so an empty order expression is never
        // closable.
        if (lead != null)
        {
          result.CurrentExpr = lead.SortExprCode;
          result.CanBeClosed = true;
        }
      }
      else
      {
        {
          // Just after a column name only direction keywords are offered, labelled from
          // StringResources and marked IsExternal.
          QToken tk_i = new QToken();
          tk_i.TkName = "asc";
          tk_i.DisplayAs = StringResources.Ascending;
          tk_i.IsExternal = true;

          result.Options.Add(tk_i);
        }
        {
          QToken tk_i = new QToken();
          tk_i.TkName = "desc";
          tk_i.DisplayAs = StringResources.Descending;
          tk_i.IsExternal = true;

          result.Options.Add(tk_i);
        }
      }

      return result;
    }

    /// <summary>
    /// Computes completions for a filter expression in progress. The order tokens are re-parsed
    /// only to reach the lead provider, whose ParseBlock reads the filter tokens into a fresh
    /// CommentFilter. The node it returns may be the root or a node inside it, as the Parent_ walk
    /// below shows; MatchOps then lists what may follow the partial text tkstr, and any failure
    /// raises "syntax error".
    /// </summary>
    public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
    {
      SortToken lead;
      BuildSorter(qexpr.OrderTks, out lead);

      CommentFilter filter = new CommentFilter();
      string filter_expr = "";
      QToken last = null;

      // Joins filter tokens with single spaces and keeps the final token for the parenthesis check
      // near the end.
      foreach (var tk in qexpr.FilterTks)
      {
        filter_expr += (filter_expr == "" ? "" : " ") + tk.TkName;
        last = tk;
      }

      IExpressionNode crntFilter = lead.Provider.ParseBlock(filter, filter_expr);

      List<TextToken> tk_s;
      string hint;

      // MatchOps starts at position 0 with leading spaces trimmed from tkstr; a null node and a
      // failed match both throw.
      if (crntFilter == null || !crntFilter.MatchOps(0, tkstr.TrimStart(), out tk_s, out hint))
      {
        throw new Exception("syntax error");
      }

      TokenOptions result = new TokenOptions();
      result.Hint = hint;
      // Closable only when parsing ended back at the root, that root is a FilterExpr and it
      // reports IsCompleted.
      result.CanBeClosed = crntFilter == filter && crntFilter is FilterExpr && (crntFilter as FilterExpr).IsCompleted;
      // With refresh true InitQuery rebuilds the predicate even if this node is cached and
      // replaces the shared cache entry, which yields FilterExprCode text for the completed
      // expression.
      if (result.CanBeClosed && qexpr.FilterTks.Count > 0)
      {
        QueryProvider prov = lead.Provider as QueryProvider;
        prov.InitQuery(crntFilter, true);

        result.CurrentExpr = prov.FilterExprCode;
      }

      result.Options = new List<QToken>();

      QToken ntk;
      foreach (TextToken item in tk_s)
      {
        // Each candidate becomes an option whose type name is the token kind and whose name and
        // display text are both the token text.
        ntk = new QToken() { TkType = item.TokenType.ToString(), TkName = item.Token_, DisplayAs = item.Token_ };
        result.Options.Add(ntk);
      }

      // With no candidates QuoteVal is set when the hint equals StringResources.StrValHint.
      if (result.Options.Count == 0)
      {
        result.QuoteVal = (hint == StringResources.StrValHint);
      }
      else if (crntFilter is FilterExpr && last != null && last.TkName != "(")
      {
        // When the last token was not an opening parenthesis, the walk climbs Parent_ from the
        // current node and offers a closing parenthesis at the first FilterExpr with IsGroup; if
        // none is found, no parenthesis is offered.
        IExpressionNode pfilter = crntFilter;
        for (; pfilter != null; pfilter = pfilter.Parent_)
        {
          if (pfilter is FilterExpr && (pfilter as FilterExpr).IsGroup)
          {
            result.Options.Add(new QToken() { TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")" });
            break;
          }
        }
      }

      return result;
    }
    #endregion

    #region Generic Query Provider
    /// <summary>
    /// Fixes both set type ids to CommentSetDS; QueryProvider derives from it and the reference
    /// providers override SetTypeID with their target set.
    /// </summary>
    public abstract class QueryProviderBase
      : QueryGenerator
    {
      public override string SetTypeID
      {
        get { return "CommentSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "CommentSetDS"; }
      }
    }
    #endregion

    #region Query Providers

    /// <summary>
    /// Declares full, first-N and paged searches that take a query string and return lists of
    /// integers, plus a cache reset and a settable parser.
    /// </summary>
    public interface ITextIndexProvider
    {
      List<int> SearchAll(CallContext cntx, string query);
      List<int> SearchFirst(CallContext cntx, string query, int number);
      List<int> SearchBlock(CallContext cntx, string query, int ipage, int pagesize);
      void ClearCache();

      DataParserBase Parser
      {
        get; set;
      }
    }

    /// <summary>
    /// Provider holding SortToken keys that builds no filter parser of its own (CreateParser
    /// returns null); its node overloads count a step and hand the work to the provider of the
    /// node's CurrThenBy.
    /// </summary>
    public class CurrentTableQueryProvider
      : QueryGenerator
    {
      private SortToken[] _keys = null;

      public override string SetTypeID
      {
        get { return "CommentSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "CommentSetDS"; }
      }

      public CurrentTableQueryProvider(SortToken[] keys)
      {
        _keys = keys;
      }

      /// <summary>
      /// The name overload resolves nothing: it counts one step and reports success with empty text
      /// and expr true.
      /// </summary>
      public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        suc = true;
        expr = true;
        steps++;

        return "";
      }

      /// <summary>
      /// Node.CurrThenBy is dereferenced without a check; the delegated provider fills term, expr
      /// and suc.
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

      /// <summary>
      /// In the initializer, p on the left is the copy's member and p on the right is this
      /// provider's, so the copy shares the lambda parameter; the _keys array is shared by
      /// reference.
      /// </summary>
      public override QueryGenerator CreateCopy()
      {
        return
          new CurrentTableQueryProvider(_keys)
          {
            p = p,
          };
      }

      public override IExpressionNode CreateParser()
      {
        return null;
      }
    }

    /// <summary>
    /// Base of the Comment providers. It keeps the active filter as an expression (_currFilter) for
    /// IQueryable sources and as a compiled delegate (_currFilter0) for in-memory ones, caches both
    /// per filter node in static dictionaries shared by every provider instance, and builds
    /// continuation predicates and SQL for the chosen sort.
    /// </summary>
    public abstract class QueryProvider
      : QueryProviderBase
    {
      /// <summary>
      /// _keys lists column names added as tie-break ordering and continuation keys; _skeys holds
      /// the keys as SortTokens for the reference providers, and RepoSqlQuery fills _keys from it
      /// when _keys is null.
      /// </summary>
      protected string[] _keys = null;
      protected SortToken[] _skeys = null;

      /// <summary>
      /// Key used in Predicates when InitQuery receives a null filter, since Dictionary rejects
      /// null keys.
      /// </summary>
      private static IExpressionNode _nullExprKey = new CommentFilter();
      /// <summary>
      /// Static, so shared by every instance of every subclass. Each value is an ArrayList of
      /// filter expression, filter text and compiled delegate at indexes 0, 1 and 2, which
      /// InitQuery writes and reads back by index.
      /// </summary>
      protected static Dictionary<IExpressionNode, System.Collections.ArrayList> Predicates = new Dictionary<IExpressionNode, System.Collections.ArrayList>();
      /// <summary>
      /// Continuation predicates keyed by "&lt;lastItem.Id&gt;_(&lt;filter text&gt;)"; each value
      /// holds expression, compiled delegate, parameter and parsed node at indexes 0 to 3, and an
      /// entry is rebuilt when it was made with a different parameter.
      /// </summary>
      protected static Dictionary<string, System.Collections.ArrayList> SeqFilters = new Dictionary<string, System.Collections.ArrayList>();

      /// <summary>
      /// Lambda parameter reused when there is no _currFilter, so repeated calls pass the same
      /// ParameterExpression to GenSeqPredicates and can hit the SeqFilters cache.
      /// </summary>
      protected ParameterExpression curr_lambda_para;
      /// <summary>
      /// Filter node most recently passed to InitQuery.
      /// </summary>
      protected IExpressionNode LocalFilterExpr;

      /// <summary>
      /// Set to the same node at the end of InitQuery; RepoSqlQuery writes it out as SQL.
      /// </summary>
      public IExpressionNode CurrFilterExpr;

      /// <summary>
      /// Sequence that GenQuery orders and filters; an IQueryable keeps every step as expression
      /// trees, any other IEnumerable uses compiled delegates.
      /// </summary>
      public IEnumerable<Comment> Source
      {
        get;
        set;
      }

      /// <summary>
      /// Text of the active filter, produced by Output in InitQuery and restored from the cache on
      /// a hit.
      /// </summary>
      public string FilterExprCode = "";
      public IExpressionNode BuildinFilterExpr;
      /// <summary>
      /// Global filter shared by all providers, grown by InitGlobalFilter with AndAlso;
      /// BuildinFilter0 below is its compiled form.
      /// </summary>
      protected static Expression<Func<Comment, bool>> BuildinFilter = null;
      protected static Func<Comment, bool> BuildinFilter0 = null;
      protected Expression<Func<Comment, bool>> _currFilter;
      protected Func<Comment, bool> _currFilter0;
      public bool IsMainList
      {
        get
        {
          return true;
        }
      }

      public abstract IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc);

      /// <summary>
      /// Adds pexpr to the static global filter and returns its text; null drops the global filter
      /// entirely. Each non-null call clears the shared Predicates cache, because cached entries
      /// embed the global filter they were built with. Example: calling with A then B leaves d
      /// =&gt; A &amp;&amp; B, compiled under the first call's parameter.
      /// </summary>
      public static string InitGlobalFilter(IExpressionNode pexpr)
      {
        if (pexpr == null)
        {
          BuildinFilter = null;
          BuildinFilter0 = null;
          return "";
        }

        if (Predicates != null)
          Predicates.Clear();

        string FilterCode;

        // The first global filter creates the parameter d; later ones reuse it so the combined
        // body refers to a single parameter, as Expression.Lambda requires of the body it wraps.
        if (BuildinFilter == null)
        {
          ParameterExpression p = Expression.Parameter(typeof(Comment), "d");
          Expression bExpr = pexpr.Output(p, true, out FilterCode); // Build Filter
          BuildinFilter = Expression.Lambda<Func<Comment, bool>>(bExpr, p);
          BuildinFilter0 = BuildinFilter.Compile();
        }
        else
        {
          ParameterExpression p = BuildinFilter.Parameters[0];
          Expression bExpr = pexpr.Output(p, true, out FilterCode); // Build Filter

          BinaryExpression body = Expression.AndAlso(BuildinFilter.Body, bExpr);
          BuildinFilter = Expression.Lambda<Func<Comment, bool>>(body, p);
          BuildinFilter0 = BuildinFilter.Compile();
        }

        return FilterCode;
      }

      public void InitQuery(IExpressionNode pexpr)
      {
        InitQuery(pexpr, false);
      }

      /// <summary>
      /// Makes pexpr the active filter. Unless refresh is set, a cached entry for the node is
      /// reused; otherwise the predicate is built, combined with any global filter, compiled and
      /// stored. With a global filter present, items whose IsRecorded is false pass the global
      /// part, so it only constrains recorded items.
      /// </summary>
      public void InitQuery(IExpressionNode pexpr, bool refresh)
      {
        LocalFilterExpr = pexpr;

        System.Collections.ArrayList pers;

        IExpressionNode ne = pexpr == null ? _nullExprKey : pexpr;
        if (refresh || !Predicates.TryGetValue(ne, out pers))
        {
          pers = new System.Collections.ArrayList();

          ParameterExpression p;
          Expression<Func<Comment, bool>> pred = null;

          if (pexpr != null)
          {
            // Reusing the global filter's parameter lets the two bodies be joined below; a fresh d
            // is made only when no global filter exists.
            p = (BuildinFilter == null) ? Expression.Parameter(typeof(Comment), "d") : BuildinFilter.Parameters[0];
            Expression bExpr = pexpr.Output(p, out FilterExprCode); // Build Filter

            pred = Expression.Lambda<Func<Comment, bool>>(bExpr, p);

          }
          else pred = null;

          // Without a global filter the user filter stands alone, and both the expression and the
          // delegate stay null when pexpr is null.
          if (BuildinFilter == null)
          {
            #region 전체 필터 조건식
            _currFilter = pred;
            if (_currFilter != null)
              _currFilter0 = _currFilter.Compile();
            else
              _currFilter0 = null;
            #endregion
          }
          else
          {
            #region 전체 필터 조건식
            // Example with global A and filter F: _currFilter becomes d => (!d.IsRecorded || A) &&
            // F.
            if (pred != null)
            {
              ParameterExpression p1 = BuildinFilter.Parameters[0];
              UnaryExpression IrreNot = Expression.Not(Expression.PropertyOrField(p1, "IsRecorded"));
              BinaryExpression IrreBuildin = Expression.OrElse(IrreNot, BuildinFilter.Body);

              _currFilter = Expression.Lambda<Func<Comment, bool>>(Expression.AndAlso(IrreBuildin, pred.Body), p1);
              _currFilter0 = _currFilter.Compile();
            }
            else
            {
              // No user filter: only the IsRecorded-guarded global part applies, d =>
              // !d.IsRecorded || A.
              ParameterExpression p1 = BuildinFilter.Parameters[0];
              UnaryExpression IrreNot = Expression.Not(Expression.PropertyOrField(p1, "IsRecorded"));
              BinaryExpression IrreBuildin = Expression.OrElse(IrreNot, BuildinFilter.Body);

              _currFilter = Expression.Lambda<Func<Comment, bool>>(IrreBuildin, p1);
              _currFilter0 = _currFilter.Compile();
            }
            #endregion
          }

          // The order must match the cache-hit branch, which reads index 0, 1 and 2 back as
          // expression, text and delegate. When pexpr is null FilterExprCode is not reassigned, so
          // the entry stores whatever text the instance already held.
          pers.Add(_currFilter);
          pers.Add(FilterExprCode);
          pers.Add(_currFilter0);

          // Add cannot collide here: without refresh the lookup just missed, and with refresh Add
          // runs only when the key is absent; an existing key is overwritten instead.
          if (!refresh || !Predicates.ContainsKey(ne))
            Predicates.Add(ne, pers);
          else Predicates[ne] = pers;
        }
        else
        {
          _currFilter = (Expression<Func<Comment, bool>>)pers[0];
          FilterExprCode = (string)pers[1];
          _currFilter0 = (Func<Comment, bool>)pers[2];
        }

        CurrFilterExpr = pexpr;
      }

      /// <summary>
      /// Drops the cache entry for key; the fields of providers already initialised from it are
      /// left as they are.
      /// </summary>
      public void RemoveFilter(IExpressionNode key)
      {
        Predicates.Remove(key);
      }

      /// <summary>
      /// Builds the predicate that resumes a query after lastItem, using the key columns in Keys.
      /// GetSeqFilterExpression yields filter text for the last item; that text is parsed with this
      /// provider's parser, compiled with lastItem bound as a constant and cached in SeqFilters.
      /// Returns the parsed node, or null with pred and pred0 null when lastItem is null; a failed
      /// text build or parse sets suc false.
      /// </summary>
      protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, Comment lastItem, string[] Keys, ParameterExpression d, out Expression<Func<Comment, bool>> pred, out Func<Comment, bool> pred0, out bool suc)
      {
        suc = true;
        pred = null;
        pred0 = null;
        IExpressionNode MultiExpr = null;

        if (lastItem != null)
        {
          string FilterExprCode;
          FilterExprCode = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
          if (!suc) return null;

          // Example: lastItem.Id 42 with filter text T gives the key "42_(T)", so the same item
          // and text reuse one compiled predicate.
          string FilterID = lastItem.Id.ToString() + "_(" + FilterExprCode + ")";

          System.Collections.ArrayList Subf = null;
          // Rebuilds on a miss or when the cached entry was compiled against another parameter,
          // because the callers AND pred.Body with _currFilter.Body under a single parameter.
          if (!SeqFilters.TryGetValue(FilterID, out Subf) || (Subf[2] as ParameterExpression) != d)
          {
            IExpressionNode FilterExpr = CreateParser();

            IExpressionNode pexpr = ParseBlock(FilterExpr, FilterExprCode);
            // ParseBlock must return the root node it was given; anything else sets suc false and
            // leaves pred null.
            if (pexpr != null && FilterExpr == pexpr)
            {
              // lastItem is embedded as a constant, so the built predicate can read this item's
              // values wherever its text refers to them.
              ConstantExpression bindRow = Expression.Constant(lastItem); // Pass next value
              string exprcode;
              Expression bExpr = pexpr.Output(d, bindRow, false, out exprcode);
              pred = Expression.Lambda<Func<Comment, bool>>(bExpr, d);
              pred0 = pred.Compile();
              // An existing entry whose parameter differed is updated in place rather than added
              // again.
              if (Subf == null)
              {
                Subf = new System.Collections.ArrayList();
                Subf.Add(pred);
                Subf.Add(pred0);
                Subf.Add(d);
                Subf.Add(FilterExpr);

                SeqFilters.Add(FilterID, Subf);
              }
              else
              {
                Subf[0] = pred;
                Subf[1] = pred0;
                Subf[2] = d;
                Subf[3] = FilterExpr;
              }
              MultiExpr = FilterExpr;
            }
            else suc = false;
          }
          else
          {
            pred = Subf[0] as Expression<Func<Comment, bool>>;
            pred0 = Subf[1] as Func<Comment, bool>;
            MultiExpr = Subf[3] as IExpressionNode;
          }

          return MultiExpr;
        }

        return null;
      }

      /// <summary>
      /// Turns a Comment property name into text for a continuation filter. Plain columns give a
      /// reference such as "lastItem.Id", or "lastItem.PostRef.Id" when Path is "PostRef.";
      /// nullable columns whose value on the row is null give the literal null with expr false.
      /// Known names set term true, and unknown names set suc false and return empty text.
      /// </summary>
      public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        expr = true;
        suc = true;

        // Only the nullable and date cases read the row; the others just name the member.
        Comment row = GetItem(item, false);

        switch (Name)
        {
          case "Id":
            term = true;
            return "lastItem."+Path+"Id";

          case "PostId":
            term = true;
            return "lastItem." + Path + "PostId";

          case "UserId":
            {
              term = true;
              int? x = row.UserId;
              if (x == null)
              {
                expr = false;
                return "null";
              }
              return "lastItem." + Path + "UserId";
            }

          case "CreationDate":
            expr = false;
            term = true;
            // Written as a literal rather than a lastItem reference, hence expr false; the
            // invariant culture keeps the text the same whatever the thread's culture, e.g. a
            // value printed as yyyy-MM-dd HH:mm:ss.fff followed by " Utc".
            return row.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";

          case "Text":
            term = true;
            return "lastItem." + Path + "Text";

          case "Score":
            {
              term = true;
              int? x = row.Score;
              if (x == null)
              {
                expr = false;
                return "null";
              }
              return "lastItem."+Path+"Score";
            }

          case "UserDisplayName":
            {
              term = true;
              string s = row.UserDisplayName;
              if (s == null)
              {
                expr = false;
                return "null";
              }
              return "lastItem."+Path+"UserDisplayName";
            }
        }

        suc = false;
        return "";
      }

      public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
      }

      /// <summary>
      /// Node form of the lookup. With Prefix true a column gives "lastItem." + Path + name, with
      /// Prefix false just Path + name, which is how a reference step asks its child for a relative
      /// path. For PostRef and UserRef the call recurses into the node's CurrThenBy through that
      /// node's provider.
      /// </summary>
      public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
      {
        expr = true;
        suc = true;

        // When the previous node stepped through a reference, GetItem reads only the last segment
        // of Path from item.
        Comment row = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
        string expr_;

        switch (Node.Name)
        {

          case "Id":
            term = true;
            if (Prefix) return "lastItem."+ Path+"Id";
            return this.Path+"Id";


          case "PostId":
            term = true;
            if (Prefix) return "lastItem." + Path + "PostId";
            return this.Path + "PostId";


          case "UserId":
            {
              term = true;
              int? x = row.UserId;
              if (x == null)
              {
                expr = false;
                return "null";
              }
              if (Prefix) return "lastItem." + Path + "UserId";
              return this.Path+"UserId";
            }

          case "CreationDate":
            expr = false;
            term = true;
            return row.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";

          case "Text":
            term = true;
            if (Prefix) return "lastItem." + Path + "Text";
            return this.Path+"Text";


          case "Score":
            {
              term = true;
              int? x = row.Score;
              if (x == null)
              {
                expr = false;
                return "null";
              }
              if (Prefix) return "lastItem."+ Path + "Score";
              return this.Path + "Score";
            }

          case "UserDisplayName":
            {
              term = true;
              string s = row.UserDisplayName;
              if (s == null)
              {
                expr = false;
                return "null";
              }
              if (Prefix) return "lastItem." + Path + "UserDisplayName";
              return this.Path + "UserDisplayName";
            }


          case "PostRef":
            {
              if (Node.CurrThenBy == null)
              {
                suc = false;
                return null;
              }

              // steps counts each reference hop taken while resolving the path.
              steps++;

              // The child's Path gets "PostRef." appended, so with an empty Path here a child Id
              // comes back as "PostRef.Id" and, with Prefix, becomes "lastItem.PostRef.Id".
              Node.CurrThenBy.Provider.Path = Path + "PostRef.";

              Comment entity = row;
              // The related post is loaded on demand through a repository made from the call
              // context, and only when a context is given; without cntx the row's current PostRef
              // is used as is.
              if (cntx != null && entity.PostRef == null)
              {
                CommentRepoBase Repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateCommentRepo();

                entity.PostRef = Repo.LoadUpperPostRef(cntx, entity);
              }

              string expr_item;
              if (Prefix)
              {
                expr_item = Node.CurrThenBy.Provider.GetEntityProperty(cntx, row, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                // A literal such as null or a date (expr false) must not get the lastItem prefix.
                if (expr)
                {
                  expr_ = "lastItem." + expr_item;
                }
                else expr_ = expr_item;
              }
              else
              {
                expr_ = Node.CurrThenBy.Provider.GetEntityProperty(cntx, row, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
              }

              if (!suc) return null;

              return expr_;
            }


          case "UserRef":
            {
              if (Node.CurrThenBy == null)
              {
                suc = false;
                return null;
              }

              steps++;

              Node.CurrThenBy.Provider.Path = Path + "UserRef.";

              Comment entity = row;
              if (cntx != null)
              {
                // A user is looked up only when UserId has a value, so a comment without a user
                // keeps UserRef null.
                if (entity.UserId.HasValue && entity.UserRef == null)
                {
                  CommentRepoBase Repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateCommentRepo();

                  entity.UserRef = Repo.LoadUpperUserRef(cntx, entity);
                }
              }

              string expr_item;
              // With no related user the step resolves to the literal null with term false instead
              // of descending into the child.
              if (entity.UserRef == null)
              {
                term = false;
                expr_ = "null";
              }
              else
              {
                if (Node.CurrThenBy == null)
                {
                  term = false;
                  expr_ = null;
                }
                else if (Prefix)
                {
                  expr_item = Node.CurrThenBy.Provider.GetEntityProperty(cntx, row, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                  if (expr)
                  {
                    expr_ = "lastItem." + expr_item;
                  }
                  else expr_ = expr_item;
                }
                else
                {
                  expr_ = Node.CurrThenBy.Provider.GetEntityProperty(cntx, row, Node.CurrThenBy, false, ref steps, ref term, out expr, out suc);
                }
              }

              if (!suc) return null;

              return expr_;
            }

        }

        suc = false;
        return "";
      }

      public override IExpressionNode CreateParser()
      {
        return new CommentFilter();
      }

      /// <summary>
      /// Resolves the object that Path points to, starting from item, by reading public properties
      /// by name through reflection. An empty Path returns item itself; with last true only the
      /// final segment is read from item, otherwise every segment is followed, e.g. Path "PostRef."
      /// reads item.PostRef. The result is cast with as Comment, so an object of any other type
      /// comes back as null.
      /// </summary>
      protected Comment GetItem(object item, bool last)
      {
        if (this.Path.Trim() == "")
          return item as Comment;
        else
        {
          string path = this.Path.TrimEnd('.');
          string[] ps = path.Split('.');
          object x = item;
          if (last)
          {
            var type = x.GetType();
            var prop = type.GetProperty(ps[ps.Length-1]);
            x = prop.GetValue(x, null);
          }
          else
          {
            for (int i = 0; i < ps.Length; i++)
            {
              var type = x.GetType();
              var prop = type.GetProperty(ps[i]);
              x = prop.GetValue(x, null);
            }
          }
          return x as Comment;
        }
      }

      /// <summary>
      /// Builds the SQL parts of a query: ORDER BY from the sort chain plus any missing key
      /// columns, joins collected in a SetRefTree, and WHERE text combining the continuation
      /// predicate, the active filter and the call context's Comment filter. Returns null with suc
      /// false when the continuation predicate cannot be built.
      /// </summary>
      public SqlQueryExpr RepoSqlQuery(CallContext cntx, CommentRepoBase repo, IRepoSpecs rspecs, Comment lastItem, out bool suc, out SetRefTree joins)
      {
        // Reference providers hold their keys as SortTokens; the names are taken once and kept in
        // _keys for later calls.
        if (_keys == null && _skeys != null)
        {
          List<string> skeyNames = new List<string>();
          foreach (SortToken k in _skeys)
          {
            skeyNames.Add(k.Name);
          }
          _keys = skeyNames.ToArray();
        }

        suc = true;

        joins = null;

        SqlQueryExpr sqlexpr = new SqlQueryExpr();

        joins = new SetRefTree();

        // The sort chain writes its own ORDER BY terms and joins first, so key columns added below
        // come after them.
        Sorter.ToSql(cntx, rspecs, sqlexpr, joins);

        #region Apply indexing
        // Key columns not already on the chain's forward path are appended so the ordering can be
        // resumed exactly. Entity-access tokens, and tokens reached right after one, are skipped.
        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              // The key token takes the lead token's direction before it writes its own ORDER BY
              // term.
              srot.CurrDir = Sorter.CurrDir;
              srot.ToSql(cntx, rspecs, sqlexpr, joins);
            }
          }
        }
        #endregion

        #region Apply filter
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;

        ParameterExpression p;
        // The continuation predicate is built on _currFilter's parameter when there is one,
        // otherwise on the provider's reusable parameter.
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        IExpressionNode MultiExpr = GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (MultiExpr != null)
        {
          string exprcode;
          // The continuation filter is written straight into sqlexpr, with lastItem supplying the
          // values it refers to.
          MultiExpr.ToSql(cntx, rspecs, sqlexpr, joins, lastItem, false, out exprcode);

          if (CurrFilterExpr != null)
          {
            SqlQueryExpr CurrFilterSql = new SqlQueryExpr();
            string dummy;
            CurrFilterExpr.ToSql(cntx, rspecs, CurrFilterSql, joins, lastItem, false, out dummy);

            // Wraps the continuation text so the two combine as "( seq ) And ( filter )".
            sqlexpr.FilterExpr.Insert(0, "( ");
            sqlexpr.FilterExpr.Append(" ) And ( " + CurrFilterSql.FilterExpr + " )");
          }

          {
            // The call context may supply a filter for the Comment set; it is applied only when it
            // is an IExpressionNode.
            var s = cntx.ContextFilterExpr("Comment");
            if (s != null && (s is IExpressionNode))
            {
              IExpressionNode filterExpr = s as IExpressionNode;

              SqlQueryExpr CtxFilterSql = new SqlQueryExpr();
              string dummy;
              filterExpr.ToSql(cntx, rspecs, CtxFilterSql, joins, lastItem, false, out dummy);

              // All three parts give "( seq ) And ( filter ) And ( context )"; without an active
              // filter the result is "( seq ) And ( context )".
              if (CurrFilterExpr != null)
              {
                sqlexpr.FilterExpr.Append(" And ( " + CtxFilterSql.FilterExpr + " )");
              }
              else
              {
                sqlexpr.FilterExpr.Insert(0, "( ");
                sqlexpr.FilterExpr.Append(" ) And ( " + CtxFilterSql.FilterExpr + " )");
              }
            }
          }
        }
        else
        {
          // No continuation: the active filter writes directly into sqlexpr, and a context filter
          // makes it "( filter ) And ( context )".
          if (CurrFilterExpr != null)
          {
            string dummy;
            CurrFilterExpr.ToSql(cntx, rspecs, sqlexpr, joins, lastItem, false, out dummy);

            #region Security Filter
            var s = cntx.ContextFilterExpr("Comment");
            if (s != null && (s is IExpressionNode))
            {
              IExpressionNode filterExpr = s as IExpressionNode;

              SqlQueryExpr CtxFilterSql = new SqlQueryExpr();
              filterExpr.ToSql(cntx, rspecs, CtxFilterSql, joins, lastItem, false, out dummy);

              sqlexpr.FilterExpr.Insert(0, "( ");
              sqlexpr.FilterExpr.Append(" ) And ( " + CtxFilterSql.FilterExpr + " )");
            }
            #endregion
          }
          else
          {
            #region Security Filter
            // Neither a continuation nor an active filter: only the context filter applies,
            // written directly without parentheses.
            var s = cntx.ContextFilterExpr("Comment");
            if (s != null && (s is IExpressionNode))
            {
              IExpressionNode filterExpr = s as IExpressionNode;

              string dummy;
              filterExpr.ToSql(cntx, rspecs, sqlexpr, joins, lastItem, false, out dummy);
            }
            #endregion
          }
        }
        #endregion

        return sqlexpr;
      }
    }
    #endregion

    #region Regular Query Providers

    #region QueryProvider for _keys = "Id"
    /// <summary>
    /// Lead provider ordering comments by Id. GenQuery orders Source, lets the chosen then-bys add
    /// their orderings, appends key columns not yet used, then applies the continuation predicate
    /// and the active filter. GetSortOptions gives it an empty key list, so the key step does
    /// nothing for it.
    /// </summary>
    public class QueryFromId
      : QueryProvider
    {
      public QueryFromId(string[] keys)
      {
        _keys = keys;
      }

      /// <summary>
      /// IQueryable sources stay on Queryable so every step remains part of the expression tree;
      /// other sequences go through Enumerable with compiled delegates. Returns null with suc false
      /// when a then-by, key or continuation step fails.
      /// </summary>
      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        // Sorter.Ascending picks the direction of the first ordering, which every later step
        // builds on with ThenBy.
        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.Id);
          else
            prov = Enumerable.OrderBy(Source, d => d.Id);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.Id);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.Id);
        }

        // The then-by chain chosen in the order expression appends its orderings onto the sequence
        // already ordered by the lead.
        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        // Keys named in _keys are looked up among the lead's then-bys; names already on
        // Sorter.ForwardPath are skipped so no column is ordered twice.
        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            // A key reached right after a reference step is skipped as well, like entity-access
            // keys.
            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              // Append gets Sorter.Ascending explicitly, so the key follows the lead's direction
              // rather than its own.
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        // The continuation predicate must use _currFilter's parameter so the two bodies can be
        // ANDed into one lambda below.
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        // Leaves pred null when lastItem is null, as on a first page.
        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        // Both present: the expression form ANDs the two bodies, and the in-memory form chains the
        // two delegates.
        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            // The lambda reads the _currFilter0 field each time an item is tested, so a later
            // InitQuery on this provider changes what a not yet enumerated result filters.
            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        // The Where clause comes after ordering; an IQueryable gets the expression, any other
        // sequence the combined delegate when one exists, else pred0.
        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      /// <summary>
      /// The copy shares the lambda parameter and the _keys array reference.
      /// </summary>
      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromId(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "PostId"
    /// <summary>
    /// Orders by PostId first and otherwise takes the same steps as QueryFromId; GetSortOptions
    /// gives it the key Id, so Id can be added as a final ordering when the chain does not use it
    /// yet.
    /// </summary>
    public class QueryFromPostId
      : QueryProvider
    {
      public QueryFromPostId(string[] keys)
      {
        _keys = keys;
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.PostId);
          else
            prov = Enumerable.OrderBy(Source, d => d.PostId);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.PostId);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.PostId);
        }

        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        // Example: lead PostId DESC, with Id among the then-bys but not on the forward path,
        // appends a descending ordering on Id, so comments of one post keep a fixed order between
        // pages.
        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromPostId(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "UserId"
    /// <summary>
    /// Same steps as QueryFromId with UserId as the lead. UserId is int?, so in memory the default
    /// comparer ranks comments without a user before all others when ascending and after them when
    /// descending.
    /// </summary>
    public class QueryFromUserId
      : QueryProvider
    {
      public QueryFromUserId(string[] keys)
      {
        _keys = keys;
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        // The lambdas here return int?, so OrderBy and OrderByDescending use the nullable comparer
        // for in-memory sources.
        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.UserId);
          else
            prov = Enumerable.OrderBy(Source, d => d.UserId);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.UserId);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.UserId);
        }

        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromUserId(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "CreationDate"
    /// <summary>
    /// Same steps as QueryFromId with CreationDate as the lead; the Id key orders comments created
    /// at the same instant.
    /// </summary>
    public class QueryFromCreationDate
      : QueryProvider
    {
      public QueryFromCreationDate(string[] keys)
      {
        _keys = keys;
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        // Ordering on the DateTime value compares by its ticks in memory.
        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.CreationDate);
          else
            prov = Enumerable.OrderBy(Source, d => d.CreationDate);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.CreationDate);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.CreationDate);
        }

        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromCreationDate(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "Score"
    /// <summary>
    /// Same steps as QueryFromId with Score, an int?, as the lead; in memory null scores come first
    /// when ascending, and the Id key fixes the order among equal scores.
    /// </summary>
    public class QueryFromScore
      : QueryProvider
    {
      public QueryFromScore(string[] keys)
      {
        _keys = keys;
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.Score);
          else
            prov = Enumerable.OrderBy(Source, d => d.Score);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.Score);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.Score);
        }

        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromScore(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "UserDisplayName"
    /// <summary>
    /// Same steps as QueryFromId with UserDisplayName as the lead. In memory, strings compare with
    /// the default comparer, which is culture-sensitive and ranks null before any string when
    /// ascending.
    /// </summary>
    public class QueryFromUserDisplayName
      : QueryProvider
    {
      public QueryFromUserDisplayName(string[] keys)
      {
        _keys = keys;
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        if (Sorter.Ascending)
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderBy(Source as IQueryable<Comment>, d => d.UserDisplayName);
          else
            prov = Enumerable.OrderBy(Source, d => d.UserDisplayName);
        }
        else
        {
          if (Source is IQueryable<Comment>)
            prov = Queryable.OrderByDescending(Source as IQueryable<Comment>, d => d.UserDisplayName);
          else
            prov = Enumerable.OrderByDescending(Source, d => d.UserDisplayName);
        }

        if (Sorter.CurrThenBy != null)
        {
          Sorter.CurrThenBy.Node.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_keys != null && _keys.Length > 0)
        {
          var srots = Sorter.ThenBys.Where(d => _keys.Contains(d.Name));

          SortToken[] fpath = Sorter.ForwardPath;

          foreach (var srot in srots)
          {
            // Entity access only apply when last OrderBy.
            if (srot.IsEntityAccess)
              continue;

            if (srot.PrevBy != null && srot.PrevBy.IsEntityAccess)
              continue;

            bool found = false;

            foreach (var p_i in fpath)
            {
              if (p_i.Name == srot.Name)
              {
                found = true;
                break;
              }
            }

            if (!found)
            {
              srot.CurrDir = Sorter.CurrDir;
              SortNode cntxSorter;
              srot.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
              if (!suc)
                return null;
            }
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p = null;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        GenSeqPredicates(cntx, lastItem, _keys, p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromUserDisplayName(_keys)
          {
            p = p,
            _keys = _keys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "PostRef"
    /// <summary>
    /// Lead provider ordering comments by fields of their post; SetTypeID names the post set while
    /// the parent stays the comment set. GenQuery lets the PostRef node step into the post, orders
    /// by the post-side node it reaches, then by that node's then-bys, then by each key token; keys
    /// arrive as SortTokens, and GetSortOptions passes two Id tokens.
    /// </summary>
    public class QueryFromPostRef
      : QueryProvider
    {
      public QueryFromPostRef(SortToken[] keys)
      {
        _skeys = keys;
      }

      public override string SetTypeID
      {
        get { return "PostSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "CommentSetDS"; }
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        // An identity Select gives a fresh sequence to order; for in-memory sources it is no
        // longer an IOrderedEnumerable, so the first Append starts with OrderBy rather than
        // ThenBy.
        if (Source is IQueryable<Comment>)
          prov = (Source as IQueryable<Comment>).Select(d => d);
        else
          prov = Source.Select(d => d);

        SortNode cntxSorter;
        // cntxSorter receives the node the reference step finally appended, whose then-bys are
        // applied next.
        Sorter.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
        if (!suc)
          return null;

        if (cntxSorter.CurrThenBy != null)
        {
          cntxSorter.CurrThenBy.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_skeys != null && _skeys.Length > 0)
        {
          // Each key token appends its ordering in array order, all with the lead's direction.
          foreach (var k in _skeys)
          {
            k.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
            if (!suc)
              return null;
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        // Key names for the continuation predicate are rebuilt from _skeys on every call.
        List<string> _skeys_ = new List<string>();
        foreach (SortToken k in _skeys)
        {
          _skeys_.Add(k.Name);
        }

        GenSeqPredicates(cntx, lastItem, _skeys_.ToArray(), p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromPostRef(_skeys)
          {
            p = p,
            _skeys = _skeys,
          };
      }
    }
    #endregion

    #region QueryProvider for _keys = "UserRef"
    /// <summary>
    /// Counterpart of QueryFromPostRef that steps from a comment into its user; SetTypeID names the
    /// user set while the parent stays the comment set.
    /// </summary>
    public class QueryFromUserRef
      : QueryProvider
    {
      public QueryFromUserRef(SortToken[] keys)
      {
        _skeys = keys;
      }

      public override string SetTypeID
      {
        get { return "UserSetDS"; }
      }
      public override string ParentSetTypeID
      {
        get { return "CommentSetDS"; }
      }

      public override IEnumerable<Comment> GenQuery(CallContext cntx, Comment lastItem, out bool suc)
      {
        suc = true;

        IEnumerable<Comment> prov;

        if (Source is IQueryable<Comment>)
          prov = (Source as IQueryable<Comment>).Select(d => d);
        else
          prov = Source.Select(d => d);

        SortNode cntxSorter;
        // Hands the whole ordering to the UserRef node, which reads the user through d.UserRef.
        Sorter.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
        if (!suc)
          return null;

        if (cntxSorter.CurrThenBy != null)
        {
          cntxSorter.CurrThenBy.UpdateQuery<Comment>(ref prov, out suc);
          if (!suc)
            return null;
        }

        if (_skeys != null && _skeys.Length > 0)
        {
          foreach (var k in _skeys)
          {
            k.Node.Append<Comment>(ref prov, Sorter.Ascending, out cntxSorter, out suc);
            if (!suc)
              return null;
          }
        }

        ///////////////////////////////////////////////////////////////////
        // Generating from Multi Predicates, Where clause's expression ///
        /////////////////////////////////////////////////////////////////
        Expression<Func<Comment, bool>> pred = null;
        Func<Comment, bool> pred0 = null;
        Func<Comment, bool> pred_0 = null;

        ParameterExpression p;
        if (_currFilter != null)
        {
          p = _currFilter.Parameters[0];
        }
        else
        {
          if (curr_lambda_para == null)
            curr_lambda_para = Expression.Parameter(typeof(Comment), "d");
          p = curr_lambda_para;
        }

        List<string> _skeys_ = new List<string>();
        foreach (SortToken k in _skeys)
        {
          _skeys_.Add(k.Name);
        }

        GenSeqPredicates(cntx, lastItem, _skeys_.ToArray(), p, out pred, out pred0, out suc);
        if (!suc)
          return null;

        if (_currFilter != null)
        {
          if (pred != null)
          {
            var body = Expression.AndAlso(pred.Body, _currFilter.Body);
            pred = Expression.Lambda<Func<Comment, bool>>(body, p);

            Func<Comment, bool> _pred0 = d => pred0(d) && _currFilter0(d);
            pred_0 = _pred0;
          }
          else
          {
            pred = _currFilter;
            pred0 = _currFilter0;
          }
        }

        if (pred != null)
        {
          if (prov is IQueryable<Comment>)
            prov = Queryable.Where(prov as IQueryable<Comment>, pred);
          else
            prov = Enumerable.Where(prov, pred_0 != null ? pred_0 : pred0);
        }

        return prov;
      }

      public override QueryGenerator CreateCopy()
      {
        return
          new QueryFromUserRef(_skeys)
          {
            p = p,
            _skeys = _skeys,
          };
      }
    }
    #endregion



    #endregion

    #region Regular Sort Nodes
    #region IdSort
    /// <summary>
    /// Sort step on Comment.Id. Append adds an OrderBy or ThenBy on Id to a sequence, ToSql adds
    /// the column to ORDER BY, and loadOptions lists what may follow it. Next is always null and
    /// assignments to it are ignored, so a column node ends a reference path.
    /// </summary>
    public class IdSort
      : SortNode
    {
      public IdSort()
      {
      }

      /// <summary>
      /// Flags for nullability, null wrapping and item naming, kept on the base class; the
      /// four-argument form also sets IsBool.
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
        get
        {
          return "Id";
        }
      }
      public override string Property
      {
        get
        {
          return "Id";
        }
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

      /// <summary>
      /// Appends this column, then lets the chosen then-by append itself and recurse, so a chain A,
      /// B, C yields successive orderings on A, B and C; a failed step stops the descent.
      /// </summary>
      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      /// <summary>
      /// Asc overrides the node's own direction when given; GenQuery passes Sorter.Ascending for
      /// key columns.
      /// </summary>
      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Expression<Func<T, int>> lambda;

        ParameterExpression p;
        // Reuses the provider's parameter so this lambda matches others built for the same chain;
        // a new d is made only when none is set.
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        // When Accessor is set the key is read through it, accessor.Id, rather than straight from
        // the parameter.
        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "Id"), p) as Expression<Func<T, int>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), p) as Expression<Func<T, int>>;

        // The compiled delegate serves in-memory sequences while queryable ones get the
        // expression; the as cast above yields null if the property's type is not int.
        Func<T, int> func = lambda.Compile();

        // IOrderedQueryable is tested before IQueryable, and IOrderedEnumerable before a plain
        // sequence, because an ordered sequence also matches the broader type; an already ordered
        // sequence gets ThenBy so earlier keys stay primary.
        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      /// <summary>
      /// Form used when a reference node hands over its member-access expression cac; the key
      /// becomes cac.Id, and the parameter is stored on the provider for later steps.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, int>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, int>>;
        Func<T, int> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      /// <summary>
      /// Adds the Id column to sqlexpr.OrderExpr, preceded by ", " when terms are already there.
      /// Before any reference step the column is qualified with the mapped schema and the Comments
      /// table; after one, PathAppended is set and CurrentPath holds the join alias path. Example,
      /// if mapSchema("dbo") gives "dbo." and the quotes are [ and ]: "dbo.[Comments].[Id] ASC".
      /// The direction comes from this.Ascending, not from an argument.
      /// </summary>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"Id" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"Id" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// Fills _thenBys with what may follow Id: the other five Comment columns, then PostRef and
      /// UserRef. When this node is not at the top of a chain the candidates are marked the same
      /// way, and the first CurrTableSortBase among the previous node's then-bys is offered too.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new PostIdSort(false, false, false, false)
            , new UserIdSort(true, true, false, false)
            , new CreationDateSort(false, false, false, false)
            , new ScoreSort(true, true, false, false)
            , new UserDisplayNameSort(true, false, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region PostIdSort
    /// <summary>
    /// Sort step on Comment.PostId, an int; its members follow IdSort's pattern with PostId as the
    /// key.
    /// </summary>
    public class PostIdSort
      : SortNode
    {
      public PostIdSort()
      {
      }

      public PostIdSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsItemNamed = isnamed;
      }

      public PostIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsBool = isbool;
        IsItemNamed = isnamed;
      }

      public override SortNode CreateNode()
      {
        return new PostIdSort();
      }

      public override string Name
      {
        get
        {
          return "PostId";
        }
      }
      public override string Property
      {
        get
        {
          return "PostId";
        }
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
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Expression<Func<T, int>> lambda;

        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "PostId"), p) as Expression<Func<T, int>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PostId"), p) as Expression<Func<T, int>>;

        Func<T, int> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, int>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "PostId"), p) as Expression<Func<T, int>>;
        Func<T, int> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          // Example, under the same quoting as in IdSort and with a term already present: ",
          // dbo.[Comments].[PostId] DESC".
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"PostId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"PostId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// The candidates leave out PostId itself, so a column never follows itself directly.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new IdSort(false, false, false, false)
            , new UserIdSort(true, true, false, false)
            , new CreationDateSort(false, false, false, false)
            , new ScoreSort(true, true, false, false)
            , new UserDisplayNameSort(true, false, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region UserIdSort
    /// <summary>
    /// Sort step on Comment.UserId; the property is int?, so its lambdas are typed Func&lt;T,
    /// int?&gt;, and otherwise it follows IdSort.
    /// </summary>
    public class UserIdSort
      : SortNode
    {
      public UserIdSort()
      {
      }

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
        get
        {
          return "UserId";
        }
      }
      public override string Property
      {
        get
        {
          return "UserId";
        }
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
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        // Typed int? to match the property; typed int, the as cast in the assignment below would
        // yield null.
        Expression<Func<T, int?>> lambda;

        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "UserId"), p) as Expression<Func<T, int?>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "UserId"), p) as Expression<Func<T, int?>>;

        Func<T, int?> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, int?>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "UserId"), p) as Expression<Func<T, int?>>;
        Func<T, int?> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"UserId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"UserId" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// Candidates are every other Comment column plus both reference steps, marked like IdSort's.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new IdSort(false, false, false, false)
            , new PostIdSort(false, false, false, false)
            , new CreationDateSort(false, false, false, false)
            , new ScoreSort(true, true, false, false)
            , new UserDisplayNameSort(true, false, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region CreationDateSort
    /// <summary>
    /// Sort step on Comment.CreationDate with DateTime lambdas; otherwise it follows IdSort.
    /// </summary>
    public class CreationDateSort
      : SortNode
    {
      public CreationDateSort()
      {
      }

      public CreationDateSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsItemNamed = isnamed;
      }

      public CreationDateSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsBool = isbool;
        IsItemNamed = isnamed;
      }

      public override SortNode CreateNode()
      {
        return new CreationDateSort();
      }

      public override string Name
      {
        get
        {
          return "CreationDate";
        }
      }
      public override string Property
      {
        get
        {
          return "CreationDate";
        }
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
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        // The lambda type must match DateTime exactly for the as cast below to succeed.
        Expression<Func<T, DateTime>> lambda;

        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "CreationDate"), p) as Expression<Func<T, DateTime>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CreationDate"), p) as Expression<Func<T, DateTime>>;

        Func<T, DateTime> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, DateTime>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "CreationDate"), p) as Expression<Func<T, DateTime>>;
        Func<T, DateTime> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"CreationDate" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// Candidates are every other Comment column plus both reference steps.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new IdSort(false, false, false, false)
            , new PostIdSort(false, false, false, false)
            , new UserIdSort(true, true, false, false)
            , new ScoreSort(true, true, false, false)
            , new UserDisplayNameSort(true, false, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region ScoreSort
    /// <summary>
    /// Sort step on Comment.Score, an int?, with Func&lt;T, int?&gt; lambdas; otherwise it follows
    /// IdSort.
    /// </summary>
    public class ScoreSort
      : SortNode
    {
      public ScoreSort()
      {
      }

      public ScoreSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsItemNamed = isnamed;
      }

      public ScoreSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsBool = isbool;
        IsItemNamed = isnamed;
      }

      public override SortNode CreateNode()
      {
        return new ScoreSort();
      }

      public override string Name
      {
        get
        {
          return "Score";
        }
      }
      public override string Property
      {
        get
        {
          return "Score";
        }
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
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        // Typed int? to match the nullable Score property.
        Expression<Func<T, int?>> lambda;

        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "Score"), p) as Expression<Func<T, int?>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Score"), p) as Expression<Func<T, int?>>;

        Func<T, int?> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, int?>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "Score"), p) as Expression<Func<T, int?>>;
        Func<T, int?> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"Score" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"Score" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// Candidates are every other Comment column plus both reference steps.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new IdSort(false, false, false, false)
            , new PostIdSort(false, false, false, false)
            , new UserIdSort(true, true, false, false)
            , new CreationDateSort(false, false, false, false)
            , new UserDisplayNameSort(true, false, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region UserDisplayNameSort
    /// <summary>
    /// Sort step on Comment.UserDisplayName with string lambdas; otherwise it follows IdSort.
    /// </summary>
    public class UserDisplayNameSort
      : SortNode
    {
      public UserDisplayNameSort()
      {
      }

      public UserDisplayNameSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsItemNamed = isnamed;
      }

      public UserDisplayNameSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;
        IsBool = isbool;
        IsItemNamed = isnamed;
      }

      public override SortNode CreateNode()
      {
        return new UserDisplayNameSort();
      }

      public override string Name
      {
        get
        {
          return "UserDisplayName";
        }
      }
      public override string Property
      {
        get
        {
          return "UserDisplayName";
        }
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
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        if (dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        // In memory the string key is ordered with the default comparer, which is
        // culture-sensitive.
        Expression<Func<T, string>> lambda;

        ParameterExpression p;
        if (Provider.p == null)
          p = Expression.Parameter(typeof(T), "d");
        else
          p = Provider.p;

        if (Provider.Accessor == null)
          lambda = Expression.Lambda(Expression.PropertyOrField(p, "UserDisplayName"), p) as Expression<Func<T, string>>;
        else
          lambda = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "UserDisplayName"), p) as Expression<Func<T, string>>;

        Func<T, string> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = this;
        bool p_Asc = Asc.HasValue ? Asc.Value : this.Ascending;

        Provider.p = p;

        Expression<Func<T, string>> lambda = Expression.Lambda(Expression.PropertyOrField(cac, "UserDisplayName"), p) as Expression<Func<T, string>>;
        Func<T, string> func = lambda.Compile();

        if (Enum is IOrderedQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.ThenBy(Enum as IOrderedQueryable<T>, lambda);
          else
            Enum = Queryable.ThenByDescending(Enum as IOrderedQueryable<T>, lambda);
        }
        else if (Enum is IQueryable<T>)
        {
          if (p_Asc == true)
            Enum = Queryable.OrderBy(Enum as IQueryable<T>, lambda);
          else
            Enum = Queryable.OrderByDescending(Enum as IQueryable<T>, lambda);
        }
        else if (Enum is IOrderedEnumerable<T>)
        {
          if (p_Asc == true)
            Enum = Enumerable.ThenBy(Enum as IOrderedEnumerable<T>, func);
          else
            Enum = Enumerable.ThenByDescending(Enum as IOrderedEnumerable<T>, func);
        }
        else
        {
          if (p_Asc == true)
            Enum = Enumerable.OrderBy(Enum, func);
          else
            Enum = Enumerable.OrderByDescending(Enum, func);
        }
      }

      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        string comma = sqlexpr.OrderExpr.Length > 0 ? ", " : "";
        if (!sqlexpr.PathAppended)
        {
          sqlexpr.OrderExpr.Append(comma + rspecs.mapSchema("dbo") + rspecs._elq + "Comments" + rspecs._erq + "." + rspecs._elq +"UserDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
        else
        {
          sqlexpr.OrderExpr.Append(comma + sqlexpr.CurrentPath + rspecs._elq +"UserDisplayName" + rspecs._erq + " " + (this.Ascending ? "ASC" : "DESC"));
        }
      }

      /// <summary>
      /// Candidates are every other Comment column plus both reference steps.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = new List<SortNode>(
          new SortNode[] 
          { 
            new IdSort(false, false, false, false)
            , new PostIdSort(false, false, false, false)
            , new UserIdSort(true, true, false, false)
            , new CreationDateSort(false, false, false, false)
            , new ScoreSort(true, true, false, false)
          }
        );

        opt.AddRange(new SortNode[] { new PostRefSort(false, false, false), new UserRefSort(true, false, false) });

        if (!this.IsTopChain)
        {
          #region No interested in Reverse Evaluated nodes
          foreach (var n_i in opt)
          {
            n_i.IsTopChain = false;
          }
          #endregion

          #region Last Entity Property Access
          if (this.PrevBy != null)
          {
            foreach (var n_i in this.PrevBy.ThenBys)
            {
              if (n_i is CurrTableSortBase)
              {
                opt.Add(n_i);
                break;
              }
            }
          }
          #endregion
        }

        _thenBys = opt.ToArray();
      }
    }
    #endregion
    #region PostRefSort
    /// <summary>
    /// Reference step from a comment to its post. It orders nothing itself: Append builds the
    /// member access to PostRef and passes it to Next, the post-side node chosen after it, and
    /// ToSql records the join to Posts and redirects later columns to the joined alias. It is
    /// marked entity access and not top of chain, flags that NextSorters and the key loops read.
    /// </summary>
    public class PostRefSort
      : SortNode
    {
      /// <summary>
      /// Post-side node that follows this step; unlike the column nodes, Next is stored here.
      /// </summary>
      private SortNode _next;
      protected PostRepoBase set;

      public PostRefSort()
      {
        #region Entity Access
        IsEntityAccess = true;
        #endregion

        #region Not a top chain item
        IsTopChain = false;
        #endregion
      }

      public PostRefSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;

        #region Entity Access
        IsEntityAccess = true;
        #endregion

        IsItemNamed = isnamed;

        #region Not a top chain item
        IsTopChain = false;
        #endregion
      }

      public override SortNode CreateNode()
      {
        return new PostRefSort();
      }

      /// <summary>
      /// Also carries the set field over to the copy.
      /// </summary>
      public override SortNode CreateCopy()
      {
        SortNode dt = base.CreateCopy();

        (dt as PostRefSort).set = this.set;

        return dt;
      }

      public override string Name
      {
        get
        {
          return "PostRef";
        }
      }

      public override string Property
      {
        get
        {
          return "PostRef";
        }
      }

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

      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        // dt is null when Next is null, so the then-by step is guarded.
        if (dt != null && dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        // With Next null nothing is appended, next stays null and Suc stays true.
        next = null;

        if (Next != null)
        {
          Expression cac;

          ParameterExpression p;
          if (Provider.p == null)
            p = Expression.Parameter(typeof(T), "d");
          else
            p = Provider.p;

          // Starts from the parameter, or from an outer accessor when this step itself sits behind
          // another reference, giving d.PostRef or outer.PostRef.
          if (Provider.Accessor == null)
            cac = Expression.PropertyOrField(p, "PostRef");
          else
            cac = Expression.PropertyOrField(Provider.Accessor, "PostRef");

          // Next's provider gets the parameter and accessor so its column lambda reads through
          // PostRef, as in d => d.PostRef.<column>.
          Next.Provider.p = p;
          Next.Provider.Accessor = cac;
          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Nested form: remembers the incoming accessor on its own provider and extends it by
      /// .PostRef before passing it on.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;

        if (Next != null)
        {
          Provider.p = p;
          Provider.Accessor = cac;

          cac = Expression.PropertyOrField(cac, "PostRef");

          Next.Provider.p = p;
          Next.Provider.Accessor = cac;
          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Finds the PostRef join under the current reference, or among the roots when none is
      /// current, and creates it once joining Posts on Id to Comments on PostId; the
      /// SingleOrDefault lookup keeps one entry per member, so repeated steps reuse the join. The
      /// join then becomes the current reference, and CurrentPath is set to its path joined with
      /// "_" plus a dot, so the next column's ToSql writes against that alias.
      /// </summary>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        SetRefInfo queryJoins;

        #region Find Current Table's Current Filter Reference, set[memb_ref]
        if (joins.CurrentRef == null)
        {
          queryJoins = joins.RefRoots.Where(d => d.MemberRef == "PostRef").SingleOrDefault();

          if (queryJoins == null)
          {
            queryJoins = new SetRefInfo();
            queryJoins.JointSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.JointSetName_ = "Posts";
            queryJoins.JointKeys_ = new string[] { "Id" };

            queryJoins.CurrSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.CurrSetName_ = "Comments";
            queryJoins.CurrKeys_ = new string[] { "PostId" };

            queryJoins.MemberRef = "PostRef";
            joins.RefRoots.Add(queryJoins);
          }
        }
        else
        {
          queryJoins = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "PostRef").SingleOrDefault();

          if (queryJoins == null)
          {
            queryJoins = new SetRefInfo();
            queryJoins.JointSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.JointSetName_ = "Posts";
            queryJoins.JointKeys_ = new string[] { "Id" };

            queryJoins.CurrSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.CurrSetName_ = "Comments";
            queryJoins.CurrKeys_ = new string[] { "PostId" };

            queryJoins.MemberRef = "PostRef";
            joins.CurrentRef.ChildRefs.Add(queryJoins);
            queryJoins.ParentRef = joins.CurrentRef;
          }
        }
        #endregion

        joins.CurrentRef = queryJoins;
        sqlexpr.CurrentPath = queryJoins.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
      }

      /// <summary>
      /// The options after PostRef are the post set's own options from
      /// PostRepoBase.GetSortOptions(true), taken as nodes and marked as not top of chain.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = PostRepoBase.GetSortOptions(true);
        var opt_ = new List<SortNode>();

        foreach (SortToken s in opt)
        {
          opt_.Add(s.Node);
          #region No interested in Reverse Evaluated nodes
          s.Node.IsTopChain = false;
          #endregion
        }

        _thenBys = opt_.ToArray();
      }
    }
    #endregion
    #region UserRefSort
    /// <summary>
    /// Reference step from a comment to its user, with the same mechanics as PostRefSort through
    /// UserRef, joining Users on Id to Comments on UserId; GetSortOptions and loadOptions construct
    /// it flagged nullable.
    /// </summary>
    public class UserRefSort
      : SortNode
    {
      private SortNode _next;
      protected UserRepoBase set;

      public UserRefSort()
      {
        #region Entity Access
        IsEntityAccess = true;
        #endregion

        #region Not a top chain item
        IsTopChain = false;
        #endregion
      }

      public UserRefSort(bool nullable, bool wrapped, bool isnamed)
      {
        IsNullable = nullable;
        IsNullWrapped = wrapped;

        #region Entity Access
        IsEntityAccess = true;
        #endregion

        IsItemNamed = isnamed;

        #region Not a top chain item
        IsTopChain = false;
        #endregion
      }

      public override SortNode CreateNode()
      {
        return new UserRefSort();
      }

      public override SortNode CreateCopy()
      {
        SortNode dt = base.CreateCopy();

        (dt as UserRefSort).set = this.set;

        return dt;
      }

      public override string Name
      {
        get
        {
          return "UserRef";
        }
      }

      public override string Property
      {
        get
        {
          return "UserRef";
        }
      }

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

      public override void UpdateQuery<T>(ref IEnumerable<T> Enum, out bool Suc)
      {
        SortNode dt;
        this.Append<T>(ref Enum, out dt, out Suc);

        // dt is null when Next is null, so the then-by step is guarded.
        if (dt != null && dt.CurrThenBy != null)
        {
          if (Suc)
          {
            dt.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
          }
        }
      }

      public override void Append<T>(ref IEnumerable<T> Enum, out SortNode next, out bool Suc) 
      {
        this.Append<T>(ref Enum, null, out next, out Suc);
      }

      public override void Append<T>(ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        // With Next null nothing is appended, next stays null and Suc stays true.
        next = null;

        if (Next != null)
        {
          Expression cac;

          ParameterExpression p;
          if (Provider.p == null)
            p = Expression.Parameter(typeof(T), "d");
          else
            p = Provider.p;

          if (Provider.Accessor == null)
            cac = Expression.PropertyOrField(p, "UserRef");
          else
            cac = Expression.PropertyOrField(Provider.Accessor, "UserRef");

          // Next's provider gets the parameter and accessor so its column lambda reads through
          // UserRef, as in d => d.UserRef.<column>.
          Next.Provider.p = p;
          Next.Provider.Accessor = cac;
          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Nested form: remembers the incoming accessor on its own provider and extends it by
      /// .UserRef before passing it on.
      /// </summary>
      public override void Append<T>(ParameterExpression p, Expression cac, ref IEnumerable<T> Enum, bool? Asc, out SortNode next, out bool Suc)
      {
        Suc = true;
        next = null;

        if (Next != null)
        {
          Provider.p = p;
          Provider.Accessor = cac;

          cac = Expression.PropertyOrField(cac, "UserRef");

          Next.Provider.p = p;
          Next.Provider.Accessor = cac;
          Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
        }
      }

      /// <summary>
      /// Finds or creates the single UserRef join, under the current reference or among the roots,
      /// then makes it current and points CurrentPath at its alias so later columns are written
      /// against the user table.
      /// </summary>
      public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
      {
        SetRefInfo queryJoins;

        #region Find Current Table's Current Filter Reference, set[memb_ref]
        if (joins.CurrentRef == null)
        {
          queryJoins = joins.RefRoots.Where(d => d.MemberRef == "UserRef").SingleOrDefault();

          if (queryJoins == null)
          {
            queryJoins = new SetRefInfo();
            queryJoins.JointSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.JointSetName_ = "Users";
            queryJoins.JointKeys_ = new string[] { "Id" };

            queryJoins.CurrSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.CurrSetName_ = "Comments";
            queryJoins.CurrKeys_ = new string[] { "UserId" };

            queryJoins.MemberRef = "UserRef";
            joins.RefRoots.Add(queryJoins);
          }
        }
        else
        {
          queryJoins = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "UserRef").SingleOrDefault();

          if (queryJoins == null)
          {
            queryJoins = new SetRefInfo();
            queryJoins.JointSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.JointSetName_ = "Users";
            queryJoins.JointKeys_ = new string[] { "Id" };

            queryJoins.CurrSetPath_ = rspecs.mapSchema("dbo");
            queryJoins.CurrSetName_ = "Comments";
            queryJoins.CurrKeys_ = new string[] { "UserId" };

            queryJoins.MemberRef = "UserRef";
            joins.CurrentRef.ChildRefs.Add(queryJoins);
            queryJoins.ParentRef = joins.CurrentRef;
          }
        }
        #endregion

        joins.CurrentRef = queryJoins;
        sqlexpr.CurrentPath = queryJoins.GetRefPath("_") + ".";
        sqlexpr.PathAppended = true;
      }

      /// <summary>
      /// The options after UserRef are the user set's own options from
      /// UserRepoBase.GetSortOptions(true), taken as nodes and marked as not top of chain.
      /// </summary>
      protected override void loadOptions()
      {
        var opt = UserRepoBase.GetSortOptions(true);
        var opt_ = new List<SortNode>();

        foreach (SortToken s in opt)
        {
          opt_.Add(s.Node);
          #region No interested in Reverse Evaluated nodes
          s.Node.IsTopChain = false;
          #endregion
        }

        _thenBys = opt_.ToArray();
      }
    }
    #endregion
    #endregion
  }
}
