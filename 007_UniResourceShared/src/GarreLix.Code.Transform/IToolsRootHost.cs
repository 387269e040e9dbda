using System.Collections;
using System.Xml;
using GarreLix.Code.Globalization;

namespace GarreLix.Code.Transform
{
    public interface IToolsRootHost
    {
        /// <summary>
        /// Default culture name
        /// </summary>
        string DefaultCulture { get;}

        /// <summary>
        /// Spelling checker properties
        /// </summary>
        SpellerProperties SpellerProp { get; set; }

        /// <summary>
        /// Resource database working directory
        /// </summary>
        string CurrResWorkingDir { get; set; }

        /// <summary>
        /// Default database
        /// </summary>
        string CurrUniResDB { get; set; }

        /// <summary>
        /// Current source cultures
        /// </summary>
        ArrayList SrcCultures { get; set; }


        /// <summary>
        /// Current destination cultures
        /// </summary>
        ArrayList DestCultures { get; set; }

        /// <summary>
        /// Current node
        /// </summary>
        XmlNode CurrNode { get; set; }

        /// <summary>
        /// User accounts
        /// </summary>
        Hashtable UserAccTable { get; set; }
    }
}
