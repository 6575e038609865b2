using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CalnoNor;

// Note: A device identifier is a unique identifier for a device, other than ID.
// multiple device idenitifiers can be generated with the same ID, but different other informatoin
// Device identifiers have various functions:
// Primarily, they signal what "flavor" of device is generating them - whether an emitter or hub etc
// They also specify the device ID of the device that is generating the identifier (in many cases the first), and any
// secondary devices that are attached to it.
// Secondary devices are things like HMDs or controllers over BLE
// The dev'ice identifier is base32 encoded for compactness
public class DeviceIdentifier {

    /// <summary>
    /// Device identifiers are the mechanism by which BRAREVEL objects are attached to their correct physical device instance/representATION
    /// Device identifier can ALSO contains anscilliary informatoin about things like the and deviceType (EMITTER, HUB, MAGRX, etc).
    /// The identifier string is case sensitive!
    /// For immersive hardware (HMDs and Controllers), the primary ID is used to connect to the device, and so secondary subsidiary ids are ignored.
    /// </summary>

    public List<DeviceIdentifierDeviceInfo> devices = new List<DeviceIdentifierDeviceInfo>();
    /// <summary>
    /// Bits 0-2 of each device's first byte are not read here. They are written as zero when
    /// encoding.
    /// </summary>
    public class DeviceIdentifierDeviceInfo
    {
        public uint deviceID;
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType deviceType;
        public bool remoteConnectionNeeded;
        public bool isChild;
        public string originalIdentifier;
    }

    public void ClearData() {
        devices.Clear();
    }
    /// <summary>
    /// This is the RFC 4648 base32 alphabet in upper case, without padding. Lowercase characters
    /// give an IndexOf result of -1 and corrupt the decoded value.
    /// </summary>
    private const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";


    public static int GetDeviceCountFromFirstByte(byte firstByte) {
        // Bits 6-7 hold the version and bits 2-5 hold the device count, from 0 to 15.
        return (firstByte & 0b00111100) >> 2;
    }
    public void UpdateFromRawData(Span<byte> bytes)
    {
        UpdateFromRawData(bytes, ReadOnlySpan<char>.Empty);
    }
    public void UpdateFromRawData(Span<byte> bytes, ReadOnlySpan<char> originalIdentifierString) {
        bool hasChanges = false;

        // Length is 1 + 5n + 1, so a single device gives 7 bytes. The lower bound checked here is
        // only a preliminary test.
        if(bytes.Length < 6) {
            throw new Exception("Invalid device identifier length (<5 bytes)");
        }
        // Each device identifier has a 2 bit version, which must be 0
        if((bytes[0] >> 6) != 0) {
            throw new Exception("Invalid device identifier version");
        }

        // Each identifier has a 4 bit number of devices
        int numberOfDevices = (bytes[0] & 0b00111100) >> 2;

        // Beginning of each device identifier section is:
        // Byte 0: 1 bit "needs remote device" flag, 4 bit device type, 3 bits for upper 3 bits of device identifier
        // Bytes 1-4: 32 bit device identifier

        // Each device identifier section is 5 bytes long

        // No devices is an invalid state, since a device must have an identifier
        if(numberOfDevices == 0) {
            throw new Exception("Invalid number of devices in device identifier");
        }
        
        if(bytes.Length!=1 + numberOfDevices * 5 + 1) {
            throw new Exception("Invalid length of device identifier");
        }
        
        // Calculate the device identifier checksum using XOR
        byte checksumFromBytes = bytes[1 + numberOfDevices * 5];

        byte desiredChecksum = 0;
        // The checksum byte is the XOR of every byte before it, including the version and count
        // byte.
        for(int i = 0; i < 1 + numberOfDevices * 5; i++) {
            desiredChecksum ^= bytes[i];
        }

        if(checksumFromBytes != desiredChecksum) {
            throw new Exception("Invalid checksum in device identifier");
        }

        // The list is reused when the device count matches, so fields are compared in place to
        // find out whether anything changed.
        if(devices == null || devices.Count != numberOfDevices) { 
            hasChanges = true;
            devices = new List<DeviceIdentifierDeviceInfo>(numberOfDevices);
            for(int i = 0; i < numberOfDevices; i++) {
                devices.Add(new DeviceIdentifierDeviceInfo());
            }
        }
        
        for(int i = 0; i < numberOfDevices; i++) {
            Span<byte> deviceIDBytes = bytes.Slice(1 + i*5, 5);
            DeviceIdentifierDeviceInfo toFill = devices[(int)i];

            bool newRemoteFlag = (deviceIDBytes[0] & 0b10000000) != 0;
            if(toFill.remoteConnectionNeeded != newRemoteFlag) {
                toFill.remoteConnectionNeeded = (deviceIDBytes[0] & 0b10000000) != 0;
                hasChanges = true;
            }

            DeviceType newDeviceType = (DeviceType)((deviceIDBytes[0] & 0b01111000) >> 3);
            if(toFill.deviceType != newDeviceType) {
                toFill.deviceType = newDeviceType;
                hasChanges = true;
            }
            

            // Device IDs here are big-endian, unlike the little-endian deviceID in
            // DeviceMessageGroup.
            uint newDeviceID = (uint)deviceIDBytes[1] << 24 | (uint)deviceIDBytes[2] << 16 | (uint)deviceIDBytes[3] << 8 | (uint)deviceIDBytes[4];
            if(toFill.deviceID != newDeviceID) {
                toFill.deviceID = newDeviceID;
                hasChanges = true;
            }
            
            // The first device is the primary one, and every later device is marked as its child.
            toFill.isChild = i > 0;

        }
        if(hasChanges) {
            // The string is stored only when something changed, and only on devices[0].
            if(originalIdentifierString.Length > 0) {
                devices[0].originalIdentifier = originalIdentifierString.ToString();
            } else {
                devices[0].originalIdentifier = ToIdentifierString();
            }
        }
    }

