/*
 * Keeps a rotation estimate X by chaining gyro deltas and pulling it toward occasional absolute
 * reference rotations. Each IMU sample is applied to X and then stored as the newest entry of a
 * 100-entry history. A reference rotation first moves X to the reference's device time, either by
 * extrapolating forward or by unwinding history backwards. It then blends X toward the measurement
 * with a gain from the estimator and replays what it unwound. Output queries use the same
 * temporary time travel for prediction and undo it in a finally block. Every public method locks
 * the instance, and a time travel must never overlap new input.
 */
using System;
using System.Linq;
using System.Numerics;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using CyviTor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor;
using CalnoNor.Utilities;

namespace SolvaBex.GameEnvironment.Tracking.Filters {
    /// <summary>
    /// Generic over the gain estimator so that GetKalmanGain is called on the concrete estimator
    /// type passed to the constructor.
    /// </summary>
    public class EKFRotationFilter<T> where T: KalmanGainEstimatorBase
    {
        public readonly TrackingAlgorithmSettings trackingAlgorithmSettings;
        
        /// <summary>
        /// The newest sample sits at index 0 because of PushFront, and Back() is the oldest. The
        /// capacity of 100 bounds how far retro time travel and the madwick lookup can reach.
        /// </summary>
        private CircularBuffer<RotationKalmanIMUHistoryState> stateBuffer = new CircularBuffer<RotationKalmanIMUHistoryState>(100);
        /// <summary>
        /// One entry per history block rewound by StartTimeTravel, holding its index and the
        /// fraction of it undone. A non-empty buffer means a retro travel is active and
        /// UndoTimeTravel still has to replay it.
        /// </summary>
        private CircularBuffer<RotationKalmanTimeTravelState> KalmanTimeTravelStatesTravelled = new CircularBuffer<RotationKalmanTimeTravelState>(100);
        /// <summary>
        /// Device time that X currently represents; it moves while a time travel is in progress.
        /// </summary>
        private DualTimestamp CurrentStateTimestamp;
        private Quaternion X = Quaternion.Identity;

        public readonly uint logging_deviceID;
        
        /// <summary>
        /// Seconds of forward prediction currently folded into X. A non-zero value is both the "in
        /// progress" flag and the amount UndoTimeTravel removes again.
        /// </summary>
        private float futureTimeTravelCurrentlyDoneInSeconds = 0;
        
        public const int MAX_TIME_TRAVEL_TIME_MS = 200;
        /// <summary>
        /// Difference between the output just before the last reference correction and X just after
        /// it. GetRotationOutput fades it in over outputCorrectionInterpolationTime.
        /// </summary>
        private Quaternion deltaXInLastMagneticCorrection = Quaternion.Identity;
        private DualTimestamp previousMagneticTimestamp;

        public T gainEstimator;
        
        /// <summary>
        /// Smoothed gyro speed, passed to the gain estimator as angularVelocity and returned by
        /// GetLatestFilteredRotationSpeed.
        /// </summary>
        private ComplementaryFilter gyroMagnitudeFilter = new ComplementaryFilter(0.03f); 
        
        /// <summary>
        /// Smoothed wrapped angle between X and each reference measurement, used as the estimator's
        /// datumCurrentError.
        /// </summary>
        private ComplementaryFilter datumErrorFilter = new ComplementaryFilter(0.1f);
        private FrictionRelaxer frictionRelaxer;

        public EKFRotationFilter(Quaternion initialValue, FrictionRelaxer _frictionRelaxer, TrackingAlgorithmSettings settings, T _gainEstimator, uint logging_deviceID = 0)
        {
            this.X = initialValue;
            
            this.trackingAlgorithmSettings = settings;
            this.gainEstimator = _gainEstimator;
            frictionRelaxer = _frictionRelaxer;
            
            this.logging_deviceID = logging_deviceID;
        }

