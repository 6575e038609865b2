using System.Reflection;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;

namespace  SolvaBex.DeviceCommunication.RoleHandlers
{
    /// <summary>
    /// Base class for handling roles such as tracker, sensor manager, base station, etc.
    /// DeviceRoleAttribute should be used to mark the class with the appropriate role. One class can have multiple role attributes, essentially allowing shared documentation/implementation of device roles.
    /// </summary>
    public abstract class BASE_DeviceRoleHandler
    {
        /// <summary>
        /// no keyword ref or in or out because it screws up assembly callstack reflection (uses ldarg.0!!)
        /// </summary>
        public GameEnvironmentDevice device;

        public BASE_DeviceRoleHandler(GameEnvironmentDevice device)
        {
            this.device = device;
        }


        /// <summary>
        /// Returns the role given by the class's DeviceRoleAttribute. A class with several roles
        /// returns the one its device holds this handler under, else its first role.
        /// </summary>
        /// <exception cref="InvalidDataException"></exception>
        public CalnoNor.DeviceHandler GetRole()
        {
            // Looked up on the runtime type, so the decorators on the concrete handler class are
            // used.
            var attributes = GetType().GetCustomAttributes<DeviceRoleAttribute>();
            return (attributes.FirstOrDefault(p => device?.hanlderByRole?.GetValueOrDefault(p.role) == this) ?? attributes.FirstOrDefault() ?? throw new InvalidDataException($"A class deriving from DeviceRoleHandler does not have a DeviceRoleAttribute decorator!")).role;
        }

        /// <summary>
        /// Empty by default, so subclasses override only the hooks they need.
        /// </summary>
        public virtual void OnDeviceConnecting()
        {
            
        }

        public virtual void OnNewDeviceSessionStarted()
        {

        }
    }

    /// <summary>
    /// AllowMultiple lets one method handle several message types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DeviceRoleMessageHandlerAttribute : Attribute
    {
        /// <summary>
        /// Represents a static message handler for device messages
        /// </summary>
        /// <param name="messageType">Should be a uint cast of DeviceMessageType. Reason being that this is a .NET 4 API compatible attribute and DeviceMessageType is CyviTor library only, but we need to copy this class to the device</param>
        /// <param name="requiredDataLengths"></param>
        public DeviceRoleMessageHandlerAttribute(DeviceMessageType messageType, int[] requiredDataLengths = null)
        {
            this.messageType = (uint)messageType;
            this.requiredDataLengths = requiredDataLengths;
        }

        /// <summary>
        /// A uint cast of DeviceMessageType
        /// </summary>
        public uint messageType;
        /// <summary>
        /// Left null when no lengths are given.
        /// </summary>
        public int[] requiredDataLengths;
    }

    /// <summary>
    /// AllowMultiple lets one method handle several request types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DeviceRoleRequestHandlerAttribute : Attribute
    {
        /// <summary>
        /// Represents a static message handler for device requests
        /// </summary>
        /// <param name="messageType">Should be a uint cast of DeviceMessageType. Reason being that this is a .NET 4 API compatible attribute and DeviceMessageType is CyviTor library only, but we need to copy this class to the device</param>
        /// <param name="requiredDataLength"></param>
        public DeviceRoleRequestHandlerAttribute(DeviceMessageType messageType, int requiredDataLength = -1)
        {
            this.messageType = (uint)messageType;
            this.requiredDataLength = requiredDataLength;
        }

        /// <summary>
        /// A uint cast of DeviceMessageType
        /// </summary>
        public uint messageType;
        /// <summary>
        /// Stays -1 when no length is given.
        /// </summary>
        public int requiredDataLength = -1;

    }

    /// <summary>
    /// A handler class can carry several roles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DeviceRoleAttribute : Attribute
    {
        public DeviceRoleAttribute(CalnoNor.DeviceHandler role)
        {
            this.role = role;
        }

        public CalnoNor.DeviceHandler role;
    }


}
