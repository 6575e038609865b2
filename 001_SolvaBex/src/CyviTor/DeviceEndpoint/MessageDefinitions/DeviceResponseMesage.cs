/*
 * Packs a response header into one byte: bits 0 to 4 hold the response UID (0 to 31), bit 5 says
 * whether a message follows, and bits 6 to 7 hold the response code. FromMessage and WriteToSpan
 * are inverses, and both require exactly one byte.
 */
using System;

namespace CyviTor.DeviceEndpoint.MessageDefinitions
{
    public ref struct DeviceResponseMesage
    {
        public byte responseUID;
        public bool containsMessage;
        public DeviceResponseCode deviceResponseCode;

        public DeviceResponseMesage(byte responseUID, bool containsMessage, DeviceResponseCode deviceResponseCode)
        {
            this.responseUID = responseUID;
            this.containsMessage = containsMessage;
            this.deviceResponseCode = deviceResponseCode;
        }

        public static DeviceResponseMesage FromMessage(DeviceMessageGroup.Message message)
        {
            Span<byte> rawData = message.messageData;
            if(rawData.Length != 1)
            {
                throw new ArgumentException("Invalid rawData length for DeviceResponseMessage");
            }

            // Example: 0xA3 (1010_0011) gives UID 3, containsMessage true and code 2.
            byte responseUID = (byte)(rawData[0] & 0b0001_1111);
            bool containsMessage = ((rawData[0] & 0b0010_0000)>>5 > 0) ? true : false; // just testing bit 5
            DeviceResponseCode deviceResponseCode = (DeviceResponseCode)((rawData[0] & 0b1100_0000) >> 6); // just testing bit 6 and 7

            return new DeviceResponseMesage(responseUID, containsMessage, deviceResponseCode);
        }

        public void WriteToSpan(scoped Span<byte> span)
        {
            if (span.Length != 1)
            {
                throw new ArgumentException("Invalid messageData length for DeviceResponseMessage");
            }

            // A code above 3 would shift past bit 7, and the byte cast would cut it off.
            span[0] = (byte)((responseUID & 0b0001_1111) | ((containsMessage ? 1 : 0) << 5) | ((int)deviceResponseCode << 6));
        }
    }
}
