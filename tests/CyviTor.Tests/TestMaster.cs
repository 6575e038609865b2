/*
 * Builds the master's shared StaticData for tests and supplies two fake peers for it. Create
 * writes the setup definition into the given folder, builds MasterOptions pointing at it, then
 * replaces each StaticData service in turn, ending with the GameEnvironmentHandler, which takes
 * its two paths from those options. DeviceLink stands in for the devices on the device endpoint
 * server: it pushes built message groups in and records the type of every message the master sends
 * out. OpenVRDriver is an endpoint client that answers requests whose first byte is 0 with its
 * pose floats and collects every other payload.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CalnoNor.EndpointNetworking;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;

namespace CyviTor.Tests
{
    /// <summary>
    /// The master's StaticData as Program.DoMainWork builds it, on loopback, with the setup definition and
    /// the settings in the given folder. The servers are created, not started.
    /// </summary>
    public static class TestMaster
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped again
        /// so the caller can bind that port itself afterwards.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Every call replaces the previous StaticData services, so each test gets a fresh master;
        /// ports left at 0 are passed to the servers as they are.
        /// </summary>
        public static void Create(string folder, string setupDefinitionJson, int devicePort = 0, int adminPort = 0, int openVRPort = 0)
        {
            string setupPath = Path.Combine(folder, "setupDefinition.json");
            File.WriteAllText(setupPath, setupDefinitionJson);
            StaticData.options = new MasterOptions(["--ListenOnlyOnLocalhost", "--siteDefFilePath", setupPath, "--gameEnvironmentSettingsPath", Path.Combine(folder, "gameEnvironmentSettings.json")]);
            StaticData.subscriptionHandler = new SubscriptionHandler();
            // Cleared in place rather than replaced, so sinks added by an earlier test do not
            // receive this master's subscription changes.
            StaticData.subscriptionsSinks.Clear();
            StaticData.demoLogger = new DemoLogger();
            StaticData.vrChatIntegration = new VRChatIntegration();
            StaticData.localOpenVRDriverHandler = new OpenVRHandler(IPAddress.Loopback, openVRPort);
            StaticData.oscHandler = new OSCHandler();
            StaticData.deviceEndpointServer = new DeviceEndpointServer(IPAddress.Loopback, devicePort);
            StaticData.adminServer = new AdminEndpointServer(IPAddress.Loopback, adminPort);
            StaticData.RFGlobalController = new RFGlobalController();
            // Must come after options are set, because it reads siteDefFilePath and
            // gameEnvironmentSettingsPath from them.
            StaticData.gameEnvironmentHandler = new GameEnvironmentHandler(StaticData.options.siteDefFilePath, StaticData.options.gameEnvironmentSettingsPath);
        }
    }

    // The devices' side of a connection: sends message groups into the master's device router and
    // keeps the types of the messages the master sends back.
    public class DeviceLink : DeviceEndpointServer.BaseFakeDeviceCommunicationChannel
    {
        /// <summary>
        /// Tests poll this with SpinUntil while the master sends, so it is a concurrent queue.
        /// </summary>
        public readonly ConcurrentQueue<DeviceMessageType> sent = new ConcurrentQueue<DeviceMessageType>();
        public override void InitializeInternal(object arg) { }
        /// <summary>
        /// Parses the outgoing packet back into a message group and keeps only each message's type;
        /// payloads are dropped.
        /// </summary>
        public override void SendMessage(Span<byte> messageData)
        {
            var messages = DeviceMessageGroup.CreateFromExistingPacket(messageData).GetMessages();
            DeviceMessageGroup.Message message = default;
            // GetNext fills message by reference and returns false once the group has no more
            // messages.
            while (messages.GetNext(ref message))
                sent.Enqueue((DeviceMessageType)message.messageType);
        }
        /// <summary>
        /// Builds a one-message group for deviceID in a buffer of MAX_DCH_MESSAGE_SIZE bytes and
        /// passes it to OnDataReceived, as if the device had sent it.
        /// </summary>
        public void Send(uint deviceID, DeviceMessageType type, byte[] payload)
        {
            var group = DeviceMessageGroup.CreateFromScratch(deviceID, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
            group.AddMessage(new DeviceMessageGroup.Message(type, payload));
            OnDataReceived(group.AsSpan());
        }

        // Alive (PING), a session (lifetime info) and ready
        public void StartSession(GameEnvironmentDevice device)
        {
            // Both payloads are zero-filled; DoDeviceNowReadyWork is then called directly rather
            // than driven by a message.
            Send(device.deviceID, DeviceMessageType.PING, new byte[7]);
            Send(device.deviceID, DeviceMessageType.DCH_MESSAGE_TYPE_DEVICE_LIFETIME_INFO, new byte[8]);
            device.DoDeviceNowReadyWork();
        }
    }

    // The OpenVR driver's side: answers GetHMDPose with 13 floats and keeps every Data message.
    public class OpenVRDriver : BaseEndpointClient
    {
        public float[] hmdPose = { 0.1f, 1.6f, 0.2f, 0, 0.6f, 0, 0.8f, 0, 0, 0, 0, 0, 0 };
        public readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
        /// <summary>
        /// The span is only valid during the call, so each payload is copied to an array before it
        /// is queued.
        /// </summary>
        public override void InternalMessageHandler(Span<byte> payload) => received.Add(payload.ToArray());
        public override void OnConnected() { }
        public override void OnDisconnected(string reason) { }
        public override void OnConnectionError() { }
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            // Reads byte 0 without a length check, so it assumes a non-empty request; any first
            // byte other than 0 is left NotHandled.
            if (receivedPayload[0] != 0) // GetHMDPose
                return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
            // Reinterprets the floats as raw bytes in machine byte order; Span.CopyTo throws if
            // responsePayload is shorter than 52 bytes.
            MemoryMarshal.AsBytes(hmdPose.AsSpan()).CopyTo(responsePayload);
            // 13 floats × 4 bytes = 52 bytes of response.
            responsePayloadSize = hmdPose.Length * 4;
            return EndpointConnection.EndpointConnectionRequestResult.OK;
        }
    }
}
