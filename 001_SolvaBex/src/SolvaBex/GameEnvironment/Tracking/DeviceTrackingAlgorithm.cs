/*
 * Fuses IMU samples and magnetic TX/RX measurements into one device's pose, using one extended
 * Kalman filter for position and one for rotation. HandleIMUData advances both filters per sample,
 * estimates an accelerometer bias while the friction relaxer reports little motion, and then
 * retries queued magnetic updates. HandleMagneticData queues a measurement, and
 * HandleMagneticData_INTERNAL validates it, solves the TX-to-RX pose, settles the hemisphere from
 * a history of relative positions and feeds the result back as a reference. For feet in 6DOF+ mode
 * the reference comes from the leg tracker through forward kinematics, whose offsets are fitted
 * with ALGLIB's derivative-free optimizer and stored as JSON files. State changes on the IMU and
 * magnetic paths happen under the coordinator's recentering-prevention lock, taken before the
 * instance lock.
 */
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;
using SolvaBex.GameEnvironment.Tracking.Filters;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using CyviTor;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;
using CalnoNor.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDevicesProfile;


namespace SolvaBex.GameEnvironment.Tracking {
	/// <summary>
	/// Holds the tracking state of one device. Peers are reached through their role handlers'
	/// trackingSystem, so during a magnetic update or a 6DOF+ leg lookup one instance reads
	/// another's filters and timestamps.
	/// </summary>
	public class DeviceTrackingAlgorithm {
		public readonly GameEnvironmentDevice device;
		public readonly TrackingAlgorithmSettings settings;

		/// <summary>
		/// Shared with both Kalman filters through their constructors and fed world-frame
		/// acceleration from HandleIMUData. Its output, compared against
		/// MAX_METAL_ERROR_SCORE_TO_IGNORE_EMF_TRACKING, decides whether the accelerometer bias
		/// low-pass gets real samples or zeros.
		/// </summary>
		public FrictionRelaxer frictionRelaxer = new FrictionRelaxer();

		/// <summary>
		/// The position filter's world-frame input is rotated by the rotation filter's output.
		/// HandleIMUData reads that rotation before feeding position and gives the rotation filter
		/// its gyro delta afterwards.
		/// </summary>
		EKFRotationFilter<MagneticRotationGainEstimator> rotationKalman;
		EKFPositionFilter<MagneticPositionGainEstimator> positionKalman;

		/// <summary>
		/// Used on the 6DOF+ foot paths. It integrates gyro deltas, receives the foot's Madgwick
		/// orientation with gravity seen from the leg, and takes global yaw from magnetic solutions
		/// whose metal score is low enough.
		/// </summary>
		PartialMadComplimentaryFilter madComplimentaryFilter = new PartialMadComplimentaryFilter();

		/// <summary>
		/// Second-stage smoothing read by the WithTricksAndFiltering getters; DoVRCalibration sets
		/// its floor state and VRCalibrationStart clears it.
		/// </summary>
		PoseOutputFilter outputFilter;

		/// <summary>
		/// Timestamp of the newest IMU sample applied. Magnetic data whose own-device timestamp is
		/// later is deferred, and HMD-style references are stamped with this value.
		/// </summary>
		DualTimestamp currentEstimationTimestamp;
		/// <summary>
		/// Set at the end of HandleIMUData, after both filters and the 6DOF+ step have run.
		/// </summary>
		DualTimestamp lastAcceptedAndProcessedIMUTimestamp;
		/// <summary>
		/// Updated by magnetic, HMD and 6DOF+ references and also by
		/// SimulateReferencePositionInput; IMU dead reckoning is accepted for maxDeadReckoningTime
		/// after it.
		/// </summary>
		DualTimestamp lastReferencePositionTimestamp;
		/// <summary>
		/// Time of the last magnetic reference accepted while not banned; the instant-unban test
		/// measures elapsed time from it.
		/// </summary>
		DualTimestamp lastReferencePositionTimestampWhereUnbanned;
		/// <summary>
		/// Like lastReferencePositionTimestamp but not updated by SimulateReferencePositionInput,
		/// so IsAcceptingIMUUpdatesNO_FAKE_REFERENCE_UPDATES_SystemTSOnlyUsed sees real references
		/// only.
		/// </summary>
		DualTimestamp lastREALReferencePositionTimestamp;
		/// <summary>
		/// Pose updates count as banned until system time passes this value. HandleIMUData pushes
		/// it 0.6 s past the IMU timestamp when dead reckoning runs out, and an instant unban sets
		/// it to MinValue.
		/// </summary>
		DualTimestamp startupBannedUntil;
		/// <summary>
		/// Raw magnetic position of the last reference accepted while unbanned; a new solution
		/// close to it lifts a ban early.
		/// </summary>
		Vector3 lastUnbannedPosition;

		/// <summary>
		/// Pose of the other device of the magnetic pair at the last measurement that passed the
		/// radius check. Hemisphere history vectors and the mirrored output are measured from it,
		/// and it stays unset until such a measurement arrives.
		/// </summary>
		Pose lastMagneticOriginIMUPose;
		DualTimestamp lastMagneticOriginIMUPoseTimestamp = DualTimestamp.MinValue;

		/// <summary>
		/// When set, the next magnetic update reaching the hemisphere step switches hemisphere
		/// whatever the certainty, then clears the flag.
		/// </summary>
		public bool forceHemisphereChangeOnce = false;

		// Private for the moment...
		Magnetic1979 algorithm1979 = new Magnetic1979();

		/// <summary>
		/// Product of the gyro deltas received while IMU is enabled since ResetRAWGyro, normalized
		/// per sample. It bypasses both filters and is updated even for devices fixed at origin.
		/// </summary>
		public Quaternion RAWIntegratedGyro = Quaternion.Identity;

		/// <summary>
		/// Sentinel meaning no current jump count. Reset sets it, it is returned when the last
		/// reference is stale, and it is excluded when picking devices to shift along with a
		/// hemisphere switch.
		/// </summary>
		public const int JUMP_COUNT_INVALID_MAX = 99999999;
		int lastMagneticPositionJumpCount = JUMP_COUNT_INVALID_MAX;

		/// <summary>
		/// Times of the last saturated accelerometer, saturated gyro and likely hardware
		/// interference. The magnetic gain estimator receives the system time elapsed since each.
		/// </summary>
		DualTimestamp lastAccelOutOfRange = DualTimestamp.MinValue;
		DualTimestamp lastGyroOurOfRange = DualTimestamp.MinValue;
		DualTimestamp lastHWInterferenceLikely = DualTimestamp.MinValue;

		/// <summary>
		/// Low-passed accelerometer magnitude and gyro angular rate, plus the low-passed metal
		/// score; their current values go into the magnetic gain estimator input.
		/// </summary>
		ButterworthFilter accelLinearValuesLP = new ButterworthFilter(0.13f, 100, ButterworthFilter.PassType.Lowpass);
		ButterworthFilter gyroLinearValuesLP = new ButterworthFilter(0.13f, 100, ButterworthFilter.PassType.Lowpass);
		ButterworthFilter metalScoreLP = new ButterworthFilter(0.1f, 10, ButterworthFilter.PassType.Lowpass);

		/// <summary>
		/// The integral is a leaky sum of hemisphere certainties compared against
		/// HEMISPHERE_CHANGE_THRESHOLD. The instantaneous value is a faster average that withdraws
		/// hemisphere assurance when it rises above 0.25.
		/// </summary>
		float smoothHemiphereValueIntegral = 0;
		float smoothHemiphereValueInstantaneousChange = 0;

		/// <summary>
		/// Relative position history for the hemisphere test, with the newest entry at index 0
		/// through PushFront. It is cleared on a hemisphere switch or a manual offset, since the
		/// stored vectors predate the change.
		/// </summary>
		CalnoNor.CircularBuffer<MagneticTrackingUpdateHistory> magneticHistoryBuffer = new CalnoNor.CircularBuffer<MagneticTrackingUpdateHistory>(100);

		/// <summary>
		/// A solver radius above this rejects the measurement as InvalidRange.
		/// </summary>
		public const float MAX_MAGNETIC_RADIUS = 1.65f;
		public const int MAX_MAGNETIC_ITERATIONS = 100;
		/// <summary>
		/// A metal score above this rejects the measurement. The same number gates the
		/// accelerometer bias estimate against the friction relaxer output.
		/// </summary>
		public const float MAX_METAL_ERROR_SCORE_TO_IGNORE_EMF_TRACKING = 0.9f;
		/// <summary>
		/// A leaky integral at or above this switches hemisphere; at or below its negative, the
		/// current hemisphere is confirmed.
		/// </summary>
		public const float HEMISPHERE_CHANGE_THRESHOLD = 1.0f;

		/// <summary>
		/// 6DOF+ feet pass magnetic yaw to the complementary filter only below this metal score.
		/// </summary>
		public const float MAX_METAL_ERROR_SCORE_6DOFPLUS_TO_ACCEPT_YAW_UPDATE = 1.5f;

		/// <summary>
		/// An instant unban after a ban needs the last unbanned reference within 6 s and a jump
		/// below 0.5 of the new position's length; see the unban step in
		/// HandleMagneticData_INTERNAL.
		/// </summary>
		readonly TimeSpan instantUnbanAfterSignalRecoveredMaxTime = TimeSpan.FromSeconds(6);
		readonly float instantUnbanAfterSignalRecoveredMaxDistanceMeters = 0.5f;

		/// <summary>
		/// Last accepted 3x3 field set, the rotation estimate at its time, and that time. A later
		/// measurement within 0.25 s is compared against a rotated copy of these to detect sign
		/// flips.
		/// </summary>
		float[] lastValidReferencePositionFields = new float[9];
		Quaternion lastValidReferencePositionFieldsRotation = Quaternion.Identity;
		DualTimestamp lastValidReferencePositionFieldsTimestamp = DualTimestamp.MinValue;

		/// <summary>
		/// True while the hemisphere is not confirmed. The copy saved before banning lets a quick
		/// unban restore the earlier state, and the 5 s limit decides whether that restore is
		/// allowed.
		/// </summary>
		bool needsMovementForHemisphereAccuracy = true;
		bool needsMeovementForHemisphereAccuracyBeforeBanning = true;
		readonly TimeSpan needsMovementForHemisphereAccuracyMaxTimeAfterNoReferenceUpdatesToBeOkAfterUnbanning = TimeSpan.FromSeconds(5);


		/// <summary>
		/// IMU dead reckoning continues for this long after the last reference. Past it,
		/// HandleIMUData zeroes velocity and bans pose updates, and
		/// GetLastReferencePositionJumpCount reports the sentinel.
		/// </summary>
		TimeSpan maxDeadReckoningTime = TimeSpan.FromSeconds(0.75);

		/// <summary>
		/// Set to true only by Load6DOFPlusCalibrationResults after a calibration file for the foot
		/// role was read.
		/// </summary>
		bool dof6PlusHasValidCalibrationLoaded = false;

		// Experimental, for fixing magnetic tracking jumps when an accelerometer saturates or is very noisy...
		ButterworthFilterVector3 accLowPassOnStaticOnlyToRemoveBias = new ButterworthFilterVector3(10, 100, ButterworthFilter.PassType.Lowpass);


		/// <summary>
		/// While true, 6DOF+ feet record samples instead of applying forward kinematics, and
		/// magnetic references still drive their filters.
		/// </summary>
		public bool in6DofPlusCalibrationMode = false;

		/// <summary>
		/// The foot IMU path appends samples here in calibration mode. Start6DOFPlusCalibration
		/// clears or reloads the list, and StopAndProcess6DOFPlusCalibration fits offsets to it.
		/// </summary>
		List<Dof6PlusCalibrationSample> dof6PlusCalibrationSamples = new List<Dof6PlusCalibrationSample>();

		/// <summary>
		/// One leg/foot observation: the measured leg-to-foot pose, the foot rotation relative to
		/// the leg taken from the complementary filter, and gravity in both output frames.
		/// </summary>
		public struct Dof6PlusCalibrationSample {
			public DateTime timestamp;
			public Pose Leg2Foot;
			public Quaternion madwickDelta;
			public Vector3 gravityInLegFrame;
			public Vector3 gravityInFeetFrame;
		}


		/// <summary>
		/// One IMU integration step. d_v and d_s are rotated into world space for the position
		/// filter, delta_q drives the rotation filter and the raw gyro, averageAccel's magnitude
		/// and deltaT feed the low-pass statistics, and the flags record saturation times.
		/// </summary>
		public record MagneticTracking_IMUData
	(Vector3 d_v,
	 Vector3 d_s,
	 Quaternion delta_q,
	 Quaternion referenceRotation,
	 Vector3 averageAccel,
	 DualTimestamp timestamp,
	 TimeSpan deltaT,
	 bool accelFullScaleDetected,
	 bool gyroFullScaleDetected);

		/// <summary>
		/// One magnetic measurement. fields holds nine values read as a 3x3 matrix row by row, and
		/// timestamp is the receiver's time of the reading.
		/// </summary>
		public record MagneticTracking_MagneticData
	(float[] fields,
	 bool isClipping,
	 bool HWinterferenceLikely,
	 DualTimestamp timestamp,
	 MagneticDebugDetailsStruct debugDetails);

		/// <summary>
		/// Result code and diagnostics of one magnetic update. Once the update stops being
		/// deferred, they are submitted to the receiver's debug results and to the debugging
		/// outputs.
		/// </summary>
		public struct MagneticInputResults {
			public MagneticInputResultEnum result;
			public bool accurateTimestampAvailable;
			public float metalErrorScore;
			public float fusionErrorScore;
			public int convergenceIterations;
			public float radius;
			public bool hemisphereSwitched;
			public bool hemisphereChangeCertaintyAvailable;
			public float hemisphereChangeCertainty;
			public float hemisphereChangeCertaintyAveraged;
			public TimeSpan deltaT;
			public TimeSpan processingTime;
			public int jumpCount;
			public float antiMetalFixApplyStrength;
			public float antiMetalFixAmount;
			public float antiMetalFixYawCorrection;

			[Flags]
			public enum MagneticInputResultEnum {
				None = 0,
				FieldsNotValid_VectorAngle = 1,
				FieldsNotValid_NaNs = 2,
				FieldsNotValid_Magnitude = 4,
				NotConvergedInTime = 8,
				InvalidRange = 16,
				MetalOverThreshold = 32,
				OK = 64,
				Disabled = 128,
				FixedAtOrigin = 256,
				MagneticDataInTheFuture = 512,
				SignalClipping = 1024,
				SignFlipped = 2048,
				NoTimingSync = 4096,
			}
		}

		/// <summary>
		/// Vector from the other device's pose to this device's solved pose, with both devices'
		/// timestamps for that measurement.
		/// </summary>
		public struct MagneticTrackingUpdateHistory {
			public Vector3 SRC_2_DST_GlobalFrame;
			public DualTimestamp timestamp;
			public DualTimestamp otherDeviceTimestamp;
		}

		/// <summary>
		/// Queue of up to 5 magnetic updates waiting for IMU time to catch up. PushFront adds the
		/// newest, so the oldest sits at the highest index.
		/// </summary>
		CalnoNor.CircularBuffer<MagneticTrackingDelayedUpdateData> delayedMagneticDataBuffer = new CalnoNor.CircularBuffer<MagneticTrackingDelayedUpdateData>(5);

		/// <summary>
		/// Arguments of one deferred magnetic update, plus the number of times it came back as
		/// MagneticDataInTheFuture.
		/// </summary>
		private record struct MagneticTrackingDelayedUpdateData {
			public MagneticTracking_MagneticData magneticData;
			public EmmiterRoleHandler emmiterRoleHandler;
			public MagneticReceiverRoleHandler receiverRoleHandler;