    public static DeviceIdentifier Parse(ReadOnlySpan<char> identifier) {
        DeviceIdentifier toReturn = new DeviceIdentifier();

        Span<byte> decoded = Base32ToBytes(identifier.ToString()).AsSpan();
        toReturn.UpdateFromRawData(decoded, identifier);

        return toReturn;

    }
    public string ToIdentifierString() {
        List<byte> bytestoEncode = new List<byte>();
        // The version is always 0, so the byte is (count & 15) << 2. For example, 2 devices gives
        // 0x08.
        int versionAndDeviceCount = 0 & 0b11;
        versionAndDeviceCount <<= 4;
        versionAndDeviceCount |= devices.Count & 0b1111;
        versionAndDeviceCount <<= 2;
        bytestoEncode.Add((byte)versionAndDeviceCount);
        foreach(var device in devices) {
            byte firstByte = 0;
            if(device.remoteConnectionNeeded) {
                firstByte |= 0b10000000;
            }
            // Only 4 bits of the device type are encoded, so enum values above 15 are truncated.
            firstByte |= (byte)(((byte)device.deviceType & 0b00001111) << 3);
            bytestoEncode.Add(firstByte);
            bytestoEncode.Add((byte)(device.deviceID >> 24));
            bytestoEncode.Add((byte)(device.deviceID >> 16));
            bytestoEncode.Add((byte)(device.deviceID >> 8));
            bytestoEncode.Add((byte)(device.deviceID & 0xFF));
        }
        // Calculate the device identifier checksum using XOR
        byte checksum = 0;
        foreach(byte b in bytestoEncode) {
            checksum ^= b;
        }
        bytestoEncode.Add(checksum);

        string toReturn = BytesToBase32(bytestoEncode.ToArray());
        return toReturn;
    }

