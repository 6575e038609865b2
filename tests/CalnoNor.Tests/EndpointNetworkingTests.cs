/*
 * Runs a BaseEndpointServer subclass and a BasicEndpointClient against each other over loopback
 * TCP. It checks requests, data messages, closing from either side, an empty data frame, the ping
 * timeout and starting the client again. Each test starts a fresh pair, waits until both sides see
 * the connection, and stops both in finally. The server records what its callbacks see in fields
 * that the test thread polls with SpinWait.SpinUntil under a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalnoNor.EndpointNetworking;
using CalnoNor.EndpointNetworking.Testing;
using Xunit;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.Tests
{
    public class EndpointNetworkingTests
    {
        // Answers requests with the reversed payload and records data and disconnects.
        class TestServer : BaseEndpointServer
        {
            /// <summary>
            /// This is a concurrent queue because the server's handler fills it while the test
            /// thread reads it.
            /// </summary>
            public readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
            /// <summary>
            /// Volatile so that the polling loop on the test thread sees the write.
            /// </summary>
            public volatile bool disconnected;
            public readonly int port;

            public TestServer(int port) : base(IPAddress.Loopback, port) { this.port = port; }

            public override EndpointConnectionRequestResult HandleRequest(long internalEndpointID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
            {
                // Copies the payload, then reverses in place only the first receivedPayload.Length
                // bytes, because responsePayload may be longer. For example, {1,2,3} becomes
                // {3,2,1}.
                receivedPayload.CopyTo(responsePayload);
                responsePayload.Slice(0, receivedPayload.Length).Reverse();
                responsePayloadSize = receivedPayload.Length;
                return EndpointConnectionRequestResult.OK;
            }

            public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload) => received.Enqueue(Encoding.UTF8.GetString(payload));
            public override void OnEndpointClientConnected(long localEndpointConnectionID) { }
            public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason) => disconnected = true;
            public override void OnServerStatsReady(EndpointServerStats stats) { }
        }

        static (TestServer, BasicEndpointClient) StartConnectedPair()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped at once so the test
            // server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = new TestServer(port);
            server.Start();
            var client = new BasicEndpointClient();
            client.Start(IPAddress.Loopback, port);
            // Both sides must see the connection within 5 s before any test sends anything.
            Assert.True(SpinWait.SpinUntil(() => client.isConnected && server.GetAllActiveConnectionIDs().Any(), 5000));
            return (server, client);
        }

        [Fact]
        public void RequestIsAnsweredByServerHandler()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                Span<byte> response = new byte[64];
                var result = client.SendRequest(new byte[] { 1, 2, 3 }, ref response, TimeSpan.FromSeconds(2));

                Assert.Equal(EndpointConnectionRequestResult.OK, result);
                // The 64-byte span is compared against 3 bytes, so SendRequest is expected to
                // shrink response to the answer's length.
                Assert.Equal(new byte[] { 3, 2, 1 }, response.ToArray());
            }
            finally { client.Stop(); server.Stop(); }
        }

        [Fact]
        public void DataMessageReachesServerHandler()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                client.SendData(Encoding.UTF8.GetBytes("hello"));

                Assert.True(SpinWait.SpinUntil(() => server.received.Contains("hello"), 5000));
            }
            finally { client.Stop(); server.Stop(); }
        }

        [Fact]
        public void ClientStopEndsConnectionOnServer()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                client.Stop();

                Assert.True(SpinWait.SpinUntil(() => server.disconnected, 5000));
                // The server must also drop the connection ID, not only call the disconnect
                // handler.
                Assert.Empty(server.GetAllActiveConnectionIDs());
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void ServerCloseEndsConnectionOnClient()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                server.CloseConnection(server.GetAllActiveConnectionIDs().Single(), "Test close");

                Assert.True(SpinWait.SpinUntil(() => !client.isConnected, 2000));
            }
            finally { client.Stop(); server.Stop(); }
        }

        [Fact]
        public void EmptyDataFrameIsDeliveredWithoutMoreBytes()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                // A raw TCP peer writes one Data frame with an empty payload. The server must hand
                // it on as an empty string instead of waiting for payload bytes.
                using var peer = new TcpClient();
                peer.Connect(IPAddress.Loopback, server.port);
                byte[] frame = new byte[16];
                int frameLength = new EndpointMessage(EndpointConnectionMessageType.Data, ReadOnlySpan<byte>.Empty).Serialize(frame);
                peer.GetStream().Write(frame, 0, frameLength);

                Assert.True(SpinWait.SpinUntil(() => server.received.Contains(""), 3000));
            }
            finally { client.Stop(); server.Stop(); }
        }

        [Fact]
        public void PeerThatAnswersNoPingsIsDroppedAndAnsweringPeerStays()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                long answeringID = server.GetAllActiveConnectionIDs().Single();
                // This peer keeps its socket open but never answers the server's pings.
                using var silentPeer = new TcpClient();
                silentPeer.Connect(IPAddress.Loopback, server.port);
                // Waits until the server counts the silent peer as a second connection before
                // waiting for it to be dropped.
                Assert.True(SpinWait.SpinUntil(() => server.GetAllActiveConnectionIDs().Count() == 2, 5000));

                // 10 s leaves room for the server's ping timeout to run out. The next checks show
                // that the dropped connection was the silent peer.
                Assert.True(SpinWait.SpinUntil(() => server.disconnected, 10000));
                Assert.Equal(new[] { answeringID }, server.GetAllActiveConnectionIDs());
                Assert.True(client.isConnected);
            }
            finally { client.Stop(); server.Stop(); }
        }

        [Fact]
        public void StartAgainWithSameAddressKeepsConnection()
        {
            var (server, client) = StartConnectedPair();
            try
            {
                // A separate IPAddress instance for the same address must not break the running
                // connection.
                client.Start(IPAddress.Parse("127.0.0.1"), server.port);

                Assert.True(client.isConnected);
            }
            finally { client.Stop(); server.Stop(); }
        }
    }
}
