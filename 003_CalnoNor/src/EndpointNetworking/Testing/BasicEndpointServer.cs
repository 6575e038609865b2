/*
 * A test server that prints connection events and statistics to the console and sends each
 * received message back to its sender. Requests are always declined with NotHandled, so only plain
 * messages, which arrive in InternalMessageHandler, get a reply.
 */
using CalnoNor.EndpointNetworking;
using System;
using System.Buffers;
using System.Net;
using System.Text;

namespace CalnoNor.EndpointNetworking.Testing
{
    public class BasicEndpointServer : BaseEndpointServer
    {
        public BasicEndpointServer(IPAddress ipToListenOn, int portToListenOn)
            : base(ipToListenOn, portToListenOn)
        {
        }

        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(long internalID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // The out value must be set on every path, and zero means nothing was written into
            // responsePayload.
            responsePayloadSize = 0;
            return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
        }

        public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload)
        {
            // The payload is decoded as UTF-8 only for display, and invalid bytes show as
            // replacement characters.
            Console.WriteLine($"Received data in BasicEndpointServer: {Encoding.UTF8.GetString(payload.ToArray())}");
            // The unchanged payload goes back to the same connection ID, so the client receives an
            // exact echo.
            SendData(localEndpointConnectionID, (ReadOnlySpan<byte>)payload);
        }

        public override void OnEndpointClientConnected(long localEndpointConnectionID)
        {
            Console.WriteLine($"Client {localEndpointConnectionID} connected in BasicEndpointServer");
        }

        public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason)
        {
            Console.WriteLine($"Client {localEndpointConnectionID} disconnected in BasicEndpointServer: {reason}");
        }

        public override void OnServerStatsReady(EndpointServerStats stats)
        {
            Console.WriteLine($"Server stats in BasicEndpointServer: {stats.ToString()}");
        }
    }
}
