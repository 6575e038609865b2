/*
 * Holds tracking settings and an iterative solver that recovers a receiver's pose relative to a
 * transmitter from nine measured magnetic field values. TrackingAlgorithmSettings carries tunables
 * and a SetDefaults preset. Magnetic1979 keeps its estimate in spherical coordinates. Each
 * MagneticFieldsReceived call removes calibration and estimated rotations from the fields, reads
 * the leftover mixed terms as angle errors, applies them once and reports whether every error fell
 * below 0.01°. The calibration set through the setters is read on every solve, and the S matrix of
 * the last solve feeds GetMetalErrorScore.
 */
using CyviTor;

using CalnoNor.Utilities;
using CalnoNor;
using System;
using System.Numerics;

using CyviTor.GameEnvironment.ClassDefinitions;

namespace SolvaBex.GameEnvironment.Tracking
{
    /// <summary>
    /// Several field initializers differ from SetDefaults. isExternallyDriven,
    /// ignoreFieldSanityChecks and ignoreMetalScoreLimit start true, and each gain preset starts at
    /// 0.15. SetDefaults sets those flags false and the gains to 0.35, 0.14 and 0.05, so a fresh
    /// instance is not the default preset.
    /// </summary>
    public class TrackingAlgorithmSettings
    {
        public bool isExternallyDriven = true;
        public bool fixPositionAtOrigin = false;
        public bool showFusionRotation = false;
        public bool showRAWGyroRotation = false;

        public int outputPredictionTimeMS = 0;

        public float gainMin = 0;

        public bool showHMDDeltaPoseInDevicePose = false;

        public bool strictFrictionRelaxerManual = false;
        
        /// <summary>
        /// Pairs an override flag with a gain value; position, velocity and rotation each hold a
        /// separate instance.
        /// </summary>
        public class TrackingAlgorithmKalmanGain
        {
            public bool forceGain = false;
            public float gainToForce = 0.15f;
        }

        /// <summary>
        /// Rewrites the settings with the preset values, changing the nested gain objects' fields
        /// in place rather than replacing those objects.
        /// </summary>
        public void SetDefaults(GameEnvironmentDevice device)
        {
            magneticTrackingEnabled = true;
            IMUEnabled = true;

            outputCorrectionInterpolation = true;
            outputCorrectionInterpolationTime = TimeSpan.FromMilliseconds(200);

            kalmanPositionGains.forceGain = false;
            kalmanPositionGains.gainToForce = 0.35f;
            kalmanVelocityGains.forceGain = false;
            kalmanVelocityGains.gainToForce = 0.14f;
            kalmanRotationGains.forceGain = false;
            kalmanRotationGains.gainToForce = 0.05f;

            isExternallyDriven = false;
            fixPositionAtOrigin = false;
            showFusionRotation = false;
            showRAWGyroRotation = false;

            profileAutomaticAdapterID = "none";
            manualAdapterID = "none";

            outputPredictionTimeMS = 0;

            showHMDDeltaPoseInDevicePose = false;

            gainMultiplier = 1.0f;
            gainVelocityMultiplier = 1.0f;
            gainMin = 0;
            gainMax = 1;

            enableFrictionRelaxer = true;
            strictFrictionRelaxerAuto = true;
            strictFrictionRelaxerManual = false;

            applyAntiFeetClipping = true;

            applyAntiFeetSkating = true;

            outputFilteringEnabled = true;
            filteringStrengthPercentMultiplier = 1.0f;

            ignoreFieldSanityChecks = false;
            ignoreMetalScoreLimit = false;
            applyStrongMetalCorrection = true;
        }

        public bool magneticTrackingEnabled = true;
        public bool IMUEnabled = true;

        public bool outputCorrectionInterpolation = true;

        public TimeSpan outputCorrectionInterpolationTime = TimeSpan.FromMilliseconds(200);

        public string profileAutomaticAdapterID = "none";

        public string manualAdapterID = "none";

        public float gainMultiplier = 1.0f;
        public float gainVelocityMultiplier = 1.0f;
        public float gainMax = 1;

        public TrackingAlgorithmKalmanGain kalmanPositionGains = new();

        public TrackingAlgorithmKalmanGain kalmanVelocityGains = new();

