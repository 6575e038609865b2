/*
 * Fuses IMU increments given in the global frame with occasional absolute position references into
 * one position and velocity estimate. Each IMU sample is integrated forward under a constant-jerk
 * model and kept newest-first in a history. A reference is applied by moving the state to the
 * reference's time, either by rewinding stored samples or by extrapolating forward. The correction
 * is blended in there, using gains from the gain estimator scaled by the friction relaxer, and the
 * stored samples are then replayed back to the present. Output queries use the same temporary time
 * travel, so each StartTimeTravel must be paired with UndoTimeTravel. Every public method locks
 * the instance, and both input methods throw while a travel is still open.
 */
using System.Numerics;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using CyviTor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;

namespace SolvaBex.GameEnvironment.Tracking.Filters;


//this implementation is based on http://www.diva-portal.org/smash/record.jsf?pid=diva2%3A1123436&dswid=6150

public class EKFPositionFilter<T> where T : KalmanGainEstimatorBase
{
    /// <summary>
    /// One stored IMU sample. Its timestamp marks the end of the sample, and the code treats
    /// timestamp − dt as its start. That lets the sample be integrated again over its whole span or
    /// only part of it.
    /// </summary>
    struct PositionKalmanIMUHistoryState
    {
        public Vector3 dv;
        /// <summary>
        /// Displacement produced by acceleration alone over the sample, with no starting velocity.
        /// The jerk formula in InputIMUSample depends on it meaning this.
        /// </summary>
        public Vector3 ds;
        /// <summary>
        /// Derived from dv and ds when the sample is stored, so forward, backward and partial
        /// integration all use the same acceleration profile.
        /// </summary>
        public Vector3 jerk;
        /// <summary>
        /// End instant of the sample. IMU integration searches the history by this value.
        /// </summary>
        public DualTimestamp timestamp;
        public TimeSpan dt;
        public bool accelFS;
        public bool gyroFS;

        public PositionKalmanIMUHistoryState(Vector3 dv, Vector3 ds, Vector3 jerk, DualTimestamp timestamp, TimeSpan dt, bool accelFS, bool gyroFS)
        {
            this.dv = dv;
            this.ds = ds;
            this.jerk = jerk;
            this.timestamp = timestamp;
            this.dt = dt;
            this.accelFS = accelFS;
            this.gyroFS = gyroFS;
        }
    }
    /// <summary>
    /// Position innovation recorded at a reference's timestamp. It is averaged over a short
    /// trailing window.
    /// </summary>
    struct PositionKalmanErrorVector3History
    {
        public Vector3 datum;
        public DualTimestamp timestamp;
    }
    /// <summary>
    /// Accepted reference position together with the IMU velocity change integrated since
    /// previousMagneticTimestamp. Outlier detection and the noise scoring read that velocity
    /// change.
    /// </summary>
    public struct PositionKalmanReferenceHistoryState
    {
        public Vector3 position;
        public DualTimestamp timestamp;
        /// <summary>
        /// Magnitude of IMU_DV_FromLastMagneticVector. It is zero when that IMU integration failed,
        /// because the out values start at zero.
        /// </summary>
        public float IMU_DV_FromLastMagnetic;
        public Vector3 IMU_DV_FromLastMagneticVector;
        public bool accelFSSinceLastMagnetic;
        public bool gyroFSSinceLastMagnetic;
    }

    /// <summary>
    /// Undo record for one rewound IMU sample. UndoTimeTravel replays these records newest-pushed
    /// first to restore the present state.
    /// </summary>
    struct PositionKalmanTimeTravelState
    {
        public int stateIndex;
        /// <summary>
        /// Fraction of the sample's dt that was rewound, in (0, 1]. Only the oldest sample reached
        /// in a rewind can be partial.
        /// </summary>
        public float portionTravelled;
    }

    //current position and velocity
    Vector3 Xpos = new(0f);
    /// <summary>
    /// Xpos and Xvel describe the state at CurrentStateTimestamp. Between StartTimeTravel and
    /// UndoTimeTravel they hold the state at the travelled-to instant instead.
    /// </summary>
    Vector3 Xvel = new(0f);

    public readonly uint logging_deviceID;

    /// <summary>
    /// Instant that Xpos and Xvel refer to. Each IMU input moves it to that sample's end, and time
    /// travel shifts it temporarily.
    /// </summary>
    private DualTimestamp CurrentStateTimestamp;
    //buffers
    private CircularBuffer<PositionKalmanIMUHistoryState> stateBuffer = new(100);
    /// <summary>
    /// Accepted references, newest at index 0. The velocity estimators treat index 0 as the
    /// reference currently being processed.
    /// </summary>
    private CircularBuffer<PositionKalmanReferenceHistoryState> referencePositionHistoryBuffer = new(100);
    /// <summary>
    /// Stack of rewound samples. A non-empty stack means a backward travel is open.
    /// </summary>
    private CircularBuffer<PositionKalmanTimeTravelState> positionKalmanTimeTravelStatesTravelled = new(100);
    /// <summary>
    /// Recent position innovations, newest first. CalculateAveragePositionError trims this to
    /// MAX_ERROR_POSITION_HISTORY_SECONDS.
    /// </summary>
    private CircularBuffer<PositionKalmanErrorVector3History> errorPositionHistories = new(25);

    readonly TrackingAlgorithmSettings trackingAlgorithmSettings;

    const float MAX_ERROR_POSITION_HISTORY_SECONDS = 0.5f;
    /// <summary>
    /// Caps both the prediction horizon and the rewind distance in milliseconds. It also limits the
    /// gap over which outlier detection is tried.
    /// </summary>
    public const int MAX_TIME_TRAVEL_TIME_MS = 200;
    /// <summary>
    /// After an accelerometer or gyro full-scale sample, output interpolation is disabled for this
    /// many milliseconds. During that time a correction shows in the output at once instead of
    /// being faded.
    /// </summary>
    public const int INTERPOLATION_BAN_AFTER_FULLSCALE_MS = 150;
    /// <summary>
    /// When no velocity estimate is possible, velocity is pulled toward zero with a weight that
    /// grows linearly from 0 at this age to 1 at the END age.
    /// </summary>
    readonly TimeSpan TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_START = TimeSpan.FromMilliseconds(500);
    readonly TimeSpan TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_END = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// System-time instant of the last reference that produced a velocity estimate. It starts at
    /// MinValue.
    /// </summary>
    public DualTimestamp lastSuccesfulVelocityInput = DualTimestamp.MinValue;
    DualTimestamp lastVelChangeTimestamp;
    Vector3 lastVelChangeDeltaV;

    DualTimestamp lastFullScaleEvent = DualTimestamp.MinValue;
    /// <summary>
    /// Output interpolation is allowed again once CurrentStateTimestamp reaches this value,
    /// compared in system time.
    /// </summary>
    DualTimestamp interpolationBannedUntil = DualTimestamp.MinValue;
    /// <summary>
    /// Smoothed magnitude of past outlier discrepancies. Each new discrepancy is judged against
    /// this value.
    /// </summary>
    ComplementaryFilter positionErrorFilterForOutlierRemoval = new(0.85f);
    /// <summary>
    /// Set only after a reference correction completes. While it is false, a reference input sets
    /// velocity to zero instead of estimating it.
    /// </summary>
    bool oldMagneticPositionReady = false;
    Vector3 oldMagneticMeasurement = Vector3.Zero;
    /// <summary>
    /// Timestamp of the last reference that completed a correction. IMU integration for the next
    /// reference starts here, and output interpolation measures elapsed time from here.
    /// </summary>
    DualTimestamp previousMagneticTimestamp;
    DualTimestamp previousThisDeviceLastDataMagneticInputIsBasedIn;
    /// <summary>
    /// Position jump the last correction caused at the output. GetPositionOutput subtracts a fading
    /// share of it so the output moves smoothly.
    /// </summary>
    Vector3 deltaXPosInLastMagneticCorrection = new(0f);
    public FrictionRelaxer frictionRelaxer;

    /// <summary>
    /// Reference position smoothed by the friction score. The position correction targets this
    /// value instead of the raw measurement.
    /// </summary>
    Vector3 frictionAveragerMeasurement = new(0f);
    /// <summary>
    /// Total distance frictionAveragerMeasurement has been moved during the current rewind.
    /// UndoTimeTravel subtracts it to return the averager to the present.
    /// </summary>
    Vector3 frictionAveragerRewound = new(0f);
    public T gainEstimator;

