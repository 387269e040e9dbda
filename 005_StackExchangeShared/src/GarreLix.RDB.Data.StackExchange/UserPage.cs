/*
 * UserPage describes one page of users by its zero-based index, its first and last users and
 * whether it is the last page, and also holds the page's users in Items. Items is not a
 * DataMember, so data-contract serialization carries only the index, the boundary users and the
 * last-page flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data.Common;


namespace GarreLix.RDB.Data.StackExchange
{
    #region cs.UserPage
    
    [Serializable]
    [DataContract]
    public class UserPage
    {
        #region contructor
        public UserPage(int idx)
        {
            _index = idx;
        }
        #endregion
        #region public Properties
        int _index;
        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }
        [DataMember]
        public string PageNumber       
        {
            // Shows the index as one-based text, so Index_ 2 becomes "3".
            get { return (Index_ + 1).ToString(); }
            // The setter discards its value so the computed page number still serializes and
            // deserializes without being stored.
            set { }
        }
        [DataMember]
        public User FirstItem { get; set; }
        [DataMember]
        public User LastItem { get; set; }
        [DataMember]
        public bool IsLastPage { get; set; }
        public List<User> Items { get; set; }
        #endregion
    }
    #endregion cs.UserPage
}
