/*
 * Holds the shared lexing helpers and per-thread language state used by the expression parser
 * behind the search box. A caller stores raw accept-language text in CurrentAcceptLang.
 * GetAcceptLanguages and GetCultureInfo turn that text into cultures, and GetEffective picks one
 * of them. ParseFilter drives parsing by handing the remaining text to the current expression
 * node, which returns tokens whose ExprNode names the node that continues. Nodes split input with
 * SkipSpace, GetNextToken, StartAt and the separator tests, which all read the static breakers and
 * separators arrays, so editing those arrays changes how every node splits its input.
 */
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Globalization;

namespace GarreLix.RDB.Data.StackExchange
{
    public static class LexicContext
    {
        /// <summary>
        /// Maps a managed thread id to the accept-language text that thread set. One dictionary
        /// serves all threads, so every read and write takes the lock on it.
        /// </summary>
        private static Dictionary<int, string> _currentAcceptLangs = new Dictionary<int, string>();
        /// <summary>
        /// Operator choices for true/false fields, each pairing the operator code with its display
        /// label from OperatorBase.
        /// </summary>
        internal static SearchBoxOpEntity[] NamedBoolOps = new SearchBoxOpEntity[] {
            new SearchBoxOpEntity("==", OperatorBase.GetInstance("==").DisplayLabel),
            new SearchBoxOpEntity("!=", OperatorBase.GetInstance("!=").DisplayLabel),
        };

        /// <summary>
        /// Operator choices for text fields. The three negated forms take their labels straight
        /// from StringResources instead of from OperatorBase.
        /// </summary>
        internal static SearchBoxOpEntity[] NamedStringOps = new SearchBoxOpEntity[] {
            new SearchBoxOpEntity("contains", OperatorBase.GetInstance("contains").DisplayLabel, null, true),
            new SearchBoxOpEntity("starts with", OperatorBase.GetInstance("starts with").DisplayLabel),
            new SearchBoxOpEntity("ends with", OperatorBase.GetInstance("ends with").DisplayLabel),

            new SearchBoxOpEntity("!contains", StringResources.OpNotContainWord),
            new SearchBoxOpEntity("!starts with", StringResources.OpNotStartWithWord),
            new SearchBoxOpEntity("!ends with", StringResources.OpNotEndWithWord),

            new SearchBoxOpEntity("==", OperatorBase.GetInstance("==").DisplayLabel),
            new SearchBoxOpEntity("!=", OperatorBase.GetInstance("!=").DisplayLabel),

            new SearchBoxOpEntity(">", OperatorBase.GetInstance(">").DisplayLabel),
            new SearchBoxOpEntity(">=", OperatorBase.GetInstance(">=").DisplayLabel),
            new SearchBoxOpEntity("<", OperatorBase.GetInstance("<").DisplayLabel),
            new SearchBoxOpEntity("<=", OperatorBase.GetInstance("<=").DisplayLabel)
        };

        /// <summary>
        /// Operator choices for numeric fields. The range codes use interval notation, where a
        /// square bracket marks an inclusive end and a parenthesis an exclusive one, so "range[)"
        /// includes only the lower bound. A leading "!" gives the out-of-range form, and the range
        /// entries also carry tip text from StringResources.
        /// </summary>
        internal static SearchBoxOpEntity[] NamedNumericOps = new SearchBoxOpEntity[] {
            new SearchBoxOpEntity("==", OperatorBase.GetInstance("==").DisplayLabel, null, true),
            new SearchBoxOpEntity("!=", OperatorBase.GetInstance("!=").DisplayLabel),

            new SearchBoxOpEntity(">", OperatorBase.GetInstance(">").DisplayLabel),
            new SearchBoxOpEntity(">=", OperatorBase.GetInstance(">=").DisplayLabel),
            new SearchBoxOpEntity("<", OperatorBase.GetInstance("<").DisplayLabel),
            new SearchBoxOpEntity("<=", OperatorBase.GetInstance("<=").DisplayLabel),

            new SearchBoxOpEntity("range[]", StringResources.OpRangeIIWord, StringResources.OpRangeIITip),
            new SearchBoxOpEntity("range[)",StringResources. OpRangeIEWord, StringResources.OpRangeIETip),
            new SearchBoxOpEntity("range(]", StringResources.OpRangeEIWord, StringResources.OpRangeEITip),
            new SearchBoxOpEntity("range()", StringResources.OpRangeEEWord, StringResources.OpRangeEETip),

            new SearchBoxOpEntity("!range[]", StringResources.OpOutRangeIIWord, StringResources.OpOutRangeIITip),
            new SearchBoxOpEntity("!range[)", StringResources.OpOutRangeIEWord, StringResources.OpOutRangeIETip),
            new SearchBoxOpEntity("!range(]", StringResources.OpOutRangeEIWord, StringResources.OpOutRangeEITip),
            new SearchBoxOpEntity("!range()", StringResources.OpOutRangeEEWord, StringResources.OpOutRangeEETip)
        };

