/*
 * Turns lists of order and filter tokens into a sort chain and a parsed filter for the vote set,
 * and suggests which token may come next; concrete subclasses supply the abstract repository
 * members. GetSortOptions builds the top-level sort tokens. _buildSorter walks a token list
 * through their ThenBys, and GetRepoQuery parses the filter text through the lead token's
 * Provider. The nested column nodes order LINQ sequences by one Vote member and write a column
 * into the SQL ordering text. The reference nodes (PostRef, UserRef, VoteTypeRef) extend a member
 * path and register a join, then hand that path to their Next node. Sort nodes share the lambda
 * parameter and accessor through Provider.p and Provider.Accessor, so the key built at the end of
 * a chain runs from the element down through every reference.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;



using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
///
/// buildin repo class for VoteSetDS
///
public abstract partial class VoteRepoBase : IJointSet
{
public StackExchangeRepoBase RDBContext
{
set; get;
}

/// <summary>
/// Builds the query pointer for a set. It picks the lead sort token: the "Id" option when qexpr is
/// null, otherwise the first token named in qexpr.OrderTks. It then parses the combined filter text
/// into a fresh VoteFilter root through that token's provider. The lead is returned, not the
/// deepest then-by, because BuildSorter's return value is dropped here. With an empty OrderTks the
/// lead is null, and it is returned as null when there is no filter text.
/// </summary>
public SortToken GetRepoQuery(QueryExpresion qexpr, VoteSet set)
{
SortToken sider = null;

if (qexpr == null)
{
List<SortToken> sortops = GetSortOptions();
// SingleOrDefault throws if more than one option is named "Id". GetSortOptions puts one Id token
// into its result; the index-0 Id token goes only into its local CurrList.
sider = sortops.Where(d => d.Name == "Id").SingleOrDefault();
}
else
{
// BuildSorter also removes comma tokens from qexpr.OrderTks in place, so the caller's list
// changes.
BuildSorter(qexpr.OrderTks, out sider);
}

IExpressionNode Filter = new VoteFilter();
string strfltr = "";

if (qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
{
// Token names are joined with single spaces, e.g. "A", "==", "1" give "A == 1".
foreach (QToken tk in qexpr.FilterTks)
strfltr += (strfltr == "" ? "" : " ") + tk.TkName;
}   

// The set's own filter is combined with the token filter, and each side is wrapped in parentheses
// so neither side's operators bind across. For example, "A == 1" and SetFilter "B > 2" give "( A
// == 1 ) && ( B > 2 )". With no filter tokens the set filter is used alone.
if (string.IsNullOrEmpty(set.SetFilter) == false)
{
    if (string.IsNullOrEmpty(strfltr) == true) 
    strfltr = set.SetFilter;
    else
    strfltr = "( " + strfltr + " ) && ( " + set.SetFilter + " )";
}

if (strfltr != "")
{
// The parse is accepted only when ParseBlock hands back the same root object it was given. Any
// other result, including null, throws before the provider is initialized.
IExpressionNode nexpr = sider.Provider.ParseBlock(Filter, strfltr);
            
            if (nexpr != Filter)
                throw new Exception("filter expression error");

(sider.Provider as VoteRepoBase.QueryProvider).InitQuery(Filter);
}
            
return sider;
}

/// <summary>
/// Builds the top-level sort choices for votes: nodes for six columns (Id, PostId, VoteTypeId,
/// UserId, CreationDate, BountyAmount) and three references (PostRef, UserRef, VoteTypeRef). That
/// makes nine tokens with indexes 1 to 9. Each call creates new token objects, so direction and
/// selection changes that _buildSorter makes on the returned tokens do not reach other callers.
/// </summary>
public static List<SortToken> GetSortOptions(bool BackTracking = false)
{
List<SortToken> rslt = new List<SortToken>();
List<SortToken> CurrList = new List<SortToken>();
// The index-0 Id token is added only to CurrList and never to the result. By the time the
// reference tokens are built, CurrList holds both Id tokens.
SortToken st = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 0);
CurrList.Add(st);
st = new SortToken(new QueryFromId(new string[0]), new IdSort(false, false, false), 1);
rslt.Add(st); 
CurrList.Add(st);
st = new SortToken(new QueryFromPostId(new string[] {"Id"}), new PostIdSort(false, false, false), 2);
rslt.Add(st); 
st = new SortToken(new QueryFromVoteTypeId(new string[] {"Id"}), new VoteTypeIdSort(false, false, false), 3);
rslt.Add(st); 
// UserId and BountyAmount nodes get the nullable and wrapped flags, matching their Nullable<Int32>
// key selectors.
st = new SortToken(new QueryFromUserId(new string[] {"Id"}), new UserIdSort(true, true, false), 4);
rslt.Add(st); 
st = new SortToken(new QueryFromCreationDate(new string[] {"Id"}), new CreationDateSort(false, false, false), 5);
rslt.Add(st); 
st = new SortToken(new QueryFromBountyAmount(new string[] {"Id"}), new BountyAmountSort(true, true, false), 6);
rslt.Add(st); 
// CurrList.ToArray() runs once per reference token, so each of the three gets its own array
// holding the two Id tokens.
rslt.Add(new SortToken(new QueryFromPostRef(CurrList.ToArray()), new PostRefSort(false, false, false), 7));
rslt.Add(new SortToken(new QueryFromUserRef(CurrList.ToArray()), new UserRefSort(true, false, false), 8));
rslt.Add(new SortToken(new QueryFromVoteTypeRef(CurrList.ToArray()), new VoteTypeRefSort(false, false, false), 9));

return rslt;
}

/// <summary>
/// Removes in place every token whose trimmed name is ",". j runs the original Count times, while i
/// advances only past kept tokens, so each step either removes l[i] or moves on. Example: ["Id",
/// ",", "asc"]: j=0 keeps Id (i=1), j=1 removes the comma, j=2 keeps asc (i=2), leaving ["Id",
/// "asc"].
/// </summary>
static void trimOrderExpr(List<QToken> l)
{
int Count = l.Count;

int i = 0;
for (int j = 0; j < Count; j++)
{
if (l[i].TkName.Trim() == ",")
{
l.RemoveAt(i);
continue;
}

i++;
}
}


/// <summary>
/// Wrapper over _buildSorter that drops the flag telling whether the last token was a direction. It
/// returns the deepest selected token and gives the first through lead.
/// </summary>
public static SortToken BuildSorter(List<QToken> sorters, out SortToken lead)
{
bool IsDir = false;
return _buildSorter(sorters, out IsDir, out lead);
}


/// <summary>
/// Walks the order tokens as a path. The first must name a top-level option, each later name must
/// be among the current token's ThenBys, and "asc" or "desc" sets the direction of the token
/// reached so far. Example: ["PostRef", "Id", "desc"] sets lead to PostRef, moves to Id among its
/// ThenBys, then gives Id Directions[1] with IsDir true, and Id is returned. An empty list returns
/// null with lead null.
/// </summary>
public static SortToken _buildSorter(List<QToken> sorters, out bool IsDir, out SortToken lead)
{
lead = null;
SortToken rslt = null;

List<SortToken> topSorts = null;

trimOrderExpr(sorters);

IsDir = false;

for (int i = 0; i < sorters.Count; i++)
{
// Names are matched case-sensitively, so an unknown or differently cased name throws "sort syntax
// error". A direction as the first token also fails this lookup and throws.
if (i == 0)
{
topSorts = GetSortOptions();
rslt = topSorts.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();

if (rslt == null)
throw new Exception("sort syntax error");

lead = rslt;
}
else
{
if (sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
{
    // asc takes Directions[0] and desc takes Directions[1]. A direction does not move rslt, so
    // with two directions in a row the later one wins.
    rslt.CurrDir = (sorters[i].TkName.ToLower() == "asc" ? rslt.Directions[0] : rslt.Directions[1]);
    IsDir = true;
}
else
{
rslt = rslt.ThenBys.Where(d => d.Name == sorters[i].TkName).SingleOrDefault();

if (rslt == null)
throw new Exception("sort syntax error");      
                
                // Resetting IsDir here means only a direction as the very last token reports true.
                IsDir = false;
}
}
}

// Only the final token is marked selected; the lead and any intermediate tokens keep their flags
// as they were.
if (rslt != null)
rslt.IsNodeSelected = true;

return rslt;
}


/// <summary>
/// Suggests the tokens that may follow the current order list. After no tokens, after a direction,
/// or after an entity-access token, it lists names: the top-level options, or the last token's
/// ThenBys. After a plain column it offers only asc and desc. Example: ["Id"] yields asc/desc,
/// while ["Id", "asc"] yields Id's ThenBys and allows closing.
/// </summary>
public static TokenOptions NextSorters(List<QToken> sorters)
{
SortToken curr;
SortToken lead;
TokenOptions rslt = new TokenOptions();

bool IsDir = false;

// The same in-place comma removal applies to sorters here.
curr = _buildSorter(sorters, out IsDir, out lead);

bool IsEA = false;

IEnumerable<SortToken> opts;
if (curr == null)
{
opts = GetSortOptions();
IsEA = false;
}
else
{
opts = curr.ThenBys;
IsEA = curr.IsEntityAccess;
}

List<QToken> hints = new List<QToken>();

rslt.Hint = "";
rslt.CanBeClosed = false;
rslt.Options = new List<QToken>();
// A token marked IsEntityAccess skips the direction step, and its members are listed straight
// away.
if (curr == null || IsDir == true || curr.IsEntityAccess == true)
{
foreach (SortToken opt in opts)
{
    // Under an entity-access token, nodes of type CurrTableSortBase are left out. Elsewhere they
    // appear with the label "this" instead of their DisplayLabel.
    if (IsEA == true && (opt.Node as CurrTableSortBase) != null) continue;

QToken aopt = new QToken();
aopt.TkName = opt.Name;
            if (opt.Node is CurrTableSortBase)
            aopt.DisplayAs = "this";
            else
            aopt.DisplayAs = opt.DisplayLabel;
            aopt.IsEntityAccess = opt.IsEntityAccess;
rslt.Options.Add(aopt);
}

// lead is non-null whenever curr is, so closing is allowed after a direction or an entity-access
// token, but not on an empty list. CurrentExpr then shows the lead's SortExprCode.
if (lead != null)
{
rslt.CurrentExpr = lead.SortExprCode;
rslt.CanBeClosed = true;
}
}
else
{
// for asc/desc conflicts with orderby code, use isExternal
QToken q1 = new QToken();
// The fixed names "asc" and "desc" are the ones _buildSorter recognizes. Only the display text
// comes from StringResources.
q1.TkName = "asc"; q1.DisplayAs = StringResources.Ascending; q1.IsExternal = true;
rslt.Options.Add(q1);

QToken q2 = new QToken();
q2.TkName = "desc"; q2.DisplayAs = StringResources.Descending; q2.IsExternal = true;
rslt.Options.Add(q2); 
}

return rslt;
}

/// <summary>
/// Parses the filter tokens entered so far and asks the resulting node which tokens may follow the
/// text tkstr. It throws "syntax error" when parsing yields null or MatchOps rejects tkstr. The
/// sort list is rebuilt first only to reach a provider whose ParseBlock does the parsing.
/// </summary>
public static TokenOptions NextFilters(QueryExpresion qexpr, string tkstr)
{
SortToken sdr;
// qexpr.OrderTks must name a valid lead, or BuildSorter throws. Its comma tokens are removed in
// place.
BuildSorter(qexpr.OrderTks, out sdr);

VoteFilter pexpr = new VoteFilter();
string fxpr = "";

QToken lastk = null;

foreach (QToken tk in qexpr.FilterTks)
{
fxpr += (fxpr == "" ? "" : " ") + tk.TkName;
lastk = tk;
}

// A fresh VoteFilter is used as the root for each call, so nothing carries over between
// suggestions.
IExpressionNode nexpr = sdr.Provider.ParseBlock(pexpr, fxpr);

List<TextToken> tkns;
string hint;

// MatchOps starts at position 0 on tkstr with its leading whitespace removed. It fills tkns with
// candidate tokens and hint with guidance text.
if (nexpr == null || nexpr.MatchOps(0, tkstr.TrimStart(), out tkns, out hint) == false)
throw new Exception("syntax error");

TokenOptions rslt = new TokenOptions();

rslt.Hint = hint;
// Closing requires the parse to end back at the root VoteFilter and that root to report
// IsCompleted. A parse that stops inside a group returns a child node and cannot close.
rslt.CanBeClosed = (nexpr == pexpr && nexpr is FilterExpr && (nexpr as FilterExpr).IsCompleted == true);

// With no filter tokens, InitQuery is not called and CurrentExpr stays unset even when closable.
// Here InitQuery gets true as a second argument, unlike the call in GetRepoQuery.
if (rslt.CanBeClosed == true && qexpr.FilterTks.Count > 0)
{
QueryProvider qp = sdr.Provider as VoteRepoBase.QueryProvider;
qp.InitQuery(nexpr, true);
rslt.CurrentExpr = qp.FilterExprCode;
}

rslt.Options = new List<QToken>();

// Each candidate's TokenType enum name becomes TkType, and Token_ serves as both name and display
// text.
foreach (TextToken opt in tkns)
{
QToken aopt = new QToken();
aopt.TkType = opt.TokenType.ToString();
            aopt.TkName = opt.Token_;
            aopt.DisplayAs = opt.Token_;
rslt.Options.Add(aopt);
} 

// With no candidates, the next entry is free text. QuoteVal is set only when the hint equals
// StringResources.StrValHint.
if (rslt.Options.Count == 0)
{
rslt.QuoteVal = (hint == StringResources.StrValHint);
}
else if (nexpr is FilterExpr && lastk != null && lastk.TkName != "(")
{
// Climbs Parent_ from the current node to the nearest group FilterExpr and offers a single ")" for
// it. No ")" is offered right after "(", when there are no filter tokens, or when no enclosing
// group exists.
for (IExpressionNode fexpr = nexpr; fexpr != null; fexpr = fexpr.Parent_)
{
if (fexpr is FilterExpr && (fexpr as FilterExpr).IsGroup == true)
{
QToken aopt = new QToken();
aopt.TkType = TextToken.Kind.EndGroup.ToString();
aopt.TkName = ")";
aopt.DisplayAs = ")";
rslt.Options.Add(aopt);
break;
}
}
}

return rslt;   
}


}

///
/// buildin repo class for VoteSetDS
///
public abstract partial class VoteRepoBase : IJointSet
{
/// <summary>
/// Abstract members that the concrete repository implements. The query methods below take a
/// SortToken, such as the one GetRepoQuery returns, as queryptr.
/// </summary>
public abstract String    NextJoin(String membname, String psetid);
// Common Functions

public abstract Boolean                    RepoDoesExist(CallContext cntx);
public abstract VoteUpdateResult                RepoAddOrUpdate(CallContext cntx, Vote entity);
/// <summary>
/// The key is the Int32 Id, the same member IdSort orders by.
/// </summary>
public abstract Vote RepoLookupByKey(CallContext cntx, System.Int32 _Id);
public abstract Vote        RepoLoadEntityGraphRecurs(CallContext cntx, System.Int32 _Id,
EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);




/// <summary>
/// The parameter types (Int32 PostId, Byte VoteTypeId, nullable Int32 UserId, DateTime
/// CreationDate) match the key types the column sort nodes below use.
/// </summary>
public abstract List<Vote> RepoLookupByNature(CallContext cntx, System.Int32 _PostId, System.Byte _VoteTypeId, System.Nullable<System.Int32> _UserId, System.DateTime _CreationDate);




// external reference
public abstract Post LoadUpperPostRef(CallContext cntx, Vote entity);
/// <summary>
/// These loaders, with LoadUpperPostRef above, cover the same three references that PostRefSort,
/// UserRefSort and VoteTypeRefSort order through.
/// </summary>
public abstract User LoadUpperUserRef(CallContext cntx, Vote entity);
public abstract VoteType LoadUpperVoteTypeRef(CallContext cntx, Vote entity);   

public abstract Int64  RepoQueryItemCount(CallContext cntx, SortToken queryptr);
public abstract IEnumerable<Vote> RepoQuery(CallContext cntx, SortToken queryptr, Int32? maxcount = null);
public abstract IEnumerable<Vote> RepoQueryAll(CallContext cntx, SortToken queryptr, Int32? maxcount = null);

/// <summary>
/// The Constraint variants take a VoteSetConstraints alongside the query pointer, and
/// RepoConstraintsFindMatches takes several at once.
/// </summary>
public abstract Int64  RepoConstraintQueryCount(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr);
public abstract ConstraintsPtr[] RepoConstraintsFindMatches(CallContext cntx, 
VoteSetConstraints[] cnstSets, SortToken queryptr);
public abstract IEnumerable<Vote> RepoConstraintQuery(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr, Int32? maxcount = null);
public abstract IEnumerable<Vote> RepoConstraintQueryAll(CallContext cntx, VoteSetConstraints constraints, SortToken queryptr, Int32? maxcount = null);

public abstract VotePageBlock RepoGetPageBlocks(CallContext cntx, int pagesize, SortToken queryptr, Vote prevlast, Int32? maxblocks = null);
public abstract IEnumerable<Vote> RepoGetPageItems(CallContext cntx, int pagesize, SortToken queryptr, Vote prevlast);

/// <summary>
/// Sort node for the Int32 Id column of Votes. It is a leaf: Next always reads null and ignores
/// assignment, so further keys come only through CurrThenBy.
/// </summary>
public class IdSort : SortNode
{
public IdSort()
{
}

public IdSort(bool nullable, bool wrapped, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsItemNamed = isnamed;
}

/// <summary>
/// The four-argument form also sets IsBool. loadOptions builds then-by nodes with it, while
/// GetSortOptions uses the three-argument form.
/// </summary>
public IdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsBool = isbool;
IsItemNamed = isnamed;
}

/// <summary>
/// Returns a bare instance with default flags; unlike the constructors, it sets no nullable or
/// wrapped state.
/// </summary>
public override SortNode CreateNode()
{
return new IdSort();
}

public override String Name { get { return "Id"; } }
public override String Property { get { return "Id"; } }
public override SortNode Next { get { return null; } set {} }

/// <summary>
/// Applies this key, then recurses into CurrThenBy if that succeeded, so each chained key adds a
/// ThenBy after the earlier ones. Append hands back this node as stok, so the chain continues from
/// this node's own CurrThenBy.
/// </summary>
public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
// A null Asc means the node's own Ascending decides the direction.
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Expression<Func<T, Int32>> exprk;
ParameterExpression p;
// Reusing Provider.p keeps a single lambda parameter along a whole reference path. An accessor
// built on a different ParameterExpression would fail when the lambda is compiled.
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
// With no Accessor the key is d.Id; with an Accessor set by a reference node it is that accessor's
// path plus .Id. The as-cast needs the member's type to be exactly Int32, because
// Expression.Lambda infers the delegate type from the body.
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "Id"), p) as Expression<Func<T, Int32>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "Id"), p) as Expression<Func<T, Int32>>;
// The compiled delegate serves only the in-memory branches. Queryable branches get the expression
// tree so their provider can translate it.
Func<T, Int32> expr = exprk.Compile();

// Test order matters: IOrderedQueryable<T> is also an IQueryable<T>, and both are IEnumerable<T>,
// so the most specific type is checked first. An already ordered source gets ThenBy to keep
// earlier keys; an unordered one starts with OrderBy.
if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

/// <summary>
/// Overload used by reference nodes, which pass their parameter p and cac, the path already
/// extended to the referenced entity. It stores p on this node's provider and keys on cac.Id;
/// Provider.Accessor is set by the caller beforehand.
/// </summary>
public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, Int32>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "Id"), p) as Expression<Func<T, Int32>>;
Func<T, Int32> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


/// <summary>
/// Appends the Id column with ASC or DESC to the ordering text, with ", " in front when earlier
/// keys exist. Direction comes from Ascending, not from the Asc argument used by Append.
/// </summary>
public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    // Without a path, the column is qualified with mapSchema("dbo") and Votes, each name wrapped
    // in rspecs._elq and rspecs._erq. Once a reference node's ToSql sets PathAppended,
    // sqlexpr.CurrentPath is used as the prefix instead.
    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"Id"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"Id" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Fills the then-by choices: the five other columns (never this node's own) and the three
/// references. Outside the top chain, every choice is marked likewise, and the first
/// CurrTableSortBase among PrevBy's ThenBys is appended.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new PostIdSort(false, false, false, false),
new VoteTypeIdSort(false, false, false, false),
new UserIdSort(true, true, false, false),
new CreationDateSort(false, false, false, false),
new BountyAmountSort(true, true, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}
/// <summary>
/// Same pattern as IdSort, keyed on the Int32 PostId column. Its then-by list holds the other five
/// columns, Id included.
/// </summary>
public class PostIdSort : SortNode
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

public override String Name { get { return "PostId"; } }
public override String Property { get { return "PostId"; } }
public override SortNode Next { get { return null; } set {} }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Expression<Func<T, Int32>> exprk;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
// The member must be exactly Int32 for the cast to Expression<Func<T, Int32>> to succeed.
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "PostId"), p) as Expression<Func<T, Int32>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "PostId"), p) as Expression<Func<T, Int32>>;
Func<T, Int32> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, Int32>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "PostId"), p) as Expression<Func<T, Int32>>;
Func<T, Int32> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    // Writes PostId qualified by Votes or by the current reference path, as the other column nodes
    // do.
    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"PostId"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"PostId" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Then-by choices here leave out PostIdSort itself but keep IdSort.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new IdSort(false, false, false, false),
new VoteTypeIdSort(false, false, false, false),
new UserIdSort(true, true, false, false),
new CreationDateSort(false, false, false, false),
new BountyAmountSort(true, true, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}
/// <summary>
/// Column node for VoteTypeId, whose key type is Byte rather than Int32.
/// </summary>
public class VoteTypeIdSort : SortNode
{
public VoteTypeIdSort()
{
}

public VoteTypeIdSort(bool nullable, bool wrapped, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsItemNamed = isnamed;
}

public VoteTypeIdSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsBool = isbool;
IsItemNamed = isnamed;
}

public override SortNode CreateNode()
{
return new VoteTypeIdSort();
}

public override String Name { get { return "VoteTypeId"; } }
public override String Property { get { return "VoteTypeId"; } }
public override SortNode Next { get { return null; } set {} }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
// Key selectors are Expression<Func<T, Byte>>, so the member must be a Byte or the cast yields
// null.
Expression<Func<T, Byte>> exprk;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "VoteTypeId"), p) as Expression<Func<T, Byte>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "VoteTypeId"), p) as Expression<Func<T, Byte>>;
Func<T, Byte> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, Byte>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "VoteTypeId"), p) as Expression<Func<T, Byte>>;
Func<T, Byte> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"VoteTypeId"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"VoteTypeId" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Then-by choices exclude VoteTypeIdSort itself. PostId, UserId and the rest stay available.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new IdSort(false, false, false, false),
new PostIdSort(false, false, false, false),
new UserIdSort(true, true, false, false),
new CreationDateSort(false, false, false, false),
new BountyAmountSort(true, true, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}
/// <summary>
/// Column node for the nullable UserId. It is built with the nullable and wrapped flags wherever it
/// appears in the shown option lists.
/// </summary>
public class UserIdSort : SortNode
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

public override String Name { get { return "UserId"; } }
public override String Property { get { return "UserId"; } }
public override SortNode Next { get { return null; } set {} }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
// The key type is Nullable<Int32>. In memory, Comparer<int?>.Default orders null before any
// number, so ascending puts votes without a UserId first.
Expression<Func<T, System.Nullable<Int32>>> exprk;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "UserId"), p) as Expression<Func<T, System.Nullable<Int32>>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "UserId"), p) as Expression<Func<T, System.Nullable<Int32>>>;
Func<T, System.Nullable<Int32>> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, System.Nullable<Int32>>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "UserId"), p) as Expression<Func<T, System.Nullable<Int32>>>;
Func<T, System.Nullable<Int32>> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"UserId"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"UserId" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Then-by choices exclude UserIdSort itself.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new IdSort(false, false, false, false),
new PostIdSort(false, false, false, false),
new VoteTypeIdSort(false, false, false, false),
new CreationDateSort(false, false, false, false),
new BountyAmountSort(true, true, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}
/// <summary>
/// Column node for the non-nullable DateTime CreationDate, built without nullable flags in every
/// option list here.
/// </summary>
public class CreationDateSort : SortNode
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

public override String Name { get { return "CreationDate"; } }
public override String Property { get { return "CreationDate"; } }
public override SortNode Next { get { return null; } set {} }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
// Keys are typed System.DateTime, so the member must be a plain DateTime and not a nullable one.
Expression<Func<T, System.DateTime>> exprk;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "CreationDate"), p) as Expression<Func<T, System.DateTime>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "CreationDate"), p) as Expression<Func<T, System.DateTime>>;
Func<T, System.DateTime> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, System.DateTime>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "CreationDate"), p) as Expression<Func<T, System.DateTime>>;
Func<T, System.DateTime> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"CreationDate"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"CreationDate" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Then-by choices exclude CreationDateSort itself.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new IdSort(false, false, false, false),
new PostIdSort(false, false, false, false),
new VoteTypeIdSort(false, false, false, false),
new UserIdSort(true, true, false, false),
new BountyAmountSort(true, true, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}
/// <summary>
/// Column node for the nullable BountyAmount, typed Nullable&lt;Int32&gt; like UserId.
/// </summary>
public class BountyAmountSort : SortNode
{
public BountyAmountSort()
{
}

public BountyAmountSort(bool nullable, bool wrapped, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsItemNamed = isnamed;
}

public BountyAmountSort(bool nullable, bool wrapped, bool isbool, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsBool = isbool;
IsItemNamed = isnamed;
}

public override SortNode CreateNode()
{
return new BountyAmountSort();
}

public override String Name { get { return "BountyAmount"; } }
public override String Property { get { return "BountyAmount"; } }
public override SortNode Next { get { return null; } set {} }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
// In memory, null bounty values sort before any number when ascending, following
// Comparer<int?>.Default.
Expression<Func<T, System.Nullable<Int32>>> exprk;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprk = Expression.Lambda(Expression.PropertyOrField(p, "BountyAmount"), p) as Expression<Func<T, System.Nullable<Int32>>>;
else exprk = Expression.Lambda(Expression.PropertyOrField(Provider.Accessor, "BountyAmount"), p) as Expression<Func<T, System.Nullable<Int32>>>;
Func<T, System.Nullable<Int32>> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = this;

bool asc = Asc.HasValue ? Asc.Value : Ascending;
Provider.p = p;
Expression<Func<T, System.Nullable<Int32>>> exprk = Expression.Lambda(Expression.PropertyOrField(cac, "BountyAmount"), p) as Expression<Func<T, System.Nullable<Int32>>>;
Func<T, System.Nullable<Int32>> expr = exprk.Compile();

if (Enum is IOrderedQueryable<T>)
{
if (asc == true) Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprk);
else Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprk);
}
else if (Enum is IQueryable<T>)
{
if (asc == true) Enum = (Enum as IQueryable<T>).OrderBy(exprk);
else Enum = (Enum as IQueryable<T>).OrderByDescending(exprk);
}
else if (Enum is IOrderedEnumerable<T>)
{     
if (asc == true) Enum = (Enum as IOrderedEnumerable<T>).ThenBy(expr);
else Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(expr);
}
else
{
if (asc == true) Enum = Enum.OrderBy(expr);
else Enum = Enum.OrderByDescending(expr);
}
}


public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
var dsnString = sqlexpr.OrderExpr.Length > 0 ? ", " : "";

    // The column is qualified by Votes or by the current reference path in the same way as the
    // other column nodes.
    if (sqlexpr.PathAppended == false)
    sqlexpr.OrderExpr.Append(dsnString + rspecs.mapSchema("dbo") + rspecs._elq+"Votes"+rspecs._erq + "." + rspecs._elq+"BountyAmount"+rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
    else
    sqlexpr.OrderExpr.Append(dsnString + sqlexpr.CurrentPath + rspecs._elq+"BountyAmount" + rspecs._erq + " " + (Ascending == true ? "ASC" : "DESC"));
}

/// <summary>
/// Then-by choices exclude BountyAmountSort itself. They end with the three reference nodes.
/// </summary>
protected override void loadOptions()
{
List<SortNode> Nl = new List<SortNode>(
new SortNode[]{
new IdSort(false, false, false, false),
new PostIdSort(false, false, false, false),
new VoteTypeIdSort(false, false, false, false),
new UserIdSort(true, true, false, false),
new CreationDateSort(false, false, false, false) });

Nl.AddRange(new SortNode[]{ 
new VoteRepoBase.PostRefSort(false, false, false), 
new VoteRepoBase.UserRefSort(true, false, false), 
new VoteRepoBase.VoteTypeRefSort(false, false, false) });

if (IsTopChain == false)
{
foreach (SortNode sn in Nl)
    sn.IsTopChain = false;

if (PrevBy != null)
{
foreach (SortNode sn in PrevBy.ThenBys)
{
if (sn is CurrTableSortBase)
{
Nl.Add(sn);
break;
}
}
}
}

_thenBys = Nl.ToArray();
}

}



/// <summary>
/// Sort step that follows a vote's PostRef into Posts. It orders nothing itself but hands an
/// extended member path to Next, the node chosen within Post.
/// </summary>
public class PostRefSort : SortNode 
{
public PostRefSort()
{
// Reference nodes are entity-access nodes and never top-chain nodes, whichever constructor is
// used.
IsEntityAccess = true;
IsTopChain = false;
}

public PostRefSort(bool nullable, bool wrapped, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsEntityAccess = true;
IsItemNamed = isnamed;
IsTopChain = false;
}

public override SortNode CreateNode()
{
return new PostRefSort();
}

public override SortNode CreateCopy()
{
    SortNode Node = base.CreateCopy();
    (Node as PostRefSort).@set = @set;
    return Node;
}

public override String Name { get { return "PostRef"; } }
public override String Property { get { return "PostRef"; } }

// the next is not a IJointSet TypeID
protected PostRepoBase @set = null;

private SortNode _next = null;
/// <summary>
/// Unlike the column nodes, Next is settable. It holds the sort node picked from the referenced
/// set.
/// </summary>
public override SortNode Next { get { return _next; } set { _next = value; } }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

// stok is null when there is no Next, hence the extra check. Otherwise it is whatever Next's
// Append returned, so then-bys continue from that node.
if (stok != null && stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
// With no Next, the sequence is left untouched and Suc stays true.
next = null;

if (Next != null)
    {
Expression exprs;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
// exprs becomes d.PostRef, or Accessor.PostRef when this step is itself reached through a path. p
// and exprs go onto Next's provider and into its six-argument Append, so a following IdSort keys
// on d.PostRef.Id.
if (Provider.Accessor == null) exprs = Expression.PropertyOrField(p, "PostRef");
else exprs = Expression.PropertyOrField(Provider.Accessor, "PostRef");
Next.Provider.p = p;
Next.Provider.Accessor = exprs; 
Next.Append(p, exprs, ref Enum, Asc, out next, out Suc);
    }
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = null;

if (Next != null)
    {
// Nested step: the incoming p and cac are kept on this node's provider, then cac is extended. For
// example, an incoming d.X becomes d.X.PostRef for Next.
Provider.p = p;
Provider.Accessor = cac;
cac = Expression.PropertyOrField(cac, "PostRef");
Next.Provider.p = p;
Next.Provider.Accessor = cac; 
Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
    }
}

/// <summary>
/// Registers the join for PostRef, pairing Votes.PostId with Posts.Id, both under mapSchema("dbo").
/// An entry with the same MemberRef is reused, in RefRoots at the top or in CurrentRef's ChildRefs
/// below it, so several keys through PostRef share one join.
/// </summary>
public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
SetRefInfo cref = null;

if (joins.CurrentRef == null)
{
cref = joins.RefRoots.Where(d => d.MemberRef == "PostRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "Posts";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"PostId"};
cref.MemberRef = "PostRef";
joins.RefRoots.Add(cref);
}
}
else
{
cref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "PostRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "Posts";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"PostId"};
cref.MemberRef = "PostRef";
joins.CurrentRef.ChildRefs.Add(cref);
// ParentRef links a nested join back to the reference it hangs under.
cref.ParentRef = joins.CurrentRef;
}
}

// The join becomes CurrentRef, so a later reference step nests under it.
joins.CurrentRef = cref;

// CurrentPath becomes the join's path, joined with "_", plus ".". With PathAppended set, the next
// column node prefixes its column with this path instead of the Votes table.
sqlexpr.CurrentPath = cref.GetRefPath("_") + ".";
sqlexpr.PathAppended = true;

}

/// <summary>
/// After PostRef, the choices are Post's own top-level sort options from
/// PostRepoBase.GetSortOptions(true), each marked as outside the top chain.
/// </summary>
protected override void loadOptions()
{
List<SortToken> l = PostRepoBase.GetSortOptions(true);

List<SortNode> Nl = new List<SortNode>();

foreach (SortToken st in l)
{
Nl.Add(st.Node);
st.Node.IsTopChain = false;
}

_thenBys = Nl.ToArray();
}
}
/// <summary>
/// Sort step through a vote's UserRef into Users. The vote options build it with the nullable flag,
/// matching the nullable UserId it joins on.
/// </summary>
public class UserRefSort : SortNode 
{
public UserRefSort()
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

public override SortNode CreateCopy()
{
    SortNode Node = base.CreateCopy();
    (Node as UserRefSort).@set = @set;
    return Node;
}

public override String Name { get { return "UserRef"; } }
public override String Property { get { return "UserRef"; } }

// the next is not a IJointSet TypeID
protected UserRepoBase @set = null;

private SortNode _next = null;
public override SortNode Next { get { return _next; } set { _next = value; } }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok != null && stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = null;

if (Next != null)
    {
Expression exprs;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprs = Expression.PropertyOrField(p, "UserRef");
else exprs = Expression.PropertyOrField(Provider.Accessor, "UserRef");
Next.Provider.p = p;
Next.Provider.Accessor = exprs; 
// Next receives d.UserRef, or the accessor's path plus .UserRef, as the base of its key.
Next.Append(p, exprs, ref Enum, Asc, out next, out Suc);
    }
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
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
// An incoming path such as d.X is extended to d.X.UserRef before Next appends its key.
Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
    }
}

/// <summary>
/// Join for UserRef pairs Votes.UserId with Users.Id. An existing entry with MemberRef "UserRef" at
/// the current level is reused rather than added again.
/// </summary>
public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
SetRefInfo cref = null;

if (joins.CurrentRef == null)
{
cref = joins.RefRoots.Where(d => d.MemberRef == "UserRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "Users";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"UserId"};
cref.MemberRef = "UserRef";
joins.RefRoots.Add(cref);
}
}
else
{
cref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "UserRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "Users";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"UserId"};
cref.MemberRef = "UserRef";
joins.CurrentRef.ChildRefs.Add(cref);
cref.ParentRef = joins.CurrentRef;
}
}

joins.CurrentRef = cref;

sqlexpr.CurrentPath = cref.GetRefPath("_") + ".";
// PathAppended tells the next column node to use CurrentPath instead of the Votes table.
sqlexpr.PathAppended = true;

}

/// <summary>
/// Choices after UserRef are User's top-level options from UserRepoBase.GetSortOptions(true), each
/// marked as outside the top chain.
/// </summary>
protected override void loadOptions()
{
List<SortToken> l = UserRepoBase.GetSortOptions(true);

List<SortNode> Nl = new List<SortNode>();

foreach (SortToken st in l)
{
Nl.Add(st.Node);
st.Node.IsTopChain = false;
}

_thenBys = Nl.ToArray();
}
}
/// <summary>
/// Sort step through a vote's VoteTypeRef into VoteTypes; like the other references, it is an
/// entity-access node outside the top chain.
/// </summary>
public class VoteTypeRefSort : SortNode 
{
public VoteTypeRefSort()
{
IsEntityAccess = true;
IsTopChain = false;
}

public VoteTypeRefSort(bool nullable, bool wrapped, bool isnamed)
{
IsNullable = nullable;
IsNullWrapped = wrapped;
IsEntityAccess = true;
IsItemNamed = isnamed;
IsTopChain = false;
}

public override SortNode CreateNode()
{
return new VoteTypeRefSort();
}

public override SortNode CreateCopy()
{
    SortNode Node = base.CreateCopy();
    (Node as VoteTypeRefSort).@set = @set;
    return Node;
}

public override String Name { get { return "VoteTypeRef"; } }
public override String Property { get { return "VoteTypeRef"; } }

// the next is not a IJointSet TypeID
protected VoteTypeRepoBase @set = null;

private SortNode _next = null;
public override SortNode Next { get { return _next; } set { _next = value; } }

public override void 
    UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
{

SortNode stok;
this.Append(ref Enum, out stok, out Suc);

if (stok != null && stok.CurrThenBy != null) 
{
if (Suc == true) 
stok.CurrThenBy.UpdateQuery<T>(ref Enum, out Suc);
}

}

public override void
 Append<T>(ref IEnumerable<T> Enum, out SortNode next, out Boolean Suc)
{
this.Append<T>(ref Enum, null, out next, out Suc);
}

public override void
 Append<T>(ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = null;

if (Next != null)
    {
Expression exprs;
ParameterExpression p;
if (Provider.p == null) p = Expression.Parameter(typeof(T), "d"); else p = Provider.p;
if (Provider.Accessor == null) exprs = Expression.PropertyOrField(p, "VoteTypeRef");
else exprs = Expression.PropertyOrField(Provider.Accessor, "VoteTypeRef");
Next.Provider.p = p;
Next.Provider.Accessor = exprs; 
// Next keys on d.VoteTypeRef, or the accessor's path plus .VoteTypeRef.
Next.Append(p, exprs, ref Enum, Asc, out next, out Suc);
    }
}

public override void Append<T>(ParameterExpression p, Expression cac, 
    ref IEnumerable<T> Enum, Boolean? Asc, out SortNode next, out Boolean Suc)
{
Suc = true;
next = null;

if (Next != null)
    {
Provider.p = p;
Provider.Accessor = cac;
cac = Expression.PropertyOrField(cac, "VoteTypeRef");
Next.Provider.p = p;
Next.Provider.Accessor = cac; 
// Nested use extends the incoming path, e.g. d.X becomes d.X.VoteTypeRef.
Next.Append(p, cac, ref Enum, Asc, out next, out Suc);
    }
}

/// <summary>
/// Join for VoteTypeRef pairs Votes.VoteTypeId with VoteTypes.Id, reusing any entry already
/// registered under that MemberRef at the current level.
/// </summary>
public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins)
{
SetRefInfo cref = null;

if (joins.CurrentRef == null)
{
cref = joins.RefRoots.Where(d => d.MemberRef == "VoteTypeRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "VoteTypes";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"VoteTypeId"};
cref.MemberRef = "VoteTypeRef";
joins.RefRoots.Add(cref);
}
}
else
{
cref = joins.CurrentRef.ChildRefs.Where(d => d.MemberRef == "VoteTypeRef").SingleOrDefault();

if (cref == null)
{
cref = new SetRefInfo();
cref.JointSetPath_ = rspecs.mapSchema("dbo");
cref.JointSetName_ = "VoteTypes";
cref.JointKeys_ = new string[] {"Id"};
cref.CurrSetPath_ = rspecs.mapSchema("dbo");
cref.CurrSetName_ = "Votes";
cref.CurrKeys_ = new string[] {"VoteTypeId"};
cref.MemberRef = "VoteTypeRef";
joins.CurrentRef.ChildRefs.Add(cref);
cref.ParentRef = joins.CurrentRef;
}
}

joins.CurrentRef = cref;

// The path string built here is what the following column node's ToSql puts before its column
// name.
sqlexpr.CurrentPath = cref.GetRefPath("_") + ".";
sqlexpr.PathAppended = true;

}

/// <summary>
/// Choices after VoteTypeRef are VoteType's top-level options from
/// VoteTypeRepoBase.GetSortOptions(true), each marked as outside the top chain.
/// </summary>
protected override void loadOptions()
{
List<SortToken> l = VoteTypeRepoBase.GetSortOptions(true);

List<SortNode> Nl = new List<SortNode>();

foreach (SortToken st in l)
{
Nl.Add(st.Node);
st.Node.IsTopChain = false;
}

_thenBys = Nl.ToArray();
}
}
}
}
