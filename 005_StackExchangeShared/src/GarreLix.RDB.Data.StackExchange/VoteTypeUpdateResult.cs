/*
 * Holds the result of a VoteType update for data-contract serialization. OpStatus,
 * RelatedOpStatus, UpdatedItem and ConflictItem are data members. EntityInfo, computed from
 * UpdatedItem, has no DataMember and so is not serialized.
 */
using System;
using System.Runtime.Serialization;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class VoteTypeUpdateResult : IUpdateResult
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
		public VoteType UpdatedItem { get; set; }

		[DataMember]
		public VoteType ConflictItem { get; set; }

		public string EntityInfo
		{
			get
			{
				// Gives the literal "NULL" when no item was set, so the label is never null.
				return UpdatedItem != null
					? UpdatedItem.ToString()
					: "NULL";
			}
		}


	}
}