        /// <summary>
        /// delta_q is the rotation over dt ending at timestamp. It is right-multiplied into X, and
        /// madwickRotation is only stored for TryGetMadwickEstimationAtTimestamp.
        /// </summary>
        public void InputIMUSample(Quaternion delta_q, Quaternion madwickRotation, TimeSpan dt, DualTimestamp timestamp)
        {
            lock (this)
            {
                if (KalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0) //Should never happen.
                {
                    throw new Exception("Time travel in progress. Cannot input new IMU data");
                }
            
                RotationKalmanIMUHistoryState newState = new RotationKalmanIMUHistoryState(delta_q, madwickRotation, timestamp, dt);
            
                // Angle per second of this sample. For example, a delta angle of 0.02 over a dt of
                // 0.01 s gives 2, which feeds both the local filter and the friction relaxer.
                float gyroMagnitude = (float)(BRAREVELMath.AxisAngleOnlyAngle(delta_q) / (float)dt.TotalSeconds);
                
                gyroMagnitudeFilter.Update(gyroMagnitude);
                frictionRelaxer.UpdateGyro(gyroMagnitude);

                // X is advanced before the sample is stored, so stateBuffer[0] always describes
                // the step that produced the current X.
                UpdateStateForwardWithIMUData(newState);
            
                stateBuffer.PushFront(newState);
            }
        }
        
        /// <summary>
        /// amountToTravelPerOne is the fraction of the sample's rotation to apply. Values below 1
        /// lerp from identity toward dq, so 0.5 applies roughly half the step. UndoTimeTravel uses
        /// this to replay partially rewound blocks.
        /// </summary>
        private void UpdateStateForwardWithIMUData(RotationKalmanIMUHistoryState state, float amountToTravelPerOne = 1)
        {
            if (amountToTravelPerOne == 1)
            {
                X *= state.dq;    
            }
            else
            {
                X *= Quaternion.Lerp(Quaternion.Identity, state.dq, amountToTravelPerOne);
            }
            
            CurrentStateTimestamp = state.timestamp;
        }
        /// <summary>
        /// Exact mirror of the forward step: it multiplies by the inverse of the same
        /// possibly-lerped delta, so a backward step followed by a forward step with the same
        /// fraction restores X.
        /// </summary>
        private void UpdateStateBackwardsWithIMUData(RotationKalmanIMUHistoryState state, float amountToTravelPerOne = 1)
        {
            if (amountToTravelPerOne == 1)
            {
                X *= Quaternion.Inverse(state.dq);    
            }
            else
            {
                X *= Quaternion.Inverse(Quaternion.Lerp(Quaternion.Identity, state.dq, amountToTravelPerOne));
            }
            
            // The timestamp becomes that of the block just rewound, even when only part of it was
            // undone.
            CurrentStateTimestamp = state.timestamp;
        }
        
        /// <summary>
        /// A positive travelTime extrapolates X using the newest sample's rate. A negative
        /// travelTime unwinds history blocks newest-first. Both leave state that only
        /// UndoTimeTravel clears, so callers pair them with try/finally.
        /// </summary>
        private void StartTimeTravel(TimeSpan travelTime)
        {
            if (KalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0) //Should never happen.
            {
                throw new Exception("Time travel already in progress");
            }

            if (travelTime.TotalSeconds == 0)
            {
                //We don't need to time travel
                return;
            }
            
            
            if (stateBuffer.Count() == 0)
            {
                //There's nothing to time travel with
                return;
            }

            if (travelTime.TotalSeconds > 0) //Prediction
            {
                Vector3 axis = default;
                float angle = default;
                BRAREVELMath.AxisAngle(stateBuffer[0].dq, out axis, out angle);
                // The newest sample's angle is scaled by travel time over its dt. For example,
                // 0.01 rad over 10 ms with 50 ms of prediction gives 0.05 rad about the same axis.
                float totalAngle = angle * ((float)travelTime.TotalSeconds / (float)stateBuffer[0].dt.TotalSeconds);
            
                Quaternion targetDelta = Quaternion.CreateFromAxisAngle(axis, totalAngle);
            
                X *= targetDelta;

                futureTimeTravelCurrentlyDoneInSeconds = (float)travelTime.TotalSeconds;
                // The predicted time is counted from the newest sample, not from
                // CurrentStateTimestamp.
                CurrentStateTimestamp = stateBuffer[0].timestamp.AddTimeSpan(travelTime);

                return;
            }
            else //Retro time travel
            {
                // When history runs out or timestamps stop being comparable, the loop returns
                // early. X is then only partly rewound, but each block already undone is recorded
                // and will be replayed.
                float timeLeftToTravelBack = Math.Abs((float)travelTime.TotalSeconds);
                int blockIndex = 0;
                while (timeLeftToTravelBack > 0)
                {
                    if (stateBuffer.Count() <= blockIndex)
                    {
                        return;
                    }
                    
                    RotationKalmanIMUHistoryState tmpRotChangeBlock = stateBuffer[blockIndex];
            
                    if (!DualTimestamp.IsDeviceTimeComparisonSafe(tmpRotChangeBlock.timestamp, CurrentStateTimestamp))
                    {
                        return;
                    }
            
                    //Calculate the change for the amount of time that we want to travel (which will potentially not be the whole time of the state)
                    float roundTravelTimelenght = (float)Math.Min(tmpRotChangeBlock.dt.TotalSeconds, timeLeftToTravelBack);
                    
                    // Fraction of this block to undo. For example, going back 25 ms over 10 ms
                    // blocks records the fractions 1, 1 and 0.5.
                    float amountOfTimeTravelled = roundTravelTimelenght / (float)tmpRotChangeBlock.dt.TotalSeconds;
                    
                    UpdateStateBackwardsWithIMUData(tmpRotChangeBlock, amountOfTimeTravelled);

                    // PushFront makes the oldest rewound block index 0, so UndoTimeTravel replays
                    // from oldest to newest, reversing the order of the rewind.
                    KalmanTimeTravelStatesTravelled.PushFront(new RotationKalmanTimeTravelState(){stateIndex = blockIndex, portionTravelled = amountOfTimeTravelled});
            
                    timeLeftToTravelBack -= roundTravelTimelenght;

                    if (timeLeftToTravelBack < 0)
                    {
                        return;
                    }
                    
                    blockIndex++;
                }
            }
        }
        
