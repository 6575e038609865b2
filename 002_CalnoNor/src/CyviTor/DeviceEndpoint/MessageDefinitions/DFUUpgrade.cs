using CalnoNor.MasterAdminClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace CyviTor.DeviceEndpoint.MessageDefinitions
{
    // Remember to update copy in Service!
    public enum DeviceMessageType : byte
    {
       //Old //Used by master for communicating with the connected device
        PING = 0,
        PONG,
        RESPONSE,

        //Debug / Monitor:
        LOG,
        MAGNETIC_SYSTEM_DATA,

        /// <summary>
        /// Implicit values 5, 6 and 7. Inserting a member above them shifts these and every later
        /// implicit value.
        /// </summary>
        DCH_MESSAGE_TYPE_OTA_START,
        DCH_MESSAGE_TYPE_OTA_DATA,
        DCH_MESSAGE_TYPE_OTA_END,

        DCH_MESSAGE_TYPE_TEST_1,
        DCH_MESSAGE_TYPE_TEST_2,

        DCH_MESSAGE_RX_RF_TELEMETRY,            //Asynchronous (packets from RX, forwarded to master and forwarded to service layers, which are interested about it)
        DCH_MESSAGE_HUB_RF_TELEMETRY,

        DCH_MESSAGE_TYPE_INPUT_CHANGE,          //Sent by device (async) to master to inform about its IMU state.
        DCH_MESSAGE_TYPE_RESTART_SYSTEM,
        DCH_MESSAGE_TYPE_MAGNETIC_SYSTEM_REQUEST,
        DCH_MESSAGE_TYPE_POWER_REQUEST_OFF,

        //Internal (not exposed over wifi)
        DCH_MESSAGE_TYPE_POWER_KEEP_ALIVE,
        DCH_MESSAGE_TYPE_SET_LOG_ENABLE,

        //Console
        DCH_MESSAGE_TYPE_BATTERY_STATUS = 20,            //Sent by device to master (on connect and at freq) with diff battery stuff

        /// <summary>
        /// 18 and 19 follow SET_LOG_ENABLE (17). BATTERY_STATUS above is 20, so the listing order
        /// here is not numeric.
        /// </summary>
        DCH_MESSAGE_TYPE_GET_SETTING = 18,            //Get setting
        DCH_MESSAGE_TYPE_SET_SETTING = 19,            //Set setting

        /// <summary>
        /// Explicit 21 continues after BATTERY_STATUS. The members below count up implicitly,
        /// reaching 46 at TOF_START_XTAL_CALIBRATION.
        /// </summary>
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_SETTINGS = 21,
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_STARTSTOP_PERIODIC,
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_DO_SINGLE,

        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_CURRENT_FEEDBACK,  //EmitterAmplitudeReadback
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_START_CURRENT_CALIBRATION,  //EmitterAmplitudeReadback
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_CURRENT_CALIBRATION_RESULTS,  //EmitterAmplitudeReadback

        DCH_MESSAGE_TYPE_LARGE_BUFFER,              //If a message is too big to send as a single packet, we can send it in multiple parts. Also used for upload firmware to device.

        DCH_MESSAGE_TYPE_MAGNETIC_RX_SCOPE_RESULTS,    //HighFreqSamplingBuffer

        DCH_MESSAGE_TYPE_IMU_UPDATE,
        DCH_MESSAGE_TYPE_HUB_SET_CHANNEL,
        DCH_MESSAGE_TYPE_HUB_RF_CHANNEL_STATUS_REPORT, //Info about what settings HUB has
        DCH_MESSAGE_TYPE_HUB_SET_DEVICEIDS,
        DCH_MESSAGE_TYPE_CONNECTOR_MESSAGE_TO_MASTER, //For example, they send information about hand position, so we can paint somewhat decent looking hand model
        DCH_MESSAGE_TYPE_CONNECTOR_MESSAGE_TO_DEVICE,
        DCH_MESSAGE_TYPE_CHARGING_HUB_CONNECTED_DEVICES,
        DCH_MESSAGE_TYPE_HI_I_AM_A_USB_HUB,

        DCH_MESSAGE_TYPE_VERSION_INFO,  //Request (empty payload) and response (payload=bits)
        DCH_MESSAGE_TYPE_ENABLE_RAW_IMU_DATA,
        DCH_MESSAGE_TYPE_RAW_IMU_DATA,
        DCH_MESSAGE_TYPE_MAIN_BUTTON_PRESSED,
        DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_SYNC,  //EmitterSync //Synchronizes SUB (TIME) emmitter to measure lag (so we could do lag compensation)

        DCH_MESSAGE_TYPE_TRACKING_QUALITY,      //Master->TX and RX->Master
        DCH_MESSAGE_TYPE_MAGNETIC_RX_SCOPEDFT_RESULTS,

        DCH_MESSAGE_TYPE_TOF_SETTINGS,          //Some sort of indication of locking / readiness (per TX / HUB), will send 255 + info about mode if we are RX.
        DCH_MESSAGE_TYPE_TOF_SAMPLE,            //Just a standard message with received HTOL pose
        DCH_MESSAGE_TYPE_TOF_START_XTAL_CALIBRATION,

        /// <summary>
        /// Jumps to 50, so no member has 47 to 49. The rest count up implicitly to 66 at
        /// MAGNETIC_PERIODIC_STATS.
        /// </summary>
        TRIGGER_WEAPON_SHOOT_SINGLE = 50,
        TRIGGER_WEAPON_SHOOT_START,
        TRIGGER_WEAPON_SHOOT_STOP,

        DCH_MESSAGE_TYPE_VIBRATE,
        DCH_MESSAGE_TYPE_REMOTE_SETTING_UPDATED, //(Optional) notification that a setting has been changed
        DCH_MESSAGE_TYPE_DEVICE_LIFETIME_INFO,  //Device sends this message to master after [10] seconds to get persistent counters, like hours
        DCH_MESSAGE_TYPE_CREATE_SETTINGS_BACKUP,  //Device creates backup of its current settings in an on-device only location. This is useful for recovering settings after an over the air firmware upgrade.
        DCH_MESSAGE_TYPE_RESTORE_SETTINGS_BACKUP,
        DCH_MESSAGE_TYPE_STRESSTEST_REQUEST,
        DCH_MESSAGE_TYPE_IDENTIFY,              //Makes lights flash for 2s (or on legacy devices, may not do anything).
        DCH_MESSAGE_TYPE_HUB_SEND_BROADCAST_DIRECT_TO_DCH,
        DCH_MESSAGE_TYPE_START_TEMPERATURE_CALIBRATION_DATA_GATHERING,
        DCH_MESSAGE_TYPE_STOP_TEMPERATURE_CALIBRATION_DATA_GATHERING,
        DCH_MESSAGE_TYPE_REQUEST_TEMPERATURE_CALIBRAITON_DATA,
        DCH_MESSAGE_TYPE_SCREEN_DISABLE,
        DCH_MESSAGE_TYPE_HUB_SET_RF_SETTINGS,
        DCH_MESSAGE_TYPE_MAGNETIC_PERIODIC_STATS,
    }

    /// <summary>
    /// Kinds of DCH_MESSAGE_TYPE_TEST_1 messages. The value is also the payload length the
    /// handler requires: the simple echo test carries one 4-byte counter.
    /// </summary>
    public enum TestingRequestTypes
    {
        REQ_SIMPLE_ECHO_TEST = 4,
    }

    // Remember to update copy in Service!
    public enum MagneticSystemRequestType : byte
    {
        /// <summary>
        /// Starts at 1, so 0 names no request. The later members are 2 to 5.
        /// </summary>
        MAGNETIC_MESSAGE_TYPE_GET_CALIBRATION_DATA = 1,
        MAGNETIC_MESSAGE_TYPE_SET_CALIBRATION_DATA,
        MAGNETIC_MESSAGE_TYPE_GET_NOISE_MEASUREMENTS,
        MAGNETIC_MESSAGE_TYPE_START_DEVICE_CALIBRATION,
        MAGNETIC_MESSAGE_TYPE_GET_DEVICE_CALIBRATION_STATUS,
    }

    // Remember to update copy in Service!
    public enum DeviceResponseCode : byte
    {
        /// <summary>
        /// OK is the only code the upgrade treats as success.
        /// </summary>
        OK = 0,
        ERROR,
        NOT_FOUND,
        TIMEOUT,
        RESERVED
    }
}
namespace CalnoNor.MasterAdminClient
{
    /// <summary>
    /// Takes an OTA .bin firmware and streams it to the connected device to perform a firmware upgrade.
    /// </summary>
    public class DFUUpgrade
    {
        // The parsed firmware is saved in memory before sending to the device.
        public byte[] OTAdata;

