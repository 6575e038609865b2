/*
 * Static helpers for angles, vectors, quaternions and 4x4 matrices, built on System.Numerics with
 * float and double arithmetic. The angle wrappers feed the shortest-difference and axis-angle
 * methods. SafeAsin and SafeAcos clamp slightly out-of-range input before the inverse trig call,
 * and the vector-angle helpers and AxisAngleOnlyAngle rely on them. The averaging, RMS and
 * per-axis deviation methods each walk an IEnumerable; the spread methods take a precomputed
 * average, such as one from AverageVector3s or AverageQuaternions, rather than computing their
 * own. The only shared state is one static readonly coefficient, so every method works purely from
 * its arguments.
 */
using System.Linq;
using System.Runtime.CompilerServices;
#nullable enable
using System;
using System.Collections.Generic;
using System.Numerics;

namespace CalnoNor.Utilities
{
    public static class BRAREVELMath
    {
        /// <summary>
        /// This is sqrt(3/(4π)) ≈ 0.4886, the normalization factor of degree-1 real spherical
        /// harmonics. It is computed in double and then cast, and only
        /// CalculateSphericalJamonicsInternalGrade1 uses it.
        /// </summary>
        private static readonly float SPHERICAL_HARMONICS_GRADE_1_COEFF =
            (float)Math.Sqrt(3.0 / (4.0 * Math.PI));

        public const float PI = MathF.PI;
        public const float TWO_PI = 2f * MathF.PI;
        public const float HALF_PI = MathF.PI / 2f;
        public const float QUARTER_PI = MathF.PI / 4f;
        
        public const float DEG_TO_RAD = MathF.PI / 180f;
        public const float RAD_TO_DEG = 180f / MathF.PI;

        /// <summary>
        /// The f suffix makes the literal a float constant, which is then widened to double, so the
        /// stored value is that float's exact value.
        /// </summary>
        public const double GRAVITY = 9.80665016174316406250f;
        public const double SQRT2 = 1.4142135623730950488016887242097;

        /// <summary>
        /// Inputs within [-1.005, 1.005] are clamped into [-1, 1], and anything beyond that throws.
        /// For example, SafeAsin(1.003) returns asin(1) = π/2, while SafeAsin(1.006) throws.
        /// </summary>
        private const float INVERSE_TRIG_ALLOWABLE_AUTOFIX_MARGIN = 0.005f;

        /// <summary>
        /// Computes in double and casts once, so the result can differ in the last bit from degrees
        /// * DEG_TO_RAD, which is float throughout.
        /// </summary>
        public static float DegToRad(float degrees) => (float)(Math.PI / 180.0 * degrees);

        public static float RadToDeg(float radians) => (float)(180.0 / Math.PI * radians);

        /// <summary>
        /// C# % keeps the sign of the dividend, so negative input needs the 360 shift. For example,
        /// -90 % 360 = -90, and 360 + (-90) = 270. An exact negative multiple such as -360 gives -0
        /// from the %, so the result is 360 rather than 0.
        /// </summary>
        public static float WindownAngle0To360(float angle)
        {
            if (angle >= 0)
            {
                return angle % 360;
            }
            else
            {
                return 360 + angle % 360;
            }
        }

        /// <summary>
        /// Same scheme as the degree version, in radians: -π/2 becomes 2π - π/2 = 3π/2. An exact
        /// negative multiple of 2π comes back as 2π.
        /// </summary>
        public static float WindownAngle0To2PI(float angle)
        {
            if (angle >= 0)
            {
                return angle % (TWO_PI);
            }
            else
            {
                return (TWO_PI) + angle % (TWO_PI);
            }
        }

        /// <summary>
        /// First maps the angle into [0, 2π], then moves values above π down by 2π; 3π/2 becomes
        /// -π/2. The comparison is against the double Math.PI, and the float PI is slightly larger
        /// than it, so an input of PI comes back as -PI.
        /// </summary>
        public static float WindownAngleMinusPiToPi(float angle)
        {
            var val = WindownAngle0To2PI(angle);
            if (val > Math.PI)
            {
                val -= (TWO_PI);
            }

            return val;
        }

        /// <summary>
        /// Both angles are wrapped to [0,360), so their difference lies in (-360,360). Adding 540
        /// makes it positive, % 360 brings it into [0,360), and subtracting 180 gives [-180,180).
        /// For example, with angle1=10 and angle2=350: 10-350+540 = 200, 200 % 360 = 200, and
        /// 200-180 = 20, so angle1 is 20 degrees ahead of angle2.
        /// </summary>
        public static float ShortestAngleDifferenceSignedDegrees(float angle1, float angle2)
        {
            angle1 = WindownAngle0To360(angle1);
            angle2 = WindownAngle0To360(angle2);

            // Calculate the difference, adjust to get the shortest path
            return (angle1 - angle2 + 180 + 360) % 360 - 180;
        }

