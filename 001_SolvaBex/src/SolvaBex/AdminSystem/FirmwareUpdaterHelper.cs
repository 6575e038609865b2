/*
 * Tracks update status for the PC client and for every device in the game environment, and starts
 * device firmware updates. GetAvailableFirmwareImagesData returns a cached image list and
 * refreshes it on a background task once more than 24 hours have passed. GetState compares each
 * entry's current version with the first matching image and sets its state. StartUpdateForDevice
 * moves a Ready entry to Uploading and runs a DFU upgrade whose callback advances that state;
 * later GetState calls carry it through WaitingForReboot to UpToDate or Error. All of this works
 * on one shared static FirmwareUpdaterState, so StartUpdateForDevice and ResetErrorForDevice only
 * find devices that an earlier GetState call has added.
 */
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using CalnoNor.MasterAdminClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Concurrent;
using System.Net.Http;
using static CalnoNor.DeviceVersionInfo;

namespace SolvaBex.AdminSystem
{
    public static class FirmwareUpdaterHelper
    {
        /// <summary>
        /// Endpoint that returns the JSON list of available images, read by
        /// FetchAvailableFirmwareImages.
        /// </summary>
        public static string FirmwareUpdateUrl => CyviTor.StaticData.options.firmwareUpdateServer + "/getVersionData";
        /// <summary>
        /// Base URL for image downloads; StartUpdateForDevice appends the entry's
        /// latestVersionFilename to it.
        /// </summary>
        public static string FirmwareImageUrl => CyviTor.StaticData.options.firmwareUpdateServer + "/getFirmware/";

        /// <summary>
        /// Guards the check-and-set of lastCachedDataTimestamp, so that callers arriving together
        /// start at most one fetch for each stale period.
        /// </summary>
        private static object lastCahcedLock = new object();
        /// <summary>
        /// Stays null until the first background fetch finishes; the update methods treat a null
        /// list as empty.
        /// </summary>
        public static List<FPVersionUpdateInfo> lastCachedData = null;
        /// <summary>
        /// MinValue makes the first call see more than 24 hours elapsed, which starts the first
        /// fetch.
        /// </summary>
        public static DateTime lastCachedDataTimestamp = DateTime.MinValue;
        private static HttpClient httpClient = new HttpClient();
        private static bool failedToFetch = false;
        /// <summary>
        /// Starts true so GetState returns early, without building device entries, until the first
        /// fetch has finished.
        /// </summary>
        private static bool loading = true;

        /// <summary>
        /// The object that GetState returns and keeps mutating between calls. Entries persist
        /// across calls, so progress fields such as percentage and the reboot timestamps survive
        /// from one poll to the next.
        /// </summary>
        public class FirmwareUpdaterState
        {
            /// <summary>
            /// Holds one PC Client entry at index 0, created on the first GetState call that gets
            /// past the loading and failure check.
            /// </summary>
            public List<FirmwareUpdateStateItem> softwareParts { get; set; } = new List<FirmwareUpdateStateItem>();
            public List<FirmwareUpdateStateItem> firmwareDevices { get; set; } = new List<FirmwareUpdateStateItem>();

            public bool failedToFetch;
            public bool loading;
            /// <summary>
            /// Counts entries in both lists whose state is neither UpToDate nor OfflineNoReboot, so
            /// Ready, DependencyMissing, Uploading, WaitingForReboot and Error entries all add one.
            /// </summary>
            public int sumAllWantsToUpdate;



            /// <summary>
            /// One entry per device, matched in GetState by deviceId together with deviceType.
            /// </summary>
            public class FirmwareUpdateStateItem
            {
                public enum FirmwareUpdateState
                {
                    UpToDate,
                    DependencyMissing,
                    Ready,
                    Uploading,
                    WaitingForReboot,
                    OfflineNoReboot,
                    Error
                }

                public string deviceName;
                /// <summary>
                /// StringEnumConverter serializes the enum by name, for example "Ready" rather than
                /// its numeric value.
                /// </summary>
                [JsonConverter(typeof(StringEnumConverter))]
                public FirmwareUpdateState state;

