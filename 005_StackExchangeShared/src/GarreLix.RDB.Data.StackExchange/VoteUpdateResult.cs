/*
 * Returns the outcome of one vote operation: two status codes, the vote as written and a vote
 * reported as a conflict. EntityInfo gives the updated vote's text dump, or "NULL" when there is
 * none.
 */
using System;
using System.Runtime.Serialization;
using System.Data.Common;
using System.Data.SqlClient;
using System.ServiceModel;

namespace GarreLix.RDB.Data.StackExchange
{
	#region /*--------- Data Comm IF per operation ----------------*/
	[Serializable]
	[DataContract()]
	public class VoteUpdateResult : IUpdateResult
	{
		private int _opStatus;
		[DataMember()]
		public int OpStatus
		{
			get { return _opStatus; }
			set { _opStatus = value; }
		}
		private int _relatedOpStatus;
		[DataMember()]
		public int RelatedOpStatus
		{
			get { return _relatedOpStatus; }
			set { _relatedOpStatus = value; }
		}

		[DataMember()]
		public Vote UpdatedItem { get; set; }
		[DataMember()]
		public Vote ConflictItem { get; set; }

		public string EntityInfo { get { return UpdatedItem == null ? "NULL" : UpdatedItem.ToString(); } }
	}
	#endregion
}
