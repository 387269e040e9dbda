/*
 * Represents a post record as a serializable data entity: its columns sit behind change-guarded
 * properties, and its related rows are reached through lazily loaded references and collections.
 * Only AcceptedAnswerId tracks its own edits, and only while StartAutoUpdating is on;
 * MergeChanges, UpdateChanges, NormalizeValues, ShallowCopy and the serialization constructor
 * switch that flag around their assignments so that copying values raises no modification flag.
 * Binary serialization works by way of JSON: GetObjectData stores a JSON image of a shallow copy,
 * and the serialization constructor reads it back and merges it into the new instance. Equality is
 * checked either by Id or by the natural key of PostTypeId, OwnerUserId, Title and CreationDate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;

namespace GarreLix.RDB.Data.StackExchange
{
	[Serializable]
	[DataContract]
	public class Post : IDbEntity
	{
		#region Service Provider Members

		public bool IsOperationHandled = false;
		private bool _isPersisted = false;
		private bool _startAutoUpdating = false;
		private int _updateIndex = -1;
		private bool _isEntityChanged = true;
		private String _distinctString;
		private bool _isDeleted = false;

		/// <summary>
		/// The key is the decimal text of Id, so a post with Id 42 is cached under "42".
		/// </summary>
		public string CacheKey => Id.ToString();

		[DataMember]
		public bool IsPersisted { get { return _isPersisted; } set { _isPersisted = value; } }
		/// <summary>
		/// Only the AcceptedAnswerId setter reads this flag. It has no DataMember, so it is not
		/// carried by the JSON image.
		/// </summary>
		public bool StartAutoUpdating { get { return _startAutoUpdating;} set { _startAutoUpdating = value; } }
		[DataMember]
		public int UpdateIndex { get { return _updateIndex; } set { _updateIndex = value; } }
		/// <summary>
		/// Lists the same four natural-key fields that IsEntityTheSame compares and ToString marks,
		/// one per CRLF-separated line. Trim drops the trailing CRLF after CreationDate.
		/// </summary>
		public string SignatureString { get {
			string sigString = "";
			sigString += "PostTypeId = " + PostTypeId + "\r\n";
			sigString += "OwnerUserId = " + OwnerUserId + "\r\n";
			sigString += "Title = " + Title + "\r\n";
			sigString += "CreationDate = " + CreationDate + "\r\n";
			return sigString.Trim();
		} }

		[DataMember]
		public String DistinctString { 
			get {
				if (_distinctString == null)
				{
					_distinctString = GetDistinctString(true);
				}
				return _distinctString; }
			set { _distinctString = value; } }
		/// <summary>
		/// Calls the explicit Load methods first, so the Del delegates get a chance to fill the
		/// references before the getters try their AutoLoad delegates. A missing owner or type
		/// gives an empty bracket, e.g. "[]: [] Title on &lt;date&gt;".
		/// </summary>
		private String GetDistinctString(bool ShowPathInfo) {
			LoadPostTypeRef();
			LoadUser_OwnerUserId();
			
			return String.Format("[{0}]: [{1}] {2} on {3}", User_OwnerUserId != null ? User_OwnerUserId.DistinctString : "", PostTypeRef != null ? PostTypeRef.DistinctString : "", Title, CreationDate);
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
		public Post() { }

		/// <summary>
		/// Reverses GetObjectData: the "data" entry holds JSON bytes, which are deserialized into a
		/// separate Post and then copied into this instance.
		/// </summary>
		public Post(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Post));

			MemoryStream stream = new MemoryStream();
			byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
			stream.Write(data, 0, data.Length);
			stream.Position = 0;

			Post deserializedPost = ser.ReadObject(stream) as Post;

			// IsPersisted must be false here, or MergeChanges would take its persisted branch and
			// copy only AcceptedAnswerId. With auto-updating off, the copy raises no modification
			// flag; the merge then copies IsPersisted from the payload.
			IsPersisted = false;
			StartAutoUpdating = false;
			MergeChanges(deserializedPost, this);
			StartAutoUpdating = true;
		}

		/// <summary>
		/// Serializes ShallowCopy() with its defaults, so Body and IsBodyLoaded stay out of the
		/// payload, IsEntityChanged is written as false and the modification flag as its default
		/// false.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Post));

			MemoryStream stream = new MemoryStream();
			ser.WriteObject(stream, ShallowCopy());
			info.AddValue("data", stream.ToArray(), typeof(byte[]));
		}

	#endregion
		
	#region Entity Members
	#region Fields
		#region Field member: Id
		/// <summary>
		/// All column setters below only skip the assignment when the value is equal. Apart from
		/// AcceptedAnswerId, none of them records a change, and none checks the StringLength or
		/// Required attributes.
		/// </summary>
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
		#region Field member: PostTypeId
		/// <summary>
		/// PostTypeId, OwnerUserId, Title and CreationDate also carry Key and together form the
		/// natural key used by IsEntityTheSame and SignatureString; Id is the key compared by
		/// IsEntityIdentical.
		/// </summary>
		[Required]
		[Editable(false)]
		[DataMember(IsRequired = true)]
		[Key]
		public Byte PostTypeId
		{
			get
			{
				return _PostTypeId;
			}
			set
			{
				if (_PostTypeId != value)
				{
					_PostTypeId = value;
				}
			}
		}
		private Byte _PostTypeId = default(byte);
	
		#endregion
		#region Field member: LastEditorUserId
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> LastEditorUserId
		{
			get
			{
				return _LastEditorUserId;
			}
			set
			{
				if (_LastEditorUserId != value)
				{
					_LastEditorUserId = value;
				}
			}
		}
		private Nullable<Int32> _LastEditorUserId = default(Nullable<int>);
	
		#endregion
		#region Field member: OwnerUserId
		[Key]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> OwnerUserId
		{
			get
			{
				return _OwnerUserId;
			}
			set
			{
				if (_OwnerUserId != value)
				{
					_OwnerUserId = value;
				}
			}
		}
		private Nullable<Int32> _OwnerUserId = default(Nullable<int>);
	
		#endregion
		#region Field member: ParentId
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> ParentId
		{
			get
			{
				return _ParentId;
			}
			set
			{
				if (_ParentId != value)
				{
					_ParentId = value;
				}
			}
		}
		private Nullable<Int32> _ParentId = default(Nullable<int>);
	
		#endregion
		#region Field member: Body
		[Editable(false)]
		[DataMember(IsRequired = false)]
		public String Body
		{
			get
			{
				return _Body;
			}
			set
			{
				if (_Body != value)
				{
					_Body = value;
				}
			}
		}
		private String _Body = default(String);
		/// <summary>
		/// ShallowCopy copies this flag together with Body only when allData is true; MergeChanges
		/// copies Body but not this flag.
		/// </summary>
		[DataMember]
		public bool IsBodyLoaded
		{
			get { return _isBodyLoaded; }
			set { _isBodyLoaded = value; }
		}

		private bool _isBodyLoaded = false;
	
		#endregion
		#region Field member: LastEditorDisplayName
		[StringLength(40)]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public String LastEditorDisplayName
		{
			get
			{
				return _LastEditorDisplayName;
			}
			set
			{
				if (_LastEditorDisplayName != value)
				{
					_LastEditorDisplayName = value;
				}
			}
		}
		private String _LastEditorDisplayName = default(String);
	
		#endregion
		#region Field member: OwnerDisplayName
		[StringLength(40)]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public String OwnerDisplayName
		{
			get
			{
				return _OwnerDisplayName;
			}
			set
			{
				if (_OwnerDisplayName != value)
				{
					_OwnerDisplayName = value;
				}
			}
		}
		private String _OwnerDisplayName = default(String);
	
		#endregion
		#region Field member: Tags
		[StringLength(150)]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public String Tags
		{
			get
			{
				return _Tags;
			}
			set
			{
				if (_Tags != value)
				{
					_Tags = value;
				}
			}
		}
		private String _Tags = default(String);
	
		#endregion
		#region Field member: Title
		[StringLength(250)]
		[Key]
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public String Title
		{
			get
			{
				return _Title;
			}
			set
			{
				if (_Title != value)
				{
					_Title = value;
				}
			}
		}
		private String _Title = default(String);
	
		#endregion
		#region Field member: AcceptedAnswerId
		/// <summary>
		/// The only column with change tracking, and it has no Editable(false).
		/// </summary>
		[DataMember(IsRequired = false)]
		public Nullable<Int32> AcceptedAnswerId
		{
			get
			{
				return _AcceptedAnswerId;
			}
			set
			{
				if (_AcceptedAnswerId != value)
				{
					_AcceptedAnswerId = value;
					// Setting the value while StartAutoUpdating is false leaves the flag
					// untouched, which is how the copy and merge paths assign it silently.
					if (StartAutoUpdating)
						IsAcceptedAnswerIdModified = true;
				}
			}
		}
		private Nullable<Int32> _AcceptedAnswerId = default(Nullable<int>);
		[DataMember]
		public bool IsAcceptedAnswerIdModified
		{
			get { return _isAcceptedAnswerIdModified; }
			set { _isAcceptedAnswerIdModified = value; }
		}

		private bool _isAcceptedAnswerIdModified = false;
	
		#endregion
		#region Field member: CreationDate
		[Required]
		[Key]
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
		#region Field member: AnswerCount
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> AnswerCount
		{
			get
			{
				return _AnswerCount;
			}
			set
			{
				if (_AnswerCount != value)
				{
					_AnswerCount = value;
				}
			}
		}
		private Nullable<Int32> _AnswerCount = default(Nullable<int>);
	
		#endregion
		#region Field member: ClosedDate
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<DateTime> ClosedDate
		{
			get
			{
				return _ClosedDate;
			}
			set
			{
				if (_ClosedDate != value)
				{
					_ClosedDate = value;
				}
			}
		}
		private Nullable<DateTime> _ClosedDate = default(Nullable<DateTime>);
	
		#endregion
		#region Field member: CommentCount
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> CommentCount
		{
			get
			{
				return _CommentCount;
			}
			set
			{
				if (_CommentCount != value)
				{
					_CommentCount = value;
				}
			}
		}
		private Nullable<Int32> _CommentCount = default(Nullable<int>);
	
		#endregion
		#region Field member: CommunityOwnedDate
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<DateTime> CommunityOwnedDate
		{
			get
			{
				return _CommunityOwnedDate;
			}
			set
			{
				if (_CommunityOwnedDate != value)
				{
					_CommunityOwnedDate = value;
				}
			}
		}
		private Nullable<DateTime> _CommunityOwnedDate = default(Nullable<DateTime>);
	
		#endregion
		#region Field member: FavoriteCount
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> FavoriteCount
		{
			get
			{
				return _FavoriteCount;
			}
			set
			{
				if (_FavoriteCount != value)
				{
					_FavoriteCount = value;
				}
			}
		}
		private Nullable<Int32> _FavoriteCount = default(Nullable<int>);
	
		#endregion
		#region Field member: LastActivityDate
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<DateTime> LastActivityDate
		{
			get
			{
				return _LastActivityDate;
			}
			set
			{
				if (_LastActivityDate != value)
				{
					_LastActivityDate = value;
				}
			}
		}
		private Nullable<DateTime> _LastActivityDate = default(Nullable<DateTime>);
	
		#endregion
		#region Field member: LastEditDate
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<DateTime> LastEditDate
		{
			get
			{
				return _LastEditDate;
			}
			set
			{
				if (_LastEditDate != value)
				{
					_LastEditDate = value;
				}
			}
		}
		private Nullable<DateTime> _LastEditDate = default(Nullable<DateTime>);
	
		#endregion
		#region Field member: Score
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> Score
		{
			get
			{
				return _Score;
			}
			set
			{
				if (_Score != value)
				{
					_Score = value;
				}
			}
		}
		private Nullable<Int32> _Score = default(Nullable<int>);
	
		#endregion
		#region Field member: ViewCount
		[DataMember(IsRequired = false)]
		[Editable(false)]
		public Nullable<Int32> ViewCount
		{
			get
			{
				return _ViewCount;
			}
			set
			{
				if (_ViewCount != value)
				{
					_ViewCount = value;
				}
			}
		}
		private Nullable<Int32> _ViewCount = default(Nullable<int>);
	
		#endregion

	#endregion
	#region Associations

		#region Entity Ref: UpperRef

		/// <summary>
		/// Each reference has two optional loaders: the Del delegate is used only by the explicit
		/// Load method, and the AutoLoad delegate only by the getter on first read.
		/// </summary>
		public Func<Post> DelLoadUpperRef;
		public Func<Post> AutoLoadUpperRef;
		private Post _UpperRef = null;
		[DataMember]
		public Post UpperRef
		{
			get
			{
				// With no ParentId the getter returns null even if a value was assigned through
				// the setter, and it never calls the loader.
				if (!ParentId.HasValue)
				{
					return null;
				}

				// A loader result of null is not cached, so the loader runs again on the next
				// read.
				if (_UpperRef == null && AutoLoadUpperRef != null)
				{
					_UpperRef = AutoLoadUpperRef();
				}
				return _UpperRef;
			}
			set { _UpperRef = value; }
		}

		public void LoadUpperRef()
		{
			// Does nothing when there is no foreign key or the reference is already filled, so it
			// will not overwrite a value set or loaded earlier.
			if (!ParentId.HasValue || _UpperRef != null)
				return;
			if (DelLoadUpperRef != null)
			{
				_UpperRef = DelLoadUpperRef();
			}
		}

		#endregion
		#region Entity Ref: PostTypeRef

		public Func<PostType> DelLoadPostTypeRef;
		public Func<PostType> AutoLoadPostTypeRef;
		private PostType _PostTypeRef = null;
		[DataMember]
		public PostType PostTypeRef
		{
			get
			{
				// PostTypeId is a non-nullable byte, so unlike the other references there is no
				// key check before loading.
				if (_PostTypeRef == null && AutoLoadPostTypeRef != null)
				{
					_PostTypeRef = AutoLoadPostTypeRef();
				}
				return _PostTypeRef;
			}
			set { _PostTypeRef = value; }
		}

		public void LoadPostTypeRef()
		{
			if (_PostTypeRef != null)
				return;
			if (DelLoadPostTypeRef != null)
			{
				_PostTypeRef = DelLoadPostTypeRef();
			}
		}

		#endregion
		#region Entity Ref: User_LastEditorUserId

		public Func<User> DelLoadUser_LastEditorUserId;
		public Func<User> AutoLoadUser_LastEditorUserId;
		private User _User_LastEditorUserId = null;
		[DataMember]
		public User User_LastEditorUserId
		{
			get
			{
				// Same pattern as UpperRef, gated on LastEditorUserId.
				if (!LastEditorUserId.HasValue)
				{
					return null;
				}

				if (_User_LastEditorUserId == null && AutoLoadUser_LastEditorUserId != null)
				{
					_User_LastEditorUserId = AutoLoadUser_LastEditorUserId();
				}
				return _User_LastEditorUserId;
			}
			set { _User_LastEditorUserId = value; }
		}

		public void LoadUser_LastEditorUserId()
		{
			if (!LastEditorUserId.HasValue || _User_LastEditorUserId != null)
				return;
			if (DelLoadUser_LastEditorUserId != null)
			{
				_User_LastEditorUserId = DelLoadUser_LastEditorUserId();
			}
		}

		#endregion
		#region Entity Ref: User_OwnerUserId

		public Func<User> DelLoadUser_OwnerUserId;
		public Func<User> AutoLoadUser_OwnerUserId;
		private User _User_OwnerUserId = null;
		[DataMember]
		public User User_OwnerUserId
		{
			get
			{
				// Same pattern, gated on OwnerUserId; GetDistinctString depends on this getter for
				// the owner part of its text.
				if (!OwnerUserId.HasValue)
				{
					return null;
				}

				if (_User_OwnerUserId == null && AutoLoadUser_OwnerUserId != null)
				{
					_User_OwnerUserId = AutoLoadUser_OwnerUserId();
				}
				return _User_OwnerUserId;
			}
			set { _User_OwnerUserId = value; }
		}

		public void LoadUser_OwnerUserId()
		{
			if (!OwnerUserId.HasValue || _User_OwnerUserId != null)
				return;
			if (DelLoadUser_OwnerUserId != null)
			{
				_User_OwnerUserId = DelLoadUser_OwnerUserId();
			}
		}

		#endregion
		#region Entity Set: Comments

		private CommentSet _Comments = null;
		[DataMember]
		public CommentSet Comments
		{
			get
			{
				// The collection is created empty on first read, so callers never get null;
				// assigning null makes the next read create a new empty set.
				if (_Comments == null)
				{
					_Comments = new CommentSet();
				}
				return _Comments;
			}
			set { _Comments = value; }
		}

		/// <summary>
		/// Plain property with no DataMember, so it is not carried by the JSON image, unlike
		/// ChangedComments.
		/// </summary>
		public IEnumerable<Comment> CommentEnum { get; set; }

		[DataMember]
		public Comment[] ChangedComments { get; set; }

		#endregion
		#region Entity Set: PostHistorys

		private PostHistorySet _PostHistorys = null;
		[DataMember]
		public PostHistorySet PostHistorys
		{
			get
			{
				if (_PostHistorys == null)
				{
					_PostHistorys = new PostHistorySet();
				}
				return _PostHistorys;
			}
			set { _PostHistorys = value; }
		}

		public IEnumerable<PostHistory> PostHistoryEnum { get; set; }

		[DataMember]
		public PostHistory[] ChangedPostHistorys { get; set; }

		#endregion
		#region Entity Set: Posts

		private PostSet _Posts = null;
		[DataMember]
		public PostSet Posts
		{
			get
			{
				if (_Posts == null)
				{
					_Posts = new PostSet();
				}
				return _Posts;
			}
			set { _Posts = value; }
		}

		public IEnumerable<Post> PostEnum { get; set; }

		[DataMember]
		public Post[] ChangedPosts { get; set; }

		#endregion
		#region Entity Set: PostTags

		private PostTagSet _PostTags = null;
		[DataMember]
		public PostTagSet PostTags
		{
			get
			{
				if (_PostTags == null)
				{
					_PostTags = new PostTagSet();
				}
				return _PostTags;
			}
			set { _PostTags = value; }
		}

		public IEnumerable<PostTag> PostTagEnum { get; set; }

		[DataMember]
		public PostTag[] ChangedPostTags { get; set; }

		#endregion
		#region Entity Set: Votes

		private VoteSet _Votes = null;
		[DataMember]
		public VoteSet Votes
		{
			get
			{
				if (_Votes == null)
				{
					_Votes = new VoteSet();
				}
				return _Votes;
			}
			set { _Votes = value; }
		}

		public IEnumerable<Vote> VoteEnum { get; set; }

		[DataMember]
		public Vote[] ChangedVotes { get; set; }

		#endregion

	#endregion
	
	#endregion
	#region Equality Members

		/// <summary>
		/// Compares only Id. For example, two posts with Id 5 and different titles are identical
		/// here but not the same in IsEntityTheSame.
		/// </summary>
		public bool IsEntityIdentical(Post other)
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
		/// Compares the natural-key fields; Id and all other columns are ignored.
		/// </summary>
		public bool IsEntityTheSame(Post other)
		{
			if (other == null)
			{
				return false;
			}

			
			if (this.PostTypeId != other.PostTypeId)				return false;
			
			if (this.OwnerUserId != other.OwnerUserId)				return false;
			
			if (this.Title != other.Title)				return false;
			
			if (this.CreationDate != other.CreationDate)				return false;

			return true;
		}

		#endregion
		
	#region Merge Members
				
		public static void MergeChanges(Post from, Post to)
		{
			// A persisted target keeps its own values. The only thing taken over is a pending
			// AcceptedAnswerId edit, and only when the target has no edit of its own, so a local
			// edit wins over an incoming one.
			if (to.IsPersisted)
			{
				if (from.IsAcceptedAnswerIdModified && !to.IsAcceptedAnswerIdModified)
				{
					to.AcceptedAnswerId = from.AcceptedAnswerId;
					to.IsAcceptedAnswerIdModified = true;
				}
				return;
			}

			// Otherwise every column is copied, Body included. Associations, delegates,
			// UpdateIndex and IsBodyLoaded are left as they are.
			to.IsPersisted = from.IsPersisted;
						
			to.Id = from.Id;
						
			to.PostTypeId = from.PostTypeId;
						
			to.LastEditorUserId = from.LastEditorUserId;
						
			to.OwnerUserId = from.OwnerUserId;
						
			to.ParentId = from.ParentId;
						
			to.Body = from.Body;
						
			to.LastEditorDisplayName = from.LastEditorDisplayName;
						
			to.OwnerDisplayName = from.OwnerDisplayName;
						
			to.Tags = from.Tags;
						
			to.Title = from.Title;
						
			to.AcceptedAnswerId = from.AcceptedAnswerId;
						
			// Copying the flag after AcceptedAnswerId overwrites any flag the setter raised if
			// auto-updating was on, so the target ends with exactly the source's flag.
			to.IsAcceptedAnswerIdModified = from.IsAcceptedAnswerIdModified;
						
			to.CreationDate = from.CreationDate;
						
			to.AnswerCount = from.AnswerCount;
						
			to.ClosedDate = from.ClosedDate;
						
			to.CommentCount = from.CommentCount;
						
			to.CommunityOwnedDate = from.CommunityOwnedDate;
						
			to.FavoriteCount = from.FavoriteCount;
						
			to.LastActivityDate = from.LastActivityDate;
						
			to.LastEditDate = from.LastEditDate;
						
			to.Score = from.Score;
						
			to.ViewCount = from.ViewCount;
					
		}
		
		/// <summary>
		/// Only AcceptedAnswerId is compared, so IsEntityChanged becomes true just when it differs.
		/// For example, null on this side and 42 incoming sets it to 42, flags it, gives cnt 1 and
		/// so IsEntityChanged true; equal values give cnt 0 and reset IsEntityChanged to false.
		/// </summary>
		public void UpdateChanges(Post newdata)
		{
			int cnt = 0;
			if (AcceptedAnswerId != newdata.AcceptedAnswerId)
			{
				AcceptedAnswerId = newdata.AcceptedAnswerId;
				// Set explicitly because the setter raises the flag only while StartAutoUpdating
				// is true.
				IsAcceptedAnswerIdModified = true;
				cnt++;
			}
			this.IsEntityChanged = cnt > 0;
		}
		#endregion
		#region Normalization Members
		/// <summary>
		/// Replaces a null Body with an empty string. Auto-updating ends switched on whatever it
		/// was before, so calling this on a fresh instance, where it starts false, turns tracking
		/// on.
		/// </summary>
		public void NormalizeValues()
		{
			StartAutoUpdating = false;

			if (Body == null)
			{
				Body = "";
			}
			
			StartAutoUpdating = true;
		}
		#endregion
		/// <summary>
		/// The interface form never copies Body (allData is false) and only passes preserveState
		/// on.
		/// </summary>
		IDbEntity IDbEntity.ShallowCopy(bool preserveState)
		{
			return ShallowCopy(false, preserveState);
		}
		
		public Post ShallowCopy(bool allData = false, bool preserveState = false)
		{
			// StartAutoUpdating is assigned first; object initializer assignments run in order, so
			// the AcceptedAnswerId assignment later in the list raises no flag.
			var c = new Post {
				StartAutoUpdating = false,
				Id = Id,
				PostTypeId = PostTypeId,
				LastEditorUserId = LastEditorUserId,
				OwnerUserId = OwnerUserId,
				ParentId = ParentId,
				LastEditorDisplayName = LastEditorDisplayName,
				OwnerDisplayName = OwnerDisplayName,
				Tags = Tags,
				Title = Title,
				AcceptedAnswerId = AcceptedAnswerId,
				CreationDate = CreationDate,
				AnswerCount = AnswerCount,
				ClosedDate = ClosedDate,
				CommentCount = CommentCount,
				CommunityOwnedDate = CommunityOwnedDate,
				FavoriteCount = FavoriteCount,
				LastActivityDate = LastActivityDate,
				LastEditDate = LastEditDate,
				Score = Score,
				ViewCount = ViewCount,
			};
			
			// Body is copied only on request; otherwise the copy keeps Body null and IsBodyLoaded
			// false.
			if (allData)
				{
					c.Body = Body;
					c.IsBodyLoaded = IsBodyLoaded;
				}
			
			
			// Computed on this instance rather than the copy, so it may call this post's loaders.
			// References, sets, delegates and UpdateIndex are not copied.
			c.DistinctString = GetDistinctString(true);			
			c.IsPersisted = IsPersisted;
			// Without preserveState the copy has a clean state: IsEntityChanged false and no
			// AcceptedAnswerId modification flag.
			if (preserveState)
			{
				c.IsAcceptedAnswerIdModified = IsAcceptedAnswerIdModified;
				c.IsEntityChanged = IsEntityChanged;
			}
			else
			{
				c.IsEntityChanged = false;
			}
			// Tracking is turned on only after all values are in place, so later edits to
			// AcceptedAnswerId on the copy are flagged.
			c.StartAutoUpdating = true;		
			return c;
		}
		
		/// <summary>
		/// Prints the columns except Body, one per CRLF line. Null nullable values print as null,
		/// strings are quoted, and the natural-key fields are tagged "(natural id)".
		/// </summary>
		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();		
			builder.Append(
				"\r\n" +
				"----===== [[Post]] =====----\r\n" +
				"  Id = " + Id);
			builder.Append("\r\n  PostTypeId = " + PostTypeId);
			builder.Append(" (natural id)");
			builder.Append("\r\n  LastEditorUserId = " + (LastEditorUserId == null ? "null" : LastEditorUserId.Value.ToString()));
			builder.Append("\r\n  OwnerUserId = " + (OwnerUserId == null ? "null" : OwnerUserId.Value.ToString()));
			builder.Append(" (natural id)");
			builder.Append("\r\n  ParentId = " + (ParentId == null ? "null" : ParentId.Value.ToString()));
			builder.Append("\r\n  LastEditorDisplayName = '" + (LastEditorDisplayName == null ? "null" : LastEditorDisplayName) + "'");
			builder.Append("\r\n  OwnerDisplayName = '" + (OwnerDisplayName == null ? "null" : OwnerDisplayName) + "'");
			builder.Append("\r\n  Tags = '" + (Tags == null ? "null" : Tags) + "'");
			builder.Append("\r\n  Title = '" + (Title == null ? "null" : Title) + "'");
			builder.Append(" (natural id)");
			builder.Append("\r\n  AcceptedAnswerId = " + (AcceptedAnswerId == null ? "null" : AcceptedAnswerId.Value.ToString()));
			builder.Append("\r\n  CreationDate = " + CreationDate);
			builder.Append(" (natural id)");
			builder.Append("\r\n  AnswerCount = " + (AnswerCount == null ? "null" : AnswerCount.Value.ToString()));
			builder.Append("\r\n  ClosedDate = " + (ClosedDate == null ? "null" : ClosedDate.Value.ToString()));
			builder.Append("\r\n  CommentCount = " + (CommentCount == null ? "null" : CommentCount.Value.ToString()));
			builder.Append("\r\n  CommunityOwnedDate = " + (CommunityOwnedDate == null ? "null" : CommunityOwnedDate.Value.ToString()));
			builder.Append("\r\n  FavoriteCount = " + (FavoriteCount == null ? "null" : FavoriteCount.Value.ToString()));
			builder.Append("\r\n  LastActivityDate = " + (LastActivityDate == null ? "null" : LastActivityDate.Value.ToString()));
			builder.Append("\r\n  LastEditDate = " + (LastEditDate == null ? "null" : LastEditDate.Value.ToString()));
			builder.Append("\r\n  Score = " + (Score == null ? "null" : Score.Value.ToString()));
			builder.Append("\r\n  ViewCount = " + (ViewCount == null ? "null" : ViewCount.Value.ToString()));
			builder.Append("\r\n");
			return builder.ToString();
		}
	}
}
