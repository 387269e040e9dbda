/*
 * Describes the operators used in expressions. Each subclass binds a fixed canonical symbol to a
 * display label, a list of alias spellings and a format string, mostly read from StringResources.
 * GetInstance maps a canonical symbol to a new operator object and throws for anything else.
 * IsAMatch tests typed text against a symbol and its aliases: exactly once input has ended, or as
 * a prefix while it is still being typed. Resource-based aliases are rebuilt on every access by
 * splitting on '|' and dropping empty pieces.
 */
using GarreLix.RDB.Data.StackExchange.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Base of the operator descriptors. Subclasses supply OP, DisplayLabel and Format, and may
    /// override Alias to add alternative spellings.
    /// </summary>
    public abstract class OperatorBase
    {
        public const string TakeAllOpStr = "take max";

        public const string FirstOPStr = "first";

        public const string AtPageOPStr = "at page";

        /// <summary>
        /// Canonical symbol, which is also the key GetInstance switches on, such as "&amp;&amp;" or
        /// "is null".
        /// </summary>
        public abstract string OP
        {
            get;
        }

        /// <summary>
        /// Text shown to the user; ToString returns it.
        /// </summary>
        public abstract string DisplayLabel
        {
            get;
        }

        /// <summary>
        /// Alternative spellings accepted by IsAMatch. The base returns a new empty array, so an
        /// operator without an override matches only its OP.
        /// </summary>
        public virtual string[] Alias {
            get
            {
                return new string [0];
            }
        }

        /// <summary>
        /// Per-operator format string; the base class only hands it out.
        /// </summary>
        public abstract string Format
        {
            get;
        } 

        /// <summary>
        /// Creates a new operator for an exact canonical symbol. The switch is case-sensitive and
        /// does not accept aliases, so "&gt;=" gives GtEqOp while " &gt;=" or null throws with the
        /// OpTypeUnkownFmt message. BraceOp has no case here.
        /// </summary>
        public static OperatorBase GetInstance(string op)
        {
            switch (op)
            {
                case "&&":
                    return new AndOp();

                case "||":
                    return new OrOp();

                case "!":
                    return new NotOp();

                case "==":
                    return new EqsOp();

                case "!=":
                    return new NotEqsOp();

                case ">":
                    return new GtOp();

                case ">=":
                    return new GtEqOp();

                case "<":
                    return new LtOp();

                case "<=":
                    return new LtEqOp();

                case "is null":
                    return new IsNullOp();

                case "is not null":
                    return new IsNotNullOp();

                case "starts with":
                    return new StartsWithOp();

                case "ends with":
                    return new EndsWithOp();

                case "contains":
                    return new ContainsOp();

                case "native-matches":
                    return new MatchesOp();


                default:
                    {
                        throw new Exception(string.Format(StringResources.OpTypeUnkownFmt, op));
                    }
            }
        }

        /// <summary>
        /// With ended, tk must equal OP or an alias exactly; otherwise tk only needs to be a prefix
        /// of one. Example: unfinished "&lt;" matches both LtOp and LtEqOp, and empty unfinished
        /// text matches every operator, so callers can get several candidates.
        /// </summary>
        public virtual bool IsAMatch(string tk, bool ended)
        {
            if (ended)
            {
                if (OP == tk)
                    return true;

                foreach (var al in Alias)
                {
                    if (al == tk)
                        return true;
                }
            }
            else
            {
                // string.StartsWith(string) compares using the current culture, so prefix matching
                // follows culture rules, while the ended case uses exact ordinal equality.
                if (OP.StartsWith(tk))
                    return true;

                foreach (var al in Alias)
                {
                    if (al.StartsWith(tk))
                        return true;
                }
            }           

            return false;
        }

        /// <summary>
        /// Lets operator lists display the label directly.
        /// </summary>
        public override string ToString()
        {
            return DisplayLabel;
        }
    }

    /// <summary>
    /// Logical and, with canonical symbol "&amp;&amp;".
    /// </summary>
    public class AndOp : OperatorBase
    {
        public override string OP
        {
            get { return "&&"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.AndOpr;
            }
        }
        /// <summary>
        /// Splits the AndBrf resource on '|' and drops empty pieces; for example, a resource text
        /// of "x||y|" would yield x and y. A new array is built on every read, so callers should
        /// cache it if they use it repeatedly.
        /// </summary>
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.AndBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.AndFmt;
            }
        }
    }

    /// <summary>
    /// Logical or, "||"; its aliases come from OrBrf, split the same way.
    /// </summary>
    public class OrOp : OperatorBase
    {
        public override string OP
        {
            get { return "||"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.OrOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.OrBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.OrFmt;
            }
        }
    }

    /// <summary>
    /// Canonical symbol "!", with aliases taken from NotBrf.
    /// </summary>
    public class NotOp : OperatorBase
    {
        public override string OP
        {
            get { return "!"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.NotOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.NotBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get 
            {
                return StringResources.NotFmt;
            }
        }
    }

    /// <summary>
    /// Parenthesized group. Its symbol and label are the fixed text "(..)" rather than resources,
    /// and it has no aliases, so IsAMatch accepts only "(..)" or its prefixes.
    /// </summary>
    public class BraceOp : OperatorBase
    {
        public override string OP
        {
            get { return "(..)"; }
        }
        public override string DisplayLabel
        {
            get { return "(..)"; }
        }
        public override string[] Alias
        {
            get
            {
                return new string[0];
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.BraceFmt;
            }
        }
    }

    /// <summary>
    /// Equality, "=="; its aliases come from EqBrf.
    /// </summary>
    public class EqsOp : OperatorBase
    {
        public override string OP
        {
            get { return "=="; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.EqOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.EqBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.EqFmt;
            }
        }
    }

    /// <summary>
    /// Inequality, "!="; its aliases come from NotEqsBrf. While text is unfinished, "!" is a prefix
    /// of both this symbol and NotOp's.
    /// </summary>
    public class NotEqsOp : OperatorBase
    {
        public override string OP
        {
            get { return "!="; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.NotEqsOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.NotEqsBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.NotEqsFmt;
            }
        }
    }

    /// <summary>
    /// Greater-than, "&gt;". Unfinished "&gt;" also prefixes GtEqOp's symbol, so both are offered
    /// until input ends.
    /// </summary>
    public class GtOp : OperatorBase
    {
        public override string OP
        {
            get { return ">"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.GtOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.GtBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.GtFmt;
            }
        }
    }

    /// <summary>
    /// Greater-or-equal, "&gt;="; its aliases come from GtEqBrf.
    /// </summary>
    public class GtEqOp : OperatorBase
    {
        public override string OP
        {
            get { return ">="; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.GtEqOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.GtEqBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.GtEqFmt;
            }
        }
    }

   
    /// <summary>
    /// Less-than, "&lt;". Unfinished "&lt;" also prefixes LtEqOp's symbol, so both are offered
    /// until input ends.
    /// </summary>
    public class LtOp : OperatorBase
    {
        public override string OP
        {
            get { return "<"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.LtOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.LtBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.LtFmt;
            }
        }
    }

    /// <summary>
    /// Less-or-equal, "&lt;="; its aliases come from LtEqBrf.
    /// </summary>
    public class LtEqOp : OperatorBase
    {
        public override string OP
        {
            get { return "<="; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.LtEqOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.LtEqBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.LtEqFmt;
            }
        }
    }



    /// <summary>
    /// Multi-word symbol "is null". An unfinished "is" or "is n" is a prefix of both this symbol
    /// and "is not null".
    /// </summary>
    public class IsNullOp : OperatorBase
    {
        public override string OP
        {
            get { return "is null"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.IsNullOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.IsNullBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.IsNullFmt;
            }
        }
    }

    /// <summary>
    /// Multi-word symbol "is not null"; its aliases come from IsNotNullBrf.
    /// </summary>
    public class IsNotNullOp : OperatorBase
    {
        public override string OP
        {
            get { return "is not null"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.IsNotNullOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.IsNotNullBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.IsNotNullFmt;
            }
        }
    }

    /// <summary>
    /// Multi-word symbol "starts with"; its aliases come from StartsWithBrf.
    /// </summary>
    public class StartsWithOp : OperatorBase
    {
        public override string OP
        {
            get { return "starts with"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.StartsWithOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.StartsWithBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.StartsWithFmt;
            }
        }
    }

    /// <summary>
    /// Multi-word symbol "ends with"; its aliases come from EndsWithBrf, split on '|' like the
    /// others.
    /// </summary>
    public class EndsWithOp : OperatorBase
    {
        public override string OP
        {
            get { return "ends with"; }
        }
        public override string DisplayLabel
        {
            get
            {
                return StringResources.EndsWithOpr;
            }
        }
        public override string[] Alias
        {
            get
            {
                var al = new List<string>();
                al.AddRange(StringResources.EndsWithBrf.Split('|').Where(s => !string.IsNullOrEmpty(s)));
                return al.ToArray();
            }
        }
        public override string Format
        {
            get
            {
                return StringResources.EndsWithFmt;
            }
        }
    }
}
