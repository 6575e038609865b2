/*
 * Tracks which connector slots of a charging hub hold a device, using the hub's connected-devices
 * message. The handler walks the payload twice: first to count slot entries and size the slot
 * container, then to mark each slot empty or to copy and parse its device identifier. A running
 * hash of the payload plus the slot count then decides whether anything changed. Only when
 * something did is the number of connected devices unknown to the game environment recounted and
 * the slot container submitted.
 */
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using Newtonsoft.Json;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.HUB_Charging)]
    public class HUB_Charging : BASE_DeviceRoleHandler
    {
        public HUB_Charging(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
        }

        /// <summary>
        /// Slot state built from hub messages, marked as not editable and internal.
        /// </summary>
        [SubscribableDetails(allowEdit: false,
                     type: SubscribableItemType.Internal,
                     UIType: SubscribableUIControl.NotDefined)]
        public Subscribable<HUB_ConnectorSlotContainer> connectorSlots = new Subscribable<HUB_ConnectorSlotContainer>(new HUB_ConnectorSlotContainer());
        /// <summary>
        /// Number of valid connected slots whose first device the game environment cannot find, set
        /// by RecalculateDevicesSeenNotInMaster.
        /// </summary>
        [SubscribableDetails(allowEdit: false,
                     type: SubscribableItemType.Internal,
                     UIType: SubscribableUIControl.NotDefined)]
        public Subscribable<int> numberOfDevicesNotAdded = new Subscribable<int>(0);

        /// <summary>
        /// Colour values exposed as editable remote settings with a colour control.
        /// </summary>
        [SubscribableDetails(allowEdit: true,
                     type: SubscribableItemType.RemoteSetting,
                     UIType: SubscribableUIControl.Color)]
        private Subscribable<string> mainColor = new Subscribable<string>("#960096");
        [SubscribableDetails(allowEdit: true,
                     type: SubscribableItemType.RemoteSetting,
                     UIType: SubscribableUIControl.Color)]
        private Subscribable<string> idleColor = new Subscribable<string>("#141414");
        [SubscribableDetails(allowEdit: true,
                     type: SubscribableItemType.RemoteSetting,
                     UIType: SubscribableUIControl.Color)]
        private Subscribable<string> identifyColor = new Subscribable<string>("#282828");
        [SubscribableDetails(allowEdit: true,
                     type: SubscribableItemType.RemoteSetting,
                     UIType: SubscribableUIControl.Color)]
        private Subscribable<string> activityColor = new Subscribable<string>("#00ff00");

        /// <summary>
        /// Editable remote on/off setting with no specific UI control.
        /// </summary>
        [SubscribableDetails(allowEdit: true,
                     type: SubscribableItemType.RemoteSetting,
                     UIType: SubscribableUIControl.NotDefined)]
        private Subscribable<bool> stealthMode = new Subscribable<bool>(false);

        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_CHARGING_HUB_CONNECTED_DEVICES, null)]
        public void HandleHUB_Charging_ConnectedDevices(DeviceMessageGroup.Message message)
        {
            // The payload is a run of slot entries: one status byte, followed, only when that byte
            // is 1, by a device identifier whose first byte encodes its device count. Any other
            // status value makes a one-byte empty slot. This first pass only counts entries.
            int count = 0;
            message.ResetReader();
            while (message.ReaderGetNumberBytesRemaining() > 0)
            {
                int isConnected = message.ReadByte();
                if (isConnected == 1)
                {
                    // The count byte has just been read, so skip the rest of the identifier: for a
                    // 5-byte identifier, advance 4.
                    message.ReaderAdvance(DeviceIdentifier.GetByteSizeFromDeviceCount(DeviceIdentifier.GetDeviceCountFromFirstByte(message.ReadByte())) - 1);
                }
                count++;
            }
            // Slots are reallocated only when the count differs, so a hub with an unchanged slot
            // count keeps its slot objects and buffers.
            connectorSlots.Value.SetSlotCount(count);

            int index = 0;
            // Second pass over the same bytes, now filling slots by position.
            message.ResetReader();
            while (message.ReaderGetNumberBytesRemaining() > 0)
            {
                int isConnected = message.ReadByte();
                if (isConnected == 1)
                {
                    int deviceCount = DeviceIdentifier.GetDeviceCountFromFirstByte(message.ReadByte());
                    message.ReaderAdvance(-1); //go back so we have the full device identifier data including device count
                    int deviceIdentifierSize = DeviceIdentifier.GetByteSizeFromDeviceCount(deviceCount);
                    // The span covers the whole identifier, count byte included, which
                    // UpdateSlotAtIndexAsFull copies and parses.
                    Span<byte> deviceIdentifierBytes = message.ReadSpan(deviceIdentifierSize);
                    connectorSlots.Value.UpdateSlotAtIndexAsFull(index, deviceIdentifierBytes);
                }
                else
                {
                    connectorSlots.Value.UpdateSlotAtIndexAsEmpty(index);
                }
                index++;
            }
            //calculate checksum of all bytes in entire data
            message.ResetReader();
            // A running hash of all bytes in order is a cheap change check, not a validation, so a
            // device moving to another slot changes it. Two different payloads can still hash to
            // the same value, which is why the slot count is compared as well.
            int checksum = 0;
            while (message.ReaderGetNumberBytesRemaining() > 0)
            {
                // Overflow wraps in C#'s default unchecked context. Example: bytes 1, 5 give
                // 0*31+1 = 1, then 1*31+5 = 36.
                checksum = checksum * 31 + message.ReadByte();
            }

            // The slots have already been rewritten by now, so a match skips only the recount and
            // the submit. On the first call both stored values are 0, so an empty payload also
            // returns here.
            if(connectorSlots.Value.lastTimeChecksum == checksum && connectorSlots.Value.lastTimeSlotCount == count)
            {
                return; //no need to recalculate if checksum is the same
            }
            connectorSlots.Value.lastTimeChecksum = checksum;
            connectorSlots.Value.lastTimeSlotCount = count;

            // Recounts from the slots just updated, then publishes the slot container.
            RecalculateDevicesSeenNotInMaster();
            connectorSlots.SubmitChanges();
        }

        /// <summary>
        /// Counts slots that are connected and parsed successfully and whose first listed device ID
        /// the game environment handler cannot find, then submits the total. Only devices[0] of
        /// each identifier is checked, and slots that failed to parse are not counted.
        /// </summary>
        public void RecalculateDevicesSeenNotInMaster()
        {
            int numberOfDevicesNotInMaster = 0;
            foreach (HUB_Connector_Slot slot in connectorSlots.Value.slots)
            {
                if (slot.connected && slot.valid)
                {
                    if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(slot.parsedIdentifier.devices[0].deviceID, out _))
                    {
                        numberOfDevicesNotInMaster++;
                    }
                }
            }
            numberOfDevicesNotAdded.SubmitChanges(numberOfDevicesNotInMaster);
        }

        /// <summary>
        /// Slot array plus the change-detection values the handler compares against.
        /// </summary>
        public class HUB_ConnectorSlotContainer
        {
            public int slotCount;
            public HUB_Connector_Slot[] slots = new HUB_Connector_Slot[0];

            /// <summary>
            /// Kept out of JSON output; they serve only the handler's change check.
            /// </summary>
            [JsonIgnore]
            public int lastTimeChecksum;
            [JsonIgnore]
            public int lastTimeSlotCount;

            /// <summary>
            /// Marks a slot disconnected and clears its parsed identifier, leaving rawData as it
            /// was. Indexes at or past the end throw; the handler passes only indexes below the
            /// count it has just set.
            /// </summary>
            public void UpdateSlotAtIndexAsEmpty(int slotIndex)
            {
                if (slotIndex >= slots.Length)
                {
                    throw new Exception("Slot index out of range");
                }
                HUB_Connector_Slot slot = slots[slotIndex];
                slot.connected = false;
                slot.valid = false;
                slot.parsedIdentifier.ClearData();
            }

            /// <summary>
            /// Replaces the array with fresh slots only when the count changes, so the same count
            /// keeps the existing slots and their data. A count of 0 gives an empty array.
            /// </summary>
            public void SetSlotCount(int slotCount)
            {
                if (slotCount != this.slotCount)
                {
                    slots = new HUB_Connector_Slot[slotCount];
                    this.slotCount = slotCount;
                    for(int i = 0; i < slotCount; i++)
                    {
                        slots[i] = new HUB_Connector_Slot();
                    }
                }
            }

            /// <summary>
            /// Marks a slot connected, copies the identifier bytes into rawData and parses them.
            /// </summary>
            public void UpdateSlotAtIndexAsFull(int slotIndex, Span<byte> deviceIdentifierBytes)
            {
                if (slotIndex >= slots.Length)
                {
                    throw new Exception("Slot index out of range");
                }
                HUB_Connector_Slot slot = slots[slotIndex];
                slot.connected = true;
                // The buffer is reused when the length matches, so repeated messages with the same
                // identifier size allocate nothing.
                if(slot.rawData == null || slot.rawData.Length != deviceIdentifierBytes.Length)
                {
                    slot.rawData = new byte[deviceIdentifierBytes.Length];
                }
                deviceIdentifierBytes.CopyTo(slot.rawData);
                // A parse failure leaves the slot connected but invalid, so the not-in-master
                // count skips it and the rest of the message is still processed.
                try
                {
                    slot.parsedIdentifier.UpdateFromRawData(deviceIdentifierBytes);
                    slot.valid = true;
                }
                catch (Exception)
                {
                    slot.valid = false;
                }
            }
        }
        /// <summary>
        /// Per-connector state; rawData is excluded from JSON, leaving the connection flags and the
        /// parsed identifier.
        /// </summary>
        public class HUB_Connector_Slot
        {
            public bool connected;
            public bool valid;
            [JsonIgnore]
            public byte[]? rawData;
            public DeviceIdentifier parsedIdentifier = new DeviceIdentifier();
        }
    }
}
