using System;
using System.Reflection.Metadata.Ecma335;

namespace CyviTor.GameEnvironment.DeviceRoles.Tracking;

// Package to handle relativity of device time to system time
// however relativity of device time to device time is always safe
// Be mindful of wraparound of device's time , it can store the past hours! 
// note: The device time is in 64us units
// Example of use: DeviceFromTo(DualTimestamp, DualTimestamp)
// DeviceFromTo returns a TimeSpan that represents a time difference
// System time will be used to compare time if the device time is too far off
public struct DualTimestamp
{
    public static DualTimestamp MinValue => new DualTimestamp(0, 0);

    /// <summary>
    /// 4.194 seconds is 65536 ticks of 64us (65536 * 64 = 4,194,304us), the full period of the
    /// 16-bit device counter.
    /// </summary>
    public const float DEVICE_TIMESTAMP_WRAPAROUND = 4.194f;

    /// <summary>
    /// Within the safe window the device clock decides the order, otherwise the system clock does.
    /// A positive DeviceFromTo(a,b) means b comes after a, so a is greater only when the result is
    /// negative.
    /// </summary>
    public static bool operator> (DualTimestamp a, DualTimestamp b) {
        if(IsDeviceTimeComparisonSafe(a, b)) {
            return DeviceFromTo(a,b).TotalSeconds < 0;
        } else {
            return (a.systemTimestampUS > b.systemTimestampUS);
        }
    }
    public static bool operator< (DualTimestamp a, DualTimestamp b) {
        if(IsDeviceTimeComparisonSafe(a, b)) {
            return DeviceFromTo(a,b).TotalSeconds > 0;
        } else {
            return (a.systemTimestampUS < b.systemTimestampUS);
        }
    }
    public ushort deviceTimestamp64usUnits;
    public long systemTimestampUS;

    public DualTimestamp(ushort deviceTimestamp64usUnits, long systemTimestampUS) {
        this.deviceTimestamp64usUnits = deviceTimestamp64usUnits;
        this.systemTimestampUS = systemTimestampUS;
    }

    public DualTimestamp(ushort deviceTimestamp64usUnits) : this(deviceTimestamp64usUnits, TimeSpan.Zero) { }
    /// <summary>
    /// The system time is taken from Stopwatch ticks scaled to microseconds, plus the offset, so
    /// only differences between these values mean anything.
    /// </summary>
    public DualTimestamp(ushort deviceTimestamp64usUnits, TimeSpan offsetFromCurrentSystemTimestamp) {
        this.deviceTimestamp64usUnits = deviceTimestamp64usUnits;
        systemTimestampUS = (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e6 / System.Diagnostics.Stopwatch.Frequency)) + (long)offsetFromCurrentSystemTimestamp.TotalMicroseconds;
    }


    public static DualTimestamp CreateNewWithCurrentSystemTime(ushort deviceTimestamp64usUnits) {
        return new DualTimestamp(deviceTimestamp64usUnits);
    }
    
    public static TimeSpan DeviceFromToOrMax(DualTimestamp from, DualTimestamp to) {
        if(IsDeviceTimeComparisonSafe(from, to)) {
            return DeviceFromTo(from, to);
        } else {
           return TimeSpan.MaxValue;
        }
    }

    /// <summary>
    /// Throws unless the two system timestamps are within 3.5649s of each other, which is less than
    /// one device wrap period.
    /// </summary>
    public static TimeSpan DeviceFromTo(DualTimestamp from, DualTimestamp to) {
        if(!IsDeviceTimeComparisonSafe(from, to)) {
            throw new Exception("Device time comparison is not safe");
        }

        TimeSpan sysFromTo = SystemFromTo(from, to);
        // The ushort cast gives the forward distance modulo 65536. For example, from=65000 and
        // to=500 gives 1036 ticks, which is about 66ms.
        ushort deviceFromTo = (ushort)(to.deviceTimestamp64usUnits - from.deviceTimestamp64usUnits);

        int deviceDifferenceResult;

        // When the system clock shows more than 2s in either direction, its sign picks which way
        // round the wrap the device difference is read.
        if(sysFromTo.TotalSeconds > 2) { //Take the device time if sufficiently ahead
            deviceDifferenceResult = deviceFromTo;
        } else if (sysFromTo.TotalSeconds < -2) {//Take the inverse of device time if sufficiently behind
            deviceDifferenceResult = -(ushort)(from.deviceTimestamp64usUnits - to.deviceTimestamp64usUnits);
        } else { // Hail mary fallback (taken to be only useful for near right order)
                    
            // For Example:
            // If the difference(positive version) is awfully increased then the device is actually before the system time. (system time is in the backward position)
            // If the difference(positive version) is closer to 0 then the system time is correct.
            if (deviceFromTo > 32768) {
                deviceDifferenceResult = -(ushort)(from.deviceTimestamp64usUnits - to.deviceTimestamp64usUnits);
            } else {
                deviceDifferenceResult = deviceFromTo;
            }
        }

        // The result is in 64us ticks, so it must be multiplied by 64 to get microseconds. The
        // magnitude is at most 65535 * 64us, about 4.19s.
        return TimeSpan.FromMicroseconds(deviceDifferenceResult * 64);

    }

    public static TimeSpan SystemFromTo(DualTimestamp from, DualTimestamp to) {
        return TimeSpan.FromMicroseconds(to.systemTimestampUS - from.systemTimestampUS);
    }

    public static TimeSpan SystemFromToNow(DualTimestamp from) {
        return TimeSpan.FromMicroseconds((long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e6 / System.Diagnostics.Stopwatch.Frequency)) - from.systemTimestampUS);
    }

    /// <summary>
    /// Returns false if the time is too far off
    /// Inaccuracy will persist unless you have actual source time
    /// Paranoia mode  if you're not sure if your timestamp is close to or present time
    /// </summary>
    /// <param name="from"></param>
    /// <param name="to"></param>
    /// <returns>if it a safe comparison</returns>
    public static bool IsDeviceTimeComparisonSafe(DualTimestamp from, DualTimestamp to) {
        // 3.5649s is shorter than the 4.194s wrap period, so the device difference cannot be
        // ambiguous by more than one wrap.
        return Math.Abs(TimeSpan.FromMicroseconds(to.systemTimestampUS - from.systemTimestampUS).TotalSeconds) < 3.5649f;
    }

    public DualTimestamp AddTimeSpan(TimeSpan timeSpan) {
        // Both clocks advance together. The device part wraps modulo 65536 and drops any fraction
        // of a 64us tick.
        return new DualTimestamp((ushort)(deviceTimestamp64usUnits + (ushort)(timeSpan.TotalMicroseconds / 64)), systemTimestampUS + (long)timeSpan.TotalMicroseconds);
    }

    public static bool TryGetDeviceTimeComparisonSafe(DualTimestamp from, DualTimestamp to, out TimeSpan result) {
        if (IsDeviceTimeComparisonSafe(from, to)) {
            result = DeviceFromTo(from, to);
            return true;
        } else {
            result = TimeSpan.MaxValue;
            return false;
        }
    }

    // Only use for timestamping. Using it for calculating time differences is a bad idea
    public static DualTimestamp Now() {
        // The device timestamp is 0 here, so comparisons that take the device branch give
        // meaningless results.
        return new DualTimestamp(0, (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e6 / System.Diagnostics.Stopwatch.Frequency)));
    }
}

public struct FieldWithDualTimestamp<T> {
    public FieldWithDualTimestamp(DualTimestamp timestamp, T value) {
        this.timestamp = timestamp;
        this.value = value;
    }
    public DualTimestamp timestamp;
    public T value;

}
