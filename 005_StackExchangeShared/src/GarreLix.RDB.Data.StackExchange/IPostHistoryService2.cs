/*
 * Declares a WCF service contract for PostHistory entities, with no state or implementation of its
 * own. Every operation takes a CallContext first. Many operations also take a PostHistorySet, a
 * QueryExpresion or both. The operations cover set info, paging, add or update, counting and
 * querying, constraint queries, loading by key, loading related entities, and query token options.
 * SessionMode.Allowed lets a binding use sessions but does not require them.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Namespace sets the XML namespace of the contract's messages, so clients built against it
    /// must use the same value, and changing it breaks them.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.vendor.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostHistoryService2
    {
        [OperationContract]
        PostHistorySet GetSetInfo(CallContext cntx, string filter);

        [OperationContract]
        PostHistoryPageBlock NextPageBlock(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast);

        [OperationContract]
        IEnumerable<PostHistory> GetPageItems(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, PostHistory prevlast);

        /// <summary>
        /// Returns one ChangeOpResults wrapping PostHistoryUpdateResult values, so callers see the
        /// outcome of the submitted array.
        /// </summary>
        [OperationContract]
        ChangeOpResults<PostHistoryUpdateResult> AddOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities);
        /// <summary>
        /// Returns void but is not marked IsOneWay, so WCF still sends a reply message and the
        /// caller waits for it.
        /// </summary>
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostHistorySet set, PostHistory[] entities);

        [OperationContract]
        long QueryEntityCount(CallContext cntx, PostHistorySet set, QueryExpresion qexpr);

        /// <summary>
        /// An IEnumerable result is serialized as a collection, so the whole sequence is enumerated
        /// on the service side before the reply is sent.
        /// </summary>
        [OperationContract]
        IEnumerable<PostHistory> QueryDatabase(CallContext cntx, PostHistorySet set, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<PostHistory> QueryDatabaseLimited(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int maxRecords);

        [OperationContract]
        long ConstraintQueryEntityCount(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr);

        [OperationContract]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostHistorySet set, PostHistorySetConstraints[] cnstSets, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<PostHistory> ConstraintQuery(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<PostHistory> ConstraintQueryLimited(CallContext cntx, PostHistorySet set, PostHistorySetConstraints constraints, QueryExpresion qexpr, int maxRecords);        

        /// <summary>
        /// The three Materialize operations each take one PostHistory and return a single related
        /// entity of another type.
        /// </summary>
        [OperationContract]
        PostHistoryType MaterializePostHistoryTypeRef(CallContext cntx, PostHistory entity);

        [OperationContract]
        Post MaterializePostRef(CallContext cntx, PostHistory entity);

        [OperationContract]
        User MaterializeUserRef(CallContext cntx, PostHistory entity);

        [OperationContract]
        PostHistorySetConstraintsColl QuerySetConstraints(CallContext cntx, PostHistorySet set, QueryExpresion qexpr, int max, string nextId);

        /// <summary>
        /// The key is Int32 here, while the PostHistoryType contract uses byte.
        /// </summary>
        [OperationContract]
        PostHistory LoadEntityByKey(CallContext cntx, Int32 _Id);

        [OperationContract]
        PostHistory LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);

        /// <summary>
        /// _UserId is Nullable, so callers can pass null for it. The List result allows more than
        /// one match.
        /// </summary>
        [OperationContract]
        List<PostHistory> LoadEntityByNature(CallContext cntx, byte _PostHistoryTypeId, Int32 _PostId, Nullable<Int32> _UserId, String _RevisionGUID);

        [OperationContract]
        string LoadEntityComment(CallContext cntx, Int32 _Id);

        [OperationContract]
        string LoadEntityText(CallContext cntx, Int32 _Id);

        /// <summary>
        /// Both token operations return TokenOptions: this one from the sorters so far, the next
        /// one from a QueryExpresion plus a token string.
        /// </summary>
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
