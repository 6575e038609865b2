/*
 * Accepts TCP clients, gives each a random 64-bit ID and keeps them in a concurrent dictionary as
 * ServerEndpointConnection objects. Each connection receives on its own thread and calls back into
 * the server's abstract handlers. A listening thread blocks on AcceptTcpClient, while a
 * maintenance thread wakes about once a second. On each pass it pings every connection, drops
 * those that are closed or have missed too many pings, and publishes throughput and latency stats.
 * IDs are reserved under a lock before insertion, so concurrent reservers cannot pick an ID that
 * is about to be added. Start must be called once to launch both threads; Stop flags closing,
 * stops the listener and closes every connection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.EndpointNetworking
{
    // Entrypoint for new connections to the server
    public abstract class BaseEndpointServer
    {
        Thread mainListeningThread, serverMaintenanceThread;
        TcpListener tcpListener;
        /// <summary>
        /// True only between Start and Stop; a stopped server cannot be restarted, because Start
        /// rejects a second call.
        /// </summary>
        public bool IsRunning => initialized && !closingRequested;
        volatile bool initialized, closingRequested;
        Random randomIDgenerator = new Random();

        /// <summary>
        /// -1 means no override, so connections keep their own default limit.
        /// </summary>
        private readonly int maxEndpointPayloadSize = -1;

        //connectionID, ServerEndpointConnection
        ConcurrentDictionary<long, ServerEndpointConnection> serverConnectionsDictionary = new ConcurrentDictionary<long, ServerEndpointConnection>(); 
        /// <summary>
        /// IDs handed out but not yet inserted into serverConnectionsDictionary; only key presence
        /// matters, the value is unused.
        /// </summary>
        ConcurrentDictionary<long, bool> reservedConnectionIDs = new ConcurrentDictionary<long, bool>(); 

        /// <summary>
        /// Called on the connection's receive thread for each Data frame, with the server-side ID;
        /// the payload span is only valid during the call.
        /// </summary>
        public abstract void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload);
        public abstract void OnEndpointClientConnected(long localEndpointConnectionID);
        /// <summary>
        /// Called from the maintenance thread when a connection is dropped; connections closed by
        /// Stop do not trigger it.
        /// </summary>
        public abstract void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason);
        public abstract void OnServerStatsReady(EndpointServerStats stats);
        /// <summary>
        /// Called for each Request frame; write the reply into responsePayload and set
        /// responsePayloadSize, and both are sent back together with the returned result.
        /// </summary>
        public abstract EndpointConnectionRequestResult HandleRequest(long internalEndpointID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize);

        /// <summary>
        /// Only builds the listener and the two background threads; nothing listens until Start,
        /// and being background threads they do not keep the process alive.
        /// </summary>
        public BaseEndpointServer(IPAddress ipToListenOn, int portToListenOn)
        {
            this.tcpListener = new TcpListener(ipToListenOn, portToListenOn);
            this.serverMaintenanceThread = new Thread(this.DoMaintenanceWork);
            this.serverMaintenanceThread.IsBackground = true;
            this.mainListeningThread = new Thread(this.DoListeningWork);
            this.mainListeningThread.IsBackground = true;
        }

        public BaseEndpointServer(IPAddress ipToListenOn, int portToListenOn, int maxPayloadSize) : this(ipToListenOn, portToListenOn)
        {
            this.maxEndpointPayloadSize = maxPayloadSize;   
        }

        private IEnumerable<ulong> GetConnectedClientIDs()
        {
            lock (reservedConnectionIDs)
            {
                foreach (var cl in serverConnectionsDictionary)
                {
                    yield return (ulong)cl.Key;
                }
            }
        }

        //Public functionality 
        public virtual void Start()
        {
            // A second Start, even after Stop, throws, because initialized is never cleared.
            if (initialized)
                throw new Exception("Server already initialized!");

            initialized = true;

            // The listener starts before the threads, so the first AcceptTcpClient has a bound
            // socket.
            tcpListener.Start();

            mainListeningThread.Start();
            serverMaintenanceThread.Start();
        }
        public long ReserveExternalLockNewConnectionID()
        {
            // The lock serializes ID generation against other reservers; Random is not safe for
            // concurrent use.
            lock (reservedConnectionIDs)
            {
                long id = 0;
                do
                {
                    // Two non-negative 31-bit values form the high and low halves, so the ID is
                    // never negative: Next() returning 1 then 5 gives 4294967301. The loop retries
                    // until the ID is neither reserved nor connected.
                    id = ((long)randomIDgenerator.Next() << 32) | randomIDgenerator.Next();
                }
                while (reservedConnectionIDs.ContainsKey(id) || serverConnectionsDictionary.ContainsKey(id));
                reservedConnectionIDs[id] = true;
                return id;
            }
        }

        /// <summary>
        /// Removing an ID that is not reserved does nothing.
        /// </summary>
        public void ReleaseExternalLockConnectionID(long connectionID)
        {
            reservedConnectionIDs.TryRemove(connectionID, out var dummyVal);
        }
        void DoListeningWork()
        {
            while (!closingRequested)
            {
                try
                {
                    // Blocks until a client arrives; Stop makes it throw, and after the catch the
                    // loop sees closingRequested and exits.
                    TcpClient client = tcpListener.AcceptTcpClient();
                    if (!closingRequested)
                    {
                        // The reservation keeps the ID from being handed out again in the window
                        // before the connection is inserted.
                        long freeID = ReserveExternalLockNewConnectionID();
                        //will release the lock after info about this connection was added

                        //add new client to dictionary
                        if (!serverConnectionsDictionary.TryAdd(freeID,
                            new ServerEndpointConnection(client, this, freeID, maxEndpointPayloadSize)))
                        {
                            // The ID was checked free under the lock and only this thread inserts
                            // connections, so this is not expected; if it happens, the catch below
                            // logs it.
                            throw new Exception("Could not add new connection to the serverConnectionsDictionary!");
                        }
                        ReleaseExternalLockConnectionID(freeID);

                        // Raised after insertion, so SendData with this ID already reaches the
                        // client; the receive thread started in the connection's constructor may
                        // already have delivered frames before this callback.
                        OnEndpointClientConnected(freeID);
                    }
                }
                catch (Exception exc)
                {
                    // Any failure, including the one Stop causes, is logged and followed by a 1 s
                    // pause before retrying or exiting.
                    Console.WriteLine($"An error has ocurred when accepting a new client! {exc.Message}");
                    Thread.Sleep(1000);
                }
            }
            Console.WriteLine($"Exiting DoListeningWork in EndpointServer...");
        }

        /// <summary>
        /// ConcurrentDictionary.Keys returns a snapshot, so later connects and drops are not
        /// reflected in it.
        /// </summary>
        public IEnumerable<long> GetAllActiveConnectionIDs()
        {
            return serverConnectionsDictionary.Keys;
        }

        /// <summary>
        /// Counts maintenance passes; the ping gate below takes it modulo 1, which is always zero,
        /// so pings go out on every pass.
        /// </summary>
        uint maintenanceWorkCounterForPing = 0;
        /// <summary>
        /// Stopwatch timestamp taken after the most recent ping send; it is static, so it is shared
        /// by all server instances.
        /// </summary>
        public static long lastTimestamp = 0;

        void DoMaintenanceWork()
        {
            // Null on the first pass, so stats are only published from the second pass on, once a
            // full interval has been timed.
            Stopwatch stopwatch = null;
            // Eight-byte ping payload reused for every connection; SendMessage serializes it
            // before returning, so the next connection's write does not affect a ping already
            // sent.
            Span<byte> pingPacket = stackalloc byte[8];
            while(!closingRequested)
            {
                if(maintenanceWorkCounterForPing % 1 == 0)
                {
                    //send ping messages to all clients
                    foreach (var cl in serverConnectionsDictionary.Values)
                    {
                        // Connections already cleaned up (closed by either side or by
                        // CloseConnection) or failing LooksBad are removed here; in this server
                        // this is the only path that raises OnEndpointClientDisconnected.
                        if(cl.cleanupDone || cl.LooksBad())
                        {
                            //first remove if it's still there
                            if (serverConnectionsDictionary.TryRemove(cl.internalID, out var dummy))
                            {
                                //try to close again
                                dummy.TryCloseAndCleanup("Connection looks bad");
                            }

                            // After removal the connection is absent from the next pass's
                            // snapshot, so it is not reported again.
                            OnEndpointClientDisconnected(cl.internalID, "Connection looks bad");
                            continue;
                        }
                        else
                        {
                            // The timestamp is written little-endian; a Pong echoing these bytes
                            // is decoded by PacketReceptionFinished into lastRTT.
                            long timestamp = Stopwatch.GetTimestamp();
                            pingPacket[0] = (byte)(timestamp & 0xFF);
                            pingPacket[1] = (byte)((timestamp >> 8) & 0xFF);
                            pingPacket[2] = (byte)((timestamp >> 16) & 0xFF);
                            pingPacket[3] = (byte)((timestamp >> 24) & 0xFF);
                            pingPacket[4] = (byte)((timestamp >> 32) & 0xFF);
                            pingPacket[5] = (byte)((timestamp >> 40) & 0xFF);
                            pingPacket[6] = (byte)((timestamp >> 48) & 0xFF);
                            pingPacket[7] = (byte)((timestamp >> 56) & 0xFF);
                            // Counted before sending and reset to 0 by each Pong; after four
                            // unanswered pings the count is 4, above 3, so the next pass removes
                            // the connection.
                            cl.pingsMissed++;
                            cl.SendMessage(new EndpointMessage(EndpointConnectionMessageType.Ping, pingPacket));

                            lastTimestamp = Stopwatch.GetTimestamp();
                        }
                    }
                }
                //calculate stats
                if(stopwatch != null)
                {
                    // Sums over a fresh snapshot of connections, so one dropped earlier in this
                    // pass is not included.
                    float totalLatency = 0;
                    long totalBytes = 0, totalPackets = 0;
                    EndpointServerStats stats = new EndpointServerStats();
                    int connectedDevices = 0;

                    foreach (var cl in serverConnectionsDictionary.Values)
                    {
                        totalLatency += cl.lastRTT;
                        totalBytes += cl.GetCurrentRXByteCount();
                        totalPackets += cl.GetCurrentPacketCount();

                        // Clearing right after reading makes the next pass count only traffic that
                        // arrives after this point.
                        cl.ClearStats();
                        connectedDevices++;
                    }
                    if(connectedDevices > 0)
                    {
                        // Latency is averaged per device; bytes and packets are summed over all
                        // devices.
                        totalLatency /= connectedDevices;
                    }
                    stats.averageLatency = totalLatency;
                    // Rates divide by the real time since the last restart: 3000 bytes over 1.5 s
                    // gives 2000 B/s.
                    stats.totalBPerSecond = (long)(totalBytes / stopwatch.Elapsed.TotalSeconds);
                    stats.totalPacketsPerSecond = (long)(totalPackets / stopwatch.Elapsed.TotalSeconds);
                    stats.connectedEndpointDeviceNum = connectedDevices;

                    OnServerStatsReady(stats);
                }
                else
                {
                    stopwatch = new Stopwatch();
                }
                // Restarted after publishing so the next interval starts now; on the first pass
                // this starts the timer.
                stopwatch.Restart();

                maintenanceWorkCounterForPing++;
                // One pass takes the 1 s sleep plus the time spent pinging and summing.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// closingRequested is set first so the loops and send paths stop; stopping the listener
        /// unblocks AcceptTcpClient.
        /// </summary>
        public void Stop()
        {
            closingRequested = true;
            tcpListener.Stop();

            //close all clients
            try
            {
                while (!serverConnectionsDictionary.IsEmpty)
                {
                    // Removes one key per iteration until the dictionary is empty;
                    // OnEndpointClientDisconnected is not raised for these connections.
                    if (serverConnectionsDictionary.TryRemove(serverConnectionsDictionary.Keys.First(), out var closingDummy))
                    {
                        closingDummy.TryCloseAndCleanup("Normal stop");
                    }
                }
            }
            catch { }
        }

        //send to a specific client
        public void SendData(long localEndpointConnectionID, ReadOnlySpan<byte> payload)
        {
            // Sends are dropped silently after Stop or for unknown IDs.
            if (closingRequested) return;

            if (serverConnectionsDictionary.TryGetValue(localEndpointConnectionID, out var client))
            {
                client.SendMessage(new EndpointMessage(EndpointConnectionMessageType.Data, payload));
            }
        }
        /// <summary>
        /// Blocks until the client's Response arrives or the timeout passes; responsePayload is
        /// narrowed to the reply, and it is left as passed in while closing or when the ID is
        /// unknown.
        /// </summary>
        public void SendRequest(long localEndpointConnectionID, Span<byte> payload, TimeSpan timeout, ref Span<byte> responsePayload)
        {
            if (closingRequested) return;

            if (serverConnectionsDictionary.TryGetValue(localEndpointConnectionID, out var client))
            {
                client.SendRequest(payload, timeout, ref responsePayload);
            }
        }

        //send to a specific client
        public void SendData(long localEndpointConnectionID, ReadOnlySpan<char> payload)
        {
            // Chars are reinterpreted as raw UTF-16 bytes in machine byte order, two per char, so
            // "ab" sends 4 bytes.
            SendData(localEndpointConnectionID, MemoryMarshal.Cast<char, byte>(payload));
        }

        //broadcast to all clients
        public void Broadcast(Span<byte> payload)
        {
            if (closingRequested) return;

            // One message is built once and serialized separately into each connection's own send
            // buffer.
            EndpointMessage endpointMessage = new EndpointMessage(EndpointConnectionMessageType.Data, payload);

            foreach (var c in serverConnectionsDictionary.Values)
            {
                c.SendMessage(endpointMessage);
            }
        }
        /// <summary>
        /// Only closes the socket; the entry stays in the dictionary until the next maintenance
        /// pass sees cleanupDone, removes it and raises OnEndpointClientDisconnected.
        /// </summary>
        public void CloseConnection(long localEndpointConnectionID, string reason)
        {
            if (serverConnectionsDictionary.TryGetValue(localEndpointConnectionID, out var client))
            {
                client.TryCloseAndCleanup(reason);
            }
        }
    }

    /// <summary>
    /// Stack-only snapshot handed to OnServerStatsReady once per maintenance pass; averageLatency
    /// is in microseconds, like lastRTT.
    /// </summary>
    public ref struct EndpointServerStats
    {
        public float averageLatency;
        public long totalPacketsPerSecond;
        public long totalBPerSecond;
        public int connectedEndpointDeviceNum;

        public override string ToString()
        {
            // Converts bytes per second to kilobits per second: 2048 B/s * 8 / 1024 gives 16.00
            // kbps.
            return $"Average latency: {averageLatency}us, Total packets per second: {totalPacketsPerSecond}, Total kbps: {(totalBPerSecond*8/1024f).ToString("0.00")}kbps, Connected endpoint devices: {connectedEndpointDeviceNum}";
        }

    }

    //Special wrapper for endpoint connections made on a server
    public class ServerEndpointConnection : EndpointConnection
    {
        /// <summary>
        /// Server whose callbacks receive this connection's frames and requests.
        /// </summary>
        private readonly BaseEndpointServer endpointServer;

        /// <summary>
        /// Pings sent since the last Pong; incremented by the maintenance thread and cleared by the
        /// receive thread.
        /// </summary>
        public int pingsMissed = 0;
        public long internalID = 0;

        /// <summary>
        /// Round-trip time of the latest Pong in microseconds; -1 until the first one arrives.
        /// </summary>
        public long lastRTT = -1;

        public ServerEndpointConnection(TcpClient tcpClient, BaseEndpointServer endpointServer, long internalID, int maxEndpointPayloadSize) : base(tcpClient, maxEndpointPayloadSize)
        {
            this.endpointServer = endpointServer;
            this.internalID = internalID;
            // Started last so the receive thread sees endpointServer and internalID already set.
            StartReceiving();
        }

        public override void PacketReceptionFinished(EndpointConnectionMessageType currentMessageType, Span<byte> payload)
        {
            switch (currentMessageType)
            {
                case EndpointConnectionMessageType.Pong:
                    {
                        long timestamp = Stopwatch.GetTimestamp();
                        // Reassembles the echoed 8-byte little-endian timestamp; a payload shorter
                        // than 8 bytes throws, and DoWorkWithReceivedPayload logs the exception.
                        long time =
                        ((long)payload[0] & 0xFF) |
                        (((long)payload[1] & 0xFF) << 8) |
                        (((long)payload[2] & 0xFF) << 16) |
                        (((long)payload[3] & 0xFF) << 24) |
                        (((long)payload[4] & 0xFF) << 32) |
                        (((long)payload[5] & 0xFF) << 40) |
                        (((long)payload[6] & 0xFF) << 48) |
                        (((long)payload[7] & 0xFF) << 56);

                        // The tick difference over Stopwatch.Frequency gives seconds, and
                        // multiplying by 1,000,000 gives microseconds: at a frequency of
                        // 10,000,000 Hz, 5000 ticks is 500 us.
                        lastRTT = (long)((timestamp-time)/(float)Stopwatch.Frequency*1000000); //write in microseconds

                        pingsMissed = 0;
                    }
                    break;
                // Data goes to the server on this connection's receive thread; Ping and unknown
                // types are ignored here.
                case EndpointConnectionMessageType.Data:
                    endpointServer.InternalMessageHandler(internalID, payload);
                    break;
                case EndpointConnectionMessageType.Close:
                    TryCloseAndCleanup("Network close received");
                    break;
            }
        }

        public override bool LooksBad()
        {
            // True with more than 3 missed pings, or when the socket is closed or disconnected.
            return pingsMissed > 3 || base.LooksBad();
        }

        public override EndpointConnectionRequestResult RequestReceived(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // Adds the server-side ID so the server's handler knows which client asked.
            return endpointServer.HandleRequest(this.internalID, requestID, receivedPayload, responsePayload, out responsePayloadSize);
        }
    }
}
