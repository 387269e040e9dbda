/*
 * Declares the user entity set's service contract, with each operation exposed both as a WCF
 * operation and as a JSON POST whose body wraps the arguments by parameter name. A UserSet from
 * GetSetInfo feeds the paging, counting, query and update calls. Users are loaded by Int32 key, by
 * creation date and display name, or as a graph. Six pairs of materialize calls walk from one User
 * to its badges, comments, post histories, owned posts, last-edited posts and votes.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed permits but does not require a session, so bindings without sessions can
    /// host this contract too.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.galrilix.com/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IUserService
    {
        /// <summary>
        /// The Wrapped body style names request JSON members after the parameters, here cntx and
        /// filter, so a parameter rename changes the wire format; the same holds for every
        /// operation declared below.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        UserSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// NextPageBlock returns a UserPageBlock, while GetPageItems, with the same four arguments,
        /// returns only the User items; both take a User from the prior page as prevlast.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        UserPageBlock NextPageBlock(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<User> GetPageItems(CallContext cntx, UserSet set, QueryExpresion qexpr, User prevlast);
        /// <summary>
        /// AddOrUpdateEntities returns ChangeOpResults&lt;UserUpdateResult&gt; for the batch,
        /// whereas EnqueueNewOrUpdateEntities takes the same three arguments and returns void,
        /// leaving the caller without results.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<UserUpdateResult> AddOrUpdateEntities(CallContext cntx, UserSet set, User[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, UserSet set, User[] entities);
        /// <summary>
        /// The count comes back as a long, so totals beyond the Int32 range still fit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, UserSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<User> QueryDatabase(CallContext cntx, UserSet set, QueryExpresion qexpr);
        /// <summary>
        /// maxRecords is the only argument that sets this apart from QueryDatabase.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<User> QueryDatabaseLimited(CallContext cntx, UserSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Each relation has a pair of calls: the first returns the related set descriptor, such as
        /// BadgeSet, and the MaterializeAll variant returns the related entities themselves, such
        /// as Badge items.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        BadgeSet MaterializeBadges(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Badge> MaterializeAllBadges(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CommentSet MaterializeComments(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Comment> MaterializeAllComments(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostHistorySet MaterializePostHistorys(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostHistory> MaterializeAllPostHistorys(CallContext cntx, User entity);
        /// <summary>
        /// Users relate to posts twice, so the suffix tells the two relations apart:
        /// Post_OwnerUserIds here and Post_LastEditorUserIds below each have their own set and item
        /// calls.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSet MaterializePost_OwnerUserIds(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> MaterializeAllPost_OwnerUserIds(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSet MaterializePost_LastEditorUserIds(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> MaterializeAllPost_LastEditorUserIds(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteSet MaterializeVotes(CallContext cntx, User entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, User entity);
        /// <summary>
        /// Keys are Int32 for both the single load and the graph load, which also takes
        /// EntitySetType and EntitySetRelation arrays.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User LoadEntityByKey(CallContext cntx, Int32 _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        User LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Matches on a DateTime creation date together with a display name and returns a List, so
        /// several users or none may come back.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<User> LoadEntityByNature(CallContext cntx, DateTime _CreationDate, String _DisplayName);
        /// <summary>
        /// Returns one String for a user id instead of a whole User, so the caller receives that
        /// text without a User object.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        String LoadEntityAboutMe(CallContext cntx, Int32 _Id);
        /// <summary>
        /// One helper takes the chosen sorters and the other a QueryExpresion plus a scanned
        /// string, and both return TokenOptions.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, String tkstr);
    }
}
