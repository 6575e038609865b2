using System;
using System.Linq;
using System.Numerics;
using CyviTor;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CalnoNor.Utilities;
using Newtonsoft.Json;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm.MagneticInputResults;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDevicesProfile.EditableSettings;
using SolvaBex.GameEnvironment.Tracking;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;
using MessagePack;
using System.Collections.Concurrent;
using SolvaBex.GameEnvironment.Tracking.Filters;

#if Android_BUILD
using Quaternion = CalnoNor.Utilities.LEOQuaternion;
#endif


namespace SolvaBex.DeviceCommunication.RoleHandlers
{
    public class TrackingDebuggingOutputs
    {
        // summary measurements
        CircularBuffer<Vector3> SNRPositionBuffer = new CircularBuffer<Vector3>(100 * 2);
        public Vector3 positionSTD = Vector3.Zero;
        CircularBuffer<Quaternion> SNRRotationBuffer = new CircularBuffer<Quaternion>(100 * 2);
        CircularBuffer<DualTimestamp> magneticReceptionsTimestampBufferOK = new CircularBuffer<DualTimestamp>(200); // 1 second at 200hz
        CircularBuffer<DualTimestamp> magneticReceptionsTimestampBufferError = new CircularBuffer<DualTimestamp>(200); // 1 second at 200hz
        CircularBuffer<DualTimestamp> imuFramesTimestampBuffer = new CircularBuffer<DualTimestamp>(200); // 1 second at 200hz
        public float positionSTDLength;
        public float rotationErrorRMS;
        CircularBuffer<Vector3> remainingAccelerationBuffer = new CircularBuffer<Vector3>(25);
        public float averageRemainingAcceleration;
        public int magneticReceptionsPerSecondOK; // calculated field
        public int magneticReceptionsPerSecondError; // calculated field
        public int imuFramesPerSecond; // calculated field
        CircularBuffer<float> magneticMetalScoreBuffer = new CircularBuffer<float>(20);
        public float metalErrorScore;
        CircularBuffer<FieldWithDualTimestamp<MagneticInputResultEnum>> resultBuffer = new CircularBuffer<FieldWithDualTimestamp<MagneticInputResultEnum>>(100); // 0.5 second at 200hz
        public bool needsMovementForTrackingRecovery;
        public int convergenceIterations;
        public float magneticRadius;

        public float gainPosition;
        public float gainVelocity;
        public float gainRotation;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MagneticInputResultEnum magneticResultStates;

        // calculated fields
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TrackingErrorsEnum trackingErrors;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public SummarizedTrackingQualityEnum summarizedTrackingQuality;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public FrictionRelaxer.RelaxerMode frictionRelaxerMode;

