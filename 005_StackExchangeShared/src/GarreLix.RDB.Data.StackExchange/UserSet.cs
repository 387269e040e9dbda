/*
 * UserSet holds the settings and query state for a paged list of User entities: the table's
 * namespace and names, page size and page block size, the filter and sort tokens, the entity
 * count, and the pages loaded so far. The constructor fills in the names and an empty page list.
 * CacheKey combines the paging sizes and the filter, so sets that differ only in Sorters produce
 * the same key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using GarreLix.RDB.Data;
using System.Data.SqlClient;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// entity set
    /// </summary>
    [Serializable]
    [DataContract]
    public class UserSet
    {
        #region database MetaData
        #region auto generated based on meta data
        bool _doesSetExist = false;
        [DataMember]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { _doesSetExist = value; }
        }

        bool _syncTimeStampFieldExist = false;
        [DataMember]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { _syncTimeStampFieldExist = value; }
        }

        /// <summary>
        /// Defaults to 15 entries per page.
        /// </summary>
        int _pageSize = 15;
        [DataMember]
        public int PageSize_
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }
        /// <summary>
        /// Defaults to 10 pages per block.
        /// </summary>
        int _pageBlockSize = 10;
        [DataMember]
        public int PageBlockSize
        {
            get { return _pageBlockSize; }
            set { _pageBlockSize = value; }
        }
        #endregion auto generated based on meta data

        #endregion database MetaData

        #region user config fields

        /// <summary>
        /// Not a DataMember, so data-contract serialization does not carry it; it is set to "dbo"
        /// only by the constructor.
        /// </summary>
        public string NameSpace { get; set; }

        [DataMember]
        public string SetKindName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EntityName { get; set; }


        #endregion user config fields

        #region query based fields
        long _entityCount;
        [DataMember]
        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value; }
        }

        [DataMember]
        public string SetFilter { get; set; }
        [DataMember]
        public List<QToken> Sorters { get; set; }

        List<UserPage> _pages;
        [DataMember]
        public List<UserPage> Pages
        {
            get { return _pages; }
            set { _pages = value; }
        }
        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        List<UserPage> _pagesWindow;
        [DataMember]
        public List<UserPage> PagesWindow
        {
            get { return _pagesWindow; }
            set { _pagesWindow = value; }
        }

        #endregion query based fields

        #region constructors
        public UserSet()
        {
            NameSpace = "dbo";
            Name = "Users Table";
            EntityName = "User";
            // Pages starts empty, but PagesWindow does not get a list here.
            _pages = new List<UserPage>();
        }
        #endregion constructors

        #region public Properties
        public string CacheKey
        {
            get
            {
                // With the defaults and no filter the key is "15.10."; with SetFilter "abc" it is
                // "15.10.abc".
                return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter);
            }
        }
        #endregion public Properties
    }
}
