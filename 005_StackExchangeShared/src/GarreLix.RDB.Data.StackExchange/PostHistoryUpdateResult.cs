/*
 * Reports the outcome of an update to a single PostHistory: two integer status codes, the updated
 * entity and a conflicting entity; EntityInfo renders the updated entity through its ToString, or
 * as the literal "NULL" when there is none.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistoryUpdateResult : IUpdateResult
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
		public PostHistory UpdatedItem { get; set; }

		[DataMember]
		public PostHistory ConflictItem { get; set; }

		/// <summary>
		/// Uses PostHistory.ToString, which leaves out Comment and Text, and ignores ConflictItem.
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