    /// <summary>
    /// Velocity starts at zero and every history starts empty. The first reference input therefore
    /// sets velocity to zero rather than estimating it.
    /// </summary>
    public EKFPositionFilter(Vector3 initialValue, FrictionRelaxer _frictionRelaxer, TrackingAlgorithmSettings settings, T _gainEstimator, uint _loggingDeviceID)
    {
        Xpos = initialValue;
        trackingAlgorithmSettings = settings;
        gainEstimator = _gainEstimator;
        logging_deviceID = _loggingDeviceID;
        frictionRelaxer = _frictionRelaxer;
    }

    /// <summary>
    /// Non-zero while a forward prediction is applied. UndoTimeTravel uses it to reverse that
    /// prediction.
    /// </summary>
    public float futureTimeTravelCurrentlyDoneInSeconds = 0f;

    /// <summary>
    /// Integrates one IMU sample into the current state and stores it for later rewinding and
    /// interval integration. Samples are expected in time order, because the history is indexed
    /// newest-first and searches assume this.
    /// </summary>
    public void InputIMUSample(Vector3 delta_v_InGlobalFrame, Vector3 delta_s_InGlobalFrame, TimeSpan dt, DualTimestamp timestamp, bool accelFS, bool gyroFS)
    {
        lock (this)
        {
            // A leftover rewind or prediction would mean Xpos is not at the present, so
            // integrating a new sample on top of it would corrupt the state.
            if (positionKalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0)
            {
                throw new Exception("Time travel in progress. Cannot input new IMU data");
            }

            float accelerationMagnitude = delta_v_InGlobalFrame.Length() / (float)dt.TotalSeconds;
            // The friction relaxer receives the mean acceleration of the sample, which is dv
            // divided by dt.
            frictionRelaxer.UpdateAccel(delta_v_InGlobalFrame / (float)dt.TotalSeconds);


            //this is correct. See nuemrical derivation of motion in 1D
            Vector3 jerk = -12 * (delta_s_InGlobalFrame - 0.5f * delta_v_InGlobalFrame * (float)dt.TotalSeconds) / (float)(dt.TotalSeconds * dt.TotalSeconds * dt.TotalSeconds);

            // The jerk above follows from a constant-jerk model. With start acceleration a0, dv =
            // a0·dt + j·dt²/2 and ds = a0·dt²/2 + j·dt³/6, so ds − dv·dt/2 = −j·dt³/12. For dv =
            // 0.1, dt = 0.01 and ds = 0.0005, the jerk is zero and the acceleration is a constant
            // 10.
            PositionKalmanIMUHistoryState newState = new(delta_v_InGlobalFrame, delta_s_InGlobalFrame, jerk, timestamp, dt, accelFS, gyroFS);

            // The state is advanced over the whole sample (portion 1) before the sample is stored.
            // Stored sample 0 therefore always ends at CurrentStateTimestamp.
            UpdateStateForwardWithIMUData(newState, 1f);
            stateBuffer.PushFront(newState);

            // Catches non-finite results, for example a zero dt making the divisions above
            // infinite or NaN. In that case the affected vector restarts at zero.
            VerifyAndClampValues();

            // A full-scale sample bans output interpolation for
            // INTERPOLATION_BAN_AFTER_FULLSCALE_MS. It also holds off outlier rejection for
            // references close to it.
            if (accelFS | gyroFS)
            {
                interpolationBannedUntil = timestamp.AddTimeSpan(TimeSpan.FromMilliseconds(INTERPOLATION_BAN_AFTER_FULLSCALE_MS));
                lastFullScaleEvent = timestamp;
            }
        }
    }

    /// <summary>
    /// Integrates the last fraction p of a sample. dv/dt is the mean acceleration a0 + j·dt/2, so
    /// subtracting j·dt/2 gives a0. Adding j·dt·(1 − p) moves the start to (1 − p)·dt. With p = 0.5
    /// the step runs from mid-sample to the end, which exactly replays a half-sample rewind.
    /// </summary>
    private void UpdateStateForwardWithIMUData(PositionKalmanIMUHistoryState state, float amountToTravelPerOne)
    {
        Vector3 accelAtIntegrationStart = (state.dv / (float)state.dt.TotalSeconds) - ((float)0.5 * state.jerk * (float)state.dt.TotalSeconds) + (state.jerk * (float)state.dt.TotalSeconds * (1 - amountToTravelPerOne));
        float newTimeSeconds = (float)state.dt.TotalSeconds * amountToTravelPerOne;

        DoKinematicsStep(ref Xpos, ref Xvel, state, accelAtIntegrationStart, newTimeSeconds);

        CurrentStateTimestamp = state.timestamp;
    }

    /// <summary>
    /// Closed-form constant-jerk step over time t, which may be negative. Replaying with −t from
    /// the end state returns the original position and velocity.
    /// </summary>
    private void DoKinematicsStep(ref Vector3 currentPosition, ref Vector3 currentVelocity, PositionKalmanIMUHistoryState state, Vector3 accelAtIntegrationStart, float newTimeSeconds)
    {
        // Position is updated first because it needs the velocity from the start of the step.
        currentPosition += (currentVelocity * newTimeSeconds) + 0.5f * accelAtIntegrationStart * newTimeSeconds * newTimeSeconds
                                                              + (1.0f / 6.0f) * state.jerk * newTimeSeconds * newTimeSeconds * newTimeSeconds;

        currentVelocity += (accelAtIntegrationStart * newTimeSeconds + 0.5f * state.jerk * newTimeSeconds * newTimeSeconds);
    }

    /// <summary>
    /// Rewinds the last fraction p of a sample. It starts from the acceleration at the sample end,
    /// a0 + j·dt, and integrates over −p·dt, so a later forward step with the same p lands back on
    /// the same state.
    /// </summary>
    private void UpdateStateBackwardsWithIMUData(PositionKalmanIMUHistoryState state, float amountToTravelPerOne)
    {
        //inverting the operations of UpdateStateForwardWithIMUData
        //as this is integrating backwars, the start is the end and the end is the start
        Vector3 accelAtIntegrationStart = (state.dv / (float)state.dt.TotalSeconds) + ((float)0.5 * state.jerk * (float)state.dt.TotalSeconds);
        // Negative time makes DoKinematicsStep run backward.
        float newTimeSeconds = -(float)state.dt.TotalSeconds * amountToTravelPerOne;

        // frictionAveragerMeasurement is rewound by the same motion so it refers to the same
        // instant as Xpos. Its own velocity copy is thrown away afterwards. The distance it was
        // rewound is kept, so UndoTimeTravel moves it forward by exactly that distance.
        var frictionVel = Xvel;
        var frictionAveragerBeforeStep = frictionAveragerMeasurement;
        DoKinematicsStep(ref Xpos, ref Xvel, state, accelAtIntegrationStart, newTimeSeconds);
        DoKinematicsStep(ref frictionAveragerMeasurement, ref frictionVel, state, accelAtIntegrationStart, newTimeSeconds);
        frictionAveragerRewound += frictionAveragerMeasurement - frictionAveragerBeforeStep;

        CurrentStateTimestamp = state.timestamp;
    }

