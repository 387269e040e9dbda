/*
 * Parses a value that is picked from a list of options, and hands the input to a wrapped inner
 * parser (DataParser) when no option matches and the list is not fixed. Most node state is
 * forwarded to DataParser: the enter callback, resetter, EOF token, exit state and exit node.
 * DataParser must therefore be set before those members are used. MatchOps offers completion
 * tokens for the options that start with the typed text. ParseExpr takes the longest option found
 * at the position and reports it to the parent node and the callbacks. CreateNew copies the
 * settings into a new instance that has its own copy of the inner parser.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    #region DiscreteDataParser
    public class DiscreteDataParser: DataParserBase
    {
        #region expression node abstract implementation
        /// <summary>
        /// Stored here because the inner parser gets a wrapping lambda rather than this handler, so
        /// the getter returns what the caller assigned.
        /// </summary>
        private ExpressionSetCallbackHandler _exprSetCallback;
        /// <summary>
        /// Called after the set callback each time the inner parser reports a value, with the inner
        /// parser as the first argument.
        /// </summary>
        public ExpressionExitCallbackHandler ValueAdded;
        private DataParserBase _dataParser;

        public string DataExpr;

        public override IExpressionNode Parent_
        {
            get
            {
                return base.Parent_;
            }
            // Keeps the inner parser's parent in step, so tokens it produces attach to the same
            // parent node as this parser's own.
            set
            {
                base.Parent_ = value;
                if (DataParser != null)
                    DataParser.Parent_ = Parent_;
            }
        }
        /// <summary>
        /// Nothing is stored here: reads and writes go straight to DataParser, which must be
        /// non-null.
        /// </summary>
        public override ExpressionSetCallbackHandler ExprEnterCallback
        {
            get
            {
                return DataParser.ExprEnterCallback;
            }
            set
            {
                DataParser.ExprEnterCallback = value;
            }
        }
        public override ExpressionSetCallbackHandler ExprSetCallback
        {
            get
            {
                return _exprSetCallback;
            }
            set
            {
                _exprSetCallback = value;
                // Wraps the handler so that ValueAdded fires after it. Assigning null clears the
                // inner callback instead of wrapping.
                if (value != null)
                {
                    DataParser.ExprSetCallback = (v, e, tks) =>
                    {
                        value(v, e, tks);
                        if (ValueAdded != null)
                            ValueAdded(DataParser, v, e, tks);
                    };
                }
                else
                    DataParser.ExprSetCallback = null;
            }
        }
        public override ExpressionResetHandler Resetter
        {
            get
            {
                return DataParser.Resetter;
            }
            set
            {
                DataParser.Resetter = value;
            }
        }
        public override EOFTextToken EOF
        {
            get
            {
                return DataParser.EOF;
            }
            set
            {
                DataParser.EOF = value;
            }
        }
        public override int ExitState
        {
            get
            {
                return DataParser.ExitState;
            }
            set
            {
                DataParser.ExitState = value;
            }
        }
        public override IExpressionNode ExitNode
        {
            get
            {
                return DataParser.ExitNode;
            }
            set
            {
                DataParser.ExitNode = value;
            }
        }
        #endregion

        public DataParserBase DataParser
        {
            get
            {
                return _dataParser;
            }
            // Assigning a parser pushes the current parent into it. The Parent_ setter covers the
            // case where the parent is set after the parser.
            set
            {
                _dataParser = value;
                if (_dataParser != null)
                    _dataParser.Parent_ = Parent_;
            }
        }

        public OptionLoadingHandler OnLoadOptions; 
        protected bool LoadOptionDone; 
        /// <summary>
        /// When true, input that matches no option fails rather than being passed to DataParser.
        /// </summary>
        public bool IsFixed {
            get
            {
                return _isFixed;
            }
            set
            {
                _isFixed = value;
            }
        }
        private bool _isFixed = false;
        /// <summary>
        /// Must be non-null before MatchOps or ParseExpr run, since both enumerate it directly.
        /// </summary>
        public string[] ValueOptions { get; set; }

        public override IExpressionNode CreateNew()
        {
            DiscreteDataParser newExpr = new DiscreteDataParser();
            this.LoadParameters(newExpr);
            return newExpr;
        }

        /// <summary>
        /// The clone gets a fresh inner parser through DataParser.CreateNew, but it shares the
        /// ValueOptions array and the OnLoadOptions handler by reference.
        /// </summary>
        protected override void LoadParameters(DataParserBase target)
        {
            base.LoadParameters(target);
            if (target is DiscreteDataParser)
            {
                (target as DiscreteDataParser).DataParser = DataParser == null ? null : DataParser.CreateNew() as DataParserBase;
                (target as DiscreteDataParser).ValueOptions = ValueOptions;
                (target as DiscreteDataParser).IsFixed = IsFixed;
                (target as DiscreteDataParser).OnLoadOptions = OnLoadOptions;
            }
        }

        /// <summary>
        /// Also resets the inner parser, so DataParser must not be null here.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();
            DataParser.ResetState();
        }

        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            // In DeletingEmpty edit mode no suggestions are built and the match counts as
            // successful.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null;
                return true;
            }

            Hits = new List<TextToken>();
            // A prefix test using the default culture-sensitive StartsWith. An empty TokenStr
            // matches every option.
            var results = ValueOptions.Where(s => s.StartsWith(TokenStr));
            // With no option matching, a fixed list stops with NotMatchStop; otherwise the inner
            // parser decides the result and hits.
            if (results.Count() == 0)
            {
                if (IsFixed)
                {
                    MatchState = ExprMatchState.NotMatchStop;
                    return false;
                }
                return DataParser.MatchOps(pos, TokenStr, out Hits, out Hints);
            }

            foreach (string s in results)
            {
                var tk = LexicContext.SeedToken.CreateNew();
                tk.Token_ = s;
                tk.Pos = pos;
                tk.TokenType = TextToken.Kind.Value;
                tk.ExprNode = Parent_;
                Hits.Add(tk);
            }

            // With options red, green and grey, typing "gr" gives two hits and Incomplete, while
            // "red" gives one hit and Matched. In Deleting mode a single hit still stays
            // Incomplete.
            if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
            {
                // The hint appears only when free values are allowed and nothing has been typed
                // yet. It names the inner parser's begin and end tokens.
                if (!IsFixed && TokenStr.Trim() == "")
                    Hints = string.Format(StringResources.AddNewListItemFmt, DataParser.BeginToken, DataParser.EndToken);
                MatchState = ExprMatchState.Incomplete;
            }
            else
                MatchState = ExprMatchState.Matched;
            return true;
        }

        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = new List<TextToken>();
            // Longest options come first, so First picks the longest option present at pos: with
            // "ab" and "abc" and input "abcd", "abc" is taken. Options of equal length keep their
            // list order.
            var results = ValueOptions.OrderByDescending(v => v.Length).Where(s => LexicContext.StartAt(s, pos, InStr));
            if (results.Count() == 0)
            {
                if (IsFixed)
                {
                    MatchState = ExprMatchState.NotMatchStop;
                    failPos = pos;
                    return false;
                }
                return DataParser.ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos);
            }

            var tk = LexicContext.SeedToken.CreateNew();
            tk.Token_ = results.First();
            tk.Pos = pos;
            tk.TokenType = TextToken.Kind.Value;
            // When the token is detached, it is dropped from Entries and the members and is passed
            // to Resetter if one is set.
            tk.Attach((t) =>
            {
                Entries.Remove(t);
                RemoveMember(t);
                if (Resetter != null)
                    Resetter(t);
            });

            Tokens.Add(tk);
            DataExpr = tk.Token_;

            // offset counts characters consumed from pos; SkipSpace then moves it past any
            // whitespace that follows.
            offset+= tk.Token_.Length;
            LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);

            // For a FilterExpr in member-access mode the token goes to its OutterExpr instead. An
            // ExitState of -1 is passed on as 1.
            if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                (Parent_ as FilterExpr).OutterExpr.SetToken(tk, this, (ExitState == -1 ? 1 : ExitState), NextToken);
            else
                Parent_.SetToken(tk, this, (ExitState == -1 ? 1 : ExitState), NextToken);

            MatchState = ExprMatchState.SuccessMatch;
            // The enter callback runs before the set callback; both receive the matched text and
            // false.
            if (ExprEnterCallback != null)
                ExprEnterCallback(DataExpr, false, Tokens);
            if (ExprSetCallback != null)
                ExprSetCallback(DataExpr, false, Tokens);
            return true;
        }

        public override System.Linq.Expressions.Expression Output(System.Linq.Expressions.Expression d, System.Linq.Expressions.Expression p, bool translatestr, out string strexpr)
        {
            throw new Exception("tmp");
        }

        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            throw new Exception("tmp");
        }
    }
    #endregion
}
