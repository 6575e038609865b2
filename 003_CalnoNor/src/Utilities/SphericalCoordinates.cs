using System;
using System.Numerics;
using CalnoNor.Utilities;

namespace CalnoNor
{
    /// <summary>
    /// A pose written as the direction and distance of a point (radius, azimuth alpha, elevation
    /// beta) plus its rotation as 3-2-1 Euler angles (psi about Z, theta about Y, phi about X),
    /// in the convention of the magnetic field model: position = radius * (cos a cos b, sin a cos b, -sin b).
    /// </summary>
    public class SphericalCoordinates
    {
        public float radius;
        public float alpha;
        public float beta;
        public float psi;
        public float theta;
        public float phi;

        public SphericalCoordinates()
        {
        }

        public void CopyFrom(SphericalCoordinates other)
        {
            radius = other.radius;
            alpha = other.alpha;
            beta = other.beta;
            psi = other.psi;
            theta = other.theta;
            phi = other.phi;
        }

        public Pose ToPose()
        {
            Vector3 position = radius * new Vector3(MathF.Cos(alpha) * MathF.Cos(beta), MathF.Sin(alpha) * MathF.Cos(beta), -MathF.Sin(beta));
            return new Pose(position, BRAREVELMath.Euler321ToQuaternion(new Vector3(phi, theta, psi)));
        }

        public static SphericalCoordinates FromPose(Pose pose)
        {
            Vector3 p = pose.position;
            Vector3 euler = BRAREVELMath.QuaternionToEuler321(pose.rotation);
            return new SphericalCoordinates()
            {
                radius = p.Length(),
                alpha = MathF.Atan2(p.Y, p.X),
                beta = MathF.Atan2(-p.Z, MathF.Sqrt(p.X * p.X + p.Y * p.Y)),
                phi = euler.X,
                theta = euler.Y,
                psi = euler.Z,
            };
        }

        public override string ToString()
        {
            return $"radius: {radius}, alpha: {alpha}, beta: {beta}, psi: {psi}, theta: {theta}, phi: {phi}";
        }
    }
}
