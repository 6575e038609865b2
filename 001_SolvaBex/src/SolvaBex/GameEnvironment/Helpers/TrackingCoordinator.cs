/*
 * Coordinates tracking across the game-environment devices. It decides which of two devices'
 * tracking systems consumes each magnetic measurement, feeds externally supplied reference poses
 * into the tracking system of the device holding a role, and writes power-mode-dependent magnetic
 * settings to TX and RX devices whenever assignments change. Start launches two endless background
 * loops. One runs every 500 ms: it forces simulated reference updates on the head device and
 * periodically shifts the head and IMU-accepting trackers so that the head output returns to the
 * origin. The other runs every second: it sends screen-disable messages and runs cone and cylinder
 * hemisphere checks that either grant a tracker certainty or force a single hemisphere flip. The
 * centering shift holds a shared monitor that other code can take through
 * GetTrackingRecenteringPreventionLock, and a one-way session flag blocks every automatic settings
 * write.
 */
using CalnoNor.Utilities;
using CalnoNor;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using SolvaBex.GameEnvironment.Tracking;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using SolvaBex.DeviceCommunication.RoleHandlers;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using System.Numerics;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;

using CyviTor;

using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDevicesProfile.EditableSettings;
using Newtonsoft.Json;

namespace SolvaBex.GameEnvironment.Helpers
{
    // this class serves to control WHICH device can be used for tracking at any given time
    // will give "semaphores" to trackers when they are able to be used to track given their real world calibration status

    public class TrackingCoordinator
    {

        /// <summary>
        /// Source of role assignments, device lookup by ID, the current working mode and the
        /// current power mode for most methods here.
        /// </summary>
        public GameEnvironmentHandler gameEnvironmentHandler;

        /// <summary>
        /// Only stores the handler; no thread runs and no device is touched until Start is called.
        /// </summary>
        public TrackingCoordinator(GameEnvironmentHandler gameEnvironmentHandler)
        {
            this.gameEnvironmentHandler = gameEnvironmentHandler;
        }

        /// <summary>
        /// Call once after construction. Both loops never return, and marking them as background
        /// threads means they do not keep the process alive on shutdown.
        /// </summary>
        public void Start()
        {
            floatingReferenceCenteringThread = new Thread(FloatingReferenceCenteringWork)
            { Name = "FloatingReferenceCenteringThread", IsBackground = true };
            floatingReferenceCenteringThread.Start();

            miscWorkThread = new Thread(MiscWorkWorker)
            { Name = "TrackingCoordinatorMiscWorkThread", IsBackground = true };
            miscWorkThread.Start();
        }

        /// <summary>
        /// Both devices must have a tracking role handler, or an exception is thrown before any
        /// data is used. The measurement goes to exactly one of the two tracking systems, chosen
        /// from their last reference jump counts, and that system also receives the other device's
        /// count plus one.
        /// </summary>
        public void HandleMagneticData(DeviceTrackingAlgorithm.MagneticTracking_MagneticData magneticTrackingUpdateData, EmmiterRoleHandler emmiterRoleHandler, MagneticReceiverRoleHandler receiverRoleHandler)
        {
            TrackedDeviceRoleHandler? emiterTrackingRoleHandler = emmiterRoleHandler.device.tracking_RoleHandler;
            TrackedDeviceRoleHandler? receiverTrackingRoleHandler = receiverRoleHandler.device.tracking_RoleHandler;
            if (emiterTrackingRoleHandler == null || receiverTrackingRoleHandler == null)
            {
                throw new Exception("One of the devices does not have a tracking role handler");
            }

            DeviceTrackingAlgorithm emiterDecidedTrackingSystem;

            // A count of 1 is replaced by 99999999 so that it wins every comparison below. A count
            // of -1 loses to any other value.
            int emiterJumps = emiterTrackingRoleHandler.trackingSystem.GetLastReferencePositionJumpCount();
            int receiverJumps = receiverTrackingRoleHandler.trackingSystem.GetLastReferencePositionJumpCount();
            if (emiterJumps == 1)
            {
                emiterJumps = 99999999;
            }
            if (receiverJumps == 1)
            {
                receiverJumps = 99999999;
            }

            // When neither side has a usable count, the measurement is dropped and a repeatable
            // warning is logged for each device. If only one side is -1, processing continues and
            // the other side wins.
            if (emiterJumps == -1 && receiverJumps == -1)
            {
                // both none
                MasterLogger.LogRepeatableWarning(emiterTrackingRoleHandler.device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingCoordinator_BothJumpCountsReference);
                MasterLogger.LogRepeatableWarning(receiverTrackingRoleHandler.device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingCoordinator_BothJumpCountsReference);
                return;
            }

            // Both sides originally reported 1, so neither can be preferred; the data is dropped
            // with a warning per device.
            if (emiterJumps == 99999999 && receiverJumps == 99999999)
            {
                // both defunct. should not happen if we kill magnetic compute properly
                MasterLogger.LogRepeatableWarning(emiterTrackingRoleHandler.device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingCoordinator_BothJumpCountsInvalid);
                MasterLogger.LogRepeatableWarning(receiverTrackingRoleHandler.device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingCoordinator_BothJumpCountsInvalid);
                return;
            }

            // Example: emitter 3 and receiver 1 become 3 and 99999999, so the receiver's system is
            // chosen. Emitter 2 and receiver -1 picks the emitter's system.
            if (emiterJumps > receiverJumps)
            {
                // we use the tracking system with the highest jump count, because it is guranteed to be the most accurate
                emiterDecidedTrackingSystem = emmiterRoleHandler.device.tracking_RoleHandler.trackingSystem;
            }
            else if (receiverJumps > emiterJumps)
            {
                emiterDecidedTrackingSystem = receiverRoleHandler.device.tracking_RoleHandler.trackingSystem;
            }
            else
            {
                // both have the same jump count, so we use the one that has the most recent reference update
                if (emmiterRoleHandler.device.tracking_RoleHandler.trackingSystem.GetLastReferencePositionUpateTime() >
                    receiverRoleHandler.device.tracking_RoleHandler.trackingSystem.GetLastReferencePositionUpateTime())
                {
                    emiterDecidedTrackingSystem = emmiterRoleHandler.device.tracking_RoleHandler.trackingSystem;
                }
                else
                {
                    emiterDecidedTrackingSystem = receiverRoleHandler.device.tracking_RoleHandler.trackingSystem;
                }
            }

            // The loser of the selection, whose jump count is forwarded with the data.
            var otherTrackingSystem = emiterDecidedTrackingSystem == emmiterRoleHandler.device.tracking_RoleHandler.trackingSystem
          ? receiverRoleHandler.device.tracking_RoleHandler.trackingSystem
          : emmiterRoleHandler.device.tracking_RoleHandler.trackingSystem;

            // The forwarded count is read again from the other system without the 1-to-99999999
            // substitution. For example, a receiver chosen against an emitter at 3 is passed 4,
            // and an emitter chosen against a receiver at -1 is passed 0.
            emiterDecidedTrackingSystem.HandleMagneticData(magneticTrackingUpdateData, emmiterRoleHandler, receiverRoleHandler, otherTrackingSystem.GetLastReferencePositionJumpCount() + 1);
        }