        public TrackingAlgorithmKalmanGain kalmanRotationGains = new();

        public bool enableFrictionRelaxer = true;
        public bool strictFrictionRelaxerAuto = true;

        public bool applyAntiFeetClipping = true;

        public bool applyAntiFeetSkating = true;

        public bool outputFilteringEnabled = true;
        public float filteringStrengthPercentMultiplier = 1.0f;

        public bool ignoreFieldSanityChecks = true;
        public bool ignoreMetalScoreLimit = true;
        public bool applyStrongMetalCorrection = true;
    }

    /// <summary>
    /// The solver state in currentState has two parts. alpha and beta rotate the ideal coupling
    /// matrix, psi, theta and phi rotate the receiver axes, and radius holds the estimated
    /// distance.
    /// </summary>
    public class Magnetic1979
    {
        private SphericalCoordinates currentState = new SphericalCoordinates();
        private TXMagneticCalibrationData TXCalibration = new TXMagneticCalibrationData();
        private RXMagneticCalibrationData RXCalibration = new RXMagneticCalibrationData();

        private ExtraRXCalibration extraRXCalibration = new ExtraRXCalibration();
        private float radiusMultiplier = 1;
        /// <summary>
        /// Constant in the cube-root radius formula; with 1.0 the radius is just |R|^(-1/3).
        /// </summary>
        private readonly double C = 1.0;

        /// <summary>
        /// S matrix of the latest solve; it is all zeros until MagneticFieldsReceived first runs.
        /// </summary>
        Matrix4x4 lastSMatrix = new Matrix4x4();

        /// <summary>
        /// Largest ratio allowed between any two transmitter-axis field magnitudes in
        /// EvaluateFieldQuality.
        /// </summary>
        private const float MAX_POWER_RATIO_FOR_A_VALID_FIELD = 3;


