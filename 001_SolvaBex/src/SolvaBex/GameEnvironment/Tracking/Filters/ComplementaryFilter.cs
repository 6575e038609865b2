/*
 * Exponential smoother for one float: each update keeps alpha of the previous value and adds (1 -
 * alpha) of the input, so alpha 0.9, previous 0 and input 10 give 1. The value starts at 0 until
 * Reset sets it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
	public class ComplementaryFilter
	{
		private float alpha;
		private float previousValue;

		public float Value { get => previousValue; }

		public ComplementaryFilter(float alpha)
		{
			this.alpha = alpha;
			previousValue = 0;
		}

		public float Update(float newValue)
		{
			previousValue = alpha * previousValue + (1 - alpha) * newValue;
			return previousValue;
		}

		public void UpdateWithAlternativeAlpha(float newInput, float alternativeAlpha)
		{
			previousValue = previousValue * alternativeAlpha + newInput * (1 - alternativeAlpha);
		}

		public void Reset(float initialValue)
		{
			previousValue = initialValue;
		}
	}
}
