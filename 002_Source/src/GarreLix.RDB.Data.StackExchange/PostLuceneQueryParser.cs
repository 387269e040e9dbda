/*
 * Parses a keyword predicate over post fields and turns the parsed field/value pairs into a Lucene
 * classic query string. Each value is parsed by a StringPredicate helper. On success the pair
 * (current PropertyValue, value) is appended to the term list, and the parser moves to the
 * operator stage, or to the end once a "$" term exists. Output and ToSql build the same string
 * from that list: "*" expands to an OR over Title, Body and Tags, "$" passes its text through
 * unchanged, and other terms are quoted and joined by the selected operators.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    public class PostLuceneQueryParser : LuceneQueryParserBase
    {
        private List<string> _selectedProperties = new List<string>() { };
        /// <summary>
        /// Field/value pairs in parse order; the order matters because Output joins term i to term
        /// i+1 with SelectedOps[i].
        /// </summary>
        private List<KeyValuePair<string, string>> _termExprList = new List<KeyValuePair<string, string>>() { };

        public PostLuceneQueryParser() : base()
        {
            // A new parser expects a property name first.
            this.State = Stage.Param;
        }

        /// <summary>
        /// "*" and "$" are not real fields; Output and ToSql give them special handling.
        /// </summary>
        public override string[] PropertyOpts => new string[] { "Title", "Body", "Tags", "*", "$" };
        public override string[] OpOpts => new string[] { "AND", "OR", "}" };
        protected override bool IsNotEmpty => (TermExprList.Count > 0);
        protected override List<string> SelectedProperties => _selectedProperties;
        protected List<KeyValuePair<string, string>> TermExprList => _termExprList;

        public override IExpressionNode CreateNew()
        {
            // Only SpaceTrigger and LoadOptionsAsync carry over; the copy starts with empty term
            // and property lists.
            return new PostLuceneQueryParser() { SpaceTrigger = this.SpaceTrigger, LoadOptionsAsync = this.LoadOptionsAsync };
        }

        protected override bool MatchKeywordExpr(int pos, string TokenStr, out List<TextToken> Hits, out string Hints)
        {
            var sx = new StringPredicate();
            sx.State = TextToken.Kind.Value;
            // MatchState is copied from the helper so the caller sees where matching stopped.
            var rc = sx.MatchOps(pos, TokenStr, out Hits, out Hints); this.MatchState = sx.MatchState;
            return rc;
        }

        protected override bool ParseKeywordExpr(int pos, string InStr, TextToken NextToken, out int offset, out List<TextToken> Tokens, out int failPos)
        {
            var sx = new StringPredicate();
            sx.State = TextToken.Kind.Value;
            sx.ExitState = (int)Stage.End;
            sx.Parent_ = this;

            if (sx.ParseExpr(pos, InStr, NextToken, out offset, out Tokens, out failPos))
            {
                this.MatchState = sx.MatchState;
                TermExprList.Add(new KeyValuePair<string, string>(this.PropertyValue, sx.Value));
                // SingleOrDefault throws if more than one "$" term has been added.
                var key = TermExprList.Where(x => x.Key == "$").Select(x => x.Value).SingleOrDefault();
                // Without a "$" term the next token must be AND, OR or "}"; after one, the
                // expression ends.
                if (key == null)
                {
                    SetToken(Tokens[Tokens.Count - 1], this, (int)Stage.Op, NextToken);  // max 2 expressions
                }
                else
                {
                    SetToken(Tokens[Tokens.Count - 1], this, (int)Stage.End, NextToken);
                }
                return true;
            }

            // On failure nothing is added to the term list, but the helper's MatchState is still
            // passed up.
            this.MatchState = sx.MatchState;
            return false;
        }

        public override Expression Output(Expression d, Expression p, bool translatestr, out string expr)
        {
            expr = "";
            // Double quotes are escaped because the value is wrapped in quotes, e.g. say "hi"
            // becomes Title:"say \"hi\"" OR Body:"say \"hi\"" OR Tags:"say \"hi\"".
            var key_star = TermExprList.Where(x => x.Key == "*").Select(x => x.Value.Replace("\"", "\\\"")).SingleOrDefault();
            var key_dollar = TermExprList.Where(x => x.Key == "$").Select(x => x.Value).SingleOrDefault();
            if (key_star != null)
            {
                expr += "Title:\"" + key_star + "\" OR ";
                expr += "Body:\"" + key_star + "\" OR ";
                expr += "Tags:\"" + key_star + "\"";
            }
            else if (key_dollar != null)
            {
                // The "$" text goes out verbatim, with no quoting or escaping.
                expr += key_dollar;
            }
            else
            {
                // Example: terms (Title, foo), (Tags, bar) with SelectedOps[0] = "AND" give
                // Title:"foo" AND Tags:"bar"; SelectedOps needs at least Count-1 entries.
                for (int i = 0; i < TermExprList.Count; i++)
                {
                    var T = TermExprList[i];
                    expr += (expr == "" ? "" : " ") + T.Key + ":\"" + T.Value.Replace("\"", "\\\"") + "\"";
                    if (i < TermExprList.Count - 1) { expr += " " + this.SelectedOps[i]; }
                }
            }
            return Expression.Constant(expr);
        }

        public override void ToSql(CallContext cntx, IRepoSpecs rspecs, SqlQueryExpr sqlexpr, SetRefTree joins, object entity, bool translatestr, out string expr)
        {
            expr = "";
            var key_star = TermExprList.Where(d => d.Key == "*").Select(d => d.Value.Replace("\"", "\\\"")).SingleOrDefault();
            var key_dollar = TermExprList.Where(x => x.Key == "$").Select(x => x.Value).SingleOrDefault();
            if (key_star != null)
            {
                expr += "Title:\"" + key_star + "\" OR ";
                expr += "Body:\"" + key_star + "\" OR ";
                expr += "Tags:\"" + key_star + "\"";
            }
            else if (key_dollar != null)
            {
                expr += key_dollar;
            }
            else
            {
                for (int i = 0; i < TermExprList.Count; i++)
                {
                    var T = TermExprList[i];
                    expr += (expr == "" ? "" : " ") + T.Key + ":\"" + T.Value.Replace("\"", "\\\"") + "\"";
                    if (i < TermExprList.Count - 1) { expr += " " + this.SelectedOps[i]; }
                }
            }
            // The string is also returned through expr, and it is appended as is to any text
            // already in FilterExpr.
            sqlexpr.FilterExpr.Append(expr);
        }
    }
}
