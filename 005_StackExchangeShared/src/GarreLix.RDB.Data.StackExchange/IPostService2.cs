/*
 * Declares the WCF service contract for Post entities, and every operation takes a CallContext
 * first. A client gets a PostSet from GetSetInfo and passes it back to the paging, query, count,
 * constraint and update calls, along with an optional QueryExpresion. The navigation and hierarchy
 * calls take a Post the client already holds. MaterializeUpperRef and MaterializePosts both
 * resolve to Post types, so posts can form a tree. No operation here carries a WebInvoke
 * attribute, unlike the PostTag and PostType contracts below.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed accepts both sessionful and sessionless bindings. The namespace becomes
    /// part of every action and message name, so changing it breaks existing clients.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostService2
    {
        [OperationContract]
        PostSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// prevlast is the last Post of the block returned before and acts as the cursor. The same
        /// signature in IPostTagService2 is documented to take null for the first page when there
        /// is no sorting or grouping.
        /// </summary>
        [OperationContract]
        PostPageBlock NextPageBlock(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast);
        [OperationContract]
        IEnumerable<Post> GetPageItems(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast);
        /// <summary>
        /// Only AddOrUpdateEntities reports a result for each entity; the enqueue variant returns
        /// void and gives no outcome.
        /// </summary>
        [OperationContract]
        ChangeOpResults<PostUpdateResult> AddOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities);
        [OperationContract]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities);
        [OperationContract]
        long QueryEntityCount(CallContext cntx, PostSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Post> QueryDatabase(CallContext cntx, PostSet set, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Post> QueryDatabaseLimited(CallContext cntx, PostSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        long ConstraintQueryEntityCount(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostSet set, PostSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Post> ConstraintQuery(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        IEnumerable<Post> ConstraintQueryLimited(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// The four methods returning Post, PostType or User resolve a single referenced entity of
        /// the given Post.
        /// </summary>
        [OperationContract]
        Post MaterializeUpperRef(CallContext cntx, Post entity);
        [OperationContract]
        PostType MaterializePostTypeRef(CallContext cntx, Post entity);
        [OperationContract]
        User MaterializeUser_LastEditorUserId(CallContext cntx, Post entity);
        [OperationContract]
        User MaterializeUser_OwnerUserId(CallContext cntx, Post entity);
        [OperationContract]
        PostSetConstraintsColl QuerySetConstraints(CallContext cntx, PostSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// Each child relation comes as a pair: the Set form returns a set object, and the All form
        /// returns the related items themselves.
        /// </summary>
        [OperationContract]
        CommentSet MaterializeComments(CallContext cntx, Post entity);
        [OperationContract]
        IEnumerable<Comment> MaterializeAllComments(CallContext cntx, Post entity);
        [OperationContract]
        PostHistorySet MaterializePostHistorys(CallContext cntx, Post entity);
        [OperationContract]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, Post entity);
        [OperationContract]
        PostSet MaterializePosts(CallContext cntx, Post entity);
        [OperationContract]
        IEnumerable<Post> MaterializeAllPosts(CallContext cntx, Post entity);
        [OperationContract]
        PostTagSet MaterializePostTags(CallContext cntx, Post entity);
        [OperationContract]
        IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Post entity);
        [OperationContract]
        VoteSet MaterializeVotes(CallContext cntx, Post entity);
        [OperationContract]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, Post entity);
        [OperationContract]
        Post LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        Post LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        [OperationContract]
        List<Post> LoadEntityByNature(CallContext cntx, Byte _PostTypeId, Nullable<Int32> _OwnerUserId, String _Title, DateTime _CreationDate);
        /// <summary>
        /// These operations pass EntityAbs&lt;Post&gt; wrappers so the post tree can be walked one
        /// step at a time. The two Recurs calls load it in one request, and the second is bounded
        /// by the int arguments uplev and lowlev.
        /// </summary>
        [OperationContract]
        IEnumerable<EntityAbs<Post>> LoadEntitySetRoots(CallContext cntx);
        [OperationContract]
        EntityAbs<Post> LoadEntityParent(CallContext cntx, EntityAbs<Post> node);
        [OperationContract]
        IEnumerable<EntityAbs<Post>> LoadEntityChildren(CallContext cntx, EntityAbs<Post> node);
        [OperationContract]
        EntityAbs<Post> LoadEntityFullHierarchyRecurs(CallContext cntx, Post entity);
        [OperationContract]
        EntityAbs<Post> LoadEntityHierarchyRecurs(CallContext cntx, Post entity, int uplev, int lowlev);
        [OperationContract]
        string LoadEntityBody(CallContext cntx, Int32 _Id);
        /// <summary>
        /// Each call takes what the client has built so far and returns TokenOptions: the sorters
        /// list, or qexpr plus the scanned tkstr.
        /// </summary>
        [OperationContract]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