    /// <summary>
    /// Applies one absolute position reference taken at magneticTimestamp. It rejects outliers,
    /// moves the state to that instant, corrects position and velocity there, and replays the IMU
    /// history back to the present. The results of each stage are written to feedbackObject.
    /// </summary>
    public void InputReferencePosition(Vector3 measurement, FrictionRelaxer.RelaxerMode frictionRelaxerMode, DualTimestamp magneticTimestamp, DualTimestamp thisDeviceLastDataMagneticInputIsBasedIn, PositionFilterFeedback feedbackObject, float rotationSpeedEstimate = 0)
    {
        lock (this)
        {
            feedbackObject.Clear();
            // A reference cannot be applied on top of an open travel, because StartTimeTravel
            // below would throw.
            if (positionKalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0f)
            {
                throw new Exception("Time travel in progress. Cannot input new IMU data");
            }

            // IMU velocity change since the previous accepted reference. When the integration
            // fails, ddv stays zero and both flags stay false.
            GetIntegratedIMUOverTimePeriod(previousMagneticTimestamp, magneticTimestamp, out Vector3 ddv, out _, out bool accelFS, out bool gyrpFS);

            PositionKalmanReferenceHistoryState newMagneticSampleState = new()
            {
                position = measurement,
                timestamp = magneticTimestamp,
                IMU_DV_FromLastMagnetic = ddv.Length(),
                IMU_DV_FromLastMagneticVector = ddv,
                accelFSSinceLastMagnetic = accelFS,
                gyroFSSinceLastMagnetic = gyrpFS
            };
            //outlier detection
            if (IsLastMagneticSampleAnOutlier(newMagneticSampleState))
            {
                // A rejected sample is never stored and does not change the state. The outlier
                // filter has already absorbed its discrepancy.
                MasterLogger.LogEvent(logging_deviceID, MasterLogger.MasterLoggerEventType.PosFilter_MagneticSampleOutlier, "", "InputReferencePosition");
                feedbackObject.isOutlier = true;
                return;
            }
            // Stored before velocity estimation, because the estimators read index 0 as the newest
            // reference.
            referencePositionHistoryBuffer.PushFront(newMagneticSampleState);

            //get position at magnetic timestamp
            var xOld = GetPositionOutput(TimeSpan.Zero, out _, true);

            //Time travel!

            TimeSpan diffToMagnetic = TimeSpan.Zero;
            // xOld, taken above, is the output as currently shown, including any unfaded part of
            // the previous correction. When the two clocks cannot be compared, the travel stays
            // zero and the correction is applied at the current state.
            if (DualTimestamp.IsDeviceTimeComparisonSafe(CurrentStateTimestamp, magneticTimestamp))
            {
                diffToMagnetic = DualTimestamp.DeviceFromTo(CurrentStateTimestamp, magneticTimestamp);//how much time needs to go by from the current state to the magnetic timestamp. positive if the magnetic timestamp is in the future
                // A reference more than 35 ms ahead of the newest IMU sample is skipped without
                // any correction. It still remains in the reference history.
                if (diffToMagnetic > TimeSpan.FromMilliseconds(35))
                {
                    MasterLogger.LogEvent(logging_deviceID, MasterLogger.MasterLoggerEventType.PosFilter_MagneticTimestampTooInTheFuture, "", "InputReferencePosition");
                    return;
                }
                // A rewind or prediction longer than MAX_TIME_TRAVEL_TIME_MS is shortened to that
                // limit, keeping its sign. For example, −350 ms becomes −200 ms.
                if (Math.Abs(diffToMagnetic.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
                {
                    diffToMagnetic = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(diffToMagnetic.TotalMilliseconds));//cap time travel
                }
            }
            // The finally block returns the state to the present even when the gain estimator or
            // the velocity estimation throws.
            try
            {

                feedbackObject.timeTravelDT = diffToMagnetic;
                StartTimeTravel(diffToMagnetic);

                // Innovation at the reference's instant, because Xpos now describes that time.
                Vector3 positionFeedback = (measurement - Xpos);
                Vector3 velocityFeedback = Vector3.Zero;
                feedbackObject.originalPosition = Xpos;
                feedbackObject.originalVelocity = Xvel;
                feedbackObject.positionFeedback = measurement;

                //errors can happen because imu currently has some problems telling its own position. What should be fixing this is something smarter than just the IMU.
                //Error in position will be time correlated to previous velocity errors.
                //Also, velocity error will cause drift. 
                errorPositionHistories.PushFront(new PositionKalmanErrorVector3History()
                {
                    datum = positionFeedback,
                    timestamp = magneticTimestamp
                });

                // The mean innovation over the last 0.5 s drives both the friction relaxer and the
                // gain estimator.
                Vector3 averagePositionError = CalculateAveragePositionError();
                frictionRelaxer.UpdateXPosError(averagePositionError.Length());

                // Time since the previous reference, current speed, mean error magnitude and the
                // caller's rotation speed are the only inputs the estimator receives.
                KalmanGainEstimatorBase.GainEstimatorDirectInput gainEstimatorDirectInput = new()
                {
                    timeFromLastReferenceInput = DualTimestamp.DeviceFromToOrMax(previousMagneticTimestamp, magneticTimestamp),
                    velocity = Xvel.Length(),
                    datumCurrentError = averagePositionError.Length(),
                    angularVelocity = rotationSpeedEstimate,
                };
                // The forced position gain replaces the estimated one. The velocity gain has its
                // own override further down.
                gainEstimator.GetKalmanGain(gainEstimatorDirectInput, out float Kpos, out float Kvel, trackingAlgorithmSettings);
                if (trackingAlgorithmSettings.kalmanPositionGains.forceGain)
                {
                    Kpos = trackingAlgorithmSettings.kalmanPositionGains.gainToForce;
                }

                // Velocity is estimated only when a previous reference exists and its timestamp
                // can be compared. Otherwise velocity is set to zero.
                if (oldMagneticPositionReady && DualTimestamp.IsDeviceTimeComparisonSafe(previousMagneticTimestamp, magneticTimestamp))
                {
                    // Estimation is tried only if the previous reference is less than 1.5 s old.
                    // Older gaps set velocity to zero.
                    if ((float)DualTimestamp.DeviceFromTo(previousMagneticTimestamp, magneticTimestamp).TotalSeconds < 1.5f)
                    {
                        if (TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData(out var velEstimate, feedbackObject))
                        {
                            feedbackObject.velocityFeedback = velEstimate;
                            lastSuccesfulVelocityInput = magneticTimestamp;

                            velocityFeedback = velEstimate - Xvel;
                            frictionRelaxer.UpdateXVelGuess(Xvel.Length());

                            // When the estimate is less than a fifth of the current speed, the
                            // velocity gain is multiplied by 5 and capped at 1. For example, an
                            // estimate of 0.1 against Xvel of 0.8 turns Kvel 0.15 into 0.75.
                            if (velEstimate.Length() * 5 < Xvel.Length())
                            {
                                Kvel *= 5;//speed up recovery when the velocity is super high
                                if (Kvel > 1)
                                    Kvel = 1;
                            }

                            if (trackingAlgorithmSettings.kalmanVelocityGains.forceGain)
                                Kvel = trackingAlgorithmSettings.kalmanVelocityGains.gainToForce;
                        }
                        else
                        {
                            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_VelCalc_NoValidVelocity);

                            //whoops, no velocity can be calculated. 
                            var timeSinceLastVelocityUsed = DualTimestamp.SystemFromTo(lastSuccesfulVelocityInput, magneticTimestamp);
                            // The weight is (clamp(age, 500, 1500) − 500) / 1000. An age of 1000
                            // ms gives 0.5, so the feedback is −0.5·Xvel. After gain scaling this
                            // pulls velocity part of the way toward zero.
                            if (timeSinceLastVelocityUsed > TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_START)
                            {
                                float relativeLingerTime = (float)(Math.Clamp((float)DualTimestamp.DeviceFromToOrMax(lastSuccesfulVelocityInput, magneticTimestamp).TotalMilliseconds, (float)TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_START.TotalMilliseconds, (float)TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_END.TotalMilliseconds)
                                - (float)TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_START.TotalMilliseconds)
                                / (float)(TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_END - TIME_SINCE_LAST_COORECT_VEL_CORRECTION_TO_START_SLOWING_DOWN_START).TotalMilliseconds;
                                velocityFeedback = -Xvel * Math.Clamp(relativeLingerTime, 0.0f, 1.0f); //lingering anchor to let velocity go smoothly to zero
                            }
                            else
                            {
                                velocityFeedback = Vector3.Zero;
                            }
                        }
                    }
                    else
                    {
                        //too long since last mag reading. Just set velocity to zero
                        Xvel = Vector3.Zero;
                        velocityFeedback = Vector3.Zero;
                    }
                }
                else
                {
                    // No usable previous reference exists, so velocity is set to zero.
                    Xvel = Vector3.Zero;
                    velocityFeedback = Vector3.Zero;
                }
                // The friction score is limited to [0.1, 1]. It smooths the reference target,
                // scales both gains and can damp velocity.
                float frictionScore = Math.Clamp(frictionRelaxer.GetOutput(frictionRelaxerMode, false), 0.1f, 1f);
                //mix in stationary "friction" measurement
                frictionAveragerMeasurement = frictionAveragerMeasurement * (1 - (float)Math.Pow(frictionScore, 1)) + measurement * (float)Math.Pow(frictionScore, 1);
                // The averager is an exponential blend, old·(1 − f) + measurement·f. With f =
                // 0.25, an averager at 0 and a measurement at 0.04, the averager moves to 0.01,
                // and the position correction targets that point.
                positionFeedback = (frictionAveragerMeasurement - Xpos);

                //scale feedback by friction score
                Kpos *= frictionScore;
                Kvel *= frictionScore;
                // In any mode other than Light, velocity is multiplied by clamp(3f, 0, 1). A score
                // of 1/3 or more leaves it unchanged, and a score of 0.1 scales it to 0.3.
                float speedRelaxingAmount = 1.0f;
                if (frictionRelaxerMode != FrictionRelaxer.RelaxerMode.Light)
                {
                    speedRelaxingAmount = Math.Clamp(frictionScore * 3.0f, 0.0f, 1.0f);
                }
                // velocityFeedback was computed against Xvel before this damping was applied.
                Xvel *= speedRelaxingAmount;


                feedbackObject.positionError = positionFeedback;
                feedbackObject.velocityError = velocityFeedback;

                feedbackObject.posGain = Kpos;
                feedbackObject.velGain = Kvel;
                feedbackObject.frictionScore = frictionScore;
                feedbackObject.frictionSpeedRelaxingAmount = speedRelaxingAmount;


                // Both corrections are applied at the reference's instant. UndoTimeTravel then
                // carries them forward through the replayed IMU samples.
                Xpos += Kpos * positionFeedback;
                Xvel += Kvel * velocityFeedback;

                // These are updated only when the correction completes. Rejected or too-future
                // references do not become the next integration start.
                previousMagneticTimestamp = magneticTimestamp;
                previousThisDeviceLastDataMagneticInputIsBasedIn = thisDeviceLastDataMagneticInputIsBasedIn;
                oldMagneticMeasurement = new Vector3(measurement.X, measurement.Y, measurement.Z);//copy the measurement to make it independent of reference measurements.
                oldMagneticPositionReady = true;
            }
            finally
            {
                // Replays the rewound samples, or reverses the prediction, so that Xpos and Xvel
                // describe the present again.
                UndoTimeTravel();
            }



            // While interpolation is banned, the output shows the jump at once. Otherwise the
            // recorded delta is measured from the shown output xOld, so it also includes the
            // unfaded remainder of the previous correction and the output stays continuous.
            if (DualTimestamp.SystemFromTo(interpolationBannedUntil, CurrentStateTimestamp).TotalSeconds < 0)
            {
                deltaXPosInLastMagneticCorrection = Vector3.Zero;
            }
            else
            {
                deltaXPosInLastMagneticCorrection = Xpos - xOld;
            }
        }
        VerifyAndClampValues();
    }