                public uint deviceId;
                [JsonConverter(typeof(StringEnumConverter))]
                public DeviceType deviceType;
                [JsonIgnore]
                public bool used; // Not serialized, used for internal state management
                /// <summary>
                /// The RAW integers are what the version comparisons use; the string forms are only
                /// for display.
                /// </summary>
                [JsonIgnore]
                public int? currentVersionRAW;
                public string currentVersion;
                [JsonIgnore]
                public int? latestVersionRAW;
                public string latestVersion;
                public string latestVersionFilename;

                /// <summary>
                /// Set to 0 when an upload starts and then updated from the DFU progress callback.
                /// </summary>
                public int? percentage;
                public string? dependencyText;
                public string? errorMessage;

                /// <summary>
                /// Set when the DFU callback reports EndOK; UpdateStateDevice measures the
                /// 15-minute reboot timeout from it.
                /// </summary>
                [JsonIgnore]
                public DateTime waitingForRebootStart;
                /// <summary>
                /// Set to DateTime.MaxValue at EndOK to mean no reboot seen yet, then set to the
                /// current time once the device is back online.
                /// </summary>
                [JsonIgnore]
                public DateTime rebootDetectedTs;
            }
        }

        /// <summary>
        /// Calls the getter only for its side effect of starting the first background fetch; the
        /// returned list is discarded.
        /// </summary>
        public static void WarmUp_Background()
        {
            CyviTor.MasterLogger.Info("Warming up FirmwareUpdaterHelper cache...", nameof(WarmUp_Background));
            GetAvailableFirmwareImagesData();
        }


        private static FirmwareUpdaterState lastState = new FirmwareUpdaterState();
        /// <summary>
        /// Rebuilds the shared state on each call, and is also the only place where devices are
        /// added to or removed from it.
        /// </summary>
        public static FirmwareUpdaterState GetState()
        {
            // Also starts a refresh when the cache is stale; the list returned here can be older
            // data or null while that fetch runs.
            var availableImages = GetAvailableFirmwareImagesData();

            bool isBeta = CyviTor.StaticData.gameEnvironmentHandler.gameEnvironmentSettings.useBetaSoftwareAndFirmware;

            lastState.failedToFetch = failedToFetch;
            lastState.loading = loading;
             
            // While loading or after a failed fetch, the lists are returned as they were last
            // built, or empty before the first build.
            if (lastState.loading || lastState.failedToFetch)
            {
                return lastState;
            }


            // The PC client's version comes from the executing assembly and is read only once,
            // when the entry is created.
            if (lastState.softwareParts.Count == 0)
            {
                lastState.softwareParts.Add(new FirmwareUpdaterState.FirmwareUpdateStateItem()
                {
                    deviceName = "PC Client",
                    deviceId = 0,
                    deviceType = DeviceType.Other, // PC Client is not a standard device type
                    state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate,
                    currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    currentVersionRAW = DeviceVersionInfoClass.ToRAWFromNETVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version),
                });
            } 
            // Re-evaluated on every call, so a new image for the PC client appears once the cache
            // refreshes.
            UpdateStateDeviceAsMaster(lastState.softwareParts[0], availableImages, isBeta);




