/*
 * Finds and strips quoted values in predicate text. It accepts plain double quotes, the extra
 * opening and closing characters from StringResources, and the verbatim @"..." form.
 * IsQuoteValueEnded finds where a quoted value ends, deferring unquoted text to IsValueEnded, and
 * Unquote removes the delimiters and escapes. Both rely on IsQuotationMark, which stores each
 * matched character in LeftQuote or RightQuote.
 */
using System;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange {
    public abstract class QuotablePredicate : UnitPredicateBase {
        protected bool quoted, litteral;
        protected string LeftQuote = "\"";
        protected string RightQuote = "\"";

        /// <summary>
        /// When blend is true the character is tested against the opening set, otherwise against
        /// the closing set.
        /// </summary>
        private bool IsQuotationMark(char c, bool blend) {
            bool ret;
            if (blend) {
                ret = c == '"' || c == StringResources.LeftQuoteA[0] || c == StringResources.LeftQuoteB[0];
            }
            else {
                ret = c == '"' || c == StringResources.RightQuoteA[0] || c == StringResources.RightQuoteB[0];
            }
            if (ret) {
                if (blend) {
                    LeftQuote = ""; LeftQuote += c;
                }
                else {
                    RightQuote = ""; RightQuote += c;
                }
            }
            return ret;
        }
        protected virtual bool IsQuoteValueEnded(int pos, string str, out int ibreak, out string separator) {
            ibreak = -1;
            quoted = str != null && str.Length > pos && IsQuotationMark(str[pos], true);
            if (!quoted) {
                // A verbatim value needs an '@' directly followed by a plain double quote.
                quoted = str != null && pos < str.Length - 1 && str[pos] == '@' && str[pos + 1] == '"';
                if (quoted) { litteral = true; }
            }
            if (!quoted) { return IsValueEnded(pos, str, out ibreak, out separator); }
            separator = null;
            if (str.Length < 2) { return false; }
            char Escaper = (litteral ? '"' : '\\');
            int offset = (litteral ? 2 : 1);
            for (int i = pos + offset; i < str.Length; i++) {
                if (IsQuotationMark(str[i], false)) {
                    int slashtimes = 0;
                    // Counts escape characters directly before this quote, stopping at the opening
                    // delimiter; in "a\"b" the inner quote has one backslash, so it is skipped.
                    for (int j = 1; j <= i - offset - pos; j++) {
                        if (str[i - j] != Escaper) { break; }
                        slashtimes++;
                    }
                    // An even count means the quote is not escaped. A quote is also accepted when
                    // no plain double quote follows it, and ibreak is set just past it.
                    if (slashtimes % 2 == 0 || str.IndexOf('"', i + 1) == -1) {
                        ibreak = i + 1;
                        return true;
                    }
                }
            }
            return false;
        }
        protected string Unquote(string str) {
            // Inputs shorter than three characters, such as an empty pair of quotes, come back
            // unchanged.
            if (str.Length < 3) { return str; }
            litteral = (str[0] == '@');
            if (litteral) {
                if (!IsQuotationMark(str[1], true) || !IsQuotationMark(str[str.Length - 1], false)) { return str; }
                // Drops the '@' and both quotes, so @"a""b" becomes a""b and then a"b.
                str = str.Substring(2, str.Length - 3);
                return str.Replace("\"\"", "\"");
            }
            else {
                if (!IsQuotationMark(str[0], true) || !IsQuotationMark(str[str.Length - 1], false)) { return str; }
                str = str.Substring(1, str.Length - 2);
                return str.Replace("\\\"", "\"").Replace("\\t", "\t").Replace("\\r", "\r").Replace("\\n", "\n");
            }
        }
    }
}
