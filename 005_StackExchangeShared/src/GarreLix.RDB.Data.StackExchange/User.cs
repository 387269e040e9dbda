/*
 * Defines a serializable user record: scalar profile columns with setters that assign only on
 * change, related sets (badges, comments, post histories, posts by owner and by last editor,
 * votes) created on first read and paired with Changed arrays, and state flags such as IsPersisted
 * and IsEntityChanged. A user is compared two ways, by the surrogate Id or by the natural key of
 * CreationDate and DisplayName. Binary serialization goes through JSON: GetObjectData stores a
 * ShallowCopy as bytes under "data", and the serialization constructor reads them into a temporary
 * User and copies its fields in with MergeChanges. Neither ShallowCopy nor MergeChanges copies the
 * related sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

using GarreLix.RDB.Data;

namespace GarreLix.RDB.Data.StackExchange
{
    [Serializable]
    [DataContract]
    public class User : IDbEntity
    {
        public bool IsOperationHandled; //transitional

        /// <summary>
        /// The Id as text, so Id 42 gives "42" and a default Id gives "0".
        /// </summary>
        public string CacheKey { get { return Id.ToString(); } }

        private bool _isPersisted;
        /// <summary>
        /// MergeChanges refuses to write into a user with this flag set and copies the flag from
        /// its source, so a merge that brings in true blocks every later merge into that user.
        /// </summary>
        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { _isPersisted = value; }
        }
        private bool _startAutoUpdating;
        /// <summary>
        /// Set to false while NormalizeValues, ShallowCopy and the serialization constructor assign
        /// fields, and set back to true afterwards. It is always true when they return, whatever
        /// its value was before.
        /// </summary>
        public bool StartAutoUpdating
        {
            get { return _startAutoUpdating; }
            set { _startAutoUpdating = value; }
        }
        /// <summary>
        /// Starts at -1 until a caller assigns an index.
        /// </summary>
        private int _updateIndex = -1;
        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { _updateIndex = value; }
        }

        public string SignatureString
        {
            get
            {
                // Lists the natural key fields one per line. Trim drops the trailing line break,
                // so the result ends with "DisplayName = abc" and not with a newline.
                string retval = "";
                retval += "CreationDate = " + CreationDate + "\r\n";
                retval += "DisplayName = " + DisplayName + "\r\n";
                return retval.Trim();
            }
        }
        private string _distinctString;
        [DataMember]
        public string DistinctString
        {
            get
            {
                // Computed once from DisplayName and cached. A value stored through the setter,
                // including one from deserialization, is returned as is and is not recomputed when
                // DisplayName changes.
                if (_distinctString == null)
                {
                    _distinctString = GetDistinctString(true);
                }
                return _distinctString;
            }
            set { _distinctString = value; }
        }
        private string GetDistinctString(bool ShowPathInfo)
        {
            // Trims DisplayName, so "  abc " becomes "abc". A null DisplayName throws here, and
            // NormalizeValues prevents that by replacing null with an empty string. ShowPathInfo
            // does not affect the result.
            return string.Format("{0}", DisplayName.Trim());
        }

        private bool _isEntityChanged = true;  //init value to true so first time pager will display this item
        [DataMember]
        public bool IsEntityChanged
        {
            get { return _isEntityChanged; }
            set { _isEntityChanged = value; }
        }
        private bool _isDeleted;
        [DataMember]
        public bool IsDeleted
        {
            get { return _isDeleted; }
            set { _isDeleted = value; }
        }

        #region constructors
        public User()
        {
        }

        /// <summary>
        /// SERIALIZATION
        /// </summary>
        public User(SerializationInfo info, StreamingContext context)
        {
            // Reads back the JSON bytes that GetObjectData stored under "data" into a temporary
            // User.
            var xs = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(User));
            var ms = new System.IO.MemoryStream();
            byte[] ba = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(ba, 0, ba.Length);
            ms.Position = 0;

            var tmp = xs.ReadObject(ms) as User;
            // Cleared first because MergeChanges returns without copying when the target is
            // persisted. The merge then copies the source's IsPersisted value in.
            IsPersisted = false;
            StartAutoUpdating = false;
            MergeChanges(tmp, this);
            StartAutoUpdating = true;
        }
        /// <summary>
        /// SERIALIZATION
        /// </summary>        
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var xs = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(User));
            var ms = new System.IO.MemoryStream();
            // Writes a ShallowCopy with allData false, so AboutMe, IsAboutMeLoaded and the related
            // sets are left out. After a round trip they come back as defaults, IsEntityChanged
            // keeps its initial true because MergeChanges does not copy it, and UpdateIndex is -1.
            xs.WriteObject(ms, ShallowCopy(preserveState:false));
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }
        #endregion constructors
        #region public Properties
        int _Id;
        /// <summary>
        /// Surrogate key, and the only field IsEntityIdentical compares.
        /// </summary>
        [DataMember(IsRequired = false)]
        [Key]
        [Editable(false)]
        public int Id
        {
            get { return _Id; }
            set
            {
                // Like every scalar setter below, this one assigns only when the value differs and
                // has no other effect, so setting an equal value changes nothing.
                if (_Id != value)
                {
                    _Id = value;
                }
            }
        }
        DateTime _CreationDate;
        /// <summary>
        /// CreationDate and DisplayName form the natural key that IsEntityTheSame compares and that
        /// ToString tags as "(natural id)".
        /// </summary>
        [Editable(false)]
        [Required]
        [DataMember(IsRequired = true)]
        [Key]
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
        string _DisplayName;
        [Editable(false)]
        [Required]
        [StringLength(40)]
        [DataMember(IsRequired = true)]
        [Key]
        public string DisplayName
        {
            get { return _DisplayName; }
            set
            {
                if (_DisplayName != value)
                {
                    _DisplayName = value;
                }
            }
        }
        int _DownVotes;
        [Editable(false)]
        [Required]
        [DataMember(IsRequired = true)]
        public int DownVotes
        {
            get { return _DownVotes; }
            set
            {
                if (_DownVotes != value)
                {
                    _DownVotes = value;
                }
            }
        }
        int _UpVotes;
        [Editable(false)]
        [Required]
        [DataMember(IsRequired = true)]
        public int UpVotes
        {
            get { return _UpVotes; }
            set
            {
                if (_UpVotes != value)
                {
                    _UpVotes = value;
                }
            }
        }
        string _AboutMe;
        [Editable(false)]
        [DataMember(IsRequired = false)]
        public string AboutMe
        {
            get { return _AboutMe; }
            set
            {
                if (_AboutMe != value)
                {
                    _AboutMe = value;
                }
            }
        }
        bool _isAboutMeLoaded;
        /// <summary>
        /// Tells whether AboutMe holds loaded text. MergeChanges always copies it, while
        /// ShallowCopy copies it, together with AboutMe, only when allData is true.
        /// </summary>
        [DataMember]
        public bool IsAboutMeLoaded
        {
            get { return _isAboutMeLoaded; }
            set { _isAboutMeLoaded = value; }
        }
        int? _Age;
        [Editable(false)]
        [DataMember(IsRequired = false)]
        public int? Age
        {
            get { return _Age; }
            set
            {
                if (_Age != value)
                {
                    _Age = value;
                }
            }
        }
        DateTime? _LastAccessDate;
        [Editable(false)]
        [DataMember(IsRequired = false)]
        public DateTime? LastAccessDate
        {
            get { return _LastAccessDate; }
            set
            {
                if (_LastAccessDate != value)
                {
                    _LastAccessDate = value;
                }
            }
        }
        string _Location;
        [Editable(false)]
        [StringLength(100)]
        [DataMember(IsRequired = false)]
        public string Location
        {
            get { return _Location; }
            set
            {
                if (_Location != value)
                {
                    _Location = value;
                }
            }
        }
        int? _Reputation;
        [Editable(false)]
        [DataMember(IsRequired = false)]
        public int? Reputation
        {
            get { return _Reputation; }
            set
            {
                if (_Reputation != value)
                {
                    _Reputation = value;
                }
            }
        }
        int? _Views;
        [Editable(false)]
        [DataMember(IsRequired = false)]
        public int? Views
        {
            get { return _Views; }
            set
            {
                if (_Views != value)
                {
                    _Views = value;
                }
            }
        }
        string _WebsiteUrl;
        [Editable(false)]
        [StringLength(200)]
        [DataMember(IsRequired = false)]
        public string WebsiteUrl
        {
            get { return _WebsiteUrl; }
            set
            {
                if (_WebsiteUrl != value)
                {
                    _WebsiteUrl = value;
                }
            }
        }
        BadgeSet _Badges;
        [DataMember]
        public BadgeSet Badges
        {
            get
            {
                // Each related set is created empty on first read, so these getters never return
                // null, even after a setter has stored null.
                if (_Badges == null) _Badges = new BadgeSet();
                return _Badges;
            }
            set
            {
                _Badges = value;
            }
        }

        /// <summary>
        /// The Enum properties are not DataMembers and are never serialized; the Changed arrays
        /// are.
        /// </summary>
        public IEnumerable<Badge> BadgeEnum { get; set; }
        [DataMember]
        public Badge[] ChangedBadges { get; set; }

        CommentSet _Comments;
        [DataMember]
        public CommentSet Comments
        {
            get
            {
                if (_Comments == null) _Comments = new CommentSet();
                return _Comments;
            }
            set
            {
                _Comments = value;
            }
        }

        public IEnumerable<Comment> CommentEnum { get; set; }
        [DataMember]
        public Comment[] ChangedComments { get; set; }

        PostHistorySet _PostHistorys;
        [DataMember]
        public PostHistorySet PostHistorys
        {
            get
            {
                if (_PostHistorys == null) _PostHistorys = new PostHistorySet();
                return _PostHistorys;
            }
            set
            {
                _PostHistorys = value;
            }
        }

        public IEnumerable<PostHistory> PostHistoryEnum { get; set; }
        [DataMember]
        public PostHistory[] ChangedPostHistorys { get; set; }

        PostSet _Post_OwnerUserIds;
        [DataMember]
        public PostSet Post_OwnerUserIds
        {
            get
            {
                if (_Post_OwnerUserIds == null) _Post_OwnerUserIds = new PostSet();
                return _Post_OwnerUserIds;
            }
            set
            {
                _Post_OwnerUserIds = value;
            }
        }

        public IEnumerable<Post> Post_OwnerUserIdEnum { get; set; }
        [DataMember]
        public Post[] ChangedPost_OwnerUserIds { get; set; }

        PostSet _Post_LastEditorUserIds;
        [DataMember]
        public PostSet Post_LastEditorUserIds
        {
            get
            {
                if (_Post_LastEditorUserIds == null) _Post_LastEditorUserIds = new PostSet();
                return _Post_LastEditorUserIds;
            }
            set
            {
                _Post_LastEditorUserIds = value;
            }
        }

        public IEnumerable<Post> Post_LastEditorUserIdEnum { get; set; }
        [DataMember]
        public Post[] ChangedPost_LastEditorUserIds { get; set; }

        VoteSet _Votes;
        [DataMember]
        public VoteSet Votes
        {
            get
            {
                if (_Votes == null) _Votes = new VoteSet();
                return _Votes;
            }
            set
            {
                _Votes = value;
            }
        }

        public IEnumerable<Vote> VoteEnum { get; set; }
        [DataMember]
        public Vote[] ChangedVotes { get; set; }

        #endregion public Properties

        #region public Methods
        public bool IsEntityIdentical(User other)
        {
            if (other == null) return false;
            // Compares only Id, so two users with equal Ids count as identical whatever their
            // other fields hold.
            if (Id != other.Id) return false;
            return true;
        }

        public bool IsEntityTheSame(User other)
        {
            if (other == null) return false;
            // Compares only the natural key and ignores Id and every other column, so a copy with
            // a different Id still matches.
            if (CreationDate != other.CreationDate) return false;
            if (DisplayName != other.DisplayName) return false;

            return true;
        }
        public static void MergeChanges(User from, User to)
        {
            // A persisted target is left entirely unchanged.
            if (to.IsPersisted) return; //once persisted entities are not partially merged

            // Copies the scalar columns and IsPersisted only. The target keeps its related sets,
            // Changed arrays, DistinctString, IsEntityChanged and UpdateIndex.
            to.IsPersisted = from.IsPersisted;
            to.Id = from.Id;
            to.CreationDate = from.CreationDate;
            to.DisplayName = from.DisplayName;
            to.DownVotes = from.DownVotes;
            to.UpVotes = from.UpVotes;
            to.AboutMe = from.AboutMe;
            to.IsAboutMeLoaded = from.IsAboutMeLoaded;
            to.Age = from.Age;
            to.LastAccessDate = from.LastAccessDate;
            to.Location = from.Location;
            to.Reputation = from.Reputation;
            to.Views = from.Views;
            to.WebsiteUrl = from.WebsiteUrl;
        }

        public void UpdateChanges(User newdata)
        {
            // No property is compared, so the count stays 0 and each call sets IsEntityChanged to
            // false whatever newdata holds.
            int NumOfUpdatedProperties = 0;

            IsEntityChanged = (NumOfUpdatedProperties > 0);
        }

        public void NormalizeValues()
        {

            StartAutoUpdating = false;

            // Ensures a non-null DisplayName so that GetDistinctString can call Trim.
            if (DisplayName == null) DisplayName = "";

            StartAutoUpdating = true;
        }

        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            // Copies through the interface never include AboutMe, because allData is passed as
            // false.
            return this.ShallowCopy(false, preserveState);
        }
        
        public User ShallowCopy(bool allData = false, bool preserveState = false)
        {
            var newUser = new User();
            newUser.StartAutoUpdating = false;
            newUser.Id = Id;
            newUser.CreationDate = CreationDate;
            newUser.DisplayName = DisplayName;
            newUser.DownVotes = DownVotes;
            newUser.UpVotes = UpVotes;
            newUser.Age = Age;
            newUser.LastAccessDate = LastAccessDate;
            newUser.Location = Location;
            newUser.Reputation = Reputation;
            newUser.Views = Views;
            newUser.WebsiteUrl = WebsiteUrl;
            if (allData)
            {
                newUser.AboutMe = AboutMe;
                newUser.IsAboutMeLoaded = IsAboutMeLoaded;
            }
            // Recomputes DistinctString from DisplayName instead of copying a value that was
            // stored through the setter.
            newUser.DistinctString = this.GetDistinctString(true);
            newUser.IsPersisted = IsPersisted;

            // Without preserveState the copy reports IsEntityChanged as false, which overrides the
            // field's initial true.
            if (preserveState) { newUser.IsEntityChanged = IsEntityChanged; } else { newUser.IsEntityChanged = false; }

            newUser.StartAutoUpdating = true;
            return newUser;
        }

        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();

            // Null numbers, dates and strings print as null, and strings are wrapped in single
            // quotes, so a null Location shows as 'null'. AboutMe is not printed.
            ret.Append("\r\n----===== [[User]] =====----\r\n  Id = " + Id);
            ret.Append("\r\n  CreationDate = " + CreationDate);
            ret.Append(" (natural id)");
            ret.Append("\r\n  DisplayName = '" + DisplayName + "'");
            ret.Append(" (natural id)");
            ret.Append("\r\n  DownVotes = " + DownVotes +
                "\r\n  UpVotes = " + UpVotes +
                "\r\n  Age = " + (Age == null ? "null" : Age.Value.ToString()) +
                "\r\n  LastAccessDate = " + (LastAccessDate == null ? "null" : LastAccessDate.Value.ToString()) +
                "\r\n  Location = '" + (Location == null ? "null" : Location) + "'" +
                "\r\n  Reputation = " + (Reputation == null ? "null" : Reputation.Value.ToString()) +
                "\r\n  Views = " + (Views == null ? "null" : Views.Value.ToString()) +
                "\r\n  WebsiteUrl = '" + (WebsiteUrl == null ? "null" : WebsiteUrl) + "'");
            ret.Append("\r\n");
            return ret.ToString();
        }


        #endregion public Methods
    }
}