			public int newJumpCount;

			public int failedAttempts;
		}


		/// <summary>
		/// Role seen by the last AssignedDeviceRoleMaybeChanged call. It starts as Unassigned, so
		/// the first real role loads calibration.
		/// </summary>
		AssignedDeviceRole lastRole = AssignedDeviceRole.Unassigned;

		/// <summary>
		/// Both filters start at identity rotation and zero position and share the friction relaxer
		/// and settings; the output filter receives this instance.
		/// </summary>
		public DeviceTrackingAlgorithm(GameEnvironmentDevice _device, TrackingAlgorithmSettings _settings) {
			this.device = _device;
			this.settings = _settings;

			this.rotationKalman = new EKFRotationFilter<MagneticRotationGainEstimator>(Quaternion.Identity, frictionRelaxer, settings, new MagneticRotationGainEstimator(), _device.deviceID);
			this.positionKalman = new EKFPositionFilter<MagneticPositionGainEstimator>(Vector3.Zero, frictionRelaxer, settings, new MagneticPositionGainEstimator(), _device.deviceID);

			this.outputFilter = new PoseOutputFilter(this);
		}

		/// <summary>
		/// True in the DOF6PLUS profile mode when this device holds a foot role. It moves IMU
		/// handling, dead reckoning and magnetic handling onto the leg-driven path.
		/// </summary>
		public bool Is6DOFPlusFeetTracker() {
			return StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == EditableSettings.ProfileWorkingMode.DOF6PLUS && IsRoleFoot(StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID));
		}

		/// <summary>
		/// Per-sample IMU entry point. Under the coordinator lock and then the instance lock, it
		/// updates the raw gyro, saturation times and statistics, the bias estimate, then the
		/// position filter or the ban state, the friction relaxer and the rotation filter, the
		/// 6DOF+ step and the timestamps. Last, it retries deferred magnetic data that may now lie
		/// in the past.
		/// </summary>
		public void HandleIMUData(MagneticTracking_IMUData imuData) {
			using (StaticData.gameEnvironmentHandler.trackingCoordinator.GetTrackingRecenteringPreventionLock()) {
				lock (this) {

					// With IMU disabled nothing changes, not even the raw gyro.
					if (!settings.IMUEnabled) {
						return;
					}


					RAWIntegratedGyro = Quaternion.Normalize(RAWIntegratedGyro * imuData.delta_q);

					// While fixed, every IMU sample snaps the device back to identity pose with
					// the sample's reference rotation and marks the hemisphere confirmed. Deferred
					// magnetic data is not retried from this branch.
					if (IsFixedAtOrigin()) {
						UNSAFE_ForceSetPositionAndResetFilters(Pose.Identity, Vector3.Zero, imuData.referenceRotation);
						currentEstimationTimestamp = imuData.timestamp;
						needsMovementForHemisphereAccuracy = false;
						return;
					}


					if (imuData.accelFullScaleDetected) {
						lastAccelOutOfRange = imuData.timestamp;
					}
					if (imuData.gyroFullScaleDetected) {
						lastGyroOurOfRange = imuData.timestamp;
					}

					accelLinearValuesLP.Update(imuData.averageAccel.Length());
					// The rate fed to the low-pass is the delta rotation's angle divided by
					// deltaT; for example, 0.01 over 0.01 s gives 1.
					gyroLinearValuesLP.Update((float)((BRAREVELMath.AxisAngleOnlyAngle(imuData.delta_q)) / imuData.deltaT.TotalSeconds));

					// Bias estimation runs only while the friction relaxer output stays under 0.9
					// and the role allows it. Otherwise the filter is fed zeros, so its value
					// decays.
					if (frictionRelaxer.GetOutput(GetFrictionRelaxerMode()) < MAX_METAL_ERROR_SCORE_TO_IGNORE_EMF_TRACKING && this.ShouldLowPassIMUIfFrictionExists()) {
						// The per-axis clamp for the bias input scales with the sample period:
						// with deltaT 0.01 s it is 19.6133 / 100 × 0.01 ≈ 0.00196.
						float maxIMUMovementDrift = (float)(19.6133f / 100.0 * imuData.deltaT.TotalSeconds);
						Vector3 imuLowpassToUse = imuData.d_v;
						// Hack to force cut off the movement on static situation, in case pos and neg move aren't symmetrical
						imuLowpassToUse = BRAREVELMath.ClampVector(imuLowpassToUse, -maxIMUMovementDrift, maxIMUMovementDrift);
						accLowPassOnStaticOnlyToRemoveBias.Update(imuLowpassToUse);
					}
					else {
						accLowPassOnStaticOnlyToRemoveBias.Update(Vector3.Zero);
					}

					// The bias estimate is subtracted from d_v before the rotation into world
					// space. That rotation is the filter output before it has taken this sample's
					// gyro delta.
					Vector3 accInWorldSpace = Vector3.Transform(imuData.d_v - accLowPassOnStaticOnlyToRemoveBias.Value, rotationKalman.GetRotationOutput(TimeSpan.Zero));
					Vector3 posInWorldSpace = Vector3.Transform(imuData.d_s, rotationKalman.GetRotationOutput(TimeSpan.Zero));

					// Within maxDeadReckoningTime of the last reference, the position filter
					// integrates the sample; past it, velocity is zeroed and pose updates are
					// banned.
					if (IsAcceptingIMUUpdates_SystemTSOnlyUsed(imuData.timestamp)) {
						positionKalman.InputIMUSample(
								accInWorldSpace,
								posInWorldSpace,
								imuData.deltaT,
								imuData.timestamp,
								imuData.accelFullScaleDetected,
								imuData.gyroFullScaleDetected);
					}
					else {
						positionKalman.SetVelocityManually(Vector3.Zero);

						// The pre-ban hemisphere state is saved only on the step into a ban, so
						// repeated stale samples do not overwrite it with the true value set
						// below.
						if (!IsPoseUpdateBanned()) {
							needsMeovementForHemisphereAccuracyBeforeBanning = this.needsMovementForHemisphereAccuracy;
						}
						// Every stale sample pushes the ban 0.6 s past its own timestamp, so the
						// ban ends 0.6 s after the last stale sample.
						startupBannedUntil = imuData.timestamp.AddTimeSpan(TimeSpan.FromSeconds(0.6));

						currentEstimationTimestamp = imuData.timestamp;
						needsMovementForHemisphereAccuracy = true;
					}

					// d_v divided by deltaT gives the acceleration the friction relaxer takes; for
					// example, 0.001 over 0.01 s gives 0.1.
					frictionRelaxer.UpdateAccel(accInWorldSpace / ((float)imuData.deltaT.TotalSeconds));

					rotationKalman.InputIMUSample(imuData.delta_q, imuData.referenceRotation, imuData.deltaT, imuData.timestamp);

					// For 6DOF+ feet, the leg tracker supplies a reference pose for this sample
					// right after the rotation filter has taken its gyro delta.
					if (Is6DOFPlusFeetTracker()) {
						Handle6DOFPlusFeetTracker_HandleIMUData(imuData);
					}

					this.currentEstimationTimestamp = imuData.timestamp;

					lastAcceptedAndProcessedIMUTimestamp = imuData.timestamp;

					// Retrying here applies magnetic data that arrived ahead of the IMU as soon as
					// currentEstimationTimestamp reaches it.
					TryProcessDelayedMagneticUpdates();
				}
			}

		}

		/// <summary>
		/// Returns false for TX devices and Floating roles in the DOF6 and DOF6PLUS modes, and true
		/// otherwise; false stops the accelerometer bias estimate.
		/// </summary>
		bool ShouldLowPassIMUIfFrictionExists() {
			if (StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == EditableSettings.ProfileWorkingMode.DOF6 || StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == EditableSettings.ProfileWorkingMode.DOF6PLUS) {
				if (device.deviceType == DeviceType.TX) {
					return false;
				}
				if (StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID) == AssignedDeviceRole.Floating) {
					return false;
				}
			}


