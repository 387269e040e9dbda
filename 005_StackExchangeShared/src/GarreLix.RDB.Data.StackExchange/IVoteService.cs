/*
 * Declares the vote entity set's service contract, with each operation exposed both as a WCF
 * operation and as a JSON POST whose arguments are wrapped by parameter name. Besides the set,
 * paging, query and update calls, it adds constraint-based queries driven by VoteSetConstraints.
 * Three Ref calls go from a Vote to its single Post, User and VoteType. Lookup by nature combines
 * post id, vote type id, an optional user id and creation date.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed lets session-capable bindings keep a session while others run without
    /// one.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IVoteService
    {
        /// <summary>
        /// GetSetInfo is the only source of a VoteSet here, and that object is the second argument
        /// of every set-level call below; with the Wrapped body style, JSON request members are
        /// named after the parameters.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VotePageBlock NextPageBlock(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> GetPageItems(CallContext cntx, VoteSet set, QueryExpresion qexpr, Vote prevlast);
        /// <summary>
        /// AddOrUpdateEntities returns ChangeOpResults&lt;VoteUpdateResult&gt;, whereas
        /// EnqueueNewOrUpdateEntities takes the same arguments and returns void.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<VoteUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, VoteSet set, Vote[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, VoteSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> QueryDatabase(CallContext cntx, VoteSet set, QueryExpresion qexpr);
        /// <summary>
        /// maxRecords is the only addition to QueryDatabase's argument list.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> QueryDatabaseLimited(CallContext cntx, VoteSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The constraint calls take a VoteSetConstraints alongside the QueryExpresion; this one
        /// returns the matching count as a long.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of constraint sets and returns a ConstraintsPtr array, so several
        /// constraint sets travel in one request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, VoteSet set, VoteSetConstraints[] cnstSets, QueryExpresion qexpr);
        /// <summary>
        /// ConstraintQueryLimited below adds an int maxRecords to these same arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> ConstraintQuery(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> ConstraintQueryLimited(CallContext cntx, VoteSet set, VoteSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Each Ref call returns a single related entity, not a set: the Post, User or VoteType
        /// that the given Vote refers to.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post MaterializePostRef(CallContext cntx, Vote entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUserRef(CallContext cntx, Vote entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteType MaterializeVoteTypeRef(CallContext cntx, Vote entity);
        /// <summary>
        /// Returns a VoteSetConstraintsColl for the set and expression, with an int max and a
        /// string nextId as the remaining arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteSetConstraintsColl QuerySetConstraints(CallContext cntx, VoteSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// Vote keys are Int32, both for LoadEntityByKey and for LoadEntityGraphRecurs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Vote LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Vote LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// _UserId is Int32? and so may be sent as null, while post id, vote type id (a Byte, 0 to
        /// 255) and creation date are value types that always carry a value; a List comes back
        /// since several votes can match.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Vote> LoadEntityByNature(CallContext cntx, Int32 _PostId, Byte _VoteTypeId, Int32? _UserId, DateTime _CreationDate);
        /// <summary>
        /// Sort options depend on the sorters already picked, and filter options depend on the
        /// current expression and tkstr.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
