/*
 * Carries paging data for the vote type table in the same shape as the vote set classes.
 * VoteTypeSet adds a fixed list of type names next to its default names, filter, sorters and page
 * lists. VoteTypePageBlock holds overall counts and an array of pages, and VoteTypePage records
 * its index and its first and last item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract()]
	public class VoteTypeSet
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
		/// Sets default names and an empty Pages list; PagesWindow stays null until assigned.
		/// </summary>
		public VoteTypeSet()
		{
			NameSpace = "dbo";
			Name = "VoteTypes Table";
			EntityName = "VoteType";
			_pages = new List<VoteTypePage>();
		}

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

		private string[] _NameValues;
		[DataMember()]
		public string[] NameValues
		{
			get
			{
				// Filled with a constant list of 15 names on first read. The empty setter means
				// incoming values never replace it.
				if (_NameValues == null)
					_NameValues = new string[] {"AcceptedByOriginator", "UpMod", "DownMod", "Offensive", "Favorite", "Close", "Reopen", "BountyStart", "BountyClose", "Deletion", "Undeletion", "Spam", "InformModerator", "ModeratorReview", "ApproveEditSuggestion"};
				return _NameValues;
			}
			set { }
		}

		[DataMember()]
		public string SetFilter { get; set; }

		[DataMember()]
		public List<QToken> Sorters { get; set; }

		private List<VoteTypePage> _pages;
		[DataMember()]
		public List<VoteTypePage> Pages
		{
			get { return _pages; }
			set { _pages = value; }
		}

		private List<VoteTypePage> _pagesWindow;
		[DataMember()]
		public List<VoteTypePage> PagesWindow
		{
			get { return _pagesWindow; }
			set { _pagesWindow = value; }
		}

		/// <summary>
		/// Same scheme as the vote set key: with defaults and no filter the key is "15.10.".
		/// </summary>
		public string CacheKey { get { return "" + PageSize_ + "." + PageBlockSize + "." + ((SetFilter == null) ? "" : SetFilter); } }
	}

	[Serializable]
	[DataContract()]
	public class VoteTypePageBlock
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
		public VoteTypePage[] Pages { get; set; }
	}

	[Serializable]
	[DataContract()]
	public class VoteTypePage 
	{
		public VoteTypePage(int idx)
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
			// Index 0 displays as "1"; the setter is empty, so deserializing never changes Index_.
			get { return (Index_ + 1).ToString(); }
			set { }
		}

		[DataMember()]
		public VoteType FirstItem { get; set; }
		[DataMember()]
		public VoteType LastItem { get; set; }
		[DataMember()]
		public bool IsLastPage { get; set; }

		/// <summary>
		/// Without a DataMember attribute these items stay out of the serialized form.
		/// </summary>
		public List<VoteType> Items { get; set; }
	}
}
