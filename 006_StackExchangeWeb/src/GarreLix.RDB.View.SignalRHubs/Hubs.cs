using Microsoft.AspNet.SignalR;

namespace GarreLix.RDB.View.SignalRHubs
{
  // entity changes of the sets published to clients (cud-subscriptions/clients), one group per set name
  public class NotificationHub : Hub { }

  // entity changes of the sets published to peers (cud-subscriptions/peers), one group per set name
  public class DataSyncHub : Hub { }

  // every entity change, when DataSourceMonitoring is on
  public class MonitorHub : Hub { }
}
