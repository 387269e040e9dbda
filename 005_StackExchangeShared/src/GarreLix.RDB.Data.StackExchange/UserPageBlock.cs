/*
 * UserPageBlock groups a run of UserPage objects with totals for the whole result: the number of
 * entities, the number of pages and a block count, plus a flag for the last block. Every member is
 * a plain stored value, and nothing here derives TotalPages from TotalEntities or checks either
 * against the Pages array.
 */
using System;
using System.Runtime.Serialization;
using System.Data.Common;


namespace GarreLix.RDB.Data.StackExchange
{
    #region cs.UserPageBlock
    
    [Serializable]
    [DataContract]
    public class UserPageBlock
    {
        #region contructor
        public UserPageBlock()
        {
        }
        #endregion
        #region public Properties
        long _totalEntities;
        [DataMember]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { _totalEntities = value; }
        }
        long _totalPages;
        [DataMember]
        public long TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; }
        }
        int _blockCount;
        [DataMember]
        public int BlockCount
        {
            get { return _blockCount; }
            set { _blockCount = value; }
        }
        [DataMember]
        public bool IsLastBlock { get; set; }
        [DataMember]
        public UserPage[] Pages { get; set; }
        #endregion
    }
    #endregion cs.UserPageBlock
}
