/*
 * Keeps the game environment's devices in memory, indexed both by device ID and by device type,
 * and stores them with the role profiles as an indented JSON setup definition. The constructor
 * builds the timing, settings and tracking helpers, loads the master settings (falling back to
 * defaults), rebuilds devices and profiles from the definition file, and starts tracking last.
 * Incoming device messages, requests and responses are routed by ID to the matching device. An
 * unknown sender that announces itself as a USB hub is registered on the fly. Adding, removing,
 * enabling or renaming devices each ends by rewriting the whole definition file through
 * SaveDefinition.
 */
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using SolvaBex;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.GameEnvironment.Helpers;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;

namespace CyviTor.GameEnvironment
{
    /// <summary>
    /// Owns the device registry, and is reached elsewhere through
    /// StaticData.gameEnvironmentHandler, which the constructor sets.
    /// </summary>
    public class GameEnvironmentHandler
    { 
        public DeviceSettingsHandler deviceSettingsHandler;
        public AssignedDevices assignedDevices = new AssignedDevices();
        public DeviceTimingSynchronizer deviceTimingSynchronizer;
        public TrackingCoordinator trackingCoordinator;
        /// <summary>
        /// The same path is read once in the constructor and overwritten on every SaveDefinition,
        /// so the file on disk always mirrors the in-memory registry.
        /// </summary>
        string setupDefPath;

        public MasterGameEnvironmentSettings gameEnvironmentSettings;

        /// <summary>
        /// Both indexes hold the same device objects; each add writes to both, and RemoveDevice
        /// deletes from both, so a lookup by ID or by type sees the same set.
        /// </summary>
        ConcurrentDictionary<uint,GameEnvironmentDevice> devicesByInternalID = new ConcurrentDictionary<uint, GameEnvironmentDevice>();
        ConcurrentDictionary<DeviceType,ConcurrentDictionary<uint,GameEnvironmentDevice>> devicesByType = new ConcurrentDictionary<DeviceType, ConcurrentDictionary<uint, GameEnvironmentDevice>>();

        
        
        public GameEnvironmentHandler(string setupDefPath, string setupSettingsPath )
        {
            this.setupDefPath = setupDefPath;
            // The global reference is set before the helpers below are constructed with this
            // instance.
            StaticData.gameEnvironmentHandler = this;

            deviceTimingSynchronizer = new DeviceTimingSynchronizer(this);
            deviceTimingSynchronizer.Initialize();

            deviceSettingsHandler = new DeviceSettingsHandler(this);
            deviceSettingsHandler.Initialize();
            
            trackingCoordinator = new TrackingCoordinator(this);

            gameEnvironmentSettings = new MasterGameEnvironmentSettings(setupSettingsPath);
            // On a failed load the failed instance's DefaultSettings replaces it, so
            // gameEnvironmentSettings is never left holding a partial load.
            if(!gameEnvironmentSettings.TryLoadSettings())
            {
                MasterLogger.Error("Failed to load game environment settings. Using default settings",".ctor");
                gameEnvironmentSettings = gameEnvironmentSettings.DefaultSettings();
            }
                
            //make a new blank setup if the file doesn't exist
            if(!File.Exists(setupDefPath))
            {
                MasterLogger.Warn("Setup definition file not found",".ctor");
                
                // Without a definition file the registry stays empty with a single "Default"
                // profile, and nothing is written until the first change triggers SaveDefinition.
                assignedDevices.LoadProfiles([],"Default");
            }
            else
            {
                MasterLogger.Info("Building site from definition...",".ctor");
                string setupDefinition = File.ReadAllText(setupDefPath);
                SetupDefinition setup = JsonConvert.DeserializeObject<SetupDefinition>(setupDefinition);
                
                // Ordering by parent ID puts every root device (parent 0) ahead of all children,
                // since any real parent ID is above 0.
                foreach (var deviceDef in setup.devices.OrderBy(p => p.parentDeviceID))
                {
                    if (devicesByInternalID.ContainsKey(deviceDef.id))
                    {
                        // A repeated ID stops the constructor with an exception, so no handler
                        // instance is produced from an inconsistent file.
                        throw new Exception("Duplicate device ID in setup definition");
                    }
                    
                    GameEnvironmentDevice newDevice = new GameEnvironmentDevice(this, deviceDef);

                    devicesByInternalID[newDevice.deviceID] = newDevice;
                    // The new inner dictionary is allocated on every call and simply discarded
                    // when the type already has a bucket.
                    ConcurrentDictionary<uint, GameEnvironmentDevice> devicesByTypeDict = devicesByType.GetOrAdd(newDevice.deviceType, new ConcurrentDictionary<uint, GameEnvironmentDevice>());
                    devicesByTypeDict.TryAdd(newDevice.deviceID, newDevice);
                }

                assignedDevices.LoadProfiles(setup.profiles, setup.currentProfileName);
            }

            MasterLogger.Info("Game environment setup ready",".ctor");
            // Tracking starts only once devices and profiles are loaded.
            trackingCoordinator.Start();
        }

        
        
