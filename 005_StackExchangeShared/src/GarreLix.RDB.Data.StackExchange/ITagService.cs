/*
 * Declares the tag entity set's service contract, with each operation exposed both as a WCF
 * operation and as a JSON POST whose body wraps the arguments by parameter name. GetSetInfo is the
 * only operation that returns a TagSet, and that object is then passed to the paging, counting,
 * query and update calls along with a QueryExpresion. Single tags are fetched by Int32 key or by
 * tag name, and the PostTag rows tied to a Tag are reached through the two materialize calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed lets a binding that supports sessions keep one, while bindings without
    /// them still accept calls.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.galrilix.com/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface ITagService
    {
        /// <summary>
        /// With the Wrapped body style the request JSON is an object whose members are named cntx
        /// and filter, so renaming a parameter here changes what clients must send; the same holds
        /// for every operation below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TagSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// prevlast is a Tag from the previously returned page, so each page request builds on the
        /// result of the one before it.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TagPageBlock NextPageBlock(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Tag> GetPageItems(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<TagUpdateResult> AddOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities);
        /// <summary>
        /// Unlike AddOrUpdateEntities, this returns void, so the caller gets no per-tag outcome to
        /// inspect.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, TagSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Tag> QueryDatabase(CallContext cntx, TagSet set, QueryExpresion qexpr);
        /// <summary>
        /// Adds the int maxRecords argument to the QueryDatabase signature as a record limit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Tag> QueryDatabaseLimited(CallContext cntx, TagSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// MaterializePostTags returns the PostTagSet descriptor for a tag's related rows, while
        /// MaterializeAllPostTags returns the PostTag items themselves.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTagSet MaterializePostTags(CallContext cntx, Tag entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Tag entity);
        /// <summary>
        /// Keys are Int32 here and in LoadEntityGraphRecurs, which also takes arrays of
        /// EntitySetType and EntitySetRelation alongside the key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Tag LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Tag LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Looks up by tag name instead of key and returns a List, so no match, one match or
        /// several matches are all possible results.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Tag> LoadEntityByNature(CallContext cntx, String _TagName);
        /// <summary>
        /// Takes the sort tokens chosen so far and returns TokenOptions for what may follow.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        /// <summary>
        /// Takes the current expression and the scanned string tkstr and returns the filter tokens
        /// that may follow.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, String tkstr);
    }
}