            // Mark and sweep: every flag is cleared here, each device still in the environment
            // marks its entry below, and unmarked entries are removed afterwards. A device that
            // leaves the environment loses its entry, along with any upload progress.
            foreach (var item in lastState.firmwareDevices)
            {
                item.used = false;
            }
            var handlers = CyviTor.StaticData.gameEnvironmentHandler.GetAllDevices();
            foreach (var devicesHandler in handlers)
            {
                bool isKnown = false;
                foreach (var item in lastState.firmwareDevices)
                {
                    // Both the ID and the type must match, so two devices that share an ID but
                    // differ in type get separate entries.
                    if (item.deviceId == devicesHandler.deviceID && item.deviceType == devicesHandler.deviceType)
                    {
                        item.used = true;
                        UpdateStateDevice(item, devicesHandler, availableImages, isBeta);
                        isKnown = true;
                        break;
                    }
                }
                if (!isKnown)
                {
                    // New entries start as UpToDate with no latest version; the UpdateStateDevice
                    // call below then sets their real state.
                    var stateDevice = new FirmwareUpdaterState.FirmwareUpdateStateItem
                    {
                        deviceId = devicesHandler.deviceID,
                        deviceType = devicesHandler.deviceType,
                        deviceName = devicesHandler.Name,
                        state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate,
                        currentVersion = devicesHandler.commonRoleHandler.versionInfo.Value.version,
                        latestVersion = null,
                        used = true
                    };
                    lastState.firmwareDevices.Add(stateDevice);
                    UpdateStateDevice(stateDevice, devicesHandler, availableImages, isBeta);
                }

            }
            // Removes the entries of devices that no longer appear in GetAllDevices.
            lastState.firmwareDevices.RemoveAll(x => x.used == false);

            // Computed again on every call from the final state of both lists.
            lastState.sumAllWantsToUpdate = lastState.firmwareDevices.Count(x => x.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate && x.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.OfflineNoReboot) +
                                            lastState.softwareParts.Count(x => x.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate && x.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.OfflineNoReboot);

            return lastState;
        }


        /// <summary>
        /// Picks the first image with the fixed hardware identifier 69 and a matching beta flag. It
        /// does not compare versions, so the order of the server list decides which image counts as
        /// latest. It then sets UpToDate when that image equals the current version or none was
        /// found, and otherwise sets Ready or DependencyMissing from AreRequirementsOK.
        /// </summary>
        static void UpdateStateDeviceAsMaster(FirmwareUpdaterState.FirmwareUpdateStateItem stateDevice, List<FPVersionUpdateInfo> avilableImages, bool isBeta)
        {
            foreach (var image in avilableImages ?? new List<FPVersionUpdateInfo>())
            {
                if (image.CompatibleHWIdentifier == 69 && image.beta == isBeta)
                {
                    if (stateDevice.latestVersionRAW == image.imageVersionRAW)
                        break;
                    else
                    {
                        stateDevice.latestVersionRAW = image.imageVersionRAW;
                        stateDevice.latestVersion = image.imageVersion;
                        stateDevice.latestVersionFilename = image.imageFilename;
                        break;
                    }
                }
            }
            if (stateDevice.latestVersionRAW == stateDevice.currentVersionRAW || stateDevice.latestVersionRAW == null)
            {
                stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate;
            }
            else
            {
                string text;
                if (AreRequirementsOK(stateDevice, avilableImages, out text, isBeta))
                {
                    stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Ready;
                }
                else
                {
                    stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.DependencyMissing;
                    stateDevice.dependencyText = text ?? "Missing dependencies";
                }
            }
        }