        /// <summary>
        /// One refinement step from the current estimate. inputFields must hold at least 9 values,
        /// read row by row, and each current component is inverted.
        /// </summary>
        public bool MagneticFieldsReceived(Vector3 currents, float[] inputFields, float temperature)
        {
            SphericalCoordinates newCoordinates = new SphericalCoordinates();
            SphericalCoordinates oldCoordinates = new SphericalCoordinates();
            oldCoordinates.CopyFrom(currentState);
            
            // Ideal transverse-to-axial coupling ratio, matching the -0.5 entries of
            // MagneticMisc.Smatrix. It makes 1/(1 - a²) = 4/3, 1/a = 2 and 1/(1 - a) = 2 in the
            // error formulas below.
            float a = 1.0f / 2.0f;

            Matrix4x4 CalphaFabric;
            {
                float alpha = currentState.alpha;

                CalphaFabric =
                    Matrix4x4.CreateRotationZ(alpha);
                Matrix4x4 CalphaFabricT = Matrix4x4.Transpose(CalphaFabric);
            }         

            Matrix4x4 CbetaFabric;
            {
                float beta = currentState.beta;

                CbetaFabric =
                    Matrix4x4.CreateRotationY(beta);
            }
            Matrix4x4 CbetaFabricT = Matrix4x4.Transpose(CbetaFabric);

            // The receiver rotations are transposed so they undo the orientation the estimate
            // assigns to the receiver.
            Matrix4x4 psiFabricT;
            {
                float angle = currentState.psi;

                psiFabricT =
                Matrix4x4.CreateRotationZ(angle);
            }
            psiFabricT = Matrix4x4.Transpose(psiFabricT);

            Matrix4x4 thetaFabricT;
            {
                float angle = currentState.theta;

                thetaFabricT =
                    Matrix4x4.CreateRotationY(angle);
            }
            thetaFabricT = Matrix4x4.Transpose(thetaFabricT);

            Matrix4x4 phiFabricT;
            {
                float angle = currentState.phi;

                phiFabricT =
                Matrix4x4.CreateRotationX(angle);
            }
            phiFabricT = Matrix4x4.Transpose(phiFabricT);

            // Dividing out each transmitter current normalises the fields to unit drive; a zero
            // component makes that scale infinite.
            Matrix4x4 TXCurrentsInverseMatrix =
               Matrix4x4.CreateScale(1 / currents.X, 1 / currents.Y, 1 / currents.Z);

            Matrix4x4 alphaBetaZTransform = Matrix4x4.CreateRotationZ(currentState.psi - currentState.alpha);

            Matrix4x4 Hm = new Matrix4x4(
                    inputFields[0], inputFields[1], inputFields[2], 0,
                    inputFields[3], inputFields[4], inputFields[5], 0,
                    inputFields[6], inputFields[7], inputFields[8], 0,
                    0, 0, 0, 1
                );
            // Linear temperature model: tempCoeff 0.01 and a reading 5 above the set point give a
            // multiplier of 1.05. MagneticMisc divides by the same factor.
            float tempDiff = temperature - RXCalibration.tempSetPoint;
            float temperatureCorrectionExtraMultiplier = 1 + (tempDiff * RXCalibration.tempCoeff);

            // RX sensitivity is applied element by element, then RX crosstalk and the extra RX
            // matrix by matrix product. MagneticMisc applies the inverses of these steps in
            // reverse order.
            Matrix4x4 HDipolesNoCalibrations =
                extraRXCalibration.extraRXMatrix
                * RXCalibration.RXcrosstalkMatrix
                * BRAREVELMath.PointwiseMatrixMultiply(
                    Hm * temperatureCorrectionExtraMultiplier,
                    RXCalibration.RXsensitivityMatrix_pointWise
                    );

            Matrix4x4 matrixVectorTransformTX =
                psiFabricT * thetaFabricT * phiFabricT * HDipolesNoCalibrations;

            Matrix4x4 FabricRotationTX =
                CbetaFabric * CalphaFabric;

            Matrix4x4 tXCrosstalkLowPass =
                TXCalibration.TXSensCrossMatrix;

            // When the calibrations match and extraRXMatrix is the identity, this chain reverses
            // MagneticTransferFunctionIdeal step by step. At the true pose _S then reduces to
            // MagneticMisc.Smatrix divided by the cubed distance. Any error in the angle estimate
            // appears as off-diagonal terms.
            Matrix4x4 _S =
                FabricRotationTX * matrixVectorTransformTX * TXCurrentsInverseMatrix * tXCrosstalkLowPass * Matrix4x4.Transpose(FabricRotationTX);

            lastSMatrix = _S;

            // Transforming each unit axis by _S exposes its entries: the diagonal ones give the
            // radius, the mixed ones the angle errors.
            Vector4 xUnitTransformed = BRAREVELMath.TransformVector(new Vector4(1, 0, 0, 0), _S);
            Vector4 yUnitTransformed = BRAREVELMath.TransformVector(new Vector4(0, 1, 0, 0), _S);
            Vector4 zUnitTransformed = BRAREVELMath.TransformVector(new Vector4(0, 0, 1, 0), _S);

            // Ideal diagonals are 1, -0.5 and -0.5 over r³. The X term is counted twice and the Y
            // and Z terms are doubled, so each of the four terms is 1/r³ and R is their mean.
            // Example: R = 0.125 gives newRadius = 2.
            double R = (Math.Abs(xUnitTransformed[0]) + Math.Abs(xUnitTransformed[0]) + Math.Abs(2 * yUnitTransformed[1]) + Math.Abs(2 * zUnitTransformed[2])) / 4;

            double newRadius =
                Math.Pow( C / Math.Abs(R), 1.0 / 3.0);
            // newRadius³/C equals 1/|R| and rescales the mixed terms to unit-distance size.
            double newRadiusPow3 = Math.Pow(newRadius, 3) / C;

            // Antisymmetric pairs of mixed terms: epsilonX and epsilonZ drive the alpha and beta
            // corrections, and the ForPsi and ForPhi terms drive the receiver orientation
            // corrections.
            double epsilonX = (1 / (1 - (a * a))) * ((1.0 / a) * yUnitTransformed[0] - xUnitTransformed[1]);
            epsilonX *= a * newRadiusPow3;

            double epsilonZ = (1 / (1 - (a * a))) * (xUnitTransformed[2] - (1.0 / a) * zUnitTransformed[0]);
            epsilonZ *= a * newRadiusPow3;


            double epsilonYForPsi = (1 / (1 - a)) * (yUnitTransformed[0] - xUnitTransformed[1]);
            epsilonYForPsi *= newRadiusPow3;

            double epsilonZForPsi = (1 / (1 - a)) * (xUnitTransformed[2] - zUnitTransformed[0]);
            epsilonZForPsi *= newRadiusPow3;


            double epsilonXForPhi = (-1.0 / a) * (zUnitTransformed[1] - yUnitTransformed[2]);
            epsilonXForPhi *= 1 * newRadiusPow3 * 0.5;


            Vector4 transformationDeltasVectorNoCos = new Vector4((float)epsilonXForPhi, (float)epsilonZForPsi, (float)epsilonYForPsi, 0);
            // The orientation errors are rotated by the transposed beta rotation and a Z rotation
            // through psi - alpha, then split into per-angle deltas.
            Vector4 transformationDeltasVectorWithCos = BRAREVELMath.TransformVector(transformationDeltasVectorNoCos, alphaBetaZTransform * CbetaFabricT);

            // Dividing by cos(theta) makes this term grow without bound as theta nears ±90°;
            // psiDelta then adds sin(theta) times it.
            double alphaDelta = transformationDeltasVectorWithCos[0] / (double)Math.Cos((double)currentState.theta);
            double thetaDelta = transformationDeltasVectorWithCos[1];
            double psiDelta = transformationDeltasVectorWithCos[2] + (alphaDelta * Math.Sin(currentState.theta));

            double betaDelta = epsilonZ;

            // Beta takes epsilonZ directly, while alpha divides epsilonX by cos(beta), with the
            // same growth near ±90°.
            newCoordinates.beta = (float)(currentState.beta + betaDelta);

            double alphaDeltaBeforeCorrections =
                (epsilonX / Math.Cos((double)currentState.beta));
            newCoordinates.alpha = (float)(currentState.alpha + alphaDeltaBeforeCorrections);

            newCoordinates.psi = (float)((currentState.psi) + psiDelta);
            newCoordinates.theta = (float)((currentState.theta) + thetaDelta);
            // Phi advances by alphaDelta from the orientation split, not by the alpha correction
            // above.
            newCoordinates.phi = (float)((currentState.phi) + alphaDelta);

            newCoordinates.radius = (float)newRadius;

            newCoordinates.alpha = BRAREVELMath.WindownAngle0To2PI(newCoordinates.alpha);
            newCoordinates.beta = BRAREVELMath.WindownAngle0To2PI(newCoordinates.beta);
            newCoordinates.psi = BRAREVELMath.WindownAngle0To2PI(newCoordinates.psi);
            newCoordinates.theta = BRAREVELMath.WindownAngle0To2PI(newCoordinates.theta);
            newCoordinates.phi = BRAREVELMath.WindownAngle0To2PI(newCoordinates.phi);

            // All five angles were derived from the state as it was at entry, so they change
            // together in one step.
            currentState = newCoordinates;

            // 0.01° in radians, about 1.75e-4. Convergence needs every applied angle delta below
            // this; the radius change is not tested.
            float minRadians = 0.01f * (float)(Math.PI / 180);

            return (
                Math.Abs(alphaDeltaBeforeCorrections) < minRadians &&
                Math.Abs(betaDelta) < minRadians &&
                Math.Abs(psiDelta) < minRadians &&
                Math.Abs(thetaDelta) < minRadians &&
                Math.Abs(alphaDelta) < minRadians
            );
        }

