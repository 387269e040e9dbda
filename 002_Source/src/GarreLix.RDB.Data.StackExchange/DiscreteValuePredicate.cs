/*
 * Implements a predicate on one property whose value is picked from a fixed list of options. Most
 * lexer state, operators and query output are forwarded to a wrapped inner predicate held in
 * ValueFilter. Parsing moves from the Op state, where a comparison operator is read, to the Value
 * state. In the Value state the input is a listed option, a dotted member path, or, when the
 * predicate is not fixed, whatever ValueFilter accepts. MatchOps offers completion candidates for
 * the current state. ParseExpr consumes input, builds tokens with undo callbacks and hands control
 * back through SetToken. Output and ToSql push the parsed value into ValueFilter before delegating
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    public class DiscreteValuePredicate<TValue> : UnitPredicateBase
    {
        /// <summary>
        /// When true, only entries of ValueOptions are accepted, and unmatched input fails instead
        /// of being passed on to ValueFilter.
        /// </summary>
        private bool _isFixed = false;

        private TValue _value;
        /// <summary>
        /// Records whether Value was assigned, since default(TValue) cannot tell "unset" apart from
        /// a real zero or null. Output uses it to prefer Value over ValueExpr.
        /// </summary>
        private bool IsValueSet = false;

        private UnitPredicateBase _valueFilter = null;

        /// <summary>
        /// Raw text of a member path accepted as the value. It is used by Output and ToSql only
        /// when no literal Value has been set.
        /// </summary>
        public string ValueExpr;
        public ValueParser ValParser;
        /// <summary>
        /// Built lazily from PropertyName_ the first time a Value parse finds no listed option. It
        /// is not rebuilt if PropertyName_ changes later.
        /// </summary>
        private Regex reg_memb;

        /// <summary>
        /// These overrides read and write ValueFilter directly, so ValueFilter must be assigned
        /// before any of them is touched, or a NullReferenceException is thrown.
        /// </summary>
        public override TextToken.Kind State { get { return ValueFilter.State; } set { ValueFilter.State = value; } }
        public override TextToken.Kind InitState { get { return ValueFilter.InitState; } set { ValueFilter.InitState = value; } }
        public override ExpressionSetCallbackHandler ExprEnterCallback { get { return ValueFilter.ExprEnterCallback; } set { ValueFilter.ExprEnterCallback = value; } }
        public override ExpressionSetCallbackHandler ExprSetCallback { get { return ValueFilter.ExprSetCallback; } set { ValueFilter.ExprSetCallback = value; } }
        public override ExpressionResetHandler Resetter { get { return ValueFilter.Resetter; } set { ValueFilter.Resetter = value; } }

        public override bool LoadOptionsAsync { get { return ValueFilter.LoadOptionsAsync; } set { ValueFilter.LoadOptionsAsync = value; } }

        public override bool SpaceTrigger { get { return ValueFilter.SpaceTrigger; } set { ValueFilter.SpaceTrigger = value; } }
        public override EOFTextToken EOF { get { return ValueFilter.EOF; } set { ValueFilter.EOF = value; } }
        public override int ExitState { get { return ValueFilter.ExitState; } set { ValueFilter.ExitState = value; } }
        public override IExpressionNode ExitNode { get { return ValueFilter.ExitNode; } set { ValueFilter.ExitNode = value; } }

        public bool IsFixed { get { return _isFixed; } set { _isFixed = value; } }


        public DiscreteValuePredicate() { }
        /// <summary>
        /// The expandible flag is stored inverted as IsFixed. ValueFilter is not set here and must
        /// be assigned separately before parsing.
        /// </summary>
        public DiscreteValuePredicate(string setpath, string setname, Type etype, Type mtype, string property, string name, bool canbenull, bool wrapped, String[] vals, bool expandible)
        {
            SetPath_ = setpath;
            SetName_ = setname;
            EntityType = etype;
            MemberType = mtype;
            PropertyName_ = property;
            DisplayLabel = name;
            NullableVal = canbenull;
            Wrapped = wrapped;
            ValueOptions = vals;
            IsFixed = !expandible;
        }
        /// <summary>
        /// Same as the other constructor, but also stores a parser that converts matched option
        /// text into TValue.
        /// </summary>
        public DiscreteValuePredicate(string setpath, string setname, Type etype, Type mtype, string property, string name, bool canbenull, bool wrapped, ValueParser parser, String[] vals, bool expandible)
        {
            SetPath_ = setpath;
            SetName_ = setname;
            EntityType = etype;
            MemberType = mtype;
            PropertyName_ = property;
            DisplayLabel = name;
            NullableVal = canbenull;
            Wrapped = wrapped;
            ValParser = parser;
            ValueOptions = vals;
            IsFixed = !expandible;
        }

        /// <summary>
        /// Passes !IsFixed back as expandible so the flag round-trips, and deep-clones ValueFilter.
        /// The parsed Value and ValueExpr are not carried over.
        /// </summary>
        public override UnitPredicateBase Clone()
        {
            return new DiscreteValuePredicate<TValue>(SetPath_, SetName_, EntityType, MemberType, PropertyName_, DisplayLabel, NullableVal, Wrapped, ValParser, ValueOptions, !IsFixed) { ValueFilter = ValueFilter.Clone() };
        }
        /// <summary>
        /// Returns a blank node that shares only EOF. Its ValueFilter is null until assigned.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            return new DiscreteValuePredicate<TValue>() { EOF = this.EOF };
        }
        /// <summary>
        /// Assignments are ignored, because operators always come from ValueFilter.
        /// </summary>
        public override List<OperatorBase> Operators { get { return ValueFilter.Operators; } set { /* no need */ } }

        public override string SetPath_ { get; set; }
        public override string SetName_ { get; set; }
        public override string PropertyName_ { get; set; }
        public string DisplayLabel { get; set; }
        public override bool NullableVal { get; set; }
        /// <summary>
        /// Assigning even default(TValue) marks the value as set.
        /// </summary>
        public TValue Value { get { return _value; } set { IsValueSet = true; _value = value; } }

        public override IExpressionNode Parent_
        {
            get
            {
                return base.Parent_;
            }
            set
            {
                // ValueFilter is given the same parent, so tokens it produces on this node's
                // behalf hook into the same tree.
                base.Parent_ = value;
                if(ValueFilter != null) { ValueFilter.Parent_ = Parent_; }
            }
        }
        public UnitPredicateBase ValueFilter { 
            get {
                return _valueFilter;
            } 
            set {
                _valueFilter = value;
                // A newly assigned filter inherits the current parent for the same reason.
                if(_valueFilter != null) { _valueFilter.Parent_ = Parent_; }
            } 
        }
        public string[] ValueOptions { get; set; }

        public override void SetValue(object val)
        {
            // The direct cast throws InvalidCastException when val is not a TValue.
            Value = (TValue)val;
        }

        public override void ResetState()
        {
            base.ResetState();
            // State lives in ValueFilter, so it must be reset as well.
            ValueFilter.ResetState();
        }

        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            // While deleting empty text, any input is reported as matching, with no candidates.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null; return true;
            }

            switch (State)
            {
                case TextToken.Kind.Param:
                    {
                        // Param state belongs to the parent, which completes the property name.
                        // Exactly one hit means the name is settled, so the next input is an
                        // operator.
                        var matched = Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
                        if (matched && Hits.Count == 1) { State = TextToken.Kind.Op; }
                        this.MatchState = ExprMatchState.Delegated;
                        return matched;
                    }
                case TextToken.Kind.Op:
                    {
                        string endstr;
                        // If the end text, or the whole token when the end text is empty, is
                        // listed in NoSepOpPrefix, the input is treated as still open. IsAMatch
                        // then receives the full token with ended set to false.
                        bool ended = LexicContext.IsInputEnded(TokenStr, out endstr);
                        if (ended)
                        {
                            if (endstr == "")
                            {
                                ended = !NoSepOpPrefix.Contains(TokenStr);
                            }
                            else
                            {
                                ended = !NoSepOpPrefix.Contains(endstr);
                            }
                        }
                        string tkstr = ended ? endstr : TokenStr;
                        var matchlist = Operators.Where(s => s.IsAMatch(tkstr, ended));
                        if (matchlist.Count() == 0)
                        {
                            Hits = null;
                            this.MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }
                        Hits = new List<TextToken>();
                        foreach (var op in matchlist)
                        {
                            TextToken t = LexicContext.SeedToken.CreateNew();
                            t.Token_ = op.OP;
                            t.Alias = op.Alias;
                            t.Pos = pos;
                            t.TokenType = TextToken.Kind.Op;
                            t.ExprNode = this;
                            Hits.Add(t);
                        }
                        // Several hits, or a single hit while deleting, leave the match
                        // Incomplete. Otherwise one hit is Matched.
                        if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        { this.MatchState = ExprMatchState.Incomplete; }
                        else { this.MatchState = ExprMatchState.Matched; }
                    }
                    return true;
                case TextToken.Kind.Value:
                    {
                        Hits = new List<TextToken>();
                        // Prefix match over the options. For options {"10","100","20"}, input "1"
                        // yields "10" and "100", which is Incomplete. Empty input lists every
                        // option.
                        var results = ValueOptions.Where(s => s.StartsWith(TokenStr));
                        if (results.Count() == 0)
                        {
                            if(IsFixed){
                                this.MatchState = ExprMatchState.NotMatchStop;
                                return false;
                            }
                            // The predicate is not fixed, so the inner predicate decides whether
                            // free input is valid.
                            return ValueFilter.MatchOps(pos, TokenStr, out Hits, out Hints);
                        }
                        foreach (var s in results)
                        {
                            TextToken t = LexicContext.SeedToken.CreateNew();
                            t.Token_ = s; t.Pos = pos;
                            t.TokenType = TextToken.Kind.Value;
                            // Value tokens are attached to Parent_, not to this node.
                            t.ExprNode = Parent_;
                            Hits.Add(t);
                        }
                        if (Hits.Count == 1) { this.MatchState = ExprMatchState.Matched; }
                        else {
                            // The extension hint is shown only for blank input on a non-fixed
                            // predicate. Numeric and string value types get different hint texts.
                            if (!IsFixed && TokenStr.Trim() == "")
                            {
                                if(typeof(TValue) != typeof(string))
                                {
                                    Hints = StringResources.NumValNumExtHint;
                                } else
                                {
                                    Hints = StringResources.StrValNumExtHint;
                                }
                            }
                            this.MatchState = ExprMatchState.Incomplete;
                        }
                    }
                    return true;
                // Any other state is treated as a hard mismatch.
                default:
                    // something wrong.
                    this.MatchState = ExprMatchState.NotMatchStop;
                    Hits = null; return false;
            }
        }

        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;

            switch (State)
            {
                case TextToken.Kind.Param:
                    // Param state is only handled by MatchOps, which delegates it to Parent_.
                    // Reaching it here throws.
                    throw new Exception("shouldn't call this branch.");
                case TextToken.Kind.Op:
                    {
                        // Keyed by operator length so that Last() picks the longest operator
                        // starting at pos. For "<=5", both "<" and "<=" start there, and "<="
                        // wins. Operators that match at one position must differ in length,
                        // because Add throws on a duplicate key.
                        var opsortedlist = new SortedDictionary<int, OperatorBase>();
                        foreach (var op in Operators)
                        {
                            if (LexicContext.StartAt(op.OP, pos, InStr))
                            {
                                opsortedlist.Add(op.OP.Length, op);
                            }
                        }
                        if (opsortedlist.Count > 0)
                        {
                            var pair = opsortedlist.Last();
                            Tokens = new List<TextToken>();
                            TextToken opt = LexicContext.SeedToken.CreateNew();
                            opt.Pos = pos;
                            opt.Token_ = pair.Value.OP;
                            opt.TokenType = TextToken.Kind.Op;
                            // Undo callback run when the operator token is removed. It clears the
                            // operator and this node's entries, and it calls Resetter only if this
                            // node was entered in the Op state.
                            opt.Attach(t=>{
                                CompareOp = null;
                                Entries.Remove(t);
                                RemoveMember(t);
                                if(Resetter != null && InitState == TextToken.Kind.Op)
                                {
                                    Resetter(t);
                                }
                            });
                            Tokens.Add(opt);
                            // Offset advances past the operator text, then SkipSpace extends it
                            // over following whitespace.
                            offset += pair.Key;
                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                            CompareOp = pair.Value;
                            // The inner predicate must compare with the same operator when it
                            // produces output.
                            ValueFilter.CompareOp = CompareOp;
                            // An operator whose text ends with "null" takes no operand, so control
                            // closes here. It passes to the outer expression of a member-access
                            // FilterExpr, or otherwise to Parent_, with ExitState, or state 1 when
                            // ExitState is -1. Any other operator makes this node expect a Value
                            // next.
                            if(!CompareOp.OP.EndsWith("null"))
                            {
                                SetToken(opt, this, (int)TextToken.Kind.Value, NextToken);    
                            } else
                            {
                                // Self closing
                                if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                {
                                    (Parent_ as FilterExpr).OutterExpr.SetToken(opt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                } else
                                {
                                    Parent_.SetToken(opt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                }
                            }
                            this.MatchState = ExprMatchState.SuccessMatch;
                            return true;
                        }

                        // matching leading part of operator name...
                        var nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                        // No full operator starts at pos. If the next token begins some operator,
                        // the match is Incomplete; otherwise it is NotMatchStop. Both cases return
                        // false with failPos set to pos.
                        var leadops = Operators.Where(delegate(OperatorBase s)
                        {
                            return s.OP.StartsWith(nexttk);
                        });
                        if (leadops.Count() == 0)
                        {
                            this.MatchState = ExprMatchState.NotMatchStop;
                        } else
                        {
                            this.MatchState = ExprMatchState.Incomplete;
                        }
                        failPos = pos;
                        return false;
                    }
                case TextToken.Kind.Value:
                    {
                        Tokens = new List<TextToken>();
                        // Priority by token length. longer first
                        var candidate = ValueOptions.OrderByDescending(s => s.Length).Where(s => LexicContext.StartAt(s, pos, InStr));
                        if (candidate.Count() == 0)
                        {
                            if (reg_memb == null)
                            {
                                // Matches a dotted member path ending in the property name,
                                // optionally followed by ".Value". For PropertyName_ "Price",
                                // "o.Item.Price" and "o.Item.Price.Value" both match.
                                reg_memb = new Regex(@"\b(?<n>\w+(?:\.\w+)*)\." + PropertyName_ + @"(?<v>\.Value)?\b", RegexOptions.Compiled);
                            }
                            // not matched
                            var nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                            var tokenextensionmatched = reg_memb.Match(nexttk);
                            // A member-path value is accepted only when the regex matches and
                            // offset after GetNextToken exceeds nexttk.Length minus pos. Otherwise
                            // the input is handled as a non-option value.
                            if(offset <= (nexttk.Length - pos) || ! tokenextensionmatched.Success)
                            {
                                if (IsFixed)
                                {
                                    this.MatchState = ExprMatchState.NotMatchStop;
                                    failPos = pos;
                                    return false;
                                }
                                // For a non-fixed predicate, the inner predicate parses the free
                                // value and produces the tokens.
                                return ValueFilter.ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
                            }
                            TextToken nt = LexicContext.SeedToken.CreateNew();
                            nt.Token_ = nexttk;
                            nt.Pos = pos;
                            nt.TokenType = TextToken.Kind.Value;
                            // Undo callback for a member-path value. It clears ValueExpr, returns
                            // this node to the Op state and removes the token from the parent's
                            // entries.
                            nt.Attach(t =>
                                {
                                    IsValueSet = false;
                                    ValueExpr = null;
                                    State = TextToken.Kind.Op;
                                    Parent_.Entries.Remove(t);
                                    RemoveMember(t);
                                    if(Resetter != null && InitState == TextToken.Kind.Value)
                                    {
                                        Resetter(t);
                                    }
                                });
                            Tokens.Add(nt);
                            // Only the path text is kept, and Value stays as it was, so Output
                            // forwards ValueExpr unless a literal was set earlier.
                            ValueExpr = nexttk;
                            LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);
                            // Under member access, control returns to the enclosing FilterExpr's
                            // outer expression rather than the immediate parent. An ExitState of
                            // -1 maps to state 1.
                            if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                            {
                                (Parent_ as FilterExpr).OutterExpr.SetToken(nt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                            } else
                            {
                                Parent_.SetToken(nt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                            }
                            this.MatchState = ExprMatchState.SuccessMatch;
                            // The enter callback fires only when this node began in the Value
                            // state. The true argument marks the value as a member path.
                            if (InitState == State && ExprEnterCallback != null)
                            {
                                ExprEnterCallback((object)Value, true, Tokens);
                            }
                            if (ExprSetCallback != null)
                            {
                                ExprSetCallback((object)Value, true, Tokens);
                            }
                            return true;
                        }
                    }
                    {
                        TextToken nt = LexicContext.SeedToken.CreateNew();
                        // The same longest-first query is run again. First() cannot throw here
                        // because the earlier count was non-zero.
                        nt.Token_ = ValueOptions.OrderByDescending(s => s.Length).Where(s => LexicContext.StartAt(s, pos, InStr)).First();
                        nt.Pos = pos;
                        nt.TokenType = TextToken.Kind.Value;
                        // Undo callback for an option value. It resets Value to default, clears
                        // the set flag, returns to the Op state and removes the token.
                        nt.Attach(t => { Value = default(TValue); IsValueSet = false; State = TextToken.Kind.Op; Parent_.Entries.Remove(t); RemoveMember(t); 
                                            if (Resetter != null && InitState == TextToken.Kind.Value)
                                            {
                                                Resetter(t);
                                            }
                                        });
                        Tokens.Add(nt);
                        // Conversion order is the supplied parser first, then DateTime.Parse for
                        // DateTime, then a cast through object. The cast only succeeds when TValue
                        // is string or object.
                        if (ValParser != null)
                        {
                            Value = (TValue)ValParser(nt.Token_);
                        }
                        else if (typeof(TValue) == typeof(DateTime))
                        {
                            Value = (TValue)(object)DateTime.Parse(nt.Token_);
                        }
                        else
                        {
                            Value = (TValue)(object)nt.Token_;
                        }
                        // Offset advances by the option's length, then over trailing whitespace.
                        offset += nt.Token_.Length;
                        LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);
                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                        {
                            (Parent_ as FilterExpr).OutterExpr.SetToken(nt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        } else
                        {
                            Parent_.SetToken(nt, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        }
                        this.MatchState = ExprMatchState.SuccessMatch;
                        if (InitState == State && ExprEnterCallback != null)
                        {
                            // The false argument marks the value as a listed option rather than a
                            // member path.
                            ExprEnterCallback((object)Value, false, Tokens);
                        }
                        if (ExprSetCallback != null)
                        {
                            ExprSetCallback((object)Value, false, Tokens);
                        }
                        return true;
                    }
                // Any other state stops matching without producing tokens.
                default:
                    // something wrong.
                    this.MatchState = ExprMatchState.NotMatchStop;
                    return false;
            }
        }

        /// <summary>
        /// Convenience overloads default p to null and translatestr to true, then call the
        /// four-argument form.
        /// </summary>
        public override Expression Output(Expression d, out string strexpr)
        {
            return Output(d, null, true, out strexpr);
        }

        public override Expression Output(Expression d, bool translatestr, out string strexpr)
        {
            return Output(d, null, translatestr, out strexpr);
        }

        public override Expression Output(Expression d, Expression p, out string strexpr)
        {
            return Output(d, p, true, out strexpr);
        }

        public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            // A literal Value takes precedence over a member path. If neither is present,
            // ValueFilter keeps whatever value it already holds before producing the expression.
            if(IsValueSet)
            {
                ValueFilter.SetValue(Value);
            } else if(ValueExpr != null)
            {
                ValueFilter.SetValue(ValueExpr);
            }
            return ValueFilter.Output(d, p, translatestr, out strexpr);
        }

        /// <summary>
        /// Applies the same value precedence as Output, then lets the inner predicate write the
        /// SQL.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, Object entity, Boolean translatestr, out string expr)
        {
            if (IsValueSet)
            {
                ValueFilter.SetValue(Value);
            }
            else if (ValueExpr != null)
            {
                ValueFilter.SetValue(ValueExpr);
            }
            ValueFilter.ToSql(cntx, rspecs, sqlexpr, joins, entity, translatestr, out expr);
        }
    }

}
