/*
 * Groups consecutive PostHistoryTypePage objects into one block, along with the total entity and
 * page counts, the number of pages in this block and a flag marking the final block. It is a plain
 * data-contract container that stores every value exactly as assigned, with no derivation or
 * checks.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistoryTypePageBlock
	{
		#region Fields

		[DataMember]
		public PostHistoryTypePage[] Pages { get; set; }

		[DataMember]
		public long TotalEntities
		{
			get
			{
				return _totalEntities;
			}
			set
			{
				_totalEntities = value;
			}
		}
		[DataMember]
		public long TotalPages
		{
			get
			{
				return _totalPages;
			}
			set
			{
				_totalPages = value;
			}
		}
		[DataMember]
		public int BlockCount
		{
			get
			{
				return _blockCount;
			}
			set
			{
				_blockCount = value;
			}
		}
		[DataMember]
		public bool IsLastBlock { get; set; }

		private long _totalEntities;
		private long _totalPages;
		private int _blockCount;

		#endregion
	}
}
