/*
 * Supplies the IRepoSpecs text fragments that the StackExchange repositories use to build database
 * queries, such as identifier and value quoting, schema mapping, full-text matching and boolean
 * literals.
 */
namespace GarreLix.RDB.Data.StackExchange
{
	public class RepoSpecs : IRepoSpecs
	{
		#region DBSpec
        public string  _lq  {   get {   return @""; } }
        public string _elq { get { return @""; } }
        public string  _rq  {   get {   return @""; } }
        public string _erq { get { return @""; } }

		public string _lvq (string xtype, string dbtype)
		{
			if(xtype == "GUID") return @""; 

            return @"";
		}
		public string _rvq(string xtype, string dbtype)
		{
            if (xtype == "GUID") return @"";

            return @"";
		}
		public string mapSchema(string s)
		{
			return @"";
		}
		#endregion

		public void escapestring(ref string val)
		{			
		}

        public string fulltextMatcher(string col, string pattern, bool matchPhrase)
        {
            return "";
        }

		public string booleanValue(bool bval)
		{
			// Renders a bool as a lowercase literal, so booleanValue(false) yields "false" and
			// booleanValue(true) yields "true".
			return bval == false? @"false":@"true";
		}
	}
}
