/*
 * Defines the data-contract types a data service exchanges: query tokens, the token choices
 * offered after a partial expression, a query made of filter and order token lists, a foreign-key
 * value, an index-and-count pair, relations between entries of EntitySetType, a tree node that
 * wraps an entity, and the result of a change operation. The only logic is in small cache-key
 * getters and a child list that is recreated when it is null. Callers fill and read the properties
 * directly. Only members marked DataMember go through the serializer; the CacheKey getters are
 * computed on each read and are never serialized.
 */
namespace GarreLix.RDB.Data.StackExchange
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// [DataService Class] A token of the query language.
    /// </summary>
    [DataContract, Serializable]
    public class QToken
    {
        [DataMember]
        public string TkName { get; set; }

        [DataMember]
        public string DisplayAs { get; set; }

        [DataMember]
        public string TkType { get; set; }

        [DataMember]
        public bool IsEntityAccess { get; set; }

        [DataMember]
        public bool IsExternal { get; set; }
    }

    /// <summary>
    /// [DataService Class] The next tokens that can follow a partial expression.
    /// </summary>
    [DataContract, Serializable]
    public class TokenOptions
    {
        [DataMember]
        public List<QToken> Options { get; set; }

        [DataMember]
        public bool CanBeClosed { get; set; }

        [DataMember]
        public string Hint { get; set; }

        [DataMember]
        public string CurrentExpr { get; set; }

        [DataMember]
        public bool QuoteVal { get; set; }
    }

    /// <summary>
    /// [DataService Class] A query: filter and order tokens.
    /// </summary>
    [DataContract, Serializable]
    public class QueryExpresion
    {
        [DataMember]
        public List<QToken> FilterTks { get; set; }

        [DataMember]
        public List<QToken> OrderTks { get; set; }

        /// <summary>
        /// Not a DataMember, so it is rebuilt from the token lists on each read and never sent over
        /// the wire.
        /// </summary>
        public string CacheKey
        {
            get
            {
                // Joins only the TkName values: filter names a and b with order name c give "F:a
                // b|O:c". A null list leaves its segment empty, so a null list and an empty list
                // produce the same key.
                return "F:" + (FilterTks == null ? "" : string.Join(" ", FilterTks.Select(t => t.TkName))) +
                    "|O:" + (OrderTks == null ? "" : string.Join(" ", OrderTks.Select(t => t.TkName)));
            }
        }
    }

    [DataContract, Serializable]
    public class ForeignKeyData<T>
    {
        [DataMember]
        public T KeyValue { get; set; }

        public string CacheKey
        {
            // A null KeyValue gives the literal "null". For a value-type T the check never matches
            // and ToString is used, so 7 gives "7".
            get { return KeyValue == null ? "null" : KeyValue.ToString(); }
        }
    }

    [DataContract, Serializable]
    public class ConstraintsPtr
    {
        [DataMember]
        public int FkeysIndex { get; set; }

        [DataMember]
        public int ItemCount { get; set; }
    }

    [DataContract, Serializable]
    public class EntitySetRelation
    {
        [DataMember]
        public EntitySetType SetType { get; set; }

        [DataMember]
        public EntitySetType[] RelatedSets { get; set; }
    }

    /// <summary>
    /// [DataService Class] A node of an entity tree.
    /// </summary>
    [DataContract, Serializable]
    public class EntityAbs<T>
    {
        List<EntityAbs<T>> _childEntities = new List<EntityAbs<T>>();

        public EntityAbs(T data)
        {
            DataBehind = data;
        }

        [DataMember]
        public T DataBehind { get; set; }

        [DataMember]
        public bool ChildExists { get; set; }

        [DataMember]
        public bool IsChildsLoaded { get; set; }

        [DataMember]
        public bool ParentExists { get; set; }

        [DataMember]
        public string NodeLabel { get; set; }

        [DataMember]
        public List<EntityAbs<T>> ChildEntities
        {
            // Data contract deserialization does not run field initializers, so _childEntities can
            // be null after a round trip. The getter then recreates an empty list, and does the
            // same after the setter stores null, so readers never see null.
            get { return _childEntities ?? (_childEntities = new List<EntityAbs<T>>()); }
            set { _childEntities = value; }
        }
    }

    [DataContract, Serializable]
    public class ChangeOpResults<T> where T : IUpdateResult
    {
        [DataMember]
        public List<string> OpMsgs { get; set; }

        [DataMember]
        public T[] ChangedEntities { get; set; }

        [DataMember]
        public T[] ConflictEntities { get; set; }
    }

    [DataContract]
    public enum EntitySetType
    {
        [EnumMember] Badge,
        [EnumMember] Comment,
        [EnumMember] PostHistory,
        [EnumMember] PostHistoryType,
        [EnumMember] Post,
        [EnumMember] PostTag,
        [EnumMember] PostType,
        [EnumMember] Tag,
        [EnumMember] User,
        [EnumMember] Vote,
        [EnumMember] VoteType
    }
}
