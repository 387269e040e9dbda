/*
 * Declares the WCF service contract for user entities, with a CallContext as the first argument of
 * every operation. Besides set info, paging, counting, querying and the two write paths, it offers
 * a pair of materialize operations for each related entity kind: one returns a set type and the
 * other returns the related items as a sequence. Single-entity lookups, a recursive graph load, a
 * separate AboutMe fetch and token-option helpers for sorters and filters complete the contract.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// Uses the same contract namespace as the tag contract, so both contracts publish under one
    /// XML namespace.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.galrilix.com/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IUserService2
    {
        [OperationContract]
        UserSet GetSetInfo(CallContext cntx, string filter);

        [OperationContract]
        UserPageBlock NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast);

        [OperationContract]
        IEnumerable<User> GetPageItems(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast);

        [OperationContract]
        ChangeOpResults<UserUpdateResult> AddOrUpdateEntities(CallContext cntx, UserSet set, User[] entities);

        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, UserSet set, User[] entities);

        [OperationContract]
        long QueryEntityCount(CallContext cntx, UserSet set, QueryExpresion qexpr);

        /// <summary>
        /// WCF serializes a returned IEnumerable into the reply message, so the client receives the
        /// whole sequence rather than a lazily evaluated query.
        /// </summary>
        [OperationContract]
        IEnumerable<User> QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr);

        [OperationContract]
        IEnumerable<User> QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords);

        [OperationContract]
        BadgeSet MaterializeBadges(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<Badge> MaterializeAllBadges(CallContext cntx, User entity);

        [OperationContract]
        CommentSet MaterializeComments(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<Comment> MaterializeAllComments(CallContext cntx, User entity);

        [OperationContract]
        PostHistorySet MaterializePostHistorys(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, User entity);

        /// <summary>
        /// Posts relate to users in two ways, so each relation has its own pair of operations, told
        /// apart by the suffix.
        /// </summary>
        [OperationContract]
        PostSet MaterializePost_OwnerUserIds(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<Post> MaterializeAllPost_OwnerUserIds(CallContext cntx, User entity);

        [OperationContract]
        PostSet MaterializePost_LastEditorUserIds(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<Post> MaterializeAllPost_LastEditorUserIds(CallContext cntx, User entity);

        [OperationContract]
        VoteSet MaterializeVotes(CallContext cntx, User entity);

        [OperationContract]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, User entity);
        [OperationContract]
        User LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        User LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Returns a List, so the return type allows zero or several users to match a creation date
        /// and display name.
        /// </summary>
        [OperationContract]
        List<User> LoadEntityByNature(CallContext cntx, DateTime _CreationDate, String _DisplayName);
        [OperationContract]
        String LoadEntityAboutMe(CallContext cntx, Int32 _Id);
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);

        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, String tkstr);

    }
}
