/*
 * Implements the client callbacks in the simplest way: every request is refused with NotHandled
 * and a zero-length reply, incoming data is decoded as UTF-8 and printed, and connect, disconnect
 * and error events are only logged to the console.
 */
using System;
using System.Text;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.EndpointNetworking.Testing
{
    //Very basic and minimal
    public class BasicEndpointClient : BaseEndpointClient
    {
        public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            return EndpointConnectionRequestResult.NotHandled;
        }

        public override void InternalMessageHandler(Span<byte> payload)
        {
            // ToArray copies the span, since this GetString overload takes an array.
            Console.WriteLine("Received data in BasicEndpointClient: " + Encoding.UTF8.GetString(payload.ToArray()));
        }

        public override void OnConnected()
        {
            Console.WriteLine("Connected to server in BasicEndpointClient");
        }

        public override void OnConnectionError()
        {
            Console.WriteLine("Connection error in BasicEndpointClient");
        }

        public override void OnDisconnected(string reason)
        {
            Console.WriteLine("Disconnected from server in BasicEndpointClient: " + reason);
        }
    }
}