        /// <summary>
        /// Returns a culture for the first entry of the accept-language list, folding Chinese tags
        /// into zh-CHS or zh-CHT, or "en" when the list is empty. The loop returns on its first
        /// pass, so later entries are never consulted; for example, "fr,zh-tw" yields the French
        /// culture.
        /// </summary>
        public static CultureInfo GetEffective()
        {
            CultureInfo[] langs = GetAcceptLanguages();
            CultureInfo ret = null;
            foreach (CultureInfo lan in langs)
            {
                string name = lan.Name.ToLower();
                CultureInfo retc = null;
                if (name == "zh" || name == "zh-chs" || name == "zh-hans" || name == "zh-cn")
                {
                    retc = new CultureInfo("zh-CHS");
                }
                else if (name == "zh-cht" || name == "zh-hant" || name == "zh-tw" || name == "zh-hk" || name == "zh-sg" || name == "zh-mo")
                {
                    retc = new CultureInfo("zh-CHT");
                }
                else if (name.StartsWith("zh-"))
                {
                    // Any zh- tag not listed above defaults to simplified Chinese.
                    retc = new CultureInfo("zh-CHS");
                }
                else
                {
                    retc = lan;
                }
                return retc;
            }
            if (ret != null)
                return ret;
            return new CultureInfo("en");
        }
        /// <summary>
        /// Per-thread accept-language text: each thread sees only the value it set itself, and an
        /// empty string if it set none.
        /// </summary>
        public static string CurrentAcceptLang
        {
            get
            {
                lock (_currentAcceptLangs)
                {
                    string retval;
                    if (_currentAcceptLangs.TryGetValue(Thread.CurrentThread.ManagedThreadId, out retval))
                        return retval;
                    return "";
                }
            }
            set
            {
                lock (_currentAcceptLangs)
                {
                    _currentAcceptLangs[Thread.CurrentThread.ManagedThreadId] = value;
                }
            }
        }

        /// <summary>
        /// Splits the comma-separated text and returns the cultures it can build, in the order
        /// written. Quality weights are dropped, not used for sorting; for example,
        /// "zh-TW,en;q=0.8" gives zh-Hant then en. Empty text gives an empty array, and entries
        /// that yield no culture are skipped.
        /// </summary>
        public static CultureInfo[] GetAcceptLanguages()
        {
            string language = CurrentAcceptLang;
            if (string.IsNullOrEmpty(language))
                return new CultureInfo[0];
            string[] acceptLanguages = language.Split(',');
            List<CultureInfo> langs = new List<CultureInfo>();
            foreach (var lan in acceptLanguages)
            {
                CultureInfo cultureInfo = GetCultureInfo(lan);
                if (cultureInfo != null)
                    langs.Add(cultureInfo);
            }
            return langs.ToArray();
        }

        /// <summary>
        /// Builds a culture for one accept-language entry, or returns null when none can be made.
        /// The part from ';' onward is cut and the rest is lowercased, so "en-US;q=0.9" becomes
        /// "en-us" before the tests below.
        /// </summary>
        private static CultureInfo GetCultureInfo(string lan)
        {
            string language = (lan.IndexOf(';') == -1 ? lan.Trim() : lan.Substring(0, lan.IndexOf(';')).Trim()).ToLower();
            CultureInfo cultureInfo = null;
            if (language == "zh" || language == "zh-chs" || language == "zh-hans" || language == "zh-cn")
            {
                cultureInfo = new CultureInfo("zh-Hans");
            }
            else if (language == "zh-cht" || language == "zh-hant" || language == "zh-tw" || language == "zh-hk" || language == "zh-sg" || language == "zh-mo")
            {
                cultureInfo = new CultureInfo("zh-Hant");
            }
            else if (language.StartsWith("zh-"))
            {
                // Any other zh- tag falls back to simplified Chinese.
                cultureInfo = new CultureInfo("zh-CHS");
            }
            else
            {
                // If the tag is rejected and has a subtag, the part before the first '-' is tried
                // instead, so an unknown "xx-yy" can still yield "xx". If that also fails, the
                // result stays null.
                bool ex = false;
                try { cultureInfo = new CultureInfo(language); }
                catch { ex = true; }
                if (ex && language.IndexOf('-') != -1)
                {
                    language = language.Substring(0, language.IndexOf('-'));
                    try { cultureInfo = new CultureInfo(language); }
                    catch { }
                }
            }
            return cultureInfo;
        }

