/*
 * Turns recent motion signals into a score from 0 to 1, where 1 is returned directly when
 * disabled. Each Update method clamps its input and feeds it into a complementary filter.
 * GetOutput scales each smoothed value by mode-specific multipliers, clamps each to 0..1 and adds
 * only those updated within the last 500 ms, capping the sum at 1. JustStomped separately checks
 * vertical acceleration. EKFRotationFilter supplies gyro magnitude through UpdateGyro.
 */
using System;
using System.Numerics;
using CyviTor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor.Utilities;

namespace SolvaBex.GameEnvironment.Tracking.Filters {
    public class FrictionRelaxer {
        /// <summary>
        /// These accel filters take halved, clamped input; the VerLowFiltering one is capped at a
        /// third of MAX_ACCEL. GetOutput compares them with each other, and the feet-stop filter
        /// takes the raw acceleration.
        /// </summary>
        private ComplementaryFilterVector3 frictionRelaxerTotalAccelFiltered = new ComplementaryFilterVector3(0.92f);
        private ComplementaryFilterVector3 frictionRelaxerTotalAccelFilteredVerLowFiltering = new ComplementaryFilterVector3(0.65f);
        private ComplementaryFilterVector3 frictionRelaxerTotalAccelFilteredVerLowFiltering_LOWCAP = new ComplementaryFilterVector3(0.65f);
        private ComplementaryFilterVector3 frictionRelaxerTotalAccelFeetStopFilter = new ComplementaryFilterVector3(0.7f);
        private ComplementaryFilter frictionRelaxerTotalGyroFiltered = new ComplementaryFilter(0.87f);
        private ComplementaryFilter frictionRelaxerXVelGuessFiltered = new ComplementaryFilter(0.85f);
        private ComplementaryFilter frictionRelaxerXPosErrorFiltered = new ComplementaryFilter(0.92f);
        public DualTimestamp lastAccelUpdate;
        public DualTimestamp lastGyroUpdate;
        public DualTimestamp lastXVelGuessUpdate;
        public DualTimestamp lastXPosErrorUpdate;

        /// <summary>
        /// Expressed in the halved acceleration units used by UpdateAccel, so it works out to 5.
        /// </summary>
        private const float MAX_ACCEL = 10f / 2f;
        private const float MAX_GYRO = 5f;
        private const float MAX_X_VEL_GUESS = 0.5f;
        private const float MAX_X_POS_ERROR = 0.5f;

        private DualTimestamp lastStomp = new DualTimestamp(0);
        
        /// <summary>
        /// Seeds most filters at their caps, so the score starts high until real data pulls them
        /// down. The LOWCAP and feet-stop filters are not seeded.
        /// </summary>
        public FrictionRelaxer() {
            frictionRelaxerTotalAccelFiltered.Reset(Vector3.One * MAX_ACCEL);
            frictionRelaxerTotalAccelFilteredVerLowFiltering.Reset(Vector3.One * MAX_ACCEL);
            frictionRelaxerTotalGyroFiltered.Reset(MAX_GYRO);
            frictionRelaxerXVelGuessFiltered.Reset(MAX_X_VEL_GUESS);
            frictionRelaxerXPosErrorFiltered.Reset(MAX_X_POS_ERROR);
        }

        public void UpdateAccel(Vector3 accel) {
            frictionRelaxerTotalAccelFiltered.Update(BRAREVELMath.ClampVector(accel / 2f, 0, MAX_ACCEL));
            frictionRelaxerTotalAccelFilteredVerLowFiltering.Update(BRAREVELMath.ClampVector(accel / 2f, 0, MAX_ACCEL / 3));
            frictionRelaxerTotalAccelFilteredVerLowFiltering_LOWCAP.Update(BRAREVELMath.ClampVector(accel / 2f, 0, MAX_ACCEL));
            frictionRelaxerTotalAccelFeetStopFilter.Update(accel);
            lastAccelUpdate = new DualTimestamp(0);
        }
        
