/*
 * Turns RF telemetry messages into a published Edge_RF_TelemetryMiniPacket and a derived
 * signal-strength value. Each 19-byte message is parsed field by field into the packet object. The
 * packet's average RSSI byte is then copied into SignalStrength, together with a 0–100 level from
 * GetSignalStrengthFromRSSI, and both subscribables are published in turn.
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

namespace SolvaBex.DeviceCommunication.RoleHandlers.RF;

[DeviceRole(DeviceHandler.Edge_RF)]
public class RF_Edge_RoleHandler : BASE_DeviceRoleHandler
{
    Subscribable<Edge_RF_TelemetryMiniPacket> rfStats = new Subscribable<Edge_RF_TelemetryMiniPacket>(new Edge_RF_TelemetryMiniPacket());
    Subscribable<SignalStrength> signalStrength = new Subscribable<SignalStrength>();

    public RF_Edge_RoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
    {
    }

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_RX_RF_TELEMETRY, [19])]
    public void HandleRX_RF_Telemetry(DeviceMessageGroup.Message message)
    {
        // The reader is reset before the sequential reads in ParseFromPacket, so the fields line
        // up with the 19-byte layout.
        message.ResetReader();

        rfStats.Value.ParseFromPacket(ref message);
        rfStats.SubmitChanges();

        // signalStrengthDBM receives the raw average RSSI byte unchanged, without a sign change.
        signalStrength.Value.signalStrengthDBM = rfStats.Value.averageRSSI;
        signalStrength.Value.signalStrengthLevel = GetSignalStrengthFromRSSI(rfStats.Value.averageRSSI);
        signalStrength.SubmitChanges();
    }

    public static int GetSignalStrengthFromRSSI(byte averageRSSI)
    {
        int minRSSI = 100;      //values above this are reported as 0% signal quality (usable limit)
        int maxRSSI = 40;       //values below this are reported as 100% signal quality (this is a theoretical max)

        // Integer math maps 40 to 100 and 100 to 0: an RSSI of 70 gives 100 - 3000/60 = 50. An
        // RSSI of 30 gives 116 and 200 gives -166, and the clamp below turns those into 100 and 0.
        int signalStrengthPercentage = 100 - (100 * (averageRSSI - maxRSSI) / (minRSSI - maxRSSI));
        signalStrengthPercentage = Math.Max(0, Math.Min(100, signalStrengthPercentage));

        return signalStrengthPercentage;
    }

    public SignalStrength GetSignalStrength() => signalStrength.Value;

    public struct SignalStrength
    {
        public int signalStrengthDBM;
        public int signalStrengthLevel;
    }

    /// <summary>
    /// Mutable class filled in place by ParseFromPacket, then published through rfStats.
    /// </summary>
    public class Edge_RF_TelemetryMiniPacket
    {
        public ushort totalRFConversations;
        public byte averageRSSI;
        public ushort packetsSent;
        public ushort packetsReceived;

        public ushort numRetries;
        public ushort numGaveUp;
        public ushort numQueueDroppedTX;
        public ushort numQueueDroppedRX;

        public int numBytesTX;
        public int numBytesRX;

        /// <summary>
        /// Reads nine ushorts and one RSSI byte, 19 bytes in all, in the order the fields are
        /// declared.
        /// </summary>
        public void ParseFromPacket(ref DeviceMessageGroup.Message message)
        {
            totalRFConversations = message.ReadUInt16();
            averageRSSI = message.ReadByte();
            packetsSent = message.ReadUInt16();
            packetsReceived = message.ReadUInt16();

            numRetries = message.ReadUInt16();
            numGaveUp = message.ReadUInt16();
            numQueueDroppedTX = message.ReadUInt16();
            numQueueDroppedRX = message.ReadUInt16();

            // Byte counts arrive in units of ten, so 123 becomes 1230; the largest, 65535, becomes
            // 655350, which fits in an int.
            numBytesTX = message.ReadUInt16() * 10;
            numBytesRX = message.ReadUInt16() * 10;
        }

        public override string ToString()
        {
            // Builds a tab-indented, three-line summary with paired TX/RX values separated by
            // slashes.
            return
                "\tTotal RF Conversations: " + totalRFConversations.ToString() + "\n" +
                "\tPackets TX/RX: " + packetsSent.ToString() + "/" + packetsReceived.ToString() + "\t\t" +
                "TX/RX Bytes: " + numBytesTX.ToString() + "/" + numBytesRX.ToString() + "\t\t" +
                "Average RSSI: " + averageRSSI.ToString() + "\n" +
                "\tNumber of Retries/Gave Ups: " + numRetries.ToString() + "/" + numGaveUp.ToString() + "\t\t" +
                "TX/RX Queue Drops: " + numQueueDroppedTX.ToString() + "/" + numQueueDroppedRX.ToString() + "\n";
        }
    }
}
