/*
 * Packs three capability flags into one byte (bit 0 OTA, bit 1 power, bit 2 settings), sets the
 * flags back from such a byte, and lists the ones that are set as text.
 */
using System;
using System.Text;

namespace CalnoNor.DeviceEndpoint
{
    public class DeviceCapabilities
    {
        public bool HasOTA { get; set; }
        public bool HasPower { get; set; }
        public bool HasSettings { get; set; }

        //Returns true when settings differ between incoming settings
        public bool UpdateFromByte(byte data)
        {
            // The comparison runs before the flags change, so it is made against the old state.
            // Bits above bit 2 also count as a difference: with only OTA stored (byte 1), data
            // 0x09 returns true, and only OTA stays set.
            bool result = ToByte() != data;

            HasOTA = (data & (byte)1) != 0;
            HasPower = (data & (byte)2) != 0;
            HasSettings = (data & (byte)4) != 0;

            return result;
        }

        public byte ToByte()
        {
            byte result = 0;
            if (HasOTA) result |= 1;
            if (HasPower) result |= 2;
            if (HasSettings) result |= 4;

            return result;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (HasOTA) sb.Append("OTA ");
            if (HasPower) sb.Append("Power ");
            if (HasSettings) sb.Append("Settings ");

            return sb.ToString().Trim();
        }
    }
}