        internal void HandleDeviceMessage(uint deviceID, DeviceMessageGroup.Message currentMessage)
        {
            // A registered device always gets the message, even a hub hello; the hub path below
            // runs only for unknown IDs.
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                device.HandleDeviceMessage(currentMessage); 
                return;
            }

            // The hub hello payload is read in order: 4-byte hub ID, then an optional 4-byte
            // dongle ID, then an optional flag byte. For example a 9-byte payload with flags 0x01
            // and a nonzero dongle ID yields an LHB plus a USBDongle child.
            if (currentMessage.messageType == (byte)DeviceMessageType.DCH_MESSAGE_TYPE_HI_I_AM_A_USB_HUB)
            {
                uint hubID = currentMessage.ReadUInt32();
                MasterLogger.Info($"New HUB detected. Adding device {hubID} as a HUB","HandleDeviceMessage");
                
                //device not found. mby its a hub just got connected to us
                DeviceIdentifier hubDeviceInfo = new DeviceIdentifier()
                {
                    devices =
                    [
                        new()
                        {
                            deviceID = hubID,
                            deviceType = DeviceType.HUB,
                            isChild = false,
                            remoteConnectionNeeded = false
                        }
                    ]
                };
                if (currentMessage.messageData.Length >= 8)
                {
                    uint dongleID = currentMessage.ReadUInt32();
                    // A dongle ID of 0 means no dongle, and only the hub entry is registered.
                    if(dongleID != 0)
                    {
                        hubDeviceInfo.devices.Add(
                            new DeviceIdentifier.DeviceIdentifierDeviceInfo()
                            {
                            
                                deviceID = dongleID,
                                deviceType = DeviceType.USBDongle,
                                remoteConnectionNeeded = false,
                                isChild = true,
                            });
                    }
                    
                    if(currentMessage.messageData.Length >= 9)
                    {
                        byte flags = currentMessage.ReadByte();
                        // Only bit 0 is examined; the other flag bits are ignored.
                        if((flags & 0b00000001) != 0)
                        {
                            //this is an LHB. Change its type to LHB
                            hubDeviceInfo.devices[0].deviceType = DeviceType.LHB;
                        }
                    }
                }

                // The hub sits at index 0, so AddNewDeviceByIdentifier makes it the parent of the
                // dongle.
                AddNewDeviceByIdentifier(hubDeviceInfo); 
                
                return;
            }
            
            // Messages from unknown senders that are not hub hellos are logged and dropped.
            MasterLogger.Error($"Can not find device {deviceID} in the game to handle the incoming packet ({(DeviceMessageType)currentMessage.messageType})!", "HandleDeviceMessage");
        }

        /// <summary>
        /// True only means a device with this ID exists and received the request, not that it was
        /// handled successfully.
        /// </summary>
        public bool HandleDeviceRequest(uint deviceID,byte requestUID, DeviceMessageGroup.Message message)
        {
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                device.HandleDeviceRequest(requestUID, message);
                return true;
            }
            
