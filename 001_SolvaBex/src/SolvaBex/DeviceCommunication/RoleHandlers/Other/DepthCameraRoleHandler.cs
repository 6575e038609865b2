/*
 * Bridges a depth-sensing device to the rest of the program. It decodes incoming range samples
 * into a shared capture object. It pushes local camera settings and a calibration command to the
 * device as request/response messages. It also turns feet rotation inputs into a published feet
 * pose. The first decoded sample marks lidar feet tracking as present, and
 * RefreshFeetTrackerPosition needs that flag before it publishes anything. Feet rotation goes from
 * HandleFeetTrackingQuaternionDeltaInput into an EKF rotation filter, and forward kinematics with
 * fixed offsets combines the filter output with the leg tracker pose from the device's tracking
 * role.
 */
using SolvaBex.GameEnvironment.Tracking;
using SolvaBex.GameEnvironment.Tracking.Filters;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;
using System.Numerics;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.DepthCamera)]
    public class DepthCameraRoleHandler : BASE_DeviceRoleHandler
    {
        /// <summary>
        /// Offsets in the leg tracker's local frame: 0.4 along X and -0.06 along Z reach the joint
        /// that the feet rotate about, and the next offset moves from that joint out to the
        /// reported feet point.
        /// </summary>
        private static readonly Pose trackerToFeetJointPose = new Pose(new Vector3(0.4f, 0, -0.06f), Quaternion.Identity);
        private static readonly Pose feetJoinToTrackerPose = new Pose(new Vector3(0.13f, 0, 0.05f), Quaternion.Identity);

        // Note, changing the value of the trackingToFeetInputPose's rotation pose's "Z" value rotates the feet tracking direction
        private static readonly Pose trackingToFeetInputPose = new Pose(Vector3.Zero, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0));

        /// <summary>
        /// Stored as a local setting, and each local change runs UpdateRemoteDepthCameraSettings.
        /// The defaults are disabled, not low resolution, and 5 for frequency, integration time and
        /// sharpener strength.
        /// </summary>
        [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined, false)]
        private Subscribable<DepthCameraMagneticSettings> depthCameraSettings = new Subscribable<DepthCameraMagneticSettings>(new(false, false, 5, 5, 5));

        /// <summary>
        /// Action-style value: its content is ignored, and any local change fires the calibration
        /// request registered in the constructor.
        /// </summary>
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object?> startXTALKCalibration = new Subscribable<object?>(new object());

        /// <summary>
        /// A single capture object that each sample changes in place and then publishes with
        /// SubmitChanges.
        /// </summary>
        public Subscribable<DepthCameraRAWCapture> depthCameraSample = new(new DepthCameraRAWCapture());
        public Subscribable<bool> lidarFeetTrackingPresent = new(false);
        public Subscribable<TrackingOutput> feetPose = new(new());

        /// <summary>
        /// Feet rotation filter with a manual gain estimator; output corrections are blended in
        /// over 200 ms instead of applied at once.
        /// </summary>
        private EKFRotationFilter<ManualGainEstimator> feetRotationFilter = new(Quaternion.Identity, new(), new() { outputCorrectionInterpolation = true, outputCorrectionInterpolationTime = TimeSpan.FromMilliseconds(200) }, new(), 0);

        public DepthCameraRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
            depthCameraSettings.RegisterLocalOnChangeEvent(UpdateRemoteDepthCameraSettings);
            startXTALKCalibration.RegisterLocalOnChangeEvent((data) =>
            {
                // Runs on a background task because SendMessageAndAwaitResponse blocks while it
                // waits for the device's reply.
                Task.Run(() =>
                {
                    try
                    {
                        Message requestMsg = new(DeviceMessageType.DCH_MESSAGE_TYPE_TOF_START_XTAL_CALIBRATION);
                        // Failure covers both no response and a non-OK code; either way the result
                        // is only a log entry, and nothing is rethrown.
                        if (!device.SendMessageAndAwaitResponse(requestMsg, out DeviceResponseCode responseCode, out _, out _, TimeSpan.FromSeconds(1), 3) || responseCode != DeviceResponseCode.OK)
                        {
                            MasterLogger.Error($"Failed to start XTALK calibration for device {device.deviceID}! Response code: {responseCode}");
                            return;
                        }

                        MasterLogger.Info($"XTALK calibration for device {device.deviceID} started!");
                    }
                    catch (Exception e)
                    {
                        MasterLogger.Error($"Failed to start XTALK calibration for device {device.deviceID}! Exception: {e.Message}");
                    }
                });
            });
        }

        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_TOF_SAMPLE, requiredDataLengths = [98, 26])]
        public void HandleDepthCameraSample(Message message)
        {
            // The payload starts with a 16-bit timestamp, followed by the packed zone ranges.
            DualTimestamp timestamp = new(message.ReadUInt16());

            // 98 bytes is 2 timestamp bytes plus 64 zones at 12 bits each (96 bytes); 26 is 2 plus
            // 16 zones (24 bytes). Any size other than 98 is read as 4x4.
            DepthCameraRAWCapture.DepthCameraSampleResolution resolution = message.messageSize == 98 ? DepthCameraRAWCapture.DepthCameraSampleResolution._8x8 : DepthCameraRAWCapture.DepthCameraSampleResolution._4x4;

            int numZones = GetNumZonesFromDepthCameraEnum(resolution);

            // Each pass reads three bytes that hold two 12-bit ranges. Example: 0x12, 0x34, 0x56
            // gives 0x123 = 291 and 0x456 = 1110, stored as 29.1 cm and 111.0 cm. A raw value of 0
            // marks the zone invalid.
            for (int i = 0; i < numZones; i += 2)
            {
                byte p0 = message.ReadByte();
                byte p1 = message.ReadByte();
                byte p2 = message.ReadByte();

                float rangeP0 = ((p0 << 4) | (p1 >> 4));
                float rangeP1 = (((p1 & 0x0F) << 8) | (p2));

                depthCameraSample.Value.zones[i].valid = rangeP0 != 0x0;
                depthCameraSample.Value.zones[i].rangeCM = (rangeP0) / 10.0f;

                depthCameraSample.Value.zones[i + 1].valid = rangeP1 != 0x0;
                depthCameraSample.Value.zones[i + 1].rangeCM = (rangeP1) / 10.0f;
            }

            // In 4x4 mode only the first 16 zones are rewritten, so the resolution set here tells
            // readers how many entries belong to this sample.
            depthCameraSample.Value.timestamp = timestamp;
            depthCameraSample.Value.resolution = resolution;
            depthCameraSample.SubmitChanges();

            // Called on every sample, but the setter only does work on the first sample after the
            // flag was cleared.
            SetFeetTrackingIsPresent(true);
        }

        private int GetNumZonesFromDepthCameraEnum(DepthCameraRAWCapture.DepthCameraSampleResolution resolution)
        {
            // Only two values reach this switch from HandleDepthCameraSample, so the exception
            // branch is not hit from there.
            return resolution switch
            {
                DepthCameraRAWCapture.DepthCameraSampleResolution._8x8 => 64,
                DepthCameraRAWCapture.DepthCameraSampleResolution._4x4 => 16,
                _ => throw new NotImplementedException(),
            };
        }

        private void SetFeetTrackingIsPresent(bool newFeetTrackingPresentValue)
        {
            // Publishing and the assigned-devices refresh run only when the value actually
            // changes, not for every incoming sample.
            if (lidarFeetTrackingPresent.Value != newFeetTrackingPresentValue)
            {
                lidarFeetTrackingPresent.Value = newFeetTrackingPresentValue;
                lidarFeetTrackingPresent.SubmitChanges();
                StaticData.gameEnvironmentHandler.assignedDevices.DoAssignedDevicesChangedWork();
            }
        }

        public void HandleFeetTrackingQuaternionDeltaInput(Quaternion trackerToFeetDelta, DualTimestamp timestamp)
        {
            // Forcing the next gain to 1 makes the next correction take this reference rotation at
            // full weight rather than blending it with the current estimate.
            feetRotationFilter.gainEstimator.ForceNextGain(1);
            feetRotationFilter.InputReferenceRotation(trackerToFeetDelta, timestamp);
            RefreshFeetTrackerPosition();
        }

        public void RefreshFeetTrackerPosition()
        {
            // Nothing is published until the device is connected and at least one depth sample has
            // arrived in this session.
            if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected || !lidarFeetTrackingPresent.Value)
            {
                return;
            }

            var currentPose = device.tracking_RoleHandler.pose.Value;
            Pose legTrackerPose = new(currentPose.position, currentPose.rotation);
            // The filter's state time is set to the tracking system's last IMU timestamp before
            // its rotation output is read.
            feetRotationFilter.SetCurrentStateTimestamp(device.tracking_RoleHandler.trackingSystem.GetLastIMUTimestamp());
            var refinedFeetRotation = feetRotationFilter.GetRotationOutput(TimeSpan.Zero, true);
            var feetOutputPose = DoFeetForwardKinematics(legTrackerPose, refinedFeetRotation);

            feetPose.Value.position = feetOutputPose.position;
            feetPose.Value.rotation = feetOutputPose.rotation;
            feetPose.SubmitChanges();
        }

        /// <summary>
        /// Chains local offsets onto the leg tracker pose: move to the feet joint, enter the input
        /// frame, apply the rotation there, leave the input frame, then offset to the feet point.
        /// Wrapping the rotation between the add and remove of trackingToFeetInputPose applies it
        /// about that frame's axes. With its current zero angle the pair cancels, so the rotation
        /// turns about the joint's own axes.
        /// </summary>
        public static Pose DoFeetForwardKinematics(Pose legTrackerPose, Quaternion rotationToUse)
        {
            return legTrackerPose
                .AddLocalPose(trackerToFeetJointPose)
                .AddLocalPose(trackingToFeetInputPose)
                .AddLocalPose(new Pose(Vector3.Zero, rotationToUse))
                .RemoveLocalPose(trackingToFeetInputPose)
                .AddLocalPose(feetJoinToTrackerPose);
        }

        private void UpdateRemoteDepthCameraSettings(Subscribable<DepthCameraMagneticSettings> data)
        {
            // Settings changed while disconnected are not queued; OnNewDeviceSessionStarted sends
            // the current value when a session begins.
            if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    // Four bytes: a flag byte, then frequency, integration time and sharpener
                    // strength at one byte each.
                    Message requestMsg = new(DeviceMessageType.DCH_MESSAGE_TYPE_TOF_SETTINGS, stackalloc byte[4]);

                    // Bit 0 is enabled and bit 1 is lowResMode, so enabled with low resolution
                    // gives 0x03.
                    byte byte0 = 0x00;
                    byte0 |= (byte)(data.Value.enabled ? 0x01 : 0x00);
                    byte0 |= (byte)((data.Value.lowResMode ? 0x01 : 0x00) << 1);

                    requestMsg.WriteByte(byte0);
                    requestMsg.WriteByte(data.Value.frequencyHz);
                    requestMsg.WriteByte(data.Value.integrationTimeMS);
                    requestMsg.WriteByte(data.Value.sharpenerStrengthPercent);

                    if (!device.SendMessageAndAwaitResponse(requestMsg, out DeviceResponseCode responseCode, out _, out _, TimeSpan.FromSeconds(1), 3) || responseCode != DeviceResponseCode.OK)
                    {
                        MasterLogger.Error($"Failed to set depth camera settings for device {device.deviceID}! Response code: {responseCode}");
                        return;
                    }

                    MasterLogger.Info($"Depth camera settings for device {device.deviceID} set!");
                }
                catch (Exception e)
                {
                    MasterLogger.Error($"Failed to set depth camera settings for device {device.deviceID}! Exception: {e.Message}");
                }
            });
        }

        public override void OnNewDeviceSessionStarted()
        {
            Task.Run(() =>
            {
                UpdateRemoteDepthCameraSettings(depthCameraSettings);
            });

            // Clears the filter state so that rotation estimates from the previous session do not
            // carry into the new one.
            feetRotationFilter.Reset();
            // Cleared without SubmitChanges or the assigned-devices refresh, so the session's
            // first sample sets it through SetFeetTrackingIsPresent, which does both.
            lidarFeetTrackingPresent.Value = false;
        }

        /// <summary>
        /// Positional record; its parameter order matches the depthCameraSettings default and the
        /// order in which UpdateRemoteDepthCameraSettings writes the fields.
        /// </summary>
        public record DepthCameraMagneticSettings(bool enabled, bool lowResMode, byte frequencyHz, byte integrationTimeMS, byte sharpenerStrengthPercent);

        public enum HapticType : int
        {
            ShortPulse = 0,
            LongPulse = 1,
            DoublePulse = 2,
            TriplePulse = 3,
        }

        /// <summary>
        /// Builds a two-byte vibrate request, pulse type then power; the (byte) cast keeps only the
        /// low 8 bits of percentPower.
        /// </summary>
        public static Message CreateHapticRequest(HapticType hapticType, int percentPower)
        {
            return new Message(DeviceMessageType.DCH_MESSAGE_TYPE_VIBRATE, new byte[] { (byte)hapticType, (byte)percentPower });
        }
    }
}
