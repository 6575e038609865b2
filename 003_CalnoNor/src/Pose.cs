using System;
using System.Numerics;
using CalnoNor.Utilities;

namespace CalnoNor
{
    /// <summary>
    /// Describes the position and rotation of an object. Comparable to Unity's Transform struct.
    /// </summary>
    public class Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        /// <summary>
        /// Pose is a mutable class, so each call returns a new instance that callers may change
        /// freely.
        /// </summary>
        public static Pose Identity => new Pose(Vector3.Zero, Quaternion.Identity);

        public Pose (Vector3 zero, Quaternion identity)
        {
            this.position = zero;
            rotation = identity;
        }

        public Pose()
        {
            this.position = Vector3.Zero;
            rotation = Quaternion.Identity;
        }

        public override string ToString()
        {
            return $"Position: {position}, Rotation: {rotation}";
        }

        /// <summary>
        /// Takes a local pose to another pose (specified within this poses frame of reference) and adds it
        /// to this pose, producing a new pose. Equivalent to multiplication of transform matrices.
        /// </summary>
        public Pose AddLocalPose(Pose other)
        {
            // The other position is rotated into this pose's frame before the offset is added, so
            // the order of the two poses matters.
            return new Pose( position + (Vector3.Transform(other.position, this.rotation)), (this.rotation * other.rotation));
        }

        /// <summary>
        /// Return the pose of an object in another objects coordinate system.
        /// </summary>
        public static Pose FromTo(Pose from, Pose to)
        {
            Quaternion invFrom = Quaternion.Inverse(from.rotation);
            return new Pose(
                Vector3.Transform(to.position - from.position, invFrom),
                invFrom * to.rotation
            );
        }

        /// <summary>
        /// Removes a local pose (specified within this poses frame of reference) from this pose, producing a new
        /// pose. Equivalent to multiplication of transform matrices. Assumes transformations are normalized.
        /// AddLocalPose(other).RemoveLocalPose(other) should always produce the original pose (if normalized)
        /// </summary>
        /// <remarks> First, we construct a transformation matrix that, when multiplied
        /// with the other matrix, will result in the identity matrix. It does so by constructing a rotation
        /// from the orientation B using the inverse-orientation of A.
        /// We then use this rotation to find an appropriate position.</remarks>
        public Pose RemoveLocalPose(Pose txtoRXPose)
        {
            // This undoes AddLocalPose: it strips the other rotation first, then uses the result
            // to rotate away the other offset.
            Quaternion toLocalRotation = this.rotation * Quaternion.Inverse(txtoRXPose.rotation);
            return new Pose(this.position + (Vector3.Transform(-txtoRXPose.position, toLocalRotation)), toLocalRotation);
        }

        public override bool Equals(object obj)
        {
            if (obj is Pose)
            {
                Pose otherPoint = (Pose)obj;
                // Position must match within 1e-6 and rotation within 1e-4. The rotation check
                // goes through BRAREVELMath.IsRoughlyEqual rather than exact equality.
                return BRAREVELMath.IsRoughlyEqual(otherPoint.position, this.position, 1e-06f) && BRAREVELMath.IsRoughlyEqual(otherPoint.rotation, this.rotation, 0.0001f);
            }
            return false;
        }

        /// <summary>
        /// Calculates the transformation matrix B that, when combined with transformation matrix A
        /// gives an identity matrix. Assumes both transformation matrices are normalized.
        /// </summary>
        public static Pose Inverse(Pose RX_to_TX_pose)
        {
            // Example: position (1,0,0) turned 90° about Z inverts to position (0,1,0) turned -90°
            // about Z. Adding the two with AddLocalPose gives position zero.
            Quaternion TX_to_RX_rot = Quaternion.Inverse(RX_to_TX_pose.rotation);
            return new Pose(
                Vector3.Transform(-RX_to_TX_pose.position, TX_to_RX_rot),
                TX_to_RX_rot);
        }

        public bool IsIdentity()
        {
            // Unlike Equals, this compares exactly, so tiny drift left by combining poses makes it
            // false.
            return this.position.X == 0f && this.position.Y == 0f && this.position.Z == 0f &&
                   this.rotation.X == 0f && this.rotation.Y == 0f && this.rotation.Z == 0f && this.rotation.W == 1f;
        }

        public static bool operator ==( Pose b1, Pose b2 )
        {
            // Two nulls compare equal. A non-null left side with a null right side is unequal,
            // because Equals rejects null.
            if (b1 is null)
                return b2 is null;
            return b1.Equals(b2);
        }

        public static bool operator !=( Pose b1, Pose b2 ) => !(b1 == b2);
    }
}