            MasterLogger.Error($"Can not find device {deviceID} in the game to handle the incoming request!", "HandleDeviceRequest");
            return false;
        }
        public void HandleDeviceResponse(uint deviceID, byte responseUID, DeviceResponseCode deviceResponseCode, bool containsResposeMessage, DeviceMessageGroup.Message responseMessage)
        {
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                device.HandleDeviceResponse(responseUID, deviceResponseCode, containsResposeMessage, responseMessage);
                return;
            }
            
            MasterLogger.Error($"Can not find device {deviceID} in the game to handle the incoming response!", "HandleDeviceResponse");
        }


        /// <summary>
        /// An unknown ID throws before any HUB recalculation or save takes place.
        /// </summary>
        public void SetDeviceEnabledStatus(uint deviceID, bool enabled)
        {
            MasterLogger.Info($"Setting device {deviceID} enabled status to {enabled}","SetDeviceEnabledStatus");
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                device.SetEnabledStatus(enabled, false);
            }
            else
            {
                throw new Exception($"Can not find device {deviceID} in the game to set the enabled ({enabled}) status!");
            }
            
            StaticData.RFGlobalController.TriggerHUBRecalculation();
            
            
            SaveDefinition();
        }

        
        /// <summary>
        /// NotNullWhen lets callers use the device without a null check once this returns true.
        /// </summary>
        public bool TryGetDeviceByID(uint deviceID, [NotNullWhen(true)] out GameEnvironmentDevice? device)
        {
            return devicesByInternalID.TryGetValue(deviceID, out device);
        }

        public IEnumerable<GameEnvironmentDevice> GetAllDevices()
        {
            // ConcurrentDictionary.Values is a snapshot copy, so callers can enumerate it while
            // devices are added or removed.
            return devicesByInternalID.Values;
        }

        /// <summary>
        /// By default only top-level devices can be removed; the recursive child removals pass true
        /// to bypass that check. For a device that is not found, or for a child without the flag,
        /// the method throws before anything is changed.
        /// </summary>
        public void RemoveDevice(uint deviceID, bool skipOnlyParentCheck = false)
        {
            MasterLogger.Info($"Removing device {deviceID}","RemoveDevice");
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                if(!skipOnlyParentCheck)
                {
                    if (device.parentDeviceID != 0)
                    {
                        throw new Exception("Can not remove a child device directly. Remove the parent device instead");
                    }
                }

            }
            else
            {
                throw new Exception($"Device with ID {deviceID} not found in the setup");
            }
            
            // Subscriptions and role assignments are cleared before the device leaves the indexes.
            StaticData.subscriptionHandler.RemoveAllSubscriptionsForDevice(deviceID);

            assignedDevices.UnassignDevice(deviceID);


            if (devicesByInternalID.TryRemove(deviceID, out var deviceToRemove))
            {
                // The type bucket exists because every add path writes both indexes.
                devicesByType[deviceToRemove.deviceType].TryRemove(deviceID, out _);

                // Children go after the parent has left the indexes, and each recursive call
                // repeats the recalculation, save and admin notification for its own ID.
                foreach (var childDevice in deviceToRemove.childDevices)
                {
                    RemoveDevice(childDevice.deviceID,true);
                }
            }
            
            StaticData.RFGlobalController.TriggerHUBRecalculation();
            
            // Only devices carrying a HUB_Charging role handler are visited; the `as` cast can
            // yield null, hence the null-conditional call.
            foreach (var hubRH in GetRoleHandlersOfType<HUB_Charging>(DeviceHandler.HUB_Charging))
            {
                hubRH?.RecalculateDevicesSeenNotInMaster();
            }

            SaveDefinition();
            
            StaticData.adminServer.DeviceJustGotRemoved(deviceID);
        }
          /// <summary>
          /// Runs in two passes: every ID is checked against the registry before any device is
          /// created, and the first entry becomes the parent of all the others. For example [hub
          /// 100, dongle 200] gives hub parent 0 and dongle parent 100.
          /// </summary>
          public void AddNewDeviceByIdentifier(DeviceIdentifier deviceIdentifier)
        {
            // Locking on this also serializes with SaveDefinition, which takes the same lock.
            lock (this) //prevent race condition where two devices are added at the same time
            {
                List<uint> addedDevices = [];
                try
                {
                    for (int i = 0; i < deviceIdentifier.devices.Count; i++)
                    {
                        //Do some basic duplicate checks first
                        var deviceInfo = deviceIdentifier.devices[i];
                        if (devicesByInternalID.ContainsKey(deviceInfo.deviceID))
                        {
                            throw new Exception(
                                $"Device with ID {deviceInfo.deviceID} ({deviceInfo.deviceType}) already exists in the setup");
                        }
                    }

                    for (int i = 0; i < deviceIdentifier.devices.Count; i++)
                    {
                        //Add the device to the internal list
                        var deviceInfo = deviceIdentifier.devices[i];
                        GameEnvironmentDevice newDevice = new(this, new SetupDefDevice
                        {
                            id = deviceInfo.deviceID,
                            type = deviceInfo.deviceType,
                            parentDeviceID = (uint)(i > 0
                                ? deviceIdentifier.devices[0].deviceID
                                : 0), //if its the first device (HUB), it has no parent. otherwise, its parent is the first device
                            name = $"{deviceInfo.deviceType} {deviceInfo.deviceID}",
                            remoteConnectionNeeded = deviceInfo.remoteConnectionNeeded,
                            originalIdentifierString = deviceIdentifier.ToIdentifierString(),
                        });

                        devicesByInternalID[newDevice.deviceID] = newDevice;
                        var devicesByTypeDict = devicesByType.GetOrAdd(newDevice.deviceType,
                            new ConcurrentDictionary<uint, GameEnvironmentDevice>());
                        devicesByTypeDict.TryAdd(newDevice.deviceID, newDevice);

                        MasterLogger.Info($"Added device {newDevice.deviceID} ({newDevice.deviceType})","AddNewDeviceByIdentifier");
                        addedDevices.Add(newDevice.deviceID);
                    }
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Exception occurred. {ex}. Rolling back added devices ({string.Join(',', addedDevices)})","AddNewDeviceByIdentifier");
                    //Rollback
                    foreach (var deviceId in addedDevices)
                    {
                        // A child is removed with its parent, so only devices still present are
                        // removed here, past the parent-only check.
                        if (devicesByInternalID.ContainsKey(deviceId))
                            RemoveDevice(deviceId, true);
                    }

                    // The rethrow skips the recalculation and save below, so a failed add leaves
                    // the file untouched by this call.
                    throw;
                }
            }
            
            // These steps run after the lock is released; SaveDefinition takes the lock again
            // itself.
            StaticData.RFGlobalController.TriggerHUBRecalculation();
            
            foreach (var hubRH in GetRoleHandlersOfType<HUB_Charging>(DeviceHandler.HUB_Charging))
            {
                hubRH?.RecalculateDevicesSeenNotInMaster();
            }

            SaveDefinition();
        }

          /// <summary>
          /// Yields lazily over a snapshot of the devices; each matching handler is cast to T,
          /// which gives null when the handler is of another type.
          /// </summary>
          private IEnumerable<T?> GetRoleHandlersOfType<T>(DeviceHandler roleHandlerType) where T : SolvaBex.DeviceCommunication.RoleHandlers.BASE_DeviceRoleHandler
          {
                foreach (var device in devicesByInternalID.Values)
                {
                    if (device.hanlderByRole.TryGetValue(roleHandlerType, out var roleHandler))
                    {
                        yield return roleHandler as T;
                    }
                }
          }
        /// <summary>
        /// A fresh SetupDefinition is built on every call and replaces the whole file, with
        /// profiles filled in first and the device list after them.
        /// </summary>
        public void SaveDefinition()
        {
            MasterLogger.Info("Saving setup definition...","SaveDefinition");
            
            lock (this) //to ensure its safe
            {
                SetupDefinition setup = new SetupDefinition();
                
                //update assigned devices
                assignedDevices.SaveProfilesToSetupFile(setup);

                //save devices
                setup.devices = devicesByInternalID.Values.Select(p => p.ToSetupDefDevice()).ToList();

                File.WriteAllText(setupDefPath, JsonConvert.SerializeObject(setup, Formatting.Indented));
            }
        }

        /// <summary>
        /// An unknown ID throws and nothing is saved; otherwise the new name is persisted
        /// immediately.
        /// </summary>
        public void ChangeDeviceName(uint deviceID, string newName)
        {
            if (devicesByInternalID.TryGetValue(deviceID, out var device))
            {
                device.ChangeName(newName);
            }
            else
            {
                throw new Exception($"Can not find device {deviceID} in the game to change the name!");
            }
            
            SaveDefinition();
        }

        /// <summary>
        /// An unseen type yields an empty sequence, never null, so callers can enumerate the result
        /// directly.
        /// </summary>
        public IEnumerable<GameEnvironmentDevice> GetDevicesByType(DeviceType deviceType)
        {
            if (devicesByType.TryGetValue(deviceType, out var devices))
            {
                return devices.Values;
            }
            
            return [];
        }

        public IEnumerable<GameEnvironmentDevice> GetDevicesWithFilter(Func<GameEnvironmentDevice, bool> filter)
        {
            // The filter runs lazily, when the result is enumerated, over the snapshot taken here.
            return devicesByInternalID.Values.Where(filter);
        }

        /// <summary>
        /// Works for any role despite the parameter names; the result is false, with a null device,
        /// when the role has no single device or that device is no longer registered.
        /// </summary>
        public bool TryGetDeviceByRole(AssignedDevices.AssignedDeviceRole leftFoot, out GameEnvironmentDevice? leftFeetDevice)
        {
            leftFeetDevice = null;
            return (assignedDevices.TryGetSingleDeviceFromRole(leftFoot, out uint deviceID) &&
                    TryGetDeviceByID(deviceID, out leftFeetDevice));
        }            
    }
}
