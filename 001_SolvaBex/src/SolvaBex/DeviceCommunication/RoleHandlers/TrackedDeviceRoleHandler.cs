/*
 * Turns IMU update packets from a tracked device into pose outputs, and keeps a mapping from
 * device time to PC time for them. HandleIMUData validates each packet and maps its device
 * timestamp to PC time through GetAccurateDualTimestamp. It then differences the cumulative
 * orientation, velocity and displacement values against the previous accepted packet and splits
 * the result into evenly spaced samples for the tracking algorithm. Finally it publishes the pose,
 * adapter-offset pose and HMD-relative pose subscribables. The previous* fields carry state from
 * one packet to the next, so packets must be handled in arrival order. AddTimingSample refines the
 * clock anchor that GetAccurateDualTimestamp reads, and GetAdapterCalibration caches adapter
 * calibration by ID.
 */
using System.Numerics;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.GameEnvironment.Helpers;
using SolvaBex.GameEnvironment.Tracking;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using Quaternion = System.Numerics.Quaternion;


namespace SolvaBex.DeviceCommunication.RoleHandlers
{
    [DeviceRole(DeviceHandler.TrackedDevice)]
    public class TrackedDeviceRoleHandler : BASE_DeviceRoleHandler
    {

        /// <summary>
        /// pose is the main output, poseWithAdapterOffset adds the adapter's reference-to-output
        /// offset, and poseVsHMD is relative to the head-assigned device. In the fusion and raw
        /// gyro display modes all three receive the same value.
        /// </summary>
        public Subscribable<TrackingOutput> pose = new Subscribable<TrackingOutput>(new TrackingOutput());
        public Subscribable<TrackingOutput> poseWithAdapterOffset = new Subscribable<TrackingOutput>(new TrackingOutput());
        public Subscribable<TrackingOutput> poseVsHMD = new Subscribable<TrackingOutput>(new TrackingOutput());
        public DeviceTrackingAlgorithm trackingSystem;

        [SubscribableDetails(true, SubscribableItemType.Internal, SubscribableUIControl.NotDefined, false)]
        public Subscribable<bool> rawTrackingDataEnabled = new Subscribable<bool>(false);

        /// <summary>
        /// Only HandleRawTrackingData writes this; it fills the existing object in place and then
        /// submits it.
        /// </summary>
        Subscribable<RAWIMUTrackingData> rawIMUTrackingData = new Subscribable<RAWIMUTrackingData>(new RAWIMUTrackingData());
        /// <summary>
        /// Holds the raw gyro orientation combined with IMUtoOutputPose, submitted after every
        /// packet that passes the previous-packet check.
        /// </summary>
        Subscribable<Quaternion> RAWGyroRotation = new Subscribable<Quaternion>(Quaternion.Identity);

