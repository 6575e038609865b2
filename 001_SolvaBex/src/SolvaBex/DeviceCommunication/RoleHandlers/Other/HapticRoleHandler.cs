/*
 * Sends vibration requests to a device in two ways. Four action values trigger the built-in pulse
 * types on a background task. Direct calls, DoShortPulse and SendCustomPulse, scale power and
 * duration from the shared HapticSettings. Each request is built by CreateHapticRequest as type,
 * power percent and a 16-bit duration, and built-in pulses send a duration of 0. The settings
 * decide whether built-in pulses use the amplitude multiplier or full power, and whether custom
 * pulses are sent at all.
 */
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.Haptic)]
    public class HapticRoleHandler : BASE_DeviceRoleHandler
    {
        /// <summary>
        /// A non-negative override replaces the stored multiplier, and the multiplier is applied
        /// regardless of applyAmplitudeMultiplierToBuiltinPulses. With the default 0.2 the power is
        /// 20; with an override of 0.5 it is 50.
        /// </summary>
        public void DoShortPulse(float overrideAmplitudeMultiplier = -1)
        {
            device.SendMessage(CreateHapticRequest(HapticType.ShortPulse, (int)(((overrideAmplitudeMultiplier >= 0) ? overrideAmplitudeMultiplier : hapticSettings.Value.amplitudeMultiplier) * 100.0f), 0));
        }

        /// <summary>
        /// Action values: their content is ignored, and any local change sends the matching pulse.
        /// </summary>
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object?> shortPulse = new Subscribable<object?>(new object());
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object?> longPulse = new Subscribable<object?>(new object());
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object?> doublePulse = new Subscribable<object?>(new object());
        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
        public Subscribable<object?> triplePulse = new Subscribable<object?>(new object());

        [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined, false)]
        public Subscribable<HapticSettings> hapticSettings = new Subscribable<HapticSettings>(new());

        public HapticRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
            shortPulse.RegisterLocalOnChangeEvent((data) =>
            {
                Task.Run(() =>
                {
                    // Power is the multiplier as a percentage when
                    // applyAmplitudeMultiplierToBuiltinPulses is set, otherwise 100.
                    device.SendMessage(CreateHapticRequest(HapticType.ShortPulse, hapticSettings.Value.applyAmplitudeMultiplierToBuiltinPulses ? (int)(hapticSettings.Value.amplitudeMultiplier * 100.0f) : 100, 0));
                });
            });

            longPulse.RegisterLocalOnChangeEvent((data) =>
            {
                Task.Run(() =>
                {
                    device.SendMessage(CreateHapticRequest(HapticType.LongPulse, hapticSettings.Value.applyAmplitudeMultiplierToBuiltinPulses ? (int)(hapticSettings.Value.amplitudeMultiplier * 100.0f) : 100, 0));
                });
            });

            doublePulse.RegisterLocalOnChangeEvent((data) =>
            {
                Task.Run(() =>
                {
                    device.SendMessage(CreateHapticRequest(HapticType.DoublePulse, hapticSettings.Value.applyAmplitudeMultiplierToBuiltinPulses ? (int)(hapticSettings.Value.amplitudeMultiplier * 100.0f) : 100, 0));
                });
            });

            triplePulse.RegisterLocalOnChangeEvent((data) =>
            {
                Task.Run(() =>
                {
                    device.SendMessage(CreateHapticRequest(HapticType.TriplePulse, hapticSettings.Value.applyAmplitudeMultiplierToBuiltinPulses ? (int)(hapticSettings.Value.amplitudeMultiplier * 100.0f) : 100, 0));
                });
            });
        }

        public enum HapticType : int
        {
            ShortPulse = 0,
            LongPulse = 1,
            DoublePulse = 2,
            TriplePulse = 3,
            CustomPulse = 5,
        }

        public static Message CreateHapticRequest(HapticType hapticType, int percentPower, UInt16 timeMS)
        {
            // The duration goes low byte first, so 300 ms (0x012C) is sent as 0x2C, 0x01. Power
            // above 255 keeps only its low 8 bits.
            return new Message(DeviceMessageType.DCH_MESSAGE_TYPE_VIBRATE, new byte[] { (byte)hapticType, (byte)(percentPower), (byte)((timeMS >> 0) & 0xFF), (byte)((timeMS >> 8) & 0xFF) });
        }

        public void SendCustomPulse(float intensity, ushort timeMs)
        {
            // enableIntegrations defaults to false, so custom pulses are dropped until a setting
            // enables it.
            if (!hapticSettings.Value.enableIntegrations)
            {
                return;
            }

            // Power is clamped to 0–100 percent after scaling: intensity 0.5 with the default
            // multiplier 0.2 gives 10.
            int percentPower = (int)(100 * Math.Clamp(intensity * hapticSettings.Value.amplitudeMultiplier, 0.0f, 1.0f));
            // Duration is scaled, clamped to the min/max settings converted to ms, then clamped to
            // 1–1000 ms. With the defaults, 10 ms becomes 25 (inside 20–50), and 100 ms becomes
            // 250, which is cut to 50. Math.Clamp throws if minPulseDuration exceeds
            // maxPulseDuration.
            timeMs = (ushort)Math.Clamp(Math.Clamp(timeMs * hapticSettings.Value.pulseDurationMultiplier, hapticSettings.Value.minPulseDuration * 1000.0f, hapticSettings.Value.maxPulseDuration * 1000.0f), 1.0f, 1000.0f);

            device.SendMessage(CreateHapticRequest(HapticType.CustomPulse, percentPower, timeMs));
        }
    }
}
