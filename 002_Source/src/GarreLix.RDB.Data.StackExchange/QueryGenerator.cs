/*
 * Turns an entity's position in the current sort order into a filter string for rows that come
 * after it, and parses query text into expression nodes. GetSeqFilterExpression walks
 * Sorter.ForwardPath and asks each token's provider for the entity's value. For each sort level it
 * joins equalities on the earlier levels to a strict comparison on that level, then adds a
 * tiebreak over the key columns. ParseBlock passes text through a chain of parsers, where each
 * parsed token names the parser that continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange {
    /**
    Base class for query generators. Builds sequential filter expressions from the current sort chain
    and parses query text into expression nodes.
    **/
    public abstract class QueryGenerator {
        /// <summary>
        /// Prefix put before a token's Name when its value spans no extra path steps, so names
        /// coming from a nested provider are qualified.
        /// </summary>
        public string Path = "";

        public ParameterExpression p;

        public Expression Accessor;
        public abstract string SetTypeID { get; }

        public abstract string ParentSetTypeID { get; }

        /// <summary>
        /// Must be set before GetSeqFilterExpression runs: its ForwardPath gives the ordered sort
        /// tokens, and its Ascending sets the direction of the key tiebreak.
        /// </summary>
        public SortToken Sorter { get; set; }


        public abstract IExpressionNode CreateParser();



        /// <summary>
        /// Returns null with suc false as soon as any value lookup fails. Otherwise each sort level
        /// becomes a group made of the earlier levels' equalities and this level's comparison, and
        /// the groups are joined by ||. For example, sort A ascending then B descending gives A
        /// &gt; a || A == a &amp;&amp; B &lt; b.
        /// </summary>
        protected string GetSeqFilterExpression(CallContext cntx, object item, string[] Keys, out bool suc) {
            suc = true;
            string fltr = "";
            var t = Sorter.ForwardPath;
            // Keys this provider already sorts on are removed from the tiebreak further down,
            // since the sort terms already cover them.
            var excl =
                t.Where(d => d.Provider == this && Keys.Contains(d.Name))
                    .Select(d => d.Name)
                    .ToArray();
            for(var v = 0; v < t.Length; v++) {
                int st = 0;
                bool term = false;
                var val =
                    t[v].Provider.GetEntityProperty(cntx, item, t[v], ref st, ref term, out var IsProp, out suc);
                if(!suc)
                    return null;
                string name;
                // Builds a dotted path: tokens Customer and City with st 1 give Customer.City. A
                // CurrTableSortBase node restarts the path from the next name.
                if(st > 0) {
                    name = t[v].Name;
                    for(var l = 0; l < st; l++)
                        if(t[v + l + 1].Node is CurrTableSortBase)
                            name = "";
                        else
                        if(name == "" || t[v].Node is CurrTableSortBase)
                            name = t[v + l + 1].Name;
                        else
                            name += "." + t[v + l + 1].Name;
                }
                else
                    name = t[v].Provider.Path + t[v].Name;
                var cv = "";
                string op;
                // Bool levels use != plus a check on the target value, so ascending after false
                // gives name != false && name == true.
                if(t[v + st].IsBool)
                    op = " != ";
                else
                    op = t[v + st].Ascending ? " > " : " < ";
                // Pins every earlier level to the item's own value, writing is null for a nullable
                // level whose value is null.
                for(var l = 0; l < v; l++) {
                    int stl = 0;
                    bool terml = false;
                    var valh = t[l].Provider.GetEntityProperty(cntx, item, t[l], ref stl, ref terml,
                        out var IsPropl, out suc);
                    if(!suc)
                        return null;
                    string namel;
                    if(stl > 0) {
                        namel = t[l].Name;
                        for(var y = 0; y < stl; y++)
                            if(t[l + y + 1].Node is CurrTableSortBase)
                                namel = "";
                            else
                            if(namel == "" || t[l].Node is CurrTableSortBase)
                                namel = t[l + y + 1].Name;
                            else
                                namel += "." + t[l + y + 1].Name;
                    }
                    else
                        namel = t[l].Provider.Path + t[l].Name;
                    if(!t[l + stl].IsNullable)
                        fltr += namel + " == " + valh + " && ";
                    else if(valh == "null")
                        fltr += namel + " is null && ";
                    else
                        fltr += namel + " == " + valh + " && ";
                    // Skips the tokens folded into that level, the same way the outer loop does at
                    // its end, so both loops visit the same levels.
                    if(terml)
                        l += stl;
                    else {
                        int rt;
                        for(rt = 0; l + rt < t.Length && t[l + rt].IsEntityAccess; rt++) {
                        }
                        l += rt;
                    }
                }
                var ane = ""; if(t[v + st].IsBool) ane = " && " + name + (!t[v + st].Ascending ? " == false " : " == true ");
                if(!t[v + st].IsNullable)
                    cv += name + op + val + ane + " || ";
                else if(val == "null") {
                    if(t[v + st].Ascending)
                        cv += name + " is not null || ";
                    else
                        cv = cv ?? "";
                }
                else {
                    // Ascending excludes the nulls, which sort before any value. Descending lets
                    // nulls through, since they sort after every value.
                    if(t[v + st].Ascending)
                        cv += name + " is not null && " + name + op + val + ane + " || ";
                    else
                        cv += "( " + name + " is null || " + name + op + val + ane + " ) || ";
                }
                fltr += cv;
                // When the path is not terminal, skips the run of entity-access tokens starting
                // here so they don't count as levels of their own.
                if(term)
                    v += st;
                else {
                    int rt;
                    for(rt = 0; v + rt < t.Length && t[v + rt].IsEntityAccess; rt++) {
                    }
                    v += rt;
                }
            }
            if(excl.Length > 0)
                Keys = Keys.Where(d => !excl.Contains(d)).ToArray();
            // With keys left, the row must equal the item on every sort level and then pass a
            // key-by-key comparison, e.g. K1 > a || K1 == a && K2 > b. That comparison is wrapped
            // in parentheses when there is more than one key.
            if(Keys.Length > 0) {
                for(var v = 0; v < t.Length; v++) {
                    var st = 0;
                    var term = false;
                    var val =
                        t[v].Provider.GetEntityProperty(cntx, item, t[v], ref st, ref term, out var IsProp, out suc);
                    if(!suc)
                        return null;
                    string name;
                    if(st > 0) {
                        name = t[v].Name;
                        for(var l = 0; l < st; l++)
                            if(t[v + l + 1].Node is CurrTableSortBase)
                                name = "";
                            else
                            if(name == "" || t[v].Node is CurrTableSortBase)
                                name = t[v + l + 1].Name;
                            else
                                name += "." + t[v + l + 1].Name;
                    }
                    else
                        name = t[v].Provider.Path + t[v].Name;
                    if(!t[v + st].IsNullable)
                        fltr += name + " == " + val + " && ";
                    else if(val == "null")
                        fltr += name + " is null && ";
                    else
                        fltr += name + " == " + val + " && ";
                    if(term)
                        v += st;
                    else {
                        int rt;
                        for(rt = 0; v + rt < t.Length && t[v + rt].IsEntityAccess; rt++) {
                        }
                        v += rt;
                    }
                }
                if(Keys.Length > 1) fltr += "( ";
                for(var v = 0; v < Keys.Length; v++) {
                    var st = 0;
                    var term = false;
                    // Every key compares in the Sorter's overall direction rather than the
                    // direction of any single level.
                    var op = Sorter.Ascending ? " > " : " < ";
                    for(var k = 0; k < v; k++) {
                        fltr += Keys[k] + " == " + GetEntityProperty(cntx, item, Keys[k], ref st, ref term, out var IsProp, out suc) + " && ";
                        if(!suc)
                            return null;
                    }
                    fltr += Keys[v] + op + GetEntityProperty(cntx, item, Keys[v], ref st, ref term, out var IsProps, out suc);
                    if(!suc)
                        return null;
                    if(v < Keys.Length - 1)
                        fltr += " || ";
                }
                if(Keys.Length > 1) fltr += " )";
            }
            else fltr = fltr.TrimEnd(" |".ToCharArray());

            // With no keys left, the else branch has stripped the trailing || of the last group;
            // TrimEnd removes every trailing space and pipe character.
            return fltr;

        }


        /// <summary>
        /// Returns the entity's value as literal filter text, with a null value given as the text
        /// null, which the nullable branches above test for.
        /// </summary>
        public abstract string GetEntityProperty(CallContext cntx, object item, string Name, ref int steps, ref bool term,
            out bool expr, out bool suc);

        public abstract string GetEntityProperty(CallContext cntx, object item, SortToken Node, ref int steps, ref bool term,
            out bool expr, out bool suc);

        public abstract string GetEntityProperty(CallContext cntx, object item, SortToken Node, bool Prefix, ref int steps,
            ref bool term, out bool expr, out bool suc);

        /// <summary>
        /// Parsing starts at the first non-space character, and each ParseExpr call begins where
        /// the last returned token ends. The first token of each call supplies the next parser.
        /// Returns the last token's node, the given parser when the text is blank, or null when a
        /// parse fails.
        /// </summary>
        public IExpressionNode ParseBlock(IExpressionNode parser, string code) {
            var par = parser;
            var nds = new List<TextToken>();
            List<TextToken> ftk;
            var eof = new EOFTextToken();
            (parser as FilterExpr).EOF = eof;
            var se = 0;
            LexicContext.SkipSpace(0, code, null, ref se);
            var st = se;
            int len;
            // EditMode is a static setting, so the old mode is saved here and restored in finally,
            // even when parsing fails or throws.
            var oldMode = TextToken.EditMode;
            TextToken.EditMode = TextToken.EditModeType.BlockParsing;
            try {
                while(st < code.Length && par != null) {
                    int ot;
                    if(!par.ParseExpr(st, code, eof, out len, out ftk, out ot))
                        return null;
                    nds.AddRange(ftk);
                    st = ftk[ftk.Count - 1].Pos + len;
                    par = ftk[0].ExprNode;
                }
                if(nds.Count > 0) return nds[nds.Count - 1].ExprNode;
                return parser;
            } finally {
                TextToken.EditMode = oldMode;
            }
        }

        public abstract QueryGenerator CreateCopy();
    }
}
