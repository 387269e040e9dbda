/*
 * Declares the WCF contract for PostType entities, exposed as JSON POST operations in the same
 * wrapped style as IPostTagService. A PostType is identified by a byte, so keys can run only from
 * 0 to 255. LoadEntityByNature looks a type up by its _Name string instead. Besides the shared
 * set, paging, query and update calls, its only navigation is the Posts relation, the reverse of
 * Post's PostTypeRef. There are no constraint or hierarchy operations.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// The namespace is shared with the other StackExchange contracts and goes into every action
    /// name, so client and host must agree on it exactly.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IPostTypeService
    {
        /// <summary>
        /// With Wrapped style, each parameter is a named member of the JSON request object, and the
        /// reply sits under GetSetInfoResult.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTypeSet GetSetInfo(CallContext cntx, string filter);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostTypePageBlock NextPageBlock(CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostType> GetPageItems(CallContext cntx, PostTypeSet set, QueryExpresion qexpr, PostType prevlast);
        /// <summary>
        /// AddOrUpdateEntities returns a ChangeOpResults of PostTypeUpdateResult.
        /// EnqueueNewOrUpdateEntities below returns nothing.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<PostTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, PostTypeSet set, PostType[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, PostTypeSet set, PostType[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, PostTypeSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostType> QueryDatabase(CallContext cntx, PostTypeSet set, QueryExpresion qexpr);
        /// <summary>
        /// QueryDatabaseLimited adds maxRecords to QueryDatabase. For the same parameter in
        /// IPostTagService2, 0 means the service maximum.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<PostType> QueryDatabaseLimited(CallContext cntx, PostTypeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// Given one PostType, the Set form returns a PostSet for the posts that reference it.
        /// MaterializeAllPosts returns those Post items directly.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostSet MaterializePosts(CallContext cntx, PostType entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Post> MaterializeAllPosts(CallContext cntx, PostType entity);
        /// <summary>
        /// _Id is a byte, so JSON clients must send a number from 0 to 255. A value such as 300
        /// cannot bind to this parameter.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostType LoadEntityByKey(CallContext cntx, byte _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        PostType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// This lookup is by _Name, not by key, and returns a List, so the caller handles zero, one
        /// or several matches.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<PostType> LoadEntityByNature(CallContext cntx, string _Name);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        /// <summary>
        /// Each call is given the tokens or expression built so far and returns the options allowed
        /// next.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
