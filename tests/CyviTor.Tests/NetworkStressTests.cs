/*
 * Runs the networking request spam test against a fake device that answers every request with a
 * slightly wrong echo, and checks that no reply is counted as OK. The master is built with one
 * tracker, and a ping over the fake channel makes it alive. The private StartRequestSpamTest
 * method is then invoked by reflection with 100 ms per case, and its output lines are collected
 * for checking. Each test instance gets its own temporary folder, removed in Dispose.
 */
using System.Reflection;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using SolvaBex.DeviceCommunication;
using Xunit;

namespace CyviTor.Tests
{
    public class NetworkStressTests : IDisposable
    {
        private const uint DeviceID = 0x7A000301;
        private readonly string folder = Directory.CreateTempSubdirectory("cyvitor-stress").FullName;

        // A device on the device endpoint server that answers each request with its message, the
        // last byte changed: an echo with one wrong data byte, a checksum of the wrong length, or a
        // generated reply of the wrong echo type.
        private class MisEchoingDevice : DeviceLink
        {
            public override void SendMessage(Span<byte> messageData)
            {
                var group = DeviceMessageGroup.CreateFromExistingPacket(messageData);
                var messages = group.GetMessages();
                DeviceMessageGroup.Message request = default;
                // Only groups that expect a response get one, and only their first message is
                // echoed.
                if (!group.responseNeeded || !messages.GetNext(ref request))
                    return;
                byte[] echo = request.messageData.ToArray();
                // Incrementing a byte wraps 255 to 0, so the last byte always differs from the
                // request's.
                echo[^1]++;
                var header = new byte[1];
                // The response header carries the request's UID so the master can match the reply
                // to its request.
                new DeviceResponseMesage(group.requestUID, true, DeviceResponseCode.OK).WriteToSpan(header);
                var answer = DeviceMessageGroup.CreateFromScratch(DeviceID, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
                answer.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.RESPONSE, header));
                answer.AddMessage(new DeviceMessageGroup.Message(request.messageType, echo));
                byte[] bytes = answer.AsSpan().ToArray();
                // The reply is delivered on another thread, after SendMessage has returned, as a
                // received packet would be.
                Task.Run(() => OnDataReceived(bytes));
            }
        }

        [Fact]
        public void RequestSpamCountsAWrongReplyAsFailedOnly()
        {
            TestMaster.Create(folder, $"{{\"devices\":[{{\"name\":\"Tracker\",\"type\":\"TX\",\"id\":{DeviceID}}}],\"profiles\":[],\"currentProfileName\":\"Default\"}}");
            Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(DeviceID, out var tracker));
            using var device = StaticData.deviceEndpointServer.CreateNewFakeCommunicationChannel<MisEchoingDevice>(null);
            device.Send(DeviceID, DeviceMessageType.PING, new byte[7]);
            // Waits up to 2 s for the ping to mark the tracker alive before the spam test uses it.
            Assert.True(SpinWait.SpinUntil(() => tracker.commonRoleHandler.IsAlive(), 2000));

            // The request spam test as StartNetworkStressTest runs it, 100 ms per echo type and size
            var lines = new List<string>();
            // GetMethod returns null if the private method is renamed or its binding changes, and
            // Invoke then fails with a NullReferenceException.
            typeof(NetworkingStressTests).GetMethod("StartRequestSpamTest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [tracker, (Action<string>)lines.Add, TimeSpan.FromMilliseconds(100)]);

            var results = lines.Where(p => p.StartsWith("Message size")).ToList();
            Assert.Equal(12, results.Count);
            // Zero OK packets in each of the 12 result lines shows every mis-echo was taken as
            // failed.
            Assert.All(results, p => Assert.Contains("Packets OK/Failed=0/", p));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
