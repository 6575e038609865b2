/*
 * Vector3 form of the same exponential smoother: lastValue becomes lastValue·alpha + input·(1 -
 * alpha), and an alternative alpha can replace alpha for a single call. The value starts at zero,
 * and SetToValue and Reset both overwrite it directly.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
	public class ComplementaryFilterVector3
	{
		private float alpha;
		private Vector3 lastValue;

		public ComplementaryFilterVector3(float alpha)
		{
			this.alpha = alpha;
			lastValue = Vector3.Zero;
		}

		public void Update(Vector3 newInput)
		{
			lastValue = lastValue * alpha + newInput * (1 - alpha);
		}

		public void UpdateWithAlternativeAlpha(Vector3 newInput, float alternativeAlpha)
		{
			lastValue = lastValue * alternativeAlpha + newInput * (1 - alternativeAlpha);
		}

		public void SetToValue(Vector3 newValue)
		{
			lastValue = newValue;
		}

		public void Reset(Vector3 newValue)
		{
			this.lastValue = newValue;
		}

		public Vector3 Value { get => lastValue; }
	}
}
