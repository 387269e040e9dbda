namespace GarreLix.RDB.Data.StackExchange
{
	using System.Linq;
	using System.ServiceModel;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Runtime.Serialization.Json;


[ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
public partial interface IPostTypeService2
{
	/// <param name="filter">EntitySetFilter defined by the client to be applied to the source set.</param>
	/// <returns>Complete descriptor object that indicates all parameters/queries and operation methods that are
	/// to be used within the EntitySet. This can completely eliminate the need for other Entity Set information
	/// retrieval methods and allows the service to update outside parties with set information changes via
	/// a notification callback mechanism.</returns>
	[OperationContract]
	PostTypeSet GetSetInfo(CallContext cntx, string filter);

	/// <summary>
	/// Retrieve a PostTypePageBlock, which is just a container for PostType items. Every search client should make it a goal
	/// to read as much as possible with the following parameters. The maximum number will be determined in \"PostTypeSet\" by the
	/// PageBlockSize value in the GetSetInfo call. You can ask for less, but the API will return a maximum amount. When paging
	/// Query results, because the nature of the transaction volatility, this function also takes a prevlast parameter to indicate
	/// the end of the previously returned cursor set.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	/// <param name="prevlast">Set this to the last PostType returned from the result set of the NextPageBlock call. For the first
	/// page and with no sort/group instructions, leave this null.</param>
	[OperationContract]
	PostTypePageBlock NextPageBlock(
		CallContext cntx,
		PostTypeSet set, 
		QueryExpresion qexpr,
		PostType prevlast);
	
	/// <summary>
	/// Obtain the list of records managed by the PostType set without incrementing the paging block index counters. This call
	/// is useful when another service is managing the process of continual updates. The maximum items returned will be controlled by
	/// a service setting defined in the PostTypeSet object returned by the GetSetInfo method.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	/// <param name="prevlast">Set this to the last PostType returned from the result set of the NextPageBlock call. For the first
	/// page and with no sort/group instructions, leave this null.</param>
	[OperationContract]
	IEnumerable<PostType> GetPageItems(
		CallContext cntx,
		PostTypeSet set, 
		QueryExpresion qexpr,
		PostType prevlast);

	/// <summary>
	/// Adds or updates the members of the passed entity set. The entities param is an array of PostType object items. The PostType key component is set to 0
	/// to indicate a request to add each new entry. Each resulting member of PostType will indicate the operation result.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	[OperationContract]
	ChangeOpResults<PostTypeUpdateResult> AddOrUpdateEntities(
		CallContext cntx,
		PostTypeSet set,
		PostType[] entities);

	/// <summary>
	/// Adds or updates the members of the passed entity set using a queued approach requiring no acknowledgement of the results.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	[OperationContract]
	void EnqueueNewOrUpdateEntities(
		CallContext cntx,
		PostTypeSet set,
		PostType[] entities);
		
	/// <summary>
	/// Returns a count of all entities for the given query.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	long QueryEntityCount(
		CallContext cntx,
		PostTypeSet set,
		QueryExpresion qexpr);

	/// <summary>
	/// Obtain an entity collection of PostType objects that satisfies the query. The maximum query return will be restricted by the
	/// PostTypeSet.PageBlockSize parameter or the MaximumQueryResult size. This query method can also introduce problems with the
	/// the client if the query result is too large. If the result set exceeds underlying threshold parameters this method will throw.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	IEnumerable<PostType> QueryDatabase(
		CallContext cntx,
		PostTypeSet set,
		QueryExpresion qexpr);
		
	/// <summary>
	/// This Query version allows the client to completely configure how the return response is handled when the request
	/// size exceeds either the service maximum of the PostTypeSet.MaximumQueryResult size.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTypeSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	/// <param name="maxRecords">Sets the maximum record size. 0 = service maximum 1...n = requested maximum limit.</param>
	[OperationContract]
	IEnumerable<PostType> QueryDatabaseLimited(
		CallContext cntx,
		PostTypeSet set,
		QueryExpresion qexpr,
		int maxRecords);

	[OperationContract]
	PostSet MaterializePosts(
		CallContext cntx,			
		PostType entity);		
		
	[OperationContract]
	IEnumerable<Post> MaterializeAllPosts(
		CallContext cntx,			
		PostType entity);		

	/// <summary>
	/// Using the supplied key paramters, this method will locate the data store entity and return that entity to the client.
	/// If the store has no corresponding entity matching the PostType key, this method will return null.
	/// </summary>
	[OperationContract]
	PostType LoadEntityByKey(
		CallContext cntx,
		byte _Id);

	/// <summary>
	/// Using the supplied key paramters and the specified EntitySetType elements, this method will 
	/// attempt to drill down into and initialize the PostType graph.
	/// </summary>
	[OperationContract]
	PostType LoadEntityGraphRecurs(
		CallContext cntx,
		byte _Id,
		EntitySetType[] excludedSets,
		EntitySetRelation[] futherDrillSets);

	[OperationContract]
	List<PostType> LoadEntityByNature(
		CallContext cntx,
					string _Name);
						
	/// <summary>
	/// Obtain set of acceptable sorting option tokens.
	/// </summary>
	[OperationContract]
	TokenOptions GetNextSorterOps(
		CallContext cntx,
		List<QToken> sorters);

	/// <summary>
	/// Obtain set of acceptable filtering option tokens.
	/// </summary>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	/// <param name="tkstr">The scanned string that you wish to have a list of option able values to parse.</param>
	[OperationContract]
	TokenOptions GetNextFilterOps(
		CallContext cntx,
		QueryExpresion qexpr,
		string tkstr);
}
}/* namespace GarreLix.RDB.Data.StackExchange */