        /// <summary>
        /// Radian form of the same trace: 0.1 and 2π-0.1 give a difference of about +0.2. The
        /// result lies in [-π, π).
        /// </summary>
        public static float ShortestAngleDifferenceSignedRadians(float angle1, float angle2)
        {
            angle1 = WindownAngle0To2PI(angle1);
            angle2 = WindownAngle0To2PI(angle2);
            // Calculate the difference, adjust to get the shortest path
            return (angle1 - angle2 + PI + 2 * PI) % (2 * PI) - PI;
        }

        /// <summary>
        /// The 0.99 test on the X component only means "nearly parallel to X" when normal has unit
        /// length. For normal (1,0,0), the method takes the cross product with (0,1,0) and returns
        /// (0,0,1). A zero normal gives a zero cross product, which Vector3.Normalize turns into
        /// NaN components.
        /// </summary>
        public static Vector3 FindOrthogonalVector(Vector3 normal)
        {
            // Choose an arbitrary vector as the basis for cross product.
            // We use (1, 0, 0) unless the normal is too close to it, in which case we use (0, 1, 0).
            Vector3 arbitraryVector = new(1, 0, 0);

            if (Math.Abs(normal.X) > 0.99) // Check if normal is too close to (1, 0, 0)
            {
                arbitraryVector = new Vector3(0, 1, 0);
            }

            // Compute the cross product of the normal and the arbitrary vector
            // This will give us a vector that is orthogonal to the normal
            return Vector3.Normalize(Vector3.Cross(normal, arbitraryVector));
        }

        /// <summary>
        /// Widens to double, runs the clamped check, and narrows the result back to float.
        /// </summary>
        public static float SafeAsin(float input) => (float)SafeAsin((double)input);
        public static double SafeAsin(double input)
        {
            // NaN fails both comparisons, so it does not throw. Math.Max then yields NaN, and NaN
            // is what gets returned.
            if (input > 1 + INVERSE_TRIG_ALLOWABLE_AUTOFIX_MARGIN || input < -1 - INVERSE_TRIG_ALLOWABLE_AUTOFIX_MARGIN)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "ASin is only defined for values between -1 and 1");
            }

