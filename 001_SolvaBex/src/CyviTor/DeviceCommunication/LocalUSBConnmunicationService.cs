/*
 * Finds USB devices that match either of two vendor and product ID pairs and connects each one to
 * the device endpoint server as a channel for its messages. A background thread polls once a
 * second. It creates a FakeUSBEndpointSession for each device path it is not already serving,
 * drops sessions whose channel has stopped running, and keeps paths whose setup failed out for 60
 * seconds. Each session opens the device and starts its own receive thread, which reassembles
 * checksummed frames from endpoint 1 and passes each one to the server; outgoing messages get the
 * same checksum appended. Any read or write failure closes the device and unregisters the channel,
 * and the lookup thread can build a new session on a later pass.
 */
using System.Linq;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CalnoNor;
using LibUsbDotNet;
using LibUsbDotNet.Main;

using static CalnoNor.DeviceHandler;
using static LibUsbDotNet.UsbDevice;

namespace CyviTor.DeviceCommunication
{
    public class LocalUSBConnmunicationService
    {
        private static readonly Guid LEODongleGUID = Guid.Parse("698d610a-03ed-4dd0-a710-2c2a4d13d469");

        private Thread USBLookupThread;

        private static readonly UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(0x2FE3, 0x0100);
        private static readonly UsbDeviceFinder MyUsbFinderNew = new UsbDeviceFinder(0x2FE3, 0x6856);

        public void Initialize()
        {
            // Set before the lookup thread starts, so every device enumeration on that thread uses
            // this backend setting.
            UsbDevice.ForceLibUsbWinBack = true;
            USBLookupThread = new Thread(USBLookupThreadWorker);
            USBLookupThread.IsBackground = true;
            USBLookupThread.Start();
        }

