using System;
using System.Buffers;
using System.Drawing;
using System.Numerics;
using System.Reflection.Metadata;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using Newtonsoft.Json;

// Span<byte> is very fast and supports slicing and not making copies of the data, most of the functions are static and lack useful organization so probably worth refactoring
// pay attention regarding the timestamp being in 64us units because its easy to forget and can cause time drifting errors

namespace CyviTor.DeviceEndpoint.MessageDefinitions;

// This file contains the class DeviceMessageGroup, which is used to encapsulate multiple
// messages from the BRAREVEL ecosystem into a single packet. Because BRAREVEL must support BLE transport, the message
// group is limited to 255 bytes. This class also contains the descriptions of the messages which can be
// contained within a message group. It is neccesary to know about the message group to MARSHALL message packet reads.
public ref struct DeviceMessageGroup {

    // Messages from the VR/tracking system are encapsulate with this struct, with a message type and data payload.
    // Messages should always be exactly sized and correct.
    // As a result, the length parameter is redundant for parsing but is useful for robustness
    public ref struct Message {
        public const int DEVICE_GROUP_MESSAGE_HEADER_SIZE = 2;
        public int messageSize;
        public byte messageType;
        public Span<byte> messageData;

        // Used to keep a local cursor location for read/write methods
        private int currentReaderPosition;
        
        /// <summary>
        /// On failure remainingSpan stays equal to initialSpan and message is not modified. On
        /// success the data aliases the input buffer and nothing is copied.
        /// </summary>
        public static bool TryParseFromSpan(Span<byte> initialSpan, out Span<byte> remainingSpan, scoped ref Message message) {
            remainingSpan = initialSpan;
            if (initialSpan.Length < DEVICE_GROUP_MESSAGE_HEADER_SIZE) {
                return false;
            }

            // The wire header is [length][type]. The length counts only the payload, not these 2
            // bytes.
            byte messageLength = initialSpan[0];
            byte messageType = initialSpan[1];
            
            if (initialSpan.Length < messageLength + DEVICE_GROUP_MESSAGE_HEADER_SIZE) {
                return false;
            }

            message =
                new Message(messageType, initialSpan.Slice(DEVICE_GROUP_MESSAGE_HEADER_SIZE, messageLength));
            remainingSpan = initialSpan.Slice(DEVICE_GROUP_MESSAGE_HEADER_SIZE + messageLength);

            return true;
        }

        /// <summary>
        /// messageSize is cast to byte. With ignoreTooLargeError, a payload over 255 bytes gives a
        /// truncated size, for example 300 becomes 44.
        /// </summary>
        public Message(byte messageType, Span<byte> data, bool ignoreTooLargeError = false) {
            currentReaderPosition = 0;
            if(data.Length > 255 && !ignoreTooLargeError) {
                throw new Exception($"MesageGroup Message length too large ({data.Length})");
            }
            this.messageType = messageType;
            this.messageData = data;
            this.messageSize = (byte)data.Length;
        }

        public Message(DeviceMessageType messageType, Span<byte> data = default) : this((byte)messageType, data) { }

        /// <summary>
        /// Writes [size][type][payload] and returns 2 + size. Throws if the buffer is short.
        /// </summary>
        public int WriteToSpan(scoped Span<byte> outputBuffer, bool ignoreTooLargeError = false) {
            if(outputBuffer.Length < 2 + this.messageSize)
                throw new Exception("WriteToSpan outputBuffer not large enough to accomodate message!");

            if(messageSize>255 && !ignoreTooLargeError) {
                throw new Exception($"MesageGroup Message length too large ({messageSize})");
            }


            outputBuffer[0] = (byte)this.messageSize;
            outputBuffer[1] = this.messageType;
            this.messageData.CopyTo(outputBuffer.Slice(2));

            return this.messageSize + 2;
        }

        // Reset the cursor to the beginning of the data buffer
        public void ResetReader() {
            currentReaderPosition = 0;
        }

        /// <summary>
        /// Every Read and Write advances the single shared cursor. Reads use the machine's byte
        /// order and throw if they would go past the end of messageData.
        /// </summary>
        public float ReadFloat() {
            currentReaderPosition += 4;
            return BitConverter.ToSingle(messageData.Slice(currentReaderPosition-4));
        }

        public byte ReadByte() {
            currentReaderPosition += 1;
            return messageData[currentReaderPosition-1];
        }

        public sbyte ReadSByte()
        {
            currentReaderPosition += 1;
            return (sbyte)messageData[currentReaderPosition-1];
        }

        public ushort ReadUInt16() {
            currentReaderPosition += 2;
            return BitConverter.ToUInt16(messageData.Slice(currentReaderPosition-2));
        }

        public short ReadInt16() {
            currentReaderPosition += 2;
            return BitConverter.ToInt16(messageData.Slice(currentReaderPosition-2));
        }
        
        public uint ReadUInt32() {
            currentReaderPosition += 4;
            return BitConverter.ToUInt32(messageData.Slice(currentReaderPosition-4));
        }

        public int ReadInt32() {
            currentReaderPosition += 4;
            return BitConverter.ToInt32(messageData.Slice(currentReaderPosition-4));
        }

        // Read a specific number of bytes from the message's internal cursor into the supplied buffer
        public void ReadBytes(int numBytes, scoped Span<byte> buffer) {
            messageData.Slice(currentReaderPosition, numBytes).CopyTo(buffer);
            currentReaderPosition += numBytes;
        }

        public int ReaderGetNumberBytesRemaining() {
            return messageData.Length - currentReaderPosition;
        }

        public int GetTotalMessageSize() {
            return 2 + this.messageSize;
        }

        public void WriteFloat(float emmitTimeSeconds) {
            if(!BitConverter.TryWriteBytes(messageData.Slice(currentReaderPosition), emmitTimeSeconds)) {
                throw new Exception("Failed to write float to buffer");
            }
            currentReaderPosition += 4;
        }

        public void WriteUInt16(ushort value) {
            if(!BitConverter.TryWriteBytes(messageData.Slice(currentReaderPosition), value)) {
                throw new Exception("Failed to write UInt16 to buffer");
            }
            currentReaderPosition += 2;
        }

        public void WriteInt16(short value) {
            if(!BitConverter.TryWriteBytes(messageData.Slice(currentReaderPosition), value)) {
                throw new Exception("Failed to write Int16 to buffer");
            }
            currentReaderPosition += 2;
        }

        public void WriteUInt32(uint value) {
            if(!BitConverter.TryWriteBytes(messageData.Slice(currentReaderPosition), value)) {
                throw new Exception("Failed to write UInt32 to buffer");
            }
            currentReaderPosition += 4;
        }

        
        public void WriteInt32(int value) {
            if(!BitConverter.TryWriteBytes(messageData.Slice(currentReaderPosition), value)) {
                throw new Exception("Failed to write Int32 to buffer");
            }
            currentReaderPosition += 4;
        }

        public void WriteBytes(Span<byte> data) {
            data.CopyTo(messageData.Slice(currentReaderPosition));
            currentReaderPosition += data.Length;
        }
        public void WriteByte(byte data) {
            messageData[currentReaderPosition] = data;
            currentReaderPosition += 1;
        }

        public void WriteBool(bool value) {
            messageData[currentReaderPosition] = value ? (byte)1 : (byte)0;
            currentReaderPosition += 1;
        }

        public bool ReadBool() {
            currentReaderPosition += 1;
            return messageData[currentReaderPosition - 1] > 0;
        }

        public void ReaderAdvance(int numBytes) {
            // The target position must stay within (0, Length], so an advance that lands exactly
            // on 0 throws as well.
            if(currentReaderPosition + numBytes > messageData.Length || currentReaderPosition + numBytes <= 0) {
                throw new IndexOutOfRangeException("ReaderAdvance out of bounds");
            }
            currentReaderPosition += numBytes;
        }

        public Span<byte> ReadSpan(int numBytes) {
            Span<byte> toReturn = messageData.Slice(currentReaderPosition, numBytes);
            currentReaderPosition += numBytes;
            return toReturn;
        }

        public ulong ReadUInt64()
        {
            currentReaderPosition += 8;
            return BitConverter.ToUInt64(messageData.Slice(currentReaderPosition-8));
        }

        public long ReadInt64()
        {
            currentReaderPosition += 8;
            return BitConverter.ToInt64(messageData.Slice(currentReaderPosition-8));
        }

        /// <summary>
        /// Reads X, Y, Z as three consecutive floats, 12 bytes in total.
        /// </summary>
        public Vector3 ReadVector() {
            var retVal = Vector3.Zero;
            retVal.X = ReadFloat();
            retVal.Y = ReadFloat();
            retVal.Z = ReadFloat();
            return retVal;
        }

        /// <summary>
        /// Reads a "smallest three" quaternion of ceil((2 + 3 * bits) / 8) bytes, a little-endian
        /// bit stream: a 2-bit index of the largest component, then the other three in X, Y, Z, W
        /// order as signed bits-wide values scaled to +-1/sqrt(2). The largest component is
        /// rebuilt as positive (the sender negates the quaternion to make it so). bits up to 20.
        /// </summary>
        public Quaternion ReadCompressedQuaternion(int bits) {
            int byteCount = (2 + 3 * bits + 7) / 8;
            ulong packed = 0;
            for (int i = 0; i < byteCount; i++) {
                packed |= (ulong)ReadByte() << (8 * i);
            }
            int largestIndex = (int)(packed & 3);
            packed >>= 2;
            float scale = 1f / MathF.Sqrt(2) / ((1 << (bits - 1)) - 1);
            Span<float> components = stackalloc float[4];
            float sumOfSquares = 0;
            for (int i = 0; i < 4; i++) {
                if (i == largestIndex) continue;
                // Shifting the field to the top and back sign-extends it.
                long value = (long)(packed << (64 - bits)) >> (64 - bits);
                packed >>= bits;
                components[i] = value * scale;
                sumOfSquares += components[i] * components[i];
            }
            components[largestIndex] = MathF.Sqrt(1 - sumOfSquares);
            return new Quaternion(components[0], components[1], components[2], components[3]);
        }
    }

    [Obsolete("Please use CreateFromExistingPacket or CreateFromScratch instead. THIS WILL FAIL")]
    public DeviceMessageGroup() {
        throw new InvalidOperationException("Please create a DeviceMessageGroup using the static methods CreateFromExistingPacket or CreateFromScratch");
    }

    /// <summary>
    /// rawData is the part of wholeBuffer written so far. It always starts at wholeBuffer[0] and
    /// grows as messages are added.
    /// </summary>
    private DeviceMessageGroup(Span<byte> wholeBuffer, Span<byte> rawData) {
        this.wholeBuffer = wholeBuffer;
        this.rawData = rawData;
    }
    // Hide the constructor since this class should only be instsantiated
    // using the read/reconstitute.. methods.
    // This implies that the "Device Message Group" bytearray is preformed
    // and that this class is just distinguishing the parts of it.

    // Recall that message group does NOT include the firmware header of length. Since
    // by definition DeviceMessageGroups are less than 256 bytes, no such header is needed

    private Span<byte> wholeBuffer { get; init; }

    // private fields to hide the underlying byte array

    // Headers of a DeviceMessageGroup are 6 bytes total:
    // Byte 0: Size of entire message in bytes (max of 255 including the buffer bytes)
    // Bytes 1-4: Device ID of the device sending the message, which can be a 32 bit identifier
    // Byte 5: Request UID, which is a 5 bit identifier used to correlate requests to replies and whether a response is needed
    private Span<byte> rawData { get; set; }

    public const int DEVICE_GROUP_HEADER_SIZE = 6;
    public const int MAX_DCH_MESSAGE_SIZE = 240;
    
    // Return the size (number of bytes) of the entire device message group
    public byte dataSize { get => rawData[0]; set => rawData[0] = value; }

    /// <summary>
    /// The device ID is stored little-endian in bytes 1-4.
    /// </summary>
    public uint deviceID { get {
            return (uint)(rawData[1] | rawData[2] << 8 | rawData[3] << 16 | rawData[4] << 24);
        } set {
            rawData[1] = (byte)(value & 0xFF);
            rawData[2] = (byte)((value >> 8) & 0xFF);
            rawData[3] = (byte)((value >> 16) & 0xFF);
            rawData[4] = (byte)((value >> 24) & 0xFF);
        } }


    public bool responseNeeded {
        get {
            // Bit 0 of byte 5 is the response flag. Bits 1-5 hold requestUID, and bits 6-7 are
            // kept unchanged by both setters.
            return (rawData[5] & 0b00000001) > 0;
        }
        set {
            if (value) {
                rawData[5] |= 0b00000001;
            } else {
                rawData[5] &= 0b11111110;
            }
        }
    }

    public byte requestUID {
        get {
            return (byte)((rawData[5] & 0b00111110) >> 1);
        }
        set {
            rawData[5] &= 0b11000001; // Clear the bits
            // Only the low 5 bits of the value are kept, so UIDs from 0 to 31 are stored, and 32
            // wraps to 0.
            rawData[5] |= (byte)((value & 0b00011111) << 1);
        }
    }

    public ref struct MessageIterator {
        public MessageIterator(Span<byte> messagesBytes) {
            currentDataPosition = messagesBytes;
        }

        /// <summary>
        /// Gets the next message in the group.
        /// </summary>
        /// <returns>True if a message was read, false if we reached the end of the group</returns>
        public bool GetNext(ref DeviceMessageGroup.Message message) {
            return Message.TryParseFromSpan(currentDataPosition, out currentDataPosition, ref message);

        }

        /// <summary>
        /// Return the number of bytes remaining in the unparsed part of the message group.
        /// </summary>
        /// <returns>THe number of bytes remaining in hte unparsed part of the message group.</returns>
        public int GetRemainingBytes() {
            return currentDataPosition.Length;
        }
        private Span<byte> currentDataPosition;
    }

    public MessageIterator GetMessages() {
        // Throws if dataSize claims more bytes than rawData holds after the header.
        return new MessageIterator(this.rawData.Slice(DEVICE_GROUP_HEADER_SIZE, dataSize));
    }

    public static DeviceMessageGroup CreateFromExistingPacket(Span<byte> exisitingPacket) {
        if (exisitingPacket.Length < DEVICE_GROUP_HEADER_SIZE) {
            throw new ArgumentException("Data is too short to be a valid message group");
        }
        // For a received packet both spans are the whole packet, so AddMessage cannot fit anything
        // more into it.
        var toReturn = new DeviceMessageGroup(exisitingPacket, exisitingPacket);
        // The packet length must be exactly 6 plus the size byte. For example, a size byte of 10
        // requires a 16-byte span.
        if (toReturn.dataSize + DEVICE_GROUP_HEADER_SIZE != toReturn.GetCurrentGroupTOTALSize()) {
            throw new ArgumentException("Message group size field does not match data length");
        }
        return toReturn;
    }

    public static DeviceMessageGroup CreateFromScratch(uint deviceID, Span<byte> buffer) {
        if (buffer.Length < DEVICE_GROUP_HEADER_SIZE) {
            throw new ArgumentException("Buffer is too short create a valid message group");
        }
        if (buffer.Length > 255) {
            throw new ArgumentException("Buffer is too large!");
        }
        // The caller's buffer is capped at 255 bytes so the size fields fit in a byte. The header
        // is zeroed through the property setters.
        return new DeviceMessageGroup(buffer, buffer.Slice(0, DEVICE_GROUP_HEADER_SIZE)) { dataSize = 0, deviceID = deviceID, responseNeeded = false, requestUID = 0 };
    }


    public static DeviceMessageGroup CreateFromScratchWithACK(uint deviceID, byte requestUID, Span<byte> buffer) {
        if (buffer.Length < DEVICE_GROUP_HEADER_SIZE) {
            throw new ArgumentException("Buffer is too short create a valid message group");
        }
        if (buffer.Length > 255) {
            throw new ArgumentException("Buffer is too large!");
        }

        return new DeviceMessageGroup(buffer, buffer.Slice(0, DEVICE_GROUP_HEADER_SIZE)) { dataSize = 0, deviceID = deviceID, responseNeeded = true, requestUID = requestUID };
    }


    public DeviceMessageGroup AddMessage(Message message) {
        // A group that needs a response may carry only one message, and that message must be added
        // first.
        if (responseNeeded) {
            if (dataSize > 0) {
                throw new InvalidOperationException("Request MessageGroups can only contain 1 sub packets");
            }
        }

        int msgGroupSize = message.messageSize + 2;

        if (wholeBuffer.Length - rawData.Length < msgGroupSize) {
            throw new Exception("Message can not fit in the DeviceMessageGroup buffer");
        }
        else {
            // The message is written directly after the bytes used so far, then rawData and
            // dataSize are extended by the same amount.
            message.WriteToSpan(wholeBuffer.Slice(this.rawData.Length));
        }

       this.rawData = wholeBuffer.Slice(0, this.rawData.Length + msgGroupSize);
       this.dataSize += (byte)msgGroupSize;
       return this;
    }

    public Span<byte> AsSpan() {
        // The limit of 240 bytes is checked only here at send time, not when messages are added,
        // so a group can be built larger than it can be sent.
        if(this.rawData.Length > MAX_DCH_MESSAGE_SIZE) {
            throw new InvalidOperationException("MessageGroup is too large to be sent");
        }
        return this.rawData;
    }

    public int GetCurrentGroupTOTALSize() {
        return rawData.Length;
    }
}
