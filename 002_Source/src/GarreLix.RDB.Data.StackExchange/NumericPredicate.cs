/*
 * Builds a filter predicate for one numeric property in a typed query language. Text is parsed in
 * steps, moving through the Param, Op and Value states. A parsed predicate can then become either
 * a LINQ expression tree or a SQL WHERE fragment. MatchOps offers the operators or value tokens
 * that match partial input. ParseExpr consumes input at a position, stores the chosen operator in
 * CompareOp and the raw text in Value, and passes each token on to the parent expression. Output
 * and ToSql both read those two members, so they only work after ParseExpr has set an operator,
 * and a value too unless the operator ends in "null".
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Data;
using System.Data.SqlClient;

using System.Transactions;
using System.Xml.Linq;

using System.Security;
using System.Security.Cryptography;

using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;


namespace GarreLix.RDB.Data.StackExchange
{   
	public class NumericPredicate: UnitPredicateBase
    {

        /// <summary>
        /// Turns value text into a typed constant. Output uses it for literal values, and the
        /// constructor calls it once with an empty string to get nullValue.
        /// </summary>
        public ValueParser ValParser = null;
        /// <summary>
        /// What ValParser returned for an empty string. Output uses it as the constant for the "is
        /// null" and "is not null" operators whenever the member type is not Nullable&lt;T&gt;.
        /// </summary>
        private object nullValue;

        /// <summary>
        /// Leaves the entity metadata unset. An instance made here has only the six comparison
        /// operators and no parser, so Output and ToSql cannot be used on it until those members
        /// are assigned.
        /// </summary>
        public NumericPredicate(): base()
        {
        }

        public NumericPredicate(string setpath, string setname, System.Type etype, System.Type mtype,
            string property, string name, bool canbenull, bool wrapped, ValueParser parser):
            base()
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
            // The _ops field initializer has already run at this point. So for nullable members
            // the null operators are appended after the six comparisons, and only those instances
            // can ever match "is null" or "is not null".
            if (NullableVal)
            {
                foreach (OperatorBase op in NullOps) _ops.Add(op);
                nullValue = parser("");
            }
        }

        /// <summary>
        /// Goes through the full constructor so the nullable operators and nullValue are rebuilt.
        /// Only EOF is copied across; parse state, CompareOp and Value start empty on the clone.
        /// </summary>
        public override UnitPredicateBase Clone()
        {
            NumericPredicate clone = new NumericPredicate(SetPath_, SetName_, EntityType, MemberType,
                PropertyName_, DisplayLabel, NullableVal, Wrapped, ValParser);
            clone.EOF = EOF;
            return clone;
        }

        /// <summary>
        /// Copies only EOF, so the new node has no entity type, property or parser.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            NumericPredicate expr = new NumericPredicate();
            expr.EOF = EOF;
            return expr;
        }

        /// <summary>
        /// Each instance gets its own list, so appending the null operators in the constructor
        /// never affects any other predicate.
        /// </summary>
        private List<OperatorBase> _ops = new List<OperatorBase>(new OperatorBase[] {
            OperatorBase.GetInstance(">"),
            OperatorBase.GetInstance(">="),
            OperatorBase.GetInstance("<"),
            OperatorBase.GetInstance("<="),
            OperatorBase.GetInstance("=="),
            OperatorBase.GetInstance("!="),
        });

        public override List<OperatorBase> Operators
        {
            get { return _ops; }
            set { _ops = value; }
        }

        public override string SetPath_ { get; set; }
        public override string SetName_ { get; set; }
        public override string PropertyName_ { get; set; }
        public string DisplayLabel { get; set; }

        public override bool NullableVal { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Stores the text form of val. A null val throws NullReferenceException here.
        /// </summary>
        public override void SetValue(object val)
        {
            Value = val.ToString();
        }

        /// <summary>
        /// Offers completion candidates for TokenStr in the current state. Returning true with null
        /// Hits means accept and do nothing; that is the result while deleting an empty token.
        /// MatchState tells the caller whether the input was matched, left incomplete, or rejected.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null;
                return true;
            }
            switch (State)
            {
                // The parameter name belongs to the parent expression. Once the parent narrows the
                // input to exactly one hit, the predicate advances so the next keystrokes are
                // matched as operators.
                case TextToken.Kind.Param:
                    bool r = Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
                    if (r && Hits.Count == 1)
                    {
                        State = TextToken.Kind.Op;
                    }
                    MatchState = ExprMatchState.Delegated;
                    return r;
                case TextToken.Kind.Op:
                    bool ended;
                    string suffix;
                    IEnumerable<OperatorBase> ops;
                    TextToken tk;

                    // Input counts as ended only if the trailing suffix, or the whole token when
                    // there is no suffix, is not in NoSepOpPrefix. If it is listed, the text may
                    // still grow into a longer operator, so it is matched as unfinished.
                    ended = LexicContext.IsInputEnded(TokenStr, out suffix);
                    if (ended)
                    {
                        ended = suffix != ""
                            ? !NoSepOpPrefix.Contains(suffix)
                            : !NoSepOpPrefix.Contains(TokenStr);
                    }
                    // An ended input is matched by its suffix alone; otherwise the full token is
                    // compared against each operator as a possibly partial match.
                    string tkstr = ended ? suffix : TokenStr;
                    ops = from s in _ops where s.IsAMatch(tkstr, ended) select s;
                    if (ops.Count() == 0)
                    {
                        Hits = null;
                        MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
                    // Operator hits point their ExprNode at this predicate. Value hits further
                    // down point at Parent_ instead.
                    Hits = new List<TextToken>();
                    foreach (OperatorBase op in ops)
                    {
                        tk = LexicContext.SeedToken.CreateNew();
                        tk.Token_ = op.OP;
                        tk.Alias = op.Alias;
                        tk.Pos = pos;

                        tk.TokenType = TextToken.Kind.Op;
                        tk.ExprNode = this;
                        Hits.Add(tk);
                    }
                    // Several candidates, or a single one while the user is deleting, leave the
                    // choice open, so the match is only Incomplete.
                    if (Hits.Count > 1
                        || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting)
                        )
                    {
                        MatchState = ExprMatchState.Incomplete;
                    }
                    else
                    {
                        MatchState = ExprMatchState.Matched;
                    }
                    return true;
                case TextToken.Kind.Value:
                    Hits = new List<TextToken>();
                    int next;
                    string deli;
                    // With a "]" delimiter the whole token, bracket included, becomes the value.
                    // Other delimiters cut the token at next and are kept as the token's
                    // separator.
                    if (IsValueEnded(0, TokenStr, out next, out deli))
                    {
                        tk = LexicContext.SeedToken.CreateNew();
                        tk.Token_ = deli == "]" ? TokenStr : TokenStr.Substring(0, next);
                        tk.Pos = pos;
                        tk.AppendBreak = true;
                        tk.TokenType = TextToken.Kind.Value;
                        tk.ExprNode = Parent_;
                        if(deli != null && deli != "]") tk.Separator = deli;
                        Hits.Add(tk);
                        Value = tk.Token_;
                        MatchState = ExprMatchState.Matched;
                        return true;
                    }
                    // An unfinished number still returns true but carries a hint and an Incomplete
                    // state, so the editor keeps waiting for more input.
                    Hints = Resources.StringResources.NumValHint;
                    MatchState = ExprMatchState.Incomplete;
                    return true;
                default:
                    MatchState = ExprMatchState.NotMatchStop;
                    Hits = null;
                    return false;
            }
        }

		/// <summary>
		/// Consumes one step of InStr starting at pos. On success it returns the tokens, sets
		/// offset to the characters used (trailing space included), and hands control on through
		/// SetToken. On failure it returns false with failPos set to pos and MatchState saying
		/// whether more input could still lead to a match.
		/// </summary>
		public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;
            
            switch (State)
            {
                case TextToken.Kind.Param:
                    throw new Exception("shouldn't call this branch.");
                case TextToken.Kind.Op:
                    // Keying by operator length and taking the last entry picks the longest
                    // operator that starts at pos. For input ">=5", both ">" (key 1) and ">=" (key
                    // 2) match, and ">=" wins.
                    SortedDictionary<int, OperatorBase> opds = new SortedDictionary<int, OperatorBase>();
                    foreach (OperatorBase o in _ops)
                    {
                        if(LexicContext.StartAt(o.OP, pos, InStr))
                        {
                            opds.Add(o.OP.Length, o);
                        }
                    }
                    if (opds.Count > 0)
                    {
                        KeyValuePair<int, OperatorBase> kvp = opds.Last();
                        Tokens = new List<TextToken>();
                        TextToken tk = LexicContext.SeedToken.CreateNew();
                        tk.Pos = pos;
                        tk.Token_ = kvp.Value.OP;
                        tk.TokenType = TextToken.Kind.Op;
                        // Undoes this step when the token is reset: forgets the operator and
                        // removes the token from the entries and members. The shared Resetter runs
                        // only if this predicate began parsing at the operator stage.
                        ExpressionResetHandler rhdl = (t) =>
                        {
                            CompareOp = null;
                            Entries.Remove(t);
                            RemoveMember(t);
                            if (Resetter != null && InitState == TextToken.Kind.Op)
                                Resetter(t);
                        };
                        tk.Attach(rhdl);
                        Tokens.Add(tk);
                        offset += kvp.Key;
                        LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                        CompareOp = kvp.Value;
                        // The "is null" and "is not null" operators take no operand, so the token
                        // goes straight to the parent, skipping the Value state. An ExitState of
                        // -1 is sent as 1. A member-access FilterExpr forwards it to its outer
                        // expression instead.
                        if (CompareOp.OP.EndsWith("null"))
                        {
                            if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                (Parent_ as FilterExpr).OutterExpr.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                            else Parent_.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        }
                        else
                        {
                            // Any other operator moves this predicate on to expect a value.
                            SetToken(tk, this, (int)TextToken.Kind.Value, NextToken);
                        }
                        MatchState = ExprMatchState.SuccessMatch;

                        return true;
                    }
                    // Nothing matched whole. If the next token is the start of some operator, for
                    // example "<" typed on the way to "<=", the input is incomplete rather than
                    // rejected.
                    string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                    IEnumerable<OperatorBase> ops = from s in _ops where s.OP.StartsWith(nexttk) select s;
                    if (ops.Count() == 0)
                    {
                        MatchState = ExprMatchState.NotMatchStop;
                    }
                    else
                    {
                        MatchState = ExprMatchState.Incomplete;
                    }
                    
                    failPos = pos;
                    return false;
                case TextToken.Kind.Value:
                    Tokens = new List<TextToken>();
                    int next1;
                    string deli;

                    // Only bracketed values keep their "]" in the token text. Output and ToSql
                    // later trim brackets and spaces before using the value.
                    if (IsValueEnded(pos, InStr, out next1, out deli))
                    {
                        TextToken tk = LexicContext.SeedToken.CreateNew();
                        tk.Token_ = InStr.Substring(pos, next1 - pos);
                        if (deli != null && deli == "]") tk.Token_ += deli;
                        tk.Pos = pos;
                        tk.TokenType = TextToken.Kind.Value;
                        // Resetting the value clears Value and returns the predicate to the
                        // operator state, so re-entered text is parsed as a value again.
                        ExpressionResetHandler rhdl = (t) =>
                        {
                            Value = "";
                            State = TextToken.Kind.Op;
                            this.Parent_.Entries.Remove(t);
                            RemoveMember(t);
                            if (Resetter != null && InitState == TextToken.Kind.Value)
                                Resetter(t);
                        };
                        tk.Attach(rhdl);
                        Tokens.Add(tk);
                        Value = tk.Token_;
                        offset += tk.Token_.Length;
                        // Space after the value is skipped using BlockMode, and that space counts
                        // toward offset.
                        LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);
                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                            (Parent_ as FilterExpr).OutterExpr.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        else Parent_.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        MatchState = ExprMatchState.SuccessMatch;
                        // The enter callback fires only when parsing began at the value stage. The
                        // set callback fires on every accepted value.
                        if(InitState == State && ExprEnterCallback != null)
                        {
                            ExprEnterCallback(Value, false, Tokens);
                        }
                        if (ExprSetCallback != null)
                        {
                            ExprSetCallback(Value, false, Tokens);
                        }
   
                        return true;
                    }
                    else if (UnitPredicateBase.EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
                    {
                        TextToken tk = LexicContext.SeedToken.CreateNew();
                        tk.Token_ = pos > 0 ? InStr.Substring(pos).TrimEnd() : InStr.TrimEnd();
                        tk.Pos = pos;
                        tk.TokenType = TextToken.Kind.Value;
                        ExpressionResetHandler rhdl = (t) =>
                        {
                            Value = "";
                            State = TextToken.Kind.Op;
                            this.Parent_.Entries.Remove(t);
                            RemoveMember(t);
                            if (Resetter != null && InitState == TextToken.Kind.Value)
                                Resetter(t);
                        };
                        tk.Attach(rhdl);
                        Tokens.Add(tk);
                        Value = tk.Token_;
                        offset += tk.Token_.Length;
                        if(Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                            (Parent_ as FilterExpr).OutterExpr.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        else Parent_.SetToken(tk, this, ExitState == -1 ? 1 : ExitState, NextToken);
                        MatchState = ExprMatchState.SuccessMatch;
                        if (InitState == State && ExprEnterCallback != null)
                        {
                            ExprEnterCallback(Value, false, Tokens);
                        }
                        if (ExprSetCallback != null)
                        {
                            ExprSetCallback(Value, false, Tokens);
                        }
                        
                        return true;
                    }
                    failPos = pos;
                    MatchState = ExprMatchState.NotMatchStop;
                    return false;
                default:
                    MatchState = ExprMatchState.NotMatchStop;
                    return false;
            }
		}

        /// <summary>
        /// Holds the member access built by the most recent Output call and is overwritten on each
        /// call.
        /// </summary>
        MemberExpression MembExpr;

        /// <summary>
        /// The three shorter overloads fill in defaults: no second parameter, and a display string
        /// built unless translatestr is false.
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
        /// <summary>
        /// Builds a comparison between property PropertyName_ on d and a right-hand side. Also
        /// returns a readable form in strexpr made from the operator's Format, the translated
        /// property name and, for non-null operators, the trimmed value.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            PropertyInfo info = EntityType.GetProperty(PropertyName_);
            MembExpr = Expression.MakeMemberAccess(d, info);
            Expression result = null;
            Expression valexpr;
            if (!CompareOp.OP.EndsWith("null"))
            {
                // Detects a value that refers to the same property on another object. With
                // PropertyName_ "Amount", the value "x.Amount" reads Amount from p, and
                // "x.Amount.Value" reads Amount.Value from p. Any other value is parsed as a
                // constant.
                Match m = Regex.Match(Value, @"(?<n>\w+(?:\.\w+)*)\." + PropertyName_ + @"(?<v>\.Value)?");
                if (!m.Success)
                {
                    // Brackets and spaces are trimmed before parsing, so "[12]" is passed to
                    // ValParser as "12".
                    valexpr = Expression.Constant(ValParser(Value.Trim("[] ".ToCharArray())), MemberType);
                }
                else
                {
                    valexpr = Expression.PropertyOrField(p, PropertyName_);
                    if (m.Groups["v"] != null && m.Groups["v"].Captures.Count > 0)
                    {
                        valexpr = Expression.PropertyOrField(valexpr, "Value");
                    }                    
                }
            }
            else
            {
                valexpr = Expression.Constant(nullValue, MemberType);
            }
            switch (CompareOp.OP)
            {
                case ">": result = Expression.GreaterThan(MembExpr, valexpr); break;
                case ">=": result = Expression.GreaterThanOrEqual(MembExpr, valexpr); break;
                case "<": result = Expression.LessThan(MembExpr, valexpr); break;
                case "<=": result = Expression.LessThanOrEqual(MembExpr, valexpr); break;
                case "==": result = Expression.Equal(MembExpr, valexpr); break;
                case "is null":
                    // For Nullable<T> members the null tests are built on HasValue. Other types
                    // are compared with nullValue.
                    if (MemberType.IsGenericType && (MemberType.GetGenericTypeDefinition() == typeof(Nullable<>)))
                        result = Expression.Not(Expression.PropertyOrField(MembExpr, "HasValue"));
                    else result = Expression.Equal(MembExpr, valexpr);
                    break;
                case "!=":result = Expression.NotEqual(MembExpr, valexpr); break;
                case "is not null":
                    if (MemberType.IsGenericType && (MemberType.GetGenericTypeDefinition() == typeof(Nullable<>)))
                        result = Expression.PropertyOrField(MembExpr, "HasValue");
                    else result = Expression.NotEqual(MembExpr, valexpr);
                    break;
            }
            if (!CompareOp.OP.EndsWith("null"))
            {
                // With translatestr false no resource lookup or formatting is done and strexpr is
                // empty.
                strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value.Trim("[] ".ToCharArray())) : "";
            }
            else
            {
                strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
            }
            return result;
        }

        /// <summary>
        /// Appends this predicate's SQL condition to sqlexpr.FilterExpr and returns its display
        /// text in expr. The column reference is either the current path of an appended path, or
        /// the schema-mapped SetPath_ plus the quoted SetName_. DisplayLabel, wrapped in the
        /// repository's quote characters, is added to it as the column name.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            string stblref;
            string vstr;
            if (sqlexpr.PathAppended)
            {
                stblref = sqlexpr.CurrentPath;
            }
            else
            {
                stblref = rspecs.mapSchema(SetPath_) + rspecs._elq + SetName_ + rspecs._erq + ".";
            }
            stblref += rspecs._elq + DisplayLabel + rspecs._erq;

            vstr = null;
            
            if (!CompareOp.OP.EndsWith("null"))
            {
                // As in Output, a value like "x.Amount" is treated as a reference. Here it is
                // resolved against the entity object at this moment, not kept as an expression.
                // With no entity, or no match, the raw Value text is used.
                Match m = Value != null ? Regex.Match(Value, @"(?<n>\w+(?:\.\w+)*)\." + PropertyName_ + @"(?<v>\.Value)?") : null;
                if (m == null || !m.Success || entity == null)
                {
                    vstr = Value;
                }
                else
                {
                    PropertyInfo pinfo = EntityType.GetProperty(PropertyName_);
                    object pvalue = pinfo.GetValue(entity, null);
                    // A null property, or a Nullable<T> with HasValue false, leaves vstr null. The
                    // switch below then writes its fallback clause for the operator in place of a
                    // comparison.
                    if (pvalue != null)
                    {
                        // HasValue and Value are looked up on MemberType but read from pvalue, the
                        // object taken from the entity.
                        if (m.Groups["v"] != null && m.Groups["v"].Captures.Count > 0)
                        {
                            pinfo = MemberType.GetProperty("HasValue");
                            bool hasval = (bool)pinfo.GetValue(pvalue, null);
                            if (hasval)
                            {
                                pinfo = MemberType.GetProperty("Value");
                                object v = pinfo.GetValue(pvalue, null);
                                if (v != null) vstr = v.ToString();
                            }
                        }
                        else vstr = pvalue.ToString();
                    }
                }
            }
            // Text goes into the SQL only if it is word characters, dots, plus, minus and commas
            // with optional surrounding brackets. For example "12.5" and "[1,2]" pass, while "1 2"
            // throws ArgumentException.
            if (vstr != null && !Regex.IsMatch(vstr, @"^\[?[\w\.\+\-,]*\]?$"))
                throw new ArgumentException("invalid numeric value.");
            // With a value present, each operator appends the column, the operator and the value,
            // such as "[Set].[Col]>=5" (quote characters depend on rspecs). With vstr null, "==",
            // ">" and "!=" fall back to null tests, ">=" appends "1=1", "<" appends "1<>1", and
            // "<=" appends the column followed by "Is Null".
            switch (CompareOp.OP) 
            {
                case "==":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + "=" + vstr);
                    else sqlexpr.FilterExpr.Append(stblref + " Is Null");
                    // The display text uses Value as stored, not trimmed, unlike the text built in
                    // Output.
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                case "is null":
                    sqlexpr.FilterExpr.Append(stblref + " Is Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case "!=":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + "!=" + vstr);
                    else sqlexpr.FilterExpr.Append(stblref + " Is Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                case "is not null":
                    sqlexpr.FilterExpr.Append(stblref + " Is Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case ">":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + ">" + vstr);
                    else sqlexpr.FilterExpr.Append(stblref + " IS Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                case ">=":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + ">=" + vstr);
                    else sqlexpr.FilterExpr.Append("1=1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                case "<":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + "<" + vstr);
                    else sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                case "<=":
                    if (vstr != null) sqlexpr.FilterExpr.Append(stblref + "<=" + vstr);
                    else sqlexpr.FilterExpr.Append(stblref + "Is Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), Value) : "";
                    break;
                // Any other operator appends nothing to the SQL and returns empty display text.
                default:
                    expr = "";
                    break;
            }
        }
	}

}
