/*
 * Client-side connection that answers server Pings and closes when a Close message arrives. It
 * forwards Data payloads and incoming requests to the owning BaseEndpointClient, and reports
 * itself bad once its ping counter passes 3.
 */
using System;
using System.Net.Sockets;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.EndpointNetworking
{
    public class ClientEndpointConnection : EndpointConnection
    {
        readonly BaseEndpointClient endpointClient;
        /// <summary>
        /// Incremented by the owning client's keeper thread every 3 seconds and reset to 0 here on
        /// each Ping.
        /// </summary>
        public int pingCyclesWithNoResponse = 0;

        public ClientEndpointConnection(TcpClient tcpClient, BaseEndpointClient endpointClient, int maxEndpointPayloadSize) : base(tcpClient, maxEndpointPayloadSize)
        {
            this.endpointClient = endpointClient;
            StartReceiving();
        }

        public override void PacketReceptionFinished(EndpointConnectionMessageType currentMessageType, Span<byte> payload)
        {
            switch (currentMessageType)
            {
                case EndpointConnectionMessageType.Ping:
                    // Echoes the Ping payload back as a Pong; message types not listed in this
                    // switch are ignored.
                    this.SendMessage(new EndpointMessage(EndpointConnectionMessageType.Pong, payload));
                    pingCyclesWithNoResponse = 0;
                    break;
                case EndpointConnectionMessageType.Close:
                    this.cleanupDone = true;
                    TryCloseAndCleanup("Network close received");
                    break;
                case EndpointConnectionMessageType.Data:
                    endpointClient.InternalMessageHandler(payload);
                    break;
            }
        }

        public override bool LooksBad()
        {
            // A value of 4 or more means at least four keeper cycles passed without a Ping; below
            // that, the base class decides.
            if (pingCyclesWithNoResponse > 3)
                return true;
            return base.LooksBad();
        }

        public override EndpointConnectionRequestResult RequestReceived(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            return endpointClient.HandleRequest(requestID, receivedPayload, responsePayload, out responsePayloadSize);
        }


    }
}
