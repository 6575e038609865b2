/*
 * Waits on a UDP port for one advertisement datagram and turns it into four addresses, all using
 * the sender's IP. A datagram is accepted only if it is exactly 37 bytes long (a 5-byte marker
 * plus four 8-byte slots) and starts with the marker. Anything else is ignored and listening
 * continues. Each address's port is the 32-bit integer at offset 4 of its slot.
 */
using CyviTor.MasterAdvertiser;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace CalnoNor.MasterAdvertiserReceiver
{
    public class MasterAdvertiserReceiverResults
    {
        public MasterAdvertiserAddress deviceEndpoint;
        public MasterAdvertiserAddress subscriptionEndpoint;
        public MasterAdvertiserAddress gameClientEndpoint;
        public MasterAdvertiserAddress adminEndpoint;
    }
    public static class MasterAdvertiserReceiver
    {
        public const int MASTER_ADVERTISING_PORT_DEFAULT = 6962;
        public static readonly byte[] MASTER_ADVERTISING_BYTES = new byte[] { 0x69, 0x68, 254, 0x68, 0x69 };


        /// <summary>
        /// Blocks until a matching datagram arrives. With a token, cancellation throws instead of
        /// returning; without one, the wait has no timeout.
        /// </summary>
        public static MasterAdvertiserReceiverResults ListenOnce(CancellationToken? cancellationToken = null, int portToUse = MASTER_ADVERTISING_PORT_DEFAULT, bool localhostOnly = false)
		{

            using(UdpClient udpClient = new UdpClient())
			{
				udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Set before Bind, since the socket accepts this setting only while it is unbound.
                udpClient.ExclusiveAddressUse = false;
                
                // A loopback bind receives only datagrams sent from this machine; Any receives on
                // every interface.
                if(localhostOnly)
                {
                    udpClient.Client.Bind(new IPEndPoint(System.Net.IPAddress.Loopback, portToUse));
                } else {
                    udpClient.Client.Bind(new IPEndPoint(System.Net.IPAddress.Any, portToUse));
                }

                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, 0);

                Span<byte> receivedBytes;
                while(true)
                {
                    var receiveTask = udpClient.ReceiveAsync();
                    UdpReceiveResult udpReceiveResult;
                    if (!cancellationToken.HasValue)
                    {
                        udpReceiveResult = receiveTask.GetAwaiter().GetResult();
                        receivedBytes = udpReceiveResult.Buffer;
                        ipEndPoint = udpReceiveResult.RemoteEndPoint;
                    }
                    else
                    {
                        // WaitAny returns index 1 only when the delay task completes, and a delay
                        // of -1 is infinite, so that happens only on cancellation.
                        if(Task.WaitAny(receiveTask, Task.Delay(-1, cancellationToken.Value)) == 1)
                        {

                            throw new Exception("MasterAdvertiser ListenOnce cancelled");
                        }
                        receivedBytes = receiveTask.Result.Buffer;
                        ipEndPoint = receiveTask.Result.RemoteEndPoint;
                    }

                    // 5 marker bytes + 4 slots × 8 bytes = 37 bytes.
                    if(receivedBytes.Length == MASTER_ADVERTISING_BYTES.Length + 8 * 4)
                    {
                        if(receivedBytes.Slice(0, MASTER_ADVERTISING_BYTES.Length).ToArray().SequenceEqual(MASTER_ADVERTISING_BYTES))
                        {
                            break;
                        }
                    }
                }

                receivedBytes = receivedBytes.Slice(MASTER_ADVERTISING_BYTES.Length);

                MasterAdvertiserReceiverResults results = new MasterAdvertiserReceiverResults();
                // BitConverter reads in the machine's byte order; the first 4 bytes of each slot
                // are not read.
                results.deviceEndpoint = new MasterAdvertiserAddress(ipEndPoint.Address, BitConverter.ToInt32(receivedBytes.ToArray(), 4));
                receivedBytes = receivedBytes.Slice(8);
                results.subscriptionEndpoint = new MasterAdvertiserAddress(ipEndPoint.Address, BitConverter.ToInt32(receivedBytes.ToArray(), 4));
                receivedBytes = receivedBytes.Slice(8);
                results.gameClientEndpoint = new MasterAdvertiserAddress(ipEndPoint.Address, BitConverter.ToInt32(receivedBytes.ToArray(), 4));
                receivedBytes = receivedBytes.Slice(8);
                results.adminEndpoint = new MasterAdvertiserAddress(ipEndPoint.Address, BitConverter.ToInt32(receivedBytes.ToArray(), 4));


                
                return results;
			}
		}

    }
}
