/*
 * Holds one vote row: its Id, the natural key fields (PostId, VoteTypeId, UserId, CreationDate)
 * and an optional BountyAmount. It also holds lazily loaded links to its Post, User and VoteType,
 * and readable signature strings. GetObjectData packs a shallow copy as DataContract JSON bytes
 * under the key "data", and the matching constructor reads them back and merges the fields into
 * the new instance. Links are fetched through caller-assigned delegates: the Load methods use the
 * DelLoad delegates, while the property getters use the AutoLoad delegates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Linq;
using GarreLix.RDB.Data.StackExchange;


namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract()]
	public class Vote : IDbEntity
	{
		#region CacheKey API
		/// <summary>
		/// The key is just Id as text, so any two votes with the same Id (for example the default
		/// 0) share a cache key.
		/// </summary>
		public string CacheKey { get { return Id.ToString(); } }
		#endregion

		public bool IsOperationHandled;
		private bool _isPersisted;
		[DataMember()]
		public bool IsPersisted 
		{
			get { return _isPersisted; }
			set { _isPersisted = value; }
		}
		private bool _startAutoUpdating = false;
		public bool StartAutoUpdating
		{
			get { return _startAutoUpdating; }
			set { _startAutoUpdating = value; }
		}
		private int _updateIndex = -1;
		[DataMember()]
		public int UpdateIndex
		{
			get { return _updateIndex; }
			set { _updateIndex = value; }
		}

		#region /*---------- Change Sign-------------------*/
		public string SignatureString
		{
			get
			{
				// Builds one "Name = value" line per natural key field; a null UserId prints as
				// "UserId = ". Trim drops the final "\r\n", so PostId 5 and VoteTypeId 2 start the
				// result as "PostId = 5\r\nVoteTypeId = 2\r\n...".
				string sig = "";
				sig += "PostId = "+ PostId + "\r\n";
				sig += "VoteTypeId = "+ VoteTypeId + "\r\n";
				sig += "UserId = "+ UserId + "\r\n";
				sig += "CreationDate = "+ CreationDate + "\r\n";
				return sig.Trim();
			}
		}

		private string _distinctString;
		[DataMember()]
		public string DistinctString
		{
			get
			{
				// Computed once and then cached, so later changes to the fields or links do not
				// refresh it unless the setter is used.
				if (_distinctString == null)
				{
					_distinctString = GetDistinctString(true);
				}
				return _distinctString;
			}
			set
			{
				_distinctString = value;
			}
		}
		/// <summary>
		/// First tries the DelLoad delegates, then reads the link properties, which may still call
		/// the AutoLoad delegates. Any link that stays null gives an empty segment, so with no
		/// links at all the result is "[]  voted by ".
		/// </summary>
		private string GetDistinctString(bool ShowPathInfo)
		{
			LoadVoteTypeRef();
			LoadPostRef();
			LoadUserRef();
			return string.Format("[{0}] {1} voted by {2}", VoteTypeRef == null ? "" : VoteTypeRef.DistinctString, PostRef == null ? "" : PostRef.DistinctString, UserRef == null ? "" : UserRef.DistinctString);
		}
		#endregion

		#region /*---------- Serialization (ISerializable Support) ----------*/
		/// <summary>
		/// Starts true, so a new instance counts as changed until ShallowCopy or UpdateChanges sets
		/// it otherwise.
		/// </summary>
		private bool _isEntityChanged = true;
		[DataMember()]
		public bool IsEntityChanged
		{
			get { return _isEntityChanged; }
			set { _isEntityChanged = value; }
		}

		private bool _isDeleted = false; 
		[DataMember()]
		public bool IsDeleted 
		{ 
			get { return _isDeleted; } 
			set { _isDeleted = value; } 
		}

		public Vote() {}

		public Vote(SerializationInfo info, StreamingContext context)
		{
			// Rebuilds the sent vote from the JSON bytes into a temporary instance, then copies
			// its fields into this one.
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Vote));
			MemoryStream strm = new MemoryStream();
			byte[] bf = (byte[])info.GetValue("data", typeof(byte[]));
			strm.Write(bf, 0, bf.Length);
			strm.Position = 0;
			Vote e = ser.ReadObject(strm) as Vote;
			// Must be false before the merge, because MergeChanges returns at once when the target
			// is already persisted; the sender's IsPersisted is then copied over by the merge.
			IsPersisted = false;
			StartAutoUpdating = false;
			// DistinctString and IsEntityChanged are not merged, so this instance keeps
			// IsEntityChanged true and rebuilds DistinctString on first read.
			MergeChanges(e, this);
			StartAutoUpdating = true;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Vote));
			MemoryStream strm = new MemoryStream();
			// The payload is a shallow copy, so IsEntityChanged is written as false and the link
			// objects, which the copy does not carry, are not sent.
			ser.WriteObject(strm, ShallowCopy(false, false));
			info.AddValue("data", strm.ToArray(), typeof(byte[]));
		}
		#endregion /*--- Serialization ---*/
			
		#region /*---------- Properties Definitions ----------*/
		#region Id Property

		private int _Id;
		[DataMember(IsRequired = false)]
		[Key()]
		[Editable(false)]
		public int Id
		{
			get { return _Id; }
			set
			{
				if (_Id != value)
				{
					_Id = value;
				}
			}
		}
		#endregion

		#region PostId Property

		private int _PostId;
		[Editable(false)]
		[DataMember(IsRequired = true)]
		[Key()]
		[Required()]
		public int PostId
		{
			get { return _PostId; }
			set
			{
				if (_PostId != value)
				{
					_PostId = value;
				}
			}
		}
		#endregion

		#region VoteTypeId Property

		private byte _VoteTypeId;
		[DataMember(IsRequired = true)]
		[Editable(false)]
		[Key()]
		[Required()]
		public byte VoteTypeId
		{
			get { return _VoteTypeId; }
			set
			{
				if (_VoteTypeId != value)
				{
					_VoteTypeId = value;
				}
			}
		}
		#endregion

		#region UserId Property

		private int? _UserId = null;
		[DataMember(IsRequired = false)]
		[Key()]
		[Editable(false)]
		public int? UserId
		{
			get { return _UserId; }
			set
			{
				if (_UserId != value)
				{
					_UserId = value;
				}
			}
		}
		#endregion

		#region CreationDate Property

		private DateTime _CreationDate;
		[DataMember(IsRequired = true)]
		[Key()]
		[Editable(false)]
		[Required()]
		public DateTime CreationDate
		{
			get { return _CreationDate; }
			set
			{
				if (_CreationDate != value)
				{
					_CreationDate = value;
				}
			}
		}
		#endregion

		#region BountyAmount Property

		private int? _BountyAmount = null;
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public int? BountyAmount
		{
			get { return _BountyAmount; }
			set
			{
				if (_BountyAmount != value)
				{
					_BountyAmount = value;
				}
			}
		}
		#endregion


		#endregion /*--- Properties Definitions ---*/

		#region /*---------- Navigation Properties Definitions ----------*/
		#region PostRef Property

		[DataMember()]
		public Post PostRef
		{
			get
			{
				// Calls AutoLoadPostRef on each read while the cached value is null, so a delegate
				// that returns null runs again next time.
				if (_PostRef == null && AutoLoadPostRef != null)
					_PostRef = AutoLoadPostRef();
				return _PostRef;
			}
			set
			{
				_PostRef = value;
			}
		}
		private Post _PostRef;

		public Func<Post> DelLoadPostRef;
		public Func<Post> AutoLoadPostRef;
		public void LoadPostRef()
		{
			// Unlike the getter, this uses DelLoadPostRef and does nothing once a Post is cached.
			if (_PostRef != null)
				return;
			if (DelLoadPostRef != null)
			{
				_PostRef = DelLoadPostRef();
			}
		}
		#endregion

		#region UserRef Property

		[DataMember()]
		public User UserRef
		{
			get
			{
				// With no UserId this returns null even if a User was assigned through the setter.
				if (UserId == null)
					return null;
				if (_UserRef == null && AutoLoadUserRef != null)
					_UserRef = AutoLoadUserRef();
				return _UserRef;
			}
			set
			{
				_UserRef = value;
			}
		}
		private User _UserRef;

		public Func<User> DelLoadUserRef;
		public Func<User> AutoLoadUserRef;
		public void LoadUserRef()
		{
			// Skipped when there is no UserId, the same rule the getter uses.
			if (UserId == null || _UserRef != null)
				return;
			if (DelLoadUserRef != null)
			{
				_UserRef = DelLoadUserRef();
			}
		}
		#endregion

		#region VoteTypeRef Property

		[DataMember()]
		public VoteType VoteTypeRef
		{
			get
			{
				if (_VoteTypeRef == null && AutoLoadVoteTypeRef != null)
					_VoteTypeRef = AutoLoadVoteTypeRef();
				return _VoteTypeRef;
			}
			set
			{
				_VoteTypeRef = value;
			}
		}
		private VoteType _VoteTypeRef;

		public Func<VoteType> DelLoadVoteTypeRef;
		public Func<VoteType> AutoLoadVoteTypeRef;
		public void LoadVoteTypeRef()
		{
			if (_VoteTypeRef != null)
				return;
			if (DelLoadVoteTypeRef != null)
			{
				_VoteTypeRef = DelLoadVoteTypeRef();
			}
		}
		#endregion

		#endregion /*--- Navigation Properties Definitions ---*/
		#region /*--------- Change Methods $--------*/
		public bool IsEntityIdentical(Vote other)
		{
			// Matches on the surrogate Id alone; the other fields are ignored.
			if (other == null)
				return false;
			if (Id != other.Id) return false;
			return true;
		}
		public bool IsEntityTheSame(Vote other)
		{
			if (other == null)
				return false;
			// Compares the four fields marked as keys; Id and BountyAmount do not take part.
			if (PostId != other.PostId) return false;
			if (VoteTypeId != other.VoteTypeId) return false;
			if (UserId != other.UserId) return false;
			if (CreationDate != other.CreationDate) return false;
			return true;
		}
		public static void MergeChanges(Vote from, Vote to)
		{
			// A persisted target is left unchanged, including its IsPersisted flag.
			if (to.IsPersisted)
				return; // cannot overwrite a persistanet entity just like this
			to.IsPersisted = from.IsPersisted; 

			to.Id = from.Id;
			to.PostId = from.PostId;
			to.VoteTypeId = from.VoteTypeId;
			to.UserId = from.UserId;
			to.CreationDate = from.CreationDate;
			to.BountyAmount = from.BountyAmount;
		}
		public void UpdateChanges(Vote newdata)
		{
			int updateCount = 0;
			IsEntityChanged = updateCount > 0;
		}
		#endregion /*--- Change Methods ---*/
		#region /*--------- Check Methods $--------*/
		public void NormalizeValues()
		{
			StartAutoUpdating = false;
			StartAutoUpdating = true;
		}
		#endregion

		IDbEntity IDbEntity.ShallowCopy(bool preserveState) { return ShallowCopy(false, preserveState); }
		/// <summary>
		/// Copies only the scalar fields, so the copy has no links and no loader delegates.
		/// Building its DistinctString may call the loaders on this instance. IsEntityChanged is
		/// carried over only when preserveState is true, otherwise it is false.
		/// </summary>
		public Vote ShallowCopy(bool allData = false, bool preserveState = false)
		{
			Vote ret = new Vote();
			ret.StartAutoUpdating = false;
			ret.Id = Id;
			ret.PostId = PostId;
			ret.VoteTypeId = VoteTypeId;
			ret.UserId = UserId;
			ret.CreationDate = CreationDate;
			ret.BountyAmount = BountyAmount;
			ret.DistinctString = GetDistinctString(true);
			ret.IsPersisted = IsPersisted; 
			if (preserveState)
				ret.IsEntityChanged = IsEntityChanged;
			else
				ret.IsEntityChanged = false;
			ret.StartAutoUpdating = true;
			return ret;
		}

		/// <summary>
		/// Lists every field on its own line and tags the four natural key fields; a null UserId or
		/// BountyAmount prints as "null".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("\r\n----===== [[Vote]] =====----" + "\r\n  Id = " + Id + "\r\n  PostId = " + PostId);sb.Append(" (natural id)");
			sb.Append("\r\n  VoteTypeId = " + VoteTypeId);sb.Append(" (natural id)");
			sb.Append("\r\n  UserId = " + (UserId == null ? "null" : UserId.Value.ToString()) + " (natural id)");
			sb.Append("\r\n  CreationDate = " + CreationDate);sb.Append(" (natural id)");
			sb.Append("\r\n  BountyAmount = " + (BountyAmount == null ? "null" : BountyAmount.Value.ToString()) + "\r\n");
			return sb.ToString();
		}

	}
}
