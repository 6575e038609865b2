/*
 * Gain estimator that never computes a gain itself: its internal gain method always throws
 * NotImplementedException when called.
 */
using System;

namespace SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators
{
    public class ManualGainEstimator : KalmanGainEstimatorBase
    {
        protected override void GetKalmanGainInternal(GainEstimatorDirectInput input, out float outStateGain, out float outVelGain)
        {
            throw new NotImplementedException("ManualGainEstimator does not implement GetKalmanGainInternal. ALWAYS Use ForceNextGain to set the gain.");
        }
    }
}
