using SolvaBex;
using SolvaBex.DataSubscriptions;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceEndpoint;
using SolvaBex.DeviceEndpoint.MessageDefinitions;
using SolvaBex.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using SolvaBex.GameEnvironment;
using SolvaBex.GameEnvironment.Interfaces;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.RoleHandlers;

namespace SolvaBex.DeviceCommunication.RoleHandlers
{
    /// <summary>
    /// The handler returns a status code and may set includeResponseMessage and fill
    /// responseMessage to send a reply.
    /// </summary>
    public delegate DeviceResponseCode DeviceRoleRequestReceived(Message message, out bool includeResponseMessage, ref Message responseMessage);

    public delegate void DeviceRoleMessageReceived(Message message);
}