        // The device ID that receives the firmware upgrade:
        public uint deviceID;

        // Client to talk to DCH
        public IRemoteDeviceRequestSender adminEndpointClient;

        /// <summary>
        /// Progress carries a percentage in the int argument. The other steps always pass 0.
        /// </summary>
        public enum DFUUpgradeStep
        {
            StartOK,
            Progress,
            EndOK,
            EndERROR
        }

        /// <summary>
        /// May be null. Every call goes through ?.Invoke.
        /// </summary>
        readonly Action<DFUUpgradeStep, int> printCallback = null;

        /// <summary>
        /// The checks are case-sensitive and run in order. An http(s) name is always downloaded,
        /// even when it ends in .zip, and is unzipped only if its body starts with the ZIP local
        /// file header signature. Any other name ending in .zip is opened as an archive, and
        /// everything else is read as raw bytes.
        /// </summary>
        public DFUUpgrade(uint deviceID, string filename, IRemoteDeviceRequestSender adminEndpointClient, Action<DFUUpgradeStep, int> printCallback = null)
        {
            this.deviceID = deviceID;

            if (filename.StartsWith("http://") || filename.StartsWith("https://"))
            {
                // If the firmware file is a URL, we need to download it first.
                using (HttpClient client = new HttpClient())
                {
                    Console.WriteLine("Downloading firmware from URL: " + filename);
                    // Blocks until the whole body has arrived. An HTTP error status throws from
                    // GetByteArrayAsync.
                    byte[] data = client.GetByteArrayAsync(filename).GetAwaiter().GetResult();

                    Console.WriteLine("Downloaded firmware data from URL, length: " + data.Length + " bytes");
                    // Check if HTTP body is a zip file, unzip it if necessary:
                    if (data.Length > 4 && data[0] == 0x50 && data[1] == 0x4B && data[2] == 0x03 && data[3] == 0x04)
                    {
                        using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                        {
                            // Find Entry that ENDS with .bin or .raw
                            var entry = zip.Entries.SingleOrDefault(p => p.FullName.EndsWith(".bin") || p.FullName.EndsWith(".raw"));
                            if (entry != null)
                            {
                                using (Stream s = entry.Open())
                                {
                                    // entry.Length is the uncompressed size. ReadExactly throws if
                                    // the stream ends before filling the array.
                                    OTAdata = new byte[entry.Length];
                                    s.ReadExactly(OTAdata);
                                    Console.WriteLine("Unzipped firmware from .zip file (http(s))");
                                }
                            }
                            else
                            {
                                throw new Exception("No .bin or .raw file found in the zip archive.");
                            }
                        }
                    }
                    else
                    {
                        OTAdata = data; // Assume it's a raw binary file
                    }
                }
            }
            else if (filename.EndsWith(".zip"))
            {
                // Decompress the ZIP file and check which file is in it (either .bin or .raw)
                using (var zip = System.IO.Compression.ZipFile.OpenRead(filename))
                {
                    // Find Entry that ENDS with .bin or .raw
                    var entry = zip.Entries.SingleOrDefault(p => p.FullName.EndsWith(".bin") || p.FullName.EndsWith(".raw"));
                    if (entry != null)
                    {
                        using (Stream s = entry.Open())
                        {
                            OTAdata = new byte[entry.Length];
                            s.ReadExactly(OTAdata);

                            Console.WriteLine("Unzipped firmware from .zip file");
                        }
                    }
                    else
                    {
                        throw new Exception("No .bin or .raw file found in the zip archive.");
                    }
                }
            }
            else
            {
                // Read the .bin file in plain
                OTAdata = System.IO.File.ReadAllBytes(filename);
            }

            this.adminEndpointClient = adminEndpointClient;
            this.printCallback = printCallback;
        }

