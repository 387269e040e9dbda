/*
 * Provides an abstract base for nodes in a tree of text parsers that match words at positions in
 * an input string, record the resulting tokens, and later emit LINQ expressions or SQL. A node
 * links to its parent through a weak reference and to its children through a list, and assigning
 * Parent_ keeps both sides in step. ParseEdge and ParseWord match a fixed word through
 * LexicContext, build one token, attach a resetter that undoes its registration, and pass it to a
 * caller-supplied setter such as SetToken. SetToken and UpdateState stamp parser state onto tokens
 * so that SetState can later restore it. Subclasses supply CreateNew, MatchOps, ParseExpr, Output
 * and ToSql.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Holds a single AsyncCallback field and no other state.
    /// </summary>
    public class OptionLoadingState
    {
        public AsyncCallback callback;
    }
    /// <summary>
    /// we have an expression with boolean output, we return a list of text tokens
    /// when not enough tokens are found, result is false
    /// </summary>
    public abstract class DataParserBase : IExpressionNode
    {
        #region children
        private List<IExpressionNode> _children = new List<IExpressionNode>();
        /// <summary>
        /// Held weakly so a child does not keep its parent alive; once the parent is collected,
        /// Parent_ reads as null.
        /// </summary>
        WeakReference _parent;
        public virtual IExpressionNode Parent_ { get { if (_parent != null) return _parent.Target as IExpressionNode; else return null; }
            // Does nothing when the value is unchanged; otherwise detaches from the old parent's
            // Children, then attaches to the new one, adding itself only if absent so no
            // duplicates appear; null just clears the link.
            set {
                if (Parent_ != value)
                {
                    if (Parent_ != null)
                        Parent_.Children.Remove(this);
                    if(value!=null)
                    {
                        _parent = new WeakReference(value);
                        if (!value.Children.Contains(this)) value.Children.Add(this);
                    }
                    else
                        _parent = null;
                }
            } }
        public List<IExpressionNode> Children { get { return _children; }
            // Replaces the list without detaching the old children, then reparents each new child;
            // the Parent_ setter's Contains check stops children already in the new list from
            // being added twice.
            set
            {
                _children = value;
                if (value != null) foreach (var child in value) child.Parent_ = this;
            }
        }
        public virtual IExpressionNode CurrentChild { get; set; }
        public virtual object ParserContext{ get; set;}
        #endregion
        #region parser state
        public Type EntityType;
        //  we need to backup all mutables that has changed
        protected List<TextToken> _entries = new List<TextToken>();
        /// <summary>
        /// Sorts the backing list in place on every read and returns it live, so callers see
        /// TextToken's ordering and any change they make alters the node's state.
        /// </summary>
        public List<TextToken> Entries { get {
                _entries.Sort();
                return _entries; } }
        protected List<TextToken> _members = new List<TextToken>();
        public List<TextToken> Members
        {
            get
            {
                _members.Sort();
                return _members;
            }
        }
        /// <summary>
        /// -1 means no context; ResetState and the default both use it.
        /// </summary>
        private int _contextId = -1;
        public int ContextID { get { return _contextId; } set { _contextId = value; } }
        string _err = string.Empty;
        #endregion
        #region layout
        public string DataProperty;
        public string ValueExpr;
        //if we exit with a token, it could be that we could reuse this node by setting different parameters
        public virtual string BeginToken { get; set; }
        public virtual string EndToken { get; set; }
        //what kind of parser we are in, mostly we have init it beforehands, we use the set/get wisely to recover the parser
        public virtual int StateID { get; set; }
        public virtual bool CanSubParse { get { return true; } }
        public virtual bool ValueNode { get { return false; } }
        int _exitState = -1;
        public virtual int ExitState { get { return _exitState; } set { _exitState = value; } }
        IExpressionNode _exitNode;
        /// <summary>
        /// Falls back to the node itself when no exit node was assigned.
        /// </summary>
        public virtual IExpressionNode ExitNode { get { if(_exitNode == null) return this; return _exitNode; } set { _exitNode = value; } }
        protected bool _isCompleted;
        public virtual bool IsCompleted { get { return _isCompleted; } set { _isCompleted = value; } }
        ExprMatchState _matchState = ExprMatchState.Undefined;
        /// <summary>
        /// Every assignment through this property calls LexicContext.OnNodeMatch; SetState and
        /// ResetState write _matchState directly, so restoring state sends no notification.
        /// </summary>
        public ExprMatchState MatchState { get { return _matchState; } set { _matchState = value; LexicContext.OnNodeMatch(this); } }
        public string Error { get { return _err; } set { _err = value; } }
        public virtual ExpressionSetCallbackHandler ExprEnterCallback { get { return _entercb; } set { _entercb = value; } }
        public virtual ExpressionSetCallbackHandler ExprSetCallback { get { return _setcb; } set { _setcb = value; } }
        public virtual ExpressionResetHandler Resetter { get { return _resetter; } set { _resetter = value; } }
        private ExpressionSetCallbackHandler _entercb, _setcb;
        private ExpressionResetHandler _resetter;
        bool _loadOptionsAsync;
        /// <summary>
        /// This getter, SpaceTrigger and BlockMode return CurrentChild's value whenever a child is
        /// current, so the innermost active node decides; the setters only store this node's own
        /// value.
        /// </summary>
        public virtual bool LoadOptionsAsync { get { if (CurrentChild != null) return CurrentChild.LoadOptionsAsync; return _loadOptionsAsync; } set { _loadOptionsAsync = value; } }
        bool _spaceTrigger = false;
        public virtual bool SpaceTrigger { get { if (CurrentChild != null) return CurrentChild.SpaceTrigger; return _spaceTrigger; } set { _spaceTrigger = value; } }
        bool _blockMode = true;
        public virtual bool BlockMode { get { if (CurrentChild != null) return CurrentChild.BlockMode; return _blockMode; } set { _blockMode = value; } }
        public virtual EOFTextToken EOF { get; set; }
        #endregion
        #region factory
        public abstract IExpressionNode CreateNew();
        /// <summary>
        /// Copies this node's layout settings and callbacks onto a freshly created node. It reads
        /// the backing fields rather than the delegating getters, so a current child's settings are
        /// not carried over; Resetter, children, tokens and parser state are not copied.
        /// </summary>
        protected virtual void LoadParameters(DataParserBase target)
        {
            target.EOF = this.EOF;
            target.ExitState = this.ExitState;
            target.ExitNode = this.ExitNode;
            target.SpaceTrigger = this._spaceTrigger;
            target.LoadOptionsAsync = this._loadOptionsAsync;
            target.BlockMode = this._blockMode;
            target.BeginToken = this.BeginToken;
            target.EndToken = this.EndToken;

            target.ParserContext = this.ParserContext;
            target.ExprEnterCallback = this.ExprEnterCallback;
            target.ExprSetCallback = this.ExprSetCallback;
        }
        #endregion
        #region lambda exprs
        /// <summary>
        /// Registers the token once in this node's entries and once in the parser's members, stamps
        /// it with the parser's state and context ID as the point to backtrack to, then moves this
        /// node to toStateId and forwards the resulting state to next.
        /// </summary>
        public virtual void SetToken(TextToken token,
            IExpressionNode parser,
            int toStateId,
            TextToken next)
        {
            if (!_entries.Contains(token)) _entries.Add(token);
            if (!parser.Members.Contains(token)) parser.Members.Add(token);

            token.ExprNode = this;
            token.ParserState = parser.StateID; // we need to assign backtrack state to node here
            token.ParserID = parser.ContextID;
            token.CurrContextID = StateID;
            token.CurrState = ContextID;
            token.IsNew = false;

            // A negative toStateId keeps the current state; for example, toStateId 3 sets StateID
            // to 3 before next is stamped.
            if (toStateId > -1) StateID = toStateId;
            UpdateState(next);
        }

        /// <summary>
        /// Reverses UpdateState: it reads back the state, context ID and match state that were
        /// stamped onto a token.
        /// </summary>
        public virtual void SetState(TextToken token)
        {
            //parser no change
            StateID = token.ParserState;
            _contextId = token.ParserID;
            _matchState = token.ParserMatchState;
        }
        /// <summary>
        /// Set the next token's parser state and ID, we also enforce the current state.
        /// </summary>
        public virtual void UpdateState(TextToken next)
        {
            // With no following token there is nothing to stamp, and the node's own state is left
            // as it is.
            if (next != null)
            {
                next.ParserState = StateID;
                next.ParserID = _contextId;
                next.ParserMatchState = _matchState;
            }
        }
        //any invalid value
        public virtual void ResetState()
        {
            StateID = -1;
            _contextId = -1;
            _matchState = ExprMatchState.Undefined;
            IsCompleted = false;
        }
        #endregion
        #region lifecycle
        /// <summary>
        /// Marks the given token and every member after it in sorted order as Orphaned, then
        /// removes only the given token. For members [a, b, c] and tk = b, b and c are orphaned and
        /// b is removed; a null tk orphans all members.
        /// </summary>
        public virtual void RemoveMember(TextToken tk)
        {
            bool recurive = tk == null;
            _members.Sort();
            foreach(var mem in _members)
            {
                if (!recurive && tk == mem) recurive = true;
                if(recurive) mem.Orphaned = true;
            }
            _members.Remove(tk);
        }
        #endregion
        #region tree
        public bool IsExitOf(IExpressionNode InNode)
        {
            // True when the given node is this node's parent; after the parent has been collected
            // this also holds for a null argument.
            return InNode == this.Parent_;
        }
        #endregion
        #region state matching
        //TO OVERRIDE
        public virtual bool MatchEdge(bool Head, int pos, string TokenStr,
                        out List<TextToken> Hits,
                        out string Hints)
        {
            // A tail edge with no EndToken counts as a match with no hits and the NullOption
            // state.
            if (!Head && this.EndToken == null)
            {
                Error = Hints = string.Empty;
                Hits = null;
                this.MatchState = ExprMatchState.NullOption;
                return true;
            }
            return MatchWord(Head ? this.BeginToken : this.EndToken, pos, TokenStr, out Hits, out Hints);
        }
        //TO OVERRIDE
        public abstract bool MatchOps(int pos, string TokenStr,
                        out List<TextToken> Hits,
                        out string Hints);
        //a simple StartsWith matcher using lexiccontext
        public virtual bool MatchWord(string WordStr, int pos, string TokenStr,
                        out List<TextToken> Hits,
                        out string Hints)
        {
            Error = Hints = string.Empty;
            Hits = null;
            // Prefix completion check: with WordStr "AND" and TokenStr "AN" it yields one hit
            // token "AND" at pos, and an empty TokenStr matches any word. WordStr must not be
            // null, so the BeginToken or EndToken that MatchEdge passes must be set.
            if (WordStr.StartsWith(TokenStr))
            {
                Hits = new List<TextToken>();
                var tk = LexicContext.SeedToken.CreateNew();
                tk.Token_ = WordStr;
                tk.Pos = pos;
                tk.TokenType = TextToken.Kind.Value;
                Hits.Add(tk);
                // While text is being deleted, a prefix match is reported as Incomplete instead of
                // Matched.
                if (TextToken.EditMode == TextToken.EditModeType.Deleting)
                    MatchState = ExprMatchState.Incomplete;
                else
                    MatchState = ExprMatchState.Matched;
                return true;
            }

            Hits = null;
            MatchState = ExprMatchState.NotMatchStop;
            return false;
        }
        #endregion
        #region text input
        public virtual bool ReParseExpr(int pos, string InStr, TextToken NextToken,
                        out int offset,
                        out List<TextToken> Tokens,
                        out int failPos)
        {
            // Reparsing defaults to a fresh parse; subclasses can override it to reuse earlier
            // state.
            return ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
        }
        public abstract bool ParseExpr(int pos, string InStr, TextToken NextToken,
                        out int offset,
                        out List<TextToken> Tokens,
                        out int failPos);
            
        /// <summary>
        /// Parses BeginToken for a head edge or EndToken for a tail edge. On success a head edge
        /// fires the enter callback and a tail edge marks the node completed and fires the set
        /// callback, both with the produced tokens; on failure no callback runs.
        /// </summary>
        public virtual bool ParseEdge(bool Head, int pos, string InStr, TextToken NextToken,
            out int offset, out List<TextToken> Tokens, out int failPos, Action<TextToken, TextToken> TokenSetter)
        {
            var bRet = ParseWord(Head ? this.BeginToken : this.EndToken, pos, InStr, NextToken
                , out offset, out Tokens, out failPos, TokenSetter);

            if (bRet)
            {
                //look for edge callback
                if(Head)
                {
                    if (ExprEnterCallback != null) ExprEnterCallback(this.BeginToken, false, Tokens);
                } else
                {
                    IsCompleted = true;
                    if (ExprSetCallback != null) ExprSetCallback(this.EndToken, false, Tokens);
                }
            }
            return bRet;
        }
        //TO OVERRIDE
        public virtual bool ParseWord(string WordStr, int pos, string InStr, TextToken NextToken,
                    out int offset, out List<TextToken> Tokens, out int failPos, Action<TextToken, TextToken> TokenSetter)
        {
            TextToken tk;

            Error = string.Empty;
            offset = 0;
            failPos = -1; Tokens = null;
            // On a match, offset starts at the word length and SkipSpace may extend it and append
            // to Tokens; failPos stays -1 on success.
            if(LexicContext.StartAt(WordStr, pos, InStr))
            {
                Tokens = new List<TextToken>();

                tk = LexicContext.SeedToken.CreateNew();
                tk.Pos = pos;
                tk.Token_ = WordStr;
                tk.TokenType = TextToken.Kind.Value;
                tk.LeftSkip = true;

                // Undoes this token's registration: removes it from the entries and the members,
                // orphaning the members after it, then chains any Resetter assigned to this node.
                ExpressionResetHandler resetter = (t) => { Entries.Remove(t); RemoveMember(t);  if(Resetter != null) Resetter(t); };
                tk.Attach(resetter);
                Tokens.Add(tk);

                offset += WordStr.Length;
                LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);

                // Called only after the offset is final; the setter receives the new token
                // together with NextToken, for example SetToken wrapped to stamp state onto it.
                TokenSetter(tk, NextToken);

                MatchState = ExprMatchState.SuccessMatch;
                return true;
            }

            MatchState = ExprMatchState.NotMatchStop;
            // On failure the reported position is where the word was expected; offset stays 0 and
            // Tokens stays null.
            failPos = pos;
            return false;
        }
        #endregion
        #region expr output
        /// <summary>
        /// @param translatestr : if matched value is str type, translatestr means output as a string 
        ///     we might prevent the translation of the string if we are certain that the expression is indeed a string. 
        /// </summary>
        public virtual Expression Output(Expression d, out string strexpr)
        {
            // The Output overloads default p to null and translatestr to true, and all of them end
            // in the abstract four-argument form.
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
        public abstract Expression Output(Expression d, Expression p, bool translatestr, out string expr);
        /// <summary>
        /// The ToSql overloads likewise default entity to null and translatestr to true before
        /// calling the abstract form.
        /// </summary>
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, null, true, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr)
        {
            ToSql(cntx, rspecs, sqlexpr, joins, entity, true, out expr);
        }
        public abstract void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr);

        #endregion

        /// <summary>
        /// Has an empty body in this class; being virtual, it can be overridden.
        /// </summary>
        public virtual void RaisePropertyChanged(IExpressionNode node)
        {
            
        }
    }
}
