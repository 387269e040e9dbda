#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange
{
    //
    // Model.cs
    //

    using System;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.IO;
    using System.Text;
    using System.ComponentModel.DataAnnotations;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.Collections;
    using System.Collections.Generic;

    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;
    using System.ServiceModel.Web;



    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostUpdateResult : IUpdateResult
    {
        int _opStatus;
        int _relatedOpStatus;

        #region direct data members

        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }

        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }

        /// <summary>
        /// Post Instance
        /// </summary>
        [DataMember]
        public Post UpdatedItem { get; set; }

        /// <summary>
        /// Post Instance
        /// </summary>
        [DataMember]
        public Post ConflictItem { get; set; }

        #endregion

        /// <summary>
        /// Gets the entity information.
        /// </summary>
        /// <value>The entity information.</value>
        public string EntityInfo => UpdatedItem != null ? UpdatedItem.ToString() : "NULL";

        /// <summary>
        /// The bits of OpStatus.
        /// </summary>
        public static class Status
        {
            public const int Inserted = 1;
        }
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTagSetConstraints
    {

        #region data members

        string _cacheKey;

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey
        {
            get
            {
                return _cacheKey == null
                    ? (_cacheKey = (PostIdWrap != null ? PostIdWrap.CacheKey : "") + "_" +
                                   (TagIdWrap != null ? TagIdWrap.CacheKey : "") + "_")
                    : _cacheKey;
            }
        }

        [DataMember]
        public ForeignKeyData<int> PostIdWrap { get; set; }

        [DataMember]
        public ForeignKeyData<int> TagIdWrap { get; set; }
        [DataMember]
        public int ItemCount { get; set; }

        #endregion

        #region constructor/destructors
        #endregion

        /// <summary>
        /// Determines whether the specified constraint is the same as the current constraint.
        /// </summary>
        public bool IsTheSameAs(PostTagSetConstraints constraints) => PostIdWrap.KeyValue == constraints.PostIdWrap.KeyValue &&
                                 TagIdWrap.KeyValue == constraints.TagIdWrap.KeyValue;
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTagSetConstraintsColl
    {
        /// <summary>
        /// Gets or sets all counts.
        /// </summary>
        /// <value>All counts.</value>
        [DataMember]
        public long AllCounts { get; set; }

        /// <summary>
        /// Gets or sets the next page id.
        /// </summary>
        /// <value>The next page id.</value>
        [DataMember]
        public string NextPageId { get; set; }

        /// <summary>
        /// Gets or sets the available ones.
        /// </summary>
        /// <value>The available ones.</value>
        [DataMember]
        public PostTagSetConstraints[] AvailableOnes { get; set; }
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class PostTagSet
    {
        #region data members

        int _pageSize = 15;
        int _pageBlockSize = 10;
        bool _doesSetExist;
        bool _syncTimeStampFieldExist;
        long _entityCount;
        List<PostTagPage> _pages;
        List<PostTagPage> _pagesWindow;

        [DataMember]
        public int PageSize_
        {
            get => _pageSize;
            set => this._pageSize = value;
        }

        /// <summary>
        /// Gets or sets the size of the page block.
        /// </summary>
        /// <value>The size of the page block.</value>
        [DataMember]
        public int PageBlockSize
        {
            get => _pageBlockSize;
            set => this._pageBlockSize = value;
        }

        /// <summary>
        /// Gets or sets the namespace of the set.
        /// </summary>
        /// <value>The namespace of the set.</value>
        public string NameSpace { get; set; }

        /// <summary>
        /// Gets or sets the name of the set kind.
        /// </summary>
        /// <value>The name of the set kind.</value>
        [DataMember]
        public string SetKindName { get; set; }

        /// <summary>
        /// Gets or sets the name of the set.
        /// </summary>
        /// <value>The name of the set.</value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        /// <value>The name of the entity.</value>
        [DataMember]
        public string EntityName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [does set exist].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [does set exist]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool DoesSetExist
        {
            get => _doesSetExist;
            set => this._doesSetExist = value;
        }

        [DataMember]
        public bool HasSyncTimeStampField
        {
            get => _syncTimeStampFieldExist;
            set => this._syncTimeStampFieldExist = value;
        }

        /// <summary>
        /// Gets or sets the entity count.
        /// </summary>
        /// <value>The entity count.</value>
        [DataMember]
        public long EntityCount
        {
            get => _entityCount;
            set => this._entityCount = value;
        }

        /// <summary>
        /// Gets or sets the set filter.
        /// </summary>
        /// <value>The set filter.</value>
        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<PostTagPage> Pages
        {
            get => _pages;
            set => this._pages = value;
        }

        [DataMember]
        public List<PostTagPage> PagesWindow
        {
            get => _pagesWindow;
            set => this._pagesWindow = value;
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey
            => $"{PageSize_}.{PageBlockSize}.{(SetFilter == null ? "" : SetFilter)}";

        #endregion

        #region constructor/destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PostTagSet"/> class.
        /// </summary>
        public PostTagSet()
        {
            this.NameSpace = "dbo";
            this.Name = "PostTags Table";
            this.EntityName = "PostTag";
            this._pages = new List<PostTagPage>();
        }

        #endregion
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class PostTagPageBlock
    {
        #region data members

        long _totalEntities;
        long _totalPages;
        int _blockCount;

        [DataMember]
        public long TotalEntities
        {
            get => _totalEntities;
            set => this._totalEntities = value;
        }

        [DataMember]
        public long TotalPages
        {
            get => _totalPages;
            set => this._totalPages = value;
        }

        [DataMember]
        public int BlockCount
        {
            get => _blockCount;
            set => this._blockCount = value;
        }

        [DataMember]
        public bool IsLastBlock { get; set; }

        [DataMember]
        public PostTagPage[] Pages { get; set; }

        #endregion

    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTagPage
    {

        #region data members

        int _index;

        [DataMember]
        public int Index_
        {
            get => _index;
            set => this._index = value;
        }

        [DataMember]
        public string PageNumber
        {
            get => (Index_ + 1).ToString();
            set { }
        }

        /// <summary>
        /// Gets or sets the first item.
        /// </summary>
        /// <value>The first item.</value>
        [DataMember]
        public PostTag FirstItem { get; set; }

        /// <summary>
        /// Gets or sets the last item.
        /// </summary>
        /// <value>The last item.</value>
        [DataMember]
        public PostTag LastItem { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is last page].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [is last page]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsLastPage { get; set; }

        public List<PostTag> Items { get; set; }
        #endregion

        #region constructor/destructors

        public PostTagPage(int idx) => this._index = idx;

        #endregion
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class PostTag : IDbEntity
    {
        #region FieldMembers
        public bool IsOperationHandled = false;
        private int _updateIndex = -1;
        private bool _isEntityChanged = true;

        #endregion

        #region manual members

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey => $"{PostId}:{TagId}";

        private bool _isPersisted;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is persisted.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is persisted; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsPersisted
        {
            get => _isPersisted;
            set => this._isPersisted = value;
        }

        private bool _startAutoUpdating;

        /// <summary>
        /// Gets or sets a value indicating whether auto updating is started.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if auto updating is started; otherwise, <c>false</c>.
        /// </value>
        public bool StartAutoUpdating
        {
            get => _startAutoUpdating;
            set => this._startAutoUpdating = value;
        }


        /// <summary>
        /// Gets or sets the update index.
        /// </summary>
        /// <value>The update index.</value>
        [DataMember]
        public int UpdateIndex
        {
            get => _updateIndex;
            set => this._updateIndex = value;
        }

        /// <summary>
        /// Gets the signature string.
        /// </summary>
        public string SignatureString
        {
            get
            {
                string _result = "";
                _result += $"PostId = {PostId}\r\n";
                _result += $"TagId = {TagId}\r\n";
                return _result.Trim();
            }
        }

        private string _distinctString;

        /// <summary>
        /// Gets the distinct string.
        /// </summary>
        [DataMember]
        public string DistinctString
        {
            get
            {
                if (this._distinctString == null)
                    this._distinctString = this.GetDistinctString(true);
                return this._distinctString;
            }
            set => this._distinctString = value;
        }

        private string GetDistinctString(bool ShowPathInfo)
        {
            LoadTagRef();
            LoadPostRef();

            return $"{(TagRef != null ? TagRef.DistinctString : "")} >> {(PostRef != null ? PostRef.DistinctString : "")}";
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is entity changed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is entity changed; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsEntityChanged
        {
            get => _isEntityChanged;
            set => this._isEntityChanged = value;
        }

        private bool _isDeleted;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is deleted.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is deleted; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsDeleted
        {
            get => _isDeleted;
            set => this._isDeleted = value;
        }

        #endregion

        #region Constructors

        public PostTag() { }

        #endregion

        #region Serializable

        public PostTag(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(PostTag));

            MemoryStream _stream1 = new MemoryStream();
            byte[] _data = (byte[])info.GetValue("data", typeof(byte[]));
            _stream1.Write(_data, 0, _data.Length);
            _stream1.Position = 0;

            PostTag _tmpEntity = _serializer.ReadObject(_stream1) as PostTag;

            this.IsPersisted = false;
            this.StartAutoUpdating = false;
            MergeChanges(_tmpEntity, this);
            this.StartAutoUpdating = true;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(PostTag));

            MemoryStream _stream1 = new MemoryStream();
            _serializer.WriteObject(_stream1, this.ShallowCopy());

            info.AddValue("data", _stream1.ToArray(), typeof(byte[]));
        }
        #endregion

        #region data members

        int _PostId;

        [DataMember(IsRequired = true)]
        [System.ComponentModel.DataAnnotations.Key]
        [Required]
        [Editable(false)]
        public int PostId
        {
            get => _PostId;
            set
            {
                if (this._PostId != value)
                {
                    this._PostId = value;
                }
            }
        }

        int _TagId;

        [System.ComponentModel.DataAnnotations.Key]
        [Editable(false)]
        [DataMember(IsRequired = true)]
        [Required]
        public int TagId
        {
            get => _TagId;
            set
            {
                if (this._TagId != value)
                {
                    this._TagId = value;
                }
            }
        }

        Post _PostRef;
        public Func<Post> DelLoadPostRef;
        public Func<Post> AutoLoadPostRef;

        [DataMember]
        public Post PostRef
        {
            get
            {
                if (_PostRef == null && AutoLoadPostRef != null)
                    _PostRef = AutoLoadPostRef();
                return _PostRef;
            }
            set => _PostRef = value;
        }
        public void LoadPostRef()
        {
            if (_PostRef != null)
                return;

            if (this.DelLoadPostRef != null)
                this._PostRef = this.DelLoadPostRef();
        }

        Tag _TagRef;
        public Func<Tag> DelLoadTagRef;
        public Func<Tag> AutoLoadTagRef;

        [DataMember]
        public Tag TagRef
        {
            get
            {
                if (_TagRef == null && AutoLoadTagRef != null)
                    _TagRef = AutoLoadTagRef();
                return _TagRef;
            }
            set => _TagRef = value;
        }
        public void LoadTagRef()
        {
            if (_TagRef != null)
                return;

            if (this.DelLoadTagRef != null)
                this._TagRef = this.DelLoadTagRef();
        }

        #endregion

        #region equality members

        public bool IsEntityIdentical(PostTag other)
        {
            if (other == null)
                return false;

            if (!(this.PostId == other.PostId))
                return false;
            if (!(this.TagId == other.TagId))
                return false;

            return true;
        }

        public bool IsEntityTheSame(PostTag other)
        {
            if (other == null)
                return false;

            return PostId == other.PostId && TagId == other.TagId;
        }

        public static void MergeChanges(PostTag from, PostTag to)
        {
            if (to.IsPersisted)
                return;

            to.IsPersisted = from.IsPersisted;
            to.PostId = from.PostId;
            to.TagId = from.TagId;
        }

        public void UpdateChanges(PostTag newdata)
        {
            int _changesCount = 0;

            this.IsEntityChanged = (_changesCount > 0);
        }

        #endregion

        #region NormalizeValues_and_ShallowCopy
        public void NormalizeValues()
        {
            this.StartAutoUpdating = false;
            this.StartAutoUpdating = true;
        }

        IDbEntity IDbEntity.ShallowCopy(bool preserveState) => this.ShallowCopy(false, preserveState);

        public PostTag ShallowCopy(bool allData = false, bool preserveState = false)
        {
            PostTag _destination = new PostTag();

            _destination.StartAutoUpdating = false;

            _destination.PostId = this.PostId;
            _destination.TagId = this.TagId;

            _destination.DistinctString = this.GetDistinctString(true);

            _destination.IsPersisted = this.IsPersisted;

            if (preserveState)
                _destination.IsEntityChanged = this.IsEntityChanged;
            else
                _destination.IsEntityChanged = false;

            _destination.StartAutoUpdating = true;
            return _destination;
        }
        #endregion

        public override string ToString()
        {
            StringBuilder _result = new StringBuilder();
            _result.Append("\r\n----===== [[PostTag]] =====----\r\n");

            _result.Append("  PostId = " + this.PostId);
            _result.Append(" (natural id)");

            _result.Append("\r\n" + "  TagId = " + this.TagId);
            _result.Append(" (natural id)");

            _result.Append("\r\n");
            return _result.ToString();
        }
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTagUpdateResult : IUpdateResult
    {
        int _opStatus;
        int _relatedOpStatus;

        #region direct data members

        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }

        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }

        /// <summary>
        /// PostTag Instance
        /// </summary>
        [DataMember]
        public PostTag UpdatedItem { get; set; }

        /// <summary>
        /// PostTag Instance
        /// </summary>
        [DataMember]
        public PostTag ConflictItem { get; set; }

        #endregion

        /// <summary>
        /// Gets the entity information.
        /// </summary>
        /// <value>The entity information.</value>
        public string EntityInfo => UpdatedItem != null ? UpdatedItem.ToString() : "NULL";
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class PostTypeSet
    {
        #region data members

        string[] _NameValues;
        [DataMember]
        public string[] NameValues
        {
            get
            {
                if (_NameValues == null)
                {
                    this._NameValues = new string[]
                    {
                    "Question",
                    "Answer",
                    "Wiki",
                    "TagWikiExcerpt",
                    "TagWiki",
                    "ModeratorNomination",
                    "WikiPlaceholder",
                    "PrivilegeWiki"
                    };
                }
                return _NameValues;
            }
            set { }
        }

        int _pageSize = 15;
        int _pageBlockSize = 10;
        bool _doesSetExist;
        bool _syncTimeStampFieldExist;
        long _entityCount;
        List<PostTypePage> _pages;
        List<PostTypePage> _pagesWindow;

        [DataMember]
        public int PageSize_
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Gets or sets the size of the page block.
        /// </summary>
        /// <value>The size of the page block.</value>
        [DataMember]
        public int PageBlockSize
        {
            get => _pageBlockSize;
            set => this._pageBlockSize = value;
        }

        /// <summary>
        /// Gets or sets the namespace of the set.
        /// </summary>
        /// <value>The namespace of the set.</value>
        public string NameSpace { get; set; }

        /// <summary>
        /// Gets or sets the name of the set kind.
        /// </summary>
        /// <value>The name of the set kind.</value>
        [DataMember]
        public string SetKindName { get; set; }

        /// <summary>
        /// Gets or sets the name of the set.
        /// </summary>
        /// <value>The name of the set.</value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        /// <value>The name of the entity.</value>
        [DataMember]
        public string EntityName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [does set exist].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [does set exist]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool DoesSetExist
        {
            get { return _doesSetExist; }
            set { _doesSetExist = value; }
        }

        [DataMember]
        public bool HasSyncTimeStampField
        {
            get { return _syncTimeStampFieldExist; }
            set { _syncTimeStampFieldExist = value; }
        }

        /// <summary>
        /// Gets or sets the entity count.
        /// </summary>
        /// <value>The entity count.</value>
        [DataMember]
        public long EntityCount
        {
            get { return _entityCount; }
            set { _entityCount = value; }
        }

        /// <summary>
        /// Gets or sets the set filter.
        /// </summary>
        /// <value>The set filter.</value>
        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<PostTypePage> Pages
        {
            get => _pages;
            set => this._pages = value;
        }

        [DataMember]
        public List<PostTypePage> PagesWindow
        {
            get => _pagesWindow;
            set => this._pagesWindow = value;
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey
            => $"{PageSize_}.{PageBlockSize}.{(SetFilter == null ? "" : SetFilter)}";

        #endregion

        #region constructor/destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PostTypeSet"/> class.
        /// </summary>
        public PostTypeSet()
        {
            this.NameSpace = "dbo";
            this.Name = "PostTypes Table";
            this.EntityName = "PostType";
            this._pages = new List<PostTypePage>();
        }

        #endregion
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTypePageBlock
    {
        #region data members

        long _totalEntities;
        long _totalPages;
        int _blockCount;

        [DataMember]
        public long TotalEntities
        {
            get => _totalEntities;
            set => this._totalEntities = value;
        }

        [DataMember]
        public long TotalPages
        {
            get => _totalPages;
            set => this._totalPages = value;
        }

        [DataMember]
        public int BlockCount
        {
            get => _blockCount;
            set => this._blockCount = value;
        }

        [DataMember]
        public bool IsLastBlock { get; set; }

        [DataMember]
        public PostTypePage[] Pages { get; set; }

        #endregion

    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTypePage
    {

        #region data members

        int _index;

        [DataMember]
        public int Index_
        {
            get => _index;
            set => this._index = value;
        }

        [DataMember]
        public string PageNumber
        {
            get => (Index_ + 1).ToString();
            set { }
        }

        /// <summary>
        /// Gets or sets the first item.
        /// </summary>
        /// <value>The first item.</value>
        [DataMember]
        public PostType FirstItem { get; set; }

        /// <summary>
        /// Gets or sets the last item.
        /// </summary>
        /// <value>The last item.</value>
        [DataMember]
        public PostType LastItem { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [is last page].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [is last page]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsLastPage { get; set; }


        public List<PostType> Items { get; set; }
        #endregion

        #region constructor/destructors

        public PostTypePage(int idx) => this._index = idx;

        #endregion
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class PostType : IDbEntity
    {
        #region FieldMembers
        public bool IsOperationHandled = false;
        private int _updateIndex = -1;
        private bool _isEntityChanged = true;

        #endregion

        #region manual members

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey => $"{Id}";

        private bool _isPersisted;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is persisted.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is persisted; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsPersisted
        {
            get => _isPersisted;
            set => this._isPersisted = value;
        }

        private bool _startAutoUpdating;

        /// <summary>
        /// Gets or sets a value indicating whether auto updating is started.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if auto updating is started; otherwise, <c>false</c>.
        /// </value>
        public bool StartAutoUpdating
        {
            get => _startAutoUpdating;
            set => this._startAutoUpdating = value;
        }


        /// <summary>
        /// Gets or sets the update index.
        /// </summary>
        /// <value>The update index.</value>
        [DataMember]
        public int UpdateIndex
        {
            get => _updateIndex;
            set => this._updateIndex = value;
        }

        /// <summary>
        /// Gets the signature string.
        /// </summary>
        public string SignatureString
        {
            get
            {
                string _result = "";
                _result += "Name = " + this.Name + "\r\n";
                return _result.Trim();
            }
        }

        private string _distinctString;

        /// <summary>
        /// Gets the distinct string.
        /// </summary>
        [DataMember]
        public string DistinctString
        {
            get
            {
                if (this._distinctString == null)
                    this._distinctString = this.GetDistinctString(true);
                return this._distinctString;
            }
            set => this._distinctString = value;
        }

        private string GetDistinctString(bool ShowPathInfo)
        {
            return $"{Name.Trim()}";
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is entity changed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is entity changed; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsEntityChanged
        {
            get => _isEntityChanged;
            set => this._isEntityChanged = value;
        }

        private bool _isDeleted;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is deleted.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is deleted; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool IsDeleted
        {
            get => _isDeleted;
            set => this._isDeleted = value;
        }

        #endregion

        #region Constructors

        public PostType() { }

        #endregion

        #region Serializable

        public PostType(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(PostType));

            MemoryStream _stream1 = new MemoryStream();
            byte[] _data = (byte[])info.GetValue("data", typeof(byte[]));
            _stream1.Write(_data, 0, _data.Length);
            _stream1.Position = 0;

            PostType _tmpEntity = _serializer.ReadObject(_stream1) as PostType;

            this.IsPersisted = false;
            this.StartAutoUpdating = false;
            MergeChanges(_tmpEntity, this);
            this.StartAutoUpdating = true;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(PostType));

            MemoryStream _stream1 = new MemoryStream();
            _serializer.WriteObject(_stream1, this.ShallowCopy());

            info.AddValue("data", _stream1.ToArray(), typeof(byte[]));
        }
        #endregion

        #region data members

        byte _Id;

        [System.ComponentModel.DataAnnotations.Key]
        [Editable(false)]
        [DataMember(IsRequired = true)]
        [Required]
        public byte Id
        {
            get => _Id;
            set
            {
                if (this._Id != value)
                {
                    this._Id = value;
                }
            }
        }

        string _Name;

        [System.ComponentModel.DataAnnotations.Key]
        [DataMember(IsRequired = true)]
        [Required]
        [Editable(false)]
        [StringLength(50)]
        public string Name
        {
            get => _Name;
            set
            {
                if (this._Name != value)
                {
                    this._Name = value;
                }
            }
        }

        PostSet _Posts;

        [DataMember]
        public PostSet Posts
        {
            get
            {
                if (_Posts == null) _Posts = new PostSet();
                return _Posts;
            }
            set => _Posts = value;
        }

        public IEnumerable<Post> PostEnum { get; set; }

        [DataMember]
        public Post[] ChangedPosts { get; set; }

        #endregion

        #region equality members

        public bool IsEntityIdentical(PostType other)
        {
            if (other == null)
                return false;

            if (!(this.Id == other.Id))
                return false;

            return true;
        }

        public bool IsEntityTheSame(PostType other)
        {
            if (other == null)
                return false;

            return Name == other.Name;
        }

        public static void MergeChanges(PostType from, PostType to)
        {
            if (to.IsPersisted)
                return;

            to.IsPersisted = from.IsPersisted;
            to.Id = from.Id;
            to.Name = from.Name;
        }

        public void UpdateChanges(PostType newdata)
        {
            int _changesCount = 0;

            this.IsEntityChanged = (_changesCount > 0);
        }

        #endregion

        #region NormalizeValues_and_ShallowCopy
        public void NormalizeValues()
        {
            this.StartAutoUpdating = false;
            if (Name == null)
                Name = "";
            this.StartAutoUpdating = true;
        }

        IDbEntity IDbEntity.ShallowCopy(bool preserveState) => this.ShallowCopy(false, preserveState);

        public PostType ShallowCopy(bool allData = false, bool preserveState = false)
        {
            PostType _destination = new PostType();

            _destination.StartAutoUpdating = false;

            _destination.Id = this.Id;
            _destination.Name = this.Name;

            _destination.DistinctString = this.GetDistinctString(true);

            _destination.IsPersisted = this.IsPersisted;

            if (preserveState)
                _destination.IsEntityChanged = this.IsEntityChanged;
            else
                _destination.IsEntityChanged = false;

            _destination.StartAutoUpdating = true;
            return _destination;
        }
        #endregion

        public override string ToString()
        {
            StringBuilder _result = new StringBuilder();
            _result.Append("\r\n----===== [[PostType]] =====----\r\n");

            _result.Append("  Id = " + this.Id);

            _result.Append("\r\n" + "  Name = '" + this.Name + "'");
            _result.Append(" (natural id)");

            _result.Append("\r\n");
            return _result.ToString();
        }
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>
    [DataContract, Serializable]
    public class PostTypeUpdateResult : IUpdateResult
    {
        int _opStatus;
        int _relatedOpStatus;

        #region direct data members

        [DataMember]
        public int OpStatus
        {
            get { return _opStatus; }
            set { _opStatus = value; }
        }

        [DataMember]
        public int RelatedOpStatus
        {
            get { return _relatedOpStatus; }
            set { _relatedOpStatus = value; }
        }

        /// <summary>
        /// PostType Instance
        /// </summary>
        [DataMember]
        public PostType UpdatedItem { get; set; }

        /// <summary>
        /// PostType Instance
        /// </summary>
        [DataMember]
        public PostType ConflictItem { get; set; }

        #endregion

        /// <summary>
        /// Gets the entity information.
        /// </summary>
        /// <value>The entity information.</value>
        public string EntityInfo => UpdatedItem != null ? UpdatedItem.ToString() : "NULL";
    }

    /// <summary>
    /// [DataService Class]
    /// </summary>

    [DataContract, Serializable]
    public class TagSet
    {
        #region data members

        int _pageSize = 15;
        int _pageBlockSize = 10;
        bool _doesSetExist;
        bool _syncTimeStampFieldExist;
        long _entityCount;
        List<TagPage> _pages;
        List<TagPage> _pagesWindow;

        [DataMember]
        public int PageSize_
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Gets or sets the size of the page block.
        /// </summary>
        /// <value>The size of the page block.</value>
        [DataMember]
        public int PageBlockSize
        {
            get => _pageBlockSize;
            set => this._pageBlockSize = value;
        }

        /// <summary>
        /// Gets or sets the namespace of the set.
        /// </summary>
        /// <value>The namespace of the set.</value>
        public string NameSpace { get; set; }

        /// <summary>
        /// Gets or sets the name of the set kind.
        /// </summary>
        /// <value>The name of the set kind.</value>
        [DataMember]
        public string SetKindName { get; set; }

        /// <summary>
        /// Gets or sets the name of the set.
        /// </summary>
        /// <value>The name of the set.</value>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the entity.
        /// </summary>
        /// <value>The name of the entity.</value>
        [DataMember]
        public string EntityName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [does set exist].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [does set exist]; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        public bool DoesSetExist
        {
            get => _doesSetExist;
            set => this._doesSetExist = value;
        }

        [DataMember]
        public bool HasSyncTimeStampField
        {
            get => _syncTimeStampFieldExist;
            set => this._syncTimeStampFieldExist = value;
        }

        /// <summary>
        /// Gets or sets the entity count.
        /// </summary>
        /// <value>The entity count.</value>
        [DataMember]
        public long EntityCount
        {
            get => _entityCount;
            set => this._entityCount = value;
        }

        /// <summary>
        /// Gets or sets the set filter.
        /// </summary>
        /// <value>The set filter.</value>
        [DataMember]
        public string SetFilter { get; set; }

        [DataMember]
        public List<QToken> Sorters { get; set; }

        [DataMember]
        public List<TagPage> Pages
        {
            get => _pages;
            set => this._pages = value;
        }

        [DataMember]
        public List<TagPage> PagesWindow
        {
            get => _pagesWindow;
            set => this._pagesWindow = value;
        }

        /// <summary>
        /// Gets the cache key.
        /// </summary>
        /// <value>The cache key.</value>
        public string CacheKey
            => $"{PageSize_}.{PageBlockSize}.{(SetFilter == null ? "" : SetFilter)}";

        #endregion

        #region constructor/destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TagSet"/> class.
        /// </summary>
        public TagSet()
        {
            this.NameSpace = "dbo";
            this.Name = "Tags Table";
            this.EntityName = "Tag";
            this._pages = new List<TagPage>();
        }

        #endregion
    }
}
