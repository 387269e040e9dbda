/*
 * Parses the fractional-second tail of a time value as a small state machine held in State. The
 * expected sequence is an optional begin token, a '.', a whole number of milliseconds from 0 to
 * 999, a zone name (Ltc or Utc), and an optional end token. MatchOps proposes candidate tokens for
 * partly typed text without advancing State. ParseExpr consumes text, builds tokens and moves to
 * the next stage through SetToken, or hands off to the exit node. Completion, the set-callback,
 * the exit node and the exit state all come from the parent, which must be a TimeParser because
 * ParseExpr sets its LocalTime flag.
 */
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public class MillisecParser : DataParserBase
    {
        /// <summary>
        /// Stages in input order, and their integer values double as StateID. Begin and End exist
        /// only to match optional begin and end tokens through the base class's edge handling.
        /// </summary>
        public enum Stage { Begin = 0, DotChar, Val, Zone, End }

        /// <summary>
        /// Callback store used only while this parser has no parent; with a parent, ExprSetCallback
        /// reads and writes the parent's callback instead.
        /// </summary>
        private ExpressionSetCallbackHandler _setcb;

        /// <summary>
        /// Starts at DotChar because no begin token is set by default; the BeginToken setter and
        /// ResetState move it to Begin when one is present.
        /// </summary>
        public Stage State = Stage.DotChar;

        public override string BeginToken
        {
            get
            {
                return base.BeginToken;
            }
            set
            {
                // A non-null begin token has to be matched first, so parsing starts at Begin;
                // clearing it makes parsing start directly at the dot.
                State = value != null ? Stage.Begin : Stage.DotChar;
                base.BeginToken = value;
            }
        }

        /// <summary>
        /// Exposes State as an int for the base class; the setter casts the raw number, so callers
        /// must pass a Stage value.
        /// </summary>
        public override int StateID
        {
            get
            {
                return (int)State;
            }
            set
            {
                State = (Stage)value;
            }
        }
        /// <summary>
        /// True when the last MatchOps or ParseExpr call started in the Val stage, that is, while
        /// the millisecond number was being read.
        /// </summary>
        public override bool ValueNode
        {
            get
            {
                return _valNode;
            }
            
        }
        /// <summary>
        /// Control goes to the parent's own exit node if it has one, otherwise to the parent
        /// itself. Parent_ must be a non-null DataParserBase, and assignments are ignored.
        /// </summary>
        public override IExpressionNode ExitNode
        {
            get
            {
                if ((Parent_ as DataParserBase).ExitNode != null)
                    return (Parent_ as DataParserBase).ExitNode;

                return Parent_;
            }
            set
            {

            }
        }

        /// <summary>
        /// The state to resume in at the exit node is read from the parent, and assignments are
        /// ignored.
        /// </summary>
        public override int ExitState
        {
            get
            {
                return (Parent_ as DataParserBase).ExitState;
            }
            set
            {
                
            }
        }

        /// <summary>
        /// With a parent, the callback is stored on the parent so the whole time expression shares
        /// one; without a parent it falls back to _setcb.
        /// </summary>
        public override ExpressionSetCallbackHandler ExprSetCallback
        {
            get
            {
                if (Parent_ != null)
                    return Parent_.ExprSetCallback;

                return _setcb;
            }
            set
            {
                if (Parent_ == null)
                {
                    _setcb = value;
                    return;
                }

                Parent_.ExprSetCallback = value;
            }
        }

        /// <summary>
        /// This parser never hands input down to a nested parser.
        /// </summary>
        public override bool CanSubParse
        {
            get { return false; }
        }

        /// <summary>
        /// Completion is shared with the parent: reading or setting it goes straight to Parent_, so
        /// Parent_ must be set.
        /// </summary>
        public override bool IsCompleted
        {
            get
            {
                return Parent_.IsCompleted;
            }
            set
            {
                Parent_.IsCompleted = value;
            }
        }

        /// <summary>
        /// Holds the last parsed millisecond value, 0 to 999 after a successful parse. int.TryParse
        /// writes into it even when the parse fails. Removing the value token resets it to 0.
        /// </summary>
        public int MilliSeconds = 0;

       

        /// <summary>
        /// Accepted zone names. The DotChar stage of MatchOps compares them case-sensitively; the
        /// Zone stage compares them case-insensitively. A new array is built on each read.
        /// </summary>
        private IEnumerable<string> TimeZones
        {
            get
            {
                return new string[] { "Ltc", "Utc" };
            }
        }
        /// <summary>
        /// Everything valid right after the seconds: the dot or either zone name. Union keeps the
        /// three entries distinct.
        /// </summary>
        private IEnumerable<string> Opts
        {
            get
            {
                return (new string[] { "." }).Union(TimeZones);
            }
        }
        private bool _valNode = false;
        

        /// <summary>
        /// Sorts the members, then marks tk and every member after it in that order as orphaned,
        /// and finally removes tk itself; a null tk orphans all members. Example: sorted members a,
        /// b, c with tk = b orphans b and c and leaves a and an orphaned c in the list.
        /// </summary>
        public override void RemoveMember(TextToken tk)
        {
            bool match = tk == null;

            // Sorting first makes "after tk" mean later in the members' sort order rather than in
            // insertion order.
            _members.Sort();

            foreach (var member in _members)
            {
                if (!match && member == tk)
                    match = true;
                
                if (match)
                    member.Orphaned = true;
            }

            _members.Remove(tk);
        }
        /// <summary>
        /// Builds a fresh parser of the same kind and runs LoadParameters on it before returning
        /// it.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            var ret = new MillisecParser();

            this.LoadParameters(ret);

            return ret;
        }
        /// <summary>
        /// Clears base state first, then puts the stage back where a new parse begins: Begin when a
        /// begin token is set, otherwise DotChar.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();

            State = BeginToken != null ? Stage.Begin : Stage.DotChar;
            StateID = (int)State;
        }

        /// <summary>
        /// Suggests tokens for partly typed TokenStr at the current stage without itself changing
        /// State. Begin and End go to MatchEdge. Otherwise Hits lists candidate tokens, and
        /// MatchState tells the caller whether the text is Matched, Incomplete, or rejected with
        /// NotMatchStop or NotMatchContinue. The return value is false only when the text is
        /// rejected.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            if (State == Stage.Begin || State == Stage.End)
            {
                return MatchEdge(State == Stage.Begin, pos, TokenStr, out Hits, out Hints);
            }

            Error = "";
            Hints = "";

            // Set before any early return so that ValueNode reflects the stage this call started
            // in.
            _valNode = State == Stage.Val;

            // In DeletingEmpty edit mode no candidates are built, and the call succeeds with null
            // Hits.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null;
                return true;
            }

            switch (State)
            {
                case Stage.DotChar:
                    {
                        string StrToken;
                        // When the input counts as ended, StrToken must equal an option exactly;
                        // otherwise TokenStr only needs to be a prefix. Example: unfinished "U"
                        // leaves only Utc, while unfinished empty text leaves all three options.
                        bool ended = LexicContext.IsInputEnded(TokenStr, out StrToken);

                        var prefixes = Opts.Where(s => { return ended && s == StrToken || !ended && s.StartsWith(TokenStr); });

                        if (prefixes.Count() == 0)
                        {
                            Hits = null;

                            MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }

                        Hits = new List<TextToken>();
                        foreach (var dn in prefixes)
                        {
                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = dn;
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Op;
                            Hits.Add(tk);
                        }

                        // Several candidates, or a single one while deleting, keep the match
                        // Incomplete so a choice is still open. Otherwise the single candidate
                        // completes the match.
                        if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        {
                            MatchState = ExprMatchState.Incomplete;
                        }
                        else
                        {
                            MatchState = ExprMatchState.Matched;
                        }

                        return true;
                    }
                case Stage.Val:
                    {
                        Hits = new List<TextToken>();

                        int skipLen;
                        string strEnd;

                        // skipLen marks where the value ends inside TokenStr, so the substring
                        // from 0 is the whole number; strEnd becomes the token's separator.
                        if (LexicContext.IsValueEnded(0, TokenStr, out skipLen, out strEnd))
                        {
                            var tk = LexicContext.SeedToken.CreateNew();

                            tk.Token_ = TokenStr.Substring(0, skipLen);
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Value;
                            tk.Separator = strEnd;

                            int val;
                            Hits.Add(tk);
                            // Only whole numbers from 0 to 999 match. Example: "250" is Matched,
                            // while "1000" or "x" still produce the hit but return false with
                            // NotMatchContinue, a hint and the range error.
                            if (int.TryParse(tk.Token_.Trim(), out val) && val >= 0 && val < 1000)
                            {
                                MatchState = ExprMatchState.Matched;
                                return true;
                            }

                            MatchState = ExprMatchState.NotMatchContinue;
                            Hints = StringResources.MillisecValHint;
                            Error = StringResources.ValueOutRange;
                            return false;
                        }
                        

                        // An unfinished number stays Incomplete and returns true, but Hints and
                        // Error are still filled in so the expected range can be shown.
                        MatchState = ExprMatchState.Incomplete;
                        Hints = StringResources.MillisecValHint;
                        Error = StringResources.ValueOutRange;

                        return true;
                    }
                case Stage.Zone:
                    {
                        string StrToken;
                        bool ended = LexicContext.IsInputEnded(TokenStr, out StrToken);

                        // Unlike the DotChar stage, names here compare case-insensitively, so
                        // unfinished "ut" matches Utc. Hits carry the spelling from TimeZones and
                        // are typed as values rather than operators.
                        var prefixes = TimeZones.Where(s => { return ended && s.ToLower() == StrToken.ToLower() || !ended && s.ToLower().StartsWith(TokenStr.ToLower()); });

                        if (prefixes.Count() == 0)
                        {
                            Hits = null;

                            MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }

                        Hits = new List<TextToken>();
                        foreach (var dn in prefixes)
                        {
                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = dn;
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Value;
                            Hits.Add(tk);
                        }

                        if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        {
                            MatchState = ExprMatchState.Incomplete;
                        }
                        else
                        {
                            MatchState = ExprMatchState.Matched;
                        }

                        return true;
                    }
                
                // Any other stage value, including a number cast in through StateID, is rejected.
                default:
                    {
                        MatchState = ExprMatchState.NotMatchStop;
                        Hits = null;
                        return false;
                    }
            }
        }

        /// <summary>
        /// Consumes input at pos for the current stage. On success it returns the new tokens,
        /// advances offset past them and any following space, and moves on through SetToken or the
        /// exit node. On a failure in DotChar or Val, failPos is set to pos and MatchState says
        /// whether parsing may continue.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            if (State == Stage.Begin || State == Stage.End)
            {
                // Begin and End go through ParseEdge. Its callback moves to DotChar after the
                // begin token, or hands the end token to the exit node in the exit state.
                return ParseEdge(State == Stage.Begin, pos, InStr, NextToken, out offset, out Tokens, out failPos, (tk, ntk) => 
                {
                    if (State == Stage.Begin)
                        SetToken(tk, this, (int)Stage.DotChar, ntk);
                    else
                        ExitNode.SetToken(tk, this, ExitState, ntk);
                });
            }

            _valNode = State == Stage.Val;

            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;

            // Zone names are checked before the stage switch, so Ltc or Utc can end the value in
            // the DotChar, Val or Zone stage, for example directly after the seconds with no
            // milliseconds.
            var zones = TimeZones.Where(s => LexicContext.StartAt(s, pos, InStr));

            if (zones.Count() > 0)
            {
                Tokens = new List<TextToken>();

                // The token is an EOFTextToken when the parent chain has no third level above this
                // parser, otherwise a regular seed token.
                var tk = (Parent_.Parent_.Parent_ != null) ? LexicContext.SeedToken.CreateNew() : new EOFTextToken();

                tk.Pos = pos;
                tk.Token_ = zones.First();
                tk.TokenType = TextToken.Kind.Value;
                // Removing the zone token sets the parent's LocalTime back to true and drops the
                // token from the exit node's entries and from this parser's members.
                tk.Attach(t =>
                {
                    (Parent_ as TimeParser).LocalTime = true;
                    ExitNode.Entries.Remove(t);

                    RemoveMember(t);
                });

                // InsertOpen is true exactly when the zone was read in the DotChar or Val stage.
                tk.InsertOpen = State != Stage.Zone;

                Tokens.Add(tk);

                // Advances past the zone name. The parent's LocalTime is then set true only for
                // Ltc and false for Utc.
                offset += zones.First().Length;

                LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);

                (Parent_ as TimeParser).LocalTime = zones.First() == "Ltc";

                // Without an end token the whole time value is done: the exit node receives the
                // token in its exit state, completion is flagged on the parent, and the shared
                // set-callback gets the zone name with the collected tokens. With an end token,
                // the parser waits in End instead.
                if (EndToken == null)
                {
                    ExitNode.SetToken(tk, this, ExitState, NextToken);
                    IsCompleted = true;
                    if (ExprSetCallback != null)
                        ExprSetCallback(tk.Token_, false, Tokens);
                }
                else
                    SetToken(tk, this, (int)Stage.End, NextToken);


                return true;
            }

            switch (State)
            {
                case Stage.DotChar:
                    {
                        // Only a literal dot right at pos opens the milliseconds, so pos must lie
                        // inside InStr. Removing the dot token returns the parser to DotChar.
                        if (InStr[pos] == '.')
                        {
                            Tokens = new List<TextToken>();

                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Pos = pos;
                            tk.Token_ = ".";
                            tk.LeftSkip = false;
                            tk.TokenType = TextToken.Kind.Op;
                            tk.Attach(t =>
                            {
                                State = Stage.DotChar;

                                Entries.Remove(t);

                                RemoveMember(t);
                            });

                            Tokens.Add(tk);

                            offset += 1;

                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                            // The next expected input is the millisecond number.
                            SetToken(tk, this, (int)Stage.Val, NextToken);

                            MatchState = ExprMatchState.SuccessMatch;
                            return true;
                        }

                        MatchState = ExprMatchState.NotMatchStop;
                        failPos = pos;
                        return false;
                    }
                case Stage.Val:
                    {
                        Tokens = new List<TextToken>();

                        int skipLen;
                        string strEnd;


                        // skipLen is an end index, so the value spans pos up to skipLen. Example:
                        // in "12:30:45.250 Utc" with pos 9, a skipLen of 12 gives the token "250".
                        if (LexicContext.IsValueEnded(pos, InStr, out skipLen, out strEnd))
                        {
                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = InStr.Substring(pos, skipLen - pos);

                            // TryParse writes straight into MilliSeconds. Text that is not a
                            // number gets MillisecValHint as the error, and a number outside 0 to
                            // 999 gets MillisecRangeSpec. Both cases return false with
                            // NotMatchContinue.
                            bool pwv = int.TryParse(tk.Token_, out MilliSeconds);
                            if (!pwv || MilliSeconds < 0 || MilliSeconds >=1000)
                            {
                                failPos = pos;

                                if (!pwv)
                                {
                                    Error = StringResources.MillisecValHint;
                                }
                                else
                                {
                                    Error = StringResources.MillisecRangeSpec;
                                }

                                MatchState = ExprMatchState.NotMatchContinue;
                                return false;
                            }

                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Value;
                            tk.LeftSkip = false;

                            // Removing the value token zeroes MilliSeconds and puts the parser
                            // back in the DotChar stage.
                            tk.Attach(t =>
                            {
                                MilliSeconds = 0;

                                State = Stage.DotChar;

                                Entries.Remove(t);

                                RemoveMember(t);
                            });

                            Tokens.Add(tk);

                            offset += tk.Size;

                            LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);

                            // The next expected input is a zone name.
                            SetToken(tk, this, (int)Stage.Zone, NextToken);

                            MatchState = ExprMatchState.SuccessMatch;
                            return true;
                        }
                        else if (TextToken.EditMode == TextToken.EditModeType.BlockParsing)
                        {
                            // In block parsing, input without a detected value end is taken as the
                            // rest of InStr from pos with trailing space trimmed. It is then
                            // validated and tokenized the same way as a delimited value.
                            var tk = LexicContext.SeedToken.CreateNew();

                            tk.Token_ = pos > 0 ? InStr.Substring(pos).TrimEnd() : InStr.TrimEnd();

                            bool pwv = int.TryParse(tk.Token_, out MilliSeconds);
                            if (!pwv || MilliSeconds < 0 || MilliSeconds >= 1000)
                            {
                                failPos = pos;

                                if (!pwv)
                                {
                                    Error = StringResources.MillisecValHint;
                                }
                                else
                                {
                                    Error = StringResources.MillisecRangeSpec;
                                }

                                MatchState = ExprMatchState.NotMatchContinue;
                                return false;
                            }

                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Value;
                            tk.LeftSkip = false;

                            tk.Attach(t =>
                            {
                                MilliSeconds = 0;

                                State = Stage.DotChar;

                                Entries.Remove(t);

                                RemoveMember(t);
                            });

                            Tokens.Add(tk);

                            offset += tk.Size;

                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                            SetToken(tk, this, (int)Stage.Zone, NextToken);

                            MatchState = ExprMatchState.SuccessMatch;
                            return true;
                        }

                        // There is neither a delimited value nor block parsing, so nothing can be
                        // read at pos.
                        failPos = pos;
                        MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                // The Zone stage without a zone name at pos, or any unlisted stage, fails here,
                // and failPos stays -1.
                default:
                    {
                        MatchState = ExprMatchState.NotMatchStop;

                        return false;
                    }
            }
        }
        /// <summary>
        /// Always throws; this parser produces no expression of its own.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string expr)
        {
            throw new Exception("One should not invoke TimeParser Output method");
        }
        /// <summary>
        /// Always throws as well, so no SQL is generated by this parser.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translate, out string expr)
        {
            throw new Exception("One should not invoke TimeParser Output method");
        }
    }
}
