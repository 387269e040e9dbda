/*
 * Holds a User update's result for transfer: two integer status codes, the user as updated and a
 * conflicting user, plus a readable label taken from the updated user.
 */
using System;
using System.Runtime.Serialization;
using GarreLix.RDB.Data;

namespace GarreLix.RDB.Data.StackExchange   
{
    #region cs.UserUpdateResult
    
    [Serializable]
    [DataContract]
    public class UserUpdateResult : IUpdateResult
    {
        #region public Methods
        private int _opStatus;
        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }
        private int _relatedOpStatus;
        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }
        [DataMember]
        public User UpdatedItem { get; set; }
        [DataMember]
        public User ConflictItem { get; set; }
        
        /// <summary>
        /// Not marked DataMember, so data-contract serializers skip it. It is computed on every
        /// read, giving UpdatedItem.ToString() or the literal "NULL" when UpdatedItem is null.
        /// </summary>
        public string EntityInfo
        {
            get { if (UpdatedItem != null) { return UpdatedItem.ToString(); } else { return "NULL"; } }
        }
        #endregion public Methods
    }
    #endregion cs.UserUpdateResult
}
