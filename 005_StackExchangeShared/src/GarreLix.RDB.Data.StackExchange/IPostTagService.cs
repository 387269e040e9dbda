/*
 * Exposes PostTag, the entity linking one Post to one Tag, as a WCF contract that is also
 * reachable over HTTP. Every operation is declared as a JSON POST with a wrapped body. A PostTag
 * has no single id: LoadEntityByKey and LoadEntityGraphRecurs both identify it by the pair _PostId
 * and _TagId. Navigation is limited to its two references, MaterializePostRef and
 * MaterializeTagRef, and there are no child-set or hierarchy calls. The set, paging, query,
 * constraint and token operations follow the same shape as the other entity contracts.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed lets the same contract run on sessionless web bindings. The namespace is
    /// part of each operation's action name, so it must match on client and server.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostTagService
    {
        /// <summary>
        /// BodyStyle Wrapped makes the request body a JSON object with one member per parameter,
        /// named after it, for example {"cntx": {...}, "filter": "..."}. The reply is wrapped in a
        /// member named after the operation with a Result suffix, here GetSetInfoResult. Every
        /// operation uses POST even when it only reads, so all parameters travel in the body rather
        /// than the URL.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTagSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// prevlast lets the next block continue after the last PostTag already received.
        /// IPostTagService2 documents passing null for the first page when no sorting or grouping
        /// is used.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTagPageBlock NextPageBlock(CallContext cntx, PostTagSet set, QueryExpresion qexpr, PostTag prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> GetPageItems(CallContext cntx, PostTagSet set, QueryExpresion qexpr, PostTag prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<PostTagUpdateResult> AddOrUpdateEntities(CallContext cntx, PostTagSet set, PostTag[] entities);
        /// <summary>
        /// The return type is void, so the HTTP reply carries no result member and the caller
        /// learns nothing about each entity. Use AddOrUpdateEntities when the outcomes matter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostTagSet set, PostTag[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, PostTagSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> QueryDatabase(CallContext cntx, PostTagSet set, QueryExpresion qexpr);
        /// <summary>
        /// maxRecords is documented in IPostTagService2 as 0 for the service maximum and 1..n for a
        /// requested limit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> QueryDatabaseLimited(CallContext cntx, PostTagSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, PostTagSet set, PostTagSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// cnstSets is an array, so one request tests several constraint sets. The reply is
        /// ConstraintsPtr entries, not PostTag items.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostTagSet set, PostTagSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> ConstraintQuery(CallContext cntx, PostTagSet set, PostTagSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> ConstraintQueryLimited(CallContext cntx, PostTagSet set, PostTagSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// PostTag holds two references, and each Materialize call returns one entity: a Post here,
        /// and a Tag in the next operation.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post MaterializePostRef(CallContext cntx, PostTag entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Tag MaterializeTagRef(CallContext cntx, PostTag entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTagSetConstraintsColl QuerySetConstraints(CallContext cntx, PostTagSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// The key is composite. For the link between post 10 and tag 3, the wrapped body carries
        /// "_PostId": 10 and "_TagId": 3, and neither id alone identifies the entity.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTag LoadEntityByKey(CallContext cntx, int _PostId, int _TagId);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTag LoadEntityGraphRecurs(CallContext cntx, int _PostId, int _TagId, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// This takes the same two ids as LoadEntityByKey but returns a List rather than a single
        /// PostTag.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<PostTag> LoadEntityByNature(CallContext cntx, int _PostId, int _TagId);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        /// <summary>
        /// tkstr is the text scanned so far. The reply lists the filter tokens the service accepts
        /// next, given the existing qexpr.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
