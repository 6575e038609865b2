// Stand-in for VRChatOSCLib (not served by any package registry here): sends OSC 1.0 messages over UDP to
// the connected endpoint and raises OnMessage for OSC messages received on a local UDP port.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace VRChatOSCLib
{
    public struct VRCMessage
    {
        public string Address;
    }

    public class VRChatOSC
    {
        private UdpClient sender;
        // not a connected socket: a closed port on the other side does not make later sends throw
        private IPEndPoint target;
        private Socket listener;

        public event EventHandler<VRCMessage> OnMessage;

        public void Connect(IPAddress address, int port)
        {
            sender?.Dispose();
            sender = new UdpClient(address.AddressFamily);
            target = new IPEndPoint(address, port);
        }

        /// <summary>
        /// One OSC message: padded address, padded type tag string, big-endian arguments. The master sends
        /// Vector3 arguments only, each as three floats.
        /// </summary>
        public void SendTo(string address, params object[] args)
        {
            StringBuilder typeTags = new StringBuilder(",");
            List<byte> argumentData = new List<byte>();
            foreach (object arg in args)
            {
                if (arg is not Vector3 v)
                    throw new ArgumentException($"OSC argument of type {arg?.GetType().Name ?? "null"} is not supported");
                typeTags.Append("fff");
                AddFloat(argumentData, v.X);
                AddFloat(argumentData, v.Y);
                AddFloat(argumentData, v.Z);
            }

            List<byte> packet = new List<byte>();
            AddString(packet, address);
            AddString(packet, typeTags.ToString());
            packet.AddRange(argumentData);
            sender.Send(packet.ToArray(), target);
        }

        /// <summary>
        /// Receives datagrams of up to bufferLength bytes on 127.0.0.1:localPort on a background thread and
        /// raises OnMessage for each OSC message (bundles are not unpacked).
        /// </summary>
        public void Listen(int localPort, int bufferLength)
        {
            listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, localPort));
            byte[] buffer = new byte[bufferLength];
            Thread receiveThread = new Thread(() =>
            {
                while (true)
                {
                    int length = listener.Receive(buffer);
                    int addressEnd = Array.IndexOf(buffer, (byte)0, 0, length);
                    if (addressEnd > 0 && buffer[0] == (byte)'/')
                        OnMessage?.Invoke(this, new VRCMessage { Address = Encoding.UTF8.GetString(buffer, 0, addressEnd) });
                }
            });
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        // OSC string: bytes, then 1 to 4 zero bytes so the total is a multiple of 4.
        private static void AddString(List<byte> data, string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            data.AddRange(bytes);
            for (int i = bytes.Length % 4; i < 4; i++)
                data.Add(0);
        }

        private static void AddFloat(List<byte> data, float value)
        {
            Span<byte> bytes = stackalloc byte[4];
            BinaryPrimitives.WriteSingleBigEndian(bytes, value);
            data.AddRange(bytes);
        }
    }
}
