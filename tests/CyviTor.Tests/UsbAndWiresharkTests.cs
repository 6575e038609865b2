/*
 * Checks two byte-level outlets of the master over loopback TCP. The USB test acts as a dongle: it
 * listens, points the USB communication service at its port through an environment variable, and
 * writes checksummed frames holding device message groups. It then reads framed replies until a
 * PONG arrives, checking the checksum of every reply on the way. The Wireshark test connects to
 * the adapter and reads the pcap global header. It then checks that each written packet comes back
 * as a 16-byte record header, with both lengths equal to the packet size, followed by the packet
 * bytes.
 */
using System.Net;
using System.Net.Sockets;
using CyviTor.DataSubscription;
using CyviTor.DeviceCommunication;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using SolvaBex.DeviceCommunication;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.OpenVR;
using Xunit;

namespace CyviTor.Tests
{
    public class UsbAndWiresharkTests
    {
        private static byte[] Group(uint deviceID, DeviceMessageType type, byte[] payload)
        {
            Span<byte> buffer = stackalloc byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE];
            // ToArray copies the group out of the stack buffer, which cannot outlive the method.
            return DeviceMessageGroup.CreateFromScratch(deviceID, buffer).AddMessage(new DeviceMessageGroup.Message(type, payload)).AsSpan().ToArray();
        }

        // The dongle's frame: the group, then the 16-bit sum of its length, its bytes and 0xB831, little-endian
        private static byte[] Frame(byte[] group, int checksumError = 0)
        {
            // For a 10-byte group whose bytes sum to 100: 10 + 0xB831 + 100 = 0xB89F, sent as 0x9F
            // then 0xB8; the byte casts drop any bits above 16. checksumError shifts the sum to
            // produce a wrong checksum.
            int sum = group.Length + 0xB831 + group.Sum(b => b) + checksumError;
            return [.. group, (byte)sum, (byte)(sum >> 8)];
        }

        // Reads frames from the master until one carries a PONG, checking every checksum; returns its data
        private static byte[] ReadPong(NetworkStream stream)
        {
            byte[] frame = new byte[300];
            while (true)
            {
                // The group's first byte is read alone because it gives the length of the rest.
                stream.ReadExactly(frame, 0, 1);
                int length = frame[0] + DeviceMessageGroup.DEVICE_GROUP_HEADER_SIZE;
                // The rest is length − 1 more group bytes plus the 2 checksum bytes, that is
                // length + 1.
                stream.ReadExactly(frame, 1, length + 1);
                byte[] group = frame[..length];
                // Rebuilds the frame from the received group and compares it, so a wrong checksum
                // fails the test.
                Assert.Equal(Frame(group), frame[..(length + 2)]);
                var messages = DeviceMessageGroup.CreateFromExistingPacket(group).GetMessages();
                DeviceMessageGroup.Message message = default;
                // Frames without a PONG are skipped and the outer loop reads the next frame.
                while (messages.GetNext(ref message))
                    if (message.messageType == (byte)DeviceMessageType.PONG)
                        return message.messageData.ToArray();
            }
        }

        [Fact]
        public void HubOverUsbDongleGetsPongWithChecksumAndBadChecksumIsDropped()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            var dongle = new TcpListener(IPAddress.Loopback, 0);
            dongle.Start();
            try
            {
                TestMaster.Create(dir, """{"devices":[],"profiles":[],"currentProfileName":"Default"}""");
                // The service initialized next connects to this port, which the Poll below checks.
                Environment.SetEnvironmentVariable("CYVITOR_USB_LOOPBACK_PORT", ((IPEndPoint)dongle.LocalEndpoint).Port.ToString());
                new LocalUSBConnmunicationService().Initialize();

                // Poll waits up to 5 s for a pending connection from the service.
                Assert.True(dongle.Server.Poll(TimeSpan.FromSeconds(5), SelectMode.SelectRead));
                using TcpClient master = dongle.AcceptTcpClient();
                NetworkStream stream = master.GetStream();
                // A read timeout makes ReadPong fail instead of hanging if no PONG comes.
                stream.ReadTimeout = 5000;

                stream.Write(Frame(Group(501, DeviceMessageType.DCH_MESSAGE_TYPE_HI_I_AM_A_USB_HUB, [245, 1, 0, 0])));
                // This ping's checksum is off by one; the 500 ms pause gives the master time to
                // handle it before the valid ping.
                stream.Write(Frame(Group(501, DeviceMessageType.PING, [1, 1, 1, 1, 0, 0, 0]), checksumError: 1));
                Thread.Sleep(500);
                stream.Write(Frame(Group(501, DeviceMessageType.PING, [2, 2, 2, 2, 0, 0, 0])));

                // A PONG echoing [1, 1, 1, 1] would have been read first, so getting [2, 2, 2, 2]
                // shows the bad frame got no reply.
                Assert.Equal([2, 2, 2, 2], ReadPong(stream));
            }
            finally
            {
                // Cleared in finally so other tests do not inherit the loopback port.
                Environment.SetEnvironmentVariable("CYVITOR_USB_LOOPBACK_PORT", null);
                dongle.Stop();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WiresharkClientGetsPcapHeaderAndOneRecordPerPacket()
        {
            StaticData.options = new MasterOptions(["--ListenOnlyOnLocalhost"]);
            int port = TestMaster.FreePort();
            var adapter = new WiresharkAdapter();
            adapter.Initialize(port);
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = 5000;
            var reader = new BinaryReader(client.GetStream());
            // BinaryReader reads little-endian, so this is the pcap magic number as written in
            // native order; the other 20 bytes of the 24-byte global header are skipped.
            Assert.Equal(0xa1b2c3d4u, reader.ReadUInt32());
            reader.ReadBytes(20);
            // Nobody was waiting when the client connected (the default); the connection stays usable
            Assert.True(Task.Run(() => adapter.WaitForConnection()).Wait(5000));

            byte[] first = Group(7, DeviceMessageType.PING, [1, 2, 3, 4, 5, 6, 7]);
            byte[] second = Group(7, DeviceMessageType.PONG, [1, 2, 3, 4]);
            adapter.WritePacket(first);
            adapter.WritePacket(second);
            foreach (byte[] packet in new[] { first, second })
            {
                // Skips the record's seconds and microseconds, then checks the included and
                // original lengths, which must both equal the packet size.
                reader.ReadBytes(8);
                Assert.Equal((uint)packet.Length, reader.ReadUInt32());
                Assert.Equal((uint)packet.Length, reader.ReadUInt32());
                Assert.Equal(packet, reader.ReadBytes(packet.Length));
            }
        }
    }
}
