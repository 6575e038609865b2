/*
 * Serves admin clients over an endpoint server. HandleRequest reads a binary request whose first
 * int32 picks the operation and whose later fields sit at fixed offsets, usually with a device ID
 * at offset 4. It acts on the shared game environment through StaticData and writes a binary or
 * JSON reply into the caller's response span. DorteMexUIRequest carries a "group/action" resource
 * and a JSON query; HandleUIRequest routes it to per-group helpers, and their object result is
 * serialized as JSON. The home screen and device viewer states are cached objects refreshed in
 * place on each request. JSON is produced by SerializeNoGarbage, which renders into a pooled
 * buffer and then copies the bytes into the response.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Text;
using SolvaBex.DeviceCommunication;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using SolvaBex.AdminSystem;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.GameEnvironment;
using SolvaBex.GameEnvironment.Helpers;
using SolvaBex.GameEnvironment.Tracking;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CalnoNor.MasterAdminClient;
using static CalnoNor.MasterAdminClient.SharedAdminClasses;
using CalnoNor.DeviceEndpoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CyviTor.AdminSystem
{
	public class AdminEndpointServer : BaseEndpointServer, IRemoteDeviceRequestSender
	{
        /// <summary>
        /// One home state object is kept and refreshed in place by UpdateHomeState, so device
        /// entries keep their identity between requests and GetHomeState hands out this same
        /// instance each time; the homeState UI branch locks on it while refreshing and
        /// serializing.
        /// </summary>
        private FPUI_HomeState lastHomeState = new FPUI_HomeState();
        private AdminEndpointConnectedServicesStatus lastConnectedServicesStatus = new AdminEndpointConnectedServicesStatus();
        /// <summary>
        /// Viewer states cached per device ID: SendDeviceViewerState builds one on first request
        /// and only refreshes it afterwards, and DeviceJustGotRemoved drops an entry so the next
        /// request rebuilds it from the device's current subscriptions.
        /// </summary>
        private ConcurrentDictionary<uint, FPUI_DeviceViewerState> lastDeviceViewerStates = new ConcurrentDictionary<uint, FPUI_DeviceViewerState>();

        /// <summary>
        /// Process-wide shared pools; both methods here that rent from arrayPool return the array
        /// in a finally block, so a buffer never outlives the call that rented it.
        /// </summary>
        private static ArrayPool<byte> arrayPool = ArrayPool<byte>.Shared;
        private static ArrayPool<char> charArrayPool = ArrayPool<char>.Shared;

        public AdminEndpointServer(IPAddress ipToListenOn, int portToListenOn) : base(ipToListenOn, portToListenOn)
        {
        }
        public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload)
        {
        }

        public override void OnEndpointClientConnected(long localEndpointConnectionID)
        {
            MasterLogger.Info($"Admin client connected with ID {localEndpointConnectionID}", "OnEndpointClientConnected");
        }

        public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason)
        {
            MasterLogger.Info($"Admin client disconnected with ID {localEndpointConnectionID} because {reason}", "OnEndpointClientDisconnected");
        }

        public override void OnServerStatsReady(EndpointServerStats stats)
        {
        }

        /// <summary>
        /// JSON answer to dof6Plus/&lt;leg&gt;/state; when the leg's devices are not ready the
        /// other fields stay at None, 0 and 0 because HandleDof6PlusUIRequest has no tracking
        /// system to read them from.
        /// </summary>
        public class Dof6PlusUICalibrationState
        {
            /// <summary>
            /// True when the leg's knee or foot role has no single device, either device is not
            /// connected, or the foot device has no tracking handler.
            /// </summary>
            public bool devicesNotReady;

            /// <summary>
            /// Written to JSON as the enum member name rather than its number.
            /// </summary>
            [JsonConverter(typeof(StringEnumConverter))]
            public Dof6PlusCalibrationState state;
            public float finalErrorMM;
            public int samplesCollected;
        }

        /// <summary>
        /// Status of the connected external services, each written to JSON as a status name instead
        /// of a number.
        /// </summary>
        public class AdminEndpointConnectedServicesStatus
        {
            public enum ServiceStatus
            {
                NotConnected,
                ConnectedWeird,
                OK
            }

            [JsonConverter(typeof(StringEnumConverter))]
            public ServiceStatus steamVRStatus;

            [JsonConverter(typeof(StringEnumConverter))]
            public ServiceStatus oscClientStatus;
        }



        /// <summary>
        /// Device viewer payload: the device's home-screen summary plus its subscribable values
        /// grouped under each role's name. CreateNew builds it from the subscriptions tagged with
        /// the device ID, and UpdateInfo keeps it current by refreshing the summary and each
        /// field's load and error flags. The values themselves are read live by FieldDataConverter
        /// whenever the state is serialized, so nothing copies them into the state.
        /// </summary>
        public class FPUI_DeviceViewerState
        {
            /// <summary>
            /// One subscription as shown in the viewer, with its UI control type, path, display
            /// name and edit permission copied once from the subscription, plus load and error
            /// flags that Update refreshes.
            /// </summary>
            public class ExposedField
            {
                public FieldData value;

                [JsonConverter(typeof(StringEnumConverter))]
                public SubscribableUIControl type;
                public string fullPath;
                public string name;
                public bool allowEdit;
                public bool dataLoaded = false;
                public bool statusError = false;

                /// <summary>
                /// Private, so Json.NET leaves it out of the JSON; kept only so Update can re-read
                /// the flags from the live subscription.
                /// </summary>
                private SubscriptionInfo subscriptionInfo;

                /// <summary>
                /// Parameterless constructor for Json.NET; a field built this way has no
                /// subscription behind it, so Update must not be called on it.
                /// </summary>
                [Obsolete("For deserialization only")]
                public ExposedField()
                {

                }
                /// <summary>
                /// Copies the fixed description once and then calls Update for the changing flags.
                /// The display name is the last '/'-separated segment of the path, e.g. "a/b/gain"
                /// gives "gain"; a path without '/' is used whole.
                /// </summary>
                public ExposedField(SubscriptionInfo subscriptionInfo)
                {
                    value = new FieldData(subscriptionInfo.underlyingObject);
                    type = subscriptionInfo.attrData.UIType;
                    fullPath = subscriptionInfo.subscriptionPath;
                    name = subscriptionInfo.subscriptionPath.Split('/').Last();
                    allowEdit = subscriptionInfo.attrData.allowEdit;
                    this.subscriptionInfo = subscriptionInfo;
                    Update();
                }
                /// <summary>
                /// Refreshes only the two flags; the value is not copied because the converter
                /// reads it from the subscribable object at serialization time.
                /// </summary>
                public void Update()
                {
                    dataLoaded = subscriptionInfo.IsDataValid();
                    statusError = subscriptionInfo.statusError;
                }
            }

            /// <summary>
            /// Wrapper whose JSON form is the bare value: it is written from the live subscribable
            /// object and read back as whatever Json.NET makes of the token. Which of the two
            /// fields is set depends on the constructor that ran.
            /// </summary>
            [JsonConverter(typeof(FieldDataConverter))]
            public class FieldData
            {
                public ISubscribable subscribableObject;
                public object deserializedValue;
                public FieldData(ISubscribable subscribableObject)
                {
                    this.subscribableObject = subscribableObject;
                }
                public FieldData(object deserializedValue)
                {
                    this.deserializedValue = deserializedValue;
                }
            }
            /// <summary>
            /// Null tokens read as a null FieldData; any other token is deserialized without a
            /// target type, so objects and arrays come back as Json.NET token objects rather than
            /// as the original class.
            /// </summary>
            private class FieldDataConverter : JsonConverter<FieldData>
            {
                public override FieldData ReadJson(JsonReader reader, Type objectType, FieldData existingValue, bool hasExistingValue, JsonSerializer serializer)
                {
                    if (reader.TokenType == JsonToken.Null)
                    {
                        return null;
                    }
                    return new FPUI_DeviceViewerState.FieldData(serializer.Deserialize(reader));
                }
                /// <summary>
                /// Calls GetValue on every write, so each serialization of a cached viewer state
                /// carries current values without the state itself being changed.
                /// </summary>
                public override void WriteJson(JsonWriter writer, FieldData value, JsonSerializer serializer)
                {
                    serializer.Serialize(writer, value.subscribableObject.GetValue());
                }
            }
            /// <summary>
            /// Private, so it stays out of the JSON; the client sees the ID through deviceInfo.id,
            /// which UpdateInfo fills.
            /// </summary>
            private uint deviceID;
            /// <summary>
            /// Keys are role names from role.ToString(); every role of the device gets a list,
            /// which stays empty if the role has no visible subscriptions.
            /// </summary>
            public Dictionary<string, List<ExposedField>> subscribableObjectsByRole;

            /// <summary>
            /// Throws when the device is unknown. Lists are created for the device's roles first,
            /// so each tagged subscription must belong to one of those roles, or the indexer below
            /// throws KeyNotFoundException. Subscriptions are looked up by the device ID as a
            /// decimal string tag, e.g. device 42 uses the tag "42".
            /// </summary>
            public static FPUI_DeviceViewerState CreateNew(uint deviceID)
            {
                if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
                {
                    throw new Exception("Device not found");
                }
                var newState = new FPUI_DeviceViewerState
                {
                    deviceID = deviceID,
                    subscribableObjectsByRole = new()
                };

                foreach (var role in device.roles)
                {
                    newState.subscribableObjectsByRole[role.ToString()] = new List<ExposedField>();
                }

                foreach (var subscription in StaticData.subscriptionServer.GetSubscriptionsForTag(deviceID.ToString()))
                {
                     if (subscription.attrData.type == SubscribableItemType.Hidden) continue; // Skip hidden subscriptions

                    newState.subscribableObjectsByRole[subscription.role.ToString()].Add(new ExposedField(subscription));
                }
                return newState;
            }

            /// <summary>
            /// Home-screen style summary of the same device, refreshed by UpdateInfo.
            /// </summary>
            public FPUI_HomeState.FPUI_HomeState_Device deviceInfo = new FPUI_HomeState.FPUI_HomeState_Device();

            /// <summary>
            /// Called with null in this class, so UpdateFromGameDevice adds no HUB counts to any
            /// home state. It walks the device's roles as they are now, so each of them must still
            /// have a list from CreateNew, or the indexer throws.
            /// </summary>
            public void UpdateInfo(FPUI_HomeState lastHomeState)
            {
                if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
                {
                    throw new Exception("Device not found");
                }

                deviceInfo.UpdateFromGameDevice(device, lastHomeState);

                foreach (var role in device.roles)
                {
                    foreach (var fields in this.subscribableObjectsByRole[role.ToString()])
                    {
                        fields.Update();
                    }
                }

            }
        }

        /// <summary>
        /// Setup problems for the home screen; UpdateHomeState passes this object to
        /// UpdateSetupWarnings on every refresh.
        /// </summary>
        public class HomeUISetupWarnings
        {
            public bool dof6plusMissingKneeTracker;
            public bool HMDtrackerNotFound;
            public bool WaistTrackerNotFound;

            public bool DIYatLeastOneTX;
            public bool DIYneedsTrackingOrigin;

            public bool PromptSteamVRDriverInstall;

            public bool LeftLegHasNo6DOFPlusCalibration;
            public bool RightLegHasNo6DOFPlusCalibration;
            public bool NoHMDAdapterSelected;

            public bool cantFindVRChatSettings;
            public bool VRChatSettingsNeedUpdate;
            public string VRChatSettingsToFix = "";
            public bool VRChatRestartNeeded;

            /// <summary>
            /// Number of flags that are set. Json.NET writes this get-only property into the JSON
            /// as well. VRChatSettingsToFix is text and is not counted: with HMDtrackerNotFound and
            /// VRChatRestartNeeded set, the total is 2.
            /// </summary>
            public int totalWarnings
            {
                get
                {
                    return (dof6plusMissingKneeTracker ? 1 : 0) +
                    (HMDtrackerNotFound ? 1 : 0) +
                    (WaistTrackerNotFound ? 1 : 0) +
                    (DIYatLeastOneTX ? 1 : 0) +
                    (DIYneedsTrackingOrigin ? 1 : 0) +
                    (PromptSteamVRDriverInstall ? 1 : 0) +
                    (LeftLegHasNo6DOFPlusCalibration ? 1 : 0) +
                    (RightLegHasNo6DOFPlusCalibration ? 1 : 0) +
                    (NoHMDAdapterSelected ? 1 : 0) +
                    (cantFindVRChatSettings ? 1 : 0) +
                    (VRChatSettingsNeedUpdate ? 1 : 0) +
                    (VRChatRestartNeeded ? 1 : 0);
                }
            }

            /// <summary>
            /// Puts every flag and the text back to the values of a new instance.
            /// </summary>
            public void ResetAll()
            {
                dof6plusMissingKneeTracker = false;
                HMDtrackerNotFound = false;
                WaistTrackerNotFound = false;
                DIYatLeastOneTX = false;
                DIYneedsTrackingOrigin = false;
                PromptSteamVRDriverInstall = false;
                LeftLegHasNo6DOFPlusCalibration = false;
                RightLegHasNo6DOFPlusCalibration = false;
                NoHMDAdapterSelected = false;
                cantFindVRChatSettings = false;
                VRChatSettingsNeedUpdate = false;
                VRChatSettingsToFix = string.Empty;
                VRChatRestartNeeded = false;
            }
        }
        

        /// <summary>
        /// Home screen payload. Devices live in availableDevicesDict, keyed by device ID, so
        /// entries are reused across refreshes. The dictionary is marked NonSerialized, and the
        /// JSON lists the devices through the availableDevices property instead.
        /// </summary>
        public class FPUI_HomeState
        {
            public List<string> profiles;
            public string currentProfile;
            public int newDevicesAvailableInHUBs;
            public IEnumerable<FPUI_HomeState_Device> availableDevices => availableDevicesDict.Values;

            [NonSerialized]
            public Dictionary<uint, FPUI_HomeState_Device> availableDevicesDict = new Dictionary<uint, FPUI_HomeState_Device>();

            [JsonProperty("availableDevicesDESERIALIZATION_ONLYAAAAAAAA")]
            public List<FPUI_HomeState_Device> devices_DESERIALIZATION_ONLY = new List<FPUI_HomeState_Device>();

            public HomeUISetupWarnings setupWarnings = new HomeUISetupWarnings();

            /// <summary>
            /// First step of a refresh: clears usedNow on every entry and zeroes the HUB count,
            /// which UpdateFromGameDevice then adds up again; without this the count would grow
            /// with each refresh.
            /// </summary>
            public void MarkAllAsUnused()
            {
				foreach (var device in availableDevicesDict.Values)
				{
                    device.usedNow = false;
				}
				newDevicesAvailableInHUBs = 0;
			}

            /// <summary>
            /// Last step of a refresh: drops the entries that no UpdateFromGameDevice call marked
            /// since MarkAllAsUnused, which covers devices that are gone or now have a parent.
            /// </summary>
            public void RemoveAllUnused()
            {
				foreach (var device in availableDevicesDict.Values)
				{
                    if (!device.usedNow)
                    {
                        availableDevicesDict.Remove(device.id);
                    }
				}
			}

            /// <summary>
            /// Merges the enumerated names into profiles, appending the new ones in order, and
            /// counts every name enumerated. If that count differs from the list size, the list is
            /// cleared and true is returned so the caller can refill it from a fresh enumerator.
            /// Example: profiles ["A","B","C"] and names "A","C" give a count of 2 against 3, so
            /// the list is cleared; the second call rebuilds ["A","C"] and returns false.
            /// </summary>
            public bool SetProfileNames(IEnumerator<string> enumerator)
            {
                if (profiles == null) profiles = new List<string>();

                int count = 0;
                while (enumerator.MoveNext())
                {
                    if (!profiles.Contains(enumerator.Current))
                    {
                        profiles.Add(enumerator.Current.ToString());
                    }
                    count++;
                }

                if (count != profiles.Count)
                {
                    // remove all
                    profiles.Clear();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Summary of one device for the home screen and the viewer header, refreshed field by
            /// field from the live device.
            /// </summary>
            public class FPUI_HomeState_Device
            {
                public uint id;
                public string name;

                [JsonConverter(typeof(StringEnumConverter))]
                public DeviceType type;
                public int battery;
                public int signal;

                [JsonConverter(typeof(StringEnumConverter))]
                public AssignedDevices.AssignedDeviceRole assignedTo;

                /// <summary>
                /// Not written to JSON; true when the current refresh has visited this entry.
                /// </summary>
                [NonSerialized]
                public bool usedNow;

                public bool charging;

                public bool enabled;

                /// <summary>
                /// Zero for top-level devices, the only ones UpdateHomeState lists.
                /// </summary>
                public uint parentDeviceID;

                public bool hasFeetTracking;

                /// <summary>
                /// Chosen in UpdateFromGameDevice from the connection status first and, for
                /// connected tracked devices, from the tracking quality summary.
                /// </summary>
                public enum HomeStateDeviceStatusColorBarState
                {
                    Offline,
                    Connecting,
                    ConnectedNonTracking,
                    TrackingError,
                    TrackingOK,
                    TrackingNeedsMovement
                }

                [JsonConverter(typeof(StringEnumConverter))]
                public HomeStateDeviceStatusColorBarState statusColorBarState;


                [JsonConverter(typeof(StringEnumConverter))]
                public GameEnvironmentDevice.DeviceStatus state;

                public bool isRF;

                public bool isBatteryPowered;

                public bool isTracked;


                public int trackingQuality;

                /// <summary>
                /// Copies the live device into this summary and overwrites every field, so no value
                /// from an earlier refresh survives. It also adds to the given home state's HUB
                /// count and marks the entry as used.
                /// </summary>
                public void UpdateFromGameDevice(GameEnvironmentDevice device, FPUI_HomeState lastHomeState)
                {
                    id = device.deviceID;
                    name = device.Name;
                    type = device.deviceType;

                    // Devices without a battery handler get 0 percent and not charging, and
                    // isBatteryPowered tells the client which case applies.
                    if (device.battery_RoleHandler != null)
                    {
                        isBatteryPowered = true;
                        battery = device.battery_RoleHandler.GetBatteryState().percent;
                        charging = device.battery_RoleHandler.GetBatteryState().isCharging;
                    }
                    else
                    {
                        isBatteryPowered = false;
                        battery = 0;
                        charging = false;
                    }

                    // RF devices report their radio level, forced to 0 while offline; other
                    // devices get a level from the connection status alone: Connected 100,
                    // Connecting 50, anything else 0.
                    if (device.rf_edge_RoleHandler != null)
                    {
                        isRF = true;
                        signal = device.Status == GameEnvironmentDevice.DeviceStatus.Offline ? 0 : device.rf_edge_RoleHandler.GetSignalStrength().signalStrengthLevel;
                    }
                    else
                    {
                        isRF = false;
                        signal = device.Status == GameEnvironmentDevice.DeviceStatus.Connected ? 100 :
                                 device.Status == GameEnvironmentDevice.DeviceStatus.Connecting ? 50 : 0;
                    }


                    // A connected HUB adds its count of devices not yet added, and only when a
                    // home state is given, so viewer refreshes that pass null leave the count
                    // alone. A HUB_Charging role whose handler is of another type adds 0.
                    if (lastHomeState != null && device.Status == GameEnvironmentDevice.DeviceStatus.Connected &&
                        device.roles.Contains(DeviceHandler.HUB_Charging))
                    {
                        var hubCharging_dataHandler = device.hanlderByRole[DeviceHandler.HUB_Charging] as HUB_Charging;
                        lastHomeState.newDevicesAvailableInHUBs += hubCharging_dataHandler != null ? hubCharging_dataHandler.numberOfDevicesNotAdded.Value : 0;
                    }

                    assignedTo = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
                    enabled = device.Enabled;
                    parentDeviceID = device.parentDeviceID;
                    // Marks the entry as seen so RemoveAllUnused keeps it.
                    usedNow = true;
                    state = device.Status;
                    isTracked = device.tracking_RoleHandler != null;
                    // True only when the device has a depth camera role and that handler reports
                    // lidar feet tracking; the cast assumes the handler for that role is a
                    // DepthCameraRoleHandler.
                    hasFeetTracking = device.hanlderByRole.ContainsKey(DeviceHandler.DepthCamera) && (device.hanlderByRole[DeviceHandler.DepthCamera] as DepthCameraRoleHandler).lidarFeetTrackingPresent.Value;

                    // Reset first so that offline, connecting and untracked devices report 0.
                    trackingQuality = 0;

                    // Offline and Connecting map directly. Any other status starts as
                    // ConnectedNonTracking and changes only if the device is tracked and its
                    // summary is not NotTracking. Then Good gives TrackingOK and 100,
                    // NeedsMovement gives TrackingNeedsMovement and 50, and any other summary
                    // gives TrackingError and 0.
                    if (device.Status == GameEnvironmentDevice.DeviceStatus.Offline)
                    {
                        statusColorBarState = HomeStateDeviceStatusColorBarState.Offline;
                    }
                    else if (device.Status == GameEnvironmentDevice.DeviceStatus.Connecting)
                    {
                        statusColorBarState = HomeStateDeviceStatusColorBarState.Connecting;
                    }
                    else
                    {
                        statusColorBarState = HomeStateDeviceStatusColorBarState.ConnectedNonTracking;
                        if (device.tracking_RoleHandler != null && device.tracking_RoleHandler.debuggingOutputs.Value.summarizedTrackingQuality != TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.NotTracking)
                        {
                            if (device.tracking_RoleHandler.debuggingOutputs.Value.summarizedTrackingQuality == TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.Good)
                            {
                                statusColorBarState = HomeStateDeviceStatusColorBarState.TrackingOK;
                                trackingQuality = 100;
                            }
                            else if (device.tracking_RoleHandler.debuggingOutputs.Value.summarizedTrackingQuality == TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.NeedsMovement)
                            {
                                statusColorBarState = HomeStateDeviceStatusColorBarState.TrackingNeedsMovement;
                                trackingQuality = 50;
                            }
                            else
                            {
                                statusColorBarState = HomeStateDeviceStatusColorBarState.TrackingError;
                                trackingQuality = 0;
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Pushes an event through Broadcast as [int32 Event_ButtonPress][uint32 deviceID], 8 bytes
        /// in a rented buffer of at least 1024. Broadcast must be finished with the span before the
        /// finally returns the buffer to the pool, because the span points into it.
        /// </summary>
        public void SendButtonPressEvent(uint deviceID)
        {
            var writeBuff = arrayPool.Rent(1024);

            try
            {
                var writer = new LeanArrayBinaryWriter(writeBuff);
                writer.WriteInt32((int)AdminEndpointRequestType.Event_ButtonPress);
                writer.WriteUInt32(deviceID);
                var writtenSpan = writer.GetWrittenSpan();
                Broadcast(writtenSpan);
            }
            finally
            {
                arrayPool.Return(writeBuff);
            }
        }

        /// <summary>
        /// Refreshes and then returns the cached instance itself, not a copy, so the caller also
        /// sees later refreshes; callers that serialize it should hold the same lock that the
        /// homeState UI branch takes.
        /// </summary>
        public FPUI_HomeState GetHomeState()
        {
            UpdateHomeState();
            return lastHomeState;
        }

        /// <summary>
        /// Order matters: MarkAllAsUnused, then refresh each top-level device (creating entries for
        /// new IDs), then RemoveAllUnused, then profiles, current profile and setup warnings. Child
        /// devices with a non-zero parent are never listed.
        /// </summary>
        private void UpdateHomeState()
        {
            lastHomeState.MarkAllAsUnused();

            foreach (var item in StaticData.gameEnvironmentHandler.GetAllDevices())
            {
                if (item.parentDeviceID == 0)
                {
                    if (!lastHomeState.availableDevicesDict.TryGetValue(item.deviceID, out var subDevice))
                    {
                        subDevice = new FPUI_HomeState.FPUI_HomeState_Device();
                        lastHomeState.availableDevicesDict[item.deviceID] = subDevice;
                    }
                    subDevice.UpdateFromGameDevice(item, this.lastHomeState);
                }
            }

            lastHomeState.RemoveAllUnused();

            // SetProfileNames returns true after clearing a stale list; the second call needs a
            // fresh enumerator because the first one is used up.
            if (lastHomeState.SetProfileNames(StaticData.gameEnvironmentHandler.assignedDevices.GetProfileNames()))
            {
                lastHomeState.SetProfileNames(StaticData.gameEnvironmentHandler.assignedDevices.GetProfileNames());
            }
            lastHomeState.currentProfile = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileName();

            StaticData.gameEnvironmentHandler.assignedDevices.UpdateSetupWarnings(lastHomeState.setupWarnings);
        }

        /// <summary>
        /// legString must be exactly "left" or "right"; anything else throws, which HandleUIRequest
        /// turns into Not_OK. Returns false when the leg or foot role has no single device or that
        /// device is unknown. The lookups stop at the first failure, so later outputs stay null.
        /// </summary>
        private static bool TryGet6DofPlusDevices(string legString, out GameEnvironmentDevice legDevice, out GameEnvironmentDevice footDevice)
        {
            legDevice = null;
            footDevice = null;
            if (legString == "left")
            {
                if (!(StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.LeftLeg, out var leftKneeID) &&
                StaticData.gameEnvironmentHandler.TryGetDeviceByID(leftKneeID, out legDevice) &&
                StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.LeftFoot, out var leftFootID) &&
                StaticData.gameEnvironmentHandler.TryGetDeviceByID(leftFootID, out footDevice)))
                {
                    return false;
                }
            }
            else if (legString == "right")
            {
                if (!(StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.RightLeg, out var rightKneeID) &&
                StaticData.gameEnvironmentHandler.TryGetDeviceByID(rightKneeID, out legDevice) &&
                StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.RightFoot, out var rightFootID) &&
                StaticData.gameEnvironmentHandler.TryGetDeviceByID(rightFootID, out footDevice)))
                {
                    return false;
                }
            }
            else
            {
                throw new Exception("Invalid leg string in request: " + legString);
            }

            return true;
        }

        /// <summary>
        /// Drops the cached viewer state for that device so the next request rebuilds it; a missing
        /// entry is ignored.
        /// </summary>
        public void DeviceJustGotRemoved(uint deviceID)
        {
            lastDeviceViewerStates.TryRemove(deviceID, out _);
        }

        /// <summary>
        /// GetOrAdd may run the factory more than once under concurrent requests but keeps one
        /// result. The lock then stops two requests from refreshing and serializing the same cached
        /// state at once. CreateNew throws for an unknown device, which reaches HandleUIRequest as
        /// Not_OK. The 65536 only sizes the rented buffer; the JSON must also fit in
        /// responsePayload.
        /// </summary>
        private void SendDeviceViewerState(uint deviceID, Span<byte> responsePayload, out int responsePayloadSize)
        {
            var newState = lastDeviceViewerStates.GetOrAdd(deviceID, (uint _) => FPUI_DeviceViewerState.CreateNew(deviceID));
            lock (newState)
            {
                newState.UpdateInfo(null);
                SerializeNoGarbage(newState, responsePayload, out responsePayloadSize, 65536);
            }
        }

        /// <summary>
        /// Builds a fresh state on each call and leaves lastDeviceViewerStates untouched.
        /// </summary>
        public FPUI_DeviceViewerState GetDeviceViewerState(uint deviceID)
        {
            var newState = FPUI_DeviceViewerState.CreateNew(deviceID);
            newState.UpdateInfo(null);
            return newState;
        }

        /// <summary>
        /// Reports the byte count through responsePayloadSize; Encoding.GetBytes throws
        /// ArgumentException if the text does not fit.
        /// </summary>
        public static void WriteErrorToPayload(string message, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = Encoding.UTF8.GetBytes(message, responsePayload);
        }

        /// <summary>
        /// Renders toSerialize as UTF-8 JSON into a pooled buffer, copies the bytes into
        /// responsePayloadBuffer and reports their count in bytesUsed. expectedSize is the least
        /// size to rent and does not limit the destination.
        /// </summary>
        public static void SerializeNoGarbage<T>(T toSerialize, Span<byte> responsePayloadBuffer, out int bytesUsed, int expectedSize = 8192)
        {
            byte[] rentedArray = arrayPool.Rent(expectedSize);
            try
            {
                using MemoryStream stream = new MemoryStream(rentedArray);
                using JsonWriter jsonWriter = new JsonTextWriter(new StreamWriter(stream));
                // A new serializer with default settings; converter attributes on types and
                // fields, such as FieldDataConverter, still apply.
                var newSerializer = new JsonSerializer();
                newSerializer.Serialize(jsonWriter, toSerialize);
                // Both flushes are needed before Position is read, because the JSON writer and the
                // StreamWriter buffer text and only flushed bytes are counted.
                jsonWriter.Flush();
                stream.Flush();
                // responsePayloadBuffer must hold at least Position bytes or CopyTo throws; most
                // callers pass responsePayload.Length as expectedSize so the two sizes match.
                rentedArray.AsSpan(0, (int)stream.Position).CopyTo(responsePayloadBuffer);
                bytesUsed = (int)stream.Position;
            }
            finally
            {
                arrayPool.Return(rentedArray);
            }
        }

        /// <summary>
        /// Admin requests as AdminEndpointClient writes them: [int32 AdminEndpointRequestType]
        /// then the fields, all in machine byte order. Requests that address one device carry its
        /// ID as a uint32 right after the type. A device or role handler that is not there gives
        /// Not_OK; an exception becomes HandlerExpection in the endpoint connection.
        /// </summary>
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(long connectionID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // Zero unless a case writes something, so requests with nothing to return answer with
            // an empty payload.
            responsePayloadSize = 0;
            // The type is the first four bytes in machine byte order; a payload shorter than 4
            // bytes makes BitConverter throw.
            var requestType = (AdminEndpointRequestType)BitConverter.ToInt32(receivedPayload);
            // Read for every request and ignored by types that carry no device ID; payloads
            // shorter than 8 bytes give 0. Example: bytes 4 to 7 of 2A 00 00 00 on a little-endian
            // machine give device 42.
            uint deviceID = receivedPayload.Length >= 8 ? BitConverter.ToUInt32(receivedPayload.Slice(4)) : 0;

            switch (requestType)
            {
                case AdminEndpointRequestType.SendDeviceRequest:
                    {
                        // [u32 deviceID][i32 timeoutMS][message] -> [u8 AdminEndpointDeviceRequestResponseCode]
                        // and, when that is DeviceResponseOK, [u8 DeviceResponseCode][u8 hasMessage][message]
                        var message = default(DeviceMessageGroup.Message);
                        // The message starts at offset 12, after the type, device ID and timeout;
                        // a malformed message fails the request before any device lookup.
                        if (!DeviceMessageGroup.Message.TryParseFromSpan(receivedPayload.Slice(12), out _, ref message))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // The timeout is the int32 at offset 8, in milliseconds.
                        var adminCode = SendDeviceRequestAndAwaitResponse(deviceID, message, out var deviceResponseCode, out bool responseMessagePresent, out var responseMessage, BitConverter.ToInt32(receivedPayload.Slice(8)));
                        // The admin code goes in byte 0. On DeviceResponseOK, byte 1 is the device
                        // code and byte 2 the presence flag, so an OK answer without a message is
                        // 3 bytes and one with a message is 3 plus the written message length.
                        responsePayload[0] = (byte)adminCode;
                        responsePayloadSize = 1;
                        if (adminCode == AdminEndpointDeviceRequestResponseCode.DeviceResponseOK)
                        {
                            responsePayload[1] = (byte)deviceResponseCode;
                            responsePayload[2] = (byte)(responseMessagePresent ? 1 : 0);
                            responsePayloadSize = 3 + (responseMessagePresent ? responseMessage.WriteToSpan(responsePayload.Slice(3)) : 0);
                        }
                        // OK means the admin request itself was handled; device-side failures
                        // travel in byte 0.
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.ListDevices:
                    {
                        // [bool onlyConnected] -> JSON List<AdminDeviceInfo>
                        bool onlyConnected = receivedPayload[4] != 0;
                        // Byte 4 is the flag, where any non-zero value keeps only Connected
                        // devices; the list is built up front so the serializer gets a plain List.
                        var deviceInfos = StaticData.gameEnvironmentHandler.GetAllDevices().Where(p => !onlyConnected || p.Status == GameEnvironmentDevice.DeviceStatus.Connected).Select(ToAdminDeviceInfo).ToList();
                        SerializeNoGarbage(deviceInfos, responsePayload, out responsePayloadSize, responsePayload.Length);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.GetDeviceInfo:
                    {
                        // [u32 deviceID] -> JSON AdminDeviceInfo
                        if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        SerializeNoGarbage(ToAdminDeviceInfo(device), responsePayload, out responsePayloadSize, responsePayload.Length);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.DorteMexUIRequest:
                    {
                        // [i32 resourceLen][resource UTF-8][query JSON UTF-8, rest of the payload] -> JSON
                        int resourceLength = BitConverter.ToInt32(receivedPayload.Slice(4));
                        // The resource spans bytes 8 to 8+len and the query is everything after
                        // it; e.g. resourceLength 9 for "homeState" puts the query at offset 17,
                        // and an empty rest gives an empty query.
                        return HandleUIRequest(Encoding.UTF8.GetString(receivedPayload.Slice(8, resourceLength)), Encoding.UTF8.GetString(receivedPayload.Slice(8 + resourceLength)), responsePayload, out responsePayloadSize);
                    }

                case AdminEndpointRequestType.EnableRAWIMUTrackingData:
                    {
                        // [u32 deviceID][u8 enabled (0/1)] -> empty
                        var trackingHandler = GetRoleHandler<TrackedDeviceRoleHandler>(deviceID, DeviceHandler.TrackedDevice);
                        if (trackingHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // Byte 8, right after the device ID, carries the flag; the new Value is
                        // passed on by SubmitChanges.
                        trackingHandler.rawTrackingDataEnabled.Value = receivedPayload[8] != 0;
                        trackingHandler.rawTrackingDataEnabled.SubmitChanges();
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.StartMagneticPrecalibration:
                case AdminEndpointRequestType.StartLEOPhaseCalibrationRX:
                case AdminEndpointRequestType.StartLEOPhaseCalibrationTX:
                    {
                        // [u32 deviceID] (the receiver) -> the device's response message [len][type][data];
                        // Not_OK when the device does not answer OK with a message
                        var magneticHandler = GetRoleHandler<MagneticReceiverRoleHandler>(deviceID, DeviceHandler.MagneticReceiver);
                        // The three request types share one path and differ only in the magnetic
                        // message type sent, each with an empty payload.
                        var magneticRequestType = requestType == AdminEndpointRequestType.StartMagneticPrecalibration ? MagneticReceiverRoleHandler.MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_START_PRECAL_CALIBRATION :
                                                  requestType == AdminEndpointRequestType.StartLEOPhaseCalibrationRX ? MagneticReceiverRoleHandler.MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_START_LEOPHASE_RX_CALIBRATION :
                                                  MagneticReceiverRoleHandler.MagneticSystemRequestType.MAGNETIC_MESSAGE_TYPE_START_LEOPHASE_TX_CALIBRATION;
                        if (magneticHandler == null || !magneticHandler.SendMagneticSystemRequest(magneticRequestType, Span<byte>.Empty, out var magneticResponse))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // The device's response message is written whole as the reply.
                        responsePayloadSize = magneticResponse.WriteToSpan(responsePayload);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.ResetDeviceCalibrationLocalStatus:
                    {
                        // [u32 deviceID] -> empty; clears the receiver's calibration-finished flags
                        var magneticHandler = GetRoleHandler<MagneticReceiverRoleHandler>(deviceID, DeviceHandler.MagneticReceiver);
                        if (magneticHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // A default-constructed status replaces the old one and is then submitted
                        // like any other subscribable change.
                        magneticHandler.localCalibrationStatus.Value = new();
                        magneticHandler.localCalibrationStatus.SubmitChanges();
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.SetEditableSettingValue:
                    {
                        // [u32 deviceID][i32 nameLen][i32 valueLen][name UTF-8][value JSON UTF-8] -> empty
                        // (the client gives no response buffer, so nothing may be written)
                        int nameLength = BitConverter.ToInt32(receivedPayload.Slice(8));
                        // nameLen is at 8, valueLen at 12, the name from 16 and the value right
                        // after it; e.g. nameLen 4 and valueLen 2 put the name at bytes 16 to 19
                        // and the value at 20 to 21.
                        int valueLength = BitConverter.ToInt32(receivedPayload.Slice(12));
                        if (!TryGetEditableSetting(deviceID, Encoding.UTF8.GetString(receivedPayload.Slice(16, nameLength)), out var setting))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // The value text is handed over as JSON, and the settings handler applies
                        // and saves it.
                        StaticData.gameEnvironmentHandler.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON(setting, Encoding.UTF8.GetString(receivedPayload.Slice(16 + nameLength, valueLength)));
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.GetEditableSettingValue:
                    {
                        // [u32 deviceID][i32 nameLen][name UTF-8] -> value JSON
                        int nameLength = BitConverter.ToInt32(receivedPayload.Slice(8));
                        // There is no value length here, so the name starts at offset 12.
                        if (!TryGetEditableSetting(deviceID, Encoding.UTF8.GetString(receivedPayload.Slice(12, nameLength)), out var setting))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // Encoding.GetBytes throws if the JSON text does not fit the response
                        // buffer.
                        responsePayloadSize = Encoding.UTF8.GetBytes(StaticData.gameEnvironmentHandler.deviceSettingsHandler.GetSubscriptionValueAsJSON(setting), responsePayload);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.SetDeviceFeetTrackingPoseDelta:
                    {
                        // [u32 deviceID][f32 x][f32 y][f32 z][f32 w] -> empty
                        var depthCameraHandler = GetRoleHandler<DepthCameraRoleHandler>(deviceID, DeviceHandler.DepthCamera);
                        if (depthCameraHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // The four floats at 8, 12, 16 and 20 are x, y, z and w of the quaternion,
                        // stamped with the current time.
                        depthCameraHandler.HandleFeetTrackingQuaternionDeltaInput(new System.Numerics.Quaternion(BitConverter.ToSingle(receivedPayload.Slice(8)), BitConverter.ToSingle(receivedPayload.Slice(12)), BitConverter.ToSingle(receivedPayload.Slice(16)), BitConverter.ToSingle(receivedPayload.Slice(20))), DualTimestamp.Now());
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.ClearDynamicCalibration:
                    {
                        // [u32 deviceID] -> empty
                        var trackingHandler = GetRoleHandler<TrackedDeviceRoleHandler>(deviceID, DeviceHandler.TrackedDevice);
                        if (trackingHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        trackingHandler.ClearDynamicCalibration();
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.GetMasterGameEnvironmentSettings:
                    // (nothing) -> settings JSON
                    SerializeNoGarbage(StaticData.gameEnvironmentHandler.gameEnvironmentSettings, responsePayload, out responsePayloadSize, responsePayload.Length);
                    return EndpointConnection.EndpointConnectionRequestResult.OK;

                case AdminEndpointRequestType.SetMasterGameEnvironmentSettings:
                    {
                        // [settings JSON UTF-8, rest of the payload; fields left out keep their value] -> empty
                        var settings = StaticData.gameEnvironmentHandler.gameEnvironmentSettings;
                        // PopulateObject merges into the live settings object, so omitted fields
                        // keep their current values; the JSON starts right after the type, at
                        // offset 4.
                        JsonConvert.PopulateObject(Encoding.UTF8.GetString(receivedPayload.Slice(4)), settings);
                        settings.Save();
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.ResetMasterGameEnvironmentSettings:
                    // (nothing) -> empty; the defaults are saved to the settings file
                    StaticData.gameEnvironmentHandler.gameEnvironmentSettings = StaticData.gameEnvironmentHandler.gameEnvironmentSettings.DefaultSettings();
                    StaticData.gameEnvironmentHandler.gameEnvironmentSettings.Save();
                    return EndpointConnection.EndpointConnectionRequestResult.OK;

                case AdminEndpointRequestType.SendBroadcastMessageOnHUBs:
                    {
                        // [message] -> empty
                        var message = default(DeviceMessageGroup.Message);
                        // No device ID here: the message begins at offset 4.
                        if (!DeviceMessageGroup.Message.TryParseFromSpan(receivedPayload.Slice(4), out _, ref message))
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        StaticData.RFGlobalController.BroadcastMessageToHubs(message);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                // Not_OK when the device is unknown or CreateSettingsBackup returns false; the &&
                // skips the backup call for unknown devices.
                case AdminEndpointRequestType.MakeOnDeviceSettingsBackup:
                    // [u32 deviceID] -> empty
                    return StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var backupDevice) && backupDevice.commonRoleHandler.CreateSettingsBackup() ?
                        EndpointConnection.EndpointConnectionRequestResult.OK : EndpointConnection.EndpointConnectionRequestResult.Not_OK;

                case AdminEndpointRequestType.GetHMDPosition:
                    // [i64 client unix time ms, unused] -> Pose JSON, or Not_OK when no HMD pose is up to date
                    if (!(StaticData.localOpenVRDriverHandler?.isPoseUpToDate ?? false))
                    {
                        // A missing OpenVR handler counts as not up to date through the ?? false,
                        // and the error text goes back in the payload.
                        WriteErrorToPayload("HMD pose is not up to date", responsePayload, out responsePayloadSize);
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    SerializeNoGarbage(StaticData.localOpenVRDriverHandler.GetLastHMDPose(), responsePayload, out responsePayloadSize, responsePayload.Length);
                    return EndpointConnection.EndpointConnectionRequestResult.OK;

                case AdminEndpointRequestType.RequestMagneticNoFieldReadout:
                    {
                        // [u32 deviceID] -> empty
                        var magneticHandler = GetRoleHandler<MagneticReceiverRoleHandler>(deviceID, DeviceHandler.MagneticReceiver);
                        if (magneticHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        magneticHandler.takeNoPowerReading.SubmitChanges();
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                case AdminEndpointRequestType.PreventAutomaticDeviceSettingChangesThisSession:
                    // (nothing) -> empty
                    StaticData.gameEnvironmentHandler.trackingCoordinator.PreventAutomaticDeviceSettingChangesThisSession();
                    return EndpointConnection.EndpointConnectionRequestResult.OK;

                case AdminEndpointRequestType.SendCustomHapticCommand:
                    {
                        // [u32 deviceID][f32 intensity 0..1][u16 timeMS] -> empty
                        var hapticHandler = GetRoleHandler<HapticRoleHandler>(deviceID, DeviceHandler.Haptic);
                        if (hapticHandler == null)
                        {
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                        // The intensity is the float at 8 and the duration the uint16 at 12, so
                        // the payload is 14 bytes in all.
                        hapticHandler.SendCustomPulse(BitConverter.ToSingle(receivedPayload.Slice(8)), BitConverter.ToUInt16(receivedPayload.Slice(12)));
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }

                default:
                    // Unknown request types are passed back to the endpoint connection as
                    // NotHandled.
                    return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
            }
        }

        /// <summary>
        /// Same path as SendDeviceRequest but without the message-present flag, so responseMessage
        /// is left at its default when the device sent none.
        /// </summary>
        public AdminEndpointDeviceRequestResponseCode SendRemoteDeviceRequest(uint deviceID, DeviceMessageGroup.Message message, out DeviceResponseCode deviceResponseCode, out DeviceMessageGroup.Message responseMessage, int requestTimeoutMS = 1000)
        {
            return SendDeviceRequestAndAwaitResponse(deviceID, message, out deviceResponseCode, out _, out responseMessage, requestTimeoutMS);
        }

        /// <summary>
        /// A disabled device counts as not connected, because it neither sends nor takes answers.
        /// </summary>
        private static AdminEndpointDeviceRequestResponseCode SendDeviceRequestAndAwaitResponse(uint deviceID, DeviceMessageGroup.Message message, out DeviceResponseCode deviceResponseCode, out bool responseMessagePresent, out DeviceMessageGroup.Message responseMessage, int requestTimeoutMS)
        {
            // The outputs are set first so every early return leaves them defined: ERROR and no
            // message.
            deviceResponseCode = DeviceResponseCode.ERROR;
            responseMessagePresent = false;
            responseMessage = default;

            if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
            {
                return AdminEndpointDeviceRequestResponseCode.DeviceNotFound;
            }
            if (!device.Enabled || !device.commonRoleHandler.IsAlive())
            {
                return AdminEndpointDeviceRequestResponseCode.DeviceNotConnected;
            }
            // Any false from SendMessageAndAwaitResponse is reported as a timeout; the
            // milliseconds become a TimeSpan, e.g. 1000 gives one second.
            if (!device.SendMessageAndAwaitResponse(message, out deviceResponseCode, out responseMessagePresent, out responseMessage, TimeSpan.FromMilliseconds(requestTimeoutMS)))
            {
                return AdminEndpointDeviceRequestResponseCode.DeviceResponseTimeout;
            }
            return AdminEndpointDeviceRequestResponseCode.DeviceResponseOK;
        }

        /// <summary>
        /// Null when the device is unknown or has no handler of that type for the role.
        /// </summary>
        private static T GetRoleHandler<T>(uint deviceID, DeviceHandler role) where T : BASE_DeviceRoleHandler
        {
            return StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device) ? device.hanlderByRole.GetValueOrDefault(role) as T : null;
        }

        /// <summary>
        /// Editable subscriptions first, then stored settings: the calibration values the admin
        /// client uploads are remote settings that the UI may not edit.
        /// </summary>
        private static bool TryGetEditableSetting(uint deviceID, string settingName, out SubscriptionInfo setting)
        {
            // Set to null first, so an unknown device leaves it null; the settings lookup runs
            // only when the editable lookup fails.
            setting = null;
            return StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device) &&
                (device.TryGetEditableCachedSubscriptionByName(settingName, out setting) || device.TryGetSettingsCachedSubscriptionByName(settingName, out setting));
        }

        /// <summary>
        /// Ping and capabilities are private to the common handler and read from its cached
        /// subscriptions; a device without a parent is "local".
        /// </summary>
        private static AdminDeviceInfo ToAdminDeviceInfo(GameEnvironmentDevice device)
        {
            // ParentObjName also falls back to "local" when the parent ID is set but that device
            // is unknown. lastPing is unboxed with a cast, so the cached value must be a boxed
            // ushort. A capabilities value of another type becomes null.
            return new AdminDeviceInfo
            {
                enabled = device.Enabled,
                name = device.Name,
                DeviceID = device.deviceID,
                ParentObjName = device.parentDeviceID != 0 && StaticData.gameEnvironmentHandler.TryGetDeviceByID(device.parentDeviceID, out var parent) ? parent.Name : "local",
                type = device.deviceType,
                roles = device.roles,
                alive = device.commonRoleHandler.IsAlive(),
                lastPing = device.TryGetAllCachedSubscriptionByName("lastPing", out var ping) ? (ushort)ping.underlyingObject.GetValue() : 0,
                Capabilities = device.TryGetAllCachedSubscriptionByName("capabilities", out var capabilities) ? capabilities.underlyingObject.GetValue() as DeviceCapabilities : null,
                VersionInfo = device.commonRoleHandler.versionInfo.Value
            };
        }

        /// <summary>
        /// DorteMexUIRequest: one resource group per server piece ("group/action"), a JSON query
        /// in and JSON out. Actions without a result answer true. Errors go back as Not_OK with
        /// the error text, an unknown resource as NotHandled.
        /// </summary>
        private EndpointConnection.EndpointConnectionRequestResult HandleUIRequest(string resource, string query, Span<byte> responsePayload, out int responsePayloadSize)
        {
            try
            {
                // devCommands are routed before the query is parsed, so their query text reaches
                // DevCommand unchanged.
                if (resource.StartsWith("devCommands/"))
                {
                    return DevCommand.Handle(resource, query, responsePayload, out responsePayloadSize);
                }

                // An empty or blank query becomes an empty object; invalid JSON, or JSON that is
                // not an object, throws and comes back as Not_OK below.
                var queryObj = string.IsNullOrWhiteSpace(query) ? new JObject() : JObject.Parse(query);
                // E.g. "dof6Plus/left/start" splits into three parts; action is the second part,
                // or null when there is none.
                var path = resource.Split('/');
                string action = path.Length > 1 ? path[1] : null;
                object reply;
                switch (path[0])
                {
                    case "homeState":
                        // The cached home state is updated in place, so one request at a time.
                        lock (lastHomeState)
                        {
                            SerializeNoGarbage(GetHomeState(), responsePayload, out responsePayloadSize, responsePayload.Length);
                        }
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    case "deviceViewerState":
                        // deviceID must be in the query; a missing key makes the uint conversion
                        // throw, which comes back as Not_OK.
                        SendDeviceViewerState((uint)queryObj["deviceID"], responsePayload, out responsePayloadSize);
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    case "firmwareUpdater":
                        reply = HandleFirmwareUpdaterUIRequest(action, queryObj);
                        break;
                    case "devices":
                        reply = HandleDevicesUIRequest(action, queryObj);
                        break;
                    case "profiles":
                        reply = HandleProfilesUIRequest(action, queryObj, query);
                        break;
                    case "dof6Plus":
                        // Needs exactly three parts, the leg and then the action; any other shape
                        // gives null and so NotHandled.
                        reply = path.Length == 3 ? HandleDof6PlusUIRequest(path[1], path[2]) : null;
                        break;
                    case "adapters":
                        // Ignores the action and returns both adapter lists in one object.
                        reply = new { hmdAdapters = AdaptersHandler.GetHMDAdaptersDataReducedInfoUIOnly(), controllerAdapters = AdaptersHandler.GetControllerAdaptersDataReducedInfoUIOnly() };
                        break;
                    case "vrchat":
                        reply = action == "fixSettings" ? FixVRChatSettings() : null;
                        break;
                    case "remoteLogging":
                        reply = action == "keepEnabled" ? HandleRemoteLoggingUIRequest(queryObj) : null;
                        break;
                    default:
                        reply = null;
                        break;
                }

                // A null reply is treated as an unknown group or action and answered NotHandled.
                // Actions with nothing to return answer true, which serializes as the 4 bytes
                // "true".
                if (reply == null)
                {
                    WriteErrorToPayload("Unknown resource: " + resource, responsePayload, out responsePayloadSize);
                    return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
                }
                SerializeNoGarbage(reply, responsePayload, out responsePayloadSize, responsePayload.Length);
                return EndpointConnection.EndpointConnectionRequestResult.OK;
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from any handler end here, so the client gets the
                // exception message and Not_OK.
                MasterLogger.Error($"UI request {resource} failed: {ex.Message}", nameof(HandleUIRequest));
                WriteErrorToPayload(ex.Message, responsePayload, out responsePayloadSize);
                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
            }
        }

        // firmwareUpdater/state -> FirmwareUpdaterState; startUpdate, resetError: {"deviceID":N}
        private static object HandleFirmwareUpdaterUIRequest(string action, JObject queryObj)
        {
            switch (action)
            {
                case "state":
                    return FirmwareUpdaterHelper.GetState();
                case "startUpdate":
                    FirmwareUpdaterHelper.StartUpdateForDevice((uint)queryObj["deviceID"]);
                    return true;
                case "resetError":
                    FirmwareUpdaterHelper.ResetErrorForDevice((uint)queryObj["deviceID"]);
                    return true;
                default:
                    return null;
            }
        }

        // devices/add {"identifier":"..."}; rename {"deviceID":N,"name":"x"}; remove {"deviceID":N};
        // setEnabled {"deviceID":N,"enabled":bool}
        private object HandleDevicesUIRequest(string action, JObject queryObj)
        {
            var gameEnvironmentHandler = StaticData.gameEnvironmentHandler;
            switch (action)
            {
                case "add":
                    gameEnvironmentHandler.AddNewDeviceByIdentifier(DeviceIdentifier.Parse((string)queryObj["identifier"]));
                    return true;
                case "rename":
                    gameEnvironmentHandler.ChangeDeviceName((uint)queryObj["deviceID"], (string)queryObj["name"]);
                    // The cached viewer state still holds the subscriptions under the old name.
                    DeviceJustGotRemoved((uint)queryObj["deviceID"]);
                    return true;
                case "remove":
                    gameEnvironmentHandler.RemoveDevice((uint)queryObj["deviceID"]);
                    return true;
                case "setEnabled":
                    gameEnvironmentHandler.SetDeviceEnabledStatus((uint)queryObj["deviceID"], (bool)queryObj["enabled"]);
                    return true;
                default:
                    return null;
            }
        }

        // profiles/assign {"deviceID":N,"role":"LeftFoot"}; unassign {"deviceID":N};
        // setProfile, deleteProfile {"name":"x"}; getEditableSettings -> EditableSettings;
        // setEditableSettings: the query is the EditableSettings JSON itself
        private static object HandleProfilesUIRequest(string action, JObject queryObj, string query)
        {
            var assignedDevices = StaticData.gameEnvironmentHandler.assignedDevices;
            switch (action)
            {
                case "assign":
                    // The role is converted by Json.NET's enum handling, so a member name such as
                    // "LeftFoot" matches and an unknown name throws.
                    assignedDevices.AssignDevice((uint)queryObj["deviceID"], queryObj["role"].ToObject<AssignedDevices.AssignedDeviceRole>());
                    return true;
                case "unassign":
                    assignedDevices.UnassignDevice((uint)queryObj["deviceID"]);
                    return true;
                case "setProfile":
                    assignedDevices.SetProfile((string)queryObj["name"]);
                    return true;
                case "deleteProfile":
                    assignedDevices.DeleteProfile((string)queryObj["name"]);
                    return true;
                case "getEditableSettings":
                    return assignedDevices.GetActiveProfileEditableSettings();
                case "setEditableSettings":
                    // Gets the raw query text rather than queryObj; that text was already parsed
                    // above, so it must be a JSON object.
                    assignedDevices.SetActiveProfileEditableSettings(query);
                    return true;
                default:
                    return null;
            }
        }

        /// <summary>
        /// dof6Plus/left|right/state|start|stop|commit. The calibration runs on the foot tracker,
        /// the knee tracker only has to be connected. state -> Dof6PlusUICalibrationState; stop
        /// solves in the background (CalculatingSolution, then SolutionAvailable); commit saves a
        /// solution that is available.
        /// </summary>
        private static object HandleDof6PlusUIRequest(string leg, string action)
        {
            // Readiness is worked out before the action is examined, so state can report
            // devicesNotReady without throwing.
            bool devicesReady = TryGet6DofPlusDevices(leg, out var legDevice, out var footDevice) &&
                legDevice.Status == GameEnvironmentDevice.DeviceStatus.Connected && footDevice.Status == GameEnvironmentDevice.DeviceStatus.Connected &&
                footDevice.tracking_RoleHandler != null;
            var trackingSystem = devicesReady ? footDevice.tracking_RoleHandler.trackingSystem : null;

            if (action == "state")
            {
                return new Dof6PlusUICalibrationState
                {
                    devicesNotReady = !devicesReady,
                    state = trackingSystem?.Get6DofPlusCalibrationState() ?? Dof6PlusCalibrationState.None,
                    finalErrorMM = trackingSystem?.GetLast6DofPlusCalibrationMMError() ?? 0,
                    samplesCollected = trackingSystem?.Get6DOFPlusCalibrationSampleCount() ?? 0
                };
            }
            // Unknown actions return null, and so NotHandled, before the readiness check; they
            // never raise the not-ready error.
            if (action != "start" && action != "stop" && action != "commit")
            {
                return null;
            }
            if (!devicesReady)
            {
                throw new Exception($"6DoF+ devices for the {leg} leg are not assigned or not connected");
            }

            switch (action)
            {
                case "start":
                    // The current sample becomes the reference before collection starts, and the
                    // state is set to CollectingSamples for the state action to report.
                    trackingSystem.Dof6PlusUseCurrentSampleAsReference();
                    trackingSystem.Start6DOFPlusCalibration(false);
                    trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.CollectingSamples);
                    break;
                case "stop":
                    // Collection stops first; with no samples the state goes back to None and the
                    // request fails, because there is nothing to solve.
                    trackingSystem.Stop6DOFPlusCalibration();
                    if (trackingSystem.Get6DOFPlusCalibrationSampleCount() == 0)
                    {
                        trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.None);
                        throw new Exception("No 6DoF+ calibration samples were collected");
                    }
                    trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.CalculatingSolution);
                    // Solving runs on the thread pool so the request returns at once, and the
                    // state action reports CalculatingSolution until it becomes SolutionAvailable,
                    // or None if solving threw. The catch logs the failure and keeps the task from
                    // faulting.
                    Task.Run(() =>
                    {
                        try
                        {
                            trackingSystem.StopAndProcess6DOFPlusCalibration(false);
                            trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.SolutionAvailable);
                        }
                        catch (Exception ex)
                        {
                            MasterLogger.Error($"6DoF+ calibration for the {leg} leg failed: {ex.Message}", nameof(HandleDof6PlusUIRequest));
                            trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.None);
                        }
                    });
                    break;
                case "commit":
                    // Only an available solution can be committed; after the commit the state
                    // returns to None.
                    if (trackingSystem.Get6DofPlusCalibrationState() != Dof6PlusCalibrationState.SolutionAvailable)
                    {
                        throw new Exception("No 6DoF+ calibration solution to commit");
                    }
                    trackingSystem.CommitAndSaveCurrent6DOFPlusCalibration();
                    trackingSystem.Set6DofPlusCalibrationState(Dof6PlusCalibrationState.None);
                    break;
            }
            return true;
        }

        // vrchat/fixSettings -> true
        private static object FixVRChatSettings()
        {
            // Any failure while applying the settings throws out to HandleUIRequest and comes back
            // as Not_OK.
            StaticData.vrChatIntegration.ChangeSettingsToDesiredValues();
            return true;
        }

        /// <summary>
        /// remoteLogging/keepEnabled {"deviceID":N,"enabled":true,"minLogLevel":"Info","durationMS":N}
        /// keeps the device logging for that long and answers the lines gathered since the last
        /// call (at most 100); "enabled":false stops it and answers true.
        /// </summary>
        private static object HandleRemoteLoggingUIRequest(JObject queryObj)
        {
            // deviceID and enabled are required; a missing key makes the conversion throw, and the
            // request comes back Not_OK.
            uint deviceID = (uint)queryObj["deviceID"];
            if (!(bool)queryObj["enabled"])
            {
                StaticData.remoteLogging.StopDeviceLogging(deviceID);
                return true;
            }

            // minLogLevel is converted by name through Json.NET and durationMS is read as a double
            // number of milliseconds; e.g. 5000 keeps logging on for five seconds.
            var minLogLevel = queryObj["minLogLevel"].ToObject<RemoteLogging.LogLine.LogLevel>();
            StaticData.remoteLogging.KeepDeviceLoggingEnabled(deviceID, minLogLevel, TimeSpan.FromMilliseconds((double)queryObj["durationMS"]));
            // The lines are pooled, so they are copied to JSON before the lease goes back.
            using var logs = StaticData.remoteLogging.GetLogsForDevice_LEASE(deviceID, minLogLevel, 100);
            return JArray.FromObject(logs.logs);
        }

    }
}
