/*
 * Wires an in-memory StackExchange repository into the data service and turns each entity change
 * it raises into SignalR pushes. RegisterServices has to run first, because it attaches
 * DataEntityUpdated to the repository's EntityUpdated event. On each change the handler checks two
 * publication configs, read lazily from the configuration file. Clients get JSON entity data
 * through the notification hub and peers through the data-sync hub, each in a group named after
 * the set type. A separate app setting turns on a broadcast of every change to all monitor hub
 * clients.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;

using GarreLix.RDB.Data.StackExchange;
using Microsoft.AspNet.SignalR;

using GarreLix.RDB.View.SignalRHubs;
using GarreLix.RDB.View.Config;

namespace GarreLix.RDB.View.App_Start
{
  public static class DepInjectBootstrap
  {
    /// <summary>
    /// Nullable so that "not read yet" is distinct from false; once read, the value is kept for the
    /// life of the process.
    /// </summary>
    private static Nullable<bool> _dataSourceMonitoring = null;
    private static PublicationConfig _clientsSubConfig = null;
    private static PublicationConfig _peersSubConfig = null;

    /// <summary>
    /// Each access asks GlobalHost's connection manager for the hub context again instead of
    /// holding one.
    /// </summary>
    private static IHubContext NoticeContext { get { return GlobalHost.ConnectionManager.GetHubContext<NotificationHub>(); } }
    private static IHubContext DataSyncContext { get { return GlobalHost.ConnectionManager.GetHubContext<DataSyncHub>(); } }
    private static IHubContext DataMonitorContext { get { return GlobalHost.ConnectionManager.GetHubContext<MonitorHub>(); } }

    public static void RegisterServices()
    {
      // The handler below is attached to this new instance, so events raised by any earlier
      // RepoFamily instance no longer reach it.
      StackExchangeServiceImpl.RepoFamily = new GarreLix.RDB.Data.StackExchange.Memory.StackExchangeRepo();
      StackExchangeServiceImpl.RepoFamily.EntityUpdated += DataEntityUpdated;
    }

    public static PublicationConfig ClientsSubConfig
    {
      get
      {
        // A missing or differently typed section makes the "as" cast yield null, so the section is
        // read again on every access until it returns a PublicationConfig.
        if (_clientsSubConfig == null)
          _clientsSubConfig = ConfigurationManager.GetSection("cud-subscriptions/clients") as PublicationConfig;
        return _clientsSubConfig;
      }
    }

    public static PublicationConfig PeersSubConfig
    {
      get
      {
        if (_peersSubConfig == null)
          _peersSubConfig = ConfigurationManager.GetSection("cud-subscriptions/peers") as PublicationConfig;
        return _peersSubConfig;
      }
    }    

    public static bool DataSourceMonitoring
    {
      get
      {
        // Compared after ToLower, so "True" or "TRUE" enable monitoring, while a missing, empty or
        // any other value such as "yes" gives false.
        if (!_dataSourceMonitoring.HasValue)
          _dataSourceMonitoring = (!String.IsNullOrEmpty(ConfigurationManager.AppSettings["DataSourceMonitoring"]) && ConfigurationManager.AppSettings["DataSourceMonitoring"].ToLower() == "true");
        return _dataSourceMonitoring.Value;
      }
    }

    private static void DataEntityUpdated(EntitySetType setType, int status, IDbEntity entity)
    {
      // A set type is published only if it is present in the table and its entry is true; an
      // absent key counts as not published.
      if (ClientsSubConfig.PublishTable.ContainsKey(setType) && ClientsSubConfig.PublishTable[setType])
      {
        var setName = setType.ToString();
        dynamic update = null;
        // status is a bit mask, and the first flag found in the order Added, Updated, Deleted
        // decides the operation. For example, a mask with both the Added and Updated bits set is
        // reported as "added". If none of the three bits is set, update stays null and nothing is
        // sent.
        if ((status & (int)EntityOpStatus.Added) != 0) update = new {setName = setType.ToString(), ident = entity.SignatureString, operation = "added", entity = GetEntityData(setType, entity) };
        else if ((status & (int)EntityOpStatus.Updated) != 0) update = new { setName = setType.ToString(), ident = entity.SignatureString, operation = "updated", entity = GetEntityData(setType, entity) };
        else if ((status & (int)EntityOpStatus.Deleted) != 0) update = new { setName = setType.ToString(), ident = entity.SignatureString, operation = "deleted", entity = GetEntityData(setType, entity) };
        // entityChanged is resolved at run time on the dynamic client proxy. Only connections that
        // joined the group named after the set type receive it.
        if (update != null) NoticeContext.Clients.Group(setName).entityChanged(update);
      }

      if (PeersSubConfig.PublishTable.ContainsKey(setType) && PeersSubConfig.PublishTable[setType])
      {
        var setName = setType.ToString();
        dynamic update = null;
        if ((status & (int)EntityOpStatus.Added) != 0) update = new { setName = setType.ToString(), ident = entity.SignatureString, operation = "added", entity = GetEntityData(setType, entity) };
        else if ((status & (int)EntityOpStatus.Updated) != 0) update = new { setName = setType.ToString(), ident = entity.SignatureString, operation = "updated", entity = GetEntityData(setType, entity) };
        else if ((status & (int)EntityOpStatus.Deleted) != 0) update = new { setName = setType.ToString(), ident = entity.SignatureString, operation = "deleted", entity = GetEntityData(setType, entity) };
        // Peers get the same payload as clients, but through DataSyncHub and only under the peers'
        // own publish table.
        if (update != null) DataSyncContext.Clients.Group(setName).entityChanged(update);
      }

      if (DataSourceMonitoring)
      {
        // Unlike the hub pushes above, the monitor payload carries the entity's ToString text
        // rather than JSON, and every status flag rather than a single operation.
        var entityShallowCopy = entity.ShallowCopy(true);
        DataMonitorContext.Clients.All.entityChanged(new { setName = setType.ToString(), ident = entityShallowCopy.SignatureString, status = GetStatus(status), entity = entityShallowCopy.ToString()});
      }
    }

    private static string GetStatus(int status)
    {
      string result = "";
      // Joins with "|" the name of every enum member whose bits overlap status, in the order
      // Enum.GetNames returns them. For example, Added and Deleted bits both set gives
      // "Added|Deleted", and a status of 0 gives "". A member whose value is 0 can never match,
      // since status & 0 is always 0.
      foreach (string statusStr in Enum.GetNames(typeof(EntityOpStatus)))
      {
        var stat = Enum.Parse(typeof(EntityOpStatus), statusStr);
        if ((status & (int)stat) != 0)
          result += (result == "" ? "" : "|") + statusStr;
      }

      return result;
    }

    /// <summary>
    /// Serializes a typed ShallowCopy(false, true) of the entity to a UTF-8 JSON string, using a
    /// serializer built for that exact type. The "as" cast has to match the entity's runtime type
    /// for the set type passed in.
    /// </summary>
    private static string GetEntityData(EntitySetType setType, IDbEntity entity)
    {
      switch (setType)
      {
        case EntitySetType.Badge:
          var ser1 = new DataContractJsonSerializer(typeof(Badge));
          var instance1 = new MemoryStream();
          ser1.WriteObject(instance1, (entity as Badge).ShallowCopy(false, true));
          // ToArray returns only the bytes written, not the stream's whole internal buffer.
          var js1 = Encoding.UTF8.GetString(instance1.ToArray());
          return js1;

        case EntitySetType.Comment:
          var ser2 = new DataContractJsonSerializer(typeof(Comment));
          var instance2 = new MemoryStream();
          ser2.WriteObject(instance2, (entity as Comment).ShallowCopy(false, true));
          var js2 = Encoding.UTF8.GetString(instance2.ToArray());
          return js2;

        case EntitySetType.PostHistory:
          var ser3 = new DataContractJsonSerializer(typeof(PostHistory));
          var instance3 = new MemoryStream();
          ser3.WriteObject(instance3, (entity as PostHistory).ShallowCopy(false, true));
          var js3 = Encoding.UTF8.GetString(instance3.ToArray());
          return js3;

        case EntitySetType.PostHistoryType:
          var ser4 = new DataContractJsonSerializer(typeof(PostHistoryType));
          var instance4 = new MemoryStream();
          ser4.WriteObject(instance4, (entity as PostHistoryType).ShallowCopy(false, true));
          var js4 = Encoding.UTF8.GetString(instance4.ToArray());
          return js4;

        case EntitySetType.Post:
          var ser5 = new DataContractJsonSerializer(typeof(Post));
          var instance5 = new MemoryStream();
          ser5.WriteObject(instance5, (entity as Post).ShallowCopy(false, true));
          var js5 = Encoding.UTF8.GetString(instance5.ToArray());
          return js5;

        case EntitySetType.PostTag:
          var ser6 = new DataContractJsonSerializer(typeof(PostTag));
          var instance6 = new MemoryStream();
          ser6.WriteObject(instance6, (entity as PostTag).ShallowCopy(false, true));
          var js6 = Encoding.UTF8.GetString(instance6.ToArray());
          return js6;

        case EntitySetType.PostType:
          var ser7 = new DataContractJsonSerializer(typeof(PostType));
          var instance7 = new MemoryStream();
          ser7.WriteObject(instance7, (entity as PostType).ShallowCopy(false, true));
          var js7 = Encoding.UTF8.GetString(instance7.ToArray());
          return js7;

        case EntitySetType.Tag:
          var ser8 = new DataContractJsonSerializer(typeof(Tag));
          var instance8 = new MemoryStream();
          ser8.WriteObject(instance8, (entity as Tag).ShallowCopy(false, true));
          var js8 = Encoding.UTF8.GetString(instance8.ToArray());
          return js8;

        case EntitySetType.User:
          var ser9 = new DataContractJsonSerializer(typeof(User));
          var instance9 = new MemoryStream();
          ser9.WriteObject(instance9, (entity as User).ShallowCopy(false, true));
          var js9 = Encoding.UTF8.GetString(instance9.ToArray());
          return js9;

        case EntitySetType.Vote:
          var ser10 = new DataContractJsonSerializer(typeof(Vote));
          var instance10 = new MemoryStream();
          ser10.WriteObject(instance10, (entity as Vote).ShallowCopy(false, true));
          var js10 = Encoding.UTF8.GetString(instance10.ToArray());
          return js10;

        case EntitySetType.VoteType:
          var ser11 = new DataContractJsonSerializer(typeof(VoteType));
          var instance11 = new MemoryStream();
          ser11.WriteObject(instance11, (entity as VoteType).ShallowCopy(false, true));
          var js11 = Encoding.UTF8.GetString(instance11.ToArray());
          return js11;

        // Set types without a case yield null, so their updates are sent with a null entity field.
        default:
          return null;
      }
    }
  }
}
