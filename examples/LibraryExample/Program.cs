// Example client of the CalnoNor library: finds the master running on this machine, lists its subscription tags and the
// subscriptions of one tag, prints the new values of one subscription for a few seconds, and lists the devices.
// Arguments (all optional): [tag] [subscription path] [seconds]
using System.Net;
using CalnoNor.MasterAdminClient;
using CalnoNor.MasterAdvertiserReceiver;
using CalnoNor.SubscriptionClient;
using MessagePack;

namespace LibraryExample
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine($"Waiting for the master's advert on 127.0.0.1:{MasterAdvertiserReceiver.MASTER_ADVERTISING_PORT_DEFAULT}...");
            // The token is cancelled after 10 seconds, which bounds the wait, and localhostOnly
            // limits it to this machine's adverts.
            var master = MasterAdvertiserReceiver.ListenOnce(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token, localhostOnly: true);
            Console.WriteLine($"Master found: subscriptions at {master.subscriptionEndpoint.address}:{master.subscriptionEndpoint.port}, admin at {master.adminEndpoint.address}:{master.adminEndpoint.port}");

            // Errors get a prefix, while the second callback prints its string unchanged.
            var subscriptions = new SubscriptionClient(e => Console.WriteLine("Subscription error: " + e), Console.WriteLine, SubscriptionCallbackMode.LowLatency);
            subscriptions.Start(master.subscriptionEndpoint.address, master.subscriptionEndpoint.port);
            // No query is sent until this returns.
            subscriptions.WaitForConnection();

            string[] tags = subscriptions.GetTags();
            Console.WriteLine("Tags: " + string.Join(", ", tags));
            // The tag comes from the first argument, or else the first listed tag. With no
            // argument and no tags it is null, and the whole subscription part is skipped.
            string tag = args.Length > 0 ? args[0] : tags.FirstOrDefault();
            if (tag != null)
            {
                string[] paths = subscriptions.GetSubscriptionsWithTag(tag);
                Console.WriteLine($"Subscriptions with tag {tag}: " + string.Join(", ", paths));
                // Without a path argument, First() throws if the tag has no subscriptions, and
                // nothing here catches that.
                string path = args.Length > 1 ? args[1] : paths.First();
                try
                {
                    // The raw MessagePack value is printed as JSON. Any exception here is printed
                    // and the run continues with subscribing.
                    subscriptions.GetCurrentSubscriptionValueRAW_SYNC(path, (name, value) => Console.WriteLine($"Current value of {name}: {MessagePackSerializer.ConvertToJson(value)}"));
                }
                catch (Exception e)
                {
                    Console.WriteLine($"No current value of {path}: {e.Message}");
                }

                // int.Parse throws on a non-numeric third argument.
                int seconds = args.Length > 2 ? int.Parse(args[2]) : 10;
                Console.WriteLine($"Subscribed to {path}, printing its new values for {seconds} s...");
                subscriptions.SubscribeAsJSON(path, (name, json) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {name} = {json}"));
                // New values are printed by the callback while this thread sleeps.
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                // This ends the callbacks before the client is stopped.
                subscriptions.ClearSubscriptions();
                Console.WriteLine("Subscriptions cleared");
            }
            subscriptions.Stop();

            var admin = new AdminEndpointClient();
            admin.Start(master.adminEndpoint.address, master.adminEndpoint.port);
            // The result of the wait is not checked, and a GetDevices failure is reported by the
            // catch below.
            admin.WaitForConnection(TimeSpan.FromSeconds(5));
            try
            {
                // When roles is null it is replaced with an empty array, so the line prints an
                // empty roles list.
                foreach (var device in admin.GetDevices(false))
                    Console.WriteLine($"Device {device}: type {device.type}, roles {string.Join("/", device.roles ?? [])}, enabled {device.enabled}, alive {device.alive}, parent {device.ParentObjName}");
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list the devices: " + e.Message);
            }
            admin.Stop();
        }
    }
}
