/*
 * Parses a time of day written as hours, minutes and seconds separated by colons, one piece at a
 * time, driven by a Stage value that each successful parse advances through SetToken. MatchOps
 * lists candidate completions for the current stage, and ParseExpr consumes input and moves to the
 * next stage. After the seconds, control passes to a MillisecParser. A time-zone word ends the
 * time early and hands control to the exit node. Completion state, callbacks and exit routing are
 * all read from and written to Parent_, so a parent must be set before those members are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    public class TimeParser : DataParserBase
    {
        /// <summary>
        /// Stages in input order; the numeric values are what StateID exposes and what SetToken
        /// receives, so Hour is 1 and End is 6.
        /// </summary>
        public enum Stage
        {
            Begin = 0,
            Hour = 1,
            HourSep,
            Minute,
            MinuteSep,
            Second,
            End
        }

        public static string SepToken = ":";
  
        /// <summary>
        /// Starts at Hour because no begin token is set by default; the BeginToken setter and
        /// ResetState move it to Begin when one is present.
        /// </summary>
        public Stage State = Stage.Hour;
        /// <summary>
        /// Parsed hour, minute and second; -1 means the part has not been parsed yet, or its token
        /// was removed.
        /// </summary>
        public int HVal = -1;
        public int MVal = -1;
        public int SVal = -1;
        /// <summary>
        /// Set by a parsed time-zone word: true for "Ltc", false for "Utc", and reset to true when
        /// that token is removed.
        /// </summary>
        public bool LocalTime = true;

        public MillisecParser milliParser = new MillisecParser();

        public override string BeginToken
        {
            get
            {
                return base.BeginToken;
            }
            set
            {
                // A null begin token means parsing opens straight on the hour digits; any other
                // value makes the Begin stage match that token first.
                if (value == null)
                {
                    State = Stage.Hour;
                }
                else
                {
                    State = Stage.Begin;
                }
                base.BeginToken = value;
            }
        }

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

        public override IExpressionNode ExitNode
        {
            get
            {
                // Routes leaving tokens to the parent's exit node if it has one, otherwise to the
                // parent itself; assigning this property has no effect.
                if (((DataParserBase)Parent_).ExitNode != null)
                {
                    return (((DataParserBase)Parent_).ExitNode);
                }
                
                return Parent_;
            }
            set
            {
            }
        }

        public override int ExitState
        {
            get
            {
                return ((DataParserBase)Parent_).ExitState;
            }
            set
            {
            }
        }

        public override bool CanSubParse
        {
            get
            {
                return false;
            }
        }

        public override bool SpaceTrigger
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        private ExpressionSetCallbackHandler _setcb;

        /// <summary>
        /// Shares one callback with the parent when attached, so a value set here reaches the
        /// parent; only a detached parser keeps its own handler.
        /// </summary>
        public override ExpressionSetCallbackHandler ExprSetCallback
        {
            get
            {
                if (Parent_ != null)   return Parent_.ExprSetCallback;
                return _setcb; 
            }
            set
            {
                if (Parent_ == null)
                { 
                    _setcb = value; 
                }
                else
                {
                    Parent_.ExprSetCallback = value;
                }
            }
        }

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
        /// Yields the two-digit strings "00" through "23"; for example, 7 becomes "07".
        /// </summary>
        private IEnumerable<string> GetHours()
        {
            for (int i = 0; i < 24; i++)
            {
                var v = i < 10 ? "0" + i : i + "" ;
                yield return v ;
            } 
        }

        /// <summary>
        /// Yields "00" through "59"; GetSeconds below produces the same range.
        /// </summary>
        private IEnumerable<string> GetMinutes()
        {
            for (int i = 0; i < 60; i++)
            {
                var v = i < 10 ? "0" + i : i + "" ;
                yield return v ;
            } 
        }

        private IEnumerable<string> GetSeconds()
        {
            for (int i = 0; i < 60; i++)
            {                
                var v = i < 10 ? "0" + i : i + "" ;
                yield return v ;
            } 
        }

        private IEnumerable<string> TimeZones
        {
            get
            {
                return new string[] { "Ltc", "Utc" } ;                 
            }
        }

        /// <summary>
        /// Options for the current numeric stage. The hour stage also offers the two time-zone
        /// words, giving 26 entries; non-numeric stages return null.
        /// </summary>
        private IEnumerable<string> CurrOptions
        {
            get
            {
                switch(State)
                {
                    case Stage.Hour    : return GetHours().Union(TimeZones);
                    case Stage.Minute  : return GetMinutes();
                    case Stage.Second  : return GetSeconds();
                    default: return null ;
                }
            }
        }

        /// <summary>
        /// Reads or writes the value slot for the current stage. On non-numeric stages the getter
        /// returns -1 and the setter does nothing, so stage must be set before the value.
        /// </summary>
        private int CurrVal
        {
            get
            {
                switch(State)
                {
                    case Stage.Hour    : return HVal;
                    case Stage.Minute  : return MVal;
                    case Stage.Second  : return SVal;
                    default            : return -1 ;
                }
            }
            set
            {
                switch(State)
                {
                  case Stage.Hour    : HVal = value ; break;   
                  case Stage.Minute  : MVal = value ; break;
                  case Stage.Second  : SVal = value ; break;
                }
            } 
        }

        /// <summary>
        /// Sorts the members, then orphans the given token and every member sorted after it, so
        /// later tokens that depended on it are invalidated; a null token orphans all members.
        /// </summary>
        public override void RemoveMember(TextToken tk)
        {
            bool within = (tk == null) ;
            _members.Sort();
            foreach (TextToken tk_ in _members)
            {
                if(!within && tk_ == tk)
                {
                    within = true;
                }
                if (within) tk_.Orphaned = true;
            }
            _members.Remove(tk);
        }

        public override IExpressionNode CreateNew()
        {
            // Builds a fresh parser and copies this one's parameters into it, so the new instance
            // starts in its default state.
            var p = new TimeParser();
            LoadParameters(p);
            return p;            
        }

        public override void  ResetState()
        {
 	        base.ResetState();
            // Returns to the first stage that fits the current begin token, then mirrors it
            // through StateID.
            State = (BeginToken != null) ? Stage.Begin : Stage.Hour ;
            StateID = (int)State;
            this.milliParser = null;
	    }

        /// <summary>
        /// Proposes completions for TokenStr at the current stage. Edge and separator stages use
        /// the shared helpers; numeric stages filter CurrOptions below.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            if(State == Stage.Begin || State == Stage.End)
            {
                return MatchEdge(State == Stage.Begin, pos, TokenStr, out Hits, out Hints);
            }

            if(State == Stage.HourSep || State == Stage.MinuteSep)
            {
                return MatchWord(SepToken, pos, TokenStr, out Hits, out Hints) ;
            }

            Error = "" ;
            Hints = "" ;
            Hits = null ;

            string StrToken ;
            // When the input is ended, only an exact case-insensitive match counts; otherwise
            // prefixes match. At Hour, "1" matches "10" to "19", giving 10 hits and Incomplete;
            // "23" alone gives Matched.
            var ended = LexicContext.IsInputEnded(TokenStr, out StrToken) ;
            
            var matches = from s in CurrOptions
                          where ended && s.ToLower() == StrToken.ToLower()
                             || !ended && s.ToLower().StartsWith(TokenStr.ToLower())
                          select s ;
            
            if(matches.Count() == 0) 
            {
                Hits = null ;
                MatchState = ExprMatchState.NotMatchStop;
                return false;
            }   

            Hits = new List<TextToken>();

            foreach(string s in matches)
            {
                var itk = LexicContext.SeedToken.CreateNew();
                itk.Token_ = s ;
                itk.Pos = pos ;
                itk.TokenType = TextToken.Kind.Value ;
                itk.ExprNode = this ;
                Hits.Add(itk);
            }
            
            // A single hit while the user is deleting stays Incomplete, so the lone suggestion is
            // not taken as a finished match.
            if( Hits.Count > 1 || 
                Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting )
            {
                MatchState = ExprMatchState.Incomplete ;
            }
            else
            {
                MatchState = ExprMatchState.Matched;
            }             

            return true ;
        }

        /// <summary>
        /// Consumes one piece of input at pos, advances the stage through SetToken, and reports in
        /// offset how many characters were used, including trailing spaces.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            if(State == Stage.Begin || State == Stage.End)
            {
                return ParseEdge
                (
                    State == Stage.Begin,
                    pos, InStr, NextToken, 
                    out offset, out Tokens, out failPos, 
                    
                    (tk,ntk)=>
                    {
                        if(State == Stage.Begin)
                        {
                            // The begin token is followed by the hour digits; the end token goes
                            // to the exit node at the parent's exit state.
                            SetToken(tk, this, (int)Stage.Hour, ntk);
                        } 
                        else
                        {
                            ExitNode.SetToken(tk, this, ExitState, ntk);
                        }
                    }
                ) ;               
            }

            if(State == Stage.HourSep || State == Stage.MinuteSep)
            {
                return ParseWord(SepToken, pos, InStr, NextToken, out offset, out Tokens, out failPos, 
                
                    (tk,ntk)=>
                    {
                        tk.LeftSkip = false ;                        
                        // Separators bind to the previous number with no left gap; the first one
                        // leads to minutes, the second to seconds.
                        SetToken(tk, this, (State == Stage.HourSep) ? (int)Stage.Minute : (int)Stage.Second, ntk);
                    }
                );
            }

            Error = "" ;
            offset = 0 ;
            failPos = -1 ;

            Tokens = null ;

            // A time-zone word is tried before the numbers at every numeric stage, so it can end
            // the time after any part.
            var tzm = from s in TimeZones
                      where LexicContext.StartAt(s, pos, InStr)
                      select s ;

            if(tzm.Count() > 0)
            {
			    Tokens = new List<TextToken>(); 
                             
                // With no grandparent, the token is an EOFTextToken rather than one copied from
                // the seed token.
                TextToken timtk = (Parent_.Parent_ != null) ? LexicContext.SeedToken.CreateNew() : new EOFTextToken();

                timtk.Pos = pos ;                    
                timtk.Token_ = tzm.First();
                timtk.TokenType = TextToken.Kind.Value ;
                // When this token is removed, the zone goes back to local, and the token leaves
                // the exit node's entries and this parser's members.
                timtk.Attach
                (
                    (t) =>
                    {
                        LocalTime = true;
                        ExitNode.Entries.Remove(t);
                        RemoveMember(t);
                    }
                ); 
                timtk.InsertOpen = true;

                Tokens.Add(timtk);
                
                offset += tzm.First().Length ;
                LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);
                LocalTime = (tzm.First() == "Ltc") ;

                // Without an end token, the time is finished here: control goes to the exit node,
                // the parent is marked complete, and the callback receives the zone word. With an
                // end token, the End stage must still match it.
                if(EndToken == null)
                {
                    ExitNode.SetToken(timtk, this, ExitState, NextToken);
                    IsCompleted = true;
                    if(ExprSetCallback != null)
                    {
                        ExprSetCallback(timtk.Token_,false, Tokens) ;
                    }
                }
                else
                {
                    SetToken(timtk, this, (int)Stage.End, NextToken);
                }
            
                return true ;
            }
            
            // Options that occur at pos, keyed by length; Last takes the longest because the
            // dictionary sorts keys in ascending order.
            var ms = new SortedDictionary<int, string>();

            foreach(string s in CurrOptions)
            {
                if(LexicContext.StartAt(s, pos, InStr))
				{
					ms.Add(s.Length, s);
				}
            }
		   
            if(ms.Count > 0)
			{
			    var m = ms.Last();

			    Tokens = new List<TextToken>(); 
                             
                var tk = LexicContext.SeedToken.CreateNew();
                tk.Pos = pos ;                    
                tk.Token_ = m.Value;
                tk.TokenType = TextToken.Kind.Op ;
                // Removing this number token resets the current stage's value to -1 and drops the
                // token from the entries and members.
                tk.Attach
                (
                    (t) =>
                    {
                        CurrVal = -1 ;
                        Entries.Remove(t);
                        RemoveMember(t);
                    }
                ); 
                Tokens.Add(tk);
                
			    offset += m.Key ;

                LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                // Stores the numeric value of the matched text, so "07" becomes 7, before the
                // switch moves on to the next stage.
                CurrVal = int.Parse(m.Value);

                switch(State)
                {
                    case Stage.Hour   : SetToken(tk, this, (int)Stage.HourSep, NextToken);
                        break ;
                    case Stage.Minute : tk.LeftSkip = false ;
                                        SetToken(tk, this, (int)Stage.MinuteSep, NextToken);
                        break ;
                    case Stage.Second : tk.LeftSkip = false ;
                                        // After the seconds, the millisecond parser is attached to
                                        // this parser, given the same block mode and end token,
                                        // and handed the token at its own state 1.
                                        milliParser.Parent_ = this ;
                                        milliParser.BlockMode = BlockMode ;
                                        milliParser.EndToken = EndToken ;
                                        milliParser.SetToken(tk, this, 1, NextToken);
                        break ;
                }

                MatchState = ExprMatchState.SuccessMatch ;
				return true ;
			}
            else
            {
                // On failure, the next raw token decides the outcome: a prefix of some option
                // leaves the parse Incomplete, otherwise it stops. failPos marks where the failure
                // began.
                var nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                var matches = from s in CurrOptions where s.StartsWith(nexttk) select s;
                if(matches.Count() == 0) 
				{
					MatchState = ExprMatchState.NotMatchStop ;
				}
				else
				{
					MatchState = ExprMatchState.Incomplete ;
				}
				
				failPos = pos ;
				return false ;
            }            
        }

        /// <summary>
        /// This node builds no expression of its own; both output methods throw unconditionally.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string expr)
        {
            throw(new Exception("One should not invoke TimeParser Output method"));
        }

        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translate, out string expr)
        {
            throw(new Exception("One should not invoke TimeParser Output method"));
        }
    }
}
