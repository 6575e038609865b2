// Stand-in for the project's SteamVR driver, which is not here (nor SteamVR): connects to the master's OpenVR endpoint (TCP 6966), answers its HMD pose and name requests with the values typed on stdin, prints what the master sends and sends haptic pulses.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using CalnoNor.EndpointNetworking;
using SolvaBex.OpenVR;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace DriverStandIn
{
    internal static class Program
    {
        // The master's AssignedDeviceRole names, in their byte order.
        private static readonly string[] roles = { "Head", "LeftArm", "RightArm", "LeftLeg", "RightLeg", "Chest", "Waist", "LeftFoot", "RightFoot", "Floating", "TrackingOrigin", "Unassigned", "SteamVRNoChange", "LeftController", "RightController" };

        // 13 floats as in SetDevicePose: position, rotation x,y,z,w, velocity, angular velocity. Null until typed.
        private static volatile float[] hmdPose;
        private static volatile string hmdName;

        private static void Main(string[] args)
        {
            IPAddress host = IPAddress.Loopback;
            int port = 6966;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--host": host = IPAddress.Parse(args[i + 1]); break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException("Unknown argument " + args[i]);
                }
            }

            DriverClient client = new DriverClient();
            client.Start(host, port);

            // pose x y z qx qy qz qw | name <text> | haptic <deviceID> <intensity> <ms>
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                try
                {
                    switch (parts[0])
                    {
                        case "pose":
                            float[] pose = new float[13];
                            for (int i = 0; i < 7; i++)
                                pose[i] = float.Parse(parts[1 + i]);
                            hmdPose = pose;
                            break;
                        case "name":
                            hmdName = line.Trim().Substring(4).Trim();
                            // The master asks for the name once per connection, so reconnect to have it asked again.
                            client.UpdateEndpoint(host, port, true);
                            Console.WriteLine("Reconnecting so the master asks for the new name");
                            break;
                        case "haptic":
                            byte[] request = new byte[1 + 4 + 4 + 2];
                            request[0] = (byte)OpenVRMessageType.DoHapticPulse;
                            BitConverter.TryWriteBytes(request.AsSpan(1), uint.Parse(parts[1]));
                            BitConverter.TryWriteBytes(request.AsSpan(5), float.Parse(parts[2]));
                            BitConverter.TryWriteBytes(request.AsSpan(9), ushort.Parse(parts[3]));
                            Span<byte> response = new byte[64];
                            Console.WriteLine("DoHapticPulse: " + client.SendRequest(request, ref response, TimeSpan.FromSeconds(1)));
                            break;
                        default:
                            Console.WriteLine("Commands: pose x y z qx qy qz qw | name <text> | haptic <deviceID> <intensity> <ms>");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Not done: " + e.Message);
                }
            }
            client.Stop();
        }

        private static string Floats(ReadOnlySpan<byte> data, int count)
        {
            return string.Join(" ", MemoryMarshal.Cast<byte, float>(data).Slice(0, count).ToArray().Select(f => f.ToString("0.###")));
        }

        // Prints one message the master sent.
        private static void Print(Span<byte> payload)
        {
            Span<byte> data = payload.Slice(1);
            switch ((OpenVRMessageType)payload[0])
            {
                case OpenVRMessageType.SetAssignedDevices:
                    StringBuilder devices = new StringBuilder();
                    for (int at = 0; at + 6 <= data.Length; at += 6)
                        devices.Append($" {BitConverter.ToUInt32(data.Slice(at))}={(data[at + 4] < roles.Length ? roles[data[at + 4]] : data[at + 4])}{(data[at + 5] == (byte)OpenVRAdditionalTracker.FeetTracker ? "+feet" : "")}");
                    Console.WriteLine("<- SetAssignedDevices" + devices);
                    break;
                case OpenVRMessageType.SetDevicePose:
                    Console.WriteLine($"<- SetDevicePose {BitConverter.ToUInt32(data)}{(data[4] == (byte)OpenVRAdditionalTracker.FeetTracker ? " feet" : "")} pos {Floats(data.Slice(5), 3)} rot {Floats(data.Slice(17), 4)} vel {Floats(data.Slice(33), 3)} angvel {Floats(data.Slice(45), 3)}");
                    break;
                case OpenVRMessageType.SetDeviceBattery:
                    Console.WriteLine($"<- SetDeviceBattery {BitConverter.ToUInt32(data)} {BitConverter.ToInt32(data.Slice(4))}% charging {data[8]} vin {data[9]} complete {data[10]} V/A/degC {Floats(data.Slice(11), 3)}");
                    break;
                case OpenVRMessageType.MainButtonPressed:
                    Console.WriteLine($"<- MainButtonPressed {BitConverter.ToUInt32(data)}");
                    break;
                default:
                    Console.WriteLine($"<- {(OpenVRMessageType)payload[0]} ({payload.Length} bytes)");
                    break;
            }
        }

        private class DriverClient : BaseEndpointClient
        {
            public override void InternalMessageHandler(Span<byte> payload)
            {
                if (payload.Length > 0)
                    Print(payload);
            }

            public override void OnConnected() => Console.WriteLine("Connected to the master's OpenVR endpoint");
            public override void OnDisconnected(string reason) => Console.WriteLine("Disconnected from the master: " + reason);
            public override void OnConnectionError() => Console.WriteLine("Could not reach the master, retrying");

            // Answers GetHMDPose and GetHMDName with the typed values; Not_OK while none was typed.
            public override EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
            {
                responsePayloadSize = 0;
                if (receivedPayload.Length < 1)
                    return EndpointConnectionRequestResult.NotHandled;
                switch ((OpenVRMessageType)receivedPayload[0])
                {
                    case OpenVRMessageType.GetHMDPose:
                        if (hmdPose is not float[] pose)
                            return EndpointConnectionRequestResult.Not_OK;
                        MemoryMarshal.AsBytes(pose.AsSpan()).CopyTo(responsePayload);
                        responsePayloadSize = pose.Length * 4;
                        return EndpointConnectionRequestResult.OK;
                    case OpenVRMessageType.GetHMDName:
                        Console.WriteLine("-> GetHMDName: " + (hmdName ?? "(none typed)"));
                        if (hmdName == null)
                            return EndpointConnectionRequestResult.Not_OK;
                        responsePayloadSize = Encoding.UTF8.GetBytes(hmdName, responsePayload);
                        return EndpointConnectionRequestResult.OK;
                    default:
                        return EndpointConnectionRequestResult.NotHandled;
                }
            }
        }
    }
}