        [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<Pose> IMUtoOutputPose = new Subscribable<Pose>( new Pose());
        [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<AccelCalibrationData> AccelCalibration = new Subscribable<AccelCalibrationData>(new AccelCalibrationData());
        [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<GyroCalibrationData> GyroCalibration = new Subscribable<GyroCalibrationData>(new GyroCalibrationData());

        public Subscribable<TrackingDebuggingOutputs> debuggingOutputs = new Subscribable<TrackingDebuggingOutputs>(new TrackingDebuggingOutputs());

        [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<TrackingAlgorithmSettings> trackingSettings = new Subscribable<TrackingAlgorithmSettings>(new TrackingAlgorithmSettings());
        
        [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<IMURuntimeCalibrationData> dynamicCalibration = new Subscribable<IMURuntimeCalibrationData>(new IMURuntimeCalibrationData());
        
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.NotDefined, false)]
        public Subscribable<IMUDataAsReceived> receivedIMUData = new Subscribable<IMUDataAsReceived>(new IMUDataAsReceived());

        public Subscribable<PositionFilterFeedback> filterFeedback = new Subscribable<PositionFilterFeedback>(new PositionFilterFeedback());

        /// <summary>
        /// Bounds in seconds for the per-sample interval, 3.5 ms to 25 ms. A packet whose device
        /// time gap divided by its counter step falls outside this range is dropped before any
        /// history is updated.
        /// </summary>
        public const float MAX_IMU_DT = 0.025f;
        public const float MIN_IMU_DT = 0.0035f;
        /// <summary>
        /// If the previous accepted packet is older than this in PC time, the new packet is not
        /// differenced against it and only becomes the reference for the next one.
        /// </summary>
        readonly TimeSpan MAX_LOCAL_TIME_DELTA_FOR_VALID_IMU_DATA = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Per-sample decay factor of the device's cumulative dV and dS values. It is used both to
        /// remove the decayed previous total and to spread the remainder over the samples.
        /// </summary>
        readonly float ALPHA_VALUE_USED_TO_WINDDOWN_DELTAS = 0.99f;

        /// <summary>
        /// Per-packet history, written only at the end of HandleIMUData, so packets rejected by the
        /// validity or dt checks leave it pointing at the last accepted packet.
        /// </summary>
        byte previousUpdateCounter = 0;
        ushort previousIMUTimestamp = 0;
        DualTimestamp previousTimestamp = default;
        /// <summary>
        /// Counts processed packets to throttle debug estimate updates; it starts at zero, so the
        /// first packet triggers an update.
        /// </summary>
        uint localIMUPacketCounter = 0;
        Quaternion previousDelta_q = Quaternion.Identity;
        Quaternion previousReferenceOrientation = Quaternion.Identity;
        Vector3 previousD_v = Vector3.Zero;
        Vector3 previousD_s = Vector3.Zero;
        /// <summary>
        /// Last finite pose, used as the reset target. It is set to null after one reset, so a
        /// second consecutive invalid pose resets to identity instead.
        /// </summary>
        Pose lastNonNANPose = new Pose(Vector3.Zero, Quaternion.Identity);
        ExtraRXCalibration cachedAdapterCalibration = new ExtraRXCalibration();
        string cachedAdapaterCalibrationID = "none";

        /// <summary>
        /// Anchor pairing a device time with a smoothed PC time; AddTimingSample refines it and
        /// GetAccurateDualTimestamp projects new device times from it.
        /// </summary>
        DualTimestamp lastDualTimestampForTimeSync = new DualTimestamp(0, 0);

        public TrackedDeviceRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
            // Defaults are set before the tracking algorithm receives the settings.
            trackingSettings.Value.SetDefaults(device);
            trackingSystem = new DeviceTrackingAlgorithm(device, trackingSettings.Value);
            // On each local change of the flag, turning it off resets the raw gyro. The enable or
            // disable request is then sent on a background task, so the change callback does not
            // wait for the device's response.
            rawTrackingDataEnabled.RegisterLocalOnChangeEvent(newSubscriptionValue =>
            {
                if(newSubscriptionValue.Value == false)
                    trackingSystem.ResetRAWGyro();
                Task.Run(() =>
                {
                    try
                    {
                        // The payload is a single byte, 1 to enable and 0 to disable; the request
                        // waits 250 ms, with a count of 3 passed as the last argument.
                        bool success = device.SendMessageAndAwaitResponse(new Message(DeviceMessageType.DCH_MESSAGE_TYPE_ENABLE_RAW_IMU_DATA, new byte[] { (byte)(newSubscriptionValue.Value ? 1 : 0) }), out var responseCode, out var wasRetried, out var response, TimeSpan.FromMilliseconds(250), 3);
                        if (!success || responseCode != DeviceResponseCode.OK)
                        {
                            throw new Exception("Error enabling raw tracking data. Success: " + success + " Code: " + responseCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        MasterLogger.Warn("Error enabling raw tracking data: " + ex.Message);
                        // The exception is logged and then rethrown into the task, not to the code
                        // that raised the change event.
                        throw;
                    }
                });
            });
        }

        /// <summary>
        /// The 72-byte payload holds 18 four-byte fields read in order: accel xyz, gyro xyz, the
        /// integrated gyro quaternion, timestamp in microseconds, temperature, clock scale, sample
        /// count and the calibrated fusion quaternion. All fields are written into the existing
        /// object and published once at the end.
        /// </summary>
        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_RAW_IMU_DATA, requiredDataLengths = new int[] { 72 })]
        public void HandleRawTrackingData(Message message)
        {
            rawIMUTrackingData.Value.accel.X = message.ReadFloat();
            rawIMUTrackingData.Value.accel.Y = message.ReadFloat();
            rawIMUTrackingData.Value.accel.Z = message.ReadFloat();
            rawIMUTrackingData.Value.gyro.X = message.ReadFloat();
            rawIMUTrackingData.Value.gyro.Y = message.ReadFloat();
            rawIMUTrackingData.Value.gyro.Z = message.ReadFloat();
            rawIMUTrackingData.Value.integratedGyro.X = message.ReadFloat();
            rawIMUTrackingData.Value.integratedGyro.Y = message.ReadFloat();
            rawIMUTrackingData.Value.integratedGyro.Z = message.ReadFloat();
            rawIMUTrackingData.Value.integratedGyro.W = message.ReadFloat();
            rawIMUTrackingData.Value.timestampUS = message.ReadUInt32();
            rawIMUTrackingData.Value.temperature = message.ReadFloat();
            rawIMUTrackingData.Value.clockScale = message.ReadFloat();
            rawIMUTrackingData.Value.sampleCount = message.ReadUInt32();
            rawIMUTrackingData.Value.calibratedFusion.X = message.ReadFloat();
            rawIMUTrackingData.Value.calibratedFusion.Y = message.ReadFloat();
            rawIMUTrackingData.Value.calibratedFusion.Z = message.ReadFloat();
            rawIMUTrackingData.Value.calibratedFusion.W = message.ReadFloat();
            rawIMUTrackingData.SubmitChanges();
        }

        /// <summary>
        /// The 42-byte packet carries a flags byte, a delta quaternion, a reference orientation,
        /// cumulative dV and dS vectors, a wrapping 8-bit update counter and a 16-bit device
        /// timestamp.
        /// </summary>
        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, requiredDataLengths = new int[] { 42 })]
        public void HandleIMUData(Message message)
        {
            bool accelFS = false, gyroFS = false, HWinterference = false;
            // Flag bits: 1 is accelerometer full scale, 2 is gyro full scale and 4 is hardware
            // interference. Each one is logged and also copied into the received-data record.
            byte imuFlags = message.ReadByte();
            accelFS = (imuFlags & 1) > 0;
            gyroFS = (imuFlags & 2) > 0;
            HWinterference = (imuFlags & 4) > 0;
            if(accelFS)
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.FullScaleAccel);
            if(gyroFS)
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.FullScaleGyro);
            if(HWinterference)
                MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackedDevHandler_IMU_HWInterferenceReported);
            Quaternion deltaQ = message.ReadCompressedQuaternion(18);
            Quaternion referenceOrientation = message.ReadCompressedQuaternion(18);
            Vector3 dV = new Vector3(message.ReadFloat(), message.ReadFloat(), message.ReadFloat());
            Vector3 dS = new Vector3(message.ReadFloat(), message.ReadFloat(), message.ReadFloat());
            byte updateCounter = message.ReadByte();
            ushort timestamp = message.ReadUInt16();
            DualTimestamp messageTimestamp = new DualTimestamp(timestamp);

            // Each decoded value is checked for NaN, infinity and magnitude: 1.1 for the
            // quaternion, 250 for dV and 2.5 for dS. A failing packet returns before any history
            // changes, so the next packet is differenced against the last accepted one.
            if (deltaQ.IsNaN() || deltaQ.IsInfinity() || deltaQ.Length() > 1.1f)
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.InvalidIMUDeltaQ);
                return;
            }
            if (dV.IsNaN() || dV.IsInfinity() || dV.Length() > 250)
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.InvalidIMUDeltaV);
                return;
            }
            if (dS.IsNaN() || dS.IsInfinity() || dS.Length() > 2.5f)
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.InvalidIMUDeltaS);
                return;
            }
            // The 16-bit device timestamp is projected from the time-sync anchor to obtain a PC
            // time. A gap above 0.1 s from the previous packet is only logged and does not stop
            // processing.
            DualTimestamp currentTimestamp = GetAccurateDualTimestamp(messageTimestamp);
            if (DualTimestamp.SystemFromTo(previousTimestamp, currentTimestamp).TotalSeconds > 0.1f)
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.IMUDataTimestampTooFar);
            }

            // Differencing needs three things: a previous packet less than 500 ms old in PC time,
            // a changed update counter, and device times that can be compared. Otherwise this
            // packet only becomes the reference for the next one.
            if (DualTimestamp.SystemFromToNow(previousTimestamp) < MAX_LOCAL_TIME_DELTA_FOR_VALID_IMU_DATA 
                && updateCounter != previousUpdateCounter 
                && DualTimestamp.IsDeviceTimeComparisonSafe(previousTimestamp, currentTimestamp))
            {
                // The device quaternion is cumulative, so the rotation since the previous packet
                // is the inverse of the previous value times the current one.
                Quaternion orientationUpdateToApply = Quaternion.Inverse(previousDelta_q) * deltaQ;
                // Byte subtraction wraps, so counters 250 then 3 give 9 samples. The inequality
                // check above guarantees at least 1, so the divisions below never divide by zero.
                byte packetCounterDelta = (byte)(updateCounter - previousUpdateCounter);
                // Device time between packets is split evenly across the samples; for example, 20
                // ms over 2 samples gives a dt of 10 ms, inside the 3.5 to 25 ms range.
                TimeSpan dt = DualTimestamp.DeviceFromTo(previousTimestamp, currentTimestamp) / packetCounterDelta;

                // Sanity test on dT
                if (dt.TotalSeconds < MIN_IMU_DT || dt.TotalSeconds > MAX_IMU_DT)
                {
                    MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.IMUDataTimestampDeltaInvalid);
                    return;
                }

                // The device's dV and dS decay by alpha each sample. Subtracting the previous
                // value scaled by alpha to the power n leaves only what was added over these n
                // samples; with n = 2 the factor is 0.9801.
                float alpha = (float)Math.Pow(ALPHA_VALUE_USED_TO_WINDDOWN_DELTAS, packetCounterDelta);
                Vector3 deltaV = dV - previousD_v * alpha;
                Vector3 deltaS = dS - previousD_s * alpha;
                // The per-packet differences are published here, before they are split into
                // samples.
                receivedIMUData.Value.deltaQ = orientationUpdateToApply;
                receivedIMUData.Value.dV = deltaV;
                receivedIMUData.Value.dS = deltaS;
                receivedIMUData.Value.packetCounterDelta = packetCounterDelta;
                receivedIMUData.Value.timestamp = currentTimestamp.deviceTimestamp64usUnits;
                receivedIMUData.Value.deviceDT = DualTimestamp.DeviceFromTo(previousTimestamp, currentTimestamp).TotalSeconds;
                receivedIMUData.Value.accelFS = accelFS;
                receivedIMUData.Value.gyroFS = gyroFS;
                receivedIMUData.Value.referenceOrientation = referenceOrientation;
                receivedIMUData.Value.HWinterference = HWinterference;
                receivedIMUData.SubmitChanges();
                // This is the sum of alpha to the power k for k from 0 to n-1, the decayed weight
                // of n equal increments. n = 1 gives 1 and n = 2 gives 1.99, so dividing by it
                // yields the per-sample increment.
                float intervalMultiplier = (1 - (float)Math.Pow(ALPHA_VALUE_USED_TO_WINDDOWN_DELTAS, packetCounterDelta)) / (1 - ALPHA_VALUE_USED_TO_WINDDOWN_DELTAS);
                deltaV = deltaV / intervalMultiplier;
                deltaS = deltaS / intervalMultiplier;
                orientationUpdateToApply = Quaternion.Slerp(Quaternion.Identity, orientationUpdateToApply, 1f/packetCounterDelta); // Distribute it over the course of the dt
                for (int i = 0; i < packetCounterDelta; i++)
                {
                    // The reference orientation is interpolated from the previous packet's value
                    // to this one's, reaching it exactly at the last sample, where i+1 equals n.
                    Quaternion rotationAtApplicationToPrevFrame = Quaternion.Slerp(previousReferenceOrientation, referenceOrientation, (float)(i+1) / (float)packetCounterDelta);
                    // Each sample rotates the per-sample deltaV and deltaS by its own rotation only.
                    Vector3 sampleDeltaV = Vector3.Transform(deltaV, rotationAtApplicationToPrevFrame);
                    Vector3 sampleDeltaS = Vector3.Transform(deltaS, rotationAtApplicationToPrevFrame);

                    // Average acceleration for the sample is its velocity change divided by the
                    // per-sample dt.
                    Vector3 averageAccel = sampleDeltaV / (float)dt.TotalSeconds;

                    // Sample timestamps are spaced dt apart after the previous packet, so the last
                    // one lands at the previous time plus n times dt.
                    MagneticTracking_IMUData simulatedIMUPacket = new MagneticTracking_IMUData(sampleDeltaV, sampleDeltaS, orientationUpdateToApply, rotationAtApplicationToPrevFrame, averageAccel, previousTimestamp.AddTimeSpan(dt * (i+1)), dt, accelFS, gyroFS);
                    
                    debuggingOutputs.Value.AddIMUSample(simulatedIMUPacket.averageAccel, simulatedIMUPacket.timestamp);
                    // An acceleration magnitude above 0.5 counts as motion and resets the static
                    // measurements in the debugging outputs.
                    if (simulatedIMUPacket.averageAccel.Length() > 0.5f)
                        debuggingOutputs.Value.ResetStaticMeasurements();

                    trackingSystem.HandleIMUData(simulatedIMUPacket);
                }

                // Applies IMUtoOutputPose as a local pose to the raw gyro orientation. This runs
                // for every differenced packet, and the result is submitted to RAWGyroRotation at
                // the end of this branch.
                var rawGyroRotation = new Pose(Vector3.Zero, trackingSystem.GetRAWGyroOrientation()).AddLocalPose(IMUtoOutputPose.Value);

                // Display modes take priority in this order: fusion reference orientation, then
                // raw gyro rotation, both at zero position and velocity. Normal output runs only
                // when neither is set and pose updates are not banned.
                if (trackingSettings.Value.showFusionRotation)
                {
                    pose.SubmitChanges(new TrackingOutput(new Pose(Vector3.Zero, referenceOrientation), Vector3.Zero, Vector3.Zero, currentTimestamp.systemTimestampUS));
                    poseWithAdapterOffset.SubmitChanges(pose.Value);
                    poseVsHMD.SubmitChanges(pose.Value);
                }
                else if (trackingSettings.Value.showRAWGyroRotation)
                {
                    pose.SubmitChanges(new TrackingOutput(new Pose(Vector3.Zero, rawGyroRotation.rotation), Vector3.Zero, Vector3.Zero, currentTimestamp.systemTimestampUS));
                    poseWithAdapterOffset.SubmitChanges(pose.Value);
                    poseVsHMD.SubmitChanges(pose.Value);
                }
                else if (!trackingSystem.IsPoseUpdateBanned())
                {
                    // Pose outputs are computed while the coordinator's recentering prevention
                    // lock is held; the using block releases it.
                    using (StaticData.gameEnvironmentHandler.trackingCoordinator.GetTrackingRecenteringPreventionLock())
                    {
                        StaticData.gameEnvironmentHandler.trackingCoordinator.AssertCurrentThreadHasTrackerRecenteringPreventionLock();
                        // The output time is the current PC time plus the configured prediction
                        // offset in milliseconds.
                        DualTimestamp nowPlusOutputOffset = trackingSystem.GetTimestampReferencedToPCTimeWithOffset(TimeSpan.FromMilliseconds(trackingSettings.Value.outputPredictionTimeMS));
                        // Freak out and discard prediction if over 20ms since last message received. 
                        // Prevents messed up tracking being reported over multiple seconds if a glitched device can't be resynced by time sync.
                        if(Math.Abs(DualTimestamp.DeviceFromToOrMax(trackingSystem.GetLastIMUTimestamp(), nowPlusOutputOffset).TotalMilliseconds) > 20)
                        {
                            MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackedDevHandler_IMU_PacketTooOldFromPCTime);
                            MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.PositionOutputInterpolationLargerThanNormal);
                        }
                        else
                        {
                            // The unadapted output uses IMUtoOutputPose unchanged. It feeds pose
                            // and the HMD-relative pose, and also poseWithAdapterOffset when the
                            // adapter has no offsets.
                            TrackingOutput outputPose_unadapted = trackingSystem.GetTrackingOutputWithTricksAndFiltering_WARNING(IMUtoOutputPose.Value, nowPlusOutputOffset, trackingSettings.Value.outputCorrectionInterpolation, true);
                            ExtraRXCalibration adapter = GetAdapterCalibration(out _);
                            // Make adapter offsets "Physical" pose, instead of virtual overwrite pose like it is stored to match pose estimate
                            if (adapter.referenceToOutputPose.position != Vector3.Zero || adapter.referenceToOutputPose.rotation != Quaternion.Identity || adapter.extraHMDlatencyCompensation != 0)
                            {
                                // With a non-zero adapter offset or extra HMD latency
                                // compensation, the inverse adapter reference-to-output pose is
                                // appended to IMUtoOutputPose and the output is recomputed, with
                                // false as the final argument instead of true.
                                poseWithAdapterOffset.SubmitChanges(trackingSystem.GetTrackingOutputWithTricksAndFiltering_WARNING(IMUtoOutputPose.Value.AddLocalPose(Pose.Inverse(GetAdapterCalibration(out _).referenceToOutputPose)), nowPlusOutputOffset, trackingSettings.Value.outputCorrectionInterpolation, false));
                            }
                            else
                            {
                                poseWithAdapterOffset.SubmitChanges(outputPose_unadapted);
                            }
                            // poseVsHMD is updated only when a head device is found and resolved
                            // by ID; otherwise it keeps its previous value.
                            if (StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.Head, out uint hmdID))
                            {
                                if (StaticData.gameEnvironmentHandler.TryGetDeviceByID(hmdID, out GameEnvironmentDevice hmdDevice))
                                {
                                    
                                    DualTimestamp hmdStatsTimestamp = hmdDevice.tracking_RoleHandler.trackingSystem.GetLastIMUTimestamp();
                                    // The prediction time is converted into the HMD's device time.
                                    // On failure a warning is logged, and the HMD pose is still
                                    // queried with hmdStatsTimestamp, which started as the HMD's
                                    // last IMU timestamp.
                                    if(!StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.TryConvertLocalTimestampToAnotherDeviceWithDeviceTypes(device.deviceID, nowPlusOutputOffset, device.deviceType, hmdID, ref hmdStatsTimestamp, hmdDevice.deviceType))
                                    {
                                        MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackedDevHandler_IMU_NoTimeSyncWithHMD);
                                    }

                                    TrackingOutput hmdPose = hmdDevice.tracking_RoleHandler.trackingSystem.GetTrackingOutput(hmdDevice.tracking_RoleHandler.IMUtoOutputPose.Value, hmdStatsTimestamp, false);

                                    TrackingOutput vsHMDPose = new TrackingOutput();
                                    // Position and velocity are plain world-frame differences,
                                    // while rotation is expressed in the HMD's frame; angular
                                    // velocity is not computed and is set to zero.
                                    vsHMDPose.position = outputPose_unadapted.position - hmdPose.position;
                                    vsHMDPose.rotation = Quaternion.Inverse(hmdPose.rotation) * outputPose_unadapted.rotation;
                                    vsHMDPose.velocity = outputPose_unadapted.velocity - hmdPose.velocity;
                                    vsHMDPose.angularVelocity = Vector3.Zero;
                                    vsHMDPose.systemTimestampUS = outputPose_unadapted.systemTimestampUS;
                                    poseVsHMD.SubmitChanges(vsHMDPose);
                                }
                            }
                            // Depending on the setting, pose carries either the HMD-relative value
                            // or the unadapted output.
                            if(trackingSettings.Value.showHMDDeltaPoseInDevicePose)
                                pose.SubmitChanges(poseVsHMD.Value);
                            else
                                pose.SubmitChanges(outputPose_unadapted);

                            // This refresh runs under the lock right after the pose update; it
                            // runs again below for every packet that reaches that point.
                            if (device.hanlderByRole.TryGetValue(DeviceHandler.DepthCamera, out BASE_DeviceRoleHandler feetHandlerInLock))
                            {
                                (feetHandlerInLock as DepthCameraRoleHandler).RefreshFeetTrackerPosition();
                            }

                            debuggingOutputs.Value.AddPoseSample(outputPose_unadapted.position, outputPose_unadapted.rotation);
                        }
                    }
                }
                RAWGyroRotation.SubmitChanges(rawGyroRotation.rotation);
            }
            else
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.IMUPacketNoPrevious);
            }

            if (device.hanlderByRole.TryGetValue(DeviceHandler.DepthCamera, out BASE_DeviceRoleHandler feetHandlerBase))
            {
                (feetHandlerBase as DepthCameraRoleHandler).RefreshFeetTrackerPosition();
            }

            // The timing sample uses the raw message timestamp, not the synced one, and pairs it
            // with the previous packet's synced timestamp for the gap check.
            AddTimingSample(previousTimestamp, messageTimestamp);

            // History is updated after all processing so that the next packet is differenced
            // against this one.
            previousDelta_q = deltaQ;
            previousReferenceOrientation = referenceOrientation;
            previousD_v = dV;
            previousD_s = dS;
            previousUpdateCounter = updateCounter;
            previousIMUTimestamp = timestamp;
            previousTimestamp = currentTimestamp;

            // Estimates are refreshed every 10th packet. Quality is sent to the device when
            // UpdateEstimates sets its out flag, or on every 250th packet, which is always also a
            // multiple of 10.
            if(localIMUPacketCounter % 10 == 0)
            {
                debuggingOutputs.Value.UpdateEstimates(out bool len, StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID));
                if (len || localIMUPacketCounter % 250 == 0)
                {
                    UpdateRemoteTrackingQuality();
                }
                debuggingOutputs.SubmitChanges();
            }
            localIMUPacketCounter++;

            // Something went really wrong, kill everything
            if(pose.Value.position.IsNaN() || pose.Value.position.IsInfinity() || pose.Value.position.IsAbsoluteLargerThan(1e6f) || pose.Value.velocity.IsAbsoluteLargerThan(1e6f))
            {
                MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.InvalidPosePosition);
                // A bad pose resets tracking to the last good pose once. lastNonNANPose is then
                // null, so if the next pose is also bad, the reset uses identity.
                if (lastNonNANPose == null)
                {
                    trackingSystem.Reset(Pose.Identity);
                }
                else
                {
                    trackingSystem.Reset(lastNonNANPose);
                    lastNonNANPose = null;
                }
            }
            else
            {
                // A good pose recreates the holder if a reset consumed it, then copies position
                // and rotation into it.
                if(lastNonNANPose == null)
                {
                    lastNonNANPose = new Pose(Vector3.Zero, Quaternion.Identity);
                }
                lastNonNANPose.position = pose.Value.position;
                lastNonNANPose.rotation = pose.Value.rotation;
            }
        }

        /// <summary>
        /// Moves the sync anchor slowly toward PC arrival times. A sample more than 23 ms of PC
        /// time after the previous packet is skipped with a warning and leaves the anchor
        /// unchanged.
        /// </summary>
        private void AddTimingSample(DualTimestamp previousTimestamp, DualTimestamp newSample)
        {
            TimeSpan diff = DualTimestamp.SystemFromTo(previousTimestamp, newSample);
            if (diff.TotalMilliseconds > 23) // No packet since max IMU DT. First packet may take longer
            {
                MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackedDevHandler_IMU_NoRecentPacketForPCTimeSync);
                return;
            }
            newSample = newSample.AddTimeSpan(TimeSpan.FromMilliseconds(0));
            diff = DualTimestamp.DeviceFromToOrMax(lastDualTimestampForTimeSync, newSample);
            // When the anchor is within 1 s of device time, its PC time advances by the device
            // time elapsed and then moves 0.5% toward the sample's PC time. For example, a sample
            // arriving 1000 µs later than predicted shifts the anchor by 5 µs. Otherwise the
            // anchor jumps to the sample.
            if (diff.TotalSeconds < 1)
            {
                TimeSpan deviceTimeDifference = DualTimestamp.DeviceFromTo(lastDualTimestampForTimeSync, newSample);
                double timestampIfNoAdditionalData = lastDualTimestampForTimeSync.systemTimestampUS + deviceTimeDifference.TotalMicroseconds;
                double systemTimeErrorInMicroseconds = (newSample.systemTimestampUS - timestampIfNoAdditionalData);
                double errorMultiplier = 0.005f;
                lastDualTimestampForTimeSync.deviceTimestamp64usUnits = newSample.deviceTimestamp64usUnits;
                lastDualTimestampForTimeSync.systemTimestampUS = (long)timestampIfNoAdditionalData + (long)Math.Round(systemTimeErrorInMicroseconds * errorMultiplier);
            }
            else
            {
                lastDualTimestampForTimeSync = newSample;
            }
            
        }

        /// <summary>
        /// Projects a device timestamp to PC time by adding the device time elapsed since the sync
        /// anchor to the anchor's PC time. This happens only when the two are comparable and less
        /// than 1 s apart; a timestamp earlier than the anchor also passes. Otherwise the input is
        /// returned unchanged.
        /// </summary>
        public DualTimestamp GetAccurateDualTimestamp(DualTimestamp innacurateTs)
        {
            if (DualTimestamp.IsDeviceTimeComparisonSafe(lastDualTimestampForTimeSync, innacurateTs) && DualTimestamp.DeviceFromTo(lastDualTimestampForTimeSync, innacurateTs).TotalSeconds < 1)
            {
                TimeSpan deviceDiff = DualTimestamp.DeviceFromTo(lastDualTimestampForTimeSync, innacurateTs);
                return lastDualTimestampForTimeSync.AddTimeSpan(deviceDiff);
            }
            return innacurateTs;
        }

        private void UpdateRemoteTrackingQuality()
        {
            // Sends the summarized tracking quality to the device as a single byte.
            device.SendMessage(new Message(DeviceMessageType.DCH_MESSAGE_TYPE_TRACKING_QUALITY, [(byte)debuggingOutputs.Value.summarizedTrackingQuality]));
        }

        /// <summary>
        /// On a new device session, the raw data flag is resubmitted only when it is enabled. The
        /// debugging estimates are then reset, recomputed for the device's role and sent to the
        /// device.
        /// </summary>
        public override void OnNewDeviceSessionStarted()
        {
            if (rawTrackingDataEnabled.Value)
                rawTrackingDataEnabled.SubmitChanges();
            debuggingOutputs.Value.Reset();
            debuggingOutputs.Value.UpdateEstimates(out _, StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID));
            UpdateRemoteTrackingQuality();
        }

        public void ResetTracking()
        {
            // Resets the tracking algorithm to a default-constructed Pose.
            trackingSystem.Reset(new Pose());
        }

        public void ClearDynamicCalibration()
        {
            // Replaces the runtime calibration with a fresh object and publishes it.
            dynamicCalibration.Value = new IMURuntimeCalibrationData();
            dynamicCalibration.SubmitChanges();
        }

        /// <summary>
        /// A manual adapter ID of "none" defers to the profile's automatic ID. The lookup runs only
        /// when the resolved ID differs from the cached one or the cache is null. A failed lookup
        /// caches an empty calibration under that ID, so the warning does not repeat until the ID
        /// changes.
        /// </summary>
        public ExtraRXCalibration GetAdapterCalibration(out string adapterID)
        {
            string lookUpID;
            if(trackingSettings.Value.manualAdapterID == "none")
            {
                lookUpID = trackingSettings.Value.profileAutomaticAdapterID;
            }
            else
            {
                lookUpID = trackingSettings.Value.manualAdapterID;
            }
            if(cachedAdapaterCalibrationID != lookUpID || cachedAdapterCalibration == null)
            {
                if (AdaptersHandler.TryGetAdapterDataByID(lookUpID, out var foundCalibration))
                {
                    MasterLogger.Info("Updated and cached adapter calibration data for ID: " + lookUpID);
                    cachedAdapterCalibration = foundCalibration;
                    cachedAdapaterCalibrationID = lookUpID;
                }
                else
                {
                    MasterLogger.Warn("Could not find adapter calibration for ID: " + lookUpID);
                    cachedAdapterCalibration = new ExtraRXCalibration();
                    cachedAdapaterCalibrationID = lookUpID;
                }
            }
            adapterID = cachedAdapaterCalibrationID;
            return cachedAdapterCalibration;
        }

        public void InputDebuggingGainsUsed(float positionGain, float velocityGain, float rotationGain)
        {
            // Passes the Kalman gains straight through to the debugging outputs.
            debuggingOutputs.Value.SetKalmanGainsUsed(positionGain, velocityGain, rotationGain);
        }

        public void ClearAdapterCache()
        {
            // Resetting the cached ID makes the next GetAdapterCalibration repeat the lookup,
            // unless the resolved ID equals the new cached value.
            cachedAdapaterCalibrationID = "";
            cachedAdapterCalibration = new ExtraRXCalibration();
        }
    }
}
