// Stand-in for VRChat, which is not here: announces an OSCQuery service "VRChat-Client-<random>" on this machine with its OSC UDP port (VRC.OSCQuery stand-in) and prints each OSC message it receives, address and arguments.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VRChatStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown argument " + args[i]);
                }
            }

            // OSC input on loopback only; port 0 takes a free one.
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            string name = "VRChat-Client-" + Random.Shared.Next(0x100000).ToString("X5");
            IDisposable announcement = VRC.OSCQuery.OSCQueryService.Announce(name, port);
            // The announcement is a file: withdraw it on Ctrl+C, SIGTERM or normal exit.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => announcement.Dispose();
            using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => announcement.Dispose());
            Console.CancelKeyPress += (_, e) =>
            {
                announcement.Dispose();
                Environment.Exit(0);
            };
            Console.WriteLine($"{name} listening for OSC on 127.0.0.1:{port}");

            IPEndPoint from = null;
            while (true)
            {
                byte[] packet = udp.Receive(ref from);
                try
                {
                    Console.WriteLine(Decode(packet));
                }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine($"Undecodable OSC packet ({packet.Length} bytes): {e.Message}");
                }
            }
        }

        // OSC 1.0 message: padded address, padded type tag string, big-endian arguments.
        private static string Decode(byte[] packet)
        {
            int at = 0;
            string address = ReadString(packet, ref at);
            string tags = at < packet.Length ? ReadString(packet, ref at) : ",";
            StringBuilder text = new StringBuilder(address);
            // The master sends float arguments only.
            foreach (char tag in tags.Skip(1))
            {
                if (tag != 'f')
                    return text.Append($" (argument type '{tag}' not decoded)").ToString();
                text.Append(' ').Append(BinaryPrimitives.ReadSingleBigEndian(packet.AsSpan(at)).ToString("0.###"));
                at += 4;
            }
            return text.ToString();
        }

        // OSC string: bytes, then 1 to 4 zero bytes so the total is a multiple of 4.
        private static string ReadString(byte[] packet, ref int at)
        {
            int end = Array.IndexOf(packet, (byte)0, at);
            if (end < 0)
                throw new ArgumentException("unterminated string");
            string s = Encoding.UTF8.GetString(packet, at, end - at);
            at = (end / 4 + 1) * 4;
            return s;
        }
    }
}