        public void UpdateGyro(float totalGyro) {
            frictionRelaxerTotalGyroFiltered.Update(Math.Clamp(totalGyro, 0, MAX_GYRO));
            lastGyroUpdate = new DualTimestamp(0);
        }
        
        public void UpdateXPosError(float xPosError) {
            frictionRelaxerXPosErrorFiltered.Update(Math.Clamp(xPosError, 0, MAX_X_POS_ERROR));
            lastXPosErrorUpdate = new DualTimestamp(0);
        }
        
        public void UpdateXVelGuess(float xVelGuess) {
            frictionRelaxerXVelGuessFiltered.Update(Math.Clamp(xVelGuess, 0, MAX_X_VEL_GUESS));
            lastXVelGuessUpdate = new DualTimestamp(0);
        }

        public enum RelaxerMode
        {
            Disabled,
            Normal,
            Strict,
            Light,
            FeetSkating,
        }

        /// <summary>
        /// Disabled short-circuits to 1. In Light mode the final score never drops below 0.25.
        /// </summary>
        public float GetOutput(RelaxerMode relaxerMode, bool logData = false) {
            if (relaxerMode == RelaxerMode.Disabled) {
                return 1;
            }

            float totalAccel = 0;
            if (relaxerMode == RelaxerMode.FeetSkating) {
                float accel1 = RemoveVerticalComponent(frictionRelaxerTotalAccelFiltered.Value).Length();
                float accel2 = (RemoveVerticalComponent(frictionRelaxerTotalAccelFilteredVerLowFiltering_LOWCAP.Value) - RemoveVerticalComponent(frictionRelaxerTotalAccelFiltered.Value)).Length();

                // Uses horizontal components only. It adds the slow filter's length to ten times
                // its distance from the LOWCAP filter, then applies the 0.75 mode multiplier.
                totalAccel = Math.Clamp((accel1 + accel2 * 10) * GetAccelMultiplierByMode(relaxerMode), 0f, 1f);
            }
            else {
                // Worked example: a filtered length of 0.04 plus a filter difference of 0.01 × 10
                // gives 0.14 before clamping to 0..1.
                totalAccel = Math.Clamp((frictionRelaxerTotalAccelFiltered.Value.Length() + ((frictionRelaxerTotalAccelFilteredVerLowFiltering.Value - frictionRelaxerTotalAccelFiltered.Value).Length()) * 10f) * GetAccelMultiplierByMode(relaxerMode), 0f, 1f);    
            }
            
            
            float totalGyro = Math.Clamp(frictionRelaxerTotalGyroFiltered.Value * GetGyroMultiplierByMode(relaxerMode), 0f, 1f);

            /*
             * We scale the velocity guess by the acceleration factor in the positional filter, when we're not accelerating
             * (can't really estimate how behind the position guess is) there's a risk of guessing the wrong direction of
             * acceleration. For example, after accelerating for some time, we start decelerating, so because we're
             * decelerating we think that the velocity is lower than it actually is.
             * Reducing the velocity guess when we're not accelerating should solve this issue, and we use other non-kalman
             * based estimator to verify the reliability of the kalman results.
             * */
            float xVelGuess = Math.Clamp((frictionRelaxerXVelGuessFiltered.Value * 10) * GetXVelGuessMultiplierByMode(relaxerMode), 0f, 1f);
            float xPositionErrorEstimateRelaxerMultiply = Math.Clamp(frictionRelaxerXPosErrorFiltered.Value * GetXPosGuessMultiplierByMode(relaxerMode), 0f, 1f);

            float kalmanRelaxerForceScore = SumUpToDateFactors(totalAccel, totalGyro, xVelGuess, xPositionErrorEstimateRelaxerMultiply);

            if (relaxerMode == RelaxerMode.Light) {
                //Prevent low estimations from occuring on light
                kalmanRelaxerForceScore = Math.Clamp(kalmanRelaxerForceScore, 0.25f, 1f);
            }

            if (logData) {
                MasterLogger.Info($"FrictionRelaxer - Final Score: {kalmanRelaxerForceScore:f2}, Accel: {totalAccel:f2}, Gyro: {totalGyro:f2}, XVelGuess: {xVelGuess:f2}, XPosError: {xPositionErrorEstimateRelaxerMultiply:f2}, a1:{RemoveVerticalComponent(frictionRelaxerTotalAccelFiltered.Value).Length():f3} a2:{((RemoveVerticalComponent(frictionRelaxerTotalAccelFilteredVerLowFiltering_LOWCAP.Value) - RemoveVerticalComponent(frictionRelaxerTotalAccelFiltered.Value)) * 10)}, a2:");
            }
            
            return kalmanRelaxerForceScore;
        }

