/*
 * Holds one row of the Comments table as a data-contract entity that can be JSON-serialized, tied
 * to a Post and a User through delegate-supplied loaders, and compared, merged or copied. Binary
 * serialization wraps a JSON payload: GetObjectData writes the JSON of a ShallowCopy under the
 * "data" entry, and the serialization constructor parses those bytes into a temporary Comment and
 * copies it in through MergeChanges. DistinctString is built on first read from the loaded
 * UserRef, PostRef and Score, then cached. ShallowCopy leaves out Text unless allData is set, and
 * resets IsEntityChanged unless preserveState is set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace GarreLix.RDB.Data.StackExchange
{
    [Serializable]
    [DataContract]
    public class Comment : IDbEntity
    {

        public bool IsOperationHandled = false;

		// Schema specification for table Comments
		//
		//	Column (Comments)               Type              Key  Nulls             Special     Default
		//	------                          ----              ---  -----             -------     -------
		//	Id                              Int32              1    NOT NULL          Identity
		//	PostId                          Int32              2    NOT NULL
		//	UserId                          Int32                   NULL
		//	CreationDate                    DateTime           3    NOT NULL
		//	Text                            String                  NOT NULL                      ""
		//	Score                           Int32                   NULL
		//	UserDisplayName                 String (MaxLen = 40)    NULL
		#region HiddenFields
		private bool _isPersisted = false;
		private bool _startAutoUpdating = false;
		private string _distinctString = null;
		private int _updateIndex = -1;

		private bool _isDeleted;
		/// <summary>
		/// A new instance counts as changed until ShallowCopy (without preserveState) gives a copy
		/// with the flag cleared.
		/// </summary>
		private bool _isEntityChanged = true;
		
		private Int32 _Id;
		private Int32 _PostId;
		private Nullable<Int32> _UserId = null;
		private DateTime _CreationDate = default(DateTime);
		private string _Text;
		private bool _isTextLoaded = false;
		private Nullable<Int32> _Score = null;
		private string _UserDisplayName;
		private Post _PostRef = null;
		public System.Func<Post> DelLoadPostRef;
		public System.Func<Post> AutoLoadPostRef;
		private User _UserRef = null;
		public System.Func<User> DelLoadUserRef;
		public System.Func<User> AutoLoadUserRef;
		#endregion

		#region Non-Database Properties
		/// <summary>
		/// Depends on Id alone, so every instance whose identity value is still 0 maps to the same
		/// key "0".
		/// </summary>
		public string CacheKey
		{ 
			get 
			{ 
				return Id.ToString();
			}
		}

		#region Meta Properties
		[DataMember]
		public bool IsPersisted
		{
			get { return _isPersisted; }
			set { _isPersisted = value; }
		}

		public bool StartAutoUpdating
		{
			get { return _startAutoUpdating; }
			set { _startAutoUpdating = value;}
		}

		[DataMember]
		public int UpdateIndex  // to facilitate checking for conflicts in asynchronous modifications 
		{
			get { return _updateIndex; }
			set { _updateIndex = value; }
		}

		/// <summary>
		/// Joins the natural-key columns, each followed by CRLF, and Trim drops the last CRLF; a
		/// null UserId prints as "UserId = " with nothing after it.
		/// </summary>
		public string SignatureString
		{
			get
			{
				string s = "";
				s += "PostId = " + PostId + "\r\n";
				s += "UserId = " + UserId + "\r\n"; 
				s += "CreationDate = " + CreationDate + "\r\n";
				return s.Trim();
			}
		}
		/// <summary>
		/// The setter lets a deserialized value stand in place of a recomputed one; setting null
		/// makes the next read rebuild it.
		/// </summary>
		[DataMember]
		public string DistinctString
		{
			get { 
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
		/// Runs the explicit loaders first, then reads through the properties, which may also use
		/// the auto-loaders. For example, a user string "A", a post string "B" and Score 3 give
		/// "[A] on B (3)"; any missing piece becomes empty text.
		/// </summary>
		private string GetDistinctString(bool ShowPathInfo)
		{
			LoadUserRef();
			LoadPostRef();
			return string.Format("[{0}] on {1} ({2})", 
				UserRef != null ? UserRef.DistinctString : "",
			 	PostRef != null ? PostRef.DistinctString : "", 
				Score.HasValue ? Score.ToString() : ""
			
			);
		}

		[DataMember]
		public bool IsEntityChanged
		{
			get { return _isEntityChanged; }
			set { _isEntityChanged = value; }
		}

		[DataMember]
		public bool IsDeleted
		{
			get { return _isDeleted; }
			set 
			{ 
				_isDeleted = value;
			}
		}
		#endregion
		#endregion
		public Comment() { }
		/// <summary>
		/// Reads the byte array stored under "data", parses it as JSON into a temporary Comment,
		/// and copies its columns and IsPersisted into this instance. Text was not written by
		/// GetObjectData, so it comes back null.
		/// </summary>
		public Comment(SerializationInfo info, StreamingContext context)
		{
			// deserialize from old, compact format

			DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(Comment));
			MemoryStream ms = new MemoryStream();

			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
			ms.Write(data, 0, data.Length);
			ms.Position = 0;

			Comment other = deserializer.ReadObject(ms) as Comment;

			// MergeChanges returns without copying when the target is persisted, so the flag is
			// cleared before the merge.
			IsPersisted = false;
			StartAutoUpdating = false;

			MergeChanges(other, this);

			StartAutoUpdating = true;

		}
		/// <summary>
		/// Serializes a default ShallowCopy, so Text and the Post and User references are left out
		/// and IsEntityChanged is written as false. Building the copy's DistinctString can run this
		/// instance's loaders.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// serialize to old, compact format
			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Comment));
			MemoryStream ms = new MemoryStream();
			serializer.WriteObject(ms, this.ShallowCopy());
			info.AddValue("data", ms.ToArray(), typeof(byte[]));
		}
		

		#region Persistent Properties
        [Key()]
        [Editable(false)]
        [DataMember(IsRequired = false)]
		public Int32 Id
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

        [Key()]
        [Editable(false)]
		[Required()]
        [DataMember(IsRequired = true)]
		public Int32 PostId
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

        [Key()]
        [Editable(false)]
        [DataMember(IsRequired = false)]
		public Nullable<Int32> UserId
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

        [Key()]
        [Editable(false)]
		[Required()]
        [DataMember(IsRequired = true)]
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

		[Required()]
        [DataMember(IsRequired = true)]
        [Editable(false)]
		public string Text
		{
			get { return _Text; }
			set 
			{ 
				if (_Text != value)
				{
					_Text = value;
					
				}
			}
		}

		[DataMember]
		public bool IsTextLoaded
		{
			get { return _isTextLoaded; }
			set { _isTextLoaded = value; }
		}

        [Editable(false)]
        [DataMember(IsRequired = false)]
		public Nullable<Int32> Score
		{
			get { return _Score; }
			set
			{
				if (_Score != value)
				{
					_Score = value;
				}
			}
		}

		[StringLength(40)]
        [Editable(false)]
        [DataMember(IsRequired = false)]
		public string UserDisplayName
		{
			get { return _UserDisplayName; }
			set 
			{ 
				if (_UserDisplayName != value)
				{
					_UserDisplayName = value;
					
				}
			}
		}

        /// <summary>
        /// The getter calls AutoLoadPostRef only while no Post is held; if the loader returns null,
        /// it runs again on the next read.
        /// </summary>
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
            set
            {
                _PostRef = value;
            }
        }

		/// <summary>
		/// Explicit loading through DelLoadPostRef, kept apart from the auto-loader; it does
		/// nothing once a Post is held.
		/// </summary>
		public void LoadPostRef() 
		{
			if (_PostRef != null)
				return;
			if (DelLoadPostRef != null)
			{
				_PostRef = DelLoadPostRef();
			}
		}

        /// <summary>
        /// Returns null whenever UserId is null, even if a User was assigned, and the auto-loader
        /// is not called in that case.
        /// </summary>
        [DataMember]
        public User UserRef
        {
            get
            {
                if (UserId == null)
                {
                    return null;
                }
                if (_UserRef == null && AutoLoadUserRef != null)
                {
                    _UserRef = AutoLoadUserRef();
                }
                return _UserRef;
            }
            set
            {
                _UserRef = value;
            }
        }

		/// <summary>
		/// Skips loading when UserId is null or a User is already held.
		/// </summary>
		public void LoadUserRef() 
		{
			if (UserId == null || _UserRef != null)
				return;
			if (DelLoadUserRef != null)
			{
				_UserRef = DelLoadUserRef();
			}
		}


		#endregion

		
		#region Comparison Functions

		/// <summary>
		/// Compares only the identity column.
		/// </summary>
		public bool IsEntityIdentical(Comment other)
		{
			if (other == null)
			{
				return false;
			}

			if (Id != other.Id)
				return false;
			return true;
		}
		/// <summary>
		/// Compares the natural key of PostId, UserId and CreationDate; two null UserIds count as
		/// equal.
		/// </summary>
		public bool IsEntityTheSame(Comment other)
		{
			if (other == null)
			{
				return false;
			}

			if (PostId != other.PostId)
				return false;
			if (UserId != other.UserId)
				return false;
			if (CreationDate != other.CreationDate)
				return false;
			return true;
		}

		/// <summary>
		/// Copies the persistent columns and IsPersisted, but not the references, DistinctString,
		/// IsTextLoaded or IsEntityChanged. A target that is already persisted is left untouched.
		/// </summary>
		public static void MergeChanges(Comment from, Comment to)
		{
			// assumption: not to update cached disk-backed items (won't persist the changes)
			if (to.IsPersisted)
				return;

			to.IsPersisted = from.IsPersisted;
			to.Id = from.Id;
			to.PostId = from.PostId;
			to.UserId = from.UserId;
			to.CreationDate = from.CreationDate;
			to.Text = from.Text;
			to.Score = from.Score;
			to.UserDisplayName = from.UserDisplayName;
		}

		#endregion

		#region IDbEntity Functions

		public void UpdateChanges(Comment newdata)
		{
			int countChanges = 0;


			IsEntityChanged = (countChanges > 0);
		}
		/// <summary>
		/// A null Text becomes empty, in line with the column being NOT NULL with an empty default.
		/// </summary>
		public void NormalizeValues()
		{
			StartAutoUpdating = false;

			if (Text == null)
			{
				Text = "";
			}

	
			StartAutoUpdating = true;
		}
		/// <summary>
		/// The interface form never copies Text, because allData is passed as false.
		/// </summary>
		IDbEntity IDbEntity.ShallowCopy(bool preserveState)
		{
			return ShallowCopy(false, preserveState);
		}

		/// <summary>
		/// The copy gets the column values but not the Post and User references. Text is copied
		/// only when allData is true, and IsEntityChanged is kept only when preserveState is true.
		/// </summary>
		public Comment ShallowCopy(bool allData = false, bool preserveState = false)
		{
			Comment newItem = new Comment();
			newItem.StartAutoUpdating = false;
			newItem.Id = Id;
			newItem.PostId = PostId;
			newItem.UserId = UserId;
			newItem.CreationDate = CreationDate;
			// do not copy circular references to avoid serialization cycles
			newItem.Score = Score;
			newItem.UserDisplayName = UserDisplayName;
			if (allData)
			{
				newItem.Text = Text;
			}
			// The copy has no references of its own, so its DistinctString is built from this
			// instance, whose refs get loaded for it.
			newItem.DistinctString = GetDistinctString(true);

            // meta data
            newItem.IsPersisted = IsPersisted;

			if (preserveState)
			{
				newItem.IsEntityChanged = IsEntityChanged;
			}
			else
			{
				newItem.IsEntityChanged = false;
			}
			newItem.StartAutoUpdating = true;

			return newItem;
		}

		#endregion

		#region IObjectDump Functions
		/// <summary>
		/// Dumps the columns, marking the natural-key ones; Text is not included.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("\r\n----===== [[Comment]] =====----" +
			"\r\n  Id = " + Id + 
			"\r\n  PostId = " + PostId);
			sb.Append(" (natural id)");
			sb.Append("\r\n  UserId = " + (UserId == null ? "null" : UserId.Value.ToString()));
			sb.Append(" (natural id)");
			sb.Append("\r\n  CreationDate = " + CreationDate.ToString());
			sb.Append(" (natural id)");
			sb.Append("\r\n  Score = " + (Score != null ? Score.Value.ToString() : "null") +
			"\r\n  UserDisplayName = '" + (UserDisplayName != null ? UserDisplayName : "null") + "'" +
			"\r\n"); 
			return sb.ToString();
		}
		#endregion

    }

}
