using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using Newtonsoft.Json;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;
using Xunit;
using static CyviTor.MasterLogger;

namespace CyviTor.Tests
{
    public class RfAndDemoTests
    {
        // Hub stand-in on the device endpoint: keeps the last payload of each message type per device and answers requests with RESPONSE OK
        class HubStandIn : BaseEndpointClient
        {
            /// <summary>
            /// Later messages of the same type for the same device overwrite earlier ones, so tests
            /// see only the latest payload.
            /// </summary>
            public ConcurrentDictionary<(uint, DeviceMessageType), byte[]> lastReceived = new();

            public void Send(uint deviceID, DeviceMessageType type, byte[] data)
            {
                // The packet is built in a stack buffer of the largest message group size and sent
                // before the method returns, so the span never outlives it.
                var group = DeviceMessageGroup.CreateFromScratch(deviceID, stackalloc byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
                group.AddMessage(new DeviceMessageGroup.Message(type, data));
                SendData(group.AsSpan());
            }

            public override void InternalMessageHandler(Span<byte> payload)
            {
                var group = DeviceMessageGroup.CreateFromExistingPacket(payload);
                var messages = group.GetMessages();
                DeviceMessageGroup.Message message = default;
                while (messages.GetNext(ref message))
                    lastReceived[(group.deviceID, (DeviceMessageType)message.messageType)] = message.messageData.ToArray();

                if (group.responseNeeded)
                {
                    byte[] response = new byte[1];
                    // Every request is answered OK whatever it asked, echoing its UID so the
                    // master can match the reply.
                    new DeviceResponseMesage(group.requestUID, false, DeviceResponseCode.OK).WriteToSpan(response);
                    Send(group.deviceID, DeviceMessageType.RESPONSE, response);
                }
            }

            public override void OnConnected() { }
            public override void OnDisconnected(string reason) { }
            public override void OnConnectionError() { }
            public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
            {
                responsePayloadSize = 0;
                return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
            }
        }