        /// <summary>
        /// Silently does nothing when no single device holds the role or the device ID cannot be
        /// resolved. The incoming pose is treated as the reference frame; it is moved into output
        /// space by the adapter calibration and then back into the IMU frame before the tracking
        /// system sees it.
        /// </summary>
        public void InputReferencePositionForAssignedRole(Pose pose, Vector3 velocity, Vector3 angularVelocity, AssignedDevices.AssignedDeviceRole role)
        {
            // make sure device with this role exists
            if (gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(role, out uint hmdDeviceID) &&
                gameEnvironmentHandler.TryGetDeviceByID(hmdDeviceID, out var outputDevice))
            {
                TrackedDeviceRoleHandler trackingRoleHandler = outputDevice!.tracking_RoleHandler!;
                // Guards against a device that exists for the role but has no tracking role
                // handler.
                if (trackingRoleHandler != null)
                {
                    // The calibration supplies both the reference-to-output offset and the trust
                    // config whose flag enables the rotation correction below.
                    var adapterCalibration = outputDevice.tracking_RoleHandler!.GetAdapterCalibration(out _);

                    // apply the hmd reference transform
                    var transformationPose = adapterCalibration.referenceToOutputPose;

                    // apply pico fix if enabled
                    if (adapterCalibration.hmdTrustConfig.applyPicoFix)
                    {
                        // Both quaternions integrate the same angular velocity over picoFixTimeMS
                        // converted to seconds (for example 20 ms becomes 0.02 s). The first uses
                        // the vector as given; the second uses it rotated by the inverse of the
                        // pose rotation, so it is expressed in the pose's local axes.
                        var magicQuaternion1 = BRAREVELMath.QuaternionFromAngularVelocityAndTime(
                        angularVelocity,
                        StaticData.gameEnvironmentHandler!.gameEnvironmentSettings.picoFixTimeMS / 1000f);

                        var magicQuaternion2 = BRAREVELMath.QuaternionFromAngularVelocityAndTime(
                        Vector3.Transform(angularVelocity, Quaternion.Inverse(pose.rotation)),
                        StaticData.gameEnvironmentHandler.gameEnvironmentSettings.picoFixTimeMS / 1000f);

                        // Undoes the first rotation step and applies the second on the right-hand
                        // side, so the correction depends on how the two frames differ for the
                        // current pose.
                        pose.rotation = pose.rotation * Quaternion.Inverse(magicQuaternion1) * magicQuaternion2;
                    }

                    // Order matters: the reference-to-output offset is applied locally first, then
                    // the inverse IMU-to-output offset, giving the pose of the IMU itself.
                    // IMUtoOutputPose must have a value, or .Value throws.
                    var finalPose = pose.AddLocalPose(transformationPose).AddLocalPose(Pose.Inverse(trackingRoleHandler.device.tracking_RoleHandler!.IMUtoOutputPose!.Value));
                    // Only the speeds (vector lengths) are passed on, not their directions,
                    // together with a zero time offset.
                    trackingRoleHandler.trackingSystem.InputReferencePosition(finalPose, velocity.Length(), angularVelocity.Length(), TimeSpan.Zero);
                }
            }
        }

        /// <summary>
        /// Reapplies power-mode settings to every assigned device that can be resolved. Unresolved
        /// IDs and types other than TX, RX and RXDepth are skipped. The power mode is read again
        /// for each device.
        /// </summary>
        public void AssignedDevicesChanged()
        {
            // Get all assigned devices and enabled status
            var assignedDevices = gameEnvironmentHandler.assignedDevices.GetAssignedDevices().ToArray();

            // Only the first TX device in assignment order gets its periodic emission enabled;
            // every later TX gets it disabled, so at most one TX emits periodically at a time.
            bool obtainedTX = false;
            foreach (var deviceId in assignedDevices)
            {
                if (gameEnvironmentHandler.TryGetDeviceByID(deviceId, out var device) == false) // device must exist
                {
                    continue;
                }
                // The flag is passed before it is set, so the first TX sees true and all later
                // ones see false.
                if (device!.deviceType == DeviceType.TX)
                {
                    SetTXSettings(device, gameEnvironmentHandler.assignedDevices.GetCurrentProfilePowerMode(), !obtainedTX);
                    obtainedTX = true;
                    continue;
                }

                // RXDepth devices receive the normal RX settings and then the depth-specific step.
                if (device.deviceType == DeviceType.RX || device.deviceType == DeviceType.RXDepth)
                {
                    SetRXSettings(device, gameEnvironmentHandler.assignedDevices.GetCurrentProfilePowerMode());

                    if (device.deviceType == DeviceType.RXDepth)
                    {
                        SetRXToFSettings(device, gameEnvironmentHandler.assignedDevices.GetCurrentProfilePowerMode());
                    }

                    continue;
                }
            }
        }

        /// <summary>
        /// Throws for any device that is not RXDepth and returns early when automatic changes are
        /// blocked for the session.
        /// </summary>
        void SetRXToFSettings(GameEnvironmentDevice device, AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode powerMode)
        {
            if (device.deviceType != DeviceType.RXDepth)
            {
                throw new Exception("Device is not a RXDepth");
            }

            if (this.preventAutomaticDeviceSettingChangesThisSessionEnabled == true)
            {
                return;
            }
        }

