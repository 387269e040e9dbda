/*
 * Parses and offers completions for a dash-separated year-month-day date, one piece at a time,
 * then turns the result into a LINQ expression or SQL text. State steps through Begin (only when a
 * begin token is set), Year, YearSep, Month, MonthSep and Day. MatchOps lists candidate values for
 * the current stage, while ParseExpr consumes input, stores YVal, MVal or DVal and advances State.
 * Parsing a day hands control to a new TimeParser at its Hour stage, and Deserialize later
 * combines the values of both parsers. A member path ending in DataProperty may be given instead
 * of a literal; it sets ValueExpr, so Output and ToSql emit a member access rather than a
 * constant.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using System.Collections;
using System.Reflection;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange {
    public class DateParser : DataParserBase {
        public enum Stage {
            Begin,
            Year, 
            YearSep,
            Month,
            MonthSep, 
            Day,
            End
        }
        /// <summary>
        /// Separator expected between year and month and between month and day; it is static, so it
        /// is shared by every instance.
        /// </summary>
        public static string SepToken = "-";
        /// <summary>
        /// Bounds used only when offering years for blank input in the Year stage: a year y is
        /// offered when MinYear &lt;= y &lt; MaxYear, so 1950 is offered and 2020 is not.
        /// </summary>
        public static int MaxYear = 2020;
        public static int MinYear = 1950;
        /// <summary>
        /// Kind that Deserialize converts its result to before returning it.
        /// </summary>
        DateTimeKind _parseAs = DateTimeKind.Local;
        public virtual DateTimeKind ParseAs { get { return _parseAs; } set { _parseAs = value; } }
        /// <summary>
        /// Current parsing stage; starts at Year and moves to Begin only when BeginToken is set.
        /// </summary>
        public Stage State = Stage.Year;
        /// <summary>
        /// Parsed year, month and day; -1 means the part has not been parsed yet, and CurrVal reads
        /// or writes whichever one matches State.
        /// </summary>
        public int YVal = -1;
        public int MVal = -1;
        public int DVal = -1;
        /// <summary>
        /// Created when the day is parsed so that parsing continues into the time; ResetState
        /// clears it, and Deserialize needs it to be set.
        /// </summary>
        public TimeParser timeParser;
        /// <summary>
        /// Declared type of the target member; when it is Nullable&lt;DateTime&gt;, Output and
        /// ToSql unwrap it through Value.
        /// </summary>
        public Type MemberType = typeof(DateTime);
        public DateParser() : base()
        {
            
        }
        /// <summary>
        /// Setting a begin token makes parsing start at Begin so that token is matched first; a
        /// null token starts directly at Year.
        /// </summary>
        public override string BeginToken { get { return base.BeginToken; } set { State = value == null? Stage.Year: Stage.Begin; base.BeginToken = value; } }
        public DateParser(DateTimeKind PersistTo) : this()
        {
            _parseAs = PersistTo;
        }
        /// <summary>
        /// Copies keep the same target kind and get this instance's parameters through
        /// LoadParameters.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            DateParser dp = new DateParser(_parseAs);
            LoadParameters(dp);
            return dp;
        }
        /// <summary>
        /// Sorts the members, then marks tk and every member after it in sort order as orphaned, or
        /// marks all of them when tk is null; a tk not in the list orphans nothing. The time
        /// parser's members are always cleared in full, because the time follows the date.
        /// </summary>
        public override void RemoveMember(TextToken tk)
        {
            bool start = tk == null;
            _members.Sort();
            foreach (TextToken t in _members)
            {
                if (!start && t == tk)
                {
                    start = true;
                }
                if (start)
                {
                    t.Orphaned = true;
                }
            }
            if(timeParser != null)
            {
                timeParser.RemoveMember(null);
            }
            _members.Remove(tk);
        }
        /// <summary>
        /// Yields every year from "0000" to "3000", left-padded to four digits, so 7 becomes
        /// "0007"; the equal widths keep the length-keyed lookup in ParseExpr free of collisions.
        /// </summary>
        private IEnumerable<string> GetYears()
        {
            int year;
            for (year = 0; year <= 3000; year++)
            {
                string yStr = year.ToString();
                int howlen = yStr.Length;
                if (howlen < 4)
                {
                    for (int i = 0; i < 4 - howlen; i++)
                    {
                        yStr = "0" + yStr;
                    }
                }
                yield return yStr;
            }
        }        
        /// <summary>
        /// Yields "01" to "12"; a char plus a string concatenates, so '0' + "5" gives "05".
        /// </summary>
        private IEnumerable<string> GetMonths()
        {
            int mon;
            for (mon = 1; mon <= 12; mon++)
            {                
                if(mon < 10)
                {
                    yield return '0' + mon.ToString(); //integer include as -zero before
                    continue;
                }
                yield return mon.ToString();
            }
        }
        /// <summary>
        /// The last day depends on MVal and YVal, so the month and year must be parsed first.
        /// February follows the Gregorian leap rule: 2000 gives 29, 1900 gives 28, 2024 gives 29.
        /// Before August, odd months have 31 days and even months 30; August has 31; after August
        /// the pattern flips, so September and November have 30.
        /// </summary>
        private IEnumerable<string> GetDays()
        {
            //find days
            int lastDay;
            if (MVal == 2)
            {
                if (YVal % 4 == 0)
                {
                    if (YVal % 100 != 0 || YVal % 400 == 0)
                    {
                        lastDay = 29;
                    }
                    else
                    {
                        lastDay = 28;
                    }
                }
                else
                {
                    lastDay = 28;
                }
            }
            else if (MVal == 8)
            {
                lastDay = 31;
            }
            else if (MVal < 8)
            {
                lastDay = (MVal % 2 == 0 ? 30 : 31);
            }
            else
            {
                lastDay = (MVal % 2 == 1 ? 30 : 31);
            }

            int day;
            for (day = 1; day <= lastDay; day++)
            {
                if (day < 10)
                {
                    yield return '0' + day.ToString(); //integer include as -zero before
                    continue;
                }
                yield return day.ToString();
            }
        }
        /// <summary>
        /// Candidate strings for the current stage; null for the Begin, End and separator stages,
        /// which are handled before this is read.
        /// </summary>
        private IEnumerable<string> CurrOptions
        {
            get
            {
                switch (State)
                {
                    case Stage.Year:
                        return GetYears();
                    case Stage.Month:
                        return GetMonths();
                    case Stage.Day:
                        return GetDays();
                    default:
                        return null;
                }
            }
        }
        /// <summary>
        /// Routes reads and writes to the field of the current stage; outside Year, Month and Day,
        /// reads give -1 and writes are ignored.
        /// </summary>
        private int CurrVal
        {
            get
            {
                switch (State)
                {
                    case Stage.Year:
                        return YVal;
                    case Stage.Month:
                        return MVal;
                    case Stage.Day:
                        return DVal;
                    default:
                        return -1;
                }
            }
            set
            {
                switch (State)
                {
                    case Stage.Year:
                        YVal = value;
                        break;
                    case Stage.Month:
                        MVal = value;
                        break;
                    case Stage.Day:
                        DVal = value;
                        break;
                }
            }
        }
        /// <summary>
        /// Returns to the first stage, Begin or Year, and drops the time parser so that a new one
        /// is built when a day is parsed again; YVal, MVal and DVal are left as they are.
        /// </summary>
        public override void ResetState()
        {
            base.ResetState();
            State = BeginToken == null? Stage.Year: Stage.Begin;
            StateID = (int)State;
            timeParser = null;
        }
        /// <summary>
        /// Builds completion hits without consuming input. Edge tokens and separators go to the
        /// base helpers. Otherwise the options are filtered by an exact match on StrToken once the
        /// input has ended, or by a prefix match on TokenStr while typing.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            string StrToken;
            if (State == Stage.Begin || State == Stage.End)
            {
                return MatchEdge(State == Stage.Begin, pos, TokenStr, out Hits, out Hints);
            }
            else
            {
                if(State == Stage.YearSep || State == Stage.MonthSep)
                {
                    return MatchWord(SepToken, pos, TokenStr, out Hits, out Hints);
                }
                Error = "";
                Hints = "";
                Hits = null;
                // Built on first use from DataProperty; with DataProperty "Created" it matches
                // "a.Created" or "a.b.Created.Value".
                if (reg_memb == null)
                {
                    reg_memb = new Regex(@"\b(?<n>\w+(?:\.\w+)*)\." + DataProperty + @"(?<v>\.Value)?\b", RegexOptions.Compiled);
                }
                TextToken tk;
                int currYear = DateTime.Now.Year;
                bool ended = LexicContext.IsInputEnded(TokenStr, out StrToken);
                IEnumerable<string> hitlist;
                //if found, add to hits
                if (State == Stage.Year)
                {
                    // Sorts future years first, then the current year, then past years, each group
                    // nearest to the current year first; with prefix "19" every hit is in the
                    // past, so 1999 comes before 1998.
                    hitlist = from s in CurrOptions //descending, nearest now
                              orderby Math.Sign(int.Parse(s) - currYear) descending,
                                        Math.Abs(int.Parse(s) - currYear),
                                        int.Parse(s) descending
                              where ended && s == StrToken || !ended && s.StartsWith(TokenStr)
                              select s;
                }
                else
                {
                    hitlist = from s in CurrOptions
                              where ended && s == StrToken || !ended && s.StartsWith(TokenStr)
                              select s;
                }                
                // When no option matches, the finished input may still be a member path; that hit
                // points at ExitNode so that the next step goes past the date.
                if (hitlist.Count() == 0)
                {
                    if (!ended)
                    {
                        Hits = null;
                        MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                    Match m = reg_memb.Match(StrToken);
                    if (!m.Success)
                    {
                        Hits = null;
                        MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                    tk = LexicContext.SeedToken.CreateNew();
                    tk.Token_ = m.Value;
                    tk.Pos = pos;
                    tk.TokenType = TextToken.Kind.Value;
                    tk.ExprNode = this.ExitNode;
                    Hits = new List<TextToken>();
                    Hits.Add(tk);
                    MatchState = ExprMatchState.Matched;
                    return true;
                }
                Hits = new List<TextToken>();
                foreach (string s in hitlist)
                {
                    tk = LexicContext.SeedToken.CreateNew();
                    tk.Token_ = s;
                    tk.Pos = pos;
                    tk.TokenType = TextToken.Kind.Value;
                    // Each value hit stays on this node, so the separator or the next part is
                    // matched here next.
                    tk.ExprNode = this;//self, because did not match match separator
                    // With blank input in the Year stage, the list is cut to the MinYear..MaxYear
                    // range instead of offering all 3001 years.
                    if (State == Stage.Year && TokenStr.Trim() == "")
                    {
                        int y = int.Parse(s);
                        if (y >= MinYear && y < MaxYear)
                        {
                            Hits.Add(tk);
                        }                        
                        continue;
                    }
                    Hits.Add(tk);
                }                
                // Several hits, or a single hit while deleting, leave the match Incomplete;
                // otherwise it is Matched.
                if(Hits.Count > 1 ||
                    Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting)
                {
                    MatchState = ExprMatchState.Incomplete;
                }
                else
                {
                    MatchState = ExprMatchState.Matched;
                }
                return true;
            }
        }
        /// <summary>
        /// Consumes input for the current stage and advances State. Values are tried first, then a
        /// member path; edge and separator stages use the base helpers with callbacks that choose
        /// the next stage.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            SortedDictionary<int, string> candy = new SortedDictionary<int, string>();
            if (State == Stage.Begin || State == Stage.End)
            {
                return ParseEdge(State == Stage.Begin, pos, InStr, NextToken, out offset, out Tokens, out failPos, delegate (TextToken tk, TextToken ntk) {
                    if (State == Stage.Begin)
                    {
                        this.SetToken(tk, this, (int)Stage.Year, ntk);
                    }
                    else
                    {
                        ExitNode.SetToken(tk, this, ExitState, ntk);
                    }
                });
            }
            else
            {
                if(State == Stage.YearSep || State == Stage.MonthSep)
                {
                    return ParseWord(DateParser.SepToken, pos, InStr, NextToken, out offset, out Tokens, out failPos, delegate (TextToken tk, TextToken ntk) {
                        // After a separator, YearSep leads to Month and MonthSep leads to Day.
                        tk.LeftSkip = false;
                        this.SetToken(tk, this, (int)(State == Stage.YearSep? Stage.Month: Stage.Day), ntk);
                    });
                }
                Error = "";
                offset = 0;
                failPos = -1;
                Tokens = null;
                //priority: current options > member > default
                foreach (string s in CurrOptions)
                {
                    if (LexicContext.StartAt(s, pos, InStr))
                    {
                        candy.Add(s.Length, s);
                    }
                }
                if (candy.Count > 0)
                {
                    KeyValuePair<int, string> longest = candy.Last();
                    Tokens = new List<TextToken>();
                    TextToken token = LexicContext.SeedToken.CreateNew();
                    token.Pos = pos;
                    token.Token_ = longest.Value;
                    token.TokenType = TextToken.Kind.Value;
                    // The attached callback resets the current part to -1 and removes the token
                    // from Entries and the members, then forwards to Resetter if one is set.
                    token.Attach((TextToken t) =>
                    {
                        CurrVal = -1;
                        Entries.Remove(t);
                        RemoveMember(t);
                        if (Resetter != null)
                        {
                            Resetter(t);
                        }
                    });
                    Tokens.Add(token);
                    offset += longest.Key;
                    LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                    // Stores the numeric value, so "07" in the Month stage sets MVal to 7, which
                    // GetDays then relies on.
                    CurrVal = int.Parse(longest.Value);
                    switch (State)
                    {
                        case Stage.Year:
                            SetToken(token, this, (int)Stage.YearSep, NextToken);
                            // Without a begin token, the first year marks the start of the
                            // expression; false tells the callback that the value is a literal.
                            if(BeginToken == null && ExprEnterCallback != null)
                            {
                                ExprEnterCallback(token.Token_, false, Tokens);
                            }
                            break;
                        case Stage.Month:
                            token.LeftSkip = false;
                            SetToken(token, this, (int)Stage.MonthSep, NextToken);
                            break;
                        case Stage.Day:
                            token.LeftSkip = false;
                            // The day hands the token to a new TimeParser at Hour, which inherits
                            // BlockMode and the end token, so the closing token is handled after
                            // the time.
                            timeParser = new TimeParser();
                            timeParser.Parent_ = this;
                            timeParser.BlockMode = this.BlockMode;
                            timeParser.EndToken = EndToken;
                            timeParser.SetToken(token, this, (int)TimeParser.Stage.Hour, NextToken);
                            break;
                    }
                    MatchState = ExprMatchState.SuccessMatch;
                    return true;
                }
                else
                {                    
                    //match value: no delimiter
                    Match m = null;
                    if (reg_memb == null)
                    {
                        reg_memb = new Regex(@"\b(?<n>\w+(?:\.\w+)*)\." + DataProperty + @"(?<v>\.Value)?\b", RegexOptions.Compiled);
                    }
                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                    m = reg_memb.Match(nexttk);
                    // Fails unless the member regex matches and offset exceeds nexttk.Length -
                    // pos. Input that is still a prefix of a valid option, such as "20" in the
                    // Year stage, reports Incomplete instead of NotMatchStop.
                    if ((offset <= nexttk.Length - pos) || !m.Success)
                    {
                        IEnumerable<string> others = from s in CurrOptions 
                                                        where s.StartsWith(nexttk) 
                                                        select s;
                        if (others.Count() == 0)
                        {
                            MatchState = ExprMatchState.NotMatchStop;
                        }
                        else
                        {
                            MatchState = ExprMatchState.Incomplete;
                        }
                        failPos = pos;
                        return false;
                    }
                    else
                    {
                        Tokens = new List<TextToken>();
                        TextToken tk = LexicContext.SeedToken.CreateNew();
                        tk.Pos = pos;
                        tk.Token_ = nexttk.TrimEnd(); //separated size -----------
                        tk.TokenType = TextToken.Kind.Value;
                        tk.Attach((TextToken t) =>
                        {
                            ValueExpr = null;
                            Entries.Remove(t);
                            RemoveMember(t);
                        });
                        // A non-null ValueExpr makes Output and ToSql emit a member access instead
                        // of a constant; the attached callback clears it again.
                        ValueExpr = tk.Token_;
                        Tokens.Add(tk);
                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                        // Without an end token, control passes straight to the exit node;
                        // otherwise the End stage must consume the closing token first.
                        if (EndToken == null)
                        {
                            ExitNode.SetToken(tk, this, ExitState, NextToken);
                        }
                        else
                        {
                            SetToken(tk, this, (int)Stage.End, NextToken);
                        }
                        MatchState = ExprMatchState.SuccessMatch;
                        if (BeginToken == null && ExprEnterCallback != null)
                        {
                            ExprEnterCallback(tk.Token_, true, Tokens);
                        }
                        return true;
                    }
                }
            }
        }
        /// <summary>
        /// Formats as "yyyy-MM-dd HH:mm:ss.fff" with the invariant culture and appends " Ltc" for
        /// local times; Utc and Unspecified values both get " Utc".
        /// </summary>
        public string Serialize(DateTime data) 
        {
            //.NETTYPE_Time
            string ret;
            //*in any case, stored as '.NET REP TIME'
            if (data.Kind == DateTimeKind.Local)
            {
                ret = data.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                ret += " Ltc";
            }
            else
            {
                ret = data.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                ret += " Utc";
            }
            return ret;
        }
        /// <summary>
        /// Requires the day to have been parsed so that timeParser exists. Out-of-range parts make
        /// the DateTime constructor throw ArgumentOutOfRangeException. The time parser decides
        /// whether the value is local or UTC, and an HVal of -1 yields midnight.
        /// </summary>
        public DateTime Deserialize()
        {
            DateTime ret;            
            DateTimeKind kind = timeParser.LocalTime? DateTimeKind.Local: DateTimeKind.Utc;
            if(timeParser.HVal == -1)
            {
                ret = new DateTime(YVal, MVal, DVal, 0, 0, 0, kind);
            }
            else
            {
                if(timeParser.milliParser.MilliSeconds == 0)
                {
                    ret = new DateTime(YVal, MVal, DVal, timeParser.HVal, timeParser.MVal, timeParser.SVal, kind);
                }
                else
                {
                    ret = new DateTime(YVal, MVal, DVal, timeParser.HVal, timeParser.MVal, timeParser.SVal, timeParser.milliParser.MilliSeconds, kind);
                }
            }            
            //rectlify ret for deserialization (rendering output format)
            switch (ParseAs)
            {
                case DateTimeKind.Utc:
                    if (ret.Kind != DateTimeKind.Utc)
                    {
                        ret = DateTime.SpecifyKind(ret.ToUniversalTime(), DateTimeKind.Utc);
                    }
                    return ret;
                case DateTimeKind.Local:
                    if (ret.Kind != DateTimeKind.Local)
                    {
                        ret = DateTime.SpecifyKind(ret.ToLocalTime(), DateTimeKind.Local);
                    }
                    return ret;
                default:
                    ret = DateTime.SpecifyKind(ret.ToLocalTime(), DateTimeKind.Unspecified);
                    return ret;
            }
        }

        /// <summary>
        /// A literal date becomes a constant of MemberType. A member path becomes p.DataProperty,
        /// with .Value appended for nullable members so the result has DateTime type.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string expr)
        {
            if (ValueExpr == null)
            {
                DateTime dt = Deserialize();
                expr = translatestr ? string.Format(StringResources.UTCTimeFmt, dt.ToShortDateString() + " " + dt.ToShortTimeString()) : "";
                return Expression.Constant(dt, MemberType);
            }
            expr = translatestr ? ValueExpr : "";
            MemberExpression me;
            me = Expression.PropertyOrField(p, DataProperty);
            if (MemberType.IsGenericType && MemberType.GetGenericTypeDefinition() == typeof(System.Nullable<>))
            {
                me = Expression.PropertyOrField(me, "Value");
            }
            return me;
        }
        /// <summary>
        /// Appends SQL text: a literal date is quoted using DateTime's default string form. A
        /// member path reads the property from entity by reflection, and a nullable member without
        /// a value sets ValueIsNull and appends NULL.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            if (ValueExpr == null)
            {
                DateTime dt = Deserialize();
                expr = translatestr ? string.Format(StringResources.UTCTimeFmt, dt.ToShortDateString() + " " + dt.ToShortTimeString()) : "";
                sqlexpr.FilterExpr.Append("'" + dt + "'");
                return;
            }
            expr = translatestr ? ValueExpr : ""; 
            PropertyInfo p = this.EntityType.GetProperty(DataProperty);
            object dtvalue = p.GetValue(entity, null);
            if (MemberType.IsGenericType && MemberType.GetGenericTypeDefinition() == typeof(System.Nullable<>))
            {
                p = typeof(System.Nullable<DateTime>).GetProperty("HasValue");
                bool HasValue = (bool)p.GetValue(dtvalue, null);
                if (HasValue)
                {
                    p = typeof(System.Nullable<DateTime>).GetProperty("Value");
                    dtvalue = p.GetValue(dtvalue, null);
                }
                else
                {
                    sqlexpr.ValueIsNull = true;
                }
            }
            if (!sqlexpr.ValueIsNull)
            {
                sqlexpr.FilterExpr.Append("'" + dtvalue + "'");
            }
            else
            {
                sqlexpr.FilterExpr.Append("NULL");
            }
        }
        /// <summary>
        /// -1 until the owner assigns the state that the exit node should enter after the date.
        /// </summary>
        int _exitState = -1;
        public override int ExitState { get { return _exitState; } set { _exitState = value; } }
        IExpressionNode _exitNode = null;
        /// <summary>
        /// Falls back to this node when no exit node has been assigned.
        /// </summary>
        public override IExpressionNode ExitNode { get { if (_exitNode == null) { return this; } return _exitNode; } set { _exitNode = value; } }
        /// <summary>
        /// Exposes the stage as an integer, so setting it moves State directly.
        /// </summary>
        public override int StateID { get { return (int)State; } set { State = (Stage)value; } }
        Regex reg_memb;
        public override bool CanSubParse { get { return true; } }
        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public override bool SpaceTrigger { get { return true; } set { } }
    }
}
