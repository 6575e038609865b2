/*
 * Keeps RF hubs supplied with radio channels and device slots, and sends broadcast messages
 * through every connected hub. A background worker waits on an auto-reset event for up to 5
 * seconds, runs one recalculation pass, then sleeps 500 ms. Each pass holds a lock on the instance
 * and runs in a fixed order: it clears hubs that are disconnected or disabled, picks channels for
 * ready hubs, trims hubs that hold too many devices, reassigns devices that need RF, and finally
 * submits pending slot changes for every hub. Channel choice shares a stack-allocated map of
 * claimed channels between its manual and automatic passes, and reuses one scratch array.
 * Broadcasting serializes the message into a pooled buffer and sends it from a task, one hub after
 * another.
 */
using SolvaBex.DeviceCommunication.RoleHandlers.RF;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static SolvaBex.DeviceCommunication.RoleHandlers.RF.RemoteDeviceIDs;

namespace SolvaBex.GameEnvironment.Handlers
{
    //https://www.cypress.com/file/130641/download
    public class RFGlobalController
    {
        /// <summary>
        /// The first manual-channel search skips these, and automatic selection scores them 99,
        /// just below the 100 given to forbidden or claimed channels.
        /// </summary>
        public static readonly int[] ADVERTISING_CHANNELS = { 1, 6, 15 };
        // Channel 0 stands for RF turned off, so no hub is given it as a channel
        public static readonly int[] FORBIDDEN_CHANNELS = { 0, 1 };

        /// <summary>
        /// Within this file it serves only as the lower bound, in milliseconds, of the random pause
        /// between hub sends in BroadcastMessageToHubs.
        /// </summary>
        public const int MAX_RF_DEVICES_PER_HUB = 10;
        public const int MAX_RF_DEVICES_PER_HUB_TO_IGNORE_EVENING_OUT = 4;

        public const int CHANNEL_START = 0;
        public const int CHANNEL_END_JAPAN = 20;
        public const int CHANNEL_END_WORLD = 17;
        /// <summary>
        /// With an end of 20 this is 21, so channel-indexed arrays cover channels 0 to 20 and can
        /// hold the Japan-only channels even when a hub may only use up to 17.
        /// </summary>
        public const int CHANNEL_COUNT_MAX = CHANNEL_END_JAPAN + 1;

        /// <summary>
        /// Thresholds for automatic hubs: a hub leaves its current channel only if that channel
        /// scores at least 1 and the hub's worst past success rate is at most 95, and then only if
        /// some channel scores more than 0.5 lower.
        /// </summary>
        public const float MIN_CHANNEL_ENERGY_TO_CONSIDER_AN_AUTO_CHANGE = 1f;
        public const float MIN_CHANNEL_ENERGY_DIFFERENCE_TO_CHANGE = 0.5f;
        public const float MIN_CHANNEL_SUCCESS_RATE_TO_CHANGE_CHANNEL = 95f;

        /// <summary>
        /// Static, so every instance shares it; it is incremented atomically and sent as a byte, so
        /// IDs repeat every 256 broadcasts.
        /// </summary>
        private static int lastHUBBroadcastMessageID = 0;

        /// <summary>
        /// Returns 20 when Japan-only channels are allowed and 17 otherwise; IsChannelForbidden
        /// treats anything above this as forbidden.
        /// </summary>
        public static int GetChannelEndDependingOnRegulatoryData(bool japanAllowed)
        {
            if (!japanAllowed)
                return CHANNEL_END_WORLD;
            return CHANNEL_END_JAPAN;
        }

        /// <summary>
        /// Each call starts another worker thread on the same event; the thread is a background
        /// thread, so it does not keep the process alive.
        /// </summary>
        public void Initialize()
        {
            RFGlobalControllerThread = new Thread(RFGlobalControllerWorker);
            RFGlobalControllerThread.IsBackground = true;
            RFGlobalControllerThread.Name = "RF Global Controller Thread";
            RFGlobalControllerThread.Start();

            MasterLogger.Info("RF Global Controller initialized");
        }