    /// <summary>
    /// A new reference is an outlier when the velocities estimated on either side of the previous
    /// reference disagree too much. The gap between them, multiplied by the newest interval, gives
    /// a position-sized discrepancy. The check is skipped during fast motion and near full-scale
    /// events.
    /// </summary>
    bool IsLastMagneticSampleAnOutlier(PositionKalmanReferenceHistoryState newMagneticSampleData)
    {
        // The new sample is not stored yet, so two earlier references are needed.
        if (referencePositionHistoryBuffer.Count() < 2) return false;

        //smaller than max time travel, so it doesnt cause any conflcits in 
        if (DualTimestamp.DeviceFromToOrMax(referencePositionHistoryBuffer[1].timestamp, newMagneticSampleData.timestamp) > TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS)) return false;


        // The check above skips detection when the new sample is more than MAX_TIME_TRAVEL_TIME_MS
        // after the second-newest stored reference.
        var oldOldMgnetic = referencePositionHistoryBuffer[1];
        var oldMagnetic = referencePositionHistoryBuffer[0];
        PositionKalmanReferenceHistoryState newestMagnetic = newMagneticSampleData;
        //outlier detection. DOUBLE MAGNETIC: if the diff is too big, it is an outlier. Also averaging to smooth things out
        //implemented simple mixing to get around outliers!

        float ddv = oldMagnetic.IMU_DV_FromLastMagnetic + newestMagnetic.IMU_DV_FromLastMagnetic;
        // These are IMU velocity-change magnitudes per second over the whole span and over each
        // interval. Above 12 and 10 respectively, the sample is accepted without checking.
        float accel0Calc = ddv / (float)DualTimestamp.DeviceFromToOrMax(oldOldMgnetic.timestamp, newestMagnetic.timestamp).TotalSeconds;
        float accel1Calc = oldMagnetic.IMU_DV_FromLastMagnetic / (float)DualTimestamp.DeviceFromToOrMax(oldOldMgnetic.timestamp, oldMagnetic.timestamp).TotalSeconds;
        float accel2Calc = newestMagnetic.IMU_DV_FromLastMagnetic / (float)DualTimestamp.DeviceFromToOrMax(oldMagnetic.timestamp, newestMagnetic.timestamp).TotalSeconds;
        //skip outlier detection while the acceleration is too high
        if (accel0Calc > 12 || accel1Calc > 10 || accel2Calc > 10) return false;

        //get velocities
        if (!GetEstimatedInstantaneousVelocityWithFusion(
            oldOldMgnetic.position,
            oldOldMgnetic.timestamp,
            oldMagnetic.position,
            oldMagnetic.timestamp,
            out _, out Vector3 velocityAtOldMagneticMeasurement,
            out bool accelFSInOld, out bool gyroFSInOld)) return false;

        // Both calls estimate the velocity at oldMagnetic's instant, one from the interval ending
        // there and one from the interval starting there. Any failure accepts the sample.
        if (!GetEstimatedInstantaneousVelocityWithFusion(
            oldMagnetic.position,
            oldMagnetic.timestamp,
            newestMagnetic.position,
            newestMagnetic.timestamp,
            out Vector3 velocityAtNewMagneticMeasurement, out _,
            out bool accelFSInNew, out bool gyroFSInNew)) return false;

        // A full-scale flag in either interval accepts the sample.
        if (accelFSInOld || gyroFSInOld || accelFSInNew || gyroFSInNew) return false;//not getting magnetic data in these cases

        //near full scale event
        if (DualTimestamp.DeviceFromToOrMax(lastFullScaleEvent, oldOldMgnetic.timestamp) < TimeSpan.FromMilliseconds(250))
            return false;

        // For example, velocities of 0.3 and 0.5 over a 20 ms interval give a discrepancy of
        // 0.004.
        Vector3 velChange = velocityAtNewMagneticMeasurement - velocityAtOldMagneticMeasurement;
        var diff1 = DualTimestamp.DeviceFromTo(oldMagnetic.timestamp, newestMagnetic.timestamp);
        Vector3 diffCompensated = velChange * (float)(diff1).TotalSeconds;
        float diff = diffCompensated.Length();
        //change in diff between last reading and fused reading
        float lastAvergeDiff = positionErrorFilterForOutlierRemoval.Value;
        // The value is read before the update, so the sample is judged against history that
        // excludes it. The filter is still updated when the sample is rejected.
        positionErrorFilterForOutlierRemoval.Update(diff);
        // Both limits must be exceeded. A discrepancy of 0.004 is never an outlier because of the
        // 0.005 floor, and one of 0.02 is an outlier only if the smoothed value was below about
        // 0.00267.
        if (diffCompensated.Length() > lastAvergeDiff * 7.5 && diffCompensated.Length() > 0.005f)//at 7.5, friction will somewhat drag it in much slower. so nobody will notice
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Averages the innovations within MAX_ERROR_POSITION_HISTORY_SECONDS of the newest one and
    /// drops everything older from the buffer. An empty buffer gives zero.
    /// </summary>
    private Vector3 CalculateAveragePositionError()
    {
        Vector3 result = Vector3.Zero;
        int count = 0;
        if (errorPositionHistories.Count() == 0) return result;

        var latestTimestamp = errorPositionHistories[0].timestamp;

        //remove old errors from the list
        int removeAfterIndex = -1;
        // The scan runs newest to oldest and stops at the first entry that is too old or not
        // comparable. That entry and all older ones are then removed.
        for (int i = 0; i < errorPositionHistories.Count(); i++)
        {
            PositionKalmanErrorVector3History error = errorPositionHistories[i];
            if (DualTimestamp.IsDeviceTimeComparisonSafe(error.timestamp, latestTimestamp))
            {
                if (DualTimestamp.DeviceFromToOrMax(error.timestamp, latestTimestamp).TotalSeconds <= MAX_ERROR_POSITION_HISTORY_SECONDS)
                {
                    result += error.datum;
                    count++;
                    continue;
                }
            }
            removeAfterIndex = i;
            break;
        }

        // PopBack removes from the old end until only the indices before removeAfterIndex remain.
        // If even entry 0 fails, the buffer empties and zero is returned.
        if (removeAfterIndex != -1)
        {
            while (errorPositionHistories.Count() > removeAfterIndex)
            {
                errorPositionHistories.PopBack();
            }
        }

        if (count > 0)
            result /= (float)count;

        return result;
    }
    /// <summary>
    /// Combines two position samples with the IMU integral between them. The displacement is v0·T +
    /// Δs_imu, so v0 = (Δp − Δs_imu) / T, and the velocity at the end is v0 + Δv_imu. It fails when
    /// the IMU integration fails or when |T| ≤ 1 ms.
    /// </summary>
    private bool GetEstimatedInstantaneousVelocityWithFusion(Vector3 oldPositionMeasurement, DualTimestamp oldPositionTimestamp, Vector3 newPositionMeasurement, DualTimestamp newMagneticTimestamp, out Vector3 velocityAtStart, out Vector3 velocityAtEnd, out bool accelFullScaleDetected, out bool gyroFullScaleDetected)
    {
        velocityAtStart = Vector3.Zero;
        velocityAtEnd = Vector3.Zero;
        accelFullScaleDetected = false;
        gyroFullScaleDetected = false;
        //integrate imu to get integrated velocity
        if (!GetIntegratedIMUOverTimePeriod(oldPositionTimestamp, newMagneticTimestamp, out Vector3 integratedInterMagneticIMUVelocity, out Vector3 integratedInterMagneticIMUPosition, out accelFullScaleDetected, out gyroFullScaleDetected))
        {
            return false;
        }

        double timeDiff = DualTimestamp.DeviceFromTo(oldPositionTimestamp, newMagneticTimestamp).TotalSeconds;
        if (MathF.Abs((float)timeDiff) <= 0.001f)
        {
            return false;
        }

        Vector3 magneticPositionChange = newPositionMeasurement - oldPositionMeasurement;
        // For example, Δp = 0.02, Δs_imu = 0.005 and T = 0.05 give a start velocity of 0.3. With
        // Δv_imu = 0.1, the end velocity is 0.4.
        velocityAtStart = (magneticPositionChange - integratedInterMagneticIMUPosition) / (float)timeDiff;
        velocityAtEnd = velocityAtStart + integratedInterMagneticIMUVelocity;
        return true;
    }

