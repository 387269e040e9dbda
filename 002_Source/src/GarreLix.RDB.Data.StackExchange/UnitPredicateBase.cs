/*
 * Provides the shared state and plumbing for a predicate node over one entity member in the
 * expression tree built from edited text. A node keeps a weak link to its parent and a strong list
 * of children, and the Parent_ and Children setters keep the two in step. Parse state moves
 * between node and tokens: SetState loads it from a token, SetToken binds a token to this node and
 * writes state forward, and UpdateState copies it to the next token. Subclasses supply parsing,
 * operator matching and output, while the extra Output and ToSql overloads only fill in defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange {
    public abstract class UnitPredicateBase : IExpressionNode {
        public Type EntityType;
        public Type MemberType;

        private ExprMatchState _matchState;
        private System.WeakReference _parent;
        private IExpressionNode _exitNode;
        private TextToken.Kind _state = TextToken.Kind.Op;
        private TextToken.Kind _initState = TextToken.Kind.Op;
        private List<IExpressionNode> _children = new List<IExpressionNode>();
        private int _contextId = -1;
        protected bool _isCompleted = true;
        private int _exitState = -1;
        private string _error = "";
        private ExpressionSetCallbackHandler _entercb;
        private ExpressionSetCallbackHandler _setcb;
        private ExpressionResetHandler _resetter;
        private bool _loadOptionsAsync;
        private bool _spaceTrigger;
        private bool _blockMode = true;

        public TextToken CurrToken;
        /// <summary>
        /// Static, so one flag is shared by every node.
        /// </summary>
        public static bool EndOfStream = false;
        public bool Wrapped;

        protected OperatorBase[] NullOps = new OperatorBase[] { OperatorBase.GetInstance("is null"), OperatorBase.GetInstance("is not null") };
        protected string[] NoSepOpPrefix = new string[] { "!", "is" };

        private List<TextToken> _entries = new List<TextToken>();
        protected List<TextToken> _members = new List<TextToken>();

        public abstract void SetValue(object val);
        public abstract UnitPredicateBase Clone();

        public abstract string SetPath_ { get; set; }
        public abstract string SetName_ { get; set; }
        public abstract string PropertyName_ { get; set; }
        public abstract bool NullableVal { get; set; }
        public abstract bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints);
        public abstract bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos);
        public abstract Expression Output(Expression d, Expression p, bool translatestr, out string strexpr);
        public abstract IExpressionNode CreateNew();
        public abstract List<OperatorBase> Operators { get; set; }
        public abstract void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr);

        public virtual TextToken.Kind State { get { return _state; } set { _state = value; } }
        public virtual TextToken.Kind InitState { get { return _initState; } set { _initState = value; } }
        public bool ValueNode { get { return State == TextToken.Kind.Value; } }
        public ExprMatchState MatchState {
            get { return _matchState; }
            // Only this setter calls LexicContext.OnNodeMatch; SetState and ResetState write the
            // field directly and raise nothing.
            set { _matchState = value; LexicContext.OnNodeMatch(this); }
        }
        /// <summary>
        /// Reads null once the weakly held parent is collected. A new parent removes this node from
        /// the old parent's Children and adds it to the new one's unless already there; null only
        /// unlinks; the same parent changes nothing.
        /// </summary>
        public virtual IExpressionNode Parent_ {
            get { return _parent != null ? _parent.Target as IExpressionNode : null; }
            set {
                if ((object)Parent_ != (object)value) {
                    if (Parent_ != null) { Parent_.Children.Remove(this); }
                    if (value != null) {
                        _parent = new System.WeakReference(value);
                        if (!(value.Children.Contains(this))) { value.Children.Add(this); }
                    }
                    else { _parent = null; }
                }
            }
        }
        public List<IExpressionNode> Children {
            get { return _children; }
            // The list is stored before the children are adopted, so each child's Parent_ setter
            // finds itself present and adds no duplicate, though it still leaves any earlier
            // parent.
            set {
                _children = value;
                if (value != null) {
                    foreach (IExpressionNode child in value) {
                        child.Parent_ = this;
                    }
                }
            }
        }
        public IExpressionNode CurrentChild { get; set; }
        public virtual object ParserContext { get; set; }
        public int ContextID { get { return _contextId; } set { _contextId = value; } }
        public int StateID { get { return (int)this.State; } set { this.State = (TextToken.Kind)value; } }
        public bool CanSubParse { get { return false; } }

        public virtual bool IsCompleted { get { return _isCompleted; } set { _isCompleted = value; } }
        public virtual int ExitState { get { return _exitState; } set { _exitState = value; } }
        /// <summary>
        /// Falls back to this node when no exit node is set.
        /// </summary>
        public virtual IExpressionNode ExitNode { get { return _exitNode == null ? this : _exitNode; } set { _exitNode = value; } }
        public string Error { get { return _error; } set { _error = value; } }
        public virtual ExpressionSetCallbackHandler ExprEnterCallback { get { return _entercb; } set { _entercb = value; } }
        public virtual ExpressionSetCallbackHandler ExprSetCallback { get { return _setcb; } set { _setcb = value; } }
        public virtual ExpressionResetHandler Resetter { get { return _resetter; } set { _resetter = value; } }
        public virtual bool LoadOptionsAsync { get { return _loadOptionsAsync; } set { _loadOptionsAsync = value; } }
        public virtual bool SpaceTrigger { get { return _spaceTrigger; } set { _spaceTrigger = value; } }
        public virtual bool BlockMode { get { return _blockMode; } set { _blockMode = value; } }
        public virtual EOFTextToken EOF { get; set; }
        public OperatorBase CompareOp { get; set; }


        /// <summary>
        /// Passes the changed node up to the parent; a node without a parent does nothing with it.
        /// </summary>
        public void RaisePropertyChanged(IExpressionNode node) {
            if (Parent_ != null) { Parent_.RaisePropertyChanged(node); }
        }

        public void SetState(TextToken token) {
            StateID = token.ParserState;
            _contextId = token.ParserID;
            _matchState = token.ParserMatchState;
            CurrToken = token;
        }
        public void UpdateState(TextToken next) {
            if (next != null) {
                next.ParserState = StateID;
                next.ParserID = _contextId;
                next.ParserMatchState = _matchState;
            }
        }
        /// <summary>
        /// Returns to Op rather than InitState, clears context and current token, and marks the
        /// node incomplete.
        /// </summary>
        public virtual void ResetState() {
            State = TextToken.Kind.Op;
            _contextId = -1;
            _matchState = ExprMatchState.Undefined;
            CurrToken = null;
            IsCompleted = false;
        }
        /// <summary>
        /// Adds the token once to this node's entries and to parser's members, gives it parser's
        /// state and context, and marks it not new. A toStateId of -1 or less keeps State;
        /// otherwise State changes before UpdateState runs, so next inherits it. Example: toStateId
        /// 6 sets State to Value, then writes 6 into next.
        /// </summary>
        public void SetToken(TextToken token, IExpressionNode parser, int toStateId, TextToken next) {
            if (!_entries.Contains(token)) { _entries.Add(token); }
            if (!(parser.Members.Contains(token))) { parser.Members.Add(token); }
            token.ExprNode = this;
            token.ParserState = parser.StateID;
            token.ParserID = parser.ContextID;
            token.CurrContextID = StateID;
            token.CurrState = ContextID;
            token.IsNew = false;
            if (toStateId > -1) {
                State = (TextToken.Kind)toStateId;
            }
            UpdateState(next);
        }

        /// <summary>
        /// Both getters sort in place by Pos on every read, so callers see text order at the cost
        /// of a sort each time.
        /// </summary>
        public List<TextToken> Entries { get { _entries.Sort(); return _entries; } }
        public List<TextToken> Members { get { _members.Sort(); return _members; } }

        /// <summary>
        /// Marks tk and every member after it in Pos order as orphaned, then removes tk alone; a
        /// null tk orphans all members, and a tk not in the list marks none. Example: members at 0,
        /// 4 and 9 with tk at 4 mark 4 and 9, leaving 0 and 9.
        /// </summary>
        public void RemoveMember(TextToken tk) {
            bool orphan = tk == null;
            _members.Sort();
            foreach (TextToken tokobj in _members) {
                if (!orphan && (object)tokobj == (object)tk) { orphan = true; }
                if (orphan) { tokobj.Orphaned = true; }
            }
            _members.Remove(tk);
        }

        /// <summary>
        /// Parses afresh unless a subclass overrides it.
        /// </summary>
        public virtual bool ReParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos) {
            return ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
        }

        public bool IsExitOf(IExpressionNode InNode) {
            return false;
        }

        protected virtual bool IsValueEnded(int pos, string value, out int ibreak, out string separator) {
            return LexicContext.IsValueEnded(pos, value, out ibreak, out separator);
        }

        /// <summary>
        /// These fill in defaults: no second expression and translated strings unless told
        /// otherwise.
        /// </summary>
        public virtual Expression Output(Expression d, out string strexpr) {
            return Output(d, null, true, out strexpr);
        }
        public virtual Expression Output(Expression d, bool translatestr, out string strexpr) {
            return Output(d, null, translatestr, out strexpr);
        }
        public virtual Expression Output(Expression d, Expression p, out string strexpr) {
            return Output(d, p, true, out strexpr);
        }

        /// <summary>
        /// Forward with no entity, and with translated strings unless told otherwise.
        /// </summary>
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr) {
            ToSql(cntx, rspecs, sqlexpr, joins, null, true, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr) {
            ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr) {
            ToSql(cntx, rspecs, sqlexpr, joins, entity, true, out expr);
        }
    }
}
