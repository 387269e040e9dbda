/*
 * Represents one column's search box in a visual query and turns the typed text into a filter
 * expression string. IsCompositeValue splits StringQueryValue into values joined by | or &.
 * FilterExpression then renders each value with the selected operator, or with the default
 * operator from QueryBoxOps when none is selected. ColumnTypeStr and the opcode decide whether a
 * value becomes a quoted string comparison, an unquoted number or DateTime comparison, or an
 * interval check. The StringQueryValue setter keeps IsSearchValueNull in step, and that flag and
 * HasValidSearchValue decide whether any expression is produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
    [DataContract]
    public class NamedSortToken : VisualQueryElement
    {
        public static bool StopUpdateQueryChange = false;

        SearchBoxOpEntity[] _queryBoxOps;
        SearchBoxOpEntity _currentQueryOp;

        string _stringQueryValue = "";
        string _queryValueError = "";
        bool _useQueryEditor = true;

        double _colHeaderWidth = 120;
        bool _hasValidSearchValue = true;

        /// <summary>
        /// Starts true, matching the empty initial value, and becomes false only once a non-blank
        /// value is stored through StringQueryValue; FilterExpression returns null while it is
        /// true.
        /// </summary>
        bool _isSearchValueNull = true;

        /// <summary>
        /// Only the index of the given SortToken is kept, not the token itself. Operators, the
        /// query value and ColumnTypeStr are all set later.
        /// </summary>
        public NamedSortToken(string setId, string propname, string headerStr, SortToken item)
        {
            Set_ID = setId;
            HeaderString = headerStr;
            MappedPropName = propname;
            NamedItemIndex = item.Index_;
        }

        [DataMember]
        public string Set_ID { get; set; }

        [DataMember]
        public string HeaderString { get; private set; }
        [DataMember]
        public string MappedPropName { get; private set; }

        [DataMember]
        public string StringQueryValue
        {
            get { return _stringQueryValue; }
            set
            {
                if (_stringQueryValue != value)
                {
                    _stringQueryValue = value;
                    // Whitespace-only text counts as empty, so a value of "  " sets
                    // IsSearchValueNull to true and FilterExpression yields null.
                    IsSearchValueNull = string.IsNullOrWhiteSpace(value);
                }
            }
        }

        [DataMember]
        public string QueryValueError
        {
            get { return _queryValueError; }
            set
            {
                if (_queryValueError != value)
                {
                    _queryValueError = value;
                }
            }
        }
        [DataMember]
        public bool UseQueryEditor
        {
            get { return _useQueryEditor; }
            set
            {
                if (_useQueryEditor != value)
                {
                    _useQueryEditor = value;
                }
            }
        }
        [DataMember]
        public double ColHeaderWidth
        {
            get { return _colHeaderWidth; }
            set
            {
                _colHeaderWidth = value;
            }

        }
        
        [DataMember]
        public SearchBoxOpEntity[] QueryBoxOps
        {
            get { return _queryBoxOps; }
            set {
                _queryBoxOps = value;
            }
        }

        [DataMember]
        public SearchBoxOpEntity CurrentQueryOp
        {
            get { return _currentQueryOp; }
            set
            {
                if (_currentQueryOp != value)
                {
                    _currentQueryOp = value;
                }
            }
        }


        [DataMember]
        public int NamedItemIndex { get; private set; }


        [DataMember]
        public bool IsItemSelected { get; set; }

        [DataMember]
        public bool HasValidSearchValue
        {
            get { return _hasValidSearchValue; }
            set
            {
                if (_hasValidSearchValue != value)
                {
                    _hasValidSearchValue = value;
                }
            }
        }

        [DataMember]
        public bool IsSearchValueNull
        {
            get { return _isSearchValueNull; }
            set
            {
                if (_isSearchValueNull != value)
                {
                    _isSearchValueNull = value;
                }
            }
        }

        /// <summary>
        /// Compared exactly against "String" and "DateTime"; any other value, including null, takes
        /// the unquoted path without date formatting.
        /// </summary>
        public string ColumnTypeStr { get; set; }

        /// <summary>
        /// Returns null when the value is blank, flagged invalid or null, or when no operator can
        /// be found. Otherwise it builds the text value by value, and a composite input is wrapped
        /// in parentheses even when only one value remains.
        /// </summary>
        public override string FilterExpression
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_stringQueryValue) || !HasValidSearchValue || _isSearchValueNull ) return null;

                // With no operator selected, the first operator marked OpIsDefault is used.
                // Take(1) keeps SingleOrDefault from throwing when several are marked, and null
                // here means no default exists.
                var defqop = CurrentQueryOp;
                if (defqop == null)
                {
                    defqop = QueryBoxOps.Where(d => d.OpIsDefault).Take(1).SingleOrDefault();
                }

                if (defqop == null) return null;

                var filter = "";
                string[] vals, ops;
                if (ColumnTypeStr == "String")
                {
                    // String values are split with keepspace true. For example, opcode == with
                    // value a|b gives ( Prop == "a" || Prop == "b" ).
                    var iscom = IsCompositeValue(StringQueryValue, true, out vals, out ops);

                    if (iscom)
                    {
                        filter += "( ";
                    }
                    for (int i = 0; i < vals.Length; i++)
                    {
                        // Opcodes starting with ! other than != are written as the negated
                        // positive form, so opcode !X with value v gives !( Prop X "v" ).
                        if (defqop.OpCode_.StartsWith("!") && defqop.OpCode_ != "!=")
                        {
                            filter += "!( " + MappedPropName + " " + defqop.OpCode_.TrimStart('!') + " \"" + vals[i] + "\" )";
                        }
                        else
                        {
                            filter += MappedPropName + " " + defqop.OpCode_ + " \"" + vals[i] + "\"";
                        }
                        // IsCompositeValue always returns one fewer operator than values, so every
                        // value except the last is followed by its joining operator.
                        if (i < ops.Length)
                        {
                            filter += " " + ops[i] + " ";
                        }
                    }
                    if (iscom)
                    {
                        filter += " )";
                    }

                }
                else
                {
                    // Numbers and dates are split with keepspace false, so every segment is
                    // trimmed.
                    var iscom = IsCompositeValue(StringQueryValue, false, out vals, out ops);

                    if (iscom)
                    {
                        filter += "( ";
                    }
                    for (int i = 0; i < vals.Length; i++)
                    {
                        // Opcodes without "range" are written unquoted. For example, opcode > with
                        // value 5 gives Prop > 5, and DateTime values are first rewritten by
                        // formatDatetime.
                        if (!defqop.OpCode_.Contains("range"))
                        {
                            var intvalstr = vals[i];
                            if (ColumnTypeStr == "DateTime")
                            {
                                formatDatetime(ref intvalstr);
                            }
                            filter += MappedPropName + " " + defqop.OpCode_ + " " + intvalstr;
                            
                        }
                        else
                        {
                            // Range values are written as low,high, and both rngstr[0] and
                            // rngstr[1] must exist. For DateTime columns each part is reformatted
                            // on its own.
                            var rngstr = vals[i].Split(',');
                            if (ColumnTypeStr == "DateTime")
                            {
                                for (var ri = 0; ri < rngstr.Length; ri++)
                                {
                                    formatDatetime(ref rngstr[ri]);
                                }
                            }
                            // A negated range becomes the outside of the interval. For example, an
                            // opcode starting with ! and ending in [) with value 1,5 gives ( Prop
                            // < 1 || Prop >= 5 ).
                            if (defqop.OpCode_.StartsWith("!"))
                            {
                                filter += "( ";
                                if (defqop.OpCode_.EndsWith("[]"))
                                {
                                    filter += MappedPropName + " < " + rngstr[0] + " || " + MappedPropName + " > " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("[)"))
                                {
                                    filter += MappedPropName + " < " + rngstr[0] + " || " + MappedPropName + " >= " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("(]"))
                                {
                                    filter += MappedPropName + " <= " + rngstr[0] + " || " + MappedPropName + " > " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("()"))
                                {
                                    filter += MappedPropName + " <= " + rngstr[0] + " || " + MappedPropName + " >= " + rngstr[1];
                                }
                                filter += " )";
                            }
                            else
                            {
                                // The bracket ending picks inclusive or exclusive bounds, so an
                                // opcode ending in [] with value 1,5 gives Prop >= 1 && Prop <= 5.
                                // An opcode matching none of the four endings adds no comparison
                                // for this value.
                                if (defqop.OpCode_.EndsWith("[]"))
                                {
                                    filter += MappedPropName + " >= " + rngstr[0] + " && " + MappedPropName + " <= " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("[)"))
                                {
                                    filter += MappedPropName + " >= " + rngstr[0] + " && " + MappedPropName + " < " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("(]"))
                                {
                                    filter += MappedPropName + " > " + rngstr[0] + " && " + MappedPropName + " <= " + rngstr[1];
                                }
                                else if (defqop.OpCode_.EndsWith("()"))
                                {
                                    filter += MappedPropName + " > " + rngstr[0] + " && " + MappedPropName + " < " + rngstr[1];
                                }
                            }
                        }

                        if (i < ops.Length)
                        {
                            filter += " " + ops[i] + " ";
                        }
                    }
                    if (iscom)
                    {
                        filter += " )";
                    }
                }
                // An empty result is turned into null, the same value returned when no filter
                // applies.
                return filter == "" ? null : filter;
            }
        }

        /// <summary>
        /// Splits text at each | or &amp; and returns true when at least one was found. For
        /// example, "a | b &amp; c" with keepspace false gives vals [a, b, c] and ops [||,
        /// &amp;&amp;].
        /// </summary>
        public static bool IsCompositeValue(string valstr, bool keepspace, out string[] vals, out string[] ops)
        {
            var opind = valstr.IndexOfAny("|&".ToCharArray());
            if (opind != -1)
            {
                var opl = new List<string>();
                var valstrl = new List<string>();
                while (opind != -1)
                {
                    // The segment before an operator is always trimmed, and keepspace only affects
                    // the text after it. For "x | y" with keepspace true the values are "x" and "
                    // y".
                    var sstr = valstr.Substring(0, opind).Trim();
                    var opchar = valstr.Substring(opind, 1);
                    // The single character is doubled, so | becomes || and & becomes &&.
                    opchar += opchar;
                    opl.Add(opchar);
                    valstrl.Add(sstr);
                    // An operator in the last position ends the loop with nothing left after it.
                    if (opind < valstr.Length - 1)
                    {
                        valstr = valstr.Substring(opind + 1);
                        if (!keepspace)
                        {
                            valstr = valstr.Trim();
                        }
                        opind = valstr.IndexOfAny("|&".ToCharArray());
                    }
                    else
                    {
                        valstr = "";
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(valstr))
                {
                    if(!keepspace)
                    {
                        valstrl.Add(valstr.TrimStart());
                    }
                    else
                    {
                        valstrl.Add(valstr);
                    }

                }
                else if (valstrl.Count == opl.Count)
                {
                    // A trailing operator has no right-hand value and is dropped, which keeps ops
                    // one shorter than vals. For example, "a|" gives vals [a] and ops [], and the
                    // method still returns true.
                    opl.RemoveAt(opl.Count - 1);
                }
                vals = valstrl.ToArray();
                ops = opl.ToArray();
                return true;
            }
            else
            {
                // No | or & was found, so the whole text is the single value and there are no
                // operators.
                ops = new string[] { };
                vals = new string[] { valstr };
                return false;
            }
            
        }

        /// <summary>
        /// Uses DateTime.Parse with the current culture, so text it cannot parse throws
        /// FormatException out of FilterExpression. The result is zero-padded year-month-day
        /// hour:minute:second followed by the fixed suffix " Ltc".
        /// </summary>
        private void formatDatetime(ref string val)
        {
            DateTime tdt = DateTime.Parse(val);
            val = tdt.Year.ToString("D4") + "-" + tdt.Month.ToString("D2") + "-" + tdt.Day.ToString("D2") + " " + tdt.Hour.ToString("D2") + ":" + tdt.Minute.ToString("D2") + ":" + tdt.Second.ToString("D2") + " Ltc";
        }
    }

}
