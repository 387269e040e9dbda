/*
 * Drives one search clause, closed by "}", through a small state machine. A property name (Param)
 * is followed by a keyword expression (Term) that subclasses parse; an operator (Op) leads back to
 * Param, and the closing "}" (End) hands control to ExitNode. ParseExpr consumes real input and
 * records the chosen properties and operators in SelectedProperties and SelectedOps, which later
 * Param steps read to narrow the names on offer. MatchOps runs the same states over partial input
 * to produce completion candidates. Each parsed token carries a reset callback that clears the
 * value it set and orphans it and later members.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using GarreLix.Resources.Shared;
using System;

namespace GarreLix.RDB.Data.StackExchange
{
    public abstract class LuceneQueryParserBase : DataParserBase
    {
        /// <summary>
        /// StateID exposes these values as ints, with End at 100, so stored IDs depend on these
        /// exact numbers.
        /// </summary>
        public enum Stage { Param = 0, Term = 1, Op = 2, End = 100 }

        public Stage State = Stage.Param;


        public abstract string[] PropertyOpts { get; }
        public abstract string[] OpOpts { get; }
        /// <summary>
        /// Date kind defaults to Local; derived classes may override it.
        /// </summary>
        public virtual DateTimeKind ParseAs { get { return _parseAs; } set { _parseAs = value; } }

        private DateTimeKind _parseAs = DateTimeKind.Local;

        protected abstract bool IsNotEmpty { get; }

        protected abstract List<string> SelectedProperties { get; }
        /// <summary>
        /// Operators chosen so far in this clause; each successful Op parse appends one.
        /// </summary>
        protected List<string> SelectedOps { get { return _selectedOps; } }
        private List<string> _selectedOps = new List<string>();
        /// <summary>
        /// The property name parsed most recently; the reset callbacks set it back to null.
        /// </summary>
        protected string PropertyValue { get; set; }

        public override int StateID { get { return (int)State; } set { State = (Stage)value; } }

        /// <summary>
        /// Sorts the members, then marks tk and every member after it in sort order as orphaned. A
        /// null tk orphans all members, and a tk not in the list orphans none.
        /// </summary>
        public override void RemoveMember(TextToken tk)
        {
            bool r = (tk == null);
            _members.Sort();
            foreach (var item in _members)
            {
                if (!r && item == tk) r = true;
                if (r) item.Orphaned = true;
            }
            return;
        }

        /// <summary>
        /// Returns to Param after the base reset so that the next parse starts with a property
        /// name.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();
            State = Stage.Param;
        }


        /// <summary>
        /// Produces completion candidates for the partial input TokenStr in the current state,
        /// without consuming input or changing State.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            Hits = new List<TextToken>();
            switch (State)
            {
                case Stage.Param:
                    {
                        bool ended;
                        string StrToken;
                        // Once "*" or "$" has been selected, no further property may follow;
                        // otherwise those two are offered only while nothing is selected yet. For
                        // example, options {"*","title","body"} give all three at first and
                        // {"title","body"} after "title" is chosen.
                        string[] temp = SelectedProperties.Contains("*") || SelectedProperties.Contains("$") ? new string[0] : PropertyOpts.Where(d => SelectedProperties.Count == 0 || !(d == "*" || d == "$")).ToArray();
                        var Opts = temp;
                        ended = LexicContext.IsInputEnded(TokenStr, out StrToken);
                        // Unfinished input matches by prefix, while finished input must equal the
                        // trimmed token: "ti" offers "title", but "title " accepts only "title".
                        Opts = Opts.Where(s => (ended && s == StrToken) || (!ended && s.StartsWith(TokenStr))).ToArray();

                        if (Opts.Count() == 0)
                        {
                            Hits = null;
                            MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }
                        Hits = new List<TextToken>();
                        foreach (var item in Opts)
                        {
                            TextToken tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = item;
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Param;
                            Hits.Add(tk);
                        }
                        // Several candidates, or a single one while the user is deleting, leave
                        // the match Incomplete so that completion keeps prompting.
                        if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        {
                            MatchState = ExprMatchState.Incomplete;
                        }
                        else MatchState = ExprMatchState.Matched;
                        return true;
                    }

                case Stage.Term:
                    return MatchKeywordExpr(pos, TokenStr, out Hits, out Hints);

                case Stage.Op:
                    {
                        // A subclass with no operators goes straight to the closing brace.
                        if (OpOpts.Length == 0) goto case Stage.End;

                        bool ended;
                        string StrToken;

                        var Opts = OpOpts;

                        ended = LexicContext.IsInputEnded(TokenStr, out StrToken);
                        var temp2 = Opts.Where(s => (ended && s == StrToken) || (!ended && s.StartsWith(TokenStr)));

                        if (temp2.Count() == 0)
                        {
                            Hits = null;
                            MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }
                        Hits = new List<TextToken>();
                        foreach (var item in temp2)
                        {
                            TextToken tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = item;
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Op;
                            Hits.Add(tk);
                        }

                        return true;
                    }
                case Stage.End:
                    // Empty input or "}" yields the closing token, whose ExprNode is ExitNode, so
                    // the caller moves on to that node.
                    if (TokenStr == "" || TokenStr == "}")
                    {
                        var tk = LexicContext.SeedToken.CreateNew();
                        tk.Token_ = "}";
                        tk.Pos = pos;
                        tk.TokenType = TextToken.Kind.Op;
                        tk.ExprNode = ExitNode;
                        Hits.Add(tk);
                        MatchState = ExprMatchState.Matched;
                        return true;
                    }
                    else
                    {
                        Hits = null;
                        MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                default:
                    MatchState = ExprMatchState.NotMatchStop;
                    return false;

            }
        }
        protected abstract bool MatchKeywordExpr(int pos, string TokenStr, out List<TextToken> Hits, out string Hints);

        /// <summary>
        /// Consumes the token at pos for the current state and returns it in Tokens, with offset
        /// covering the token's text and the whitespace after it. SetToken then moves this node to
        /// its next state. On a failed match, failPos is set to pos.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;
            switch (State)
            {
                case Stage.Param:
                    {
                        string[] temp =SelectedProperties.Contains("*")||SelectedProperties.Contains("$")? new string[0] : PropertyOpts.Where(d => SelectedProperties.Count==0|| !(d == "*" || d == "$")).ToArray();
                        var Opts = temp;
                        // When the filter above allows no property, the clause can only close.
                        if (Opts.Length <= 0) goto case Stage.End;

                        // Collects the options that literally start at pos, keyed by length so
                        // that Last is the longest; in "tags:x", "tags" wins over "tag". Two
                        // options of the same length can both match only if they are identical, so
                        // a duplicated option makes Add throw.
                        SortedDictionary<int, string> finds = new SortedDictionary<int, string>();
                        foreach (var item in Opts)
                        {
                            if (LexicContext.StartAt(item, pos, InStr))
                                finds.Add(item.Length, item);
                        }

                        if (finds.Count > 0)
                        {

                            var last = finds.Last();
                            Tokens = new List<TextToken>();

                            TextToken tk = LexicContext.SeedToken.CreateNew();

                            tk.Pos = pos;
                            tk.Token_ = last.Value;
                            tk.TokenType = TextToken.Kind.Param;
                            TextToken resetprop = tk;
                            // Removing this token undoes the property choice: PropertyValue is
                            // cleared, the token is dropped from Entries, it and later members are
                            // orphaned, and Resetter is notified if set.
                            resetprop.Attach(delegate(TextToken t)
                            {
                                PropertyValue = null;
                                Entries.Remove(t);
                                RemoveMember(t);
                                if (Resetter != null) Resetter(t);
                            });

                            Tokens.Add(tk);
                            // offset starts as the option's length, and SkipSpace then extends it
                            // over the whitespace that follows.
                            offset += last.Key;

                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                            PropertyValue = last.Value;

                            SelectedProperties.Add(last.Value);

                            // A property is always followed by a keyword expression.
                            SetToken(tk, this, (int)Stage.Term, NextToken);

                            return true;
                        }


                        MatchState = ExprMatchState.NotMatchStop;
                        failPos = pos;
                        return false;
                    }
                case Stage.Term:
                    return ParseKeywordExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);


                case Stage.Op:
                    {
                        if (OpOpts.Length == 0) goto case Stage.End;

                        // Peeks at the next token only to spot "}", then restores offset so that
                        // the peek consumes nothing.
                        int offset2 = offset;
                        string resttoken = LexicContext.GetNextToken(pos, InStr, ref offset);
                        offset = offset2;
                        if (resttoken == "}") goto case Stage.End;

                        SortedDictionary<int, string> finds = new SortedDictionary<int, string>();
                        // The closing brace is handled by End, so it is left out of the operator
                        // candidates.
                        foreach (var item in from d in OpOpts where d != "}" select d)
                        {
                            if (LexicContext.StartAt(item, pos, InStr))
                                finds.Add(item.Length, item);
                        }

                        if (finds.Count > 0)
                        {

                            var last = finds.Last();
                            Tokens = new List<TextToken>();
                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Pos = pos;
                            tk.Token_ = last.Value;
                            tk.TokenType = TextToken.Kind.Op;
                            var resetexpr = tk;
                            resetexpr.Attach(delegate(TextToken t)
                            {
                                PropertyValue = null;
                                Entries.Remove(t);
                                RemoveMember(t);
                                if (Resetter != null) Resetter(t);
                            });
                            Tokens.Add(tk);
                            offset += last.Key;

                            SelectedOps.Add(last.Value);

                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                            // After an operator, the clause expects another property name.
                            SetToken(tk, this, (int)Stage.Param, NextToken);

                            return true;
                        }


                        MatchState = ExprMatchState.NotMatchStop;
                        failPos = pos;
                        return false;
                    }
                case Stage.End:
                    // When "}" starts at pos, the offset from GetNextToken already covers it and
                    // its trailing whitespace.
                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                    if (nexttk == "}")
                    {
                        Tokens = new List<TextToken>();
                        var tk = LexicContext.SeedToken.CreateNew();
                        tk.Pos = pos;
                        tk.Token_ = nexttk;
                        tk.TokenType = TextToken.Kind.Op;
                        var rstex = tk;
                        rstex.Attach(delegate(TextToken t)
                        {
                            ValueExpr = null;
                            Entries.Remove(t);
                            RemoveMember(t);
                        });
                        ValueExpr = tk.Token_;
                        Tokens.Add(tk);
                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                        // Hands the closing token to ExitNode with ExitState and reports the
                        // clause as SuccessMatch.
                        ExitNode.SetToken(tk, this, this.ExitState, NextToken);
                        MatchState = ExprMatchState.SuccessMatch;
                        return true;
                    }
                    else
                    {
                        MatchState = ExprMatchState.NotMatchStop;
                        failPos = pos;
                        return false;
                    }
                default:
                    MatchState = ExprMatchState.NotMatchStop;
                    return false;
            }

        }
        protected abstract bool ParseKeywordExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos);

        /// <summary>
        /// These overloads fill in the defaults, p as null and translatestr as true, and forward to
        /// the four-argument Output.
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
    }
}