        /// <summary>
        /// Refreshes the current version, picks the target image, advances the reboot phase and
        /// then sets the resting state. It runs only when GetState is called, so the timeouts below
        /// are checked only as often as the state is polled.
        /// </summary>
        static void UpdateStateDevice(FirmwareUpdaterState.FirmwareUpdateStateItem stateDevice, GameEnvironmentDevice device, List<FPVersionUpdateInfo> avilableImages, bool isBeta)
        {
            // Reads the version from the device on every call, which is how the new version shows
            // up after a reboot.
            if (stateDevice.currentVersionRAW != device.commonRoleHandler.versionInfo.Value.versionInternal.ToRAW())
            {
                stateDevice.currentVersionRAW = device.commonRoleHandler.versionInfo.Value.versionInternal.ToRAW();
                stateDevice.currentVersion = device.commonRoleHandler.versionInfo.Value.version;
            }
            // The target image is not chosen again while an upload or reboot is in progress, so
            // the version being checked after the reboot stays fixed.
            if (stateDevice.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot && stateDevice.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading)
            {
                foreach (var image in avilableImages ?? new List<FPVersionUpdateInfo>())
                {
                    // As with the PC client, the first image with the device's hardware ID and a
                    // matching beta flag wins, whatever its version.
                    if (image.CompatibleHWIdentifier == device.commonRoleHandler.versionInfo.Value.hardwareId && image.beta == isBeta)
                    {
                        if (stateDevice.latestVersionRAW == image.imageVersionRAW)
                            break;
                        else
                        {
                            stateDevice.latestVersionRAW = image.imageVersionRAW;
                            stateDevice.latestVersion = image.imageVersion;
                            stateDevice.latestVersionFilename = image.imageFilename;
                            break;
                        }
                    }
                }
            }


            if (stateDevice.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot)
            {
                TimeSpan timeSinceWaitingForReboot = DateTime.UtcNow - stateDevice.waitingForRebootStart;
                // Wait time is counted from EndOK; past 15 minutes the entry moves to Error and
                // stays there until ResetErrorForDevice is called.
                if (timeSinceWaitingForReboot.TotalMinutes > 15)
                {
                    stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error;
                    stateDevice.errorMessage = "Device is waiting for reboot for too long. Please charge the device and try again later";
                }
                else if (stateDevice.rebootDetectedTs > DateTime.UtcNow) // set to max when started, so do not let it detect a reboot too early because the update might not have started rebooting yet!
                {
                    // The device has to be seen alive at least 15 seconds after EndOK before that
                    // moment counts as the reboot.
                    timeSinceWaitingForReboot = DateTime.UtcNow - stateDevice.waitingForRebootStart;
                    if (timeSinceWaitingForReboot.TotalSeconds > 15 && device.commonRoleHandler.IsAlive())
                    {
                        stateDevice.rebootDetectedTs = DateTime.UtcNow;
                    }
                }



                // While rebootDetectedTs is still MaxValue this difference is negative, so the
                // check below cannot pass. Example: with EndOK at t=0 and polls at t=20 s and t=24
                // s, the first poll records the reboot at 20 s and the second, 4 s later, compares
                // the versions.
                var sinceRebootDetected = DateTime.UtcNow - stateDevice.rebootDetectedTs;
                if (sinceRebootDetected.TotalSeconds > 3 && device.commonRoleHandler.IsAlive())
                {
                    // A reboot onto the expected version ends the update; any other version
                    // becomes Error.
                    if (stateDevice.currentVersionRAW == stateDevice.latestVersionRAW)
                        stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate;
                    else
                    {
                        stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error;
                        stateDevice.errorMessage = "Device rebooted, but the firmware version did not match the expected version";
                    }
                }
            }

            // Entries that are Uploading, WaitingForReboot or Error keep their state here; every
            // other state is recomputed from scratch on each call.
            if (stateDevice.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot && stateDevice.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading && stateDevice.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error)
            {
                // A device that is offline or lacks current hardware info is shown as
                // OfflineNoReboot instead of being compared.
                if (device.commonRoleHandler.IsAlive() && device.commonRoleHandler.HasUpToDateHWInfo())
                {
                    if (stateDevice.latestVersionRAW == stateDevice.currentVersionRAW || stateDevice.latestVersionRAW == null)
                    {
                        stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate;
                    }
                    else
                    {
                        if (AreRequirementsOK(stateDevice, avilableImages, out var text, isBeta))
                        {
                            stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Ready;
                        }
                        else
                        {
                            stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.DependencyMissing;
                            stateDevice.dependencyText = text ?? "Missing dependencies";
                        }
                    }
                }
                else
                {
                    stateDevice.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.OfflineNoReboot;
                }
            }
        }




