/*
 * Computes position and velocity gains from the quality of the latest magnetic measurement, or
 * from configured trust values for an HMD-sourced input. The caller must store one input, with
 * SetNewEstimationInput or SetNewEstimationInputAsHMDTracker, before each GetKalmanGain. Each
 * input is consumed by one computation, and a further call without new input throws. On the
 * magnetic path, field strength and noise become an SNR, then a positional error in millimetres,
 * then a multiplier. That multiplier scales a base contribution adjusted for metal, out-of-scale
 * sensor and motion factors. The result is clamped and rescaled for the actual sampling rate
 * against 35 Hz. The static mapping helpers are public and are also used by PoseOutputFilter.
 */
using CalnoNor;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators
{
    public class MagneticPositionGainEstimator : KalmanGainEstimatorBase
    {
        /// <summary>
        /// Reference rate for the contribution values: when the sampling frequency equals it, the
        /// ratio passed to AdjustKWithFrequency is 1 and the gain is unchanged.
        /// </summary>
        protected const float BASE_FREQUENCY = 35;
        protected MagneticGainEstimatorInput lastInput;
        protected bool lastInputValid = false;

        protected HMDGainEstimatorInput lastHMDInput;
        protected bool isNextGainHMD;

        protected override void GetKalmanGainInternal(GainEstimatorDirectInput input, out float outStateGain, out float outVelGain)
        {
            if (!lastInputValid)
            {
                throw new Exception("MagneticPositionGainEstimator: lastInput is not valid. Set a new input before calling GetKalmanGain.");
            }
            // Marks the stored input as consumed, so a second GetKalmanGain without a new Set call
            // throws at the check above.
            lastInputValid = false;

            if (isNextGainHMD)
            {
                GetKalmanGainInternalHMD(input, out outStateGain, out outVelGain);
                return;
            }

            //Main position correction vs magnetic
            float contributionMM = 0.25f;
            double positionalErrorMM = PositionalNoiseMm(CalculateFinalSNR((float)lastInput.samplingTime.TotalSeconds, lastInput.BaselineNoise, lastInput.MagneticFieldStrength), lastInput.radius);
            // The ease-out term maps an error of 0.15 mm or less to 0.7, falling to 0.2 at 15 mm.
            // The linear term stays 1 up to 35 mm and falls to 0.35 at 400 mm. Example: an error
            // of 20 mm gives 0.2 × 1 = 0.2, and an error of 400 mm or more gives 0.2 × 0.35 =
            // 0.07.
            double snrMultiplier = PowerMappingEaseOut(positionalErrorMM, 0.15f, 15, 0.7, 0.2, 3) * LinearMapping(positionalErrorMM, BASE_FREQUENCY, 400f, 1.0f, 0.35);

            //Magnetic Insurance
            double insuranceMultiplierFarNearness = LinearMapping(Math.Max(lastInput.lastMetalScoreCurrentVsLP, 0), 0.1f, 0.3f, 1.0, 0.05);
            // A positive metal-score jump above 0.1 cuts the contribution, down to 0.05 at 0.3 and
            // beyond. A high low-passed metal score raises it, up to 1.4 at 0.35.
            double insuranceMultiplierMetalLP = LinearMapping(lastInput.lastMetalScoreLP, 0.075f, 0.35f, 1.0, 1.4);

            //Gyro Insurance
            double insuranceMultiplierGyroReadingsLP = PowerMappingEaseOut(lastInput.timeSinceLastAccelOutOfScale.TotalSeconds, 0.1f, 0.75f, 2.5, 1, 2) * PowerMappingEaseOut(lastInput.timeSinceLastGyroOutOfScale.TotalSeconds, 0f, 0.75f, 1.0, 1, 2);
            // An accelerometer out-of-scale event 0.1 s ago or less gives 2.5, easing back to 1 by
            // 0.75 s. The product is then held within 1 to 10.
            insuranceMultiplierGyroReadingsLP = Math.Clamp(insuranceMultiplierGyroReadingsLP, 1, 10);

            //Accel Insurance
            double insuranceMultiplierAccelReadingsLP = PowerMappingEaseIn(lastInput.linearAccelReadingsLP, 4f, 16f, 1.0, 1.3, 2) * PowerMappingEaseIn(lastInput.gyroReadingsLP, 2.5f, 12f, 1.0, 1.3, 2);
            // Each factor rises from 1 to 1.3 with an ease-in, so the product could reach 1.69;
            // the clamp caps it at 1.5.
            insuranceMultiplierAccelReadingsLP = Math.Clamp(insuranceMultiplierAccelReadingsLP, 1, 1.5);

            //final set
            float outPositionStateContribution = Math.Clamp((float)(contributionMM * insuranceMultiplierFarNearness * insuranceMultiplierMetalLP * insuranceMultiplierGyroReadingsLP * insuranceMultiplierAccelReadingsLP), 0.02f, 2f) * (float)snrMultiplier;

            //Velocity correction
            double errorBoostVelocity = LinearMapping(Math.Abs(input.velocity), 0.15f, 1.5f, 1.0, 5);
            // The contribution above is the base 0.25 times the insurance product, clamped to
            // 0.02–2, then times the SNR multiplier. With all factors at 1 and an SNR multiplier
            // of 0.7, it is 0.175.
            double errorBoostAngularVelocity = LinearMapping(Math.Abs(input.angularVelocity), 0.1f, 5f, 1.0, 2.5);
            // Motion and current error raise the gain: speed 0.15–1.5 maps to 1–5, angular speed
            // 0.1–5 maps to 1–2.5, and datum error 0.1–0.6 maps to 1–4. The product is limited to
            // 1–10. Example: speed 1.5 with the other two low gives 5.
            double inverseErrorBoost = Math.Clamp(LinearMapping(input.datumCurrentError, 0.1f, 0.6f, 1.0, 4.0) * errorBoostAngularVelocity * errorBoostVelocity, 1.0, 10.0);
            float outStateContributionDyn = outPositionStateContribution * (float)inverseErrorBoost;

            //hardware interference
            double insuranceMultiplierInterference = LinearMapping(lastInput.timeSinceLastHWInterference.TotalSeconds, 0f, 0.25f, 0.2, 0.7);
            // Right after hardware interference the factor is 0.2, rising to 0.7 at 0.25 s and
            // staying there. The 0.015–0.99 clamp keeps the value inside the (0, 1] range that
            // AdjustKWithFrequency requires.
            float outStateContribution = Math.Clamp(outStateContributionDyn * (float)insuranceMultiplierInterference, 0.015f, 0.99f);

            //sampling rate correction
            float samplingFrequency = (float)Math.Clamp(1 / input.timeFromLastReferenceInput.TotalSeconds, 5.0, 75.0);
            // The sample rate is clamped to 5–75 Hz; a zero interval gives infinity, which clamps
            // to 75. Example: a 70 Hz rate gives a ratio of 2, and K = 0.19 becomes 1 − sqrt(0.81)
            // = 0.1, a smaller per-sample gain at the higher rate.
            float newK = (float)AdjustKWithFrequency(outStateContribution, (samplingFrequency / BASE_FREQUENCY));

            outStateGain = newK;

            outVelGain = newK * 1.5f;

            // Velocity gain is 1.5× the state gain, and non-RX devices get a further 1.5× on
            // velocity and 1.15× on state. These can exceed 1 here; the base class clamps them
            // afterwards.
            if (lastInput.deviceType != DeviceType.RX)
            {
                outVelGain = outVelGain * 1.5f;
                outStateGain = outStateGain * 1.15f;
            }
        }

        public float GetLastPositionalNoiseMM()
        {
            // Recomputes the same noise figure from the stored input without consuming it, so it
            // can be read before or after GetKalmanGain.
            return (float)PositionalNoiseMm(CalculateFinalSNR((float)lastInput.samplingTime.TotalSeconds, lastInput.BaselineNoise, lastInput.MagneticFieldStrength), lastInput.radius);
        }

        /// <summary>
        /// Starts from the configured base trusts. When enabled, both shrink with motion: speed
        /// from 0 to 0.3 scales by 1 down to 0.06, and angular speed from 0 to 1 scales by 1 down
        /// to 0.2. Both factors apply together.
        /// </summary>
        void GetKalmanGainInternalHMD(GainEstimatorDirectInput input, out float outStateGain, out float outVelGain)
        {
            //Main position correction vs magnetic
            float trust = this.lastHMDInput.hmdTrustConfig.basePositionTrust;
            float velocityTrust = this.lastHMDInput.hmdTrustConfig.baseVelocityTrust;

            if (this.lastHMDInput.hmdTrustConfig.dropPositionTrustWithSpeed)
            {
                double errorBoostVel = LinearMapping(Math.Abs(input.velocity), 0f, 0.3f, 1.0, 0.06);
                double errorBoostAngularVel = LinearMapping(Math.Abs(input.angularVelocity), 0, 1, 1.0, 0.2);
                trust *= (float)(errorBoostVel * errorBoostAngularVel);
                velocityTrust *= (float)(errorBoostVel * errorBoostAngularVel);
            }

            //final set
            outStateGain = trust;
            outVelGain = velocityTrust;
        }

        public void SetNewEstimationInput(MagneticGainEstimatorInput input)
        {
            lastInput = input;
            lastInputValid = true;
            // Selects the magnetic path for the next GetKalmanGain; the HMD setter below selects
            // the other.
            isNextGainHMD = false;
        }

        public void SetNewEstimationInputAsHMDTracker(HMDGainEstimatorInput input)
        {
            this.lastHMDInput = input;
            lastInputValid = true;
            isNextGainHMD = true;
        }

        public float CalculateFinalSNR(float samplingTimeSeconds, float baselineNoise, float magneticFieldStrength)
        {
            // The noise is divided by the square root of samplingTime / 4 ms, with that ratio
            // limited to 0.1–10. Example: 16 ms gives a ratio of 4, which halves the noise and
            // raises the SNR by about 6 dB.
            float linInv = (1 / (float)Math.Sqrt(Math.Clamp(samplingTimeSeconds / 0.004f, 0.1f, 10)));
            float finalNoise = baselineNoise * linInv;
            float SNRdB = 20 * (float)Math.Log10(magneticFieldStrength / finalNoise);
            return SNRdB;
        }

        public static double PositionalNoiseMm(double snrDb, double rangeMeters)
        {
            // amplitude ∝ 10^(-SNR/20)
            double r = Math.Pow(10.0, -snrDb / 20.0);

            // r is the amplitude ratio for the SNR in dB. Example: at 40 dB, r = 0.01, and at a
            // range of 0.3 m the result is 3333.33 × 0.3 × 0.01 = 10 mm.
            return 3_333.3333333333335 * rangeMeters * r;
        }

        /// <summary>
        /// Linear interpolation held at yStart below xStart and at yEnd above xEnd. Example:
        /// LinearMapping(0.35, 0.1, 0.6, 1, 4) = 2.5. yEnd may be below yStart for a falling map.
        /// </summary>
        public static double LinearMapping(double x, float xStart = 0f, float xEnd = 1f, double yStart = 0.0, double yEnd = 1.0)
        {
            if (x < xStart) return yStart;
            if (x > xEnd) return yEnd;

            double slope = (yEnd - yStart) / (xEnd - xStart);
            return yStart + slope * (x - xStart);
        }

        public static double BandPassThreshold(double x, float xStart = 0f, float xEnd = 1f, double yOutside = 0.0, double yInside = 1.0)
        {
            // Both ends are exclusive, so x exactly equal to xStart or xEnd returns yOutside.
            if (x <= xStart || x >= xEnd) return yOutside;
            return yInside;
        }

        public static double PowerMappingEaseOut(double x, float xStart = 0f, float xEnd = 1f, double yStart = 0.0, double yEnd = 1.0, double order = 5.0)
        {
            if (x < xStart) return yStart;
            if (x > xEnd) return yEnd;

            double t = (x - xStart) / (xEnd - xStart);
            // t runs from 0 to 1, and the weight of yStart is (1 − t)^order. Example: t = 0.5 with
            // order 2 leaves 25% of the distance from yEnd back to yStart, so most of the change
            // happens early.
            return Math.Pow(1.0 - t, order) * (yStart - yEnd) + yEnd;
        }

        public static double PowerMappingEaseIn(double x, float xStart = 0f, float xEnd = 1f, double yStart = 0.0, double yEnd = 1.0, double order = 5.0)
        {
            if (x < xStart) return yStart;
            if (x > xEnd) return yEnd;

            // The mirror of the ease-out: the fraction (t)^order of the move toward yEnd, so
            // little changes near xStart. Example: t = 0.5 with order 2 gives 25% of the way.
            return Math.Pow((x - xStart) / (xEnd - xStart), order) * (yEnd - yStart) + yStart;
        }

        public static double AdjustKWithFrequency(double originalK, double frequencyMultiplier)
        {
            if (originalK <= 0.0 || originalK > 1.0)
                throw new ArgumentOutOfRangeException(nameof(originalK), "a0 must be in (0, 1].");

            // Keeps the per-sample retention (1 − K) consistent over time: the per-sample
            // retention becomes its 1/multiplier power. A multiplier below 1, meaning a slower
            // rate, raises K. K = 1 stays 1, and a K outside (0, 1] throws.
            double exponent = 1.0 / frequencyMultiplier;
            return Math.Min(Math.Max(1.0 - Math.Pow(1.0 - originalK, exponent), 0.0), 1.0);
        }
    }
}