    /// <summary>
    /// Estimates velocity at the newest reference by averaging pair estimates over references 0..N.
    /// N grows while the references stay covered by recent IMU samples without a full-scale flag,
    /// and while the simulated score does not get worse. feedbackObject receives the sample count N
    /// + 1.
    /// </summary>
    private bool TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData(out Vector3 velocity, PositionFilterFeedback feedbackObject)
    {
        velocity = Vector3.Zero;

        // Only IMU samples within 250 ms of the newest reference take part in the search.
        TimeSpan maxTimeSeparationForPairs = TimeSpan.FromMilliseconds(250);
        var currentIMU = referencePositionHistoryBuffer[0];

        //most recent IMU data that is still valid for magnetic data integration
        int countOfValidMagneticData = -1;
        float bestScore = float.MaxValue;
        // The per-sample noise comes from GetLastPositionalNoiseMM divided by 1000 when the
        // estimator provides it. Otherwise 0.01 is used.
        float estimatedSampleMagneticNoise = gainEstimator is MagneticPositionGainEstimator MGE ? (MGE.GetLastPositionalNoiseMM() / 1000) : 0.01f;
        // IMU samples are walked newest to oldest. A full-scale sample ends the search, so
        // references older than it are never used.
        for (int i = 0; i < stateBuffer.Count(); i++)
        {
            var state = stateBuffer[i];

            if (DualTimestamp.DeviceFromToOrMax(state.timestamp, currentIMU.timestamp) > maxTimeSeparationForPairs) break;

            //full scale events exclude the state from being used in the average calculation
            if (state.accelFS || state.gyroFS)
            {
                break;
            }

            //subtracting the dt (integrating backwards, search range is a bit more shifted back in time to find that previous state).
            var stateStartTime = state.timestamp.AddTimeSpan(-state.dt);
            //extended time to check if the previous state is still valid for magnetic data integration. IF an imu packet arrives for some reason, massive over integration can happen. Solved by not using states older than 20 ms for anything
            var extendedStartTime = stateStartTime.AddTimeSpan(TimeSpan.FromMilliseconds(22));

            // Each step tries to add reference N + 1. References 0 and 1 must start no earlier
            // than the sample's start. Deeper ones are checked against the start plus 22 ms.
            bool stopSearching = false;
            while (true)
            {
                int tested = countOfValidMagneticData + 1;
                if (tested >= referencePositionHistoryBuffer.Count())
                {
                    stopSearching = true;
                    break;
                }
                // A reference older than the checked start is not yet covered, so the search moves
                // on to the next older IMU sample.
                var testMagnetic = referencePositionHistoryBuffer[tested];
                //as long as it is after the imu time, keep going deeper in
                if (DualTimestamp.DeviceFromToOrMax(testMagnetic.timestamp, tested < 2 ? stateStartTime : extendedStartTime).TotalMilliseconds > 0)
                {
                    break;
                }

                //if there was a valid count, let's get the score for that estimate
                if (countOfValidMagneticData >= 0)
                {
                    // Scores using references 0..N + 1 with pair size max(N/2, 1), weighting
                    // simulated noise by 5.5 against the IMU error term.
                    EstimateMagneticNoiseAndBiasInVelocityPairsSimulation(0, countOfValidMagneticData + 1, estimatedSampleMagneticNoise, Math.Max((int)(countOfValidMagneticData) / 2, 1), out float noise1, out float error1);
                    float score = noise1 * 5.5f + error1;
                    // The first scored candidate is always accepted. After that, a worse score
                    // stops the whole search and keeps the current N.
                    if (score > bestScore && countOfValidMagneticData != 0)
                    {
                        stopSearching = true;
                        break;
                    }
                    bestScore = score;
                }

                //search one step deeper
                countOfValidMagneticData++;
            }
            if (stopSearching) break;
        }

        // countOfValidMagneticData starts at −1, so the count reported here is N + 1.
        feedbackObject.mangeticSampleCount = countOfValidMagneticData + 1;

        //if there was not even one valid measurement. Cannot perform velocity calculation
        if (countOfValidMagneticData <= 0)
        {
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_VelCalc_NoPreviousMagneticState);
            return false;
        }

        // The new estimator needs N ≥ 1, which the check above ensures. The old one ignores N and
        // selects its own pairs.
        if (StaticData.gameEnvironmentHandler.gameEnvironmentSettings.useNewVelocityEstimation)
        {
            // The pair size is ceil((N + 1) / 2). For N = 3 it is 2, which gives the pairs (0, 2)
            // and (1, 3).
            if (TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData_INTERNAL(out velocity, 0, countOfValidMagneticData, (int)MathF.Ceiling(((countOfValidMagneticData + 1) / 2f))))
            {
                return true;
            }
        }
        else
        {
            if (TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData_INTERNAL_OLD(out velocity, TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200), 15, false))
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Scores one candidate reference set without using any measured positions. The IMU term grows
    /// with each pair's age and with the IMU velocity change it spans. The noise term is the RMS of
    /// the per-pair velocity noise, divided again by √count.
    /// </summary>
    void EstimateMagneticNoiseAndBiasInVelocityPairsSimulation(int startIndexINCL, int endIndexINCL, float estimatedSampleMagneticNoise, int pairSize, out float noiseFromMagnetic, out float errorFromIMU)
    {
        int count = 0;
        noiseFromMagnetic = 0;
        errorFromIMU = 0;
        // The end index must name an existing reference and lie after the start index.
        if (startIndexINCL < 0 || endIndexINCL >= referencePositionHistoryBuffer.Count() || startIndexINCL >= endIndexINCL)
        {
            throw new Exception("Invalid indices for EstimateMagneticNoiseAndBiasInVelocityPairsSimulation");
        }

        DualTimestamp newestTimestamp = referencePositionHistoryBuffer[0].timestamp;

        foreach ((int start, int end) in GetVelocityCalculationPairs(startIndexINCL, endIndexINCL, pairSize))
        {
            float expectedIMUIntegralError = 0.0f;
            // The IMU velocity-change magnitudes of entries start+1 through end are summed.
            for (int i = start + 1; i <= end; i++)
            {
                expectedIMUIntegralError += referencePositionHistoryBuffer[i].IMU_DV_FromLastMagnetic;
            }


            // The age of the pair's older sample is measured against the newest reference, in
            // seconds.
            errorFromIMU += 0.1f * (float)(DualTimestamp.DeviceFromTo(referencePositionHistoryBuffer[end].timestamp, newestTimestamp).TotalSeconds) + 0.05f * expectedIMUIntegralError;//this is approximating some sort of imu error that could occur for unknown reasons

            // Per pair this is ((σ/√2) / T)². With σ = 0.01 and T = 0.05 it is 0.02, so two such
            // pairs give sqrt(0.02) / √2 = 0.1.
            noiseFromMagnetic += (float)Math.Pow((estimatedSampleMagneticNoise / (float)Math.Sqrt(2)) / (float)(DualTimestamp.DeviceFromTo(referencePositionHistoryBuffer[end].timestamp, referencePositionHistoryBuffer[start].timestamp).TotalSeconds), 2);
            count++;
        }
        if (count > 0)
        {
            noiseFromMagnetic = (float)Math.Sqrt(noiseFromMagnetic / count);
            noiseFromMagnetic = noiseFromMagnetic / MathF.Sqrt(count);
        }
    }

