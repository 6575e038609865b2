/*
 * Handles the RF side of a hub device: it decodes telemetry and channel status packets into
 * subscribable values for charts and stats, and sends channel, remote device ID and RF settings
 * back to the device. Telemetry enters through HandleHUB_RF_Telemetry into hubTelemetryData, and
 * UpdateCalculatedStats then derives overall and per-slot figures and keeps a short history of the
 * worst success rate. Channel status reports are averaged over the last 30 reports into
 * MeasuredChannelEnergy. Edits to the settings subscribables, and each new device session, start
 * background tasks that write the settings to the device and log the result. The remaining classes
 * are the data shapes those subscribables hold.
 */
using SolvaBex.GameEnvironment.Handlers;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

namespace SolvaBex.DeviceCommunication.RoleHandlers.RF
{
    [DeviceRole(DeviceHandler.HUB_RF)]
    public class HUB_RX_RoleHandler : BASE_DeviceRoleHandler
    {
        /// <summary>
        /// Counts channel status reports handled since the last session start; it is not touched by
        /// telemetry packets.
        /// </summary>
        public long validRSSISamples = 0;

        [SubscribableDetails(false, SubscribableItemType.LocalSetting, SubscribableUIControl.Chart)]
        public Subscribable<MeasuredChannelEnergy> MeasuredChannelEnergy = new Subscribable<MeasuredChannelEnergy>(new MeasuredChannelEnergy());

        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Chart)]
        public Subscribable<ByDevicePacketSuccessRate> SucessRatePerDevice = new Subscribable<ByDevicePacketSuccessRate>(new ByDevicePacketSuccessRate());
        public Subscribable<HUB_RF_CalculatedStats> calculatedStats = new Subscribable<HUB_RF_CalculatedStats>(new HUB_RF_CalculatedStats());

        [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined)]
        public Subscribable<RFChannelSettings> RFChannelSettings = new Subscribable<RFChannelSettings>(new RFChannelSettings());

        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.NotDefined)]
        public Subscribable<AssignedChannelSettings> AssignedChannelSettings = new Subscribable<AssignedChannelSettings>(new AssignedChannelSettings());

        [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.NotDefined)]
        public Subscribable<RemoteDeviceIDs> RemoteDeviceIDs = new Subscribable<RemoteDeviceIDs>(new RemoteDeviceIDs());

        public Subscribable<HUB_RF_Telemetry> hubTelemetryData = new Subscribable<HUB_RF_Telemetry>(new HUB_RF_Telemetry());

        [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined)]
        public Subscribable<HUB_RF_Settings> hubRFSettings = new Subscribable<HUB_RF_Settings>(new HUB_RF_Settings());

        /// <summary>
        /// Holds up to 30 per-report arrays of 21 channel use fractions, and MeasuredChannelEnergy
        /// is averaged over them; once full, the oldest array is reused for the next report.
        /// </summary>
        CircularBuffer<float[]> channelUseTimeHistory = new CircularBuffer<float[]>(30);
        /// <summary>
        /// The lowest nonzero per-slot success rate of each telemetry packet, for the last 15
        /// packets; its minimum becomes worstSuccessRateInThePast.
        /// </summary>
        public CircularBuffer<float> successRateHistoryWorstInAllDevices = new CircularBuffer<float>(15);
        /// <summary>
        /// The last OK state of each of the 10 slots, so good/bad RF events are logged only when a
        /// slot crosses the 75% line and not on every packet; all start as false.
        /// </summary>
        bool[] okDevices = new bool[10];

        public HUB_RX_RoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
            // Keeps manualChannel between 0 and the last allowed channel, whose bound depends on
            // whether Japan-only channels are allowed.
            RFChannelSettings.AddValidationHandler((a) =>
            {
                a.Value.manualChannel = Math.Clamp(a.Value.manualChannel, (byte)0, (byte)RFGlobalController.GetChannelEndDependingOnRegulatoryData(RFChannelSettings.Value.allowJapanOnlyChannels));
            });
            // Any change to the channel settings makes the global RF controller recalculate hub
            // channels.
            RFChannelSettings.RegisterLocalOnChangeEvent((a) =>
            {
                StaticData.RFGlobalController.TriggerHUBRecalculation();
            });

            // Each handler below sends its settings to the device in a background task whenever
            // the matching subscribable changes locally.
            AssignedChannelSettings.RegisterLocalOnChangeEvent(OnAssignedChannelSettingsEdited);
            RemoteDeviceIDs.RegisterLocalOnChangeEvent(OnRemoteDeviceIDsSettingsEdited);

            hubRFSettings.RegisterLocalOnChangeEvent(OnHUBRFSettingsEdited);
        }

        /// <summary>
        /// Two lengths are accepted: 10 mini packets of 21 bytes each give 210, and with the extra
        /// 2-byte empty-conversation count each one is 23 bytes, giving 230; the length alone
        /// decides which layout is parsed.
        /// </summary>
        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_HUB_RF_TELEMETRY, new int[] { 210, 230 })]
        public void HandleHUB_RF_Telemetry(DeviceMessageGroup.Message message)
        {
            // Reading starts from the beginning of the payload, since the parse expects the fields
            // from offset 0.
            message.ResetReader();

            hubTelemetryData.Value.ParseFromPacket(ref message, message.messageData.Length == 230);
            hubTelemetryData.SubmitChanges();

            // Stats are rebuilt from the new telemetry at once, so they always match the packet
            // just submitted.
            UpdateCalculatedStats();
        }

        /// <summary>
        /// Sums all 10 slots into overall figures, sets per-slot OK rate and RSSI points for the
        /// chart, logs slots whose OK state flipped, and feeds the worst-rate history.
        /// </summary>
        void UpdateCalculatedStats()
        {
            // A fresh object is filled and then assigned to calculatedStats, so figures from the
            // previous packet are not carried over.
            var selectedDeviceCalculatedStats = new HUB_RF_CalculatedStats();

            var totalRFConversationAttempts = 0;
            var totalRFConversationsOK = 0;
            var totalPacketsSent = 0;
            var totalPacketsReceived = 0;

            var totalEmptyRFConversations = 0;

            selectedDeviceCalculatedStats.sumGaveUp = 0;
            selectedDeviceCalculatedStats.sumRetries = 0;

            int sumRSSI = 0;
            int numRSSIsCounted = 0;
            for (int i = 0; i < hubTelemetryData.Value.miniPackets.Length; i++)
            {
                var tMetricPacket = hubTelemetryData.Value.miniPackets[i];
                totalRFConversationAttempts += tMetricPacket.totalRFConversationAttempts;
                totalRFConversationsOK += tMetricPacket.totalRFConversationsOK;
                totalPacketsSent += tMetricPacket.packetsSent;
                totalPacketsReceived += tMetricPacket.packetsReceived;
                totalEmptyRFConversations += tMetricPacket.emptyRXConversations;
                selectedDeviceCalculatedStats.sumGaveUp += tMetricPacket.numGaveUp;
                selectedDeviceCalculatedStats.sumRetries += tMetricPacket.numRetries;
                // A zero RSSI is left out of the average, so slots with no reading do not pull it
                // down; if no slot has one the overall RSSI is 0.
                if(tMetricPacket.averageRSSI > 0)
                {
                    sumRSSI += tMetricPacket.averageRSSI;
                    numRSSIsCounted++;
                }
            }

            // Both percentages are whole numbers and default to 100 when there were no attempts;
            // for example 200 attempts with 50 empty gives a free time of 25%, and 150 OK gives a
            // success rate of 75%.
            selectedDeviceCalculatedStats.overallFreeTimePercent = MathF.Round((totalRFConversationAttempts > 0) ? (100f * totalEmptyRFConversations / totalRFConversationAttempts) : 100f);
            selectedDeviceCalculatedStats.overallPacketSuccessRate = MathF.Round((totalRFConversationAttempts > 0) ? (100f * totalRFConversationsOK / totalRFConversationAttempts) : 100f);
            selectedDeviceCalculatedStats.overallRSSI = MathF.Round(numRSSIsCounted > 0 ? (sumRSSI / (float)numRSSIsCounted) : 0f);

            calculatedStats.Value = selectedDeviceCalculatedStats;

            float worstSuccessRateThisTime = 100f;
            // Loops over the 10 chart slots and indexes miniPackets, okDevices and deviceIDs by
            // the same slot number, so all these arrays must keep a length of at least 10.
            for (int i = 0; i < SucessRatePerDevice.Value.OKrate.Length; i++)
            {
                var tMetricPacket = hubTelemetryData.Value.miniPackets[i];
                // A slot with no attempts gets 0%, unlike the overall rate, which defaults to
                // 100%.
                SucessRatePerDevice.Value.OKrate[i].Y = (tMetricPacket.totalRFConversationAttempts > 0) ? (100f * tMetricPacket.totalRFConversationsOK / tMetricPacket.totalRFConversationAttempts) : 0f;


                var oldValue = okDevices[i];
                // Above 75 counts as OK, so exactly 75% is NOT OK.
                var newValue = SucessRatePerDevice.Value.OKrate[i].Y > 75f;
                if (oldValue != newValue)
                {
                    okDevices[i] = newValue;
                    if (newValue)
                    {
                        MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.GoodRFDetected);
                    }
                    else
                    {
                        MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.BadRFDetected);

                    }
                    MasterLogger.Info($"HUB {device.deviceID} RF Device {i + 1} ({RemoteDeviceIDs.Value.deviceIDs[i].deviceID}) is now {(newValue ? "OK" : "NOT OK")} with success rate {SucessRatePerDevice.Value.OKrate[i].Y}%");
                }

                SucessRatePerDevice.Value.RSSI[i].Y = tMetricPacket.averageRSSI;

                // Slots at 0%, including those with no attempts, are ignored; if every slot is at
                // 0 the value pushed stays 100.
                if (SucessRatePerDevice.Value.OKrate[i].Y > 0 && SucessRatePerDevice.Value.OKrate[i].Y < worstSuccessRateThisTime)
                    worstSuccessRateThisTime = SucessRatePerDevice.Value.OKrate[i].Y;
            }

            successRateHistoryWorstInAllDevices.PushFront(worstSuccessRateThisTime);
            // The minimum over the last 15 packets, rounded to one decimal, is written into the
            // object assigned above, before both subscribables are submitted.
            calculatedStats.Value.worstSuccessRateInThePast = (float)Math.Round(GetWorstSuccessRateInBuffer(), 1);

            calculatedStats.SubmitChanges();
            SucessRatePerDevice.SubmitChanges();
        }

        /// <summary>
        /// Returns the lowest value in the history, or 100 when the history is empty.
        /// </summary>
        float GetWorstSuccessRateInBuffer()
        {
            float result = 100f;
            foreach(var i in successRateHistoryWorstInAllDevices)
            {
                if (i < result)
                    result = i;
            }
            return result;
        }

        /// <summary>
        /// The 25-byte payload is a 4-byte sample count followed by one byte for each of the 21
        /// channels.
        /// </summary>
        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_HUB_RF_CHANNEL_STATUS_REPORT, new int[] { 25 })]
        public void HandleHUB_RF_ChannelStatusReport(DeviceMessageGroup.Message message)
        {
            message.ResetReader();

            MeasuredChannelEnergy.Value.samplesTaken = message.ReadUInt32();

            float[] newUseTimes;
            // When the history holds 30 arrays, the oldest one is removed and refilled rather than
            // allocating a new array; until then a new 21-entry array is made.
            if (channelUseTimeHistory.Count() == channelUseTimeHistory.Capacity)
            {
                newUseTimes = channelUseTimeHistory.Back();
                channelUseTimeHistory.PopBack();
            }
            else
            {
                newUseTimes = new float[21];
            }

            for (int i = 0; i < newUseTimes.Length; i++)
            {
                // Each byte is scaled to a fraction from 0 to 1; for example 51 becomes 0.2.
                newUseTimes[i] = message.ReadByte() / 255f;
            }

            channelUseTimeHistory.PushFront(newUseTimes);

            // Each channel's value is the mean of its fractions across all held reports, as a
            // percentage; with two reports of 0.2 and 0.4 the channel shows 30.
            for (int i = 0; i < MeasuredChannelEnergy.Value.data.Length; i++)
            {
                float sum = 0;
                foreach (var v in channelUseTimeHistory)
                {
                    sum += v[i];
                }
                MeasuredChannelEnergy.Value.data[i].Y = 100f * sum / channelUseTimeHistory.Count();
            }

            validRSSISamples++;

            MeasuredChannelEnergy.SubmitChanges();
        }

        /// <summary>
        /// Wraps an already built message for broadcast: the payload is one UID byte followed by
        /// the message bytes, and only the written part of the 232-byte buffer is sent.
        /// </summary>
        public void SendSingleMessageBroadcastMessage(DeviceMessageGroup.Message message, byte randomUID)
        {
            Span<byte> body = stackalloc byte[232];
            body[0] = randomUID;
            int posOut = 1;
            // WriteToSpan returns the number of bytes written, which moves the end of the payload
            // past the copied message.
            posOut += message.WriteToSpan(body.Slice(posOut), false);

            var bcastMessage = new Message(DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SEND_BROADCAST_DIRECT_TO_DCH, body.Slice(0, posOut));
            device.SendMessage(bcastMessage);
        }

        /// <summary>
        /// Logs the channel change at once, then sends the enabled flag and channel number to the
        /// device on a background task, so the change handler does not wait for the device's reply.
        /// </summary>
        void OnAssignedChannelSettingsEdited(Subscribable<AssignedChannelSettings> subscribable)
        {
            MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.RFHUB_ChannelChange);

            var asyncCall = new Task(() =>
            {
                try
                {
                    // The two-byte payload is the RF enabled flag as 1 or 0, followed by the
                    // channel.
                    Span<byte> payload = stackalloc byte[2];
                    payload[0] = (byte)(subscribable.Value.RFenabled ? 1 : 0);
                    payload[1] = subscribable.Value.channel;

                    var msg = new Message(DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_CHANNEL, payload);
                    // Waits with a one second timeout and a count of 3 passed to the send call;
                    // both a failed send and any non-OK response code are logged as errors.
                    var success = device.SendMessageAndAwaitResponse(msg, out DeviceResponseCode responseCode, out var err, out var returnPayload, TimeSpan.FromSeconds(1), 3);
                    if (!success || responseCode != DeviceResponseCode.OK)
                    {
                        MasterLogger.Error($"Failed to set RFChannel settings for device {device.deviceID}! Response code: " + responseCode.ToString());
                    }
                    else
                    {
                        MasterLogger.Info($"RFChannel settings for device {device.deviceID} written with channel {subscribable.Value.channel} and RF enabled: {subscribable.Value.RFenabled}");
                    }

                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Failed to set RFChannel settings for device {device.deviceID}! Exception: " + ex.Message);
                }
            });
            asyncCall.Start();
        }

        void OnRemoteDeviceIDsSettingsEdited(Subscribable<RemoteDeviceIDs> subscribable)
        {
            MasterLogger.LogEvent(device.deviceID, MasterLogger.MasterLoggerEventType.RFHUB_RemoteDeviceIDsChange);

            var asyncCall = new Task(() =>
            {
                try
                {
                    // Hardware ID 11 and up takes a protocol byte for each slot, so the payload is
                    // 6 bytes per slot (60 in all) rather than 5 (50 in all).
                    bool rfv2 = device.commonRoleHandler.versionInfo.Value.hardwareId >= 11;
                    var msg = new Message(DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_DEVICEIDS, stackalloc byte[((rfv2)?6:5)*10]);
                    // All 10 slots are always sent in order, including empty ones, as a 4-byte ID,
                    // a bool and, on newer hardware, the protocol byte.
                    for (int i = 0; i < 10; i++)
                    {
                        msg.WriteUInt32(subscribable.Value.deviceIDs[i].deviceID);
                        msg.WriteBool(subscribable.Value.deviceIDs[i].enabled);
                        if(rfv2)
                            msg.WriteByte((byte)subscribable.Value.deviceIDs[i].protocol);
                    }

                    var success = device.SendMessageAndAwaitResponse(msg, out DeviceResponseCode responseCode, out var err, out var returnPayload, TimeSpan.FromSeconds(1), 3);
                    if (!success || responseCode != DeviceResponseCode.OK)
                    {
                        MasterLogger.Error($"Failed to set RemoteDeviceIDsSettings for device {device.deviceID}! Response code: " + responseCode.ToString());
                    }
                    else
                    {
                        MasterLogger.Info($"RemoteDeviceIDsSettings for device {device.deviceID} written");
                    }

                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Failed to set RemoteDeviceIDsSettings for device {device.deviceID}! Exception: " + ex.Message);
                }
            });
            asyncCall.Start();
        }

        /// <summary>
        /// Sends the energy detection flag as 1 or 0 and the threshold as two bytes, with the same
        /// timeout, response check and logging as the other setting writes.
        /// </summary>
        public void OnHUBRFSettingsEdited(Subscribable<HUB_RF_Settings> subscribable)
        {
            var asyncCall = new Task(() =>
            {
                try
                {
                    var msg = new Message(DeviceMessageType.DCH_MESSAGE_TYPE_HUB_SET_RF_SETTINGS, stackalloc byte[2]);
                    msg.WriteByte((byte)(subscribable.Value.energyDetectionEnabled ? 1 : 0));
                    msg.WriteByte(subscribable.Value.energyDetectionThreshold);
                    var success = device.SendMessageAndAwaitResponse(msg, out DeviceResponseCode responseCode, out var err, out var returnPayload, TimeSpan.FromSeconds(1), 3);
                    if (!success || responseCode != DeviceResponseCode.OK)
                    {
                        MasterLogger.Error($"Failed to set HUB RF settings for device {device.deviceID}! Response code: " + responseCode.ToString());
                    }
                    else
                    {
                        MasterLogger.Info($"HUB RF settings for device {device.deviceID} written with energy detection enabled: {subscribable.Value.energyDetectionEnabled} and threshold: {subscribable.Value.energyDetectionThreshold}");
                    }

                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Failed to set HUB RF settings for device {device.deviceID}! Exception: " + ex.Message);
                }
            });
            asyncCall.Start();
        }

        /// <summary>
        /// A new session starts with the device's RF state unknown, so the hub channels are
        /// recalculated, all three settings are sent again from their stored values, and the RSSI
        /// sample count restarts at zero.
        /// </summary>
        public override void OnNewDeviceSessionStarted()
        {
            StaticData.RFGlobalController.TriggerHUBRecalculation();
            OnAssignedChannelSettingsEdited(AssignedChannelSettings);
            OnRemoteDeviceIDsSettingsEdited(RemoteDeviceIDs);
            OnHUBRFSettingsEdited(hubRFSettings);

            validRSSISamples = 0;
        }

        public class HUB_RF_Telemetry
        {
            /// <summary>
            /// Indexed by slot and filled at construction, so parsing and stats never meet a null
            /// entry.
            /// </summary>
            public HUB_RF_TelemetryMiniPacket[] miniPackets = new HUB_RF_TelemetryMiniPacket[10]; //10 slots for a full HUB

            public HUB_RF_Telemetry()
            {
                for (int i = 0; i < miniPackets.Length; i++)
                {
                    miniPackets[i] = new HUB_RF_TelemetryMiniPacket();
                }
            }

            /// <summary>
            /// Finds the mini packet for a device by its position among used slots: slots that are
            /// disabled or have ID 0 are skipped and do not count. For example, with slot 0 empty
            /// and the ID in slot 2, the result is miniPackets[1]. Returns null when the ID is not
            /// found, the list is null or the index is out of range.
            /// </summary>
            public HUB_RF_TelemetryMiniPacket GetObjectByDeviceIDAndRemoteInfo(uint deviceIDToLookup, RemoteDeviceIDs remoteDeviceIDs)
            {
                int result = -1;
                bool found = false;

                if(remoteDeviceIDs != null)
                {
                    for (int i = 0; i < remoteDeviceIDs.deviceIDs.Length; i++)
                    {
                        //Empty slots do not count towards this index
                        if (!remoteDeviceIDs.deviceIDs[i].enabled || remoteDeviceIDs.deviceIDs[i].deviceID == 0)
                            continue;

                        result++;

                        //If we found the device ID we are looking for, exit out with the result index stored
                        if (remoteDeviceIDs.deviceIDs[i].deviceID == deviceIDToLookup)
                        {
                            found = true;
                            break;
                        }
                    }
                }

                // Covers a device that is not listed, a null list, and a position past the 10 mini
                // packets.
                if (!found || result < 0 || result >= miniPackets.Length)
                    return null;
                return miniPackets[result];
            }

            /// <summary>
            /// The 10 mini packets are read one after another from the same reader, so they must
            /// appear in slot order in the payload.
            /// </summary>
            public void ParseFromPacket(ref DeviceMessageGroup.Message message, bool includesNewFields)
            {
                for(int i=0; i<miniPackets.Length; i++)
                {
                    miniPackets[i].ParseFromPacket(ref message, includesNewFields);
                }
            }

            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < miniPackets.Length; i++)
                {
                    sb.Append("Subchannel ").Append(i).Append(": ").AppendLine(miniPackets[i].ToString());
                }

                return sb.ToString();
            }


            /// <summary>
            /// Counters of one slot as reported by the device; they are overwritten by each
            /// telemetry packet and not accumulated here.
            /// </summary>
            public class HUB_RF_TelemetryMiniPacket
            {
                public ushort totalRFConversationAttempts;
                public ushort totalRFConversationsOK;
                public ushort emptyRXConversations;
                public byte averageRSSI;
                public ushort packetsSent;
                public ushort packetsReceived;
                public ushort numRetries;
                public ushort numGaveUp;
                public ushort numQueueDroppedTX;
                public ushort numQueueDroppedRX;
                public int numTXBytes;
                public int numRXBytes;

                /// <summary>
                /// The field order matches the wire layout, which differs from the declaration
                /// order: averageRSSI is the third field, and emptyRXConversations, when present,
                /// is the last.
                /// </summary>
                public void ParseFromPacket(ref DeviceMessageGroup.Message message, bool includesNewFields)
                {
                    totalRFConversationAttempts = message.ReadUInt16();
                    totalRFConversationsOK = message.ReadUInt16();
                    averageRSSI = message.ReadByte();
                    packetsSent = message.ReadUInt16();
                    packetsReceived = message.ReadUInt16();
                    numRetries = message.ReadUInt16();
                    numGaveUp = message.ReadUInt16();
                    numQueueDroppedTX = message.ReadUInt16();
                    numQueueDroppedRX = message.ReadUInt16();
                    // The byte counts come as 16-bit values in units of 10 bytes, so 123 becomes
                    // 1230; int keeps the scaled value from overflowing.
                    numTXBytes = message.ReadUInt16() * 10;
                    numRXBytes = message.ReadUInt16() * 10;
                    // Older 21-byte entries lack this field, so it is set to 0, which makes the
                    // overall free time 0% whenever there were attempts.
                    emptyRXConversations = includesNewFields ? message.ReadUInt16() : (ushort)0;
                }

                public override string ToString()
                {
                    return 
                        $"\tTotal RF Conversations OK (Attempts): {totalRFConversationsOK} ({totalRFConversationAttempts})\n" +
                        $"\tPackets TX/RX: {packetsSent}/{packetsReceived}\t\tTX/RX Bytes: {numTXBytes}/{numRXBytes}\t\tAverage RSSI: {averageRSSI}\n" +
                        $"\tNumber of Retries/Gave Ups: {numRetries}/{numGaveUp}\t\tTX/RX Queue Drops: {numQueueDroppedTX}/{numQueueDroppedRX}\n";
                }
            }
        }
    }

    /// <summary>
    /// Defaults are used until stored settings replace them, and both fields are sent to the device
    /// as one byte each.
    /// </summary>
    public class HUB_RF_Settings
    {
        public bool energyDetectionEnabled = true;
        public byte energyDetectionThreshold = 83;
    }

    /// <summary>
    /// The sums are float even though they are built from 16-bit counters; the percentages and RSSI
    /// are filled in as described in UpdateCalculatedStats.
    /// </summary>
    public class HUB_RF_CalculatedStats
    {
        public float overallRSSI = 0;
        public float overallFreeTimePercent = 100;
        public float overallPacketSuccessRate = 100;
        public float worstSuccessRateInThePast = 100;

        public float sumGaveUp;
        public float sumRetries;
    }

    /// <summary>
    /// Chart data with one point per channel, where X is the channel index and Y is its average use
    /// percentage.
    /// </summary>
    public class MeasuredChannelEnergy
    {
        public uint samplesTaken;
        public float minYValue;
        public Vector2[] data = new Vector2[21];
        /// <summary>
        /// Along with chartTitle, a string read by the chart display; the prefix ties chartType to
        /// the data series.
        /// </summary>
        public string data_chartType = "column";
        public string chartTitle = "RF Channel usage % (lower = better)";

        public MeasuredChannelEnergy()
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = new Vector2(i, 0);
            }
        }
    }

    /// <summary>
    /// Two series over the 10 slots: OK rate as columns and RSSI as a line on a secondary axis,
    /// with X as the slot index.
    /// </summary>
    public class ByDevicePacketSuccessRate
    {
        public float minYValue = 0f;
        public float maxYValue = 100f;
        public string chartTitle = "Packet OK rate % and RSSI";

        public Vector2[] OKrate = new Vector2[10];
        public string OKrate_chartType = "column";
        public bool OKrate_showInLegend = true;
        public Vector2[] RSSI = new Vector2[10];
        public string RSSI_chartType = "line";
        public string RSSI_axisYType = "secondary";
        public bool RSSI_showInLegend = true;

        public ByDevicePacketSuccessRate()
        {
            for (int i = 0; i < OKrate.Length; i++)
            {
                OKrate[i] = new Vector2(i, 0);
                RSSI[i] = new Vector2(i, 0);
            }
        }
    }

    /// <summary>
    /// Local RF channel choices; manualChannel is clamped by the validation handler registered on
    /// the role handler.
    /// </summary>
    public class RFChannelSettings
    {
        public bool forceManualChannel;
        public byte manualChannel;
        public bool allowJapanOnlyChannels;
        public bool RFenabled = true;
    }

    public class AssignedChannelSettings
    {
        public byte channel;

        /// <summary>
        /// Excluded from JSON, which instead carries the formatted LastChange text, shown as
        /// "Never" before the first SetNewValues call.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime lastChangeValue = DateTime.MinValue;
        public string LastChange => lastChangeValue == DateTime.MinValue ? "Never" : lastChangeValue.ToShortTimeString();

        /// <summary>
        /// Always stores both values and stamps the current time, even when nothing changed; the
        /// return value only reports whether the channel or enabled flag differed.
        /// </summary>
        public bool SetNewValues(byte newChannel, bool newRFEnabled)
        {
            var haveValuesChanged = (newChannel != channel) || (newRFEnabled != RFenabled);

            channel = newChannel;
            RFenabled = newRFEnabled;
            lastChangeValue = DateTime.Now;

            return haveValuesChanged;
        }

        /// <summary>
        /// Sets channel 0 with RF off through SetNewValues, so the change time is stamped as well.
        /// </summary>
        public bool DisableRF()
        {
            return SetNewValues(0, false);
        }

        public bool RFenabled = true;
    }

    public class RemoteDeviceIDs
    {
        public SingleRemoteDeviceID[] deviceIDs = new SingleRemoteDeviceID[10];

        public RemoteDeviceIDs()
        {
            for (int i = 0; i < deviceIDs.Length; i++)
            {
                deviceIDs[i] = new SingleRemoteDeviceID();
            }
        }

        /// <summary>
        /// Counts slots that are not empty; a disabled slot with a nonzero ID still counts here,
        /// though the telemetry lookup skips it.
        /// </summary>
        public int GetNumUsedSlots()
        {
            int result = 0;
            for (int i=0; i < deviceIDs.Length; i++)
            {
                if (!deviceIDs[i].IsEmpty)
                    result++;
            }
            return result;
        }

        public class SingleRemoteDeviceID
        {
            public uint deviceID;
            public bool enabled;

            [Newtonsoft.Json.JsonIgnore]
            public bool IsEmpty { get => enabled == false && deviceID == 0; } 

            /// <summary>
            /// Clears the slot and returns whether it was not already empty; the protocol keeps its
            /// value.
            /// </summary>
            public bool SetEmpty()
            {
                var haveValuesChanged = !IsEmpty;

                deviceID = 0;
                enabled = false;

                return haveValuesChanged;
            }

            /// <summary>
            /// Stored as one byte, which is written as is in the device ID message on newer
            /// hardware.
            /// </summary>
            public enum WirelessProtocol : byte
            {
                Prop2MBIT = 0,
                Prop1MBIT = 1,
                Alt1MBIT = 2,
                Alt2MBIT = 3,
                Alt125KBIT = 4,
                Alt500KBIT = 5,
                Prop4MBITWide = 6,
                Prop4MBITThin = 7,
            }
            public WirelessProtocol protocol = WirelessProtocol.Alt2MBIT;

            /// <summary>
            /// Overwrites all three fields and returns true if any of them differed.
            /// </summary>
            public bool SetNewValues(uint newDeviceID, bool newEnabled, WirelessProtocol newProtocol)
            {
                var haveValuesChanged = (newDeviceID != deviceID) || (newEnabled != enabled) || (newProtocol != protocol);

                deviceID = newDeviceID;
                enabled = newEnabled;
                protocol = newProtocol;

                return haveValuesChanged;
            }
        }
    }
}
