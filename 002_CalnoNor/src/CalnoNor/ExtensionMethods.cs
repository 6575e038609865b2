using System.Numerics;

namespace CalnoNor
{
    /// <summary>
    /// Validity checks for vectors and quaternions, called as v.IsNaN(). Vector3's own static
    /// IsNaN(Vector3) needs an argument, so a call without one binds here.
    /// </summary>
    public static class ExtensionMethods
    {
        public static bool IsNaN(this Vector3 v)
        {
            return float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z);
        }

        public static bool IsNaN(this Quaternion q)
        {
            return float.IsNaN(q.X) || float.IsNaN(q.Y) || float.IsNaN(q.Z) || float.IsNaN(q.W);
        }

        public static bool IsInfinity(this Vector3 v)
        {
            return float.IsInfinity(v.X) || float.IsInfinity(v.Y) || float.IsInfinity(v.Z);
        }

        public static bool IsInfinity(this Quaternion q)
        {
            return float.IsInfinity(q.X) || float.IsInfinity(q.Y) || float.IsInfinity(q.Z) || float.IsInfinity(q.W);
        }

        /// <summary>
        /// True when any component's magnitude is above limit.
        /// </summary>
        public static bool IsAbsoluteLargerThan(this Vector3 v, float limit)
        {
            return MathF.Abs(v.X) > limit || MathF.Abs(v.Y) > limit || MathF.Abs(v.Z) > limit;
        }
    }
}
