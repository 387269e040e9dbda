/*
 * Defines the data contracts for Badge and Comment records. Constraint objects pick out a joint
 * set by its foreign-key wrappers and build cache keys from them. Set descriptors hold paging
 * settings and page lists, and page blocks and pages bound a range by its first and last item.
 * Badge carries its own copy, merge and comparison logic, plus an update-result wrapper. Badge
 * serialization puts the JSON of a shallow copy under the "data" entry in GetObjectData. The
 * SerializationInfo constructor reads that entry back and merges it into a fresh instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace GarreLix.RDB.Data.StackExchange
{
    /*******************************************************************************/

    #region Badge Entity 的 Joint Set Contracts

    [Serializable()]
    [DataContract]
    public class BadgeSetConstraints
    {
        #region Additional Members

        /// <summary>
        /// Computed on the first read of CacheKey and never reset, so changing UserIdWrap after
        /// that read leaves the old key in place.
        /// </summary>
        private string _cacheKey;

        public string CacheKey
        {
            get
            {
                if (_cacheKey == null)
                {
                    // Example: a wrap whose CacheKey is "42" gives "42_", and a null wrap gives
                    // "_".
                    _cacheKey = (UserIdWrap != null ? UserIdWrap.CacheKey : "") + "_";
                }
                return _cacheKey;
            }
        }

        #endregion

        #region Serializable Members

        /// <summary>
        /// The user foreign-key wrapper, which both CacheKey and IsTheSameAs read.
        /// </summary>
        [DataMember]
        public ForeignKeyData<int> UserIdWrap { get; set; }

        [DataMember]
        public int ItemCount { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Compares only the user key values with ==, and ItemCount plays no part. Both this and
        /// the argument must have a non-null UserIdWrap.
        /// </summary>
        public bool IsTheSameAs(BadgeSetConstraints constraints)
        {
            return UserIdWrap.KeyValue == constraints.UserIdWrap.KeyValue;
        }

        #endregion
    }

    /// <summary>
    /// Bundles an array of constraint sets with a total count and a next-page id so they travel
    /// together in one contract.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class BadgeSetConstraintsColl
    {
        #region Serializable Members

        [DataMember]
        public long AllCounts { get; set; }

        [DataMember]
        public string NextPageId { get; set; }

        [DataMember]
        public BadgeSetConstraints[] AvailableOnes { get; set; }

        #endregion
    }

    #endregion

    /*******************************************************************************/

    #region Badge Entity 的 Sets Info Contracts

    [Serializable()]
    [DataContract]
    public class BadgeSet
    {
        #region Volatile Members

        /// <summary>
        /// A new instance has the set missing, a count of 0 and an empty page list from the
        /// constructor, while _pagesWindow stays null until assigned.
        /// </summary>
        private bool _doesSetExist = false;
        private bool _syncTimeStampFieldExist = false;
        private long _entityCount = 0;
        private List<BadgePage> _pages;
        private List<BadgePage> _pagesWindow;

        #endregion

        #region Serializable Members

        /// <summary>
        /// DataContract deserialization creates objects without running field initializers or
        /// constructors, so the defaults of 15 and 10 only apply to instances made with new.
        /// </summary>
        private int _pageSize = 15;
        [DataMember]
        public int PageSize_ { get { return _pageSize; } set { _pageSize = value; } }

        private int _pageBlockSize = 10;
        [DataMember]
        public int PageBlockSize { get { return _pageBlockSize; } set { _pageBlockSize = value; } }

        /// <summary>
        /// NameSpace has no DataMember, so it is not serialized and only holds the "dbo" set by the
        /// constructor on locally created instances.
        /// </summary>
        public string NameSpace { get; set; }

        // We use the property "SetKindName" as the Name of BadgeSet Type in Json format.
        [DataMember]
        public string SetKindName { get; set; }

        [DataMember]
        public string Name { get; set; }

        // For query return use only, read only surface
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public bool DoesSetExist { get { return _doesSetExist; } set { _doesSetExist = value; } }

        [DataMember]
        public bool HasSyncTimeStampField { get { return _syncTimeStampFieldExist; } set { _syncTimeStampFieldExist = value; } }

        [DataMember]
        public long EntityCount { get { return _entityCount; } set { _entityCount = value; } }

        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<BadgePage> Pages { get { return _pages; } set { _pages = value; } }

        [DataMember]
        public List<BadgePage> PagesWindow { get { return _pagesWindow; } set { _pagesWindow = value; } }

        #endregion

        #region Additional Members

        /// <summary>
        /// The key joins page size, block size and filter, so defaults with no filter give
        /// "15.10.". Sorters and Name are not part of the key, so sets differing only in those
        /// share it.
        /// </summary>
        public string CacheKey
        {
            get { return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Defaults for the badges table. Deserialized instances skip this and keep whatever the
        /// payload holds.
        /// </summary>
        public BadgeSet()
        {
            NameSpace = "dbo";
            Name = "Badges Table";
            EntityName = "Badge";

            _pages = new List<BadgePage>();
        }

        #endregion
    }

    /// <summary>
    /// Describes one block of pages: BlockCount numbers the block, Pages holds its pages, and
    /// IsLastBlock marks the end of the set.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class BadgePageBlock
    {
        #region Volatile Members

        private long _totalEntities;
        private long _totalPages;
        private int _blockCount;

        #endregion

        #region Serializable Members

        // entity count of the set
        [DataMember]
        public long TotalEntities { get { return _totalEntities; } set { _totalEntities = value; } }

        // page count of the block
        [DataMember]
        public long TotalPages { get { return _totalPages; } set { _totalPages = value; } }

        // the index of block
        [DataMember]
        public int BlockCount { get { return _blockCount; } set { _blockCount = value; } }

        [DataMember]
        public bool IsLastBlock { get; set; }

        [DataMember]
        public BadgePage[] Pages { get; set; }

        #endregion
    }

    /// <summary>
    /// One page of badges, located by its index inside a block and bounded by FirstItem and
    /// LastItem.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class BadgePage
    {
        #region Volatile Members

        private int _index;

        #endregion

        #region Serializable Members

        // zero-based index of pages in a block
        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }

        // one-based number of page
        [DataMember]
        public string PageNumber
        {
            // Derived from the index, so index 0 gives "1". The empty setter discards any incoming
            // value, so the property exists for output only.
            get { return (_index + 1).ToString(); }
            set { }
        }

        [DataMember]
        public Badge FirstItem { get; set; }

        [DataMember]
        public Badge LastItem { get; set; }

        [DataMember]
        public bool IsLastPage { get; set; }

        #endregion

        #region Server-side Cache

        /// <summary>
        /// Has no DataMember, so the cached items never leave the process in the serialized form.
        /// </summary>
        public List<Badge> Items { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The index is taken only here or through Index_.
        /// </summary>
        public BadgePage(int idx)
        {
            _index = idx;
        }

        #endregion
    }

    #endregion

    /*******************************************************************************/

    #region Badge Entity

    [Serializable()]
    [DataContract]
    public class Badge : IDbEntity
    {
        #region More Config Operations

        /// <summary>
        /// A public field without DataMember, so it is not part of the serialized contract.
        /// </summary>
        public bool IsOperationHandled;

        #endregion

        #region Volatile Members

        #region IDbEntity Implementation

        /// <summary>
        /// A new Badge starts unpersisted, marked as changed, with no update index (-1) and no
        /// cached distinct string.
        /// </summary>
        private bool _isPersisted = false;
        private bool _startAutoUpdating = false;
        private int _updateIndex = -1;
        private bool _isEntityChanged = true;
        private string _distinctString = null;
        private bool _isDeleted = false;

        /// <summary>
        /// Uses the Id as text, so every badge whose Id is still 0 shares the key "0".
        /// </summary>
        public string CacheKey { get { return Id.ToString(); } }

        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { _isPersisted = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [start auto updating].
        /// In the sync precess, this flag will be set to false, because it will
        /// raise other on property_changed events to negitively interfere sync
        /// actions in provider.
        /// </summary>
        /// <value><c>true</c> if [start auto updating]; otherwise, <c>false</c>.</value>
        public bool StartAutoUpdating
        {
            get { return _startAutoUpdating; }
            set { _startAutoUpdating = value; }
        }

        [DataMember]
        public int UpdateIndex
        {
            get { return _updateIndex; }
            set { _updateIndex = value; }
        }

        /// <summary>
        /// Lists UserId, Date and Name one per line. Trim drops the trailing line break, for
        /// example "UserId = 7\r\nDate = ...\r\nName = Teacher".
        /// </summary>
        public string SignatureString
        {
            get
            {
                string sigStr = "";
                sigStr = sigStr + "UserId = " + UserId + "\r\n";
                sigStr = sigStr + "Date = " + Date + "\r\n";
                sigStr = sigStr + "Name = " + Name + "\r\n";

                return sigStr.Trim();
            }
        }
        
        /// <summary>
        /// Computed from Name on the first read and cached, so a later change to Name is not
        /// reflected. Setting null forces a recompute on the next read.
        /// </summary>
        [DataMember]
        public string DistinctString
        {
            get
            {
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
        /// The result is just the trimmed Name, and the flag does not change it. Name must be
        /// non-null here, which NormalizeValues ensures.
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo)
        {
            string distinctString = string.Format("{0}", Name.Trim());
            return distinctString;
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
            set { _isDeleted = value; }
        }

        #endregion

        #region Self Fields

        private int _Id = default(int);
        private int _UserId = default(int);
        private System.DateTime _Date = default(System.DateTime);
        private string _Name = default(string);
        private User _UserRef = default(User);
        /// <summary>
        /// DelLoadUserRef serves the explicit LoadUserRef call, and AutoLoadUserRef serves lazy
        /// loading in the UserRef getter. Neither is serialized or copied.
        /// </summary>
        public System.Func<User> DelLoadUserRef = default(System.Func<User>);
        public System.Func<User> AutoLoadUserRef = default(System.Func<User>);

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Used by ShallowCopy and by object creation wherever a blank entity is needed.
        /// </summary>
        public Badge()
        {
        }

        /// <summary>
        /// Deserialization Constructor
        /// </summary>
        public Badge(System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context)
        {
            // Reverses GetObjectData: it takes the byte array stored under "data", parses it as
            // JSON into a temporary Badge, and copies that into this instance.
            DataContractJsonSerializer dcjs = new DataContractJsonSerializer(typeof(Badge));
            MemoryStream ms = new MemoryStream();
            byte[] dataBytes = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(dataBytes, 0, dataBytes.Length);
            ms.Position = 0;
            Badge obj = dcjs.ReadObject(ms) as Badge;

            // IsPersisted is forced false first because MergeChanges returns without copying when
            // the target is persisted. The merge then takes IsPersisted from the parsed object.
            this.IsPersisted = false;
            // Auto-updating is switched off for the merge and back on afterwards; the setters in
            // this class do not consult the flag themselves.
            this.StartAutoUpdating = false;
            MergeChanges(obj, this);
            this.StartAutoUpdating = true;
        }

        /// <summary>
        /// GetObjectData is used to populate a SerializationInfo
        /// with data needed to serialize the target object.
        /// </summary>
        public void GetObjectData(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            // serialize a shallow copy of the entity as json
            DataContractJsonSerializer dcjs = new DataContractJsonSerializer(typeof(Badge));
            // The copy is made with preserveState false, so the payload always has IsEntityChanged
            // false. UserRef is not copied, so it is absent from the payload.
            MemoryStream ms = new MemoryStream();
            dcjs.WriteObject(ms, this.ShallowCopy(allData: false, preserveState: false));

            // The entry name must match the "data" key read by the deserialization constructor.
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }

        #endregion

        #region Entity Propertied

        [DataMember(IsRequired = false)]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        [System.ComponentModel.DataAnnotations.Key]
        public int Id
        {
            get { return _Id; }
            set
            {
                // Assigns only when the value differs; nothing else happens on change, so the
                // effect equals a plain assignment.
                if (_Id != value)
                {
                    _Id = value;
                }
            }
        }

        /// <summary>
        /// UserId, Date and Name are the natural key marked in ToString, and IsEntityTheSame
        /// compares exactly these three.
        /// </summary>
        [DataMember(IsRequired = true)]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        [System.ComponentModel.DataAnnotations.Required()]
        [System.ComponentModel.DataAnnotations.Key()]
        public int UserId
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

        [DataMember(IsRequired = true)]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        [System.ComponentModel.DataAnnotations.Required()]
        [System.ComponentModel.DataAnnotations.Key()]
        public System.DateTime Date
        {
            get { return _Date; }
            set
            {
                if (_Date != value)
                {
                    _Date = value;
                }
            }
        }

        /// <summary>
        /// The 50-character limit is only an annotation for validators; the setter accepts any
        /// length.
        /// </summary>
        [DataMember(IsRequired = true)]
        [System.ComponentModel.DataAnnotations.Editable(false)]
        [System.ComponentModel.DataAnnotations.StringLength(50)]
        [System.ComponentModel.DataAnnotations.Required()]
        [System.ComponentModel.DataAnnotations.Key()]
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                }
            }
        }

        /// <summary>
        /// With no cached user and AutoLoadUserRef set, the first read calls the loader and caches
        /// its result. A null result means the loader runs again on the next read. Because this is
        /// a DataMember, serializing a Badge reads the getter and can trigger that load.
        /// </summary>
        [DataMember]
        public User UserRef
        {
            get
            {
                if ((_UserRef == null) && (this.AutoLoadUserRef != null))
                {
                    _UserRef = this.AutoLoadUserRef();
                }
                return _UserRef;
            }
            set
            {
                _UserRef = value;
            }
        }

        /// <summary>
        /// Loads through DelLoadUserRef only when no user is cached, and does nothing when the
        /// delegate is missing.
        /// </summary>
        public void LoadUserRef()
        {
            if (_UserRef != null) return;
            if (DelLoadUserRef != null)
            {
                _UserRef = DelLoadUserRef();
            }
        }

        #endregion

        #region IDbEntity Implementation

        /// <summary>
        /// Identity rests on Id alone, while IsEntityTheSame compares content.
        /// </summary>
        public bool IsEntityIdentical(Badge other)
        {
            if (other == null) { return false; }

            if (Id != other.Id) return false;

            return true;
        }

        /// <summary>
        /// Compares the natural-key fields and ignores Id, so an unsaved copy and its stored row
        /// can match.
        /// </summary>
        public bool IsEntityTheSame(Badge other)
        {
            if (other == null) { return false; }

            return UserId == other.UserId
&& Date == other.Date
&& Name == other.Name;

        }

        /// <summary>
        /// Copies nothing when the target is already persisted. Otherwise it copies the persisted
        /// flag and the four columns, but not UserRef, the loaders, DistinctString or
        /// IsEntityChanged.
        /// </summary>
        public static void MergeChanges(Badge from, Badge to)
        {
            if (to.IsPersisted == true) return;

            to.IsPersisted = from.IsPersisted;
            to.Id = from.Id;
            to.UserId = from.UserId;
            to.Date = from.Date;
            to.Name = from.Name;
        }

        public void UpdateChanges(Badge newdata)
        {
            int cnt = 0;
            // cnt stays 0, so IsEntityChanged ends up false.
            this.IsEntityChanged = (cnt > 0);
        }

        /// <summary>
        /// Turns a null Name into "" so that GetDistinctString and Trim-based code can use it.
        /// </summary>
        public void NormalizeValues()
        {
            StartAutoUpdating = false;

            if (Name == null) { Name = ""; }

            StartAutoUpdating = true;
        }

        /// <summary>
        /// The interface version forwards with allData false and the caller's preserveState.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return ShallowCopy(false, preserveState);
        }

        /// <summary>
        /// Copies the four columns and IsPersisted, but not UserRef or the loader delegates.
        /// IsEntityChanged is carried over only when preserveState is true and is false otherwise.
        /// </summary>
        public Badge ShallowCopy(bool allData = false, bool preserveState = false)
        {
            var newObj = new Badge();

            newObj.StartAutoUpdating = false;

            newObj.Id = this.Id;
            newObj.UserId = this.UserId;
            newObj.Date = this.Date;
            newObj.Name = this.Name;

            // Recomputed from the current Name rather than copying the source's cached value,
            // which may be out of date.
            newObj.DistinctString = GetDistinctString(true);

            newObj.IsPersisted = this.IsPersisted;
            if (preserveState)
            {
                newObj.IsEntityChanged = this.IsEntityChanged;
            }
            else
            {
                newObj.IsEntityChanged = false;
            }

            newObj.StartAutoUpdating = true;

            return newObj;
        }

        /// <summary>
        /// Produces a multi-line dump in which the three natural-key fields are tagged "(natural
        /// id)".
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("\r\n----===== [[Badge]] =====----" +
                "\r\n  Id = " + Id +
                "\r\n  UserId = " + UserId
                );
            sb.Append(" (natural id)");
            sb.Append($"\r\n  Date = {Date}");
            sb.Append(" (natural id)");
            sb.Append("\r\n  Name = '" + Name + "'");
            sb.Append(" (natural id)");
            sb.Append("\r\n");

            return sb.ToString();
        }
        #endregion
    }

    #region Relative Message Classes

    /// <summary>
    /// Reports an update on a Badge: two status codes, the resulting item and, when present, the
    /// conflicting item.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class BadgeUpdateResult : IUpdateResult
    {
        #region Basic Members

        private int _opStatus;
        [DataMember]
        public int OpStatus { get { return _opStatus; } set { _opStatus = value; } }

        private int _relatedOpStatus;
        [DataMember]
        public int RelatedOpStatus { get { return _relatedOpStatus; } set { _relatedOpStatus = value; } }

        #endregion
        #region Instance Member

        [DataMember]
        public Badge UpdatedItem { get; set; }

        [DataMember]
        public Badge ConflictItem { get; set; }

        public string EntityInfo
        {
            get
            {
                // EntityInfo falls back to "NULL" when no updated item is set.
                if (UpdatedItem != null)
                    return UpdatedItem.ToString();
                else
                    return "NULL";
            }
        }

        #endregion
    }
    #endregion

    #endregion

    /*******************************************************************************/
    #region Comment Entity 的 Joint Set Contracts

    [Serializable()]
    [DataContract]
    public class CommentSetConstraints
    {
        #region Additional Members

        /// <summary>
        /// Cached on the first read, like the badge constraint key, and never refreshed afterwards.
        /// </summary>
        private string _cacheKey;

        public string CacheKey
        {
            get
            {
                if (_cacheKey == null)
                {
                    // Example: a post wrap keyed "10" with a null user wrap gives "10__", and two
                    // null wraps give "__".
                    _cacheKey = ((PostIdWrap != null ? PostIdWrap.CacheKey : "") + "_") +
                        ((UserIdWrap != null ? UserIdWrap.CacheKey : "") + "_");
                }
                return _cacheKey;
            }
        }

        #endregion

        #region Serializable Members

        [DataMember]
        public ForeignKeyData<int> PostIdWrap { get; set; }

        /// <summary>
        /// The user key is nullable, so a comment constraint can carry a wrap whose value is null;
        /// the post key is not nullable.
        /// </summary>
        [DataMember]
        public ForeignKeyData<int?> UserIdWrap { get; set; }

        [DataMember]
        public int ItemCount { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Both wraps on both objects must be non-null, and the set matches only when the post and
        /// user values are both equal. ItemCount is ignored.
        /// </summary>
        public bool IsTheSameAs(CommentSetConstraints constraints)
        {
            return PostIdWrap.KeyValue == constraints.PostIdWrap.KeyValue &&
                UserIdWrap.KeyValue == constraints.UserIdWrap.KeyValue;
        }

        #endregion
    }

    /// <summary>
    /// Comment counterpart of BadgeSetConstraintsColl, with the same three members.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class CommentSetConstraintsColl
    {
        #region Serializable Members

        [DataMember]
        public long AllCounts { get; set; }

        [DataMember]
        public string NextPageId { get; set; }

        [DataMember]
        public CommentSetConstraints[] AvailableOnes { get; set; }

        #endregion
    }

    #endregion

    /*******************************************************************************/

    #region Comment Entity 的 Sets Info Contracts

    [Serializable()]
    [DataContract]
    public class CommentSet
    {
        #region Volatile Members

        /// <summary>
        /// A new instance starts with the set missing, a count of 0, and an empty page list from
        /// the constructor; _pagesWindow stays null.
        /// </summary>
        private bool _doesSetExist = false;
        private bool _syncTimeStampFieldExist = false;
        private long _entityCount = 0;
        private List<CommentPage> _pages;
        private List<CommentPage> _pagesWindow;

        #endregion

        #region Serializable Members

        /// <summary>
        /// As with BadgeSet, these defaults only hold for instances created with new, not for
        /// deserialized ones.
        /// </summary>
        private int _pageSize = 15;
        [DataMember]
        public int PageSize_ { get { return _pageSize; } set { _pageSize = value; } }

        private int _pageBlockSize = 10;
        [DataMember]
        public int PageBlockSize { get { return _pageBlockSize; } set { _pageBlockSize = value; } }

        public string NameSpace { get; set; }

        // We use the property "SetKindName" as the Name of CommentSet Type in Json format.
        [DataMember]
        public string SetKindName { get; set; }

        [DataMember]
        public string Name { get; set; }

        // For query return use only, read only surface
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public bool DoesSetExist { get { return _doesSetExist; } set { _doesSetExist = value; } }

        [DataMember]
        public bool HasSyncTimeStampField { get { return _syncTimeStampFieldExist; } set { _syncTimeStampFieldExist = value; } }

        [DataMember]
        public long EntityCount { get { return _entityCount; } set { _entityCount = value; } }

        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<CommentPage> Pages { get { return _pages; } set { _pages = value; } }

        [DataMember]
        public List<CommentPage> PagesWindow { get { return _pagesWindow; } set { _pagesWindow = value; } }

        #endregion

        #region Additional Members

        /// <summary>
        /// Example: page size 20, block size 5 and filter "Score&gt;0" give "20.5.Score&gt;0".
        /// </summary>
        public string CacheKey
        {
            get { return PageSize_ + "." + PageBlockSize + "." + (SetFilter == null ? "" : SetFilter); }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Defaults for the comments table; deserialized instances bypass this.
        /// </summary>
        public CommentSet()
        {
            NameSpace = "dbo";
            Name = "Comments Table";
            EntityName = "Comment";

            _pages = new List<CommentPage>();
        }

        #endregion
    }

    /// <summary>
    /// Block of comment pages, with the same fields and meaning as BadgePageBlock.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class CommentPageBlock
    {
        #region Volatile Members

        private long _totalEntities;
        private long _totalPages;
        private int _blockCount;

        #endregion

        #region Serializable Members

        // entity count of the set
        [DataMember]
        public long TotalEntities { get { return _totalEntities; } set { _totalEntities = value; } }

        // page count of the block
        [DataMember]
        public long TotalPages { get { return _totalPages; } set { _totalPages = value; } }

        // the index of block
        [DataMember]
        public int BlockCount { get { return _blockCount; } set { _blockCount = value; } }

        [DataMember]
        public bool IsLastBlock { get; set; }

        [DataMember]
        public CommentPage[] Pages { get; set; }

        #endregion
    }

    /// <summary>
    /// One page of comments, bounded by FirstItem and LastItem; Items stays server-side.
    /// </summary>
    [Serializable()]
    [DataContract]
    public class CommentPage
    {
        #region Volatile Members

        private int _index;

        #endregion

        #region Serializable Members

        // zero-based index of pages in a block
        [DataMember]
        public int Index_
        {
            get { return _index; }
            set { _index = value; }
        }

        // one-based number of page
        [DataMember]
        public string PageNumber
        {
            // Index 4 gives "5". Incoming values are ignored by the empty setter.
            get { return (_index + 1).ToString(); }
            set { }
        }

        [DataMember]
        public Comment FirstItem { get; set; }

        [DataMember]
        public Comment LastItem { get; set; }

        [DataMember]
        public bool IsLastPage { get; set; }

        #endregion

        #region Server-side Cache

        /// <summary>
        /// Not a DataMember, so cached comments are not serialized.
        /// </summary>
        public List<Comment> Items { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The page's position comes from this argument or from Index_.
        /// </summary>
        public CommentPage(int idx)
        {
            _index = idx;
        }

        #endregion
    }

    #endregion

    /*******************************************************************************/
}