        /// <summary>
        /// Runs single steps until one converges or maxIterations is reached. Each step changes
        /// currentState even if the loop ends unconverged, and maxIterations of 0 or less returns
        /// false without touching the state.
        /// </summary>
        public bool MagneticFieldsReceivedWithMaxIterations(Vector3 currents, float[] inputFields, float temperature, int maxIterations)
        {
            bool converged = false;
            for (int i = 0; i < maxIterations; i++)
            {
                if (MagneticFieldsReceived(currents, inputFields, temperature))
                {
                    converged = true;
                    break;
                }
            }

            if (!converged)
                return false;

            return true;
        }

        /// <summary>
        /// Checks raw fields before solving. It applies RX calibration without temperature
        /// correction and scales each transmitter-axis column by its TX diagonal gain over its
        /// current. It then tests the angles between the axes and the balance of their magnitudes.
        /// </summary>
        public bool EvaluateFieldQuality(float[] inputFields, Vector3 txCurrents)
        {
            Matrix4x4 Hm = new Matrix4x4(
                    inputFields[0], inputFields[1], inputFields[2], 0,
                    inputFields[3], inputFields[4], inputFields[5], 0,
                    inputFields[6], inputFields[7], inputFields[8], 0,
                    0, 0, 0, 1
                );

            Matrix4x4 HDipolesNoCalibrations =
                extraRXCalibration.extraRXMatrix
                * RXCalibration.RXcrosstalkMatrix
                * BRAREVELMath.PointwiseMatrixMultiply(
                    Hm,
                    RXCalibration.RXsensitivityMatrix_pointWise
                    );

            // Each column is treated as one transmitter axis, as MagneticMisc does when it builds
            // TXDipolePowersAtRXLocationNoRotation.
            Vector3 xDipolePow = new Vector3(HDipolesNoCalibrations.M11, HDipolesNoCalibrations.M21, HDipolesNoCalibrations.M31)
                * TXCalibration.TXSensCrossMatrix.M11 / txCurrents.X;

            Vector3 yDipolePow = new Vector3(HDipolesNoCalibrations.M12, HDipolesNoCalibrations.M22, HDipolesNoCalibrations.M32)
                * TXCalibration.TXSensCrossMatrix.M22 / txCurrents.Y;

            Vector3 zDipolePow = new Vector3(HDipolesNoCalibrations.M13, HDipolesNoCalibrations.M23, HDipolesNoCalibrations.M33)
                * TXCalibration.TXSensCrossMatrix.M33 / txCurrents.Z;

            float angleXY = (float)Math.Acos(Vector3.Dot(xDipolePow, yDipolePow) / (xDipolePow.Length() * yDipolePow.Length()));
            float angleXZ = (float)Math.Acos(Vector3.Dot(xDipolePow, zDipolePow) / (xDipolePow.Length() * zDipolePow.Length()));
            float angleYZ = (float)Math.Acos(Vector3.Dot(yDipolePow, zDipolePow) / (yDipolePow.Length() * zDipolePow.Length()));

            // Ideal case is Math.PI / 2
            float offsetOfBadAngle = (float)(5 * (float)(Math.PI / 180));

            // These bounds are 0 - 5° and 180° + 5°, in radians.
            float lowerLimitToConsiderABadAngle = (float)(Math.Asin(0) - offsetOfBadAngle);
            float upperLimitToConsiderABadAngle = (float)(Math.PI - Math.Asin(0) + offsetOfBadAngle);



            if (angleXY < lowerLimitToConsiderABadAngle || angleXY > upperLimitToConsiderABadAngle)
            {
                MasterLogger.Debug("Magnetic Angle XY is out of bounds");
                return false;
            }

            if (angleXZ < lowerLimitToConsiderABadAngle || angleXZ > upperLimitToConsiderABadAngle)
            {
                MasterLogger.Debug("Magnetic Angle XZ is out of bounds");
                return false;
            }

            if (angleYZ < lowerLimitToConsiderABadAngle || angleYZ > upperLimitToConsiderABadAngle)
            {
                MasterLogger.Debug("Magnetic Angle YZ is out of bounds");
                return false;
            }

            float lenX = xDipolePow.Length();
            float lenY = yDipolePow.Length();
            float lenZ = zDipolePow.Length();

            // Each ratio is folded to at least 1: lenX 1 and lenY 4 give 0.25, folded to 4, which
            // exceeds 3 and fails.
            float ratioX = lenX / lenY;
            float ratioY = lenX / lenZ;
            float ratioZ = lenY / lenZ;

            // Ensure ratio is greater or equal to 1
            if (ratioX < 1f) ratioX = 1f / ratioX;
            if (ratioY < 1f) ratioY = 1f / ratioY;
            if (ratioZ < 1f) ratioZ = 1f / ratioZ;

            if (ratioX > MAX_POWER_RATIO_FOR_A_VALID_FIELD ||
                ratioY > MAX_POWER_RATIO_FOR_A_VALID_FIELD ||
                ratioZ > MAX_POWER_RATIO_FOR_A_VALID_FIELD)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Measures how far the last S matrix departs from the ideal diagonal shape. For
        /// MagneticMisc.Smatrix the ratios are -2, -2 and 1, giving 0. The Y-Z difference is halved
        /// before the Euclidean length. Before any solve the matrix is zero and the result is NaN.
        /// </summary>
        public float GetMetalErrorScore()
        {
            float S11 = lastSMatrix.M11;
            float S22 = lastSMatrix.M22;
            float S33 = lastSMatrix.M33;

            float rXY = S11 / S22;
            float rXZ = S11 / S33;
            float rYZ = S22 / S33;

            float ratioXYDiff = Math.Abs(rXY - (-2));
            float ratioXZDiff = Math.Abs(rXZ - (-2));
            float ratioYZDiff = Math.Abs(rYZ - 1);

            Vector3 diff = new Vector3(
                    ratioXYDiff, ratioXZDiff, ratioYZDiff / 2
                );

            return diff.Length();
        }

        /// <summary>
        /// A half turn about Y only flips signs that cancel around the diagonal Smatrix, so both
        /// beta values model the same fields. The sum is not rewrapped until the next solve wraps
        /// its new angles.
        /// </summary>
        public void SwitchToComplementarySolution()
        {
            currentState.beta += (float)Math.PI;
        }

        /// <summary>
        /// Its extraRXMatrix is applied first in every solve and field quality check.
        /// </summary>
        public void SetExtraRXCalibration(ExtraRXCalibration extraRXCalibration)
        {
            this.extraRXCalibration = extraRXCalibration;
        }

        public Pose GetPose()
        {
            // Converts the state to a Pose, back through SphericalCoordinates.FromPose, and to a
            // Pose again.
            SphericalCoordinates currentSphericalPose = SphericalCoordinates.FromPose(currentState.ToPose());
            return currentSphericalPose.ToPose();
        }

        /// <summary>
        /// Seeds the estimate from which the next MagneticFieldsReceived iteration starts.
        /// </summary>
        public void SetPose(Pose pose)
        {
            currentState = SphericalCoordinates.FromPose(pose);
        }

        public void SetTXCalibration(TXMagneticCalibrationData calibration)
        {
            TXCalibration = calibration;
        }

        public void SetRXCalibration(RXMagneticCalibrationData calibration)
        {
            RXCalibration = calibration;
        }

        public void SetTXRXCalibration(TXMagneticCalibrationData TXCalibration, RXMagneticCalibrationData RXCalibration)
        {
            this.TXCalibration = TXCalibration;
            this.RXCalibration = RXCalibration;
        }

        public void GetCalibration(out TXMagneticCalibrationData TXCalibration, out RXMagneticCalibrationData RXCalibration)
        {
            TXCalibration = this.TXCalibration;
            RXCalibration = this.RXCalibration;
        }


        private float CalculateTotalDelta(SphericalCoordinates newCoordinates, SphericalCoordinates oldState)
        {
            float totalDelta = 0;
            totalDelta += Math.Abs((float)(Math.Cos(newCoordinates.alpha) - Math.Cos(oldState.alpha))) * 10;
            totalDelta += Math.Abs((float)(Math.Cos(newCoordinates.beta) - Math.Cos((oldState.beta)))) * 10;
            totalDelta += Math.Abs((float)(Math.Cos(newCoordinates.psi) - Math.Cos(oldState.psi))) * 10;
            totalDelta += Math.Abs((float)(Math.Cos(newCoordinates.theta) - Math.Cos(oldState.theta))) * 10;
            totalDelta += Math.Abs((float)(Math.Cos(newCoordinates.phi) - Math.Cos(oldState.phi))) * 10;
            totalDelta += Math.Abs(newCoordinates.radius - oldState.radius);

            return totalDelta;
        }

        public float GetRadius()
        {
            return currentState.radius;
        }

        /// <summary>
        /// Returns currentState as held, without the Pose round trip that GetPose performs.
        /// </summary>
        public SphericalCoordinates GetSphericalRAWPose()
        {
            return currentState;
        }
    }
}
