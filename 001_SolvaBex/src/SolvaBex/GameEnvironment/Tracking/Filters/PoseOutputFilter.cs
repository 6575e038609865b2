/*
 * Post-processes each estimated pose before it is output and stores it for GetOutput. Update drops
 * samples whose device time did not move forward. For foot roles, once a floor height is set, it
 * holds the foot's horizontal position against skating and keeps it above the floor. It then
 * either low-pass filters the position with a cutoff derived from settings or passes the pose
 * through. Rotation is never filtered. lastEstimationTimestamp moves only when an update succeeds,
 * so the next time step spans from the last accepted sample.
 */
using SolvaBex.GameEnvironment.Tracking;
using SolvaBex.GameEnvironment.Tracking.Filters;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using CyviTor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor.Utilities;
using CalnoNor;
using System.Numerics;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
    public class PoseOutputFilter
    {
        //auto feet anchoring
        DeviceTrackingAlgorithm trackingAlgorithm;

        float floorHeight;
        /// <summary>
        /// floorHeight is used only while this flag is true: SetFloorState sets it, and
        /// DisableFloorState clears it.
        /// </summary>
        bool floorHeightInitialized = false;

        Vector3 lastVelocity = Vector3.Zero;
        Pose lastPose = Pose.Identity;
        DualTimestamp lastEstimationTimestamp = DualTimestamp.MinValue;

        /// <summary>
        /// Hysteresis state: entered at or below floor + 30 mm and left only above floor + 45 mm.
        /// </summary>
        bool isFeetInFloor = false;
        Quaternion trackerRotationWhenPlantedInFloor = Quaternion.Identity;
        Vector3 feetLockPosition = Vector3.Zero;
        DualTimestamp lastFeetEnterFloorTimestamp = DualTimestamp.MinValue;
        DualTimestamp lastFeetStompTimestamp = DualTimestamp.MinValue;
        /// <summary>
        /// Raw input pose from the previous Update, taken before any foot correction. It is used to
        /// estimate vertical speed when no velocity is supplied.
        /// </summary>
        Pose previousInputPose = new Pose();

        //output filtering
        ButterworthLowPassVariableDTVector3 positionFilter = new ButterworthLowPassVariableDTVector3(20f, 0.005f);

        /// <summary>
        /// Smoothed floor-hold strength from 0 to 1 that decides how strongly horizontal foot
        /// motion is held.
        /// </summary>
        ComplementaryFilter lowPassedSkatingCorrection = new ComplementaryFilter(0.92f);
        /// <summary>
        /// Smoothed horizontal offset subtracted from the foot position to cancel sliding.
        /// </summary>
        ComplementaryFilterVector3 storedErrorVector3 = new ComplementaryFilterVector3(0.95f);

        public PoseOutputFilter(DeviceTrackingAlgorithm _trackingAlgo)
        {
            this.trackingAlgorithm = _trackingAlgo;
        }

        public Pose GetOutput(DualTimestamp predictionTimestamp, out Vector3 velocity)
        {
            // The prediction timestamp is not used; the last stored pose and velocity are returned
            // as they are.
            velocity = this.lastVelocity;
            return this.lastPose;
        }

        public void Update(DualTimestamp currentEstimationTimestamp, Pose pose, Vector3 currentVelocity)
        {
            if (DualTimestamp.IsDeviceTimeComparisonSafe(lastEstimationTimestamp, currentEstimationTimestamp))
            {
                // A zero step means the same sample again and is ignored. A negative step is
                // logged and dropped, and no state changes in either case.
                double dt = DualTimestamp.DeviceFromTo(lastEstimationTimestamp, currentEstimationTimestamp).TotalMilliseconds;
                if (dt == 0) return;
                if (dt < 0)
                {
                    MasterLogger.LogEvent(trackingAlgorithm.device.deviceID, MasterLogger.MasterLoggerEventType.PoseOutputFilterTimeBackwards, "", "Update");
                    return;
                }
            }
            TimeSpan dt_sys = DualTimestamp.SystemFromTo(lastEstimationTimestamp, currentEstimationTimestamp);

            //automatic feet adjustments
            AssignedDeviceRole myRole = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(this.trackingAlgorithm.device.deviceID);
            bool IsThisDeviceAFoot = AssignedDevicesProfile.IsRoleFoot(myRole);
            Pose workingPose = new Pose(pose.position, pose.rotation);

            if (!IsThisDeviceAFoot)
            {
                // Non-foot devices never keep a floor-contact state.
                SetFeetIsNowNOTInFloor();
            }
            if (IsThisDeviceAFoot && this.floorHeightInitialized &&
                StaticData.gameEnvironmentHandler.gameEnvironmentSettings.enableFeetAnchoring &&
                this.trackingAlgorithm.settings.applyAntiFeetSkating)
            {
                ApplyAntiFeetSkating(workingPose, ref currentVelocity, dt_sys);
            }
            // Clipping runs after anti-skating, so the floor clamp decides the final height.
            if (IsThisDeviceAFoot && this.floorHeightInitialized &&
                StaticData.gameEnvironmentHandler.gameEnvironmentSettings.enableFloorGuard &&
                this.trackingAlgorithm.settings.applyAntiFeetClipping)
            {
                ApplyAntiFeetClipping(workingPose, ref currentVelocity);
            }

            //apply output filtering
            bool updateSuccess = false;
            // A system-time gap of 0.5 s or more skips filtering, so the filter never smooths
            // across a long gap.
            if (this.trackingAlgorithm.settings.outputFilteringEnabled && StaticData.gameEnvironmentHandler.gameEnvironmentSettings.outputFilteringStrengthPercent > 0f && ShouldMyRoleBeFiltered(myRole)
                && DualTimestamp.SystemFromTo(lastEstimationTimestamp, currentEstimationTimestamp).TotalSeconds < 0.5)
            {
                updateSuccess = UpdateFilter_LowPass(workingPose, currentVelocity, dt_sys, myRole);
            }
            else
            {
                updateSuccess = UpdateFilter_NoFiltering(workingPose, currentVelocity);
                // Resetting the filter to the raw position makes the next filtered update start
                // from the current output instead of a stale state.
                this.positionFilter.SetToValue(workingPose.position);
            }

            //at the end finish update
            if (updateSuccess)
            {
                // A failed filter update keeps the old timestamp, so the next dt also covers this
                // sample.
                this.lastEstimationTimestamp = currentEstimationTimestamp;
            }
            // Recorded even when the update failed, so the fallback vertical speed always uses the
            // latest raw step.
            this.previousInputPose.position = pose.position;
            this.previousInputPose.rotation = pose.rotation;
        }

        bool ShouldMyRoleBeFiltered(AssignedDeviceRole myRole)
        {
            //filtering exceptions
            if (AssignedDevicesProfile.IsRoleController(myRole) && StaticData.gameEnvironmentHandler.gameEnvironmentSettings.controllersIgnoreOutputFiltering)
                return false;
            if (AssignedDevicesProfile.IsRoleFloatingTracker(myRole) && StaticData.gameEnvironmentHandler.gameEnvironmentSettings.floatingTrackersIgnoreOutputFiltering)
                return false;
            return true;
        }

        void SetFeetIsNowInFloor(Pose currentPose)
        {
            this.isFeetInFloor = true;
            feetLockPosition = currentPose.position;
            this.lastFeetEnterFloorTimestamp = DualTimestamp.Now();
        }
        void SetFeetIsNowNOTInFloor()
        {
            this.isFeetInFloor = false;
        }

        void UpdateIsInFloor(Pose workingPose)
        {
            if (this.isFeetInFloor)
            {
                // Example: with the floor at 0, contact begins at Y ≤ 0.03 and ends at Y > 0.045;
                // between those heights the previous state holds.
                if (workingPose.position.Y > floorHeight + 0.045f)
                {
                    SetFeetIsNowNOTInFloor();
                }
            }
            else
            {
                if (workingPose.position.Y <= floorHeight + 0.03f)
                {
                    SetFeetIsNowInFloor(workingPose);
                }
            }
        }

        bool UpdateFilter_LowPass(Pose workingPose, Vector3 currentVelocity, TimeSpan dt, AssignedDeviceRole myRole)
        {
            float cutoffFreq = GetCutoffFrequency(myRole);
            this.positionFilter.UpdateCutoffFrequency(cutoffFreq);

            // On failure, lastPose and lastVelocity keep their previous values.
            if (!this.positionFilter.Update(workingPose.position, (float)dt.TotalSeconds))
            {
                return false;
            }

            this.lastPose = new Pose(positionFilter.Value, workingPose.rotation);
            this.lastVelocity = currentVelocity;

            return true;
        }

        float GetCutoffFrequency(AssignedDeviceRole myRole)
        {
            //range interpretation
            float MIN = 1f;
            float MAX = 50f;
            float arbitraryMainFilteringStrengthMultiplier = this.trackingAlgorithm.settings.filteringStrengthPercentMultiplier;

            // User setting
            float input = StaticData.gameEnvironmentHandler.gameEnvironmentSettings.outputFilteringStrengthPercent / 100f * arbitraryMainFilteringStrengthMultiplier;
            input = Math.Clamp(input, 0f, 1f);
            // Logarithmic map from strength to cutoff frequency: 0 gives 50 Hz and 1 gives 1 Hz.
            // Example: 50% with a multiplier of 1 gives sqrt(50) ≈ 7.07 Hz.
            float skewedCutoffFreq = MIN * (float)Math.Pow(MAX / MIN, 1 - input);//interpolation logarithmic
            return skewedCutoffFreq;
        }

        bool UpdateFilter_NoFiltering(Pose workingPose, Vector3 currentVelocity)
        {
            this.lastPose = workingPose;
            this.lastVelocity = currentVelocity;

            return true;
        }

        void ApplyAntiFeetSkating(Pose workingPose, ref Vector3 currentVelocity, TimeSpan dt)
        {
            double InFloorCorrection = trackingAlgorithm.frictionRelaxer.GetOutput(FrictionRelaxer.RelaxerMode.FeetSkating, false);

            // gain is 1 within 30 mm of the floor and falls to 0 at 45 mm. floorCorrection is 0
            // for relaxer outputs up to 0.75 and rises to 1 at 1.
            float gain = (float)MagneticPositionGainEstimator.LinearMapping(workingPose.position.Y - floorHeight, 30f / 1000f, 45f / 1000f, 1f, 0f);
            float floorCorrection = (float)MagneticPositionGainEstimator.LinearMapping(InFloorCorrection, 0.75f, 1f, 0f, 1f);
            // 1 only while the time since the last stomp lies strictly between 0 and the override
            // time in milliseconds.
            float stompTimeMultiplier = (float)MagneticPositionGainEstimator.BandPassThreshold(DualTimestamp.SystemFromToNow(lastFeetStompTimestamp).TotalMilliseconds, 0f, StaticData.gameEnvironmentHandler.gameEnvironmentSettings.anchoringOverrideTimeMS, 0f, 1f);

            float minimumVelocity = 0.12f;//m/s
            float nonVerticalVelocity = GetNonVerticalComponents(currentVelocity).Length() > minimumVelocity ? 1 : 0;
            // floorHoldFactor = gain − (floorCorrection − antiSlide), with each difference clamped
            // to 0–1. Example: on the floor with relaxer output 1 and outside the stomp window,
            // the hold is 0. Inside the window and slower than 0.12 m/s, the hold is 1. With a
            // relaxer output of 0.75 or less, the hold equals gain.
            float antiSlideCorrection = Math.Clamp(stompTimeMultiplier - (float)nonVerticalVelocity, 0f, 1f);

            float gainFeetSkate = Math.Clamp(floorCorrection - antiSlideCorrection, 0f, 1f);//reduce x and z gains to zero when they need the floor hold

            float floorHoldFactor = Math.Clamp(gain - gainFeetSkate, 0f, 1f);


            UpdateIsInFloor(workingPose);

            // A falling hold is applied five times, so releases are followed faster than
            // engagements. Within the stomp window a 0.5 alpha is used instead.
            if (floorHoldFactor < this.lowPassedSkatingCorrection.Value)
            {
                for (int i = 0; i < 5; i++)
                    this.lowPassedSkatingCorrection.Update(floorHoldFactor);
            }
            else if (stompTimeMultiplier > 0)
            {
                this.lowPassedSkatingCorrection.UpdateWithAlternativeAlpha(floorHoldFactor, 0.5f);
            }
            else
            {
                this.lowPassedSkatingCorrection.Update(floorHoldFactor);
            }

            // With no velocity supplied, vertical speed comes from the raw height change over dt.
            float currentVerticalVelocity = currentVelocity == Vector3.Zero ? (workingPose.position.Y - previousInputPose.position.Y) / (float)dt.TotalSeconds : currentVelocity.Y;
            // A stomp is recorded only when the relaxer reports one within 100 ms, the foot is
            // within 30 mm of the floor, and it moves down at 0.05 or faster.
            if (this.trackingAlgorithm.frictionRelaxer.JustStomped(TimeSpan.FromMilliseconds(100)) && gain == 1 && currentVerticalVelocity <= -0.05)
            {
                lastFeetStompTimestamp = DualTimestamp.Now();
            }

            float lowPassedCorrection = this.lowPassedSkatingCorrection.Value;

            // The error is horizontal movement since the last output pose.
            float xError = workingPose.position.X - lastPose.position.X;
            float zError = workingPose.position.Z - lastPose.position.Z;

            // Above 0.95 the offset tracks the error with alpha 0.25 and horizontal velocity is
            // zeroed. Otherwise the error is scaled by the square of the hold, so a hold of 0.5
            // gives 0.25 and the offset decays as the hold drops.
            if (lowPassedCorrection > 0.95f)
            {
                this.storedErrorVector3.UpdateWithAlternativeAlpha(new Vector3(xError, 0f, zError), 0.25f);
                currentVelocity.X = 0;
                currentVelocity.Z = 0;
            }
            else
            {
                this.storedErrorVector3.Update(new Vector3(xError, 0f, zError) * (float)Math.Pow(lowPassedCorrection, 2));
            }

            workingPose.position.X = workingPose.position.X - this.storedErrorVector3.Value.X;
            workingPose.position.Z = workingPose.position.Z - this.storedErrorVector3.Value.Z;
        }

        Vector3 GetNonVerticalComponents(Vector3 currentVelocity) => new Vector3(currentVelocity.X, 0.0f, currentVelocity.Z);

        void ApplyAntiFeetClipping(Pose workingPose, ref Vector3 currentVelocity)
        {
            // Example: a floor at 0.02 m with a 10 mm guard offset gives a minimum height of 0.03
            // m.
            float correctedFloorHeight = floorHeight + StaticData.gameEnvironmentHandler.gameEnvironmentSettings.floorGuardOffsetMM / 1000f;

            if (workingPose.position.Y < correctedFloorHeight)
            {
                workingPose.position.Y = correctedFloorHeight;
                // A clamped foot keeps only upward vertical velocity.
                currentVelocity.Y = Math.Max(0, currentVelocity.Y);
            }
        }

        public DualTimestamp GetTimestamp() => this.lastEstimationTimestamp;

        /// <summary>
        /// Floor height and the skating filters are left as they are; only the output, the
        /// timestamp and the contact flag are cleared.
        /// </summary>
        public void ResetLight()
        {
            this.lastVelocity = Vector3.Zero;
            this.lastPose = Pose.Identity;
            this.lastEstimationTimestamp = DualTimestamp.MinValue;
            this.positionFilter.SetToValue(lastPose.position);
            this.isFeetInFloor = false;
        }

        public void SetFloorState(Pose currentState)
        {
            // The floor height is the Y of the given pose.
            floorHeight = currentState.position.Y;
            trackerRotationWhenPlantedInFloor = currentState.rotation;
            floorHeightInitialized = true;

            MasterLogger.Info(this.trackingAlgorithm, $"Floor position set. Floor height: {floorHeight:f3}");
        }

        public void DisableFloorState()
        {
            this.floorHeightInitialized = false;

            MasterLogger.Info(this.trackingAlgorithm, "Floor position disabled.");
        }
    }
}
