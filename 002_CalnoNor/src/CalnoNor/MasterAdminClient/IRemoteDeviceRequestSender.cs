/*
 * Sends one message to a device by its ID and returns the delivery result, while the device's own
 * code and reply come back as out values.
 */
using CyviTor.DeviceEndpoint.MessageDefinitions;

namespace CalnoNor.MasterAdminClient
{
    public interface IRemoteDeviceRequestSender
    {
        SharedAdminClasses.AdminEndpointDeviceRequestResponseCode SendRemoteDeviceRequest(uint deviceID, DeviceMessageGroup.Message message, out DeviceResponseCode deviceResponseCode, out DeviceMessageGroup.Message responseMessage, int requestTimeoutMS = 1000);
    }
}
