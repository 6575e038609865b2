using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.InteropServices;
using System.Text;
using SolvaBex.DeviceCommunication;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.GameEnvironment;
using SolvaBex.GameEnvironment.Helpers;
using SolvaBex.GameEnvironment.Tracking;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CalnoNor.MasterAdminClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CyviTor.AdminSystem
{
	/// <summary>
	/// Admin-side endpoint: keeps cached home and per-device viewer states between requests and
	/// broadcasts relay events to every connected admin client.
	/// </summary>
	public class AdminEndpointServer : BaseEndpointServer, IRemoteDeviceRequestSender
	{
        private FPUI_HomeState lastHomeState = new FPUI_HomeState();
        private AdminEndpointConnectedServicesStatus lastConnectedServicesStatus = new AdminEndpointConnectedServicesStatus();
        /// <summary>
        /// Keyed by device ID; entries are only dropped through DeviceJustGotRemoved, so a stale
        /// entry survives until that is called.
        /// </summary>
        private ConcurrentDictionary<uint, FPUI_DeviceViewerState> lastDeviceViewerStates = new ConcurrentDictionary<uint, FPUI_DeviceViewerState>();

        /// <summary>
        /// Shared pools; every Rent below is paired with a Return in a finally block, so buffers go
        /// back even when serialization throws.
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

        public class Dof6PlusUICalibrationState
        {
            public bool devicesNotReady;

            [JsonConverter(typeof(StringEnumConverter))]
            public Dof6PlusCalibrationState state;
            public float finalErrorMM;
            public int samplesCollected;
        }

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
        /// Per-device settings view: one list of exposed fields per role name, built once and then
        /// refreshed in place.
        /// </summary>
        public class FPUI_DeviceViewerState
        {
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

                private SubscriptionInfo subscriptionInfo;

                [Obsolete("For deserialization only")]
                public ExposedField()
                {

                }
                /// <summary>
                /// The display name is the last path segment, e.g. "12/Tracking/gain" gives "gain";
                /// a path without '/' uses the whole path.
                /// </summary>
                public ExposedField(SubscriptionInfo subscriptionInfo)
                {
                    value = new FieldData(subscriptionInfo.underlyingObject);
                    type = subscriptionInfo.attrData.UIType;
                    fullPath = subscriptionInfo.subscriptionPath;
                    name = subscriptionInfo.subscriptionPath.Split('/').Last();
                    allowEdit = subscriptionInfo.attrData.allowEdit;
                    this.subscriptionInfo = subscriptionInfo;
                    // Run once here so dataLoaded and statusError are correct in the first
                    // serialized snapshot.
                    Update();
                }
                public void Update()
                {
                    dataLoaded = subscriptionInfo.IsDataValid();
                    statusError = subscriptionInfo.statusError;
                }
            }

            /// <summary>
            /// On write the live value is pulled from the subscribable at serialization time; on
            /// read only the raw deserialized value is kept, so a read-back FieldData has no
            /// subscribableObject.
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
                public override void WriteJson(JsonWriter writer, FieldData value, JsonSerializer serializer)
                {
                    // Throws if subscribableObject is null, which is the case for instances built
                    // from JSON.
                    serializer.Serialize(writer, value.subscribableObject.GetValue());
                }
            }
            private uint deviceID;
            public Dictionary<string, List<ExposedField>> subscribableObjectsByRole;

            /// <summary>
            /// Throws when the device is unknown; callers going through GetOrAdd will see that
            /// exception and no entry is cached.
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

                // Lists are pre-created for every current role so the indexer below finds a key
                // for each subscription of a known role.
                foreach (var role in device.roles)
                {
                    newState.subscribableObjectsByRole[role.ToString()] = new List<ExposedField>();
                }

                foreach (var subscription in StaticData.subscriptionServer.GetSubscriptionsForTag(deviceID.ToString()))
                {
                     if (subscription.attrData.type == SubscribableItemType.Hidden) continue; // Skip hidden subscriptions

                    // A subscription whose role is not among the device's roles throws
                    // KeyNotFoundException here.
                    newState.subscribableObjectsByRole[subscription.role.ToString()].Add(new ExposedField(subscription));
                }
                return newState;
            }

            public FPUI_HomeState.FPUI_HomeState_Device deviceInfo = new FPUI_HomeState.FPUI_HomeState_Device();

            /// <summary>
            /// Refreshes only the summary and the status flags of existing fields; the set of
            /// fields is fixed at creation, so fields added later need a new state.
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
            /// Counts only the boolean flags; VRChatSettingsToFix is detail text and adds nothing.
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
        

        public class FPUI_HomeState
        {
            public List<string> profiles;
            public string currentProfile;
            public int newDevicesAvailableInHUBs;
            /// <summary>
            /// Serialized view over the dictionary, which itself is excluded; on deserialization
            /// the list below receives the data instead.
            /// </summary>
            public IEnumerable<FPUI_HomeState_Device> availableDevices => availableDevicesDict.Values;

            [NonSerialized]
            public Dictionary<uint, FPUI_HomeState_Device> availableDevicesDict = new Dictionary<uint, FPUI_HomeState_Device>();

            [JsonProperty("availableDevicesDESERIALIZATION_ONLYAAAAAAAA")]
            public List<FPUI_HomeState_Device> devices_DESERIALIZATION_ONLY = new List<FPUI_HomeState_Device>();

            public HomeUISetupWarnings setupWarnings = new HomeUISetupWarnings();

            /// <summary>
            /// First half of a mark-and-sweep: UpdateFromGameDevice sets usedNow again for each
            /// device still present, and RemoveAllUnused drops the rest.
            /// </summary>
            public void MarkAllAsUnused()
            {
				foreach (var device in availableDevicesDict.Values)
				{
                    device.usedNow = false;
				}
				// Reset here because UpdateFromGameDevice accumulates into this counter for every
				// HUB it sees.
				newDevicesAvailableInHUBs = 0;
			}

            /// <summary>
            /// Removes from the dictionary while enumerating its Values.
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
            /// Merges new names into the list; returns true and clears it when the enumerated count
            /// differs from the list size, e.g. 3 cached names and 2 enumerated gives 2 != 3, so
            /// the caller must enumerate again to rebuild.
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
                    // Counts duplicates in the input too, so a repeated name also forces a clear.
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

                [NonSerialized]
                public bool usedNow;

                public bool charging;

                public bool enabled;

                public uint parentDeviceID;

                public bool hasFeetTracking;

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
                /// Fills one summary row; lastHomeState may be null, in which case HUB counts are
                /// not accumulated.
                /// </summary>
                public void UpdateFromGameDevice(GameEnvironmentDevice device, FPUI_HomeState lastHomeState)
                {
                    id = device.deviceID;
                    name = device.Name;
                    type = device.deviceType;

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

                    if (device.rf_edge_RoleHandler != null)
                    {
                        isRF = true;
                        // Offline RF devices report 0 regardless of the last signal reading.
                        signal = device.Status == GameEnvironmentDevice.DeviceStatus.Offline ? 0 : device.rf_edge_RoleHandler.GetSignalStrength().signalStrengthLevel;
                    }
                    else
                    {
                        isRF = false;
                        // Non-RF devices get a synthetic level: 100 when connected, 50 while
                        // connecting, 0 otherwise.
                        signal = device.Status == GameEnvironmentDevice.DeviceStatus.Connected ? 100 :
                                 device.Status == GameEnvironmentDevice.DeviceStatus.Connecting ? 50 : 0;
                    }


                    if (lastHomeState != null && device.Status == GameEnvironmentDevice.DeviceStatus.Connected &&
                        device.roles.Contains(DeviceHandler.HUB_Charging))
                    {
                        var hubCharging_dataHandler = device.hanlderByRole[DeviceHandler.HUB_Charging] as HUB_Charging;
                        lastHomeState.newDevicesAvailableInHUBs += hubCharging_dataHandler != null ? hubCharging_dataHandler.numberOfDevicesNotAdded.Value : 0;
                    }

                    assignedTo = StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID);
                    enabled = device.Enabled;
                    parentDeviceID = device.parentDeviceID;
                    // Marks this row as live for the RemoveAllUnused sweep.
                    usedNow = true;
                    state = device.Status;
                    isTracked = device.tracking_RoleHandler != null;
                    // Short-circuits when no depth camera role exists; if the handler is not a
                    // DepthCameraRoleHandler the cast yields null and this throws.
                    hasFeetTracking = device.hanlderByRole.ContainsKey(DeviceHandler.DepthCamera) && (device.hanlderByRole[DeviceHandler.DepthCamera] as DepthCameraRoleHandler).lidarFeetTrackingPresent.Value;

                    trackingQuality = 0;

                    // Priority: connection state first, then tracking quality only for connected
                    // devices; trackingQuality stays 0 unless tracking is Good (100) or
                    // NeedsMovement (50).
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
        /// Message is a 4-byte type followed by a 4-byte device ID; the 1024-byte rental is far
        /// above the 8 bytes written.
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
                // Broadcast must finish with the span before the finally returns the buffer to the
                // pool.
                Broadcast(writtenSpan);
            }
            finally
            {
                arrayPool.Return(writeBuff);
            }
        }

        public FPUI_HomeState GetHomeState()
        {
            UpdateHomeState();
            return lastHomeState;
        }

        /// <summary>
        /// Order matters: mark, update, sweep; sweeping before the update would drop every device.
        /// </summary>
        private void UpdateHomeState()
        {
            lastHomeState.MarkAllAsUnused();

            foreach (var item in StaticData.gameEnvironmentHandler.GetAllDevices())
            {
                // Only top-level devices get a row; child devices are reachable through their
                // parentDeviceID.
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

            // A true result means the list was cleared, so a second pass repopulates it from
            // scratch.
            if (lastHomeState.SetProfileNames(StaticData.gameEnvironmentHandler.assignedDevices.GetProfileNames()))
            {
                lastHomeState.SetProfileNames(StaticData.gameEnvironmentHandler.assignedDevices.GetProfileNames());
            }
            lastHomeState.currentProfile = StaticData.gameEnvironmentHandler.assignedDevices.GetCurrentProfileName();

            StaticData.gameEnvironmentHandler.assignedDevices.UpdateSetupWarnings(lastHomeState.setupWarnings);
        }

        /// <summary>
        /// legString must be "left" or "right"; anything else throws rather than returning false.
        /// Success needs both the leg and the foot role to resolve to a single known device.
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

        public void DeviceJustGotRemoved(uint deviceID)
        {
            lastDeviceViewerStates.TryRemove(deviceID, out _);
        }

        private void SendDeviceViewerState(uint deviceID, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // The lock serializes refresh and serialization per device so concurrent requests
            // don't interleave updates on the shared cached state.
            var newState = lastDeviceViewerStates.GetOrAdd(deviceID, (uint _) => FPUI_DeviceViewerState.CreateNew(deviceID));
            lock (newState)
            {
                newState.UpdateInfo(null);
                SerializeNoGarbage(newState, responsePayload, out responsePayloadSize, 65536);
            }
        }

        /// <summary>
        /// Builds a fresh uncached state each call, unlike SendDeviceViewerState.
        /// </summary>
        public FPUI_DeviceViewerState GetDeviceViewerState(uint deviceID)
        {
            var newState = FPUI_DeviceViewerState.CreateNew(deviceID);
            newState.UpdateInfo(null);
            return newState;
        }

        public static void WriteErrorToPayload(string message, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // Throws if the UTF-8 encoding of message does not fit in responsePayload.
            responsePayloadSize = Encoding.UTF8.GetBytes(message, responsePayload);
        }

        /// <summary>
        /// The JSON is staged in a pooled buffer; MemoryStream over a fixed array cannot grow, so
        /// output larger than the rented length (at least expectedSize) throws.
        /// </summary>
        public static void SerializeNoGarbage<T>(T toSerialize, Span<byte> responsePayloadBuffer, out int bytesUsed, int expectedSize = 8192)
        {
            byte[] rentedArray = arrayPool.Rent(expectedSize);
            try
            {
                using MemoryStream stream = new MemoryStream(rentedArray);
                using JsonWriter jsonWriter = new JsonTextWriter(new StreamWriter(stream));
                var newSerializer = new JsonSerializer();
                newSerializer.Serialize(jsonWriter, toSerialize);
                // Both flushes are needed before reading Position, otherwise buffered text is not
                // yet in the array.
                jsonWriter.Flush();
                stream.Flush();
                // The destination must hold Position bytes or CopyTo throws.
                rentedArray.AsSpan(0, (int)stream.Position).CopyTo(responsePayloadBuffer);
                bytesUsed = (int)stream.Position;
            }
            finally
            {
                arrayPool.Return(rentedArray);
            }
        }

    }
}
