using Newtonsoft.Json;
using static SolvaBex.DeviceCommunication.RoleHandlers.RF.RemoteDeviceIDs;

namespace CyviTor.GameEnvironment
{
    /// <summary>
    /// Master-wide settings, stored as JSON (public fields) at the path given to the constructor.
    /// The field initializers are the default settings.
    /// </summary>
    public class MasterGameEnvironmentSettings
    {
        private readonly string path;

        // outputs
        public int OSCOutputPort = Program.DEFAULT_OSC_SERVER_PORT;
        public bool enableOSCOutput = true;
        public SingleRemoteDeviceID.WirelessProtocol preferredWirelessProtocol = SingleRemoteDeviceID.WirelessProtocol.Alt2MBIT; // same as a fresh RF slot
        public bool useBetaSoftwareAndFirmware = false;

        // startup and feedback
        public bool automaticTrackerStartup = true;
        public bool automaticallyModifyTrackerScreenTextBasedOnSlot = true;
        public bool doVibrationFeedbackOnVRChatCalibration = true;
        public float picoFixTimeMS = 0f; // 0 = the pico fix leaves the rotation unchanged

        // output filtering
        public bool enableFeetAnchoring = true;
        public bool enableFloorGuard = true;
        public float outputFilteringStrengthPercent = 100f;
        public bool controllersIgnoreOutputFiltering = false;
        public bool floatingTrackersIgnoreOutputFiltering = false;
        public float anchoringOverrideTimeMS = 0f; // 0 = no anchoring override after a stomp
        public float floorGuardOffsetMM = 0f;

        // tracking
        public bool useNewVelocityEstimation = true;
        public bool ignoreFieldQualityAndMetalChecks = false;
        public bool applyMetalDistorsionCorrection = true;
        public bool metalDistorsionCorrectionIgnoredForControllers = false;
        public bool metalDistorsionCorrectionAutoEnable = true;
        public bool metalDistorsionCorrectionCorrectFinalRotation = false;

        public MasterGameEnvironmentSettings(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the file into this instance. Fields missing in the file keep their current value.
        /// False if the file is missing or not valid JSON.
        /// </summary>
        public bool TryLoadSettings()
        {
            if (!File.Exists(path))
                return false;

            try
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), this);
                return true;
            }
            catch (Exception ex)
            {
                MasterLogger.Error($"Failed to read game environment settings from {path}: {ex.Message}", nameof(TryLoadSettings));
                return false;
            }
        }

        /// <summary>
        /// New settings with the default values, stored at the same path.
        /// </summary>
        public MasterGameEnvironmentSettings DefaultSettings()
        {
            return new MasterGameEnvironmentSettings(path);
        }

        public void Save()
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
