/*
 * Declares the WCF service contract for post records, the largest of these contracts. Beyond the
 * shared pattern (set info, paging, counts, queries, constrained queries, writes, lookups and
 * token suggestions) it loads the records a post refers to, the sets of comments, post histories,
 * posts, post tags and votes that refer to a post, and post trees through EntityAbs of Post nodes.
 * Each operation takes a CallContext first and is a JSON POST with a wrapped body, so parameter
 * names are part of the wire format. The body text is fetched separately by key.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// The Namespace qualifies this contract's names in metadata and messages and must match on
    /// clients; SessionMode.Allowed permits sessions without requiring them.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostService
    {
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostPageBlock NextPageBlock(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> GetPageItems(CallContext cntx, PostSet set, QueryExpresion qexpr, Post prevlast);
        /// <summary>
        /// Returns a ChangeOpResults of PostUpdateResult; EnqueueNewOrUpdateEntities below takes
        /// the same arguments, returns void and, not being IsOneWay, still waits for a reply
        /// without data.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<PostUpdateResult> AddOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostSet set, Post[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, PostSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> QueryDatabase(CallContext cntx, PostSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> QueryDatabaseLimited(CallContext cntx, PostSet set, QueryExpresion qexpr, int maxRecords);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long ConstraintQueryEntityCount(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr);
        /// <summary>
        /// Takes an array of PostSetConstraints and returns an array of ConstraintsPtr for them,
        /// one request for many constraint sets.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ConstraintsPtr[] ConstraintsFindMatches(CallContext cntx, PostSet set, PostSetConstraints[] cnstSets, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> ConstraintQuery(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> ConstraintQueryLimited(CallContext cntx, PostSet set, PostSetConstraints constraints, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Returns a Post for a Post, a reference from a post to another post, next to the PostType
        /// reference below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post MaterializeUpperRef(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostType MaterializePostTypeRef(CallContext cntx, Post entity);
        /// <summary>
        /// A Post refers to a User in two ways, so there are two loaders, one named for
        /// LastEditorUserId and one for OwnerUserId; each takes the whole Post.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUser_LastEditorUserId(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User MaterializeUser_OwnerUserId(CallContext cntx, Post entity);
        /// <summary>
        /// Returns a PostSetConstraintsColl, taking an int max and a string nextId after the set
        /// and query expression.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSetConstraintsColl QuerySetConstraints(CallContext cntx, PostSet set, QueryExpresion qexpr, int max, string nextId);
        /// <summary>
        /// From here each related record kind has a pair of operations: Materialize with the plural
        /// name returns a set type (CommentSet, PostHistorySet, PostSet, PostTagSet, VoteSet) and
        /// MaterializeAll returns the records themselves as an IEnumerable, sent as a JSON array.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CommentSet MaterializeComments(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> MaterializeAllComments(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistorySet MaterializePostHistorys(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, Post entity);
        /// <summary>
        /// MaterializePosts and MaterializeAllPosts go from a Post to other Post records, the
        /// reverse direction of MaterializeUpperRef.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSet MaterializePosts(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> MaterializeAllPosts(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTagSet MaterializePostTags(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteSet MaterializeVotes(CallContext cntx, Post entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, Post entity);
        /// <summary>
        /// Int32 is the same type as int, so the key is sent as a plain JSON number named "_Id".
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Post LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// _PostTypeId is a Byte and must fit 0 to 255; _OwnerUserId is nullable and may be null;
        /// _CreationDate uses the "\/Date(milliseconds)\/" JSON form of DataContractJsonSerializer.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<Post> LoadEntityByNature(CallContext cntx, Byte _PostTypeId, Nullable<Int32> _OwnerUserId, String _Title, DateTime _CreationDate);
        /// <summary>
        /// The hierarchy operations trade in EntityAbs of Post nodes: LoadEntitySetRoots takes only
        /// the context, LoadEntityParent and LoadEntityChildren take a node, and the two Recurs
        /// operations take a Post.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<EntityAbs<Post>> LoadEntitySetRoots(CallContext cntx);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        EntityAbs<Post> LoadEntityParent(CallContext cntx, EntityAbs<Post> node);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<EntityAbs<Post>> LoadEntityChildren(CallContext cntx, EntityAbs<Post> node);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        EntityAbs<Post> LoadEntityFullHierarchyRecurs(CallContext cntx, Post entity);
        /// <summary>
        /// Takes the Post plus two ints, uplev and lowlev, unlike LoadEntityFullHierarchyRecurs,
        /// which takes the Post alone.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        EntityAbs<Post> LoadEntityHierarchyRecurs(CallContext cntx, Post entity, int uplev, int lowlev);
        /// <summary>
        /// Returns only the body string for a key, so a caller can fetch it without loading the
        /// whole Post.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string LoadEntityBody(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        /// <summary>
        /// GetNextSorterOps works from the QToken sorters chosen so far and GetNextFilterOps from a
        /// query expression and a token string; both return TokenOptions.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
