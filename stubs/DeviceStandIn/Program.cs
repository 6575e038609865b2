// Stand-in for the device hardware (trackers, hubs, emitters, dongles), which is not here: it talks to the master as a device does, over the device endpoint (TCP) or as a USB dongle (--usb-dongle, via the LibUsbDotNet loopback), sends the message groups typed on stdin, prints every group the master sends and answers its requests with RESPONSE OK (the networking stress test's requests with their computed answers).
using System.Net;
using System.Net.Sockets;
using CalnoNor.EndpointNetworking;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace DeviceStandIn
{
    internal static class Program
    {
        // Sends the bytes of one group to the master: a Data frame on the device endpoint, or a USB frame.
        private static Action<byte[]> send;

        private static void Main(string[] args)
        {
            string host = "127.0.0.1";
            int port = 6963;
            int usbPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host": host = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--usb-dongle": usbPort = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown argument " + args[i]);
                }
            }

            if (usbPort > 0)
            {
                StartUsbDongle(usbPort);
            }
            else
            {
                DeviceClient client = new DeviceClient();
                send = bytes => client.SendData(bytes);
                client.Start(IPAddress.Parse(host), port);
            }

            // Each line is one group: [req <uid>] <deviceID> <MessageTypeName> [hex payload bytes...]
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                try
                {
                    bool request = parts[0] == "req";
                    int at = request ? 2 : 0;
                    byte uid = request ? byte.Parse(parts[1]) : (byte)0;
                    uint deviceID = uint.Parse(parts[at]);
                    DeviceMessageType type = Enum.Parse<DeviceMessageType>(parts[at + 1], true);
                    byte[] payload = parts.Skip(at + 2).Select(p => Convert.ToByte(p, 16)).ToArray();
                    send(BuildGroup(deviceID, request, uid, type, payload));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Not sent: " + e.Message);
                }
            }
        }

        private static byte[] BuildGroup(uint deviceID, bool request, byte uid, DeviceMessageType type, byte[] payload)
        {
            Span<byte> buffer = stackalloc byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE];
            DeviceMessageGroup group = request ? DeviceMessageGroup.CreateFromScratchWithACK(deviceID, uid, buffer) : DeviceMessageGroup.CreateFromScratch(deviceID, buffer);
            group.AddMessage(new DeviceMessageGroup.Message(type, payload));
            return group.AsSpan().ToArray();
        }

        // Prints a group from the master and answers it if it needs a response.
        private static void HandleGroup(Span<byte> data)
        {
            DeviceMessageGroup group = DeviceMessageGroup.CreateFromExistingPacket(data);
            Console.WriteLine($"<- dev {group.deviceID}" + (group.responseNeeded ? $" needs response uid {group.requestUID}" : ""));
            var messages = group.GetMessages();
            DeviceMessageGroup.Message message = default;
            byte[] stressTestRequest = null;
            while (messages.GetNext(ref message))
            {
                Console.WriteLine($"   {(DeviceMessageType)message.messageType} ({message.messageSize}): {BitConverter.ToString(message.messageData.ToArray()).Replace('-', ' ')}");
                if (message.messageType == (byte)DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST)
                    stressTestRequest = message.messageData.ToArray();
            }

            if (group.responseNeeded)
            {
                byte[] answer = stressTestRequest == null ? null : AnswerStressTest(group.deviceID, stressTestRequest);
                // DeviceResponseMesage byte: bits 0-4 the request UID, bit 5 containsMessage, bits 6-7 the code.
                byte response = (byte)((group.requestUID & 0b0001_1111) | (answer != null ? 0b0010_0000 : 0) | ((int)DeviceResponseCode.OK << 6));
                Span<byte> buffer = stackalloc byte[DeviceMessageGroup.MAX_DCH_MESSAGE_SIZE];
                DeviceMessageGroup responseGroup = DeviceMessageGroup.CreateFromScratch(group.deviceID, buffer);
                responseGroup.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.RESPONSE, new byte[] { response }));
                if (answer != null)
                    responseGroup.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST, answer));
                send(responseGroup.AsSpan().ToArray());
                Console.WriteLine($"-> RESPONSE OK uid {group.requestUID}");
            }
        }

        /// <summary>
        /// A device's side of the master's networking stress test (NetworkingStressTests). ECHO [0][length][echo type][data]
        /// is answered with [0][length][echo type] and the echoed data, their ushort sum (length 2) or the bytes 0, 1, 2, …;
        /// MESSAGE_SPAM_START [1][size][u32 interval µs][u32 duration µs][u32 burst count][u32 start delay µs] starts sending
        /// [2][u32 uid][u8 size][u16 sum of the data + uid][size data bytes] and has no answer message.
        /// </summary>
        private static byte[] AnswerStressTest(uint deviceID, byte[] request)
        {
            if (request[0] == 1)
            {
                StartMessageSpam(deviceID, request[1], BitConverter.ToUInt32(request, 2), BitConverter.ToUInt32(request, 6), BitConverter.ToUInt32(request, 10), BitConverter.ToUInt32(request, 14));
                return null;
            }

            byte length = request[1], echoType = request[2];
            byte[] data = echoType switch
            {
                0 => request[3..(3 + length)],
                1 => BitConverter.GetBytes((ushort)request.Skip(3).Take(length).Sum(b => b)),
                _ => Enumerable.Range(0, length).Select(i => (byte)i).ToArray(),
            };
            return [0, (byte)data.Length, echoType, .. data];
        }

        private static void StartMessageSpam(uint deviceID, byte size, uint intervalMicroseconds, uint durationMicroseconds, uint burstCount, uint startDelayMicroseconds)
        {
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromMicroseconds(startDelayMicroseconds));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                uint uid = 0;
                // Bursts are due every interval from the start, so a late burst does not delay the next ones.
                for (long due = 0; due < durationMicroseconds; due += intervalMicroseconds)
                {
                    TimeSpan wait = TimeSpan.FromMicroseconds(due) - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                        Thread.Sleep(wait);
                    for (int i = 0; i < burstCount; i++, uid++)
                    {
                        byte[] data = Enumerable.Range(0, size).Select(b => (byte)(b + uid)).ToArray();
                        ushort checksum = (ushort)(data.Sum(b => b) + (uid & 0xffff));
                        send(BuildGroup(deviceID, false, 0, DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST, [2, .. BitConverter.GetBytes(uid), size, .. BitConverter.GetBytes(checksum), .. data]));
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // As the master's LocalUSBConnmunicationService: 16-bit wrapping sum of the length, every byte and 0xB831.
        private static ushort UsbChecksum(ReadOnlySpan<byte> data)
        {
            int sum = data.Length + 0xB831;
            foreach (byte b in data)
                sum += b;
            return (ushort)sum;
        }

        /// <summary>
        /// The master opens the dongle by connecting to 127.0.0.1:port (CYVITOR_USB_LOOPBACK_PORT). A USB frame
        /// is the group bytes then the checksum, little-endian. The master may close and reopen the dongle, so
        /// connections are accepted one after another.
        /// </summary>
        private static void StartUsbDongle(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            send = _ => throw new InvalidOperationException("the master has not opened the dongle");
            Console.WriteLine($"USB dongle waiting for the master on 127.0.0.1:{port}");

            Thread acceptThread = new Thread(() =>
            {
                while (true)
                {
                    using TcpClient master = listener.AcceptTcpClient();
                    NetworkStream stream = master.GetStream();
                    send = bytes =>
                    {
                        ushort checksum = UsbChecksum(bytes);
                        lock (stream)
                        {
                            stream.Write(bytes);
                            stream.Write([(byte)(checksum & 0xFF), (byte)(checksum >> 8)]);
                        }
                    };
                    Console.WriteLine("Master opened the dongle");

                    byte[] frame = new byte[255 + DeviceMessageGroup.DEVICE_GROUP_HEADER_SIZE + 2];
                    try
                    {
                        while (true)
                        {
                            // Byte 0 is the payload size N; the group is N + 6 bytes, then 2 checksum bytes.
                            stream.ReadExactly(frame, 0, 1);
                            int groupLength = frame[0] + DeviceMessageGroup.DEVICE_GROUP_HEADER_SIZE;
                            stream.ReadExactly(frame, 1, groupLength + 1);
                            ushort checksum = (ushort)(frame[groupLength] | (frame[groupLength + 1] << 8));
                            if (checksum != UsbChecksum(frame.AsSpan(0, groupLength)))
                                Console.WriteLine("USB checksum error, frame dropped");
                            else
                                HandleGroup(frame.AsSpan(0, groupLength));
                        }
                    }
                    catch (Exception e) when (e is IOException || e is EndOfStreamException)
                    {
                        Console.WriteLine("Master closed the dongle");
                    }
                }
            });
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        private class DeviceClient : BaseEndpointClient
        {
            public override void InternalMessageHandler(Span<byte> payload)
            {
                HandleGroup(payload);
            }

            public override void OnConnected()
            {
                Console.WriteLine("Connected to the master's device endpoint");
            }

            public override void OnDisconnected(string reason)
            {
                Console.WriteLine("Disconnected from the master: " + reason);
            }

            public override void OnConnectionError()
            {
                Console.WriteLine("Could not reach the master, retrying");
            }

            // The master sends groups as Data frames only; endpoint requests are not part of the device protocol.
            public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
            {
                responsePayloadSize = 0;
                return EndpointConnectionRequestResult.NotHandled;
            }
        }
    }
}