    private static string BytesToBase32(byte[] bytes)
    {
        string toReturn = "";

        // Base32 works by grabbing 5 bits at a time from the source

        for(int i = 0; i < bytes.Length*8; i+=5) {
            // Two adjacent bytes are combined into 16 bits so that a 5-bit group crossing a byte
            // boundary can be read. Past the last byte the low byte is zero, which pads the final
            // group.
            int toWrite = (bytes[i/8] << 8);

            if(i/8 +1 < bytes.Length) {
                toWrite |= bytes[i/8 + 1];
            }
            
            // For example, at bit position i=5 the shift is 16 - 10 = 6, which takes bits 5-9 of
            // the stream.
            toWrite = (toWrite >> (16-((i%8) + 5))) & 0b11111;
            toReturn += alphabet[toWrite];
        }

        
        return toReturn;
    }

    private static byte[] Base32ToBytes(string base32)
    {
        List<byte> toReturn = new List<byte>((int)(base32.Length*5/8));

        char[] chars = base32.ToCharArray();

        // Each output byte reads up to three 5-bit characters. The loop stops before the last
        // character, so trailing padding bits are dropped.
        for(int i = 0; i/5+1 < chars.Length; i+=8) {
            int toWrite = alphabet.IndexOf(chars[i/5]) << 10;
            if((i/5) +1 < chars.Length) {
                toWrite |= alphabet.IndexOf(chars[(i/5) + 1]) << 5;
            }
            if((i/5) +2 < chars.Length) {
                toWrite |= alphabet.IndexOf(chars[(i/5)+2]);
            }


            // For example, at bit position i=8 the shift is 15 - 11 = 4, which takes bits 3-10 of
            // the 15-bit window.
            toWrite = (toWrite >> (15-((i%5) + 8))) & 0b11111111;
            toReturn.Add((byte)toWrite);
        }

        return toReturn.ToArray();
    }
    public static int GetByteSizeFromDeviceCount(int deviceCount) {
        return 1 + deviceCount * 5 + 1;
    }
}


    public class DeviceTypeInfo
    {
        /// <summary>
        /// These must match device_identifier.h. 
        /// Anything above SMART is considered a hub, and has hub message handlers.
        /// Note that the QC sensor is a type of SMART, but doesn't have a device ID
        /// </summary>
        private static readonly Dictionary<DeviceType, List<DeviceHandler>> deviceHandlersByDeviceType = new() {
            {DeviceType.TX, new() {DeviceHandler.Battery, DeviceHandler.TrackedDevice, DeviceHandler.Emitter, DeviceHandler.Haptic, }},

            {DeviceType.RX, new() {DeviceHandler.Battery, DeviceHandler.TrackedDevice, DeviceHandler.MagneticReceiver, DeviceHandler.Haptic }},

            {DeviceType.HUB, new() {DeviceHandler.HUB_Common, DeviceHandler.HUB_RF, DeviceHandler.HUB_Charging }},
            {DeviceType.LHB, new() {DeviceHandler.HUB_Common, DeviceHandler.HUB_RF, DeviceHandler.HUB_Charging }},
            {DeviceType.Hyperball, new() {DeviceHandler.HUB_Common, DeviceHandler.HUB_RF }},
            {DeviceType.SPI_USB_Bridge, new() { }},
            {DeviceType.RXDepth, new() {DeviceHandler.Battery, DeviceHandler.TrackedDevice, DeviceHandler.MagneticReceiver, DeviceHandler.Haptic, DeviceHandler.DepthCamera }}, 
            {DeviceType.EdgeRF, new() {DeviceHandler.HUB_Common, DeviceHandler.HUB_RF}},

            {DeviceType.USBDongle, new() {}}, // These types are treated as "HUB" for now, as they act through the dongle
            
            { DeviceType.Basic, new() {}},
        };

        public static List<DeviceHandler> GetDeviceHandlers(DeviceType deviceType) {
            // A device type that has no entry in the dictionary throws KeyNotFoundException.
            return deviceHandlersByDeviceType[deviceType];
        }
    }