        /// <summary>
        /// Undoes a forward prediction by recomputing the same delta from stateBuffer[0] and
        /// applying its inverse. This relies on stateBuffer[0] not having changed since
        /// StartTimeTravel, which the lock and the input guards ensure. Otherwise it replays the
        /// recorded retro blocks forward.
        /// </summary>
        private void UndoTimeTravel()
        {
            if (futureTimeTravelCurrentlyDoneInSeconds > 0)
            {
                Vector3 axis = default;
                float angle = default;
                BRAREVELMath.AxisAngle(stateBuffer[0].dq, out axis, out angle);
                float totalAngle = angle * (futureTimeTravelCurrentlyDoneInSeconds / (float)stateBuffer[0].dt.TotalSeconds);
            
                Quaternion targetDelta = Quaternion.CreateFromAxisAngle(axis, totalAngle);
            
                X *= Quaternion.Inverse(targetDelta);

                futureTimeTravelCurrentlyDoneInSeconds = 0;

                CurrentStateTimestamp = stateBuffer[0].timestamp;
                
                return;
            }

            while (KalmanTimeTravelStatesTravelled.Count() > 0)
            {
                RotationKalmanTimeTravelState travelState = KalmanTimeTravelStatesTravelled[0];
                
                UpdateStateForwardWithIMUData(stateBuffer[travelState.stateIndex], travelState.portionTravelled);
                KalmanTimeTravelStatesTravelled.PopFront(); //Sadly we need to use a pop front call every time, because otherwise this method can't be used in a multithreaded environment
            }
        }

        public struct RotationKalmanIMUHistoryState
        {
            public Quaternion dq;
            public DualTimestamp timestamp;
            public TimeSpan dt;

            public Quaternion madwickRotation;
            public RotationKalmanIMUHistoryState(Quaternion dq, Quaternion _madwickRotation, DualTimestamp timestamp, TimeSpan dt)
            {
                this.dq = dq;
                this.timestamp = timestamp;
                this.dt = dt;

                this.madwickRotation = _madwickRotation;
            }
        }

        private struct RotationKalmanTimeTravelState
        {
            public int stateIndex;
            public float portionTravelled;
        }

