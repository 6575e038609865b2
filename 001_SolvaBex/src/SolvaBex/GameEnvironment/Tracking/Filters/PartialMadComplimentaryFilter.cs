/*
 * Keeps an orientation estimate that gyro delta rotations advance and that two reference inputs
 * pull toward corrections. AddReferenceMadwickOrientation nudges the estimate's tilt using the
 * cross product between the reference's up axis and a supplied gravity vector, scaled by a fixed
 * gain and dt. It also stores that gravity vector. InputGlobalYawReference rotates the estimate
 * about the stored gravity vector by a small fraction of its yaw difference to a target. The
 * gravity vector is UnitZ until the first reference call.
 */
using System.Numerics;
using CalnoNor.Utilities;

namespace SolvaBex.GameEnvironment.Tracking.Filters
{
    public class PartialMadComplimentaryFilter
    {
        public Quaternion currentOrientation = Quaternion.Identity;
        Vector3 lastGravityReferenceVector = Vector3.UnitZ;

        public void AddGyroData(Quaternion dq)
        {
            // Right-multiplying applies dq in the body frame. Normalizing each step keeps rounding
            // from accumulating into a non-unit quaternion.
            this.currentOrientation = Quaternion.Normalize(this.currentOrientation * dq);
        }

        public void AddReferenceMadwickOrientation(Quaternion madwickOrientation, Vector3 gravityReferenceVector, float dt)
        {
            float wGain = 30f;

            // Rotate the world up axis into the reference frame
            Vector3 gradient = Vector3.Transform(Vector3.UnitZ, Quaternion.Inverse(madwickOrientation));
            // gradient is world up expressed in the reference orientation's frame. vectorToMatch
            // is the gravity reference expressed in the current estimate's frame, halved.
            Vector3 vectorToMatch = Vector3.Transform(gravityReferenceVector, Quaternion.Inverse(this.currentOrientation)) / 2.0f;
            Vector3 v = new Vector3((this.currentOrientation.X * this.currentOrientation.Z) - (this.currentOrientation.W * this.currentOrientation.Y), (this.currentOrientation.Y * this.currentOrientation.Z) + (this.currentOrientation.W * this.currentOrientation.X), (this.currentOrientation.W * this.currentOrientation.W) - 0.5f + (this.currentOrientation.Z * this.currentOrientation.Z));
            v = vectorToMatch;
            // The cross product gives the correction axis and a sin-weighted size. When the
            // vectors are more than 90° apart it is normalized, so the correction does not fade as
            // they approach opposite directions.
            Vector3 crossProduct = Vector3.Cross(gradient, v);
            if (Vector3.Dot(gradient, v) < 0)
                crossProduct = Vector3.Normalize(crossProduct);

            float angle = crossProduct.Length();
            Vector3 vec = crossProduct * wGain;
            // Adding q ⊗ (0, ω·dt) to q is a first-order rotation step, renormalized on the next
            // line. Example: with dt = 0.01 the cross product is scaled by 30 × 0.01 = 0.3.
            Quaternion newQuat = FusionQuaternionMultiplyVector(this.currentOrientation, vec * dt);
            Quaternion retVal = Quaternion.Normalize(this.currentOrientation + newQuat);
            this.currentOrientation = retVal;
            this.lastGravityReferenceVector = gravityReferenceVector;
        }
        /// <summary>
        /// The Hamilton product of the quaternion with the pure quaternion (0, vector), written out
        /// with W last to match System.Numerics component order.
        /// </summary>
        public static Quaternion FusionQuaternionMultiplyVector(Quaternion quaternion, Vector3 vector)
        {
            return new Quaternion(
                quaternion.W * vector.X + quaternion.Y * vector.Z - quaternion.Z * vector.Y,
                quaternion.W * vector.Y - quaternion.X * vector.Z + quaternion.Z * vector.X,
                quaternion.W * vector.Z + quaternion.X * vector.Y - quaternion.Y * vector.X,
                -quaternion.X * vector.X - quaternion.Y * vector.Y - quaternion.Z * vector.Z
                );
        }
        public void InputGlobalYawReference(Quaternion targetRotationWithYawInfo)
        {
            // Each call turns 2% of the estimated yaw difference. Example: a 10° difference moves
            // 0.2°, so repeated calls converge gradually.
            this.currentOrientation = DoYawInputInteration(this.currentOrientation, lastGravityReferenceVector, targetRotationWithYawInfo, 0.02f);
        }
        public static Quaternion DoYawInputInteration(Quaternion input, Vector3 lastGravityReferenceVector, Quaternion targetRotationWithYawInfo, float alpha)
        {
            Vector3 gravityReferenceVector = lastGravityReferenceVector;

            Vector3 myX = Vector3.Transform(Vector3.UnitX, input);
            Vector3 myY = Vector3.Transform(Vector3.UnitY, input);
            Vector3 myZ = Vector3.Transform(Vector3.UnitZ, input);
            Vector3 targetX = Vector3.Transform(Vector3.UnitX, targetRotationWithYawInfo);
            Vector3 targetY = Vector3.Transform(Vector3.UnitY, targetRotationWithYawInfo);
            Vector3 targetZ = Vector3.Transform(Vector3.UnitZ, targetRotationWithYawInfo);

            Vector3 myX_proj = BRAREVELMath.ProjectVectorIntoPlane(myX, gravityReferenceVector);
            Vector3 myY_proj = BRAREVELMath.ProjectVectorIntoPlane(myY, gravityReferenceVector);
            Vector3 myZ_proj = BRAREVELMath.ProjectVectorIntoPlane(myZ, gravityReferenceVector);
            Vector3 targetX_proj = BRAREVELMath.ProjectVectorIntoPlane(targetX, gravityReferenceVector);
            Vector3 targetY_proj = BRAREVELMath.ProjectVectorIntoPlane(targetY, gravityReferenceVector);
            Vector3 targetZ_proj = BRAREVELMath.ProjectVectorIntoPlane(targetZ, gravityReferenceVector);

            // An axis close to gravity in either orientation has an unstable projected angle, so
            // its weight drops. An axis parallel to a unit gravity vector gets weight 0.
            float weightX = 1.0f - MathF.Max(MathF.Abs(Vector3.Dot(myX, gravityReferenceVector)), MathF.Abs(Vector3.Dot(targetX, gravityReferenceVector)));
            float weightY = 1.0f - MathF.Max(MathF.Abs(Vector3.Dot(myY, gravityReferenceVector)), MathF.Abs(Vector3.Dot(targetY, gravityReferenceVector)));
            float weightZ = 1.0f - MathF.Max(MathF.Abs(Vector3.Dot(myZ, gravityReferenceVector)), MathF.Abs(Vector3.Dot(targetZ, gravityReferenceVector)));

            float angle_X = BRAREVELMath.SignedAngleBetweenVectorsInPlane(myX_proj, targetX_proj, gravityReferenceVector, false);
            float angle_Y = BRAREVELMath.SignedAngleBetweenVectorsInPlane(myY_proj, targetY_proj, gravityReferenceVector, false);
            float angle_Z = BRAREVELMath.SignedAngleBetweenVectorsInPlane(myZ_proj, targetZ_proj, gravityReferenceVector, false);

            // Weighted mean of the three in-plane angles. Example: with X and Y horizontal and Z
            // vertical, the result is the average of angle_X and angle_Y.
            float inputYawAngle = (weightX * angle_X + weightY * angle_Y + weightZ * angle_Z) / (weightX + weightY + weightZ);
            inputYawAngle *= alpha;
            // Left-multiplying applies the yaw rotation about the world gravity axis after the
            // current orientation, leaving tilt unchanged.
            Quaternion rot = Quaternion.CreateFromAxisAngle(gravityReferenceVector, inputYawAngle);
            return rot * input;
        }
    }
}
