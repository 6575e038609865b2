/*
 * Records the bus ID reported in a hub's hello message and submits it whenever it differs from the
 * stored value.
 */
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.HUB_Common)]
    public class HUB_Common : BASE_DeviceRoleHandler
    {
        public HUB_Common(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
        }

        [SubscribableDetails(allowEdit: false,
                             type: SubscribableItemType.Internal,
                             UIType: SubscribableUIControl.DeviceID)]
        private Subscribable<uint> SPI2USBBridgeID = new Subscribable<uint>(0);

        [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_HI_I_AM_A_USB_HUB, null, requiredDataLengths = new int[] { 4, 8, 9 })]
        public void HandleHUB_HiIAmAUSBHub(DeviceMessageGroup.Message message)
        {
            // A 4-byte payload carries no bus ID and is ignored. For 8 or 9 bytes the ID is the
            // second 32-bit value, bytes 4 to 7, and a ninth byte is not read.
            if(message.messageData.Length >= 8)
            {
                message.ReadUInt32(); //skip first 4 bytes
                uint busid = message.ReadUInt32(); //read busid
                // Submits only on a change, so repeated hellos carrying the same ID do not call
                // SubmitChanges.
                if(SPI2USBBridgeID.Value != busid)
                {
                    SPI2USBBridgeID.SubmitChanges(busid);
                }
            }
        }
    }
}
