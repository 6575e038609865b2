using CalnoNor.DeviceEndpoint;
using Newtonsoft.Json;
using System.Numerics;

namespace CalnoNor.MasterAdminClient
{
    public class AdminDeviceInfo
    {
        public bool enabled;
        public string name { get; set; } //Name of the device where it's connected
        public uint DeviceID { get; set; } //Unique ID for the device
        public string ParentObjName { get; set; } //Name of the USB hub or if directly connected, the string "local"
        public DeviceType type { get; set; }
        public DeviceHandler[] roles { get; set; }

        public bool alive { get; set; }
        public int lastPing { get; set; } //milliseconds to last successful ping

        /// <summary>
        /// Neither property is set in this class, so both stay null until assigned.
        /// </summary>
        public DeviceCapabilities Capabilities { get; set; }
        public DeviceVersionInfo VersionInfo { get; set; }

        /// <summary>
        /// A null name still prints, for example " (42)".
        /// </summary>
        public override string ToString() => $"{name} ({DeviceID})";
    }
}
