/*
 * Checks that adding a tag and a badge notifies only the listeners meant for the tag. One test
 * subscribes a duplex net.tcp client to Tag updates and records the set types of its callbacks,
 * both before and after unsubscribing. The other test turns off Badge publishing in both
 * subscription configs during the adds, then inspects the messages recorded by the two SignalR hub
 * contexts. Each test calls Start first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using GarreLix.RDB.Data.StackExchange;
using GarreLix.RDB.View;
using GarreLix.RDB.View.App_Start;
using GarreLix.RDB.View.SignalRHubs;
using Microsoft.AspNet.SignalR;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Change notifications of an add: duplex net.tcp subscribers of StackExchangeService2, and the SignalR hubs per cud-subscriptions.
    /// </summary>
    public class NotificationTests
    {
        /// <summary>
        /// Callbacks are not marshaled to the test thread's synchronization context, so they can
        /// arrive while the test waits.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        class Subscriber : IServiceNotificationCallback
        {
            /// <summary>
            /// Callback threads write Got and the test reads it, so both sides lock it. Arrived is
            /// signaled on each callback.
            /// </summary>
            public readonly List<EntitySetType> Got = new List<EntitySetType>();
            public readonly AutoResetEvent Arrived = new AutoResetEvent(false);
            public void EntityChanged(EntitySetType SetType, int Status, string Entity)
            {
                lock (Got) Got.Add(SetType);
                Arrived.Set();
            }
        }

        static void Start()
        {
            // read the cud-subscriptions before the first service call switches ConfigurationManager to System.Web's config system
            Assert.NotNull(DepInjectBootstrap.ClientsSubConfig);
            Assert.NotNull(DepInjectBootstrap.PeersSubConfig);
            // Loaded after the configs are read, which keeps the order the comment above requires.
            Fixture.LoadSample();
        }

        /// <summary>
        /// Adds one badge for user 1 and one tag under the same name. A listener that sees only Tag
        /// shows that Badge was filtered out.
        /// </summary>
        static void AddTagAndBadge(string name)
        {
            new BadgeService().AddOrUpdateEntities(new CallContext(), new BadgeSet(), new[] { new Badge { Name = name, UserId = 1, Date = DateTime.UtcNow } });
            new TagService().AddOrUpdateEntities(new CallContext(), new TagSet(), new[] { new Tag { TagName = name } });
        }

        [Fact]
        public void TcpSubscriberGetsOnlyItsSets()
        {
            Start();
            // The port has to match the address the client factory dials below.
            var host = MvcApplication.OpenDuplexHost("8739");
            var subscriber = new Subscriber();
            var factory = new DuplexChannelFactory<IStackExchangeService2>(new InstanceContext(subscriber), new NetTcpBinding(SecurityMode.None),
                "net.tcp://127.0.0.1:8739/StackExchangeService2");
            try
            {
                var client = factory.CreateChannel();
                client.SubscribeToUpdates("notify-test", new[] { EntitySetType.Tag });
                AddTagAndBadge("notify-tcp-1");
                // Waits up to 10 s for the first callback. After unsubscribing and adding again,
                // it allows one second for stray callbacks, so Got must hold exactly one Tag.
                Assert.True(subscriber.Arrived.WaitOne(10000));
                client.UnsubscribeToUpdates("notify-test");
                AddTagAndBadge("notify-tcp-2");
                Thread.Sleep(1000);
                lock (subscriber.Got) Assert.Equal("Tag", string.Join(",", subscriber.Got));
            }
            finally
            {
                // Abort ends the channel and the host at once, even after a failed assertion
                // leaves them faulted.
                factory.Abort();
                host.Abort();
            }
        }

        [Fact]
        public void HubsGetAllowedSetsOnly()
        {
            Start();
            // The casts expose each context's Sent list of pushed messages. Clearing it drops
            // messages from earlier tests.
            var notice = (HubContext)GlobalHost.ConnectionManager.GetHubContext<NotificationHub>();
            var sync = (HubContext)GlobalHost.ConnectionManager.GetHubContext<DataSyncHub>();
            lock (notice.Sent) notice.Sent.Clear();
            lock (sync.Sent) sync.Sent.Clear();
            // Badge publishing is off only during the adds and is restored in finally. Each hub
            // must then hold a single Tag message whose argument names the add and the tag.
            DepInjectBootstrap.ClientsSubConfig.PublishTable[EntitySetType.Badge] = false;
            DepInjectBootstrap.PeersSubConfig.PublishTable[EntitySetType.Badge] = false;
            try
            {
                AddTagAndBadge("notify-hub");
            }
            finally
            {
                DepInjectBootstrap.ClientsSubConfig.PublishTable[EntitySetType.Badge] = true;
                DepInjectBootstrap.PeersSubConfig.PublishTable[EntitySetType.Badge] = true;
            }
            foreach (var hub in new[] { notice, sync })
                lock (hub.Sent)
                {
                    var m = Assert.Single(hub.Sent);
                    Assert.Equal("Tag", m.Group);
                    Assert.Equal("entityChanged", m.Method);
                    var update = m.Args[0].ToString();
                    Assert.True(update.Contains("operation = added") && update.Contains("\"TagName\":\"notify-hub\""), update);
                }
        }
    }
}