        /// <summary>
        /// Each factor counts only if its timestamp is within 500 ms of system time. For example,
        /// 0.3 + 0.5 + 0.4 from fresh sources is capped at 1.
        /// </summary>
        private float SumUpToDateFactors(float accelScore, float gyroScore, float xVelGuessScore, float xPosErrorScore) {
            float max = 0f;
            
            if (DualTimestamp.SystemFromToNow(lastAccelUpdate).TotalMilliseconds < 500) {
                max += accelScore;
            }
            
            if (DualTimestamp.SystemFromToNow(lastGyroUpdate).TotalMilliseconds < 500) {
                max += gyroScore;
            }
            
            if (DualTimestamp.SystemFromToNow(lastXVelGuessUpdate).TotalMilliseconds < 500) {
                max += xVelGuessScore;
            }
            
            if (DualTimestamp.SystemFromToNow(lastXPosErrorUpdate).TotalMilliseconds < 500) {
                max += xPosErrorScore;
            }

            return Math.Clamp(max, 0f, 1f);
        }

        /// <summary>
        /// Across these multipliers, FeetSkating scales gyro by 0.3, accel by 0.75, the velocity
        /// guess by 0 and position error by 0.5. Strict only drops position error, and every other
        /// case uses 1.
        /// </summary>
        private float GetGyroMultiplierByMode(RelaxerMode relaxerMode) {
            if (relaxerMode == RelaxerMode.FeetSkating) {
                return 0.3f;
            }

            return 1;
        }

        private float GetAccelMultiplierByMode(RelaxerMode relaxerMode) {
            if (relaxerMode == RelaxerMode.FeetSkating) {
                return 0.75f;
            }
            
            return 1;
        }

        private float GetXVelGuessMultiplierByMode(RelaxerMode relaxerMode) {
            if (relaxerMode == RelaxerMode.FeetSkating) {
                return 0;
            }
            
            return 1;
        }

        private float GetXPosGuessMultiplierByMode(RelaxerMode relaxerMode) {
            if (relaxerMode == RelaxerMode.Strict) {
                return 0;
            }
            
            if (relaxerMode == RelaxerMode.FeetSkating) {
                return 0.5f;
            }

            return 1;
        }

        private Vector3 RemoveVerticalComponent(Vector3 value) {
            return new Vector3(value.X, 0, value.Z);
        }

        private float ExtractVerticalComponent(Vector3 value) {
            return value.Y;
        }

        /// <summary>
        /// Crossing the vertical threshold records the time and returns true. Otherwise the result
        /// stays true while the last recorded stomp is younger than maxTimeFromLastStop.
        /// </summary>
        public bool JustStomped(TimeSpan maxTimeFromLastStop) {
            if (ExtractVerticalComponent(frictionRelaxerTotalAccelFeetStopFilter.Value) > 3.9240003f) {
                lastStomp = DualTimestamp.Now();
                return true;
            }

            return DualTimestamp.SystemFromToNow(lastStomp) < maxTimeFromLastStop;
        }
    }
}
