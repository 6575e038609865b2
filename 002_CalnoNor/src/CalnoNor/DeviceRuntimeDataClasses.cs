using System.Numerics;

namespace CalnoNor
{
    /// <summary>
    /// One IMU packet as applied by the tracked device handler: the rotation, velocity and
    /// position deltas combined over packetCounterDelta samples, before they are split per sample.
    /// </summary>
    public class IMUDataAsReceived
    {
        public Quaternion deltaQ = Quaternion.Identity;
        public Vector3 dV;
        public Vector3 dS;
        public byte packetCounterDelta;
        /// <summary>
        /// Device time in 64 us units.
        /// </summary>
        public ushort timestamp;
        public double deviceDT;
        public bool accelFS;
        public bool gyroFS;
        public bool HWinterference;
        public Quaternion referenceOrientation = Quaternion.Identity;
    }

    /// <summary>
    /// Raw IMU readout the device sends while raw tracking data is enabled (72 bytes).
    /// </summary>
    public class RAWIMUTrackingData
    {
        public Vector3 accel;
        public Vector3 gyro;
        public Quaternion integratedGyro = Quaternion.Identity;
        public Quaternion calibratedFusion = Quaternion.Identity;
        public uint timestampUS;
        public uint sampleCount;
        public float temperature;
        public float clockScale;
    }

    /// <summary>
    /// Periodic emission of a magnetic emitter: on or off, and how many emissions per second.
    /// </summary>
    public class MagneticPeriodicSettings
    {
        public MagneticPeriodicSettings(bool enabled, float frequencyHz)
        {
            this.enabled = enabled;
            this.frequencyHz = frequencyHz;
        }

        public bool enabled;
        public float frequencyHz;
    }

    /// <summary>
    /// Coil currents reported by an emitter, in amperes. currentHistory is a ring buffer written
    /// at currentHistoryIndex; the averages and standard deviations are taken over it.
    /// </summary>
    public class EmmiterCurrentFeedback
    {
        /// <summary>
        /// 50 samples is about 1.4 s at the 35 Hz normal emission rate.
        /// </summary>
        public const int HISTORY_LENGTH = 50;

        public Vector3 lastCurrents;
        public Vector3 averageCurrents;
        public Vector3 currentSTD;
        public Vector3[] currentHistory = new Vector3[HISTORY_LENGTH];
        public int currentHistoryIndex;

        /// <summary>
        /// Empties the ring buffer, so the statistics are rebuilt from the next samples only. The
        /// last averages stay until the next sample replaces them.
        /// </summary>
        public void ClearHistory()
        {
            Array.Clear(currentHistory);
            currentHistoryIndex = 0;
        }
    }

    /// <summary>
    /// Which on-device magnetic calibrations a receiver has reported as finished in this run.
    /// </summary>
    public class LocalCalibrationStatus
    {
        public bool PrecalibrationFinished;
        public bool LEOPhaseRXCalibrationFinished;
        public bool LEOPhaseTXCalibrationFinished;
        public float LEOPhaseTXCalibrationXResult;
        public float LEOPhaseTXCalibrationYResult;
    }

    /// <summary>
    /// Debug details of the last magnetic reception, plus a running noise estimate of the nine
    /// field values for a receiver held still.
    /// </summary>
    public class MagneticReceiptionDebugDetails
    {
        /// <summary>
        /// The static SNR estimate follows about this many recent samples.
        /// </summary>
        public const int STATIC_SNR_WINDOW = 100;

        public byte gainUsedDB;
        public float decayR2;
        public float LEOphaseXerror;
        public float LEOphaseYerror;
        public long timeFromTXtoRecording;
        /// <summary>
        /// Three phases per coil.
        /// </summary>
        public float[] rawPhases = new float[3 * 3];
        public float[] averagedPhases = new float[3];
        public bool isClipping;
        public bool HWinterferenceLikely;

        public int staticSNRSampleCount;
        public float[] staticFieldMean = new float[3 * 3];
        public float[] staticFieldVariance = new float[3 * 3];
        /// <summary>
        /// 20 * log10(|mean| / standard deviation) per field value.
        /// </summary>
        public float[] staticSNRdB = new float[3 * 3];

        /// <summary>
        /// Adds one set of nine field values. The mean and variance are exact running values for
        /// the first STATIC_SNR_WINDOW samples and exponential over that many afterwards. A set
        /// holding NaN or infinity is skipped, since it would spoil the running values for good.
        /// </summary>
        public void AddStaticSNRSample(float[] fields)
        {
            foreach (float field in fields)
            {
                if (!float.IsFinite(field))
                    return;
            }
            staticSNRSampleCount++;
            float alpha = 1f / Math.Min(staticSNRSampleCount, STATIC_SNR_WINDOW);
            for (int i = 0; i < staticFieldMean.Length; i++)
            {
                float delta = fields[i] - staticFieldMean[i];
                staticFieldMean[i] += alpha * delta;
                staticFieldVariance[i] = (1 - alpha) * (staticFieldVariance[i] + alpha * delta * delta);
                staticSNRdB[i] = 20 * MathF.Log10(MathF.Abs(staticFieldMean[i]) / MathF.Sqrt(staticFieldVariance[i]));
            }
        }
    }
}