        /// <summary>
        /// Prototype token. Parsers call CreateNew on it to make each new token, so replacing it
        /// changes the token objects every parser produces.
        /// </summary>
        public static TextToken SeedToken
        {
            get { return _seedToken; }
            set { _seedToken = value; }
        }

        private static TextToken _seedToken = new TextToken();
        /// <summary>
        /// Optional callback run by OnNodeMatch; while it is null, match notifications are ignored.
        /// </summary>
        public static ExprNodeMatchEventHandler NodeMatched = null;
        public static bool SoundNotificationOn = true;

        /// <summary>
        /// Whitespace that ends a token. linebrks is the subset that block mode treats as
        /// whitespace and line mode does not.
        /// </summary>
        public static char[] breakers = new char[] { ' ', '\t', '\r', '\n' };
        public static char[] linebrks = new char[] { '\r', '\n' };
        /// <summary>
        /// Tokens that split input even without surrounding whitespace. ShouldSplit tries the
        /// two-character ones first, and closing_seps lists the ones that close a group.
        /// </summary>
        public static string[] separators = new string[] { "!", "(", ")", "&&", "||", "+", "-", "*", "/", "\\", "[", "]", "{", "}" };
        public static string[] closing_seps = new string[] { ")" };

        /// <summary>
        /// Parses a whole filter string into a new node tree made by root.CreateNew. On each pass
        /// the current node parses at pos, and the tokens it returns give the next position (the
        /// last token's Pos plus offset) and the node that takes over (the first token's ExprNode).
        /// The parse succeeds only when the input runs out with control back on the top node. Empty
        /// input returns null with failed false, and any exception returns null with failed true.
        /// </summary>
        public static IExpressionNode ParseFilter(IExpressionNode root, string filterexpr, out bool failed)
        {
            failed = false;
            if (string.IsNullOrEmpty(filterexpr))
            {
                failed = false;
                return null;
            }

            IExpressionNode fnode =  root.CreateNew();
            IExpressionNode next = fnode;
            List<TextToken> parsedtks = null;
            int pos = 0;
            int offset = 0;
            LexicContext.SkipSpace(pos, filterexpr, null, ref offset);
            pos += offset;

            // Switches the global token edit mode to block parsing for all later token work; it is
            // not restored here.
            TextToken.EditMode = TextToken.EditModeType.BlockParsing;

            failed = false;
            try
            {
                while (pos < filterexpr.Length)
                {
                    int parsedcount = 0;
                    if (!next.ParseExpr(pos, filterexpr, null, out offset, out parsedtks, out parsedcount))
                    {
                        failed = true;
                        break;
                    }
                    pos = parsedtks[parsedtks.Count - 1].Pos + offset;
                    next = parsedtks[0].ExprNode;
                }

                // If control has not returned to the top node, a nested expression was left open,
                // so the parse fails.
                if (next != fnode)
                    failed = true;

                return !failed ? fnode : null;
            }
            catch { failed = true; return null; }
        }

        public static void OnNodeMatch(IExpressionNode node)
        {
            if (NodeMatched != null)
                NodeMatched(node);
        }

        public static bool StartAt(string item, int pos, string Instr)
        {
            string ms;
            return StartAt(item, pos, Instr, false, out ms);
        }

        /// <summary>
        /// Tests whether item occurs in Instr starting at pos, comparing char by char and
        /// optionally ignoring case; a negative pos or a window running past the end gives false.
        /// On a case-insensitive match, MatchStr takes the input's own spelling when the exact item
        /// text is not found in that window, so item "AND" against "and" returns "and". Otherwise
        /// MatchStr is item.
        /// </summary>
        public static bool StartAt(string item, int pos, string Instr, bool CaseInsensitive, out string MatchStr)
        {
            MatchStr = "";
            if (pos<0 || pos + item.Length > Instr.Length)
                return false;
            for (int i = 0; i < item.Length; ++i)
            {
                if (!CaseInsensitive)
                {
                    if (Instr[pos + i] != item[i])
                        return false;
                }
                else
                {
                    if (char.ToLower(Instr[pos + i]) != char.ToLower(item[i]))
                        return false;
                }
            }
            if (CaseInsensitive && Instr.IndexOf(item, pos, item.Length) == -1)
                MatchStr = Instr.Substring(pos, item.Length);
            else
                MatchStr = item;
            return true;
        }

