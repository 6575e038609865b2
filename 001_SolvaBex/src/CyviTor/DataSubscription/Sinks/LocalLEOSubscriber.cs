/*
 * Forwards "pose" subscription updates to a local client over a Windows named pipe. Initialize
 * starts a background task that keeps one pipe server open at a time and waits for a client. It
 * then reads and discards whatever the client sends until the client disconnects or an error
 * occurs, and builds a new pipe after a one-second pause. While a client is connected,
 * OnSubscriptionChange writes each update as one pipe message: a 0 byte followed by the frame
 * SubscriptionHandler built. The pipe and the open flag are static, so every instance shares them;
 * the stop flag belongs to the instance that Initialize ran on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CalnoNor;
using MessagePack;
using MessagePack.Resolvers;

namespace CyviTor.DataSubscription.Sinks
{
    public class LocalLEOSubscriber : ISubscriptionSink
    {
        /// <summary>
        /// Replaced on each pass of the worker loop; OnSubscriptionChange and Shutdown use
        /// whichever pipe is current.
        /// </summary>
        static System.IO.Pipes.NamedPipeServerStream pipeStream = null;

        static bool pipeOpen = false;
        bool mustClose = false;

        public bool CaresAboutSubscription(SubscriptionInfo subscriptionInfo)
        {
            // Compares the last path segment only, so a path such as "dev/3/pose" qualifies.
            if (subscriptionInfo.subscriptionName == "pose")
                return true;
            return false;
        }

        public void Initialize()
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("LocalLEOSubscriber is only supported on Windows");

            Task.Run(() =>
            {
                while (mustClose == false)
                {
                    // A single server instance in message mode makes each Write from
                    // OnSubscriptionChange arrive as its own message at the one client.
                    using (pipeStream = new System.IO.Pipes.NamedPipeServerStream("LocalLEOSubscriber", System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Message, System.IO.Pipes.PipeOptions.Asynchronous))
                    {
                        pipeStream.ReadMode = System.IO.Pipes.PipeTransmissionMode.Message;

                        MasterLogger.Info("Waiting for an LocalLEOSubscriber connection...", "Initialize");

                        try
                        {
                            if (!pipeStream.IsConnected)
                                pipeStream.WaitForConnection();

                            MasterLogger.Info("Connected to LocalLEOSubscriber!", "Initialize");
                            pipeOpen = true;

                            byte[] tmpReadBuffer;
                            // Incoming bytes are thrown away; reading only serves to notice when
                            // the client goes away.
                            do
                            {
                                tmpReadBuffer = new byte[1024];
                            } while (pipeStream.Read(tmpReadBuffer, 0, tmpReadBuffer.Length) != 0); //Blocks until we explicitly disconnect

                            // We only get here when the driver unexpectedly disconnects from the Pipe
                            MasterLogger.Info("Disconnecting from LocalLEOSubscriber due to a 0 byte read!", "Initialize");
                        }
                        catch (Exception e)
                        {
                            MasterLogger.Info("An error occurred while communicating with the LocalLEOSubscriber: " + e.Message, "Initialize");
                        }
                        finally
                        {
                            // Cleared before the using block disposes the pipe, so updates stop
                            // being written to it; the sleep spaces out reconnection attempts
                            // after errors.
                            pipeOpen = false;
                            Thread.Sleep(1000);
                        }
                    }
                    MasterLogger.Info("Disconnected from LocalLEOSubscriber driver!", "Initialize");
                }
            });
        }

        public void Shutdown()
        {
            // Stops the worker loop from building another pipe once the current one ends.
            mustClose = true;
            try
            {
                pipeStream?.Dispose();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Shared by all instances and used as the lock, so writes to the pipe never interleave.
        /// Index 0 holds the payload type, leaving 8191 bytes for the frame; a longer frame makes
        /// CopyTo throw, which is caught and logged.
        /// </summary>
        private static byte[] subscriptionUpdateBuffer = new byte[8192];
        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan)
        {
            if (!pipeOpen)
                return;

            lock (subscriptionUpdateBuffer)
            {
                try
                {
                    subscriptionUpdateBuffer[0] = 0; //default payload type
                    // Example: a 20-byte frame lands at offsets 1 to 20, and 21 bytes are written.
                    writtenSpan.CopyTo(subscriptionUpdateBuffer.AsSpan(1));

                    pipeStream.Write(subscriptionUpdateBuffer, 0, writtenSpan.Length + 1);
                    pipeStream.Flush();
                }
                catch (Exception e)
                {
                    MasterLogger.Error("An error occurred while sending a subscription update to the OpenVR driver: " + e.Message, "OnSubscriptionChange");
                }
            }
        }

        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo)
        {
            
        }
    }
}
