/*
 * Declares the vote-type entity set's service contract, with each operation exposed both as a WCF
 * operation and as a JSON POST whose arguments are wrapped by parameter name. A VoteTypeSet from
 * GetSetInfo feeds the paging, counting, query and update calls. Vote types are looked up by a
 * byte key or by name. The votes of one VoteType are reached through MaterializeVotes and
 * MaterializeAllVotes.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace GarreLix.RDB.Data.StackExchange
{
    /// <summary>
    /// SessionMode.Allowed accepts both sessionful and sessionless bindings.
    /// </summary>
    [ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
    public interface IVoteTypeService
    {
        /// <summary>
        /// The Wrapped body style names the request JSON members after the parameters, cntx and
        /// filter here, so renaming one changes what every JSON client must send.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteTypeSet GetSetInfo(CallContext cntx, string filter);
        /// <summary>
        /// Both paging calls take the same four arguments; NextPageBlock wraps the items in a
        /// VoteTypePageBlock, while GetPageItems returns them bare.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteTypePageBlock NextPageBlock(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<VoteType> GetPageItems(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, VoteType prevlast);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        ChangeOpResults<VoteTypeUpdateResult> AddOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities);
        /// <summary>
        /// Returns void, unlike AddOrUpdateEntities, so callers get no VoteTypeUpdateResult back.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        void EnqueueNewOrUpdateEntities(CallContext cntx, VoteTypeSet set, VoteType[] entities);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        long QueryEntityCount(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<VoteType> QueryDatabase(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr);
        /// <summary>
        /// Identical to QueryDatabase except for the int maxRecords limit.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<VoteType> QueryDatabaseLimited(CallContext cntx, VoteTypeSet set, QueryExpresion qexpr, int maxRecords);
        /// <summary>
        /// MaterializeVotes returns the VoteSet descriptor for this type's votes, while
        /// MaterializeAllVotes returns the Vote items themselves.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteSet MaterializeVotes(CallContext cntx, VoteType entity);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        IEnumerable<Vote> MaterializeAllVotes(CallContext cntx, VoteType entity);
        /// <summary>
        /// The key is a byte, so ids range only from 0 to 255; an id such as 300 cannot be
        /// expressed in a call to this method or to LoadEntityGraphRecurs.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteType LoadEntityByKey(CallContext cntx, byte _Id);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        VoteType LoadEntityGraphRecurs(CallContext cntx, byte _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
        /// <summary>
        /// Matches on a string name and returns a List, so the answer may hold zero or several vote
        /// types.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        List<VoteType> LoadEntityByNature(CallContext cntx, string _Name);
        /// <summary>
        /// Sort options derive from the sorters chosen so far, and filter options from the
        /// expression and the scanned tkstr.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, string tkstr);
    }
}