    /// <summary>
    /// Yields overlapping index pairs a fixed distance apart. For example, (0, 3, 2) gives (0, 2)
    /// and (1, 3). Nothing is yielded when pairSize exceeds the span.
    /// </summary>
    public IEnumerable<(int, int)> GetVelocityCalculationPairs(int startIndexINCL, int endIndexINCL, int pairSize)
    {
        if (startIndexINCL >= endIndexINCL)
        {
            throw new Exception("Invalid indices for GetVelocityCalculationPairs");
        }

        for (int i = startIndexINCL; i <= endIndexINCL - pairSize; i++)
        {
            yield return (i, i + pairSize);
        }
    }
    /// <summary>
    /// For each pair, the velocity at the newer sample A is taken from the fusion with the older
    /// sample B. The IMU velocity change from A to the newest reference is then added, and the
    /// results are averaged. It fails only when no pair succeeds.
    /// </summary>
    private bool TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData_INTERNAL(out Vector3 velocity, int startIndexINCL, int endIndexINCL, int pairSize)
    {
        velocity = Vector3.Zero;
        int count = 0;

        PositionKalmanReferenceHistoryState newestTimestamp = referencePositionHistoryBuffer[0];


        foreach ((int start, int end) in GetVelocityCalculationPairs(startIndexINCL, endIndexINCL, pairSize))
        {
            var A = referencePositionHistoryBuffer[start];
            var B = referencePositionHistoryBuffer[end];

            //velocity at the newer measurement of the pair, fused from the positions and the IMU integral in between
            if (GetEstimatedInstantaneousVelocityWithFusion(
                B.position,
                B.timestamp,
                A.position,
                A.timestamp,
                out _, out Vector3 velocityAtMemCenterMagenticMeasurement,
                out _, out _))
            {

                // When A is the newest reference, the span is zero and the velocity change is
                // zero.
                if (GetIntegratedIMUOverTimePeriod(A.timestamp, newestTimestamp.timestamp, out Vector3 imuVelocityChange, out _, out bool accelFS2, out bool gyroFS2))
                {
                    Vector3 instantaneousVelocityAtEnd = velocityAtMemCenterMagenticMeasurement + imuVelocityChange;

                    velocity += instantaneousVelocityAtEnd;
                    count++;
                }
            }
        }
        if (count == 0)
        {
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_VelCalc_NoValidPairs);
            return false;
        }

