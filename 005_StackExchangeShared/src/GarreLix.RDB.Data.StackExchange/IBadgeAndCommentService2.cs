/*
 * Declares two WCF service contracts with matching operations, one for Badge entities and one for
 * Comment entities. Each offers set info, paged reads, counts and queries driven by a
 * QueryExpresion, optionally narrowed by set constraints. Each also offers bulk add-or-update or
 * enqueue, loading by key, by natural fields or as a graph, resolving referenced entities, and
 * suggesting next query tokens. Every operation takes a CallContext as its first argument.
 */
#pragma warning disable 1591

namespace GarreLix.RDB.Data.StackExchange {
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using GarreLix.RDB.Data;

    using System.ServiceModel;
    using System.ServiceModel.Web;

    

    /// <summary>
    /// SessionMode.Allowed lets a binding use sessions when it supports them but does not require
    /// one. The namespace sets the XML namespace of the contract's messages, so changing it breaks
    /// clients built against the old value.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IBadgeService2
    {
        [OperationContract]
        BadgeSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// The paging calls take a prevlast entity instead of a page index, so a caller passes an
        /// entity from one call into the next.
        /// </summary>
        [OperationContract]
        BadgePageBlock NextPageBlock(CallContext cntx, BadgeSet set, QueryExpresion qexpr, Badge prevlast);
        [OperationContract]
        IEnumerable<Badge> GetPageItems(CallContext cntx, BadgeSet set, QueryExpresion qexpr, Badge prevlast);
        /// <summary>
        /// Returns per-entity results in ChangeOpResults, unlike EnqueueNewOrUpdateEntities below,
        /// which returns nothing to the caller.
        /// </summary>
        [OperationContract]
        ChangeOpResults<BadgeUpdateResult> AddOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities);
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, BadgeSet set, Badge[] entities);
        [OperationContract]
        long QueryEntityCount(CallContext cntx, BadgeSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Badge> QueryDatabase(CallContext cntx, BadgeSet set, QueryExpresion qexpr);
        /// <summary>
        /// maxRecords caps the rows returned; QueryDatabase has no such cap.
        /// </summary>
        [OperationContract]
        IEnumerable<Badge> QueryDatabaseLimited(CallContext cntx, BadgeSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        long ConstraintQueryEntityCount(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes several constraint sets in one call and answers with an array of ConstraintsPtr
        /// instead of entities.
        /// </summary>
        [OperationContract]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, BadgeSet set, BadgeSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Badge> ConstraintQuery(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Badge> ConstraintQueryLimited(CallContext cntx, BadgeSet set, BadgeSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Resolves the User that the given badge refers to and returns it as a separate object.
        /// </summary>
        [OperationContract]
        User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Badge entity);
        /// <summary>
        /// The key is a single int, so the natural fields below are the only other lookup path.
        /// </summary>
        [OperationContract]
        Badge LoadEntityByKey(CallContext cntx, int _Id);
        /// <summary>
        /// excludedSets and futherDrillSets control which related sets the recursive load skips or
        /// follows further.
        /// </summary>
        [OperationContract]
        Badge LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List, so one user, date and name may match more than one badge.
        /// </summary>
        [OperationContract]
        List<Badge> LoadEntityByNature(CallContext cntx, int _UserId, DateTime _Date, string _Name);

        //
        // token optioning
        //
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
    /// <summary>
    /// Uses the same namespace and session mode as the badge contract, so both share one message
    /// namespace.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface ICommentService2
    {
        [OperationContract]
        CommentSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        CommentPageBlock NextPageBlock(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast);
        [OperationContract]
        IEnumerable<Comment> GetPageItems(CallContext cntx, CommentSet set, QueryExpresion qexpr, Comment prevlast);
        [OperationContract]
        ChangeOpResults<CommentUpdateResult> AddOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities);
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, CommentSet set, Comment[] entities);
        [OperationContract]
        long QueryEntityCount(CallContext cntx, CommentSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Comment> QueryDatabase(CallContext cntx, CommentSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Comment> QueryDatabaseLimited(CallContext cntx, CommentSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        long ConstraintQueryEntityCount(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, CommentSet set, CommentSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Comment> ConstraintQuery(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Comment> ConstraintQueryLimited(CallContext cntx, CommentSet set, CommentSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Comment carries two references, so it gets both a Post resolver and a User resolver.
        /// </summary>
        [OperationContract]
        Post MaterializePostRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Comment entity);
        [OperationContract]
        User MaterializeUserRef(CallContext cntx, GarreLix.RDB.Data.StackExchange.Comment entity);
        /// <summary>
        /// Lists constraint sets page by page: max limits the count and nextId names where the next
        /// batch continues.
        /// </summary>
        [OperationContract]
        CommentSetConstraintsColl QuerySetConstraints(CallContext cntx, CommentSet set, QueryExpresion qexpr, int max, string nextId);
        [OperationContract]
        Comment LoadEntityByKey(CallContext cntx, int _Id);
        [OperationContract]
        Comment LoadEntityGraphRecurs(CallContext cntx, int _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// _UserId is nullable here, unlike the badge lookup, so a comment's natural key may lack a
        /// user.
        /// </summary>
        [OperationContract]
        List<Comment> LoadEntityByNature(CallContext cntx, int _PostId, Nullable<int> _UserId, DateTime _CreationDate);
        /// <summary>
        /// Loads only the text for one comment by key, without loading the whole entity.
        /// </summary>
        [OperationContract]
        string LoadEntityText(CallContext cntx, int _Id);

        //
        // token optioning
        //
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
    
}
#pragma warning restore 1591
