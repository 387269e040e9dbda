namespace GarreLix.RDB.Data.StackExchange
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    /// <summary>
    /// [DataService Class] The caller's context of a service operation.
    /// </summary>
    [DataContract, Serializable]
    public class CallContext
    {
        Dictionary<string, List<QToken>> _filterTable = new Dictionary<string, List<QToken>>();
        Dictionary<string, object> _filterExprTable = new Dictionary<string, object>();

        /// <summary>
        /// The repository family the current operation runs on.
        /// </summary>
        [IgnoreDataMember]
        public object CurrentDBContext { get; set; }

        [DataMember]
        public bool DirectDataAccess { get; set; }

        [DataMember]
        public string CallerID { get; set; }

        [DataMember]
        public bool UpdateTransaction { get; set; }

        [DataMember]
        public bool IgnoreInvalideItems { get; set; }

        [DataMember]
        public bool OverrideExisting { get; set; }

        [DataMember]
        public string AcceptLanguages { get; set; }

        /// <summary>
        /// Context filters, by set name, as query-language tokens.
        /// </summary>
        [DataMember]
        public Dictionary<string, List<QToken>> FilterTable
        {
            get { return _filterTable ?? (_filterTable = new Dictionary<string, List<QToken>>()); }
            set { _filterTable = value; }
        }

        /// <summary>
        /// The parsed context filter (put by the repo loader).
        /// </summary>
        [IgnoreDataMember]
        public Dictionary<string, object> FilterExprTable
        {
            get { return _filterExprTable ?? (_filterExprTable = new Dictionary<string, object>()); }
            set { _filterExprTable = value; }
        }

        [DataMember]
        public List<string> OpResults { get; set; }

        /// <summary>
        /// The parsed context filter expression of a set, if the context filters that set.
        /// </summary>
        public object ContextFilterExpr(string setName)
        {
            object expr;
            return FilterTable.ContainsKey(setName) && FilterExprTable.TryGetValue("Category", out expr) ? expr : null;
        }

        /// <summary>
        /// The part of a cache key that depends on the context of a set.
        /// </summary>
        public string CacheKey(string setName)
        {
            List<QToken> tokens;
            string key = setName + ":" + AcceptLanguages;
            if (FilterTable.TryGetValue(setName, out tokens) && tokens != null)
                key += ":" + string.Join(" ", tokens.Select(t => t.TkName));
            return key;
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(CallContext));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    [DataContract, Serializable]
    public class CallerCredentials
    {
    }

    /// <summary>
    /// [DataService Class] What the store is.
    /// </summary>
    [DataContract, Serializable]
    public class DBInformation
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string StoreKind { get; set; }

        [DataMember]
        public Dictionary<string, long> SetCounts { get; set; }
    }
}
