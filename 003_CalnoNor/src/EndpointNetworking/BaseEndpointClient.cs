/*
 * Keeps one TCP connection to a configured address alive from a background thread, and lets
 * derived classes send data and requests over it. Start records the endpoint and launches the
 * keeper thread. Every 3 seconds that thread either reconnects, when there is no connection or it
 * looks bad, or increments the connection's unanswered-ping counter. The connection field is
 * shared between the keeper thread and callers, so readers copy it to a local before using it.
 * Derived classes supply the message and request handlers and the connect, disconnect and error
 * callbacks, which the keeper thread and Stop invoke.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Threading;
using CalnoNor.MasterAdvertiserReceiver;
using CyviTor.MasterAdvertiser;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.EndpointNetworking
{
    public abstract class BaseEndpointClient
    {
        /// <summary>
        /// Replaced or set to null by the keeper thread, UpdateEndpoint and Stop while other
        /// threads read it, which is why SendData, SendRequest and Stop work on a local copy.
        /// </summary>
        private ClientEndpointConnection clientConnection = null;

        private Thread clientKeeperThread;
        /// <summary>
        /// True only after Start, before Stop, and while a connection exists that does not report
        /// LooksBad.
        /// </summary>
        public bool isConnected
        {
            get
            {
                if (!initialized || shouldStop || clientConnection == null || clientConnection?.LooksBad() == true)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }


        public abstract void InternalMessageHandler(Span<byte> payload);

        public abstract void OnConnected();
        public abstract void OnDisconnected(string reason);

        public abstract void OnConnectionError();

        public abstract EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize);


        private IPAddress iPAddress;
        private int port;

        /// <summary>
        /// Passed unchanged to each new ClientEndpointConnection; it stays -1 unless the second
        /// constructor is used.
        /// </summary>
        private readonly int maxEndpointPayloadSize = -1;

        public BaseEndpointClient()
        {
            clientKeeperThread = new Thread(DoClientKeeperWork);
            clientKeeperThread.IsBackground = true;
        }
        public BaseEndpointClient(int maxEndpointPayloadSize) : this()
        {
            this.maxEndpointPayloadSize = maxEndpointPayloadSize;
        }

        private volatile bool initialized = false;
        private volatile bool shouldStop = false;

        /// <summary>
        /// A Thread can be started only once, so any call after the first goes to UpdateEndpoint
        /// instead, forcing a reconnect only when the address or port differs.
        /// </summary>
        public virtual void Start(IPAddress iPAddress, int port)
        {
            if (initialized)
            {
                bool forceReconnect = !Equals(this.iPAddress, iPAddress) || this.port != port;

                UpdateEndpoint(iPAddress, port, forceReconnect);
                return;
            }
            initialized = true;
            this.iPAddress = iPAddress;
            this.port = port;
            this.shouldStop = false;
            clientKeeperThread.Start();
        }

        public void UpdateEndpoint(IPAddress iPAddress, int port, bool forceReconnect = false)
        {
            this.iPAddress = iPAddress;
            this.port = port;
            // Dropping the connection leaves the field null, so the keeper thread dials the new
            // address on its next cycle; errors from closing are swallowed.
            if (forceReconnect && isConnected)
            {
                try
                {
                    clientConnection?.TryCloseAndCleanup("Normal stop");
                    clientConnection = null;
                    OnDisconnected("Normal stop");
                }
                catch { }
            }
        }

        private void DoClientKeeperWork()
        {
            while (!shouldStop)
            {
                try
                {
                    // A new connection is made when none exists or LooksBad is true, for example
                    // once the unanswered-ping counter passes 3.
                    if (clientConnection == null || clientConnection.LooksBad())
                    {

                        if (clientConnection != null)
                        {
                            Console.WriteLine("Closing and cleaning up connection because it looks bad!");
                            clientConnection.TryCloseAndCleanup("The connection looks bad");
                            OnDisconnected("Connection looks bad!");
                        }
                        clientConnection = null;
                        var tcpClient = new TcpClient();
                        try
                        {
                            tcpClient.Connect(iPAddress, port);
                        }
                        catch
                        {
                            // Disposes the socket of a failed attempt before rethrowing, so the
                            // outer catch can clear state and call OnConnectionError.
                            tcpClient.Dispose();
                            throw;
                        }
                        clientConnection = new ClientEndpointConnection(tcpClient, this, maxEndpointPayloadSize);

                        OnConnected();
                    }
                    else
                    {
                        // Incremented once per healthy cycle and reset to 0 whenever a Ping
                        // arrives. After 4 cycles in a row without a Ping (about 12 seconds),
                        // LooksBad turns true and the next cycle reconnects.
                        clientConnection.pingCyclesWithNoResponse++;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("An error has ocurred when trying to establish a new endpoint connection: " + e.Message);
                    if (clientConnection != null)
                        clientConnection.TryCloseAndCleanup("Error on keep alive");
                    clientConnection = null;

                    OnConnectionError();
                }
                finally
                {
                    // Runs after both success and failure, so reconnect attempts are spaced 3
                    // seconds apart.
                    Thread.Sleep(3000);
                }
            }

            // Reached once Stop has set shouldStop; closes whatever is still open after the loop
            // exits.
            if (clientConnection != null)
            {
                clientConnection.TryCloseAndCleanup("Normal stop");
                clientConnection = null;
                OnDisconnected("Normal stop");
            }
        }

        public void SendData(Span<byte> payload)
        {
            var connection = clientConnection;
            if (connection != null && !shouldStop)
            {
                connection.SendMessage(new EndpointMessage(EndpointConnectionMessageType.Data, payload));
            }
        }

        public EndpointConnectionRequestResult SendRequest(Span<byte> payload, ref Span<byte> responsePayload, TimeSpan timeout)
        {
            var connection = clientConnection;
            if (connection != null && !shouldStop)
            {
                return connection.SendRequest(payload, timeout, ref responsePayload);
            }
            else
            {
                // With no connection, or after Stop, the caller gets an empty response and
                // EndpointError rather than an exception.
                responsePayload = Span<byte>.Empty;
                return EndpointConnectionRequestResult.EndpointError;
            }
        }

        public virtual void Stop()
        {
            // Set first so the keeper loop exits after its current sleep and SendData and
            // SendRequest refuse new work. OnDisconnected fires only if a connection was actually
            // closed here.
            this.shouldStop = true;
            try
            {
                var connection = clientConnection;
                connection?.TryCloseAndCleanup("Normal stop");
                clientConnection = null;
                if (connection != null)
                    OnDisconnected("Normal stop");
            }
            catch { }
        }
    }
}