        /// <summary>
        /// The loop never exits; an exception is logged and the next pass still runs.
        /// </summary>
        private void RFGlobalControllerWorker()
        {
            while (true)
            {
                try
                {
                    //Once RF channel is recalculated, a cycle of updates is going to be sent
                    //therefore it's important to limit how often the recalculation happens
                    //so that it gets enough time to complete the update cycle
                    recalculationEvent.WaitOne(5000);
                    // Runs whether the event was set or the 5 second wait timed out, so channels
                    // and slots are re-checked at least every 5.5 seconds.
                    RecalculateAllHUBStuff();
                }
                catch (Exception ex)
                {
                    MasterLogger.Error("Error in RF Global Controller: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    // The pause also follows failed passes, so a repeating exception cannot spin
                    // the loop; a trigger that arrives during the pause stays set and ends the
                    // next wait at once.
                    Thread.Sleep(500);
                }
            }
        }

        public bool IsChannelForAdvertising(int channel)
        {
            return ADVERTISING_CHANNELS.Contains(channel);
        }

        public bool IsChannelForbidden(int channel, bool isJapanAllowed)
        {
            // A channel is forbidden if it is listed in FORBIDDEN_CHANNELS (0, RF off, among them) or
            // lies above the regional end: 17 normally, 20 when Japan-only channels are allowed.
            return FORBIDDEN_CHANNELS.Contains(channel) || channel > GetChannelEndDependingOnRegulatoryData(isJapanAllowed);
        }

        /// <summary>
        /// Several triggers before the worker next waits collapse into one pass, because an
        /// auto-reset event holds only one signal.
        /// </summary>
        public void TriggerHUBRecalculation()
        {
            MasterLogger.Info("HUB RF recalculation triggered");
            recalculationEvent.Set();
        }

        /// <summary>
        /// Public and locked on the instance, so a direct call cannot overlap a pass on the worker
        /// thread.
        /// </summary>
        public void RecalculateAllHUBStuff()
        {
            lock (this)
            {
                // Hubs are found by role, not by device type; devices that need RF are every
                // enabled device with remoteConnectionNeeded set.
                List<GameEnvironmentDevice> allHUBDevices = StaticData.gameEnvironmentHandler.GetDevicesWithFilter((p) => p.roles.Contains(DeviceHandler.HUB_RF)).ToList();
                List<GameEnvironmentDevice> devicesThatRequireRF = StaticData.gameEnvironmentHandler.GetDevicesWithFilter((device) => device.remoteConnectionNeeded && device.Enabled).ToList();

                // Runs on all hubs before filtering, so hubs that dropped out free their slots and
                // have RF turned off before devices are handed out again.
                CleanNonActiveHUBs(allHUBDevices);

                var readyHUBDevices = allHUBDevices.Where((device) => device.Enabled == true && device.Status == GameEnvironmentDevice.DeviceStatus.Connected).ToList();

                // Channels come first because RecalculateHUBDevices reads
                // AssignedChannelSettings.RFenabled, set here, to decide whether a hub is emptied
                // or filled.
                RecalculateHUBChannels(readyHUBDevices);
                // Trimming comes before reassignment, so devices cut from a crowded hub stay in
                // the to-assign set and are placed on the least loaded hub in the same pass.
                CleanActiveHUBsIfDistributionIsVeryUneven(readyHUBDevices, devicesThatRequireRF);
                RecalculateHUBDevices(readyHUBDevices, devicesThatRequireRF);

                // Goes over all hubs, including inactive ones, so slots emptied by
                // CleanNonActiveHUBs are sent too; the earlier steps only mark slots as needing an
                // update.
                foreach (var hub in allHUBDevices)
                {
                    var hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];
                    hubHandler.RemoteDeviceIDs.SubmitChangesIfNeccesary();
                }
            }
        }

