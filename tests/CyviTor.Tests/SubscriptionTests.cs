/*
 * Tests the subscription server end to end with the client library. Each test replaces the static
 * subscription handler with one that holds a battery value and a pose array for device 7. It then
 * starts a server on a free loopback port as the only sink and connects a low-latency client. All
 * three are torn down after the test. Client error messages are collected so tests can check which
 * subscriptions failed.
 */
using System.Collections.Concurrent;
using System.Net;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CalnoNor.SubscriptionClient;
using CyviTor.DataSubscription;
using CyviTor.DataSubscription.Sinks;
using Xunit;

namespace CyviTor.Tests
{
    public class SubscriptionTests
    {
        /// <summary>
        /// An instance field, so each test starts from 42 and the first test's submissions never
        /// reach the second.
        /// </summary>
        private readonly Subscribable<int> battery = new Subscribable<int>(42);
        private readonly ConcurrentQueue<string> clientErrors = new ConcurrentQueue<string>();

        // Registers "dev/battery" and "dev/pose" the way GameEnvironmentDevice does, starts the
        // server as Program.cs does and connects the library's client to it.
        private void Run(Action<SubscriptionClient> test)
        {
            StaticData.subscriptionHandler = new SubscriptionHandler();
            StaticData.subscriptionHandler.AddSubscribableObject(new SubscriptionInfo("dev/battery", ["dev", "battery", "7"], battery, DeviceHandler.Common, 7, new SubscribableDetailsAttribute()));
            StaticData.subscriptionHandler.AddSubscribableObject(new SubscriptionInfo("dev/pose", ["dev", "pose", "7"], new Subscribable<float[]>([1, 2, 3]), DeviceHandler.Common, 7, new SubscribableDetailsAttribute()));

            int port = TestMaster.FreePort();

            var server = new SubscriptionServer(IPAddress.Loopback, port);
            server.Start();
            // Clearing the static sinks first leaves this server as the only one receiving
            // changes.
            StaticData.subscriptionsSinks.Clear();
            StaticData.subscriptionsSinks.Add(server);
            var client = new SubscriptionClient(clientErrors.Enqueue, _ => { }, SubscriptionCallbackMode.LowLatency);
            try
            {
                client.Start(IPAddress.Loopback, port);
                client.WaitForConnection();
                test(client);
            }
            finally
            {
                client.Stop();
                StaticData.subscriptionsSinks.Remove(server);
                server.Stop();
            }
        }

        [Fact]
        public void UpdatesReachSubscribersAndAnUnknownPathDoesNotStallTheOthers()
        {
            Run(client =>
            {
                var received = new BlockingCollection<int>();
                // Subscribed first, so the test shows a failing path does not block the valid
                // subscription after it.
                client.Subscribe<int>("nodevice/battery", _ => { });
                client.Subscribe<int>("dev/battery", received.Add);

                // Submit until the subscription has reached the server and the push comes back
                int value = 0;
                bool got = false;
                // Up to 40 submits with a 100 ms wait each; a value left from an earlier submit
                // does not match, so only the push of the current value counts.
                for (int i = 0; i < 40 && !got; i++)
                {
                    battery.Value = ++value;
                    battery.SubmitChanges();
                    got = received.TryTake(out int v, 100) && v == value;
                }
                Assert.True(got);
                Assert.Contains("Failed to subscribe to nodevice/battery", clientErrors);
            });
        }

        [Fact]
        public void ListsTagsSubscriptionsAndCurrentValue()
        {
            Run(client =>
            {
                // The tags are the distinct parts of both tag arrays: dev, battery, pose and 7.
                Assert.Equal(["7", "battery", "dev", "pose"], client.GetTags().Order());
                Assert.Equal(["dev/battery", "dev/pose"], client.GetSubscriptionsWithTag("dev").Order());
                // ListAllSubscriptions, which the library does not send, lists each path of the tag once
                var reply = new byte[256];
                // Called directly on a second server that is never started; the request is the
                // message type byte followed by the tag.
                Assert.Equal(EndpointConnection.EndpointConnectionRequestResult.OK, new SubscriptionServer(IPAddress.Loopback, 0).HandleRequest(0, 0, [(byte)SubscriptionMessageType.ListAllSubscriptions, .. "dev"u8], reply, out int replySize));
                // The reply holds newline-separated paths, and empty entries are dropped before
                // comparing.
                Assert.Equal(["dev/battery", "dev/pose"], System.Text.Encoding.UTF8.GetString(reply, 0, replySize).Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
                // Current values are read without waiting for a push: 42 as set, and the pose
                // array as registered.
                Assert.Equal(42, client.GetCurrentSubscriptionValue<int>("dev/battery"));
                Assert.Equal([1f, 2f, 3f], client.GetCurrentSubscriptionValue<float[]>("dev/pose"));
            });
        }
    }
}