        /// <summary>
        /// Accepts RX and RXDepth and throws for any other type. Returns without writing when
        /// automatic changes are blocked for the session. The device must have a MagneticReceiver
        /// handler with current settings, or the null-forgiving accesses throw.
        /// </summary>
        void SetRXSettings(GameEnvironmentDevice device, AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode powerMode)
        {
            if (device.deviceType != DeviceType.RX && device.deviceType != DeviceType.RXDepth)
            {
                throw new Exception("Device is not a RX");
            }

            if (this.preventAutomaticDeviceSettingChangesThisSessionEnabled == true)
            {
                return;
            }

            // The dictionary lookup throws KeyNotFoundException for a power mode that has no entry
            // in powerModeDefinitions.
            var powerModeDefinition = powerModeDefinitions[powerMode];

            var roleHandler = device.hanlderByRole[DeviceHandler.MagneticReceiver] as MagneticReceiverRoleHandler;

            var rxSettings = roleHandler!.RXmagneticSettings!.Value;

            // Settings are written only when the chunk count or the low-power flag differs, so
            // repeated assignment changes do not resend unchanged values.
            if (rxSettings.recordingChunkCount != powerModeDefinition.RX_chunks || rxSettings.useLowPowerMode != powerModeDefinition.useLowPowerRXMagnetic)
            {
                MasterLogger.Info($"automatically setting RX settings for device {device.deviceID} to {powerModeDefinition.RX_chunks} chunks and lowPowerMode={powerModeDefinition.useLowPowerRXMagnetic}");

                // The table stores chunk counts as a wider integer, and the device setting holds a
                // byte, so values above 255 would not fit.
                rxSettings.recordingChunkCount = (byte)powerModeDefinition.RX_chunks;
                rxSettings.useLowPowerMode = powerModeDefinition.useLowPowerRXMagnetic;

                // The updated settings are serialized to JSON and applied and saved through the
                // device settings handler, under the subscription that the receiver handler
                // exposes.
                var jsonToSend = JsonConvert.SerializeObject(rxSettings);
                StaticData.gameEnvironmentHandler!.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON(roleHandler.RXmagneticSettings.GetSubscriptionInfo(), jsonToSend);
            }
        }

        /// <summary>
        /// Writes two independent setting groups of the Emitter handler (emission and periodic),
        /// each only when it differs from the target. Throws for non-TX devices and does nothing
        /// while automatic changes are blocked.
        /// </summary>
        void SetTXSettings(GameEnvironmentDevice device, AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode powerMode, bool isFirstTX)
        {
            if (device.deviceType != DeviceType.TX)
            {
                throw new Exception("Device is not a TX");
            }

            if (this.preventAutomaticDeviceSettingChangesThisSessionEnabled == true)
            {
                return;
            }

            var powerModeDefinition = powerModeDefinitions[powerMode];

            var roleHandler = device.hanlderByRole[DeviceHandler.Emitter] as EmmiterRoleHandler;

            var txMagneticSettings = roleHandler!.magneticSettings!.Value;
            // Emission group: the emit time and the power multiplier taken from the power-mode
            // table.
            if (txMagneticSettings.emmitTimeSeconds != powerModeDefinition.TX_timeSeconds || txMagneticSettings.emmitPowerMultiplier != powerModeDefinition.TX_powerMultiplier)
            {
                MasterLogger.Info($"automatically setting TX settings for device {device.deviceID} to {powerModeDefinition.TX_timeSeconds}s and {powerModeDefinition.TX_powerMultiplier} power multiplier");
                txMagneticSettings.emmitTimeSeconds = powerModeDefinition.TX_timeSeconds;
                txMagneticSettings.emmitPowerMultiplier = powerModeDefinition.TX_powerMultiplier;

                var jsonToSend = JsonConvert.SerializeObject(txMagneticSettings);
                StaticData.gameEnvironmentHandler!.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON(roleHandler.magneticSettings.GetSubscriptionInfo(), jsonToSend);
            }



            var txPeriodicSettings = roleHandler.magneticPeriodicSettings!.Value;
            // Periodic group: the frequency comes from the power mode, while enabled mirrors
            // isFirstTX. A second TX that is already at the right frequency is still rewritten if
            // it is currently enabled.
            if (txPeriodicSettings.frequencyHz != powerModeDefinition.TX_Hz || txPeriodicSettings.enabled != isFirstTX)
            {
                MasterLogger.Info($"automatically setting TX frequency for device {device.deviceID} to {powerModeDefinition.TX_Hz}Hz and enabled={isFirstTX}");
                txPeriodicSettings.frequencyHz = powerModeDefinition.TX_Hz;
                txPeriodicSettings.enabled = isFirstTX;

                var jsonToSend = JsonConvert.SerializeObject(txPeriodicSettings);
                StaticData.gameEnvironmentHandler!.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON(roleHandler.magneticPeriodicSettings.GetSubscriptionInfo(), jsonToSend);
            }
        }

