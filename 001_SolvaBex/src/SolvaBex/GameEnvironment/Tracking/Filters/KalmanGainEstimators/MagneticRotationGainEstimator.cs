/*
 * Computes a single orientation gain and returns it as both the state and velocity gains. It
 * follows the same one-input-per-call contract and uses the stored fields, mapping helpers and
 * frequency correction from MagneticPositionGainEstimator. On the magnetic path, the SNR is
 * converted to an orientation noise in degrees and mapped to a multiplier. That multiplier scales
 * a small base contribution adjusted for metal and gyro factors, and the result is raised with
 * angular motion and current error, clamped and rate-adjusted. HMD inputs use their own helper
 * here, which reads the configured rotation trust.
 */
using CalnoNor;

namespace SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators
{
    public class MagneticRotationGainEstimator : MagneticPositionGainEstimator
    {
        protected override void GetKalmanGainInternal(GainEstimatorDirectInput input, out float outStateGain, out float outVelGain)
        {
            if (!lastInputValid)
            {
                throw new Exception("MagneticPositionGainEstimator: lastInput is not valid. Set a new input before calling GetKalmanGain.");
            }
            lastInputValid = false;

            if (isNextGainHMD)
            {
                GetKalmanGainInternalHMD(input, out outStateGain);
                outVelGain = outStateGain;
                return;
            }

            //Main position correction vs magnetic
            float contributionMM = 45 / 1000f;
            // An orientation noise of 0.15° or less gives 1, falling linearly to 0.15 at 1.75° and
            // beyond.
            double orientationErrorDeg = LinearMapping(OrientationNoiseDeg(CalculateFinalSNR((float)lastInput.samplingTime.TotalSeconds, lastInput.BaselineNoise, lastInput.MagneticFieldStrength)), 0.15f, 1.75f, 1, 0.15);
            double snrMultiplier = orientationErrorDeg;

            //Magnetic Insurance
            double insuranceMultiplierFarNearness = LinearMapping(Math.Max(lastInput.lastMetalScoreCurrentVsLP, 0), 0.1f, 0.3f, 1.0, 0.05);
            double insuranceMultiplierMetalLP = LinearMapping(lastInput.lastMetalScoreLP, 0.075f, 0.35f, 1.0, 1.4);
            
            //Gyro Insurance
            double insuranceMultiplierGyroReadingsLP = PowerMappingEaseOut(lastInput.timeSinceLastGyroOutOfScale.TotalSeconds, 0, 6, 3, 1.0, 3);
            // A gyro out-of-scale event gives 3, easing down to 1 over 6 s. A high low-passed gyro
            // reading raises the contribution, up to 1.6 at 12.
            double insuranceMultiplierAccelReadingsLP = PowerMappingEaseIn(lastInput.gyroReadingsLP, 2.5f, 12f, 1.0, 1.6, 2);

            //final set
            float outOrientationStateContribution = Math.Clamp((float)(contributionMM * insuranceMultiplierFarNearness * insuranceMultiplierMetalLP * insuranceMultiplierGyroReadingsLP * insuranceMultiplierAccelReadingsLP), 0.02f, 1f) * (float)snrMultiplier;

            //Velocity correction
            double errorBoostAngularVelocity = LinearMapping(Math.Abs(input.angularVelocity), 0.15f, 2.5f, 1.0, 4.5);
            // Angular speed 0.15–2.5 maps to 1–4.5, and datum error 0.05–0.3 maps to 1–6. Example:
            // both at the top give 27, which the clamp reduces to 8.
            double inverseErrorBoost = Math.Clamp(LinearMapping(input.datumCurrentError, 0.05f, 0.3f, 1.0, 6.0) * errorBoostAngularVelocity, 1.0, 8.0);
            float outOrientationStateContributionDyn = outOrientationStateContribution * (float)inverseErrorBoost;
            // The 0.005–0.75 range also satisfies the (0, 1] precondition of AdjustKWithFrequency.
            float outOrientationStateContributionDynClamped = Math.Clamp(outOrientationStateContributionDyn, 0.005f, 0.75f);

            //sampling rate correction
            float samplingFrequency = (float)Math.Clamp(1 / (input.timeFromLastReferenceInput.TotalSeconds), 5, 75);
            float corrected = (float)AdjustKWithFrequency(outOrientationStateContributionDynClamped, (samplingFrequency / BASE_FREQUENCY));

            //final output
            outStateGain = corrected;
            outVelGain = corrected;
        }

        void GetKalmanGainInternalHMD(GainEstimatorDirectInput input, out float outStateGain)
        {
            //Main Rotation correction vs magnetic
            float trust = this.lastHMDInput.hmdTrustConfig.baseRotationTrust;

            if (this.lastHMDInput.hmdTrustConfig.dropRotationTrustWithAngSpeed)
            {
                // Rotation trust falls from full at rest to 6% at an angular speed of 1 or more.
                double errorBoostAngularVel = LinearMapping(Math.Abs(input.angularVelocity), 0, 1, 1.0, 0.06);
                trust *= (float)errorBoostAngularVel;
            }

            //final set
            outStateGain = trust;
        }

        public static double OrientationNoiseDeg(double snrDb)
        {
            // Same amplitude-ratio form as PositionalNoiseMm, without a range factor. Example: 40
            // dB gives about 1.91°.
            return 190.9859317102744 * Math.Pow(10.0, -snrDb / 20.0);
        }
    }
}
