/*
 * Represents a logical join operator ("&&" or "||") inside an expression parse tree, together with
 * the filter expression that follows it. MatchOps turns partial input into candidate operator
 * tokens. ParseExpr consumes an operator at a position, creates the following FilterExpr from the
 * parent, records the chosen operator and attaches a resetter to the token that undoes the join.
 * Output and ToSql pass straight through to that held expression. The parent is held weakly, and
 * setting it keeps the parent's Children list and the held expression's parent or context in step.
 * Parser stage, context id and match state pass from token to token through SetState and
 * UpdateState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange {
    public class JoinPredicate : IExpressionNode {
        /// <summary>
        /// StateID casts integers straight into this enum, so the -1 that ResetState stores matches
        /// neither member.
        /// </summary>
        public enum StageType : int { Op, Expr }
        public JoinPredicate.StageType State;
        private ExprMatchState _matchState;
        /// <summary>
        /// Held weakly so a child does not keep its parent alive; once the parent is collected,
        /// Parent_ reads null.
        /// </summary>
        private System.WeakReference _parent;
        /// <summary>
        /// Candidate operators, filled by the constructor; MatchOps and ParseExpr scan this list
        /// directly.
        /// </summary>
        private List<OperatorBase> _ops;
        private FilterExpr _expr;
        public TextToken CurrToken;

        public string Error { get; set; }
        public ExprMatchState MatchState {
            get { return _matchState; }
            // Only assignments through this property notify LexicContext; SetState and ResetState
            // write the field and skip the notification.
            set { _matchState = value; LexicContext.OnNodeMatch(this); }
        }
        private List<IExpressionNode> _children = new List<IExpressionNode>();
        private int _contextId = -1;
        /// <summary>
        /// Starts true; ResetState clears it.
        /// </summary>
        private bool _isCompleted = true;
        private ExpressionSetCallbackHandler _entercb;
        private ExpressionSetCallbackHandler _setcb;
        private ExpressionResetHandler _resetter;
        private bool _loadOptionsAsync;
        private bool _spaceTrigger;
        private bool _blockMode = true;

        /// <summary>
        /// Tokens this node stamped through SetToken; _members holds tokens that child nodes
        /// registered with this node acting as their parser.
        /// </summary>
        private List<TextToken> _entries = new List<TextToken>();
        private List<TextToken> _members = new List<TextToken>();

        public JoinPredicate() {
            _ops = new List<OperatorBase>();
            // List order matters: ParseExpr accepts the first operator found at the position.
            _ops.Add(OperatorBase.GetInstance("&&"));
            _ops.Add(OperatorBase.GetInstance("||"));
        }
        public IExpressionNode CreateNew() {
            return new JoinPredicate();
        }
        public IExpressionNode Parent_ {
            get { return _parent != null ? _parent.Target as IExpressionNode : null; }
            set {
                // Reference comparison, so re-assigning the same parent neither detaches it nor
                // adds this node twice to its Children.
                if ((object)Parent_ != (object)value) {
                    if (Parent_ != null) { Parent_.Children.Remove(this); }
                    if (value != null) {
                        _parent = new System.WeakReference(value);
                        if (!(value.Children.Contains(this))) { value.Children.Add(this); }
                    }
                    else { _parent = null; }
                }
                // Runs even when the parent is unchanged. A host expression takes the new parent
                // as its Parent_, any other takes it as its Context; a parent that is not a
                // FilterExpr passes null.
                if (_expr != null) {
                    if (_expr.IsHost) { _expr.Parent_ = value as FilterExpr; }
                    else { _expr.Context = value as FilterExpr; }
                }
            }
        }
        public List<IExpressionNode> Children {
            get { return _children; }
            set {
                _children = value;
                if (value != null) {
                    foreach (IExpressionNode child in value) {
                        // Each child's Parent_ setter adds the child to Children only if it is
                        // absent, so the assigned list gets no duplicates.
                        child.Parent_ = this;
                    }
                }
            }
        }
        public IExpressionNode CurrentChild { get; set; }
        public object ParserContext { get; set; }
        /// <summary>
        /// Pushes the id down to the held expression, its entries' ParserID and its first unit
        /// predicate's entries; this node's own entries are not touched here.
        /// </summary>
        public int ContextID {
            get { return _contextId; }
            set {
                _contextId = value;
                if (_expr != null) {
                    _expr.ContextID = value;
                    foreach (TextToken token in _expr.Entries) {
                        token.ParserID = value;
                    }
                    if (_expr.First != null) {
                        _expr.First.ContextID = value;
                        if (_expr.First is UnitPredicateBase) {
                            foreach (TextToken token in (_expr.First as UnitPredicateBase).Entries) {
                                token.ParserID = value;
                            }
                        }
                    }
                }
            }
        }
        public int StateID { get { return (int)this.State; } set { this.State = (JoinPredicate.StageType)value; } }
        public bool ValueNode { get { return false; } }
        public bool CanSubParse { get { return false; } }
        public bool IsCompleted { get { return _isCompleted; } set { _isCompleted = value; } }
        public OperatorBase BoolOperator { get; set; }
        public virtual List<OperatorBase> OperatorOptions { get { return _ops; } }
        public virtual FilterExpr Expr {
            get { return _expr; }
            set {
                // Acts only on a new reference: wires the expression to the current parent, copies
                // the context id, then raises a change notice up the parent chain.
                if ((object)_expr != (object)value) {
                    _expr = value;
                    if (_expr != null) {
                        if (_expr.IsHost) { _expr.Parent_ = Parent_ as FilterExpr; }
                        else { _expr.Context = Parent_ as FilterExpr; }
                        _expr.ContextID = _contextId;
                        if (_expr.First != null) { _expr.First.ContextID = _contextId; }
                    }
                    RaisePropertyChanged(this);
                }
            }
        }


        public virtual ExpressionSetCallbackHandler ExprEnterCallback { get { return _entercb; } set { _entercb = value; } }
        public ExpressionSetCallbackHandler ExprSetCallback { get { return _setcb; } set { _setcb = value; } }
        public ExpressionResetHandler Resetter { get { return _resetter; } set { _resetter = value; } }
        public bool LoadOptionsAsync { get { return _loadOptionsAsync; } set { _loadOptionsAsync = value; } }
        public bool SpaceTrigger { get { return _spaceTrigger; } set { _spaceTrigger = value; } }
        public virtual bool BlockMode { get { return _blockMode; } set { _blockMode = value; } }

        public EOFTextToken EOF { get; set; }

        /// <summary>
        /// Forwards the notice upward; it stops at a node with no parent, or once the weak parent
        /// has been collected.
        /// </summary>
        public void RaisePropertyChanged(IExpressionNode node) {
            if (Parent_ != null) { Parent_.RaisePropertyChanged(node); }
        }

        /// <summary>
        /// SetState restores the parser position stored on a token, and UpdateState writes the
        /// current one forward onto the next token so parsing can resume there.
        /// </summary>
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
        public void ResetState() {
            StateID = -1;
            _contextId = -1;
            _matchState = ExprMatchState.Undefined;
            CurrToken = null;
            IsCompleted = false;
        }
        /// <summary>
        /// Records the token in this node's entries and in the parser's members, stamps it with the
        /// parser's state and id, and marks it as no longer new. A toStateId of -1 leaves State
        /// unchanged; any other value moves it.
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
                State = (JoinPredicate.StageType)toStateId;
            }
            UpdateState(next);
        }

        /// <summary>
        /// Each read sorts the live list in place and returns it, not a copy.
        /// </summary>
        public List<TextToken> Entries { get { _entries.Sort(); return _entries; } }
        public List<TextToken> Members { get { _members.Sort(); return _members; } }

        /// <summary>
        /// After sorting, tk and every member after it are marked orphaned; a null tk marks all of
        /// them. Example: members [a, b, c] with tk = b gives b and c orphaned, then b is removed,
        /// leaving [a, c]. If tk is not in the list, nothing is marked.
        /// </summary>
        public void RemoveMember(TextToken tk) {
            bool orphan = tk == null;
            _members.Sort();
            foreach (TextToken tokobj in _members) {
                if (!orphan && (object)tokobj == (object)tk) { orphan = true; }
                if (orphan) { tokobj.Orphaned = true; }
            }
            _members.Remove(tk);
            if (_expr != null) {
                // Passing null makes the held expression orphan all of its members.
                _expr.RemoveMember(null); //because orphan procedure will be excuted in upper RemoveMember(TextToken tk)
            }
        }

        /// <summary>
        /// A join node never reports itself as the exit of another node.
        /// </summary>
        public bool IsExitOf(IExpressionNode InNode) {
            return false;
        }

        public bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints) {
            Error = "";
            Hints = "";
            // While deleting an empty token, no operators are offered, yet the call reports
            // success.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty) {
                Hits = null;
                this.MatchState = ExprMatchState.NotMatchStop;
                return true;
            }

            string tkstream;
            // Once LexicContext reports the input ended, the text it returns is matched instead of
            // the raw string.
            bool ended = LexicContext.IsInputEnded(TokenStr, out tkstream);
            string tkstr = ended ? tkstream : TokenStr;
            // A deferred query: Count() and the foreach below each run IsAMatch again.
            var cndms = from s in _ops where s.IsAMatch(tkstr, ended) select s;

            // No operator fits the text, so matching stops here.
            if (cndms.Count() == 0) { Hits = null; this.MatchState = ExprMatchState.NotMatchStop; return false; } ;

            Hits = new List<TextToken>();
            if (_expr == null) {
                // Parent_ must be non-null here; the follow-on expression is made lazily on the
                // first successful match.
                Expr = (Parent_.CreateNew()) as FilterExpr;
            }
            // One LogicOp token per candidate operator, all at the same position and tied to the
            // held expression.
            foreach (OperatorBase itemobj in cndms) {
                TextToken newtoken = LexicContext.SeedToken.CreateNew();
                newtoken.Token_ = itemobj.OP;
                newtoken.TokenType = TextToken.Kind.LogicOp;
                newtoken.Alias = itemobj.Alias;
                newtoken.Pos = pos;
                newtoken.ExprNode = _expr;
                Hits.Add(newtoken);
            }
            // Two candidates leave the choice open (Incomplete). A single candidate counts as
            // Matched, except while deleting, when it stays Incomplete.
            if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting)) {
                this.MatchState = ExprMatchState.Incomplete;
            } 
            else {
                this.MatchState = ExprMatchState.Matched;
            }

            return true;
        }

        /// <summary>
        /// Tries the operators in list order and takes the first that starts at pos. offset becomes
        /// the operator length, for example 2 for "&amp;&amp;", plus whatever SkipSpace adds. On no
        /// match, failPos is pos and the result is false.
        /// </summary>
        public bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos) {
            Error = "";
            Tokens = null;
            failPos = -1;
            offset = 0;
            ExpressionResetHandler resetter = null;
            foreach (OperatorBase itemobj in _ops) {
                if (LexicContext.StartAt(itemobj.OP, pos, InStr)) {
                    TextToken newtoken = LexicContext.SeedToken.CreateNew();
                    newtoken.Token_ = itemobj.OP;
                    newtoken.Pos = pos;

                    if (_expr == null) {
                        // Unlike MatchOps, this requires the parent to be a FilterExpr and calls
                        // its CreateNew(false).
                        Expr = (Parent_ as FilterExpr).CreateNew(false);
                    }
                    TextToken hitobj = newtoken;
                    // The method returns right after the first hit, so exactly one resetter is
                    // built per successful call.
                    if (resetter == null) {
                        // Undoes the join: clears the operator, orphans members from t onward,
                        // drops this node's slot from the root's Followbys at index ContextID, and
                        // renumbers the followers after it. Example: ContextID 2 in five Followbys
                        // removes index 2, and the old entries 3 and 4, now at 2 and 3, each shift
                        // by -1. This relies on ContextID equalling this node's index in
                        // Followbys.
                        resetter = delegate(TextToken t) {
                            BoolOperator = null;
                            RemoveMember(t);

                            FilterExpr root = Parent_ as FilterExpr;
                            root.Followbys.RemoveAt(this.ContextID);
                            for (int i = this.ContextID; i < root.Followbys.Count; i++) {
                                root.Followbys[i].ShiftPosition(-1);
                            }
                            _expr.Entries.Remove(t);
                        };
                    }
                    hitobj.Attach(resetter);

                    Tokens = new List<TextToken>();
                    Tokens.Add(newtoken);
                    offset = offset + newtoken.Token_.Length;
                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                    BoolOperator = itemobj;
                    // Stamps the operator token with the parent as parser and state 0 (Op), and
                    // carries that state onto NextToken.
                    _expr.SetToken(newtoken, this.Parent_, 0, NextToken);
                    this.MatchState = ExprMatchState.SuccessMatch;
                    return true;
                }
            }
            this.MatchState = ExprMatchState.NotMatchStop;
            failPos = pos;
            return false;
        }

        /// <summary>
        /// Re-parsing uses the same logic as the first parse.
        /// </summary>
        public virtual bool ReParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos) {
            return ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
        }

        /// <summary>
        /// These overloads fill in defaults (p null, translatestr true) and hand the work to the
        /// held expression.
        /// </summary>
        public virtual Expression Output(Expression d, out string strexpr) {
            return _expr.Output(d, null, true, out strexpr);
        }
        public virtual Expression Output(Expression d, bool translatestr, out string strexpr) {
            return _expr.Output(d, null, translatestr, out strexpr);
        }
        public virtual Expression Output(Expression d, Expression p, out string strexpr) {
            return _expr.Output(d, p, true, out strexpr);
        }
        public virtual Expression Output(Expression d, Expression p, bool translatestr, out string strexpr) {
            return _expr.Output(d, p, translatestr, out strexpr);
        }


        /// <summary>
        /// Used by the resetter to renumber the followers that come after a removed join.
        /// </summary>
        public void ShiftPosition(int delta) {
            this.ContextID += delta;
            if (this.Entries != null) {
                foreach (TextToken t in this.Entries) {
                    t.ParserID += delta;
                }
            }
            if (_expr != null) {
                _expr.ContextID += delta;
                if (_expr.Entries != null) {
                    foreach (TextToken t in _expr.Entries) {
                        t.ParserID += delta;
                    }
                }
                if (_expr.First != null) {
                    UnitPredicateBase up;
                    if (_expr.First is UnitPredicateBase) {
                        up = _expr.First as UnitPredicateBase;
                        up.ContextID += delta;
                        if (up.Entries != null) {
                            foreach (TextToken t in up.Entries) {
                                t.ParserID += delta;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same defaulting as Output: entity null and translatestr true, with the SQL built by the
        /// held expression.
        /// </summary>
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr) {
            _expr.ToSql(cntx, rspecs, sqlexpr, joins, null, true, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr) {
            _expr.ToSql(cntx, rspecs, sqlexpr, joins, null, translatestr, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr) {
            _expr.ToSql(cntx, rspecs, sqlexpr, joins, entity, true, out expr);
        }
        public virtual void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr) {
            _expr.ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }




    /// <summary>
    /// A terminal join: it reports no operator options, its Expr always reads null and ignores
    /// assignments, and it produces no output.
    /// </summary>
    public class EndJoinPredicate : JoinPredicate {
        private List<OperatorBase> _ops_ = new List<OperatorBase>();
        public EndJoinPredicate() {}
        /// <summary>
        /// Reports its own list, which is always empty; it does not replace the base list that the
        /// parsing methods scan.
        /// </summary>
        public override List<OperatorBase> OperatorOptions { get { return _ops_; } }
        public override FilterExpr Expr { get { return null; } set { } }
        /// <summary>
        /// Every Output overload returns null with an empty text form.
        /// </summary>
        public override System.Linq.Expressions.Expression Output(System.Linq.Expressions.Expression d, out string strexpr) {
            strexpr = "";
            return null;
        }
        public override System.Linq.Expressions.Expression Output(System.Linq.Expressions.Expression d, bool translatestr, out string strexpr) {
            strexpr = "";
            return null;
        }
        public override System.Linq.Expressions.Expression Output(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p, out string strexpr) {
            strexpr = "";
            return null;
        }
        public override System.Linq.Expressions.Expression Output(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p, bool translatestr, out string strexpr) {
            strexpr = "";
            return null;
        }
        /// <summary>
        /// Every ToSql overload yields an empty SQL fragment.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, out string expr) {
            expr = "";
        }
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, bool translatestr, out string expr) {
            expr = "";
        }
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, out string expr) {
            expr = "";
        }
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr) {
            expr = "";
        }
    }

}
