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

        // also switched at runtime from the console
        public bool disableStatPrinting = false;
        public bool disableLoggingPrinting = false;

        public MasterOptions(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // value of a "--name value" option, null when missing
                string value = i + 1 < args.Length ? args[i + 1] : null;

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
                        if (value != null && int.TryParse(value, out int pid))
                        {
                            uiPID = pid;
                            i++;
                        }
                        else
                        {
                            MasterLogger.Warn($"Option {arg} needs an integer value. Ignored", nameof(MasterOptions));
                        }
                        break;
                    case "--sitedeffilepath":
                        if (value != null)
                        {
                            siteDefFilePath = value;
                            i++;
                        }
                        else
                        {
                            MasterLogger.Warn($"Option {arg} needs a path. Ignored", nameof(MasterOptions));
                        }
                        break;
                    case "--gameenvironmentsettingspath":
                        if (value != null)
                        {
                            gameEnvironmentSettingsPath = value;
                            i++;
                        }
                        else
                        {
                            MasterLogger.Warn($"Option {arg} needs a path. Ignored", nameof(MasterOptions));
                        }
                        break;
                    default:
                        MasterLogger.Warn($"Unknown argument {arg}. Ignored", nameof(MasterOptions));
                        break;
                }
            }
        }

        public void PrintOptions()
        {
            MasterLogger.Info("Options:", nameof(PrintOptions));
            MasterLogger.Info($"\tListenOnlyOnLocalhost: {ListenOnlyOnLocalhost}", nameof(PrintOptions));
            MasterLogger.Info($"\tuiPID: {uiPID}", nameof(PrintOptions));
            MasterLogger.Info($"\tsiteDefFilePath: {siteDefFilePath}", nameof(PrintOptions));
            MasterLogger.Info($"\tgameEnvironmentSettingsPath: {gameEnvironmentSettingsPath}", nameof(PrintOptions));
            MasterLogger.Info($"\twiresharkAdapterEnabled: {wiresharkAdapterEnabled}", nameof(PrintOptions));
            MasterLogger.Info($"\twiresharkAdapterWaitForConnection: {wiresharkAdapterWaitForConnection}", nameof(PrintOptions));
            MasterLogger.Info($"\tdisableStatPrinting: {disableStatPrinting}", nameof(PrintOptions));
            MasterLogger.Info($"\tdisableLoggingPrinting: {disableLoggingPrinting}", nameof(PrintOptions));
        }
    }
}