        /// <summary>
        /// In block mode any breaker counts. In line mode only breakers that are not line breaks
        /// count, so space and tab return true while '\r' and '\n' return false.
        /// </summary>
        public static bool IsBreaker(bool BlockMode, char c)
        {
            if (BlockMode == true)
                return breakers.Contains(c);
            else
                return breakers.Where(x => !linebrks.Contains(x) && x == c).Count() == 1;
        }

        public static char[] GetBreakers(bool BlockMode)
        {
            if (BlockMode == true)
                return breakers;
            else
                return breakers.Where(x => !linebrks.Contains(x)).ToArray();
        }

        public static bool IsInputEnded(string InStr, out string TokenStr)
        {
            return IsInputEnded(InStr, null, out TokenStr);
        }

        /// <summary>
        /// Decides whether typed text ends a token: true when it ends in a breaker or, failing
        /// that, in a separator not listed in noneseps. TokenStr then holds the text before that
        /// ending, trimmed; for example, "title " gives "title" and "abc)" gives "abc". Blank input
        /// returns false with TokenStr equal to the input, and any other unmatched input leaves
        /// TokenStr empty.
        /// </summary>
        public static bool IsInputEnded(string InStr, string[] noneseps, out string TokenStr)
        {
            if (InStr.TrimEnd() == "")
            {
                TokenStr = InStr;
                return false;
            }
            bool matched = breakers.Contains(InStr[InStr.Length - 1]);
            if (matched)
                TokenStr = InStr.TrimEnd(breakers);
            else
            {
                var seps = separators.Where(s=> (noneseps == null || !noneseps.Contains(s)) && InStr.EndsWith(s));
                matched = seps.Count() > 0;
                if (matched)
                    TokenStr = InStr.Substring(0, InStr.Length - seps.First().Length).TrimEnd();
                else
                    TokenStr = "";
            }
            return matched;
        }

        public static bool ShouldSplit(int pos, string Instr, out string first, out bool end)
        {
            return ShouldSplit(pos, Instr, null, out first, out end);
        }

        /// <summary>
        /// Reports whether a separator starts exactly at pos, trying longer separators first so
        /// that "&amp;&amp;" wins over any single-character match. end is set when the winner is a
        /// closing separator such as ")"; first is empty when nothing matches.
        /// </summary>
        public static bool ShouldSplit(int pos, string Instr, string[] noneseps, out string first, out bool end)
        {
            end = false;
            var seps = separators.OrderByDescending(s=> s.Length).Where(s=> (noneseps == null || !noneseps.Contains(s)) && StartAt(s, pos, Instr));
            if (seps.Count() > 0)
            {
                first = seps.First();
                end = closing_seps.Contains(first);
            }
            else
                first = "";
            return first != "";
        }

        public static void SkipSpace(int pos, string InStr, List<TextToken> Tokens, ref int offset)
        {
            SkipSpace(pos, InStr, Tokens, true, ref offset);
        }

        /// <summary>
        /// Advances offset past breakers starting at pos+offset; in line mode it stops before '\r'
        /// or '\n'. For example, "  a" from pos 0 leaves offset at 2. When the whitespace runs to
        /// the end, offset stops one past the last index, and a start already past the end leaves
        /// offset unchanged.
        /// </summary>
        public static void SkipSpace(int pos, string InStr, List<TextToken> Tokens, bool BlockMode, ref int offset)
        {
            if (pos + offset > InStr.Length - 1)
                return;
            char c = InStr[pos + offset];

            while (breakers.Contains(c))
            {
                if (BlockMode == false && (c == '\r' || c == '\n'))
                    break;
                if (pos + offset == InStr.Length - 1)
                {
                    offset++;
                    return;
                }
                c = InStr[pos + (++offset)];
            }
        }

        public static string GetNextToken(int pos, string InStr, ref int offset)
        {
            return GetNextToken(pos, InStr, InStr.Length - pos, ref offset);
        }

