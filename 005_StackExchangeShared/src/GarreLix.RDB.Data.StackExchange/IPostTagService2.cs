namespace GarreLix.RDB.Data.StackExchange
{
	using System.Linq;
	using System.ServiceModel;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;
	using System.Runtime.Serialization.Json;


[ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", SessionMode = SessionMode.Allowed)]
public partial interface IPostTagService2
{
	/// <param name="filter">EntitySetFilter defined by the client to be applied to the source set.</param>
	/// <returns>Complete descriptor object that indicates all parameters/queries and operation methods that are
	/// to be used within the EntitySet. This can completely eliminate the need for other Entity Set information
	/// retrieval methods and allows the service to update outside parties with set information changes via
	/// a notification callback mechanism.</returns>
	[OperationContract]
	PostTagSet GetSetInfo(CallContext cntx, string filter);

	/// <summary>
	/// Retrieve a PostTagPageBlock, which is just a container for PostTag items. Every search client should make it a goal
	/// to read as much as possible with the following parameters. The maximum number will be determined in \"PostTagSet\" by the
	/// PageBlockSize value in the GetSetInfo call. You can ask for less, but the API will return a maximum amount. When paging
	/// Query results, because the nature of the transaction volatility, this function also takes a prevlast parameter to indicate
	/// the end of the previously returned cursor set.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="prevlast">Set this to the last PostTag returned from the result set of the NextPageBlock call. For the first
	/// page and with no sort/group instructions, leave this null.</param>
	[OperationContract]
	PostTagPageBlock NextPageBlock(
		CallContext cntx,
		PostTagSet set, 
		QueryExpresion qexpr,
		PostTag prevlast);
	
	/// <summary>
	/// Obtain the list of records managed by the PostTag set without incrementing the paging block index counters. This call
	/// is useful when another service is managing the process of continual updates. The maximum items returned will be controlled by
	/// a service setting defined in the PostTagSet object returned by the GetSetInfo method.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="prevlast">Set this to the last PostTag returned from the result set of the NextPageBlock call. For the first
	/// page and with no sort/group instructions, leave this null.</param>
	[OperationContract]
	IEnumerable<PostTag> GetPageItems(
		CallContext cntx,
		PostTagSet set, 
		QueryExpresion qexpr,
		PostTag prevlast);

	/// <summary>
	/// Adds or updates the members of the passed entity set. The entities param is an array of PostTag object items. The PostTag key component is set to 0
	/// to indicate a request to add each new entry. Each resulting member of PostTag will indicate the operation result.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	[OperationContract]
	ChangeOpResults<PostTagUpdateResult> AddOrUpdateEntities(
		CallContext cntx,
		PostTagSet set,
		PostTag[] entities);

	/// <summary>
	/// Adds or updates the members of the passed entity set using a queued approach requiring no acknowledgement of the results.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	[OperationContract]
	void EnqueueNewOrUpdateEntities(
		CallContext cntx,
		PostTagSet set,
		PostTag[] entities);
		
	/// <summary>
	/// Returns a count of all entities for the given query.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	long QueryEntityCount(
		CallContext cntx,
		PostTagSet set,
		QueryExpresion qexpr);

	/// <summary>
	/// Obtain an entity collection of PostTag objects that satisfies the query. The maximum query return will be restricted by the
	/// PostTagSet.PageBlockSize parameter or the MaximumQueryResult size. This query method can also introduce problems with the
	/// the client if the query result is too large. If the result set exceeds underlying threshold parameters this method will throw.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	IEnumerable<PostTag> QueryDatabase(
		CallContext cntx,
		PostTagSet set,
		QueryExpresion qexpr);
		
	/// <summary>
	/// This Query version allows the client to completely configure how the return response is handled when the request
	/// size exceeds either the service maximum of the PostTagSet.MaximumQueryResult size.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	/// <param name="maxRecords">Sets the maximum record size. 0 = service maximum 1...n = requested maximum limit.</param>
	[OperationContract]
	IEnumerable<PostTag> QueryDatabaseLimited(
		CallContext cntx,
		PostTagSet set,
		QueryExpresion qexpr,
		int maxRecords);

	/// <summary>
	/// Returns a count of all entities for the given constraint/query.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="constraints">Optional constraints. When omitted this call results that in a QueryDatabase(set,qexpr) return.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	long ConstraintQueryEntityCount(
		CallContext cntx,
		PostTagSet set,
		PostTagSetConstraints constraints,
		QueryExpresion qexpr);

	/// <summary>
	/// Given a set of constraint configurations, this method will attempt to find all that will result in an exact match or partial
	/// match in direct set order.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="cnstSets">These constraints are an ordered set from most priority to least. All constraints are matched for a complete match.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	[OperationContract]
	ConstraintsPtr[] ConstraintsFindMatches(
		CallContext cntx,
		PostTagSet set,
		PostTagSetConstraints[] cnstSets,
		QueryExpresion qexpr);

	/// <summary>
	/// Obtain an entity collection of PostTag objects that satisfies the constraint query.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="constraints">Optional constraints. When omitted this call results that in a QueryDatabase(set,qexpr) return.</param>
	[OperationContract]
	IEnumerable<PostTag> ConstraintQuery(
		CallContext cntx,
		PostTagSet set,
		PostTagSetConstraints constraints,
		QueryExpresion qexpr);
		
	/// <summary>
	/// This Query version allows the client to completely configure how the return response is handled when the request
	/// size exceeds either the service maximum of the PostTagSet.MaximumQueryResult size.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="constraints">Optional constraints. When omitted this call results that in a QueryDatabase(set,qexpr) return.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	/// <param name="maxRecords">Sets the maximum record size. 0 = service maximum. 1..n = requested maximum limit.</param>
	[OperationContract]
	IEnumerable<PostTag> ConstraintQueryLimited(
		CallContext cntx,
		PostTagSet set,
		PostTagSetConstraints constraints,
		QueryExpresion qexpr,
		int maxRecords);

	[OperationContract]
	Post MaterializePostRef(
		CallContext cntx,			
		PostTag entity);		

	[OperationContract]
	Tag MaterializeTagRef(
		CallContext cntx,			
		PostTag entity);		

	/// <summary>
	/// Using the supplied parameters restricting the range of accepted entities, this method will deduce the best set of constraints to prescribe
	/// what changes the client should apply to obtain the smallest volume of data to reform it's client side container collections that match
	/// against the supplied query expression.
	/// </summary>
	/// <param name="set">Set this from the GetSetInfo returned PostTagSet object.</param>
	/// <param name="qexpr">Optional QueryExpression to be sent when performing a filtered query.</param>
	/// <param name="max">Constrains hiearchy constraint collision resolution.</param>
	/// <param name="nextId">Constrain constraint collision resolution.</param>
	[OperationContract]
	PostTagSetConstraintsColl QuerySetConstraints(
		CallContext cntx,
		PostTagSet set, 
		QueryExpresion qexpr,
		int max,
		string nextId);

	/// <summary>
	/// Using the supplied key paramters, this method will locate the data store entity and return that entity to the client.
	/// If the store has no corresponding entity matching the PostTag key, this method will return null.
	/// </summary>
	[OperationContract]
	PostTag LoadEntityByKey(
		CallContext cntx,
		int _PostId, 
		int _TagId);

	/// <summary>
	/// Using the supplied key paramters and the specified EntitySetType elements, this method will 
	/// attempt to drill down into and initialize the PostTag graph.
	/// </summary>
	[OperationContract]
	PostTag LoadEntityGraphRecurs(
		CallContext cntx,
		int _PostId,
		int _TagId,
		EntitySetType[] excludedSets,
		EntitySetRelation[] futherDrillSets);

	[OperationContract]
	List<PostTag> LoadEntityByNature(
		CallContext cntx,
		int _PostId,
		int _TagId);
						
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
