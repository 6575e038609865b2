/*
 * Root of a saved setup: the device definitions, the assigned-device profiles and the current
 * profile name.
 */
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;
using System.Collections.Generic;

namespace CyviTor.GameEnvironment.ClassDefinitions
{
    public class SetupDefinition
    {
        public List<SetupDefDevice> devices;
        public List<AssignedDevicesProfile> profiles;
        public string currentProfileName;
    }
}
