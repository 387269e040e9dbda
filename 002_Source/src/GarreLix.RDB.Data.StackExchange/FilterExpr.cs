/*
 * Holds one boolean filter as a tree: a first operand (a cloned predicate or a nested filter)
 * followed by an ordered list of JoinPredicate slots, each carrying an And/Or operator and its own
 * expression. The parser feeds it one token at a time. MatchOps proposes candidate tokens, and
 * ParseExpr commits them. State and ContextID record whether an operand or a join is expected and
 * which join slot is being edited, and tokens carry that position back and forth through SetState
 * and UpdateState. Typing "(" or "!" reshapes the tree in place, moving join slots and their
 * tokens between group nodes. Output then turns the tree into a LINQ expression in which And binds
 * tighter than Or, and ToSql appends the matching SQL text to a SqlQueryExpr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Subclasses supply the option list, the node factories and the nested-filter hooks; the token
    /// bookkeeping and group restructuring are shared here.
    /// </summary>
    public abstract class FilterExpr: IExpressionNode
    {
        /// <summary>
        /// Nodes that named this one as their Parent_ or Context; those setters add entries here,
        /// and Parent_ also removes them.
        /// </summary>
        private List<IExpressionNode> _children = new List<IExpressionNode>();

        /// <summary>
        /// Index of the JoinPredicate slot this node occupies in its owner; -1 means it is the
        /// first operand, which makes ParseExpr pick openFirstGroup over openFollowingGroup for
        /// "(".
        /// </summary>
        private int _contextId = -1;

        /// <summary>
        /// Set to false once a "!" applies to this node; Output and ToSql then wrap the result in a
        /// negation.
        /// </summary>
        private bool _positive = true;

        private string _error = "";

        /// <summary>
        /// False for a node that works through its Context rather than as the owner of its own
        /// slot; openFollowingGroup and IsExitOf branch on it.
        /// </summary>
        public bool IsHost = true;

        /// <summary>
        /// Cleared when the last token leaves the expression waiting for more input, as after a
        /// lone "!".
        /// </summary>
        private bool _isCompleted = true;

        private bool _blockMode = true;

        /// <summary>
        /// Index of the join slot being parsed; ParseExpr gives the next JoinPredicate a ContextID
        /// one above it, and closeGroup starts moving slots from it.
        /// </summary>
        private int curr_followby = -1;

        /// <summary>
        /// Tokens placed on this node through SetToken; the group methods move them between nodes
        /// by their sorted index.
        /// </summary>
        private List<TextToken> _entries = new List<TextToken>();

        /// <summary>
        /// Tokens this node owns; RemoveMember orphans them from a given token onward.
        /// </summary>
        private List<TextToken> _members = new List<TextToken>();

        /// <summary>
        /// Their Format strings wrap translated text as a negation or in braces.
        /// </summary>
        private NotOp nop = new NotOp();

        private BraceOp braceop = new BraceOp();

        /// <summary>
        /// Parser position inside this node: First expects an operand, "!" or "(", Followbys
        /// expects a join or ")", and Closed accepts nothing more. StateID stores it in tokens as
        /// 0, 1 or 2.
        /// </summary>
        public enum StateType
        {
            First = 0,
            Followbys = 1,
            Closed = 2
        }


        /// <summary>
        /// Operands allowed in the First state, each pairing a display label with the predicate
        /// that gets cloned into First.
        /// </summary>
        public abstract List<PredicateMap> Options { get; }


        /// <summary>
        /// Factories for a fresh node of the concrete subtype; openFirstGroup and
        /// openFollowingGroup cast the result to FilterExpr.
        /// </summary>
        public abstract IExpressionNode CreateNew();

        public abstract FilterExpr CreateNew(bool host);

        /// <summary>
        /// When IsParentAccess accepts an operand label, GetFilter supplies the nested node that
        /// becomes First instead of a predicate clone.
        /// </summary>
        public abstract bool IsParentAccess(string Lead);

        public abstract IExpressionNode GetFilter(string Lead);        

        /// <summary>
        /// Only the root node raises this, after RaisePropertyChanged has climbed the Parent_
        /// chain.
        /// </summary>
        public event ExpressionChangedHandler ExpressionChanged;

        /// <summary>
        /// Owner of a non-host node, held through a WeakReference, so an owner that has been
        /// collected reads as null. Setting it registers this node in the owner's Children and
        /// re-parents First to the owner, so the operand reports to the owner directly.
        /// </summary>
        public FilterExpr Context
        {
            get
            {
                if (this._context != null)
                    return this._context.Target as FilterExpr;
                else
                    return null;
            }
            set
            {
                this._context = new WeakReference(value);
                if (value != null)
                {
                    if (!value.Children.Contains(this))
                    {
                        value.Children.Add(this);
                    }
                    if (this._first != null)
                    {
                        this._first.Parent_ = value;
                    }
                }
            }
        }

        private WeakReference _context;

        /// <summary>
        /// Also held weakly. Assigning the current parent does nothing. Otherwise this node leaves
        /// the old parent's Children and joins the new one's only if absent, so repeated assignment
        /// adds no duplicates. Assigning null just drops the reference.
        /// </summary>
        public IExpressionNode Parent_
        {
            get
            {
                if (this._parent != null)
                    return this._parent.Target as IExpressionNode;
                else
                    return null;
            }
            set
            {
                if (IExpressionNode.ReferenceEquals(this.Parent_, value) == false)
                {
                    if (this.Parent_ != null)
                    {

                        this.Parent_.Children.Remove(this);

                    }
                    if (value != null)
                    {
                      
                        this._parent = new WeakReference(value);
                        if (!value.Children.Contains(this) )
                        {
                            value.Children.Add(this);
                           
                        }
                    }
                    else
                    {
                        this._parent = null;
                    }
                }

            }
        }
        private WeakReference _parent;

        /// <summary>
        /// The setter replaces the list and claims each node by setting its Parent_. Because the
        /// list is already this node's Children, the Contains check in Parent_ keeps each node from
        /// being added twice.
        /// </summary>
        public List<IExpressionNode> Children
        {
            get
            {
                return this._children;
            }
            set
            {
                this._children = value;
                if (value != null)
                {
                    foreach (IExpressionNode node in value)
                    {
                        node.Parent_ = this;
                    }
                }
            }
        }

        public IExpressionNode CurrentChild { get; set; }

        public virtual object ParserContext { get; set; }

        private IExpressionNode _outterExpr = null;

        /// <summary>
        /// Enclosing filter of a nested member-access filter. ParseExpr sets it when First comes
        /// from GetFilter, and a null value marks the operand token with LeftSkip.
        /// </summary>
        public IExpressionNode OutterExpr
        {
            get
            {
                return this._outterExpr;
            }
            set
            {
                this._outterExpr = value;
            }
        }

        public int ContextID { get { return this._contextId; } set { this._contextId = value; } }

        public bool MemberAccess { get; set; }  // for lambda expression, indicating it is part of expression of outter expression for member access purpose, like public Expression In(expression)

        /// <summary>
        /// Casts between the int stored in tokens and StateType.
        /// </summary>
        public int StateID { get { return (int)State; } set { State = (StateType)value; } }

        public bool ValueNode { get { return false; } }

        private ExprMatchState _matchState = ExprMatchState.Undefined;

        /// <summary>
        /// Each assignment notifies LexicContext.OnNodeMatch; SetState and ResetState write the
        /// field directly and skip that call.
        /// </summary>
        public ExprMatchState MatchState
        {
            get
            {
                return this._matchState;
            }
            set
            {
                this._matchState = value;
                LexicContext.OnNodeMatch(this);
            }
        }

        public StateType State;

        public TextToken.EditModeType EditMode { get { return TextToken.EditMode; } }

        public bool Positive
        {
            get
            {
                return this._positive;
            }
            set
            {
                if (this._positive != value)
                {
                    this._positive = value;
                }
            }
        }

        public string Error
        {
            get
            {
                return this._error;
            }
            set
            {
                this._error = value;
            }
        }

        /// <summary>
        /// True once at least one join slot follows First, even if that slot's expression is still
        /// empty.
        /// </summary>
        public bool IsComposite
        {
            get
            {
                return Followbys != null && Followbys.Count > 0;
            }
        }

        public bool CanSubParse { get { return true; } }

        public bool IsCompleted
        {
            get
            {
                return _isCompleted;
            }
            set
            {
                _isCompleted = value;
            }
        }

        private IExpressionNode _first = null;
        /// <summary>
        /// A change is raised only when the reference differs. In visual-editor mode, the first
        /// non-null operand on a node without joins also gets an EndJoinPredicate through AddNext,
        /// so the editor has a trailing slot to fill.
        /// </summary>
        public IExpressionNode First
        {
            get
            {
                return this._first;
            }
            set
            {
                if (this._first != value)
                {
                    this._first = value;
                    RaisePropertyChanged(this);
                }
                if (ForVisualEditor)
                {
                    if (value != null && this._followbys == null)
                    {
                        AddNext(new EndJoinPredicate());
                    }
                }
            }
        }


        private List<JoinPredicate> _followbys = null;
        /// <summary>
        /// Join slots after First, in source order; the operator of slot k joins it to everything
        /// before it. Null until the first join is added.
        /// </summary>
        public List<JoinPredicate> Followbys
        {
            get
            {
                return this._followbys;
            }
            set
            {
                if (this._followbys != value)
                {
                    this._followbys = value;
                    RaisePropertyChanged(this);
                }
            }
        }
        private bool _isGroup = false;
        public bool IsGroup
        {
            get
            {
                return this._isGroup;
            }
            set
            {
                this._isGroup = value;
            }
        }

        /// <summary>
        /// A single static switch read by the First setter, shared by every FilterExpr.
        /// </summary>
        public static bool ForVisualEditor = false;

        protected List<PredicateMap> _alterOptions = null;

        private ExpressionSetCallbackHandler _entercb = null;

        public virtual ExpressionSetCallbackHandler ExprEnterCallback
        {
            get
            {
                return this._entercb;
            }
            set
            {
                this._entercb = value;
            }
        }

        private ExpressionSetCallbackHandler _setcb = null;

        public virtual ExpressionSetCallbackHandler ExprSetCallback
        {
            get
            {
                return this._setcb;
            }
            set
            {
                this._setcb = value;
            }
        }

        private ExpressionResetHandler _resetter = null;

        public virtual ExpressionResetHandler Resetter
        {
            get
            {
                return this._resetter;
            }
            set
            {
                this._resetter = value;
            }
        }

        private bool _loadOptionsAsync = false;

        public virtual bool LoadOptionsAsync
        {
            get
            {
                return this._loadOptionsAsync;
            }
            set
            {
                this._loadOptionsAsync = value;
            }
        }

        private bool _spaceTrigger = false;

        public virtual bool SpaceTrigger
        {
            get
            {
                return this._spaceTrigger;
            }
            set
            {
                this._spaceTrigger = value;
            }
        }

        public virtual bool BlockMode
        {
            get
            {
                return this._blockMode;
            }
            set
            {
                this._blockMode = value;
            }
        }

        /// <summary>
        /// Token whose saved parser position SetState last restored; ResetState clears it.
        /// </summary>
        public TextToken CurrToken = null;

        /// <summary>
        /// A "!" token bound to this node; the group methods may hand it over to a new group node.
        /// </summary>
        protected TextToken Uop = null;

        /// <summary>
        /// A "!" read by a host before First is a FilterExpr; openFirstGroup passes it to the group
        /// it creates and clears it.
        /// </summary>
        protected TextToken childUop = null;

        /// <summary>
        /// Restores this node's parser position from a token saved earlier, so parsing can resume
        /// mid-expression. The token's ParserID becomes the tracked join slot on the Context when
        /// there is one. Otherwise it goes to this node and, when it is set and a parent exists, to
        /// the parent as well, which is cast to FilterExpr.
        /// </summary>
        public void SetState(TextToken token)
        {
            this.StateID = token.ParserState;
            this._contextId = token.ParserID;
            if (this.Context != null)
                this.Context.curr_followby = this._contextId;
            else
            {
                if (this._contextId != -1 && this.Parent_ != null)
                    (this.Parent_ as FilterExpr).curr_followby = this._contextId;

                this.curr_followby = this._contextId;
            }
            this._matchState = token.ParserMatchState;
            this.CurrToken = token;
        }

        /// <summary>
        /// Counterpart of SetState: stamps the next token with this node's state, match state and
        /// slot, so a later SetState on that token resumes here. A node with a Context passes its
        /// own ContextID, and a host passes the join slot it is tracking. A null token is ignored.
        /// </summary>
        public void UpdateState(TextToken next)
        {
            if (next != null)
            {
                next.ParserState = this.StateID;
                if (this.Context != null)
                    next.ParserID = this._contextId;
                else
                    next.ParserID = this.curr_followby;

                next.ParserMatchState = this._matchState;
            }
        }

        /// <summary>
        /// Puts the node back to expecting a first operand with no slot; used before a node is
        /// moved under a new group.
        /// </summary>
        public void ResetState()
        {
            StateID = 0;
            this._contextId = -1;           
            this._matchState = ExprMatchState.Undefined;
            CurrToken = null;
            IsCompleted = false;
        }

        /// <summary>
        /// Binds a token to this node. It records the token once in this node's Entries and once in
        /// parser's Members, points the token's ExprNode here, and copies parser's state and slot
        /// into it. A toStateId above -1 also moves this node to that state, while -1 leaves State
        /// alone. Finally next is stamped through UpdateState. parser may be this node or the node
        /// that consumed the token.
        /// </summary>
        public void SetToken(TextToken token, IExpressionNode parser, int toStateId, TextToken next)
        {
            if (this._entries.Contains(token) == false)
            {
                this._entries.Add(token);
            }
            if (parser.Members.Contains(token) == false)
            {
                parser.Members.Add(token);
            }
            token.ExprNode = this;
            token.ParserState = parser.StateID;
            token.ParserID = parser.ContextID;
            token.CurrContextID = this.StateID;
            token.CurrState = this.ContextID;
            token.IsNew = false;
            if (toStateId > -1)
                State = (FilterExpr.StateType)toStateId;

            UpdateState(next);
        }

        /// <summary>
        /// Sorted on each read, so indexes used by entryShift and the group methods follow
        /// TextToken's own ordering rather than insertion order.
        /// </summary>
        public List<TextToken> Entries
        {
            get
            {
                this._entries.Sort();
                return this._entries;
            }
        }

        public List<TextToken> Members
        {
            get
            {
                this._members.Sort();
                return this._members;
            }
        }


        /// <summary>
        /// Orphans tk and every member sorted after it; a null tk orphans all members. It then
        /// passes null to First and to each join slot, orphaning their whole token sets, and
        /// finally drops tk from this node's list. Token resetters call it when a token is deleted.
        /// </summary>
        public void RemoveMember(TextToken tk)
        {
            bool deleteFrm = tk == null;
            this._members.Sort();

            foreach (TextToken tt in this._members)
            {
                if (deleteFrm == false && TextToken.ReferenceEquals(tt, tk))
                    deleteFrm = true;

                if (deleteFrm == true)
                    tt.Orphaned = true;
            }

            if (this._first != null)
                this._first.RemoveMember(null);

            if (this._followbys != null)
            {
                for (int i = 0; i < this._followbys.Count; i++)
                {
                    this._followbys[i].RemoveMember(null);
                }
            }
            this._members.Remove(tk);
        }

        /// <summary>
        /// Adds a join slot without a token to re-stamp.
        /// </summary>
        public void AddNext(JoinPredicate next)
        {
            AddNext(next, null);
        }

        /// <summary>
        /// Places next among the join slots and parents it to the owner (the Context, or this
        /// node). With no slots yet it becomes slot 0. An unset or out-of-range ContextID inserts
        /// it just after the last slot that has an Expr, ahead of any trailing empty slots. For
        /// example, with [A(set), B(empty)] the index is 1, so next goes to 1 and B moves to 2. A
        /// valid ContextID replaces that slot while Modifying and otherwise inserts at it.
        /// </summary>
        public void AddNext(JoinPredicate next, TextToken token)
        {
            if (next == null)
                return;

            next.Parent_ = (this.Context == null) ? this : this.Context;

            // The static TextToken.SyncLast flag is raised only while the list is being changed.
            TextToken.SyncLast = true;
            if (this._followbys == null)
            {
                this._followbys = new List<JoinPredicate>();
                this._followbys.Add(next);
                next.ContextID = 0;
            }
            else
            {
                int index = 0;

                // Scans from the end for the last slot that already has an expression; if none
                // does, index stays 0.
                for (int _i = this._followbys.Count - 1; _i >= 0; _i--)
                {
                    if (this._followbys[_i].Expr != null)
                    {
                        index = _i + 1;
                        break;
                    }
                }

                if (next.ContextID == -1 || next.ContextID >= this._followbys.Count)
                {
                    if (index > this._followbys.Count - 1)
                    {
                        this._followbys.Add(next);
                        next.ContextID = this._followbys.Count - 1;
                    }
                    else
                    {
                        this._followbys.Insert(index, next);
                        next.ContextID = index;
                    }
                }
                else
                {
                    if (TextToken.EditMode == TextToken.EditModeType.Modifying)
                    {
                        this._followbys[next.ContextID] = next;
                    }
                    else
                    {
                        this._followbys.Insert(next.ContextID, next);
                        // Every slot after the insertion point moves one place, so its position is
                        // advanced by one.
                        for (int i = next.ContextID + 1; i < this._followbys.Count; i++)
                            this._followbys[i].ShiftPosition(1);

                        // shift entry context ID
                        foreach (TextToken tt in this.Entries)
                        {
                            // Tokens pointing at the insertion slot or later are renumbered so
                            // they keep pointing at the same join: a token on slot 2 becomes 3
                            // when a slot is inserted at 2.
                            if (tt.ParserID >= next.ContextID)
                                tt.ParserID++;
                        }
                    }
                }
            }

            // Lets the caller's token record where the slot actually landed.
            if (token != null)
                token.ParserID = next.ContextID;

            TextToken.SyncLast = false;

            // An empty slot changes no output, so only a slot with an expression raises a change.
            if (next.Expr != null)
                this.RaisePropertyChanged(this);
        }

        /// <summary>
        /// Expects the join list to exist; as with AddNext, only a slot carrying an expression
        /// raises a change.
        /// </summary>
        public void Remove(JoinPredicate item)
        {
            this._followbys.Remove(item);
            if (item.Expr != null)
                this.RaisePropertyChanged(this);
        }

        /// <summary>
        /// Climbs Parent_ to the root, which alone raises ExpressionChanged with the node that
        /// changed. A parent whose weak reference has been collected makes this node act as the
        /// root.
        /// </summary>
        public void RaisePropertyChanged(IExpressionNode node)
        {
            if (this.Parent_ == null)
            {
                if (this.ExpressionChanged != null)
                    this.ExpressionChanged(node);

                return;
            }
            this.Parent_.RaisePropertyChanged(node);
        }

        /// <summary>
        /// True when InNode is this node acting as a host, or a non-host whose Context is this
        /// node; any node that is not a FilterExpr gives false.
        /// </summary>
        public bool IsExitOf(IExpressionNode InNode)
        {

            if (InNode is FilterExpr)
            {
                FilterExpr fe = InNode as FilterExpr;

                if (fe.IsHost)
                    return FilterExpr.ReferenceEquals(this, fe);
                else
                    return FilterExpr.ReferenceEquals(this, fe.Context);

            }
            else
                return false;

        }

        static FilterExpr()
        {
        }

        /// <summary>
        /// Proposes tokens for partial input without touching the tree: candidates go to Hits, and
        /// MatchState reports how good the match is. In DeletingEmpty mode it reports success with
        /// no hits.
        /// </summary>
        public virtual bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {                
                Hits = null;
                return true;
            }

            // "!" and "(" each yield a single hit in any state, bound to the current First.
            if (TokenStr == "!")
            {
                Hits = new List<TextToken>();
                TextToken tk0 = LexicContext.SeedToken.CreateNew();
                tk0.Pos = pos;
                tk0.Token_ = TokenStr;
                tk0.TokenType = TextToken.Kind.LogicNot;
                tk0.ExprNode = this._first;
                Hits.Add(tk0);
                this.MatchState = ExprMatchState.Matched;
                return true;
            }

            if (TokenStr == "(")
            {
                Hits = new List<TextToken>();
                TextToken tk0 = LexicContext.SeedToken.CreateNew();
                tk0.Pos = pos;
                tk0.Token_ = TokenStr;
                tk0.TokenType = TextToken.Kind.BeginGroup;
                tk0.ExprNode = this._first;
                Hits.Add(tk0);
                this.MatchState = ExprMatchState.Matched;
                return true;
            }

            // A ")" is offered only inside a nested node, bound to the parent; at the root the
            // match stops.
            if (TokenStr == ")")
            {
                if (this.Parent_ != null)
                {
                    Hits = new List<TextToken>();
                    TextToken tk0 = LexicContext.SeedToken.CreateNew();
                    tk0.Pos = pos;
                    tk0.Token_ = TokenStr;
                    tk0.TokenType = TextToken.Kind.EndGroup;                    
                    tk0.ExprNode = this.Parent_;
                    Hits.Add(tk0);
                    this.MatchState = ExprMatchState.Matched;
                    return true;
                }
                else
                {
                    Hits = null;
                    this.MatchState = ExprMatchState.NotMatchStop;
                    return false;
                }
            }





            // Input that LexicContext.IsInputEnded marks as finished, with its bare text in strtk,
            // must equal a display or translated label, ignoring case. Unfinished input only needs
            // to be a case-insensitive prefix of one, so "na" matches every label starting with
            // "Na".
            if (this.State == StateType.First)
            {
                string strtk;
                bool ended = LexicContext.IsInputEnded(TokenStr, out strtk);

                var items = from d in this.Options
                            where (ended == true && (string.Compare(d.DisplayLabel, strtk, true) == 0 || string.Compare(d.TranslateLabel, strtk, true) == 0))
                            || (ended == false && (d.DisplayLabel.StartsWith(TokenStr, StringComparison.OrdinalIgnoreCase) || d.TranslateLabel.StartsWith(TokenStr, StringComparison.OrdinalIgnoreCase)))
                            select d;
                if (items.Count() == 0)
                {
                    Hits = null;
                    this.MatchState = ExprMatchState.NotMatchStop;
                    return false;
                }
                else
                {
                    Hits = new List<TextToken>();
                    foreach (PredicateMap pm in items)
                    {
                        TextToken tk0 = LexicContext.SeedToken.CreateNew();
                        tk0.Pos = pos;
                        tk0.Token_ = pm.DisplayLabel;
                        // Option labels "!" and "(" keep their operator kinds; every other label
                        // becomes a parameter token carrying translated help text.
                        if (tk0.Token_ != "!" && tk0.Token_ != "(")
                        {
                            tk0.HelpInfo = LexicContext.TranslateResource(pm.PropertyName_, pm.DisplayLabel);
                            tk0.HelpAsAlias = true;
                            tk0.TokenType = TextToken.Kind.Param;
                        }
                        else if (tk0.Token_ == "!")
                        {
                            tk0.TokenType = TextToken.Kind.LogicNot;
                        }
                        else if (tk0.Token_ == "(")
                        {
                            tk0.TokenType = TextToken.Kind.BeginGroup;
                        }

                        tk0.ExprNode = pm.Predicate;

                        Hits.Add(tk0);
                    }

                    // Several candidates leave the match Incomplete. A single candidate counts as
                    // Matched, except while deleting, where it stays Incomplete.
                    if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        this.MatchState = ExprMatchState.Incomplete;
                    else
                        this.MatchState = ExprMatchState.Matched;

                    return true;
                }
            }
            else if (this.State == StateType.Followbys)
            {
                // Join candidates come from a JoinPredicate parented like a real slot but never
                // added to Followbys; curr_followby is reset so that no slot is selected.
                if (this._followbys == null)
                    this._followbys = new List<JoinPredicate>();

                JoinPredicate jp = new JoinPredicate();
                jp.Parent_ = (this.Context == null) ? this : this.Context;
                curr_followby = -1;
                this.MatchState = ExprMatchState.Delegated;
                return jp.MatchOps(pos, TokenStr, out Hits, out Hints);
            }
            else
            {
                Hits = null;
                this.MatchState = ExprMatchState.NotMatchStop;
                return false;
                
            }
        }

        public EOFTextToken EOF { get; set; }

        /// <summary>
        /// Consumes one token at pos and changes the tree. It returns the new tokens, the number of
        /// characters used in offset, and failPos when it fails. In First it accepts "!", "(", ")"
        /// or an operand label; in Followbys it accepts the end of input or ")", or hands over to a
        /// JoinPredicate.
        /// </summary>
        public virtual bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;
            this._isCompleted = true;

            if (this.State == StateType.First)
            {
                // A "!" only marks negation and the operand is still to come, so IsCompleted is
                // cleared. A host whose First is not a FilterExpr parks the token in childUop for
                // the next group; otherwise First is negated at once. Each negation attaches a
                // resetter that restores Positive and removes the token if the token is deleted.
                if (InStr[pos] == '!')
                {
                    ExpressionResetHandler nopResetter = null;

                    {
                        Tokens = new List<TextToken>();
                        TextToken tk = LexicContext.SeedToken.CreateNew();
                        tk.Pos = pos;
                        tk.Token_ = "!";
                        tk.ParserID = -1;
                        tk.TokenType = TextToken.Kind.Uop;
                        Tokens.Add(tk);
                        if (this.Context == null)
                        {
                            if (_first == null || !(_first is FilterExpr))
                            {
                                this.childUop = tk;
                            }
                            else
                            {
                                (_first as FilterExpr).Uop = tk;
                                if (tk.Token_ == "!")
                                {
                                    (_first as FilterExpr).Positive = false;
                                    tk.Attach(nopResetter = nopResetter ?? (t =>
                                    {
                                        (_first as FilterExpr).Positive = true;
                                        _first.Entries.Remove(t);
                                        _first.Members.Remove(tk);
                                        (_first as FilterExpr).Uop = null;
                                    }));
                                }
                                _first.Members.Insert(0, tk);
                            }
                        }
                        else
                        {
                            // A non-host keeps the token as its Uop but negates itself only if it
                            // is already a group; otherwise the token waits for
                            // openFollowingGroup.
                            this.Uop = tk;
                            if (this.IsGroup)
                            {
                                if (tk.Token_ == "!")
                                {
                                    this.Positive = false;
                                    tk.Attach(nopResetter = nopResetter ?? (t =>
                                    {
                                        this.Positive = true;
                                        this.Entries.Remove(this.Uop);
                                        this.Members.Remove(this.Uop);
                                        this.Uop = null;
                                    }));

                                }
                                this._members.Insert(0, tk);
                            }
                        }
                        // Counts the "!" character, then any spaces after it.
                        offset++;
                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                        this.SetToken(tk, this, this.StateID, NextToken);
                    }
                    this.MatchState = ExprMatchState.SuccessMatch;
                    this._isCompleted = false;
                    return true;
                }

                // A "(" at the first operand (no slot yet) groups First; at a join slot it groups
                // that slot's operand instead.
                if (InStr[pos] == '(')
                {
                    if(this._contextId == -1)
                    {
                        openFirstGroup(pos, InStr, NextToken, ref offset, ref Tokens);
                    }
                    else
                    {
                        openFollowingGroup(pos, InStr, NextToken, ref offset, ref Tokens);
                    }

                    this.MatchState = ExprMatchState.SuccessMatch;
                    return true;                   
                }

                // In the First state, ")" is accepted only inside a nested node: the group is
                // closed and the ")" token emitted.
                if (InStr[pos] == ')')
                {
                    if (this.Parent_ == null)
                    {                        
                        failPos = pos;
                        this.MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                    else
                    {
                        this.closeGroup(NextToken);
                        bool ret = addLastToken(pos, InStr, NextToken, ref offset, ref Tokens);
                        this.MatchState = ret == true ? ExprMatchState.SuccessMatch : ExprMatchState.Incomplete;
                        return ret;
                    }
                }

                // Keyed by label length, so the last entry is the longest label found at pos. With
                // labels "Name" and "NameLike" both present in "NameLike=x", keys 4 and 8 give
                // "NameLike". "(" is left out because it was handled above.
                SortedDictionary<int, PredicateMap> SortedOptions = new SortedDictionary<int, PredicateMap>();                               

                foreach (PredicateMap pmap in Options)
                {
                    if (LexicContext.StartAt(pmap.DisplayLabel, pos, InStr) && pmap.DisplayLabel != "(")
                        SortedOptions.Add(pmap.DisplayLabel.Length, pmap);
                }

                if (SortedOptions.Count > 0)
                {
                    var last = SortedOptions.Last();
                    Tokens = new List<TextToken>();
                    TextToken tk = LexicContext.SeedToken.CreateNew();
                    tk.Pos = pos;
                    // The token text is cut from the input rather than copied from the label, so
                    // it keeps the user's casing.
                    tk.Token_ = InStr.Substring(pos, last.Key);
                    tk.TokenType = TextToken.Kind.Param;
                    Tokens.Add(tk);

                    IExpressionNode gp = null;

                    // A label that names a nested filter yields that node; any other label gets a
                    // clone of the option's predicate.
                    if (this.IsParentAccess(tk.Token_))
                        gp = this.GetFilter(tk.Token_);

                    if (gp == null)
                    {
                        this._first = last.Value.Predicate.Clone();
                    }
                    else
                    {
                        this._first = gp;
                    }

                    // The operand reports to the owner (the Context, or this node for a host) and
                    // takes over this node's slot index.
                    this._first.Parent_ = (this.Context != null) ? this.Context : this;
                    this._first.ContextID = this._contextId;

                    this._first.Members.Add(tk);

                

                    // A predicate operand moves to state 4 after its label; a nested filter starts
                    // at state 0 and expects its own first operand.
                    if (gp == null)
                        this._first.SetToken(tk, this, 4, NextToken);
                    else
                    {
                        // A member-access node passes on its own OutterExpr, so nested member
                        // access keeps pointing at the same outer filter.
                        if (this.MemberAccess == false)
                            (this._first as FilterExpr).OutterExpr = (this.Context != null) ? this.Context : this;
                        else
                            (this._first as FilterExpr).OutterExpr = this.OutterExpr;
                       
                        this._first.SetToken(tk, this, 0, NextToken);
                    }

                    tk.LeftSkip = OutterExpr == null;

                    // Deleting the operand token orphans First's tokens from it onward and drops
                    // First.
                    tk.Attach(t =>
                    {
                        this._first.RemoveMember(t);
                        this._first = null;
                    });

                    offset = offset + last.Key;
                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                    this.MatchState = ExprMatchState.SuccessMatch;
                    return true;
                }
                else
                {
                    // When no label matched, the next raw token is checked with the default
                    // StartsWith against each PropertyName_. This separates a label still being
                    // typed (Incomplete) from one that cannot match (NotMatchStop). In both cases
                    // the parse fails at pos.
                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                    var items = from s in Options where s.PropertyName_.StartsWith(nexttk) select s;
                    if (items.Count() == 0)
                        this.MatchState = ExprMatchState.NotMatchStop;
                    else
                        this.MatchState = ExprMatchState.Incomplete;

                    failPos = pos;
                    return false;
                }
            }
            else
            {
                if (this.State == StateType.Followbys)
                {
                    // Reaching the end of input after an operand closes the node successfully.
                    if (pos == InStr.Length)
                    {
                        this.State = StateType.Closed;
                        this.MatchState = ExprMatchState.SuccessMatch;
                        return true;
                    }
                    else if (InStr[pos] == ')')
                    {
                        // A ")" at the root has nothing to close and fails at pos.
                        if (this.Parent_ == null)
                        {
                            failPos = pos;
                            return false;
                        }
                        this.closeGroup(NextToken);
                        bool ret = addLastToken(pos, InStr, NextToken, ref offset, ref Tokens);
                        this.MatchState = ret == true ? ExprMatchState.SuccessMatch : ExprMatchState.Incomplete;
                        return ret;
                    }
                    else
                    {
                        // Joins live on the owner; a host uses the slot it is tracking, and a
                        // non-host uses its own slot.
                        FilterExpr owner = (this.Context == null) ? this : this.Context;
                        int ctxid = this.Context == null ? curr_followby : _contextId;

                        owner.curr_followby = ctxid;

                        JoinPredicate jp;
                        bool newjp;

                        if (owner._followbys == null)
                        {
                            newjp = true;
                            owner._followbys = new List<JoinPredicate>();
                            jp = new JoinPredicate();
                            jp.Parent_ = owner;
                        }
                        else
                        {                            

                            // An existing slot is reused only when modifying a valid index; any
                            // other edit creates a new JoinPredicate for the owner.
                            if (ctxid >= owner._followbys.Count || ctxid == -1 || EditMode != TextToken.EditModeType.Modifying)
                            {
                                jp = new JoinPredicate();
                                jp.Parent_ = owner;
                                newjp = true;
                            }
                            else
                            {
                                jp = owner._followbys[ctxid];
                                newjp = false;
                            }
                        }

                        // The join is positioned just after the slot being tracked.
                        jp.ContextID = owner.curr_followby + 1;

                        bool ret = jp.ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);

                        // On success a new slot is stored through AddNext, and the tracker moves
                        // to it unless inserting. The first returned token is then tagged with
                        // that slot, and the tracker advances so the next join lands after it.
                        // Appending after two filled slots, AddNext puts the slot at 2,
                        // curr_followby becomes 2, the token gets ParserID 2, and the tracker ends
                        // at 3.
                        if (ret)
                        {
                            if (newjp)
                            {
                                owner.AddNext(jp);
                                if (EditMode != TextToken.EditModeType.Inserting)
                                    owner.curr_followby = owner._followbys.Count - 1;
                            }
                            Tokens[0].ParserID = owner.curr_followby;
                            Tokens[0].IsNew = false;
                            if (newjp)
                                owner.curr_followby++;
                        }

                        this.MatchState = ExprMatchState.Delegated;
                        return ret;
                    }
                }
                else
                {                   
                    // A Closed node accepts no further input.
                    failPos = pos;
                    Tokens = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-parsing runs the same logic unless a subclass overrides it.
        /// </summary>
        public virtual bool ReParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            return ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
        }


        TextToken nextJoin(int i)
        {
            if (this._followbys != null && i < this._followbys.Count - 1)
            {
                if (this._followbys[i + 1].Members.Count > 0)
                    return this._followbys[i + 1].Members[0];
                else
                    return null;
            }
            else
            {
                if (this.Parent_ != null)
                    return nextJoin(this._contextId);
                else
                    return this.EOF;
            }
        }

        /// <summary>
        /// Handles "(" before the first operand: a new group node becomes First and takes any
        /// pending childUop. If First already existed, the old operand moves inside the group
        /// together with every join slot of this node and their entry tokens. Text that followed
        /// the new "(" therefore ends up inside the group.
        /// </summary>
        void openFirstGroup(int pos, string InStr, TextToken NextToken, ref int offset, ref List<TextToken> Tokens)
        {
            var parent = this._first;
            this._first = CreateNew();
            this._first.ContextID = _contextId;
            (this._first as FilterExpr).IsGroup = true;
            this._first.Parent_ = this;

            ExpressionResetHandler nopResetter = null;

            // A "!" read before this "(" negates the new group and becomes its Uop; its resetter
            // restores the group to positive.
            if (this.childUop != null)
            {
                if (this.childUop.Token_ == "!")
                {
                    (_first as FilterExpr).Positive = false;
                    this.childUop.Attach(nopResetter = nopResetter ?? (t =>
                    {
                        (_first as FilterExpr).Positive = true;
                        _first.Entries.Remove(childUop);
                        _first.Members.Remove(childUop);
                        (_first as FilterExpr).Uop = null;
                    }));

                }

                _first.Members.Add(childUop);
                (_first as FilterExpr).Uop = childUop;
                childUop = null;
            }        

            Tokens = new List<TextToken>();
            TextToken tk = LexicContext.SeedToken.CreateNew();
            tk.Pos = pos;
            tk.Token_ = "(";
            tk.ParserID = -1;
            tk.TokenType = TextToken.Kind.BeginGroup;
            // Deleting the "(" removes it from the group's entries and orphans the group's tokens
            // from it onward.
            tk.Attach(t => 
            {
                popUpFirstGroup(NextToken);
                this._first.Entries.Remove(t);
                this._first.RemoveMember(t);
            });
            this._first.Members.Add(tk);
            Tokens.Add(tk);

            offset++;
            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
            // The group starts in state 0, expecting its own first operand.
            _first.SetToken(tk, this, 0, NextToken);   
            
            if (parent != null)
            {
              
                if (parent is FilterExpr)
                {
                    FilterExpr pr = parent as FilterExpr;
                    FilterExpr chd = this._first as FilterExpr;
                    // A negation token placed before the new "(" applies to the whole group, so it
                    // moves from the old operand to the group. The group takes the Uop and the
                    // negation, the old operand turns positive, and the matching entry among the
                    // first two is handed to the group.
                    if (pr.Uop != null && pos > pr.Members[0].Pos)
                    {
                        if (pr.Positive == false)
                        {
                            chd.Positive = false;
                            pr.Positive = true;
                        }
                        chd._members.Insert(0, pr.Members[0]);
                        chd.Uop = pr.Uop;

                        pr.Members.RemoveAt(0);
                        for (int i = 0; i < 2; i++)
                        {
                            if (pr.Entries[i].Token_ == pr.Uop.Token_)
                            {
                                TextToken tt = pr.Entries[i];
                                chd._entries.Add(tt);
                                pr._entries.Remove(tt);
                                chd._entries.Sort();
                                tt.ExprNode = chd;
                            }
                        }
                        pr.Uop = null;
                       
                    }
                }


                // The old operand is reset and hung under the group as its First.
                parent.ResetState();
                (this._first as FilterExpr)._first = parent;
                parent.Parent_ = _first;
                int shift = 0;

                // entryShift skips the leading "(" and "!" entries. The entry after them is the
                // token that first followed the operand; it moves to the group with state 1, so
                // the group now expects joins. With no entries the group is set to state 1
                // directly.
                if (this.Entries.Count > 0)
                {                    
                    shift = entryShift(Entries);
                    if (Entries.Count > shift)
                    {
                        this._first.SetToken(Entries[shift], _first, 1, null);
                        Entries.RemoveAt(shift);
                    }                   
                }
                else
                    _first.StateID = 1;

                // Each join slot moves into the group along with the entry token at the same
                // offset, which re-stamps the slot's position; slots beyond the available entries
                // move without a token.
                if (this._followbys != null)
                {
                    for (int i = 0; i < this._followbys.Count; i++)
                    {
                        this._followbys[i].ResetState();
                        if (i + shift < this.Entries.Count)
                        {
                            _first.SetToken(Entries[i + shift], _first, -1, null);
                            (_first as FilterExpr).AddNext(this._followbys[i], Entries[i + shift]);
                        }
                        else
                        {
                            (_first as FilterExpr).AddNext(this._followbys[i]);
                        }
                    }

                    // The moved slots are then removed from the front of this node's list,
                    // together with the entries at the shift index.
                    int count = this._followbys.Count;
                    for (int i = 0; i < count; i++)
                    {                        
                        this._followbys.RemoveAt(0);
                        if (Entries.Count > shift)
                        {
                            Entries.RemoveAt(shift);
                        }
                    }

                    // A closing ")" owned by this node records how many joins precede it, now
                    // counted on the group.
                    if (_members.Count > 1 && Members[Members.Count - 1].Token_ == ")")
                    {
                        this.Members[Members.Count - 1].ParserID = (_first as FilterExpr)._followbys.Count;
                    }

                }
            }
        }

        void popUpFirstGroup(TextToken NextToken)
        {
        }

        /// <summary>
        /// Handles "(" typed at a join slot. A non-host node becomes the group itself, turning its
        /// Context into its Parent_. A host is wrapped instead: a new group node replaces it as the
        /// slot's Expr, and this node becomes the group's First. The parent's later join slots then
        /// move into the group.
        /// </summary>
        void openFollowingGroup(int pos, string InStr, TextToken NextToken, ref int offset, ref List<TextToken> Tokens)
        {
            // A pending "!" negates this node and is kept among its members, with a resetter that
            // undoes the negation.
            if (this.Uop != null)
            {             
                if (this.Uop.Token_ == "!")
                {
                    this.Positive = false;
                    this.Uop.Attach(nopResetter => 
                    {
                        this.Positive = true;
                        this.Entries.Remove(this.Uop);
                        this.Members.Remove(this.Uop);
                        this.Uop = null;
                    });
                }

                _members.Add(this.Uop);
            }
            
            FilterExpr parent;
            int ctxid = _contextId;
            bool ishost = this.IsHost;
            FilterExpr newfirst ;
            TextToken first = null;

            if (this.IsHost == false)
            {
                this.Parent_ = Context;
                parent = this.Context;
                this._context = null;
                newfirst = this;
            }
            else
            {
                // The parent's slot at ctxid is expected to exist; its Expr now points at the
                // wrapping group.
                parent = this.Parent_ as FilterExpr;
                newfirst = CreateNew() as FilterExpr;
                parent._followbys[ctxid].Expr = newfirst;
                newfirst.Parent_ = parent;
                newfirst._first = this;
                this.Parent_ = newfirst;
                newfirst._contextId = _contextId;

                // As in openFirstGroup, a negation before the "(" moves to the wrapping group. Its
                // entry is also taken out of this node so it can be placed again in order below.
                if (this.Uop != null && pos > this.Members[0].Pos)
                {
                    if (this.Positive == false)
                    {
                        newfirst.Positive = false;
                        this.Positive = true;
                    }

                    newfirst._members.Insert(0, this.Members[0]);
                    newfirst.Uop = this.Uop;

                    this.Members.RemoveAt(0);
                    for (int i = 0; i < 2; i++)
                    {
                        if (this.Entries[i].Token_ == this.Uop.Token_)
                        {
                            first = this.Entries[i];
                            this._entries.Remove(first);        
                        }
                    }
                    this.Uop = null;                   
                }

                newfirst._entries.Sort();
            }

            // Whichever node became the group is marked as a host group.
            newfirst.IsGroup = true;
            newfirst.IsHost = true;
            Tokens = new List<TextToken>();
            TextToken tk = LexicContext.SeedToken.CreateNew();
            tk.Pos = pos;
            tk.Token_ = "(";
            tk.ParserID = -1;
            tk.TokenType = TextToken.Kind.BeginGroup;

            tk.Attach(t =>
            {                
                newfirst.popUpFollowingGroup(NextToken);
                newfirst.Entries.Remove(t);
                newfirst.RemoveMember(t);
            });

            Tokens.Add(tk);
           
            
            offset++;
            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
            
                   
            // For a wrapped host, its first entry moves to the group. If a negation moved, that
            // entry is stamped to lead to the negation token, and the negation to the "(", so
            // their saved states follow in order. The host then restarts without a slot.
            if (ishost == true)
            {
                if (first == null)
                {
                    newfirst.SetToken(Entries[0], newfirst, -1, tk);
                }
                else
                {
                    newfirst.SetToken(Entries[0], newfirst, -1, first);
                    newfirst.SetToken(first, newfirst, -1, tk);
                }
                Entries.RemoveAt(0);
                this.ResetState();
                newfirst._entries.Sort();
                this._contextId = -1;
            }
            
            // The "(" is recorded against the group and restarts this node at state 0.
            this.SetToken(tk, newfirst, 0, NextToken);

            if (ishost == false)
                this._contextId = -1;
            
                       

            // Mirrors openFirstGroup on the parent. The entry after ctxid plus the leading shift
            // moves to the group, and each later join slot follows with its entry token.
            int shift = 0;
            if (parent.Entries.Count > 0)
            {             
                shift = entryShift(parent.Entries);
                if (parent.Entries.Count > ctxid + shift + 1)
                {
                    newfirst.SetToken(parent.Entries[ctxid + shift + 1], newfirst, -1, null);
                    parent.Entries[ctxid + shift + 1].ParserID = -1;
                    parent.Entries.RemoveAt(ctxid + shift + 1);
                }
            }
            
            if (parent._followbys != null)
            {
                for (int i = ctxid + 1; i < parent._followbys.Count; i++)
                {
                    parent._followbys[i].ResetState();
                    if (i + shift < parent.Entries.Count)
                    {
                        newfirst.SetToken(parent.Entries[i + shift], newfirst, -1, null);
                        newfirst.AddNext(parent._followbys[i], parent.Entries[i + shift]);
                    }
                    else
                    {
                        newfirst.AddNext(parent._followbys[i]);
                    }
                }

                // The moved slots are removed at ctxid + 1 until only slots 0 through ctxid remain
                // in the parent.
                int count = parent._followbys.Count;
                for (int i = ctxid + 1; i < count; i++)
                {
                    parent._followbys.RemoveAt(ctxid + 1);
                    if (parent.Entries.Count > ctxid + shift + 1)
                    {
                        parent.Entries.RemoveAt(ctxid + shift + 1);
                    }
                }

                // The parent's closing ")" is renumbered to the group's join count.
                if (parent._members.Count > 1 && parent.Members[parent.Members.Count-1].Token_ == ")")
                {
                    parent.Members[parent.Members.Count - 1].ParserID = newfirst._followbys.Count;
                }
            }
        }

        void popUpFollowingGroup(TextToken NextToken)
        {          
        }

        void closeGroup(TextToken NextToken)
        {
            if (this.EditMode != TextToken.EditModeType.Modifying || this.EditMode != TextToken.EditModeType.BlockParsing)
                return;

            if (this._followbys == null) return;
            
            // The joins from curr_followby onward are lifted out of this group into the parent, or
            // into the parent's Context, so text after a moved ")" falls outside the group. The
            // parent's tracker is first pointed past its own last slot.
            if (this.curr_followby < this._followbys.Count)
            {
                FilterExpr parent = this.Parent_ as FilterExpr;
                if (parent.Context != null)
                    parent = parent.Context;

                parent.curr_followby = parent._followbys == null ? 0 : parent._followbys.Count;
                int shift = 0;

                shift = entryShift(Entries);

                // Each lifted slot is re-stamped by the entry at i + shift + 1, if one exists,
                // then appended to the parent.
                for (int i = curr_followby; i < this._followbys.Count; i++)
                {
                    this._followbys[i].ResetState();
                    if (i + shift + 1 < this.Entries.Count)
                    {
                        parent.SetToken(Entries[i + shift + 1], parent, -1, null);
                        parent.AddNext(this._followbys[i], Entries[i + shift + 1]);
                    }
                    else
                    {
                        (parent as FilterExpr).AddNext(this._followbys[i]);
                    }
                }

                int count = this._followbys.Count;
                for (int i = curr_followby; i < count; i++)
                {
                    this._followbys.RemoveAt(curr_followby);
                    if (this.Entries.Count > curr_followby + shift + 1)
                    {
                        this.Entries.RemoveAt(curr_followby + shift + 1);
                    }
                }

                if(parent.Members.Count > 1 && parent.Members[parent.Members.Count-1].Token_ == ")")
                {
                    parent.Members[parent.Members.Count - 1].ParserID = parent._followbys.Count;
                }
            }            
        }

        void openClosedGroup(TextToken NextToken)
        {
        }

      /// <summary>
      /// Counts the leading "(" and "!" entries ahead of an operand's tokens, allowing one other
      /// token before the "(". ["(", "!", x] gives 2, [x, "(", "!"] gives 3, [x, "!"] gives 2,
      /// ["!", x] gives 1 and [x, y] gives 0. It reads Entries[0], so it expects at least one
      /// entry.
      /// </summary>
      int entryShift(List<TextToken> Entries)
        {
            int i;
            if (Entries[0].Token_ == "(")
            {
                i = 1;
                if (Entries.Count > 1 && Entries[1].Token_ == "!")
                {
                    i++;
                }
            }
            else if (Entries.Count > 1 && Entries[1].Token_ == "(")
            {   
                i = 2;
                if (Entries.Count > 2 && Entries[2].Token_ == "!")
                {
                    i++;
                }
            }
            else if (Entries.Count > 1 && Entries[1].Token_ == "!")
                i = 2;
            else
            {
                i = 0;
                if (Entries.Count > 0 && Entries[0].Token_ == "!")                    
                {
                    i++;
                }
            }
            return i;
        }


        /// <summary>
        /// Emits the ")" token, whose ParserID is this group's join count. The token is recorded on
        /// the parent (or the parent's Context) with state 1, so parsing resumes there expecting a
        /// join. Deleting the token removes it from the parent's entries and orphans this group's
        /// tokens from it onward.
        /// </summary>
        bool addLastToken(int pos, string InStr, TextToken NextToken, ref int offset, ref List<TextToken> Tokens)
        {           
            FilterExpr parent = this.Parent_ as FilterExpr;
            if (parent.Context != null)
                parent = parent.Context;

            Tokens = new List<TextToken>();
            TextToken tk = LexicContext.SeedToken.CreateNew();
            tk.Pos = pos;
            tk.Token_ = ")";
            tk.TokenType = TextToken.Kind.EndGroup;

            tk.ParserID = this._followbys == null ? 0 : this._followbys.Count;
            tk.IsNew = false;
            tk.Attach(t =>
            {   
                openClosedGroup(NextToken);
                parent.Entries.Remove(t);
                this.RemoveMember(t);
            });

            Tokens.Add(tk);

            offset++;
            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
            parent.SetToken(tk, this, 1, NextToken);
            return true;
        }


        /// <summary>
        /// The shorter overloads default to translated text and no second parameter p.
        /// </summary>
        public virtual Expression Output(Expression d, out string strexpr)
        {
            return Output(d, null, true, out strexpr);
        }

        public virtual Expression Output(Expression d, bool translatestr, out string strexpr)
        {
            return Output(d, null, translatestr, out strexpr);
        }

        public virtual Expression Output(Expression d, Expression p, out string strexpr)
        {
            return Output(d, p, true, out strexpr);
        }

        /// <summary>
        /// Builds the LINQ predicate over d (and p when given), returning null and empty text when
        /// First is missing. A negated node, and a First that is a nested filter without member
        /// access, are marked as groups so their text gets braces.
        /// </summary>
        public virtual Expression Output(Expression d, Expression p,bool translatestr, out string strexpr)
        {
            if (this._first == null)
            {
                strexpr = "";
                return null;
            }

            if (this.Positive == false)
                IsGroup = true;

            if ((this._first is FilterExpr) && (this._first as FilterExpr).MemberAccess == false)
                (this._first as FilterExpr).IsGroup = true;

            Expression combinedExpr = null;
            Expression me = null;

            // Joins are folded from the end: reduceExpr turns each run of And joins into one
            // AndAlso, and the loop joins the runs with OrElse, so And binds tighter. For A && B
            // || C the slots are [&& B, || C]. The first call returns C with i at 0, the next
            // returns A && B with i at -2, giving (A && B) || C.
            if (_followbys == null || _followbys.Count == 0)
            {
                me = ChainTrans(d, p, translatestr, out strexpr);
            }
            else
            {
                int i = _followbys.Count - 1;
                string currexpr, allexpr;
                me = reduceExpr(d, p, "&&", ref i, translatestr, out allexpr);
                strexpr = allexpr;
                while (i >= -1)
                {
                    Expression next = reduceExpr(d, p, "&&", ref i, translatestr, out currexpr);

                    me = Expression.OrElse(next, me);
                    if (translatestr)
                        strexpr = string.Format(StringResources.OrFmt, currexpr, strexpr);
                }
            }
            // Negation wraps the expression in Not; its text is put in braces first unless it
            // already starts and ends with brackets.
            if (this.Positive == false)
            {
                combinedExpr = Expression.Not(me);
                if (translatestr)
                {
                    if (strexpr.StartsWith("(") && strexpr.EndsWith(")"))
                        strexpr = string.Format(nop.Format, strexpr);
                    else
                        strexpr = string.Format(nop.Format, string.Format(braceop.Format, strexpr));
                }
            }
            else
            {
                combinedExpr = me;
                if (translatestr)
                {
                    if (IsGroup == true)
                        strexpr = string.Format(braceop.Format, strexpr);
                }
            }

            return combinedExpr;
        }

        /// <summary>
        /// Produces the first operand's expression; subclasses can change how First is translated.
        /// </summary>
        public virtual Expression ChainTrans(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            return _first.Output(d, p, translatestr, out strexpr);
        }

        /// <summary>
        /// Builds one run of And joins ending at slot i. Slot i's expression is combined leftward
        /// with AndAlso while each slot's operator equals op, and First is reached once the run
        /// passes slot 0. When i is -1, only First is left: it is returned and i is set to -2,
        /// which ends the caller's loop.
        /// </summary>
        private Expression reduceExpr(Expression d, Expression p, string op, ref int i, bool translatestr, out string strexpr)
        {
            if (i == -1)
            {
                i--;
                return ChainTrans(d, p, translatestr, out strexpr);
            }

            string next, curr;
            int count = 0;

            Expression next_exp, curr_exp = _followbys[i].Expr.Output(d, p, translatestr, out curr);
            strexpr = curr;

            for (int j = 0; j <= i; j++)
            {
                if (_followbys[i - j].BoolOperator.OP != op)
                    break;
                if (i - j - 1 >= 0)
                {
                    next_exp = _followbys[i - j - 1].Expr.Output(d, p, translatestr, out next);
                }
                else
                {
                    next_exp = ChainTrans(d, p, translatestr, out next);
                }

                curr_exp = Expression.AndAlso(next_exp, curr_exp);
                if (translatestr)
                    strexpr = string.Format(StringResources.AndFmt, next, strexpr);

                count++;
            }

            // Skips slot i and the count slots absorbed. i lands on the next unconsumed slot, on
            // -1 when only First is left, or on -2 when First joined this run.
            i -=  count + 1;

            return curr_exp;
        }


        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, null, true, out expr);
        }


        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);
        }

        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, entity, true, out expr);
        }

        /// <summary>
        /// Appends this node's SQL condition to sqlexpr and returns the translated text in expr.
        /// The condition is built in a fresh SqlQueryExpr and copied over at the end, so the
        /// grouping can be put in front of it.
        /// </summary>
        public void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (this._first == null)
            {
                expr = "";
                return;
            }

            if (this.Positive == false)
                IsGroup = true;

            if ((this._first is FilterExpr) && (this._first as FilterExpr).MemberAccess == false)
                (this._first as FilterExpr).IsGroup = true;
  
            string firstexpr;

            // Only the first operand sees the caller's current path; the path is cleared before
            // the joins are written.
            SqlQueryExpr newexpr = new SqlQueryExpr();
            newexpr.CurrentPath = sqlexpr.CurrentPath;
            newexpr.PathAppended = sqlexpr.PathAppended;
            SqlChainTrans(cntx, rspecs, newexpr, joins, entity, translatestr, out firstexpr);            

            newexpr.CurrentPath = "";
            newexpr.PathAppended = false;

            expr = translatestr ? firstexpr : "";
            // Joins are written left to right as Or or And, leaving precedence to SQL, where And
            // binds tighter than Or, as in Output.
            if (_followbys != null && _followbys.Count > 0)
            {
                for (int i = 0; i < _followbys.Count; i++)
                {
                    if (_followbys[i].BoolOperator.OP == "||")
                    {
                        newexpr.FilterExpr.Append(" Or ");
                        _followbys[i].Expr.ToSql(cntx, rspecs, newexpr, joins, entity, out firstexpr);
                        if (translatestr)
                            expr = string.Format(StringResources.OrFmt, expr, firstexpr);
                    }
                    else
                    {
                        newexpr.FilterExpr.Append(" And ");
                        _followbys[i].Expr.ToSql(cntx, rspecs, newexpr, joins, entity, out firstexpr);
                        if (translatestr)
                            expr = string.Format(StringResources.AndFmt, expr, firstexpr);
                    }
                }                              
                
            }

            // A negated or grouped node is wrapped as "Not ( ... )" or "( ... )" before being
            // appended.
            if (this.Positive == false || IsGroup == true)
            {
                newexpr.FilterExpr = newexpr.FilterExpr.Insert(0, (Positive == false ? "Not ( " : "( "));
                newexpr.FilterExpr.Append(" )");
                if (translatestr)
                {
                    if (expr.StartsWith("(") && expr.EndsWith(")"))
                        expr = string.Format(nop.Format, expr);
                    else
                        expr = string.Format(nop.Format, string.Format(braceop.Format, expr));
                }
            }

            sqlexpr.FilterExpr.Append("" + newexpr.FilterExpr);
        }

        /// <summary>
        /// Clears joins.CurrentRef before writing First's SQL; can be overridden like ChainTrans.
        /// </summary>
        public virtual void SqlChainTrans(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            joins.CurrentRef = null;
            _first.ToSql(cntx, rspecs, sqlexpr, joins, entity, out expr);
        }

    }

}
