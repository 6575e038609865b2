/*
 * Sends device groups from the fixture's TestDevice into the master and checks what comes back.
 * The cases are a battery status reaching the tracker's role handler, an unknown ID being dropped,
 * a resent request UID getting the identical answer bytes, and a pending request not blocking
 * later ones. Each test first pings and waits for the PONG, which also discards older queued
 * groups.
 */
using CyviTor.DeviceEndpoint.MessageDefinitions;
using Xunit;

namespace CyviTor.Tests
{
    /// <summary>
    /// Device groups through DeviceEndpointServer and GameEnvironmentHandler, with the device of the
    /// admin fixture on its loopback connection.
    /// </summary>
    [Collection(nameof(AdminEndpointFixture))]
    public class DeviceEndpointTests
    {
        private const uint DeviceID = AdminEndpointFixture.DeviceID;
        private readonly TestDevice device;

        public DeviceEndpointTests(AdminEndpointFixture fixture)
        {
            device = fixture.device;
            device.Send(new DeviceMessageGroup.Message(DeviceMessageType.PING, new byte[7]));
            Assert.NotNull(device.Receive(DeviceMessageType.PONG));
        }

        [Fact]
        public void AGroupReachesItsRoleHandlerAndAnUnknownDeviceIsDropped()
        {
            StaticData.gameEnvironmentHandler.TryGetDeviceByID(DeviceID, out var tracker);
            // The bytes 55 and 1 are expected to become 55 percent and charging.
            device.Send(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_BATTERY_STATUS, [55, 1]));
            Assert.True(SpinWait.SpinUntil(() => tracker.battery_RoleHandler.battery.Value.percent == 55, 2000));
            Assert.True(tracker.battery_RoleHandler.battery.Value.isCharging);

            // This group uses an ID the setup definition does not list. The master must not answer
            // with a PONG within 500 ms, nor create a device for it.
            var group = DeviceMessageGroup.CreateFromScratch(DeviceID + 1, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
            group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.PING, new byte[7]));
            device.SendData(group.AsSpan());
            Assert.Null(device.Receive(DeviceMessageType.PONG, 500));
            Assert.False(StaticData.gameEnvironmentHandler.TryGetDeviceByID(DeviceID + 1, out _));
        }

        [Fact]
        public void ARequestIsAnsweredWithResponseAndARepeatedUIDGetsTheCachedAnswer()
        {
            byte[] SendRequest(byte uid, int counter)
            {
                // Builds a request group with the given UID, carrying TEST_1 with the counter,
                // then waits for the next RESPONSE group as its answer.
                var group = DeviceMessageGroup.CreateFromScratchWithACK(DeviceID, uid, new byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE]);
                group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, BitConverter.GetBytes(counter)));
                device.SendData(group.AsSpan());
                return device.Receive(DeviceMessageType.RESPONSE);
            }

            var first = SendRequest(7, 1);
            var answer = DeviceMessageGroup.CreateFromExistingPacket(first);
            var messages = answer.GetMessages();
            DeviceMessageGroup.Message response = default, echo = default;
            Assert.True(messages.GetNext(ref response) && messages.GetNext(ref echo));
            Assert.Equal((byte)DeviceMessageType.RESPONSE, response.messageType);
            Assert.Equal(7 | 0b0010_0000, response.messageData[0]); // UID 7, a message follows, OK
            // The master answers TEST_1 with TEST_2 carrying the same counter.
            Assert.Equal((byte)DeviceMessageType.DCH_MESSAGE_TYPE_TEST_2, echo.messageType);
            Assert.Equal(BitConverter.GetBytes(1), echo.messageData.ToArray());

            // the device repeats the request: the master sends the same answer again
            Assert.Equal(first, SendRequest(7, 2));
        }

        [Fact]
        public void AWaitingRequestKeepsItsUIDWhileLaterRequestsGetTheirOwnAnswers()
        {
            StaticData.gameEnvironmentHandler.TryGetDeviceByID(DeviceID, out var tracker);
            // the device leaves IDENTIFY unanswered
            var waiting = Task.Run(() => tracker.SendMessageAndAwaitResponse(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY), out _, out _, out _, TimeSpan.FromSeconds(3)));
            // Gives the waiting request time to go out before the others.
            Thread.Sleep(200);

            // Sends 32 more requests, and each must get the answer carrying its own counter, not
            // another request's.
            for (int i = 0; i < 32; i++)
            {
                Assert.True(tracker.SendMessageAndAwaitResponse(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, BitConverter.GetBytes(i)), out _, out _, out var answer, TimeSpan.FromSeconds(1)), $"request {i}");
                Assert.Equal(BitConverter.GetBytes(i), answer.messageData.ToArray());
            }
            Assert.False(waiting.Result);
        }
    }
}
