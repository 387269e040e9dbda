/*
 * Declares two WCF service contracts, one for badge records and one for comment records, that give
 * web clients the same family of set operations: set info, page-by-page reads, counts and queries
 * driven by a QueryExpresion, constrained queries, add-or-update and queued writes, lookups by key
 * and by attributes, loads of related records, and sorter and filter token suggestions. Every
 * operation takes a CallContext first; its data members (caller ID, the flags, accepted languages,
 * filter tokens, op results) are serialized with each request, while CurrentDBContext and
 * FilterExprTable are marked IgnoreDataMember and stay on whichever side set them. Every operation
 * is an HTTP POST with JSON in and out and a wrapped body, so parameter names are part of the wire
 * format.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// The Namespace qualifies this contract's names in service metadata and messages, so clients
    /// must use the same string, and SessionMode.Allowed lets a binding use sessions without
    /// requiring them. Each operation below has identical WebInvoke settings; the Wrapped body
    /// style puts all arguments in one JSON object keyed by parameter name, for example
    /// {"cntx":{...},"filter":"..."}, and wraps the return value in a member named after the
    /// operation with a Result suffix, so renaming a parameter changes what clients must send.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IBadgeService
    {
        /// <summary>
        /// Takes only the context and a filter string and returns a BadgeSet, the type that every
        /// set-level operation in this contract then takes as its set argument.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        BadgeSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock and GetPageItems take the same three arguments after the context, the set,
        /// the query expression and prevlast; prevlast is a whole Badge, so all of its data members
        /// are serialized into the request body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        BadgePageBlock NextPageBlock(CallContext cntx, BadgeSet set, QueryExpresion qexpr, Badge prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> GetPageItems(CallContext cntx, BadgeSet set, QueryExpresion qexpr, Badge prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of BadgeUpdateResult, so the caller gets result data back from
        /// the write, unlike EnqueueNewOrUpdateEntities below, which takes the same arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<BadgeUpdateResult> AddOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities);
        /// <summary>
        /// Returns void but is not marked IsOneWay, so the call is still request-reply: the client
        /// waits for a reply that carries no data, and a failure can reach it only as a fault.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities);
        /// <summary>
        /// Takes the same set and query expression as QueryDatabase but returns only a long count,
        /// which keeps the reply small when the caller needs no rows.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, BadgeSet set, QueryExpresion qexpr);
        /// <summary>
        /// The IEnumerable result is written out as a JSON array, so whatever sequence the service
        /// returns is enumerated in full while the reply body is built.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> QueryDatabase(CallContext cntx, BadgeSet set, QueryExpresion qexpr);
        /// <summary>
        /// Differs from QueryDatabase only by the int maxRecords argument, sent as the JSON member
        /// "maxRecords".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> QueryDatabaseLimited(CallContext cntx, BadgeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The Constraint operations add a BadgeSetConstraints argument next to the query
        /// expression; the count variant returns a long, like QueryEntityCount.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of BadgeSetConstraints rather than one and returns an array of
        /// ConstraintsPtr, so many constraint sets are checked in one request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, BadgeSet set, BadgeSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> ConstraintQuery(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> ConstraintQueryLimited(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The Badge type is written with its full namespace, which names the same Badge used by
        /// the other operations here, since this interface sits in that namespace; the whole entity
        /// goes in the request and a User comes back.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Badge entity);
        /// <summary>
        /// Under the wrapped body style the key must arrive as a JSON member named "_Id", leading
        /// underscore included.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Badge LoadEntityByKey(CallContext cntx, int _Id);
        /// <summary>
        /// Besides the key, takes an array of EntitySetType values and an array of
        /// EntitySetRelation values, both serialized as JSON arrays in the request.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Badge LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List of badges rather than one, looked up by user ID, date and name;
        /// DataContractJsonSerializer writes and reads DateTime as "\/Date(milliseconds since
        /// 1970-01-01 UTC)\/", so clients must send _Date in that form.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Badge> LoadEntityByNature(CallContext cntx, int _UserId, DateTime _Date, string _Name);
        /// <summary>
        /// Both token operations return TokenOptions: the sorter one from the list of QToken
        /// sorters so far, the filter one from a query expression plus a token string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }

    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface ICommentService
    {
        /// <summary>
        /// Mirrors IBadgeService operation for operation with Comment types, and adds
        /// MaterializePostRef, QuerySetConstraints and LoadEntityText, which the badge contract
        /// does not have.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CommentSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CommentPageBlock NextPageBlock(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> GetPageItems(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast);
        /// <summary>
        /// As in the badge contract, AddOrUpdateEntities returns ChangeOpResults of
        /// CommentUpdateResult while EnqueueNewOrUpdateEntities, with the same arguments, returns
        /// nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<CommentUpdateResult> AddOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, CommentSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> QueryDatabase(CallContext cntx, CommentSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> QueryDatabaseLimited(CallContext cntx, CommentSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, CommentSet set, CommentSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> ConstraintQuery(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> ConstraintQueryLimited(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// A Comment gets two reference loaders, one returning its Post and one returning its User;
        /// each takes the whole Comment entity, not only a key.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post MaterializePostRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Comment entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Comment entity);
        /// <summary>
        /// Returns a CommentSetConstraintsColl for a set and query expression, with an int max and
        /// a string nextId as further arguments.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CommentSetConstraintsColl QuerySetConstraints(CallContext cntx, CommentSet set, QueryExpresion qexpr, int max, string nextId);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Comment LoadEntityByKey(CallContext cntx, int _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Comment LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// _UserId is Nullable&lt;int&gt;, so the JSON member "_UserId" may be null, while _PostId
        /// and _CreationDate must carry values.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Comment> LoadEntityByNature(CallContext cntx, int _PostId, Nullable<int> _UserId, DateTime _CreationDate);
        /// <summary>
        /// Returns only a string for the given key, rather than a whole Comment.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string LoadEntityText(CallContext cntx, int _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