        /// <summary>
        /// Finds the earliest breaker and the earliest separator within count characters from pos.
        /// With neither, it returns the rest of the string and offset reaches the end. When a
        /// breaker comes first (a tie goes to the separator), it returns the text up to the
        /// breaker, with offset covering that text plus the whitespace after; "name == x" from 0
        /// gives "name" with offset 5. When a separator comes first, it returns the separator
        /// itself, with offset set to its length plus any whitespace found at that distance from
        /// pos.
        /// </summary>
        public static string GetNextToken(int pos, string InStr, int count, ref int offset)
        {
            // The count argument limits each search to the window [pos, pos+count), and ordering
            // by the found index puts the nearest hit first.
            var cidxs = breakers.OrderBy(s => InStr.IndexOf(s, pos, count)).Where(s => InStr.IndexOf(s, pos, count) != -1).Select(s => InStr.IndexOf(s, pos, count));
            var sidxs = separators.OrderBy(s => InStr.IndexOf(s, pos, count)).Where(s=> InStr.IndexOf(s, pos, count) != -1).Select(s=> new SeparatorPos<int, string>(InStr.IndexOf(s, pos, count), s));

            if (cidxs.Count() == 0 && sidxs.Count() == 0)
            {
                offset = InStr.Length - pos;
                return InStr.Substring(pos);
            }
            else if (cidxs.Count() > 0 && sidxs.Count() == 0)
            {
                offset = cidxs.First() - pos;
                int wscount = 0;
                SkipSpace(pos + offset, InStr, null, ref wscount);
                offset += wscount;
                return InStr.Substring(pos, cidxs.First() - pos);
            }
            else if (cidxs.Count() == 0 && sidxs.Count() > 0)
            {
                offset = sidxs.First().sep.Length;
                int wscount = 0;
                SkipSpace(pos + offset, InStr, null, ref wscount);
                offset += wscount;
                return sidxs.First().sep;
            }
            else
            {
                if (cidxs.First() < sidxs.First().idx)
                {
                    offset = cidxs.First() - pos;
                    int wscount = 0;
                    SkipSpace(pos + offset, InStr, null, ref wscount);
                    offset += wscount;
                    return InStr.Substring(pos, cidxs.First() - pos);
                }
                else
                {
                    offset = sidxs.First().sep.Length;
                    int wscount = 0;
                    SkipSpace(pos + offset, InStr, null, ref wscount);
                    offset += wscount;
                    return sidxs.First().sep;
                }
            }
        }

        /// <summary>
        /// Tests whether a value has a terminator at or after pos. An empty value gives false and a
        /// pos at or past the end gives true, both leaving ibreak at -1. The earliest breaker wins
        /// and leaves separator null. Only when there is no breaker is the earliest separator
        /// strictly after pos used, so a separator at pos itself is ignored; "abc)" from 0 gives
        /// ibreak 3 and separator ")".
        /// </summary>
        public static bool IsValueEnded(int pos, string value, out int ibreak, out string separator)
        {
            ibreak = -1;
            separator = null;
            if (value.Length == 0 || pos >= value.Length)
                return value.Length > 0 ? true : false;

            var cidx = breakers.OrderBy(b => value.IndexOf(b, pos)).Where(b => value.IndexOf(b, pos) != -1).Select(b => value.IndexOf(b, pos));
            if (cidx.Count() > 0)
            {
                ibreak = cidx.First();
                return true;
            }

            var idx = separators.OrderBy(s => value.IndexOf(s, pos)).Where(s => value.IndexOf(s, pos) > pos).Select(s => new SeparatorPos<int, string>(value.IndexOf(s, pos), s));
            if (idx.Count() > 0)
            {
                ibreak = idx.First().idx;
                separator = idx.First().sep;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cache of resource lookups keyed by resource name, shared by all threads under its own
        /// lock.
        /// </summary>
        private static Dictionary<string, string> __tcache = new Dictionary<string, string>();
        /// <summary>
        /// Returns the StringResources property named resid, found by reflection. When no such
        /// property exists it returns defstr, or resid itself if defstr is null. The result is
        /// cached per resid, fallback included, so a later call for a missing name with a different
        /// defstr still gets the first value.
        /// </summary>
        public static string TranslateResource(string resid, string defstr = null)
        {
            string retval;
            lock (__tcache)
            {
            if (__tcache.TryGetValue(resid, out retval))
                return retval;

            var property = typeof(StringResources).GetProperty(resid);
            if(property != null)
            {
                retval = property.GetValue(null, null) as string;
            }
            else
            {
                retval = defstr == null? resid : defstr;
            }
            __tcache.Add(resid, retval);
            return retval;
            }
        }
    }
}
