/*
 * Second-order low-pass on Vector3 samples that arrive at uneven intervals. Coefficients are
 * computed for the nominal step expectedDT only. Update splits each real interval into whole
 * nominal sub-steps and feeds linearly interpolated inputs through one fixed difference equation.
 * SetToValue or Reset preloads the history.
 */
using System;
using System.Numerics;

using System.Linq;


namespace SolvaBex.GameEnvironment.Tracking.Filters
{
    public class ButterworthLowPassVariableDTVector3
    {
        private readonly float expectedDT;

        private float cutoffHz;
        private readonly float q;

        // Stateful vectors for X, Y, Z
        private Vector3 x1, x2, y1, y2;

        private Vector3 lastInput;

        // Precomputed coefficients
        private float b0, b1, b2, a1, a2;

        public ButterworthLowPassVariableDTVector3(float cutoffHz, float expectedDT)
        {
            this.cutoffHz = cutoffHz;
            // The fixed q of 0.5 enters the coefficients as k/q = 2k.
            this.q = 0.5f;
            this.expectedDT = expectedDT;

            x1 = Vector3.Zero;
            x2 = Vector3.Zero;

            y1 = Vector3.Zero;
            y2 = Vector3.Zero;

            lastInput = Vector3.Zero;

            UpdateCoefficients(expectedDT);
        }

        private void UpdateCoefficients(float dt)
        {
            // A zero or negative step keeps the previous coefficients. Coming from the constructor
            // those are all zero, so Value stays zero.
            if (dt <= 1e-9f) return;

            // Prewarping frequency
            float k = (float)Math.Tan(Math.PI * cutoffHz * dt);
            // Example: 10 Hz cutoff and 0.01 s step give k ≈ 0.325, norm ≈ 0.570, b0 ≈ 0.060, a1 ≈
            // -1.019 and a2 ≈ 0.260. b0 + b1 + b2 equals 1 + a1 + a2, so DC gain is 1.
            float norm = 1.0f / (1.0f + k / q + (k * k));

            b0 = (k * k) * norm;
            b1 = 2.0f * b0;
            b2 = b0;
            a1 = 2.0f * ((k * k) - 1.0f) * norm;
            a2 = (1.0f - k / q + (k * k)) * norm;
        }

        // Apply filter to entire vector
        public bool Update(Vector3 newInput, float dt)
        {
            // Example: expectedDT 0.01 and dt 0.034 give 3 sub-steps at fractions 1/3, 2/3 and 1.
            // Any dt still runs at least one step, and there is no upper limit.
            int subSteps = Math.Max((int)Math.Round(dt / expectedDT), 1);

            for (int step = 0; step < subSteps; step++)
            {
                // Linearly interpolate input for this sub-step
                Vector3 interpolatedInput = Vector3.Lerp(lastInput, newInput, (float)(step + 1) / subSteps);

                // Butterworth formula
                Vector3 currentOutput = b0 * interpolatedInput + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;

                // Update state
                x2 = x1;
                x1 = interpolatedInput;

                y2 = y1;
                y1 = currentOutput;
            }

            // The next call interpolates from this point. It starts at zero, so the first update
            // ramps up from the origin unless SetToValue ran first.
            lastInput = newInput;

            return true;
        }

        public void SetToValue(Vector3 newValue)
        {
            x1 = newValue;
            x2 = newValue;

            y1 = newValue;
            y2 = newValue;

            lastInput = newValue;
        }

        public void Reset(Vector3 newValue)
        {
            SetToValue(newValue);
        }

        public Vector3 Value
        {
            get { return y1; }
        }

        // Allow changing cutoff frequency during runtime
        public void UpdateCutoffFrequency(float newCutoffHz)
        {
            if (cutoffHz == newCutoffHz) return;

            cutoffHz = newCutoffHz;
            UpdateCoefficients(expectedDT);
        }
    }
}
