/*
 * Runs timed network stress tests against devices and writes each result line both to the master
 * logger and to a text file on the desktop. StartNetworkStressTest reads the requested flags and
 * runs the chosen tests one after another on the calling thread. The request test sends echo
 * requests and checks each reply itself. In the remote spam tests, devices are told to send bursts
 * on their own, and the results arrive through SignalStressTestMessageReceived. That method
 * updates per-device counters in a static dictionary, which StartRemoteMessageSpamTest clears
 * before each step and INTERNAL_StartMessageSpamOnDevice fills before it sends the start request.
 * A static flag makes a second call return early while a run is in progress.
 */
using CyviTor;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SolvaBex.DeviceCommunication
{
    public static class NetworkingStressTests
    {
        /// <summary>
        /// The values combine as bit flags. All sets all three bits, so every test runs, in the
        /// order RequestSpam, RemoteMessageSpam, AllDevicesRemoteMessageSpam.
        /// </summary>
        [Flags]
        public enum NetworkStressTestType
        {
            RequestSpam            = 0b0000_0001,
            RemoteMessageSpam      = 0b0000_0010,
            AllDevicesRemoteMessageSpam = 0b0000_0100,
            All                    = 0b0000_0111,
        }

        /// <summary>
        /// Set for the length of StartNetworkStressTest and cleared in its finally block. A call
        /// made while it is set logs a warning and returns without running anything.
        /// </summary>
        private static bool isRunning = false;

        public static void StartNetworkStressTest(GameEnvironmentDevice device, NetworkStressTestType testType)
        {
            if (isRunning)
            {
                MasterLogger.Warn("Network stress test already running. Exiting early.", "StartNetworkStressTest");
                return;
            }
            StreamWriter? logFileWriter = null;
            try
            {
                isRunning = true;
                // The desktop folder is created if it is missing. The file name is fixed and the
                // writer overwrites, so each run replaces the previous run's log.
                logFileWriter = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.Create), "NetworkStressTestLog.txt"));
                // Each line is flushed straight away, so the file keeps every result written so
                // far even if a later step throws.
                Action<string> logWriter = (message) =>
                {
                    MasterLogger.Info(message, "StartNetworkStressTest");
                    logFileWriter.WriteLine(message);
                    logFileWriter.Flush();
                };
            
                logWriter($"Starting network stress test. Current RF mode: {StaticData.gameEnvironmentHandler.gameEnvironmentSettings.preferredWirelessProtocol}");
                // The flag checks are independent and run in sequence. The request test alone
                // takes about 36 s: 3 echo modes × 4 sizes × 3 s. Each remote spam test goes
                // through 5 sizes × 8 rates, with each step lasting at least 3 s.
                if (testType.HasFlag(NetworkStressTestType.RequestSpam))
                {
                    StartRequestSpamTest(device, logWriter, TimeSpan.FromSeconds(3));
                }
                if (testType.HasFlag(NetworkStressTestType.RemoteMessageSpam))
                {
                    StartRemoteMessageSpamTest([device], logWriter);
                }
                if (testType.HasFlag(NetworkStressTestType.AllDevicesRemoteMessageSpam))
                {
                    // Only devices that are connected and wireless are included. If none match,
                    // the steps still run and sleep, but no device rows are logged.
                    StartRemoteMessageSpamTest(StaticData.gameEnvironmentHandler.GetAllDevices().Where(p => p.Status == GameEnvironmentDevice.DeviceStatus.Connected && p.IsWireless).ToArray(), logWriter);
                }
            }
            catch (Exception ex)
            {
                // Any exception from a test ends the whole run, including any tests that had not
                // started yet.
                MasterLogger.Error("Error in StartNetworkStressTest: " + ex, "StartNetworkStressTest");
                // File writes are guarded on their own because the exception may have come from
                // the writer itself. A second failure here is ignored.
                try
                {
                    logFileWriter?.WriteLine("Error in StartNetworkStressTest: " + ex);
                    logFileWriter?.Flush();
                }
                catch { }
                
            }
            finally
            {
                // Reset on every exit path, including after an exception, so a later call can
                // start a new run.
                isRunning = false;
                try
                {
                    logFileWriter?.Close();
                }
                catch (Exception ex) { MasterLogger.Error("Error closing log file: " + ex, "StartNetworkStressTest"); }
            }
        }

        /// <summary>
        /// Request DCH
        /// Sends requests to the device. Modes:
        /// - DCH_STRESSTEST_MESSAGE_TYPE_ECHO: Device will respond with the same data as the request. 
        ///   - data[0] = 0 := type
        ///   - data[1] = totalLength := length of all the data after this byte
        ///   - data[2] = echoType := type of echo
        ///   - if echoType == 0: echocontents
        ///       - the request will provide the echo contents and the device will respond with same contents
        ///       - request data[3-(totalLength-1] = echo contents.
        ///       - response will be the same as data[3-(totalLength-1] = echo contents.
        ///   - if echoType == 1: create checksum from input. Meaning: request's data[3..totalLength-1] will be provided and the response will provide the C# sum((sbyte)(data[3..totalLength-1])) using overflow unchecked
        ///       - request data[3..totalLength-1] = echo contents.
        ///       - response will be sum(data[3-(totalLength-1]) as ushort (ushort checksum)
        ///   - if echoType == 2: generate output. Meaning: request will provide the length of the output and the response will provide the sequential data using the index of data as output
        ///       - request data[3-(totalLength-1] = echo contents.
        ///       - response will be with length totalLength and data[...] = sequential data
        /// </summary>
        private enum DCHStressTestRequestTypeInner : byte { 
            /// <summary>
            /// The request test sends this value as byte 0 and expects it back as byte 0 of every
            /// reply.
            /// </summary>
            DCH_STRESSTEEST_MESSAGE_TYPE_ECHO = 0,
            /// <summary>
            /// Byte 0 of the 18-byte start request that INTERNAL_StartMessageSpamOnDevice builds.
            /// </summary>
            DCH_STRESSTEEST_MESSAGE_TYPE_MESSAGE_SPAM_START = 1,
            /// <summary>
            /// Every unsolicited spam message must carry this value in its first byte;
            /// SignalStressTestMessageReceived counts any other value as a failure.
            /// </summary>
            DCH_STRESSTEEST_MESSAGE_TYPE_MESSAGE_SPAM_CONTENTS = 2,
        }
        /// <summary>
        /// Sent as byte 2 of an echo request. The device repeats it in its reply, and the reply is
        /// rejected if it differs.
        /// </summary>
        private enum DCHStressTestRequestECHOType : byte { 
            EchoContents = 0,
            CreateChucksumFromInput = 1,
            GenerateOutput = 2
        }

        /// <summary>
        /// For each echo mode and each payload size, sends requests one after another for testTime
        /// and waits up to 500 ms for each reply. Every reply is validated, and the method then
        /// logs OK/failed counts and throughput. Each failed check adds one failure and the loop
        /// moves on. An exception instead ends the loop for that size.
        /// </summary>
        private static void StartRequestSpamTest(GameEnvironmentDevice device, Action<string> logWriter, TimeSpan testTime)
        {
            logWriter($"Starting request spam test for device {device.deviceID}");

            
            // 255 bytes hold the 3-byte header plus the largest 200-byte payload, 203 bytes in
            // all. The buffer is reused, so the echo check compares the reply with the very bytes
            // that were sent.
            var buffer = new byte[0xff];
            foreach (DCHStressTestRequestECHOType echoType in new DCHStressTestRequestECHOType[3] { DCHStressTestRequestECHOType.EchoContents, DCHStressTestRequestECHOType.CreateChucksumFromInput, DCHStressTestRequestECHOType.GenerateOutput})
            {
                logWriter($"Starting test for request echo type {echoType} with test time {testTime}");
                // The size doubles each pass, giving 25, 50, 100 and 200. The next value, 400,
                // ends the loop, so every size fits the length byte.
                for (int messageSize = 25; messageSize <= 200; messageSize += messageSize)
                {
                    int packetsReceivedOK = 0;
                    int packetsReceivedFailed = 0;

                    Stopwatch sw = Stopwatch.StartNew();
                    // Each request is awaited before the next is sent, so the measured rate is
                    // limited by the round trip.
                    while (sw.Elapsed < testTime)
                    {
                        try
                        {
                            buffer[0] = (byte)DCHStressTestRequestTypeInner.DCH_STRESSTEEST_MESSAGE_TYPE_ECHO;
                            buffer[1] = (byte)(messageSize);
                            buffer[2] = (byte)(echoType);

                            int dataLen = 0;
                            // The first two modes send payload bytes 0, 1, 2, and so on; with
                            // sizes up to 200, each byte equals its index. dataLen covers header
                            // plus payload, for example 3 + 50 = 53 bytes.
                            if ((byte)echoType == 0 || echoType == DCHStressTestRequestECHOType.CreateChucksumFromInput)
                            {
                                for (int i = 0; i < messageSize; i++)
                                {
                                    buffer[3 + i] = (byte)((i) & 0xff);
                                }
                                dataLen = 3 + messageSize;
                            }
                            else if (echoType == DCHStressTestRequestECHOType.GenerateOutput)
                            {
                                // GenerateOutput sends only the header. buffer[1] then gives the
                                // number of sequential bytes the device should produce.
                                dataLen = 3;
                            }
                            // Only the first dataLen bytes of the shared buffer are sent, so bytes
                            // left over from an earlier, larger size are not transmitted.
                            bool success = device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST, buffer.AsSpan(0, dataLen)), out DeviceResponseCode responseCode, out bool responseExists, out DeviceMessageGroup.Message response, TimeSpan.FromMilliseconds(500));
                            // A reply is examined only when the call returned true, a response
                            // exists and its code is OK. Anything else counts as one failure and
                            // is logged with the code.
                            if (success && responseExists && responseCode == DeviceResponseCode.OK)
                            {
                                // The reply is read in the same layout as the request: inner type,
                                // then length, then echo type, then the body.
                                var responseType = (DCHStressTestRequestTypeInner)response.ReadByte();
                                if ((byte)responseType != 0)
                                {
                                    packetsReceivedFailed++;
                                    logWriter($"Error sending message of size {messageSize}: wrong responseType ({responseType})");
                                    continue;
                                }
                                var responseLength = response.ReadByte();
                                // Echo and generate replies must report the requested size.
                                // Checksum replies must report exactly 2, the length of the ushort
                                // sum.
                                if (echoType != DCHStressTestRequestECHOType.CreateChucksumFromInput && responseLength != messageSize)
                                {
                                    packetsReceivedFailed++;
                                    logWriter($"Error sending message of size {messageSize}: wrong incomingDataLength ({responseLength})");
                                    continue;
                                }
                                else if (echoType == DCHStressTestRequestECHOType.CreateChucksumFromInput && responseLength != 2)
                                {
                                    packetsReceivedFailed++;
                                    logWriter($"Error sending message of size {messageSize}: wrong incomingDataLength (create checksum) ({responseLength})");
                                    continue;

                                }
                                var responseEchoType = (DCHStressTestRequestECHOType)response.ReadByte();
                                if (responseEchoType != echoType)
                                {
                                    packetsReceivedFailed++;
                                    logWriter($"Error sending message of size {messageSize}: wrong incomingEchoType ({responseEchoType})");
                                    continue;
                                }
                                // A data or checksum mismatch below is counted as failed, so
                                // the request is not counted as OK as well.
                                int packetsFailedBefore = packetsReceivedFailed;
                                switch (responseEchoType) 
                                {
                                    case DCHStressTestRequestECHOType.EchoContents:
                                        {
                                            // Compares each returned byte with the byte sent at
                                            // the same offset. It stops at the first mismatch, so
                                            // one bad reply adds only one failure.
                                            for (int i = 0; i < responseLength; i++)
                                            {
                                                byte c = response.ReadByte();
                                                if (buffer[3 + i] != c)
                                                {
                                                    packetsReceivedFailed++;
                                                    logWriter($"Error sending message of size {messageSize}: wrong data at {i} ({buffer[3 + i]} != {c})");
                                                    break;
                                                }
                                            }
                                        }
                                        break;
                                    case DCHStressTestRequestECHOType.CreateChucksumFromInput:
                                        {
                                            // Recomputes the expected sum of payload bytes 0 to
                                            // messageSize-1 using wrapping ushort addition. For
                                            // example, size 25 gives 0+1+…+24 = 300, and size 200
                                            // gives 19900.
                                            ushort checksumManual = 0;
                                            for (int i = 0; i < messageSize; i++)
                                            {
                                                checksumManual += (ushort)i;
                                            }
                                            ushort checksumInput = response.ReadUInt16();
                                            if (checksumManual != checksumInput)
                                            {
                                                packetsReceivedFailed++;
                                                logWriter($"Error sending message of size {messageSize}: wrong checksum ({checksumManual} != {checksumInput})");
                                            }
                                        }
                                        break;
                                    case DCHStressTestRequestECHOType.GenerateOutput:
                                        {
                                            // The generated output must be 0, 1, 2, and so on.
                                            // responseLength has already been checked to equal
                                            // messageSize.
                                            for (int i = 0; i < responseLength; i++)
                                            {
                                                byte b = response.ReadByte();
                                                if (i != b)
                                                {
                                                    packetsReceivedFailed++;
                                                    logWriter($"Error sending message of size {messageSize}: wrong data at {i} ({i} != {b})");
                                                    break;
                                                }
                                            }
                                        }
                                        break;
                                    // Reached only if the echo type is none of the three modes.
                                    // The continue restarts the while loop, so the OK count is
                                    // skipped.
                                    default:
                                        packetsReceivedFailed++;
                                        logWriter($"Error sending message of size {messageSize}: unknown incomingEchoType ({responseEchoType})");
                                        continue;
                                }
                                if (packetsReceivedFailed == packetsFailedBefore)
                                    packetsReceivedOK++;
                            }
                            else
                            {
                                packetsReceivedFailed++;
                                logWriter($"Error sending message of size {messageSize}: code={responseCode} responseExists={responseExists}");
                            }
                        }
                        catch (Exception ex)
                        {
                            // The break ends only the current size. The next size still runs, and
                            // the stats for this size cover the time elapsed up to the break.
                            packetsReceivedFailed++;
                            logWriter($"Fatal error sending message of size {messageSize}: {ex}");
                            break;
                        }
                    }
                    sw.Stop();

                    // Rates count OK payload bytes over the measured time. For example, 600 OK
                    // 50-byte requests in 3 s give 200 packets/s and 50·600·8/3/1000 = 80 kbit/s.
                    logWriter($"Message size {messageSize}. Packets OK/Failed={packetsReceivedOK}/{packetsReceivedFailed}, Packets/s={packetsReceivedOK/ sw.Elapsed.TotalSeconds}, KBits/s={(messageSize * packetsReceivedOK * 8) / sw.Elapsed.TotalSeconds / 1000.0}. Elapsed time={sw.Elapsed}");
                }
            }
        }

        /// <summary>
        /// Per-device tally for one spam step. SignalStressTestMessageReceived writes it, and the
        /// report in StartRemoteMessageSpamTest reads it.
        /// </summary>
        private class ReceivedMessageSpamDeviceData
        {
            public long packetsReceivedOK;
            public long packetsReceivedFailed;
            /// <summary>
            /// Starts at 0 and becomes the received UID + 1 after each message that passes the
            /// length and checksum checks.
            /// </summary>
            public uint nextExpectingUID;
            public long UIDskips;
            public long UIDdiscrepancies;
            public long UIDcriticalErrors;
            public DateTime lastReceivedTime;
            public Action<string> logFileWriterAction;
            /// <summary>
            /// The payload size the device was told to send. A message with any other size counts
            /// as a failure.
            /// </summary>
            public byte expectedDataLength;
        }

        /// <summary>
        /// Keyed by deviceID. Spam messages from a device with no entry here are ignored, including
        /// those that arrive after Clear.
        /// </summary>
        private static ConcurrentDictionary<uint, ReceivedMessageSpamDeviceData> messageSpamReceivedData = new ConcurrentDictionary<uint, ReceivedMessageSpamDeviceData>();

        /// <summary>
        /// Validates one spam message from a device registered for the current step and updates its
        /// counters; the first failed check counts one failure and returns. The message layout read
        /// here is: 1-byte type, 4-byte UID, 1-byte payload length, 2-byte checksum, then the
        /// payload, so the header is 8 bytes.
        /// </summary>
        public static void SignalStressTestMessageReceived(GameEnvironmentDevice device, DeviceMessageGroup.Message message)
        {
            if (messageSpamReceivedData.TryGetValue(device.deviceID, out var data))
            {
                data.lastReceivedTime = DateTime.UtcNow;

                // A message shorter than 8 bytes cannot hold the header fields that are read
                // below.
                if (message.messageData.Length < sizeof(ulong))
                {
                    data.logFileWriterAction($"Error in SignalStressTestMessageReceived: message too short ({message.messageData.Length})");
                    data.packetsReceivedFailed++;
                    return;
                }
                else
                {
                    var type = (DCHStressTestRequestTypeInner)message.ReadByte();
                    if (type != DCHStressTestRequestTypeInner.DCH_STRESSTEEST_MESSAGE_TYPE_MESSAGE_SPAM_CONTENTS)
                    {
                        data.logFileWriterAction($"Error in SignalStressTestMessageReceived: wrong inner message type ({type})");
                        data.packetsReceivedFailed++;
                        return;
                    }
                    var uid = message.ReadUInt32();
                    var incomingDataLength = message.ReadByte();
                    // The length byte must match the real body size. For example, a 58-byte
                    // message must declare 50 payload bytes.
                    if (incomingDataLength != message.messageData.Length - 8)
                    {
                        data.logFileWriterAction($"Error in SignalStressTestMessageReceived: wrong incoming data length ({incomingDataLength})");
                        data.packetsReceivedFailed++;
                        return;
                    }

                    if (incomingDataLength != data.expectedDataLength)
                    {
                        data.logFileWriterAction($"Error in SignalStressTestMessageReceived: wrong incoming data length ({incomingDataLength} != {data.expectedDataLength})");
                        data.packetsReceivedFailed++;
                        return;
                    }

                    var incomingCheckSum = message.ReadUInt16();
                    ushort calculatedChecksum = 0;
                    for (int i = 0; i < incomingDataLength; i++)
                    {
                        var val = message.ReadByte();
                        calculatedChecksum += val;
                    }
                    // The expected checksum is the sum of the payload bytes plus the low 16 bits
                    // of the UID, with wrapping ushort addition. For example, ten bytes of value 1
                    // with UID 70000 give 10 + 4464 = 4474.
                    calculatedChecksum += (ushort)((int)uid & 0xffff);
                    if (incomingCheckSum != calculatedChecksum)
                    {
                        data.logFileWriterAction($"Error in SignalStressTestMessageReceived: wrong checksum ({incomingCheckSum} != {calculatedChecksum})");
                        data.packetsReceivedFailed++;
                        return;
                    }

                    // A higher UID means messages were lost in between: expected 5 and got 8 adds
                    // 3 skips and 3 failures. A lower UID counts as a critical error. Either case
                    // adds one discrepancy.
                    if (uid != data.nextExpectingUID)
                    {
                        if (uid > data.nextExpectingUID)
                        {
                            int skipped = (int)(uid - data.nextExpectingUID);
                            data.UIDskips += skipped;
                            data.packetsReceivedFailed += skipped;
                        }
                        else
                        {
                            data.logFileWriterAction($"Error in SignalStressTestMessageReceived: UID critical error. Expected {data.nextExpectingUID}, got {uid}");
                            data.UIDcriticalErrors++;
                            data.packetsReceivedFailed++;
                        }

                        data.UIDdiscrepancies++;
                    }


                    // Resyncs to the received UID. The message itself still counts as OK, even
                    // after a gap or a critical error.
                    data.nextExpectingUID = uid + 1;
                    data.packetsReceivedOK++;
                }
            }
        }

        /// <summary>
        /// For each payload size (10, 20, 40, 80, 160), goes through every burst rate and resets
        /// the counters. It then sends each device a start request with a shared start time and
        /// waits for the test duration plus settling time. Finally it logs results per device and,
        /// when there are several devices, a total.
        /// </summary>
        private static void StartRemoteMessageSpamTest(GameEnvironmentDevice[] devices, Action<string> logWriter)
        {
            logWriter("Starting remote message spam test with devices " + String.Join(',', devices.Select(p => p.deviceID)));
            uint burstCount = (uint)2;
            TimeSpan testDuration = TimeSpan.FromSeconds(2);
            
            for (int messageSize = 10; messageSize <= 200; messageSize += messageSize)
            {
                logWriter($"Starting test for packet size {messageSize} with test duration {testDuration}");
                // 80 × 16 = 1280, so the rates are 10, 20, 40, and so on up to 1280 Hz: eight
                // steps for each size.
                for (int burstIntensityHz = 10; burstIntensityHz <= 80 * 16; burstIntensityHz += burstIntensityHz)
                {
                    // Cleared before the new start requests are sent, because TryAdd would
                    // otherwise keep the previous step's entry and counts.
                    messageSpamReceivedData.Clear();

                    // For example, 10 Hz gives a 100 ms interval and 1280 Hz gives about 0.78 ms.
                    TimeSpan burstInterval = TimeSpan.FromMilliseconds(1000f / burstIntensityHz);

                    // A common start time 0.5 s ahead lets all devices begin together. Each device
                    // is sent the delay remaining at its own send time.
                    DateTime targetStartTime = DateTime.UtcNow.AddSeconds(0.5);
                    foreach (GameEnvironmentDevice device in devices)
                    {
                        INTERNAL_StartMessageSpamOnDevice(device, logWriter, burstInterval, burstCount, (byte)messageSize, testDuration, targetStartTime);
                    }

                    while (DateTime.UtcNow < targetStartTime)
                    {
                        Thread.Sleep(100);
                    }


                    // This thread only sleeps. Counting happens as messages arrive through
                    // SignalStressTestMessageReceived.
                    Stopwatch sw = Stopwatch.StartNew();
                    while (sw.Elapsed < testDuration)
                    {
                        Thread.Sleep(100);
                    }
                    sw.Stop();

                    Thread.Sleep(500); //give some time for all the packets to arrive

                    logWriter($"{burstIntensityHz}Hz:");
                    foreach (GameEnvironmentDevice device in devices)
                    {
                        // Rates divide by the configured duration, not a measured one. For
                        // example, 400 OK 40-byte packets over 2 s give 200 packets/s and 64
                        // kbit/s.
                        logWriter($"\t DEV: {device.deviceID}. Packets OK/Failed={messageSpamReceivedData[device.deviceID].packetsReceivedOK}/{messageSpamReceivedData[device.deviceID].packetsReceivedFailed}, Packets/s={messageSpamReceivedData[device.deviceID].packetsReceivedOK / testDuration.TotalSeconds}, KBits/s={(messageSize * messageSpamReceivedData[device.deviceID].packetsReceivedOK * 8) / testDuration.TotalSeconds / 1000.0}, UID skipped={messageSpamReceivedData[device.deviceID].UIDskips}, UID discrepancies={messageSpamReceivedData[device.deviceID].UIDdiscrepancies}, UID critical errors={messageSpamReceivedData[device.deviceID].UIDcriticalErrors}");
                    }

                    if (devices.Length > 1)
                    {
                        logWriter($"\t TOTAL: Packets OK/Failed={(devices.Sum(p => messageSpamReceivedData[p.deviceID].packetsReceivedOK))}/{(devices.Sum(p => messageSpamReceivedData[p.deviceID].packetsReceivedFailed))}, Packets/s={devices.Sum(p => messageSpamReceivedData[p.deviceID].packetsReceivedOK) / testDuration.TotalSeconds}, KBits/s={(messageSize * devices.Sum(p => messageSpamReceivedData[p.deviceID].packetsReceivedOK) * 8) / testDuration.TotalSeconds / 1000.0}");
                    }
                }
            }
        }

        


        /// <summary>
        /// Registers the device's counters, then sends an 18-byte start request. Byte 0 is the type
        /// and byte 1 the packet size; uints follow at offsets 2, 6, 10 and 14 holding the burst
        /// interval in µs, the duration in µs, the burst count and the start delay in µs. A failed
        /// start is only logged, and the entry stays, so the device still appears in the report.
        /// </summary>
        private static void INTERNAL_StartMessageSpamOnDevice(GameEnvironmentDevice device, Action<string> logWriter, TimeSpan burstInterval, uint burstCount, byte packetSize, TimeSpan testDuration, DateTime targetStartTime)
        {
            messageSpamReceivedData.TryAdd(device.deviceID, new ReceivedMessageSpamDeviceData() 
            { 
                packetsReceivedOK = 0, 
                packetsReceivedFailed = 0,
                nextExpectingUID = 0, 
                UIDskips = 0,
                UIDdiscrepancies = 0,
                lastReceivedTime = DateTime.UtcNow,
                expectedDataLength = packetSize,
                logFileWriterAction = logWriter 
            });

            // Computed just before sending, so each device gets the time remaining until the
            // shared start.
            var diff = (targetStartTime - DateTime.UtcNow);
            
            var bufferData = new byte[18];
            bufferData[0] = (byte)DCHStressTestRequestTypeInner.DCH_STRESSTEEST_MESSAGE_TYPE_MESSAGE_SPAM_START;
            bufferData[1] = packetSize;
            // For example, 10 Hz is written as 100000 µs and 2 s as 2000000 µs. BitConverter uses
            // the machine's byte order.
            BitConverter.TryWriteBytes(bufferData.AsSpan(2), (uint)burstInterval.TotalMicroseconds);
            BitConverter.TryWriteBytes(bufferData.AsSpan(6), (uint)testDuration.TotalMicroseconds);
            BitConverter.TryWriteBytes(bufferData.AsSpan(10), (uint)burstCount);
            BitConverter.TryWriteBytes(bufferData.AsSpan(14), (uint)diff.TotalMicroseconds);
            bool success = device.SendMessageAndAwaitResponse(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST, bufferData), out DeviceResponseCode responseCode, out bool responseExists, out DeviceMessageGroup.Message response, TimeSpan.FromMilliseconds(500));
            if (!(success && responseCode == DeviceResponseCode.OK))
            {
                logWriter($"Error sending message: code={responseCode} responseExists={responseExists} timeoutDidntHappen={success}");
            }
            
        }
    }
}
