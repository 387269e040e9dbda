/*
 * Declares the WCF service contract for tag entities, with a CallContext as the first argument of
 * every operation. Set info, paged reads, counting and querying take the TagSet and a
 * QueryExpresion, while writes go through either AddOrUpdateEntities, which returns results, or
 * EnqueueNewOrUpdateEntities, which returns nothing. Related post tags, key lookups, a recursive
 * graph load and token-option helpers for building sorters and filters complete the contract.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using GarreLix.RDB.Data.StackExchange;

namespace GarreLix.RDB.Data.StackExchange
{
   /// <summary>
   /// SessionMode.Allowed lets bindings both with and without session support host this contract,
   /// so an operation cannot count on a session being present.
   /// </summary>
   [ServiceContract(Namespace = "http://relationaldb.galrilix.com/StackExchange/", SessionMode=SessionMode.Allowed)]
   public interface ITagService2
   {
       [OperationContract]
       TagSet GetSetInfo(CallContext cntx, string filter);

       [OperationContract]
       TagPageBlock NextPageBlock(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast);

       [OperationContract]
       IEnumerable<Tag> GetPageItems(CallContext cntx, TagSet set, QueryExpresion qexpr, Tag prevlast);

       [OperationContract]
       ChangeOpResults<TagUpdateResult> AddOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities);

       /// <summary>
       /// Returns void, so unlike AddOrUpdateEntities the caller gets no per-entity outcome from
       /// this call.
       /// </summary>
       [OperationContract]
       void EnqueueNewOrUpdateEntities(CallContext cntx, TagSet set, Tag[] entities);

       [OperationContract]
       long QueryEntityCount(CallContext cntx, TagSet set, QueryExpresion qexpr);

       [OperationContract]
       IEnumerable<Tag> QueryDatabase(CallContext cntx, TagSet set, QueryExpresion qexpr);

       [OperationContract]
       IEnumerable<Tag> QueryDatabaseLimited(CallContext cntx, TagSet set, QueryExpresion qexpr, int maxRecords);

       [OperationContract]
       PostTagSet MaterializePostTags(CallContext cntx, Tag entity);

       [OperationContract]
       IEnumerable<PostTag> MaterializeAllPostTags(CallContext cntx, Tag entity);
       [OperationContract]
       Tag LoadEntityByKey(CallContext cntx, Int32 _Id);
       [OperationContract]
       Tag LoadEntityGraphRecurs(CallContext cntx, Int32 _Id, EntitySetType[] excludedSets, EntitySetRelation[] futherDrillSets);
       [OperationContract]
       List<Tag> LoadEntityByNature(CallContext cntx, String _TagName);
       [OperationContract]
       TokenOptions GetNextSorterOps(CallContext cntx, List<QToken> sorters);

       [OperationContract]
       TokenOptions GetNextFilterOps(CallContext cntx, QueryExpresion qexpr, String tkstr);

   }
}
