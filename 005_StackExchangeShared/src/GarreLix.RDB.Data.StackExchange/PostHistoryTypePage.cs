/*
 * Holds one page of PostHistoryType items together with a zero-based index, the first and last
 * items on the page and a last-page flag; PageNumber presents the index as a 1-based string, so
 * index 0 reads "1".
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistoryTypePage
	{
		/// <summary>
		/// Not a DataMember, so only FirstItem, LastItem, the index and the flags survive
		/// data-contract serialization.
		/// </summary>
		public List<PostHistoryType> Items { get; set; }

		private int _index;

		[DataMember]
		public int Index_
		{
			get
			{
				return _index;
			}
			set
			{
				_index = value;
			}
		}
		[DataMember]
		public String PageNumber {
			get
			{
				return (Index_ + 1).ToString();
			}
			// Discards any assigned value, because the number is always derived from Index_.
			set
			{
			}
		}
		[DataMember]
		public PostHistoryType FirstItem { get; set; }
		[DataMember]
		public PostHistoryType LastItem { get; set; }
		[DataMember]
		public bool IsLastPage { get; set; }

		public PostHistoryTypePage(int idx)
		{
			_index = idx;
		}
	}
}
