/*
 * Builds the sorting, filtering and paging machinery for PostHistory queries: an abstract
 * repository contract, static helpers that turn typed order and filter tokens into a chained
 * SortToken, and nested provider and sort-node classes that apply that chain either to a LINQ
 * sequence or to SQL text. GetSortOptions lists the top-level tokens, BuildSorter walks a token
 * list down their ThenBys, and GetRepoQuery parses filter text into a PostHistoryFilter and
 * installs it on the lead token's QueryProvider through InitQuery, whose result GenQuery and
 * RepoSqlQuery then read. Each QueryFrom provider orders by one column or reference, chains
 * further levels, adds key tie-breakers, then ANDs a predicate built from lastItem with the
 * installed filter. Parsed filters, sequence predicates and the global filter live in static
 * fields shared by every provider instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Keeps the data-access members abstract for concrete repositories, while the query helpers
    /// below are concrete: the static ones can be called with no repository instance, and
    /// GetRepoQuery, though an instance method, reads no instance members.
    /// </summary>
    public abstract class PostHistoryRepoBase : IJointSet
    {
        /// <summary>
        /// Required by IJointSet; each concrete repository decides what text to return for a member
        /// name and a set id.
        /// </summary>
        public abstract String NextJoin( String membname, String psetid );

        /// <summary>
        /// Not read by the query helpers here: when a reference must be loaded on demand,
        /// GetEntityProperty creates a repository from cntx.CurrentDBContext instead of going
        /// through this property.
        /// </summary>
        public StackExchangeRepoBase RDBContext { get; set; }

        public abstract
        Boolean
        RepoDoesExist
        (
            CallContext cntx
        );

        public abstract
        PostHistoryUpdateResult
        RepoAddOrUpdate
        (
            CallContext cntx,
            PostHistory entity
        );

        /// <summary>
        /// Keyed on the Int32 Id column, the same column IdSort orders by and that GetSortOptions
        /// uses both as the default sort and as the tie-breaking key.
        /// </summary>
        public abstract
        PostHistory
        RepoLookupByKey
        (
            CallContext cntx,
            Int32                   _Id
        );

        /// <summary>
        /// excludedSets and futherDrillSets are arrays, so each call can choose which sets to leave
        /// out and which relations to follow without needing more overloads.
        /// </summary>
        public abstract
        PostHistory
        RepoLoadEntityGraphRecurs
        (
            CallContext cntx,
            Int32 _Id,
            EntitySetType[] excludedSets,
            EntitySetRelation[] futherDrillSets
        );


        /// <summary>
        /// Each argument matches one PostHistory column; _UserId is Int32? like the UserId
        /// property, which GetEntityProperty also treats as possibly empty.
        /// </summary>
        public abstract
        List<PostHistory>
        RepoLookupByNature
        (
            CallContext cntx,
            Byte                   _PostHistoryTypeId,
            Int32                   _PostId,
            Int32?                   _UserId,
            System.String                   _RevisionGUID
        );

        /// <summary>
        /// Loads a single column for one key, apart from the rest of the entity; the Boolean half
        /// of the Tuple is filled in by the implementation.
        /// </summary>
        public abstract
        Tuple<System.String,Boolean>
        RepoLoadEntityComment
        (
            CallContext cntx,
            Int32 _Id
        );

        /// <summary>
        /// Same shape as RepoLoadEntityComment, for the Text column.
        /// </summary>
        public abstract
        Tuple<System.String,Boolean>
        RepoLoadEntityText
        (
            CallContext cntx,
            Int32 _Id
        );

        /// <summary>
        /// Called by QueryProvider.GetEntityProperty when PostHistoryTypeRef is still null and a
        /// key expression has to be built through that reference; the result is stored back on the
        /// entity.
        /// </summary>
        public abstract
        PostHistoryType
        LoadUpperPostHistoryTypeRef
        (
            CallContext cntx,
            PostHistory entity
        );

        /// <summary>
        /// Called the same way for PostRef, and its result is likewise stored on the entity before
        /// the child provider reads through it.
        /// </summary>
        public abstract
        Post
        LoadUpperPostRef
        (
            CallContext cntx,
            PostHistory entity
        );

        /// <summary>
        /// GetEntityProperty calls this only when UserId has a value, so implementations are never
        /// asked for the user of a row that has none.
        /// </summary>
        public abstract
        User
        LoadUpperUserRef
        (
            CallContext cntx,
            PostHistory entity
        );

        /// <summary>
        /// Counts what a SortToken chain selects; the token carries its provider and whatever
        /// filter InitQuery installed on it, as GetRepoQuery prepares it.
        /// </summary>
        public abstract
        Int64
        RepoQueryItemCount
        (
            CallContext cntx,
            SortToken queryptr
        );

        /// <summary>
        /// maxcount defaults to null; RepoQuery and RepoQueryAll share this exact signature, so
        /// what sets them apart is decided by the implementations.
        /// </summary>
        public abstract
        IEnumerable<PostHistory>
        RepoQuery
        (
            CallContext cntx,
            SortToken queryptr,
            Int32? maxcount = null
        );

        public abstract
        IEnumerable<PostHistory>
        RepoQueryAll
        (
            CallContext cntx,
            SortToken queryptr,
            Int32? maxcount = null
        );

        /// <summary>
        /// Takes a PostHistorySetConstraints object alongside the SortToken, so the set constraints
        /// and the token's own filter reach the implementation together.
        /// </summary>
        public abstract
        Int64
        RepoConstraintQueryCount
        (
            CallContext cntx,
            PostHistorySetConstraints constraints,
            SortToken queryptr
        );

        /// <summary>
        /// Accepts several constraint sets in one call and returns one ConstraintsPtr array for all
        /// of them.
        /// </summary>
        public abstract
        ConstraintsPtr[]
        RepoConstraintsFindMatches
        (
            CallContext cntx,
            PostHistorySetConstraints[] cnstSets,
            SortToken queryptr
        );

        public abstract
        IEnumerable<PostHistory>
        RepoConstraintQuery
        (
            CallContext cntx,
            PostHistorySetConstraints constraints,
            SortToken queryptr,
            Int32? maxcount = null
        );

        public abstract
        IEnumerable<PostHistory>
        RepoConstraintQueryAll
        (
            CallContext cntx,
            PostHistorySetConstraints constraints,
            SortToken queryptr,
            Int32? maxcount = null
        );

        /// <summary>
        /// maxblocks defaults to null; prevlast is a PostHistory entity, the same type the
        /// providers' GenQuery takes as lastItem when it builds its sequence predicate.
        /// </summary>
        public abstract
        PostHistoryPageBlock
        RepoGetPageBlocks
        (
            CallContext cntx,
            Int32 pagesize,
            SortToken queryptr,
            PostHistory prevlast,
            Int32? maxblocks = null
        );

        /// <summary>
        /// Returns the items of one page of pagesize for the same SortToken and prevlast arguments
        /// that RepoGetPageBlocks takes.
        /// </summary>
        public abstract
        IEnumerable<PostHistory>
        RepoGetPageItems
        (
            CallContext cntx,
            Int32 pagesize,
            SortToken queryptr,
            PostHistory prevlast
        );

        /// <summary>
        /// Turns a query expression into a ready SortToken: the order tokens choose the sort chain,
        /// or the Id option when qexpr is null, the filter tokens and the set's SetFilter are
        /// joined into one filter text, and that text is parsed into a new PostHistoryFilter and
        /// installed on the lead token's provider. The token returned is the head of the chain, not
        /// its deepest node.
        /// </summary>
        public
        SortToken
        GetRepoQuery
        (
            QueryExpresion qexpr,
            PostHistorySet set
        )
        {
            SortToken lead;
            List<SortToken> sortnodes;
            // With no query expression the default is the entry named Id from a fresh
            // GetSortOptions list; no filter tokens exist in this case, so only SetFilter can add
            // a filter.
            if(qexpr == null)
            {
                sortnodes = GetSortOptions();
                lead = sortnodes.Where(d=>d.Name == "Id").SingleOrDefault();
            }
            else
            {
                // BuildSorter removes comma tokens from qexpr.OrderTks in place and throws on an
                // unknown name; its return value, the deepest node, is not needed here, only lead.
                BuildSorter(qexpr.OrderTks, out lead);
            }
            // A new root node is made for each call; ParseBlock fills it, and the identity check
            // below depends on having exactly this object.
            IExpressionNode filter = new PostHistoryFilter();
            String filterexpr = "";
            if(qexpr != null && qexpr.FilterTks != null && qexpr.FilterTks.Count > 0)
            {
                // Filter tokens are rejoined with single spaces, so the tokens PostId, ==, 5 give
                // the text PostId == 5.
                foreach(QToken tk in qexpr.FilterTks)
                {
                    filterexpr += (filterexpr==""?"":" ") + tk.TkName;
                }
            }
            // SetFilter is combined with the typed filter by wrapping both sides, so typed text A
            // || B with SetFilter C becomes ( A || B ) && ( C ), and the || cannot bind across the
            // two parts.
            if(!String.IsNullOrEmpty(set.SetFilter))
            {
                if(String.IsNullOrEmpty(filterexpr))
                {
                    filterexpr = set.SetFilter;
                }
                else
                {
                    filterexpr = "( " + filterexpr + " ) && ( " + set.SetFilter + " )";
                }
            }
            // When both sources are empty nothing is parsed and InitQuery is not called, so the
            // returned token's provider keeps whatever filter state it already held.
            if (filterexpr != "")
            {
                // The text is parsed with the lead token's provider; it counts as valid only if
                // ParseBlock hands back the same root object passed in, and any other result, null
                // included, raises the filter expression error.
                IExpressionNode pexpr = lead.Provider.ParseBlock(filter, filterexpr);
                if (pexpr != filter)
                {
                    throw new Exception("filter expression error");
                }
                (lead.Provider as QueryProvider).InitQuery(filter);
            }
            return lead;
        }



        /// <summary>
        /// Builds a new list of top-level sort tokens on every call, so flags that BuildSorter sets
        /// later, such as CurrDir or IsNodeSelected, never carry over between calls. The last
        /// constructor argument runs from 0 to 10 in building order. Scalar providers receive
        /// column names to append as tie-breakers, while the three reference providers receive the
        /// Id tokens collected in innernodes.
        /// </summary>
        public static
        List<SortToken>
        GetSortOptions
        (
            Boolean BackTracking = false
        )
        {
            List<SortToken> oplist = new List<SortToken>();
            List<SortToken> innernodes = new List<SortToken>();
            // This first Id token goes only into innernodes, never into the returned list; the
            // next one, built the same way, is added to both lists.
            SortToken tk = new SortToken(new QueryFromId ( new String[]{ }),new IdSort(false,false,false),0);
            innernodes.Add(tk);
            // QueryFromId gets an empty key array, so its GenQuery and RepoSqlQuery add no
            // tie-breaker after ordering by Id.
            tk = new SortToken(new QueryFromId ( new String[]{ }),new IdSort(false,false,false),1);
            oplist.Add(tk);
            innernodes.Add(tk);

            // Every other scalar column passes the single key name Id, so rows equal in the chosen
            // column are then ordered by Id.
            tk = new SortToken(new QueryFromPostHistoryTypeId ( new String[]{ "Id"}),new PostHistoryTypeIdSort(false,false,false),2);
            oplist.Add(tk);
 
            tk = new SortToken(new QueryFromPostId ( new String[]{ "Id"}),new PostIdSort(false,false,false),3);
            oplist.Add(tk);
 
            // UserId is the only column built with both of the first two flags true, in line with
            // the Int32? key that UserIdSort orders by.
            tk = new SortToken(new QueryFromUserId ( new String[]{ "Id"}),new UserIdSort(true,true,false),4);
            oplist.Add(tk);
 
            tk = new SortToken(new QueryFromCreationDate ( new String[]{ "Id"}),new CreationDateSort(false,false,false),5);
            oplist.Add(tk);
 
            // RevisionGUID and UserDisplayName are marked nullable only; both are String columns
            // that GetEntityProperty checks for null.
            tk = new SortToken(new QueryFromRevisionGUID ( new String[]{ "Id"}),new RevisionGUIDSort(true,false,false),6);
            oplist.Add(tk);
 
            tk = new SortToken(new QueryFromUserDisplayName ( new String[]{ "Id"}),new UserDisplayNameSort(true,false,false),7);
            oplist.Add(tk);
 
            // Reference providers take SortToken keys rather than names; innernodes.ToArray()
            // gives each of them its own array holding both Id tokens built above.
            tk = new SortToken(new QueryFromPostHistoryTypeRef ( innernodes.ToArray()),new PostHistoryTypeRefSort(false,false,false),8);
            oplist.Add(tk);
 
            tk = new SortToken(new QueryFromPostRef ( innernodes.ToArray()),new PostRefSort(false,false,false),9);
            oplist.Add(tk);
 
            tk = new SortToken(new QueryFromUserRef ( innernodes.ToArray()),new UserRefSort(true,false,false),10);
            oplist.Add(tk);
 
            return oplist;
        }

        /// <summary>
        /// Removes every comma token in place, comparing after Trim so a comma surrounded by spaces
        /// also goes. count is read once before the loop and pos advances only past kept tokens, so
        /// each starting token is visited once: for Id , PostId the loop keeps Id, removes the
        /// comma at position 1, then keeps PostId, which has moved to position 1.
        /// </summary>
        private static
        void
        trimOrderExpr
        (
            List<QToken> tokens
        )
        {
            Int32 count = tokens.Count;
            Int32 pos = 0;
            for(Int32 i=0;i<count;i++)
            {
                if(tokens[pos].TkName.Trim() == ",")
                {
                    tokens.RemoveAt(pos);
                }
                else
                {
                    pos++;
                }
            }
        }

        /// <summary>
        /// Resolves order tokens into a chain, returns its deepest node and hands back the head
        /// through lead; the flag saying whether the last token was a direction is dropped.
        /// </summary>
        public static
        SortToken
        BuildSorter
        (
            List<QToken> sorters,
            out SortToken lead
        )
        {
            Boolean IsDir;
            return _buildSorter(sorters, out IsDir, out lead);
        }

        /// <summary>
        /// Walks the tokens left to right: the first must name a top-level option, each later name
        /// must be among the ThenBys of the node reached so far, and asc or desc sets the direction
        /// of that node. For PostId desc CreationDate it selects PostId, sets its CurrDir to
        /// Directions[1], then moves to the CreationDate entry under PostId. An empty list returns
        /// null and leaves lead null.
        /// </summary>
        public static
        SortToken
        _buildSorter
        (
            List<QToken> sorters,
            out Boolean IsDir,
            out SortToken lead
        )
        {
            SortToken sorter = null;
            lead = null;
            // The comma removal acts on the caller's own list, so the list passed in is changed by
            // this call.
            trimOrderExpr(sorters);
            IsDir = false;
            for(Int32 i=0;i<sorters.Count;i++)
            {
                if(i == 0)
                {
                    List<SortToken> nodes = GetSortOptions();
                    // A first token that is not an option name, including a leading asc or desc,
                    // raises sort syntax error.
                    sorter = nodes.Where(d=>d.Name == sorters[i].TkName).SingleOrDefault();
                    if(sorter == null)
                    {
                        throw new Exception("sort syntax error");
                    }
                    lead = sorter;
                }
                else if(sorters[i].TkName.ToLower() == "asc" || sorters[i].TkName.ToLower() == "desc")
                {
                    // asc selects Directions[0] and desc selects Directions[1]; IsDir records that
                    // the latest token was a direction.
                    sorter.CurrDir = sorters[i].TkName.ToLower() == "asc" ? sorter.Directions[0] : sorter.Directions[1];
                    IsDir = true;
                }
                else
                {
                    // Later names are looked up only among the current node's ThenBys, so a name
                    // valid at top level can still fail at this depth.
                    sorter = sorter.ThenBys.Where(d=>d.Name == sorters[i].TkName).SingleOrDefault();
                    if(sorter == null)
                    {
                        throw new Exception("sort syntax error");
                    }
                    // A name after a direction resets IsDir, so only a direction as the final
                    // token leaves it true.
                    IsDir = false;
                }
            }
            // Only the last node reached is marked as selected; earlier nodes keep their flag as
            // it was.
            if(sorter != null)
            {
                sorter.IsNodeSelected = true;
            }
            return sorter;
        }

        /// <summary>
        /// Offers what may be typed next in an order expression: column and reference names when
        /// nothing is chosen yet, right after a direction, or after a reference node whose
        /// sub-members must follow; otherwise the two directions. CanBeClosed tells the caller that
        /// the order clause typed so far is already usable.
        /// </summary>
        public static
        TokenOptions
        NextSorters
        (
            List<QToken> sorters
        )
        {
            Boolean IsDir;
            SortToken lead;
            // Parses the tokens typed so far; an unknown name throws here, before any option is
            // built.
            SortToken sorter = _buildSorter(sorters,out IsDir,out lead);
            Boolean IsEntityAccess = false;

            IEnumerable<SortToken> nodes;
            if(sorter == null)
            {
                // No tokens yet, so the whole top-level list is offered.
                nodes = GetSortOptions();
            }
            else
            {
                nodes = sorter.ThenBys;
                // IsEntityAccess is true for the reference sort nodes, whose ThenBys are the sort
                // options of the referenced entity.
                IsEntityAccess = sorter.IsEntityAccess;
            }

            List<QToken> tokens = new List<QToken>();
            TokenOptions top = new TokenOptions();
            top.Hint = "";
            top.CanBeClosed = false;
            top.Options = new List<QToken>();
            if((sorter == null) || IsDir || sorter.IsEntityAccess)
            {
                foreach(SortToken node in nodes)
                {
                    // After a reference, CurrTableSortBase entries are skipped, so the list shows
                    // only the referenced entity's own members.
                    if(IsEntityAccess && node.Node is CurrTableSortBase)
                    {
                        continue;
                    }
                    QToken tk = new QToken();
                    tk.TkName = node.Name;
                    // A CurrTableSortBase entry is shown as this instead of its display label.
                    if(node.Node is CurrTableSortBase)
                    {
                        tk.DisplayAs = "this";
                    }
                    else
                    {
                        tk.DisplayAs = node.DisplayLabel;
                    }
                    tk.IsEntityAccess = node.IsEntityAccess;
                    top.Options.Add(tk);
                }
                // Once a lead exists the order clause is complete enough to close, and the lead's
                // SortExprCode gives its text.
                if(lead != null)
                {
                    top.CurrentExpr = lead.SortExprCode;
                    top.CanBeClosed = true;                
                }
            }
            else
            {
                // After a plain column with no direction yet, only asc and desc are offered,
                // marked IsExternal and labelled from the string resources.
                QToken tk = new QToken();
                tk.TkName = "asc";
                tk.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Ascending;
                tk.IsExternal = true;
                top.Options.Add(tk);
                tk = new QToken();
                tk.TkName = "desc";
                tk.DisplayAs = GarreLix.RDB.Data.StackExchange.Resources.StringResources.Descending;
                tk.IsExternal = true;
                top.Options.Add(tk);
            }

            return top;
        }

        /// <summary>
        /// Suggests the next tokens for a filter being typed: it resolves the order tokens to reach
        /// the lead provider, parses the finished filter tokens, asks the parser which tokens may
        /// follow the partial text tkstr, and reports whether the filter is complete. When it is,
        /// the filter is installed with refresh so the returned code is freshly generated.
        /// </summary>
        public static
        TokenOptions
        NextFilters
        (
            QueryExpresion qexpr,
            String tkstr
        )
        {
            SortToken lead;
            // The order tokens are resolved first because the filter parser is reached through the
            // lead token's provider.
            BuildSorter(qexpr.OrderTks, out lead);

            IExpressionNode filter = new PostHistoryFilter();
            String check = "";
            QToken last = null;
            // last keeps the final filter token; it later decides whether a closing parenthesis
            // may be offered.
            foreach(QToken tk in qexpr.FilterTks)
            {
                check += (check == "" ? "" : " ") + tk.TkName; 
                last = tk;
            }
            // ParseBlock returns the node where parsing stopped, which may be an inner group
            // rather than the root.
            IExpressionNode parser = lead.Provider.ParseBlock(filter, check);
            List<TextToken> tkheads;
            String Hints;
            // MatchOps fills tkheads with the tokens that may follow tkstr, with leading blanks
            // removed, and Hints with a prompt; a failed match or a null parser raises syntax
            // error.
            if(parser==null || !parser.MatchOps(0,tkstr.TrimStart(),out tkheads,out Hints))
            {
                throw new Exception("syntax error");
            }
            TokenOptions op = new TokenOptions();
            op.Hint = Hints;
            // Closing is allowed only when parsing ended at the root itself, that root is a
            // FilterExpr, and it reports IsCompleted; parsing that ends inside an open group
            // prevents it.
            op.CanBeClosed = parser == filter 
                             && (parser is FilterExpr) 
                             && (parser as FilterExpr).IsCompleted;
            // With at least one filter token the filter is installed with refresh true, rebuilding
            // its Predicates entry even if one is cached, and the resulting FilterExprCode is
            // returned as CurrentExpr.
            if(op.CanBeClosed && qexpr.FilterTks.Count>0)
            {
                var provider = lead.Provider as QueryProvider;
                provider.InitQuery(parser,true);
                op.CurrentExpr = provider.FilterExprCode;
            }
            op.Options = new List<QToken>();
            foreach(TextToken th in tkheads)
            {
                // Each candidate TextToken becomes a QToken whose name and display text are the
                // token itself and whose type is the name of its token kind.
                QToken ntk = new QToken
                    {
                        TkType = th.TokenType.ToString(),
                        TkName = th.Token_,
                        DisplayAs = th.Token_
                    };
                op.Options.Add(ntk);
            }
            // No candidates means a value is expected; QuoteVal is set when the hint equals the
            // string-value hint resource, telling the caller the value should be quoted.
            if(op.Options.Count==0)
            {
                op.QuoteVal = Hints == GarreLix.RDB.Data.StackExchange.Resources.StringResources.StrValHint;
            }
            else 
            {
                // A closing parenthesis is offered only when the last token is not an opening one
                // and some node from the parser up through Parent_ is a group; the walk stops at
                // the first group found, so at most one ) is added.
                if(parser is FilterExpr && last != null && last.TkName != "(")
                {
                    IExpressionNode ep;
                    for(ep=parser;ep!=null;ep=ep.Parent_)
                    {
                        if(ep is FilterExpr && (ep as FilterExpr).IsGroup)
                        {
                            op.Options.Add(new QToken(){ TkType = TextToken.Kind.EndGroup.ToString() , TkName = ")", DisplayAs = ")" });
                            break;
                        }
                    }
                }
            }
            return op;
        }

        /// <summary>
        /// Fixes both the set type and its parent set type to the PostHistory set for the providers
        /// derived from it; the reference providers override SetTypeID with the set of their
        /// target.
        /// </summary>
        public
        abstract class QueryProviderBase : QueryGenerator
        {
            public override String SetTypeID => "PostHistorySetDS";

            public override String ParentSetTypeID => "PostHistorySetDS";
        }


        /// <summary>
        /// Provider that supplies no filter parser and resolves every property by deferring to the
        /// node that follows, counting one step for each hop it passes.
        /// </summary>
        public
        class CurrentTableQueryProvider : QueryGenerator
        {
            /// <summary>
            /// Held only so that CreateCopy can give the copy the same array.
            /// </summary>
            private readonly SortToken[] _keys;
            public CurrentTableQueryProvider ( SortToken[] keys )
            {
                _keys = keys;
            }

            public override String SetTypeID => "PostHistorySetDS";


            public override String ParentSetTypeID => "PostHistorySetDS";


            public
            override
            IExpressionNode
            CreateParser()
            {
                // Returning null means this provider offers no filter parser of its own.
                return null;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy shares _keys and carries over p, the lambda parameter that the sort
                // nodes reuse.
                return new CurrentTableQueryProvider ( _keys )
                    {
                        p = p
                    };
            }

            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                String Name,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                // A bare name resolves to empty text while reporting success and an expression
                // result, and adds one to steps.
                suc = true;
                expr = true;
                steps++;
                return "";
            }

            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                SortToken Node,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                // Adds one step and hands the work to the provider of the following node,
                // CurrThenBy, so the text comes entirely from that node.
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx,item,Node.CurrThenBy,ref steps,ref term,out expr,out suc);
            }

            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                SortToken Node,
                Boolean Prefix,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                // Same hand-off with Prefix passed through unchanged, so whether lastItem. is
                // prepended is decided further down the chain.
                steps++;
                return Node.CurrThenBy.Provider.GetEntityProperty(cntx,item,Node.CurrThenBy,Prefix,ref steps,ref term,out expr,out suc);
            }
        }

        /// <summary>
        /// Common base for the PostHistory providers. It holds the Source to query, the filter
        /// installed by InitQuery in expression and compiled form, and static caches of parsed
        /// filters and sequence predicates shared by all subclasses. GenQuery applies ordering and
        /// filters to in-memory or IQueryable sources, while RepoSqlQuery writes the same ordering
        /// and filters into a SqlQueryExpr.
        /// </summary>
        public abstract class QueryProvider : QueryProviderBase
        {
            public QueryProvider()
            {
            }

            /// <summary>
            /// Set by the caller before GenQuery; an IQueryable source keeps ordering and Where as
            /// expressions for its LINQ provider, any other source is processed in memory.
            /// </summary>
            public IEnumerable<PostHistory> Source {get; set;}

            public Boolean IsMainList => true;

            /// <summary>
            /// Column names appended as tie-breakers after the main order; RepoSqlQuery fills it
            /// from the _skeys names when only _skeys was given.
            /// </summary>
            protected String[] _keys;

            /// <summary>
            /// SortToken keys used by the reference providers, which set this field instead of
            /// _keys.
            /// </summary>
            protected SortToken[] _skeys;

            /// <summary>
            /// Used as the Predicates key when InitQuery receives a null filter, because a
            /// Dictionary rejects a null key.
            /// </summary>
            private static IExpressionNode _nullExprKey = new PostHistoryFilter();
            /// <summary>
            /// Static, so one cache serves every provider instance; each entry holds the combined
            /// filter expression, its code text and its compiled delegate, in that order.
            /// </summary>
            protected static Dictionary<IExpressionNode,ArrayList> Predicates = new Dictionary<IExpressionNode,ArrayList>();
            /// <summary>
            /// Cache of sequence predicates keyed by the last item's Id and filter text; each entry
            /// holds the expression, the compiled delegate, the parameter and the parsed node, in
            /// that order.
            /// </summary>
            protected static Dictionary<String,ArrayList> SeqFilters = new Dictionary<String,ArrayList>();

            /// <summary>
            /// Created once when no filter is installed, so repeated calls reuse one
            /// ParameterExpression and SeqFilters entries, which compare parameters by reference,
            /// can be hit.
            /// </summary>
            protected System.Linq.Expressions.ParameterExpression curr_lambda_para;
            protected IExpressionNode LocalFilterExpr;
            /// <summary>
            /// The filter node last installed; RepoSqlQuery renders it as SQL and ANDs it with the
            /// other conditions.
            /// </summary>
            public IExpressionNode CurrFilterExpr;
            /// <summary>
            /// Text form of the installed filter, produced by Output in InitQuery and cached with
            /// the expression.
            /// </summary>
            public String FilterExprCode = "";

            /// <summary>
            /// Global filter set by InitGlobalFilter and shared by all providers; InitQuery builds
            /// local filters on its parameter so that both bodies can be joined in one lambda.
            /// </summary>
            protected static Expression<Func<PostHistory,Boolean>> BuildinFilter = null;
            protected static Func<PostHistory,Boolean> BuildinFilter0 = null;
            public IExpressionNode BuildinFilterExpr;
            /// <summary>
            /// Filter that GenQuery applies: the expression form for IQueryable results, and the
            /// compiled form in the next field for in-memory ones.
            /// </summary>
            protected Expression<Func<PostHistory,Boolean>> _currFilter;
            protected Func<PostHistory,Boolean> _currFilter0;


            public
            override
            IExpressionNode
            CreateParser()
            {
                // Each call returns a new root node, so separate parses never share state.
                return new PostHistoryFilter();
            }

            /// <summary>
            /// Each subclass orders Source by its own column or reference, adds then-by levels,
            /// tie-breakers and filters, and reports failure through suc with a null result.
            /// </summary>
            public abstract IEnumerable<PostHistory> GenQuery(CallContext cntx, PostHistory lastItem, out Boolean suc);

            /// <summary>
            /// Builds a predicate tied to lastItem from the filter text that GetSeqFilterExpression
            /// gives for Keys, parses it with a new parser and binds lastItem as a constant. The
            /// lambda uses the caller's parameter d so its body can be ANDed with _currFilter. With
            /// no lastItem nothing is built and suc stays true; the returned node is the parsed
            /// filter, or null.
            /// </summary>
            protected
            virtual
            IExpressionNode
            GenSeqPredicates
            (
                CallContext cntx,
                PostHistory lastItem,
                String[] Keys,
                System.Linq.Expressions.ParameterExpression d,
                out Expression<Func<PostHistory,Boolean>> pred,
                out Func<PostHistory,Boolean> pred0,
                out Boolean suc
            )
            {
                suc = true;
                pred = null;
                pred0 = null;
                IExpressionNode last = null;
                if(lastItem != null)
                {
                    // If the filter text cannot be produced the method stops with all outputs
                    // null.
                    String filterprof = GetSeqFilterExpression(cntx,lastItem,Keys,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                    // The cache key joins the item's Id to the filter text, so Id 42 with text T
                    // gives 42_(T).
                    String seqfilter = lastItem.Id + "_(" + filterprof + ")";
                    ArrayList seqpara;
                    // A hit counts only if the stored parameter is the same object as d, since a
                    // lambda on another parameter could not be ANDed with the caller's filter. On
                    // such a miss TryGetValue still leaves seqpara set, which the update branch
                    // below relies on.
                    if(SeqFilters.TryGetValue(seqfilter,out seqpara) && seqpara[2] as System.Linq.Expressions.ParameterExpression == d)
                    {
                        pred = seqpara[0] as Expression<Func<PostHistory,Boolean>>;
                        pred0 = seqpara[1] as Func<PostHistory,Boolean>;
                        last = seqpara[3] as IExpressionNode;

                        return last;
                    }
                    IExpressionNode filter = CreateParser();
                    IExpressionNode filtparser = ParseBlock(filter, filterprof);
                    if(filtparser != null && filtparser == filter)
                    {
                        // lastItem enters the tree as a constant, so both the expression and the
                        // compiled delegate compare rows with that object's values.
                        System.Linq.Expressions.ConstantExpression paraDetail = System.Linq.Expressions.Expression.Constant(lastItem);
                        String pSymbol;
                        System.Linq.Expressions.Expression pout = filtparser.Output(d,paraDetail,false,out pSymbol);
                        pred = Expression.Lambda<Func<PostHistory,Boolean>>(pout,d);
                        pred0 = pred.Compile();

                        // seqpara is null only when no entry exists for the key; an entry with a
                        // different parameter is overwritten in place, since adding the same key
                        // again would throw.
                        if(seqpara == null)
                        {
                            seqpara = new ArrayList();
                            seqpara.Add(pred);
                            seqpara.Add(pred0);
                            seqpara.Add(d);
                            seqpara.Add(filter);
                            SeqFilters.Add(seqfilter,seqpara);
                        }
                        else
                        {
                            seqpara[0] = pred;
                            seqpara[1] = pred0;
                            seqpara[2] = d;
                            seqpara[3] = filter;
                        }
                        // The root node is returned so that RepoSqlQuery can render the same
                        // predicate as SQL.
                        last = filter;                        
                    }
                    else
                    {
                        // A parse that stops anywhere but the root counts as a failure, and pred
                        // stays null.
                        suc = false;
                    }
                 }
                 return last; 
            }


            /// <summary>
            /// Renders one member of the current item as text for a filter expression, normally as
            /// lastItem. plus Path plus the member name with term set. A null optional value yields
            /// the literal null with expr false, telling the caller it got a value rather than a
            /// path, and an unknown name sets suc false and returns empty text.
            /// </summary>
            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                String Name,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                expr = true;
                suc = true;
                // The item is resolved along Path only for the null checks; the text itself is
                // built from Path.
                PostHistory entity = GetItem(item,false);
                switch(Name)
                {
                    // With an empty Path, Id gives lastItem.Id; with Path PostRef. set by a parent
                    // provider it gives lastItem.PostRef.Id.
                    case "Id":
                        term = true;
                        return "lastItem." + Path + "Id";
                    case "PostHistoryTypeId":
                        term = true;
                        return "lastItem." + Path + "PostHistoryTypeId";
                    case "PostId":
                        term = true;
                        return "lastItem." + Path + "PostId";
                    // UserId is Int32?, so a row without a user produces the literal null instead
                    // of a path.
                    case "UserId":
                        term = true;
                        if(!entity.UserId.HasValue)
                        {
                            expr = false;
                            return "null";
                        }
                        return "lastItem." + Path + "UserId";
                    // CreationDate is always written as a value, in invariant culture with
                    // milliseconds and a trailing Utc, so the parser receives the timestamp itself
                    // rather than a member path.
                    case "CreationDate":
                        expr = false;
                        term = true;
                        return entity.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "Comment":
                        term = true;
                        if(entity.Comment==null)
                        {
                            expr = false;
                            return "null";
                        }
                        return "lastItem." + Path + "Comment";
                    case "RevisionGUID":
                        term = true;
                        if(entity.RevisionGUID==null)
                        {
                            expr = false;
                            return "null";
                        }
                        return "lastItem." + Path + "RevisionGUID";
                    case "Text":
                        term = true;
                        if(entity.Text==null)
                        {
                            expr = false;
                            return "null";
                        }
                        return "lastItem." + Path + "Text";
                    case "UserDisplayName":
                        term = true;
                        if(entity.UserDisplayName==null)
                        {
                            expr = false;
                            return "null";
                        }
                        return "lastItem." + Path + "UserDisplayName";
                    // Names outside this list, reference names included, fail here; the node
                    // overloads handle references.
                    default:
                        suc = false;
                        break;
                }
                return "";
            }

            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                SortToken Node,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                // Node form without a prefix choice: it always asks for the lastItem. prefix.
                return GetEntityProperty ( cntx, item, Node, true, ref steps, ref term, out expr, out suc );
            }

            /// <summary>
            /// Node-driven form. Prefix true puts lastItem. before the path and Prefix false
            /// returns only Path plus member, the form used when a reference case adds the prefix
            /// once itself. For the three reference names it sets the child provider's Path, loads
            /// the reference on demand and recurses into CurrThenBy.
            /// </summary>
            public
            override
            String
            GetEntityProperty
            (
                CallContext cntx,
                Object item,
                SortToken Node,
                Boolean Prefix,
                ref Int32 steps,
                ref Boolean term,
                out Boolean expr,
                out Boolean suc
            )
            {
                expr = true;
                suc = true;
                // When the node before this one was a reference, only the last segment of Path is
                // followed; see GetItem.
                PostHistory entity = GetItem(item,Node.PrevBy != null && Node.PrevBy.IsEntityAccess);
                switch ( Node.Name )
                {
                    case "Id":
                        term = true;
                        // Id with Prefix gives lastItem.Id at the top level and
                        // lastItem.PostRef.Id under a PostRef. Path; without Prefix the lastItem.
                        // part is left off.
                        if(Prefix){ return "lastItem." + Path + "Id"; }
                        return Path + "Id";
                    case "PostHistoryTypeId":
                        term = true;
                        if(Prefix){ return "lastItem." + Path + "PostHistoryTypeId"; }
                        return Path + "PostHistoryTypeId";
                    case "PostId":
                        term = true;
                        if(Prefix){ return "lastItem." + Path + "PostId"; }
                        return Path + "PostId";
                    // Same null rule as the name form: a missing UserId gives the literal null
                    // with expr false.
                    case "UserId":
                        term = true;
                        if(!entity.UserId.HasValue)
                        {
                            expr = false;
                            return "null";
                        }
                        if(Prefix){ return "lastItem." + Path + "UserId"; }
                        return Path + "UserId";
                    // CreationDate ignores Prefix because it is never rendered as a path.
                    case "CreationDate":
                        expr = false;
                        term = true;
                        return entity.CreationDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " Utc";
                    case "Comment":
                        term = true;
                        if(entity.Comment==null)
                        {
                            expr = false;
                            return "null";
                        }
                        if(Prefix){ return "lastItem." + Path + "Comment"; }
                        return Path + "Comment";
                    case "RevisionGUID":
                        term = true;
                        if(entity.RevisionGUID==null)
                        {
                            expr = false;
                            return "null";
                        }
                        if(Prefix){ return "lastItem." + Path + "RevisionGUID"; }
                        return Path + "RevisionGUID";
                    case "Text":
                        term = true;
                        if(entity.Text==null)
                        {
                            expr = false;
                            return "null";
                        }
                        if(Prefix){ return "lastItem." + Path + "Text"; }
                        return Path + "Text";
                    case "UserDisplayName":
                        term = true;
                        if(entity.UserDisplayName==null)
                        {
                            expr = false;
                            return "null";
                        }
                        if(Prefix){ return "lastItem." + Path + "UserDisplayName"; }
                        return Path + "UserDisplayName";
                    case "PostHistoryTypeRef":
                        // A reference with no chosen sub-node cannot be rendered, so suc is false
                        // and null is returned.
                        if ( Node.CurrThenBy == null )
                        {
                            suc = false;
                            return null;
                        }
                        steps++;
                        // The child provider's Path grows by this member and a dot, so an empty
                        // Path becomes PostHistoryTypeRef. and the child renders
                        // PostHistoryTypeRef. followed by its member.
                        Node.CurrThenBy.Provider.Path = Path + "PostHistoryTypeRef" + ".";
                        PostHistory item0 = entity;
                        // With a context and an unloaded reference, a repository from the
                        // context's StackExchangeRepoBase loads it and stores it on the entity, so
                        // the child's null checks see the loaded object.
                        if(cntx != null && item0.PostHistoryTypeRef == null)
                        {
                            PostHistoryRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                            item0.PostHistoryTypeRef = repo.LoadUpperPostHistoryTypeRef(cntx,item0);
                        }
                        String pvalue0 = null;
                        if(Prefix)
                        {
                            // The child is always asked without prefix; if it returns a path, with
                            // expr true, lastItem. is added once here, giving for example
                            // lastItem.PostHistoryTypeRef.Id, while a literal value passes through
                            // unchanged.
                            String pout0 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                            if(expr)
                            {
                                pvalue0 = "lastItem." + pout0;
                            }
                            else
                            {
                                pvalue0 = pout0;
                            }
                        }
                        else
                        {
                            pvalue0 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                        }
                        // A failure in the child turns the whole result into null with suc false.
                        if(!suc)
                        {                            
                            return null;
                        }
                        return pvalue0;
                    // Same steps for PostRef; steps counts this hop as well.
                    case "PostRef":
                        if ( Node.CurrThenBy == null )
                        {
                            suc = false;
                            return null;
                        }
                        steps++;
                        Node.CurrThenBy.Provider.Path = Path + "PostRef" + ".";
                        PostHistory item1 = entity;
                        // Loaded through LoadUpperPostRef and kept on the entity, so later calls
                        // for the same item skip the load.
                        if(cntx != null && item1.PostRef == null)
                        {
                            PostHistoryRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                            item1.PostRef = repo.LoadUpperPostRef(cntx,item1);
                        }
                        String pvalue1 = null;
                        if(Prefix)
                        {
                            String pout1 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                            if(expr)
                            {
                                pvalue1 = "lastItem." + pout1;
                            }
                            else
                            {
                                pvalue1 = pout1;
                            }
                        }
                        else
                        {
                            pvalue1 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                        }
                        if(!suc)
                        {                            
                            return null;
                        }
                        return pvalue1;
                    // UserRef differs because the reference is optional: it is loaded only when
                    // UserId has a value, and a missing user renders as the literal null with term
                    // false, ending the chain at this point.
                    case "UserRef":
                        if ( Node.CurrThenBy == null )
                        {
                            suc = false;
                            return null;
                        }
                        steps++;
                        Node.CurrThenBy.Provider.Path = Path + "UserRef" + ".";
                        PostHistory item2 = entity;
                        if(cntx != null)
                        {
                            if(item2.UserId.HasValue && item2.UserRef == null)
                            {
                                PostHistoryRepoBase repo = (cntx.CurrentDBContext as StackExchangeRepoBase).CreatePostHistoryRepo();
                                item2.UserRef = repo.LoadUpperUserRef(cntx,item2);
                            }
                        }
                        String pvalue2;
                        // Checked after the load attempt, so an unloaded reference with no context
                        // available also takes this branch.
                        if(item2.UserRef == null)
                        {
                            term = false;
                            pvalue2 = "null";
                        }
                        else if(Node.CurrThenBy == null)
                        {
                            term = false;
                            pvalue2 = null;
                        }
                        else
                        {
                            if(Prefix)
                            {
                                // Prefix is handled as in the other reference cases: the child
                                // renders an unprefixed path and lastItem. is added only when the
                                // result is a path.
                                String pout2 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                                if(expr)
                                {
                                    pvalue2 = "lastItem." + pout2;
                                }
                                else
                                {
                                    pvalue2 = pout2;
                                }
                            }
                            else
                            {
                                pvalue2 = Node.CurrThenBy.Provider.GetEntityProperty(cntx, entity, Node.CurrThenBy,false,ref steps,ref term,out expr,out suc);
                            }
                        }
                        if(!suc)
                        {                            
                            return null;
                        }
                        return pvalue2;
                    default:
                        suc = false;
                        break;
                }
                return "";
            }

            /// <summary>
            /// Follows Path from the given item by reflection and returns the result cast to
            /// PostHistory, or null when the object reached is of another type. An empty or blank
            /// Path returns the item itself.
            /// </summary>
            protected
            PostHistory
            GetItem
            (
                Object item,
                Boolean last
            )
            {
                if(Path.Trim() == "")
                {
                     return item as PostHistory;
                }
                // Trailing dots are dropped before splitting, so PostRef.UserRef. gives the
                // segments PostRef and UserRef.
                String tmppath = Path.TrimEnd(new Char[]{'.'});
                String[] chain = tmppath.Split(new Char[]{'.'});
                Object entity = item;
                // With last true only the final segment is read, directly from item, for callers
                // whose item already is the parent of that member.
                if(last)
                {
                    System.Reflection.PropertyInfo pi = entity.GetType().GetProperty(chain[chain.Length-1]);
                    entity = pi.GetValue(entity,null);
                }
                else
                {
                    // Otherwise each segment is read in turn from the value of the one before it.
                    for(Int32 i=0;i<chain.Length;i++)
                    {
                        System.Reflection.PropertyInfo pi = entity.GetType().GetProperty(chain[i]);
                        entity = pi.GetValue(entity,null);
                    }
                }
                return entity as PostHistory;
            }

            public
            void
            InitQuery
            (
                IExpressionNode pexpr
            )
            {
                // Installs a filter, using a cached build when one exists.
                InitQuery(pexpr,false);
            }

            /// <summary>
            /// Installs pexpr as this provider's filter. The combined expression and its compiled
            /// delegate are built once per filter node and kept in the static Predicates cache;
            /// refresh forces a rebuild and replaces the entry. When a global BuildinFilter exists,
            /// a row passes if it is not IsRecorded or passes the global filter, and it must also
            /// pass pexpr.
            /// </summary>
            public
            void
            InitQuery
            (
                IExpressionNode pexpr,
                Boolean refresh
            )
            {
                LocalFilterExpr = pexpr;
                // A null filter still gets its own cache entry, under _nullExprKey.
                IExpressionNode pkey = (pexpr != null ? pexpr : _nullExprKey);
                ArrayList pout;
                if(refresh || !Predicates.TryGetValue(pkey,out pout))
                {
                    pout = new ArrayList();

                    Expression<Func<PostHistory,Boolean>> localfilter = null;
                    if(pexpr != null)
                    {
                        // The local filter is built on the global filter's parameter when one
                        // exists, because AndAlso of two bodies only yields a usable lambda if
                        // both refer to the same ParameterExpression.
                        System.Linq.Expressions.ParameterExpression fpara = (BuildinFilter==null ? System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : BuildinFilter.Parameters[0]);
                        // Output produces the expression and, through FilterExprCode, its text
                        // form.
                        System.Linq.Expressions.Expression pfilter = pexpr.Output(fpara,out FilterExprCode);
                        localfilter = Expression.Lambda<Func<PostHistory,Boolean>>(pfilter, fpara);
                    }
                    else
                    {
                        localfilter = null;
                    }
                    // No global filter: the local filter is used as is, and a null pexpr leaves
                    // both forms null, which means no filtering.
                    if(BuildinFilter == null)
                    {
                        _currFilter = localfilter;
                        _currFilter0 = (_currFilter == null ? null : _currFilter.Compile());
                    }
                    else if(localfilter != null)
                    {
                        // With both filters the predicate becomes ( !d.IsRecorded || global ) &&
                        // local, on the global parameter.
                        System.Linq.Expressions.ParameterExpression pbuild = BuildinFilter.Parameters[0];
                        System.Linq.Expressions.UnaryExpression pdel = Expression.Not(Expression.PropertyOrField(pbuild, "IsRecorded"));
                        System.Linq.Expressions.BinaryExpression porder = Expression.OrElse(pdel,BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(porder,localfilter.Body), pbuild);
                        _currFilter0 = _currFilter.Compile();
                    }
                    else
                    {
                        // Global filter only: ( !d.IsRecorded || global ) with no local part.
                        System.Linq.Expressions.ParameterExpression pbuild = BuildinFilter.Parameters[0];
                        System.Linq.Expressions.UnaryExpression pdel = Expression.Not(Expression.PropertyOrField(pbuild, "IsRecorded"));
                        System.Linq.Expressions.BinaryExpression porder = Expression.OrElse(pdel,BuildinFilter.Body);
                        _currFilter = Expression.Lambda<Func<PostHistory,Boolean>>(porder, pbuild);
                        _currFilter0 = _currFilter.Compile();

                    }
                    // Stored in the order the cache-hit branch reads them back: expression, code
                    // text, compiled delegate.
                    pout.Add(_currFilter);
                    pout.Add(FilterExprCode);
                    pout.Add(_currFilter0);
                    // Without refresh this point is reached only after a failed lookup, so Add
                    // cannot meet a duplicate; with refresh an existing entry is replaced instead.
                    if ( !refresh || !Predicates.ContainsKey(pkey))
                    {
                        Predicates.Add(pkey,pout);
                    }
                    else
                    {
                        Predicates[pkey] = pout;
                    }
                }
                else
                {
                    // Cache hit: the provider takes the shared expression and delegate, and
                    // FilterExprCode is restored from the entry.
                    _currFilter  = pout[0] as Expression<Func<PostHistory,Boolean>>;
                    FilterExprCode = pout[1] as String;
                    _currFilter0 = pout[2] as Func<PostHistory,Boolean>;
                }
                // Set on both paths, so RepoSqlQuery renders the filter just installed.
                CurrFilterExpr = pexpr;
            }


            /// <summary>
            /// Sets or extends the static filter applied by all providers. A null argument removes
            /// it and returns empty text; otherwise each call ANDs the new condition onto the
            /// existing one, so calls with A and then B leave A &amp;&amp; B. The returned text is
            /// the Output code of the added condition only.
            /// </summary>
            public
            static
            String
            InitGlobalFilter
            (
                IExpressionNode pexpr
            )
            {
                if(pexpr == null)
                {
                    BuildinFilter = null;
                    BuildinFilter0 = null;
                    return "";
                }
                // Cached combined predicates were built with the old global filter, so they are
                // discarded before it changes.
                if(Predicates != null)
                {
                    Predicates.Clear();
                }
                String pvalue;
                if(BuildinFilter == null)
                {
                    // First condition: a new parameter named d is made, and every later local
                    // filter is built on it.
                    System.Linq.Expressions.ParameterExpression bpara = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d");
                    System.Linq.Expressions.Expression bout = pexpr.Output(bpara,true,out pvalue);
                    BuildinFilter = Expression.Lambda<Func<PostHistory,Boolean>>(bout, bpara);
                    BuildinFilter0 = BuildinFilter.Compile();
                }
                else
                {
                    // Later conditions are rendered on the existing parameter so that the two
                    // bodies can be joined.
                    System.Linq.Expressions.ParameterExpression bpara = BuildinFilter.Parameters[0];
                    System.Linq.Expressions.Expression bout = pexpr.Output(bpara,true,out pvalue);
                    System.Linq.Expressions.BinaryExpression filter = Expression.AndAlso(BuildinFilter.Body,bout);
                    BuildinFilter = Expression.Lambda<Func<PostHistory,Boolean>>(filter, bpara);
                    BuildinFilter0 = BuildinFilter.Compile();
                }
                return pvalue;
            }

            public
            void
            RemoveFilter
            (
                IExpressionNode key
            )
            {
                // Drops one cached filter, so the next InitQuery with that same node object
                // rebuilds it.
                Predicates.Remove(key);
            }

            /// <summary>
            /// Produces the SQL pieces for one query: ORDER BY terms from the sort chain plus key
            /// tie-breakers, the join tree those terms need, and a WHERE text combining the
            /// sequence predicate for lastItem, the installed filter and the context's PostHistory
            /// filter. suc false from the sequence predicate makes it return null.
            /// </summary>
            public
            SqlQueryExpr
            RepoSqlQuery
            (
                CallContext cntx,
                PostHistoryRepoBase repo,
                IRepoSpecs rspecs,
                PostHistory lastItem,
                out Boolean suc,
                out SetRefTree joins
            )
            {
                // Reference providers hold SortToken keys; their names are copied into _keys once,
                // so the key handling below serves both kinds of provider.
                if ( _keys == null && _skeys != null)
                {
                    List<String> pkeys = new List<String>();
                    foreach(SortToken node in _skeys)
                    {
                        pkeys.Add(node.Name);
                    }
                    _keys = pkeys.ToArray();
                }
                suc = true;
                SqlQueryExpr query = new SqlQueryExpr();
                joins = new SetRefTree();

                // The sort chain writes its ORDER BY terms first and records any joins it needs in
                // joins.
                Sorter.ToSql(cntx, rspecs, query, joins);

                // Keys become extra ORDER BY terms, skipping reference nodes, nodes that follow a
                // reference, and any node whose name matches one on Sorter.ForwardPath, so a
                // column already sorted on is not repeated.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        // Each key node takes the lead's direction, so tie-breakers sort the same
                        // way as the main column.
                        node.CurrDir = Sorter.CurrDir;
                        node.ToSql(cntx,rspecs,query,joins);
                    }
                }


                Expression<Func<PostHistory,Boolean>> sfilter = null;
                Func<PostHistory,Boolean> sfilter0 = null;
                // Reuses the filter's parameter, or the one kept in curr_lambda_para, so
                // SeqFilters lookups can match across calls.
                System.Linq.Expressions.ParameterExpression spara = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // The sequence predicate is built here too because its parsed node is what gets
                // rendered as SQL; suc false aborts with null.
                IExpressionNode plast = GenSeqPredicates(cntx,lastItem,_keys,spara,out sfilter,out sfilter0,out suc);
                if(!suc)
                {
                    return null;
                }
                if(plast != null)
                {
                    // The sequence condition is written first, straight into query.
                    plast.ToSql(cntx,rspecs,query,joins,lastItem,false,out String pcode);
                    if(CurrFilterExpr != null)
                    {
                        SqlQueryExpr fexpr = new SqlQueryExpr();
                        CurrFilterExpr.ToSql(cntx,rspecs, fexpr, joins, lastItem,false,out pcode);
                        // Wrapping gives ( seq ) And ( filter ), so an Or inside either part
                        // cannot spread to the other.
                        query.FilterExpr.Insert(0,"( ");
                        query.FilterExpr.Append(" ) And ( " + fexpr.FilterExpr + " )");
                    }
                    // A context filter for PostHistory is added last: with an installed filter the
                    // text becomes ( seq ) And ( filter ) And ( ctx ), without one ( seq ) And (
                    // ctx ).
                    if(cntx.ContextFilterExpr("PostHistory") != null && cntx.ContextFilterExpr("PostHistory") is IExpressionNode)
                    {
                        IExpressionNode ctxPara = cntx.ContextFilterExpr("PostHistory") as IExpressionNode;
                        SqlQueryExpr fexpr = new SqlQueryExpr();
                        ctxPara.ToSql(cntx,rspecs, fexpr, joins, lastItem,false,out pcode);
                        if(CurrFilterExpr != null)
                        {
                            query.FilterExpr.Append(" And ( " + fexpr.FilterExpr + " )");
                        }
                        else
                        {
                            query.FilterExpr.Insert(0,"( ");
                            query.FilterExpr.Append(" ) And ( " + fexpr.FilterExpr + " )");
                        }
                    }
                }
                else if(CurrFilterExpr != null)
                {
                    // No sequence predicate: the installed filter writes into query directly, and
                    // a context filter is then ANDed after wrapping.
                    CurrFilterExpr.ToSql(cntx,rspecs, query, joins, lastItem,false,out String pcode);
                    if(cntx.ContextFilterExpr("PostHistory") != null && cntx.ContextFilterExpr("PostHistory") is IExpressionNode)
                    {
                        IExpressionNode ctxPara = cntx.ContextFilterExpr("PostHistory") as IExpressionNode;
                        SqlQueryExpr fexpr = new SqlQueryExpr();
                        ctxPara.ToSql(cntx,rspecs, fexpr, joins, lastItem, false, out pcode);
                        query.FilterExpr.Insert(0,"( ");
                        query.FilterExpr.Append(" ) And ( " + fexpr.FilterExpr + " )");
                    }
                }
                else if(cntx.ContextFilterExpr("PostHistory") != null && cntx.ContextFilterExpr("PostHistory") is IExpressionNode)
                {
                    // Only the context filter applies, written straight into query.
                    IExpressionNode ctxPara = cntx.ContextFilterExpr("PostHistory") as IExpressionNode;
                    ctxPara.ToSql(cntx,rspecs, query, joins, lastItem, false, out String pcode);
                }
                return query;
            }
        }


        /// <summary>
        /// Provider for ordering by Id. GenQuery sorts Source by Id in the lead's direction, lets
        /// the selected then-by node extend the ordering, adds key tie-breakers, then applies the
        /// sequence predicate and installed filter through Where. GetSortOptions gives it an empty
        /// key array, so its tie-breaker step adds nothing.
        /// </summary>
        public
        class QueryFromId : QueryProvider
        {
            public QueryFromId ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy keeps the same key array and the lambda parameter p; Source and the
                // installed filter start at their defaults on the copy.
                return new QueryFromId ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                // An IQueryable source gets Queryable.OrderBy so the ordering stays an expression;
                // anything else uses Enumerable.OrderBy, and the cast gives both branches the same
                // static type.
                if(Sorter.Ascending)
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.Id) : Source.OrderBy(d=>d.Id);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.Id) : Source.OrderByDescending(d=>d.Id);
                }
                // The then-by node chosen after Id adds its ordering with ThenBy, since result is
                // now ordered, and continues down its own chain in its own direction.
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Same tie-breaker rule as RepoSqlQuery, applied to the sequence by each key
                // node's Append with the lead's direction.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                // Same parameter choice as in RepoSqlQuery, so the sequence predicate and
                // _currFilter can share one lambda.
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Builds, or takes from SeqFilters, the predicate for lastItem; with no lastItem
                // both outputs stay null.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                // Both predicates are joined: the expression form by AndAlso of their bodies on
                // the shared parameter, the compiled form by a lambda calling both delegates; that
                // lambda reads _currFilter0 from the provider each time it runs, not when it is
                // made.
                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        // With no sequence predicate the installed filter is used alone.
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                // Where receives the expression for queryable results and the delegate otherwise;
                // with neither predicate the ordered result is returned unfiltered.
                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by PostHistoryTypeId, built like QueryFromId; its key Id orders
        /// rows that share a type.
        /// </summary>
        public
        class QueryFromPostHistoryTypeId : QueryProvider
        {
            public QueryFromPostHistoryTypeId ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // Copies keep the key array and p, with Source and filters left at their defaults.
                return new QueryFromPostHistoryTypeId ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // The key is the Byte column PostHistoryTypeId, ordered in the lead's
                    // direction, as an expression for IQueryable sources.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.PostHistoryTypeId) : Source.OrderBy(d=>d.PostHistoryTypeId);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.PostHistoryTypeId) : Source.OrderByDescending(d=>d.PostHistoryTypeId);
                }
                // Further then-by levels follow with ThenBy under the type ordering.
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Here the tie-breakers come from the Id key given by GetSortOptions.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // The sequence predicate and the installed filter are then merged and applied
                // exactly as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by PostId, the column that PostRefSort joins on; rows of the same
        /// post are then ordered by the Id key.
        /// </summary>
        public
        class QueryFromPostId : QueryProvider
        {
            public QueryFromPostId ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy shares the key array and p only.
                return new QueryFromPostId ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // Orders by the Int32 PostId; an IQueryable source keeps the ordering as an
                    // expression.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.PostId) : Source.OrderBy(d=>d.PostId);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.PostId) : Source.OrderByDescending(d=>d.PostId);
                }
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Tie-breakers use the lead's direction, so with descending PostId the Id key is
                // also descending.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Filtering then proceeds as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by the optional UserId column, with Id as tie-breaker.
        /// </summary>
        public
        class QueryFromUserId : QueryProvider
        {
            public QueryFromUserId ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // Copies keep keys and p, nothing else.
                return new QueryFromUserId ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // UserId is Int32?: for in-memory sources the default comparer puts rows
                    // without a user first when ascending and last when descending, while for
                    // IQueryable sources the database decides where nulls go.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.UserId) : Source.OrderBy(d=>d.UserId);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.UserId) : Source.OrderByDescending(d=>d.UserId);
                }
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Rows that share a UserId, including all rows without one, are then ordered by
                // Id.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Sequence predicate and filter are merged as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by CreationDate; rows with equal CreationDate are then ordered by
        /// the Id key.
        /// </summary>
        public
        class QueryFromCreationDate : QueryProvider
        {
            public QueryFromCreationDate ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // Copies keep keys and p only.
                return new QueryFromCreationDate ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // Orders by the DateTime column; note that GetEntityProperty renders this
                    // column as a literal value rather than a path.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.CreationDate) : Source.OrderBy(d=>d.CreationDate);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.CreationDate) : Source.OrderByDescending(d=>d.CreationDate);
                }
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // The Id key is added as a tie-breaker in the lead's direction.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Sequence predicate and filter are merged as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by the String column RevisionGUID, with Id as tie-breaker.
        /// </summary>
        public
        class QueryFromRevisionGUID : QueryProvider
        {
            public QueryFromRevisionGUID ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // Copies keep keys and p only.
                return new QueryFromRevisionGUID ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // In memory, strings are compared by the default string comparer, which is
                    // culture-aware; a queryable source leaves comparison to the database
                    // collation.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.RevisionGUID) : Source.OrderBy(d=>d.RevisionGUID);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.RevisionGUID) : Source.OrderByDescending(d=>d.RevisionGUID);
                }
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Rows with the same RevisionGUID, or with none, are then ordered by Id.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Sequence predicate and filter are merged as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering by the String column UserDisplayName, with Id as tie-breaker.
        /// </summary>
        public
        class QueryFromUserDisplayName : QueryProvider
        {
            public QueryFromUserDisplayName ( String[] keys )
            {
                _keys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // Copies keep keys and p only.
                return new QueryFromUserDisplayName ( _keys )
                    {
                        p = p, 
                        _keys = _keys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;
                IEnumerable<PostHistory> result;
                if(Sorter.Ascending)
                {
                    // Same string comparison rules as RevisionGUID: culture-aware in memory,
                    // collation-based for a queryable source.
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderBy(d=>d.UserDisplayName) : Source.OrderBy(d=>d.UserDisplayName);
                }
                else
                {
                    result = Source is IQueryable<PostHistory> ? (IEnumerable<PostHistory>)(Source as IQueryable<PostHistory>).OrderByDescending(d=>d.UserDisplayName) : Source.OrderByDescending(d=>d.UserDisplayName);
                }
                if(Sorter.CurrThenBy != null)
                {
                    Sorter.CurrThenBy.Node.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }


                // Rows sharing a display name are then ordered by Id.
                if(_keys != null && _keys.Length > 0)
                {
                    var nodes = Sorter.ThenBys.Where(d=>_keys.Contains(d.Name));
                    SortToken[] fpath = Sorter.ForwardPath;
                    foreach(SortToken node in nodes)
                    {
                        if(node.IsEntityAccess)
                        {
                            continue;
                        }
                        if(node.PrevBy != null && node.PrevBy.IsEntityAccess)
                        {
                            continue;
                        }
                        Boolean isparent = false;
                        foreach(SortToken pnode in fpath)
                        {
                            if(pnode.Name == node.Name)
                            {
                                isparent = true;
                                break;
                            }
                        }
                        if(isparent)
                        {
                            continue;
                        }
                        node.CurrDir = Sorter.CurrDir;
                        node.Node.Append(ref result,Sorter.Ascending,out SortNode curr,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Sequence predicate and filter are merged as in QueryFromId.
                GenSeqPredicates(cntx,lastItem,_keys,rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }

                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering through the PostHistoryTypeRef reference; its SetTypeID names the
        /// PostHistoryType set while its parent remains the PostHistory set. GenQuery starts from a
        /// plain projection, lets the reference sort node order by the chosen member of the
        /// referenced type, then appends its SortToken keys, the Id tokens from GetSortOptions.
        /// </summary>
        public
        class QueryFromPostHistoryTypeRef : QueryProvider
        {
            public override String SetTypeID => "PostHistoryTypeSetDS";

            public override String ParentSetTypeID => "PostHistorySetDS";

            /// <summary>
            /// Takes SortToken keys rather than names; RepoSqlQuery turns them into names on first
            /// use.
            /// </summary>
            public QueryFromPostHistoryTypeRef ( SortToken[] keys )
            {
                _skeys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy shares the SortToken key array and p.
                return new QueryFromPostHistoryTypeRef ( _skeys )
                    {
                        p = p, 
                        _skeys = _skeys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;

                // Select(d=>d) leaves the items unchanged, but for an in-memory source it hides
                // any existing ordering from the is-checks in Append, so the first Append starts a
                // fresh OrderBy.
                IEnumerable<PostHistory> result = Source is IQueryable<PostHistory> ? (Source as IQueryable<PostHistory>).Select(d=>d) : Source.Select(d=>d);

                SortNode node;
                // The reference node builds d.PostHistoryTypeRef as the accessor and lets its Next
                // node order by a member reached through it; node comes back as that deepest node.
                Sorter.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                if(!suc)
                {
                    return null;
                }
                // A further then-by level under the referenced member extends the ordering.
                if(node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }
                if(_skeys != null && _skeys.Length > 0)
                {
                    // Each key token's node appends another ordering in the lead's direction;
                    // unlike the scalar providers no ForwardPath check is made here.
                    foreach(SortToken key in _skeys)
                    {
                        key.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // GenSeqPredicates needs names, so they are taken from the SortToken keys.
                List<String> pkeys = new List<String>();
                foreach(SortToken node0 in _skeys)
                {
                    pkeys.Add ( node0.Name );
                }
                GenSeqPredicates(cntx,lastItem,pkeys.ToArray(),rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }


                // From here the merge with the installed filter matches QueryFromId.
                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering through PostRef, the reference from a history row to its post;
        /// SetTypeID names the Post set, the parent stays the PostHistory set.
        /// </summary>
        public
        class QueryFromPostRef : QueryProvider
        {
            public override String SetTypeID => "PostSetDS";

            public override String ParentSetTypeID => "PostHistorySetDS";

            public QueryFromPostRef ( SortToken[] keys )
            {
                _skeys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy shares the SortToken key array and p.
                return new QueryFromPostRef ( _skeys )
                    {
                        p = p, 
                        _skeys = _skeys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;

                // The identity projection again makes the first Append begin a new ordering for
                // in-memory sources.
                IEnumerable<PostHistory> result = Source is IQueryable<PostHistory> ? (Source as IQueryable<PostHistory>).Select(d=>d) : Source.Select(d=>d);

                SortNode node;
                // PostRefSort builds d.PostRef as the accessor and lets the chosen Post member
                // order the rows.
                Sorter.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                if(!suc)
                {
                    return null;
                }
                if(node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }
                if(_skeys != null && _skeys.Length > 0)
                {
                    foreach(SortToken key in _skeys)
                    {
                        // Key tokens add the Id ordering after the referenced member, in the
                        // lead's direction.
                        key.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Key names for the sequence predicate come from the SortToken keys.
                List<String> pkeys = new List<String>();
                foreach(SortToken node0 in _skeys)
                {
                    pkeys.Add ( node0.Name );
                }
                GenSeqPredicates(cntx,lastItem,pkeys.ToArray(),rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }


                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    // Filtering is then applied as in QueryFromId.
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Provider for ordering through the optional UserRef reference; SetTypeID names the User
        /// set.
        /// </summary>
        public
        class QueryFromUserRef : QueryProvider
        {
            public override String SetTypeID => "UserSetDS";

            public override String ParentSetTypeID => "PostHistorySetDS";

            public QueryFromUserRef ( SortToken[] keys )
            {
                _skeys = keys;
            }

            public
            override
            QueryGenerator
            CreateCopy()
            {
                // The copy shares the SortToken key array and p.
                return new QueryFromUserRef ( _skeys )
                    {
                        p = p, 
                        _skeys = _skeys
                    };
            }

            public
            override
            IEnumerable<PostHistory>
            GenQuery
            (
                CallContext cntx,
                PostHistory lastItem,
                out Boolean suc
            )
            {
 
                suc = true;

                // The identity projection lets the first Append begin a new ordering for in-memory
                // sources.
                IEnumerable<PostHistory> result = Source is IQueryable<PostHistory> ? (Source as IQueryable<PostHistory>).Select(d=>d) : Source.Select(d=>d);

                SortNode node;
                // UserRefSort builds d.UserRef as the accessor; rows whose UserRef is null are
                // ordered by whatever the chosen member's expression yields for them in the source
                // in use.
                Sorter.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                if(!suc)
                {
                    return null;
                }
                if(node.CurrThenBy != null)
                {
                    node.CurrThenBy.UpdateQuery(ref result,out suc);
                    if(!suc)
                    {
                        return null;
                    }
                }
                if(_skeys != null && _skeys.Length > 0)
                {
                    foreach(SortToken key in _skeys)
                    {
                        // Key tokens add the Id ordering in the lead's direction.
                        key.Node.Append(ref result,Sorter.Ascending,out node,out suc);
                        if(!suc)
                        {
                            return null;
                        }
                    }
                }

                Expression<Func<PostHistory,Boolean>> rppfilter = null;
                Func<PostHistory,Boolean> rppfilter0 = null;
                System.Linq.Expressions.ParameterExpression rpred = 
                    _currFilter != null ? _currFilter.Parameters[0] : 
                        ( curr_lambda_para == null ? curr_lambda_para = System.Linq.Expressions.Expression.Parameter(typeof(PostHistory), "d") : 
                            curr_lambda_para);
                // Key names for the sequence predicate come from the SortToken keys.
                List<String> pkeys = new List<String>();
                foreach(SortToken node0 in _skeys)
                {
                    pkeys.Add ( node0.Name );
                }
                GenSeqPredicates(cntx,lastItem,pkeys.ToArray(),rpred,out rppfilter,out rppfilter0,out suc);
                if(!suc)
                {
                    return null;
                }


                if(_currFilter != null)
                {
                    if(rppfilter != null)
                    {
                        rppfilter = Expression.Lambda<Func<PostHistory,Boolean>>(Expression.AndAlso(rppfilter.Body,_currFilter.Body), rpred);
                        Func<PostHistory,Boolean> pred0 = rppfilter0;
                        rppfilter0 = d => pred0(d) && _currFilter0(d);
                    }
                    else
                    {
                        rppfilter = _currFilter;
                        rppfilter0 = _currFilter0;
                    }
                }

                if(rppfilter != null)
                {
                    // Filtering is then applied as in QueryFromId.
                    result = result is IQueryable<PostHistory> ? (result as IQueryable<PostHistory>).Where(rppfilter) : result.Where(rppfilter0);
                }

                return result;
            }

        }

        /// <summary>
        /// Sort node for the Id column of PostHistory. Its Append overloads turn the node into an
        /// OrderBy or ThenBy call on the sequence given, ToSql writes the matching ORDER BY term,
        /// and loadOptions lists the nodes that may follow it.
        /// </summary>
        public
        class IdSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode, so flags keep their default values.
            /// </summary>
            public IdSort()
            {
            }

            /// <summary>
            /// Three-flag form used by GetSortOptions; IsBool is left unset.
            /// </summary>
            public IdSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form used in the loadOptions lists of the other nodes.
            /// </summary>
            public IdSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // Returns a new instance with default flags, not a copy of this node's flags.
                return new IdSort();
            }

            /// <summary>
            /// Name is what BuildSorter, NextSorters and the key handling compare tokens against.
            /// </summary>
            public override String Name => "Id";

            public override String Property => "Id";

            /// <summary>
            /// A column ends the path, so Next always reads as null and assignments are ignored.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Appends this node's ordering in its own direction, then, if that worked, lets the
            /// chosen follower append its own; a chain Id then PostId thus gives
            /// OrderBy(Id).ThenBy(PostId) on an unordered source.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // A null Asc means the node's own Ascending decides the direction.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                // An explicit Asc overrides the node's direction; GenQuery passes Sorter.Ascending
                // so tie-breakers follow the lead.
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Provider.p is reused when set, so this key selector shares its parameter with
                // lambdas built earlier in the same chain.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // Without an Accessor the selector is d.Id; with one, set by a reference node
                // above, it reads Id through that member path. The as-cast succeeds because
                // Expression.Lambda picks Func<T,Int32> from the parameter and the Int32 body.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "Id")
                                    , para) as Expression<Func<T,Int32>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "Id"
                                    ), para) as Expression<Func<T,Int32>>;
                // The compiled delegate serves the in-memory branches; the expression is kept for
                // queryable ones.
                var fexprOrder = exprOrder.Compile();
                // IOrderedQueryable is tested before IQueryable because it is a subtype, and both
                // before the enumerable cases because every IQueryable is also an IEnumerable: an
                // ordered source gets ThenBy, keeping earlier levels, and an unordered one gets
                // OrderBy.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        // An in-memory sequence that is already ordered gets ThenBy with the
                        // compiled selector.
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    // Any other sequence is sorted afresh with OrderBy.
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Called by a reference node above with the shared parameter p and the member path
            /// cac; the key selector reads Id from cac, and p is recorded on the provider for later
            /// nodes.
            /// </summary>
            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                Provider.p = p;
                // Here the selector is cac.Id, for example d.SomeRef.Id, always through the path
                // handed in.
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "Id"
                                    ), p) as Expression<Func<T,Int32>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Appends this column to the ORDER BY text in the node's direction, quoting names
            /// between rspecs._elq and rspecs._erq.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // A separator is added only when earlier terms exist, so the first term has no
                // leading comma.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                // Without a reference path the column is qualified by the mapped dbo schema and
                // the PostHistory table.
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    // After a reference node's ToSql has set CurrentPath and PathAppended, the
                    // column is qualified by that join path instead.
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "Id" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Lists the nodes that may follow Id: every other PostHistory column, then the three
            /// references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new CreationDateSort(false,false,false,false),
                    new RevisionGUIDSort(true,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                // Reference nodes are appended after the columns, so options show columns first.
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // When this node sits below a reference, its followers are marked the same way,
                // and the first CurrTableSortBase among the parent's ThenBys is added so the
                // nested list can still offer this.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                // The array is rebuilt on each call, so followers never share state with another
                // node's list.
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the Byte column PostHistoryTypeId, working like IdSort with its own key
        /// type and column name.
        /// </summary>
        public
        class PostHistoryTypeIdSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode, with default flags.
            /// </summary>
            public PostHistoryTypeIdSort()
            {
            }

            /// <summary>
            /// Three-flag form used by GetSortOptions.
            /// </summary>
            public PostHistoryTypeIdSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form used inside loadOptions lists.
            /// </summary>
            public PostHistoryTypeIdSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // Returns a fresh node with default flags.
                return new PostHistoryTypeIdSort();
            }

            /// <summary>
            /// Name matched by BuildSorter against typed tokens.
            /// </summary>
            public override String Name => "PostHistoryTypeId";

            public override String Property => "PostHistoryTypeId";

            /// <summary>
            /// A column node has no Next; writes are discarded.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Own ordering first in the node's direction, then the chosen follower's, only on
            /// success.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // Null direction defers to Ascending.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the chain's parameter when one exists.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // The selector returns Byte, so the cast targets Func<T,Byte>; through an Accessor
                // it reads the column from the referenced object.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "PostHistoryTypeId")
                                    , para) as Expression<Func<T,Byte>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "PostHistoryTypeId"
                                    ), para) as Expression<Func<T,Byte>>;
                // Compiled form for in-memory sequences.
                var fexprOrder = exprOrder.Compile();
                // Ordered queryable first, then any queryable, then ordered and plain in-memory
                // sequences, so existing order levels are kept with ThenBy.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Called from a reference node: records the shared parameter and orders by
                // cac.PostHistoryTypeId.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "PostHistoryTypeId"
                                    ), p) as Expression<Func<T,Byte>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Appends PostHistoryTypeId to the ORDER BY text, table-qualified or through the
            /// current join path.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "PostHistoryTypeId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "PostHistoryTypeId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are Id and the other columns except PostHistoryTypeId itself, then the
            /// three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new CreationDateSort(false,false,false,false),
                    new RevisionGUIDSort(true,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Below a reference, followers are marked nested and the parent's
                // CurrTableSortBase is borrowed.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the Int32 column PostId, the column on which PostRefSort joins to Posts.
        /// </summary>
        public
        class PostIdSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode.
            /// </summary>
            public PostIdSort()
            {
            }

            /// <summary>
            /// Three-flag form from GetSortOptions.
            /// </summary>
            public PostIdSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form from loadOptions lists.
            /// </summary>
            public PostIdSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // New node with default flags.
                return new PostIdSort();
            }

            /// <summary>
            /// Compared with typed tokens by BuildSorter.
            /// </summary>
            public override String Name => "PostId";

            public override String Property => "PostId";

            /// <summary>
            /// Columns end a path, so Next stays null.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Orders by PostId and then lets the chosen follower order within equal post ids.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // A null direction means the node's own one.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Shares the chain's lambda parameter when present.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // Selector of type Func<T,Int32>, reading PostId directly or through the Accessor
                // path.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "PostId")
                                    , para) as Expression<Func<T,Int32>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "PostId"
                                    ), para) as Expression<Func<T,Int32>>;
                // Compiled form for in-memory use.
                var fexprOrder = exprOrder.Compile();
                // Same dispatch as the other column nodes: ThenBy when already ordered, OrderBy
                // otherwise, expression or delegate as the source requires.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // From a reference node: orders by cac.PostId on the shared parameter.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "PostId"
                                    ), p) as Expression<Func<T,Int32>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Writes PostId into ORDER BY, qualified by table or by the current join path.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "PostId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "PostId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are every column except PostId, then the three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new CreationDateSort(false,false,false,false),
                    new RevisionGUIDSort(true,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Nested placement marks followers and borrows the parent's CurrTableSortBase
                // entry.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the nullable Int32 column UserId.
        /// </summary>
        public
        class UserIdSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode, with default flags.
            /// </summary>
            public UserIdSort()
            {
            }

            /// <summary>
            /// GetSortOptions builds it with the first two flags true.
            /// </summary>
            public UserIdSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// loadOptions lists build it with the first two flags true too.
            /// </summary>
            public UserIdSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // New node with default flags; the nullable flags are not copied.
                return new UserIdSort();
            }

            /// <summary>
            /// Compared with typed tokens by BuildSorter.
            /// </summary>
            public override String Name => "UserId";

            public override String Property => "UserId";

            /// <summary>
            /// Columns end a path, so Next stays null.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Orders by UserId, then lets the chosen follower order rows with the same UserId.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // Null direction defers to Ascending.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the chain's parameter when one exists.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // The selector's type is Func<T,Int32?>, matching the nullable property; with an
                // Int32 target the cast would give null.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "UserId")
                                    , para) as Expression<Func<T,Int32?>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "UserId"
                                    ), para) as Expression<Func<T,Int32?>>;
                // Compiled form for in-memory sequences, where the default comparer places null
                // before any value.
                var fexprOrder = exprOrder.Compile();
                // Existing order levels are kept with ThenBy, otherwise a new OrderBy starts.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // From a reference node: orders by cac.UserId on the shared parameter.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "UserId"
                                    ), p) as Expression<Func<T,Int32?>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Writes UserId into ORDER BY; where NULLs fall is left to the database.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "UserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "UserId" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are every column except UserId, then the three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new CreationDateSort(false,false,false,false),
                    new RevisionGUIDSort(true,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Nested placement marks followers and borrows the parent's CurrTableSortBase
                // entry.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the DateTime column CreationDate.
        /// </summary>
        public
        class CreationDateSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode.
            /// </summary>
            public CreationDateSort()
            {
            }

            /// <summary>
            /// Three-flag form from GetSortOptions, with all flags false.
            /// </summary>
            public CreationDateSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// Four-flag form from loadOptions lists.
            /// </summary>
            public CreationDateSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // New node with default flags.
                return new CreationDateSort();
            }

            /// <summary>
            /// Compared with typed tokens by BuildSorter.
            /// </summary>
            public override String Name => "CreationDate";

            public override String Property => "CreationDate";

            /// <summary>
            /// Columns end a path, so Next stays null.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Orders by CreationDate, then by the chosen follower within equal timestamps.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // Null direction defers to Ascending.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the chain's parameter when one exists.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // Selector of type Func<T,DateTime>, read directly or through the Accessor path.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "CreationDate")
                                    , para) as Expression<Func<T,DateTime>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "CreationDate"
                                    ), para) as Expression<Func<T,DateTime>>;
                // Compiled form for in-memory sequences.
                var fexprOrder = exprOrder.Compile();
                // ThenBy for an already ordered sequence, OrderBy otherwise.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // From a reference node: orders by cac.CreationDate on the shared parameter.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "CreationDate"
                                    ), p) as Expression<Func<T,DateTime>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Writes CreationDate into ORDER BY, qualified by table or join path.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "CreationDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "CreationDate" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are every column except CreationDate, then the three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new RevisionGUIDSort(true,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Nested placement marks followers and borrows the parent's CurrTableSortBase
                // entry.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the String column RevisionGUID, ordered as text.
        /// </summary>
        public
        class RevisionGUIDSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode.
            /// </summary>
            public RevisionGUIDSort()
            {
            }

            /// <summary>
            /// GetSortOptions passes nullable true.
            /// </summary>
            public RevisionGUIDSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// loadOptions lists also pass nullable true.
            /// </summary>
            public RevisionGUIDSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // New node with default flags.
                return new RevisionGUIDSort();
            }

            /// <summary>
            /// Compared with typed tokens by BuildSorter.
            /// </summary>
            public override String Name => "RevisionGUID";

            public override String Property => "RevisionGUID";

            /// <summary>
            /// Columns end a path, so Next stays null.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Orders by RevisionGUID, then by the chosen follower.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // Null direction defers to Ascending.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the chain's parameter when one exists.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // Selector of type Func<T,String>, read directly or through the Accessor path.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "RevisionGUID")
                                    , para) as Expression<Func<T,System.String>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "RevisionGUID"
                                    ), para) as Expression<Func<T,System.String>>;
                // Compiled form for in-memory sequences, compared by the default string comparer,
                // where null sorts before any text.
                var fexprOrder = exprOrder.Compile();
                // ThenBy for an already ordered sequence, OrderBy otherwise.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // From a reference node: orders by cac.RevisionGUID on the shared parameter.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "RevisionGUID"
                                    ), p) as Expression<Func<T,System.String>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Writes RevisionGUID into ORDER BY; text order there follows the database collation.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "RevisionGUID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "RevisionGUID" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are every column except RevisionGUID, then the three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new CreationDateSort(false,false,false,false),
                    new UserDisplayNameSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Nested placement marks followers and borrows the parent's CurrTableSortBase
                // entry.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node for the String column UserDisplayName.
        /// </summary>
        public
        class UserDisplayNameSort : SortNode
        {
            /// <summary>
            /// Used by CreateNode.
            /// </summary>
            public UserDisplayNameSort()
            {
            }

            /// <summary>
            /// GetSortOptions passes nullable true.
            /// </summary>
            public UserDisplayNameSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsItemNamed = isnamed;
            }

            /// <summary>
            /// loadOptions lists also pass nullable true.
            /// </summary>
            public UserDisplayNameSort(Boolean nullable, Boolean wrapped, Boolean isbool, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsBool = isbool;
                IsItemNamed = isnamed;
            }

            public override
            SortNode
            CreateNode()
            {
                // New node with default flags.
                return new UserDisplayNameSort();
            }

            /// <summary>
            /// Compared with typed tokens by BuildSorter.
            /// </summary>
            public override String Name => "UserDisplayName";

            public override String Property => "UserDisplayName";

            /// <summary>
            /// Columns end a path, so Next stays null.
            /// </summary>
            public override SortNode Next { get{return null;} set{} }

            /// <summary>
            /// Orders by UserDisplayName, then by the chosen follower.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                // Null direction defers to Ascending.
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // Reuses the chain's parameter when one exists.
                var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                // Selector of type Func<T,String>, read directly or through the Accessor path.
                var exprOrder = Provider.Accessor == null ?
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(para, "UserDisplayName")
                                    , para) as Expression<Func<T,System.String>> : 
                                    System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            Provider.Accessor, "UserDisplayName"
                                    ), para) as Expression<Func<T,System.String>>;
                // Compiled form for in-memory sequences, using the default string comparer.
                var fexprOrder = exprOrder.Compile();
                // ThenBy for an already ordered sequence, OrderBy otherwise.
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = this;
                Boolean asc = Asc.HasValue ? Asc.Value : Ascending;

                // From a reference node: orders by cac.UserDisplayName on the shared parameter.
                Provider.p = p;
                var exprOrder = System.Linq.Expressions.Expression.Lambda(
                                        System.Linq.Expressions.Expression.PropertyOrField(
                                            cac, "UserDisplayName"
                                    ), p) as Expression<Func<T,System.String>>;
                var fexprOrder = exprOrder.Compile();
                if(Enum is IOrderedQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedQueryable<T>).ThenByDescending(exprOrder);
                    }
                }
                else if(Enum is IQueryable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IQueryable<T>).OrderBy(exprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IQueryable<T>).OrderByDescending(exprOrder);
                    }
                }
                else if(Enum is IOrderedEnumerable<T>)
                {
                    if(asc)
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenBy(fexprOrder);
                    }
                    else
                    {
                        Enum = (Enum as IOrderedEnumerable<T>).ThenByDescending(fexprOrder);
                    }
                }
                else
                {
                    if(asc)
                    {
                        Enum = Enum.OrderBy(fexprOrder);
                    }
                    else
                    {
                        Enum = Enum.OrderByDescending(fexprOrder);
                    }
                }
            }

            /// <summary>
            /// Writes UserDisplayName into ORDER BY, qualified by table or join path.
            /// </summary>
            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                // Comma only between terms.
                String spliter = (sqlexpr.OrderExpr.Length > 0 ? ", " : "");
                if(!sqlexpr.PathAppended)
                {
                    sqlexpr.OrderExpr.Append(spliter + rspecs.mapSchema("dbo") + rspecs._elq + "PostHistory" + rspecs._erq + "." + rspecs._elq + "UserDisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
                else
                {
                    sqlexpr.OrderExpr.Append( spliter + sqlexpr.CurrentPath + rspecs._elq + "UserDisplayName" + rspecs._erq + " " + (Ascending ? "ASC" : "DESC"));
                }
            }

            /// <summary>
            /// Followers are every column except UserDisplayName, then the three references.
            /// </summary>
            protected
            override
            void
            loadOptions()
            {
                var nodes = new List<SortNode>
                {
                    new IdSort(false,false,false,false),
                    new PostHistoryTypeIdSort(false,false,false,false),
                    new PostIdSort(false,false,false,false),
                    new UserIdSort(true,true,false,false),
                    new CreationDateSort(false,false,false,false),
                    new RevisionGUIDSort(true,false,false,false)
                };
                nodes.AddRange(new SortNode[]{
                    new PostHistoryTypeRefSort(false,false,false),
                    new PostRefSort(false,false,false),
                    new UserRefSort(true,false,false)
                });
                // Nested placement marks followers and borrows the parent's CurrTableSortBase
                // entry.
                if(!IsTopChain)
                {
                    foreach(SortNode node in nodes)
                    {
                        node.IsTopChain = false;
                    }
                    if(PrevBy != null)
                    {
                        foreach(SortNode node in PrevBy.ThenBys)
                        {
                            if(node is CurrTableSortBase)
                            {
                                nodes.Add(node);
                                break;
                            }
                        }

                    }
                }
                _thenBys = nodes.ToArray();
            }
        }



        /// <summary>
        /// Sort node that orders through PostHistoryTypeRef rather than by itself: Append builds
        /// the member path to the referenced object and passes it to Next, ToSql registers the join
        /// to PostHistoryTypes and redirects the column path, and loadOptions offers the
        /// PostHistoryType sort options as followers.
        /// </summary>
        public
        class PostHistoryTypeRefSort : SortNode
        {
            /// <summary>
            /// The node chosen under this reference; Append adds nothing while it is null.
            /// </summary>
            private SortNode _next;
            /// <summary>
            /// Both constructors mark the node as entity access, which NextSorters, RepoSqlQuery
            /// and GenQuery test, and as not top-chain.
            /// </summary>
            public PostHistoryTypeRefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public PostHistoryTypeRefSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override
            SortNode
            CreateNode()
            {
                return new PostHistoryTypeRefSort();
            }

            /// <summary>
            /// Repository field carried over to copies.
            /// </summary>
            protected
            PostHistoryTypeRepoBase set;
            /// <summary>
            /// Builds the copy through the base class and then sets the repository field on it.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as PostHistoryTypeRefSort).set = set;
                return node;
            }

            public override String Name => "PostHistoryTypeRef";

            public override String Property => "PostHistoryTypeRef";

            public override SortNode Next { get{return _next;} set{_next = value;} }

            /// <summary>
            /// Unlike the column nodes, Append can leave node null here, so it is checked before
            /// CurrThenBy is read.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node != null && node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                // With a Next node, the accessor becomes d.PostHistoryTypeRef, or
                // Accessor.PostHistoryTypeRef when this node is itself reached through another
                // reference, and Next orders by its member under that path.
                if(Next != null)
                {
                    var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                    var subpath = (Provider.Accessor == null ? System.Linq.Expressions.Expression.PropertyOrField(para, "PostHistoryTypeRef") : System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "PostHistoryTypeRef"));
                    // Next's provider receives the same parameter and the new path, so its
                    // selector is built as d.PostHistoryTypeRef.Member.
                    Next.Provider.p = para;
                    Next.Provider.Accessor = subpath;
                    Next.Append<T>(para, subpath, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                if(Next != null)
                {
                    // When reached from a reference above, this node records p and the incoming
                    // path, then extends the path by one member before delegating.
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = System.Linq.Expressions.Expression.PropertyOrField(cac, "PostHistoryTypeRef");
                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;
                    Next.Append<T>(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                SetRefInfo curr;
                // At top level the join is looked up among the tree's roots, otherwise among the
                // current join's children; an existing entry for the same member is reused, so two
                // sort terms through PostHistoryTypeRef produce one join.
                if(joins.CurrentRef == null)
                {
                    curr = joins.RefRoots.Where(d=>d.MemberRef == "PostHistoryTypeRef").SingleOrDefault();
                    if(curr == null)
                    {
                        // A new join links PostHistory.PostHistoryTypeId to PostHistoryTypes.Id,
                        // both in the schema mapped from dbo.
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "PostHistoryTypes";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"PostHistoryTypeId"};
                        curr.MemberRef = "PostHistoryTypeRef";
                        joins.RefRoots.Add(curr);
                    }
                }
                else
                {
                    // Below another reference the join is recorded as a child of the current one,
                    // with ParentRef pointing back.
                    curr = joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "PostHistoryTypeRef").SingleOrDefault();
                    if(curr == null)
                    {
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "PostHistoryTypes";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"PostHistoryTypeId"};
                        curr.MemberRef = "PostHistoryTypeRef";
                        joins.CurrentRef.ChildRefs.Add(curr);
                        curr.ParentRef = joins.CurrentRef;
                    }
                }
                // Making this join current and setting PathAppended sends the next column's ORDER
                // BY term through this join's path, built by GetRefPath with underscores, rather
                // than through the PostHistory table.
                joins.CurrentRef = curr;
                sqlexpr.CurrentPath = curr.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
            }

            protected
            override
            void
            loadOptions()
            {
                // Followers are the top-level sort options of PostHistoryType, marked not
                // top-chain so they treat themselves as nested.
                var nodes = PostHistoryTypeRepoBase.GetSortOptions(true);
                List<SortNode> innernodes = new List<SortNode>();
                foreach(SortToken node in nodes)
                {
                    innernodes.Add(node.Node);
                    node.Node.IsTopChain = false;
                }
                _thenBys = innernodes.ToArray();
            }
        }


        /// <summary>
        /// Sort node that orders through PostRef, the reference to the row's post; it works like
        /// PostHistoryTypeRefSort with the Posts table and PostId as join column.
        /// </summary>
        public
        class PostRefSort : SortNode
        {
            /// <summary>
            /// The node chosen under PostRef; nothing is ordered while it is null.
            /// </summary>
            private SortNode _next;
            /// <summary>
            /// Marked as entity access and not top-chain.
            /// </summary>
            public PostRefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public PostRefSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override
            SortNode
            CreateNode()
            {
                return new PostRefSort();
            }

            /// <summary>
            /// Repository field carried over to copies.
            /// </summary>
            protected
            PostRepoBase set;
            /// <summary>
            /// Copies the repository field onto the base copy.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as PostRefSort).set = set;
                return node;
            }

            public override String Name => "PostRef";

            public override String Property => "PostRef";

            public override SortNode Next { get{return _next;} set{_next = value;} }

            /// <summary>
            /// node is checked for null because Append leaves it null when Next is unset.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node != null && node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                // With a Next node, the path d.PostRef, or Accessor.PostRef, is handed to Next for
                // its selector.
                if(Next != null)
                {
                    var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                    var subpath = (Provider.Accessor == null ? System.Linq.Expressions.Expression.PropertyOrField(para, "PostRef") : System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "PostRef"));
                    Next.Provider.p = para;
                    Next.Provider.Accessor = subpath;
                    Next.Append<T>(para, subpath, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                if(Next != null)
                {
                    // From a reference above: records p and the incoming path, then adds PostRef
                    // to it before delegating.
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = System.Linq.Expressions.Expression.PropertyOrField(cac, "PostRef");
                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;
                    Next.Append<T>(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                SetRefInfo curr;
                // Reuses a join for PostRef already present at the same level, so repeated terms
                // do not add joins.
                if(joins.CurrentRef == null)
                {
                    curr = joins.RefRoots.Where(d=>d.MemberRef == "PostRef").SingleOrDefault();
                    if(curr == null)
                    {
                        // A new join links PostHistory.PostId to Posts.Id in the mapped dbo
                        // schema.
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "Posts";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"PostId"};
                        curr.MemberRef = "PostRef";
                        joins.RefRoots.Add(curr);
                    }
                }
                else
                {
                    curr = joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "PostRef").SingleOrDefault();
                    if(curr == null)
                    {
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "Posts";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"PostId"};
                        curr.MemberRef = "PostRef";
                        joins.CurrentRef.ChildRefs.Add(curr);
                        curr.ParentRef = joins.CurrentRef;
                    }
                }
                // This join becomes current and later column terms use its path.
                joins.CurrentRef = curr;
                sqlexpr.CurrentPath = curr.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
            }

            protected
            override
            void
            loadOptions()
            {
                // Followers are the top-level sort options of Post, marked not top-chain.
                var nodes = PostRepoBase.GetSortOptions(true);
                List<SortNode> innernodes = new List<SortNode>();
                foreach(SortToken node in nodes)
                {
                    innernodes.Add(node.Node);
                    node.Node.IsTopChain = false;
                }
                _thenBys = innernodes.ToArray();
            }
        }


        /// <summary>
        /// Sort node that orders through UserRef, the optional reference to the row's user, joined
        /// on UserId to the Users table.
        /// </summary>
        public
        class UserRefSort : SortNode
        {
            /// <summary>
            /// The node chosen under UserRef; nothing is ordered while it is null.
            /// </summary>
            private SortNode _next;
            /// <summary>
            /// Marked as entity access and not top-chain; GetSortOptions and the loadOptions lists
            /// build it with nullable true.
            /// </summary>
            public UserRefSort()
            {
                IsEntityAccess = true;
                IsTopChain = false;
            }

            public UserRefSort(Boolean nullable, Boolean wrapped, Boolean isnamed)
            {
                IsNullable = nullable;
                IsNullWrapped = wrapped;
                IsEntityAccess = true;
                IsItemNamed = isnamed;
                IsTopChain = false;
            }

            public override
            SortNode
            CreateNode()
            {
                return new UserRefSort();
            }

            /// <summary>
            /// Repository field carried over to copies.
            /// </summary>
            protected
            UserRepoBase set;
            /// <summary>
            /// Copies the repository field onto the base copy.
            /// </summary>
            public override SortNode CreateCopy()
            {
                SortNode node = base.CreateCopy();
                (node as UserRefSort).set = set;
                return node;
            }

            public override String Name => "UserRef";

            public override String Property => "UserRef";

            public override SortNode Next { get{return _next;} set{_next = value;} }

            /// <summary>
            /// node is checked for null because Append leaves it null when Next is unset.
            /// </summary>
            public
            override
            void
            UpdateQuery<T>(ref IEnumerable<T> Enum, out Boolean Suc)
            {
                SortNode node;
                Append(ref Enum,out node,out Suc);
                if(node != null && node.CurrThenBy != null)
                {
                    if(Suc)
                    {
                        node.CurrThenBy.UpdateQuery(ref Enum,out Suc);
                    }
                }
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum,
                out SortNode next, 
                out Boolean Suc
            )
            {
                Append<T>(ref Enum,default(Boolean?),out next,out Suc);
            }

            public
            override
            void
            Append<T>
            (
                ref IEnumerable<T> Enum, 
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                // With a Next node, the path d.UserRef, or Accessor.UserRef, is handed to Next for
                // its selector.
                if(Next != null)
                {
                    var para = (Provider.p == null ? System.Linq.Expressions.Expression.Parameter(typeof(T), "d") : Provider.p);
                    var subpath = (Provider.Accessor == null ? System.Linq.Expressions.Expression.PropertyOrField(para, "UserRef") : System.Linq.Expressions.Expression.PropertyOrField(Provider.Accessor, "UserRef"));
                    Next.Provider.p = para;
                    Next.Provider.Accessor = subpath;
                    Next.Append<T>(para, subpath, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            Append<T>
            (
                System.Linq.Expressions.ParameterExpression p,
                System.Linq.Expressions.Expression cac,
                ref IEnumerable<T> Enum,
                Boolean? Asc,
                out SortNode next,
                out Boolean Suc
            )
            {
                Suc = true;
                next = null;
                if(Next != null)
                {
                    // From a reference above: records p and the incoming path, then adds UserRef
                    // to it before delegating.
                    Provider.p = p;
                    Provider.Accessor = cac;
                    cac = System.Linq.Expressions.Expression.PropertyOrField(cac, "UserRef");
                    Next.Provider.p = p;
                    Next.Provider.Accessor = cac;
                    Next.Append<T>(p, cac, ref Enum, Asc, out next, out Suc);
                }
            }

            public
            override
            void
            ToSql
            (
                CallContext cntx,
                IRepoSpecs rspecs,
                SqlQueryExpr sqlexpr,
                SetRefTree joins
            )
            {
                SetRefInfo curr;
                // Reuses a join for UserRef already present at the same level, so repeated terms
                // do not add joins.
                if(joins.CurrentRef == null)
                {
                    curr = joins.RefRoots.Where(d=>d.MemberRef == "UserRef").SingleOrDefault();
                    if(curr == null)
                    {
                        // A new join links PostHistory.UserId to Users.Id in the mapped dbo
                        // schema; rows whose UserId is null depend on how the join is rendered.
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "Users";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"UserId"};
                        curr.MemberRef = "UserRef";
                        joins.RefRoots.Add(curr);
                    }
                }
                else
                {
                    curr = joins.CurrentRef.ChildRefs.Where(d=>d.MemberRef == "UserRef").SingleOrDefault();
                    if(curr == null)
                    {
                        curr = new SetRefInfo();
                        curr.JointSetPath_ = rspecs.mapSchema("dbo");
                        curr.JointSetName_ = "Users";
                        curr.JointKeys_ = new String[]{"Id"};
                        curr.CurrSetPath_ = rspecs.mapSchema("dbo");
                        curr.CurrSetName_ = "PostHistory";
                        curr.CurrKeys_ = new String[]{"UserId"};
                        curr.MemberRef = "UserRef";
                        joins.CurrentRef.ChildRefs.Add(curr);
                        curr.ParentRef = joins.CurrentRef;
                    }
                }
                // This join becomes current and later column terms use its path.
                joins.CurrentRef = curr;
                sqlexpr.CurrentPath = curr.GetRefPath("_") + ".";
                sqlexpr.PathAppended = true;
            }

            protected
            override
            void
            loadOptions()
            {
                // Followers are the top-level sort options of User, marked not top-chain.
                var nodes = UserRepoBase.GetSortOptions(true);
                List<SortNode> innernodes = new List<SortNode>();
                foreach(SortToken node in nodes)
                {
                    innernodes.Add(node.Node);
                    node.Node.IsTopChain = false;
                }
                _thenBys = innernodes.ToArray();
            }
        }
    }
}