        /// <summary>
        /// The caller's array is kept by reference, so changes to it before PerformUpgrade change
        /// what is sent.
        /// </summary>
        public DFUUpgrade(uint deviceID, byte[] OTAdata, IRemoteDeviceRequestSender adminEndpointClient, Action<DFUUpgradeStep, int> printCallback = null)
        {
            this.deviceID = deviceID;

            this.OTAdata = OTAdata;

            this.adminEndpointClient = adminEndpointClient;
            this.printCallback = printCallback;
        }

        //Returns false when errorred out
        public bool PerformUpgrade(bool rebootAfterDFU, bool skipFWInfoChecks)
        {
            // The sequence is OTA_START with the image length, then OTA_DATA chunks, then OTA_END
            // with the hash, then an optional restart. The first failing step reports EndERROR and
            // returns false.
            var result = adminEndpointClient.SendRemoteDeviceRequest(deviceID,
                new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_OTA_START,
                BitConverter.GetBytes((uint)OTAdata.Length)),
                out var deviceResponseCode, out var responseMessage, 3000);

            if (result != SharedAdminClasses.AdminEndpointDeviceRequestResponseCode.DeviceResponseOK || deviceResponseCode != CyviTor.DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
            {
                Console.WriteLine("Failed to start OTA. Error code: " + result + " Device error code: " + deviceResponseCode);
                printCallback?.Invoke(DFUUpgradeStep.EndERROR, 0);
                return false;
            }
            printCallback?.Invoke(DFUUpgradeStep.StartOK, 0);

            // OTA start confirmed. Lets send the OTA file
            int DataSent = 0;
            int totalDataLength = OTAdata.Length;
            // Packet layout, always 230 bytes: bytes 0-224 carry the payload, byte 225 its real
            // length and bytes 226-229 the chunk number. The constants must keep 230 =
            // DATA_LEN_MAX + 5.
            int DATA_LEN_MAX = 225;
            const int clientMaxBufLength_SlipMesssage_Escaped = 230; //Payload + length byte + packet number

            int OTA_NUM = 0;
            int lastPrinted = 0;   //last printed number

            // An empty image skips the loop, so no data packets are sent and no division by zero
            // occurs. OTA_END then carries the hash of empty input.
            while (DataSent < totalDataLength)
            {
                // A 500-byte image goes as chunks of 225, 225 and 50, numbered 0, 1 and 2.
                int dataToSend = Math.Min(DATA_LEN_MAX, totalDataLength - DataSent);
                // A fresh array per chunk keeps the padding after a short last chunk zero instead
                // of leftover bytes.
                Span<byte> buffer = new byte[clientMaxBufLength_SlipMesssage_Escaped];
                OTAdata.AsSpan().Slice(DataSent, dataToSend).CopyTo(buffer);

                // Fits in a byte because a chunk is at most 225 bytes.
                buffer[DATA_LEN_MAX] = (byte)dataToSend;

                // The slice is exactly 4 bytes, which is what the write needs.
                BitConverter.TryWriteBytes(buffer.Slice((int)DATA_LEN_MAX + 1), (uint)OTA_NUM);

                var result_r = adminEndpointClient.SendRemoteDeviceRequest(deviceID,
                    new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_OTA_DATA,
                    buffer),
                    out var deviceResponseCode_r, out var responseMessage_r, 3000);

                if (result_r != SharedAdminClasses.AdminEndpointDeviceRequestResponseCode.DeviceResponseOK || deviceResponseCode_r != CyviTor.DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    Console.WriteLine("Failed to send OTA data. Error code: " + result_r + " Device error code: " + deviceResponseCode_r);
                    printCallback?.Invoke(DFUUpgradeStep.EndERROR, 0);
                    return false;
                }
                DataSent += dataToSend;
                OTA_NUM++;

                // Integer percentage. For 500 bytes it reports 45, 90 and then 100, and only
                // changed values are passed on. This is valid while DataSent * 100 fits in an int,
                // i.e. images up to 21,474,836 bytes.
                int prog = DataSent * 100 / totalDataLength;
                if (prog != lastPrinted)
                {
                    printCallback?.Invoke(DFUUpgradeStep.Progress, prog);
                    lastPrinted = prog;
                }
            }