        /// <summary>
        /// Endless loop. Every continue still runs the finally block, so each pass sleeps 500 ms
        /// and adds 500 ms to the elapsed counter, whichever branch it leaves by. Exceptions are
        /// logged and the loop keeps running.
        /// </summary>
        public void FloatingReferenceCenteringWork()
        {
            // The elapsed time is simulated in 500 ms steps rather than measured. Starting from
            // zero, the counter reads 500, 1000 and 1500 on the next three passes, which are all
            // below 1700, and 2000 on the fifth, which triggers a shift and resets it. That gives
            // one shift per four passes, about every two seconds.
            TimeSpan intervalBetweenCenterings = TimeSpan.FromMilliseconds(1700);
            TimeSpan lastTimeCentered = TimeSpan.Zero;

            while (true)
            {
                try
                {
                    // we can only do floating center in these work modes
                    ProfileWorkingMode profileWorkingMode = gameEnvironmentHandler!.assignedDevices.GetCurrentProfileWorkingMode();
                    // The loop continues only for the default working mode, DOF6 or DOF6PLUS; any
                    // other mode skips the pass.
                    if (profileWorkingMode != default &&
                        profileWorkingMode != ProfileWorkingMode.DOF6 &&
                        profileWorkingMode != ProfileWorkingMode.DOF6PLUS)
                    {
                        continue;
                    }

                    // Needs exactly one resolvable device in the Head role; otherwise the pass is
                    // skipped without logging.
                    if (gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.Head, out uint HMDdeviceID) == false ||
                        gameEnvironmentHandler.TryGetDeviceByID(HMDdeviceID, out GameEnvironmentDevice? device) == false)
                    {
                        continue;
                    }

                    if (device!.tracking_RoleHandler == null)
                    {
                        MasterLogger.Warn($"HMD device {HMDdeviceID} does not have a tracking role handler. Skipping floating reference centering work.");
                        continue;
                    }


                    // While the head system accepts IMU updates without simulated reference input,
                    // neither the simulated update nor the shift happens on this pass.
                    if (device.tracking_RoleHandler.trackingSystem.IsAcceptingIMUUpdatesNO_FAKE_REFERENCE_UPDATES_SystemTSOnlyUsed(DualTimestamp.Now()))
                    {
                        continue;
                    }

                    // we force a fake position update. this solves a number of issues in post-processing
                    device.tracking_RoleHandler.trackingSystem.SimulateReferencePositionInput();

                    // The simulated reference input above runs on every qualifying pass, even when
                    // no shift is due yet.
                    if (lastTimeCentered < intervalBetweenCenterings)
                    {
                        continue;
                    }
                    lastTimeCentered = TimeSpan.Zero;

                    // The shift runs under the shared monitor, so code holding the prevention lock
                    // blocks it, and vice versa.
                    using (GetTrackingRecenteringPreventionLock())
                    {
                        // Monitor is reentrant, so this assertion passes here; it confirms that
                        // the lock object reached the right monitor.
                        StaticData.gameEnvironmentHandler!.trackingCoordinator.AssertCurrentThreadHasTrackerRecenteringPreventionLock();

                        var hmdTrackingOutputSystem = device.tracking_RoleHandler.trackingSystem;

                        // The head output at its last estimation time (position and velocity) is
                        // the amount every affected tracker is moved by.
                        var hmdPose = hmdTrackingOutputSystem!.GetTrackingOutputAtLastEstimationTime(device.tracking_RoleHandler.IMUtoOutputPose!.Value, false);

                        // Negating the head position and velocity moves the head to the origin at
                        // zero velocity. For example, a head at (0.3, 1.6, -0.2) shifts everything
                        // by (-0.3, -1.6, 0.2).
                        var offsetNeededToFixPosition = -hmdPose.position;
                        var offsetNeededToFixVelocity = -hmdPose.velocity;

                        // Only enabled devices with a tracking role handler are candidates.
                        var allOtherDevices = gameEnvironmentHandler.GetDevicesWithFilter(p => p.Enabled && p.tracking_RoleHandler != null);

                        foreach (var deviceToMove in allOtherDevices)
                        {
                            // The head is always shifted. Other trackers are shifted only while
                            // their system accepts IMU updates, so trackers in any other state
                            // keep their positions.
                            if (deviceToMove.deviceID == HMDdeviceID || deviceToMove!.tracking_RoleHandler!.trackingSystem.IsAcceptingIMUUpdates_SystemTSOnlyUsed(DualTimestamp.Now()))
                            {
                                deviceToMove!.tracking_RoleHandler!.trackingSystem.ApplyGlobalPosAndVelOffsets(
                                  offsetNeededToFixPosition,
                                  offsetNeededToFixVelocity
                                  );
                            }

                        }
                    }

                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Error in FloatingReferenceCenteringWork: {ex}");
                }
                finally
                {
                    // The sleep and the counter step happen here so that skipped passes and
                    // failures still pace the loop and advance the timer.
                    Thread.Sleep(500);
                    lastTimeCentered = lastTimeCentered.Add(TimeSpan.FromMilliseconds(500));
                }
            }
        }

        /// <summary>
        /// Static targets for each power mode. All three use 0.006 s emission and 4 RX chunks.
        /// Saving runs at 25 Hz with a 0.85 multiplier and low-power RX, Normal at 35 Hz, and
        /// Performance at 80 Hz, both at full multiplier. A mode without an entry makes the
        /// settings lookups throw.
        /// </summary>
        public readonly static Dictionary<AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode, PowerModeDefinition> powerModeDefinitions = new()
        {
            { AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode.Saving, new PowerModeDefinition() { TX_Hz = 25, TX_timeSeconds = 0.006f, TX_powerMultiplier = 0.85f, RX_chunks = 4, useLowPowerRXMagnetic = true } },
            { AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode.Normal, new PowerModeDefinition() { TX_Hz = 35, TX_timeSeconds = 0.006f, TX_powerMultiplier = 1.00f, RX_chunks = 4, useLowPowerRXMagnetic = false } },
            { AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfilePowerMode.Performance, new PowerModeDefinition() { TX_Hz = 80, TX_timeSeconds = 0.006f, TX_powerMultiplier = 1.00f, RX_chunks = 4, useLowPowerRXMagnetic = false } }
        };

        /// <summary>
        /// Takes the monitor on construction and releases it on Dispose. Use it in a using block on
        /// the same thread, because Monitor.Exit requires the owning thread.
        /// </summary>
        public class TrackingSemaphoreReferenceCenteringPreventionLock : IDisposable
        {
            private object floatingReferenceCenteringThreadLock;
            public TrackingSemaphoreReferenceCenteringPreventionLock(object floatingReferenceCenteringThreadLock)
            {
                this.floatingReferenceCenteringThreadLock = floatingReferenceCenteringThreadLock;
                // Blocks until the monitor is free, which includes waiting for a centering shift
                // that is in progress.
                Monitor.Enter(floatingReferenceCenteringThreadLock);
            }

            /// <summary>
            /// Nulling the field after the first exit makes any later Dispose call a no-op, so the
            /// monitor is never exited twice by this instance.
            /// </summary>
            public void Dispose()
            {
                if (floatingReferenceCenteringThreadLock != null)
                {
                    Monitor.Exit(floatingReferenceCenteringThreadLock);
                    floatingReferenceCenteringThreadLock = null;
                }
            }
        }

        /// <summary>
        /// Each call enters the monitor on the calling thread. Holding it stops the centering loop
        /// from shifting tracker positions until the returned object is disposed.
        /// </summary>
        public TrackingSemaphoreReferenceCenteringPreventionLock GetTrackingRecenteringPreventionLock()
        {
            return new TrackingSemaphoreReferenceCenteringPreventionLock(floatingReferenceCenteringThreadLock);
        }



        /// <summary>
        /// Throws InvalidOperationException when the calling thread does not own the monitor.
        /// Callers that read or write positions which must not be shifted in the middle use it as a
        /// precondition check.
        /// </summary>
        public void AssertCurrentThreadHasTrackerRecenteringPreventionLock()
        {
            if (Monitor.IsEntered(floatingReferenceCenteringThreadLock) == false)
            {
                throw new InvalidOperationException("Current thread does not have the tracking recentring prevention lock. This is required");
            }
        }


        /// <summary>
        /// One-way switch: nothing in this class clears it, so every later settings write in this
        /// class is skipped until the object is recreated.
        /// </summary>
        public void PreventAutomaticDeviceSettingChangesThisSession()
        {
            MasterLogger.Info("Preventing automatic device setting changes this session");
            preventAutomaticDeviceSettingChangesThisSessionEnabled = true;
        }