        /// <summary>
        /// Runs its checks in order and returns false with the text of the first check that fails;
        /// true means an update may start now. It also reads lastState, so its answer depends on
        /// what other entries are doing at that moment.
        /// </summary>
        private static bool AreRequirementsOK(FirmwareUpdaterState.FirmwareUpdateStateItem stateDevice, List<FPVersionUpdateInfo> avilableImages, out string dependencyText, bool isBeta)
        {
            var devices = CyviTor.StaticData.gameEnvironmentHandler.GetAllDevices();
            var thisDevice = devices.FirstOrDefault(x => x.deviceID == stateDevice.deviceId && x.deviceType == stateDevice.deviceType);
            if (thisDevice == null)
            {
                dependencyText = "Device not found in the game environment";
                return false;
            }


            // The image must match the target version, the beta flag and this device's hardware
            // ID; if the device lacks current hardware info, nothing matches and this check fails.
            var versionToUpdate = avilableImages?.FirstOrDefault(x => x.imageVersionRAW == stateDevice.latestVersionRAW && x.beta == isBeta && thisDevice.commonRoleHandler.HasUpToDateHWInfo() && thisDevice.commonRoleHandler.versionInfo.Value.hardwareId == x.CompatibleHWIdentifier);
            if (versionToUpdate == null)
            {
                dependencyText = "No image found for the latest version";
                return false;
            }



            // Devices without a battery handler skip this check. Example: a battery at 9% blocks
            // the update, while one at 10% passes.
            if (thisDevice.battery_RoleHandler != null && thisDevice.battery_RoleHandler.battery.Value.percent < 10)
            {
                dependencyText = "Device battery is too low (<10%) to start an update.";
                return false;
            }


            // Devices split into two groups: RemoteController1, HumanTracker and HUB on one side,
            // every other type on the other. An entry counts as busy while it is Uploading or
            // WaitingForReboot.
            bool anyoneUpdatingNormalDevice = lastState.firmwareDevices.Any((p) => (p.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading || p.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot) && (p.deviceType != DeviceType.RemoteController1 && p.deviceType != DeviceType.HumanTracker && p.deviceType != DeviceType.HUB));
            bool anyoneUpdatingPCTrackerRF = lastState.firmwareDevices.Any((p) => (p.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading || p.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot) && (p.deviceType == DeviceType.RemoteController1 || p.deviceType == DeviceType.HumanTracker || p.deviceType == DeviceType.HUB));
            // A device with the HUB_RF role is blocked while any device from the other group is
            // busy. Any other device is blocked while any device from the
            // RemoteController1/HumanTracker/HUB group is busy. Devices in the same group do not
            // block each other.
            if (thisDevice.hanlderByRole.ContainsKey(DeviceHandler.HUB_RF))
            {
                if (anyoneUpdatingNormalDevice)
                {
                    dependencyText = "Cannot update a RF HUB (Dock/Dongle) while other non-HUB devices are updating.";
                    return false;
                }
            }
            else
            {
                if (anyoneUpdatingPCTrackerRF)
                {
                    dependencyText = "Cannot update a non-HUB device while a HUB (Dock/Dongle) is updating.";
                    return false;
                }
            }



            // Each requirement needs every enabled device to be online with current hardware info,
            // and every enabled device with the required hardware ID to be at or above minVersion.
            if (versionToUpdate.requirements != null && versionToUpdate.requirements.Count > 0)
            {
                foreach (var requirement in versionToUpdate.requirements)
                {
                    var devicesCompatible = devices.Where(x => x.Enabled).ToList();
                    if (devicesCompatible.Any(x => x.commonRoleHandler.IsAlive() == false || x.commonRoleHandler.HasUpToDateHWInfo() == false))
                    {
                        dependencyText = "All devices must be online to start an update";
                        return false;
                    }


                    var deviceList = devicesCompatible.Where(x => x.commonRoleHandler.versionInfo.Value.hardwareId == (int)requirement.HWIdentifier).ToList();
                    // When no enabled device has the required hardware ID, All returns true and
                    // the requirement passes.
                    bool minV = deviceList.All(x => x.commonRoleHandler.versionInfo.Value.versionInternal.ToRAW() >= requirement.minVersion);
                    var deviceTypesNeeded = deviceList.Select(x => x.deviceType).Distinct().ToList();
                    if (minV == false)
                    {
                        // Lists the device types found with that hardware ID together with the
                        // minimum version converted from its RAW value.
                        dependencyText = "All " + string.Join(',', deviceTypesNeeded) + " need >V" + DeviceVersionInfoClass.GetStringFromRAW(requirement.minVersion);
                        return false;
                    }

                }
            }
            dependencyText = null;
            return true;
        }



