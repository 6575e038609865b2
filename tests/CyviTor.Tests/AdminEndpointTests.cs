/*
 * Starts the master's device and admin servers from a temp setup definition through TestMaster,
 * then connects a fake device and the library's AdminEndpointClient over loopback. The fixture is
 * shared through an xUnit collection, so one master and one device serve every test, and each test
 * constructor pings first so the master holds the device as alive. TestDevice answers the master's
 * request groups itself and queues the other groups for Receive. Results are checked both over the
 * wire and in the files the master saves.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalnoNor.EndpointNetworking;
using CalnoNor.MasterAdminClient;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using Newtonsoft.Json.Linq;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;
using Xunit;
using static CalnoNor.EndpointNetworking.EndpointConnection;
using static CalnoNor.MasterAdminClient.SharedAdminClasses;

namespace CyviTor.Tests
{
    /// <summary>
    /// The master pieces as Program.DoMainWork joins them, with a TX tracker listed in a setup
    /// definition in a temp folder, a device on a loopback connection and the library's admin client.
    /// </summary>
    public class AdminEndpointFixture : IDisposable
    {
        /// <summary>
        /// The TX device named Tracker in the setup definition uses this ID, and TestDevice stamps
        /// it on every group it sends.
        /// </summary>
        public const uint DeviceID = 0x7A000101;
        public readonly string folder = Directory.CreateTempSubdirectory("admin").FullName;
        public readonly AdminEndpointClient admin = new AdminEndpointClient();
        public readonly TestDevice device = new TestDevice();
        private readonly DeviceEndpointServer deviceServer;
        private readonly AdminEndpointServer adminServer;

        public AdminEndpointFixture()
        {
            // Both ports are chosen before Create, so the master and the clients below agree on
            // them.
            int devicePort = TestMaster.FreePort(), adminPort = TestMaster.FreePort();
            TestMaster.Create(folder, $"{{\"devices\":[{{\"name\":\"Tracker\",\"type\":\"TX\",\"id\":{DeviceID}}}],\"profiles\":[],\"currentProfileName\":\"Default\"}}", devicePort, adminPort);
            // Create fills StaticData, and the servers are taken from there so that Dispose stops
            // the same ones.
            deviceServer = StaticData.deviceEndpointServer;
            adminServer = StaticData.adminServer;
            deviceServer.Start();
            adminServer.Start();

            device.Start(IPAddress.Loopback, devicePort);
            admin.Start(IPAddress.Loopback, adminPort);
            Assert.True(device.connected.Wait(2000));
            admin.WaitForConnection(TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// The clients stop first, then the servers, and then the temp folder holding the setup
        /// files is deleted.
        /// </summary>
        public void Dispose()
        {
            admin.Stop();
            device.Stop();
            adminServer.Stop();
            deviceServer.Stop();
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// A device as the master sees one: pings, and answers each request with a RESPONSE carrying its
    /// message back, except IDENTIFY, which it leaves unanswered.
    /// </summary>
    public class TestDevice : BaseEndpointClient
    {
        public readonly ManualResetEventSlim connected = new ManualResetEventSlim();
        /// <summary>
        /// Holds the master's non-request groups as raw bytes for Receive to take on the test
        /// thread.
        /// </summary>
        public readonly System.Collections.Concurrent.BlockingCollection<byte[]> received = new();

        public void Send(DeviceMessageGroup.Message message)
        {
            var group = DeviceMessageGroup.CreateFromScratch(AdminEndpointFixture.DeviceID, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
            group.AddMessage(message);
            SendData(group.AsSpan());
        }

        /// <summary>The next group received whose first message is of the given type, or null.</summary>
        public byte[] Receive(DeviceMessageType type, int timeoutMS = 2000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMS);
            // Each wait is the time left to the deadline. Math.Max stops it going negative,
            // because TryTake treats -1 as no timeout and rejects other negative values.
            while (received.TryTake(out var group, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Byte 7 is compared with the type. Groups that do not match are taken and
                // dropped, not kept for a later call.
                if (group[7] == (byte)type)
                    return group;
            }
            return null;
        }

        public override void InternalMessageHandler(Span<byte> payload)
        {
            var group = DeviceMessageGroup.CreateFromExistingPacket(payload);
            // Only groups that need no answer are queued; request groups are answered here
            // instead.
            if (!group.responseNeeded)
                received.Add(payload.ToArray());
            var messages = group.GetMessages();
            DeviceMessageGroup.Message request = default;
            // An empty request group or an IDENTIFY request gets no answer, so the master's
            // IDENTIFY requests time out.
            if (!group.responseNeeded || !messages.GetNext(ref request) || request.messageType == (byte)DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY)
                return;
            var header = new byte[1];
            // One byte carries the request's UID, the flag that a message follows, and OK. The
            // request message itself follows the RESPONSE.
            new DeviceResponseMesage(group.requestUID, true, DeviceResponseCode.OK).WriteToSpan(header);
            var answer = DeviceMessageGroup.CreateFromScratch(group.deviceID, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
            answer.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.RESPONSE, header));
            answer.AddMessage(request);
            SendData(answer.AsSpan());
        }

        public override void OnConnected() => connected.Set();
        public override void OnDisconnected(string reason) { }
        public override void OnConnectionError() { }
        public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            return EndpointConnectionRequestResult.NotHandled;
        }
    }

    /// <summary>
    /// One master for the admin and device endpoint tests: a master's settings threads outlive it and
    /// would send its requests to a later master's device of the same ID.
    /// </summary>
    [CollectionDefinition(nameof(AdminEndpointFixture))]
    public class AdminEndpointCollection : ICollectionFixture<AdminEndpointFixture> { }

    [Collection(nameof(AdminEndpointFixture))]
    public class AdminEndpointTests
    {
        private const uint DeviceID = AdminEndpointFixture.DeviceID;
        private readonly AdminEndpointFixture fixture;

        /// <summary>
        /// xUnit builds this class again for every test, so the device is pinged before each one.
        /// </summary>
        public AdminEndpointTests(AdminEndpointFixture fixture)
        {
            this.fixture = fixture;
            // A PING makes the device alive for 5 s and routes the master's messages to it
            fixture.device.Send(new DeviceMessageGroup.Message(DeviceMessageType.PING, new byte[7]));
            // Waits up to 2 s for the master to know the device and count it as alive.
            Assert.True(SpinWait.SpinUntil(() => StaticData.gameEnvironmentHandler.TryGetDeviceByID(DeviceID, out var d) && d.commonRoleHandler.IsAlive(), 2000));
        }

        private (EndpointConnectionRequestResult result, string reply) Request(AdminEndpointRequestType type, byte[] body)
        {
            // Allows 64 KB for the answer; the reply string is decoded from response after
            // SendRequest returns.
            var response = new Span<byte>(new byte[65536]);
            // The body is the request type as a 4-byte int in host byte order, followed by the
            // request's own bytes.
            var result = fixture.admin.SendRequest((byte[])[.. BitConverter.GetBytes((int)type), .. body], ref response, TimeSpan.FromSeconds(2));
            return (result, Encoding.UTF8.GetString(response));
        }

        private JToken UIRequest(string resource, string query)
        {
            var resourceBytes = Encoding.UTF8.GetBytes(resource);
            // A UI request body is the resource name's byte length, then the name, then the query
            // text.
            var (result, reply) = Request(AdminEndpointRequestType.DorteMexUIRequest, [.. BitConverter.GetBytes(resourceBytes.Length), .. resourceBytes, .. Encoding.UTF8.GetBytes(query)]);
            Assert.Equal(EndpointConnectionRequestResult.OK, result);
            return JToken.Parse(reply);
        }

        /// <summary>
        /// Reads the file from disk each time, so the checks see what the master saved.
        /// </summary>
        private JObject SetupDefinition() => JObject.Parse(File.ReadAllText(StaticData.options.siteDefFilePath));

        [Fact]
        public void ListsDevicesSetsAndReadsBackASettingAndAnswersDeviceNotFound()
        {
            var listed = Assert.Single(fixture.admin.GetDevices(false));
            // The single listed device shows with its name from the setup definition and as alive
            // because of the constructor's ping.
            Assert.Equal((DeviceID, "Tracker", true), (listed.DeviceID, listed.name, listed.alive));

            var settings = fixture.admin.GetEditableSettingValue<HapticSettings>(DeviceID, "hapticSettings");
            settings.amplitudeMultiplier = 0.5f;
            fixture.admin.SetEditableSettingValue(DeviceID, "hapticSettings", settings);
            Assert.Equal(0.5f, fixture.admin.GetEditableSettingValue<HapticSettings>(DeviceID, "hapticSettings").amplitudeMultiplier);
            // The setting must also be saved under the device's settingsStorage in the setup
            // definition file.
            var stored = SetupDefinition()["devices"][0]["settingsStorage"]["hapticSettings"].ToString();
            Assert.Equal(0.5f, JObject.Parse(stored)["amplitudeMultiplier"].Value<float>());

            // An ID one higher is not in the setup definition, so the master answers
            // DeviceNotFound.
            Assert.Equal(AdminEndpointDeviceRequestResponseCode.DeviceNotFound, fixture.admin.SendRemoteDeviceRequest(DeviceID + 1, new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY), out _, out _));
        }

        [Fact]
        public void DeviceRequestIsAnsweredOrTimesOut()
        {
            var request = new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, [1, 2, 3, 4]);
            // TestDevice echoes the request behind an OK RESPONSE, so the answer carries the same
            // type and bytes.
            Assert.Equal(AdminEndpointDeviceRequestResponseCode.DeviceResponseOK, fixture.admin.SendRemoteDeviceRequest(DeviceID, request, out var code, out var answer));
            Assert.Equal(DeviceResponseCode.OK, code);
            Assert.Equal((byte)DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, answer.messageType);
            Assert.Equal([1, 2, 3, 4], answer.messageData.ToArray());

            // TestDevice leaves IDENTIFY unanswered, so once the given 300 ms pass the result is a
            // timeout.
            Assert.Equal(AdminEndpointDeviceRequestResponseCode.DeviceResponseTimeout, fixture.admin.SendRemoteDeviceRequest(DeviceID, new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY), out _, out _, 300));
        }

        [Fact]
        public void HomeStateListsTheDeviceAndARoleAssignmentShowsInWarningsAndSetupDefinition()
        {
            var home = UIRequest("homeState", "");
            Assert.Equal(DeviceID, home["availableDevices"].Single()["id"].Value<uint>());
            Assert.Contains("Default", home["profiles"].Values<string>());
            // No profile assigns a waist yet, so this warning stays on until the assignment below
            // is made.
            Assert.True(home["setupWarnings"]["WaistTrackerNotFound"].Value<bool>());

            Assert.True(UIRequest("profiles/assign", $"{{\"deviceID\":{DeviceID},\"role\":\"Waist\"}}").Value<bool>());
            Assert.False(UIRequest("homeState", "")["setupWarnings"]["WaistTrackerNotFound"].Value<bool>());
            // The assignment lands in the first profile of the saved setup definition.
            Assert.Equal(DeviceID, SetupDefinition()["profiles"][0]["waist"].Value<uint>());
        }

        [Fact]
        public void GameEnvironmentSettingsAreSetReadAndReset()
        {
            // Floor guard starts enabled. It is then turned off through a JSON body, saved to the
            // game environment settings file, and restored by the reset.
            Assert.True(JObject.Parse(Request(AdminEndpointRequestType.GetMasterGameEnvironmentSettings, []).reply)["enableFloorGuard"].Value<bool>());

            Assert.Equal(EndpointConnectionRequestResult.OK, Request(AdminEndpointRequestType.SetMasterGameEnvironmentSettings, Encoding.UTF8.GetBytes("{\"enableFloorGuard\":false}")).result);
            Assert.False(JObject.Parse(Request(AdminEndpointRequestType.GetMasterGameEnvironmentSettings, []).reply)["enableFloorGuard"].Value<bool>());
            Assert.False(JObject.Parse(File.ReadAllText(StaticData.options.gameEnvironmentSettingsPath))["enableFloorGuard"].Value<bool>());

            Assert.Equal(EndpointConnectionRequestResult.OK, Request(AdminEndpointRequestType.ResetMasterGameEnvironmentSettings, []).result);
            Assert.True(JObject.Parse(Request(AdminEndpointRequestType.GetMasterGameEnvironmentSettings, []).reply)["enableFloorGuard"].Value<bool>());
        }
    }
}
