/*
 * Builds the ordering and filtering for Vote queries, either as LINQ over the Source sequence
 * (GenQuery) or as SQL fragments (RepoSqlQuery). Each QueryFrom subclass orders by one column, or
 * by a referenced set through the Sorter's node. It then appends the extra key columns, and
 * finally applies a predicate built from the last item combined with the current filter. Filters
 * are turned into both an expression tree, used for IQueryable sources, and a compiled delegate,
 * used for plain enumerables. Both are cached in static dictionaries that every provider instance
 * shares. InitGlobalFilter feeds the global filter that InitQuery folds into each instance's
 * current filter, and GetEntityProperty turns properties of the last item into expression text,
 * following reference properties through chained providers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Reflection;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Globalization;



using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;


namespace GarreLix.RDB.Data.StackExchange
{
///
/// buildin repo class for VoteSetDS
///
public abstract partial class VoteRepoBase : IJointSet
{
// query source generators
public abstract class QueryProviderBase: QueryGenerator
{
// dynamic

public override string SetTypeID { get { return "VoteSetDS"; } }
/// <summary>
/// Both IDs name the Vote set; the reference providers further down override SetTypeID with the
/// referenced set while keeping the Vote set as parent.
/// </summary>
public override string ParentSetTypeID { get { return "VoteSetDS"; } }

}

// query source for current set






public class CurrentTableQueryProvider : QueryGenerator
{
// dynamic

public override string SetTypeID { get { return "VoteSetDS"; } }
public override string ParentSetTypeID { get { return "VoteSetDS"; } }

/// <summary>
/// Gives no parser, unlike QueryProvider, which returns a VoteFilter; this provider only forwards
/// property lookups down the token chain.
/// </summary>
public override IExpressionNode CreateParser()
{
return null;
}

public CurrentTableQueryProvider(SortToken[] keys)
{
// Stored only so that CreateCopy can pass the same array on; the copy shares this array instance
// rather than a clone.
_keys = keys;
}

public override QueryGenerator      CreateCopy()
{
CurrentTableQueryProvider qp = new CurrentTableQueryProvider(_keys);
// Carries the base generator's p field over, so the copy works with the same state reference as
// the original.
qp.p = p;
return qp;
}

private SortToken[] _keys = null;

/// <summary>
/// The name-based lookup yields empty text but still reports success and counts one step, so
/// callers walking a chain keep their step tally.
/// </summary>
public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
{
suc = true;
expr = true;
steps++;
return "";
}

public override string GetEntityProperty(CallContext cntx, object item,
SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
{
// Counts this hop, then hands the lookup to the provider of the next token in the chain; it
// expects Node.CurrThenBy to be set.
steps++;
return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, ref steps, ref term, out expr, out suc);
}

public override string GetEntityProperty(CallContext cntx, object item, 
SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
{
// Same forwarding as above, but passes Prefix through unchanged so the downstream provider decides
// whether to add the lastItem prefix.
steps++;
return Node.CurrThenBy.Provider.GetEntityProperty(cntx, item, Node.CurrThenBy, Prefix, ref steps, ref term, out expr, out suc);
}
}

public abstract class QueryProvider : QueryProviderBase
{
/// <summary>
/// Column names for the QueryFrom column providers; RepoSqlQuery fills this from _skeys on first
/// use when only tokens were given.
/// </summary>
protected string[] _keys = null;
/// <summary>
/// Sort tokens for the reference providers (PostRef, UserRef, VoteTypeRef); their names become the
/// key list for the sequence predicate.
/// </summary>
protected SortToken[] _skeys = null;
// predication cache
private static IExpressionNode _nullExprKey = new VoteFilter();
/// <summary>
/// Static, so shared by every provider and subclass. Each entry is an ArrayList in the fixed order
/// [expression, filter code string, compiled delegate], and InitQuery reads it back by those
/// indexes.
/// </summary>
protected static Dictionary<IExpressionNode, ArrayList> Predicates = new Dictionary<IExpressionNode, ArrayList>();
/// <summary>
/// Static cache of sequence predicates keyed by last item Id plus filter text. Each entry is
/// [expression, compiled delegate, parameter, parsed node] in that order.
/// </summary>
protected static Dictionary<string, ArrayList> SeqFilters = new Dictionary<string, ArrayList>();
/// <summary>
/// The global filter, built and widened by InitGlobalFilter; BuildinFilter0 is its compiled form,
/// and InitQuery merges the expression into each current filter.
/// </summary>
protected static Expression<Func<Vote, bool>> BuildinFilter = null;
protected static Func<Vote, bool> BuildinFilter0 = null;
/// <summary>
/// Parameter reused when there is no current filter, so that repeated calls hand GenSeqPredicates
/// the same ParameterExpression object and the SeqFilters entry, which is checked by parameter
/// identity, can be reused.
/// </summary>
protected ParameterExpression curr_lambda_para = null;

protected IExpressionNode LocalFilterExpr = null;

/// <summary>
/// The node last given to InitQuery; RepoSqlQuery writes it into the SQL filter text.
/// </summary>
public IExpressionNode CurrFilterExpr = null;

public QueryProvider()
{
}


// dynamic

public IEnumerable<Vote> Source { get; set; }
public bool IsMainList { get { return true; } }


/// <summary>
/// Text produced by the filter node's Output; it is cached with the filter and restored on a
/// Predicates cache hit.
/// </summary>
public string FilterExprCode = "";
public IExpressionNode BuildinFilterExpr = null;
/// <summary>
/// The combined local and global filter as an expression, built against a single parameter;
/// _currFilter0 is the same filter compiled.
/// </summary>
protected Expression<Func<Vote, bool>> _currFilter = null;
protected Func<Vote, bool> _currFilter0 = null;

/// <summary>
/// Implementations return null with suc false when any ordering or predicate step fails.
/// </summary>
public abstract IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc);


/// <summary>
/// Each call gives a fresh VoteFilter, so GenSeqPredicates can check that ParseBlock returned the
/// very node it was given.
/// </summary>
public override IExpressionNode CreateParser()
{
return new VoteFilter();
}

/// <summary>
/// Turns the text that GetSeqFilterExpression derives from lastItem and the key columns into a
/// predicate over parameter d, returning the parsed node. A null lastItem returns null with suc
/// true and no predicate; failure to get or parse the text returns null with suc false.
/// </summary>
protected virtual IExpressionNode GenSeqPredicates(CallContext cntx, Vote lastItem, string[] Keys,
ParameterExpression d, out Expression<Func<Vote, bool>> pred, out Func<Vote, bool> pred0, out bool suc)
{
suc = true;
pred = null;
pred0 = null;

IExpressionNode expr = null;

if (lastItem != null)
{           
    string vstr = GetSeqFilterExpression(cntx, lastItem, Keys, out suc);
    
    // pred and pred0 stay null on this path, so callers see no predicate along with the failure.
    if (suc == false) return null;

    // Example: last item Id 42 and filter text T give the key "42_(T)", so two items with the same
    // text but different Ids get separate entries.
    string key = lastItem.Id.ToString() + "_(" + vstr + ")";

    ArrayList fl = null;

    // A cached entry is rebuilt when it is missing or when it was built against another
    // ParameterExpression. An expression body is bound to its parameter object, and combining it
    // with a different parameter would leave that parameter unbound.
    if (SeqFilters.TryGetValue(key, out fl) == false || 
    ((fl[2] as ParameterExpression) != d))
    {
    IExpressionNode pexpr = CreateParser();

    // Parses the filter text into the fresh node; any result other than that same node counts as a
    // parse failure below.
    IExpressionNode nexpr = this.ParseBlock(pexpr, vstr);

    if (nexpr != null && pexpr == nexpr)
    {
        // provides lastItem as a simple value

ConstantExpression lcapture = Expression.Constant(lastItem);

string FilterCodeStr = "";
// Output binds the Vote parameter d and the last item, passed as a constant; the filter code
// string it returns is not used here.
Expression exp = nexpr.Output(d, lcapture, false, out FilterCodeStr);
    
pred = Expression.Lambda<Func<Vote, bool>>(exp, d);

// Compiled once here and cached, so later calls with the same key and parameter skip compilation.
pred0 = pred.Compile();

// A miss adds a new entry; a parameter mismatch overwrites the existing entry in place, keeping
// the index order the cache-hit branch depends on.
if (fl == null)
{
fl = new ArrayList();
fl.Add(pred);
fl.Add(pred0);
fl.Add(d);
fl.Add(pexpr);
SeqFilters.Add(key, fl);   
}
else
{
fl[0] = pred;
fl[1] = pred0;
fl[2] = d;
fl[3] = pexpr;
}

expr = pexpr;
}
else
{
        // ParseBlock did not return the given node; this reports failure and the method returns a
        // null node.
        suc = false;
}
    
    }
    else
    {
        // Cache hit: reuses the stored expression, delegate and node without parsing again.
        pred = (fl[0] as Expression<Func<Vote, bool>>);
        pred0 = (fl[1] as Func<Vote, bool>);
        expr = (fl[3] as IExpressionNode);
    }

    return expr;
}

return null;
}


/// <summary>
/// Renders one property of the last item as expression text. Columns that can be read in an
/// expression give "lastItem." + Path + name, for example "lastItem.PostId" when Path is empty.
/// Null values give the literal "null" with expr false, and names that don't match any case give ""
/// with suc false.
/// </summary>
public override string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term, out bool expr, out bool suc)
{
expr = true;
suc = true;
// GetItem resolves the Vote at this provider's Path inside item, walking every path segment.
Vote entity = this.GetItem(item, false);

switch(Name)
{
case "Id":
term = true;
return   "lastItem." + Path + "Id"; 
case "PostId":
term = true;
return   "lastItem." + Path + "PostId"; 
case "VoteTypeId":
term = true;
return   "lastItem." + Path + "VoteTypeId"; 
case "UserId":
term = true;
{
// A null UserId can't be compared as a member path, so the literal null is returned and expr is
// cleared.
System.Nullable<int> vt = entity.UserId;
if (vt.HasValue == false)
{
expr = false;
return "null";
}
}
return   "lastItem." + Path + "UserId"; 
case "CreationDate":
expr = false;
term = true;
// CreationDate is emitted as literal text rather than a member path, in a fixed invariant format
// with a " Utc" suffix; expr false tells callers not to add a prefix.
return entity.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
case "BountyAmount":
term = true;
// A missing BountyAmount falls through to the literal null with expr false, the same as a missing
// UserId.
if (entity.BountyAmount.HasValue == true)
return   "lastItem." + Path + "BountyAmount"; 
else
expr = false;
return "null";
   
}

// Reached only for names that don't match any case.
suc = false;
return "";
}

public override string GetEntityProperty(CallContext cntx, object item, 
SortToken Node, ref int steps, ref bool term, out bool expr, out bool suc)
{
// Defaults Prefix to true so that a top-level lookup gets the "lastItem." prefix.
return this.GetEntityProperty(cntx, item, Node, true, ref steps, ref term, out expr, out suc);
}

/// <summary>
/// The token-based lookup. Prefix decides whether scalar columns get "lastItem." in front.
/// Reference tokens call the next provider with Prefix false and add the prefix themselves only
/// when that provider returns a member path, so the prefix appears once. Example: with Path empty
/// and token PostRef, the child's Path becomes "PostRef.", and a child result "PostRef.X" becomes
/// "lastItem.PostRef.X".
/// </summary>
public override string GetEntityProperty(CallContext cntx, object item, 
SortToken Node, bool Prefix, ref int steps, ref bool term, out bool expr, out bool suc)
{
expr = true;
suc = true;
// When the previous token is an entity access, only the final Path segment is read from item
// instead of walking the whole path.
Vote entity = this.GetItem(item, Node.PrevBy != null && Node.PrevBy.IsEntityAccess == true);
string mdn = null;

switch(Node.Name)
{
case "Id":
term = true;
if (Prefix == true)
return "lastItem." + Path + "Id";
else
return Path + "Id";
case "PostId":
term = true;
if (Prefix == true)
return "lastItem." + Path + "PostId";
else
return Path + "PostId";
case "VoteTypeId":
term = true;
if (Prefix == true)
return "lastItem." + Path + "VoteTypeId";
else
return Path + "VoteTypeId";
case "UserId":
term = true;
{
System.Nullable<int> vt = entity.UserId;
if (vt.HasValue == false)
{
expr = false;
return "null";
}
}
if (Prefix == true)
return "lastItem." + Path + "UserId";
else
return Path + "UserId";
case "CreationDate":
expr = false;
term = true;
return entity.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Utc";
case "BountyAmount":
term = true;
{
System.Nullable<int> vt = entity.BountyAmount;
if (vt.HasValue == false)
{
expr = false;
return "null";
}
}
if (Prefix == true)
return "lastItem." + Path + "BountyAmount";
else
return Path + "BountyAmount";
// A reference needs a following token to name the member; without one it reports failure.
case "PostRef":
if (Node.CurrThenBy == null)
{
   suc = false;
   return null;
}
			// Counts the hop into the referenced set.
			steps++;
                        // Extends the child provider's Path so its member text is rooted under
                        // this reference.
                        Node.CurrThenBy.Provider.Path = Path + "PostRef.";
       

            // Loads the referenced post through a Vote repository from the context only when a
            // context exists and the reference is not loaded yet. The result is stored on the
            // entity, so the next lookup finds it loaded.
            if (cntx != null && entity.PostRef == null)
            {
                VoteRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                entity.PostRef = repo.LoadUpperPostRef(cntx, entity);
            }

if (Prefix == true)
{
    string md = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
     false, ref steps, ref term, out expr, out suc);
    // expr true means the child returned a member path, which gets the lastItem prefix; a literal
    // such as "null" or a date is used as it is.
    if (expr == true) 
    mdn = "lastItem." + md;
    else
    mdn = md;
}
else
{
    mdn = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
    false, ref steps, ref term, out expr, out suc);
}

// Passes on the child's failure; the child has already set suc and expr.
if (suc == false) return null;

return mdn;
case "UserRef":
if (Node.CurrThenBy == null)
{
   suc = false;
   return null;
}
			steps++;
                        Node.CurrThenBy.Provider.Path = Path + "UserRef.";
       

            if (cntx != null)
            {
                // Loads the user only when UserId has a value, since a vote without a user id has
                // no user row to load.
                if (entity.UserId.HasValue == true && entity.UserRef == null)
                {
                    VoteRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                    entity.UserRef = repo.LoadUpperUserRef(cntx, entity);
                }
            }

// With no user loaded, the reference renders as the literal "null" and term is cleared, without
// asking the child provider.
if (entity.UserRef == null)
{
term = false;
mdn = "null"; 
}
else if (Node.CurrThenBy == null)
{
term = false;
mdn = null; 
}
else if (Prefix == true)
{
    string md = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
     false, ref steps, ref term, out expr, out suc);
    if (expr == true) 
    mdn = "lastItem." + md;
    else
    mdn = md;
}
else
{
    mdn = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
    false, ref steps, ref term, out expr, out suc);
}

if (suc == false) return null;

return mdn;
case "VoteTypeRef":
if (Node.CurrThenBy == null)
{
   suc = false;
   return null;
}
			steps++;
                        // Same steps as PostRef: set the child's path, load the vote type lazily,
                        // then render through the next token.
                        Node.CurrThenBy.Provider.Path = Path + "VoteTypeRef.";
       

            if (cntx != null && entity.VoteTypeRef == null)
            {
                VoteRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreateVoteRepo();
                entity.VoteTypeRef = repo.LoadUpperVoteTypeRef(cntx, entity);
            }

if (Prefix == true)
{
    string md = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
     false, ref steps, ref term, out expr, out suc);
    if (expr == true) 
    mdn = "lastItem." + md;
    else
    mdn = md;
}
else
{
    mdn = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy, 
    false, ref steps, ref term, out expr, out suc);
}

if (suc == false) return null;

return mdn;
   
default:
// Any other token name reports failure with empty text.
suc = false;
return "";
}

}


/// <summary>
/// Resolves the Vote inside item by following this provider's dotted Path, and returns item itself
/// when Path is blank. Example: Path "PostRef." is trimmed and split into ["PostRef"]. With last
/// true only the final segment is read from item; otherwise each segment is read in turn. A result
/// that is not a Vote gives null.
/// </summary>
protected Vote GetItem(object item, bool last)
{
    if (this.Path.Trim() == "") return item as Vote;

    string[] pth = this.Path.TrimEnd('.').Split('.');

    object obj = item;

    if (last == true)
    {
        // Reads the property by reflection on the runtime type, so every segment must name a
        // public property of the object at that step.
        PropertyInfo pi = obj.GetType().GetProperty(pth[pth.Length-1]);
        obj = pi.GetValue(obj, null);
    }
    else
    {
        for (int i = 0; i < pth.Length; i++)
        {
            PropertyInfo pi = obj.GetType().GetProperty(pth[i]);
            obj = pi.GetValue(obj, null);
        }
    }

    return obj as Vote;
}


public void InitQuery(IExpressionNode pexpr)
{
    // Uses the cached filter for this node when one exists.
    InitQuery(pexpr, false);
}

/// <summary>
/// Sets this instance's current filter from pexpr combined with the global filter, caching the
/// result by node in the shared Predicates dictionary. refresh true forces a rebuild and replaces
/// any cached entry.
/// </summary>
public void InitQuery(IExpressionNode pexpr, bool refresh)
{
LocalFilterExpr = pexpr;

ArrayList fl = null;
IExpressionNode key = (pexpr != null ? pexpr : _nullExprKey);

// On a cache hit the stored filter and code are reused; the global filter those entries embed is
// the one in force when they were built, and InitGlobalFilter clears the cache when it changes.
if (refresh == true || Predicates.TryGetValue(key, out fl) == false)
{
fl = new ArrayList();

Expression<Func<Vote, bool>> LocalFilter = null;
    
if (pexpr != null)
{
// Reuses the global filter's parameter so both bodies can share one lambda below.
ParameterExpression d = (BuildinFilter == null ? Expression.Parameter(typeof(Vote), "d") :
    BuildinFilter.Parameters[0]);
// Output also writes the filter's code text into FilterExprCode, which is cached alongside the
// expression.
Expression exp = pexpr.Output(d, out FilterExprCode);    
LocalFilter = Expression.Lambda<Func<Vote, bool>>(exp, d);
}
else
{
LocalFilter = null;
}

    // Without a global filter the local filter is used as it is; a null pexpr leaves both current
    // filter fields null.
    if (BuildinFilter == null)
    {
        _currFilter = LocalFilter; 
        _currFilter0 = (_currFilter == null ? null : _currFilter.Compile());
    }
    else if (LocalFilter != null)
    {
        ParameterExpression d = BuildinFilter.Parameters[0];
        // Builds (!IsRecorded || global) && local. A vote with IsRecorded false passes the global
        // part whatever its values; one with IsRecorded true must satisfy the global filter as
        // well as the local one.
        UnaryExpression ue = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));

        BinaryExpression filt = Expression.OrElse(ue, BuildinFilter.Body);

        _currFilter = Expression.Lambda<Func<Vote, bool>>( Expression.AndAlso(filt, LocalFilter.Body), d);
        _currFilter0 = _currFilter.Compile();
    }
    else
    {
        // No local filter: the current filter is just the IsRecorded-gated global part.
        ParameterExpression d = BuildinFilter.Parameters[0];
        UnaryExpression ue = Expression.Not(Expression.PropertyOrField(d, "IsRecorded"));

        BinaryExpression filt = Expression.OrElse(ue, BuildinFilter.Body);

        _currFilter = Expression.Lambda<Func<Vote, bool>>(filt, d);
        _currFilter0 = _currFilter.Compile();
    }
     
// Stored in the order [expression, code, delegate], which the cache-hit branch below reads back by
// index.
fl.Add(_currFilter);
fl.Add(FilterExprCode);
fl.Add(_currFilter0);
// Dictionary.Add throws on an existing key, so a refresh of a node that is already cached replaces
// the entry through the indexer instead.
if (refresh == false || Predicates.ContainsKey(key) == false)
Predicates.Add(key, fl);
else
Predicates[key] = fl;
}
else
{
    _currFilter = fl[0] as Expression<Func<Vote, bool>>;
    FilterExprCode = fl[1] as string;
    _currFilter0 = fl[2] as Func<Vote, bool>;
}

// Set on both the build and the cache-hit paths, so RepoSqlQuery always sees the node last given
// here.
CurrFilterExpr = pexpr;
}


/// <summary>
/// Adds pexpr to the global filter and returns its code text. Repeated calls AND each new filter
/// onto the existing one, and a null pexpr clears the global filter and returns "".
/// </summary>
public static string InitGlobalFilter(IExpressionNode pexpr)
{
    if (pexpr == null) 
    {
        BuildinFilter = null;
        BuildinFilter0 = null;
        return "";
    }

    // Cached per-node filters embed the old global filter, so they are dropped; this happens only
    // when a filter is added, not when the global filter is cleared.
    if (Predicates != null)
    Predicates.Clear(); // drop cached predications

string FilterExprCode;

    if (BuildinFilter == null)
    {
        ParameterExpression d = Expression.Parameter(typeof(Vote), "d");
        // Output is called with a true flag here, while InitQuery's Output call passes no flag.
        Expression exp = pexpr.Output(d, true, out FilterExprCode);    
        BuildinFilter = Expression.Lambda<Func<Vote, bool>>(exp, d);
        BuildinFilter0 = BuildinFilter.Compile();
    }
    else
    {
        // Reuses the existing parameter so that the old and new bodies can be joined into one
        // lambda.
        ParameterExpression d = BuildinFilter.Parameters[0];
        Expression exp = pexpr.Output(d, true, out FilterExprCode);    
        Expression exp0 = BuildinFilter.Body;

        // Example: a first call with A and a second with B leave the global filter as A && B, and
        // the returned code covers only B.
        BinaryExpression be = Expression.AndAlso(exp0, exp);
        BuildinFilter = Expression.Lambda<Func<Vote, bool>>(be, d);
        BuildinFilter0 = BuildinFilter.Compile();
    }

    return FilterExprCode;
}

    public void  RemoveFilter(IExpressionNode key)
        {
        // Drops a cached filter so the next InitQuery for this node rebuilds it.
        Predicates.Remove(key);
        }


/// <summary>
/// Builds the SQL form of this provider's query: primary ordering from the Sorter, extra key
/// columns, then a WHERE text made from the sequence predicate, the current filter and the
/// context's Vote filter. Joins the parts need are collected into joins.
/// </summary>
public SqlQueryExpr RepoSqlQuery(CallContext cntx, VoteRepoBase repo,
 IRepoSpecs rspecs, Vote lastItem, out bool suc, out SetRefTree joins)
{
    // Reference providers only have tokens, so the key names are derived from them once and kept
    // in _keys.
    if (_keys == null && _skeys != null)
    {
        List<string> names = new List<string>();
        foreach (SortToken sk in _skeys) names.Add(sk.Name); 
        _keys = names.ToArray();
    }

    suc = true;
    SqlQueryExpr selsqe = new SqlQueryExpr();
    joins = new SetRefTree();
    // The Sorter writes its ordering first, so it comes ahead of the extra key columns added
    // below.
    this.Sorter.ToSql(cntx, rspecs, selsqe, joins);

    // next to generate ordering expl

    if (_keys != null && _keys.Length > 0)
    {
        // Takes the extra key columns in ThenBys order, keeping only tokens whose names are in
        // _keys.
        IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
        SortToken[] bbp = this.Sorter.ForwardPath;

        foreach (SortToken tk in cols)
        {
            // Skips entity-access tokens and their direct children, and any column already on the
            // Sorter's forward path, so no column is ordered twice.
            if (tk.IsEntityAccess == true) continue;
            if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

            bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
                // Extra key columns follow the Sorter's current direction.
                tk.CurrDir = this.Sorter.CurrDir;
                tk.ToSql(cntx, rspecs, selsqe, joins);
            }
        } 
    }

    Expression<Func<Vote, bool>> pred = null;
    Func<Vote, bool> pred0 = null;

ParameterExpression para = null;

// Uses the current filter's parameter when there is one, so the sequence predicate is built
// against the same parameter object.
if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

IExpressionNode nexpr = GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

// A failed sequence predicate aborts with no SQL.
if (suc == false) return null;

string sqlCode;

// Example: with sequence text S, current filter C and context filter X, the result is "( S ) And (
// C ) And ( X )"; without C it is "( S ) And ( X )".
if (nexpr != null)
{
// colume from lastItem scalar

nexpr.ToSql(cntx, rspecs, selsqe, joins, lastItem, false, out sqlCode);

        // The current filter is written into a separate query expression so its text can be
        // wrapped before being joined to the sequence text.
        if (this.CurrFilterExpr != null) // append global filter
        {
        SqlQueryExpr selsqe0 = new SqlQueryExpr();
        this.CurrFilterExpr.ToSql(cntx, rspecs, selsqe0, joins, lastItem, false, out sqlCode);

        selsqe.FilterExpr.Insert(0, "( ");
        selsqe.FilterExpr.Append(" ) And ( " + selsqe0.FilterExpr + " )");
        }

        // The context filter for the Vote set is ANDed last.
        IExpressionNode pexpr = cntx.ContextFilterExpr("Vote") as IExpressionNode;

        if (pexpr != null) // append constraints
        {
        SqlQueryExpr selsqe0 = new SqlQueryExpr();
        pexpr.ToSql(cntx, rspecs, selsqe0, joins, lastItem, false, out sqlCode);

        if (this.CurrFilterExpr != null)
        selsqe.FilterExpr.Append(" And ( " + selsqe0.FilterExpr + " )");
        else
        {
        selsqe.FilterExpr.Insert(0, "( ");
        selsqe.FilterExpr.Append(" ) And ( " + selsqe0.FilterExpr + " )");
        }

        }
}
else if (this.CurrFilterExpr != null)
{
// With no sequence predicate the current filter is written directly, and the context filter is
// joined as "( C ) And ( X )".
this.CurrFilterExpr.ToSql(cntx, rspecs, selsqe, joins, lastItem, false, out sqlCode);  

        IExpressionNode pexpr = cntx.ContextFilterExpr("Vote") as IExpressionNode;

        if (pexpr != null) // set filter first
        {
        SqlQueryExpr selsqe0 = new SqlQueryExpr();
        pexpr.ToSql(cntx, rspecs, selsqe0, joins, lastItem, false, out sqlCode);

        selsqe.FilterExpr.Insert(0, "( ");
        selsqe.FilterExpr.Append(" ) And ( " + selsqe0.FilterExpr + " )");

        }

}
else
{       
    // With neither, only the context filter, if any, becomes the WHERE text.
    IExpressionNode pexpr = cntx.ContextFilterExpr("Vote") as IExpressionNode;

    if (pexpr != null)
    pexpr.ToSql(cntx, rspecs, selsqe, joins, lastItem, false, out sqlCode);
}

return selsqe;
}


}

/// <summary>
/// Orders by Id.
/// </summary>
public class QueryFromId : QueryProvider
{

public QueryFromId(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromId qp = new QueryFromId(_keys);
qp.p = p;
// Repeats what the constructor already set; the copy shares the key array.
qp._keys = _keys;
return qp;
}

/// <summary>
/// Orders Source by Id in the Sorter's direction and applies the next sort token. It then adds the
/// extra key columns and ANDs the sequence predicate with the current filter. IQueryable sources
/// keep expression trees throughout, so the query provider can translate them; other sources are
/// filtered with compiled delegates.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.Id ascending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.Id ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.Id descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.Id descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
// Lets the Sorter's next token adjust the ordered query; its failure ends the method with null.
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

// Same selection and skip rules as in RepoSqlQuery, applied here to the LINQ query.
if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            // Appends the token's ordering in the Sorter's direction; the returned sort node is
            // not used.
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

// Only the predicate outputs are used; the returned node matters only to RepoSqlQuery.
GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    // Joining the two bodies is valid only because GenSeqPredicates was given para, the current
    // filter's own parameter.
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    // For non-queryable sources the two already compiled delegates are chained, so the combined
    // expression is never compiled.
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    // With no sequence predicate, only the current filter applies.
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
// Queryable sources get the expression; others get the chained delegate, or the single compiled
// one.
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Same pipeline as QueryFromId, with PostId as the primary ordering.
/// </summary>
public class QueryFromPostId : QueryProvider
{

public QueryFromPostId(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromPostId qp = new QueryFromPostId(_keys);
qp.p = p;
qp._keys = _keys;
return qp;
}

/// <summary>
/// Orders by PostId and then follows the same key, filter and sequence steps as QueryFromId.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.PostId ascending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.PostId ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.PostId descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.PostId descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Same pipeline as QueryFromId, with VoteTypeId as the primary ordering.
/// </summary>
public class QueryFromVoteTypeId : QueryProvider
{

public QueryFromVoteTypeId(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromVoteTypeId qp = new QueryFromVoteTypeId(_keys);
qp.p = p;
qp._keys = _keys;
return qp;
}

/// <summary>
/// Orders by VoteTypeId and then follows the same key, filter and sequence steps as QueryFromId.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.VoteTypeId ascending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.VoteTypeId ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.VoteTypeId descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.VoteTypeId descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Same pipeline as QueryFromId, with UserId as the primary ordering.
/// </summary>
public class QueryFromUserId : QueryProvider
{

public QueryFromUserId(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromUserId qp = new QueryFromUserId(_keys);
qp.p = p;
qp._keys = _keys;
return qp;
}

public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.UserId ascending select d;
                    }
                    else
                    {
// UserId is nullable; the default comparer used by LINQ to Objects puts null before any value in
// ascending order.
rtbl = from d in Source orderby d.UserId ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.UserId descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.UserId descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Same pipeline as QueryFromId, with CreationDate as the primary ordering.
/// </summary>
public class QueryFromCreationDate : QueryProvider
{

public QueryFromCreationDate(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromCreationDate qp = new QueryFromCreationDate(_keys);
qp.p = p;
qp._keys = _keys;
return qp;
}

/// <summary>
/// Orders by CreationDate and then follows the same key, filter and sequence steps as QueryFromId.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.CreationDate ascending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.CreationDate ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.CreationDate descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.CreationDate descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Same pipeline as QueryFromId, with the nullable BountyAmount as the primary ordering.
/// </summary>
public class QueryFromBountyAmount : QueryProvider
{

public QueryFromBountyAmount(string[] keys)
{
_keys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromBountyAmount qp = new QueryFromBountyAmount(_keys);
qp.p = p;
qp._keys = _keys;
return qp;
}

/// <summary>
/// Orders by BountyAmount and then follows the same key, filter and sequence steps as QueryFromId.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl; 
                if (this.Sorter.Ascending)
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.BountyAmount ascending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.BountyAmount ascending select d;
    }
                    }
                    else
                    {
                    if (Source is IQueryable<Vote>)
                    {
rtbl = from d in (Source as IQueryable<Vote>).AsQueryable<Vote>() orderby d.BountyAmount descending select d;
                    }
                    else
                    {
rtbl = from d in Source orderby d.BountyAmount descending select d;
                    }
                    }

if (this.Sorter.CurrThenBy != null)
{
this.Sorter.CurrThenBy.Node.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_keys != null && _keys.Length > 0)
{
IEnumerable<SortToken> cols = this.Sorter.ThenBys.Where(d => _keys.Contains(d.Name));
SortToken[] bbp = this.Sorter.ForwardPath;

foreach (SortToken tk in cols)
{
if (tk.IsEntityAccess == true) continue;
if (tk.PrevBy != null && tk.PrevBy.IsEntityAccess == true) continue;

bool skip = false;

            foreach (SortToken p in bbp)
            {
                if (p.Name == tk.Name)
                {
                skip = true;
                break;
                }
            }

            if (skip == false)
            {
            tk.CurrDir = this.Sorter.CurrDir;
            SortNode stk;
            tk.Node.Append(ref rtbl, this.Sorter.Ascending, out stk, out suc);
            if (suc == false) return null;
            }
}
}

Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;

ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

GenSeqPredicates(cntx, lastItem, _keys, para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
    pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
    pred1 = delegate(Vote d0)
    {
        return pred0(d0) && _currFilter0(d0); 
    };
}
else
{
    pred = _currFilter;
    pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


    return rtbl;
}




}

/// <summary>
/// Orders votes through their referenced post: the items are votes, but SetTypeID names the Post
/// set.
/// </summary>
public class QueryFromPostRef : QueryProvider
{
public override string SetTypeID { get { return "PostSetDS"; } }
public override string ParentSetTypeID { get { return "VoteSetDS"; } }
/// <summary>
/// Takes sort tokens rather than column names; GenQuery and RepoSqlQuery derive the names from
/// them.
/// </summary>
public QueryFromPostRef(SortToken[] keys)
{
_skeys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromPostRef qp = new QueryFromPostRef(_skeys);
qp.p = p;
qp._skeys = _skeys;
return qp;
}

/// <summary>
/// Starts from an unordered identity projection, so that Sorter.Node.Append supplies the primary
/// ordering through the reference. After that it appends every key token and applies the same
/// sequence and filter combination as the column providers.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl;
SortNode sn;

if (Sorter.Ascending)
{
    if (Source is IQueryable<Vote>)
    {
    // An identity lambda built as an expression keeps the result an IQueryable, so the later steps
    // stay translatable; both direction branches build the same projection, and the direction is
    // applied by Append.
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}
else
{
    if (Source is IQueryable<Vote>)
    {
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}

// sn is the node Append produced; its next token, if any, refines the ordering below.
Sorter.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);

if (suc == false) return null;

if (sn.CurrThenBy != null)
{
sn.CurrThenBy.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_skeys != null && _skeys.Length > 0)
{
// Every key token is appended in array order, without the entity-access and forward-path skips the
// column providers use.
foreach (SortToken ftk in _skeys)
{
ftk.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);
            if (suc == false) return null;
}
}


Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;
ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

List<string> names = new List<string>();
// Key names for the sequence predicate come from the tokens, in the same order as the orderings
// appended above.
foreach (SortToken ftk in _skeys) names.Add(ftk.Name);

GenSeqPredicates(cntx, lastItem, names.ToArray(), para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
        pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
        pred1 = delegate(Vote d0)
        {
            return pred0(d0) && _currFilter0(d0); 
        };
}
else
{
        pred = _currFilter;
        pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


return rtbl;
}

}

/// <summary>
/// Orders votes through their referenced user, following the same steps as QueryFromPostRef.
/// </summary>
public class QueryFromUserRef : QueryProvider
{
public override string SetTypeID { get { return "UserSetDS"; } }
public override string ParentSetTypeID { get { return "VoteSetDS"; } }
public QueryFromUserRef(SortToken[] keys)
{
_skeys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromUserRef qp = new QueryFromUserRef(_skeys);
qp.p = p;
qp._skeys = _skeys;
return qp;
}

/// <summary>
/// Same sequence as QueryFromPostRef: identity projection, Sorter ordering, the next token, every
/// key token, then the combined predicate.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl;
SortNode sn;

if (Sorter.Ascending)
{
    if (Source is IQueryable<Vote>)
    {
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}
else
{
    if (Source is IQueryable<Vote>)
    {
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}

Sorter.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);

if (suc == false) return null;

if (sn.CurrThenBy != null)
{
sn.CurrThenBy.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_skeys != null && _skeys.Length > 0)
{
foreach (SortToken ftk in _skeys)
{
ftk.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);
            if (suc == false) return null;
}
}


Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;
ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

List<string> names = new List<string>();
foreach (SortToken ftk in _skeys) names.Add(ftk.Name);

GenSeqPredicates(cntx, lastItem, names.ToArray(), para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
        pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
        pred1 = delegate(Vote d0)
        {
            return pred0(d0) && _currFilter0(d0); 
        };
}
else
{
        pred = _currFilter;
        pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


return rtbl;
}

}

/// <summary>
/// Orders votes through their referenced vote type, following the same steps as QueryFromPostRef.
/// </summary>
public class QueryFromVoteTypeRef : QueryProvider
{
public override string SetTypeID { get { return "VoteTypeSetDS"; } }
public override string ParentSetTypeID { get { return "VoteSetDS"; } }
public QueryFromVoteTypeRef(SortToken[] keys)
{
_skeys = keys;
}

public override QueryGenerator CreateCopy()
{
QueryFromVoteTypeRef qp = new QueryFromVoteTypeRef(_skeys);
qp.p = p;
qp._skeys = _skeys;
return qp;
}

/// <summary>
/// Same sequence as QueryFromPostRef, with ordering supplied through the vote type reference.
/// </summary>
public override IEnumerable<Vote> GenQuery(CallContext cntx, Vote lastItem, out bool suc)
{
suc = true;
IEnumerable<Vote> rtbl;
SortNode sn;

if (Sorter.Ascending)
{
    if (Source is IQueryable<Vote>)
    {
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}
else
{
    if (Source is IQueryable<Vote>)
    {
    ParameterExpression sp = Expression.Parameter(typeof(Vote), "d");
    rtbl = ((Source as IQueryable<Vote>).AsQueryable<Vote>()).Select<Vote, Vote>(
    Expression.Lambda<Func<Vote, Vote>>(sp, sp));
    }
    else
    rtbl = this.Source.Select(d => d);
}

Sorter.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);

if (suc == false) return null;

if (sn.CurrThenBy != null)
{
sn.CurrThenBy.UpdateQuery(ref rtbl, out suc);
if (suc == false) return null;
}

if (_skeys != null && _skeys.Length > 0)
{
foreach (SortToken ftk in _skeys)
{
ftk.Node.Append(ref rtbl, Sorter.Ascending, out sn, out suc);
            if (suc == false) return null;
}
}


Expression<Func<Vote, bool>> pred = null;
Func<Vote, bool> pred0 = null;
Func<Vote, bool> pred1 = null;
ParameterExpression para = null;

if (_currFilter != null)
    para = _currFilter.Parameters[0];
else
{
    if (curr_lambda_para == null)
    curr_lambda_para = Expression.Parameter(typeof(Vote), "d");

    para = curr_lambda_para;
}

List<string> names = new List<string>();
foreach (SortToken ftk in _skeys) names.Add(ftk.Name);

// Uses the key token names, so the sequence predicate matches the orderings appended above.
GenSeqPredicates(cntx, lastItem, names.ToArray(), para, out pred, out pred0, out suc);

if (suc == false) return null;

if (_currFilter != null)
{
if (pred != null) 
{
        pred = Expression.Lambda<Func<Vote, bool>>(Expression.AndAlso(pred.Body, _currFilter.Body), para);
        pred1 = delegate(Vote d0)
        {
            return pred0(d0) && _currFilter0(d0); 
        };
}
else
{
        pred = _currFilter;
        pred0 = _currFilter0;
}
}

if (pred != null)
{
if (rtbl is IQueryable<Vote>)
rtbl = (rtbl as IQueryable<Vote>).AsQueryable<Vote>().Where(pred);
else
rtbl = rtbl.Where(pred1 != null ? pred1 : pred0);
}


// The query is returned unexecuted; enumerating it runs the ordering and filtering.
return rtbl;
}

}
}
}
