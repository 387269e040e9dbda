/*
 * Holds one string-valued filter condition: a column, a comparison operator and a right-hand
 * value, parsed from typed text and turned into a query. MatchOps offers candidate operator or
 * value tokens while the user is still typing, and ParseExpr commits them, setting CompareOp and
 * Value and handing control to the next parse state through SetToken. Output turns the committed
 * operator and value into a LINQ expression tree, and ToSql appends the same condition to a SQL
 * filter; both read CompareOp, so ParseExpr must have committed an operator first. The right-hand
 * value is either a literal or, when it names a same-named property on another object, a reference
 * to that property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Predicate over a string member of an entity type, located in the database by SetPath_,
    /// SetName_ and DisplayLabel.
    /// </summary>
    public class StringPredicate : QuotablePredicate
    {
        /// <summary>
        /// Blank predicate with no entity, property or nullability set; CreateNew uses it to start
        /// a fresh node.
        /// </summary>
        public StringPredicate()
            : base()
        {
           
        }

        /// <summary>
        /// Stores where the column lives and how it is labelled, and adds the null-test operators
        /// to this instance's list when the member can be null. The list is built from the _ops
        /// initializer before the body runs, so each instance gets its own list and adding to it
        /// affects no other predicate.
        /// </summary>
        public StringPredicate(string setpath, string setname, Type etype, Type mtype, string property, string name, bool canbenull, bool wrapped)
           :base() 
        {
            SetPath_ = setpath;
            SetName_ = setname;
            EntityType = etype;
            MemberType = mtype;
            PropertyName_ = property;
            DisplayLabel = name;
            NullableVal = canbenull;
            Wrapped = wrapped;

            // None of the ten default operators ends in "null", so the "is null" and "is not null"
            // branches in ParseExpr, Output and ToSql are reachable only through what NullOps adds
            // here, or through a list set via Operators.
            if (NullableVal)
                foreach (OperatorBase op in NullOps)
                    _ops.Add(op);

        }

        /// <summary>
        /// Copies the constructor arguments plus the two database type tags and EOF. Value,
        /// CompareOp and any operator list set through Operators are not copied: the clone starts
        /// unparsed, with the default list plus NullOps when NullableVal is true.
        /// </summary>
        public override UnitPredicateBase Clone()
        {
            StringPredicate other = new StringPredicate(SetPath_, SetName_, EntityType, MemberType, PropertyName_, DisplayLabel, NullableVal, Wrapped);
            other.dbType_ = dbType_;
            other.xType_ = xType_;
            other.EOF = EOF;
            return other;
        }

        /// <summary>
        /// Keeps only EOF; entity type, property and location are left unset until assigned.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            return new StringPredicate(){EOF = EOF};
        }

        /// <summary>
        /// Operators offered for string columns. MatchOps returns candidates in this order, while
        /// ParseExpr keys matches by text length, so list order does not affect which operator it
        /// commits.
        /// </summary>
        private List<OperatorBase> _ops = new List<OperatorBase>()
        {
            OperatorBase.GetInstance(">"),
            OperatorBase.GetInstance(">="),
            OperatorBase.GetInstance("<"),
            OperatorBase.GetInstance("<="),
            OperatorBase.GetInstance("=="),
            OperatorBase.GetInstance("!="),
            OperatorBase.GetInstance("contains"),
            OperatorBase.GetInstance("starts with"),
            OperatorBase.GetInstance("ends with"),
            OperatorBase.GetInstance("native-matches"),
        };

        /// <summary>
        /// Setting this replaces the list MatchOps and ParseExpr search; Clone does not carry a
        /// replaced list over.
        /// </summary>
        public override List<OperatorBase> Operators
        {
            get { return _ops; }
            set { _ops = value; }
        }

        /// <summary>
        /// Set or schema path, passed through rspecs.mapSchema to form the table prefix in ToSql.
        /// </summary>
        public override string SetPath_
        {
            get;
            set;
        }

        /// <summary>
        /// Table name, wrapped in the repository's identifier quotes in ToSql.
        /// </summary>
        public override string SetName_
        {
            get;
            set;
        }

        /// <summary>
        /// Entity member name, used for reflection in Output and ToSql, for the property-reference
        /// regex and as the key for translated display text.
        /// </summary>
        public override string PropertyName_
        {
            get;
            set;
        }

        /// <summary>
        /// Used by ToSql as the SQL column name, so it can differ from PropertyName_, which names
        /// the entity member.
        /// </summary>
        public string DisplayLabel
        {
            get;
            set;
        }

        public override bool NullableVal
        {
            get;
            set;
        }

        /// <summary>
        /// Passed with xType_ to rspecs._lvq and _rvq, which pick the quoting placed around a
        /// literal in SQL.
        /// </summary>
        public string dbType_
        {
            get;
            set;
        }
        
        public string xType_
        {
            get;
            set;
        }

        /// <summary>
        /// Value as entered, without quotes when the input was quoted; ParseExpr sets it to "" when
        /// value parsing fails or its token is removed.
        /// </summary>
        public string Value
        {
            get;
            set;
        }

        /// <summary>
        /// Member access built by the latest Output call; Output rebuilds it on each call.
        /// </summary>
        private MemberExpression MembExpr = null;

        /// <summary>
        /// Stays null; Output wraps it in a constant of MemberType to get a typed null for the null
        /// tests.
        /// </summary>
        private object nullValue = null;

        /// <summary>
        /// A non-string argument makes the cast throw; null is stored as is.
        /// </summary>
        public override void SetValue(object val)
        {
            Value = (string)val;
        }

        /// <summary>
        /// Offers candidate tokens for the text typed so far without committing anything, and
        /// records the outcome in MatchState. Hits stays null when the token is being deleted, when
        /// no operator fits, and in the default state; it is an empty list when a value is still
        /// unfinished, and the method then returns true with a hint.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";

            // While an empty token is being deleted nothing is matched, but true is returned so
            // the edit goes on.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null;
                return true;
            }

            switch (State)
            {
                // Until the column is picked, matching belongs to the parent; a single unambiguous
                // hit moves this predicate to the operator state.
                case TextToken.Kind.Param:
                    bool result = Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
                    if (result && Hits.Count == 1)
                        State = TextToken.Kind.Op;
                    this.MatchState = ExprMatchState.Delegated;
                    return result;
                           case TextToken.Kind.Op:
                        {
                            string seped;
                            // When a separator ended the input, the separated text is matched in
                            // place of the raw token. If that text, or the raw token when nothing
                            // was separated, is listed in NoSepOpPrefix, the input counts as
                            // unfinished, so matching goes on with the raw token.
                            bool ended = LexicContext.IsInputEnded(TokenStr, out seped);
                            if (ended)
                            {
                                if (seped == "")
                                    ended = !NoSepOpPrefix.Contains(TokenStr);
                                else
                                    ended = !NoSepOpPrefix.Contains(seped);
                            }
                            string tkstr = ended ? seped : TokenStr;
                            // Lazy query; it runs again for the Count check and for the loop, so
                            // IsAMatch is called twice per operator.
                            IEnumerable<OperatorBase> foundops = _ops.Where((s) => s.IsAMatch(tkstr, ended));
                            if (foundops.Count() == 0)
                            {
                                Hits = null;
                                this.MatchState = ExprMatchState.NotMatchStop;
                                return false;
                            }
                            Hits = new List<TextToken>();
                            foreach (OperatorBase targetop in foundops)
                            {

                                // Each candidate token carries the operator text, its alias and
                                // this node, so whoever picks it knows which predicate it
                                // completes.
                                TextToken starttoken = LexicContext.SeedToken.CreateNew();
                                starttoken.Token_ = targetop.OP;
                                starttoken.Alias = targetop.Alias;
                                starttoken.Pos = pos;
                                starttoken.TokenType = TextToken.Kind.Op;
                                starttoken.ExprNode = this;
                                Hits.Add(starttoken);
                            }

                            // Several candidates, or a single one while the user is deleting,
                            // leave the choice open as Incomplete; only a single candidate during
                            // normal typing counts as Matched.
                            if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))//now we have further candicates.
                                this.MatchState = ExprMatchState.Incomplete;
                            else this.MatchState = ExprMatchState.Matched;

                            return true;
                        }
                           case TextToken.Kind.Value:
                        {
                            Hits = new List<TextToken>();
                            int quoteend;
                            string sep;
                            // Here the quote scan starts at 0 of TokenStr, so quoteend is an index
                            // into the token itself; text after the closing position is cut off.
                            if (IsQuoteValueEnded(0, TokenStr, out quoteend, out sep))
                            {
                                string instr = quoteend < TokenStr.Length ? TokenStr.Substring(0, quoteend) : TokenStr;
                                TextToken hittoken = LexicContext.SeedToken.CreateNew();
                                hittoken.Token_ = instr;
                                hittoken.Pos = pos;
                                hittoken.TokenType = TextToken.Kind.StringValue;
                                // The value token points at the parent, not at this predicate,
                                // unlike the operator tokens above.
                                hittoken.ExprNode = Parent_;
                                hittoken.Separator = sep;
                                Hits.Add(hittoken);
                                this.MatchState = ExprMatchState.Matched;
                                return true;
                            }
                            else
                            {
                                // Unfinished quoted value: no token yet, only a hint, and true so
                                // typing can continue.
                                Hints = Resources.StringResources.StrValHint;
                                this.MatchState = ExprMatchState.Incomplete;
                                return true;
                            }
                        }
                           default:
                        {
                            this.MatchState = ExprMatchState.NotMatchStop;
                            Hits = null;
                            return false;
                        }
            }
        }

        /// <summary>
        /// Commits the token at pos in InStr for the current state. offset returns how many
        /// characters were consumed, skipped spaces included, and failPos is set to pos on a failed
        /// match. On success it attaches an undo action to the token and moves parsing on through
        /// SetToken.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset,
            out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;
            switch (State)
            {
                case TextToken.Kind.Param:
                    // The column part is never parsed here; MatchOps hands it to the parent.
                    System.Diagnostics.Debug.Assert(false, "shouldn't call this branch.");
                    throw new Exception("shouldn't call this branch.");
                           case TextToken.Kind.Op:
                        {
                            // Keys are operator lengths and Last picks the largest, so the longest
                            // operator starting at pos wins. For ">= 'a'" both ">" (key 1) and
                            // ">=" (key 2) start there, and ">=" is committed with offset 2.
                            SortedDictionary<int, OperatorBase> hitops = new SortedDictionary<int, OperatorBase>();
                            foreach (OperatorBase op in _ops)
                            {
                                if (LexicContext.StartAt(op.OP, pos, InStr))
                                {
                                    hitops.Add(op.OP.Length, op);
                                }
                            }
                            if (hitops.Count > 0)
                            {
                                KeyValuePair<int, OperatorBase> last = hitops.Last();
                                Tokens = new List<TextToken>();

                                TextToken hittoken = LexicContext.SeedToken.CreateNew();

                                hittoken.Pos = pos;
                                hittoken.Token_ = last.Value.OP;
                                hittoken.TokenType = TextToken.Kind.Op;
                                // Runs when this operator token is removed: forgets the operator,
                                // drops the token from this node's entries and members, and calls
                                // Resetter when parsing of this predicate began at the operator.
                                hittoken.Attach((t) =>
                                {
                                    CompareOp = null;
                                    Entries.Remove(t);
                                    RemoveMember(t);

                                    if (Resetter != null && InitState == TextToken.Kind.Op)
                                        Resetter(t);
                                });

                                Tokens.Add(hittoken);
                                offset += last.Key;
                                LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);
                                CompareOp = last.Value;
                                // Operators other than null tests need a value, so the next state
                                // is this predicate's Value state. A null test has no value, so
                                // control returns to the parent, or to the enclosing expression
                                // when the parent is a member-access filter, with ExitState, or 1
                                // when ExitState is -1.
                                if (!CompareOp.OP.EndsWith("null"))
                                    SetToken(hittoken, this, (int)TextToken.Kind.Value, NextToken);
                                else if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                    (Parent_ as FilterExpr).OutterExpr.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                else
                                    Parent_.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                this.MatchState = ExprMatchState.SuccessMatch;
                                return true;
                            }
                            else
                            {
                                // No operator starts at pos. If the next token is a prefix of some
                                // operator, for example "start" of "starts with", parsing is
                                // Incomplete; otherwise it stops. Either way false is returned
                                // with failPos at pos.
                                string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                                var foundops = _ops.Where((OperatorBase s) => { return s.OP.StartsWith(nexttk); });

                                if (foundops.Count() == 0)
                                    this.MatchState = ExprMatchState.NotMatchStop;
                                else this.MatchState = ExprMatchState.Incomplete;

                                failPos = pos;
                                return false;
                            }
                        }
                           case TextToken.Kind.Value:
                        {
                            Tokens = new List<TextToken>();
                            int quoteend;
                            string sep;
                            // Unlike in MatchOps, quoteend here is an absolute index in InStr, so
                            // the value length is quoteend - pos; with pos 5 and quoteend 9 the
                            // token is the 4 characters from index 5.
                            if (IsQuoteValueEnded(pos, InStr, out quoteend, out sep))
                            {
                                string instr = quoteend < InStr.Length ? InStr.Substring(pos, quoteend - pos) : InStr.Substring(pos);

                                TextToken hittoken = LexicContext.SeedToken.CreateNew();

                                hittoken.Token_ = instr;
                                hittoken.Pos = pos;
                                hittoken.TokenType = TextToken.Kind.Value;
                                // Undo for the value token: clears Value and sends this predicate
                                // back to the operator state so a new value can be entered.
                                hittoken.Attach((t) =>
                                {
                                    Value = "";
                                    State = TextToken.Kind.Op;
                                    Parent_.Entries.Remove(t);
                                    RemoveMember(t);

                                    if (Resetter != null && InitState == TextToken.Kind.Value)
                                        Resetter(t);
                                });

                                Tokens.Add(hittoken);
                                // The token keeps the text as typed, while Value holds it without
                                // quotes when the input was quoted.
                                Value = quoted ? Unquote(instr) : instr;
                                offset += instr.Length;
                                LexicContext.SkipSpace(pos, InStr, Tokens, BlockMode, ref offset);
                                if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                    (Parent_ as FilterExpr).OutterExpr.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                else
                                    Parent_.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                this.MatchState = ExprMatchState.SuccessMatch;

                                // ExprEnterCallback fires only when the predicate began in the
                                // state it is now in; ExprSetCallback fires on every committed
                                // value.
                                if (InitState == State && ExprEnterCallback != null)
                                    ExprEnterCallback(Value, false, Tokens);
                                if (ExprSetCallback != null)
                                    ExprSetCallback(Value, false, Tokens);

                                return true;
                            }
                            else if (UnitPredicateBase.EndOfStream || TextToken.EditMode == TextToken.EditModeType.BlockParsing)
                            {
                                string instr = pos > 0 ? InStr.Substring(pos).TrimEnd() : InStr.TrimEnd();

                                TextToken hittoken = LexicContext.SeedToken.CreateNew();
                                hittoken.Token_ = instr;
                                hittoken.Pos = pos;
                                hittoken.TokenType = TextToken.Kind.Value;
                                hittoken.Attach((t) =>
                                {
                                    Value = "";
                                    State = TextToken.Kind.Op;
                                    Parent_.Entries.Remove(t);
                                    RemoveMember(t);

                                    if (Resetter != null && InitState == TextToken.Kind.Value)
                                        Resetter(t);
                                });
                                Tokens.Add(hittoken);
                                Value = hittoken.Token_;
                                offset += instr.Length;
                                if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                    (Parent_ as FilterExpr).OutterExpr.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                else
                                    Parent_.SetToken(hittoken, this, ExitState == -1 ? 1 : ExitState, NextToken);
                                this.MatchState = ExprMatchState.SuccessMatch;

                                if (InitState == State && ExprEnterCallback != null)
                                    ExprEnterCallback(Value, false, Tokens);
                                if (ExprSetCallback != null)
                                    ExprSetCallback(Value, false, Tokens);

                                return true;
                            }
                            else
                            {
                                // Neither terminated nor at end of input: the value is rejected
                                // and parsing stops at pos.
                                Value = "";
                                Error = "The input date-time data does not complete to a recognizable pattern.";
                                failPos = pos;
                                this.MatchState = ExprMatchState.NotMatchStop;
                                return false;
                            }
                        }
                           default:
                        {
                            this.MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }
            }
        }
        
        /// <summary>
        /// Overloads that default translatestr to true and p to null. p is read only when Value
        /// names another object's property.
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
        /// Builds a boolean expression d.PropertyName_ &lt;op&gt; right-hand side, and returns the
        /// display text in strexpr when translatestr is true. Any operator not listed in the switch
        /// gives a null expression and empty text.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            PropertyInfo pi = EntityType.GetProperty(PropertyName_);
            // Cached in MembExpr and used as the left side of every comparison below.
            MembExpr = Expression.MakeMemberAccess(d, pi);

            Expression match = null;

            Expression rhv = null;
            string leftquote = "";
            string rightquote = "";

            if (!CompareOp.OP.EndsWith("null"))
            {
                // An unquoted value that contains some dotted path followed by "." and the
                // property name refers to a property rather than a literal. With PropertyName_
                // "Title", "src.Title" gives p.Title and "src.Title.Value" gives p.Title.Value.
                // The regex is not anchored, and the prefix before the property name is not used,
                // only p.
                Match m = Value == null || quoted ? null : Regex.Match(Value, "(?<n>\\w+(?:\\.\\w+)*)\\." + PropertyName_ + "(?<v>\\.Value)?");
                if (m == null || !m.Success)
                {
                    // Literal values are shown in double quotes in the display text; property
                    // references are shown bare.
                    leftquote = "\"";
                    rightquote = "\"";
                    rhv = Expression.Constant(Value, MemberType);
                }
                else
                {
                    rhv = Expression.PropertyOrField(p, PropertyName_);
                    if (m.Groups["v"] != null && m.Groups["v"].Captures.Count > 0)
                        rhv = Expression.PropertyOrField(rhv, "Value");
                }
            }

            ConstantExpression intzero = Expression.Constant(0, typeof(int));
            ConstantExpression nullc = Expression.Constant(nullValue, MemberType);

            switch (CompareOp.OP)
            {
                case "==":
                    match = Expression.Equal(MembExpr, rhv);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "is null":
                    match = Expression.Equal(MembExpr, nullc);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case "!=":
                    match = Expression.NotEqual(MembExpr, rhv);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "is not null":
                    match = Expression.NotEqual(MembExpr, nullc);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case ">":
                    // Strings have no ordering operators in expression trees, so ordering
                    // comparisons test String.Compare(member, value) against 0.
                    var comparerslt = Expression.Call(typeof(String), "Compare", null, MembExpr, rhv);
                    match = Expression.GreaterThan(comparerslt, intzero);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case ">=":
                    var comparerslte = Expression.Call(typeof(String), "Compare", null, MembExpr, rhv);
                    match = Expression.GreaterThanOrEqual(comparerslte, intzero);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "<":
                    var comparer = Expression.Call(typeof(String), "Compare", null, MembExpr, rhv);
                    match = Expression.LessThan(comparer, intzero);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "<=":
                    var comparere = Expression.Call(typeof(String), "Compare", null, MembExpr, rhv);
                    match = Expression.LessThanOrEqual(comparere, intzero);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "contains":
                    // The null check is combined with AndAlso, which short-circuits, so Contains
                    // is never called on a null member.
                    var lchk = Expression.NotEqual(MembExpr, nullc);
                    var rkchk = Expression.Call(MembExpr, "Contains", null, rhv);
                    match = Expression.AndAlso(lchk, rkchk);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "starts with":
                    var lchk1 = Expression.NotEqual(MembExpr, nullc);
                    var rkchk1 = Expression.Call(MembExpr, "StartsWith", null, rhv);
                    match = Expression.AndAlso(lchk1, rkchk1);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "ends with":
                    var lchk2 = Expression.NotEqual(MembExpr, nullc);
                    var rkchk2 = Expression.Call(MembExpr, "EndsWith", null, rhv);
                    match = Expression.AndAlso(lchk2, rkchk2);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "native-matches":
                    // In the expression tree this operator is built the same way as "contains".
                    var lchk4 = Expression.NotEqual(MembExpr, nullc);
                    var rkchk4 = Expression.Call(MembExpr, "Contains", null, rhv);
                    match = Expression.AndAlso(lchk4, rkchk4);
                    strexpr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                default:
                    strexpr = "";
                    break;
            }
            return match;
        }

        /// <summary>
        /// Appends the SQL form of the condition to sqlexpr.FilterExpr and returns its display text
        /// in expr. The column is the path already built in sqlexpr, or the mapped schema, quoted
        /// table and quoted DisplayLabel. With identifier quotes "[" and "]", set Orders and label
        /// Title, that is the mapped schema followed by "[Orders].[Title]".
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            string fpath;

            if (sqlexpr.PathAppended)
                fpath = sqlexpr.CurrentPath;
            else
                fpath = rspecs.mapSchema(SetPath_) + rspecs._elq + SetName_ + rspecs._erq + ".";

            fpath += rspecs._elq + DisplayLabel + rspecs._erq;

            string rhv = null;

            string leftquote = "";
            string rightquote = "";

            if (!CompareOp.OP.EndsWith("null"))
            {
                // Same property-reference test as in Output, but the referenced value is read by
                // reflection from entity. When entity is null, the value is used as a literal even
                // if it looks like a reference.
                Match m = Value == null || quoted ? null : Regex.Match(Value, "(?<n>\\w+(?:\\.\\w+)*)\\." + PropertyName_ + "(?<v>\\.Value)?");
                if(m == null || !m.Success || entity == null)
                {
                    leftquote = "\"";
                    rightquote = "\"";
                    // Literal values go through rspecs.escapestring before being placed in the SQL
                    // text.
                    rhv = Value;
                    if (rhv != null)
                        rspecs.escapestring(ref rhv);
                }
                else
                {
                    var pi = EntityType.GetProperty(PropertyName_);
                    // The "as string" cast gives null when the property is null or not a string,
                    // and that null selects the null fallbacks below.
                    rhv = pi.GetValue(entity, null) as string;
                    if (rhv != null)
                        rspecs.escapestring(ref rhv);
                }
            }

            switch (CompareOp.OP)
            {
                case "==":
                    // Each comparison falls back to a fixed clause when the right-hand value is
                    // null: "=" becomes Is Null, "!=" Is Not Null, ">" IS Not Null, ">=" the
                    // always-true 1=1, "<" and the pattern operators the always-false 1<>1, and
                    // "<=" Is Null.
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + "=" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append(fpath + " Is Null");
                    // Display text always uses Value as entered, even when the SQL used a value
                    // read from entity.
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "is null":
                    sqlexpr.FilterExpr.Append(fpath + " Is Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case "!=":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + "!=" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append(fpath + " Is Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "is not null":
                    sqlexpr.FilterExpr.Append(fpath + " Is Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_)) : "";
                    break;
                case ">":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + ">" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append(fpath + " IS Not Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case ">=":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + ">=" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append("1=1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "<":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + "<" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "<=":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + "<=" + rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append(fpath + "Is Null");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "contains":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + " Like " + rspecs._lvq(xType_, dbType_) + "%" + rhv + "%" + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "starts with":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + " Like " + rspecs._lvq(xType_, dbType_) + rhv + "%" + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "ends with":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(fpath + " Like " + rspecs._lvq(xType_, dbType_) + "%" + rhv + rspecs._rvq(xType_, dbType_));
                    else
                        sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                case "native-matches":
                    if (rhv != null)
                        sqlexpr.FilterExpr.Append(rspecs.fulltextMatcher(fpath, rspecs._lvq(xType_, dbType_) + rhv + rspecs._rvq(xType_, dbType_), false));
                    else
                        sqlexpr.FilterExpr.Append("1<>1");
                    expr = translatestr ? string.Format(CompareOp.Format, LexicContext.TranslateResource(PropertyName_), leftquote + Value + rightquote) : "";
                    break;
                default:
                    // Unlisted operators append nothing and return empty display text.
                    expr = "";
                    break;
            }
        }
    }
}
