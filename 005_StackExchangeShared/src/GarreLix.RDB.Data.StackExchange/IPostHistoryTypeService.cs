/*
 * Declares the WCF service contract for post-history type records, a shorter contract than the
 * others: set info, paging, counts and queries by QueryExpresion, writes, lookups by byte key and
 * by name, loads of the post-history records of one type, and token suggestions. Unlike the badge,
 * comment, post-history and post contracts, it has no constraint-query operations. Each operation
 * takes a CallContext first and is a JSON POST with a wrapped body, so parameter names are part of
 * the wire format.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// The Namespace matches the one on IPostHistoryService but not the one on the badge, comment
    /// and post contracts, so clients must use this exact string for this contract.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.vendor.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostHistoryTypeService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryTypeSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryTypePageBlock NextPageBlock(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistoryType> GetPageItems(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of PostHistoryTypeUpdateResult; the void
        /// EnqueueNewOrUpdateEntities below takes the same arguments but returns no data.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<PostHistoryTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr);
        /// <summary>
        /// The IEnumerable result is written as a JSON array; QueryDatabaseLimited differs only by
        /// its int maxRecords argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistoryType> QueryDatabase(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistoryType> QueryDatabaseLimited(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The two loaders go from one PostHistoryType to its post-history records: the first
        /// returns them as a PostHistorySet, the second as an IEnumerable of PostHistory sent as a
        /// JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistorySet MaterializePostHistorys(CallContext cntx, PostHistoryType entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, PostHistoryType entity);
        /// <summary>
        /// The key is a byte, so the JSON member "_Id" must hold a number from 0 to 255 or it
        /// cannot be read into the parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryType LoadEntityByKey(CallContext cntx, byte _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistoryType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Looks up by _Name only and returns a List, which the reply carries as a JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<PostHistoryType> LoadEntityByNature(CallContext cntx, String _Name);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