        public void UpdateEstimates(out bool trackingQualityChanged, AssignedDeviceRole deviceRole)
        {
            trackingQualityChanged = false;
            lock (this)
            {
                // summary measurements


                if (SNRPositionBuffer.Count() > 10)
                {
                    var averagePosition = BRAREVELMath.AverageVector3s(SNRPositionBuffer);
                    var averageRotation = BRAREVELMath.AverageQuaternions(SNRRotationBuffer);
                    rotationErrorRMS = BRAREVELMath.RMSQuaternion(SNRRotationBuffer, averageRotation);
                    positionSTD = BRAREVELMath.STDVector3(SNRPositionBuffer, averagePosition);
                    positionSTDLength = positionSTD.Length();
                }

                if (remainingAccelerationBuffer.Count() > 0)
                {
                    Vector3 remainingAcceleration = new Vector3(0, 0, 0);
                    foreach (var samplePair in remainingAccelerationBuffer)
                    {
                        remainingAcceleration += samplePair;
                    }
                    averageRemainingAcceleration = remainingAcceleration.Length() / remainingAccelerationBuffer.Count();
                }
                else
                {
                    averageRemainingAcceleration = 0f;
                }

                DualTimestamp now = new DualTimestamp((ushort)0);
                while (magneticReceptionsTimestampBufferOK.Count() > 0 && DualTimestamp.SystemFromTo(magneticReceptionsTimestampBufferOK[magneticReceptionsTimestampBufferOK.Count() - 1], now) > TimeSpan.FromSeconds(1))
                {
                    magneticReceptionsTimestampBufferOK.PopBack();
                }
                magneticReceptionsPerSecondOK = magneticReceptionsTimestampBufferOK.Count();


                while (magneticReceptionsTimestampBufferError.Count() > 0 && DualTimestamp.SystemFromTo(magneticReceptionsTimestampBufferError[magneticReceptionsTimestampBufferError.Count() - 1], now) > TimeSpan.FromSeconds(1))
                {
                    magneticReceptionsTimestampBufferError.PopBack();
                }
                magneticReceptionsPerSecondError = magneticReceptionsTimestampBufferError.Count();

                while (resultBuffer.Count() > 0 && DualTimestamp.SystemFromTo(resultBuffer[resultBuffer.Count() - 1].timestamp, now) > TimeSpan.FromSeconds(1))
                {
                    resultBuffer.PopBack();
                }

                while (imuFramesTimestampBuffer.Count() > 0 && DualTimestamp.SystemFromTo(imuFramesTimestampBuffer[imuFramesTimestampBuffer.Count() - 1], now) > TimeSpan.FromSeconds(1))
                {
                    imuFramesTimestampBuffer.PopBack();
                }
                imuFramesPerSecond = imuFramesTimestampBuffer.Count();

                if (magneticMetalScoreBuffer.Count() > 0)
                {
                    metalErrorScore = magneticMetalScoreBuffer.Average();
                }


                MagneticInputResultEnum magneticResult = MagneticInputResultEnum.None;
                foreach (var result in resultBuffer)
                {
                    magneticResult |= result.value;
                }
                magneticResultStates = magneticResult;

                trackingErrors = CalculateTrackingErrors();

                bool isFoot = AssignedDevicesProfile.IsRoleFoot(deviceRole);
                bool bypassNotEnoughReferenceUpdates = deviceRole == AssignedDeviceRole.TrackingOrigin || deviceRole == AssignedDeviceRole.Unassigned;
                bool bypassTooMuchMetal = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileWorkingMode() == ProfileWorkingMode.DOF6PLUS && isFoot;
                var _summarizedTrackingQuality = GetSummarizedTrackingQuality(trackingErrors, needsMovementForTrackingRecovery, bypassNotEnoughReferenceUpdates, bypassTooMuchMetal);
                if (_summarizedTrackingQuality != summarizedTrackingQuality)
                {
                    summarizedTrackingQuality = _summarizedTrackingQuality;
                    trackingQualityChanged = true;
                }
            }
        }

        [Flags]
        public enum TrackingErrorsEnum
        {
            None = 0,
            InvalidRange = 1 << 0,
            TooMuchMetal = 1 << 1,
            NotEnoughIMUFrames = 1 << 2,
            NotEnoughReferenceUpdates = 1 << 3,
        }

        private TrackingErrorsEnum CalculateTrackingErrors()
        {
            TrackingErrorsEnum trackingErrors = TrackingErrorsEnum.None;
            if (this.resultBuffer.Any(p => p.value == MagneticInputResultEnum.InvalidRange))
            {
                trackingErrors |= TrackingErrorsEnum.InvalidRange;
            }

            if (metalErrorScore > 0.35f)
            {
                trackingErrors |= TrackingErrorsEnum.TooMuchMetal;
            }

            if (imuFramesPerSecond < 45)
            {
                trackingErrors |= TrackingErrorsEnum.NotEnoughIMUFrames;
            }

            if (magneticReceptionsPerSecondOK < 10)
            {
                trackingErrors |= TrackingErrorsEnum.NotEnoughReferenceUpdates;
            }

            return trackingErrors;
        }

        public enum SummarizedTrackingQualityEnum
        {
            NotTracking,
            Good,
            Bad,
            InvalidRange,
            NeedsMovement,
        }

        private static SummarizedTrackingQualityEnum GetOKOrNeedsMovementTrackingQuality(bool _needsMovementForTrackingRecovery)
        {
            return _needsMovementForTrackingRecovery ? SummarizedTrackingQualityEnum.NeedsMovement : SummarizedTrackingQualityEnum.Good;
        }

