/*
 * Feeds MasterAdvertiserReceiver.ListenOnce a hand-built advertisement over loopback UDP. It
 * checks that the device, subscription, game client and admin ports are read in that order.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Receiver = CalnoNor.MasterAdvertiserReceiver.MasterAdvertiserReceiver;

namespace CalnoNor.Tests
{
    public class MasterAdvertiserReceiverTests
    {
        [Fact]
        public async Task ListenOnceReadsAdvertisedPorts()
        {
            int port;
            // A probe socket on port 0 finds a free port and is then disposed, so the receiver can
            // bind it.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            // Header, then 4 slots of [4 IP bytes][int32 port].
            byte[] advert = new byte[37];
            Receiver.MASTER_ADVERTISING_BYTES.CopyTo(advert, 0);
            int[] ports = { 7001, 7002, 7003, 7004 };
            // 37 bytes is a 5-byte header plus 4 slots of 8 bytes. Each port is written after its
            // slot's 4 IP bytes in host byte order, and the IP bytes stay zero.
            for (int i = 0; i < 4; i++)
                BitConverter.GetBytes(ports[i]).CopyTo(advert, 5 + i * 8 + 4);

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var listen = Task.Run(() => Receiver.ListenOnce(cts.Token, port, localhostOnly: true));
            using (var sender = new UdpClient())
            {
                // Resent until the receiver, bound on its own thread, has read one.
                while (!listen.IsCompleted)
                {
                    sender.Send(advert, advert.Length, new IPEndPoint(IPAddress.Loopback, port));
                    await Task.Delay(50);
                }
            }

            var results = await listen;
            Assert.Equal(ports, new[] { results.deviceEndpoint.port, results.subscriptionEndpoint.port, results.gameClientEndpoint.port, results.adminEndpoint.port });
            // Loopback is expected here even though the advert's IP bytes are zero.
            Assert.Equal(IPAddress.Loopback, results.adminEndpoint.address);
        }
    }
}
