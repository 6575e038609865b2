/*
 * Forward model and helpers for the magnetic tracker. MagneticTransferFunctionIdeal predicts the
 * nine field values a receiver would report for a given transmitter-to-receiver pose, currents,
 * temperature and calibration. It uses the same row-major order as
 * Magnetic1979.MagneticFieldsReceived and applies the inverse of each correction that method
 * removes. Smatrix is the ideal coupling shape both sides share, and GetMagneticFieldStrength
 * gives the overall magnitude of a field set.
 */
using System;
using System.Numerics;

using CalnoNor.Utilities;

using CalnoNor;

namespace SolvaBex.GameEnvironment.Tracking
{
    public static class MagneticMisc
    {
        /// <summary>
        /// Axial coupling 1 and transverse couplings -0.5: the on-axis term is twice the size of
        /// each transverse term and opposite in sign.
        /// </summary>
        public static readonly Matrix4x4 Smatrix = new Matrix4x4(
            1, 0, 0, 0,
            0, -0.5f, 0, 0,
            0, 0, -0.5f, 0,
            0, 0, 0, 1
        );

        /// <summary>
        /// Euclidean norm of the first nine values; an array shorter than nine throws
        /// IndexOutOfRangeException. Example: nine values of 1 give 3.
        /// </summary>
        public static float GetMagneticFieldStrength(float[] fields)
        {
            return (float)Math.Sqrt((fields[0] * fields[0]) + (fields[1] * fields[1]) + (fields[2] * fields[2]) +
                                    (fields[3] * fields[3]) + (fields[4] * fields[4]) + (fields[5] * fields[5]) +
                                    (fields[6] * fields[6]) + (fields[7] * fields[7]) + (fields[8] * fields[8]));
        }

        public static double[] MagneticTransferFunctionIdeal(
            Pose TX_to_RX_pose, Vector3 TXCurrents, float temperature,
            TXMagneticCalibrationData TXcalibration, RXMagneticCalibrationData RXcalibration,
            out Vector3 TXDipolePowersAtRXLocationNoRotation, out double radiusPowerMultiplier
            )
        {
            SphericalCoordinates rxSpherical = SphericalCoordinates.FromPose(TX_to_RX_pose.AddLocalPose(new Pose()));

            Matrix4x4 CalphaFabric =
                    Matrix4x4.CreateRotationZ(rxSpherical.alpha);
            Matrix4x4 CalphaFabricT = Matrix4x4.Transpose(CalphaFabric);

            Matrix4x4 CbetaFabric =
                    Matrix4x4.CreateRotationY(rxSpherical.beta);
            Matrix4x4 CbetaFabricT = Matrix4x4.Transpose(CbetaFabric);

            Matrix4x4 psiFabric =
                Matrix4x4.CreateRotationZ(rxSpherical.psi);

            Matrix4x4 thetaFabric =
                    Matrix4x4.CreateRotationY(rxSpherical.theta);

            Matrix4x4 phiFabric =
                Matrix4x4.CreateRotationX(rxSpherical.phi);

            Matrix4x4 TXCurrentsMatrix =
                new Matrix4x4(
                TXCurrents.X, 0, 0, 0,
                0, TXCurrents.Y, 0, 0,
                0, 0, TXCurrents.Z, 0,
                0, 0, 0, 1
                );

            // Applies the inverse TX sensitivity and crosstalk matrix to the diagonal drive.
            // Magnetic1979 multiplies by TXSensCrossMatrix after dividing out the currents,
            // cancelling both.
            Matrix4x4 T = BRAREVELMath.MatrixInvertOrException(TXcalibration.TXSensCrossMatrix) * TXCurrentsMatrix;

            // Inverse cube of the distance, so 0.125 at distance 2. It is computed in float before
            // widening to double, and is infinite at zero distance.
            radiusPowerMultiplier = (float)(1 / Math.Pow(TX_to_RX_pose.position.Length(), 3));

            float tempDiff = temperature - RXcalibration.tempSetPoint;
            // The same multiplier as in Magnetic1979 but used as a divisor, so the solver's
            // multiplication cancels it.
            float temperatureCorrectionExtraMultiplier = 1 + (tempDiff * RXcalibration.tempCoeff);

            // Rotates Smatrix into the alpha and beta direction, then applies the drive, the
            // distance falloff and the temperature factor.
            Matrix4x4 H_receiver_local =
                CalphaFabricT
                * CbetaFabricT
                * MagneticMisc.Smatrix
                * CbetaFabric
                * CalphaFabric
                * T
                * ((float)radiusPowerMultiplier)
                * (1 / temperatureCorrectionExtraMultiplier);

            // Length of each column, giving the field magnitude from each transmitter axis before
            // the receiver rotation.
            TXDipolePowersAtRXLocationNoRotation = new Vector3(
                new Vector3(H_receiver_local.M11, H_receiver_local.M21, H_receiver_local.M31).Length(),
                new Vector3(H_receiver_local.M12, H_receiver_local.M22, H_receiver_local.M32).Length(),
                new Vector3(H_receiver_local.M13, H_receiver_local.M23, H_receiver_local.M33).Length()
            );

            // Receiver orientation is applied as phi·theta·psi, reversing the transposed
            // psi·theta·phi product in the solver. The RX crosstalk and sensitivity are then
            // undone.
            Matrix4x4 powersMatrix =
                BRAREVELMath.PointwiseMatrixMultiply(
                    BRAREVELMath.PointwiseInvert(RXcalibration.RXsensitivityMatrix_pointWise),
                    BRAREVELMath.MatrixInvertOrException(RXcalibration.RXcrosstalkMatrix)

                    * phiFabric
                    * thetaFabric
                    * psiFabric
                    * H_receiver_local
                );


            // Row-major order matches how Magnetic1979 reads inputFields into Hm.
            double[] magneticFields = new double[] {
                powersMatrix.M11, powersMatrix.M12, powersMatrix.M13,
                powersMatrix.M21, powersMatrix.M22, powersMatrix.M23,
                powersMatrix.M31, powersMatrix.M32, powersMatrix.M33
            };

            return magneticFields;
        }

        /// <summary>
        /// Returns exactly the ideal model's fields and out values for the same arguments.
        /// </summary>
        public static double[] MagneticTransferFunctionWithNonIdealities(
            Pose TX_to_RX_pose, Vector3 TXCurrents, float temperature,
            TXMagneticCalibrationData TXcalibration, RXMagneticCalibrationData RXcalibration,
            out Vector3 TXDipolePowersAtRXLocationNoRotation, out double radiusPowerMultiplier
            )
        {
            return
                MagneticTransferFunctionIdeal(
                    TX_to_RX_pose, TXCurrents, temperature,
                    TXcalibration, RXcalibration,
                    out TXDipolePowersAtRXLocationNoRotation, out radiusPowerMultiplier);
        }
    }
}
