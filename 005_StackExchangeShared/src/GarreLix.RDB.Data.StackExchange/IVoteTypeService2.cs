/*
 * Declares a WCF service contract for VoteType entities: describing a set, paging and querying it,
 * saving changes, loading by key or name, reaching related votes, and offering sorter and filter
 * token options. Each operation takes a CallContext first, and most also take the VoteTypeSet type
 * that GetSetInfo returns, so a client gets set information before paging or querying.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed lets a binding use sessions without requiring them.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IVoteTypeService2
    {
        [OperationContract]
        VoteTypeSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        VoteTypePageBlock NextPageBlock(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast);
        [OperationContract]
        IEnumerable<VoteType> GetPageItems(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast);
        [OperationContract]
        ChangeOpResults<VoteTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities);
        /// <summary>
        /// Unlike AddOrUpdateEntities, this returns nothing, so callers receive no per-entity
        /// results.
        /// </summary>
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities);
        [OperationContract]
        long QueryEntityCount(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<VoteType> QueryDatabase(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr);
        /// <summary>
        /// Differs from QueryDatabase only by the maxRecords cap on results.
        /// </summary>
        [OperationContract]
        IEnumerable<VoteType> QueryDatabaseLimited(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        VoteSet MaterializeVotes(CallContext cntx, VoteType entity);
        [OperationContract]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, VoteType entity);
        /// <summary>
        /// The key is a byte, so key values range from 0 to 255.
        /// </summary>
        [OperationContract]
        VoteType LoadEntityByKey(CallContext cntx, byte _Id);
        [OperationContract]
        VoteType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        [OperationContract]
        List<VoteType> LoadEntityByNature(CallContext cntx, string _Name);
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
