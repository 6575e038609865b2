/*
 * Applies three independent ButterworthFilter instances to the X, Y and Z components of a Vector3,
 * with one shared cutoff, sample rate and pass type. Value narrows each double result to float.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
	public class ButterworthFilterVector3
	{
		ButterworthFilter xFilter;
		ButterworthFilter yFilter;
		ButterworthFilter zFilter;

		/// <summary>
		/// The cutoff last pushed to all three filters, compared exactly, so only a different value
		/// triggers recomputation.
		/// </summary>
		double lastCutoffFreq = -1;


		public ButterworthFilterVector3(double cutoffFreq, int sampleRate, ButterworthFilter.PassType passType)
		{
			xFilter = new ButterworthFilter(cutoffFreq, sampleRate, passType);
			yFilter = new ButterworthFilter(cutoffFreq, sampleRate, passType);
			zFilter = new ButterworthFilter(cutoffFreq, sampleRate, passType);

			lastCutoffFreq = cutoffFreq;
		}

		public void Update(Vector3 newInput)
		{
			xFilter.Update(newInput.X);
			yFilter.Update(newInput.Y);
			zFilter.Update(newInput.Z);
		}

		public void SetToValue(Vector3 newValue)
		{
			xFilter.SetToValue(newValue.X);
			yFilter.SetToValue(newValue.Y);
			zFilter.SetToValue(newValue.Z);
		}

		/// <summary>
		/// Calls ForceUpdateFrequency on each filter rather than their own IfNeeded check, keeping
		/// all three on the same cutoff.
		/// </summary>
		public void UpdateCutoffFrequencyIfNeeded(double newCutoffFreq)
		{
			if (newCutoffFreq != lastCutoffFreq)
			{
				xFilter.ForceUpdateFrequency(newCutoffFreq);
				yFilter.ForceUpdateFrequency(newCutoffFreq);
				zFilter.ForceUpdateFrequency(newCutoffFreq);
				lastCutoffFreq = newCutoffFreq;
			}
		}

		public Vector3 Value
		{
			get { return new Vector3((float)xFilter.Value, (float)yFilter.Value, (float)zFilter.Value); }
		}
	}
}
