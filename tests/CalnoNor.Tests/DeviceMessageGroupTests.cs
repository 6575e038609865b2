/*
 * Writes message groups with DeviceMessageGroup and reads them back. The cases are a plain group
 * with LOG and PONG messages, a request group whose ACK flag and UID survive and which refuses a
 * second message, and a group cut inside its last message. GetMessages hands out messages one at a
 * time through GetNext, and GetRemainingBytes reports what could not be read.
 */
using System;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using Xunit;

namespace CalnoNor.Tests
{
    public class DeviceMessageGroupTests
    {
        static byte[] BuildTwoMessageGroup()
        {
            // The buffer only needs to have room. AsSpan is expected to cover just the written
            // group, because the truncation test cuts its last byte out of the PONG data.
            byte[] buffer = new byte[64];
            var group = DeviceMessageGroup.CreateFromScratch(0xA1B2C3D4, buffer);
            group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.LOG, new byte[] { 1, 2, 3 }));
            group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.PONG, new byte[] { 9, 8 }));
            return group.AsSpan().ToArray();
        }

        [Fact]
        public void TwoMessageGroupParsesBack()
        {
            var parsed = DeviceMessageGroup.CreateFromExistingPacket(BuildTwoMessageGroup());

            Assert.Equal(0xA1B2C3D4u, parsed.deviceID);
            Assert.False(parsed.responseNeeded);
            var it = parsed.GetMessages();
            var msg = new DeviceMessageGroup.Message();
            Assert.True(it.GetNext(ref msg));
            Assert.Equal((byte)DeviceMessageType.LOG, msg.messageType);
            Assert.Equal(new byte[] { 1, 2, 3 }, msg.messageData.ToArray());
            Assert.True(it.GetNext(ref msg));
            Assert.Equal((byte)DeviceMessageType.PONG, msg.messageType);
            Assert.Equal(new byte[] { 9, 8 }, msg.messageData.ToArray());
            // After the last message, GetNext returns false and no bytes are left over.
            Assert.False(it.GetNext(ref msg));
            Assert.Equal(0, it.GetRemainingBytes());
        }

        [Fact]
        public void AckGroupKeepsFlagsAndRefusesSecondMessage()
        {
            byte[] buffer = new byte[64];
            var group = DeviceMessageGroup.CreateFromScratchWithACK(42, 21, buffer);
            group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.PING, new byte[] { 5 }));

            var parsed = DeviceMessageGroup.CreateFromExistingPacket(group.AsSpan().ToArray());
            Assert.Equal(42u, parsed.deviceID);
            Assert.True(parsed.responseNeeded);
            Assert.Equal(21, parsed.requestUID);
            // Assert.Fail throws an xUnit exception rather than InvalidOperationException, so the
            // catch below does not swallow it.
            try
            {
                group.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.PING, new byte[] { 6 }));
                Assert.Fail("A request group accepted a second message");
            }
            catch (InvalidOperationException) { }
        }

        [Fact]
        public void TruncatedTailIsLeftUnparsed()
        {
            // Cut the packet inside the second message and fix the size byte to match.
            byte[] packet = BuildTwoMessageGroup()[..^1];
            // Byte 0 holds the group length after the header, so it is lowered to match the
            // shortened packet.
            packet[0] = (byte)(packet.Length - DeviceMessageGroup.DEVICE_GROUP_HEADER_SIZE);

            var it = DeviceMessageGroup.CreateFromExistingPacket(packet).GetMessages();
            var msg = new DeviceMessageGroup.Message();
            Assert.True(it.GetNext(ref msg));
            Assert.False(it.GetNext(ref msg));
            // The LOG message reads whole, but the cut PONG message does not, and its 3 bytes stay
            // unread.
            Assert.Equal(3, it.GetRemainingBytes());
        }
    }
}