            return Math.Asin(Clamp(input, -1, 1));
        }

        public static float SafeAcos(float input) => (float)SafeAcos((double)input);
        /// <summary>
        /// Same margin rule as SafeAsin: an input of -1.004 is clamped to -1 and returns π.
        /// </summary>
        public static double SafeAcos(double input)
        {
            if (input > 1 + INVERSE_TRIG_ALLOWABLE_AUTOFIX_MARGIN || input < -1 - INVERSE_TRIG_ALLOWABLE_AUTOFIX_MARGIN)
            {
                throw new ArgumentOutOfRangeException(nameof(input), "ACos is only defined for values between -1 and 1");
            }
            return Math.Acos(Clamp(input, -1, 1));
        }

        /// <summary>
        /// Applies Max first and then Min, so if min exceeds max the result is always max. For
        /// example, Clamp(5, 10, 0) gives Max(10,5) = 10 and then Min(0,10) = 0.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            return Math.Min(max, Math.Max(min, value));
        }

        public static double Clamp(double value, double min, double max)
        {
            return Math.Min(max, Math.Max(min, value));
        }

        /// <summary>
        /// Taking the absolute dot makes q and -q compare as the same rotation. The Min with 1
        /// keeps a float dot slightly above 1 out of Acos. For unit inputs the result lies in [0,
        /// π]. For example, identity against 90° about Z gives a dot of 0.7071, acos of that is
        /// π/4, and twice that is π/2.
        /// </summary>
        public static float QuaternionAbsoluteAngleDiff(this Quaternion q1, Quaternion q2)
        {
            float dotProduct = Quaternion.Dot(q1, q2);
            // The angle between the quaternions is twice the arccosine of the magnitude of their dot product
            return 2 * (float)Math.Acos(Math.Min(Math.Abs(dotProduct), 1.0f));
        }

        /// <summary>
        /// Element-by-element (Hadamard) product. It is not the matrix product that Matrix4x4's *
        /// operator computes.
        /// </summary>
        public static Matrix4x4 PointwiseMatrixMultiply(Matrix4x4 mat1, Matrix4x4 mat2)
        {
            return new Matrix4x4(
                (mat1.M11 * mat2.M11), (mat1.M12 * mat2.M12), (mat1.M13 * mat2.M13), (mat1.M14 * mat2.M14),
                (mat1.M21 * mat2.M21), (mat1.M22 * mat2.M22), (mat1.M23 * mat2.M23), (mat1.M24 * mat2.M24),
                (mat1.M31 * mat2.M31), (mat1.M32 * mat2.M32), (mat1.M33 * mat2.M33), (mat1.M34 * mat2.M34),
                (mat1.M41 * mat2.M41), (mat1.M42 * mat2.M42), (mat1.M43 * mat2.M43), (mat1.M44 * mat2.M44)
            );
        }

        public static Matrix4x4 PointwiseMatrixSquare(Matrix4x4 mat)
        {
            return new Matrix4x4(
                mat.M11 * mat.M11, mat.M12 * mat.M12, mat.M13 * mat.M13, mat.M14 * mat.M14,
                mat.M21 * mat.M21, mat.M22 * mat.M22, mat.M23 * mat.M23, mat.M24 * mat.M24,
                mat.M31 * mat.M31, mat.M32 * mat.M32, mat.M33 * mat.M33, mat.M34 * mat.M34,
                mat.M41 * mat.M41, mat.M42 * mat.M42, mat.M43 * mat.M43, mat.M44 * mat.M44
            );
        }

        /// <summary>
        /// Each element is square-rooted in double and cast back; a negative element becomes NaN.
        /// </summary>
        public static Matrix4x4 PointwiseMatrixSqrt(Matrix4x4 mat)
        {
            return new Matrix4x4(
                (float)Math.Sqrt(mat.M11), (float)Math.Sqrt(mat.M12), (float)Math.Sqrt(mat.M13), (float)Math.Sqrt(mat.M14),
                (float)Math.Sqrt(mat.M21), (float)Math.Sqrt(mat.M22), (float)Math.Sqrt(mat.M23), (float)Math.Sqrt(mat.M24),
                (float)Math.Sqrt(mat.M31), (float)Math.Sqrt(mat.M32), (float)Math.Sqrt(mat.M33), (float)Math.Sqrt(mat.M34),
                (float)Math.Sqrt(mat.M41), (float)Math.Sqrt(mat.M42), (float)Math.Sqrt(mat.M43), (float)Math.Sqrt(mat.M44)
            );
        }

        public static Vector3 PointwiseVector3Multiply(Vector3 vector, Vector3 vector2)
        {
            return new Vector3(vector.X * vector2.X, vector.Y * vector2.Y, vector.Z * vector2.Z);
        }

        /// <summary>
        /// Component i is row i of the matrix dotted with the vector, so the vector is treated as a
        /// column. System.Numerics' Vector4.Transform instead sums along columns, so this equals
        /// Vector4.Transform(vector, Matrix4x4.Transpose(matrix)).
        /// </summary>
        public static Vector4 TransformVector(Vector4 vector, Matrix4x4 matrix)
        {
            return new Vector4(
                matrix.M11 * vector.X + matrix.M12 * vector.Y + matrix.M13 * vector.Z + matrix.M14 * vector.W,
                matrix.M21 * vector.X + matrix.M22 * vector.Y + matrix.M23 * vector.Z + matrix.M24 * vector.W,
                matrix.M31 * vector.X + matrix.M32 * vector.Y + matrix.M33 * vector.Z + matrix.M34 * vector.W,
                matrix.M41 * vector.X + matrix.M42 * vector.Y + matrix.M43 * vector.Z + matrix.M44 * vector.W
            );
        }

        /// <summary>
        /// The comparison is strictly less-than on each component, so a tolerance of 0 never
        /// reports equality.
        /// </summary>
        public static bool IsRoughlyEqual(Vector3 vector1, Vector3 vector2, float tolerance = 1e-6f)
        {
            return Math.Abs(vector1.X - vector2.X) < tolerance && 
                   Math.Abs(vector1.Y - vector2.Y) < tolerance && 
                   Math.Abs(vector1.Z - vector2.Z) < tolerance;
        }

        /// <summary>
        /// Reads the position and rotation fields and checks each with its own tolerance. Rotation
        /// defaults to the looser 1e-4.
        /// </summary>
        public static bool IsRoughlyEqual(Pose pose1, Pose pose2, float positionTolerance = 1e-6f, float rotationTolerance = 1e-4f)
        {
            return IsRoughlyEqual(pose1.position, pose2.position, positionTolerance) && 
                   IsRoughlyEqual(pose1.rotation, pose2.rotation, rotationTolerance);
        }
            
        /// <summary>
        /// q and -q encode the same rotation, so the method accepts a componentwise match against
        /// either sign. It compares raw components, not angles, so non-unit quaternions are
        /// compared as given.
        /// </summary>
        public static bool IsRoughlyEqual(Quaternion quat1, Quaternion quat2, float tolerance = 1e-4f)
        {
            // CASE 1: SAME
            if (Math.Abs(quat1.X - quat2.X) < tolerance &&
                Math.Abs(quat1.Y - quat2.Y) < tolerance &&
                Math.Abs(quat1.Z - quat2.Z) < tolerance &&
                Math.Abs(quat1.W - quat2.W) < tolerance)
            {
                return true;
            }

            // CASE 2: FLIPPED
            if (Math.Abs(quat1.X + quat2.X) < tolerance &&
                Math.Abs(quat1.Y + quat2.Y) < tolerance &&
                Math.Abs(quat1.Z + quat2.Z) < tolerance &&
                Math.Abs(quat1.W + quat2.W) < tolerance)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Unlike the Vector3 overload, this uses &gt; to reject, so a difference exactly equal to
        /// tolerance still counts as equal. Arrays of different length throw, and two empty arrays
        /// return true.
        /// </summary>
        public static bool IsRoughlyEqual(double[] array1, double[] array2, float tolerance = 1e-6f)
        {
            if (array1.Length != array2.Length)
            {
                throw new Exception("Array lengths do not match");
            }

            for (int i = 0; i < array1.Length; i++)
            {
                if (Math.Abs(array1[i] - array2[i]) > tolerance)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns X = roll about X, Y = pitch about Y and Z = yaw about Z, in radians. Pitch uses
        /// 2·atan2(sqrt(1+s), sqrt(1-s)) - π/2 with s = 2(wy - xz), which equals asin(s) but stays
        /// finite when rounding pushes s slightly past ±1, because of the Max with 0. For 90° about
        /// Z, q = (0,0,0.7071,0.7071): roll = atan2(0,1) = 0, pitch = 2·atan2(1,1) - π/2 = 0, and
        /// yaw = atan2(1,0) = π/2.
        /// </summary>
        public static Vector3 QuaternionToEuler321(Quaternion q, bool skipNormalization = false) // Eigen 3-2-1
        {
            Vector3 euler = new Vector3();
            if (!skipNormalization)
            {
                q = Quaternion.Normalize(q);
            }

            // Convert to R_OW by inv(R_WO)
            double r32, r33, r21, r11, r31;

            r32 = (2 * (q.W * q.X + q.Y * q.Z));
            r33 = (1 - 2 * (q.X * q.X + q.Y * q.Y));
            euler.X = (float)Math.Atan2(r32, r33);

            r21 = Math.Sqrt(Math.Max(1 + 2 * (q.W * q.Y - q.X * q.Z), 0));
            r11 = Math.Sqrt(Math.Max(1 - 2 * (q.W * q.Y - q.X * q.Z), 0));
            euler.Y = 2 * (float)Math.Atan2(r21, r11) - (HALF_PI);

            r31 = (2 * (q.W * q.Z + q.X * q.Y));
            // r11 is reassigned for the yaw term; its earlier value only served the pitch
            // calculation.
            r11 = (1 - 2 * (q.Y * q.Y + q.Z * q.Z));

            euler.Z = (float)Math.Atan2(r31, r11);

            return euler;
        }

        /// <summary>
        /// In System.Numerics, a*b applies b first, so roll is applied first, then pitch, then yaw.
        /// For pitch inside (-π/2, π/2) this inverts QuaternionToEuler321; for example, (0,0,π/2)
        /// maps to 90° about Z and back.
        /// </summary>
        public static Quaternion Euler321ToQuaternion(Vector3 euler)
        {
            var yaw = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, euler.Z);
            var pitch = Quaternion.CreateFromAxisAngle(Vector3.UnitY, euler.Y);
            var roll = Quaternion.CreateFromAxisAngle(Vector3.UnitX, euler.X);

            return yaw * pitch * roll; // ZYX
        }

        /// <summary>
        /// Returns X = pitch, Y = yaw and Z = roll, in radians. test approximates half the sine of
        /// the X rotation. The pole branches fire when it exceeds 0.4995 times the squared norm,
        /// which for a unit quaternion means sin &gt; 0.999, or about 87.4°. At the poles roll is
        /// fixed at 0 and the whole remaining turn goes into Y.
        /// </summary>
        public static Vector3 QuaternionToEulerUnity_ZXY(Quaternion rotation)
        {
            float wSquared = rotation.W * rotation.W;
            float xSquared = rotation.X * rotation.X;
            float ySquared = rotation.Y * rotation.Y;
            float zSquared = rotation.Z * rotation.Z;
            float unitLength = xSquared + ySquared + zSquared + wSquared;
            float test = rotation.X * rotation.W - rotation.Y * rotation.Z;

            Vector3 result;

            if (test > 0.4995f * unitLength)
            {
                result.Y = 2f * (float)Math.Atan2(rotation.Y, rotation.X);
                result.X = HALF_PI;
                result.Z = 0;
                return result;
            }
            if (test < -0.4995f * unitLength)
            {
                result.Y = -2f * (float)Math.Atan2(rotation.Y, rotation.X);
                result.X = -HALF_PI;
                result.Z = 0;
                return result;
            }

            // The constructor takes (x, y, z, w), so q.X = W, q.Y = Z, q.Z = X and q.W = Y. This
            // reorders the axes so the standard formulas below yield the Y-X-Z angles.
            Quaternion q = new Quaternion(rotation.W, rotation.Z, rotation.X, rotation.Y);
            result.Y = (float)Math.Atan2(2f * q.X * q.W + 2f * q.Y * q.Z, 1 - 2f * (q.Z * q.Z + q.W * q.W));     // Yaw
            result.X = (float)Math.Asin(2f * (q.X * q.Z - q.W * q.Y));                               // Pitch
            result.Z = (float)Math.Atan2(2f * q.X * q.Y + 2f * q.Z * q.W, 1 - 2f * (q.Y * q.Y + q.Z * q.Z));      // Roll

            return result;
        }

        /// <summary>
        /// Takes the reciprocal of each element using float division, so zero elements become
        /// infinities rather than throwing. The identity matrix, for example, produces twelve
        /// infinite off-diagonal elements.
        /// </summary>
        public static Matrix4x4 PointwiseInvert(Matrix4x4 input)
        {
            return new Matrix4x4(
                1f / input.M11, 1f / input.M12, 1f / input.M13, 1f / input.M14,
                1f / input.M21, 1f / input.M22, 1f / input.M23, 1f / input.M24,
                1f / input.M31, 1f / input.M32, 1f / input.M33, 1f / input.M34,
                1f / input.M41, 1f / input.M42, 1f / input.M43, 1f / input.M44
            );
        }

        /// <summary>
        /// Matrix4x4.Invert returns false for a singular matrix, and in that case this throws a
        /// plain Exception instead of returning its output.
        /// </summary>
        public static Matrix4x4 MatrixInvertOrException(Matrix4x4 input)
        {
            if (Matrix4x4.Invert(input, out Matrix4x4 result))
            {
                return result;
            }
            throw new Exception("Matrix is not invertible");
        }

        /// <summary>
        /// Only normalizes when W exceeds 1, so any other non-unit input is used as given. The
        /// angle 2·acos(W) lies in [0, 2π] and is wrapped, so W &lt; 0 yields a negative angle
        /// about the same axis, which is the same rotation. s = sin(angle/2). Near zero rotation
        /// the axis is undefined, so X is returned. For 90° about Z, W = 0.7071 gives angle = π/2,
        /// s = 0.7071 and axis = (0,0,1).
        /// </summary>
        public static void AxisAngle(Quaternion q, out Vector3 axis, out float angle)
        {
            if (q.W > 1)
            {
                q = Quaternion.Normalize(q);
            }

            axis = new Vector3();
            angle = WindownAngleMinusPiToPi(2 * (float)Math.Acos(q.W));
            float s = (float)Math.Sqrt(1 - q.W * q.W);
            if (s < 1e-6f)
            {
                axis.X = 1;
                axis.Y = 0;
                axis.Z = 0;
            }
            else
            {
                axis.X = q.X / s;
                axis.Y = q.Y / s;
                axis.Z = q.Z / s;
            }
        }

        public static bool IsRoughlyEqual(float amount1, float amount2, float tolerance = 1e-5f)
        {
            return Math.Abs(amount1 - amount2) < tolerance;
        }

        /// <summary>
        /// Enumerates once. An empty sequence divides a zero vector by 0, which gives NaN
        /// components.
        /// </summary>
        public static Vector3 AverageVector3s(IEnumerable<Vector3> sNRPositionBuffer)
        {
            Vector3 total = new Vector3();
            int count = 0;

            foreach (var position in sNRPositionBuffer)
            {
                total += position;
                count++;
            }

            return total / count;
        }

        /// <summary>
        /// First() throws InvalidOperationException on an empty sequence. The sequence is read once
        /// by First and again by the loop.
        /// </summary>
        public static Quaternion AverageQuaternions(IEnumerable<Quaternion> sNRRotationBuffer)
        {
            Quaternion cumulative = new(0, 0, 0, 0);
            Quaternion first = sNRRotationBuffer.First();
            Quaternion average = first;
            int i = 0;
            foreach (var rotation in sNRRotationBuffer)
            {
                // The running sum stays in cumulative; only the returned average is normalized.
                average = AverageQuaternionINTERNAL(ref cumulative, rotation, first, ++i);
            }

            return average;
        }

        /// <summary>
        /// addAmount is the number of rotations folded in so far. Each new rotation is sign-flipped
        /// into the same hemisphere as the first one, then added to the caller's cumulative sum
        /// through ref. For example, with first = (0,0,0,1) and new = (0,0,0,-1), the dot is -1, so
        /// it is flipped to (0,0,0,1); cumulative becomes (0,0,0,2) and normalizes to identity.
        /// </summary>
        private static Quaternion AverageQuaternionINTERNAL(ref Quaternion cumulative, Quaternion newRotation, Quaternion firstRotation, int addAmount)
        {
            float w = 0f;
            float x = 0f;
            float y = 0f;
            float z = 0f;

            if (!AreQuaternionsClose(newRotation, firstRotation))
            {
                newRotation = new Quaternion(-newRotation.X, -newRotation.Y, -newRotation.Z, -newRotation.W);
            }

            float addDet = 1f / (float)addAmount;
            cumulative.W += newRotation.W;
            w = cumulative.W * addDet;
            cumulative.X += newRotation.X;
            x = cumulative.X * addDet;
            cumulative.Y += newRotation.Y;
            y = cumulative.Y * addDet;
            cumulative.Z += newRotation.Z;
            z = cumulative.Z * addDet;

            // note: if speed is an issue, you can skip the normalization step
            return Quaternion.Normalize(new Quaternion(x, y, z, w));
        }

        /// <summary>
        /// A non-negative dot means both lie in the same hemisphere of the 4D sphere. An exactly
        /// orthogonal pair (dot 0) counts as close.
        /// </summary>
        public static bool AreQuaternionsClose(Quaternion q1, Quaternion q2)
        {
            return Quaternion.Dot(q1, q2) >= 0;
        }

        /// <summary>
        /// Measures spread around the supplied average, not one recomputed here. Points (1,0,0) and
        /// (-1,0,0) around the origin give squared distances 1 and 1, a mean of 1, and a result of
        /// 1.
        /// </summary>
        public static float RMSVector3(IEnumerable<Vector3> sNRPositionBuffer, Vector3 positionAverage)
        {
            float total = 0;
            int count = 0;

            foreach (var position in sNRPositionBuffer)
            {
                total += Vector3.DistanceSquared(position, positionAverage);
                count++;
            }

            // The mean of the squared distances is square-rooted. This sum is divided by count, so
            // empty input yields NaN.
            total /= count;

            return (float)Math.Sqrt(total);
        }

        /// <summary>
        /// Same root-mean-square calculation using QuaternionAbsoluteAngleDiff, so the result is in
        /// radians and sign-insensitive; empty input yields NaN.
        /// </summary>
        public static float RMSQuaternion(IEnumerable<Quaternion> sNRRotationBuffer, Quaternion rotationAverage)
        {
            float total = 0;
            int count = 0;

            foreach (var rotation in sNRRotationBuffer)
            {
                float angle = QuaternionAbsoluteAngleDiff(rotation, rotationAverage);
                total += angle * angle;
                count++;
            }

            total /= count;

            return (float)Math.Sqrt(total);
        }

        /// <summary>
        /// Population standard deviation per axis, dividing by count rather than count-1. For X
        /// values 0 and 2 around an average of 1: (1+1)/2 = 1, so stdX = 1. Empty input yields NaN
        /// components.
        /// </summary>
        public static Vector3 STDVector3(IEnumerable<Vector3> sNRPositionBuffer, Vector3 positionAverage)
        {
            float totalX = 0f;
            float totalY = 0f;
            float totalZ = 0f;
            int count = 0;

            foreach (var position in sNRPositionBuffer)
            {
                totalX += (position.X - positionAverage.X) * (position.X - positionAverage.X); // Sum the squares of the differences
                totalY += (position.Y - positionAverage.Y) * (position.Y - positionAverage.Y);
                totalZ += (position.Z - positionAverage.Z) * (position.Z - positionAverage.Z);
                count++;
            }

            float stdX = (float)Math.Sqrt(totalX / (count));
            float stdY = (float)Math.Sqrt(totalY / (count));
            float stdZ = (float)Math.Sqrt(totalZ / (count));

            return new Vector3(stdX, stdY, stdZ);
        }

        /// <summary>
        /// Removes the component along planeNormal, which must have unit length for the result to
        /// lie in the plane. For example, (1,2,3) with normal (0,0,1) becomes (1,2,0).
        /// </summary>
        public static Vector3 ProjectVectorIntoPlane(Vector3 toProject, Vector3 planeNormal)
        {
            return toProject - Vector3.Dot(toProject, planeNormal) * planeNormal;
        }

        /// <summary>
        /// atan2 of the normal-projected cross product and the dot gives a signed angle in [-π, π].
        /// It is positive when vector1 turns counterclockwise to vector2 about the normal. The
        /// inputs need not be unit length, since both arguments scale by |v1||v2|. For example, X
        /// to Y about +Z gives π/2, and about -Z gives -π/2.
        /// </summary>
        public static float SignedAngleBetweenVectorsInPlane(Vector3 vector1, Vector3 vector2, Vector3 planeNormal, bool skipPlaneNormalNormalization = false)
        {
            if (!skipPlaneNormalNormalization)
            {
                planeNormal = Vector3.Normalize(planeNormal);
            }

            return (float)Math.Atan2(Vector3.Dot(planeNormal, Vector3.Cross(vector1, vector2)), Vector3.Dot(vector1, vector2));
        }

        /// <summary>
        /// Both vectors are normalized first; rounding can still push the dot slightly past ±1, and
        /// SafeAcos's margin absorbs that. The result lies in [0, π]. A zero vector normalizes to
        /// NaN, which passes through.
        /// </summary>
        public static float DotProductVectorAngle(Vector3 vector1, Vector3 vector2)
        {
            return (float)SafeAcos(Vector3.Dot(Vector3.Normalize(vector1), Vector3.Normalize(vector2)));
        }

        /// <summary>
        /// Same angle as DotProductVectorAngle, and it also hands back the cosine it used.
        /// </summary>
        public static float DotProductVectorAngleAndDot(Vector3 vector1, Vector3 vector2, out float dot)
        {
            dot = Vector3.Dot(Vector3.Normalize(vector1), Vector3.Normalize(vector2));
            return (float)SafeAcos(dot);
        }

        /// <summary>
        /// Math.Pow runs in double; a zero component raised to a negative power becomes infinity.
        /// </summary>
        public static Vector3 PowVectorElementWise(Vector3 input, int power)
        {
            return new Vector3((float)Math.Pow(input.X, power), (float)Math.Pow(input.Y, power), (float)Math.Pow(input.Z, power));
        }

        public static Vector3 AbsVectorElementWise(Vector3 input)
        {
            return new Vector3((float)Math.Abs(input.X), (float)Math.Abs(input.Y), (float)Math.Abs(input.Z));
        }

        public static Vector4 PowVectorElementWise(Vector4 input, int power)
        {
            return new Vector4((float)Math.Pow(input.X, power), (float)Math.Pow(input.Y, power), (float)Math.Pow(input.Z, power), (float)Math.Pow(input.W, power));
        }

        /// <summary>
        /// Angle-only form of AxisAngle, but it goes through SafeAcos, so W slightly below -1 is
        /// clamped instead of producing NaN. The value is computed as a float and widened to
        /// double.
        /// </summary>
        public static double AxisAngleOnlyAngle(Quaternion q)
        {
            if (q.W > 1)
            {
                q = Quaternion.Normalize(q);
            }
            var angle = (float)(WindownAngleMinusPiToPi(2 * (float)SafeAcos(q.W)));
            return angle;
        }

        public static Matrix4x4 AbsMatrixElementWise(Matrix4x4 temperatureAdjustedF5)
        {
            return new Matrix4x4((float)Math.Abs(temperatureAdjustedF5.M11), (float)Math.Abs(temperatureAdjustedF5.M12), (float)Math.Abs(temperatureAdjustedF5.M13), (float)Math.Abs(temperatureAdjustedF5.M14),
                (float)Math.Abs(temperatureAdjustedF5.M21), (float)Math.Abs(temperatureAdjustedF5.M22), (float)Math.Abs(temperatureAdjustedF5.M23), (float)Math.Abs(temperatureAdjustedF5.M24),
                (float)Math.Abs(temperatureAdjustedF5.M31), (float)Math.Abs(temperatureAdjustedF5.M32), (float)Math.Abs(temperatureAdjustedF5.M33), (float)Math.Abs(temperatureAdjustedF5.M34),
                (float)Math.Abs(temperatureAdjustedF5.M41), (float)Math.Abs(temperatureAdjustedF5.M42), (float)Math.Abs(temperatureAdjustedF5.M43), (float)Math.Abs(temperatureAdjustedF5.M44));
        }

        /// <summary>
        /// Writes the three degree-1 terms into result[0..2] in the order sin(beta)·sin(alpha),
        /// cos(beta), sin(beta)·cos(alpha). If beta is the polar angle, these are proportional to
        /// the y, z and x parts of the unit direction. result must hold at least three elements.
        /// </summary>
        private static void CalculateSphericalJamonicsInternalGrade1(SphericalCoordinates sphericalCoordinates, float[] result)
        {
            var intermediate = (float)Math.Sin(sphericalCoordinates.beta);
            result[0] = SPHERICAL_HARMONICS_GRADE_1_COEFF * intermediate * (float)Math.Sin(sphericalCoordinates.alpha);
            result[1] = SPHERICAL_HARMONICS_GRADE_1_COEFF * (float)Math.Cos(sphericalCoordinates.beta);
            result[2] = SPHERICAL_HARMONICS_GRADE_1_COEFF * intermediate * (float)Math.Cos(sphericalCoordinates.alpha);
        }

        /// <summary>
        /// Returns baseline plus each ingredient weighted by its harmonic term. For example, beta =
        /// 0 makes the terms (0, 0.4886, 0), so the result is baseline +
        /// 0.4886·jamonicIngredients[1].
        /// </summary>
        public static Vector3 CalculateSphericalJamonics(SphericalCoordinates sphericalCoordinates, Vector3 baseline,
            Vector3[] jamonicIngredients)
        {
            if (jamonicIngredients.Length != 3)
                throw new ArgumentException("Input array must contain exactly 3 Vector3 elements.");
            float[] stackalloc_results = new float[3];

            CalculateSphericalJamonicsInternalGrade1(sphericalCoordinates, stackalloc_results);

            return baseline + jamonicIngredients[0] * stackalloc_results[0] +
                    jamonicIngredients[1] * stackalloc_results[1] +
                    jamonicIngredients[2] * stackalloc_results[2];
        }

        /// <summary>
        /// Takes UnitZ as the helper vector unless the first axis is within |dot| 0.999 of it, in
        /// which case UnitX is used. The third axis needs no normalization because it is the cross
        /// product of two perpendicular unit vectors, and (first, second, third) forms a
        /// right-handed frame. For first = X: second = X×Z = -Y and third = X×(-Y) = -Z.
        /// </summary>
        public static void CreateOrthogonalFrameFromSingleAxisVector(Vector3 firstAxis, out Vector3 secondAxis, out Vector3 thirdAxis)
        {
            // Normalize the first axis vector
            Vector3 normalizedFirstAxis = Vector3.Normalize(firstAxis);

            // Find a temporary vector that is not collinear with the first axis
            Vector3 tempVector = Math.Abs(Vector3.Dot(normalizedFirstAxis, Vector3.UnitZ)) < 0.999f ? Vector3.UnitZ : Vector3.UnitX;

            // Generate the second axis by taking the cross product of the first axis and the temporary vector
            secondAxis = Vector3.Normalize(Vector3.Cross(normalizedFirstAxis, tempVector));

            // Generate the third axis by taking the cross product of the first axis and the second axis
            thirdAxis = Vector3.Cross(normalizedFirstAxis, secondAxis);
        }

        /// <summary>
        /// Applies the same Max-then-Min clamp as Clamp to each component separately.
        /// </summary>
        public static Vector3 ClampVector(Vector3 input, float min, float max)
        {
            return new Vector3(Math.Min(max, Math.Max(min, input.X)), Math.Min(max, Math.Max(min, input.Y)), Math.Min(max, Math.Max(min, input.Z)));
        }

        /// <summary>
        /// Vector3.Transform rotates the vector by the quaternion, taking local axes into world
        /// coordinates.
        /// </summary>
        public static Vector3 LocalAxisInWorldCoordinates(Vector3 localVector, Quaternion rotationInWorld)
        {
            return Vector3.Transform(localVector, rotationInWorld);
        }

        public static Vector3 LocalAxisInWorldCoordinates(Vector3 localVector, Pose worldPose)
        {
            return LocalAxisInWorldCoordinates(localVector, worldPose.rotation);
        }

        public static Vector3 GetWorldAxisInLocalFrame(Vector3 worldVector, Pose worldPose)
        {
            return GetWorldAxisInLocalFrame(worldVector, worldPose.rotation);
        }
        /// <summary>
        /// Rotating by the inverse undoes the local-to-world rotation. With 90° about Z, world X
        /// maps to local -Y.
        /// </summary>
        public static Vector3 GetWorldAxisInLocalFrame(Vector3 worldVector, Quaternion rotationInWorld)
        {
            var worldToLocalRotation = Quaternion.Inverse(rotationInWorld);
            return Vector3.Transform(worldVector, worldToLocalRotation);
        }


        /// <summary>
        /// magnitude is the rotation angle in radians, |ω|·t. Below 1e-6 the method returns
        /// identity instead of normalizing a near-zero vector; a negative time also makes magnitude
        /// negative and takes this branch. For example, ω = (0,0,π) and t = 0.5 give π/2 about Z.
        /// </summary>
        public static Quaternion QuaternionFromAngularVelocityAndTime(Vector3 angularVelocity, float time)
        {
            float magnitude = angularVelocity.Length() * time;
            if (magnitude < 1e-6f)
            {
                return Quaternion.Identity;
            }
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(angularVelocity), magnitude);
        }

        /// <summary>
        /// Normalizing (v1×v2, 1+dot) yields the rotation by θ. The cross product has length sinθ =
        /// 2·sin(θ/2)·cos(θ/2), and 1+cosθ = 2cos²(θ/2), so the normalized result is
        /// (sin(θ/2)·axis, cos(θ/2)). For X to Y: (0,0,1,1) normalizes to (0,0,0.7071,0.7071),
        /// which is 90° about Z.
        /// </summary>
        public static Quaternion GetRotationBetweenVectors(Vector3 vector1, Vector3 vector2)
        {
            // Normalize the input vectors
            Vector3 normalizedVector1 = Vector3.Normalize(vector1);
            Vector3 normalizedVector2 = Vector3.Normalize(vector2);

            // Compute the dot product of the normalized vectors
            float dot = Vector3.Dot(normalizedVector1, normalizedVector2);

            // If the dot product is close to 1, the vectors are already aligned
            if (dot >= 0.999999f)
            {
                return Quaternion.Identity;
            }
            else if (dot <= -0.999999f)
            {
                // The vectors are opposite, so we need to find any vector orthogonal to them
                Vector3 orthogonalVector = FindOrthogonalVector(normalizedVector1);
                // With opposite vectors the cross product vanishes, so any perpendicular axis
                // gives a valid half turn.
                return Quaternion.CreateFromAxisAngle(orthogonalVector, PI); // 180 degrees
            }

            // Compute the axis of rotation
            Vector3 axis = Vector3.Cross(normalizedVector1, normalizedVector2);

            return Quaternion.Normalize(new Quaternion(axis.X, axis.Y, axis.Z, (1f + dot)));
        }

        /// <summary>
        /// Exact-equality shortcuts return the inputs unchanged, without normalizing them. Every
        /// other ratio, including values outside [0,1], goes to Quaternion.Slerp.
        /// </summary>
        public static Quaternion QuaternionSlerpEfficient(Quaternion origin, Quaternion destination, float ratio)
        {
            if (ratio == 0)
            {
                return origin;
            }
            else if (ratio == 1)
            {
                return destination;
            }
            else
            {
                return Quaternion.Slerp(origin, destination, ratio);
            }
        }
    }
}
