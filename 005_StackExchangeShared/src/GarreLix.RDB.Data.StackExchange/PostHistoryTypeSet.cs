/*
 * Describes the PostHistoryType table as a pageable set: its name and schema, its entity count, an
 * optional filter and sorters, the page size and page-block size, and the pages that have been
 * loaded so far. It also exposes a fixed list of history-type names and builds a cache key from
 * the paging settings and the filter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistoryTypeSet
	{
		#region Constructors
		public PostHistoryTypeSet()
		{
			// Defaults applied to every new set; NameSpace is not a DataMember, so a deserialized
			// set may not carry this value.
			NameSpace = "dbo";
			Name = "PostHistoryTypes Table";
			EntityName = "PostHistoryType";

			// Pages starts as an empty list, but PagesWindow stays null until it is assigned.
			_pages = new List<PostHistoryTypePage>();
		}
		#endregion

		private string[] _NameValues;
		[DataMember]
		public string[] NameValues {
			// Built on first read as a fixed array of 31 names; the setter ignores its value, so
			// the array can never be replaced.
			get {
				if (this._NameValues == null)
				{
					this._NameValues = new string[] { "Initial_Title", "Initial_Body", "Initial_Tags", "Edit_Title", "Edit_Body", "Edit_Tags", "Rollback_Title", "Rollback_Body", "Rollback_Tags", "Post_Closed", "Post_Reopened", "Post_Deleted", "Post_Undeleted", "Post_Locked", "Post_Unlocked", "Community_Owned", "Post_Migrated", "Question_Merged", "Question_Protected", "Question_Unprotected", "Post_Disassociated", "Question_Unmerged", "Suggested_Edit_Applied", "Post_Tweeted", "Discussion_moved_to_chat", "Post_Notice_Added", "Post_Notice_Removed", "Post_Migrated_Away", "Post_Migrated_Here", "Post_Merge_Source", "Post_Merge_Destination" };
				}
				return this._NameValues;
			}
			set {
			}
		}
		public string NameSpace { get; set; }
		[DataMember]
		public string SetKindName { get; set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string EntityName { get; set; }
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

		private bool _doesSetExist;
		private bool _syncTimeStampFieldExist;

	#region Fields
		
		[DataMember]
		public long EntityCount
		{
			get
			{
				return _entityCount;
			}
			set
			{
				_entityCount = value;
			}
		}
		[DataMember]
		public string SetFilter
		{
			get;
			set;
		}
		[DataMember]
		public List<QToken> Sorters { get; set; }

		private long _entityCount = 0;
		/// <summary>
		/// Default paging is 15 entities per page and 10 pages per block.
		/// </summary>
		private int _pageSize = 15;
		private int _pageBlockSize = 10;

		[DataMember]
		public int PageSize_
		{
			get { return _pageSize; }
			set { _pageSize = value; }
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

	#endregion
		#region Pages and PageBlocks
		private List<PostHistoryTypePage> _pages;
		private List<PostHistoryTypePage> _pagesWindow;

		[DataMember]
		public List<PostHistoryTypePage> Pages
		{
			get { return _pages; }
			set { _pages = value; }
		}

		[DataMember]
		public List<PostHistoryTypePage> PagesWindow
		{
			get { return _pagesWindow; }
			set { _pagesWindow = value; }
		}

		public string CacheKey
		{
			get
			{
				// Joins the page size, the block size and the filter with dots, so the defaults
				// with no filter produce "15.10."; Sorters are not part of the key.
				return PageSize_ + "." +
					PageBlockSize + "." + 
					(SetFilter == null ? "" : SetFilter);
			}
		}
		#endregion
	}
}
