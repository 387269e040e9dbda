/*
 * Describes a paged view of the PostHistory table. PostHistorySet holds the paging settings,
 * filter, sorters, entity count and two lists of pages. PostHistoryPageBlock groups an array of
 * pages with their totals, and PostHistoryPage is one page with a zero-based index, its first and
 * last items and its item list. NameSpace and Items carry no DataMember, so they are left out of
 * data-contract output.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Runtime.Serialization;
namespace GarreLix.RDB.Data.StackExchange
{
    [Serializable()]
    [DataContract]
    public class PostHistorySet
    {
        #region HiddenFields
        /// <summary>
        /// Defaults of 15 items per page and 10 pages per block apply until set.
        /// </summary>
        private int _pageSize = 15;
        private int _pageBlockSize = 10;
        private bool _doesSetExist = false;
        private bool _syncTimeStampFieldExist = false;
        private long _entityCount;
        /// <summary>
        /// Pages starts as an empty list from the constructor, while PagesWindow stays null until
        /// assigned.
        /// </summary>
        private List<PostHistoryPage> _pages = null;
        private List<PostHistoryPage> _pagesWindow = null;

        #endregion

        #region "Entity Set Properties" Region

        /// <summary>
        /// Fixes the schema, display name and entity name for the PostHistory table.
        /// </summary>
        public PostHistorySet()
        {
            NameSpace = "dbo";
            Name = "PostHistory Table";
            EntityName = "PostHistory";

            _pages = new List<PostHistoryPage>();
        }

        [DataMember]
        public int PageSize_
        {
            get
            {
                return _pageSize;
            }
            set
            {
                _pageSize = value;
            }
        }


        [DataMember]
        public int PageBlockSize
        {
            get
            {
                return _pageBlockSize;
            }
            set
            {
                _pageBlockSize = value;
            }
        }

        public string NameSpace
        {
            get;
            set;
        }
        [DataMember]
        public string SetKindName
        {
            get;
            set;
        }

        [DataMember]
        public string Name
        {
            get;
            set;
        }

        [DataMember]
        public string EntityName
        {
            get;
            set;
        }

        [DataMember]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { _doesSetExist = value; }
        }

        [DataMember]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { _syncTimeStampFieldExist = value; }
        }


        [DataMember]
        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value;}
        }

        [DataMember]
        public string SetFilter
        { get; set; }



        [DataMember]
        public List<QToken> Sorters
        { get; set; }

        [DataMember]
        public List<PostHistoryPage> Pages
        {
            get { return _pages; }
            set { _pages = value; }
        }
        #endregion
        [DataMember]
        public List<PostHistoryPage> PagesWindow
        {
            get { return _pagesWindow; }
            set { _pagesWindow = value; }
        }

        /// <summary>
        /// Built from page size, block size and filter. With the defaults and no filter it is
        /// "15.10."; a filter "x" gives "15.10.x". Sorters and entity count do not affect it.
        /// </summary>
        public string CacheKey
        {
            get
            {
                return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }

    }


    [Serializable()]
    [DataContract]
    public class PostHistoryPageBlock
    {
        #region HiddenFields
        private long _totalEntities;
        private long _totalPages;
        private int _blockCount;

        #endregion
        [DataMember]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { _totalEntities = value; }
        }

        [DataMember]
        public long TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; }
        }

        [DataMember]
        public int BlockCount
        {
            get { return _blockCount; }
            set { _blockCount = value; }
        }

        [DataMember]
        public bool IsLastBlock
        { get; set; }

        [DataMember]
        public PostHistoryPage[] Pages
        { get; set; }

    }

    /// <summary>
    /// Page position is kept as a zero-based index; PageNumber shows it one-based.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PostHistoryPage
    {
        // The page's index is one less than the page number displayed
        private int _index;

        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }

        /// <summary>
        /// Index_ 0 yields "1". The setter ignores its value, so a deserialized number cannot move
        /// the page away from its index.
        /// </summary>
        [DataMember]
        public string PageNumber
        {
            get { return (Index_ + 1).ToString(); }
            set { /* does nothing */ }
        }

        [DataMember]
        public PostHistory FirstItem
        {
            get;
            set;
        }

        [DataMember]
        public PostHistory LastItem
        {
            get;
            set;
        }

        [DataMember]
        public bool IsLastPage
        {
            get;
            set;
        }

        /// <summary>
        /// Not a data member, so the page's items stay out of data-contract output; only FirstItem
        /// and LastItem are sent.
        /// </summary>
        public List<PostHistory> Items
        {
            get;
            set;
        }

        /// <summary>
        /// The index is given at construction, and the class has no parameterless constructor.
        /// </summary>
        public PostHistoryPage(int idx)
        {
            _index = idx;
        }
    }
}
