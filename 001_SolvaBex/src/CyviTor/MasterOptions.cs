/*
 * Parses the process arguments into public fields whose initializers are the defaults, walking the
 * array once from left to right. Flags set their bool to true, while value options take the next
 * argument through TakeValue, which advances the shared loop index so that value is not read again
 * as an option. A later occurrence of an option overrides an earlier one when its value is usable,
 * and an unknown argument only produces a warning. PrintOptions logs the resulting values.
 */
namespace CyviTor
{
    /// <summary>
    /// Command-line options. Form: "--name value" for values and "--name" for flags, with the
    /// field names below (case-insensitive), e.g.
    /// "--siteDefFilePath setup.json --ListenOnlyOnLocalhost --uiPID 1234".
    /// </summary>
    public class MasterOptions
    {
        public bool ListenOnlyOnLocalhost = false;
        public int uiPID = -1; // -1 = no UI process watched
        public string siteDefFilePath = "setupDefinition.json";
        public string gameEnvironmentSettingsPath = "gameEnvironmentSettings.json";
        public bool wiresharkAdapterEnabled = false;
        public bool wiresharkAdapterWaitForConnection = false;
        // where the firmware version data and images are fetched from
        public string firmwareUpdateServer = "http://publicapi.updates.example:3131";

        // also switched at runtime from the console
        public bool disableStatPrinting = false;
        public bool disableLoggingPrinting = false;

        public MasterOptions(string[] args)
        {
            // TakeValue also advances i, so the loop resumes behind a consumed value; e.g.
            // ["--uiPID", "1234", "--disableStatPrinting"] visits indices 0 and 2 only.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                // Lower-casing makes option names case-insensitive, while arg keeps the original
                // spelling for the warning below.
                switch (arg.ToLowerInvariant())
                {
                    case "--listenonlyonlocalhost":
                        ListenOnlyOnLocalhost = true;
                        break;
                    case "--wiresharkadapterenabled":
                        wiresharkAdapterEnabled = true;
                        break;
                    case "--wiresharkadapterwaitforconnection":
                        wiresharkAdapterWaitForConnection = true;
                        break;
                    case "--disablestatprinting":
                        disableStatPrinting = true;
                        break;
                    case "--disableloggingprinting":
                        disableLoggingPrinting = true;
                        break;
                    case "--uipid":
                        // A value that is not an int, such as "--uiPID abc", is still consumed but
                        // leaves uiPID at its previous value.
                        if (int.TryParse(TakeValue(args, ref i), out int pid))
                            uiPID = pid;
                        break;
                    case "--sitedeffilepath":
                        // TakeValue returns null when the value is missing, so the ?? keeps the
                        // current path.
                        siteDefFilePath = TakeValue(args, ref i) ?? siteDefFilePath;
                        break;
                    case "--gameenvironmentsettingspath":
                        gameEnvironmentSettingsPath = TakeValue(args, ref i) ?? gameEnvironmentSettingsPath;
                        break;
                    case "--firmwareupdateserver":
                        firmwareUpdateServer = TakeValue(args, ref i) ?? firmwareUpdateServer;
                        break;
                    // Reached for unknown names and also for values that follow no option, e.g. a
                    // bare "setup.json".
                    default:
                        MasterLogger.Warn($"Unknown argument {arg}. Ignored", nameof(MasterOptions));
                        break;
                }
            }
        }

        // the value after a "--name value" option; null (with a warning) when it is missing
        static string TakeValue(string[] args, ref int i)
        {
            // Only the next slot is checked, so whatever it holds is taken as the value, even
            // another option name.
            if (i + 1 < args.Length)
                return args[++i];
            // At the last index nothing is consumed, so i stays unchanged and the loop ends
            // normally.
            MasterLogger.Warn($"Option {args[i]} needs a value. Ignored", nameof(MasterOptions));
            return null;
        }

        /// <summary>
        /// Writes one Info line per field, tab-indented under a heading, in the order the fields
        /// are declared.
        /// </summary>
        public void PrintOptions()
        {
            MasterLogger.Info("Options:", nameof(PrintOptions));
            MasterLogger.Info($"\tListenOnlyOnLocalhost: {ListenOnlyOnLocalhost}", nameof(PrintOptions));
            MasterLogger.Info($"\tuiPID: {uiPID}", nameof(PrintOptions));
            MasterLogger.Info($"\tsiteDefFilePath: {siteDefFilePath}", nameof(PrintOptions));
            MasterLogger.Info($"\tgameEnvironmentSettingsPath: {gameEnvironmentSettingsPath}", nameof(PrintOptions));
            MasterLogger.Info($"\twiresharkAdapterEnabled: {wiresharkAdapterEnabled}", nameof(PrintOptions));
            MasterLogger.Info($"\twiresharkAdapterWaitForConnection: {wiresharkAdapterWaitForConnection}", nameof(PrintOptions));
            MasterLogger.Info($"\tfirmwareUpdateServer: {firmwareUpdateServer}", nameof(PrintOptions));
            MasterLogger.Info($"\tdisableStatPrinting: {disableStatPrinting}", nameof(PrintOptions));
            MasterLogger.Info($"\tdisableLoggingPrinting: {disableLoggingPrinting}", nameof(PrintOptions));
        }
    }
}