			return true;
		}

		/// <summary>
		/// Acts only on TX devices. In DOF6PLUS mode, every connected foot that reports as a 6DOF+
		/// tracker runs its quick recentering on the thread pool, and 150 ms after those tasks end
		/// a standing mini VR calibration runs. Returns true without waiting for that chain, and
		/// false for other device types.
		/// </summary>
		public bool DoUserQuickCalibrationWork() {
			if (device.deviceType == DeviceType.TX) {
				List<Task> tasks = new List<Task>();
				if (StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == EditableSettings.ProfileWorkingMode.DOF6PLUS) {
					if (StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDeviceRole.LeftFoot, out uint leftFoot) && StaticData.gameEnvironmentHandler.TryGetDeviceByID(leftFoot, out GameEnvironmentDevice leftFootDevice) && leftFootDevice.Status == GameEnvironmentDevice.DeviceStatus.Connected && leftFootDevice?.tracking_RoleHandler?.trackingSystem?.Is6DOFPlusFeetTracker() == true) {
						tasks.Add(Task.Run(() => leftFootDevice.tracking_RoleHandler.trackingSystem.Do6DOFPLusQuickRecenteringWork()));
					}
					if (StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDeviceRole.RightFoot, out uint rightFoot) && StaticData.gameEnvironmentHandler.TryGetDeviceByID(rightFoot, out GameEnvironmentDevice rightFootDevice) && rightFootDevice.Status == GameEnvironmentDevice.DeviceStatus.Connected  && rightFootDevice?.tracking_RoleHandler?.trackingSystem?.Is6DOFPlusFeetTracker() == true) {
						tasks.Add(Task.Run(() => rightFootDevice.tracking_RoleHandler.trackingSystem.Do6DOFPLusQuickRecenteringWork()));
					}
				}

				// WhenAll on an empty list completes at once, so the mini VR calibration also runs
				// when no foot qualified.
				Task.WhenAll(tasks).ContinueWith(async p => {
					await Task.Delay(150); // Give a little time to complete... So next VR calibration has updated feet info
					StaticData.gameEnvironmentHandler.trackingCoordinator.DoStandingMiniVRCalibration();
				});
				return true;
			}
			return false;
		}

		/// <summary>
		/// Chains the leg-to-joint offset, the foot rotation (with legToCalibRotation before it and
		/// inverse postFeetRotation after it) and the joint-to-tracker offset. The chain is
		/// re-expressed relative to legToCalibRotation, followed by postFeetRotation, and applied
		/// to legTrackerPose. The calibration fits call it with Pose.Identity as the leg pose and
		/// compare the result's position with a sample's Leg2Foot.
		/// </summary>
		public static Pose Do6DOFPlusForwardKinematics(Pose legTrackerPose, Quaternion rotationToUse, Dof6PlusCalibrationDataRuntime calibrationRuntimeData) {
			Quaternion newQuat = calibrationRuntimeData.legToCalibRotation.rotation * rotationToUse * Quaternion.Inverse(calibrationRuntimeData.postFeetRotation.rotation);
			Pose poseAndFixedOffset = calibrationRuntimeData.legToJoint.AddLocalPose(new Pose(Vector3.Zero, newQuat))
				.AddLocalPose(calibrationRuntimeData.jointToTracker);


			Pose pose90AndFixed = Pose.FromTo(calibrationRuntimeData.legToCalibRotation, poseAndFixedOffset)
				.AddLocalPose(calibrationRuntimeData.postFeetRotation);

			return legTrackerPose.AddLocalPose(pose90AndFixed);
		}
		


		/// <summary>
		/// Uses the same coordinator-then-instance lock order as HandleIMUData. An entry still in
		/// the future stops the pass and is retried later, unless this is its sixth failure; then
		/// it is dropped and the pass moves on toward newer entries. Entries with any other result
		/// are removed and published to the receiver's debug results and this device's debugging
		/// outputs.
		/// </summary>
		void TryProcessDelayedMagneticUpdates() {
			using (StaticData.gameEnvironmentHandler.trackingCoordinator.GetTrackingRecenteringPreventionLock()) {
				lock (this) {
					// Walks the buffer from the back (oldest entry); an entry that stays queued ends
					// the pass, so PopBack always removes the entry just handled.
					for (int i = delayedMagneticDataBuffer.Count() - 1; i >= 0; i--) {
						var delayedData = delayedMagneticDataBuffer[i];
						var results = HandleMagneticData_INTERNAL(delayedData.magneticData, delayedData.emmiterRoleHandler, delayedData.receiverRoleHandler, delayedData.newJumpCount);
						if (results.result == MagneticInputResults.MagneticInputResultEnum.MagneticDataInTheFuture) {
							delayedData.failedAttempts++;
							MasterLogger.Debug(this, "Magnetic delayed update proceess failed once");
							if (delayedData.failedAttempts > 5) {
								MasterLogger.Warn(this, "Failed to process delayed magnetic update");
								delayedMagneticDataBuffer.PopBack();
							}
							else {
								// The entry is a copy, so the count is stored back.
								delayedMagneticDataBuffer[i] = delayedData;
								break;
							}
						}
						else {
							delayedMagneticDataBuffer.PopBack();
							// We can handle it now...
							delayedData.receiverRoleHandler.lastMagneticDebugResults.SubmitChanges(results);
							device.tracking_RoleHandler.debuggingOutputs.Value.AddMagneticReception(delayedData.magneticData.timestamp, results, needsMovementForHemisphereAccuracy);
						}
					}
				}
			}
		}

		/// <summary>
		/// Estimates whether the magnetic solution sits in the wrong hemisphere. It takes three
		/// history samples at least 50 ms apart, requires both devices' spans to be at most 1 s
		/// with sections of at least 20 ms, and integrates both IMUs over the two sections. It then
		/// checks whether the measured relative motion fits the IMU motion better as measured or
		/// when mirrored. A positive certainty favours switching, a negative one confirms the
		/// current hemisphere, and false means no usable estimate.
		/// </summary>
		public bool TryGetHemisphereChangeCertainty_MagneticTracking(out float certainty, DeviceTrackingAlgorithm otherTrackingAlgorithm) {
			certainty = 0;
		
			if (!GetThreeLastMagneticPositions(TimeSpan.FromMilliseconds(50), out MagneticTrackingUpdateHistory newestSample, out MagneticTrackingUpdateHistory sampleMiddle, out MagneticTrackingUpdateHistory oldestSample)) {
				return false;
			}

			// Check tracking status and timing moment limites. We can't use continuos periods of corrections
			Vector3 currentSample = oldestSample.SRC_2_DST_GlobalFrame;
			Vector3 previousSample = sampleMiddle.SRC_2_DST_GlobalFrame;
			Vector3 oldSample = newestSample.SRC_2_DST_GlobalFrame;

			DualTimestamp currentSampleTime = oldestSample.timestamp;
			DualTimestamp previousSampleTime = sampleMiddle.timestamp;
			DualTimestamp oldSampleTime = newestSample.timestamp;

			DualTimestamp currentSampleTime_Other = oldestSample.otherDeviceTimestamp;
			DualTimestamp previousSampleTime_Other = sampleMiddle.otherDeviceTimestamp;
			DualTimestamp oldSampleTime_Other = newestSample.otherDeviceTimestamp;

			// Each device's timestamps must be comparable. A total span over 1000 ms, or a section
			// under 20 ms, gives no estimate: sections of 30 ms and 25 ms pass, while 30 ms and 15
			// ms do not.
			bool thisDeviceTimestampOk = DualTimestamp.IsDeviceTimeComparisonSafe(currentSampleTime, oldSampleTime);
			if (thisDeviceTimestampOk) {
				var totalTimeBetweenSamples = DualTimestamp.DeviceFromTo(currentSampleTime, oldSampleTime);
				if (totalTimeBetweenSamples.TotalMilliseconds <= 1000) {
					// Make sure that both sections are not too short
					var deltaTSection1 = DualTimestamp.DeviceFromTo(currentSampleTime, previousSampleTime);
					var deltaTSection2 = DualTimestamp.DeviceFromTo(previousSampleTime, oldSampleTime);
					if (deltaTSection1.TotalMilliseconds < 20 || deltaTSection2.TotalMilliseconds < 20) {
						return false;
					}
				}
				else {
					return false;
				}
			}
			else {
				return false;
			}

			{
				var otherDeviceTimestampOk = DualTimestamp.IsDeviceTimeComparisonSafe(currentSampleTime_Other, oldSampleTime_Other);
				if (otherDeviceTimestampOk) {
					var totalTimeBetweenSamples = DualTimestamp.DeviceFromTo(currentSampleTime_Other, oldSampleTime_Other);
					if (totalTimeBetweenSamples.TotalMilliseconds <= 1000) {
						// Make sure that both sections are not too short
						var deltaTSection1 = DualTimestamp.DeviceFromTo(currentSampleTime_Other, previousSampleTime_Other);
						var deltaTSection2 = DualTimestamp.DeviceFromTo(previousSampleTime_Other, oldSampleTime_Other);
						if (deltaTSection1.TotalMilliseconds < 20 ||
							deltaTSection2.TotalMilliseconds < 20) {
							return false;
						}
					}
					else {
						return false;
					}
				}
				else {
					return false;
				}
			}


			MasterLogger.Debug($"Doing hemisphere changing work. Pos1: {currentSample}, Pos2: {previousSample}, Pos3: {oldSample}, t2-t1: {DualTimestamp.DeviceFromTo(currentSampleTime, previousSampleTime)}, t3-t2: {DualTimestamp.DeviceFromTo(previousSampleTime, oldSampleTime)}");

			float timeBetweenCurrentSampleAndPreviousSample = (float)DualTimestamp.DeviceFromTo(currentSampleTime, previousSampleTime).TotalSeconds;
			float timeBetweenPreviousSampleAndOldSample = (float)DualTimestamp.DeviceFromTo(previousSampleTime, oldSampleTime).TotalSeconds;


			float timeBetweenCurrentSampleAndOldSample = (float)DualTimestamp.DeviceFromTo(currentSampleTime, oldSampleTime).TotalSeconds;


			Vector3 d_v_SRCdevice = Vector3.Zero;
			Vector3 d_s_SRCdevice = Vector3.Zero;
			Vector3 d_v_DSTdevice = Vector3.Zero;
			Vector3 d_s_DSTdevice = Vector3.Zero;

			// A device fixed at origin contributes zero IMU motion instead of integrating its
			// filter.
			if (!IsFixedAtOrigin()) {
				if (!positionKalman.GetIntegratedIMUOverTimePeriod(currentSampleTime, previousSampleTime, out d_v_SRCdevice, out d_s_SRCdevice, out _, out _)) {
					return false;
				}
				if (!positionKalman.GetIntegratedIMUOverTimePeriod(previousSampleTime, oldSampleTime, out d_v_DSTdevice, out d_s_DSTdevice, out _, out _)) {
					return false;
				}
			}


			Vector3 d_v_SRC_OTHERdevice = Vector3.Zero;
			Vector3 d_s_SRC_OTHERdevice = Vector3.Zero;
			Vector3 d_v_DST_OTHERdevice = Vector3.Zero;
			Vector3 d_s_DST_OTHERdevice = Vector3.Zero;
			if (!otherTrackingAlgorithm.IsFixedAtOrigin()) {
				if (!otherTrackingAlgorithm.positionKalman.GetIntegratedIMUOverTimePeriod(currentSampleTime_Other, previousSampleTime_Other, out d_v_SRC_OTHERdevice, out d_s_SRC_OTHERdevice, out _, out _))
				{
					return false;
				}
				if (!otherTrackingAlgorithm.positionKalman.GetIntegratedIMUOverTimePeriod(previousSampleTime_Other, oldSampleTime_Other, out d_v_DST_OTHERdevice, out d_s_DST_OTHERdevice, out _, out _))
				{
					return false;
				}
			}



			// Relative IMU motion of this device against the other over each section, as velocity
			// change and as displacement.
			Vector3 SRC_2_SRC_OTHER_movement_v = d_v_SRCdevice - d_v_SRC_OTHERdevice;
			Vector3 SRC_2_SRC_OTHER_movement_s = d_s_SRCdevice - d_s_SRC_OTHERdevice;

			Vector3 DST_2_DST_OTHER_movement_v = d_v_DSTdevice - d_v_DST_OTHERdevice;
			Vector3 DST_2_DST_OTHER_movement_s = d_s_DSTdevice - d_s_DST_OTHERdevice;

			Vector3 currentToPreviousSample = (previousSample - currentSample);
			Vector3 previoustoOldSample = (oldSample - previousSample);

			// The forward prediction is the measured relative displacement minus the IMU relative
			// displacement, per second, plus the IMU velocity change for the first section; error1
			// is the mismatch between the two sections. The backward versions add the IMU terms
			// instead. That equals the forward prediction for negated measurements, which is what
			// the mirror hemisphere would give, and its mismatch is error2.
			Vector3 predictedPosFromSample1 = (currentToPreviousSample - SRC_2_SRC_OTHER_movement_s) / timeBetweenCurrentSampleAndPreviousSample + SRC_2_SRC_OTHER_movement_v;
			Vector3 predictedPosFromSample2 = (previoustoOldSample - DST_2_DST_OTHER_movement_s) / timeBetweenPreviousSampleAndOldSample;


			Vector3 newBackwardsPrediction_1 = (currentToPreviousSample + SRC_2_SRC_OTHER_movement_s) / timeBetweenCurrentSampleAndPreviousSample - SRC_2_SRC_OTHER_movement_v;
			Vector3 newBackwardsPrediction_2 = (previoustoOldSample + DST_2_DST_OTHER_movement_s) / timeBetweenPreviousSampleAndOldSample;


			Vector3 error1 = predictedPosFromSample1 - predictedPosFromSample2;
			Vector3 error2 = newBackwardsPrediction_1 - newBackwardsPrediction_2;

			Vector3 changeOfErrors = error1 - error2;

			// 0.05 means little inssensitive. 0.02 means quite sensitive
			// trust on acceleration data.

			if (changeOfErrors.Length() > 0.05f * (timeBetweenCurrentSampleAndOldSample / 2.0f) && changeOfErrors.Length() > 3.0f * Math.Min(error1.Length(), error2.Length())) {
				// The sign is negative when error2 is the larger, meaning the measured hemisphere
				// fits the IMU motion better.
				bool shouldBe1 = error2.Length() > error1.Length();
				MasterLogger.Debug($"Hemisphere should change: {!shouldBe1} with certainty: {changeOfErrors.Length()} eDelta: {(error1.Length() - error2.Length())}");
				certainty = (shouldBe1 ? -1 : 1) * changeOfErrors.Length();
				
				// The value is doubled, clamped to ±1 and scaled by half the span × 20. A length
				// of 0.26 over 0.2 s gives 0.52 × 0.1 × 20 = 1.04, and a 1 s span can reach ±10.
				certainty = Math.Clamp(certainty * 2, -1, 1) * (timeBetweenCurrentSampleAndOldSample / 2.0f) * 20.0f;
				


				return true;
			}



			return false;
		}

		/// <summary>
		/// Walks the history from the newest entry at index 0. The middle sample is the first at
		/// least minSeparation older than the newest, and the oldest is the first after it at least
		/// minSeparation older than the middle. With entries 10 ms apart and 50 ms separation, this
		/// picks indexes 0, 5 and 10. It fails with defaults on fewer than three entries,
		/// incomparable timestamps or missing spacing.
		/// </summary>
		public bool GetThreeLastMagneticPositions(TimeSpan minSeparation, out MagneticTrackingUpdateHistory newestSample, out MagneticTrackingUpdateHistory sampleMiddle, out MagneticTrackingUpdateHistory oldestSample) {
			if (magneticHistoryBuffer.Size < 3) {
				newestSample = default;
				sampleMiddle = default;
				oldestSample = default;
				return false;
			}


			// Indexes
			int index1 = 0;
			int index2 = -1;
			int index3 = -1;

			for (int i = 1; i < magneticHistoryBuffer.Count(); i++)
			{
				var thisPosSample = magneticHistoryBuffer[i];

				if (index2 == -1 
					&& DualTimestamp.IsDeviceTimeComparisonSafe(thisPosSample.timestamp, magneticHistoryBuffer[0].timestamp)
					&& DualTimestamp.DeviceFromTo(thisPosSample.timestamp, magneticHistoryBuffer[0].timestamp) >= minSeparation)
				{
					index2 = i;
					continue;
				}
				else if (index3 == -1 && index2 != -1 
					&& DualTimestamp.IsDeviceTimeComparisonSafe(thisPosSample.timestamp, magneticHistoryBuffer[index2].timestamp)
						&& (DualTimestamp.DeviceFromTo(thisPosSample.timestamp, magneticHistoryBuffer[index2].timestamp) >= minSeparation))
				{
					index3 = i;
					break;
				}
			}


			if (index2 == -1 || index3 == -1) {
				newestSample = default;
				sampleMiddle = default;
				oldestSample = default;
				return false;
			}

			newestSample = magneticHistoryBuffer[index1];
			sampleMiddle = magneticHistoryBuffer[index2];
			oldestSample = magneticHistoryBuffer[index3];

			return true;
		}



		/// <summary>
		/// Queues the measurement at the front of the delayed buffer, then tries to process the
		/// whole buffer.
		/// </summary>
		public void HandleMagneticData(MagneticTracking_MagneticData magneticTrackingUpdateData, EmmiterRoleHandler emmiterRoleHandler, MagneticReceiverRoleHandler receiverRoleHandler, int newJumpCount) {
			// Under the instance lock, as the IMU thread walks this buffer under it
			lock (this) {
				delayedMagneticDataBuffer.PushFront(new MagneticTrackingDelayedUpdateData() {
					magneticData = magneticTrackingUpdateData,
					emmiterRoleHandler = emmiterRoleHandler,
					receiverRoleHandler = receiverRoleHandler,
					newJumpCount = newJumpCount,
					failedAttempts = 0
				});
			}

			// Called after the instance lock is released, so here too the coordinator lock is
			// taken before the instance lock, as in HandleIMUData.
			TryProcessDelayedMagneticUpdates();	
		}
		
		/// <summary>
		/// Processes one magnetic measurement and returns a result code with diagnostics. Checks
		/// return early in this order: disabled, fixed at origin (which also resets), clipping, no
		/// time sync, data newer than the IMU, field quality, sign flip. Then the solver iterates,
		/// the metal correction applies, metal score and radius are checked, the hemisphere is
		/// evaluated, history and ban state are updated, and the pose feeds the filters.
		/// processingTime is set in the finally block, so early returns are timed too.
		/// </summary>
		private MagneticInputResults HandleMagneticData_INTERNAL(MagneticTracking_MagneticData magneticTrackingUpdateData, EmmiterRoleHandler emmiterRoleHandler, MagneticReceiverRoleHandler receiverRoleHandler, int newJumpCount)
		{
			MagneticInputResults toReturn = new();
			toReturn.jumpCount = newJumpCount;

			Stopwatch processingTime = Stopwatch.StartNew();

			try {

				// Always do a full scope lock while it is executing. No other writers shall be present
				using (SolvaBex.GameEnvironment.Helpers.TrackingCoordinator.TrackingSemaphoreReferenceCenteringPreventionLock trackingCoordinatorLock = StaticData.gameEnvironmentHandler.trackingCoordinator.GetTrackingRecenteringPreventionLock()) {
					lock (this) {

						if (!settings.magneticTrackingEnabled) {
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.Disabled;
							return toReturn;
						}

						if (settings.fixPositionAtOrigin) {
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.FixedAtOrigin;
							Reset(Pose.Identity);
							return toReturn;
						}

						if (magneticTrackingUpdateData.isClipping) {
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.SignalClipping;
							MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.MagneticClippingDetected);
							return toReturn;
						}

						if (magneticTrackingUpdateData.HWinterferenceLikely) {
							lastHWInterferenceLikely = magneticTrackingUpdateData.timestamp;
						}



						// Throws when either device lacks a tracking role handler, since pose
						// prediction needs both peers' tracking algorithms.
						TrackedDeviceRoleHandler TXtrackingRoleHandler = emmiterRoleHandler.device.tracking_RoleHandler ?? throw new Exception("TX device does not have a tracking role handler");
						TrackedDeviceRoleHandler magTrackingRX = receiverRoleHandler.device.tracking_RoleHandler ?? throw new Exception("RX device does not have a tracking role handler");

						DeviceTrackingAlgorithm senderDevice = TXtrackingRoleHandler.trackingSystem;
						DeviceTrackingAlgorithm receiverDevice = magTrackingRX.trackingSystem;


						// This device's peer in the pair: the receiver when this is the TX, and
						// the sender otherwise. Its role decides whether controllers skip the
						// metal correction, and it is the partner in the hemisphere test.
						DeviceTrackingAlgorithm hmdBasedOnCurrentCalculation = this.device.deviceType == DeviceType.TX ? receiverDevice : senderDevice;
						AssignedDeviceRole assignedRoleForActiveListener = hmdBasedOnCurrentCalculation.device.AssignedRole;

						DualTimestamp receiverTimestamp = magneticTrackingUpdateData.timestamp;
						// senderTimestamp starts as the sender's latest estimation time and is
						// replaced by the converted time when synchronization succeeds; without
						// synchronization the update returns NoTimingSync.
						DualTimestamp senderTimestamp = senderDevice.currentEstimationTimestamp;
                        if (!StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.TryConvertLocalTimestampToAnotherDeviceTXandRX(magTrackingRX.device.deviceID, receiverTimestamp, senderDevice.device.deviceID, ref senderTimestamp))
                        {
                            MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_NoTimeSync);
							toReturn.accurateTimestampAvailable = false;
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.NoTimingSync;
							return toReturn;
                        }
						else
						{
							toReturn.accurateTimestampAvailable = true;
						}


						// timestampToUseForHMDEstimation is this device's time of the measurement
						// and the other is the peer's; history, references and the future check
						// use them in those roles.
						DualTimestamp timestampToUseForHMDEstimation;
						DualTimestamp timestampToUseForControllerEstimation;
						if (this.device.deviceType == DeviceType.TX) {
							// Emitter is hmd and Emitter is accurate
							timestampToUseForHMDEstimation = senderTimestamp;
							timestampToUseForControllerEstimation = receiverTimestamp;
						}
						else if (this.device.deviceType == DeviceType.RX || this.device.deviceType == DeviceType.RXDepth) {
							timestampToUseForHMDEstimation = receiverTimestamp;
							timestampToUseForControllerEstimation = senderTimestamp;
						}
						else {
							throw new Exception("Unknown device type on HandleMagneticData: " + this.device.deviceType);
						}

						// Magnetic data newer than the current IMU estimation can't be applied yet; it gets retried later
						if (timestampToUseForHMDEstimation > currentEstimationTimestamp) {
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.MagneticDataInTheFuture;
							return toReturn;
						}
						
						
						bool directMadwickAvailable = false;

						Vector3 gravityVectorInSenderCoil = Vector3.Zero;
						Vector3 gravityVectorInReceiverCoil = Vector3.Zero;
						// Gravity in each coil frame is unit Z rotated by the inverse of Madgwick
						// orientation times IMU-to-coil rotation. Both Madgwick estimates are
						// needed, otherwise the metal correction is skipped.
						if (senderDevice.rotationKalman.TryGetMadwickEstimationAtTimestamp(senderTimestamp, out Quaternion madwickEstimationSender) && receiverDevice.rotationKalman.TryGetMadwickEstimationAtTimestamp(receiverTimestamp, out Quaternion madwickEstimationReceiver))
						{
							gravityVectorInSenderCoil = Vector3.Transform(Vector3.UnitZ, Quaternion.Inverse(madwickEstimationSender * emmiterRoleHandler.IMUtoCoilPose.Value.rotation));
							gravityVectorInReceiverCoil = Vector3.Transform(Vector3.UnitZ, Quaternion.Inverse(madwickEstimationReceiver * receiverRoleHandler.IMUtoCoilPose.Value.rotation));
							directMadwickAvailable = true;
						}


						// New algorithm parameters...
						algorithm1979.SetTXRXCalibration(emmiterRoleHandler.TXmagCalibration.Value, receiverRoleHandler.RXmagCalibration.Value);
						var rxadapterCallibration = magTrackingRX.GetAdapterCalibration(out var calibrationName);
						algorithm1979.SetExtraRXCalibration(rxadapterCallibration);

						// Quality is evaluated even when checks are disabled. It rejects only when
						// neither the device setting nor the global setting turns sanity checks
						// off.
						bool valid = algorithm1979.EvaluateFieldQuality(magneticTrackingUpdateData.fields, emmiterRoleHandler.currentFeedback.Value.averageCurrents);
						if (!settings.ignoreFieldSanityChecks && !StaticData.gameEnvironmentHandler.gameEnvironmentSettings.ignoreFieldQualityAndMetalChecks && !valid) {
							MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_BadFieldQuality);
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.FieldsNotValid_VectorAngle;
							return toReturn;
						}

						// Experimental: Detect sign flips
						TimeSpan timespanBetweenLastFieldAndRX = default;
						// The sign-flip test runs only when the last accepted fields are under
						// 0.25 s old on this device's clock. The old fields are rotated by the
						// rotation change since then and compared column by column, using elements
						// i, i+3 and i+6.
						if (DualTimestamp.TryGetDeviceTimeComparisonSafe(lastValidReferencePositionFieldsTimestamp, timestampToUseForHMDEstimation, out timespanBetweenLastFieldAndRX) && timespanBetweenLastFieldAndRX.TotalSeconds < 0.25) {
							var previousLastValidReferencePositionFieldsRotation = rotationKalman.GetRotationOutput(timestampToUseForHMDEstimation);
							
							var quatDifference = Quaternion.Inverse(lastValidReferencePositionFieldsRotation) * previousLastValidReferencePositionFieldsRotation;

							Matrix4x4 originalField = new Matrix4x4(
								lastValidReferencePositionFields[0], lastValidReferencePositionFields[1], lastValidReferencePositionFields[2], 0,
								lastValidReferencePositionFields[3], lastValidReferencePositionFields[4], lastValidReferencePositionFields[5], 0,
								lastValidReferencePositionFields[6], lastValidReferencePositionFields[7], lastValidReferencePositionFields[8], 0,
								0, 0, 0, 1);
							Matrix4x4 newRotatedField = Matrix4x4.CreateFromQuaternion(quatDifference) * originalField;
							Span<float> searchRotatedField = stackalloc float[] {
									newRotatedField.M11, newRotatedField.M12, newRotatedField.M13,
									newRotatedField.M21, newRotatedField.M22, newRotatedField.M23,
									newRotatedField.M31, newRotatedField.M32, newRotatedField.M33
								};

							for (int i = 0; i < 3; i++) {
								float previousMagnitude = (float)Math.Sqrt(magneticTrackingUpdateData.fields[i] * magneticTrackingUpdateData.fields[i] + magneticTrackingUpdateData.fields[i + 3] * magneticTrackingUpdateData.fields[i + 3] + magneticTrackingUpdateData.fields[i + 6] * magneticTrackingUpdateData.fields[i + 6]);
								float newMagnitude = (float)Math.Sqrt(searchRotatedField[i] * searchRotatedField[i] + searchRotatedField[i + 3] * searchRotatedField[i + 3] + searchRotatedField[i + 6] * searchRotatedField[i + 6]);
								// A column is tested only when its magnitudes agree within 30% and
								// the larger reaches 0.06: 0.10 against 0.08 passes (0.02 / 0.10 =
								// 0.2), while 0.10 against 0.05 does not.
								if (Math.Abs(previousMagnitude - newMagnitude) / Math.Max(previousMagnitude, newMagnitude) <= 0.3f && Math.Max(previousMagnitude, newMagnitude) >= 0.06f) {
									bool signsIgnoreSign = true;

									for (int j = 0; j < 3; j++) {
										// Entries under a quarter of the column magnitude are
										// skipped. The largest entry is at least 1/√3 ≈ 0.58 of
										// the magnitude, so a tested column checks at least one
										// entry.
										if (Math.Abs(magneticTrackingUpdateData.fields[j * 3 + i]) < previousMagnitude * 0.25f) {
											continue; // No use on s ign mismatching on too small signs.
										}
										if (Math.Sign(magneticTrackingUpdateData.fields[j * 3 + i]) == Math.Sign(searchRotatedField[j * 3 + i])) {
											signsIgnoreSign = false;
											break;
										}
									}

									// A flip is reported when every significant entry of a tested
									// column has the opposite sign to the rotated previous field.
									if (signsIgnoreSign) {
										MasterLogger.LogEvent(magTrackingRX.device.deviceID, MasterLogger.MasterLoggerEventType.SignFlippedDetected);
										toReturn.result = MagneticInputResults.MagneticInputResultEnum.SignFlipped;
										return toReturn;
									}
								}
							}
						}

						StaticData.gameEnvironmentHandler.trackingCoordinator.AssertCurrentThreadHasTrackerRecenteringPreventionLock();
						// Both peers are sampled at their own timestamps without correction
						// interpolation, then offset by IMUtoCoilPose. movement is the
						// sender-to-receiver pose these predictions imply; it is handed to the
						// solver and later used to pick the hemisphere.
						Pose currentSenderCoilGlobalPose = senderDevice.GetPose_IMU_Coords(senderTimestamp, out _, false);
						Pose currentSenderIMUPose = currentSenderCoilGlobalPose.AddLocalPose(emmiterRoleHandler.IMUtoCoilPose.Value);

						Pose currentRXCoilPose = receiverDevice.GetPose_IMU_Coords(receiverTimestamp, out _, false);
						Pose currentRXIMUPose = currentRXCoilPose.AddLocalPose(receiverRoleHandler.IMUtoCoilPose.Value);

						Pose movement = Pose.FromTo(currentSenderIMUPose, currentRXIMUPose);

						algorithm1979.SetPose(movement);

						// Uses the receiver's battery temperature, or the calibration set point
						// when there is no battery handler.
						float temp = receiverRoleHandler.device.battery_RoleHandler?.battery.Value.temperature ?? receiverRoleHandler.RXmagCalibration.Value.tempSetPoint;

						toReturn.convergenceIterations = 0;

						// May require multiple iterations on near metal / noise... Try up to MAX_MAGNETIC_ITERATIONS
						toReturn.convergenceIterations = 1;
						// Counts solver calls: a solve accepted on the third call leaves
						// convergenceIterations at 3. After 100 unsuccessful calls the result is
						// NotConvergedInTime.
						while (toReturn.convergenceIterations <= MAX_MAGNETIC_ITERATIONS) {
							if (algorithm1979.MagneticFieldsReceived(emmiterRoleHandler.currentFeedback.Value.averageCurrents, magneticTrackingUpdateData.fields, temp)) {
								break;
							}
							if (toReturn.convergenceIterations == MAX_MAGNETIC_ITERATIONS) {
								MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_NotConverged);
								toReturn.result = MagneticInputResults.MagneticInputResultEnum.NotConvergedInTime;
								return toReturn;
							}
							toReturn.convergenceIterations++;
						}

						toReturn.metalErrorScore = algorithm1979.GetMetalErrorScore();
						// The low-pass takes the score before the rejections below, so rejected
						// measurements still move lastMetalScoreLP.
						metalScoreLP.Update(toReturn.metalErrorScore);
						Pose poseRAWFilter = algorithm1979.GetPose();

						// The other hemisphere candidate: negated position, same rotation.
						Pose poseOpositeRangeFilter = new Pose(-poseRAWFilter.position, poseRAWFilter.rotation);


						receiverRoleHandler.RAWMagneticPositionTX2RX.Value.CopyFrom(algorithm1979.GetSphericalRAWPose());
						receiverRoleHandler.RAWMagneticPositionTX2RX.SubmitChanges();


						// Fix strange fliping in RX position tracking...
						if (!Is6DOFPlusFeetTracker() || in6DofPlusCalibrationMode) {



							// This step runs only outside 6DOF+ foot mode or during its
							// calibration.
							Pose opositeSidePose = movement;
							Vector3 okPos = poseRAWFilter.position;
							Vector3 opositePos = poseOpositeRangeFilter.position;


							Vector3 diffOkPos = opositeSidePose.position - okPos;
							Vector3 diffOppPos = opositeSidePose.position - opositePos;

							float distanceToOk = diffOkPos.Length();
							float distanceToOpo = diffOppPos.Length();


							// The two candidates are swapped when three things hold: the
							// IMU-predicted movement is closer to the mirror, the last reference
							// is under 0.5 s old, and the raw solution implies a jump faster than
							// 1 m/s. Example: 0.3 m from the raw position, 0.1 s after the last
							// reference, is 3 m/s, so the mirror is used.
							if (distanceToOk > distanceToOpo) {

								// The opposite range seems to be better matching... 

								TimeSpan hemiChangeDiff = default;
								if (DualTimestamp.TryGetDeviceTimeComparisonSafe(lastReferencePositionTimestamp, timestampToUseForHMDEstimation, out hemiChangeDiff) && hemiChangeDiff.TotalSeconds < 0.5 && (distanceToOk / hemiChangeDiff.TotalSeconds) > 1.0f) {
									MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.HemisphereChangeRejected);
									var old = poseRAWFilter;
									poseRAWFilter = poseOpositeRangeFilter;
									poseOpositeRangeFilter = old;
								}
							}



						}






						// The metal correction needs both gravity vectors and both settings, plus
						// either a non-controller peer role or controllers not being excluded.
						if (directMadwickAvailable && settings.applyStrongMetalCorrection && StaticData.gameEnvironmentHandler.gameEnvironmentSettings.applyMetalDistorsionCorrection) {
							if (!AssignedDevicesProfile.IsRoleController(assignedRoleForActiveListener) || !StaticData.gameEnvironmentHandler.gameEnvironmentSettings.metalDistorsionCorrectionIgnoredForControllers) {
								DoMetalApproximationFix(movement, poseRAWFilter, poseOpositeRangeFilter, gravityVectorInSenderCoil, gravityVectorInReceiverCoil, ref toReturn);
							}
						}



						// Checked after the metal correction, against the solver's score from
						// before it.
						if (!settings.ignoreMetalScoreLimit && !StaticData.gameEnvironmentHandler.gameEnvironmentSettings.ignoreFieldQualityAndMetalChecks && toReturn.metalErrorScore > MAX_METAL_ERROR_SCORE_TO_IGNORE_EMF_TRACKING) {
							MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_MetalErrorTooHigh);
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.MetalOverThreshold;
							return toReturn;
						}
						toReturn.radius = algorithm1979.GetRadius();

						if (toReturn.radius > MAX_MAGNETIC_RADIUS) {
							MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_RadiusTooHigh);
							toReturn.result = MagneticInputResults.MagneticInputResultEnum.InvalidRange;
							return toReturn;
						}



						// The peer's pose is stored first, as the origin for history vectors and
						// the mirrored output. Then it is replaced with this device's pose derived
						// from the solved TX-to-RX pose.
						Pose chosenIMUPoseForNextOperations;
						if (this.device.deviceType == DeviceType.TX)
						{
							chosenIMUPoseForNextOperations = currentRXCoilPose;
						}
						else if (this.device.deviceType == DeviceType.RX || this.device.deviceType == DeviceType.RXDepth)
						{
							chosenIMUPoseForNextOperations = currentSenderCoilGlobalPose;
						}
						else
						{
							throw new Exception("Unknown device type on HandleMagneticData: " + this.device.deviceType);
						}
						lastMagneticOriginIMUPose = chosenIMUPoseForNextOperations;
						lastMagneticOriginIMUPoseTimestamp = timestampToUseForHMDEstimation;

						chosenIMUPoseForNextOperations = CalculateFinalMovementDestinationIMUPose(emmiterRoleHandler, receiverRoleHandler, currentSenderIMUPose, currentRXIMUPose, poseRAWFilter);



						bool hemisphereSwitched = false;

						// Also runs when forceHemisphereChangeOnce is set and no certainty came
						// back, with certainty 0. The integral decays by 0.96, adds 0.1 ×
						// certainty and is clamped to ±3. With certainty 1 per update it goes 0.1,
						// 0.196, 0.288 and first reaches 1.0 on the 13th update.
						if (TryGetHemisphereChangeCertainty_MagneticTracking(out float hemiphereChangeCertainty, hmdBasedOnCurrentCalculation) ||  forceHemisphereChangeOnce) {
							toReturn.hemisphereChangeCertaintyAvailable = true;
							toReturn.hemisphereChangeCertainty = hemiphereChangeCertainty;
							smoothHemiphereValueIntegral = Math.Clamp(smoothHemiphereValueIntegral * 0.96f + hemiphereChangeCertainty * 0.1f, -3, 3);
							if (smoothHemiphereValueIntegral >= HEMISPHERE_CHANGE_THRESHOLD || forceHemisphereChangeOnce) {
								MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.HemisphereChange);
								hemisphereSwitched = true;
                                forceHemisphereChangeOnce = false;

								// History is cleared and the integral zeroed because both refer to
								// the old hemisphere; the instantaneous average restarts at 0.5.
								magneticHistoryBuffer.Clear();
								smoothHemiphereValueIntegral = 0;
								smoothHemiphereValueInstantaneousChange = 0.5f;

								toReturn.hemisphereSwitched = true;


								needsMovementForHemisphereAccuracy = false;



								// Now: Also patch HMD forced by controller in a way, as they can freak on HMD... 


								var otherDeviceToSwitch = StaticData.gameEnvironmentHandler.GetDevicesWithFilter((p) => {
									return p.tracking_RoleHandler != null && p.Status == GameEnvironmentDevice.DeviceStatus.Connected && p.tracking_RoleHandler.trackingSystem.lastMagneticPositionJumpCount > lastMagneticPositionJumpCount && !(p.tracking_RoleHandler.trackingSystem.lastMagneticPositionJumpCount == DeviceTrackingAlgorithm.JUMP_COUNT_INVALID_MAX);
								});


								Pose lastPosePre = chosenIMUPoseForNextOperations;
								// Recomputed from the mirror candidate; its difference from the
								// previous destination is the shift applied to those devices.
								chosenIMUPoseForNextOperations = CalculateFinalMovementDestinationIMUPose(emmiterRoleHandler, receiverRoleHandler, currentSenderIMUPose, currentRXIMUPose, poseOpositeRangeFilter);
								Vector3 movementApplyOtherDevices = chosenIMUPoseForNextOperations.position - lastPosePre.position;

								foreach(var device in otherDeviceToSwitch) {
									var trackingSystem = device.tracking_RoleHandler.trackingSystem;
									MasterLogger.Info(this, "Swapping also device " + device.Name + " because of hemisphere change on device: " + magTrackingRX.device.Name);
									trackingSystem.ApplyGlobalPosAndVelOffsets(movementApplyOtherDevices, Vector3.Zero);

								}

							}
							else if (smoothHemiphereValueIntegral <= -HEMISPHERE_CHANGE_THRESHOLD) {
								// At or below the negative threshold, the current hemisphere is
								// confirmed.
								if (needsMovementForHemisphereAccuracy) {
									MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.HemisphereGotAssurance);
								}
								needsMovementForHemisphereAccuracy = false;
							}
							// Faster average with 0.9 decay and 0.1 weight. Right after a switch
							// it becomes 0.45 plus 0.1 × certainty, for example 0.55 for certainty
							// 1.
							smoothHemiphereValueInstantaneousChange = smoothHemiphereValueInstantaneousChange * 0.9f + hemiphereChangeCertainty * 0.1f;
							if (smoothHemiphereValueInstantaneousChange > 0.25f && needsMovementForHemisphereAccuracy == false) {
								MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.HemisphereLostAssurance);
								needsMovementForHemisphereAccuracy = true;
							}
						}
						else {
							toReturn.hemisphereChangeCertaintyAvailable = false;
							// Without a certainty the integral only decays, by 1% per update.
							smoothHemiphereValueIntegral = smoothHemiphereValueIntegral * 0.99f;
						}

						toReturn.hemisphereChangeCertaintyAveraged = smoothHemiphereValueIntegral;






						// The "movement" is the distance in IMU from enitter to receiver, not receiver to emitter. Oposite hemisphere is from RX to TX distance
						Vector3 positionChangeHMD = chosenIMUPoseForNextOperations.position - lastMagneticOriginIMUPose.position;




						// The entry uses this device's time as timestamp and the peer's as
						// otherDeviceTimestamp, which is how the hemisphere test integrates both
						// IMUs.
						var ms = new MagneticTrackingUpdateHistory() {
							SRC_2_DST_GlobalFrame = positionChangeHMD,
							timestamp = timestampToUseForHMDEstimation,
							otherDeviceTimestamp = timestampToUseForControllerEstimation
						};

						magneticHistoryBuffer.PushFront(ms);

						// While banned, the ban lifts for a solution within 0.5 m of the last
						// unbanned position, with a jump under half the new position's length,
						// within 6 s of that reference. E.g. last unbanned (0.5, 0, 0) and now
						// (0.6, 0, 0): 0.1 < 0.5 and 0.1 / 0.6 ≈ 0.17 < 0.5. The pre-ban
						// hemisphere state comes back only within 5 s.
						if (IsPoseUpdateBanned()) {
							// Unban on large quick signal recovery
							var delta = (poseRAWFilter.position - lastUnbannedPosition);
							float deltaLen = delta.Length();

							TimeSpan deltaTFromLastPose = default;
							if (deltaLen < 0.5f && deltaLen / poseRAWFilter.position.Length() < instantUnbanAfterSignalRecoveredMaxDistanceMeters && DualTimestamp.TryGetDeviceTimeComparisonSafe(lastReferencePositionTimestampWhereUnbanned, timestampToUseForHMDEstimation, out deltaTFromLastPose) && deltaTFromLastPose < instantUnbanAfterSignalRecoveredMaxTime) {
								MasterLogger.Info(this, "Unbanning magnetic tracking on device: " + magTrackingRX.device.Name + " because of close position to last unbanned position");
								if (deltaTFromLastPose < needsMovementForHemisphereAccuracyMaxTimeAfterNoReferenceUpdatesToBeOkAfterUnbanning) {
									needsMovementForHemisphereAccuracy = needsMeovementForHemisphereAccuracyBeforeBanning;
								}
								else {
									needsMovementForHemisphereAccuracy = true;
								}

								startupBannedUntil = DualTimestamp.MinValue;
							}
						}
						else {
							// Outside a ban, the raw solution and its time become the anchor for a
							// later instant unban.
							lastUnbannedPosition = poseRAWFilter.position;
							lastReferencePositionTimestampWhereUnbanned = timestampToUseForHMDEstimation;
						}

						// Stored for the next sign-flip test, together with the rotation estimate
						// at the measurement time.
						Array.Copy(magneticTrackingUpdateData.fields, lastValidReferencePositionFields, 9);
						lastValidReferencePositionFieldsTimestamp = timestampToUseForHMDEstimation;
						lastValidReferencePositionFieldsRotation = rotationKalman.GetRotationOutput(timestampToUseForHMDEstimation);

						// 6DOF+ feet take only yaw from magnetic solutions, and only below the
						// 6DOF+ metal limit; the leg path drives their filters otherwise.
						bool applyMadgwickTo6dofPlus = Is6DOFPlusFeetTracker();
						if (applyMadgwickTo6dofPlus) {
							if (toReturn.metalErrorScore < MAX_METAL_ERROR_SCORE_6DOFPLUS_TO_ACCEPT_YAW_UPDATE) {
								madComplimentaryFilter.InputGlobalYawReference(chosenIMUPoseForNextOperations.rotation);
							}
							else {
								MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_MetalErrorTooHigh_6DOFPlus);
							}


						}

						// The filters get the magnetic reference unless this is a 6DOF+ foot
						// outside calibration mode.
						if (!applyMadgwickTo6dofPlus || in6DofPlusCalibrationMode) {
							TimeSpan samplingTime;
							MagneticReceiverRoleHandler magRX = receiverRoleHandler.device.hanlderByRole.GetValueOrDefault(DeviceHandler.MagneticReceiver) as MagneticReceiverRoleHandler;
							if (magRX == null) {
								MasterLogger.Warn(this, "RX role handler is null on HandleMagneticData_INTERNAL");
								samplingTime = TimeSpan.FromMilliseconds(4);
							}
							else {
								// Sampling time is recordingChunkCount milliseconds, so 4 chunks
								// give 4 ms; a missing receiver handler falls back to 4 ms.
								samplingTime = TimeSpan.FromSeconds(magRX.RXmagneticSettings.Value.recordingChunkCount * 0.001f);
							}

							var estIn = new MagneticGainEstimatorInput() {
								deviceType = device.deviceType,
								MagneticFieldStrength = MagneticMisc.GetMagneticFieldStrength(magneticTrackingUpdateData.fields),
								radius = algorithm1979.GetRadius(),
								timeSinceLastHWInterference = DualTimestamp.SystemFromTo(lastHWInterferenceLikely, timestampToUseForHMDEstimation),
								samplingTime = samplingTime,
								BaselineNoise = rxadapterCallibration.baselineNoiseUV,
								timeSinceLastAccelOutOfScale = DualTimestamp.SystemFromTo(lastAccelOutOfRange, timestampToUseForHMDEstimation),
								timeSinceLastGyroOutOfScale = DualTimestamp.SystemFromTo(lastGyroOurOfRange, timestampToUseForHMDEstimation),
								linearAccelReadingsLP = (float)accelLinearValuesLP.Value,
								gyroReadingsLP = (float)gyroLinearValuesLP.Value,
								lastMetalScoreLP = (float)metalScoreLP.Value,
								lastMetalScoreCurrentVsLP = (float)(toReturn.metalErrorScore - metalScoreLP.Value)
							};



							// After a hemisphere switch, old references are discarded and the
							// position is set directly with zero velocity, instead of being
							// blended through the gain estimator.
							if (hemisphereSwitched) {
								positionKalman.ResetReferenceMeasurements();
								positionKalman.SetPositionManually(chosenIMUPoseForNextOperations.position);
								positionKalman.SetVelocityManually(Vector3.Zero);
							}
							else {
								positionKalman.gainEstimator.SetNewEstimationInput(estIn);
								// The reference applies at the measurement time while the filter
								// stands at currentEstimationTimestamp; the filtered rotation
								// speed goes in with it.
								positionKalman.InputReferencePosition(chosenIMUPoseForNextOperations.position, GetFrictionRelaxerMode(), timestampToUseForHMDEstimation, currentEstimationTimestamp, device.tracking_RoleHandler.filterFeedback.Value, rotationKalman.GetLatestFilteredRotationSpeed());
								device.tracking_RoleHandler.filterFeedback.SubmitChanges();
							}
							rotationKalman.gainEstimator.SetNewEstimationInput(estIn);
							rotationKalman.InputReferenceRotation(chosenIMUPoseForNextOperations.rotation, timestampToUseForHMDEstimation);

							device.tracking_RoleHandler?.InputDebuggingGainsUsed(positionKalman.gainEstimator.GetLastPositionGain(), positionKalman.gainEstimator.GetLastVelocityGain(), rotationKalman.gainEstimator.GetLastPositionGain());
						}

						// deltaT reports the time since the previous reference when the two
						// timestamps are comparable, and stays zero otherwise.
						if (DualTimestamp.IsDeviceTimeComparisonSafe(this.lastReferencePositionTimestamp, timestampToUseForHMDEstimation)) {
							toReturn.deltaT = DualTimestamp.DeviceFromTo(this.lastReferencePositionTimestamp, timestampToUseForHMDEstimation);
						}

						// The jump count and both reference timestamps change only when a
						// measurement gets this far. They restart dead reckoning and feed the
						// hemisphere co-shift selection on other devices.
						lastMagneticPositionJumpCount = newJumpCount;
						lastReferencePositionTimestamp = timestampToUseForHMDEstimation;
						this.lastREALReferencePositionTimestamp = timestampToUseForHMDEstimation;
					}


					// Reached only when nothing inside the locks returned early.
					toReturn.result = MagneticInputResults.MagneticInputResultEnum.OK;
				}
			}
			finally {
				processingTime.Stop();
				toReturn.processingTime = processingTime.Elapsed;
			}
			return toReturn;
		}

	
		/// <summary>
		/// Uses gravity seen by both coils to correct a metal-distorted solution. The reference
		/// rotation is the IMU-predicted one when within 3° of the solved one, and the solved one
		/// otherwise. TX gravity is brought into the RX coil frame, and the rotation onto the
		/// measured RX gravity is the correction, whose angle is reported in degrees. The rotation
		/// takes the full correction at the applied strength, and the position is rotated by half
		/// of it.
		/// </summary>
		void DoMetalApproximationFix(Pose oldTXCoilToRXCoilPose, Pose newTXCoilToRXCoilPose, Pose newTXCoilToRXCoilPose_ALT, Vector3 gravityInTXCoil, Vector3 gravityInRXCoil, ref MagneticInputResults toReturn) {
			var poseToUse = newTXCoilToRXCoilPose.rotation;

			if (BRAREVELMath.QuaternionAbsoluteAngleDiff(oldTXCoilToRXCoilPose.rotation, newTXCoilToRXCoilPose.rotation) * (180f / MathF.PI) < 3) {
				poseToUse = oldTXCoilToRXCoilPose.rotation;
			}

			Vector3 gravityOnTX2RXCoil = Vector3.Transform(gravityInTXCoil, Quaternion.Inverse(poseToUse));

			Quaternion deltaRotationFromTostRotation = BRAREVELMath.GetRotationBetweenVectors(gravityOnTX2RXCoil, gravityInRXCoil);

			float angle = BRAREVELMath.DotProductVectorAngle(gravityInRXCoil, gravityOnTX2RXCoil);


			toReturn.antiMetalFixAmount = angle * (180f / MathF.PI);

			float applyAmountPre = 1;
			// With auto-enable, the strength comes from the angle in degrees through
			// PowerMappingEaseIn, clamped to 0..1; otherwise the full correction applies.
			if (StaticData.gameEnvironmentHandler.gameEnvironmentSettings.metalDistorsionCorrectionAutoEnable) {
				applyAmountPre = (float)Math.Clamp(MagneticPositionGainEstimator.PowerMappingEaseIn(angle * (180f / MathF.PI), 1, 5, 0, 1, 3), 0, 1);
			}

			toReturn.antiMetalFixApplyStrength = applyAmountPre;

			Quaternion deltaApplied = BRAREVELMath.QuaternionSlerpEfficient(Quaternion.Identity, deltaRotationFromTostRotation, applyAmountPre);

			var toApplyHalf = Quaternion.Slerp(Quaternion.Identity, deltaApplied, 0.5f);

			// Half the correction, conjugated by the solved rotation, rotates the position vector.
			Quaternion deltaFinalHalf = newTXCoilToRXCoilPose.rotation * Quaternion.Inverse(toApplyHalf) * Quaternion.Inverse(newTXCoilToRXCoilPose.rotation);

			Vector3 finalPosition = Vector3.Transform(newTXCoilToRXCoilPose.position, deltaFinalHalf);
			Quaternion finalRotation = newTXCoilToRXCoilPose.rotation * Quaternion.Inverse(deltaApplied);
			Quaternion finalRotationOption2 = finalRotation;

			// Optional yaw pass against TX gravity; the angle it changed is reported in degrees.
			if (StaticData.gameEnvironmentHandler.gameEnvironmentSettings.metalDistorsionCorrectionCorrectFinalRotation) {
				finalRotationOption2 = PartialMadComplimentaryFilter.DoYawInputInteration(finalRotation, gravityInTXCoil, newTXCoilToRXCoilPose.rotation, 1f);
				toReturn.antiMetalFixYawCorrection = BRAREVELMath.QuaternionAbsoluteAngleDiff(finalRotation, finalRotationOption2) * (180f / MathF.PI);
			}


			// Bear in mind that there's a rotation ambiguity when gravity directions are already properly aligned!

			newTXCoilToRXCoilPose.position = finalPosition;
			// The result goes into newTXCoilToRXCoilPose, and the same rotation with the negated
			// position goes into newTXCoilToRXCoilPose_ALT.
			newTXCoilToRXCoilPose.rotation = finalRotationOption2;


			newTXCoilToRXCoilPose_ALT.position = -finalPosition;
			newTXCoilToRXCoilPose_ALT.rotation = finalRotationOption2;
		}


		/// <summary>
		/// Derives this device's pose from the peer's pose and a TX-to-RX coil pose. A TX removes
		/// the relative pose from the receiver's pose, then its own IMU-to-coil offset. A receiver
		/// adds it to the sender's pose, then removes its own offset. Other device types throw.
		/// </summary>
		Pose CalculateFinalMovementDestinationIMUPose(EmmiterRoleHandler emmiterRoleHandler, MagneticReceiverRoleHandler receiverRoleHandler, Pose currentTXCoilPose, Pose currentRXCoilPose, Pose TXCoilToRXCoilPose) {
			Pose chosenIMUPoseForNextOperations_;
			if (this.device.deviceType == DeviceType.TX) {
				Pose unrotatedRXCoilGlobalPose = currentRXCoilPose.RemoveLocalPose(TXCoilToRXCoilPose);
				chosenIMUPoseForNextOperations_ = unrotatedRXCoilGlobalPose.RemoveLocalPose(emmiterRoleHandler.IMUtoCoilPose.Value);
			}
			else if (this.device.deviceType == DeviceType.RX || this.device.deviceType == DeviceType.RXDepth) {
				Pose unrotatedTXCoilGlobalPose = currentTXCoilPose.AddLocalPose(TXCoilToRXCoilPose);
				chosenIMUPoseForNextOperations_ = unrotatedTXCoilGlobalPose.RemoveLocalPose(receiverRoleHandler.IMUtoCoilPose.Value);
			}
			else {
				throw new Exception("Unknown device type on HandleMagneticData: " + this.device.deviceType);
			}
			return chosenIMUPoseForNextOperations_;
		}


		/// <summary>
		/// Sets the output filter's floor state from the current unfiltered estimate;
		/// VRCalibrationStart clears that state beforehand.
		/// </summary>
		public void DoVRCalibration() {
			MasterLogger.Info(this, "Doing VR Calibration");
			Vector3 currentVelocity;
			Pose currentPos = GetPose_IMU_Coords(currentEstimationTimestamp, out currentVelocity);

			outputFilter.SetFloorState(currentPos);
		}

		public void VRCalibrationStart() {
			outputFilter.DisableFloorState();
		}

		/// <summary>
		/// Marks the hemisphere as confirmed without waiting for the movement test.
		/// </summary>
		public void GiveHemisphereCertainty() {
			needsMovementForHemisphereAccuracy = false;
			MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.HemisphereGotAssurance);

		}
		public bool HasHemisphereCertainty() {
			return !needsMovementForHemisphereAccuracy;
		}

		/// <summary>
		/// Raw filter pose in IMU coordinates at the given time, with the velocity coming from the
		/// position filter.
		/// </summary>
		Pose GetPose_IMU_Coords(DualTimestamp predictionTimestamp, out Vector3 velocity, bool applyCorrectionInterpolation = false) {
			lock (this) {
				return new Pose(
				this.positionKalman.GetPositionOutput(predictionTimestamp, out velocity, applyCorrectionInterpolation),
				this.rotationKalman.GetRotationOutput(predictionTimestamp, applyCorrectionInterpolation)
				);
			}
		}

		/// <summary>
		/// With updateFilter, the raw pose is fed into the output filter before reading it;
		/// otherwise the output filter is only read.
		/// </summary>
		Pose GetPose_IMU_Coords_WithTricksAndFiltering(DualTimestamp predictionTimestamp, out Vector3 velocity, bool applyCorrectionInterpolation, bool updateFilter) {
			lock (this) {
				if (updateFilter) {
					outputFilter.Update(predictionTimestamp, GetPose_IMU_Coords(predictionTimestamp, out velocity, applyCorrectionInterpolation), velocity);
				}
				return outputFilter.GetOutput(predictionTimestamp, out velocity);
			}
		}


		/// <summary>
		/// Raw filter pose at the requested time with finalOffset added locally; angular velocity
		/// is reported as zero.
		/// </summary>
		public TrackingOutput GetTrackingOutput(Pose finalOffset, DualTimestamp predictionTimestamp, bool applyCorrectionInterpolation = false) {
			lock (this) {
				TrackingOutput output = new TrackingOutput();
				Pose unalignedHMDPose = GetPose_IMU_Coords(predictionTimestamp, out Vector3 velocity, applyCorrectionInterpolation).AddLocalPose(finalOffset);
				output.position = unalignedHMDPose.position;
				output.rotation = unalignedHMDPose.rotation;
				output.velocity = velocity;
				output.angularVelocity = Vector3.Zero;
				output.systemTimestampUS = predictionTimestamp.systemTimestampUS;
				return output;
			}
		}

		/// <summary>
		/// Mirrors the current position through lastMagneticOriginIMUPose: p − 2(p − o) = 2o − p.
		/// Origin (0, 1, 0) and position (0.3, 1, 0.4) give (−0.3, 1, −0.4). Velocity is negated
		/// and rotation kept. Returns null until a measurement has passed the radius check.
		/// </summary>
		public TrackingOutput GetApproximateTrackingOutputInTheOppositeHemisphere(Pose finalOffset, DualTimestamp predictionTimestamp, bool applyCorrectionInterpolation = false) {
			lock (this) {
				if (lastMagneticOriginIMUPose == null) {
					return null;
				}


				TrackingOutput output = new TrackingOutput();
				Pose currentIMUPose = GetPose_IMU_Coords(predictionTimestamp, out Vector3 velocity, applyCorrectionInterpolation);
				Vector3 diff = currentIMUPose.position - lastMagneticOriginIMUPose.position;
				currentIMUPose.position -= diff * 2;
				Pose finalPose = currentIMUPose.AddLocalPose(finalOffset);
				output.position = finalPose.position;
				output.rotation = finalPose.rotation;
				output.velocity = -velocity;
				output.angularVelocity = Vector3.Zero;
				output.systemTimestampUS = predictionTimestamp.systemTimestampUS;
				return output;
			}
		}



		/// <summary>
		/// Dont use, this will operate with filter reaction times in certain cases, and thus will certainly create additional continuous position and hemisphere unwanted artifacts..
		/// </summary>
		public TrackingOutput GetTrackingOutputWithTricksAndFiltering_WARNING(Pose finalOffset, DualTimestamp predictionTimestamp, bool applyCorrectionInterpolation, bool updateFilter) {
			lock (this) {
				TrackingOutput output = new TrackingOutput();
				Pose unalignedHMDPose = GetPose_IMU_Coords_WithTricksAndFiltering(predictionTimestamp, out Vector3 velocity, applyCorrectionInterpolation, updateFilter).AddLocalPose(finalOffset);
				output.position = unalignedHMDPose.position;
				output.rotation = unalignedHMDPose.rotation;
				output.velocity = velocity;
				output.angularVelocity = Vector3.Zero;
				output.systemTimestampUS = predictionTimestamp.systemTimestampUS;
				return output;
			}
		}


		/// <summary>
		/// Same as GetTrackingOutput at currentEstimationTimestamp.
		/// </summary>
		public TrackingOutput GetTrackingOutputAtLastEstimationTime(Pose finalOffset, bool applyCorrectionInterpolation = false) {
			lock (this) {
				return GetTrackingOutput(finalOffset, currentEstimationTimestamp, applyCorrectionInterpolation);
			}
		}

		public TrackingOutput GetApproximateTrackingOutputInTheOppositeHemisphereAtLastEstimationTime(Pose finalOffset, bool applyCorrectionInterpolation = false) {
			lock (this) {
				return GetApproximateTrackingOutputInTheOppositeHemisphere(finalOffset, currentEstimationTimestamp, applyCorrectionInterpolation);
			}
		}

		public DualTimestamp GetLatestTimestamp() {
			lock (this) {
				return currentEstimationTimestamp;
			}
		}

		public DualTimestamp GetLastIMUAcceptedAndProcessedTimestamp() {
			lock (this) {
				return lastAcceptedAndProcessedIMUTimestamp;
			}
		}

		/// <summary>
		/// True while the system time from the last reference to this frame is under
		/// maxDeadReckoningTime; 6DOF+ feet also need leg data within that time. With 0.75 s, a
		/// frame 0.8 s after the last reference is rejected.
		/// </summary>
		public bool IsAcceptingIMUUpdates_SystemTSOnlyUsed(DualTimestamp newFrameTimestamp)
		{
			lock (this)
			{
				return (DualTimestamp.SystemFromTo(lastReferencePositionTimestamp, newFrameTimestamp) < maxDeadReckoningTime
					&& (!Is6DOFPlusFeetTracker() || DualTimestamp.SystemFromTo(dof6PlusLastTimeGotDataFromLegTracker, newFrameTimestamp) < maxDeadReckoningTime));
			}
		}

		/// <summary>
		/// Uses the real-reference timestamp, so simulated references do not count; 6DOF+ feet pass
		/// regardless.
		/// </summary>
		public bool IsAcceptingIMUUpdatesNO_FAKE_REFERENCE_UPDATES_SystemTSOnlyUsed(DualTimestamp newFrameTimestamp)
		{
			lock (this)
			{
				return (DualTimestamp.SystemFromTo(lastREALReferencePositionTimestamp, newFrameTimestamp) < maxDeadReckoningTime
					|| (Is6DOFPlusFeetTracker()));
			}
		}

		public DualTimestamp GetLatestTimestampWithOffset(TimeSpan offset) {
			lock (this) {
				return currentEstimationTimestamp.AddTimeSpan(offset);
			}
		}

		/// <summary>
		/// Projects the estimate to now plus offset: with the estimate 20 ms old on the system
		/// clock and an offset of 10 ms, it is advanced 30 ms.
		/// </summary>
		public DualTimestamp GetTimestampReferencedToPCTimeWithOffset(TimeSpan offset) {
			lock (this) {
				TimeSpan toApply = DualTimestamp.SystemFromToNow(currentEstimationTimestamp) + offset;
				return currentEstimationTimestamp.AddTimeSpan(toApply);
			}
		}

		/// <summary>
		/// Moves both filters to the given output pose, converted to an IMU pose by removing
		/// IMUtoOutputPose, with zero velocity and the given reference rotation. Unlike Reset, it
		/// leaves reference measurements, the output filter, the ban and the hemisphere state
		/// alone.
		/// </summary>
		public void UNSAFE_ForceSetPositionAndResetFilters(Pose pose, Vector3 velocity, Quaternion referenceRotation) {
			lock (this) {
				Pose IMUPos = pose.AddLocalPose(Pose.Inverse(device.tracking_RoleHandler.IMUtoOutputPose.Value));
				positionKalman.Reset();
				positionKalman.SetPositionManually(IMUPos.position);
				positionKalman.SetVelocityManually(Vector3.Zero);
				rotationKalman.Reset();
				rotationKalman.SetRotationManually(IMUPos.rotation);
				rotationKalman.SetReferenceRotationManually(referenceRotation);
			}
		}

		/// <summary>
		/// Full reset to a pose: clears reference measurements, lightly resets the output filter
		/// and invalidates the jump count. It also requires hemisphere movement again, including
		/// for the post-ban restore.
		/// </summary>
		public void Reset(Pose pose) {
			lock (this) {
				Pose IMUPos = pose.AddLocalPose(Pose.Inverse(device.tracking_RoleHandler.IMUtoOutputPose.Value));
				positionKalman.Reset();
				positionKalman.SetPositionManually(IMUPos.position);
				positionKalman.ResetReferenceMeasurements();
				positionKalman.SetVelocityManually(Vector3.Zero);
				rotationKalman.Reset();
				rotationKalman.SetRotationManually(IMUPos.rotation);
				outputFilter.ResetLight();

				lastMagneticPositionJumpCount = JUMP_COUNT_INVALID_MAX;

				startupBannedUntil = default(DualTimestamp).AddTimeSpan(TimeSpan.FromSeconds(1.0f));
				needsMeovementForHemisphereAccuracyBeforeBanning = true;
				needsMovementForHemisphereAccuracy = true;

				MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.TrackingAlgo_ResetTracking);
			}
		}

		/// <summary>
		/// Devices fixed at origin by setting, externally driven devices and the TrackingOrigin
		/// role are never banned.
		/// </summary>
		public bool IsPoseUpdateBanned() {
			lock (this) {
				if (settings.fixPositionAtOrigin || settings.isExternallyDriven || StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID) == AssignedDeviceRole.TrackingOrigin) {
					return false;
				}
				// Once startupBannedUntil has passed the device is not banned; before it, it is
				// banned unless it is a 6DOF+ foot.
				if (DualTimestamp.SystemFromToNow(startupBannedUntil) > TimeSpan.Zero) {
					return false;
				}
				if (Is6DOFPlusFeetTracker()) {
					return false;
				}
					return true;
			}
		}

		/// <summary>
		/// Fixed by setting, or by holding the TrackingOrigin role in the DIY mode.
		/// </summary>
		public bool IsFixedAtOrigin() {
			lock (this) {
				return (settings.fixPositionAtOrigin || (StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == EditableSettings.ProfileWorkingMode.DIY && StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID) == AssignedDeviceRole.TrackingOrigin));
			}
		}

		/// <summary>
		/// Externally driven, fixed at origin, or the Head role outside DIY mode. References get
		/// jump count -1 and a disabled friction relaxer.
		/// </summary>
		public bool IsReference() {
			lock (this) {
				if (settings.isExternallyDriven) {
					return true;
				}
				if (IsFixedAtOrigin()) {
					return true;
				}
				if (StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() != EditableSettings.ProfileWorkingMode.DIY && StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID) == AssignedDeviceRole.Head) {
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns -1 for references, JUMP_COUNT_INVALID_MAX once the last reference is older than
		/// maxDeadReckoningTime from now, and otherwise the jump count stored by the last magnetic
		/// update that got through.
		/// </summary>
		public int GetLastReferencePositionJumpCount() {
			lock (this) {
				if (IsReference()) {
					return -1;
				}
				if (DualTimestamp.SystemFromToNow(lastReferencePositionTimestamp) > maxDeadReckoningTime) {
					return JUMP_COUNT_INVALID_MAX;
				}
				return lastMagneticPositionJumpCount;
			}
		}

		public DualTimestamp GetLastIMUTimestamp() {
			lock (this) {
				return currentEstimationTimestamp;
			}
		}

		public DualTimestamp GetLastReferencePositionUpateTime() {
			lock (this) {
				return lastReferencePositionTimestamp;
			}
		}

		/// <summary>
		/// Applies an external HMD-style reference pose, stamped at currentEstimationTimestamp.
		/// Both gain estimators switch to HMD input built from the adapter's trust config and the
		/// velocity guesses.
		/// </summary>
		public void InputReferencePosition(Pose pose, float hmdVelocityGuess, float hmdAngularVelocityGuess, TimeSpan offsetFromLastIMU) {
			lock (this) {
				var adapter = device.tracking_RoleHandler.GetAdapterCalibration(out _);
				HMDGainEstimatorInput input = new HMDGainEstimatorInput() {
					hmdTrustConfig = adapter.hmdTrustConfig,
					hmdVelocity = hmdVelocityGuess,
					hmdAngularVelocity = hmdAngularVelocityGuess
				};

				lastReferencePositionTimestamp = currentEstimationTimestamp;
				lastREALReferencePositionTimestamp = currentEstimationTimestamp;
				rotationKalman.gainEstimator.SetNewEstimationInputAsHMDTracker(input);
				rotationKalman.InputReferenceRotation(pose.rotation, currentEstimationTimestamp);



				positionKalman.gainEstimator.SetNewEstimationInputAsHMDTracker(input);
				positionKalman.InputReferencePosition(pose.position, GetFrictionRelaxerMode(), currentEstimationTimestamp, currentEstimationTimestamp, device.tracking_RoleHandler.filterFeedback.Value, 0);

				device.tracking_RoleHandler.filterFeedback.SubmitChanges();
			}
		}

		/// <summary>
		/// Disabled for references, fixed devices, or when the relaxer is off; Strict when forced
		/// manually. In auto mode: Strict for feet, Light for controllers and TX devices, Normal
		/// otherwise. Normal when neither strict option is set. The chosen mode is also written to
		/// the debugging outputs.
		/// </summary>
		FrictionRelaxer.RelaxerMode GetFrictionRelaxerMode() {
			AssignedDeviceRole assignment = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
			FrictionRelaxer.RelaxerMode output = FrictionRelaxer.RelaxerMode.Disabled;

			if (IsReference() || IsFixedAtOrigin()) {
				output = FrictionRelaxer.RelaxerMode.Disabled;
			}
			else {
				if (settings.enableFrictionRelaxer) {
					if (settings.strictFrictionRelaxerManual) {
						output = FrictionRelaxer.RelaxerMode.Strict;
					}
					else if (settings.strictFrictionRelaxerAuto) {
						if (assignment == AssignedDeviceRole.LeftFoot || assignment == AssignedDeviceRole.RightFoot) {
							output = FrictionRelaxer.RelaxerMode.Strict;
						}
						else if (assignment == AssignedDeviceRole.LeftController || assignment == AssignedDeviceRole.RightController) {
							output = FrictionRelaxer.RelaxerMode.Light;
						}
						else if (device.deviceType == DeviceType.TX) {
							output = FrictionRelaxer.RelaxerMode.Light;
						}
						else {
							output = FrictionRelaxer.RelaxerMode.Normal;
						}
					}
					else {
						output = FrictionRelaxer.RelaxerMode.Normal;
					}
				}
				else {
					output = FrictionRelaxer.RelaxerMode.Disabled;
				}
			}

			device.tracking_RoleHandler.debuggingOutputs.Value.frictionRelaxerMode = output;

			return output;
		}

		/// <summary>
		/// Normalizes the raw gyro product on read.
		/// </summary>
		public Quaternion GetRAWGyroOrientation() {
			lock (this) {
				return Quaternion.Normalize(RAWIntegratedGyro);
			}
		}

		public void ResetRAWGyro() {
			this.RAWIntegratedGyro = Quaternion.Identity;
		}

		/// <summary>
		/// Shifts the filter's position and velocity and clears the hemisphere history, whose
		/// stored vectors predate the shift.
		/// </summary>
		public void ApplyGlobalPosAndVelOffsets(Vector3 feedbackPosition, Vector3 feedbackVelocity) {
			lock (this) {
				positionKalman.ApplyManualPositionOffset(feedbackPosition);
				positionKalman.ApplyManualVelocityOffset(feedbackVelocity);
				magneticHistoryBuffer.Clear();
			}
		}

		/// <summary>
		/// Refreshes only lastReferencePositionTimestamp, which keeps IMU dead reckoning accepted
		/// without counting as a real reference.
		/// </summary>
		public void SimulateReferencePositionInput() {
			lock (this) {
				lastReferencePositionTimestamp = currentEstimationTimestamp;
			}
		}

		/// <summary>
		/// Reloads 6DOF+ calibration only when the role differs from the last one seen.
		/// </summary>
		public void AssignedDeviceRoleMaybeChanged() {
			AssignedDeviceRole newRole = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
			if (newRole == lastRole) {
				return;
			}
			lastRole = newRole;
			Load6DOFPlusCalibrationResults(newRole);
		}

		/// <summary>
		/// 6DOF+ foot step, run after the rotation filter takes the sample. It finds the leg
		/// tracker for this foot's role, requires it connected with an estimate within 350 ms, and
		/// builds the leg pose at the synchronized time. It feeds the complementary filter the
		/// foot's Madgwick orientation and gravity seen from the leg, then derives the foot
		/// rotation relative to the leg. In calibration mode the sample is stored; otherwise
		/// forward kinematics gives a reference pose forced in with gain 1.
		/// </summary>
		private void Handle6DOFPlusFeetTracker_HandleIMUData(MagneticTracking_IMUData imuData)
		{
			StaticData.gameEnvironmentHandler.trackingCoordinator.AssertCurrentThreadHasTrackerRecenteringPreventionLock();

			madComplimentaryFilter.AddGyroData(imuData.delta_q);


			AssignedDeviceRole leftFootOrFootIfControllerQuery = AssignedDevicesProfile.GetLefRoleForFoot(StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID));
			if (StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(leftFootOrFootIfControllerQuery, out uint leftFootDevice) && StaticData.gameEnvironmentHandler.TryGetDeviceByID(leftFootDevice, out GameEnvironmentDevice leftFootDeviceObj)) {
				if (leftFootDeviceObj.Status != GameEnvironmentDevice.DeviceStatus.Connected) {
					// We can't interpolate values if ether of the ends is remote!
					return;
				}
				
				DeviceTrackingAlgorithm trackerLeg = leftFootDeviceObj.tracking_RoleHandler.trackingSystem;
				DualTimestamp hmdTrackingTimestamp = imuData.timestamp;
				DualTimestamp legTrackerTimestampEstimatedInHMDTimeframe = trackerLeg.currentEstimationTimestamp;


				TimeSpan timeSpan = DualTimestamp.SystemFromTo(hmdTrackingTimestamp, legTrackerTimestampEstimatedInHMDTimeframe);
				if (Math.Abs(timeSpan.TotalMilliseconds) > 350) {
					MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_6DOFPlusIMU_NoValidLegUpdate);
					// More than 350ms off from the last one?...
					return;
				}

				// A failed sync only warns; the leg's own latest estimation time is then used
				// unconverted.
				if (!StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.TryConvertLocalTimestampToAnotherDeviceRXandRX(device.deviceID, imuData.timestamp, leftFootDeviceObj.deviceID, ref legTrackerTimestampEstimatedInHMDTimeframe)) {
					MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_6DOFPlusIMU_NoTimeSync);
				}

				// This assumes we are using the regular IMU point since we are on standing position. No need to calculate IMUToOutput
				Pose poseLegToFeet = trackerLeg.GetPose_IMU_Coords(legTrackerTimestampEstimatedInHMDTimeframe, out _, applyCorrectionInterpolation: true).AddLocalPose(leftFootDeviceObj.tracking_RoleHandler.IMUtoOutputPose.Value);
				
				// Gravity reference knowledge

				bool legMadgwickAvailable = trackerLeg.rotationKalman.TryGetMadwickEstimationAtTimestamp(legTrackerTimestampEstimatedInHMDTimeframe, out Quaternion madwickLeg, false);
				bool feetMadgwickAvailable = rotationKalman.TryGetMadwickEstimationAtTimestamp(hmdTrackingTimestamp, out Quaternion madwickFeet, false);
				if (!legMadgwickAvailable) {
					MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_6DOFPlusIMU_NoValidLegMadwick);
				}
				if (!feetMadgwickAvailable) {
					MasterLogger.LogRepeatableWarning(device.deviceID, MasterLogger.MasterLoggerRepeatableWarningType.TrackingAlgo_6DOFPlusIMU_NoValidFootMadwick);
				}
				if (legMadgwickAvailable && feetMadgwickAvailable) {
					// Gravity is unit Z rotated by the inverse of Madgwick orientation times
					// IMU-to-output rotation. The leg's gravity is then rotated by the leg-to-foot
					// rotation for the complementary filter.
					Vector3 gravityLegFrame = Vector3.Transform(Vector3.UnitZ, Quaternion.Inverse(madwickLeg * trackerLeg.device.tracking_RoleHandler.IMUtoOutputPose.Value.rotation));
					Vector3 gravityFeetFrame = Vector3.Transform(Vector3.UnitZ, Quaternion.Inverse(madwickFeet * device.tracking_RoleHandler.IMUtoOutputPose.Value.rotation));
					Vector3 gravityFeetFrameInLegFrame = Vector3.Transform(gravityLegFrame, poseLegToFeet.rotation);
					madComplimentaryFilter.AddReferenceMadwickOrientation(madwickFeet, gravityFeetFrameInLegFrame, (float)imuData.deltaT.TotalSeconds);
					
					// Foot rotation relative to the leg: the complementary filter orientation
					// times the IMU-to-output rotation, seen from the leg's rotation.
					Quaternion deltaQuatApplied = Quaternion.Inverse(poseLegToFeet.rotation) * (madComplimentaryFilter.currentOrientation * device.tracking_RoleHandler.IMUtoOutputPose.Value.rotation);



					Pose legIMU = trackerLeg.GetPose_IMU_Coords(legTrackerTimestampEstimatedInHMDTimeframe, out _, false).AddLocalPose(leftFootDeviceObj.tracking_RoleHandler.IMUtoOutputPose.Value);
					Pose feetIMU = GetPose_IMU_Coords(imuData.timestamp, out _, false).AddLocalPose(this.device.tracking_RoleHandler.IMUtoOutputPose.Value);

					// Leg2Foot comes from uninterpolated leg and foot output poses; the full
					// calibration fits its position.
					Dof6PlusCalibrationSample tempSample = new Dof6PlusCalibrationSample() {
						timestamp = DateTime.Now,
						Leg2Foot = Pose.FromTo(legIMU, feetIMU),
						madwickDelta = deltaQuatApplied,
						gravityInLegFrame = gravityLegFrame,
						gravityInFeetFrame = gravityFeetFrame,
					};

					// Latest sample, kept for Dof6PlusUseCurrentSampleAsReference and the quick
					// recentering.
					last6DofPlusSample = tempSample;

					if (in6DofPlusCalibrationMode) {
						dof6PlusCalibrationSamples.Add(tempSample);
					}

					if (!in6DofPlusCalibrationMode) {
						Pose newPose = Do6DOFPlusForwardKinematics(poseLegToFeet, deltaQuatApplied, calibrationDataRuntime);

						// Forward kinematics yields an output pose; removing IMUtoOutputPose gives
						// the IMU pose the filters track.
						newPose = newPose.RemoveLocalPose(device.tracking_RoleHandler.IMUtoOutputPose.Value);



						// ForceNextGain(1) overrides the estimated gain for the next update of
						// each filter.
						positionKalman.gainEstimator.ForceNextGain(1);
						positionKalman.InputReferencePosition(newPose.position, FrictionRelaxer.RelaxerMode.Disabled, hmdTrackingTimestamp, currentEstimationTimestamp, device.tracking_RoleHandler.filterFeedback.Value, 0);
						device.tracking_RoleHandler.filterFeedback.SubmitChanges();
						rotationKalman.gainEstimator.ForceNextGain(1);
						rotationKalman.InputReferenceRotation(newPose.rotation, hmdTrackingTimestamp);
						// Counts as a real reference, which keeps dead reckoning accepted.
						lastReferencePositionTimestamp = currentEstimationTimestamp;
						lastREALReferencePositionTimestamp = currentEstimationTimestamp;
					}
					
					// For 6DOF+ feet, IsAcceptingIMUUpdates_SystemTSOnlyUsed requires this to be
					// within maxDeadReckoningTime. It advances only when both Madgwick estimates
					// exist.
					dof6PlusLastTimeGotDataFromLegTracker = hmdTrackingTimestamp;
				}
			
		
			}
		}
		
		/// <summary>
		/// Right-angle reference sample picked by Dof6PlusUseCurrentSampleAsReference and stored
		/// with the next processed calibration.
		/// </summary>
		Dof6PlusCalibrationSample dof6PlusCurrent90DegSampleToUseInThisCalibration;
		/// <summary>
		/// Mean position error of the last full fit times 1000, logged as millimetres.
		/// </summary>
		float last6DofPlusCalibrationMMError;
		Dof6PlusCalibrationSample last6DofPlusSample;


		DualTimestamp dof6PlusLastTimeGotDataFromLegTracker = DualTimestamp.MinValue;

		/// <summary>
		/// Calibration applied by the foot path. Quick recentering replaces its rotations, and
		/// loading replaces its save data.
		/// </summary>
		public Dof6PlusCalibrationDataRuntime calibrationDataRuntime = new Dof6PlusCalibrationDataRuntime();

		/// <summary>
		/// Result of the last full fit; CommitAndSaveCurrent6DOFPlusCalibration writes it to file.
		/// </summary>
		public Dof6PlusCalibrationDataRuntime dof6PlusCurrentInProgressCalibration = new Dof6PlusCalibrationDataRuntime();
		
		/// <summary>
		/// Runtime form of a 6DOF+ calibration: the two offsets from saveData and two rotations,
		/// held as the poses forward kinematics reads. RecalculateRuntimeData must run after
		/// saveData changes, since nothing else rebuilds the poses.
		/// </summary>
		public class Dof6PlusCalibrationDataRuntime {
			public Pose legToCalibRotation = Pose.Identity;
			public Pose legToJoint = Pose.Identity;
			public Pose jointToTracker = Pose.Identity;
			public Pose postFeetRotation = Pose.Identity;

			public Dof6PlusSaveData saveData = new Dof6PlusSaveData();

			public void RecalculateRuntimeData(Quaternion preLegRotationQuat, Quaternion postFeetRotationQuat) {
				legToCalibRotation = new Pose(Vector3.Zero, preLegRotationQuat);

				legToJoint = new Pose(saveData.legToJoint, Quaternion.Identity);
				jointToTracker = new Pose(saveData.jointToFeet, Quaternion.Identity);
				postFeetRotation = new Pose(Vector3.Zero, postFeetRotationQuat);
			}

			/// <summary>
			/// Persisted part, serialized as JSON per foot: the two offsets and the right-angle
			/// sample.
			/// </summary>
			public class Dof6PlusSaveData {
				public Vector3 legToJoint = Vector3.Zero;
				public Vector3 jointToFeet = Vector3.Zero;
				public Dof6PlusCalibrationSample rightAngleSample = new Dof6PlusCalibrationSample() { timestamp = DateTime.MinValue, Leg2Foot = Pose.Identity, madwickDelta = Quaternion.Identity, gravityInLegFrame = Vector3.Zero };
			}
		}

		/// <summary>
		/// With saved samples, the list is replaced from Dof6CalibrationSamples.json and
		/// calibration mode is not entered; otherwise the list is cleared and sampling starts.
		/// </summary>
		public void Start6DOFPlusCalibration(bool useSavedSamples) {
			if (useSavedSamples) {
				dof6PlusCalibrationSamples = JsonConvert.DeserializeObject<List<Dof6PlusCalibrationSample>>(System.IO.File.ReadAllText("Dof6CalibrationSamples.json"));
				return;
			}
			dof6PlusCalibrationSamples.Clear();
			in6DofPlusCalibrationMode = true;
		}

		public bool Dof6PlusHasValidCalibrationLoaded() {
			return dof6PlusHasValidCalibrationLoaded;
		}

		public bool GetInIn6DOFPlusCalibration() {
			lock (this) {
				return in6DofPlusCalibrationMode;
			}
		}

		public int Get6DOFPlusCalibrationSampleCount() {
			lock (this) {
				return dof6PlusCalibrationSamples.Count;
			}
		}

		/// <summary>
		/// Ends sampling without fitting; the collected samples stay.
		/// </summary>
		public void Stop6DOFPlusCalibration() {
            in6DofPlusCalibrationMode = false;
        }
	
		/// <summary>
		/// Ends sampling and fits legToJoint and jointToFeet to the collected samples, after
		/// writing them to Dof6CalibrationSamples.json. With no samples it only warns.
		/// </summary>
		public void StopAndProcess6DOFPlusCalibration(bool useSavedSamples) {
			in6DofPlusCalibrationMode = false;


			if (dof6PlusCalibrationSamples.Count == 0) {
				MasterLogger.Warn("No samples collected for 6DOF+ calibration");
				return;
			}

			System.IO.File.WriteAllText("Dof6CalibrationSamples.json", JsonConvert.SerializeObject(dof6PlusCalibrationSamples, Formatting.Indented));

			// Compute initial parameters...
			int decimationAmount = 5; // 4 hz per leg tracker
			TimeSpan firstToIgnore = TimeSpan.FromSeconds(3);
			TimeSpan lastToIgnore = TimeSpan.FromSeconds(3);

			// Counts the samples within the first and last 3 s by timestamp. For example, 1000
			// evenly spaced samples over 20 s drop 150 at each end, and keeping every 5th of the
			// remaining 700 leaves 140 points.
			int ignoreNFirst = 0;
			DateTime tFirst = dof6PlusCalibrationSamples[0].timestamp;
			for (int i = 0; i < dof6PlusCalibrationSamples.Count; i++) {
				if (dof6PlusCalibrationSamples[i].timestamp < tFirst + firstToIgnore) {
					ignoreNFirst++;
				}
			}

			int ignoreNLast = 0;
			DateTime tLast = dof6PlusCalibrationSamples[dof6PlusCalibrationSamples.Count - 1].timestamp;
			for(int i = dof6PlusCalibrationSamples.Count - 1; i >= 0; i--) {
				if (dof6PlusCalibrationSamples[i].timestamp > tLast - lastToIgnore) {
					ignoreNLast++;
				}
			}

			MasterLogger.Info(this, $"6DOF+ Calibration: Skipping {ignoreNFirst} samples at the start and {ignoreNLast} samples at the end. Total samples: {dof6PlusCalibrationSamples.Count - ignoreNFirst - ignoreNLast}. From {dof6PlusCalibrationSamples.Count} samples");


			List <Dof6PlusCalibrationSample> pointsToUse = dof6PlusCalibrationSamples.Skip(ignoreNFirst).Take(dof6PlusCalibrationSamples.Count - ignoreNFirst - ignoreNLast).Where((x, i) => i % decimationAmount == 0).ToList();


			// Derivative-free ALGLIB search over six values, each scaled 0.1 and bounded to ±0.8,
			// using GDEMO with its robust profile and a stopping condition of 0.00001 on the cost.
			alglib.mindfstate state;
			double[] initialArgs = { 0, 0, 0, 0, 0, 0 };
			double[] scaleArgs = { 0.1, 0.1, 0.1, 0.1, 0.1, 0.1 }; // 1cm mayor angles (pi / 2)...
			double[] lowerBounds = { -0.8, -0.8, -0.8, -0.8, -0.8, -0.8 };
			double[] upperBounds = { 0.8, 0.8, 0.8, 0.8, 0.8, 0.8 };
			alglib.mindfcreate(initialArgs, out state);
			alglib.mindfsetscale(state, scaleArgs);
			alglib.mindfsetalgogdemo(state, 1500);
			alglib.mindfsetgdemoprofilerobust(state);
			alglib.mindfsetcondf(state, 0.00001);
			alglib.mindfsetbc(state, lowerBounds, upperBounds);
			alglib.mindfsetxrep(state, true);

			long iterationCount = 0;
			int count = pointsToUse.Count;
			double[] buf = new double[count];
			// Cost: the mean distance between each sample's measured Leg2Foot position and the
			// forward-kinematics position from its madwickDelta, with identity calibration
			// rotations. The first three values are legToJoint, the last three jointToFeet.
			alglib.mindfoptimize(state, (double[] coeffs, double[] funcResult, object obj) => {
				Dof6PlusCalibrationDataRuntime calibrationDataRuntime = new Dof6PlusCalibrationDataRuntime();
				calibrationDataRuntime.saveData.legToJoint = new Vector3((float)coeffs[0], (float)coeffs[1], (float)coeffs[2]);
				calibrationDataRuntime.saveData.jointToFeet = new Vector3((float)coeffs[3], (float)coeffs[4], (float)coeffs[5]);
				calibrationDataRuntime.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
				for (int i = 0; i < count; i++) {
					Dof6PlusCalibrationSample sample = pointsToUse[i];
					Pose poseComputed = Do6DOFPlusForwardKinematics(Pose.Identity, sample.madwickDelta, calibrationDataRuntime);
					Vector3 diffPos = sample.Leg2Foot.position - poseComputed.position;
					buf[i] = diffPos.Length();
				}
				funcResult[0] = buf.Average();
			}, (double[] arg, double outputval, object obj) => {

				iterationCount++;
				// Progress is logged every 1000 reports.
				if (iterationCount % 1000 == 0) {
					MasterLogger.Info("6DOF+ Iteration " + iterationCount + ": " + outputval);
				}
			}, null);

			double[] res;
			alglib.mindfreport rep;
			alglib.mindfresults(state, out res, out rep);
			MasterLogger.Info(this, "6DOF+ Calibration ended with " + dof6PlusCalibrationSamples.Count + $" samples. AVG error: {rep.f * 1000:f2}mm");
			last6DofPlusCalibrationMMError = (float) rep.f * 1000;
		
			// The fit becomes the in-progress calibration, together with the chosen right-angle
			// sample. It takes effect only after CommitAndSaveCurrent6DOFPlusCalibration saves and
			// reloads it.
			dof6PlusCurrentInProgressCalibration = new Dof6PlusCalibrationDataRuntime();
			dof6PlusCurrentInProgressCalibration.saveData.legToJoint = new Vector3((float)res[0], (float)res[1], (float)res[2]);
			dof6PlusCurrentInProgressCalibration.saveData.jointToFeet = new Vector3((float)res[3], (float)res[4], (float)res[5]);
			dof6PlusCurrentInProgressCalibration.saveData.rightAngleSample = dof6PlusCurrent90DegSampleToUseInThisCalibration;
			dof6PlusCurrentInProgressCalibration.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
		}

		public void CommitAndSaveCurrent6DOFPlusCalibration() {
			Save6DOFPlusCalibrationResults();
			Load6DOFPlusCalibrationResults(StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID));
		}

		/// <summary>
		/// Left and right feet read their own JSON file. A missing file gives defaults with zero
		/// offsets, and a read or parse exception is logged. In both cases, and for non-foot roles,
		/// the valid flag ends false.
		/// </summary>
		public void Load6DOFPlusCalibrationResults(AssignedDeviceRole newRole) {
			MasterLogger.Info(this ,"Loading 6DOF+ calibration results for role: " + newRole);
			if (newRole == AssignedDeviceRole.LeftFoot) {
				if (File.Exists("6DOFPlusCalibrationResultsLeft.json")) {
					try {
						string json = File.ReadAllText("6DOFPlusCalibrationResultsLeft.json");
						calibrationDataRuntime.saveData = JsonConvert.DeserializeObject<Dof6PlusCalibrationDataRuntime.Dof6PlusSaveData>(json);
						calibrationDataRuntime.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
						dof6PlusHasValidCalibrationLoaded = true;
					}
					catch (Exception ex) {
						MasterLogger.Error(this, "Failed to load 6DOF+ calibration data for left foot: " + ex.Message);
						dof6PlusHasValidCalibrationLoaded = false;

					}
				}
				else {
					MasterLogger.Warn(this, "6DOF+ calibration data for left foot not found, using default values.");
					calibrationDataRuntime.saveData = new Dof6PlusCalibrationDataRuntime.Dof6PlusSaveData();
					calibrationDataRuntime.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
					dof6PlusHasValidCalibrationLoaded = false;
				}
			}
			else if (newRole == AssignedDeviceRole.RightFoot) {
				if (File.Exists("6DOFPlusCalibrationResultsRight.json")) {
					try {
						string json = File.ReadAllText("6DOFPlusCalibrationResultsRight.json");
						calibrationDataRuntime.saveData = JsonConvert.DeserializeObject<Dof6PlusCalibrationDataRuntime.Dof6PlusSaveData>(json);
						calibrationDataRuntime.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
						dof6PlusHasValidCalibrationLoaded = true;
					}
					catch (Exception ex) {
						MasterLogger.Error(this, "Failed to load 6DOF+ calibration data for right foot: " + ex.Message);
						dof6PlusHasValidCalibrationLoaded = false;

					}
				}
				else {
					MasterLogger.Warn(this, "6DOF+ calibration data for right foot not found, using default values.");
					calibrationDataRuntime.saveData = new Dof6PlusCalibrationDataRuntime.Dof6PlusSaveData();
					calibrationDataRuntime.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
					dof6PlusHasValidCalibrationLoaded = false;
				}
			}
			else {
				dof6PlusHasValidCalibrationLoaded = false;
			}
		}

		/// <summary>
		/// Writes the in-progress calibration for the current foot role; other roles write nothing.
		/// </summary>
		private void Save6DOFPlusCalibrationResults() {
			AssignedDeviceRole deviceRole = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
			if (deviceRole == AssignedDeviceRole.LeftFoot) {
				System.IO.File.WriteAllText("6DOFPlusCalibrationResultsLeft.json", JsonConvert.SerializeObject(dof6PlusCurrentInProgressCalibration.saveData, Formatting.Indented));
			}
			else if (deviceRole == AssignedDeviceRole.RightFoot) {
				System.IO.File.WriteAllText("6DOFPlusCalibrationResultsRight.json", JsonConvert.SerializeObject(dof6PlusCurrentInProgressCalibration.saveData, Formatting.Indented));
			}
		}

		/// <summary>
		/// This class only stores and returns this state, through Get6DofPlusCalibrationState and
		/// Set6DofPlusCalibrationState.
		/// </summary>
		public enum Dof6PlusCalibrationState {
			None,
			CollectingSamples,
			SamplesCollected,
			CalculatingSolution,
			SolutionAvailable
		}

		/// <summary>
		/// Refines the calibration rotations from the latest standing sample, keeping the offsets.
		/// It fits a small rotation before the foot rotation and a free rotation after it, so that
		/// the corrected latest sample reproduces the stored right-angle sample's pose and the
		/// gravity directions match those stored in it. The result replaces
		/// calibrationDataRuntime's rotations under the lock.
		/// </summary>
		public void Do6DOFPLusQuickRecenteringWork() { // Coordinates must be identity, or the calibration measure would be lost. Only do when in normal standing mode!!!
			alglib.mindfstate state;
			MasterLogger.Info(this, "Starting 6DOF+ MINI Calibration...");
			double[] initialArgs = { 0, 0, 0, 0, 0, 0 };
			double[] scaleArgs = { 0.1, 0.1, 0.1, 0.1, 0.1, 0.1 };
			double[] lowerBounds = { -1, -1, -1, -1, -1, -1 };
			double[] upperBounds = { 1, 1, 1, 1, 1, 1 };
			alglib.mindfcreate(initialArgs, out state);
			alglib.mindfsetscale(state, scaleArgs);
			alglib.mindfsetalgogdemo(state, 50000);
			alglib.mindfsetgdemoprofilerobust(state);
			alglib.mindfsetcondf(state, 0.0001);
			alglib.mindfsetbc(state, lowerBounds, upperBounds);
			alglib.mindfsetxrep(state, true);

			long iterationCount = 0;
			bool terminationRequested = false;
			Dof6PlusCalibrationSample calibSample;
			// Under the instance lock, as the IMU thread writes the sample and uses the calibration under it
			lock (this) {
				calibSample = last6DofPlusSample;
			}


			Dof6PlusCalibrationDataRuntime runtimeData = new Dof6PlusCalibrationDataRuntime();
			// saveData is shared with calibrationDataRuntime; the search changes only this copy's
			// rotations.
			runtimeData.saveData = calibrationDataRuntime.saveData;
			runtimeData.RecalculateRuntimeData(Quaternion.Identity, Quaternion.Identity);
			// Use the 90 degree known sample of the d6s
			Pose poseLegToFeetBeforeQuickCal = Do6DOFPlusForwardKinematics(Pose.Identity, runtimeData.saveData.rightAngleSample.madwickDelta, runtimeData);

			Vector3 tangent = default;
			Vector3 bitangent = default;
			BRAREVELMath.CreateOrthogonalFrameFromSingleAxisVector(calibSample.gravityInLegFrame, out tangent, out bitangent);

			alglib.mindfoptimize(state, (double[] coeffs, double[] funcResult, object obj) => {
				// THIS yaw is actually on the X axis...
				Quaternion yaw_Y = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)(coeffs[0]) * (3f * MathF.PI / 180f));
				// Within the ±1 bounds, coeffs[0] spans ±3° about Y and coeffs[1] spans ±π about
				// Z.
				Quaternion pitch_Z = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(coeffs[1]) * MathF.PI);

				Quaternion pre_Madgwick_ChangeQuat = yaw_Y * pitch_Z;
				// The post rotation comes from coeffs[2..4] with w = 1 − x² − y² − z², normalized;
				// all zeros give identity.
				Quaternion post_Madgwick_ChangeQuat = Quaternion.Normalize(new Quaternion((float)coeffs[2], (float)coeffs[3], (float)coeffs[4], 1 - (float)coeffs[2] * (float)coeffs[2] - (float)coeffs[3] * (float)coeffs[3] - (float)coeffs[4] * (float)coeffs[4]));

				runtimeData.RecalculateRuntimeData(pre_Madgwick_ChangeQuat, post_Madgwick_ChangeQuat);

				Pose poseLegToFeetWithChanges = Do6DOFPlusForwardKinematics(Pose.Identity, calibSample.madwickDelta, runtimeData);
				
				Vector3 posDelta = poseLegToFeetBeforeQuickCal.position - new Pose(Vector3.Zero, pre_Madgwick_ChangeQuat).AddLocalPose(poseLegToFeetWithChanges.RemoveLocalPose(new Pose(Vector3.Zero, post_Madgwick_ChangeQuat))).position;

				Quaternion test90DegQuat = poseLegToFeetBeforeQuickCal.rotation;
				Quaternion testActualQuat = new Pose(Vector3.Zero, pre_Madgwick_ChangeQuat).AddLocalPose(poseLegToFeetWithChanges.RemoveLocalPose(new Pose(Vector3.Zero, post_Madgwick_ChangeQuat))).rotation;
				BRAREVELMath.QuaternionAbsoluteAngleDiff(test90DegQuat, testActualQuat);


				Vector3 gravInCalib = runtimeData.saveData.rightAngleSample.gravityInLegFrame;	
				Vector3 gravInFeet = runtimeData.saveData.rightAngleSample.gravityInFeetFrame;

				Vector3 gravixCalibTu = Vector3.Transform(gravInCalib, Quaternion.Inverse(pre_Madgwick_ChangeQuat));
				Vector3 gravInFeetTu = Vector3.Transform(gravInFeet, Quaternion.Inverse(post_Madgwick_ChangeQuat));

				float angleErrLeg= BRAREVELMath.DotProductVectorAngle(calibSample.gravityInLegFrame, gravixCalibTu);
				float angleErrFeet = BRAREVELMath.DotProductVectorAngle(calibSample.gravityInFeetFrame, gravInFeetTu);


				// Position error is weighted by 1000 and each gravity angle by 10: being 2 mm off
				// with angles of 0.01 each gives 2 + 0.1 + 0.1 = 2.2.
				funcResult[0] = posDelta.Length() * 1000f + Math.Abs(angleErrLeg) * 10 + Math.Abs(angleErrFeet) * 10;



			}, (double[] arg, double outputval, object obj) => {

				iterationCount++;
				if (iterationCount % 10000 == 0) {
					MasterLogger.Info(this ,"6DOF+ MINI Iteration " + iterationCount + ": " + outputval);
				}

				// Termination is requested once the cost falls below 0.01, and only once.
				if (outputval < 0.01f && !terminationRequested) {
					MasterLogger.Info(this, "6DOF+ MINI Calibration converged in " + iterationCount + " iterations.");
					alglib.mindfrequesttermination(state);
					terminationRequested = true;
				}
			}, null);

			double[] res;
			alglib.mindfreport rep;
			alglib.mindfresults(state, out res, out rep);

			MasterLogger.Info(this, $"6DOF+ MINI Calibration ended. AVG error: {rep.f:f2}mm");

			// Rebuilds the two rotations from the result with the same formulas as the cost
			// function.
			Quaternion yaw_Y = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (float)(res[0]) * (3f * MathF.PI / 180f));
			Quaternion pitch_Z = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)(res[1]) * MathF.PI);

			Quaternion pre_Madgwick_ChangeQuat = yaw_Y * pitch_Z;
			Quaternion post_Madgwick_ChangeQuat = Quaternion.Normalize(new Quaternion((float)res[2], (float)res[3], (float)res[4], 1 - (float)res[2] * (float)res[2] - (float)res[3] * (float)res[3] - (float)res[4] * (float)res[4]));

			
			lock (this) {
				calibrationDataRuntime.RecalculateRuntimeData(pre_Madgwick_ChangeQuat, post_Madgwick_ChangeQuat);
			}
		}

		private Dof6PlusCalibrationState current6DOFPlusCalibrationState = Dof6PlusCalibrationState.None;

		public Dof6PlusCalibrationState Get6DofPlusCalibrationState() {
			return current6DOFPlusCalibrationState;
		}

		public float GetLast6DofPlusCalibrationMMError() {
			return last6DofPlusCalibrationMMError;
		}

		public void Set6DofPlusCalibrationState(Dof6PlusCalibrationState newState) {
			current6DOFPlusCalibrationState = newState;
		}

		/// <summary>
		/// Stores the latest 6DOF+ sample as the right-angle reference for the next processed
		/// calibration.
		/// </summary>
		public void Dof6PlusUseCurrentSampleAsReference() {
			this.dof6PlusCurrent90DegSampleToUseInThisCalibration = last6DofPlusSample;
		}


	}
}
