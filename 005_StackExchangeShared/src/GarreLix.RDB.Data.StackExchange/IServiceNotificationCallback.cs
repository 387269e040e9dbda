/*
 * Defines the one-way callback a service calls, without awaiting a reply, to report entity set
 * changes.
 */
namespace GarreLix.RDB.Data.StackExchange
{
	using System;

	using System.ServiceModel;


public interface IServiceNotificationCallback
{
	[OperationContract(IsOneWay = true)]
	void EntityChanged(EntitySetType SetType, Int32 Status, String Entity);
}

}/* namespace GarreLix.RDB.Data.StackExchange */
