/*
 * Gets a pair of Kalman gains, one for state and one for velocity, from a subclass through
 * GetKalmanGainInternal. It scales and clamps them with the tracking settings and records them for
 * later reads. A pair queued with ForceNextGain replaces exactly one computation and is returned
 * as given. It skips both the multipliers and the clamps, so forced values can fall outside [0,
 * 1]. Whichever pair is returned becomes the value reported by GetLastPositionGain and
 * GetLastVelocityGain.
 */
using CalnoNor;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators
{
    public abstract class KalmanGainEstimatorBase
    {
        public struct GainEstimatorDirectInput
        {
            public TimeSpan timeFromLastReferenceInput;
            public float velocity;
            public float datumCurrentError;
            public float angularVelocity;
        }
        /// <summary>
        /// Set only by ForceNextGain and cleared by the next GetKalmanGain call, so a forced pair
        /// is used once.
        /// </summary>
        bool forceNextGain = false;
        float forceNextGainStateValue;
        float forceNextGainVelocityValue;

        float lastStateGain = 0f;
        float lastVelocityGain = 0f;

        protected abstract void GetKalmanGainInternal(GainEstimatorDirectInput input, out float stateGain, out float velocityGain); 
        public void GetKalmanGain(GainEstimatorDirectInput input, out float stateGain, out float velocityGain, TrackingAlgorithmSettings settings)
        {
            if (forceNextGain)
            {
                forceNextGain = false;
                stateGain = this.forceNextGainStateValue;
                velocityGain = this.forceNextGainVelocityValue;
            }
            else
            {
                GetKalmanGainInternal(input, out stateGain, out velocityGain);
                
                //final clamping
                stateGain = Math.Clamp(stateGain * settings.gainMultiplier, settings.gainMin, settings.gainMax);
                // The settings range is applied before the hard [0, 1] range, so the second clamp
                // wins. Example: a raw gain of 0.4 with multiplier 2 gives 0.8; with gainMin 0.1
                // and gainMax 1.5 it stays 0.8, and a raw 0.9 would be capped at 1. Math.Clamp
                // throws if gainMin is greater than gainMax.
                stateGain = Math.Clamp(stateGain, 0, 1f);
                velocityGain = Math.Clamp(velocityGain * settings.gainVelocityMultiplier, settings.gainMin, settings.gainMax);
                velocityGain = Math.Clamp(velocityGain, 0, 1f);
            }

            //save last read
            lastStateGain = stateGain;
            lastVelocityGain = velocityGain;
        }

        public void ForceNextGain(float gain)
        {
            ForceNextGain(gain, gain);
        }

        public void ForceNextGain(float stateGain, float velocityGain)
        {
            this.forceNextGain = true;
            this.forceNextGainStateValue = stateGain;
            this.forceNextGainVelocityValue = velocityGain;
        }

        public float GetLastPositionGain()
        {
            return this.lastStateGain;
        }
        public float GetLastVelocityGain()
        {
            return this.lastVelocityGain;
        }
    }
}
