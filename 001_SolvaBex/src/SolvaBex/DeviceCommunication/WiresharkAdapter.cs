/*
 * Streams packets live to Wireshark over TCP in the classic pcap format. Initialize starts a
 * listener and a background task that serves one client at a time: it sends the global header,
 * marks the adapter open, then reads until the client leaves and accepts the next one. WritePacket
 * adds a record header with the current UTC time and the length to each packet, and drops packets
 * while no client is open. WaitForConnection blocks until a client has received its header.
 */
using CyviTor;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace SolvaBex.DeviceCommunication
{
    public class WiresharkAdapter
    {
        // Released once per connect, so it has no maximum count.
        SemaphoreSlim connectionSemaphore = new SemaphoreSlim(0);

        /// <summary>
        /// Sequential fields with Pack=1 give the 24-byte pcap global header in field order,
        /// written in native byte order; the magic number lets the reader detect that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct pcap_hdr_g
        {
            uint magic_number;
            ushort version_major;
            ushort version_minor;
            int thiszone;
            uint sigfigs;
            uint snaplen;
            uint network;

            public pcap_hdr_g(uint snaplen, uint network)
            {
                magic_number = 0xa1b2c3d4;
                version_major = 2;
                version_minor = 4;
                thiszone = 0;
                sigfigs = 0;
                this.snaplen = snaplen;
                this.network = network;
            }
            public byte[] ToByteArray()
            {
                byte[] rawdata = new byte[Marshal.SizeOf(this)];
                GCHandle handle = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
                IntPtr rawdataptr = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(this, rawdataptr, false);
                handle.Free();
                return rawdata;
            }
            
        }
        /// <summary>
        /// The 16-byte record header. incl_len and orig_len both get the full length, because
        /// packets are sent untruncated.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct pcap_hdr_p
        {
            uint ts_sec;
            uint ts_usec;
            uint incl_len;
            uint orig_len;
            public pcap_hdr_p(uint lenght, uint datetime, uint microsecond)
            {
                this.incl_len = this.orig_len = lenght;
                this.ts_sec = datetime;
                this.ts_usec = microsecond;
            }
            /// <summary>
            /// Copies the struct bytes into a pinned array and frees the handle once the copy is
            /// done.
            /// </summary>
            public byte[] ToByteArray()
            {
                byte[] rawdata = new byte[Marshal.SizeOf(this)];
                GCHandle handle = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
                IntPtr rawdataptr = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(this, rawdataptr, false);
                handle.Free();
                return rawdata;
            }
            
        }
        public void Initialize(int wiresharkPort)
        {
            MasterLogger.Info($"Starting Wireshark adapter on port {wiresharkPort}. Enter TCP@127.0.0.1:{wiresharkPort} in a PIPE address to connect", nameof(Initialize));

            // ListenOnlyOnLocalhost binds to loopback only; otherwise the listener accepts on any
            // interface.
            TcpListener listener = new TcpListener(StaticData.options.ListenOnlyOnLocalhost ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any, wiresharkPort);
            listener.Start();

            _ = Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {

                        using TcpClient client = this.client = listener.AcceptTcpClient();
                        using NetworkStream stream = this.stream = client.GetStream();
                        MasterLogger.Info("Wireshark client connected.", nameof(Initialize));


                        //send header
                        var pcap_hdr_g = new pcap_hdr_g(65535, 0x000AA225);
                        // The global header must come before any record. isOpen is set only after
                        // it is written, so WritePacket cannot send a record first.
                        byte[] rawdata = pcap_hdr_g.ToByteArray();
                        this.stream.Write(rawdata, 0, rawdata.Length);

                        isOpen = true;
                        connectionSemaphore.Release();
                        byte[] client_buffer = new byte[1024];
                        while (stream.Read(client_buffer, 0, client_buffer.Length) != 0) ;
                    }
                    catch (Exception ex) { MasterLogger.Error("Error in Wireshark listener: " + ex, "Initialize"); }
                    finally
                    {
                        // Cleared when the client disconnects or fails. Packets are dropped until
                        // the next client has its header.
                        isOpen = false;
                    }
                }

            }
               );

        }

        private TcpListener listener;
        private TcpClient client;
        private NetworkStream stream;

        private bool isOpen = false;
        public void WritePacket(Span<byte> packetData)
        {
            try
            {
                // Received and sent groups come from several threads; a record is written whole.
                lock (this)
                {
                    if (isOpen)
                    {
                        SendToWireshark(packetData);
                    }
                }
            }
            catch (Exception ex) { MasterLogger.Error($"Error writing packet: {ex}", "WiresharkAdapter"); client.Close(); }
        }

        public void WaitForConnection(bool returnIfAlreadyConnected = true)
        {
            if (isOpen && returnIfAlreadyConnected)
            {
                return;
            }

            // The semaphore is released once per connect. A leftover release from an earlier
            // connection only lets the loop recheck isOpen, and it waits again if no client is
            // open.
            while (!isOpen)
            {
                connectionSemaphore.Wait();
                if (isOpen) break;
            }

        }

        uint DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (uint)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        bool SendToWireshark(Span<byte> buffer)
        {
            return SendToWireshark(buffer, DateTime.UtcNow);
        }

        bool SendToWireshark(Span<byte> buffer, DateTime date)
        {
            
            // The time within the second comes from the leftover ticks. For example, 2345678 ticks
            // past the second give 234567 µs.
            DateTime seconds = new DateTime((date.Ticks / (long)10000000) * (long)10000000); // round down to the nearest second (which is 10,000,000 ticks)
            uint date_sec = DateTimeToUnixTimestamp(date);
            uint date_usec = (uint)((date.Ticks - seconds.Ticks) / 10); // 10 ticks per microsecond

            return SendToWireshark(buffer, date_sec, date_usec);
        }

        bool SendToWireshark(Span<byte> buffer, uint date_sec, uint date_usec)
        {

            if (!isOpen)
            {
                return false;
            }

            if (buffer == null)
            {
                return false;
            }

            pcap_hdr_p pcap_hdr_p = new pcap_hdr_p((uint)buffer.Length, date_sec, date_usec);

            
            byte[] rawdata = pcap_hdr_p.ToByteArray();
            
            try
            {
                stream.Write(rawdata, 0, rawdata.Length);
                stream.Write(buffer);
            }
            catch (Exception ex)
            {
                // After a failed write the client is closed, so the accept task's read loop ends
                // and it goes back to waiting for a new client.
                MasterLogger.Error("Error writing packet: " + ex, "SendToWireshark");
                try {
                    isOpen = false;
                    client.Close();
                    client.Dispose();
                }
                catch { }
                return false;
            }
            
            return true;
        }
    }
}
