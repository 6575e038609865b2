/*
 * Holds the tunable haptic values read by HapticRoleHandler; durations are in seconds and are
 * converted to milliseconds when custom pulses are clamped.
 */
namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    public class HapticSettings
    {
        public bool enableIntegrations = false;
        public bool applyAmplitudeMultiplierToBuiltinPulses = false;
        public float amplitudeMultiplier = 0.2f;
        public float pulseDurationMultiplier = 2.5f;
        public float minPulseDuration = 0.02f;
        public float maxPulseDuration = 0.05f;
    }
}
