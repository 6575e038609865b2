/*
 * Runs the host side of a magnetic receiver device. It pushes receiver settings and requests, each
 * tagged with a one-byte type, to the device, and turns the device's messages into published
 * subscribable values. Settings are packed into a fixed 19-byte payload and resent whenever the
 * local settings change or a new device session starts. Calibration notices set flags on the local
 * calibration status, while periodic stats, raw scope bytes and per-coil spectra each fill their
 * own subscribable. Each magnetic reading is scaled, range-checked, published raw and handed to
 * the tracking coordinator with the first enabled emitter, then corrected into a calibrated 3x3
 * field set.
 */
using SolvaBex.GameEnvironment.Tracking;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;
using CalnoNor.Utilities;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static SolvaBex.DeviceCommunication.RoleHandlers.Magnetic.MagneticReceiverRoleHandler;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Magnetic
{
    [DeviceRole(DeviceHandler.MagneticReceiver)]
    public class MagneticReceiverRoleHandler : BASE_DeviceRoleHandler
    {
        /// <summary>
        /// The byte values are written as the first byte of every outgoing request and read back as
        /// the first byte of incoming requests. Renumbering a member therefore changes what is sent
        /// and matched, and the gaps in the numbering are part of that mapping.
        /// </summary>
        public enum MagneticSystemRequestType : byte
        {
            MAGNETIC_MESSAGE_TYPE_GET_NOISE_MEASUREMENTS = 3,
            MAGNETIC_MESSAGE_TYPE_START_PRECAL_CALIBRATION = 6,
            MAGNETIC_MESSAGE_TYPE_START_LEOPHASE_RX_CALIBRATION = 7,
            MAGNETIC_MESSAGE_TYPE_PRECAL_FINISHED = 8,
            MAGNETIC_MESSAGE_TYPE_LEOPHASE_RX_FINISHED = 9,
            MAGNETIC_MESSAGE_TYPE_TAKE_NO_DETECTION_SAMPLE = 10,
            MAGNETIC_MESSAGE_TYPE_CHANGE_RX_SETTINGS = 11,
            MAGNETIC_MESSAGE_TYPE_TAKE_FFT_SAMPLE = 12,
            MAGNETIC_MESSAGE_TYPE_START_LEOPHASE_TX_CALIBRATION = 13,
            MAGNETIC_MESSAGE_TYPE_LEOPHASE_TX_FINISHED = 14,
        }

        /// <summary>
        /// Nine values forming a 3x3 set, with index = row * 3 + column, filled from each reading
        /// after scaling by 1000. Writers lock on this object while filling it.
        /// </summary>
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.MagneticFields, false)]
        private Subscribable<float[]> magneticFields = new(new float[3 * 3]);

        /// <summary>
        /// Same 3x3 layout as the raw fields, holding the result of the current, temperature,
        /// sensitivity and crosstalk correction done in HandleMagneticData.
        /// </summary>
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.MagneticFields, false)]
        private Subscribable<float[]> magneticFieldsCalibrated = new(new float[3 * 3]);

        private Subscribable<MagneticReceiptionDebugDetails> magneticDebugDetails = new(new MagneticReceiptionDebugDetails());

        [SubscribableDetails(false, SubscribableItemType.RemoteSetting)]
        public Subscribable<Pose> IMUtoCoilPose = new(new Pose());

        [SubscribableDetails(false, SubscribableItemType.RemoteSetting)]
        private Subscribable<bool[]> coilSign = new(new bool[3]);

        [SubscribableDetails(false, SubscribableItemType.RemoteSetting)]
        public Subscribable<RXMagneticCalibrationData> RXmagCalibration = new(new RXMagneticCalibrationData());

        /// <summary>
        /// Exposes only the valid prefix of the reusable buffer below, so subscribers see memory
        /// that the next scope message overwrites in place.
        /// </summary>
        [SubscribableDetails(false, SubscribableItemType.Hidden)]
        private Subscribable<Memory<byte>> osciloscopeModeData = new(Memory<byte>.Empty);

        /// <summary>
        /// Reusable buffer for scope messages. It grows to the largest message seen and is never
        /// shrunk.
        /// </summary>
        private byte[] osciloscopeModeDataInternalArray = [];

        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Chart, true)]
        private Subscribable<ScopeDFTModeResults> osciloscopeModeDFTResults = new(new ScopeDFTModeResults());

        /// <summary>
        /// Per-coil spectrum points: X is the bin frequency from GetFrequencyFromRemoteBinNum and Y
        /// is the value read for that bin.
        /// </summary>
        public class ScopeDFTModeResults
        {
            public Vector2[] dataXcoil = [];
            public Vector2[] dataYcoil = [];
            public Vector2[] dataZcoil = [];

            public string format = "{\"width\":\"320px\", \"height\":\"200px\"}";
        }

        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object> takeNoPowerReading = new(new object());

        [SubscribableDetails(true, SubscribableItemType.LocalSetting)]
        public Subscribable<RXMagneticSettings> RXmagneticSettings = new Subscribable<RXMagneticSettings>(RXMagneticSettings.Default());

        public Subscribable<LocalCalibrationStatus> localCalibrationStatus = new(new LocalCalibrationStatus());

        [SubscribableDetails(false, SubscribableItemType.RemoteSetting)]
        public Subscribable<RXPhaseCalibration> RXphaseCalibration = new(new RXPhaseCalibration());

        [SubscribableDetails(false, SubscribableItemType.Internal)]
        public Subscribable<SphericalCoordinates> RAWMagneticPositionTX2RX = new(new SphericalCoordinates());

        [SubscribableDetails(false, SubscribableItemType.Internal)]
        public Subscribable<PeriodicMagneticDebugFeedback> periodicMagneticDebugFeedback = new(new PeriodicMagneticDebugFeedback());

        [SubscribableDetails(false, SubscribableItemType.Internal)]
        public Subscribable<MagneticInputResults> lastMagneticDebugResults = new();

        /// <summary>
        /// Both handlers react only to local changes. The no-power action sends its request on a
        /// thread-pool task, so the caller never waits through up to three 250 ms attempts, and the
        /// success result is discarded.
        /// </summary>
        public MagneticReceiverRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
            takeNoPowerReading.RegisterLocalOnChangeEvent((data) =>
            {
                Task.Run(() =>
                {
                    SendMagneticSystemRequestNOResponse(MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_TAKE_NO_DETECTION_SAMPLE, Span<byte>.Empty);
                });
            });

            RXmagneticSettings.RegisterLocalOnChangeEvent((data) =>
            {
                OnRXMagneticSettingsChanged(data);
            });
        }

        public Magnetic1979 algo = new();

        /// <summary>
        /// Sends the settings only while the device is connected. Changes made while disconnected
        /// are picked up by OnNewDeviceSessionStarted, which calls this again with the current
        /// value.
        /// </summary>
        public void OnRXMagneticSettingsChanged(Subscribable<RXMagneticSettings> data)
        {
            if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected)
                return;

            Task.Run(() =>
            {
                // Layout of the 19-byte payload: bytes 0-11 are three 4-byte slots for the
                // frequencies, 12 the flag bits, 13 the minimum identification SNR, 14 the chunk
                // count and 15-18 the recording margin. BitConverter writes in the host byte
                // order.
                Span<byte> settingsSpan = stackalloc byte[4 * 3 + 1 + 1 + 1 + 4];

                BitConverter.TryWriteBytes(settingsSpan.Slice(0, 4), data.Value!.freq0);
                BitConverter.TryWriteBytes(settingsSpan.Slice(4, 4), data.Value!.freq1);
                BitConverter.TryWriteBytes(settingsSpan.Slice(8, 4), data.Value!.freq2);

                // Each flag takes one bit, from sendRawData = 1 up to useLowPowerMode = 64. For
                // example, only sendRawData and applyAxisCorrection set gives 1 | 4 = 5. Bit 7 is
                // always clear.
                byte settingsBitfield = (byte)((data.Value.sendRawData ? 1 : 0) | (data.Value.sendScopeDFT ? 2 : 0) | (data.Value.applyAxisCorrection ? 4 : 0) | (data.Value.enforceLEOPhaseLimits ? 8 : 0) | (data.Value.sendDebugDataAndLogErrors ? 16 : 0) | (data.Value.sendRawDataOnError ? 32 : 0) | (data.Value.useLowPowerMode ? 64 : 0));
                settingsSpan[12] = settingsBitfield;
                settingsSpan[13] = data.Value.minIdentificationSNR;
                settingsSpan[14] = data.Value.recordingChunkCount;
                BitConverter.TryWriteBytes(settingsSpan.Slice(15, 4), data.Value.recordingMarginUS);

                // The request-type byte is prepended by SendMagneticSystemRequestNOResponse, so
                // the device receives 20 bytes. The success result is not checked here.
                SendMagneticSystemRequestNOResponse(MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_CHANGE_RX_SETTINGS, settingsSpan);
            });
        }

        /// <summary>
        /// Handles requests the device sends to the host, which here only report that a calibration
        /// stage finished; no response payload is ever attached. Any other type byte is logged as a
        /// warning and answered with ERROR.
        /// </summary>
        [DeviceRoleRequestHandler(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_SYSTEM_REQUEST)]
        public DeviceResponseCode HandleMagneticSystemRequest(DeviceMessageGroup.Message message, out bool includeResponseMessage, ref DeviceMessageGroup.Message responseMessage)
        {
            MagneticSystemRequestType requestType = (MagneticSystemRequestType)message.ReadByte();
            includeResponseMessage = false;
            
            switch(requestType)
            {
                case MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_PRECAL_FINISHED:
                    MasterLogger.Info(this, $"Device {device.deviceID} Precalibration finished");
                    localCalibrationStatus.Value!.PrecalibrationFinished = true;
                    localCalibrationStatus.SubmitChanges();
                    return DeviceResponseCode.OK;
                case MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_LEOPHASE_RX_FINISHED:
                    MasterLogger.Info(this, $"Device {device.deviceID} LEOPhase RX calibration finished");
                    localCalibrationStatus.Value!.LEOPhaseRXCalibrationFinished = true;
                    localCalibrationStatus.SubmitChanges();
                    return DeviceResponseCode.OK;
                case MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_LEOPHASE_TX_FINISHED:
                    MasterLogger.Info(this, $"Device {device.deviceID} LEOPhase TX calibration finished");
                    localCalibrationStatus.Value!.LEOPhaseTXCalibrationFinished = true;
                    // Only the TX completion carries a payload: two floats, X result first and
                    // then Y, read right after the type byte.
                    localCalibrationStatus.Value!.LEOPhaseTXCalibrationXResult = message.ReadFloat();
                    localCalibrationStatus.Value!.LEOPhaseTXCalibrationYResult = message.ReadFloat();
                    localCalibrationStatus.SubmitChanges();
                    return DeviceResponseCode.OK;
                default:
                    MasterLogger.Warn(this, $"Unknown magnetic system request type: {requestType}");
                    return DeviceResponseCode.ERROR;
            }
        }

        /// <summary>
        /// The required length of 6 bytes matches the layout read below: one byte, a 4-byte code,
        /// then one byte.
        /// </summary>
        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_PERIODIC_STATS, null, requiredDataLengths = new int[] { 6 })]
        public void HandleMagneticPeriodicStats(DeviceMessageGroup.Message message)
        {
            // Fields are read in wire order, which differs from their declaration order in
            // PeriodicMagneticDebugFeedback: error count, last error code, then good-reception
            // count.
            message.ResetReader();
            periodicMagneticDebugFeedback.Value!.errorsLastPeriod = message.ReadByte();
            periodicMagneticDebugFeedback.Value!.lastErrorCode = message.ReadUInt32();
            periodicMagneticDebugFeedback.Value!.goodRXLastPeriod = message.ReadByte();
            periodicMagneticDebugFeedback.SubmitChanges();
        }

        [DeviceRoleRequestHandler(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_RX_SCOPE_RESULTS)]
        public DeviceResponseCode HandleOsciloscopeData(DeviceMessageGroup.Message message, out bool includeResponseMessage, ref DeviceMessageGroup.Message responseMessage)
        {
            message.ResetReader();
            // The buffer is reallocated only when a message is larger than any before it. A
            // smaller message reuses the array, and the Memory slice below limits subscribers to
            // that message's own length.
            if(message.messageData.Length > osciloscopeModeDataInternalArray.Length)
            {
                osciloscopeModeDataInternalArray = new byte[message.messageData.Length];
            }
            message.messageData.CopyTo(osciloscopeModeDataInternalArray.AsSpan());
            osciloscopeModeData.Value = osciloscopeModeDataInternalArray.AsMemory(0, message.messageData.Length);
            osciloscopeModeData.SubmitChanges();

            includeResponseMessage = false;
            return DeviceResponseCode.OK;
        }

        /// <summary>
        /// Spreads bins evenly from 0 toward 48000 in binCount steps. With 512 bins, bin 10 maps to
        /// 48000 / 512 * 10 = 937.5. A binCount of zero never reaches this, because the calling
        /// loops do not run then.
        /// </summary>
        float GetFrequencyFromRemoteBinNum(int bin, int binCount)
        {
            return (96000 / 2) / (float)binCount * bin;
        }

        [DeviceRoleRequestHandler(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_RX_SCOPEDFT_RESULTS)]
        public DeviceResponseCode HandleOsciloscopeDFTData(DeviceMessageGroup.Message message, out bool includeResponseMessage, ref DeviceMessageGroup.Message responseMessage)
        {
            message.ResetReader();
            // Each bin carries one 4-byte float for each of three coils, so 1536 bytes give 128
            // bins. Leftover bytes that do not fill a whole triple are dropped by the integer
            // division.
            int binCount = message.messageData.Length / (4 * 3);
            // The arrays are replaced only when the bin count changes; otherwise subscribers see
            // the same arrays rewritten in place.
            if(osciloscopeModeDFTResults.Value!.dataXcoil.Length != binCount || osciloscopeModeDFTResults.Value!.dataYcoil.Length != binCount || osciloscopeModeDFTResults.Value!.dataZcoil.Length != binCount)
            {
                osciloscopeModeDFTResults.Value!.dataXcoil = new Vector2[binCount];
                osciloscopeModeDFTResults.Value!.dataYcoil = new Vector2[binCount];
                osciloscopeModeDFTResults.Value!.dataZcoil = new Vector2[binCount];
            }
            // The payload is coil-major: all X-coil bins first, then all Y, then all Z, so the
            // three loops must read in this order.
            for (int i = 0; i < binCount; i++)
            {
                osciloscopeModeDFTResults.Value.dataXcoil[i] = new(GetFrequencyFromRemoteBinNum(i, binCount), message.ReadFloat());
            }

            for (int i = 0; i < binCount; i++)
            {
                osciloscopeModeDFTResults.Value.dataYcoil[i] = new(GetFrequencyFromRemoteBinNum(i, binCount), message.ReadFloat());
            }

            for (int i = 0; i < binCount; i++)
            {
                osciloscopeModeDFTResults.Value.dataZcoil[i] = new(GetFrequencyFromRemoteBinNum(i, binCount), message.ReadFloat());
            }

            // After reading, the values of the lowest bins (ten, or the bin count if smaller) are
            // forced to zero. Those bins keep their frequencies but always show zero.
            for (int i = 0; i < Math.Min(10, binCount); i++)
            {
                osciloscopeModeDFTResults.Value.dataXcoil[i].Y = 0;
                osciloscopeModeDFTResults.Value.dataYcoil[i].Y = 0;
                osciloscopeModeDFTResults.Value.dataZcoil[i].Y = 0;
            }

            osciloscopeModeDFTResults.SubmitChanges();

            includeResponseMessage = false;
            return DeviceResponseCode.OK;
        }

        [DeviceRoleMessageHandler(DeviceMessageType.MAGNETIC_SYSTEM_DATA)]
        public void HandleMagneticData(DeviceMessageGroup.Message message)
        {
            message.ResetReader();
            // Flag bits: 0x01 decides whether the debug block follows the nine field values, 0x02
            // marks clipping and 0x04 marks likely hardware interference.
            byte flags = message.ReadByte();
            bool externalTimestamps = (flags & 0x01) > 0;
            bool clipping = (flags & 0x02) > 0;
            bool HWinterferenceLikely = (flags & 0x04) > 0;

            // Both timestamps arrive as 16-bit values and are expanded through the tracking role
            // handler. The recording end time is registered with the timing synchronizer for every
            // reading, interfered or not.
            DualTimestamp samplingTimestamp = device.tracking_RoleHandler!.GetAccurateDualTimestamp(new(message.ReadUInt16()));
            DualTimestamp recordingEndTimestamp = device.tracking_RoleHandler!.GetAccurateDualTimestamp(new(message.ReadUInt16()));

            StaticData.gameEnvironmentHandler!.deviceTimingSynchronizer.AddRXMagneticReception(device.deviceID, recordingEndTimestamp);

            bool noRXInterference = true;

            lock (magneticFields)
            {
                for (int i = 0; i < 3 * 3; i++)
                {
                    // Scaled by 1000. A value counts as interference when it is outside ±3000
                    // after scaling or is not a normal float, which includes exactly zero,
                    // subnormals, NaN and infinities. All nine values are still stored, so raw
                    // subscribers see the whole reading.
                    float readVal = message.ReadFloat() * 1000f;
                    if (!float.IsNormal(readVal) || readVal > 3000 || readVal < -3000)
                    {
                        noRXInterference = false;
                    }
                    magneticFields.Value![i] = readVal;
                }
            }
            magneticFields.SubmitChanges();

            // Stays all default when the debug block is absent. In that case the subscribable
            // debug details keep the values from the last reading that did carry a block.
            MagneticDebugDetailsStruct debugDetails = default;
            if (externalTimestamps)
            {
                magneticDebugDetails.Value!.gainUsedDB = debugDetails.gainUsedDB = message.ReadByte();
                magneticDebugDetails.Value!.decayR2 = debugDetails.decayR2 = message.ReadFloat();
                magneticDebugDetails.Value!.LEOphaseXerror = debugDetails.LEOphaseXerror = message.ReadFloat();
                magneticDebugDetails.Value!.LEOphaseYerror = debugDetails.LEOphaseYerror = message.ReadFloat();
                magneticDebugDetails.Value!.timeFromTXtoRecording = debugDetails.timeFromTXtoRecording = message.ReadInt64();

                // The debug block order is gain byte, decayR2, two phase errors, a 64-bit time,
                // nine raw phases and then three averaged phases. The phase arrays go only to the
                // subscribable, not to the struct passed to tracking.
                for (int i = 0; i < 3 * 3; i++)
                {
                    magneticDebugDetails.Value!.rawPhases[i] = message.ReadFloat();
                }
                for (int i = 0; i < 3; i++)
                {
                    magneticDebugDetails.Value!.averagedPhases[i] = message.ReadFloat();
                }
            }

            magneticDebugDetails.Value!.isClipping = clipping;
            magneticDebugDetails.Value!.HWinterferenceLikely = HWinterferenceLikely;
            // The static SNR sample is taken from the raw fields just written, so it also includes
            // readings later rejected as interfered.
            magneticDebugDetails.Value!.AddStaticSNRSample(magneticFields.Value!);
            magneticDebugDetails.SubmitChanges();

            MagneticTracking_MagneticData? magneticOutput = null;
            // An interfered reading is still published to the raw field and debug subscribers
            // above, but it never reaches tracking or calibration. Tracking may queue the reading,
            // so it gets its own copy of the fields, which the next reading overwrites.
            if (noRXInterference)
            {
                magneticOutput = new MagneticTracking_MagneticData(magneticFields.Value!.ToArray(), clipping, HWinterferenceLikely, samplingTimestamp, debugDetails);
            }
            else
            {
                MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK);
                return;
            }


            if (device.tracking_RoleHandler == null)
            {
                throw new Exception("Device has no tracking role handler");
            }

            // Only connected emitters with periodic magnetic settings enabled qualify. The first
            // of them is used both for tracking and for the current feedback below, so any further
            // emitters are ignored for this reading.
            var txDevices = StaticData.gameEnvironmentHandler!.GetDevicesByType(DeviceType.TX).Where(p => p.Status == GameEnvironmentDevice.DeviceStatus.Connected && ((EmmiterRoleHandler)p.hanlderByRole[DeviceHandler.Emitter]).magneticPeriodicSettings.Value.enabled).ToList();

            if (!txDevices.Any())
            {
                MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.MagReceiver_NoTXOnlineOnRXData);
                return;
            }

            // Tracking receives the copy of the scaled raw fields; the calibrated set is computed
            // only after this call returns.
            StaticData.gameEnvironmentHandler.trackingCoordinator!.HandleMagneticData(magneticOutput, (EmmiterRoleHandler)txDevices.First().hanlderByRole[DeviceHandler.Emitter]!, this);

            Matrix4x4 rawValues = new(
                magneticFields.Value![0], magneticFields.Value![1], magneticFields.Value![2], 0,
                magneticFields.Value![3], magneticFields.Value![4], magneticFields.Value![5], 0,
                magneticFields.Value![6], magneticFields.Value![7], magneticFields.Value![8], 0,
                0,                     0,                     0,             1);

            var txCurrents = ((EmmiterRoleHandler)txDevices.First().hanlderByRole[DeviceHandler.Emitter]).currentFeedback.Value!.averageCurrents;
            //We need to revert the multiplication by tx currents so we will match when on the remote device
            Matrix4x4 txCurrents_undo = new(
                 1f / txCurrents.X,       1f / txCurrents.Y,   1f / txCurrents.Z,     0,
                 1f / txCurrents.X,       1f / txCurrents.Y,   1f / txCurrents.Z,     0,
                 1f / txCurrents.X,       1f / txCurrents.Y,   1f / txCurrents.Z,     0,
                 0,                         0,                     0,             1);


            float tempMultiply = 1;

            // Without a battery role handler, the temperature falls back to the set point, which
            // makes the factor exactly 1.
            float temp = device.battery_RoleHandler?.battery.Value.temperature ?? RXmagCalibration.Value.tempSetPoint;

            // Linear correction around the set point: with temperature 35, set point 25 and
            // coefficient 0.01, the factor is 1 + 10 * 0.01 = 1.1.
            float tempFactor = tempMultiply + (temp - RXmagCalibration.Value!.tempSetPoint) * RXmagCalibration.Value!.tempCoeff;

            // Steps in order: scale all fields by the temperature factor, multiply element by
            // element with the sensitivity matrix, divide out the emitter currents per column,
            // then left-multiply by the crosstalk matrix with an ordinary matrix product, which
            // mixes rows. Only the upper-left 3x3 block is copied back below.
            var calibratedMagneticFields = RXmagCalibration.Value.RXcrosstalkMatrix * BRAREVELMath.PointwiseMatrixMultiply(txCurrents_undo, BRAREVELMath.PointwiseMatrixMultiply(rawValues * tempFactor, RXmagCalibration.Value.RXsensitivityMatrix_pointWise));
            // M11 to M33 are read row by row, matching the row * 3 + column index of the raw
            // layout.
            magneticFieldsCalibrated.Value![0] = calibratedMagneticFields.M11;
            magneticFieldsCalibrated.Value![1] = calibratedMagneticFields.M12;
            magneticFieldsCalibrated.Value![2] = calibratedMagneticFields.M13;
            magneticFieldsCalibrated.Value![3] = calibratedMagneticFields.M21;
            magneticFieldsCalibrated.Value![4] = calibratedMagneticFields.M22;
            magneticFieldsCalibrated.Value![5] = calibratedMagneticFields.M23;
            magneticFieldsCalibrated.Value![6] = calibratedMagneticFields.M31;
            magneticFieldsCalibrated.Value![7] = calibratedMagneticFields.M32;
            magneticFieldsCalibrated.Value![8] = calibratedMagneticFields.M33;
            magneticFieldsCalibrated.SubmitChanges();
        }

        /// <summary>
        /// Re-applies the current local settings to the device on a background task when a session
        /// starts.
        /// </summary>
        public override void OnNewDeviceSessionStarted()
        {
            Task.Run(() =>
            {
                OnRXMagneticSettingsChanged(RXmagneticSettings);
            });
        }

        /// <summary>
        /// Prepends the request-type byte to the payload and waits up to 250 ms per attempt, for
        /// three attempts. Returns true only when the exchange succeeded with code OK, regardless
        /// of whether a response message came back.
        /// </summary>
        public bool SendMagneticSystemRequestNOResponse(MagneticSystemRequestType requestType, Span<byte> data)
        {
            Span<byte> commandData = new byte[1 + data.Length];
            commandData[0] = (byte)requestType;
            data.CopyTo(commandData.Slice(1));

            return device.SendMessageAndAwaitResponse(new(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_SYSTEM_REQUEST, commandData), out var responseCode, out var responseWithAwait, out _, awaitTimeout: TimeSpan.FromMilliseconds(250), attemptCount: 3) && responseCode == DeviceResponseCode.OK;
        }

        /// <summary>
        /// Same framing and retries as the no-response variant, but it also requires that a
        /// response message was received, which is handed back through responseMessage.
        /// </summary>
        public bool SendMagneticSystemRequest(MagneticSystemRequestType requestType, Span<byte> data, out DeviceMessageGroup.Message responseMessage)
        {
            Span<byte> commandData = new byte[1 + data.Length];
            commandData[0] = (byte)requestType;
            data.CopyTo(commandData.Slice(1));

            return device.SendMessageAndAwaitResponse(new(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_SYSTEM_REQUEST, commandData), out var responseCode, out var responseWithAwait, out responseMessage, awaitTimeout: TimeSpan.FromMilliseconds(250), attemptCount: 3) && responseWithAwait && responseCode == DeviceResponseCode.OK;
        }

        public override void OnDeviceConnecting()
        {

        }
    }

    /// <summary>
    /// Filled by HandleMagneticPeriodicStats from each periodic stats message and published as one
    /// unit.
    /// </summary>
    public class PeriodicMagneticDebugFeedback
    {
        public byte goodRXLastPeriod;
        public byte errorsLastPeriod;
        public uint lastErrorCode;
    }
}
