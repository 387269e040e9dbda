using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;
using System.Collections; 
using GarreLix.Resources.Encoders;
using GarreLix.Resources.Shared;


namespace GarreLix.Code.Globalization
{
    public interface IResBuilderExt
    {
        ///<summary>
        /// Import resource
        ///</summary>
        /// <param name="in_dbname">Database to import from</param>
        /// <param name="lcids">list of cultures to include</param>
        /// <param name="src_type">type of source</param>
        /// <param name="update">only update local data</param>
        void ImportResources(string in_dbname, ResStorageType src_type, int[] lcids, bool update);

        ///<summary>
        /// Export resources
        ///</summary>
        /// <param name="lcids">list of cultures to include</param>
        /// <param name="create_new">Create a new database</param>
        /// <param name="dest_type">destination type</param>
        /// <param name="out_dbname">database to export to</param>
        /// <param name="iter">collection iterator</param>
        /// <param name="update">only update local data</param>
        void ExportResources(string out_dbname, ResStorageType dest_type, bool create_new, int[] lcids, IResEnum iter, bool update);
        void Process(string page, XmlNode n, Match m, int pos, ArrayList ignored, string oldstring, ref string newstring, ref bool refresh);
    }
}
