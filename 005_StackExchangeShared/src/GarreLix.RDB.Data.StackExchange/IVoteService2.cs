/*
 * Declares a second vote contract with the same operations, argument lists and return types as
 * IVoteService. Each member carries only OperationContract and no WebInvoke attribute, so the JSON
 * POST and wrapped-body settings declared there do not apply here. As there, GetSetInfo is the
 * only operation that yields the VoteSet passed to the other set-level calls.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Uses the same contract namespace and SessionMode.Allowed as IVoteService, so both describe
    /// their messages under one namespace.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IVoteService2
    {
        [OperationContract]
        VoteSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        VotePageBlock NextPageBlock(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast);
        [OperationContract]
        IEnumerable<Vote> GetPageItems(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast);
        /// <summary>
        /// AddOrUpdateEntities reports results through ChangeOpResults&lt;VoteUpdateResult&gt;;
        /// EnqueueNewOrUpdateEntities returns void and reports nothing.
        /// </summary>
        [OperationContract]
        ChangeOpResults<VoteUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities);
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities);
        [OperationContract]
        long QueryEntityCount(CallContext cntx, VoteSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Vote> QueryDatabase(CallContext cntx, VoteSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Vote> QueryDatabaseLimited(CallContext cntx, VoteSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        long ConstraintQueryEntityCount(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Sends several VoteSetConstraints at once and receives an array of ConstraintsPtr back.
        /// </summary>
        [OperationContract]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, VoteSet set, VoteSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Vote> ConstraintQuery(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Vote> ConstraintQueryLimited(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        Post MaterializePostRef(CallContext cntx, Vote entity);
        [OperationContract]
        User MaterializeUserRef(CallContext cntx, Vote entity);
        [OperationContract]
        VoteType MaterializeVoteTypeRef(CallContext cntx, Vote entity);
        /// <summary>
        /// max is an int and nextId a string, so this is the only operation here that takes an
        /// identifier as text.
        /// </summary>
        [OperationContract]
        VoteSetConstraintsColl QuerySetConstraints(CallContext cntx, VoteSet set, QueryExpresion qexpr, int max, string nextId);
        [OperationContract]
        Vote LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        Vote LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Only _UserId is nullable among the lookup fields, so it is the one field a caller may
        /// leave null.
        /// </summary>
        [OperationContract]
        List<Vote> LoadEntityByNature(CallContext cntx, Int32 _PostId, Byte _VoteTypeId, Int32? _UserId, DateTime _CreationDate);
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
