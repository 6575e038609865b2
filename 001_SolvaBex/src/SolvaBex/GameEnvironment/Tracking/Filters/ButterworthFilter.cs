/*
 * Second-order IIR filter on one double channel, run as low-pass or high-pass as chosen at
 * construction. The constructor fixes the damping term at √2 and calls ForceUpdateFrequency to
 * fill the coefficients. Update then advances one sample through the difference equation, and
 * Value reads the newest output. SetToValue preloads the history, and
 * UpdateCutoffFrequencyIfNeeded recomputes the coefficients only when the cutoff differs.
 */
using System; // Need this for Math class
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
	public class ButterworthFilter
	{
		/// <summary>
		/// a1..a3 weight the current and past inputs, b1 and b2 the past outputs, and c is the
		/// tangent term derived from cutoff over sample rate.
		/// </summary>
		private double c, a1, a2, a3, b1, b2;

		private readonly double resonance;
		/// <summary>
		/// Assigning this field directly does not recompute the coefficients, and it also makes
		/// UpdateCutoffFrequencyIfNeeded skip that value.
		/// </summary>
		public double frequency;
		private readonly int sampleRate;

		private readonly PassType passType;

		/// <summary>
		/// Index 0 holds the most recent sample and index 1 the one before it.
		/// </summary>
		double[] inputHistory = new double[2];
		double[] outputHistory = new double[3];

		public enum PassType
		{
			Highpass,
			Lowpass
		}

		public ButterworthFilter(double cutoffFreq, int sampleRate, PassType passType)
		{
			this.resonance = Math.Sqrt(2);
			this.sampleRate = sampleRate;
			this.passType = passType;

			ForceUpdateFrequency(cutoffFreq);
		}

		public void ForceUpdateFrequency(double cutoffFreq)
		{
			switch (passType)
			{
				case PassType.Highpass:
					c = Math.Tan(Math.PI * cutoffFreq / sampleRate);
					a1 = 1.0 / (1.0 + resonance * c + c * c);
					a2 = -2 * a1;
					a3 = a1;
					b1 = 2.0 * (c * c - 1.0) * a1;
					b2 = (1.0 - resonance * c + c * c) * a1;
					break;
				case PassType.Lowpass:
					// With these low-pass coefficients a1 + a2 + a3 = 4·a1 = 1 + b1 + b2, so a
					// constant input passes with gain 1.
					c = 1.0 / Math.Tan(Math.PI * cutoffFreq / sampleRate);
					a1 = 1.0 / (1.0 + resonance * c + c * c);
					a2 = 2 * a1;
					a3 = a1;
					b1 = 2.0 * (1.0 - c * c) * a1;
					b2 = (1.0 - resonance * c + c * c) * a1;
					break;
			}

			frequency = cutoffFreq;
		}

		public void Update(double newInput)
		{
			double newOutput =
				a1 * newInput +
				a2 * inputHistory[0] +
				a3 * inputHistory[1] -
				b1 * outputHistory[0] -
				b2 * outputHistory[1];

			inputHistory[1] = inputHistory[0];
			inputHistory[0] = newInput;

			outputHistory[2] = outputHistory[1];
			outputHistory[1] = outputHistory[0];
			outputHistory[0] = newOutput;
		}

		/// <summary>
		/// For the low-pass case this history is a steady state, so feeding newValue repeatedly
		/// leaves Value unchanged.
		/// </summary>
		public void SetToValue(double newValue)
		{
			inputHistory[0] = newValue;
			inputHistory[1] = newValue;

			outputHistory[0] = newValue;
			outputHistory[1] = newValue;
			outputHistory[2] = newValue;
		}

		public double Value
		{
			get { return outputHistory[0]; }
		}

		public void UpdateCutoffFrequencyIfNeeded(double newCutoffFreq)
		{
			if (newCutoffFreq == frequency)
				return;

			ForceUpdateFrequency(newCutoffFreq);
		}
	}
}
