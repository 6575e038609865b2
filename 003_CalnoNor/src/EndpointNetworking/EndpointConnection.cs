/*
 * Carries framed messages both ways over one TCP socket; each frame is a three-byte header, a type
 * byte, a two-byte big-endian payload length and the payload. A background thread, started by the
 * subclass through StartReceiving, parses incoming bytes with a small state machine and dispatches
 * each complete frame on that same thread. Requests go to RequestReceived and are answered with a
 * Response, Responses wake the matching SendRequest caller, and all other types go to
 * PacketReceptionFinished. Sends are serialized into one shared buffer under a lock, so frames
 * from different threads never interleave. SendRequest tags each request with an incrementing ID,
 * claims one of at most 12 listener slots and blocks until the response arrives or a timeout
 * passes.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static System.BitConverter;

namespace CalnoNor.EndpointNetworking
{
    public abstract partial class EndpointConnection
    {
        /// <summary>
        /// Also serves as the lock object for LooksBad and TryCloseAndCleanup.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Set once by TryCloseAndCleanup; after that SendMessage does nothing and a server's
        /// maintenance pass removes the connection.
        /// </summary>
        public volatile bool cleanupDone;
        Thread workingThread;

        /// <summary>
        /// Shared by all senders; its lock is what keeps frames whole on the wire.
        /// </summary>
        byte[] sendBuffer;

        #region STATS

        //various stats variables
        long totalByteRXCount, totalPacketRXCount;

        #endregion

        /// <summary>
        /// Receives every frame that is not a Request or a Response, on the receive thread; the
        /// payload span is only valid during the call.
        /// </summary>
        public abstract void PacketReceptionFinished(EndpointConnectionMessageType currentMessageType, Span<byte> payload);
        /// <summary>
        /// Every frame starts with these bytes; the parser scans for them to find frame starts and
        /// to resynchronize after junk.
        /// </summary>
        public static readonly byte[] ENDPOINT_HEADER = new byte[] { 0x69, 0x06, 0x74 };

        /// <summary>
        /// Sent as the single byte that follows the header.
        /// </summary>
        public enum EndpointConnectionMessageType : byte
        {
            Ping = 0, //Contains the timestamp from the server since its last restart in ticks
            Pong = 1, //Sent in response to pings
            Close = 2, //Proper way of telling the client to close the connection without down-time due to ping checks
            Data = 3, //Data sent to one application component to another
            Request = 4, //Request from one application component to another, needs to be handled by the other component
            Response = 5, //Response from one component to another, after handling a Request message type
            /// <summary>
            /// The parser's initial value before any type byte is read.
            /// </summary>
            INVALID = 254, //Not to be used!
        }

        /// <summary>
        /// Sent as the fifth byte of a Response payload, right after the request ID.
        /// </summary>
        public enum EndpointConnectionRequestResult : byte
        {
            OK = 0,
            Not_OK = 1,
            /// <summary>
            /// The component the request was directed to was not found
            /// </summary>
            NotHandled = 2,
            /// <summary>
            /// The component the request was directed to had an exception while processing the request
            /// </summary>
            HandlerExpection = 3,
            /// <summary>
            /// Either this computer or the component on the other end of the endpoint didn't respond to the request in time
            /// </summary>
            EndpointTimeout = 4,
            EndpointError = 5

        }

        /// <summary>
        /// One slot per outstanding SendRequest: inUse marks it claimed, and HandleResponse fills
        /// the buffer, sets the result, clears isWaitingForResponse and signals waitHandle.
        /// </summary>
        class EndpointRequestResponseListener
        {
            public bool inUse;
            public bool isWaitingForResponse;
            /// <summary>
            /// Should not be modified while the request is be served
            /// </summary>
            public uint requestID;

            /// <summary>
            /// Sized to the payload limit when the slot is created.
            /// </summary>
            public byte[] responseBuffer;
            public int responseBufferLength;
            public EndpointConnectionRequestResult requestResult;
            public AutoResetEvent waitHandle = new AutoResetEvent(false);

            public EndpointRequestResponseListener(int maxPayloadSize)
            {
                responseBuffer = new byte[maxPayloadSize];
            }
        }

        /// <summary>
        /// A thirteenth concurrent SendRequest throws instead of waiting.
        /// </summary>
        readonly int MAX_ENDPOINT_REQUEST_RESPONSE_LISTENERS = 12;
        /// <summary>
        /// Limits the length field of incoming frames and the size of serialized outgoing frames;
        /// passing -1 to the two-argument constructor keeps 65536.
        /// </summary>
        readonly public int MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE = 65536;

        /// <summary>
        /// Grows lazily up to the maximum and never shrinks; the list object itself is the lock for
        /// slot lookups.
        /// </summary>
        private List<EndpointRequestResponseListener> endpointRequestResponseListeners = new List<EndpointRequestResponseListener>();
        private ArrayPool<byte> requestHandlerResponseARrayPool = ArrayPool<byte>.Shared;

        /// <summary>
        /// Parser stages, taken in this order for each frame before returning to WaitingForHeader.
        /// </summary>
        public enum EndpointReadState
        {
            WaitingForHeader,
            WaitingForMessageType,
            WaitingForPayloadLength,
            WaitingForPayload
        }

        /// <summary>
        /// Creates the receive thread without starting it; SetMinThreads changes the process-wide
        /// thread pool minimum each time a connection is built.
        /// </summary>
        public EndpointConnection(TcpClient tcpClient)
        {
            this.sendBuffer = new byte[MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE + 100];

            this.tcpClient = tcpClient;
            // Disables Nagle batching so small frames such as pings leave immediately.
            tcpClient.NoDelay = true;

            ThreadPool.SetMinThreads(100, 100);

            this.workingThread = new Thread(this.Worker);
            this.workingThread.IsBackground = true;
        }

        /// <summary>
        /// Starts the receive thread; the subclass calls it at the end of its constructor, so that
        /// packets are handled only once the connection is fully set up.
        /// </summary>
        protected void StartReceiving()
        {
            this.workingThread.Start();
        }
        /// <summary>
        /// -1 keeps the default limit.
        /// </summary>
        public EndpointConnection(TcpClient tcpClient, int maxPayloadSize) : this(tcpClient)
        {
            if(maxPayloadSize != -1)
                this.MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE = maxPayloadSize;
        }

        /// <summary>
        /// Runs until the socket closes or an error occurs, and every exit ends in
        /// TryCloseAndCleanup. Bytes left unparsed after one Receive stay at the start of
        /// incomingDataBuffer, counted by bytesAlreadyLeftInSpan, and the next Receive appends
        /// after them.
        /// </summary>
        public void Worker()
        {
            try
            {
                byte[] incomingDataBuffer = new byte[8192];
                Span<byte> incomingDataSpan = incomingDataBuffer;
                int bytesAlreadyLeftInSpan = 0;
                int currentMessageLength = 0;
                // Holds one payload while it builds up over several Receive calls, so payloads
                // larger than the 8192-byte receive buffer still assemble.
                Span<byte> payloadBuffer = new byte[MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE + 32]; //'constraining' operations for messages with huge payloads anyways
                int currentLengthInPayload = 0;
                EndpointConnectionMessageType currentMessageType = EndpointConnectionMessageType.INVALID;

                EndpointReadState currentState = EndpointReadState.WaitingForHeader;

                Stopwatch stopwatch = new Stopwatch();

                while (true)
                {
                    // Receive fills only the free space after the carried-over bytes.
                    int newbytesCount = tcpClient.Client.Receive(incomingDataBuffer, bytesAlreadyLeftInSpan, incomingDataSpan.Length - bytesAlreadyLeftInSpan, SocketFlags.None);
                    // Zero bytes means the remote side shut down its sending half.
                    if (newbytesCount == 0)
                    {
                        TryCloseAndCleanup("Connection closed by the remote side");
                        return;
                    }

                    stopwatch.Restart();

                    int localPtr = 0;
                    // localPtr indexes the buffer, and totalBytes counts carried-over plus new
                    // bytes.
                    int totalBytes = bytesAlreadyLeftInSpan + newbytesCount;
                    bool exitCondition = false;
                    while (!exitCondition)
                    {
                        switch (currentState)
                        {
                            case EndpointReadState.WaitingForHeader:
                                // With fewer than three bytes, nothing is consumed and the loop
                                // waits for more data.
                                if (totalBytes - localPtr < ENDPOINT_HEADER.Length)
                                {
                                    exitCondition = true;
                                    continue;
                                }
                                // Skips junk up to a possible first header byte, stopping while
                                // three bytes still remain so the next two reads stay in range.
                                while (incomingDataSpan[localPtr] != ENDPOINT_HEADER[0])
                                {
                                    localPtr++;
                                    if (totalBytes - localPtr < ENDPOINT_HEADER.Length)
                                    {
                                        exitCondition = true;
                                        break;
                                    }
                                }
                                if (exitCondition) continue;
                                // If the second or third byte differs, the state stays
                                // WaitingForHeader and the mismatching byte is scanned again, so
                                // the sequence H0 H0 H1 H2 still yields a header starting at
                                // offset 1.
                                localPtr++;
                                if (incomingDataSpan[localPtr] == ENDPOINT_HEADER[1])
                                {
                                    localPtr++;
                                    if (incomingDataSpan[localPtr] == ENDPOINT_HEADER[2])
                                    {
                                        localPtr++;
                                        currentState = EndpointReadState.WaitingForMessageType;
                                    }
                                }
                                break;
                            case EndpointReadState.WaitingForMessageType:
                                if (totalBytes - localPtr < 1)
                                {
                                    exitCondition = true;
                                    continue;
                                }
                                // The type byte is not validated, so an unknown type reaches
                                // PacketReceptionFinished.
                                currentMessageType = (EndpointConnectionMessageType)incomingDataSpan[localPtr++];
                                currentState = EndpointReadState.WaitingForPayloadLength;
                                break;
                            case EndpointReadState.WaitingForPayloadLength:
                                if (totalBytes - localPtr < 2)
                                {
                                    exitCondition = true;
                                    continue;
                                }
                                // Big-endian: bytes 0x01 0x2C give 300, and the largest possible
                                // length is 65535.
                                currentMessageLength = (incomingDataSpan[localPtr]<<8) | incomingDataSpan[localPtr+1];
                                localPtr += 2;
                                currentLengthInPayload = 0;
                                // An oversized frame is dropped by going back to header scanning;
                                // its payload bytes are then skipped as junk unless they contain
                                // the header pattern.
                                if(currentMessageLength > MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE)
                                {
                                    Console.WriteLine($"Payload length is too big! ({currentMessageLength}) > {MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE}");
                                    currentState = EndpointReadState.WaitingForHeader;
                                    break;
                                }
                                currentState = EndpointReadState.WaitingForPayload;
                                break;
                            case EndpointReadState.WaitingForPayload:
                                // Copies whatever part of the payload is available; one payload
                                // may span several receives.
                                int remainingBytesInPayload = currentMessageLength - currentLengthInPayload;
                                int availableBytes = totalBytes - localPtr;
                                // A frame with an empty payload is complete without more bytes.
                                if (availableBytes == 0 && remainingBytesInPayload > 0)
                                {
                                    exitCondition = true;
                                    continue;
                                }
                                // targetSpan is the source and sourceSpan the destination here:
                                // bytes move from the receive buffer into payloadBuffer at the
                                // current fill offset.
                                int bytesToCopy = Math.Min(remainingBytesInPayload, availableBytes);
                                Span<byte> targetSpan = incomingDataSpan.Slice(localPtr, bytesToCopy);
                                Span<byte> sourceSpan = payloadBuffer.Slice(currentLengthInPayload);
                                targetSpan.CopyTo(sourceSpan);
                                localPtr += bytesToCopy;
                                currentLengthInPayload += bytesToCopy;
                                // A full payload is copied into a pooled array so payloadBuffer
                                // can take the next frame; the handler runs synchronously on this
                                // thread, so a slow handler delays reading every later frame.
                                if (currentLengthInPayload >= currentMessageLength)
                                {
                                    try
                                    {
                                        byte[] responseToCurrentPacketBuffer = ArrayPool<byte>.Shared.Rent(MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE + 32);
                                        Array.Copy(payloadBuffer.ToArray(), responseToCurrentPacketBuffer, currentMessageLength);
                                        Memory<byte> memoryPayload = new Memory<byte>(responseToCurrentPacketBuffer, 0, currentMessageLength);
                                        DoWorkWithReceivedPayload((responseToCurrentPacketBuffer, currentMessageType, memoryPayload));
                                    }
                                    catch(Exception e)
                                    {
                                        Console.WriteLine($"Exception when processing packet of type {currentMessageType}: {e}");
                                    }


                                    // Counts payload bytes only, not the 6 framing bytes;
                                    // Interlocked is used because the server's maintenance thread
                                    // reads and clears these counters.
                                    Interlocked.Add(ref totalByteRXCount, currentMessageLength);
                                    Interlocked.Increment(ref totalPacketRXCount);
                                    //discard own copy
                                    currentState = EndpointReadState.WaitingForHeader;
                                }
                                break;
                        }
                    }

                    // Compacts the unread tail to the front: with 100 bytes and 94 consumed, 6
                    // bytes move to offset 0 and the next Receive writes from offset 6.
                    if (localPtr == 0) //No packet processed
                    {
                        bytesAlreadyLeftInSpan = totalBytes;
                    }
                    else //Copy the data that has not yet been processed to the start of the buffer
                    {
                        int remainingUnreadData = totalBytes - localPtr;
                        if (remainingUnreadData == 0)
                        {
                            bytesAlreadyLeftInSpan = 0;
                        }
                        else
                        {
                            Span<byte> rest = incomingDataSpan.Slice(localPtr, remainingUnreadData);
                            rest.CopyTo(incomingDataSpan);
                            bytesAlreadyLeftInSpan = rest.Length;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Closing the socket from another thread makes Receive throw, which ends the
                // thread here.
                TryCloseAndCleanup($"Error on worker thread {e.Message}");
            }
        }
        /// <summary>
        /// Routes by type and returns the rented array in finally, so no handler may keep the
        /// payload span after it returns; exceptions are logged rather than rethrown, so one bad
        /// frame does not stop the receive loop.
        /// </summary>
        private void DoWorkWithReceivedPayload((byte[] buffer, EndpointConnectionMessageType currentMessageType, Memory<byte> memoryPayload) args)
        {
            try
            {
                if (args.currentMessageType == EndpointConnectionMessageType.Request)
                {
                    HandleRequest(args.memoryPayload.Span);
                }
                else if (args.currentMessageType == EndpointConnectionMessageType.Response)
                {
                    HandleResponse(args.memoryPayload.Span);
                }
                else
                {
                    PacketReceptionFinished(args.currentMessageType, args.memoryPayload.Span);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine($"Exception when processing packet of type {args.currentMessageType}: {e}");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(args.buffer);
            }
        }
        /// <summary>
        /// responsePayload has room for the limit minus 5 bytes, leaving space for the ID and the
        /// result byte; responseBufferBytesUsed reports how many bytes were written.
        /// </summary>
        public abstract EndpointConnectionRequestResult RequestReceived(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responseBufferBytesUsed);
        /// <summary>
        /// True once the socket is closed or reports itself disconnected.
        /// </summary>
        public virtual bool LooksBad()
        {
            lock (tcpClient)
            {
                return tcpClient == null || tcpClient.Client == null || !tcpClient.Connected;

            }
        }
        /// <summary>
        /// Counts accumulated since the last ClearStats.
        /// </summary>
        public long GetCurrentPacketCount()
        {
            return Interlocked.Read(ref totalPacketRXCount);
        }
        public long GetCurrentRXByteCount()
        {
            return Interlocked.Read(ref totalByteRXCount);
        }

        /// <summary>
        /// Resets the counters so the next reading covers only the interval that follows.
        /// </summary>
        public void ClearStats()
        {
            Volatile.Write(ref totalByteRXCount, 0);
            Volatile.Write(ref totalPacketRXCount, 0);
        }

        private void HandleRequest(Span<byte> span)
        {
            // Request layout: 4-byte request ID in the machine's byte order, then the payload. The
            // response echoes the ID and adds the result byte, as HandleResponse reads it.
            Span<byte> responsePrePayload = stackalloc byte[5];
            span.Slice(0, 4).CopyTo(responsePrePayload);
            // Rent may return a larger array; the span passed on caps writes at the limit minus 5.
            byte[] responseBuffer = requestHandlerResponseARrayPool.Rent(MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE);
            try
            {
                EndpointConnectionRequestResult result;
                int responseLength = 0;
                try
                {
                    // The request ID is read in machine byte order, matching how SendRequest
                    // writes it; a payload shorter than 4 bytes already throws at the first slice,
                    // so no Response is sent for it.
                    result = RequestReceived(BitConverter.ToInt32(span.Slice(0, 4)), span.Slice(4), new Span<byte>(responseBuffer, 0, MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE - 5), out responseLength);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Exception when handling request: {e}");
                    // A handler exception still produces a Response, carrying HandlerExpection and
                    // an empty payload, so the requester does not have to wait out its timeout.
                    result = EndpointConnectionRequestResult.HandlerExpection;
                    responseLength = 0;
                }
                responsePrePayload[4] = (byte)result;
                // The 5-byte prefix and the reply are written as one frame without first
                // concatenating them.
                SendMessage(new EndpointMessage(EndpointConnectionMessageType.Response, responsePrePayload, new ReadOnlySpan<byte>(responseBuffer, 0, responseLength)));
            }
            finally
            {
                requestHandlerResponseARrayPool.Return(responseBuffer);
            }
        }

        /// <summary>
        /// Matches the response to a waiting listener by ID; unmatched responses, such as ones
        /// arriving after the requester timed out and freed its slot, are logged and dropped.
        /// </summary>
        private void HandleResponse(Span<byte> span)
        {
            uint requestID = BitConverter.ToUInt32(span.Slice(0, 4).ToArray(),0);
            EndpointConnectionRequestResult returnedResult = (EndpointConnectionRequestResult)span[4];
            Span<byte> payload = span.Slice(5);

            lock (endpointRequestResponseListeners)
            {
                for (int i = 0; i < endpointRequestResponseListeners.Count; i++)
                {
                    // All three conditions must hold, so a response whose slot was freed or reused
                    // for another ID does not match.
                    if (endpointRequestResponseListeners[i].inUse && endpointRequestResponseListeners[i].isWaitingForResponse && endpointRequestResponseListeners[i].requestID == requestID)
                    {
                        //we found a listener, we dont need to enter it's lock because we dont touch its state
                        endpointRequestResponseListeners[i].isWaitingForResponse = false;
                        endpointRequestResponseListeners[i].responseBufferLength = payload.Length;
                        payload.CopyTo(endpointRequestResponseListeners[i].responseBuffer);
                        endpointRequestResponseListeners[i].requestResult = returnedResult;
                        // Signalled only after the buffer, length and result are written, so the
                        // woken thread reads complete data.
                        endpointRequestResponseListeners[i].waitHandle.Set();
                        return;
                    }
                }
            }

            Console.WriteLine("Received response for unknown request ID " + requestID);
        }

        /// <summary>
        /// Returns quietly after cleanup; the send buffer lock keeps concurrent frames from
        /// interleaving, and any failure closes the connection instead of throwing to the caller.
        /// </summary>
        public void SendMessage(EndpointMessage endpointMessage)
        {
            if (cleanupDone) return;
            lock (sendBuffer)
            {
                try
                {
                    Span<byte> sendSpan = new Span<byte>(sendBuffer);
                    int sentBytes = endpointMessage.Serialize(sendSpan);

                    // The check covers the whole frame including the 6 framing bytes, so with the
                    // 65536 default a payload can be at most 65530 bytes.
                    if (sentBytes > MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE)
                        throw new InvalidDataException("Endpoint message too big");

                    tcpClient.Client.Send(sendBuffer, 0, sentBytes, SocketFlags.None);
                }
                catch (Exception exc)
                {
                    TryCloseAndCleanup($"Sending error: {exc.Message}");
                }
            }
        }
        /// <summary>
        /// Incremented atomically before use, so the first request ID is 1.
        /// </summary>
        int nextRequestPacketID = 0;
        /// <summary>
        /// Blocks the calling thread until the Response arrives or the timeout passes.
        /// responsePayload must be large enough for the reply: it is narrowed to the reply length,
        /// or set empty with EndpointTimeout on timeout. Responses are dispatched on the receive
        /// thread, so calling this from a handler running there waits out the full timeout.
        /// </summary>
        public EndpointConnectionRequestResult SendRequest(Span<byte> payload, TimeSpan timeout, ref Span<byte> responsePayload)
        {
            Span<byte> requestPayloadPreamble = stackalloc byte[4]; //uint32 of request ID
            BitConverter.GetBytes(Interlocked.Increment(ref nextRequestPacketID)).CopyTo(requestPayloadPreamble);
            var requestMessage = new EndpointMessage(EndpointConnectionMessageType.Request, requestPayloadPreamble, payload);

            EndpointRequestResponseListener relevantListener = null;
            try
            {
                lock (endpointRequestResponseListeners)
                {
                    for (int i = 0; i < endpointRequestResponseListeners.Count; i++)
                    {
                        if (!endpointRequestResponseListeners[i].inUse)
                        {
                            relevantListener = endpointRequestResponseListeners[i];
                            break;
                        }
                    }
                    // A new slot is created only when none is free and fewer than 12 exist.
                    if (relevantListener == null && endpointRequestResponseListeners.Count < MAX_ENDPOINT_REQUEST_RESPONSE_LISTENERS)
                    {
                        relevantListener = new EndpointRequestResponseListener(MAX_ENDPOINT_CONNECTION_PAYLOAD_SIZE);
                        endpointRequestResponseListeners.Add(relevantListener);
                    }
                    if (relevantListener == null)
                        throw new InvalidOperationException("Too many concurrent requests");
                    //else set it up
                    relevantListener.inUse = true;
                    relevantListener.isWaitingForResponse = true;
                    // Stored in the same machine byte order that HandleResponse uses to read it
                    // back.
                    relevantListener.requestID = BitConverter.ToUInt32(requestPayloadPreamble.ToArray(), 0);
                    // Clears a signal left over from the slot's previous use.
                    relevantListener.waitHandle.Reset();
                }
                //send the message
                SendMessage(requestMessage);
                //wait for response
                if (!relevantListener.waitHandle.WaitOne(timeout))
                {
                    //timeout
                    responsePayload = Span<byte>.Empty;
                    // The finally block still frees the slot, and a late response then finds no
                    // match.
                    return EndpointConnectionRequestResult.EndpointTimeout;
                }

                //so we dont need a mutex lock
                new Span<byte>(relevantListener.responseBuffer, 0, relevantListener.responseBufferLength).CopyTo(responsePayload);
                // Narrows the caller's span to the received length: a 64-byte span becomes 10
                // bytes for a 10-byte reply.
                responsePayload = responsePayload.Slice(0, relevantListener.responseBufferLength);
                return relevantListener.requestResult;
            }
            catch
            {
                throw;//currently no more processing should be done before returning
            }
            finally //dont mind the lock here, its just to turn a bool
            {
                if (relevantListener != null)
                {
                    // Freed on every path, including timeout and send failure, so the slot can be
                    // reused.
                    relevantListener.inUse = false;
                }
            }
        }


        /// <summary>
        /// Only the first call logs and closes, because cleanupDone is checked and set under the
        /// tcpClient lock. Closing the socket makes the blocked Receive in Worker throw. This does
        /// not remove the connection from a server; the server's maintenance pass does that.
        /// </summary>
        public void TryCloseAndCleanup(string reason)
        {
            lock (tcpClient)
            {
                try
                {
                    if (!cleanupDone)
                    {
                        cleanupDone = true;

                        //proper cleanup stuff
                        Console.WriteLine($"Shuting down endpoint connection from {tcpClient?.Client?.RemoteEndPoint} due to: " + reason);
                        if (tcpClient != null)
                        {
                            tcpClient.Close();
                        }
                    }
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Stack-only description of one frame; prePayload lets a short prefix such as a request ID go
    /// ahead of the payload without first copying both into one buffer.
    /// </summary>
    public ref struct EndpointMessage
    {
        public EndpointConnection.EndpointConnectionMessageType messageType;
        /// <summary>
        /// Payload to be sent
        /// </summary>
        public ReadOnlySpan<byte> payload;
        /// <summary>
        /// Written before payload; it is empty when the one-payload constructor is used.
        /// </summary>
        public ReadOnlySpan<byte> prePayload;

        public EndpointMessage(EndpointConnection.EndpointConnectionMessageType messageType, ReadOnlySpan<byte> payload)
        {
            this.messageType = messageType;
            this.payload = payload;
            this.prePayload = ReadOnlySpan<byte>.Empty;
        }
        public EndpointMessage(EndpointConnection.EndpointConnectionMessageType messageType, ReadOnlySpan<byte> prePayload, ReadOnlySpan<byte> payload)
        {
            this.messageType = messageType;
            this.payload = payload;
            this.prePayload = prePayload;
        }

        /// <summary>
        /// Returns the number of bytes written to the buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public int Serialize(Span<byte> buffer)
        {
            // Writes the header, the type, the 16-bit big-endian length, prePayload, then payload.
            // A 4-byte prefix and a 10-byte payload give length 14 (0x00 0x0E) and a return value
            // of 3 + 1 + 2 + 14 = 20. The buffer must hold that many bytes, or the copies throw.
            EndpointConnection.ENDPOINT_HEADER.CopyTo(buffer);
            buffer[EndpointConnection.ENDPOINT_HEADER.Length] = (byte)messageType;
            int totalPayloadLength = payload.Length + prePayload.Length;
            buffer[EndpointConnection.ENDPOINT_HEADER.Length + 1] = (byte)((totalPayloadLength >> 8) & 0xFF);
            buffer[EndpointConnection.ENDPOINT_HEADER.Length + 2] = (byte)(totalPayloadLength & 0xFF);
            prePayload.CopyTo(buffer.Slice(EndpointConnection.ENDPOINT_HEADER.Length + 3));
            payload.CopyTo(buffer.Slice(EndpointConnection.ENDPOINT_HEADER.Length + 3 + prePayload.Length));
            return EndpointConnection.ENDPOINT_HEADER.Length + 1 + 2 + (totalPayloadLength);
        }
    }
}
