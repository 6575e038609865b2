/*
 * Decodes battery status messages into a subscribable BatteryState and publishes one update per
 * message. Two bytes of percentage and flags always come first. Message length then picks the
 * rest: nothing more at 2 bytes; at 5 bytes a voltage byte and two signed bytes; at 6 bytes a
 * voltage byte and a 3-byte packed current and temperature pair. The attribute's lengths match the
 * bytes each layout reads, and GetBatteryState returns the last published value.
 */
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using static CyviTor.MasterLogger;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalnoNor;
using CalnoNor.DeviceEndpoint;
using CyviTor;
using System.Buffers.Text;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other;

[DeviceRole(DeviceHandler.Battery)]
public class BatteryRoleHanlder : BASE_DeviceRoleHandler
{
    public Subscribable<CommonRoleHandler.BatteryState> battery = new Subscribable<CommonRoleHandler.BatteryState>();

    public BatteryRoleHanlder(GameEnvironmentDevice device) : base(device)
    {
    }

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_BATTERY_STATUS, [2, 5, 6])]
    public void HandlePINGMessage(DeviceMessageGroup.Message message)
    {
        byte lastPercent = message.ReadByte();
        byte battery_flags = message.ReadByte();
        battery.Value.percent = lastPercent;
        // Flag bits: bit 0 sets isCharging, bit 1 sets isVinPresent and bit 2 sets
        // isChargeComplete; higher bits are ignored.
        battery.Value.isCharging = (battery_flags & 1) > 0;
        battery.Value.isVinPresent = (battery_flags & 2) > 0;
        battery.Value.isChargeComplete = (battery_flags & 4) > 0;
        // A 2-byte message carries only the percentage and the flags.
        if (message.messageData.Length == 2)
        {
            battery.SubmitChanges();
            return;
        }
        // Voltage is one unsigned byte in 0.02 steps, so 200 reads as 4.00 and the range is 0 to
        // 5.10.
        battery.Value.voltage = (float)Math.Round((message.ReadByte() * 0.020f), 2);
        if (message.messageData.Length == 6)
        {
            // The three bytes are joined low byte first, so FF 4F 1F gives rawV 0x1F4FFF, which
            // splits into low 0xFFF and high 0x1F4.
            int rawV = message.ReadByte() | (message.ReadByte() << 8) | (message.ReadByte() << 16);

            // split into two 12-bit values
            short low = (short)(rawV & 0xFFF);
            short high = (short)((rawV >> 12) & 0xFFF);

            // sign-extend from 12 bits to 16/32 bits
            if ((low & 0x800) != 0) low |= unchecked((short)0xF000);  // set top 4 bits
            if ((high & 0x800) != 0) high |= unchecked((short)0xF000);

            // scale as needed
            battery.Value.current = (float)Math.Round(low * 0.001f, 3);   // in A, if LSB = 1mA
            battery.Value.temperature = (float)Math.Round(high * 0.05f, 2); // in °C, if LSB = 0.05°C
        }
        else
        {
            // In the 5-byte layout both values are signed bytes, so current spans -0.128 to 0.127
            // and a temperature byte of -10 gives -5.0.
            battery.Value.current = (float)Math.Round((message.ReadSByte() * 0.001f), 3);
            battery.Value.temperature = (float)Math.Round((message.ReadSByte() * 0.500f), 1);
        }
        battery.SubmitChanges();
    }

    public CommonRoleHandler.BatteryState GetBatteryState() => battery.Value;
}
