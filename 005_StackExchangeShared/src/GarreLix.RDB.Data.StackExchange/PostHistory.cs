/*
 * Models one history row that ties a post, a history type and an optional user together, along
 * with bookkeeping flags that a persistence layer uses through IDbEntity. The related
 * PostHistoryType, Post and User objects are loaded lazily through caller-supplied delegates, and
 * GetDistinctString pulls in all three to build a display label. Binary serialization goes through
 * JSON: GetObjectData stores a ShallowCopy as a DataContract JSON byte array under the key "data",
 * and the serialization constructor reads that array back and copies its fields in with
 * MergeChanges. Equality has two forms: IsEntityIdentical matches on Id alone, and IsEntityTheSame
 * matches on the natural-key fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlClient;
using System.IO;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class PostHistory : IDbEntity
	{
		#region Service Provider Members

		public bool IsOperationHandled = false;
		private bool _isPersisted = false;
		private bool _startAutoUpdating = false;
		private int _updateIndex = -1;
		/// <summary>
		/// New instances start out marked as changed; ShallowCopy clears this flag unless
		/// preserveState is passed.
		/// </summary>
		private bool _isEntityChanged = true;
		/// <summary>
		/// Cache for DistinctString, where null means not yet computed; any value that is assigned,
		/// including one that arrives through serialization, is returned as-is and never
		/// recomputed.
		/// </summary>
		private String _distinctString;
		private bool _isDeleted = false;

		/// <summary>
		/// Built from the surrogate Id only, so every instance still holding the default Id yields
		/// the key "0".
		/// </summary>
		public string CacheKey => Id.ToString();

		[DataMember]
		public bool IsPersisted { get { return _isPersisted; } set { _isPersisted = value; } }
		public bool StartAutoUpdating { get { return _startAutoUpdating;} set { _startAutoUpdating = value; } }
		[DataMember]
		public int UpdateIndex { get { return _updateIndex; } set { _updateIndex = value; } }
		/// <summary>
		/// Writes one "name = value" line per natural-key field, joined by CRLF, and Trim removes
		/// the last CRLF; a null UserId prints "UserId = " with nothing after it, and a null
		/// RevisionGUID on the last line is trimmed down to "RevisionGUID =".
		/// </summary>
		public string SignatureString { get {
			string sigString = "";
			sigString += "PostHistoryTypeId = " + PostHistoryTypeId + "\r\n";
			sigString += "PostId = " + PostId + "\r\n";
			sigString += "UserId = " + UserId + "\r\n";
			sigString += "RevisionGUID = " + RevisionGUID + "\r\n";
			return sigString.Trim();
		} }

		[DataMember]
		public String DistinctString { 
			get {
				// Computed on the first read and cached from then on, so later changes to the
				// referenced objects do not show up here.
				if (_distinctString == null)
				{
					_distinctString = GetDistinctString(true);
				}
				return _distinctString; }
			set { _distinctString = value; } }
		/// <summary>
		/// Runs the Load* methods first, so that the Del* delegates can fill the references;
		/// reading the properties afterwards may also fire the AutoLoad* delegates. A missing
		/// reference becomes an empty segment: with user "U", type "Edit" and post "P" the result
		/// is "[U]: [Edit] P on " followed by CreationDate, and with no user it starts with "[]:".
		/// ShowPathInfo does not affect the result.
		/// </summary>
		private String GetDistinctString(bool ShowPathInfo) {
			LoadUserRef();
			LoadPostHistoryTypeRef();
			LoadPostRef();
			
			return String.Format("[{0}]: [{1}] {2} on {3}", UserRef != null ? UserRef.DistinctString : "", PostHistoryTypeRef != null ? PostHistoryTypeRef.DistinctString : "", PostRef != null ? PostRef.DistinctString : "", CreationDate);
		}
		[DataMember]
		public bool IsEntityChanged { get { return _isEntityChanged; } set { _isEntityChanged = value; } }

		[DataMember]
		public bool IsDeleted
		{
			get { return _isDeleted; }
			set { _isDeleted = value; }
		}

	#endregion
	#region Constructors
		public PostHistory() { }

		/// <summary>
		/// Reverses GetObjectData by reading the JSON bytes stored under "data", deserializing a
		/// temporary PostHistory and copying its scalar fields into this instance.
		/// </summary>
		public PostHistory(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PostHistory));

			MemoryStream stream = new MemoryStream();
			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
			stream.Write(data, 0, data.Length);
			stream.Position = 0;

			PostHistory deserializedPostHistory = ser.ReadObject(stream) as PostHistory;

			// Must be reset before the merge, because MergeChanges returns without copying
			// anything when the target is already persisted; the merge then sets IsPersisted to
			// the value the deserialized copy carries.
			IsPersisted = false;
			StartAutoUpdating = false;
			MergeChanges(deserializedPostHistory, this);
			StartAutoUpdating = true;
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PostHistory));

			MemoryStream stream = new MemoryStream();
			// The default ShallowCopy arguments leave Comment and Text out of the payload and set
			// IsEntityChanged to false. Building the copy also computes a DistinctString, which
			// can call the load delegates.
			ser.WriteObject(stream, ShallowCopy());
			info.AddValue("data", stream.ToArray(), typeof(byte[]));
		}

	#endregion
		
	#region Entity Members
	#region Fields
		#region Field member: Id

		[DataMember(IsRequired = false)]
		[Editable(false)]
		[Key]
		public Int32 Id
		{
			get
			{
				return _Id;
			}
			set
			{
				if (_Id != value)
				{
					_Id = value;
						
				}
			}
		}
		private Int32 _Id = default(int);
	
		#endregion
		#region Field member: PostHistoryTypeId

		[Required]
		[Editable(false)]
		[DataMember(IsRequired = true)]
		[Key]
		public Byte PostHistoryTypeId
		{
			get
			{
				return _PostHistoryTypeId;
			}
			set
			{
				if (_PostHistoryTypeId != value)
				{
					_PostHistoryTypeId = value;
						
				}
			}
		}
		private Byte _PostHistoryTypeId = default(byte);
	
		#endregion
		#region Field member: PostId

		[Editable(false)]
		[Required]
		[DataMember(IsRequired = true)]
		[Key]
		public Int32 PostId
		{
			get
			{
				return _PostId;
			}
			set
			{
				if (_PostId != value)
				{
					_PostId = value;
						
				}
			}
		}
		private Int32 _PostId = default(int);
	
		#endregion
		#region Field member: UserId

		/// <summary>
		/// Optional foreign key; while it has no value, UserRef returns null and LoadUserRef does
		/// nothing.
		/// </summary>
		[Key]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> UserId
		{
			get
			{
				return _UserId;
			}
			set
			{
				if (_UserId != value)
				{
					_UserId = value;
				
				}
			}
		}
		private Nullable<Int32> _UserId = default(Nullable<int>);
		
		#endregion
		#region Field member: CreationDate

		[Required]
		[Editable(false)]
		[DataMember(IsRequired = true)]
		public DateTime CreationDate
		{
			get
			{
				return _CreationDate;
			}
			set
			{
				if (_CreationDate != value)
				{
					_CreationDate = value;
						
				}
			}
		}
		private DateTime _CreationDate = default(DateTime);
	
		#endregion
		#region Field member: Comment

		[StringLength(400)]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public String Comment
		{
			get
			{
				return _Comment;
			}
			set
			{
				if (_Comment != value)
				{
					_Comment = value;
						
				}
			}
		}
		private String _Comment = default(String);
		/// <summary>
		/// No code in this class sets this flag, and neither MergeChanges nor ShallowCopy copies
		/// it.
		/// </summary>
		[DataMember]
		public bool IsCommentLoaded
		{
			get { return _isCommentLoaded; }
			set { _isCommentLoaded = value; }
		}

		private bool _isCommentLoaded = false;
	
		#endregion
		#region Field member: RevisionGUID

		[Editable(false)]
		[DataMember(IsRequired = false)]
		[Key]
		public String RevisionGUID
		{
			get
			{
				return _RevisionGUID;
			}
			set
			{
				if (_RevisionGUID != value)
				{
					_RevisionGUID = value;
						
				}
			}
		}
		private String _RevisionGUID = default(String);
	
		#endregion
		#region Field member: Text

		[Editable(false)]
		[DataMember(IsRequired = false)]
		public String Text
		{
			get
			{
				return _Text;
			}
			set
			{
				if (_Text != value)
				{
					_Text = value;
						
				}
			}
		}
		private String _Text = default(String);
		[DataMember]
		public bool IsTextLoaded
		{
			get { return _isTextLoaded; }
			set { _isTextLoaded = value; }
		}

		private bool _isTextLoaded = false;
	

		#endregion
		#region Field member: UserDisplayName

		[Editable(false)]
		[StringLength(40)]
		[DataMember(IsRequired = false)]
		public String UserDisplayName
		{
			get
			{
				return _UserDisplayName;
			}
			set
			{
				if (_UserDisplayName != value)
				{
					_UserDisplayName = value;
						
				}
			}
		}
		private String _UserDisplayName = default(String);
	
		#endregion

	#endregion
	#region Associations

		#region Entity Ref: PostHistoryTypeRef

		/// <summary>
		/// Two loading paths exist: the AutoLoad delegate fires implicitly when the property getter
		/// finds the reference null, while the DelLoad delegate fires only through
		/// LoadPostHistoryTypeRef.
		/// </summary>
		public Func<PostHistoryType> DelLoadPostHistoryTypeRef;
		public Func<PostHistoryType> AutoLoadPostHistoryTypeRef;
		private PostHistoryType _PostHistoryTypeRef = null;
		[DataMember]
		public PostHistoryType PostHistoryTypeRef
		{
			get
			{
				// The loaded value is cached in the field, but a delegate that returns null is
				// called again on every read.
				if (_PostHistoryTypeRef == null && AutoLoadPostHistoryTypeRef != null)
				{
					_PostHistoryTypeRef = AutoLoadPostHistoryTypeRef();
				}
				return _PostHistoryTypeRef;
			}
			set { _PostHistoryTypeRef = value; }
		}

		/// <summary>
		/// Does nothing when the reference is already set or no DelLoad delegate is assigned, so
		/// calling it again is harmless.
		/// </summary>
		public void LoadPostHistoryTypeRef()
		{
			if (_PostHistoryTypeRef != null)
				return;
			if (DelLoadPostHistoryTypeRef != null)
			{
				_PostHistoryTypeRef = DelLoadPostHistoryTypeRef();
			}
		}

		#endregion
		#region Entity Ref: PostRef

		public Func<Post> DelLoadPostRef;
		public Func<Post> AutoLoadPostRef;
		private Post _PostRef = null;
		[DataMember]
		public Post PostRef
		{
			get
			{
				if (_PostRef == null && AutoLoadPostRef != null)
				{
					_PostRef = AutoLoadPostRef();
				}
				return _PostRef;
			}
			set { _PostRef = value; }
		}

		public void LoadPostRef()
		{
			if (_PostRef != null)
				return;
			if (DelLoadPostRef != null)
			{
				_PostRef = DelLoadPostRef();
			}
		}

		#endregion
		#region Entity Ref: UserRef

		public Func<User> DelLoadUserRef;
		public Func<User> AutoLoadUserRef;
		private User _UserRef = null;
		[DataMember]
		public User UserRef
		{
			get
			{
				// Returns null whenever UserId is empty, even if a User object was assigned
				// through the setter.
				if (!UserId.HasValue)
				{
					return null;
				}

				if (_UserRef == null && AutoLoadUserRef != null)
				{
					_UserRef = AutoLoadUserRef();
				}
				return _UserRef;
			}
			set { _UserRef = value; }
		}

		public void LoadUserRef()
		{
			if (!UserId.HasValue || _UserRef != null)
				return;
			if (DelLoadUserRef != null)
			{
				_UserRef = DelLoadUserRef();
			}
		}

		#endregion

	#endregion
	
	#endregion
	#region Equality Members

		/// <summary>
		/// Compares only the surrogate Id, so two unsaved instances that both hold Id 0 count as
		/// identical.
		/// </summary>
		public bool IsEntityIdentical(PostHistory other)
		{
			if (other == null)
			{
				return false;
			}
			
			
			if (this.Id != other.Id)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compares the natural key, which is the same four fields that SignatureString lists and
		/// that ToString marks as natural id. Two null UserIds compare equal, and RevisionGUID is
		/// compared as a case-sensitive string.
		/// </summary>
		public bool IsEntityTheSame(PostHistory other)
		{
			if (other == null)
			{
				return false;
			}

			
			if (this.PostHistoryTypeId != other.PostHistoryTypeId)				return false;

			if (this.PostId != other.PostId)				return false;

			if (this.UserId != other.UserId)				return false;

			if (this.RevisionGUID != other.RevisionGUID)				return false;

			return true;
		}

		#endregion
		
	#region Merge Members
				
		/// <summary>
		/// Copies only while the target is not yet persisted. It copies IsPersisted and every
		/// scalar column, including Comment and Text, but not the references, the loaded flags,
		/// DistinctString or UpdateIndex.
		/// </summary>
		public static void MergeChanges(PostHistory from, PostHistory to)
		{
			if (to.IsPersisted)
			{
				return;
			}

			to.IsPersisted = from.IsPersisted;
						
			to.Id = from.Id;
						
			to.PostHistoryTypeId = from.PostHistoryTypeId;
						
			to.PostId = from.PostId;
						
			to.UserId = from.UserId;
						
			to.CreationDate = from.CreationDate;
						
			to.Comment = from.Comment;
						
			to.RevisionGUID = from.RevisionGUID;
						
			to.Text = from.Text;
						
			to.UserDisplayName = from.UserDisplayName;
					
		}
		
		/// <summary>
		/// Always sets IsEntityChanged to false, whatever newdata holds, because the expression
		/// reduces to 0 &gt; 0.
		/// </summary>
		public void UpdateChanges(PostHistory newdata)
		{
			this.IsEntityChanged = 			
			( 0 
			) > 0;
		}
		#endregion
		#region Normalization Members
		/// <summary>
		/// No field of this entity is normalized between the two steps, so the only effect is that
		/// StartAutoUpdating ends as true.
		/// </summary>
		public void NormalizeValues()
		{
			StartAutoUpdating = false;

			
			StartAutoUpdating = true;
		}
		#endregion
		/// <summary>
		/// The interface path never asks for Comment and Text; only a direct call with allData true
		/// copies them.
		/// </summary>
		IDbEntity IDbEntity.ShallowCopy(bool preserveState)
		{
			return ShallowCopy(false, preserveState);
		}
		
		public PostHistory ShallowCopy(bool allData = false, bool preserveState = false)
		{
			// Holds StartAutoUpdating off while the initializer assigns properties and sets it
			// back to true only after the copy is complete.
			var c = new PostHistory {
				StartAutoUpdating = false,
				Id = Id,
				PostHistoryTypeId = PostHistoryTypeId,
				PostId = PostId,
				UserId = UserId,
				CreationDate = CreationDate,
				RevisionGUID = RevisionGUID,
				UserDisplayName = UserDisplayName,
			};
			
			if (allData)
				{
					c.Comment = Comment;
					c.Text = Text;
				}
			
			
			// Recomputed from this instance instead of being taken from the cached field, so the
			// copy gets a fresh label and the call may trigger the load delegates.
			c.DistinctString = GetDistinctString(true);			
			c.IsPersisted = IsPersisted;
			if (preserveState)
			{
				c.IsEntityChanged = IsEntityChanged;
			}
			else
			{
				c.IsEntityChanged = false;
			}
			c.StartAutoUpdating = true;		
			return c;
		}
		
		/// <summary>
		/// Writes a multi-line dump that tags each natural-key field with " (natural id)"; null
		/// strings and a null UserId print as the text "null", and Comment and Text are left out.
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();		
			builder.Append(
				"\r\n" +
				"----===== [[PostHistory]] =====----\r\n" +
				"  Id = " + Id +
				"\r\n  PostHistoryTypeId = " + PostHistoryTypeId
							 );
			builder.Append(" (natural id)");
builder.Append("\r\n  PostId = " + PostId);
			builder.Append(" (natural id)");
builder.Append("\r\n  UserId = " + (UserId == null ? "null" : UserId.Value.ToString()));
			builder.Append(" (natural id)");
builder.Append("\r\n  CreationDate = " + CreationDate +
				"\r\n  RevisionGUID = '" + (RevisionGUID == null ? "null" : RevisionGUID) + "'");
			builder.Append(" (natural id)");
builder.Append(
				"\r\n  UserDisplayName = '" + (UserDisplayName == null ? "null" : UserDisplayName) + "'" +
				"\r\n");
			return builder.ToString();
		}
	}
}
