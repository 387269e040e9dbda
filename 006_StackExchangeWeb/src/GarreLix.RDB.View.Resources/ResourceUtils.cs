using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.View.Resources
{
    public class ResourceUtils
    {
        /// <summary>
        /// The text of key in the caller's language from the resource-string store
        /// (Services/DataService/StringResources.didxl), or defaultText when the store has none.
        /// </summary>
        public static string GetString(string key, string defaultText)
        {
            return RDBTextUtils.GetString(key, defaultText);
        }
    }
}
