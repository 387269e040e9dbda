/*
 * Describes one search-box operator: a code, a display name, an optional tooltip and a default
 * flag, all serialized as data-contract members.
 */
using System.Runtime.Serialization;
namespace GarreLix.RDB.Data.StackExchange
{
    [DataContract]
    public class SearchBoxOpEntity
    {
        public SearchBoxOpEntity()
        {
            
        }

        /// <summary>
        /// Code comes first in the argument list, but title is the one stored in OpName_; tooltip
        /// defaults to null and the default flag to false.
        /// </summary>
        public SearchBoxOpEntity(string code, string title, string tooltip = null, bool defaultop = false)
        {
            OpName_ = title;
            OpCode_ = code;
            OpTipStr = tooltip;
            OpIsDefault = defaultop;
        }

        [DataMember]
        public string OpName_ { get; set; }
        [DataMember]
        public string OpCode_ { get; set; }
        [DataMember]
        public string OpTipStr { get; set; }
        [DataMember]
        public bool OpIsDefault { get; set; }
    }
}
