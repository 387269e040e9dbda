/*
 * Describes a filter on PostHistory rows by PostHistoryTypeId, PostId and UserId foreign-key
 * values, with a cache key built from them and an item count. PostHistorySetConstraintsColl
 * carries a set of such filters together with a total count and a next-page id.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
    [Serializable()]
    [DataContract]
    public class PostHistorySetConstraints
    {
        /// <summary>
        /// Built on first read and not reset afterwards, so changing a wrap later does not change
        /// the key. For example, keys "a" and "b" with no UserIdWrap give "a_b__".
        /// </summary>
        private string _cacheKey;
        public string CacheKey
        {
            get
            {
                if (_cacheKey == null)
                {
                    _cacheKey = (PostHistoryTypeIdWrap == null ? "" : PostHistoryTypeIdWrap.CacheKey) + "_" + (PostIdWrap == null ? "" : PostIdWrap.CacheKey) + "_" + (UserIdWrap == null ? "" : UserIdWrap.CacheKey) + "_";
                }
                return _cacheKey;
            }
        }

        [DataMember]
        public ForeignKeyData<Byte> PostHistoryTypeIdWrap
            { get; set; }

        [DataMember]
        public ForeignKeyData<Int32> PostIdWrap
            { get; set; }

        [DataMember]
        public ForeignKeyData<Nullable<Int32>> UserIdWrap
            { get; set; }

        /// <summary>
        /// Matches only on the three key values; ItemCount is not compared.
        /// </summary>
        public bool IsTheSameAs(PostHistorySetConstraints constraints)
        {
            if (PostHistoryTypeIdWrap.KeyValue != constraints.PostHistoryTypeIdWrap.KeyValue)
                return false;
            if (PostIdWrap.KeyValue != constraints.PostIdWrap.KeyValue)
                return false;
            if (UserIdWrap.KeyValue != constraints.UserIdWrap.KeyValue)
                return false;
            return true;
        }


        [DataMember]
        public int ItemCount
            { get; set; }

    }

    [Serializable()]
    [DataContract]
    public class PostHistorySetConstraintsColl
    {
        [DataMember]
        public long AllCounts { get; set; }

        [DataMember]
        public string NextPageId { get; set; }

        [DataMember]
        public PostHistorySetConstraints[] AvailableOnes { get; set; }
    }
}
