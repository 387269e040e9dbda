/*
 * Declares the WCF service contract for post-history records, which follows the same operation
 * pattern as the badge, comment and post contracts: set info, paging, counts and queries by
 * QueryExpresion, constrained queries, writes, lookups and token suggestions. Each operation takes
 * a CallContext first and is a JSON POST with a wrapped body, so parameter names such as "_Id" and
 * "_RevisionGUID" are what clients must send. A post-history record links to three other records,
 * its history type, its post and its user, and each has its own loader here. Two string-returning
 * operations fetch the record's comment and text by key.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// This Namespace string is not the one used on IBadgeService, ICommentService and
    /// IPostService, so this contract's metadata names are qualified differently and clients must
    /// match this exact value.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.vendor.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostHistoryService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistorySet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryPageBlock NextPageBlock(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> GetPageItems(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of PostHistoryUpdateResult, whereas EnqueueNewOrUpdateEntities
        /// below takes the same arguments and returns no data, though it still waits for a reply.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<PostHistoryUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, PostHistorySet set, QueryExpresion qexpr);
        /// <summary>
        /// The IEnumerable result goes out as a JSON array; QueryDatabaseLimited adds only the int
        /// maxRecords argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> QueryDatabase(CallContext cntx, PostHistorySet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> QueryDatabaseLimited(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of PostHistorySetConstraints and returns an array of ConstraintsPtr,
        /// checking several constraint sets in one request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostHistorySet set, PostHistorySetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> ConstraintQuery(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> ConstraintQueryLimited(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Three loaders follow, one per reference of a PostHistory: its PostHistoryType, its Post
        /// and its User; each takes the whole entity as its argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryType MaterializePostHistoryTypeRef(CallContext cntx, PostHistory entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post MaterializePostRef(CallContext cntx, PostHistory entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUserRef(CallContext cntx, PostHistory entity);
        /// <summary>
        /// Returns a PostHistorySetConstraintsColl, taking an int max and a string nextId after the
        /// set and query expression.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistorySetConstraintsColl QuerySetConstraints(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// Int32 is the same type as int, so this key matches the int keys used by the badge and
        /// comment contracts.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistory LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistory LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// _PostHistoryTypeId is a byte, so a JSON number outside 0 to 255 cannot be read into it;
        /// _UserId is nullable and may be sent as null, while _PostId must have a value.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<PostHistory> LoadEntityByNature(CallContext cntx, byte _PostHistoryTypeId, Int32 _PostId, Nullable<Int32> _UserId, String _RevisionGUID);
        /// <summary>
        /// LoadEntityComment and LoadEntityText each return a single string for a key instead of
        /// the whole PostHistory.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string LoadEntityComment(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string LoadEntityText(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
