/*
 * Reports the outcome of an update to a single PostHistoryType: two integer status codes, the
 * updated entity and a conflicting entity; EntityInfo renders the updated entity through its
 * ToString, or as the literal "NULL" when there is none.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistoryTypeUpdateResult : IUpdateResult
	{
		private int _opStatus;
		private int _relatedOpStatus;

		[DataMember]
		public int OpStatus
		{
			get
			{
				return _opStatus;
			}
			set
			{
				_opStatus = value;
			}
		}

		[DataMember]
		public int RelatedOpStatus
		{
			get
			{
				return _relatedOpStatus;
			}
			set
			{
				_relatedOpStatus = value;
			}
		}

		[DataMember]
		public PostHistoryType UpdatedItem { get; set; }

		[DataMember]
		public PostHistoryType ConflictItem { get; set; }

		/// <summary>
		/// Depends only on UpdatedItem, so the conflict item is never shown here.
		/// </summary>
		public string EntityInfo
		{
			get
			{
				return UpdatedItem != null
					? UpdatedItem.ToString()
					: "NULL";
			}
		}


	}
}