        /// <summary>
        /// Finds the entry by deviceId alone, taking the first match. It throws if no entry exists,
        /// if an update is already running, or if the state is not Ready, so GetState must have
        /// been called and must have reported Ready beforehand.
        /// </summary>
        public static void StartUpdateForDevice(uint deviceID)
        {
            CyviTor.MasterLogger.Info($"Got request to start the firmware update for device {deviceID}", nameof(StartUpdateForDevice));
            var stateItem = lastState.firmwareDevices.FirstOrDefault(x => x.deviceId == deviceID);
            if (stateItem != null)
            {
                if (stateItem.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading || stateItem.state == FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot)
                {
                    throw new InvalidOperationException($"Device {stateItem.deviceName} is already updating or waiting for reboot.");
                }
            }
            else
            {
                throw new InvalidOperationException($"Device with ID {deviceID} not found in the firmware updater state.");
            }


            if (stateItem.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Ready)
            {
                throw new InvalidOperationException($"Device {stateItem.deviceName} is not ready for update. Current state: {stateItem.state}");
            }

            // The state is set to Uploading before the upgrade is created, so from here on
            // AreRequirementsOK counts this device as busy for other devices.
            stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Uploading;
            stateItem.percentage = 0;
            string url = FirmwareImageUrl + stateItem.latestVersionFilename;

            try
            {
                // The callback can run on another thread. EndOK sets the two timestamps that
                // UpdateStateDevice uses for reboot detection, and MaxValue keeps that detection
                // waiting until the device has been seen again.
                DFUUpgrade dfuUpgrade = new DFUUpgrade(deviceID, url, CyviTor.StaticData.adminServer, (step, percent) =>
                {
                    switch (step)
                    {
                        case DFUUpgrade.DFUUpgradeStep.Progress:
                            stateItem.percentage = percent;
                            break;
                        case DFUUpgrade.DFUUpgradeStep.EndOK:
                            stateItem.waitingForRebootStart = DateTime.UtcNow;
                            stateItem.rebootDetectedTs = DateTime.MaxValue;
                            stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.WaitingForReboot;
                            break;
                        case DFUUpgrade.DFUUpgradeStep.EndERROR:
                            stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error;
                            stateItem.errorMessage = "Update failed: EndError";
                            break;
                    }
                });
                // Keyed by device ID, so a new upgrade for the same device replaces the stored
                // one.
                ongoingDFUUpgrades[deviceID] = dfuUpgrade;
                // The upgrade runs on the thread pool and this method returns at once. The boolean
                // result is only logged; the state comes from the callback, and an exception
                // thrown here turns it into Error.
                Task.Run(() =>
                {
                    try
                    {
                        bool result = dfuUpgrade.PerformUpgrade(true, false);
                        CyviTor.MasterLogger.Info($"Firmware update for device {deviceID} completed with result: {result}", nameof(StartUpdateForDevice));
                    }
                    catch (Exception)
                    {
                        stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error;
                        stateItem.errorMessage = "Update failed: Exception";
                    }
                });
            }
            catch (Exception ex)
            {
                CyviTor.MasterLogger.Error($"Error starting firmware update for device {deviceID}: {ex.Message}", nameof(StartUpdateForDevice));
                stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error;
                stateItem.errorMessage = "Start error: " + ex.Message;
                return;
            }

        }


        static ConcurrentDictionary<uint, DFUUpgrade> ongoingDFUUpgrades = new ConcurrentDictionary<uint, DFUUpgrade>();

