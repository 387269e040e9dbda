// Stands in for Microsoft.AspNet.SignalR (GlobalHost.ConnectionManager.GetHubContext<T>(), IHubContext.Clients.All / .Group(name)),
// which NuGet does not serve here. Nothing is pushed to browsers: each hub type has one HubContext, and every call made on its
// clients (e.g. Clients.Group("Tag").entityChanged(update)) is kept, in order, in that context's Sent list for a caller to read;
// the list holds the last 100 calls, so a running server does not keep every update it ever announced.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub { }

    public interface IHubContext { IHubConnectionContext Clients { get; } }

    public interface IHubConnectionContext
    {
        dynamic All { get; }
        dynamic Group(string groupName);
    }

    public interface IConnectionManager { IHubContext GetHubContext<T>() where T : Hub; }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new HubConnectionManager();
    }

    /// <summary>A client call: Group is null for Clients.All.</summary>
    public class SentMessage
    {
        public string Group;
        public string Method;
        public object[] Args;
    }

    public class HubContext : IHubContext, IHubConnectionContext
    {
        /// <summary>Lock it while reading: repositories send from several threads.</summary>
        public readonly List<SentMessage> Sent = new List<SentMessage>();

        public IHubConnectionContext Clients { get { return this; } }
        public dynamic All { get { return new ClientsProxy(this, null); } }
        public dynamic Group(string groupName) { return new ClientsProxy(this, groupName); }
    }

    class ClientsProxy : DynamicObject
    {
        readonly HubContext hub;
        readonly string group;

        public ClientsProxy(HubContext hub, string group) { this.hub = hub; this.group = group; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            lock (hub.Sent)
            {
                hub.Sent.Add(new SentMessage { Group = group, Method = binder.Name, Args = args });
                if (hub.Sent.Count > 100) hub.Sent.RemoveAt(0);
            }
            result = null;
            return true;
        }
    }

    class HubConnectionManager : IConnectionManager
    {
        readonly ConcurrentDictionary<Type, HubContext> contexts = new ConcurrentDictionary<Type, HubContext>();

        public IHubContext GetHubContext<T>() where T : Hub { return contexts.GetOrAdd(typeof(T), t => new HubContext()); }
    }
}
