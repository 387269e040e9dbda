/*
 * Tag is a serializable entity for one tag, identified both by a numeric Id and by its TagName,
 * and carries state flags (persisted, changed, deleted) for whatever stores, caches or pages it.
 * Binary serialization goes through JSON: GetObjectData writes a JSON copy of the tag as a byte
 * array under "data", and the serialization constructor reads that array back and copies its
 * fields in with MergeChanges. ShallowCopy, which GetObjectData also uses, produces a detached
 * copy of the identity fields. NormalizeValues replaces a null TagName with an empty string, which
 * the DistinctString and ShallowCopy paths need because they call Trim on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Data.Common;
using System.ComponentModel.DataAnnotations;

using GarreLix.RDB.Data;

namespace GarreLix.RDB.Data.StackExchange
{
    [Serializable]
    [DataContract]
    public class Tag : IDbEntity
    {
        public bool IsOperationHandled; //transitional

        /// <summary>
        /// The Id as text, so a tag with Id 42 has the cache key "42".
        /// </summary>
        public string CacheKey { get { return Id.ToString(); } }

        private bool _isPersisted;
        [DataMember]
        public bool IsPersisted
        {
            get { return _isPersisted; }
            set { _isPersisted = value; }
        }
        private bool _startAutoUpdating;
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

        /// <summary>
        /// Builds "TagName = " plus the name and a CRLF, and Trim then drops that trailing CRLF, so
        /// TagName "c#" gives "TagName = c#".
        /// </summary>
        public string SignatureString
        {
            get
            {
                string retval = "";
                retval += "TagName = " + TagName + "\r\n";
                return retval.Trim();
            }
        }
        private string _distinctString;
        [DataMember]
        public string DistinctString
        {
            // Computed once and then cached, so a later change to TagName does not refresh it
            // unless the setter resets it.
            get
            {
                if (_distinctString == null)
                {
                    _distinctString = GetDistinctString(true);
                }
                return _distinctString;
            }
            set { _distinctString = value; }
        }
        /// <summary>
        /// Throws NullReferenceException when TagName is null, because Trim is called on it
        /// directly.
        /// </summary>
        private string GetDistinctString(bool ShowPathInfo)
        {
            return string.Format("{0}", TagName.Trim());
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
        public Tag()
        {
        }

        /// <summary>
        /// SERIALIZATION
        /// </summary>
        public Tag(SerializationInfo info, StreamingContext context)
        {
            // The tag is read back from the JSON bytes that GetObjectData stored under the "data"
            // key.
            var xs = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Tag));
            var ms = new System.IO.MemoryStream();
            byte[] ba = (byte[])info.GetValue("data", typeof(byte[]));
            ms.Write(ba, 0, ba.Length);
            ms.Position = 0;

            var tmp = xs.ReadObject(ms) as Tag;
            // IsPersisted must be false before MergeChanges, because MergeChanges copies nothing
            // into a target that is already persisted.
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
            var xs = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Tag));
            var ms = new System.IO.MemoryStream();
            // preserveState false means the serialized copy always carries IsEntityChanged as
            // false.
            xs.WriteObject(ms, ShallowCopy(preserveState:false));
            info.AddValue("data", ms.ToArray(), typeof(byte[]));
        }
        #endregion constructors
        #region public Properties
        int _Id;
        [DataMember(IsRequired = false)]
        [Key]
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
        string _TagName;
        [Editable(false)]
        [Required]
        [StringLength(25)]
        [DataMember(IsRequired = true)]
        [Key]
        public string TagName
        {
            get { return _TagName; }
            set
            {
                if (_TagName != value) 
                {
                    _TagName = value;
                }

            }
        }
        PostTagSet _PostTags;
        [DataMember]
        public PostTagSet PostTags
        {
            // The getter never returns null: a missing set is created on first read.
            get
            {
                if (_PostTags == null) _PostTags = new PostTagSet();
                return _PostTags;
            }
            set
            {
                _PostTags = value;
            }
        }

        public IEnumerable<PostTag> PostTagEnum { get; set; }
        [DataMember]
        public PostTag[] ChangedPostTags { get; set; }

        #endregion public Properties

        #region public Methods
        /// <summary>
        /// Matches on Id only, and a null other gives false.
        /// </summary>
        public bool IsEntityIdentical(Tag other)
        {
            if (other == null) return false;
            if (Id != other.Id) return false;
            return true;
        }

        /// <summary>
        /// Matches on TagName with ordinal string equality, so "C#" and "c#" differ; a null other
        /// gives false.
        /// </summary>
        public bool IsEntityTheSame(Tag other)
        {
            if (other == null) return false;
            if (TagName != other.TagName) return false;

            return true;
        }
        /// <summary>
        /// Copies IsPersisted, Id and TagName only. If to is already persisted nothing changes, so
        /// merging into a tag with IsPersisted true leaves its Id and TagName untouched.
        /// </summary>
        public static void MergeChanges(Tag from, Tag to)
        {
            if (to.IsPersisted) return; //once persisted entities are not partially merged

            to.IsPersisted = from.IsPersisted;
            to.Id = from.Id;
            to.TagName = from.TagName;

        }

        /// <summary>
        /// The counter stays at zero, so this leaves IsEntityChanged false.
        /// </summary>
        public void UpdateChanges(Tag newdata)
        {
            int NumOfUpdatedProperties = 0;

            IsEntityChanged = (NumOfUpdatedProperties > 0);
        }

        public void NormalizeValues()
        {

            StartAutoUpdating = false;

            if (TagName == null) TagName = "";

            StartAutoUpdating = true;
        }

        /// <summary>
        /// The interface version takes the default for allData and passes on preserveState.
        /// </summary>
        IDbEntity IDbEntity.ShallowCopy(bool preserveState)
        {
            return this.ShallowCopy(false, preserveState);
        }
        
        /// <summary>
        /// Copies Id, TagName, IsPersisted and a freshly computed DistinctString; PostTags,
        /// UpdateIndex and IsDeleted keep their defaults in the copy. IsEntityChanged is carried
        /// over only when preserveState is true and is otherwise false. A null TagName makes this
        /// throw through GetDistinctString.
        /// </summary>
        public Tag ShallowCopy(bool allData = false, bool preserveState = false)
        {
            var newTag = new Tag();
            newTag.StartAutoUpdating = false;
            newTag.Id = Id;
            newTag.TagName = TagName;
            newTag.DistinctString = this.GetDistinctString(true);
            newTag.IsPersisted = IsPersisted;

            if (preserveState) { newTag.IsEntityChanged = IsEntityChanged; } else { newTag.IsEntityChanged = false; }

            newTag.StartAutoUpdating = true;
            return newTag;
        }

        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();

            // For Id 7 and TagName "sql" the result is a header line, then "  Id = 7", then "
            // TagName = 'sql' (natural id)" and a trailing CRLF.
            ret.Append("\r\n----===== [[Tag]] =====----\r\n  Id = " + Id + "\r\n  TagName = '" + TagName + "'");
            ret.Append(" (natural id)");
            ret.Append("\r\n");
            return ret.ToString();
        }


        #endregion public Methods
    }
}
