/*
 * TagPage describes one page of tags by its zero-based index, its first and last tags and whether
 * it is the last page, and also holds the page's tags in Items. Items is not a DataMember, so
 * data-contract serialization carries only the index, the boundary tags and the last-page flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data.Common;


namespace GarreLix.RDB.Data.StackExchange
{
    #region cs.TagPage
    
    [Serializable]
    [DataContract]
    public class TagPage
    {
        #region contructor
        public TagPage(int idx)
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
            // Shows the index as one-based text, so Index_ 0 becomes "1".
            get { return (Index_ + 1).ToString(); }
            // The setter discards its value so the computed page number still serializes and
            // deserializes without being stored.
            set { }
        }
        [DataMember]
        public Tag FirstItem { get; set; }
        [DataMember]
        public Tag LastItem { get; set; }
        [DataMember]
        public bool IsLastPage { get; set; }
        public List<Tag> Items { get; set; }
        #endregion
    }
    #endregion cs.TagPage
}
