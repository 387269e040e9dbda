/*
 * Base repository for User records, with abstract storage operations and the static machinery that
 * turns sort and filter token lists into SortToken chains and query providers. GetRepoQuery builds
 * the sort chain via _buildSorter, parses the filter text and hands the parsed root to the chosen
 * provider's InitQuery. The providers produce in-memory predicates for the current filter and a
 * global built-in filter, both cached in shared tables, and for paging they use GetEntityProperty
 * to write expressions that compare rows with the last item seen. NextSorters and NextFilters
 * offer what may come next while a user composes an expression.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Globalization;
using System.Collections;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
  public abstract partial class UserRepoBase : IJointSet
  {
	/// <summary>
	/// Storage operations implemented per backing store; the helpers below build the SortToken
	/// values that the query, count and paging methods receive.
	/// </summary>
	public abstract string NextJoin(string membname, string psetid);
    public abstract bool RepoDoesExist(CallContext cntx);
    public abstract UserUpdateResult RepoAddOrUpdate(CallContext cntx, User entity);
    public abstract User RepoLookupByKey(CallContext cntx, int _Id);
	public abstract User RepoLoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
	public abstract List<User> RepoLookupByNature(CallContext cntx, DateTime _CreationDate, string _DisplayName);
	public abstract Tuple<string, bool> RepoLoadEntityAboutMe(CallContext cntx, int _Id);
	public abstract IEnumerable<Badge> RepoQueryLowerBadges(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<Badge> RepoQueryAllLowerBadges(CallContext cntx, User entity, SortToken queryptr);
	public abstract IEnumerable<Comment> RepoQueryLowerComments(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<Comment> RepoQueryAllLowerComments(CallContext cntx, User entity, SortToken queryptr);
	public abstract IEnumerable<PostHistory> RepoQueryLowerPostHistorys(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<PostHistory> RepoQueryAllLowerPostHistorys(CallContext cntx, User entity, SortToken queryptr);
	public abstract IEnumerable<Post> RepoQueryLowerPost_OwnerUserIds(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<Post> RepoQueryAllLowerPost_OwnerUserIds(CallContext cntx, User entity, SortToken queryptr);
	public abstract IEnumerable<Post> RepoQueryLowerPost_LastEditorUserIds(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<Post> RepoQueryAllLowerPost_LastEditorUserIds(CallContext cntx, User entity, SortToken queryptr);
	public abstract IEnumerable<Vote> RepoQueryLowerVotes(CallContext cntx, User entity, SortToken queryptr);
    public abstract IEnumerable<Vote> RepoQueryAllLowerVotes(CallContext cntx, User entity, SortToken queryptr);
	public abstract long RepoQueryItemCount(CallContext cntx, SortToken queryptr);
	public abstract IEnumerable<User> RepoQuery(CallContext cntx, SortToken queryptr, int? maxcount = null);
	public abstract IEnumerable<User> RepoQueryAll(CallContext cntx, SortToken queryptr, int? maxcount = null);
	
	public abstract UserPageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, User prevlast, int? maxblocks = null);

	public abstract IEnumerable<User> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, User prevlast);
	public StackExchangeRepoBase RDBContext { get; set; }
	
	/// <summary>
	/// Turns a query expression into the sort token whose provider carries the compiled filter.
	/// With no expression the default Id ordering is used; filter tokens and the set's own filter
	/// are merged into one expression text before parsing.
	/// </summary>
	public SortToken GetRepoQuery(QueryExpresion qexpr, UserSet set)
    {
	  SortToken tk;
	  if (qexpr == null)
	  {
		var nodes = GetSortOptions();
		// GetSortOptions without backtracking holds exactly one token named Id (index 1), so
		// SingleOrDefault finds a single match here.
		tk = nodes.Where(t => t.Name == "Id").SingleOrDefault();
	  }
	  else
      {
        BuildSorter(qexpr.OrderTks, out tk);
	  }
	  IExpressionNode pred_expr_root = new UserFilter();
	  string Expr = "";
	  // Filter tokens are joined with single spaces; for example the tokens Views, >, 5 give
	  // "Views > 5".
	  if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
      {
        foreach (QToken fs in qexpr.FilterTks)
			Expr += (Expr == "" ? "" : " ") + fs.TkName;
      }
	  // A set filter is ANDed with the user filter, each in parentheses: "Views > 5" and a set
	  // filter S become "( Views > 5 ) && ( S )".
	  if (!string.IsNullOrEmpty(set.SetFilter))
      {
        if (string.IsNullOrEmpty(Expr))
		  Expr = set.SetFilter;
		else
		  Expr = "( " + Expr + " ) && ( " + set.SetFilter + " )";
      }
	  if (Expr != "")
      {
		// Parsing must return the root node itself; any other node means the text stopped inside
		// an unfinished sub-expression, which is reported as an error.
		var poutptr = tk.Provider.ParseBlock(pred_expr_root, Expr);
		if (poutptr != pred_expr_root)
		  throw new Exception("filter expression error");
		(tk.Provider as QueryProvider).InitQuery(pred_expr_root);
      }
	  return tk;
    }
    /// <summary>
    /// Returns the root sort options, one per User column, each numbered and paired with its query
    /// provider. Every non-Id option uses Id as its key, so Id breaks ties and drives paging.
    /// </summary>
    public static List<SortToken> GetSortOptions(bool BackTracking = false)
    {
      List<SortToken> ret = new List<SortToken>();
	  List<SortToken> basetks = new List<SortToken>();
	  // This Id token (index 0) goes only into the base list used by the current-table option, not
	  // into the returned list.
	  SortToken tk = new SortToken(new QueryFromId(new string[0]), new IdSort(), 0);
	  basetks.Add(tk);
	  tk = new SortToken(new QueryFromId(new string[0]), new IdSort(), 1);
	  ret.Add(tk);
	  basetks.Add(tk);
	  tk = new SortToken(new QueryFromCreationDate(new string[] { "Id" }), new CreationDateSort(), 2);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromDisplayName(new string[] { "Id" }), new DisplayNameSort(), 3);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromDownVotes(new string[] { "Id" }), new DownVotesSort(), 4);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromUpVotes(new string[] { "Id" }), new UpVotesSort(), 5);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromAge(new string[] { "Id" }), new AgeSort(true, true, false), 6);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromLastAccessDate(new string[] { "Id" }), new LastAccessDateSort(true, true, false), 7);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromLocation(new string[] { "Id" }), new LocationSort(true, false, false), 8);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromReputation(new string[] { "Id" }), new ReputationSort(true, true, false), 9);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromViews(new string[] { "Id" }), new ViewsSort(true, true, false), 10);
	  ret.Add(tk);
	  tk = new SortToken(new QueryFromWebsiteUrl(new string[] { "Id" }), new WebsiteUrlSort(true, false, false), 11);
	  ret.Add(tk);
      // With backtracking, a current-table option over the two base Id tokens is added as index
      // 12.
      if (BackTracking)
      {
	    tk = new SortToken(new CurrentTableQueryProvider(basetks.ToArray()), new CurrTableSort(), 12);
		ret.Add(tk);
      }
      return ret;
    }
    /// <summary>
    /// Removes comma tokens in place, which changes the caller's list. p advances only past kept
    /// tokens; for example ["A", ",", "B"] becomes ["A", "B"] in three passes.
    /// </summary>
    private static void trimOrderExpr(List<QToken> l)
    {
      var len = l.Count;
      int p = 0;
      for (int i = 0; i < len; i++)
      {
        if (l[p].TkName.Trim() == ",")
          l.RemoveAt(p);
        else
          p++;
      }
    }
    public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead) 
	{
	  bool isdir;
	  return _buildSorter(sorters, out isdir, out lead);
    }
    /// <summary>
    /// Walks the order tokens after commas are removed. The first token must name a root option and
    /// becomes lead; asc or desc sets the direction of the current token; any other name must be a
    /// then-by of the current token and becomes current. For example "Reputation, Id desc" gives
    /// lead Reputation, a final Id token and IsDir true. Unknown names throw. An empty list returns
    /// null with lead null.
    /// </summary>
    public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
    {
      lead = null;
      SortToken tk = null;
      trimOrderExpr(sorters);
	  int i = 0;
	  IsDir = false;
      while (i < sorters.Count)
      {
        if (i == 0)
        {
          List<SortToken> nodelst;
	      nodelst = UserRepoBase.GetSortOptions();
          tk = nodelst.Where(n => n.Name == sorters[i].TkName).SingleOrDefault();
		  if (tk == null)
			throw new Exception("sort syntax error");
          lead = tk;
        }
		else if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
        {
		  // Directions[0] is taken for asc and Directions[1] for desc.
		  tk.CurrDir = sorters[i].TkName.ToLower() == "asc" ? tk.Directions[0] : tk.Directions[1];
		  IsDir = true;
        }
        else
        {
          var tk0 = tk.ThenBys.Where(n => n.Name == sorters[i].TkName).SingleOrDefault();
		  if (tk0 == null)
			throw new Exception("sort syntax error");
		  tk = tk0;
          IsDir = false;
		}
        i++;
      }
	  // Only the last token reached is marked selected, and it is returned, while lead holds the
	  // chain's head.
	  if (tk != null)
		tk.IsNodeSelected = true;
      return tk;
    }
    /// <summary>
    /// Lists the tokens that may follow the current sort expression. Column names are offered at
    /// the start, after a direction, or after an entity-access token; otherwise only asc and desc
    /// are offered.
    /// </summary>
    public static TokenOptions NextSorters(List<QToken> sorters)
    {
	  bool currIsDir;
	  SortToken currTk;
	  currTk = _buildSorter(sorters, out currIsDir, out SortToken lead);
      bool IsEntityAccess = false;
	  IEnumerable<SortToken> nodelst;
	  if (currTk == null)
	    nodelst = GetSortOptions();
	  else
      {
        nodelst = currTk.ThenBys;
        IsEntityAccess = currTk.IsEntityAccess;
	  }
      TokenOptions ret = new TokenOptions();
      ret.Hint = "";
      ret.CanBeClosed = false;
      ret.Options = new List<QToken>();
      // Under entity access, current-table tokens are left out; elsewhere they are shown with the
      // label "this".
      if (currTk == null || currIsDir || currTk.IsEntityAccess)
      {
        foreach (SortToken tk in nodelst)
        {
          if (IsEntityAccess && tk.Node is CurrTableSortBase)
            continue;
          QToken one = new QToken();
          one.TkName = tk.Name;
		  if (tk.Node is CurrTableSortBase)
			one.DisplayAs = "this";
		  else
			one.DisplayAs = tk.DisplayLabel;
          one.IsEntityAccess = tk.IsEntityAccess;
          ret.Options.Add(one);
        }
	    // A sort expression with a lead is complete enough to stop at, so its code text is exposed
	    // and closing is allowed.
	    if (lead != null)
		{
		  ret.CurrentExpr = lead.SortExprCode;
		  ret.CanBeClosed = true;
		}
      }
	  else
      {
        // Both direction choices are marked external and labelled with localized text.
        QToken one = new QToken();
        one.TkName = "asc";
        one.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Ascending;
        one.IsExternal = true;
        ret.Options.Add(one);
        one = new QToken();
        one.TkName = "desc";
        one.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Descending;
        one.IsExternal = true;
        ret.Options.Add(one);
      }
      return ret;
    }
	/// <summary>
	/// Lists the tokens that may follow a partly typed filter expression, with a hint and whether
	/// the expression may be closed here. The sort tokens are built first because the filter parser
	/// comes from the chosen provider.
	/// </summary>
	public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
	{
	  BuildSorter(qexpr.OrderTks, out SortToken q);

	  UserFilter basefilter = new UserFilter();
	  string Expr = "";
	  QToken lasttk = null;
	  foreach (QToken fs in qexpr.FilterTks)
      {
		lasttk = fs;
        Expr += (Expr == "" ? "" : " ") + fs.TkName;
      }
	  IExpressionNode filter = q.Provider.ParseBlock(basefilter, Expr);
	  List<TextToken> opts;
	  string hint;
	  // The parsed node being extended is asked which tokens may match the trimmed input text; a
	  // null parse result or a failed match throws.
	  if (filter == null || !filter.MatchOps(0, tkstr.TrimStart(), out opts, out hint))
	    throw new Exception("syntax error");
	  
	  TokenOptions ret1 = new TokenOptions();
	  ret1.Hint = hint;
	  // Closing is allowed only when the parse is back at the root and the root expression is
	  // complete; then the filter is compiled anew so its code text can be shown.
	  ret1.CanBeClosed = filter == basefilter && filter is FilterExpr && (filter as FilterExpr).IsCompleted;
	  if (ret1.CanBeClosed && qexpr.FilterTks.Count > 0)
      {
        var prov = q.Provider as QueryProvider;
        prov.InitQuery(filter, true);
	    ret1.CurrentExpr = prov.FilterExprCode;
      }

	  ret1.Options = new List<QToken>();
	  QToken one;
	  foreach (TextToken opt in opts)
      {
		one = new QToken()
		{
          TkType = opt.TokenType.ToString(),
		  TkName = opt.Token_,
		  DisplayAs = opt.Token_
		};
        ret1.Options.Add(one);
      }
	  // With no token options, the hint decides whether the next value must be quoted as a string.
	  if (ret1.Options.Count == 0)
		ret1.QuoteVal = hint == GarreLix.RDB.Data.StackExchange.Resources.StringResources.StrValHint;
	  else if (filter is FilterExpr && lasttk != null && lasttk.TkName != "(")
      {
		var tfilter = filter;
        while (tfilter != null)
        {
          if (tfilter is FilterExpr && (tfilter as FilterExpr).IsGroup)
          {
            ret1.Options.Add(new QToken(){TkType = TextToken.Kind.EndGroup.ToString(), TkName = ")", DisplayAs = ")"});
			break;
          }
          tfilter = tfilter.Parent_;
        }
      }
	  return ret1;
    }

	/// <summary>
	/// Fixes the set type identifiers shared by every User query provider.
	/// </summary>
	public abstract class QueryProviderBase : QueryGenerator
    {
      public override string SetTypeID {get{return "UserSetDS";}}
		  public override string ParentSetTypeID {get{return "UserSetDS";}}
	}
	/// <summary>
	/// Provider for the current-table option; it holds sort tokens instead of key names and
	/// supplies no filter parser.
	/// </summary>
	public class CurrentTableQueryProvider : QueryGenerator
    {
      private SortToken[] _keys;
	  public override string SetTypeID {get{return "UserSetDS";}}
	  public override string ParentSetTypeID {get{return "UserSetDS";}}

	  public override IExpressionNode CreateParser()
      {
        return null;
      }
	  public CurrentTableQueryProvider(SortToken[] keys)
      {
        _keys = keys;
      }
	  public override QueryGenerator CreateCopy()
	  {
		var ret = new CurrentTableQueryProvider(_keys);
		ret.p = p;
		return ret;
      }
	  /// <summary>
	  /// With only a name there is nothing to resolve, so an empty expression is returned and steps
	  /// advances by one.
	  /// </summary>
	  public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
	  {
		suc = true;
		expr = true;
		steps++;
		return "";
	  }
	  /// <summary>
	  /// Passes the request on to the provider of the node's selected then-by, counting this hop in
	  /// steps.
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

    public abstract partial class QueryProvider : QueryProviderBase
    {
	/// <summary>
	/// Key column names, such as { "Id" }, used for tie-break ordering and paging predicates.
	/// </summary>
	protected string[] _keys;
	protected SortToken[] _skeys;
	
	public QueryProvider()
	{
	  
	}
	public IEnumerable<User> Source { get; set; }
	public bool IsMainList { get { return true; } }
	
	public abstract IEnumerable<User> GenQuery(CallContext cntx, User lastItem, out bool suc);
	public override IExpressionNode CreateParser()
    {
	  return new UserFilter();
    }
	
	protected ParameterExpression curr_lambda_para;
	protected IExpressionNode LocalFilterExpr;
	public IExpressionNode CurrFilterExpr;
	public IExpressionNode BuildinFilterExpr;
	/// <summary>
	/// Builds the paging predicate that keeps rows after lastItem in the current order. The seek
	/// condition text comes from GetSeqFilterExpression, is parsed into a node tree and output as a
	/// lambda over d with lastItem as a constant. Results are cached in SeqFilters. Returns null
	/// with both predicates null when lastItem is null.
	/// </summary>
	protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, User lastItem, string[] Keys, ParameterExpression d, out Expression<Func<User, bool>> pred, out Func<User, bool> pred0, out bool suc)
    {
      suc = true;
      pred = null;
      pred0 = null;
      IExpressionNode ret = null;
      if (lastItem != null)
      {
        string exprcd = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
        if (!suc)
          return null;
		// ignore current filters, because suger last is got by current filters if necessary
        string sexpr = lastItem.Id + "_(" + exprcd + ")";
        ArrayList o;
		// The cache key joins the last item's Id and the condition text, for example Id 42 and
		// text E give "42_(E)". A hit is reused only when it was built on this same parameter
		// object; otherwise it is rebuilt and overwritten.
		if (SeqFilters.TryGetValue(sexpr, out o) && (o[2] as ParameterExpression) == d)
        {
          pred = o[0] as Expression<Func<User, bool>>;
          pred0 = o[1] as Func<User, bool>;
		  ret = o[3] as IExpressionNode;
		}
        else
          {
            // The parse must end at the root node, meaning the whole text was consumed; anything
            // else sets suc false.
            IExpressionNode e = CreateParser();
            IExpressionNode expret = ParseBlock(e, exprcd);
            if (expret != null && e == expret)
            {
              ConstantExpression c = Expression.Constant(lastItem);
              string ffexp;
              // lastItem is embedded as a constant so the references to lastItem in the expression
              // text resolve against it.
              var xtore = expret.Output(d, c, false, out ffexp);
              pred = Expression.Lambda<Func<User, bool>>(xtore, new ParameterExpression[] { d });
              pred0 = pred.Compile();
              // Entries hold, in order, the expression, the compiled delegate, the parameter and
              // the parsed root, matching the reads on a cache hit.
              if (o == null)
              {
                o = new ArrayList();
                o.Add(pred);
                o.Add(pred0);
                o.Add(d);
                o.Add(e);
                SeqFilters.Add(sexpr, o);
              }
              else
              {
                o[0] = pred;
                o[1] = pred0;
                o[2] = d;
                o[3] = e;
              }
              ret = e;
            }
            else
              suc = false;
          }
		return ret;
      }
	  return null;
    }
	
	/// <summary>
	/// Returns the expression text for one column of the last item. Most columns give a reference
	/// such as "lastItem." + Path + "Views" with expr true. Date columns give a literal in
	/// invariant culture suffixed " Utc", with expr false. term is set for every known column; an
	/// unknown name sets suc false and returns "".
	/// </summary>
	public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
	{
	  expr = true;
	  suc = true;
	  
	  var nitem = GetItem(item, false);
	  switch (Name)
      {
        case "Id":
          term = true;
          return "lastItem." + Path + "Id";
		// The date literal uses the format yyyy-MM-dd HH:mm:ss.fff so it parses the same way in
		// any culture.
		case "CreationDate":
		 expr = false;
		 term = true;
		 return nitem.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
        case "DisplayName":
          term = true;
          return "lastItem." + Path + "DisplayName";
        case "DownVotes":
          term = true;
          return "lastItem." + Path + "DownVotes";
        case "UpVotes":
          term = true;
          return "lastItem." + Path + "UpVotes";
        case "AboutMe":
          term = true;
          // A null value is written as the literal null rather than a reference, with expr false,
          // so the comparison can treat null explicitly.
          if (nitem.AboutMe == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "AboutMe";
        case "Age":
          term = true;
          if (nitem.Age == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "Age";
        case "LastAccessDate":
		 expr = false;
		 term = true;
		 if (nitem.LastAccessDate == null)
		 {
			expr = false;
			return "null";
		 }
		 return nitem.LastAccessDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
        case "Location":
          term = true;
          if (nitem.Location == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "Location";
        case "Reputation":
          term = true;
          if (nitem.Reputation == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "Reputation";
        case "Views":
          term = true;
          if (nitem.Views == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "Views";
        case "WebsiteUrl":
          term = true;
          if (nitem.WebsiteUrl == null)
		  {
			expr = false;
			return "null";
		  }
          return "lastItem." + Path + "WebsiteUrl";
      }
	  // Reached only for names not matched above.
	  suc = false;
	  return "";
	}
	public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
	{
	  return GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
	}
	/// <summary>
	/// Same mapping as the name-based form, but Prefix decides whether references start with
	/// "lastItem."; without it the text is a path relative to the current row, such as Path + "Id".
	/// </summary>
	public override string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
    {
	  expr = true;
	  suc = true;
	  
	  // When the parent token is an entity access, only the last segment of Path is read from
	  // item.
	  var nitem = GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
	  switch (Node.Name)
      {
        case "Id":
          term = true;
          if (Prefix)
            return "lastItem." + Path + "Id";
          else
            return Path + "Id";
		case "CreationDate":
		  expr = false;
		  term = true;
		  return nitem.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
        case "DisplayName":
          term = true;
          if (Prefix)
            return "lastItem." + Path + "DisplayName";
          else
            return Path + "DisplayName";
        case "DownVotes":
          term = true;
          if (Prefix)
            return "lastItem." + Path + "DownVotes";
          else
            return Path + "DownVotes";
        case "UpVotes":
          term = true;
          if (Prefix)
            return "lastItem." + Path + "UpVotes";
          else
            return Path + "UpVotes";
        case "AboutMe":
          term = true;
          if (nitem.AboutMe == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "AboutMe";
            else
              return Path + "AboutMe";
		  }
        case "Age":
          term = true;
          if (nitem.Age == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "Age";
            else
              return Path + "Age";
		  }
        case "LastAccessDate":
		  expr = false;
		  term = true;
		  if (nitem.LastAccessDate == null)
		  {
			expr = false;
			return "null";
		  }
		  return nitem.LastAccessDate.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
        case "Location":
          term = true;
          if (nitem.Location == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "Location";
            else
              return Path + "Location";
		  }
        case "Reputation":
          term = true;
          if (nitem.Reputation == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "Reputation";
            else
              return Path + "Reputation";
		  }
        case "Views":
          term = true;
          if (nitem.Views == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "Views";
            else
              return Path + "Views";
		  }
        case "WebsiteUrl":
          term = true;
          if (nitem.WebsiteUrl == null)
		  {
			expr = false;
			return "null";
		  }
          else
		  {
            if (Prefix)
              return "lastItem." + Path + "WebsiteUrl";
            else
              return Path + "WebsiteUrl";
		  }
      }
	  suc = false;
	  return "";
	}
    
	/// <summary>
	/// Resolves the User an expression refers to. An empty Path means item is the User itself.
	/// Otherwise Path, for example "X.Y.", is trimmed of its final dot and split into ["X", "Y"];
	/// with last set only the final property is read from item, else each property is read in turn
	/// by reflection. A non-User result comes back as null.
	/// </summary>
	protected User GetItem(object item, bool last)
    {
      if (Path.Trim() == "")
        return item as User;

      string[] names = Path.TrimEnd(new char[] {'.'}).Split(new char[] { '.' });
      object nitem = item;

      if (last)
      {
        PropertyInfo prop = nitem.GetType().GetProperty(names[names.Length - 1]);
        nitem = prop.GetValue(nitem, null);
      }
      else
        for (int i = 0; i < names.Length; i++)
        {
          PropertyInfo prop = nitem.GetType().GetProperty(names[i]);
          nitem = prop.GetValue(nitem, null);
        }
      return nitem as User;
    }
	
	/// <summary>
	/// Code text of the current filter, set by InitQuery and shown to callers as the current
	/// expression.
	/// </summary>
	public string FilterExprCode = "";
	/// <summary>
	/// Compiles the filter without forcing a rebuild, so a cached form is reused when present.
	/// </summary>
	public void InitQuery(IExpressionNode pexpr)
	{
	  InitQuery(pexpr, false);
	}
	/// <summary>
	/// Sets the current filter from a parsed node, cached in Predicates under the node itself or a
	/// shared key when the node is null. With refresh, the filter is rebuilt and the entry
	/// replaced; otherwise a cached entry is reused.
	/// </summary>
	public void InitQuery(IExpressionNode pexpr, bool refresh)
	{
	  LocalFilterExpr = pexpr;
	  IExpressionNode key = pexpr == null ? _nullExprKey : pexpr;
	  ArrayList o;
	  if (refresh || !(Predicates.TryGetValue(key, out o)))
	  {
		o = new ArrayList();
		Expression<Func<User, bool>> lfilter = null;
	    if (pexpr != null)
		{
		  // When a built-in filter exists, its parameter is used so both bodies can be combined in
		  // one lambda.
		  ParameterExpression d = BuildinFilter == null ? Expression.Parameter(typeof(User), "d") : BuildinFilter.Parameters[0];
	      Expression xtore = pexpr.Output(d, out FilterExprCode);
	      lfilter = Expression.Lambda<Func<User, bool>>(xtore, new ParameterExpression[] { d });
		}
		else
          lfilter = null;
		
		if (BuildinFilter == null)
		{
		  // Without a built-in filter the local filter is used alone, and a null node leaves both
		  // filter forms null.
		  _currFilter = lfilter;
		  _currFilter0 = _currFilter == null ? null : _currFilter.Compile();
		}
		else if (lfilter != null)
        {
          // The built-in filter binds only recorded rows: the result is (not IsRecorded or
          // built-in) and local. For example a row with IsRecorded false passes when the local
          // filter holds, whatever the built-in filter says.
          ParameterExpression param = BuildinFilter.Parameters[0];
		  var invert = Expression.Not(Expression.PropertyOrField(param, "IsRecorded"));
		  var orexp = Expression.OrElse(invert, BuildinFilter.Body);
          _currFilter = Expression.Lambda<Func<User, bool>>(Expression.AndAlso(orexp, lfilter.Body), param);
          _currFilter0 = _currFilter.Compile();
        }
        else
        {
          // With no local filter, only the IsRecorded-guarded built-in condition remains.
          ParameterExpression param = BuildinFilter.Parameters[0];
		  var invert = Expression.Not(Expression.PropertyOrField(param, "IsRecorded"));
		  var orexp = Expression.OrElse(invert, BuildinFilter.Body);
          _currFilter = Expression.Lambda<Func<User, bool>>(orexp, param);
          _currFilter0 = _currFilter.Compile();
        }
		// The entry order here (filter, code text, compiled delegate) is the order read back on a
		// cache hit.
		o.Add(_currFilter);
		o.Add(FilterExprCode);
		o.Add(_currFilter0);
		// An existing entry is replaced only on refresh; otherwise the key is new and is added.
		if (!refresh || !Predicates.ContainsKey(key))
		  Predicates.Add(key, o);
		else
		  Predicates[key] = o;
	  }
	  else
      {
		// A cache hit restores the filter, its code text and its compiled form together.
		_currFilter = o[0] as Expression<Func<User, bool>>;
		FilterExprCode = o[1] as string;
		_currFilter0 = o[2] as Func<User, bool>;
	  }
	  CurrFilterExpr = pexpr;
	}
	
	/// <summary>
	/// Sets or extends the global built-in filter and returns its code text. A null node clears the
	/// built-in filter and returns "". A non-null node is ANDed onto any existing built-in filter.
	/// </summary>
	public static string InitGlobalFilter(IExpressionNode pexpr)
    {
      if (pexpr == null)
      {
        BuildinFilter = null;
	    BuildinFilter0 = null;
		return "";
      }
      // Cached current filters embed the old built-in filter, so the cache is emptied before it
      // changes.
      if (Predicates != null)
        Predicates.Clear();
	  string exprcd;
      if (BuildinFilter == null)
      {
        ParameterExpression d = Expression.Parameter(typeof(User), "d");
	    Expression xtore = pexpr.Output(d, true, out exprcd);
	    BuildinFilter = Expression.Lambda<Func<User, bool>>(xtore, new ParameterExpression[] { d });
	    BuildinFilter0 = BuildinFilter.Compile();
      }
      else
      {
        // Reusing the existing parameter lets the new body join the old one with AndAlso.
        ParameterExpression param = BuildinFilter.Parameters[0];
	    Expression xtore = pexpr.Output(param, true, out exprcd);
		var exprtore = Expression.AndAlso(BuildinFilter.Body, xtore);
        BuildinFilter = Expression.Lambda<Func<User, bool>>(exprtore, param);
        BuildinFilter0 = BuildinFilter.Compile();
      }
	  return exprcd;
    }
	/// <summary>
	/// Drops the cached filter for a parsed node so the next InitQuery for it is rebuilt.
	/// </summary>
	public void RemoveFilter(IExpressionNode key)
    {
      Predicates.Remove(key);
    }
	
	/// <summary>
	/// The current filter as an expression for queryable sources, with its compiled form for
	/// in-memory sequences.
	/// </summary>
	protected Expression<Func<User, bool>> _currFilter;
	protected Func<User, bool> _currFilter0;
    }
  }
}
