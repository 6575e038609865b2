/*
 * Defines the data that is saved for one profile: one uint device ID per body slot, where 0 means
 * empty, a set of floating device IDs, and a user-editable settings block. It also provides static
 * helpers that classify roles.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace SolvaBex.GameEnvironment.Helpers
{
    public partial class AssignedDevices
    {
        /// <summary>
        /// Plain public fields so the JSON serializer can round-trip them. AssignedDevices edits
        /// these fields directly and keeps its role cache in step.
        /// </summary>
        public class AssignedDevicesProfile
        {
            public UInt32 head;
            public UInt32 leftArm;
            public UInt32 rightArm;
            public UInt32 leftLeg;
            public UInt32 rightLeg;
            public UInt32 chest;
            public UInt32 waist;
            public UInt32 leftFoot;
            public UInt32 rightFoot;
            public UInt32 trackingOrigin;
            public UInt32 controllerLeft;
            public UInt32 controllerRight;

            public static bool IsRoleLeg(AssignedDeviceRole role)
            {
                return role == AssignedDeviceRole.LeftLeg || role == AssignedDeviceRole.RightLeg;
            }

            public static bool IsRoleArm(AssignedDeviceRole role)
            {
                return role == AssignedDeviceRole.LeftArm || role == AssignedDeviceRole.RightArm;
            }

            public static bool IsRoleController(AssignedDeviceRole role)
            {
                return role == AssignedDeviceRole.LeftController || role == AssignedDeviceRole.RightController;
            }

            public static bool IsRoleFoot(AssignedDeviceRole role)
            {
                return role == AssignedDeviceRole.LeftFoot || role == AssignedDeviceRole.RightFoot;
            }

            /// <summary>
            /// Maps each foot to the leg role on the same side. Any other role throws
            /// ArgumentException. Example: RightFoot gives RightLeg.
            /// </summary>
            public static AssignedDeviceRole GetLefRoleForFoot(AssignedDeviceRole assignedDeviceRole)
            {
                switch (assignedDeviceRole)
                {
                    case AssignedDeviceRole.LeftFoot:
                        return AssignedDeviceRole.LeftLeg;
                    case AssignedDeviceRole.RightFoot:
                        return AssignedDeviceRole.RightLeg;
                    default:
                        throw new ArgumentException("Role is not a foot");
                }
            }

            public static bool IsRoleFloatingTracker(AssignedDeviceRole myRole)
            {
                return myRole == AssignedDeviceRole.Floating;
            }

            /// <summary>
            /// A HashSet, so adding a device that is already floating has no effect.
            /// </summary>
            public HashSet<uint> floating = new HashSet<uint>();
            public EditableSettings editableSettings = new EditableSettings();

            /// <summary>
            /// The part of a profile that SetActiveProfileEditableSettings replaces from JSON. Its
            /// field initializers supply the values for fields the JSON omits.
            /// </summary>
            public class EditableSettings
            {
                public enum ProfilePowerMode { Saving, Normal, Performance }
                public enum ProfileWorkingMode { TOF, DOF6, DOF6PLUS, DIY }

                public string name;
                /// <summary>
                /// Serialized by enum name rather than by number, so the saved JSON holds the mode
                /// names.
                /// </summary>
                [JsonConverter(typeof(StringEnumConverter))]
                public ProfileWorkingMode trackingMode = ProfileWorkingMode.DOF6PLUS;
                [JsonConverter(typeof(StringEnumConverter))]
                public ProfilePowerMode powerMode = ProfilePowerMode.Normal;

                /// <summary>
                /// "none" means no adapter is chosen. UpdateSetupWarnings checks the HMD value
                /// against that exact string.
                /// </summary>
                public string selectedHMDModel = "none";
                public string selectedLeftControllerAdapterID = "none";
                public string selectedRightControllerAdapterID = "none";
            }
        }
    }
}