        /// <summary>
        /// Starts VR calibration on each foot tracker that is present; a missing foot role is
        /// skipped. A present foot device is assumed to have a tracking role handler.
        /// </summary>
        public void VRCalibrationStarted()
        {
            if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.LeftFoot, out var device))
            {
                device!.tracking_RoleHandler!.trackingSystem.VRCalibrationStart();
            }
            if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.RightFoot, out var device1))
            {
                device1!.tracking_RoleHandler!.trackingSystem.VRCalibrationStart();
            }
        }

        /// <summary>
        /// Runs calibration on whichever foot trackers exist, then optionally gives a 0.5 haptic
        /// pulse as feedback.
        /// </summary>
        public void DoStandingMiniVRCalibration()
        {
            MasterLogger.Info("Doing a VR calibration");

            if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.LeftFoot, out var device))
            {
                device!.tracking_RoleHandler!.trackingSystem.DoVRCalibration();
            }
            if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.RightFoot, out var device1))
            {
                device1!.tracking_RoleHandler!.trackingSystem.DoVRCalibration();
            }

            //feedback
            if (StaticData.gameEnvironmentHandler!.gameEnvironmentSettings.doVibrationFeedbackOnVRChatCalibration)
            {
                // The chest device takes priority. If a chest exists but lacks a haptic handler,
                // no pulse is given at all, even on the feet.
                if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.Chest, out var device3))
                {
                    if (device3!.hanlderByRole.TryGetValue(DeviceHandler.Haptic, out var hapticRoleHandler))
                    {
                        if (hapticRoleHandler is HapticRoleHandler haptic)
                        {
                            haptic.DoShortPulse(0.5f);
                        }
                    }
                }
                else if (gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.LeftFoot, out var device4) ||
                         gameEnvironmentHandler.TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole.RightFoot, out var device5))
                {
                    // The else-if condition only confirms that a foot exists; the pulses go to the
                    // foot devices found during calibration, each checked separately, so one or
                    // both feet may pulse.
                    if (device != null && device.hanlderByRole.TryGetValue(DeviceHandler.Haptic, out var hapticRoleHandler))
                    {
                        if (hapticRoleHandler is HapticRoleHandler haptic)
                        {
                            haptic.DoShortPulse(0.5f);
                        }
                    }
                    if (device1 != null && device1.hanlderByRole.TryGetValue(DeviceHandler.Haptic, out var hapticRoleHandler1))
                    {
                        if (hapticRoleHandler1 is HapticRoleHandler haptic)
                        {
                            haptic.DoShortPulse(0.5f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Thread handles are kept only so the threads are referenced after Start.
        /// </summary>
        private Thread? floatingReferenceCenteringThread;
        private Thread? miscWorkThread;
        /// <summary>
        /// Set once by PreventAutomaticDeviceSettingChangesThisSession and checked by every
        /// settings writer.
        /// </summary>
        private bool preventAutomaticDeviceSettingChangesThisSessionEnabled;
        /// <summary>
        /// Shared monitor between the centering loop and holders of the prevention lock.
        /// </summary>
        private object floatingReferenceCenteringThreadLock = new object();
        /// <summary>
        /// The headset's local up axis; its negation gives the headset's local down direction for
        /// the waist cone.
        /// </summary>
        private readonly Vector3 HMD_UP_Vector = Vector3.UnitY;

        /// <summary>
        /// Runs once per misc-loop pass. It needs automatic startup enabled, a current headset
        /// pose, a DOF6 or DOF6PLUS profile, a found RX head and a tracking TX waist. The waist is
        /// settled first; only then are chest, feet, legs and arms tested against zones built from
        /// the headset and waist poses. Each tracker gets at most one action per pass: certainty or
        /// a single forced flip.
        /// </summary>
        public void DoAutoHemisphereWork()
        {
            if (!StaticData.gameEnvironmentHandler!.gameEnvironmentSettings.automaticTrackerStartup)
                return;

            // The headset pose read below comes from the OpenVR driver handler and is used only
            // when that handler reports it as up to date.
            if (!(StaticData.localOpenVRDriverHandler?.isPoseUpToDate ?? false))
                return;

            Pose hmdPose = StaticData.localOpenVRDriverHandler.GetLastHMDPose();

            var currentProfile = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode();
            // Unlike the centering loop, the default working mode is not accepted here.
            if (currentProfile != ProfileWorkingMode.DOF6 && currentProfile != ProfileWorkingMode.DOF6PLUS)
                return;

            // HEAD_STATUS
            DeviceStatusSummary headDevice = GetDeviceStatusByRole(AssignedDevices.AssignedDeviceRole.Head);
            // The head must already be found (hemisphere certainty or reference), because it
            // anchors the zones.
            if (!headDevice.exists || !headDevice.connected || !headDevice.isTracking || !headDevice.isFound)
                return;

            if (headDevice.deviceType != DeviceType.RX)
                return;

            if (!GetDevicePoseAndTrackingObjectByRole(AssignedDevices.AssignedDeviceRole.Head, out Pose? headPose_normal, out Pose? headPose_OtherHemisphere, out DeviceTrackingAlgorithm? head_tracking))
                return;

            // WAIST_STATUS
            DeviceStatusSummary waistDevice = GetDeviceStatusByRole(AssignedDevices.AssignedDeviceRole.Waist);
            // The waist need not be found yet; the next block settles it.
            if (!waistDevice.exists || !waistDevice.connected || !waistDevice.isTracking)
                return;

            if (waistDevice.deviceType != DeviceType.TX)
                return;

            if (!GetDevicePoseAndTrackingObjectByRole(AssignedDevices.AssignedDeviceRole.Waist, out Pose? waistPose_normal, out Pose? waistPose_OtherHemisphere, out DeviceTrackingAlgorithm? waist_tracking))
                return;

            // CHECKING_BASED_ON_WAIST
            if (!waistDevice.isFound)
            {
                // Cone from the headset pose along its local down axis, with a half-angle of
                // 0.7853982 rad (45 degrees), for waist points more than 0.3 along that axis.
                var conecheckHead = CheckDeviceCone(hmdPose, BRAREVELMath.LocalAxisInWorldCoordinates(-HMD_UP_Vector, hmdPose), waistPose_normal!, 0.7853982f, 0.3f);

                // Only an inside result lets the method go on to the other trackers. The opposite
                // result forces one flip and then returns; an outside result returns without
                // action.
                if (conecheckHead == ZoneCheckResult.InsideZone)
                {
                    MasterLogger.LogEvent(waist_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_GotAssurance);
                    waist_tracking!.GiveHemisphereCertainty();
                    MasterLogger.Info("Auto Hemisphere: Waist inside head cone, giving hemisphere certainty.");
                }
                else
                {
                    if (conecheckHead == ZoneCheckResult.InsideOppositeZone)
                    {
                        MasterLogger.LogEvent(waist_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_Switch);
                        MasterLogger.Info("Auto Hemisphere: Waist inside opposite cone, forcing hemisphere change.");
                        waist_tracking!.forceHemisphereChangeOnce = true;
                    }
                    return;
                }
            }

            // CHECKING_BASED_ON_CHEST_AND_WAIST
            DeviceStatusSummary chestDevice = GetDeviceStatusByRole(AssignedDevices.AssignedDeviceRole.Chest);
            // Only a chest that is tracking but not yet found is tested. A found chest is left
            // alone, and the limb checks still run.
            if (chestDevice.exists && chestDevice.connected && chestDevice.isTracking && !chestDevice.isFound)
            {
                if (GetDevicePoseAndTrackingObjectByRole(AssignedDevices.AssignedDeviceRole.Chest, out Pose? chestPose_normal, out Pose? chestPose_OtherHemisphere, out DeviceTrackingAlgorithm? chest_tracking))
                {
                    // Cylinder along the headset-to-waist segment with radius 0.25, trimmed 0.25
                    // from the headset end and 0.15 from the waist end. Example: headset at y 1.7
                    // and waist at y 1.0 give an axis from 1.45 down to 1.15.
                    var conecheckChest_sternumNormal = CheckDeviceCilinder(hmdPose, waistPose_normal!, chestPose_normal!, 0.25f, 0.25f, 0.15f);
                    // chestPose_OtherHemisphere is null when the solver cannot estimate it; the
                    // flipped pose then counts as outside.
                    var conecheckChest_sternumFlipped = chestPose_OtherHemisphere == null ? ZoneCheckResult.OutsideZones : CheckDeviceCilinder(hmdPose, waistPose_normal!, chestPose_OtherHemisphere, 0.4f, 0.03f, 0.10f);
                    // The flipped pose is tested with a wider, less trimmed cylinder. When both
                    // poses fit, the case is ambiguous and the whole method returns, so the limb
                    // checks are skipped for this pass.
                    if (conecheckChest_sternumNormal == ZoneCheckResult.InsideZone && conecheckChest_sternumFlipped == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.Warn("Auto Hemisphere: Chest inside both head-waist cilinders!!!");
                        return;
                    }
                    else if (conecheckChest_sternumFlipped == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.LogEvent(chest_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_Switch);
                        MasterLogger.Info("Auto Hemisphere: Chest inside opposite cilinder, forcing hemisphere change.");
                        chest_tracking!.forceHemisphereChangeOnce = true;
                    }
                    else if (conecheckChest_sternumNormal == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.LogEvent(chest_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_GotAssurance);
                        chest_tracking!.GiveHemisphereCertainty();
                        MasterLogger.Info("Auto Hemisphere: Chest inside head-waist cilinder, giving hemisphere certainty.");
                    }
                }
            }


            // CHECKING_LEGS ARMS
            DoAutoHemisphereWorkForFeetTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.LeftFoot);
            DoAutoHemisphereWorkForFeetTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.RightFoot);

            DoAutoHemisphereWorkForLegTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.LeftLeg);
            DoAutoHemisphereWorkForLegTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.RightLeg);

            DoAutoHemisphereWorkForArmTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.LeftArm);
            DoAutoHemisphereWorkForArmTracker(hmdPose, waistPose_normal!, AssignedDevices.AssignedDeviceRole.RightArm);
        }

        /// <summary>
        /// Same pattern as the other limb helpers: only a tracking, connected tracker that is not
        /// yet found is tested, using its normal-hemisphere pose.
        /// </summary>
        private void DoAutoHemisphereWorkForArmTracker(Pose hmdPose, Pose waistPose, AssignedDevices.AssignedDeviceRole role)
        {
            DeviceStatusSummary deviceInfo = GetDeviceStatusByRole(role);

            if (deviceInfo.exists && deviceInfo.connected && deviceInfo.isTracking && !deviceInfo.isFound)
            {
                if (GetDevicePoseAndTrackingObjectByRole(role, out Pose? armPose_normal, out Pose? armPose_OtherHemisphere, out DeviceTrackingAlgorithm? arm_tracking))
                {
                    // The cone starts at the waist and points toward the headset, with a 1.134464
                    // rad (65 degree) half-angle and a 0.15 minimum axial distance. Arms in the
                    // cone get certainty; arms in the mirrored cone get one forced flip.
                    var conecheckArm = CheckDeviceCone(waistPose, hmdPose.position - waistPose.position, armPose_normal!, 1.134464f, 0.15f);

                    if (conecheckArm == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.LogEvent(arm_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_GotAssurance);
                        arm_tracking!.GiveHemisphereCertainty();
                        MasterLogger.Info($"Auto Hemisphere: {role} inside head cone, giving hemisphere certainty.");
                    }
                    else if (conecheckArm == ZoneCheckResult.InsideOppositeZone)
                    {
                        MasterLogger.LogEvent(arm_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_Switch);
                        MasterLogger.Info($"Auto Hemisphere: {role} inside opposite cone, forcing hemisphere change.");
                        arm_tracking!.forceHemisphereChangeOnce = true;
                    }
                }
            }
        }

        private void DoAutoHemisphereWorkForFeetTracker(Pose hmdPose, Pose waistPose, AssignedDevices.AssignedDeviceRole role)
        {
            DeviceStatusSummary deviceInfo = GetDeviceStatusByRole(role);

            if (deviceInfo.exists && deviceInfo.connected && deviceInfo.isTracking && !deviceInfo.isFound)
            {
                if (GetDevicePoseAndTrackingObjectByRole(role, out Pose? footPose_normal, out Pose? footPose_OtherHemisphere, out DeviceTrackingAlgorithm? foot_tracking))
                {
                    // The axis points from the headset through the waist, so the cone opens
                    // downward from the waist, with a 45 degree half-angle and a 0.3 minimum axial
                    // distance.
                    var conecheckFoot = CheckDeviceCone(waistPose, waistPose.position - hmdPose.position, footPose_normal!, 0.7853982f, 0.3f);

                    if (conecheckFoot == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.LogEvent(foot_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_GotAssurance);
                        foot_tracking!.GiveHemisphereCertainty();
                        MasterLogger.Info($"Auto Hemisphere: {role} inside head cone, giving hemisphere certainty.");
                    }
                    else if (conecheckFoot == ZoneCheckResult.InsideOppositeZone)
                    {
                        MasterLogger.LogEvent(foot_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_Switch);
                        MasterLogger.Info($"Auto Hemisphere: {role} inside opposite cone, forcing hemisphere change.");
                        foot_tracking!.forceHemisphereChangeOnce = true;
                    }
                }
            }
        }

        private void DoAutoHemisphereWorkForLegTracker(Pose hmdPose, Pose waistPose, AssignedDevices.AssignedDeviceRole role)
        {
            DeviceStatusSummary deviceInfo = GetDeviceStatusByRole(role);

            if (deviceInfo.exists && deviceInfo.connected && deviceInfo.isTracking && !deviceInfo.isFound)
            {
                if (GetDevicePoseAndTrackingObjectByRole(role, out Pose? legPose_normal, out Pose? legPose_OtherHemisphere, out DeviceTrackingAlgorithm? leg_tracking))
                {
                    // The same downward axis as the feet, but wider (65 degrees) and with a
                    // shorter 0.20 minimum distance.
                    var conecheckLeg = CheckDeviceCone(waistPose, waistPose.position - hmdPose.position, legPose_normal!, 1.134464f, 0.20f);

                    if (conecheckLeg == ZoneCheckResult.InsideZone)
                    {
                        MasterLogger.LogEvent(leg_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_GotAssurance);
                        leg_tracking!.GiveHemisphereCertainty();
                        MasterLogger.Info($"Auto Hemisphere: {role} inside head cone, giving hemisphere certainty.");
                    }
                    else if (conecheckLeg == ZoneCheckResult.InsideOppositeZone)
                    {
                        MasterLogger.LogEvent(leg_tracking!.device.deviceID, MasterLogger.MasterLoggerEventType.AutoHemisphere_Switch);
                        MasterLogger.Info($"Auto Hemisphere: {role} inside opposite cone, forcing hemisphere change.");
                        leg_tracking!.forceHemisphereChangeOnce = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only ever returns InsideZone or OutsideZones. A degenerate axis, a negative radius, or a
        /// trimmed axis shorter than 1e-6 all count as outside. The test projects the point onto
        /// the trimmed axis and compares its squared distance from the axis with the squared
        /// radius.
        /// </summary>
        ZoneCheckResult CheckDeviceCilinder(Pose cilinderPoint1_SymetryPoint, Pose ciliniderPoint2, Pose testingPoint, float cilinderRadius, float cilinderStartOffsetFromPoint1, float cilinderStartOffsetFromPoint2)
        {
            // Vector from A to B
            var a = cilinderPoint1_SymetryPoint.position;
            var b = ciliniderPoint2.position;
            var p = testingPoint.position;

            var ab = b - a;
            float abLength = ab.Length();

            if (abLength < 1e-6f)
            {
                return ZoneCheckResult.OutsideZones;
            }
            if (cilinderRadius < 0)
            {
                return ZoneCheckResult.OutsideZones;
            }

            // Trims are applied along the untrimmed direction, so both ends shrink toward each
            // other by the given distances.
            var abNormalized = ab / abLength;

            // Adjust cylinder start point A
            var adjA = a + abNormalized * cilinderStartOffsetFromPoint1;

            // Adjust cylinder end point B
            var adjB = b - abNormalized * cilinderStartOffsetFromPoint2;

            // Recalculate direction and length after adjustment
            var adjAB = adjB - adjA;
            float adjAbLength = adjAB.Length();

            if (adjAbLength < 1e-6f)
            {
                return ZoneCheckResult.OutsideZones;
            }

            var adjAbNormalized = adjAB / adjAbLength;

            // Vector from adjusted cylinder base to point P
            var ap = p - adjA;

            // Project P onto the adjusted cylinder axis
            float projection = Vector3.Dot(ap, adjAbNormalized);

            // If projection is outside the adjusted cylinder's length, the point is outside
            if (projection < 0 || projection > adjAbLength)
            {
                // Example: with the axis running from y 1.45 to 1.15 (length 0.3), a point at
                // (0.1, 1.3, 0) projects to 0.15, which lies inside 0 to 0.3, and sits 0.1 from
                // the axis, within radius 0.25, so it is inside.
                return ZoneCheckResult.OutsideZones;
            }

            // Closest point on the adjusted cylinder axis to point P
            var closestPointOnAxis = adjA + adjAbNormalized * projection;

            // Distance from P to the closest point on the axis
            float distanceSquared = Vector3.DistanceSquared(p, closestPointOnAxis);

            // Compare distance to the cylinder radius
            float radiusSquared = cilinderRadius * cilinderRadius;
            // Written as a negated less-or-equal so that a NaN distance also counts as outside.
            if (!(distanceSquared <= radiusSquared))
            {
                return ZoneCheckResult.OutsideZones;
            }


            return ZoneCheckResult.InsideZone; // Point is inside the adjusted cylinder
        }

        /// <summary>
        /// InsideOppositeZone is produced only by the cone check, for points along the negated
        /// axis.
        /// </summary>
        enum ZoneCheckResult { InsideZone, InsideOppositeZone, OutsideZones };

        /// <summary>
        /// Both the direction to the point and the axis are normalized first, so only the angle and
        /// the distance along the axis matter. The sign of the dot product chooses between the
        /// forward cone and the mirrored cone.
        /// </summary>
        ZoneCheckResult CheckDeviceCone(Pose coneOrigin, Vector3 coneAxis, Pose testingPoint, float maxOneSidedAngleAllowed, float minDistanceFromOrigin)
        {
            var difference = testingPoint.position - coneOrigin.position;
            var differenceLength = difference.Length();

            difference = Vector3.Normalize(difference);
            coneAxis = Vector3.Normalize(coneAxis);

            // Returns the angle between the two unit vectors in radians and reports their dot
            // product through the out parameter.
            var angle = BRAREVELMath.DotProductVectorAngleAndDot(coneAxis, difference, out var dotProduct);

            if (dotProduct > 0)
            {
                if (angle < maxOneSidedAngleAllowed)
                {
                    // |cos(angle)| times the length is the distance along the axis. Example: a
                    // point 0.5 down and 0.2 sideways from the origin, with a downward axis, has
                    // angle 0.38 rad (under 0.785) and an axial distance of 0.5 (over 0.3), so it
                    // is inside.
                    if (Math.Abs(Math.Cos(angle)) * differenceLength > minDistanceFromOrigin)
                    {
                        return ZoneCheckResult.InsideZone;
                    }
                    return ZoneCheckResult.OutsideZones;
                }
                else
                {
                    return ZoneCheckResult.OutsideZones;
                }
            }
            else
            {
                // Points behind the origin are compared against the angle π, which mirrors the
                // cone, and must also clear the same minimum axial distance to count as the
                // opposite zone.
                if (Math.Abs(BRAREVELMath.ShortestAngleDifferenceSignedDegrees(angle, MathF.PI)) < maxOneSidedAngleAllowed)
                {
                    if (Math.Abs(Math.Cos(angle)) * differenceLength > minDistanceFromOrigin)
                    {
                        return ZoneCheckResult.InsideOppositeZone;
                    }
                    return ZoneCheckResult.OutsideZones;
                }
                else
                {
                    return ZoneCheckResult.OutsideZones;
                }
            }
        }

        /// <summary>
        /// Stack-only snapshot of one role's device. When the role has no device, every flag stays
        /// false and the type stays default.
        /// </summary>
        ref struct DeviceStatusSummary
        {
            public bool exists;
            public bool connected;
            public bool isTracking;
            public bool isFound;
            public DeviceType deviceType;

            /// <summary>
            /// The explicit parameterless constructor is what new() in GetDeviceStatusByRole runs,
            /// so every field starts false.
            /// </summary>
            public DeviceStatusSummary()
            {
                deviceType = default;
                exists = false;
                connected = false;
                isTracking = false;
                isFound = false;
            }
        }

        /// <summary>
        /// Returns false only when no device holds the role (the parameter name notwithstanding,
        /// any role is accepted). A found device must have a tracking role handler and an
        /// IMU-to-output pose, or the null-forgiving accesses throw. When it returns true,
        /// poseNormal always has a value.
        /// </summary>
        private bool GetDevicePoseAndTrackingObjectByRole(AssignedDevices.AssignedDeviceRole head, out Pose? poseNormal, out Pose? poseOtherHemisphere, out DeviceTrackingAlgorithm? trackingAlgo)
        {
            if (!StaticData.gameEnvironmentHandler!.TryGetDeviceByRole(head, out var device))
            {
                poseNormal = null;
                poseOtherHemisphere = null;
                trackingAlgo = null;
                return false;
            }
            trackingAlgo = device!.tracking_RoleHandler!.trackingSystem;
            poseNormal = trackingAlgo!.GetTrackingOutputAtLastEstimationTime(device.tracking_RoleHandler.IMUtoOutputPose!.Value, false).ToPose();
            // May be null when no opposite-hemisphere estimate is available; callers that use it
            // check for null.
            poseOtherHemisphere = trackingAlgo!.GetApproximateTrackingOutputInTheOppositeHemisphereAtLastEstimationTime(device.tracking_RoleHandler.IMUtoOutputPose!.Value, true)?.ToPose();
            return true;
        }

        /// <summary>
        /// Reads the device through StaticData rather than the instance field, which is why it can
        /// be static.
        /// </summary>
        private static DeviceStatusSummary GetDeviceStatusByRole(AssignedDevices.AssignedDeviceRole role)
        {
            DeviceStatusSummary deviceInfo = new();
            if (StaticData.gameEnvironmentHandler!.TryGetDeviceByRole(role, out var device) == false)
            {
                return deviceInfo;
            }

            deviceInfo.exists = true;
            deviceInfo.connected = device!.Status == GameEnvironmentDevice.DeviceStatus.Connected;
            // Tracking means a summarized quality of Good or NeedsMovement while pose updates are
            // not banned. Any other quality, or a ban, counts as not tracking.
            deviceInfo.isTracking = (device!.tracking_RoleHandler!.debuggingOutputs!.Value.summarizedTrackingQuality == TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.Good ||
                                    device!.tracking_RoleHandler!.debuggingOutputs!.Value.summarizedTrackingQuality == TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.NeedsMovement) &&
                                    device!.tracking_RoleHandler!.trackingSystem.IsPoseUpdateBanned() == false;
            // A reference device counts as found even without hemisphere certainty, so it is never
            // flipped or re-certified by the hemisphere checks.
            deviceInfo.isFound = device!.tracking_RoleHandler!.trackingSystem.HasHemisphereCertainty() || device!.tracking_RoleHandler.trackingSystem.IsReference();
            deviceInfo.deviceType = device!.deviceType;
            return deviceInfo;
        }

        /// <summary>
        /// Endless one-second loop. While the OpenVR pose is not current, the pass skips both the
        /// screen messages and the hemisphere work. Exceptions are logged and the loop continues.
        /// </summary>
        public void MiscWorkWorker()
        {
            while (true)
            {
                try
                {
                    // we only send screen disables when open vr is online
                    if (!(StaticData.localOpenVRDriverHandler?.isPoseUpToDate ?? false))
                    {
                        continue;
                    }

                    // Only enabled RX and RXDepth devices are considered, and each must also be
                    // connected.
                    var allValidControllers = gameEnvironmentHandler.GetDevicesWithFilter((p => p.Enabled && (
                                                  p.deviceType == DeviceType.RX
                                              ||  p.deviceType == DeviceType.RXDepth)));

                    foreach (var device in allValidControllers)
                    {
                        if (device.Status == GameEnvironmentDevice.DeviceStatus.Connected)
                        {
                            var roleOfDevice = StaticData.gameEnvironmentHandler!.assignedDevices.GetDeviceRole(device.deviceID);
                            // Only devices in a controller role or the Head role get the message;
                            // other RX devices are left alone.
                            if (AssignedDevices.AssignedDevicesProfile.IsRoleController(roleOfDevice) || roleOfDevice == AssignedDevices.AssignedDeviceRole.Head)
                            {
                                // Each message carries a 1.3 s duration, longer than the 1 s
                                // sleep, so consecutive messages overlap as long as each pass
                                // stays short.
                                device.commonRoleHandler!.SendScreenDisableMessage(TimeSpan.FromSeconds(1.3f));
                            }
                        }
                    }


                    // Runs on this thread after the screen messages, so its checks repeat about
                    // once per second.
                    DoAutoHemisphereWork();
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Error in MiscWorkWorker: {ex}");
                }
                finally
                {
                    // Sleeping in finally keeps the one-second pacing even on skipped or failed
                    // passes.
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
