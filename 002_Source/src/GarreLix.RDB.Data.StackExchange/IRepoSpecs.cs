/*
 * Passed to IExpressionNode.ToSql as rspecs. escapestring changes its argument in place through
 * ref, while every other member returns a string.
 */
namespace GarreLix.RDB.Data.StackExchange
{
	public interface IRepoSpecs
	{
		string _lq { get; }
		string _elq { get; }
		string _rq { get; }
		string _erq { get; }

        string _lvq(string xtype, string dbtype);
		string _rvq(string xtype, string dbtype);
		string mapSchema(string s);
		void escapestring(ref string val);

		string fulltextMatcher(string col, string pattern, bool matchPhrase);
		string booleanValue(bool bval);
	}
}
