/*
 * Defines the operator kinds that query clauses can use. Each is a small OperatorBase subclass
 * that supplies a keyword (OP), a display label, alias words and a format string, most of them
 * read from StringResources. The subclasses differ only in those values. Each Alias getter splits
 * a pipe-separated resource string and drops empty entries, so a value like "a||b|" yields the two
 * aliases "a" and "b". A new array is built on every read, so callers may change the returned
 * array without touching later results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using System.Linq.Expressions;
using GarreLix.RDB.Data.StackExchange.Resources;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Operator whose keyword is "contains"; its label, aliases and format come from the Contains
    /// resources.
    /// </summary>
    public class ContainsOp : OperatorBase
    {
        public override string OP
        {
            get { return "contains"; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.ContainsOpr; }
        }
        /// <summary>
        /// Empty pieces from doubled or trailing pipes are skipped, so an empty resource gives an
        /// empty array.
        /// </summary>
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.ContainsBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.ContainsFmt; }
        }
    }

    /// <summary>
    /// Shares its label, aliases and format with UniMatchesOp; the two differ only in OP,
    /// "native-matches" here against "matches" there.
    /// </summary>
    public class MatchesOp : OperatorBase
    {
        public override string OP
        {
            get { return "native-matches"; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.MatchOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.MatchBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.MatchFmt; }
        }
    }

    /// <summary>
    /// Operator whose keyword is "in", with label, aliases and format taken from the In resources.
    /// </summary>
    public class InOp : OperatorBase
    {
        public override string OP
        {
            get { return "in"; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.InOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.InBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.InFmt; }
        }
    }

    /// <summary>
    /// Same display label, aliases and format as MatchesOp. Only the keyword "matches" tells the
    /// two apart.
    /// </summary>
    public class UniMatchesOp : OperatorBase
    {
        public override string OP
        {
            get { return "matches"; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.MatchOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.MatchBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.MatchFmt; }
        }
    }

    /// <summary>
    /// The keyword includes an opening brace, so matching on OP takes the brace as part of the
    /// operator text.
    /// </summary>
    public class KeywordsOp : OperatorBase
    {
        public override string OP
        {
            get { return "pattern {"; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.KeywordsOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.KeywordsBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.KeywordsFmt; }
        }
    }

    /// <summary>
    /// The keyword comes from the inherited TakeAllOpStr rather than a literal here; the label,
    /// aliases and format come from the TakeAll resources.
    /// </summary>
    public class TakeAllOp : OperatorBase
    {
        public override string OP
        {
            get { return TakeAllOpStr; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.TakeAllOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.TakeAllBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.TakeAllFmt; }
        }
    }
    /// <summary>
    /// Keyword taken from the inherited FirstOPStr; label, aliases and format come from the First
    /// resources.
    /// </summary>
    public class FirstBlockOp : OperatorBase
    {
        public override string OP
        {
            get { return FirstOPStr; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.FirstOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.FirstBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.FirstFmt; }
        }
    }

    /// <summary>
    /// Keyword taken from the inherited AtPageOPStr; label, aliases and format come from the AtPage
    /// resources.
    /// </summary>
    public class AtPageOp : OperatorBase
    {
        public override string OP
        {
            get { return AtPageOPStr; }
        }
        public override string DisplayLabel
        {
            get { return StringResources.AtPageOpr; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.AtPageBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.AtPageFmt; }
        }
    }

    /// <summary>
    /// OP and DisplayLabel are the same literal text and are not read from resources, while the
    /// aliases and format still come from StringResources.
    /// </summary>
    public class PageSizeOp : OperatorBase
    {
        public override string OP
        {
            get { return "where size of pages is"; }
        }
        public override string DisplayLabel
        {
            get { return "where size of pages is"; }
        }
        public override string[] Alias
        {
            get
            {
                List<string> alst = new List<string>();
                string[] rs = StringResources.PageSizeBrf.Split('|');
                alst.AddRange(rs.Where(x => !string.IsNullOrEmpty(x)));
                return alst.ToArray();
            }
        }
        public override string Format
        {
            get { return StringResources.PageSizeFmt; }
        }
    }
}
