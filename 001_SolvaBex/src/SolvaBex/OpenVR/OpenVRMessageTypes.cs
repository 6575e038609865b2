/*
 * Byte-sized codes for OpenVR message types and for the additional tracker kind, None or
 * FeetTracker.
 */
namespace SolvaBex.OpenVR
{
    internal enum OpenVRAdditionalTracker : byte
    {
        None = 0,
        FeetTracker = 1
    }

    internal enum OpenVRMessageType : byte
    {
        GetHMDPose = 0,
        GetHMDName = 1,
        SetAssignedDevices = 2,
        SetDevicePose = 3,
        GetDebugTrackerPose = 4,
        SetDeviceBattery = 5,
        MainButtonPressed = 6,
        DoHapticPulse = 7
    }
}
