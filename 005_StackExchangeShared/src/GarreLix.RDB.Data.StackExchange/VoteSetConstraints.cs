/*
 * Carries paging and filter data for sets of votes between tiers. VoteSetConstraints describes one
 * filter over a vote's three foreign keys and gives it a cache key. VoteSetConstraintsColl bundles
 * many of these filters with a total count and a next-page marker. VoteSet holds the table's
 * descriptive names, a filter, sorters and the page lists, with VotePageBlock and VotePage
 * carrying counts and the first and last vote of each page.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ComponentModel.DataAnnotations;


namespace GarreLix.RDB.Data.StackExchange
{
	#region /* Constraints Interface */
	[Serializable]
	[DataContract()]
	public class VoteSetConstraints
	{
		private string _cacheKey;
		public string CacheKey
		{
			get
			{
				// Built on first read and then cached, so changing a wrapper afterwards does not
				// change the key. A wrapper that is null adds nothing, so with only PostIdWrap set
				// and its key "7" the result is "7___".
				if (_cacheKey == null)
					_cacheKey = "" + (PostIdWrap == null ? "" : PostIdWrap.CacheKey) + "_" + (VoteTypeIdWrap == null ? "" : VoteTypeIdWrap.CacheKey) + "_" + (UserIdWrap == null ? "" : UserIdWrap.CacheKey) + "_";
				return _cacheKey;
			}
		}

		[DataMember()]
		public ForeignKeyData<System.Int32> PostIdWrap { get; set; }
		[DataMember()]
		public ForeignKeyData<System.Byte> VoteTypeIdWrap { get; set; }
		[DataMember()]
		public ForeignKeyData<Nullable<System.Int32>> UserIdWrap { get; set; }

		[DataMember()]
		public int ItemCount { get; set; }

		public bool IsTheSameAs(VoteSetConstraints constraints)
		{
			// Reads all three wrappers on both sides without null checks, so each must be set.
			// ItemCount does not affect the result.
			if (PostIdWrap.KeyValue != constraints.PostIdWrap.KeyValue) return false;
			if (VoteTypeIdWrap.KeyValue != constraints.VoteTypeIdWrap.KeyValue) return false;
			if (UserIdWrap.KeyValue != constraints.UserIdWrap.KeyValue) return false;
			return true;
		}
	}


	[Serializable]
	[DataContract()]
	public class VoteSetConstraintsColl
	{
		[DataMember()]
		public long AllCounts { get; set; }
		[DataMember()]
		public string NextPageId { get; set; }
		[DataMember()]
		public VoteSetConstraints[] AvailableOnes { get; set; }
	}

	#endregion


	[Serializable]
	[DataContract()]
	public class VoteSet
	{
		#region Paging Data

		private int _pageSize = 15;
		[DataMember()]
		public int PageSize_
		{
			get { return _pageSize; }
			set { _pageSize = value; }
		}
		private int _pageBlockSize = 10;
		[DataMember()]
		public int PageBlockSize
		{
			get { return _pageBlockSize; }
			set { _pageBlockSize = value; }
		}
		#endregion

		/// <summary>
		/// Fills in the default names and an empty Pages list. PagesWindow stays null until it is
		/// assigned.
		/// </summary>
		public VoteSet()
		{
			NameSpace = "dbo";
			Name = "Votes Table";
			EntityName = "Vote";
			_pages = new List<VotePage>();
		}

		/// <summary>
		/// Has no DataMember attribute, so it is not part of the serialized contract.
		/// </summary>
		public string NameSpace { get; set; }
		[DataMember()]
		public string SetKindName { get; set; }
		[DataMember()]
		public string Name { get; set; }
		[DataMember()]
		public string EntityName { get; set; }

		private bool _doesSetExist = false;
		[DataMember()]
		public bool DoesSetExist
		{
			get { return _doesSetExist; }
			set { _doesSetExist = value; }
		}

		private bool _syncTimeStampFieldExist = false;
		[DataMember()]
		public bool HasSyncTimeStampField
		{
			get { return _syncTimeStampFieldExist; }
			set { _syncTimeStampFieldExist = value; }
		}

		private long _entityCount;
		[DataMember()]
		public long EntityCount
		{
			get { return _entityCount; }
			set { _entityCount = value; }
		}

		[DataMember()]
		public string SetFilter { get; set; }

		[DataMember()]
		public List<QToken> Sorters { get; set; }

		private List<VotePage> _pages;
		[DataMember()]
		public List<VotePage> Pages
		{
			get { return _pages; }
			set { _pages = value; }
		}

		private List<VotePage> _pagesWindow;
		[DataMember()]
		public List<VotePage> PagesWindow
		{
			get { return _pagesWindow; }
			set { _pagesWindow = value; }
		}

		/// <summary>
		/// Joins page size, block size and filter with dots, so the defaults with no filter give
		/// "15.10."; Sorters do not affect the key.
		/// </summary>
		public string CacheKey { get { return "" + PageSize_ + "." + PageBlockSize + "." + ((SetFilter == null) ? "" : SetFilter); } }
	}

	[Serializable]
	[DataContract()]
	public class VotePageBlock
	{
        private long _totalEntities;
        [DataMember()]
        public long TotalEntities
        {
            get { return _totalEntities; }
            set { _totalEntities = value; }
        }

        private long _totalPages;
        [DataMember()]
        public long TotalPages
        {
            get { return _totalPages; }
            set { _totalPages = value; }
        }

        private int _blockCount;
        [DataMember()]
        public int BlockCount
        {
            get { return _blockCount; }
            set { _blockCount = value; }
        }

		[DataMember()]
		public bool IsLastBlock { get; set; }
		[DataMember()]
		public VotePage[] Pages { get; set; }
	}

	[Serializable]
	[DataContract()]
	public class VotePage 
	{
		public VotePage(int idx)
		{
			_index = idx;
		}

        private int _index;
		[DataMember()]
		public int Index_
		{
			get { return _index; }
			set { _index = value; }
		}

		[DataMember()]
		public string PageNumber
		{
			// One-based text form of Index_, so index 0 shows "1". The empty setter lets the value
			// be deserialized without overwriting the index.
			get { return (Index_ + 1).ToString(); }
			set { }
		}

		[DataMember()]
		public Vote FirstItem { get; set; }
		[DataMember()]
		public Vote LastItem { get; set; }
		[DataMember()]
		public bool IsLastPage { get; set; }

		/// <summary>
		/// Not a DataMember, so the items are not serialized; only FirstItem and LastItem travel.
		/// </summary>
		public List<Vote> Items { get; set; }
	}
}