        // A master with the given devices and the hub stand-in on its device endpoint. Two pings start
        // each hub's session; once its settings are read the hub is Connected and sends out its channel
        // and device list.
        private static void WithSessionsOfHubs(List<SetupDefDevice> devices, uint[] hubIDs, Action<HubStandIn> test)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            int port = TestMaster.FreePort();
            TestMaster.Create(folder, JsonConvert.SerializeObject(new SetupDefinition { devices = devices }), port);
            StaticData.deviceEndpointServer.Start();
            var hubs = new HubStandIn();
            try
            {
                hubs.Start(IPAddress.Loopback, port);
                Assert.True(SpinWait.SpinUntil(() => hubs.isConnected, 3000));
                foreach (uint hub in hubIDs)
                {
                    hubs.Send(hub, DeviceMessageType.PING, new byte[7]);
                    // Two pings per hub start its session.
                    hubs.Send(hub, DeviceMessageType.PING, new byte[7]);
                }
                test(hubs);
            }
            finally
            {
                // Runs whether or not the test passed, stopping the client before the server and
                // deleting the folder last.
                hubs.Stop();
                StaticData.deviceEndpointServer.Stop();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TwoHubsGetDistinctChannelsAndBalancedDeviceLists()
        {
            uint[] hubIDs = [101, 102];
            List<SetupDefDevice> devices = hubIDs.Select(id => new SetupDefDevice { id = id, name = "hub" + id, type = DeviceType.HUB }).ToList();
            // Five trackers that need a remote connection, to be shared between the two hubs.
            for (uint id = 201; id <= 205; id++)
                devices.Add(new SetupDefDevice { id = id, name = "tracker" + id, type = DeviceType.Basic, remoteConnectionNeeded = true });
            WithSessionsOfHubs(devices, hubIDs, hubs =>
            {
                // Both hubs must hold their session's channel and device list before the
                // recalculation, so the later poll sees the recalculated values replace them.
                Assert.True(SpinWait.SpinUntil(() => hubIDs.All(h => hubs.lastReceived.ContainsKey((h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_CHANNEL))
                    && hubs.lastReceived.ContainsKey((h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_DEVICEIDS))), 4000));

                // What the worker runs when woken by calcrf
                StaticData.RFGlobalController.RecalculateAllHUBStuff();

                byte[][] channels = [];
                uint[][] lists = [];
                // The poll's result is not asserted; the asserts below give a clearer failure if
                // the values never settle within 3 s.
                SpinWait.SpinUntil(() =>
                {
                    // Each poll rereads both payloads; in a device list, slot i has its ID at byte
                    // i*5 and its enabled flag at byte i*5+4, and only enabled slots are kept.
                    channels = hubIDs.Select(h => hubs.lastReceived[(h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_CHANNEL)]).ToArray();
                    // 10 slots of u32 device ID and enabled byte
                    lists = hubIDs.Select(h => hubs.lastReceived[(h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_DEVICEIDS)])
                        .Select(p => Enumerable.Range(0, 10).Where(i => p[i * 5 + 4] == 1).Select(i => BitConverter.ToUInt32(p, i * 5)).ToArray()).ToArray();
                    // Until the recalculation a hub may still hold its session's first channel message, channel 0
                    return channels.All(c => c[1] != 0) && channels[0][1] != channels[1][1] && lists.Sum(l => l.Length) == 5;
                }, 3000);

                // Byte 0 of every channel message is 1, and byte 1 is the channel.
                Assert.All(channels, c => Assert.Equal(1, c[0]));
                // Channel 0 stands for RF off
                Assert.All(channels, c => Assert.NotEqual(0, c[1]));
                Assert.NotEqual(channels[0][1], channels[1][1]);
                // Sorted, the lists give the five IDs once each, so no tracker is missing or held
                // by both hubs.
                Assert.Equal(new uint[] { 201, 202, 203, 204, 205 }, lists.SelectMany(l => l).Order());
                // Five trackers over two hubs split 3 and 2, a difference of at most 1.
                Assert.InRange(Math.Abs(lists[0].Length - lists[1].Length), 0, 1);
            });
        }

        [Fact]
        public void ASecondHubOnTheSameManualChannelMovesToAChannelOfItsRegion()
        {
            uint[] hubIDs = [111, 112];
            // Both on the top channel of the world region, Japan-only channels not allowed
            var manual17 = new Dictionary<string, string> { ["RFChannelSettings"] = "{\"forceManualChannel\":true,\"manualChannel\":17}" };
            // Both hubs get the same settings dictionary, so they start on the same manual
            // channel.
            List<SetupDefDevice> devices = hubIDs.Select(id => new SetupDefDevice { id = id, name = "hub" + id, type = DeviceType.HUB, settingsStorage = manual17 }).ToList();
            WithSessionsOfHubs(devices, hubIDs, hubs =>
            {
                Assert.True(SpinWait.SpinUntil(() => hubIDs.All(h => hubs.lastReceived.ContainsKey((h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_CHANNEL))), 4000));

                StaticData.RFGlobalController.RecalculateAllHUBStuff();

                byte[][] channels = [];
                SpinWait.SpinUntil(() =>
                {
                    channels = hubIDs.Select(h => hubs.lastReceived[(h, DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_CHANNEL)]).ToArray();
                    // Until the recalculation each hub has its session's first channel message, channel 0
                    return channels.All(c => c[0] == 1 && c[1] != 0) && channels[0][1] != channels[1][1];
                }, 3000);

                // One hub keeps 17, and the poll already required the other to differ.
                Assert.Contains(channels, c => c[1] == 17);
                // The channel of the hub that moved must still be allowed, checked with the false
                // flag.
                Assert.All(channels, c => Assert.False(StaticData.RFGlobalController.IsChannelForbidden(c[1], false), $"channel {c[1]}"));
            });
        }

        [Fact]
        public void DemoRecordingHoldsTheRecordsWrittenDuringIt()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            TestMaster.Create(folder, JsonConvert.SerializeObject(new SetupDefinition { devices = [] }));
            // The working folder is process-wide, so it is restored in finally even if recording
            // throws.
            string oldDirectory = Environment.CurrentDirectory;
            // demo.dat is written to the working folder
            Environment.CurrentDirectory = folder;
            try
            {
                // A warning still going when the recording starts is written once, under its own device
                LogRepeatableWarning(8, MasterLoggerRepeatableWarningType.MagReceiver_NoTXOnlineOnRXData);
                // Warning 8 is already active here, before recording starts.
                StaticData.demoLogger.StartDemoRecording();
                Info("demo text", "test");
                LogEvent(7, MasterLoggerEventType.ButtonPress);
                LogRepeatableWarning(7, MasterLoggerRepeatableWarningType.MagReceiver_NoTXOnlineOnRXData);
                StaticData.demoLogger.StopDemoRecording();
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
            }

            var data = new MemoryStream();
            // The using block closes the file before the folder is deleted below, since an open
            // file can stop the deletion.
            using (var gzip = new GZipStream(File.OpenRead(Path.Combine(folder, "demo.dat")), CompressionMode.Decompress))
                gzip.CopyTo(data);
            Directory.Delete(folder, true);
            data.Position = 0;
            var reader = new BinaryReader(data);
            // Each record: i64 timestamp, u8 type, u32 device ID, u32 length, body
            var records = new List<(DemoLogger.DemoLogType type, uint device, byte[] body)>();
            while (data.Position < data.Length)
            {
                reader.ReadInt64();
                // Arguments are evaluated left to right, so type, device ID, length and body are
                // read in file order; the timestamp before them is discarded.
                records.Add(((DemoLogger.DemoLogType)reader.ReadByte(), reader.ReadUInt32(), reader.ReadBytes((int)reader.ReadUInt32())));
            }

            // The recording opens with the stopwatch frequency record.
            Assert.Equal(DemoLogger.DemoLogType.StopwatchFrequency, records[0].type);
            Assert.Equal(2, records.Count(r => r.type == DemoLogger.DemoLogType.HomeState));
            Assert.Contains(records, r => r.type == DemoLogger.DemoLogType.Text && Encoding.UTF8.GetString(r.body).EndsWith("demo text"));
            Assert.Contains(records, r => r.type == DemoLogger.DemoLogType.EventHappened && r.device == 7 && BitConverter.ToInt32(r.body) == (int)MasterLoggerEventType.ButtonPress);
            Assert.Contains(records, r => r.type == DemoLogger.DemoLogType.WarningStarted && r.device == 7 && BitConverter.ToInt32(r.body) == (int)MasterLoggerRepeatableWarningType.MagReceiver_NoTXOnlineOnRXData);
            // The device 8 warning started before recording appears exactly once, and is not
            // written again when the device 7 warning is logged.
            Assert.Single(records, r => r.type == DemoLogger.DemoLogType.WarningStarted && r.device == 8);
        }
    }
}
