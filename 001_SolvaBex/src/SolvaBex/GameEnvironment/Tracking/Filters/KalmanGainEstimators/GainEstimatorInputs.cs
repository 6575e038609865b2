/*
 * Plain input records for the Kalman gain estimators. One holds the HMD trust settings with linear
 * and angular speed. The other holds magnetic field strength, baseline noise, sampling time, times
 * since accelerometer or gyro readings went out of scale or hardware interference occurred, metal
 * scores, radius and device type.
 */
using CalnoNor;
using static CalnoNor.FPAdapterDefinitionFile;
using System;

namespace SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;

public struct HMDGainEstimatorInput
{
    public HMDTrustConfig hmdTrustConfig;
    public float hmdVelocity;
    public float hmdAngularVelocity;
}

public struct MagneticGainEstimatorInput
{
    public float MagneticFieldStrength;
    public float BaselineNoise;
    public TimeSpan samplingTime;
    public TimeSpan timeSinceLastAccelOutOfScale;
    public TimeSpan timeSinceLastGyroOutOfScale;
    public float lastMetalScoreLP;
    public float lastMetalScoreCurrentVsLP;
    public float linearAccelReadingsLP;
    public float gyroReadingsLP;
    public float radius;
    public DeviceType deviceType;
    public TimeSpan timeSinceLastHWInterference;
}
