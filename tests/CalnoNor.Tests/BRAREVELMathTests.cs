/*
 * Checks BRAREVELMath on rotations about a single axis. The average of angles 0, 0.2 and 0.4 must
 * come out as 0.2, and each RMS helper must give the root of the mean squared distance or angle to
 * a reference.
 */
using System;
using System.Numerics;
using CalnoNor.Utilities;
using Xunit;

namespace CalnoNor.Tests
{
    public class BRAREVELMathTests
    {
        [Fact]
        public void AverageQuaternionsWeighsEveryRotationAlike()
        {
            var rotations = new[] { 0f, 0.2f, 0.4f }.Select(a => Quaternion.CreateFromAxisAngle(Vector3.UnitZ, a));

            Quaternion average = BRAREVELMath.AverageQuaternions(rotations);

            Assert.True(BRAREVELMath.QuaternionAbsoluteAngleDiff(average, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.2f)) < 1e-4f, average.ToString());
        }

        [Fact]
        public void RMSFunctionsAreTheRootOfTheMeanSquaredDistanceAndAngle()
        {
            var positions = new[] { new Vector3(1, 0, 0), new Vector3(0, -3, 0) };
            var rotations = new[] { 0.1f, 0.3f }.Select(a => Quaternion.CreateFromAxisAngle(Vector3.UnitX, a));

            // The squared distances to the origin are 1 and 9, with mean 5, giving sqrt 5. The
            // angles 0.1 and 0.3 square to 0.01 and 0.09, with mean 0.05.
            Assert.Equal(MathF.Sqrt(5), BRAREVELMath.RMSVector3(positions, Vector3.Zero), 4);
            Assert.Equal(MathF.Sqrt(0.05f), BRAREVELMath.RMSQuaternion(rotations, Quaternion.Identity), 4);
        }
    }
}