        // All pairs that succeeded carry equal weight.
        velocity /= (float)count;
        return true;
    }

    /// <summary>
    /// Chooses a base separation by walking back from the newest reference to the first one at
    /// least minimumSampleSeparation older. It then slides that pair one index at a time until it
    /// reaches maxIterations or the older sample is older than maxSampleTimeInThePast.
    /// </summary>
    private bool TryGetEstimatedInstantaneousVelocityAveragedAtLatestMagneticData_INTERNAL_OLD(out Vector3 velocity, TimeSpan minimumSampleSeparation, TimeSpan maxSampleTimeInThePast, int maxIterations, bool stopOnFullScales)
    {
        velocity = Vector3.Zero;

        if (referencePositionHistoryBuffer.Count() < 2)
        {
            return false;
        }
        PositionKalmanReferenceHistoryState currentMagneticPosition = referencePositionHistoryBuffer[0];
        int startMagenticIndex = 0, endMagneticIndex = -1;

        TimeSpan differenceBetweenPreviousAndCurrentMagneticEvent = minimumSampleSeparation;
        // When no entry is far enough back, the last comparable entry seen becomes the partner.
        for (int i = 1; i < referencePositionHistoryBuffer.Count(); i++)
        {
            var secondMagnetometerPosition = referencePositionHistoryBuffer[i];
            if (!DualTimestamp.IsDeviceTimeComparisonSafe(currentMagneticPosition.timestamp, secondMagnetometerPosition.timestamp))
            {
                break;
            }

            endMagneticIndex = i;

            if (DualTimestamp.DeviceFromTo(secondMagnetometerPosition.timestamp, currentMagneticPosition.timestamp).TotalMilliseconds >= differenceBetweenPreviousAndCurrentMagneticEvent.TotalMilliseconds)
                break;
        }
        if (endMagneticIndex == -1)
        {
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_VelCalc_NoPreviousMagneticState);
            return false;
        }

        velocity = Vector3.Zero;
        int count = 0;

        int startIndex = startMagenticIndex;
        int endIndex = endMagneticIndex;
        int iterations = maxIterations;
        var maxSampleTime = maxSampleTimeInThePast;
        // Each pair is estimated the same way as in the new estimator: velocity at its newer
        // sample plus the IMU velocity change up to the newest reference.
        for (int i = 0; i < iterations; i++)
        {
            if (endIndex + i >= referencePositionHistoryBuffer.Count() || startIndex + i >= referencePositionHistoryBuffer.Count()) break;

            PositionKalmanReferenceHistoryState oldMagneticPosition = referencePositionHistoryBuffer[endIndex + i];
            PositionKalmanReferenceHistoryState oldestMagneticPosition = referencePositionHistoryBuffer[startIndex + i];


            // A pair whose older sample is beyond maxSampleTime ends the loop, because later pairs
            // are older still.
            if (DualTimestamp.DeviceFromToOrMax(oldMagneticPosition.timestamp, currentMagneticPosition.timestamp) > maxSampleTime) break;
            if (DualTimestamp.DeviceFromToOrMax(oldMagneticPosition.timestamp, lastVelChangeTimestamp).TotalSeconds > 0)//if intervening
            {
                if (DualTimestamp.DeviceFromToOrMax(lastVelChangeTimestamp, oldestMagneticPosition.timestamp).TotalSeconds < 0) continue;//if intervening is inside, skip to next iteration
            }

            if (GetEstimatedInstantaneousVelocityWithFusion(
                oldMagneticPosition.position,
                oldMagneticPosition.timestamp,
                oldestMagneticPosition.position,
                oldestMagneticPosition.timestamp,
                out _, out Vector3 velocityAtOldMagenticMeasurement,
                out bool accelFS, out bool gyroFS))
            {
                if (GetIntegratedIMUOverTimePeriod(oldestMagneticPosition.timestamp, currentMagneticPosition.timestamp, out Vector3 imuVelocityChange, out _, out accelFS, out gyroFS))
                {
                    Vector3 instantaneousVelocityAtEnd = velocityAtOldMagenticMeasurement + imuVelocityChange;

                    velocity += instantaneousVelocityAtEnd;
                    count++;
                }
            }
        }
        if (count == 0)
        {
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_VelCalc_NoValidPairs);
            return false;
        }

        velocity /= (float)count;
        return true;
    }
    /// <summary>
    /// Integrates stored IMU samples between two instants, starting from zero velocity and zero
    /// displacement. Samples crossing either end are used only in part. A zero-length span succeeds
    /// with zeros. Failure happens when the times cannot be compared, when start is after end, or
    /// when the history does not cover both ends.
    /// </summary>
    public bool GetIntegratedIMUOverTimePeriod(DualTimestamp startTimestamp, DualTimestamp endTimestamp, out Vector3 integratedInterMagneticIMUVelocity, out Vector3 integratedInterMagneticIMUPosition, out bool accelFullScaleDetected, out bool gyroFullScaleDetected)
    {
        integratedInterMagneticIMUVelocity = Vector3.Zero;
        integratedInterMagneticIMUPosition = Vector3.Zero;
        accelFullScaleDetected = false;
        gyroFullScaleDetected = false;

        int startIndex = -1;//start and end indices and imu history
        int endIndex = -1;

        // Comparability is checked first, because the DeviceFromTo differences below are used only
        // when it holds.
        if (!DualTimestamp.IsDeviceTimeComparisonSafe(startTimestamp, endTimestamp))
        {
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_IntegrateIMU_StartEndComparisonNotSafe);
            return false;
        }
        if (DualTimestamp.DeviceFromTo(startTimestamp, endTimestamp).TotalSeconds < 0)
        {//start right after end
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_IntegrateIMU_StartIsAfterEnd);
            return false;
        }
        if (DualTimestamp.DeviceFromTo(startTimestamp, endTimestamp).TotalMilliseconds == 0)
            return true;


        // The search starts from the oldest sample. startIndex becomes the first sample ending
        // after start, and endIndex the first ending at or after end. Because start ≤ end, start
        // is found no later than end.
        for (int i = stateBuffer.Count() - 1; i >= 0; i--)
        {
            //going backwards in time. searching for state after the timestamp
            var state = stateBuffer[i];
            if (startIndex == -1 && DualTimestamp.IsDeviceTimeComparisonSafe(state.timestamp, startTimestamp))
            {
                if (DualTimestamp.DeviceFromTo(state.timestamp, startTimestamp).TotalSeconds < 0) startIndex = i;

            }
            if (endIndex == -1 && DualTimestamp.IsDeviceTimeComparisonSafe(state.timestamp, endTimestamp))
            {
                if (DualTimestamp.DeviceFromTo(state.timestamp, endTimestamp).TotalSeconds <= 0) { endIndex = i; break; }
            }
        }

        if (startIndex == -1 || endIndex == -1)
        {
            //no start or end index found within history
            MasterLogger.LogRepeatableWarning(logging_deviceID, MasterLogger.MasterLoggerRepeatableWarningType.PosFilter_IntegrateIMU_NoStartOrEndMagneticData);
            return false;
        }

        // Take 10 ms samples ending at 100, 110 and 120, with start 103 and end 115. The 110
        // sample begins 3 ms in and runs 7 ms. The 120 sample runs 10 ms, and its 5 ms overhang is
        // trimmed, leaving 5 ms.
        DualTimestamp accumulatedTimeStamp = startTimestamp;
        for (int i = startIndex; i >= endIndex; i--)
        {
            var state = stateBuffer[i];
            //time since start/end
            float timeSinceStart = (float)DualTimestamp.DeviceFromTo(accumulatedTimeStamp, state.timestamp).TotalSeconds;
            // The offset into the sample where integration begins. The acceleration is evaluated
            // there.
            float timeTravelled = (float)state.dt.TotalSeconds - timeSinceStart;
            // Full-scale flags count only for samples that add time after start.
            if (timeSinceStart > 0)
            {//only report the big updates
                if (state.accelFS)
                    accelFullScaleDetected = true;
                if (state.gyroFS)
                    gyroFullScaleDetected = true;
            }

            //fixing half dts at the ends
            if (DualTimestamp.DeviceFromTo(state.timestamp, endTimestamp).TotalSeconds < 0)//fix dt at positive end, negative indices, because imu state is at later time
            {
                // The part of the sample after endTimestamp is trimmed.
                timeSinceStart -= (float)DualTimestamp.DeviceFromTo(endTimestamp, state.timestamp).TotalSeconds;
            }

            //get initial velocity for this integral
            Vector3 initAccel = (state.dv / (float)state.dt.TotalSeconds) - (0.5f * state.jerk * (float)state.dt.TotalSeconds) + (state.jerk * timeTravelled);

            // Position and velocity accumulate across the samples, so each step starts with the
            // velocity the previous one left.
            DoKinematicsStep(ref integratedInterMagneticIMUPosition, ref integratedInterMagneticIMUVelocity, state, initAccel, timeSinceStart);

            accumulatedTimeStamp = state.timestamp;
        }

        return true;
    }
    /// <summary>
    /// Moves Xpos, Xvel and CurrentStateTimestamp by travelTime. A positive time extrapolates from
    /// the newest sample. A negative time rewinds stored samples and records each one for
    /// UndoTimeTravel.
    /// </summary>
    private void StartTimeTravel(TimeSpan travelTime)
    {
        //if already time travelling abort with an exception
        if (positionKalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0)
        {
            throw new Exception("Time travel already in progress");
        }

        // A zero span or an empty history leaves no travel open, so the following undo does
        // nothing.
        if (travelTime.TotalSeconds == 0)
            return; //no need for time travel

        if (stateBuffer.Count() == 0)
            return;//no state to travel to


        //past -> travelTime, velocityTimeAveragerData, internalStateTimer is negative
        //future   travelTime, velocityTimeAveragerData, internalStateTimer is positive
        if (travelTime.TotalSeconds > 0)
        {
            //travel to the future limitless. Because its a prediction.

            //taking the latest state as the var needed to predict (predicted into the future, so the stuff before it doesnt matter.)
            PositionKalmanIMUHistoryState state = stateBuffer[0];

            //removing jerk - no planning for future jerks.
            state.jerk = Vector3.Zero;

            // The local state is a struct copy, so zeroing jerk leaves the stored sample
            // unchanged. The mean acceleration dv/dt is held constant for the whole prediction.
            Vector3 initAccel = (state.dv / (float)state.dt.TotalSeconds) + (0.5f * state.jerk * (float)state.dt.TotalSeconds);
            DoKinematicsStep(ref Xpos, ref Xvel, state, initAccel, (float)travelTime.TotalSeconds);

            // Must be set, because UndoTimeTravel reverses exactly this amount.
            futureTimeTravelCurrentlyDoneInSeconds = (float)travelTime.TotalSeconds;
            CurrentStateTimestamp = state.timestamp.AddTimeSpan(travelTime);
            return;
        }

        //backwards time travel

        //find the starting point for time travel. IMU History database
        float travelTimeRestLeft = MathF.Abs((float)travelTime.TotalSeconds);
        // Samples are rewound newest to oldest, each fully or, for the last one, in part. For
        // example, −25 ms over 10 ms samples rewinds two whole samples and half of a third.
        int next_state_to_travel_to = 0;
        while (travelTimeRestLeft > 0)
        {
            // When the history runs out, the travel stops early and the state ends up less far
            // back than asked.
            if (stateBuffer.Count() <= next_state_to_travel_to)
            {
                //travelled back too far back. There is no more memory.
                return;
            }
            PositionKalmanIMUHistoryState historyState = stateBuffer[next_state_to_travel_to];

            // Rewinding also stops once a sample can no longer be compared with the current time.
            if (!DualTimestamp.IsDeviceTimeComparisonSafe(historyState.timestamp, CurrentStateTimestamp))
            {
                //travelled so far back that the model doesnt work anymore due to time differences over eons.
                return;
            }

            float travelTimeDT = (float)Math.Min(historyState.dt.TotalSeconds, travelTimeRestLeft);//how much time this time travel will subtract
            float relativeTravelTime = travelTimeDT / (float)historyState.dt.TotalSeconds;//how much of the time since the state was actually travelled back. Can be smaller than 1 if you time travel halfway through the state.

            // The record is pushed after the rewind, so the stack top is always the oldest sample
            // reached.
            UpdateStateBackwardsWithIMUData(historyState, relativeTravelTime);
            positionKalmanTimeTravelStatesTravelled.PushFront(new PositionKalmanTimeTravelState()
            {
                stateIndex = next_state_to_travel_to,
                portionTravelled = relativeTravelTime
            });

            travelTimeRestLeft -= travelTimeDT;
            // UpdateStateBackwardsWithIMUData set the sample's end time. Subtracting the rewound
            // part gives the instant actually reached.
            CurrentStateTimestamp = CurrentStateTimestamp.AddTimeSpan(TimeSpan.FromSeconds(-travelTimeDT));
            if (travelTimeRestLeft < 0) return;//travelled all the way
            next_state_to_travel_to++;
        }
    }

    /// <summary>
    /// Returns the state to the present. Any correction made while travelling is carried forward
    /// with it.
    /// </summary>
    private void UndoTimeTravel()
    {
        //undo past time travel in reverse, foreward time travel is irreversible. You cant undo a prediction,
        //also this is irreversible. 

        if (futureTimeTravelCurrentlyDoneInSeconds > 0)
        {
            // This reverses the prediction from the same constant mean acceleration used in
            // StartTimeTravel. Running it with −T exactly undoes the forward step.
            PositionKalmanIMUHistoryState state = stateBuffer[0];

            //removing jerk - no planning for future jerks. Consistent with what happens while traveling to the future
            state.jerk = Vector3.Zero;

            Vector3 initAccel = (state.dv / (float)state.dt.TotalSeconds) + (0.5f * state.jerk * (float)state.dt.TotalSeconds) + state.jerk * futureTimeTravelCurrentlyDoneInSeconds;

            DoKinematicsStep(ref Xpos, ref Xvel, state, initAccel, -futureTimeTravelCurrentlyDoneInSeconds);

            futureTimeTravelCurrentlyDoneInSeconds = 0f;
            CurrentStateTimestamp = state.timestamp;
            return;
        }

        // The averager returns by exactly the distance it was rewound, not by replaying samples.
        frictionAveragerMeasurement -= frictionAveragerRewound;
        frictionAveragerRewound = Vector3.Zero;
        // The oldest sample reached is replayed first with its recorded portion, then the newer
        // whole samples. CurrentStateTimestamp ends at stored sample 0's end.
        while (positionKalmanTimeTravelStatesTravelled.Count() > 0)
        {
            var stateToReverse = positionKalmanTimeTravelStatesTravelled[0];//this one was travelled last, so goes first
            UpdateStateForwardWithIMUData(stateBuffer[stateToReverse.stateIndex], stateToReverse.portionTravelled);
            CurrentStateTimestamp = stateBuffer[stateToReverse.stateIndex].timestamp;
            positionKalmanTimeTravelStatesTravelled.PopFront();
        }
    }
    /// <summary>
    /// Returns the position prediction_TimeSpan ahead of or behind the current state, limited to
    /// ±MAX_TIME_TRAVEL_TIME_MS. The state is restored afterwards. When asked, it subtracts the
    /// fading remainder of the last correction.
    /// </summary>
    public Vector3 GetPositionOutput(TimeSpan prediction_TimeSpan, out Vector3 velocity, bool applyCorrectionInterpolation = false)
    {
        lock (this)
        {
            if (Math.Abs(prediction_TimeSpan.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
            {
                prediction_TimeSpan = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(prediction_TimeSpan.TotalMilliseconds));//cap time travel
            }

            try
            {
                StartTimeTravel(prediction_TimeSpan);

                Vector3 deltaPosToCorrectPositionInterpolation = Vector3.Zero;

                //apply predicting, but not past interpolation assessment.
                if (applyCorrectionInterpolation && DualTimestamp.IsDeviceTimeComparisonSafe(previousMagneticTimestamp, CurrentStateTimestamp))
                {
                    TimeSpan afterInterpolationBan = DualTimestamp.SystemFromTo(interpolationBannedUntil, CurrentStateTimestamp);//calculating when time interpolation is allowed back

                    if (afterInterpolationBan.TotalSeconds >= 0)//interpolation is allowed
                    {
                        // CurrentStateTimestamp already includes the prediction.
                        TimeSpan timeSincePreviousMagnetic = DualTimestamp.DeviceFromTo(previousMagneticTimestamp, CurrentStateTimestamp);
                        // The offset is delta·(T − clamp(elapsed, 0, T)) / T. With T = 100 ms and
                        // 25 ms elapsed, 75 % of the delta is subtracted. At T or later nothing is
                        // subtracted, and a negative elapsed time subtracts the full delta.
                        float castedTimeSincePreviousMagnetic = (float)Math.Clamp(timeSincePreviousMagnetic.TotalSeconds, 0, trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds);
                        deltaPosToCorrectPositionInterpolation = deltaXPosInLastMagneticCorrection * (float)(((trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds - castedTimeSincePreviousMagnetic) / (float)trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds));
                    }
                }

                // The return value and velocity are read before the finally block runs, so they
                // describe the travelled-to instant.
                velocity = Xvel;
                return Xpos - deltaPosToCorrectPositionInterpolation;
            }
            finally
            {
                UndoTimeTravel();
            }
        }
    }

    /// <summary>
    /// Converts a target instant into a span from the current state. A span longer than
    /// MAX_TIME_TRAVEL_TIME_MS is limited to it, and a target that cannot be compared gives a span
    /// of zero.
    /// </summary>
    public Vector3 GetPositionOutput(DualTimestamp prediction_DualTimeStamp, out Vector3 velocity, bool applyCorrectionInterpolation = false)
    {
        lock (this)
        {
            TimeSpan timeSpanForPrediction = TimeSpan.Zero;
            // The nested call takes the same lock again, which Monitor allows for the holding
            // thread.
            if (DualTimestamp.IsDeviceTimeComparisonSafe(CurrentStateTimestamp, prediction_DualTimeStamp))
            {
                timeSpanForPrediction = DualTimestamp.DeviceFromTo(CurrentStateTimestamp, prediction_DualTimeStamp);//how much time needs to go by from the current state to the requested timestamp. positive if the requested timestamp is in the future
                if (Math.Abs(timeSpanForPrediction.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
                {
                    timeSpanForPrediction = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(timeSpanForPrediction.TotalMilliseconds));//cap time travel
                }
            }
            else//the timestamp is no longer comparible to the current state, so we can't be sure the data is certain. Assume there is no prediction
            {
                timeSpanForPrediction = TimeSpan.Zero;
            }

            return GetPositionOutput(timeSpanForPrediction, out velocity, applyCorrectionInterpolation);
        }
    }
    /// <summary>
    /// Velocity at the newest IMU sample, with no prediction applied.
    /// </summary>
    public Vector3 GetVelocityOutput()
    {
        lock (this)
        {
            return Xvel;
        }
    }

    /// <summary>
    /// Clears the state, the IMU and reference histories and any open travel. The next reference
    /// input then sets velocity to zero, because oldMagneticPositionReady is false.
    /// </summary>
    public void Reset()
    {
        lock (this)
        {
            Xpos = Vector3.Zero;
            Xvel = Vector3.Zero;

            CurrentStateTimestamp = new(0, TimeSpan.Zero);
            oldMagneticPositionReady = false;
            previousMagneticTimestamp = new(0, TimeSpan.Zero);
            deltaXPosInLastMagneticCorrection = Vector3.Zero;
            lastVelChangeTimestamp = new(0, TimeSpan.Zero);
            lastVelChangeDeltaV = Vector3.Zero;

            stateBuffer.Clear();
            referencePositionHistoryBuffer.Clear();
            positionKalmanTimeTravelStatesTravelled.Clear();
        }
    }

    /// <summary>
    /// Only the position changes. The stored references and IMU history stay as they were.
    /// </summary>
    public void SetPositionManually(Vector3 position)
    {
        lock (this)
        {
            Xpos = position;
        }
    }
    /// <summary>
    /// Forgets all references. The next input gets no velocity estimate and no outlier check until
    /// two references are stored again.
    /// </summary>
    public void ResetReferenceMeasurements()
    {
        lock (this)
        {
            oldMagneticPositionReady = false;
            oldMagneticMeasurement = Vector3.Zero;
            previousMagneticTimestamp = new(0, TimeSpan.Zero);
            referencePositionHistoryBuffer.Clear();
        }
    }


    public void SetVelocityManually(Vector3 velocity)
    {
        lock (this)
        {
            Xvel = velocity;
        }
    }

    /// <summary>
    /// Any vector for which IsNaN or IsInfinity reports true is replaced with zero.
    /// </summary>
    public void VerifyAndClampValues()
    {
        lock (this)
        {
            if (Xpos.IsNaN() || Xpos.IsInfinity())
            {
                Xpos = Vector3.Zero;
            }
            if (Xvel.IsNaN() || Xvel.IsInfinity())
            {
                Xvel = Vector3.Zero;
            }
        }
    }


    /// <summary>
    /// Shifts the estimate and every stored reference by the same offset, so later innovations
    /// compare measurements and state in the same frame.
    /// </summary>
    public void ApplyManualPositionOffset(Vector3 feedbackPosition)
    {
        lock (this)
        {
            Xpos += feedbackPosition;
            oldMagneticMeasurement += feedbackPosition;
            for (int i = 0; i < referencePositionHistoryBuffer.Count(); i++)
            {
                // Each entry is read, changed and written back, because the indexer returns a
                // struct copy.
                var state = referencePositionHistoryBuffer[i];
                state.position += feedbackPosition;
                referencePositionHistoryBuffer[i] = state;
            }
            VerifyAndClampValues();
        }
    }

    /// <summary>
    /// The offset time is recorded, and the older velocity estimator uses lastVelChangeTimestamp
    /// when it selects reference pairs.
    /// </summary>
    public void ApplyManualVelocityOffset(Vector3 feedbackVelocity)
    {
        lock (this)
        {
            Xvel += feedbackVelocity;
            lastVelChangeTimestamp = CurrentStateTimestamp;
            lastVelChangeDeltaV = feedbackVelocity;
            VerifyAndClampValues();
        }
    }
}