        //Clean HUBs that have more devices assigned than is specified
        private void CleanActiveHUBsIfDistributionIsVeryUneven(List<GameEnvironmentDevice> readyHUBDevices, List<GameEnvironmentDevice> devicesThatRequireRF)
        {
            // Fair share per hub, rounded up: 7 devices on 3 ready hubs gives ceil(2.33) = 3. With
            // 0 devices the limit is 0 and every filled slot is cleared; with no ready hubs the
            // loop below does not run.
            int hubActualLimit = (int)Math.Ceiling((float)devicesThatRequireRF.Count / (float)readyHUBDevices.Count);

            foreach (var hub in readyHUBDevices)
            {
                HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];

                int usedSlots = 0;

                // Filled slots are counted in array order, so the first hubActualLimit filled
                // slots are kept and any later ones are emptied.
                for (int i = 0; i < hubHandler.RemoteDeviceIDs.Value.deviceIDs.Length; i++)
                {
                    if (!hubHandler.RemoteDeviceIDs.Value.deviceIDs[i].IsEmpty)
                    {
                        usedSlots++;
                        if (usedSlots > hubActualLimit)
                        {
                            MasterLogger.Info($"HUB {hub.deviceID} has too many devices assigned ({usedSlots} > {hubActualLimit}). Setting slot as empty...");
                            hubHandler.RemoteDeviceIDs.Value.deviceIDs[i].SetEmpty();
                            // Only marks the change; it is sent when RecalculateAllHUBStuff calls
                            // SubmitChangesIfNeccesary at the end of the pass.
                            hubHandler.RemoteDeviceIDs.MarkAsUpdateNeeded();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties every slot of a hub that is not connected or not enabled, and turns its RF off,
        /// so its devices go back into the pool for other hubs.
        /// </summary>
        private void CleanNonActiveHUBs(List<GameEnvironmentDevice> allHUBDevices)
        {
            foreach (var hub in allHUBDevices)
            {
                //Device not active
                if (hub.Status != GameEnvironmentDevice.DeviceStatus.Connected || hub.Enabled == false)
                {
                    //Clean it up
                    HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];
                    for (int i = 0; i < hubHandler.RemoteDeviceIDs.Value.deviceIDs.Length; i++)
                    {
                        if (!hubHandler.RemoteDeviceIDs.Value.deviceIDs[i].IsEmpty)
                        {
                            hubHandler.RemoteDeviceIDs.Value.deviceIDs[i].SetEmpty();
                            hubHandler.RemoteDeviceIDs.MarkAsUpdateNeeded();
                        }
                    }
                    // Changes are submitted only when DisableRF returns true.
                    if (hubHandler.AssignedChannelSettings.Value.DisableRF())
                        hubHandler.AssignedChannelSettings.SubmitChanges();
                }
            }
        }

        /// <summary>
        /// Builds the set of device IDs that need RF, removes each one already held in a valid slot
        /// of an RF-enabled hub, and empties slots that are stale, duplicated or use the wrong
        /// protocol; the IDs that remain go to the least loaded RF-enabled hub.
        /// </summary>
        private void RecalculateHUBDevices(List<GameEnvironmentDevice> readyHUBDevices, List<GameEnvironmentDevice> devicesThatRequireRF)
        {
            // The set is a field reused between passes, so it is cleared first or IDs from the
            // last pass would be assigned again.
            hubRecalculation_UIDsToAssign.Clear();

            //Get devices that need RF
            for (int i = 0; i < devicesThatRequireRF.Count; i++)
            {
                GameEnvironmentDevice device = devicesThatRequireRF[i];
                hubRecalculation_UIDsToAssign.Add(device.deviceID);
            }

            for (int i = 0; i < readyHUBDevices.Count; i++)
            {
                //Remove devices that are assigned to the right HUBs
                HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)readyHUBDevices[i].hanlderByRole[DeviceHandler.HUB_RF];

                // Reads the assigned settings that RecalculateHUBChannels just wrote, so a hub
                // that got channel 0 because no channel was free loses all its devices here.
                if (!hubHandler.AssignedChannelSettings.Value.RFenabled)
                {
                    //If the HUB is turned off now, clear the HUB:
                    for (int j = 0; j < hubHandler.RemoteDeviceIDs.Value.deviceIDs.Length; j++)
                    {
                        if (!hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].IsEmpty)
                        {
                            hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].SetEmpty();
                            hubHandler.RemoteDeviceIDs.MarkAsUpdateNeeded();
                        }
                    }
                }
                else
                {
                    //If a HUB is assigned incorrectly, invalidate it ("Wireless protocol")
                    for (int j = 0; j < hubHandler.RemoteDeviceIDs.Value.deviceIDs.Length; j++)
                    {
                        if (!hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].IsEmpty)
                        {
                            // A slot whose ID matches no known device is left here; the next loop
                            // empties it, because such an ID is never in the to-assign set.
                            if (StaticData.gameEnvironmentHandler.TryGetDeviceByID(hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].deviceID, out GameEnvironmentDevice deviceObject))
                            {
                                // GetWirelessProtocolForDevice returns the environment's preferred
                                // protocol, so changing that setting empties every slot holding
                                // the old protocol, and those devices are reassigned in the same
                                // pass.
                                if (hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].protocol != GetWirelessProtocolForDevice(deviceObject))
                                {
                                    hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].SetEmpty();
                                    hubHandler.RemoteDeviceIDs.MarkAsUpdateNeeded();
                                }
                            }
                        }
                    }

