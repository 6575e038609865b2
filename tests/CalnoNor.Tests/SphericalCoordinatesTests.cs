/*
 * Converts a pose to spherical coordinates and back, then checks that the position matches within
 * 1e-4 and the rotation matches up to sign.
 */
using System;
using System.Numerics;
using Xunit;

namespace CalnoNor.Tests
{
    public class SphericalCoordinatesTests
    {
        [Fact]
        public void FromPoseToPoseRoundTrips()
        {
            var pose = new Pose(new Vector3(1.5f, -2f, 0.7f), Quaternion.Normalize(new Quaternion(0.3f, -0.5f, 0.2f, 0.8f)));

            var back = SphericalCoordinates.FromPose(pose).ToPose();

            Assert.True(Vector3.Distance(pose.position, back.position) < 1e-4f, back.ToString());
            // q and -q are the same rotation, so the test checks that the absolute dot product is
            // near 1.
            Assert.True(MathF.Abs(Quaternion.Dot(pose.rotation, back.rotation)) > 1 - 1e-5f, back.ToString());
        }
    }
}
