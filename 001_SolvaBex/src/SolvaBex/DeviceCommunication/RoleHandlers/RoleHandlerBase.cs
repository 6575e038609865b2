/*
 * Callback shapes for device role handlers. One answers a request with a DeviceResponseCode and
 * may fill a response message, setting includeResponseMessage when it does so. The other only
 * receives a one-way message.
 */
using SolvaBex;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.GameEnvironment;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;

namespace SolvaBex.DeviceCommunication.RoleHandlers
{
    public delegate DeviceResponseCode DeviceRoleRequestReceived(Message message, out bool includeResponseMessage, ref Message responseMessage);

    public delegate void DeviceRoleMessageReceived(Message message);
}
