/*
 * Declares the session-level duplex service whose callback contract is
 * IServiceNotificationCallback, so clients on a duplex binding can receive EntityChanged calls.
 * SignInService and InitializeCallContext return a CallContext for use in later calls.
 * SubscribeToUpdates and UnsubscribeToUpdates take a client identifier, and the first also takes
 * the entity set types of interest. Three Boolean operations create, load and save the database.
 */
namespace GarreLix.RDB.Data.StackExchange
{
	using System;

	using System.ServiceModel;


[ServiceContract(Namespace = "http://relationaldb.example/StackExchange/", 
                 SessionMode = SessionMode.Allowed, CallbackContract=typeof(IServiceNotificationCallback))]
public partial interface IStackExchangeService2
{
	[OperationContract]
	CallContext SignInService(
		CallContext cntx,
		CallerCredentials credentials);
		
	[OperationContract]
	void SubscribeToUpdates(
		string clientID,
		EntitySetType[] sets);

	[OperationContract]
	void UnsubscribeToUpdates(string clientID);

	[OperationContract]
	CallContext InitializeCallContext(
		CallContext cntx);
		
	[OperationContract]
	DBInformation GetDatabaseInfo(
		CallContext cntx);

	[OperationContract]
	Boolean CreateDatabase(
		CallContext cntx);

	[OperationContract]
	Boolean LoadDatabase(
		CallContext cntx);

	[OperationContract]
	Boolean SaveDatabase(
		CallContext cntx);
}
}/* namespace GarreLix.RDB.Data.StackExchange */