        private static SummarizedTrackingQualityEnum GetSummarizedTrackingQuality(TrackingErrorsEnum trackingErrors, bool needsMovementForTrackingRecovery, bool bypassNotEnoughReferenceUpdates, bool bypassTooMuchMetal)
        {
            if (bypassNotEnoughReferenceUpdates)
            {
                trackingErrors &= ~TrackingErrorsEnum.NotEnoughReferenceUpdates;
            }
            if (bypassTooMuchMetal)
            {
                trackingErrors &= ~TrackingErrorsEnum.TooMuchMetal;
            }

            if (trackingErrors == TrackingErrorsEnum.None)
            {
                return GetOKOrNeedsMovementTrackingQuality(needsMovementForTrackingRecovery);
            }

            if (trackingErrors.HasFlag(TrackingErrorsEnum.InvalidRange))
            {
                return SummarizedTrackingQualityEnum.InvalidRange;
            }

            bool NoTransmitterIsRunning = !StaticData.gameEnvironmentHandler.GetDevicesByType(DeviceType.TX).Any(p => p.Status == GameEnvironmentDevice.DeviceStatus.Connected && (p.hanlderByRole[CalnoNor.DeviceHandler.Emitter] as EmmiterRoleHandler).IsTrackingEnabledAndRunning(10f));
            if (NoTransmitterIsRunning)
            {
                return SummarizedTrackingQualityEnum.NotTracking;
            }

            return SummarizedTrackingQualityEnum.Bad;
        }

        public void ResetStaticMeasurements()
        {
            lock (this)
            {
                SNRPositionBuffer.Clear();
                SNRRotationBuffer.Clear();
            }
        }

        public void Reset()
        {
            lock (this)
            {
                SNRPositionBuffer.Clear();
                SNRRotationBuffer.Clear();
                remainingAccelerationBuffer.Clear();
                magneticReceptionsTimestampBufferOK.Clear();
                magneticReceptionsTimestampBufferError.Clear();
                imuFramesTimestampBuffer.Clear();
                magneticMetalScoreBuffer.Clear();
                resultBuffer.Clear();
                trackingErrors = TrackingErrorsEnum.None;
            }
        }

        public void AddPoseSample(Vector3 position, Quaternion rotation)
        {
            lock (this)
            {
                SNRPositionBuffer.PushFront(position);
                SNRRotationBuffer.PushFront(rotation);
            }
        }

        public void AddIMUSample(Vector3 linearAcceleration, DualTimestamp timestamp)
        {
            lock (this)
            {
                remainingAccelerationBuffer.PushFront(linearAcceleration);
                imuFramesTimestampBuffer.PushFront(timestamp);
            }
        }

        public void AddMagneticReception(DualTimestamp timestamp, MagneticInputResults magneticResult, bool needsMovementForHemisphereAccuracy)
        {
            lock (this)
            {
                if (magneticResult.result == MagneticInputResultEnum.OK)
                {
                    magneticReceptionsTimestampBufferOK.PushFront(timestamp);
                }
                else
                {
                    magneticReceptionsTimestampBufferError.PushFront(timestamp);
                }

                magneticMetalScoreBuffer.PushFront(magneticResult.metalErrorScore);
                resultBuffer.PushFront(new FieldWithDualTimestamp<MagneticInputResultEnum>(timestamp, magneticResult.result));

                needsMovementForTrackingRecovery = needsMovementForHemisphereAccuracy;

                convergenceIterations = magneticResult.convergenceIterations;
                magneticRadius = magneticResult.radius;
            }
        }

        public void SetKalmanGainsUsed(float positionGain, float velocityGain, float rotationGain)
        {
            gainPosition = (float)Math.Round(positionGain, 3);
            gainVelocity = (float)Math.Round(velocityGain, 3);
            gainRotation = (float)Math.Round(rotationGain, 3);
        }
    }

    public class PositionFilterFeedback
    {
        public Vector3 velocityFeedback;
        public TimeSpan timeTravelDT;
        public Vector3 positionError;
        public bool isOutlier;
        public Vector3 originalPosition;
        public Vector3 originalVelocity;
        public Vector3 positionFeedback;
        public Vector3 velocityError;
        public float posGain;
        public float velGain;
        public float frictionScore;
        public float frictionSpeedRelaxingAmount;
        public int mangeticSampleCount;

        public void Clear()
        {
            this.velocityFeedback = Vector3.Zero;
            this.timeTravelDT = TimeSpan.Zero;
            this.positionError = Vector3.Zero;
            this.isOutlier = false;
            this.originalPosition = Vector3.Zero;
            this.originalVelocity = Vector3.Zero;
            this.positionFeedback = Vector3.Zero;
            this.velocityError = Vector3.Zero;
            this.posGain = 0;
            this.velGain = 0;
            this.frictionScore = 0;
            this.frictionSpeedRelaxingAmount = 0;
            this.mangeticSampleCount = 0;
        }
    }
    public class IMURuntimeCalibrationData
    {
        public bool runtimeStaticCalibrationEnabled = true;
        public Vector3 extraGyroBias = new Vector3(0f);
        public float gravityMultiplier = 1.0f;
    }
}