                    for (int j = 0; j < hubHandler.RemoteDeviceIDs.Value.deviceIDs.Length; j++)
                    {
                        if (!hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].IsEmpty)
                        {
                            // Remove returns false when the ID is not needed or was already
                            // claimed by an earlier slot or hub, so a device held twice keeps only
                            // its first slot in hub order.
                            if (hubRecalculation_UIDsToAssign.Remove(hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].deviceID) == false)
                            {
                                hubHandler.RemoteDeviceIDs.Value.deviceIDs[j].SetEmpty();
                                hubHandler.RemoteDeviceIDs.MarkAsUpdateNeeded();
                            }
                        }
                    }
                }
            }

            // Each remaining device goes to the RF-enabled hub with the fewest used slots; the
            // strict less-than keeps the earliest hub on a tie, so hubs with 2, 1 and 1 used slots
            // pick the second.
            foreach (var uid in hubRecalculation_UIDsToAssign)
            {
                bool wasAssigned = false;

                HUB_RX_RoleHandler? hubToAssignTo = null;
                int hubSelectedScore = int.MaxValue;
                for (int i = 0; i < readyHUBDevices.Count; i++)
                {
                    HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)readyHUBDevices[i].hanlderByRole[DeviceHandler.HUB_RF];
                    if (hubHandler.AssignedChannelSettings.Value.RFenabled)
                    {
                        int usedSlots = hubHandler.RemoteDeviceIDs.Value.GetNumUsedSlots();
                        if (usedSlots < hubSelectedScore)
                        {
                            hubSelectedScore = usedSlots;
                            hubToAssignTo = hubHandler;
                        }
                    }
                }

                // Null only when no ready hub has RF enabled.
                if (hubToAssignTo == null)
                {
                    MasterLogger.Warn($"No HUBs available to assign device {uid}");
                    continue;
                }

                // Takes the first empty slot of the chosen hub; if that hub has none, the device
                // is logged below and skipped for this pass.
                for (int i = 0; i < hubToAssignTo.RemoteDeviceIDs.Value.deviceIDs.Length; i++)
                {
                    if (hubToAssignTo.RemoteDeviceIDs.Value.deviceIDs[i].IsEmpty)
                    {
                        // The new slot gets the same preferred protocol that the check above
                        // compares against, so it is kept in the next pass.
                        hubToAssignTo.RemoteDeviceIDs.Value.deviceIDs[i].SetNewValues(uid, true, StaticData.gameEnvironmentHandler.gameEnvironmentSettings.preferredWirelessProtocol);
                        hubToAssignTo.RemoteDeviceIDs.MarkAsUpdateNeeded();
                        wasAssigned = true;
                        break;
                    }
                }

                if (!wasAssigned)
                {
                    MasterLogger.Warn($"No available RF slots for device {uid}");
                }
            }
        }

        /// <summary>
        /// The argument is not read; every device gets the environment's preferred protocol.
        /// </summary>
        private SingleRemoteDeviceID.WirelessProtocol GetWirelessProtocolForDevice(GameEnvironmentDevice value)
        {
            return StaticData.gameEnvironmentHandler.gameEnvironmentSettings.preferredWirelessProtocol;
        }

        /// <summary>
        /// Pairs a channel with a score so Array.Sort can order channels from lowest to highest
        /// score; a null argument compares as smaller.
        /// </summary>
        private class ChannelWithPower : IComparable
        {
            public int channel;
            public float power;

            public int CompareTo(object? obj)
            {
                if (obj == null) return 1;
                ChannelWithPower experimentalChannelToSortCat = obj as ChannelWithPower;
                return this.power.CompareTo(experimentalChannelToSortCat.power);
            }
        }
        /// <summary>
        /// Scratch array reused for every hub and every pass; sorting reorders its entries, so each
        /// hub first rewrites every entry's channel and score by index.
        /// </summary>
        private ChannelWithPower[] tempChannelsWithPower = new ChannelWithPower[RFGlobalController.CHANNEL_COUNT_MAX];

        /// <summary>
        /// Two passes share channelsUsed: first each hub with a forced manual channel claims it, or
        /// the nearest free one; then each automatic hub keeps its channel or picks the
        /// lowest-scoring free one. Manual hubs therefore always claim channels before automatic
        /// hubs.
        /// </summary>
        private void RecalculateHUBChannels(List<GameEnvironmentDevice> readyHUBDevices)
        {
            //Channel 0 stands for channel turned off
            //Channels of the HUBs are also capped, so that they don't interfere between each other
            Span<bool> channelsUsed = stackalloc bool[RFGlobalController.CHANNEL_COUNT_MAX];

            foreach (var hub in readyHUBDevices)
            {
                HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];
                Subscribable<RFChannelSettings> RFChannelSettings = hubHandler.RFChannelSettings;
                // A hub with RF disabled in its own settings is assigned channel 0 with RF off.
                if (RFChannelSettings.Value.RFenabled)
                {
                    // Automatic hubs do nothing in this pass; they are handled in the second loop.
                    if (RFChannelSettings.Value.forceManualChannel)
                    {
                        byte channelSelected = RFChannelSettings.Value.manualChannel;
                        // If the manual channel is taken, the search moves upward and wraps to 0
                        // after the last channel. The first search skips used, advertising and
                        // forbidden channels.
                        if (channelsUsed[channelSelected])
                        {
                            // A free manual channel is taken as is. When it is taken, the search
                            // moves upward: with channel 5 claimed, 6 is skipped as an advertising
                            // channel and 7 is used if it is free and not forbidden.
                            channelSelected = (byte)((channelSelected + 1) % CHANNEL_COUNT_MAX);
                            while (channelsUsed[channelSelected] || IsChannelForAdvertising(channelSelected) || IsChannelForbidden(channelSelected, hubHandler.RFChannelSettings.Value.allowJapanOnlyChannels))
                            {
                                channelSelected++;
                                if (channelSelected >= CHANNEL_COUNT_MAX)
                                    channelSelected = 0;

                                // Coming back to the manual channel means every channel was
                                // claimed, forbidden or for advertising, so the second search
                                // allows advertising channels.
                                if (channelSelected == RFChannelSettings.Value.manualChannel)
                                {
                                    channelSelected = (byte)((RFChannelSettings.Value.manualChannel + 1) % CHANNEL_COUNT_MAX);
                                    while (channelsUsed[channelSelected] || IsChannelForbidden(channelSelected, hubHandler.RFChannelSettings.Value.allowJapanOnlyChannels))
                                    {
                                        channelSelected++;
                                        if (channelSelected >= CHANNEL_COUNT_MAX)
                                            channelSelected = 0;

                                        if (channelSelected == RFChannelSettings.Value.manualChannel)
                                        {
                                            // Both searches failed, so RF is turned off for this
                                            // hub and nothing is claimed.
                                            MasterLogger.Error($"No channel available for device {hub.deviceID}");
                                            if (hubHandler.AssignedChannelSettings.Value.SetNewValues(0, false)) //Zero will HUB to not think about radio
                                                hubHandler.AssignedChannelSettings.SubmitChanges();
                                            // Jumps past claiming the channel, so a hub that got
                                            // no channel reserves nothing for later hubs.
                                            goto SkipHUBthisCycle;
                                        }
                                    }
                                }
                            }
                        }

                        // Changes are submitted only when SetNewValues returns true.
                        if (hubHandler.AssignedChannelSettings.Value.SetNewValues(channelSelected,true))
                            hubHandler.AssignedChannelSettings.SubmitChanges();

                        // Claimed so later manual hubs and the automatic pass skip it.
                        channelsUsed[channelSelected] = true;
                    }
                }
                else
                {
                    if (hubHandler.AssignedChannelSettings.Value.SetNewValues(0, false)) //Zero will HUB to not think about radio
                        hubHandler.AssignedChannelSettings.SubmitChanges();
                }
            SkipHUBthisCycle:
                ;
            }
            foreach (var hub in readyHUBDevices)
            {
                // Rewrites every entry by index, undoing the previous hub's sort and clearing its
                // scores.
                for (int i = 0; i < tempChannelsWithPower.Length; i++)
                {
                    if (tempChannelsWithPower[i] == null)
                        tempChannelsWithPower[i] = new ChannelWithPower();

                    tempChannelsWithPower[i].channel = i;
                    tempChannelsWithPower[i].power = 0;
                }

                HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];
                Subscribable<RFChannelSettings> RFChannelSettings = hubHandler.RFChannelSettings;
                Subscribable<MeasuredChannelEnergy> MeasuredChannelEnergy = hubHandler.MeasuredChannelEnergy;

                // Only automatic hubs with RF enabled take part; manual hubs were settled in the
                // first pass.
                if (RFChannelSettings.Value.RFenabled && !RFChannelSettings.Value.forceManualChannel)
                {
                    // Measured energy is used only after more than 5 valid RSSI samples and at
                    // least one energy sample; until then every score starts at 0 and only the
                    // penalties below decide.
                    if (hubHandler.validRSSISamples > 5 && MeasuredChannelEnergy.Value.samplesTaken > 0)
                    {
                        int x = 0;
                        for (byte i = CHANNEL_START; i < RFGlobalController.CHANNEL_COUNT_MAX; i++)
                        {
                            // Reads one value per channel from data, so data needs at least 21
                            // points; the byte cast drops the fraction, so 3.7 becomes 3.
                            tempChannelsWithPower[i].power = (byte)MeasuredChannelEnergy.Value.data[x].Y;
                            x++;
                        }
                    }
                    else
                    {
                        for (byte i = CHANNEL_START; i < RFGlobalController.CHANNEL_COUNT_MAX; i++)
                        {
                            tempChannelsWithPower[i].power = 0;
                        }
                    }

                    // Penalties: forbidden and claimed channels score 100, a claimed channel adds
                    // 5 to each neighbour, and advertising channels score 99. A claimed channel 8
                    // raises 7 and 9 by 5, unless a later step in this loop overwrites them.
                    for (byte i = CHANNEL_START; i < RFGlobalController.CHANNEL_COUNT_MAX; i++)
                    {
                        if (IsChannelForbidden(i, hubHandler.RFChannelSettings.Value.allowJapanOnlyChannels))
                        {
                            tempChannelsWithPower[i].power = 100;
                        }
                        else if (channelsUsed[i])
                        {
                            if (i > CHANNEL_START)
                            {
                                tempChannelsWithPower[i - 1].power += 5;
                            }

                            tempChannelsWithPower[i].power = 100;

                            // Stops at 20 so i + 1 stays inside the 21-entry array.
                            if (i < RFGlobalController.CHANNEL_END_JAPAN)
                            {
                                tempChannelsWithPower[i + 1].power += 5;
                            }
                        }
                        else if (IsChannelForAdvertising(i))
                        {
                            tempChannelsWithPower[i].power = 99;
                        }
                    }

                    // The current channel can only be kept if RF is on, no earlier hub in this
                    // pass claimed it, and it is not forbidden; otherwise a new channel is chosen
                    // below.
                    if (hubHandler.AssignedChannelSettings.Value.RFenabled
                        && !channelsUsed[hubHandler.AssignedChannelSettings.Value.channel]
                        && !IsChannelForbidden(hubHandler.AssignedChannelSettings.Value.channel, hubHandler.RFChannelSettings.Value.allowJapanOnlyChannels))
                    {
                        float currentChannelPower = tempChannelsWithPower[hubHandler.AssignedChannelSettings.Value.channel].power;

                        // Example: a current score of 3 and a worst success rate of 90 lead to a
                        // change only if some channel scores below 2.5. A score below 1 or a
                        // success rate above 95 keeps the channel.
                        if (currentChannelPower >= MIN_CHANNEL_ENERGY_TO_CONSIDER_AN_AUTO_CHANGE
                            && hubHandler.calculatedStats.Value.worstSuccessRateInThePast <= MIN_CHANNEL_SUCCESS_RATE_TO_CHANGE_CHANNEL)
                        {
                            bool isWorthChanging = false;

                            for (int i = CHANNEL_START; i < RFGlobalController.CHANNEL_COUNT_MAX; i++)
                            {
                                // Claimed and forbidden channels score at least 100, so in
                                // practice only a free channel scoring enough lower makes a change
                                // worthwhile.
                                if (tempChannelsWithPower[hubHandler.AssignedChannelSettings.Value.channel].power - tempChannelsWithPower[i].power > MIN_CHANNEL_ENERGY_DIFFERENCE_TO_CHANGE)
                                {
                                    isWorthChanging = true;
                                    break;
                                }
                            }

                            if (!isWorthChanging)
                            {
                                // Kept, and claimed so later automatic hubs avoid it.
                                channelsUsed[hubHandler.AssignedChannelSettings.Value.channel] = true;
                                continue;
                            }

                        }
                        else
                        {
                            channelsUsed[hubHandler.AssignedChannelSettings.Value.channel] = true;
                            continue;
                        }
                    }

                    // Sorts from lowest to highest score; Array.Sort is not stable, so channels
                    // with equal scores may come in any order.
                    Array.Sort(tempChannelsWithPower);

                    bool channelAssigned = false;
                    // Takes the first free channel that is not forbidden in score order, so an
                    // advertising channel scoring 99 is used only when no better free channel is
                    // left.
                    for (int i = CHANNEL_START; i < CHANNEL_COUNT_MAX; i++)
                    {
                        int channel = tempChannelsWithPower[i].channel;
                        if (!IsChannelForbidden(channel, hubHandler.RFChannelSettings.Value.allowJapanOnlyChannels) && !channelsUsed[channel])
                        {
                            MasterLogger.Info($"New auto channel for device {hub.deviceID} is {channel}");
                            if (hubHandler.AssignedChannelSettings.Value.SetNewValues((byte)channel, true))
                                hubHandler.AssignedChannelSettings.SubmitChanges();
                            channelsUsed[channel] = true;
                            channelAssigned = true;
                            break;
                        }
                    }
                    // No free channel was left, so RF is turned off for this hub until a later
                    // pass finds one.
                    if (!channelAssigned)
                    {
                        MasterLogger.Error($"No auto channel available for device {hub.deviceID}");
                        if (hubHandler.AssignedChannelSettings.Value.SetNewValues(0, false)) //Zero will HUB to not think about radio
                            hubHandler.AssignedChannelSettings.SubmitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// True when the channel lies within separationWidth of any advertising channel, inclusive:
        /// channel 3 with width 2 is close to channel 1.
        /// </summary>
        private bool IsCloseToAdvertisingChannel(int channelToUse, int separationWidth)
        {
            for (int i = 0; i < ADVERTISING_CHANNELS.Length; i++)
            {
                if (Math.Abs(ADVERTISING_CHANNELS[i] - channelToUse) <= separationWidth)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks the neighbours within separationWidth on both sides, not the channel itself, and
        /// ignores any outside 0 to 20; channel 0 with width 2 checks only 1 and 2.
        /// </summary>
        private bool AreCloseByChannelsInUse(int channelToUse, Span<bool> channelsUsed, int separationWidth)
        {
            for (int i = -separationWidth; i <= separationWidth; i++)
            {
                if (i != 0)
                {
                    int testedChannel = channelToUse + i;
                    if (testedChannel >= 0 && testedChannel < CHANNEL_COUNT_MAX)
                    {
                        if (channelsUsed[testedChannel])
                            return true;
                    }
                        
                }
            }
            return false;
        }

        public void BroadcastMessageToHubs(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message messageParsed)
        {
            // One ID per broadcast, sent by every hub, so the same message carries the same ID on
            // all of them.
            int nextRandomUID = Interlocked.Increment(ref lastHUBBroadcastMessageID);

            // Hubs are found by role, as in RecalculateAllHUBStuff, so every device type with the hub RF
            // role is reached.
            var allHUBDevices = StaticData.gameEnvironmentHandler.GetDevicesWithFilter((p) => p.roles.Contains(DeviceHandler.HUB_RF) && p.Status == GameEnvironmentDevice.DeviceStatus.Connected).ToList();

            // Thrown on the caller's thread, before any buffer is rented.
            if (allHUBDevices.Count == 0)
                throw new Exception("No HUB devices connected when trying to broadcast message");

            // Rents two bytes beyond messageSize; the pool may hand out a larger array, so
            // totalSize marks how much of it holds the message.
            byte[] bufferArray = ArrayPool<byte>.Shared.Rent(messageParsed.messageSize + 2);

            // Serialized on the caller's thread; the task reads only the buffer and its size, not
            // messageParsed.
            int totalSize = messageParsed.WriteToSpan(bufferArray, false);

            Task.Run(() =>
            {
                try
                {
                    CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message = default;

                    Span<byte> resultSpan;

                    // Parses the buffer back into a local message for sending; the result of the
                    // parse is not checked.
                    CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message.TryParseFromSpan(bufferArray.AsSpan(0, totalSize), out resultSpan, ref message);

                    foreach (var hub in allHUBDevices)
                    {
                        // Checked again because the list is a snapshot, and a hub can disconnect
                        // during the pauses between sends.
                        if (hub.Status == GameEnvironmentDevice.DeviceStatus.Connected)
                        {
                            HUB_RX_RoleHandler hubHandler = (HUB_RX_RoleHandler)hub.hanlderByRole[DeviceHandler.HUB_RF];
                            if (hubHandler != null)
                            {
                                hubHandler.SendSingleMessageBroadcastMessage(message, (byte)nextRandomUID);

                                // Pauses 10 to 49 ms after each hub send.
                                Thread.Sleep(Random.Shared.Next(MAX_RF_DEVICES_PER_HUB, 50));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MasterLogger.Error("Error while broadcasting message to HUBs: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    // Returned in finally so the buffer goes back to the pool even if a send
                    // throws; it is cleared first, so the pool hands out no old message bytes.
                    ArrayPool<byte>.Shared.Return(bufferArray, true);
                }
            });
        }

        private Thread RFGlobalControllerThread;
        /// <summary>
        /// Starts unsignaled, so the first pass runs after the 5 second timeout unless
        /// TriggerHUBRecalculation is called sooner.
        /// </summary>
        private AutoResetEvent recalculationEvent = new AutoResetEvent(false);
        /// <summary>
        /// Holds the IDs still waiting for a slot during RecalculateHUBDevices; reused and cleared
        /// on every pass.
        /// </summary>
        private HashSet<uint> hubRecalculation_UIDsToAssign = new HashSet<uint>(100);
    }
}
