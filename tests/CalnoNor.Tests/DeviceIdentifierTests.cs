/*
 * Builds a two-device identifier string, a HUB that needs a remote connection and an RX, then
 * checks two things: Parse gives both devices back, and a changed checksum character makes Parse
 * throw.
 */
using System;
using Xunit;

namespace CalnoNor.Tests
{
    public class DeviceIdentifierTests
    {
        static string TwoDeviceIdentifier()
        {
            var id = new DeviceIdentifier();
            id.devices.Add(new DeviceIdentifier.DeviceIdentifierDeviceInfo { deviceID = 0x12345678, deviceType = DeviceType.HUB, remoteConnectionNeeded = true });
            id.devices.Add(new DeviceIdentifier.DeviceIdentifierDeviceInfo { deviceID = 0xCAFE0001, deviceType = DeviceType.RX });
            return id.ToIdentifierString();
        }

        [Fact]
        public void IdentifierStringRoundTrips()
        {
            var parsed = DeviceIdentifier.Parse(TwoDeviceIdentifier());

            Assert.Equal(2, parsed.devices.Count);
            var (a, b) = (parsed.devices[0], parsed.devices[1]);
            // Only the second device is expected back with isChild set, even though neither was
            // added with it.
            Assert.Equal((0x12345678u, DeviceType.HUB, true, false), (a.deviceID, a.deviceType, a.remoteConnectionNeeded, a.isChild));
            Assert.Equal((0xCAFE0001u, DeviceType.RX, false, true), (b.deviceID, b.deviceType, b.remoteConnectionNeeded, b.isChild));
        }

        [Fact]
        public void BadChecksumIsRejected()
        {
            // 12 bytes give 20 characters; character 18 holds only checksum bits.
            char[] chars = TwoDeviceIdentifier().ToCharArray();
            // Swapping between 'A' and 'B' always changes the character, whatever it was before.
            chars[18] = chars[18] == 'A' ? 'B' : 'A';

            // Assert.Throws demands exactly the Exception type, so a derived exception type would
            // fail the test.
            var e = Assert.Throws<Exception>(() => DeviceIdentifier.Parse(new string(chars)));
            Assert.Contains("checksum", e.Message);
        }
    }
}
