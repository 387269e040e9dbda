/*
 * Lets a user type a date/time filter on one entity property as "property, operator, value", then
 * turns the finished filter into a LINQ expression tree or a SQL condition. The inherited `State`
 * picks the stage: `Param` hands matching to the parent, `Op` matches or consumes a comparison
 * operator, and `Value` is delegated to the shared `DateParser`. `ParseExpr` in the `Op` stage
 * stores the chosen `CompareOp`, and both `Output` and `ToSql` read it, so an operator must have
 * been parsed before either is called. `dtParser` is reset and reconfigured before each match or
 * parse, because one instance serves every stage and call.
 */
namespace GarreLix.RDB.Data.StackExchange
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Linq.Expressions;

    public class DateTimePredicate : QuotablePredicate
    {
        /// <summary>
        /// Six comparison operators every instance offers. The full constructor appends `NullOps`
        /// when the property can be null. The `Operators` setter can replace the whole list.
        /// </summary>
        List<OperatorBase> _ops = new List<OperatorBase>(new OperatorBase[] { 
            OperatorBase.GetInstance(">") , 
            OperatorBase.GetInstance(">="),
            OperatorBase.GetInstance("<"),
            OperatorBase.GetInstance("<="),
            OperatorBase.GetInstance("=="),
            OperatorBase.GetInstance("!=" )
        });

        /// <summary>
        /// Date kind given to `dtParser` at construction and carried over by `Clone`.
        /// </summary>
        DateTimeKind PersistTo;
        /// <summary>
        /// Constant used as the right-hand operand in `Output` for operators ending in "null". It
        /// is assigned only when `NullableVal` is true, and it holds a null `DateTime?` then.
        /// </summary>
        object nullValue;
        /// <summary>
        /// Single parser reused for the value stage of matching, parsing, expression output and SQL
        /// output. Its state is therefore reset before each match or parse.
        /// </summary>
        DateParser dtParser;
        /// <summary>
        /// Member access on the entity property. `Output` rebuilds it on every call from its `d`
        /// argument.
        /// </summary>
        MemberExpression MembExpr;

        /// <summary>
        /// Blank instance used by `CreateNew`: the persist kind stays at its default, no null
        /// operators are added and the parser uses its parameterless setup.
        /// </summary>
        public DateTimePredicate()
            : base()
        {
            this.dtParser = new DateParser();
        }

        /// <summary>
        /// Builds a predicate bound to one property of `etype` inside the set at
        /// `setpath`/`setname`. `name` is later used as the column name in `ToSql`.
        /// </summary>
        public DateTimePredicate(string setpath, string setname, Type etype, Type mtype, string property, string name, bool canbenull, bool wrapped, DateTimeKind persistTo)
        {
            this.SetPath_ = setpath;
            this.SetName_ = setname;
            this.EntityType = etype;
            this.MemberType = mtype;

            this.PropertyName_ = property;
            this.DisplayLabel = name;
            this.NullableVal = canbenull;
            this.Wrapped = wrapped;
            this.PersistTo = persistTo;
            // The parser is built with the same kind so parsed values follow `PersistTo`.
            this.dtParser = new DateParser(persistTo);
            // Only nullable properties get the null operators, so the "is null" branches below are
            // reachable only through those operators.
            if (this.NullableVal)
            {
                foreach (OperatorBase op in this.NullOps)
                {
                    _ops.Add(op);
                }
                this.nullValue = default(DateTime?);
            }
        }

        /// <summary>
        /// Goes through the full constructor, so the operator list is rebuilt from the defaults
        /// plus `NullOps`, not copied. Apart from the constructor arguments, only `EOF` is carried
        /// over; a parsed `CompareOp` or date is not.
        /// </summary>
        public override UnitPredicateBase Clone()
        {
            return new DateTimePredicate(this.SetPath_, this.SetName_, this.EntityType, this.MemberType, this.PropertyName_, this.DisplayLabel, this.NullableVal, this.Wrapped, this.PersistTo)
            {
                EOF = this.EOF
            };
        }

        /// <summary>
        /// Fresh empty predicate that shares only the `EOF` setting.
        /// </summary>
        public override IExpressionNode CreateNew()
        {
            return new DateTimePredicate() { EOF = this.EOF };
        }

        public override List<OperatorBase> Operators
        {
            get { return _ops; } set { _ops = value; }
        }

        public override string SetPath_
        {
            get; set;
        }

        public override string SetName_
        {
            get; set;
        }

        public override string PropertyName_
        {
            get; set;
        }

        public string DisplayLabel
        {
            get; set;
        }

        public override bool NullableVal
        {
            get; set;
        }

        public string StringValue
        {
            get; set;
        }

        public DateTime DateTimeValue
        {
            get;
            set;
        }

        /// <summary>
        /// Unboxes the argument, so a non-`DateTime` value throws `InvalidCastException` and null
        /// throws `NullReferenceException`.
        /// </summary>
        public override void SetValue(object val)
        {
            this.DateTimeValue = (DateTime)val;
        }


        /// <summary>
        /// Suggests candidate tokens for `TokenStr` at `pos` for the current stage without
        /// consuming input. It returns false with null `Hits` when nothing fits.
        /// </summary>
        public override bool MatchOps(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            Error = "";
            Hints = "";
            // While an empty token is being deleted there is nothing to match, so it reports
            // success with no hits.
            if (TextToken.EditMode == TextToken.EditModeType.DeletingEmpty)
            {
                Hits = null;
                return true;
            }

            TextToken.Kind state = this.State;
            switch (state)
            {
                case TextToken.Kind.Param:
                    {
                        // Property-name matching belongs to the parent. Only a single unambiguous
                        // hit moves this node on to operator matching.
                        bool rt = this.Parent_.MatchOps(pos, TokenStr, out Hits, out Hints);
                        if (rt && Hits.Count == 1)
                        {
                            this.State = TextToken.Kind.Op;
                        }
                        this.MatchState = ExprMatchState.Delegated;
                        return rt;
                    }
                case TextToken.Kind.Op:
                    {
                        string tkpre;
                        // When the lexer reports the input as ended, a token found in
                        // `NoSepOpPrefix` reopens it. This lets an operator that is a prefix of a
                        // longer one keep growing instead of being closed.
                        var inputended = LexicContext.IsInputEnded(TokenStr, out tkpre);
                        if (inputended)
                        {
                            if (tkpre == "")
                            {
                                inputended = !NoSepOpPrefix.Contains(TokenStr);
                            }
                            else
                            {
                                inputended = !NoSepOpPrefix.Contains(tkpre);
                            }
                        }

                        // Matches against the prefix text when the input has ended, otherwise
                        // against the whole token.
                        var tkstr = inputended ? tkpre : TokenStr;
                        var op = from s in this._ops where s.IsAMatch(tkstr, inputended) select s;
                        if (op.Count() == 0)
                        {
                            Hits = null;
                            this.MatchState = ExprMatchState.NotMatchStop;
                            return false;
                        }

                        Hits = new List<TextToken>();

                        // Each matching operator becomes an `Op` token at `pos` that carries its
                        // alias and points back to this node, so later parsing returns here.
                        foreach (var t in op)
                        {
                            var tk = LexicContext.SeedToken.CreateNew();
                            tk.Token_ = t.OP;
                            tk.Alias = t.Alias;
                            tk.Pos = pos;
                            tk.TokenType = TextToken.Kind.Op;
                            tk.ExprNode = this;
                            Hits.Add(tk);
                        }

                        // Several candidates, or a single one while deleting, leave the choice
                        // open as `Incomplete`. Only one candidate during normal typing counts as
                        // `Matched`.
                        if (Hits.Count > 1 || (Hits.Count == 1 && TextToken.EditMode == TextToken.EditModeType.Deleting))
                        {
                            this.MatchState = ExprMatchState.Incomplete;
                        }
                        else
                        {
                            this.MatchState = ExprMatchState.Matched;
                        }
                        return true;
                    }
                case TextToken.Kind.Value:
                    {
                        // Clears parser state left by an earlier value so each match starts fresh.
                        this.dtParser.ResetState();
                        return this.dtParser.MatchOps(pos, TokenStr, out Hits, out Hints);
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
        /// Consumes input at `pos` for the current stage. On success it returns the tokens,
        /// advances `offset` and moves the state machine on; on failure it sets `failPos`.
        /// </summary>
        public override bool ParseExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            Error = "";
            offset = 0;
            failPos = -1;
            Tokens = null;

            TextToken.Kind state = this.State;
            switch (state)
            {
                case TextToken.Kind.Param:
                    {
                        // The property name is parsed by the parent, so reaching this stage here
                        // is a logic error.
                        throw new Exception("shouldn't call this branch.");
                    }
                case TextToken.Kind.Op:
                    {

                        // Keys are operator lengths and `SortedDictionary` sorts ascending, so
                        // `Last()` gives the longest operator starting at `pos`. For example, on
                        // input ">=5" both ">" (1) and ">=" (2) match, ">=" wins and `offset`
                        // becomes 2.
                        SortedDictionary<int, OperatorBase> opredicates = new SortedDictionary<int, OperatorBase>();
                        foreach (var op in this._ops)
                        {
                            if (LexicContext.StartAt(op.OP, pos, InStr))
                            {
                                opredicates.Add(op.OP.Length, op);
                            }
                        }
                        if (opredicates.Count > 0)
                        {
                            var last = opredicates.Last();
                            offset = offset + last.Key;
                            Tokens = new List<TextToken>();
                            var optk = LexicContext.SeedToken.CreateNew();
                            optk.Pos = pos;
                            optk.Token_ = last.Value.OP;
                            optk.TokenType = TextToken.Kind.Op;
                            Tokens.Add(optk);

                            // Runs when the operator token is reset. It clears `CompareOp` and
                            // removes the token from this node. It forwards to `Resetter` only
                            // when this node started in the `Op` stage, so a node entered at
                            // another stage does not reset its caller twice.
                            ExpressionResetHandler catop = delegate(TextToken t)
                            {
                                CompareOp = null;
                                Entries.Remove(t);
                                this.RemoveMember(t);
                                if (this.Resetter != null && InitState == TextToken.Kind.Op) this.Resetter(t);
                            };
                            Tokens.Last().Attach(catop);
                            
                            this.CompareOp = last.Value;
                            

                            // Whitespace after the operator is consumed into `offset` and
                            // `Tokens`, so the next parse starts at the value.
                            LexicContext.SkipSpace(pos, InStr, Tokens, ref offset);

                            // A value operator points the next state at `Value`, so the following
                            // call parses a date.
                            if (!this.CompareOp.OP.EndsWith("null"))
                            {
                                this.SetToken(Tokens[0], this, (int)TextToken.Kind.Value, NextToken);
                            }
                            else
                            {
                                // Null tests need no value, so control goes straight back to the
                                // parent, or to the parent's outer expression when it is a member
                                // access. `ExitState` -1 means 1.
                                if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                                {
                                    (Parent_ as FilterExpr).OutterExpr.SetToken(Tokens[0], this, ExitState == -1 ? 1 : ExitState, NextToken);
                                }
                                else
                                {
                                    Parent_.SetToken(Tokens[0], this, ExitState == -1 ? 1 : ExitState, NextToken);
                                }
                            }
                            this.MatchState = ExprMatchState.SuccessMatch;
                            return true;
                        }
                        else
                        {
                            // No operator starts here. If the next token is a prefix of some
                            // operator (e.g. "!" of "!="), the match is `Incomplete`; otherwise
                            // parsing stops. Either way it fails at `pos`.
                            string nexttk = LexicContext.GetNextToken(pos, InStr, ref offset);
                            var match = from s in this._ops where s.OP.StartsWith(nexttk) select s;
                            if (match.Count() == 0)
                            {
                                this.MatchState = ExprMatchState.NotMatchStop;
                            }
                            else
                            {
                                this.MatchState = ExprMatchState.Incomplete;
                            }
                            failPos = pos;
                        }
                        return false;
                    }
                case TextToken.Kind.Value:
                    {
                        // Sets up the parser to act for this node. Its exit node is this node's
                        // parent (or the outer expression), so once the date is parsed control
                        // returns past this predicate.
                        this.dtParser.ResetState();
                        // decorate the parser.
                        this.dtParser.DataProperty = this.PropertyName_;
                        this.dtParser.Parent_ = this;
                        this.dtParser.BlockMode = this.BlockMode;
                        if (Parent_ is FilterExpr && (Parent_ as FilterExpr).MemberAccess)
                        {
                            this.dtParser.ExitNode = (Parent_ as FilterExpr).OutterExpr;
                        }
                        else
                        {
                            this.dtParser.ExitNode = Parent_;
                        }
                        this.dtParser.ExitState = ExitState == -1 ? 1 : ExitState;
                        this.dtParser.Resetter = this.Resetter;

                        // Tags the first value token with the `Value` parser state. The enter
                        // callback is forwarded only when this node itself began at the value
                        // stage.
                        this.dtParser.ExprEnterCallback = delegate(object v, bool init, List<TextToken> tks)
                            {
                                tks[0].ParserState = (int)TextToken.Kind.Value;
                                if (this.InitState == TextToken.Kind.Value && ExprEnterCallback != null)  ExprEnterCallback(v, init, tks);
                            };
                        this.dtParser.ExprSetCallback = delegate(object v, bool init, List<TextToken> tks)
                            {
                                if (ExprSetCallback != null) ExprSetCallback(v, init, tks);
                            };
                        
                        // `offset`, `Tokens` and `failPos` come entirely from the parser.
                        return this.dtParser.ParseExpr(pos, InStr, NextToken,out offset, out Tokens, out failPos);
                    }
                default:
                    {
                        this.MatchState = ExprMatchState.NotMatchStop;
                        return false;
                    }
            }
        }

        /// <summary>
        /// The three overloads below fill in the defaults: no parameter expression `p`, and
        /// `translatestr` true.
        /// </summary>
        public override Expression Output(Expression d, out string strexpr)
        {
            return Output(d, (Expression)null, true, out strexpr);
        }

        public override Expression Output(Expression d, bool translatestr, out string strexpr)
        {
            return Output(d, (Expression)null, translatestr, out strexpr);
        }

        public override Expression Output(Expression d, Expression p, out string strexpr)
        {
            return Output(d, p, true, out strexpr);
        }

        /// <summary>
        /// Builds `member &lt;op&gt; value` against the entity expression `d` and, when
        /// `translatestr` is set, a readable text of it. `CompareOp` must already be set by
        /// `ParseExpr`.
        /// </summary>
        public override Expression Output(Expression d, Expression p, bool translatestr, out string strexpr)
        {
            // `GetProperty` returns null for an unknown name, and `MakeMemberAccess` then throws
            // `ArgumentNullException`.
            PropertyInfo pro = this.EntityType.GetProperty(this.PropertyName_);
            this.MembExpr = Expression.MakeMemberAccess(d, pro);

            Expression exrt1 = null;
            string rt2 = "";

            Expression sf;
            if (!CompareOp.OP.EndsWith("null"))
            {
                // The right operand is the parsed date from the parser, which also fills `rt2`
                // with its text for `strexpr`.
                this.dtParser.MemberType = this.MemberType;
                sf = this.dtParser.Output(d, p, out rt2);
            }
            else
            {
                // Null tests compare against a null constant typed as the member.
                sf = Expression.Constant(this.nullValue, this.MemberType);
            }

            switch (CompareOp.OP)
            {
                case ">":
                    {
                        exrt1 = Expression.GreaterThan(this.MembExpr, sf); break;
                    }
                case ">=":
                    {
                        exrt1 = Expression.GreaterThanOrEqual(this.MembExpr, sf); break;
                    }
                case "<":
                    {
                        exrt1 = Expression.LessThan(this.MembExpr, sf); break;
                    }
                case "<=":
                    {
                        exrt1 = Expression.LessThanOrEqual(this.MembExpr, sf); break;
                    }
                case "==":
                    {
                        exrt1 = Expression.Equal(this.MembExpr, sf); break;
                    }
                case "!=":
                    {
                        exrt1 = Expression.NotEqual(this.MembExpr, sf); break;
                    }
                case "is null":
                    {
                        // For a `Nullable<>` member, "is null" becomes `!member.HasValue` instead
                        // of an equality with null.
                        if (this.MemberType.IsGenericType && this.MemberType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            exrt1 = Expression.Not(Expression.PropertyOrField(this.MembExpr, "HasValue")); break;
                        }
                        else
                        {
                            exrt1 = Expression.Equal(this.MembExpr, sf); break;  // same as ==
                        }
                    }
                case "is not null":
                    {
                        // Likewise, "is not null" on a `Nullable<>` member reads `HasValue`
                        // directly.
                        if (this.MemberType.IsGenericType && this.MemberType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            exrt1 = Expression.PropertyOrField(this.MembExpr, "HasValue"); break;
                        }
                        else
                        {
                            exrt1 = Expression.NotEqual(this.MembExpr, sf); break; // same as != 
                        }
                    }
            }

            // `CompareOp.Format` receives the translated property name as {0}, plus the value text
            // as {1} for operators that take a value.
            if (!CompareOp.OP.EndsWith("null"))
            {
                strexpr = translatestr ? (string.Format(CompareOp.Format,
                    LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
            }
            else
            {
                strexpr = translatestr ? (string.Format(CompareOp.Format,
                    LexicContext.TranslateResource(this.PropertyName_, null))) : "";
            }
            // Null when `CompareOp.OP` matches none of the cases above.
            return exrt1;
        }

        /// <summary>
        /// Appends one SQL condition on the column to `sqlexpr.FilterExpr` and returns its readable
        /// text in `expr`. It writes nothing when the operator is unknown.
        /// </summary>
        public override void ToSql(CallContext cntx, IRepoSpecs rspecs , SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            string path;
            // When the caller has already appended a path (e.g. through joins), its current path
            // is the column prefix. Otherwise the prefix is the mapped schema plus the quoted set
            // name and a dot.
            if (sqlexpr.PathAppended)
                path = sqlexpr.CurrentPath;
            else
                path = rspecs.mapSchema(SetPath_) + rspecs._elq + SetName_ + rspecs._erq + ".";

            // With `_elq` "[" and `_erq` "]", set "Orders" and label "Created", the column reads
            // as the mapped schema followed by "[Orders].[Created]".
            path = path + rspecs._elq + DisplayLabel + rspecs._erq ;

            string rt2 = "";
            // The value's SQL is built in a separate query object, so its text and its
            // `ValueIsNull` flag can be inspected before anything is written to the caller's
            // filter.
            SqlQueryExpr sqlexpr_p = new SqlQueryExpr();
            // Null tests skip the parser, so `sqlexpr_p` stays empty for them.
            if (!CompareOp.OP.EndsWith("null"))
            {
                this.dtParser.MemberType = this.MemberType;
                this.dtParser.ToSql(cntx, rspecs, sqlexpr_p, joins, out rt2);
            }          

            // for date time, <,>=, >, <= non-nullable.
            switch (CompareOp.OP)
            {
                // A null value turns equality into a null test, since comparing with NULL through
                // "=" is not true in SQL.
                case "==": 
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + "=" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append(path + " Is Null") ;

                        expr = translatestr ? (string.Format(CompareOp.Format,
                            LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                case "is null":
                    {
                        sqlexpr.FilterExpr.Append(path + " Is Null");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                            LexicContext.TranslateResource(this.PropertyName_, null))) : "";
                        break;
                    }
                // A null value turns inequality into a not-null test.
                case "!=": 
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + "!=" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append(path + " Is Not Null");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                            LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                case "is not null":
                    {
                        sqlexpr.FilterExpr.Append(path + " Is Not Null");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                            LexicContext.TranslateResource(this.PropertyName_, null))) : "";
                        break;
                    }
                // A null value for ">" becomes a not-null test on the column.
                case ">":
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + ">" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append(path + " IS Not Null");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                                LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                // A null value for ">=" becomes the constant-true condition "1=1", which matches
                // every row.
                case ">=":
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + ">=" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append("1=1");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                                LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                // A null value for "<" becomes the constant-false condition "1<>1", which matches
                // no row.
                case "<":
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + "<" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append("1<>1");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                                LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                // A null value for "<=" becomes a null test on the column.
                case "<=":
                    {
                        if (!sqlexpr_p.ValueIsNull)
                            sqlexpr.FilterExpr.Append(path + "<=" + sqlexpr_p.FilterExpr);
                        else
                            sqlexpr.FilterExpr.Append(path + "Is Null");

                        expr = translatestr ? (string.Format(CompareOp.Format,
                                LexicContext.TranslateResource(this.PropertyName_, null), rt2)) : "";
                        break;
                    }
                // Any other operator adds no condition and returns empty text.
                default :
                    {
                        expr = "";
                        break;
                    }
            }
        }
    }

 
}
