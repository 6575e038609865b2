/*
 * Routes device traffic between the network endpoint server and the game environment. Incoming
 * payloads, from network connections or from in-process channels such as USB sessions, go through
 * InternalMessageHandler. It records the device's connection and dispatches each message in the
 * group. Outgoing messages look up that connection and go either to a registered channel's
 * SendMessage or to the base SendData. Channels reserve their connection IDs from the base server,
 * so they share one ID space with network connections, and they stay registered from
 * CreateNewFakeCommunicationChannel until they dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Reflection.PortableExecutable;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CalnoNor;
using CalnoNor.EndpointNetworking;

namespace CyviTor.DeviceEndpoint
{
    public class DeviceEndpointServer : BaseEndpointServer
    {
        private const int DEVICE_ENDPOINT_PAYLOAD_SIZE = 1024;

        /// <summary>
        /// Maps each device ID to the connection it last sent from; entries are removed when that
        /// connection disconnects.
        /// </summary>
        private ConcurrentDictionary<uint, long> deviceIDToLastLocalEndpointID = new ConcurrentDictionary<uint, long>(5, 512);

        /// <summary>
        /// Holds in-process channels by reserved connection ID; an ID not found here is treated as
        /// a network connection.
        /// </summary>
        private ConcurrentDictionary<long, BaseFakeDeviceCommunicationChannel> fakeCommunicationChannels = new(5, 512);

        public DeviceEndpointServer(IPAddress ipToListenOn, int portToListenOn) 
            : base(ipToListenOn, portToListenOn, DEVICE_ENDPOINT_PAYLOAD_SIZE)
        {
            
        }

        public void SendMessageToDevice(DeviceMessageGroup messageGroup)
        {
            SendMessageToDeviceRAW(messageGroup.deviceID, messageGroup.AsSpan());
        }
        private System.Buffers.ArrayPool<byte> HugeMessageArrayPool = System.Buffers.ArrayPool<byte>.Shared;

        public void SendMessageToDeviceRAW(uint deviceID, Span<byte> messageData)
        {
            // A device becomes reachable only after it has sent at least one message; until then
            // sends are logged and dropped.
            if (deviceIDToLastLocalEndpointID.TryGetValue(deviceID, out var endpointID))
            {
                // The capture copy is written only for devices with a known route.
                StaticData.wiresharkAdapter?.WritePacket(messageData);
                if(fakeCommunicationChannels.TryGetValue(endpointID, out var fakeCommunicationChannel))
                {
                    fakeCommunicationChannel.SendMessage(messageData);
                }
                else
                {
                    SendData(endpointID, messageData);
                }
                
            }
            else
            {
                MasterLogger.Error($"Could not find a device with id {deviceID} in the routing table of DeviceEndpointServer", "SendMessageToDeviceRAW");
                return;
            }
        }

        public override void OnEndpointClientConnected(long localEndpointConnectionID)
        {
            MasterLogger.Info($"Client {localEndpointConnectionID} connected in DeviceEndpointServer", "OnEndpointClientConnected");
        }

        public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason)
        {
            MasterLogger.Info($"Client {localEndpointConnectionID} disconnected in DeviceEndpointServer: {reason}", "OnEndpointClientDisconnected");

            //remove any tracked localEndpointConnectionID with the same ID
            foreach (var item in deviceIDToLastLocalEndpointID.ToList())
            {
                // Iterates a ToList snapshot so removal is allowed; several devices can share one
                // connection, and all of them are dropped.
                if (item.Value == localEndpointConnectionID)
                {
                    deviceIDToLastLocalEndpointID.TryRemove(item.Key, out var _);
                }
            }
        }

        public override void OnServerStatsReady(EndpointServerStats stats)
        {
            if (!StaticData.options.disableStatPrinting)
                MasterLogger.Info("Server stats in DeviceEndpointServer: " + stats.ToString(), "OnServerStatsReady");
        }

        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(long internalID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // Every request is reported as not handled, with an empty response.
            responsePayloadSize = 0;
            return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
        }

        /// <summary>
        /// Each payload is one message group. RESPONSE messages (with the message that follows when they
        /// say so) answer our requests, the message of a group that needs a response is a request, and
        /// all others are plain messages.
        /// </summary>
        public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload)
        {
            StaticData.wiresharkAdapter?.WritePacket(payload);
            DeviceMessageGroup messageGroup = DeviceMessageGroup.CreateFromExistingPacket(payload);
            uint deviceID = messageGroup.deviceID;

            // Messages to a device go out through the connection it last sent from
            deviceIDToLastLocalEndpointID[deviceID] = localEndpointConnectionID;

            var messages = messageGroup.GetMessages();
            DeviceMessageGroup.Message currentMessage = default;
            while (messages.GetNext(ref currentMessage))
            {
                if (currentMessage.messageType == (byte)DeviceMessageType.RESPONSE)
                {
                    DeviceResponseMesage response = DeviceResponseMesage.FromMessage(currentMessage);
                    DeviceMessageGroup.Message responseMessage = default;
                    // The attached message is taken from the same iterator, so the loop does not
                    // also treat it as a plain message. If the flag is set but no message follows,
                    // containsMessage is passed as false.
                    bool containsMessage = response.containsMessage && messages.GetNext(ref responseMessage);
                    StaticData.gameEnvironmentHandler.HandleDeviceResponse(deviceID, response.responseUID, response.deviceResponseCode, containsMessage, responseMessage);
                }
                else if (messageGroup.responseNeeded)
                {
                    // All non-response messages in such a group share the group's requestUID.
                    StaticData.gameEnvironmentHandler.HandleDeviceRequest(deviceID, messageGroup.requestUID, currentMessage);
                }
                else
                {
                    StaticData.gameEnvironmentHandler.HandleDeviceMessage(deviceID, currentMessage);
                }
            }
        }

        public T CreateNewFakeCommunicationChannel<T>(object arg) where T : BaseFakeDeviceCommunicationChannel, new()
        {
            var newChannel = new T();
            // Initialize runs InitializeInternal first, and the channel is registered only if that
            // returns, so a failed setup never appears in the table.
            long connectionID = newChannel.Initialize(this, arg);
            fakeCommunicationChannels[connectionID] = newChannel;
            return newChannel;
        }

        protected void RemoveFakeCommunicationChannel(long connectionID)
        {
            fakeCommunicationChannels.TryRemove(connectionID, out var _);
        }

        public abstract class BaseFakeDeviceCommunicationChannel : IDisposable
        {
            private long connectionID = -1; //-1 means unassigned.
            protected bool running = false;
            protected DeviceEndpointServer server;

            public abstract void InitializeInternal(object arg);
            public abstract void SendMessage(Span<byte> messageData);

            public long Initialize(DeviceEndpointServer server, object arg)
            {
                this.server = server;
                // Reserved before InitializeInternal, so data received during setup already
                // carries a valid ID.
                this.connectionID = server.ReserveExternalLockNewConnectionID();
                // Set before InitializeInternal so that threads started there see the channel as
                // running, and so that Dispose in the catch block carries out its cleanup.
                this.running = true;
                try
                {
                    InitializeInternal(arg);
                }
                catch
                {
                    // Nothing holds the channel yet, so its connection ID is released here.
                    Dispose();
                    throw;
                }

                return this.connectionID;
            }

            /// <summary>
            /// Only the first call while running unregisters the channel and releases the ID.
            /// </summary>
            virtual public void Dispose()
            {
                if (!running)
                    return;

                running = false;

                server.RemoveFakeCommunicationChannel(connectionID);
                server.ReleaseExternalLockConnectionID(connectionID);
            }

            protected void OnDataReceived(Span<byte> data)
            {
                if (!running)
                    return;

                // Incoming bytes take the same path as payloads from network connections.
                server.InternalMessageHandler(connectionID, data);
            }

            public bool HasExited()
            {
                return !running;
            }
        }
    }
}
