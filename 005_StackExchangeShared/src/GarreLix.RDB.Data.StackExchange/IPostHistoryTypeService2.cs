/*
 * Declares the WCF contract for PostHistoryType entities, in the same shape as the PostHistory
 * contract: set info, paging, add or update, counting and querying, key loading and token options.
 * Unlike that contract, it has no constraint-query operations, and its key is a byte. It links
 * back to PostHistory through two operations.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    [ServiceContract(Namespace = "http://relationaldb.vendor.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostHistoryTypeService2
    {
        [OperationContract]
        PostHistoryTypeSet GetSetInfo(CallContext cntx, string filter);

        [OperationContract]
        PostHistoryTypePageBlock NextPageBlock(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast);

        [OperationContract]
        IEnumerable<PostHistoryType> GetPageItems(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, PostHistoryType prevlast);

        [OperationContract]
        ChangeOpResults<PostHistoryTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities);
        /// <summary>
        /// Void but not one-way, so the caller still waits for WCF's reply message.
        /// </summary>
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistoryTypeSet set, PostHistoryType[] entities);

        [OperationContract]
        long QueryEntityCount(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<PostHistoryType> QueryDatabase(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<PostHistoryType> QueryDatabaseLimited(CallContext cntx, PostHistoryTypeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns related PostHistory data as a PostHistorySet, whereas the next operation returns
        /// the PostHistory entities themselves.
        /// </summary>
        [OperationContract]
        PostHistorySet MaterializePostHistorys(CallContext cntx, PostHistoryType entity);

        [OperationContract]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, PostHistoryType entity);

        /// <summary>
        /// The byte key limits identifiers to 0 through 255.
        /// </summary>
        [OperationContract]
        PostHistoryType LoadEntityByKey(CallContext cntx, byte _Id);

        [OperationContract]
        PostHistoryType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        /// <summary>
        /// Takes only _Name, and the List result allows several matches.
        /// </summary>
        [OperationContract]
        List<PostHistoryType> LoadEntityByNature(CallContext cntx, String _Name);

        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