            Console.WriteLine("OTA file sent. Sending end OTA message...");

            //Compute sha256 of the OTA data:
            using var crypt = System.Security.Cryptography.SHA256.Create();
            // Covers only the image bytes, without padding, length bytes or chunk numbers.
            var hash = crypt.ComputeHash(OTAdata.ToArray());

            // 33 bytes: the 32-byte SHA-256 followed by a flag byte, where 1 means skip the
            // firmware info checks.
            byte[] data = new byte[hash.Length + 1];
            hash.CopyTo(data, 0);
            data[hash.Length] = (byte)(skipFWInfoChecks ? 1 : 0);

            var result2 = adminEndpointClient.SendRemoteDeviceRequest(deviceID,
                new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_OTA_END,
                data),
                out var deviceResponseCode2, out var responseMessage2, 1000);

            if (result2 != SharedAdminClasses.AdminEndpointDeviceRequestResponseCode.DeviceResponseOK || deviceResponseCode2 != CyviTor.DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
            {
                Console.WriteLine("Failed to end OTA. Error code: " + result2 + " Device error code: " + deviceResponseCode2);
                printCallback?.Invoke(DFUUpgradeStep.EndERROR, 0);
                return false;
            }

            if (rebootAfterDFU)
            {
                Console.WriteLine("Rebooting device...");

                //Request reboot of HW:
                var result3 = adminEndpointClient.SendRemoteDeviceRequest(deviceID,
                    new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_RESTART_SYSTEM, null),
                    out var deviceResponseCode3, out var responseMessage3, 1000);

                if (result3 != SharedAdminClasses.AdminEndpointDeviceRequestResponseCode.DeviceResponseOK || deviceResponseCode3 != CyviTor.DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    Console.WriteLine("Failed to reboot device. Error code: " + result3 + " Device error code: " + deviceResponseCode3);
                    printCallback?.Invoke(DFUUpgradeStep.EndERROR, 0);
                    return false;
                }
            }
            // Reached only after OTA_END, and the restart when requested, have both succeeded.
            printCallback?.Invoke(DFUUpgradeStep.EndOK, 0);
            return true;
        }

        /// <summary>
        /// Upgrades devices one at a time and always reboots each one. A failure or exception on
        /// one device is logged and the loop moves on. Nothing is returned, so per-device results
        /// appear only on the console.
        /// </summary>
        public static void DoMultiDFUUpgrade(string filePath, bool skipFWInfoChecks, List<uint> deviceIDs, IRemoteDeviceRequestSender remoteDeviceRequestSender)
        {
            for (int deviceIdIndex = 0; deviceIdIndex < deviceIDs.Count; deviceIdIndex++)
            {
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    var deviceID_inner = deviceIDs[deviceIdIndex];

                    Console.WriteLine($"Upgrading device {deviceID_inner} ({deviceIdIndex + 1}/{deviceIDs.Count})");
                    // The constructor loads the file per device, so a URL is downloaded and an
                    // archive reopened once for each ID.
                    var dfu = new DFUUpgrade(deviceID_inner, filePath, remoteDeviceRequestSender);
                    bool success = dfu.PerformUpgrade(true, skipFWInfoChecks);

                    if (!success)
                    {
                        Console.WriteLine($"Failed to upgrade device {deviceID_inner}");
                        continue;
                    }
                    sw.Stop();

                    Console.WriteLine($"Device {deviceID_inner} upgraded successfully in {sw.ElapsedMilliseconds / 1000.0:f1}s");
                }
                catch (Exception ex)
                {
                    // Load errors also land here, such as a missing file, a download failure or an
                    // ambiguous zip.
                    Console.WriteLine($"Failed to upgrade device {deviceIDs[deviceIdIndex]}: {ex.Message}");
                }
            }
        }
    }
}