        /// <summary>
        /// Returns the cached list at once and never waits for the fetch. The timestamp is set
        /// before the fetch starts, which keeps later callers in the same window from starting
        /// another one.
        /// </summary>
        private static List<FPVersionUpdateInfo> GetAvailableFirmwareImagesData()
        {
            lock (lastCahcedLock)
            {
                var timeSinceLastFetch = DateTime.UtcNow - lastCachedDataTimestamp;
                if (timeSinceLastFetch.TotalHours > 24)
                {
                    lastCachedDataTimestamp = DateTime.UtcNow;
                    loading = true;
                    // A new fetch clears the failure of an earlier one; it sets it again if it fails too.
                    failedToFetch = false;
                    Task.Run(() =>
                    {
                        // Overwrites the cache with whatever the fetch returns: the parsed list,
                        // an empty list after an exception, or null when the JSON body is null.
                        lastCachedData = FetchAvailableFirmwareImages();
                    });
                }
                return lastCachedData;
            }
        }

        /// <summary>
        /// Runs on a background task, so its blocking waits on the HTTP calls only hold up that
        /// task. Every outcome sets loading back to false; a failure sets failedToFetch.
        /// </summary>
        private static List<FPVersionUpdateInfo> FetchAvailableFirmwareImages()
        {
            List<FPVersionUpdateInfo> list = new List<FPVersionUpdateInfo>();
            try
            {
                CyviTor.MasterLogger.Info("Fetching available firmware images from public API...", nameof(FetchAvailableFirmwareImages));

                // Waits three seconds before sending the request.
                Thread.Sleep(3000);
                using (HttpClient httpClient = new HttpClient())
                {
                    var response = httpClient.GetAsync(FirmwareUpdateUrl).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // The deserializer returns null for a JSON body of null, which is treated
                        // as a failed fetch below.
                        list = JsonConvert.DeserializeObject<List<FPVersionUpdateInfo>>(json);

                        if (list == null)
                        {
                            failedToFetch = true;
                        }
                        else
                        {
                            foreach (var item in list)
                            {
                                // The display string is always derived from the RAW value,
                                // replacing any imageVersion the server sent.
                                item.imageVersion = DeviceVersionInfoClass.GetStringFromRAW(item.imageVersionRAW);
                            }
                        }
                    }
                    else
                    {
                        CyviTor.MasterLogger.Error($"Failed to fetch firmware images: {response.ReasonPhrase}", nameof(FetchAvailableFirmwareImages));
                        failedToFetch = true;
                    }
                }
            }
            catch (Exception ex)
            {
                CyviTor.MasterLogger.Error($"Error fetching firmware images: {ex.Message}", nameof(FetchAvailableFirmwareImages));
                failedToFetch = true;
            }
            finally
            {
                // Runs on success, on failure and on exceptions alike, so GetState stops returning
                // early once any fetch attempt ends.
                loading = false;
            }

            return list;
        }

        /// <summary>
        /// Works only for an entry in Error. It sets UpToDate as a placeholder, and the next
        /// GetState call then recomputes the real state, because the block that skips Error entries
        /// no longer applies.
        /// </summary>
        public static void ResetErrorForDevice(uint deviceID)
        {
            CyviTor.MasterLogger.Info($"Resetting error state for device {deviceID}", nameof(ResetErrorForDevice));
            var stateItem = lastState.firmwareDevices.FirstOrDefault(x => x.deviceId == deviceID);
            if (stateItem == null)
            {
                throw new InvalidOperationException($"Device with ID {deviceID} not found in the firmware updater state.");
            }
            if (stateItem.state != FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.Error)
            {
                throw new InvalidOperationException($"Device {stateItem.deviceName} is not in error state. Current state: {stateItem.state}");
            }
            stateItem.state = FirmwareUpdaterState.FirmwareUpdateStateItem.FirmwareUpdateState.UpToDate;
            stateItem.errorMessage = null;
        }
    }
}
