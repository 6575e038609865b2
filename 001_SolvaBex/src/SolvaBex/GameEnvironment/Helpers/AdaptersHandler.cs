/*
 * Loads adapter definition files (JSON "*.fpadapter" files under AdapterDefinitions) into static
 * tables for headsets and controllers. Each table is paired with a trimmed copy that holds only
 * id, name, description and HMDName for the UI. LoadHMDAdapters must run before any lookup, since
 * every other method reads those tables, and a full load seeds every table with one shared "none"
 * entry. UpdateAutomaticAdapterIDs writes each tracked device's profile adapter ID into its
 * tracking settings, resolving "auto" for the headset by matching the driver-reported name.
 * UpdateSteamVRModelsIfNeccessary copies a controller adapter's render model into the driver's
 * model folders when the profile's adapter changes, using a marker file to remember the last
 * applied ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvaBex.OpenVR;
using CyviTor;
using CalnoNor;
using Newtonsoft.Json;
using static SolvaBex.GameEnvironment.Helpers.AdaptersHandler;

namespace SolvaBex.GameEnvironment.Helpers
{
    public static class AdaptersHandler
    {
        /// <summary>
        /// Profile value meaning "pick the headset adapter from the reported headset name"; only
        /// the Head role resolves it, in UpdateAutomaticAdapterIDs.
        /// </summary>
        public const string AUTO_ADAPTER_GUID = "auto";
        /// <summary>
        /// Key of the placeholder entry seeded into all four tables on a full load, and the
        /// fallback ID whenever no adapter applies.
        /// </summary>
        public const string NONE_ADAPTER_GUID = "none";

        /// <summary>
        /// Full definitions keyed by id; the icon text is cleared after loading, but calibration
        /// and render-model settings remain.
        /// </summary>
        private static Dictionary<string, FPAdapterDefinitionFile> HMDadapterFiles = new Dictionary<string, FPAdapterDefinitionFile>();
        /// <summary>
        /// Trimmed copies sharing keys with HMDadapterFiles, returned to the UI so it gets only id,
        /// name, description and HMDName.
        /// </summary>
        private static Dictionary<string, FPAdapterDefinitionFile> HMDadapterFiles_ReducedINFO_UIONLY = new Dictionary<string, FPAdapterDefinitionFile>();
        /// <summary>
        /// Same full/trimmed split as the HMD pair, for definitions whose adapterType is
        /// Controller.
        /// </summary>
        private static Dictionary<string, FPAdapterDefinitionFile> ControllerAdapterFiles = new Dictionary<string, FPAdapterDefinitionFile>();
        private static Dictionary<string, FPAdapterDefinitionFile> ControllerAdapterFiles_ReducedINFO_UIONLY = new Dictionary<string, FPAdapterDefinitionFile>();

        /** Load adapter definitions from any folder inside AdapterDefinitions */
        public static void LoadHMDAdapters(bool reload = false)
        {
            // Holds ids seen in this call only; one set covers both types, so an id used by a
            // headset file also blocks a controller file with that id.
            HashSet<string> checkDuplicate = new HashSet<string>();
            // With reload true the tables are kept, and files found again overwrite their entries
            // by id; entries whose files have vanished stay in place.
            if (!reload)
            {
                HMDadapterFiles.Clear();
                HMDadapterFiles_ReducedINFO_UIONLY.Clear();
                ControllerAdapterFiles.Clear();
                ControllerAdapterFiles_ReducedINFO_UIONLY.Clear();
                // One object serves as the "none" entry in all four tables, so a change to it
                // shows in each.
                HMDadapterFiles.Add(NONE_ADAPTER_GUID, new FPAdapterDefinitionFile()
                {
                    id = NONE_ADAPTER_GUID,
                    name = "None",
                    description = "No adapter selected"
                });
                HMDadapterFiles_ReducedINFO_UIONLY.Add(NONE_ADAPTER_GUID, HMDadapterFiles[NONE_ADAPTER_GUID]);

                ControllerAdapterFiles.Add(NONE_ADAPTER_GUID, HMDadapterFiles[NONE_ADAPTER_GUID]);
                ControllerAdapterFiles_ReducedINFO_UIONLY.Add(NONE_ADAPTER_GUID, HMDadapterFiles[NONE_ADAPTER_GUID]);
            }

            // Files are read relative to the process's current directory, including every
            // subfolder; a missing folder yields no files rather than an exception.
            string[] adapterFiles = GetDirectoryFilesIfExists(Environment.CurrentDirectory + "/AdapterDefinitions", "*.fpadapter", SearchOption.AllDirectories);
            foreach (string file in adapterFiles)
            {
                try
                {
                    // Any read, JSON, validation or icon error inside this block is caught below,
                    // which logs a warning and moves on to the next file, so one bad file does not
                    // stop the load.
                    FPAdapterDefinitionFile adapterFile = JsonConvert.DeserializeObject<FPAdapterDefinitionFile>(File.ReadAllText(file));
                    if (adapterFile != null)
                    {
                        // Kept so the render model can later be found in a "rendermodel" folder
                        // beside this file.
                        adapterFile.filePath = file;
                        string invalidReason;
                        if (!adapterFile.IsValid(out invalidReason))
                        {
                            MasterLogger.Warn($"Adapter file {file} is invalid ({invalidReason}). Skipping.");
                            continue;
                        }

                        // The first file with a given id wins and later ones are skipped, so which
                        // one loads follows the order of the file listing.
                        if (checkDuplicate.Contains(adapterFile.id))
                        {
                            MasterLogger.Warn($"Adapter file {file} has a duplicate GUID ({adapterFile.id}). Skipping.");
                            continue;
                        }
                        checkDuplicate.Add(adapterFile.id);

                        // Runs once per accepted file, before the definition is stored and handed
                        // to callers.
                        adapterFile.extraRXCalibration.UpdateReferenceToOutputFromManualEntry();

                        var reducedAdapterFile = new FPAdapterDefinitionFile
                        {
                            id = adapterFile.id,
                            name = adapterFile.name,
                            description = adapterFile.description,
                            HMDName = adapterFile.HMDName
                        };

                        // The log, icon export and icon clearing below run only for HMD or
                        // Controller files, because any other type reaches continue first.
                        if (adapterFile.adapterType == FPAdapterDefinitionFile.FPAdapterType.HMD)
                        {
                            HMDadapterFiles[adapterFile.id] = adapterFile;
                            HMDadapterFiles_ReducedINFO_UIONLY[adapterFile.id] = reducedAdapterFile;
                        }
                        else if (adapterFile.adapterType == FPAdapterDefinitionFile.FPAdapterType.Controller)
                        {
                            ControllerAdapterFiles[adapterFile.id] = adapterFile;
                            ControllerAdapterFiles_ReducedINFO_UIONLY[adapterFile.id] = reducedAdapterFile;
                        }
                        else
                        {
                            MasterLogger.Warn($"Adapter file {file} has an unknown adapter type ({adapterFile.adapterType}). Skipping.");
                            continue;
                        }

                        MasterLogger.Info($"Loaded adapter. Type: {adapterFile.adapterType}, file: {file}, ID: {adapterFile.id}");

                        /** TEMPORARY so UI can access icons!!!! */
                        string tempIconFilePath = Environment.CurrentDirectory + "/wwwroot/assets/img/adapters/" + adapterFile.id + ".png";
                        if (!Directory.Exists(Environment.CurrentDirectory + "/wwwroot/assets/img/adapter/"))
                        {
                            Directory.CreateDirectory(Environment.CurrentDirectory + "/wwwroot/assets/img/adapters/");
                        }

                        // A null or malformed base64Icon throws here; the catch below logs it, and
                        // the entries already stored above remain.
                        byte[] iconBytes = Convert.FromBase64String(adapterFile.base64Icon);
                        bool createFileFlag = true;
                        // Skips the rewrite when a file with identical bytes already exists; the
                        // length check comes first, so the file is read only when sizes match.
                        // Example: a 2048-byte icon against a 1900-byte file is rewritten without
                        // reading it.
                        if (File.Exists(tempIconFilePath) && new FileInfo(tempIconFilePath).Length == iconBytes.Length && File.ReadAllBytes(tempIconFilePath).SequenceEqual(iconBytes))
                        {
                            createFileFlag = false;
                        }

                        if (createFileFlag)
                        {
                            MasterLogger.Info("Creating adapter icon: " + tempIconFilePath);
                            File.WriteAllBytes(tempIconFilePath, iconBytes);
                        }

                        // Drops the icon text from the stored definition once it is on disk, so
                        // the full lists no longer carry it.
                        adapterFile.base64Icon = null;
                    }
                }
                catch (Exception ex)
                {
                    MasterLogger.Warn($"Error loading adapter file {file}: {ex.Message}");
                }
            }
        }

        /** Sigh. On some PCs, if the folder doest exist, it throws. Im NOT f*ing around with that. */
        private static string[] GetDirectoryFilesIfExists(string directoryPath, string searchPattern, SearchOption allDirectories)
        {
            // An empty array instead of an exception, so the caller's loop simply runs zero times.
            if (Directory.Exists(directoryPath))
                return Directory.GetFiles(directoryPath, searchPattern, SearchOption.AllDirectories);
            else
                return new string[0];
        }

        public static List<FPAdapterDefinitionFile> GetHMDAdaptersData()
        {
            // Each getter returns a new list, but its items are the same definition objects the
            // tables hold, so editing them changes the loaded data.
            return (from x in HMDadapterFiles.Values
                    select x).ToList();
        }

        public static List<FPAdapterDefinitionFile> GetHMDAdaptersDataReducedInfoUIOnly()
        {
            return (from x in HMDadapterFiles_ReducedINFO_UIONLY.Values
                    select x).ToList();
        }

        public static List<FPAdapterDefinitionFile> GetControllerAdaptersData()
        {
            return (from x in ControllerAdapterFiles.Values
                    select x).ToList();
        }

        public static List<FPAdapterDefinitionFile> GetControllerAdaptersDataReducedInfoUIOnly()
        {
            return (from x in ControllerAdapterFiles_ReducedINFO_UIONLY.Values
                    select x).ToList();
        }

        /// <summary>
        /// For every device that has a tracking role handler, picks an adapter ID by its assigned
        /// role and submits it to that device's tracking settings; it must run after
        /// LoadHMDAdapters for "auto" to resolve.
        /// </summary>
        public static void UpdateAutomaticAdapterIDs()
        {
            /** Update all devices with the auto adapter */
            var allFilteredDevices = StaticData.gameEnvironmentHandler.GetDevicesWithFilter(p => p.tracking_RoleHandler != null);
            foreach (var device in allFilteredDevices)
            {
                var assignedRole = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
                // Devices with any role other than Head or the two controllers keep "none".
                string neededAdapterID = AdaptersHandler.NONE_ADAPTER_GUID;

                switch (assignedRole)
                {
                    // Only the headset resolves "auto"; a null driver handler, a null or empty
                    // name, or no match gives "none".
                    case AssignedDevices.AssignedDeviceRole.Head:
                        neededAdapterID = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileHMDAdapterID();
                        // "auto" is the adapter matching the headset name the SteamVR driver reported.
                        if (neededAdapterID == AUTO_ADAPTER_GUID && !TryLookupAdapterIDFromName(StaticData.localOpenVRDriverHandler?.hmdName, out neededAdapterID))
                            neededAdapterID = NONE_ADAPTER_GUID;
                        break;
                    case AssignedDevices.AssignedDeviceRole.LeftController:
                        // Controller IDs pass through as the profile holds them, with no "auto"
                        // resolution.
                        neededAdapterID = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileLeftControllerAdapterID();
                        break;
                    case AssignedDevices.AssignedDeviceRole.RightController:
                        neededAdapterID = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileRightControllerAdapterID();
                        break;
                }
                // The value is set and then submitted, for every filtered device, even when the ID
                // has not changed.
                device.tracking_RoleHandler.trackingSettings.Value.profileAutomaticAdapterID = neededAdapterID;
                device.tracking_RoleHandler.trackingSettings.SubmitChanges();
            }

        }

        /// <summary>
        /// Tries an exact match over all HMD definitions first, then a substring match, so an exact
        /// hit always beats a looser one. Returns "" with false when nothing matches.
        /// </summary>
        private static bool TryLookupAdapterIDFromName(string headsetName, out string adapterID)
        {
            adapterID = "";

            if (string.IsNullOrEmpty(headsetName))
                return false;

            // Known HMD adapters
            foreach (var file in HMDadapterFiles)
            {
                // Invariant, case-insensitive, and ignoring whitespace and punctuation: HMDName
                // "headset-x2" equals the reported "Headset X2". Entries with a blank HMDName,
                // such as "none", never match.
                if ((!string.IsNullOrWhiteSpace(file.Value.HMDName) &&
                    string.Compare(file.Value.HMDName, headsetName, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreSymbols) == 0))
                {
                    adapterID = file.Value.id;
                    return true;
                }
            }

            // Liberal match - OpenVR might return a more verbose name than the Adapter
            foreach (var file in HMDadapterFiles)
            {
                // Matches when the reported name contains the adapter's HMDName: "Headset X2 Rev
                // B" matches "headset x2". The first hit in dictionary order wins when several
                // names are contained.
                if ((!string.IsNullOrWhiteSpace(file.Value.HMDName) &&
                    headsetName.Contains(file.Value.HMDName, StringComparison.OrdinalIgnoreCase)))
                {
                    adapterID = file.Value.id;
                    return true;
                }
            }

            return false;
        }

        public static bool TryGetAdapterDataByID(string neededAdapterID, out ExtraRXCalibration calibration)
        {
            // The HMD table is searched before the controller table, with the out variable reused
            // for the second lookup; an unknown id gives null and false.
            if (HMDadapterFiles.TryGetValue(neededAdapterID, out var hmdAdapter) ||
                ControllerAdapterFiles.TryGetValue(neededAdapterID, out hmdAdapter))
            {
                calibration = hmdAdapter.extraRXCalibration;
                return true;
            }
            calibration = null;
            return false;
        }

        public static bool TryGetAdapterFullDataByID(string neededAdapterID, out FPAdapterDefinitionFile adapterFile)
        {
            return (HMDadapterFiles.TryGetValue(neededAdapterID, out adapterFile) ||
                ControllerAdapterFiles.TryGetValue(neededAdapterID, out adapterFile));
        }

        public static bool AdapterNeedsCustomModel(string adapterGUID)
        {
            FPAdapterDefinitionFile adapterFile;
            // False both for unknown IDs and for adapters without a custom render model.
            if ((HMDadapterFiles.TryGetValue(adapterGUID, out adapterFile) || ControllerAdapterFiles.TryGetValue(adapterGUID, out adapterFile)) && adapterFile.useCustomRenderModel)
            {
                return true;
            }
            return false;
        }

        /** Only update on adapter change */
        public static void UpdateSteamVRModelsIfNeccessary()
        {
            // There are no model folders to update until the driver is installed; the home state
            // prompts for its install meanwhile.
            if (!StaticData.localOpenVRDriverHandler.isSteamVRDriverInstalled)
                return;

            // Driver model folder for the left controller; its current_adapter.txt holds the last
            // adapter ID applied there.
            string controllerLeftPath = Path.Combine(
                OpenVRHandler.GetInstallDirectoryForOurDriver(),
                "resources", "models", "controller_left");
            // Empty when no marker exists, so the first run applies the profile's adapter unless
            // that ID is itself empty.
            string oldAdapterGUID = "";

            if (File.Exists(controllerLeftPath + "/current_adapter.txt"))
            {
                oldAdapterGUID = File.ReadAllText(controllerLeftPath + "/current_adapter.txt").Trim();
            }

            // Left controller
            string currentAdapterIDLeft = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileLeftControllerAdapterID();
            string controllerRightPath = Path.Combine(
                OpenVRHandler.GetInstallDirectoryForOurDriver(),
                "resources", "models", "controller_right");
            string oldAdapterGUIDRight = "";

            if (File.Exists(controllerRightPath + "/current_adapter.txt"))
            {
                oldAdapterGUIDRight = File.ReadAllText(controllerRightPath + "/current_adapter.txt").Trim();
            }
            // Right controller
            string currentAdapterIDRight = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileRightControllerAdapterID();

            /** Check if the files were already copied! */
            if (oldAdapterGUID != currentAdapterIDLeft)
            {
                // Only known adapters flagged useCustomRenderModel copy files; unknown IDs and
                // plain adapters copy nothing.
                FPAdapterDefinitionFile? customAdapter;
                if (TryGetAdapterFullDataByID(currentAdapterIDLeft, out customAdapter))
                {
                    if (customAdapter.useCustomRenderModel)
                    {
                        // The source is the "rendermodel" folder beside the adapter's definition
                        // file.
                        var renderModelPath = Path.Combine(new FileInfo(customAdapter.filePath)?.Directory?.FullName ?? string.Empty, "rendermodel");
                        SafeCopyIfExists(renderModelPath, "controller.obj", controllerLeftPath);
                        SafeCopyIfExists(renderModelPath, "controller.mtl", controllerLeftPath);
                        SafeCopyIfExists(renderModelPath, "controller.png", controllerLeftPath);
                        // The JSON is renamed per side, so the left folder gets
                        // controller_left.json while the other three files keep their names.
                        SafeCopyIfExists(renderModelPath, "controller.json", controllerLeftPath, "controller_left.json");
                    }
                }
                // Written whether or not any files were copied, so later calls skip this side
                // until the profile's adapter ID changes.
                File.WriteAllText(controllerLeftPath + "/current_adapter.txt", currentAdapterIDLeft);
                MasterLogger.Info("Updated left controller model to adapter ID: " + currentAdapterIDLeft);
            }

            // Same steps as the left side, using the right folder and controller_right.json.
            if (oldAdapterGUIDRight != currentAdapterIDRight)
            {
                FPAdapterDefinitionFile? customAdapter;
                if (TryGetAdapterFullDataByID(currentAdapterIDRight, out customAdapter))
                {
                    if (customAdapter.useCustomRenderModel)
                    {
                        var renderModelPath = Path.Combine(new FileInfo(customAdapter.filePath)?.Directory?.FullName ?? string.Empty, "rendermodel");
                        SafeCopyIfExists(renderModelPath, "controller.obj", controllerRightPath);
                        SafeCopyIfExists(renderModelPath, "controller.mtl", controllerRightPath);
                        SafeCopyIfExists(renderModelPath, "controller.png", controllerRightPath);
                        SafeCopyIfExists(renderModelPath, "controller.json", controllerRightPath, "controller_right.json");
                    }
                }
                File.WriteAllText(controllerRightPath + "/current_adapter.txt", currentAdapterIDRight);
                MasterLogger.Info("Updated right controller model to adapter ID: " + currentAdapterIDRight);
            }
        }

        /// <summary>
        /// Copies one file if it exists, overwriting any file of the same name and creating the
        /// destination folder if needed; an empty destination name keeps the source name.
        /// </summary>
        private static void SafeCopyIfExists(string sourcePath, string sourceFile, string destinationPath, string destinationFileNameOrEmpty = "")
        {
            try
            {
                string fullSourcePath = Path.Combine(sourcePath, sourceFile);
                // A missing source file is skipped silently, so an adapter may supply only some of
                // the four model files.
                if (File.Exists(fullSourcePath))
                {
                    if (!Directory.Exists(destinationPath))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    string fullDestinationPath = Path.Combine(destinationPath, string.IsNullOrEmpty(destinationFileNameOrEmpty) ? sourceFile : destinationFileNameOrEmpty);
                    File.Copy(fullSourcePath, fullDestinationPath, true);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so a failed copy does not stop the remaining
                // files or the marker write.
                MasterLogger.Warn($"Error copying file {sourceFile} from {sourcePath} to {destinationPath}: {ex.Message}");
            }
        }
    }
}