        /// <summary>
        /// Aligns X with the measurement's device time (clamped to ±200 ms) and updates the error
        /// filter. It then blends X toward the measurement by the estimator's gain, or the forced
        /// gain, and replays history. Finally it records how much the output jumped, for later
        /// fading.
        /// </summary>
        public void InputReferenceRotation(Quaternion measurement, DualTimestamp magneticTimestamp)
        {
            lock (this)
            {
                if (KalmanTimeTravelStatesTravelled.Count() > 0 || futureTimeTravelCurrentlyDoneInSeconds != 0) //Should never happen.
                {
                    throw new Exception("Time travel in progress. Cannot input new IMU data");
                }

                // This nested call takes the lock again, which Monitor allows on the same thread.
                // It yields the pre-correction output, including any fade still running.
                Quaternion rotOut = GetRotationOutput(TimeSpan.Zero, true);

                TimeSpan timeFromStateToMagneticTimestamp = TimeSpan.Zero;

                // If the two timestamps are not comparable, the travel stays zero and the
                // measurement is applied at the current state time.
                if (DualTimestamp.IsDeviceTimeComparisonSafe(CurrentStateTimestamp, magneticTimestamp))
                {
                    // this is in deviceTime, and we want to time travel just for how much magnetic reading took to verify
                    timeFromStateToMagneticTimestamp = DualTimestamp.DeviceFromTo(CurrentStateTimestamp, magneticTimestamp);

                    if (Math.Abs(timeFromStateToMagneticTimestamp.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
                    {
                        timeFromStateToMagneticTimestamp = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(timeFromStateToMagneticTimestamp.TotalMilliseconds));
                    }
                }

                // Only references more than 35 ms ahead of the state are dropped. Past offsets of
                // up to 200 ms are handled by rewinding history.
                if (timeFromStateToMagneticTimestamp > TimeSpan.FromMilliseconds(35))
                {
                    //While its possible for the sensor to be up to 20-35ms off with said timestamp because of bluetooth because of this if statement, theres a lot of threading issues if this situation happens.
                    //However while this used to happen all the time with one of the source playing up, we seemingly rarely ever see anywhere near this amount being out of sync now.
                    //If you're seeing this error often, the bluetooth power saving is misbehaving on the player's computer.
                    MasterLogger.Warn(this, "Magnetic timestamp is in the future of the Kalman state");
                    return;
                }

                try
                {
                    StartTimeTravel(timeFromStateToMagneticTimestamp);
                
                    // The angle between X and the measurement is wrapped to −π..π before
                    // smoothing; the estimator receives its absolute value.
                    datumErrorFilter.Update(BRAREVELMath.WindownAngleMinusPiToPi((float)BRAREVELMath.AxisAngleOnlyAngle(Quaternion.Inverse(X) * measurement)));

                    KalmanGainEstimatorBase.GainEstimatorDirectInput input = new KalmanGainEstimatorBase.GainEstimatorDirectInput()
                    {
                        timeFromLastReferenceInput = DualTimestamp.DeviceFromToOrMax(previousMagneticTimestamp, magneticTimestamp),
                        velocity = 0, //Not supported on rotation,
                        angularVelocity = gyroMagnitudeFilter.Value,
                        datumCurrentError = Math.Abs(datumErrorFilter.Value),
                    };
            
                    gainEstimator.GetKalmanGain(input, out float gain, out float angularVelocity, trackingAlgorithmSettings);

                    if (trackingAlgorithmSettings.kalmanRotationGains.forceGain)
                    {
                        gain = trackingAlgorithmSettings.kalmanRotationGains.gainToForce;
                    }
            
                    // A gain of 0 keeps X, and a gain of 1 jumps X straight to the measurement.
                    X = Quaternion.Lerp(X, measurement, gain);
                
                
                    previousMagneticTimestamp = magneticTimestamp;
                }
                finally
                {
                    // Runs even if the estimator throws, so X and the time-travel buffers return
                    // to the newest-sample time.
                    UndoTimeTravel();
                }
                
                // Computed after the undo, so it compares outputs at the same present time rather
                // than at the measurement's time.
                deltaXInLastMagneticCorrection = Quaternion.Inverse(rotOut) * X;
            }
        }
        

        /// <summary>
        /// Temporarily moves X by prediction_TimeSpan, optionally removes the part of the last
        /// correction that has not yet faded in, and then restores X in the finally block.
        /// </summary>
        public Quaternion GetRotationOutput(TimeSpan prediction_TimeSpan, bool applyCorrectionInterpolation = false)
        {
            lock (this)
            {
                try
                {
                    if (Math.Abs(prediction_TimeSpan.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
                    {
                        // Clamped in both directions; for example, 350 ms becomes 200 ms and −350
                        // ms becomes −200 ms.
                        prediction_TimeSpan = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(prediction_TimeSpan.TotalMilliseconds));
                    }
                    
                    StartTimeTravel(prediction_TimeSpan);

                    Quaternion correctionInterpolation = Quaternion.Identity;
                    
                    if (applyCorrectionInterpolation && DualTimestamp.IsDeviceTimeComparisonSafe(previousMagneticTimestamp, CurrentStateTimestamp))
                    {
                        // CurrentStateTimestamp already includes the prediction, so a look-ahead
                        // output also sees the fade as further along.
                        TimeSpan timeFromLastCorrection = DualTimestamp.DeviceFromTo(previousMagneticTimestamp, CurrentStateTimestamp);
                        
                        // Worked fade: with an interpolation time of 0.2 s and 0.05 s since the
                        // correction, the weight is (0.2−0.05)/0.2 = 0.75, so 75% of the jump is
                        // still removed. At 0.2 s or later the weight is 0 and the output equals
                        // X.
                        float timeFromLastCorrectionClampedLeft = (float)Math.Clamp(timeFromLastCorrection.TotalSeconds, 0, trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds);
                        correctionInterpolation = Quaternion.Lerp(Quaternion.Identity, deltaXInLastMagneticCorrection, (float)((trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds - timeFromLastCorrectionClampedLeft) / (float)trackingAlgorithmSettings.outputCorrectionInterpolationTime.TotalSeconds));
                    }

                    return X * Quaternion.Inverse(correctionInterpolation);
                }
                finally
                {
                    UndoTimeTravel();
                }
            }
            
        }
        
        /// <summary>
        /// Turns an absolute device timestamp into an offset from the current state. Timestamps
        /// that are not comparable give zero travel, meaning the output is for the current time.
        /// </summary>
        public Quaternion GetRotationOutput(DualTimestamp prediction_DualTimeStamp, bool applyCorrectionInterpolation = false)
        {
            lock (this)
            {
                TimeSpan timeToTravelInTime = TimeSpan.Zero;
                
                if(DualTimestamp.IsDeviceTimeComparisonSafe(CurrentStateTimestamp, prediction_DualTimeStamp))
                {
                    timeToTravelInTime = DualTimestamp.DeviceFromTo(CurrentStateTimestamp, prediction_DualTimeStamp);
                
                    if (Math.Abs(timeToTravelInTime.TotalMilliseconds) > MAX_TIME_TRAVEL_TIME_MS)
                    {
                        timeToTravelInTime = TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS * Math.Sign(timeToTravelInTime.TotalMilliseconds));
                    }
                }

                return GetRotationOutput(timeToTravelInTime, applyCorrectionInterpolation);
            }
        }

        /// <summary>
        /// Looks up the stored madwick rotation at a device time. It extrapolates past the newest
        /// sample and slerps between stored samples before it. It does not touch X or the
        /// time-travel state.
        /// </summary>
        public bool TryGetMadwickEstimationAtTimestamp(DualTimestamp prediction_DualTimeStamp, out Quaternion madwickRotation, bool doBestGuessIfNoUpToDateDataIsFound = false)
        {
            madwickRotation = Quaternion.Identity;

            lock (this)
            {
                // With no history, a manual reference set within the last 500 ms of system time is
                // returned instead.
                if (stateBuffer.Count() == 0)
                {
                    //We never had a state before, return immidiently
                    TimeSpan timeFromLastManualReferenceRotation = DualTimestamp.SystemFromTo(lastManualReferenceRotationTimestamp, prediction_DualTimeStamp);
                    if (timeFromLastManualReferenceRotation.TotalMilliseconds < 500)
                    {
                        madwickRotation = lastManualReferenceRotation;
                        return true;
                    }
                    return false;
                }

                if (!DualTimestamp.IsDeviceTimeComparisonSafe(CurrentStateTimestamp, prediction_DualTimeStamp) || !DualTimestamp.IsDeviceTimeComparisonSafe(stateBuffer.Back().timestamp, prediction_DualTimeStamp))
                {
                    //We are not comparable, so the timestamp is too far away from our states
                    return false;
                }

                TimeSpan timeFromState = DualTimestamp.DeviceFromTo(CurrentStateTimestamp, prediction_DualTimeStamp);

                if (timeFromState.TotalSeconds >= 0) //This is after our latest state, we extrapolate from the latest IMU data.
                {
                    // A gap beyond 200 ms fails unless the caller asks for a best guess, in which
                    // case the gap is clamped to 200 ms.
                    if (timeFromState > TimeSpan.FromMilliseconds(MAX_TIME_TRAVEL_TIME_MS) && !doBestGuessIfNoUpToDateDataIsFound)
                    {
                        return false;
                    }

                    timeFromState = TimeSpan.FromMilliseconds(Math.Min(MAX_TIME_TRAVEL_TIME_MS, timeFromState.TotalMilliseconds));
                    
                    Vector3 axis = default;
                    float angle = default;
                    BRAREVELMath.AxisAngle(stateBuffer[0].dq, out axis, out angle);
                    float totalAngle = angle * (float)(timeFromState.TotalSeconds / stateBuffer[0].dt.TotalSeconds);
                    
                    madwickRotation = stateBuffer.Front().madwickRotation * Quaternion.CreateFromAxisAngle(axis, totalAngle);

                    return true;
                }
                else //Timestamp is before our latest state, do lerp
                {
                    // Targets older than the oldest kept sample fail, because there is nothing to
                    // interpolate from.
                    TimeSpan betweenStateTimeTravel = DualTimestamp.DeviceFromTo(stateBuffer.Back().timestamp, prediction_DualTimeStamp);

                    if (betweenStateTimeTravel.TotalSeconds < 0)
                    {
                        //The timestamp is way too old, we don't handle this as the gyro buffer is too small. We should critically fail here
                        MasterLogger.LogEvent(logging_deviceID, MasterLogger.MasterLoggerEventType.RotFilter_ReferenceRotationRequestBeforeBufferStart);
                        return false;
                    }

                    // Scans from newest to oldest for the first sample at or before the target and
                    // slerps toward its newer neighbour. For example, a target 4 ms before a newer
                    // sample whose dt is 10 ms gives 1−0.4 = 0.6.
                    for (int i = 0; i < stateBuffer.Count(); i++)
                    {
                        if (DualTimestamp.DeviceFromTo(stateBuffer[i].timestamp, prediction_DualTimeStamp).TotalSeconds >= 0)
                        {
                            //This is our state
                            TimeSpan timeFromNextState = DualTimestamp.DeviceFromTo(prediction_DualTimeStamp, stateBuffer[i - 1].timestamp);

                            float inverseLerpAmount = 1 - (float)(timeFromNextState.TotalSeconds / stateBuffer[i - 1].dt.TotalSeconds);
                            
                            madwickRotation = Quaternion.Slerp(stateBuffer[i].madwickRotation, stateBuffer[i-1].madwickRotation, inverseLerpAmount);
                            
                            return true;
                        }
                    }

                    MasterLogger.Warn(this, "Couldn't find a suitable IMU data to interpolate during Madwick time travel even though we are in a valid time range. This should NEVER happen");
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Leaves the smoothing filters, previousMagneticTimestamp and the manual reference
        /// rotation untouched.
        /// </summary>
        public void Reset()
        {
            lock (this)
            {
                X = Quaternion.Identity;
                CurrentStateTimestamp = new DualTimestamp(0);
                stateBuffer.Clear();
                KalmanTimeTravelStatesTravelled.Clear();
                futureTimeTravelCurrentlyDoneInSeconds = 0;
                deltaXInLastMagneticCorrection = Quaternion.Identity;
            }
        }

        /// <summary>
        /// Replaces only X; the history, the timestamps and the last-correction fade are kept.
        /// </summary>
        public void SetRotationManually(Quaternion rotation)
        {
            lock (this)
            {
                X = rotation;
            }
        }
        
        public void SetCurrentStateTimestamp(DualTimestamp newTimestamp)
        {
            lock (this)
            {
                CurrentStateTimestamp = newTimestamp;
            }
        }

        public float GetLatestFilteredRotationSpeed()
        {
            lock (this)
            {
                return gyroMagnitudeFilter.Value;
            }
        }

        /// <summary>
        /// Used only when the history is empty, and only within 500 ms of system time of being set.
        /// </summary>
        private DualTimestamp lastManualReferenceRotationTimestamp = new DualTimestamp(0);
        private Quaternion lastManualReferenceRotation = Quaternion.Identity;
        /// <summary>
        /// Feeds only the empty-buffer path of TryGetMadwickEstimationAtTimestamp.
        /// </summary>
        public void SetReferenceRotationManually(Quaternion rotation)
        {
            lock (this)
            {
                lastManualReferenceRotation = rotation;
                lastManualReferenceRotationTimestamp = DualTimestamp.Now();
            }
        }
    }
}
