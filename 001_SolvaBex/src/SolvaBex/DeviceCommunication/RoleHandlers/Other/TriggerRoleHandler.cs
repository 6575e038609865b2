/*
 * Registers a handler for the trigger role that adds no fields or message handlers beyond those of
 * its base class.
 */
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;


namespace SolvaBex.DeviceCommunication.RoleHandlers.Other
{
    [DeviceRole(DeviceHandler.trigger)]
    public class TriggerRoleHandler : BASE_DeviceRoleHandler
    {
        public TriggerRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
        {
        }
    }
}