        private void USBLookupThreadWorker()
        {
            // Both maps are keyed by device path and used only on this thread, so they need no
            // locking.
            Dictionary<string, FakeUSBEndpointSession> deviceIDToThreadsRunning = new Dictionary<string, FakeUSBEndpointSession>();
            Dictionary<string, DateTime> deviceIDBlockedFromUSingUntil = new Dictionary<string, DateTime>();

            while (true)
            {
                try
                {
                    UsbRegDeviceList allFoundDevices1 = LibUsbDotNet.UsbDevice.AllDevices.FindAll(MyUsbFinder);
                    UsbRegDeviceList allFoundDevices2 = LibUsbDotNet.UsbDevice.AllDevices.FindAll(MyUsbFinderNew);

                    // A path that is running or still banned is skipped, so each device has at
                    // most one session at a time.
                    foreach (var item in allFoundDevices1.Concat(allFoundDevices2))
                    {
                        var devicePath = item.DevicePath;
                        if (!deviceIDToThreadsRunning.ContainsKey(devicePath) && !deviceIDBlockedFromUSingUntil.ContainsKey(devicePath))
                        {
                            MasterLogger.Info($"Found new USB device {devicePath} ({item.FullName})", "USBLookupThreadWorker");
                            try
                            {
                                // If this throws, Initialize has already disposed the half-built
                                // channel, releasing its connection ID, before the exception
                                // arrives here.
                                FakeUSBEndpointSession fakeEndpointSession = StaticData.deviceEndpointServer.CreateNewFakeCommunicationChannel<FakeUSBEndpointSession>(item);
                                deviceIDToThreadsRunning.Add(devicePath, fakeEndpointSession);
                            }
                            catch (Exception e)
                            {
                                MasterLogger.Error($"Error creating USBWorker for device {devicePath}: {e.Message}. Device will be banned for 60 seconds", "USBLookupThreadWorker");
                                // The path is tried again once the entry expires.
                                deviceIDBlockedFromUSingUntil[devicePath] = DateTime.Now.AddSeconds(60);
                            }
                        }
                    }

                    foreach (var item in deviceIDToThreadsRunning)
                    {
                        // A session counts as exited once its channel stops running, for example
                        // after CloseDevice; if the device is still attached, a later pass creates
                        // a fresh session.
                        if (item.Value.HasExited())
                        {
                            MasterLogger.Info("USBWorker " + item.Key + " exited. Removing from list...", "USBLookupThreadWorker");
                            deviceIDToThreadsRunning.Remove(item.Key);
                        }
                    }

                    foreach (var item in deviceIDBlockedFromUSingUntil)
                    {
                        // Example: a failure at time t bans the path until t + 60 s; with
                        // one-second polling, the entry is removed and the path retried on a pass
                        // shortly after that.
                        if (item.Value < DateTime.Now)
                        {
                            MasterLogger.Info("Banned device " + item.Key + " timeout expired. Removing from banned list...", "USBLookupThreadWorker");
                            deviceIDBlockedFromUSingUntil.Remove(item.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Error in USB lookup thread: {ex.Message}", "USBLookupThreadWorker");
                }
                finally
                {
                    // Runs after every pass, including one that threw, so a persistent error is
                    // logged about once a second at most.
                    Thread.Sleep(1000);
                }
            }
        }

        private class FakeUSBEndpointSession : DeviceEndpointServer.BaseFakeDeviceCommunicationChannel
        {
            private string devicePath;
            private UsbDevice device;
            private Thread usbRXThread;
            private UsbEndpointReader reader;
            private UsbEndpointWriter writer;

            /// <summary>
            /// Holds the bytes of an unfinished frame between reads. After parsing, the leftover is
            /// always shorter than one full frame, at most 262 bytes since the length byte caps a
            /// frame at 263. A read adds at most 4096 bytes, so 8192 is never exceeded.
            /// </summary>
            private byte[] rechunkingBuffer = new byte[8192];
            /// <summary>
            /// Failed reads allowed before the receive loop stops; reset to 2, not back to 5, after
            /// each good read.
            /// </summary>
            private int remainingErrorAttemptsRX = 5;
            /// <summary>
            /// Short writes tolerated in a row before SendMessage closes the device; reset to 5
            /// after each full write.
            /// </summary>
            private int remainingErrorAttemptsTX = 5;
            /// <summary>
            /// Read and written under lock(this) in SendMessage and CloseDevice; once false, no
            /// more writes go out and the receive loop stops.
            /// </summary>
            private bool ioAllowed;
            private int usedRechunkingBufferLength = 0;

            public override void InitializeInternal(object arg)
            {
                devicePath = ((UsbRegistry)arg).DevicePath;
                // A failed open throws out of Initialize, which disposes the channel; the lookup
                // thread then bans the path.
                if (!((UsbRegistry)arg).Open(out device))
                    throw new Exception("Failed to open USB device");

                IUsbDevice? wholeUsbDevice = device as IUsbDevice;
                if (!ReferenceEquals(wholeUsbDevice, null))
                {
                    // Select config #1
                    wholeUsbDevice.SetConfiguration(1);

                    // Claim interface #0.
                    wholeUsbDevice.ClaimInterface(0);
                }

                // Endpoint 1 carries the framed protocol in both directions:
                // HandleDataChunkReceived parses it and SendMessage writes it.
                reader = device.OpenEndpointReader(ReadEndpointID.Ep01);
                writer = device.OpenEndpointWriter(WriteEndpointID.Ep01);
                // Must be true before the receive thread starts, since its loop exits at once
                // otherwise.
                ioAllowed = true;

                usbRXThread = new Thread(USBReceiveWorker);
                usbRXThread.IsBackground = true;
                usbRXThread.Start();
            }
            /// <summary>
            /// The checksum is the byte count plus the sum of all bytes plus 0xB831, wrapping at 16
            /// bits. Example: bytes 02 10 20 give 3 + 50 + 0xB831 = 0xB866.
            /// </summary>
            private ushort CalculateChecksumForSPIUSBMessage(Span<byte> data)
            {
                ushort checksum = 0xB831;
                ushort checksumPayload = 0;

                checksumPayload += (ushort)data.Length;
                for (int i = 0; i < data.Length; i++)
                    checksumPayload += (ushort)data[i];
                checksumPayload += checksum;

                return checksumPayload;
            }
            private void HandleDataChunkReceived(Span<byte> dataChunk)
            {
                dataChunk.CopyTo(rechunkingBuffer.AsSpan(usedRechunkingBufferLength));
                usedRechunkingBufferLength += dataChunk.Length;

                Span<byte> rechunkingBufferSpan = rechunkingBuffer.AsSpan(0, usedRechunkingBufferLength);

                while (rechunkingBufferSpan.Length> 0)
                {
                    // The first byte gives the payload length. The body is that length plus 6
                    // bytes, counting this length byte, and a 2-byte checksum follows it. Example:
                    // a first byte of 4 means a 10-byte body and a 12-byte frame, so 11 buffered
                    // bytes wait for the next read.
                    int payloadLength = rechunkingBufferSpan[0];
                    int fullMessageLength = payloadLength + 6;

                    if(fullMessageLength + 2 > rechunkingBufferSpan.Length)
                    {
                        //We don't have enough data to process a message
                        break;
                    }

                    //Calculate checksum and compare
                    var messageBody = rechunkingBufferSpan.Slice(0, fullMessageLength);

                    // The checksum is little-endian, low byte first, matching what SendMessage
                    // writes.
                    ushort messageChecksum = (ushort)(rechunkingBufferSpan[fullMessageLength] | (rechunkingBufferSpan[fullMessageLength + 1] << 8));
                    ushort calculatedChecksum = (ushort)CalculateChecksumForSPIUSBMessage(messageBody);

                    // A mismatch drops everything buffered, including later frames in this chunk,
                    // because frame boundaries can no longer be located.
                    if (messageChecksum != calculatedChecksum)
                    {
                        MasterLogger.Error($"USB message checksum error from USB device {devicePath}: Expected {calculatedChecksum}, got {messageChecksum}", "HandleDataChunkReceived");

                        //We can't trust the data now, so we need to discard it and start over
                        rechunkingBufferSpan = Span<byte>.Empty;
                        break;
                    }

                    try
                    {
                        // An exception while handling one frame is logged, and the loop goes on to
                        // the next frame.
                        OnDataReceived(messageBody);
                    }
                    catch (Exception e)
                    {
                        MasterLogger.Error($"Error in OnDataReceived from USB message from USB device {devicePath}: {e.ToString()}", "HandleDataChunkReceived");
                    }

                    // Moves past the frame just handled. Whatever is left after the loop, an
                    // unfinished frame or nothing, is moved to the start of the buffer, and
                    // Span.CopyTo copes with the overlapping ranges.
                    rechunkingBufferSpan = rechunkingBufferSpan.Slice(fullMessageLength + 2);
                }

                //Move the remaining data to the beginning of the rechunking buffer
                if (rechunkingBufferSpan.Length > 0)
                    rechunkingBufferSpan.CopyTo(rechunkingBuffer);

                //Update the used length
                usedRechunkingBufferLength = rechunkingBufferSpan.Length;
            }

            public void USBReceiveWorker()
            {
                try
                {
                    byte[] byteBuffer = new byte[4096];

                    ErrorCode readResult = ErrorCode.None;
                    // The loop ends on a stop, on a closed device, or when a read fails with the
                    // budget at zero. Example: starting from 5, five failed reads in a row end it;
                    // after any good read, two failures in a row do. A read with no error but no
                    // bytes also spends budget, yet never ends the loop by itself.
                    while ((readResult == ErrorCode.None || remainingErrorAttemptsRX > 0) && (running && ioAllowed))
                    {
                        if (device == null || !device.IsOpen || !ioAllowed)
                        {
                            MasterLogger.Error("USB device " + devicePath + " is not open or has been closed", "USBReceiveWorker");
                            break;
                        }

                        // If the device is open and ready
                        // Read from device.
                        readResult = reader.Read(byteBuffer, (int)TimeSpan.FromSeconds(3).TotalMilliseconds, out int usedBytes);
                        // Reads wait up to 3 seconds; only a read with no error and at least one
                        // byte counts as good.
                        if (readResult == ErrorCode.None && usedBytes > 0)
                        {
                            HandleDataChunkReceived(byteBuffer.AsSpan(0, usedBytes));
                            remainingErrorAttemptsRX = 2;
                        }
                        else
                        {
                            MasterLogger.Warn($"Error reading from USB device " + devicePath + ": Read operation failed with error: " + readResult.ToString(), "USBReceiveWorker");
                            remainingErrorAttemptsRX--;
                        }
                    }
                    MasterLogger.Info($"USBReceiveWorker exited", "USBReceiveWorker");
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Error reading from USB device " + devicePath + ": " + ex.Message, "USBReceiveWorker");
                }
                finally
                {
                    // However the loop ended, the device is closed and the channel unregistered,
                    // which the lookup thread then sees through HasExited.
                    CloseDevice();
                }
            }

            public override void SendMessage(Span<byte> messageData)
            {
                // A message plus its 2 checksum bytes must fit in 8192 bytes; a longer message
                // makes the copy throw, which closes the device in the catch below.
                byte[] messageBuffer = new byte[8192];
                try
                {
                    // A disposed channel drops messages silently.
                    if (!this.running)
                        return;

                    if (writer.Device == null || !writer.Device.IsOpen)
                        return;

                    messageData.CopyTo(messageBuffer.AsSpan(0, messageData.Length));

                    var currentChecksumPayload = CalculateChecksumForSPIUSBMessage(messageData);

                    messageBuffer[messageData.Length] = (byte)(currentChecksumPayload & 0xff);
                    messageBuffer[messageData.Length+1] = (byte)(currentChecksumPayload >> 8);

                    int wroteBytes = 0;
                    ErrorCode writeError;

                    // Shares the lock with CloseDevice, so a write never overlaps the closing of
                    // the device, and the ioAllowed check inside sees the current state.
                    lock (this)
                    {
                        if (!ioAllowed)
                        {
                            MasterLogger.Warn($"IO not allowed, not sending message", "SendMessage");
                            return;
                        }

                        writeError = writer.Write(messageBuffer, 0, messageData.Length + 2, (int)TimeSpan.FromSeconds(1).TotalMilliseconds, out wroteBytes);
                    }
                        

                    if (writeError != ErrorCode.None)
                    {
                        throw new Exception("Error writing to USB device " + devicePath + ": Write operation failed with error: " + writeError.ToString());
                    }

                    writer.Flush();

                    // Example: with the counter at 5, five short writes in a row only warn and the
                    // sixth closes the device; any full write resets the count.
                    if (wroteBytes != messageData.Length  + 2)
                    {
                        if (remainingErrorAttemptsTX > 0)
                        {
                            remainingErrorAttemptsTX--;
                            MasterLogger.Warn("Not all bytes written to USB device " + devicePath + ". " +
                                "Not throw exception because retry counter is >0", "SendMessage");
                        }
                        else
                        {
                            throw new Exception("Error writing to USB device " + devicePath + ": Not all bytes written");
                        }
                    }
                    else
                    {
                        remainingErrorAttemptsTX = 5;
                    }
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Error writing to USB device " + devicePath + ": " + ex.Message, "SendMessage");
                    // Any failure ends the channel, including a short write past the limit; a
                    // later lookup pass creates a fresh session if the device is still present.
                    CloseDevice();
                }
            }

            public override void Dispose()
            {
                CloseDevice();
                // After CloseDevice, this second base.Dispose does nothing, because running is
                // already false.
                base.Dispose();
            }
            private void CloseDevice()
            {
                lock (this)
                {
                    // Cleared first and inside the lock, so SendMessage and the receive loop stop
                    // using the device before it is closed.
                    ioAllowed = false;
                    try
                    {
                        if (device != null && device.IsOpen)
                        {
                            try
                            {
                                IUsbDevice wholeUsbDevice = device as IUsbDevice;
                                if (wholeUsbDevice != null)
                                    wholeUsbDevice.ReleaseInterface(0);
                            }
                            catch
                            {
                            }

                            // Still reached if releasing the interface failed, because those
                            // errors are swallowed above.
                            device.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        MasterLogger.Error($"An error has occurred on CloseDevice(): " + ex.Message, "CloseDevice");
                    }
                    finally
                    {
                        // Clears running and unregisters the channel from the endpoint server.
                        base.Dispose();
                        // Lets the receive loop's device check end it on its next pass.
                        device = null;
                    }
                }
            }
        }
    }
}
