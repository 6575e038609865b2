/*
 * Models one configured device at runtime, built from a SetupDefDevice and turned back into one by
 * ToSetupDefDevice. The constructor creates a role handler for each role of the device type that
 * has a handler class, then uses reflection once to collect their message and request handler
 * methods and their Subscribable fields. Incoming messages are dispatched through those collected
 * delegates. Incoming requests are answered with a RESPONSE group that is cached for replay.
 * Outgoing requests wait on pooled listeners keyed by a 5-bit request UID. A new session sets the
 * status to Connecting and queues setting fetches, and SettingWasJustUpdated moves the device to
 * Connected once every setting has a value.
 */
using CalnoNor;
using SolvaBex;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.DeviceCommunication.RoleHandlers.RF;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using Microsoft.Extensions.ObjectPool;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace CyviTor.GameEnvironment.ClassDefinitions
{
    /// <summary>
    /// The constructor must run after the parent device is registered. The constructor,
    /// AddSubscribableFields and the queued setting fetches run in that order, and each step reads
    /// what the step before it built.
    /// </summary>
    public class GameEnvironmentDevice
    {
        public string Name => name;
        private string name;
        public string? OriginalIdentifierString { get; set; } = null;

        /// <summary>
        /// Holds the id of the parent device, or 0 for a device without a parent. The constructor
        /// and SetEnabledStatus both use 0 as the "no parent" test.
        /// </summary>
        public readonly uint deviceID;
        public readonly uint parentDeviceID;

        public readonly DeviceType deviceType;

        /// <summary>
        /// ToSetupDefDevice copies this dictionary into the definition, and ClearAllLocalSettings
        /// empties it.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> localDeviceSettingsStorage = new ConcurrentDictionary<string, string>(); // This holds all the settings that can not be changed in runtime, but configured on startup
        /// <summary>
        /// Entries are keyed by subscription name. Every change made through
        /// AddOrUpdateDelayedRemoteSetting or RemoveDelayedRemoteSetting saves the whole
        /// definition.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> delayedRemoteSettingUpdates = new ConcurrentDictionary<string, string>(); // This holds all the remote device settings that should be apply on the device once it is connected

        public bool remoteConnectionNeeded = false; // Should device connect to remote server on startup?

        public bool Enabled => enabled;
        private bool enabled = true;

        /// <summary>
        /// A child adds itself here from its own constructor, and SetEnabledStatus cascades down
        /// this list.
        /// </summary>
        public List<GameEnvironmentDevice> childDevices = new List<GameEnvironmentDevice>(0);

        /// <summary>
        /// Only roles whose handler was created set this shortcut, so a device type without a
        /// tracking handler reports false.
        /// </summary>
        public bool IsWireless => tracking_RoleHandler != null;

        public enum DeviceStatus
        {
            Offline = 0,
            Connecting = 1,
            Connected = 2
        }

        /// <summary>
        /// Status only moves toward Offline here. Connecting and Connected are set only by
        /// DoNewSessionDetectedInitialWork and DoDeviceNowReadyWork.
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                // A device that stopped reporting alive is demoted the first time Status is read,
                // and it stays Offline until a new session starts.
                if (deviceStatusPrivate != DeviceStatus.Offline && !commonRoleHandler.IsAlive())
                    deviceStatusPrivate = DeviceStatus.Offline;
                return deviceStatusPrivate;
            }
        }

        /// <summary>
        /// Lists only the roles whose handler was actually created, in creation order, with Common
        /// first when it has a handler class.
        /// </summary>
        public readonly DeviceHandler[] roles;
        // Some roles may have obundant endpoints (multiple magnetic emitters, etc) but the masters goal is to fetch a specific handler for a specific role
        // So a device can only have one handler per role. Synching the roles as well. (It's not expected to have two tracking systems at the same time per device...)
        public readonly IReadOnlyDictionary<DeviceHandler, BASE_DeviceRoleHandler> hanlderByRole;

        // These dictionaries holds all the methods in the current device that recieve messages and requests from remote devices
        // So when we recieve a batch of messages we lookup the methods in the dictionary and call them. Using reflection at runtime is slow and a bad idea, so we do it once at startup
        public readonly IReadOnlyDictionary<uint, IReadOnlyList<(DeviceRoleMessageReceived method, DeviceRoleMessageHandlerAttribute attrib)>> messageHandlerMethodsByMessageType = null;
        /// <summary>
        /// The lists are keyed by the uint value of the message type. HandleDeviceRequest uses only
        /// the first entry of a list.
        /// </summary>
        public readonly IReadOnlyDictionary<uint, IReadOnlyList<(DeviceRoleRequestReceived method, DeviceRoleRequestHandlerAttribute attrib)>> requestHandlerMethodsByMessageType = null;

        /// <summary>
        /// The caches are rebuilt as whole lists by AddSubscribableFields, so a reader holding the
        /// previous list keeps a consistent snapshot while a rename swaps it.
        /// </summary>
        private ImmutableList<SubscriptionInfo> settingsCache;
        private ImmutableList<SubscriptionInfo> editableSubscriptionsCache;
        private ImmutableList<SubscriptionInfo> allSubscriptionInfosCache;

        // The handler class of each role, found once by the [DeviceRole] attributes of the BASE_DeviceRoleHandler subclasses
        private static readonly IReadOnlyDictionary<DeviceHandler, Type> roleHandlerTypes = typeof(BASE_DeviceRoleHandler).Assembly.GetTypes()
            .Where(p => p.IsSubclassOf(typeof(BASE_DeviceRoleHandler)) && !p.IsAbstract)
            .SelectMany(p => p.GetCustomAttributes<DeviceRoleAttribute>().Select(a => (a.role, type: p)))
            .ToDictionary(p => p.role, p => p.type);

        /// <summary>
        /// Inverse of ToSetupDefDevice. The parent, when there is one, must already be registered in
        /// the handler, so it can list this device among its children.
        /// </summary>
        public GameEnvironmentDevice(GameEnvironmentHandler gameEnvironmentHandler, SetupDefDevice deviceDefinition)
        {
            this.deviceID = deviceDefinition.id;
            this.parentDeviceID = deviceDefinition.parentDeviceID;
            this.deviceType = deviceDefinition.type;
            this.name = deviceDefinition.name;
            this.enabled = deviceDefinition.enabled;
            this.remoteConnectionNeeded = deviceDefinition.remoteConnectionNeeded;
            this.OriginalIdentifierString = deviceDefinition.originalIdentifierString;

            // Settings are copied entry by entry into this device's own concurrent dictionaries,
            // so later edits do not touch the definition's dictionaries.
            foreach (var setting in deviceDefinition.settingsStorage)
                localDeviceSettingsStorage[setting.Key] = setting.Value;
            foreach (var setting in deviceDefinition.delayedRemoteSettingStorage)
                delayedRemoteSettingUpdates[setting.Key] = setting.Value;

            // If the parent id is set but the handler does not know the parent yet, no link is
            // made. The device keeps parentDeviceID anyway but is missing from the parent's
            // childDevices, so SetEnabledStatus on that parent will not reach it.
            if (parentDeviceID != 0 && gameEnvironmentHandler.TryGetDeviceByID(parentDeviceID, out var parentDevice))
            {
                parentDevice.childDevices.Add(this);
            }

            // Common comes first on every device: Status and the send methods use it unguarded
            List<DeviceHandler> wantedRoles = [DeviceHandler.Common, .. DeviceTypeInfo.GetDeviceHandlers(deviceType).Where(p => p != DeviceHandler.Common)];
            // createdRoles grows only for roles that got a handler, so roles and hanlderByRole end
            // up with the same keys.
            List<DeviceHandler> createdRoles = new List<DeviceHandler>(wantedRoles.Count);
            Dictionary<DeviceHandler, BASE_DeviceRoleHandler> handlers = new Dictionary<DeviceHandler, BASE_DeviceRoleHandler>();

            foreach (DeviceHandler role in wantedRoles)
            {
                // A role without a handler class is left out of roles too, so both always list the same roles
                if (!roleHandlerTypes.TryGetValue(role, out Type handlerType))
                {
                    MasterLogger.Warn(deviceID, $"No role handler class for role {role} on device {deviceID} ({deviceType})", ".ctor");
                    continue;
                }

                // The handler class needs a constructor that takes the device. It runs while
                // roles, hanlderByRole and the dispatch tables are still unset, so only the typed
                // shortcuts filled so far are usable from it.
                BASE_DeviceRoleHandler roleHandler = (BASE_DeviceRoleHandler)Activator.CreateInstance(handlerType, this);
                handlers[role] = roleHandler;
                createdRoles.Add(role);

                // Typed shortcuts are set right away, so handlers created later can already use them
                switch (roleHandler)
                {
                    // These are the only places the typed shortcuts are assigned. A shortcut stays
                    // null when its role is absent or has no handler class.
                    case CommonRoleHandler common: commonRoleHandler = common; break;
                    case TrackedDeviceRoleHandler tracking: tracking_RoleHandler = tracking; break;
                    case BatteryRoleHanlder battery: battery_RoleHandler = battery; break;
                    case RF_Edge_RoleHandler rfEdge: rf_edge_RoleHandler = rfEdge; break;
                }
            }

            roles = createdRoles.ToArray();
            // This must be set before AddSubscribableFields runs, because that method walks this
            // dictionary.
            hanlderByRole = handlers;

            // Collect the message and request handler methods once, keyed by the uint cast of their message type
            var messageHandlers = new Dictionary<uint, List<(DeviceRoleMessageReceived method, DeviceRoleMessageHandlerAttribute attrib)>>();
            var requestHandlers = new Dictionary<uint, List<(DeviceRoleRequestReceived method, DeviceRoleRequestHandlerAttribute attrib)>>();
            foreach (BASE_DeviceRoleHandler roleHandler in handlers.Values)
            {
                // Reflection returns public and non-public methods of the handler class, and
                // inherited public and protected ones. Private methods declared in a base class
                // are not returned, so handler attributes on those are never registered.
                foreach (MethodInfo method in roleHandler.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // A method may carry several attributes, and each one adds an entry under its
                    // own message type. CreateDelegate throws if the method signature does not fit
                    // the delegate, which aborts construction.
                    foreach (var attrib in method.GetCustomAttributes<DeviceRoleMessageHandlerAttribute>())
                    {
                        if (!messageHandlers.TryGetValue(attrib.messageType, out var list))
                            messageHandlers[attrib.messageType] = list = new();
                        list.Add((method.CreateDelegate<DeviceRoleMessageReceived>(roleHandler), attrib));
                    }

                    foreach (var attrib in method.GetCustomAttributes<DeviceRoleRequestHandlerAttribute>())
                    {
                        if (!requestHandlers.TryGetValue(attrib.messageType, out var list))
                            requestHandlers[attrib.messageType] = list = new();
                        list.Add((method.CreateDelegate<DeviceRoleRequestReceived>(roleHandler), attrib));
                    }
                }
            }
            // The per-type lists are frozen into read-only views once collection ends, because
            // dispatch only reads them afterwards.
            messageHandlerMethodsByMessageType = messageHandlers.ToDictionary(p => p.Key, p => (IReadOnlyList<(DeviceRoleMessageReceived method, DeviceRoleMessageHandlerAttribute attrib)>)p.Value);
            requestHandlerMethodsByMessageType = requestHandlers.ToDictionary(p => p.Key, p => (IReadOnlyList<(DeviceRoleRequestReceived method, DeviceRoleRequestHandlerAttribute attrib)>)p.Value);

            AddSubscribableFields();

            // Local settings are loaded now; remote ones wait until the device connects
            QueueUpSettingPreFetchAndDelayedUpdates(localOnly: true);
        }

        /// <summary>
        /// Walks every field of every role handler whose type is a generic named like
        /// Subscribable&lt;&gt;. The match is by type name only, so any generic with that name also
        /// counts. Each field is wrapped in a SubscriptionInfo, registered with the subscription
        /// handler and sorted into the three caches. A null field throws, leaving any fields
        /// registered before it in place.
        /// </summary>
        private void AddSubscribableFields()
        {
            List<SubscriptionInfo> settingInfosTemp = new List<SubscriptionInfo>();
            List<SubscriptionInfo> editableInfosTemp = new List<SubscriptionInfo>();
            List<SubscriptionInfo> allSubscriptionInfos = new List<SubscriptionInfo>();

            foreach (var item in hanlderByRole)
            {
                var subscribables = item.Value.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Where(p =>
                {
                    return (p.FieldType.IsGenericType && p.FieldType.Name == typeof(Subscribable<>).Name);
                });

                foreach (var subField in subscribables)
                {
                    ISubscribable? sub = (ISubscribable?)subField.GetValue(item.Value);
                    if (sub == null) throw new Exception("A Subscribable<> object can not be null!");

                    // A field without SubscribableDetailsAttribute gets a default with type
                    // Internal and no defined UI control, which keeps it out of settingsCache.
                    var attributes = subField.GetCustomAttribute<SubscribableDetailsAttribute>() ?? new SubscribableDetailsAttribute(false, SubscribableItemType.Internal, SubscribableUIControl.NotDefined, false);

                    // The first argument joins the device name and the field name, so a device
                    // "Lamp" with field "Brightness" gives "Lamp/Brightness". Because the device
                    // name is part of it, ChangeName has to rebuild these entries.
                    SubscriptionInfo subInfo = new SubscriptionInfo(name + "/" + subField.Name, [name, subField.Name, deviceID.ToString()], sub, item.Key, deviceID, attributes);

                    // One info can land in settings, editable and all at the same time. The lists
                    // are not exclusive.
                    if (attributes.type == SubscribableItemType.LocalSetting || attributes.type == SubscribableItemType.RemoteSetting)
                    {
                        settingInfosTemp.Add(subInfo);
                    }

                    // Action controls count as editable even without allowEdit, so they can be
                    // found through TryGetEditableCachedSubscriptionByName.
                    if (attributes.allowEdit || attributes.UIType == SubscribableUIControl.Action)
                    {
                        editableInfosTemp.Add(subInfo);
                    }

                    allSubscriptionInfos.Add(subInfo);

                    StaticData.subscriptionHandler.AddSubscribableObject(subInfo);
                }
            }

            // The caches are assigned only after all fields are processed, so lookups never see a
            // half-built list.
            settingsCache = settingInfosTemp.ToImmutableList();
            editableSubscriptionsCache = editableInfosTemp.ToImmutableList();
            allSubscriptionInfosCache = allSubscriptionInfos.ToImmutableList();
        }

        /// <summary>
        /// Runs with localOnly at construction, and in full when a session starts and on rename.
        /// The full run also pushes the stored delayed remote values and drops those whose setting
        /// no longer exists.
        /// </summary>
        private void QueueUpSettingPreFetchAndDelayedUpdates(bool localOnly = false)
        {
            MasterLogger.Info(deviceID, $"Queueing up setting pre-fetch for device {deviceID} (LocalOnly={localOnly})", "QueueUpSettingPreFetchAndDelayedUpdates"); // No need to print it out on the console but still log it

            // First queue up the setting requests
            foreach (SubscriptionInfo settingSubscription in settingsCache)
            {
                // In local-only mode, remote settings are skipped because the device cannot answer
                // them before it connects.
                if (localOnly && settingSubscription.attrData.type == SubscribableItemType.RemoteSetting)
                    continue; // We are in local only mode now skip remote settings

                StaticData.gameEnvironmentHandler.deviceSettingsHandler.QueueSettingRequestIfNeccessary(settingSubscription);
            }

            // Delayed remote updates are only sent in full mode, which is when the device is
            // expected to be reachable.
            if (localOnly) return;

            // Queue up delayed remote updates
            foreach (KeyValuePair<string, string> itemToUpdate in delayedRemoteSettingUpdates)
            {
                // Lookup is by subscription name, the field name without the device name, so the
                // stored keys still match after a rename.
                SubscriptionInfo subscriptionInfo = settingsCache.FirstOrDefault(p => p.subscriptionName == itemToUpdate.Key);
                // A ConcurrentDictionary may be modified while it is enumerated, so the removal in
                // the else branch does not break this loop.
                if (subscriptionInfo != null)
                {
                    StaticData.gameEnvironmentHandler.deviceSettingsHandler.QueueRemoteSettingUpdate(subscriptionInfo, itemToUpdate.Value);
                }
                else
                {
                    // If the setting is not found, we need to remove it from the delayed updates
                    // This can happen if the device configuration was changed and the setting no longer exists
                    RemoveDelayedRemoteSetting(itemToUpdate.Key, itemToUpdate.Value);
                    MasterLogger.Warn($"Delayed remote setting update for {itemToUpdate.Key} not found in device configuration {deviceID}. Removing it.", "QueueUpSettingPreFetchAndDelayedUpdates");
                }
            }
        }

        /// <summary>
        /// Does a linear scan of the editable cache and returns the first info whose subscription
        /// name equals settingName. It returns false with a null subscription when none matches.
        /// </summary>
        public bool TryGetEditableCachedSubscriptionByName(string settingName, [NotNullWhen(true)] out SubscriptionInfo? subscription)
        {
            subscription = null;
            for (int i = 0; i < editableSubscriptionsCache.Count; i++)
            {
                if (editableSubscriptionsCache[i].subscriptionName == settingName)
                {
                    subscription = editableSubscriptionsCache[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan as above, restricted to LocalSetting and RemoteSetting entries.
        /// </summary>
        public bool TryGetSettingsCachedSubscriptionByName(string settingName, [NotNullWhen(true)] out SubscriptionInfo? subscription)
        {
            subscription = null;
            for (int i = 0; i < settingsCache.Count; i++)
            {
                if (settingsCache[i].subscriptionName == settingName)
                {
                    subscription = settingsCache[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same scan over every subscribable field of the device, whatever its type.
        /// </summary>
        public bool TryGetAllCachedSubscriptionByName(string settingName, [NotNullWhen(true)] out SubscriptionInfo? subscription)
        {
            subscription = null;
            for (int i = 0; i < allSubscriptionInfosCache.Count; i++)
            {
                if (allSubscriptionInfosCache[i].subscriptionName == settingName)
                {
                    subscription = allSubscriptionInfosCache[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Messages for a disabled device are dropped. Otherwise every handler registered for the
        /// type runs in list order.
        /// </summary>
        public void HandleDeviceMessage(DeviceMessageGroup.Message currentMessage)
        {
            if (!enabled) return;

            if (messageHandlerMethodsByMessageType.TryGetValue((uint)currentMessage.messageType, out var methodsToCallForMessage))
            {
                foreach (var item in methodsToCallForMessage)
                {
                    // A null requiredDataLengths accepts any size. For example, with lengths {4,
                    // 8} a 6-byte message throws before that handler runs, and handlers earlier in
                    // the list have already run.
                    if (item.attrib.requiredDataLengths != null && !item.attrib.requiredDataLengths.Contains(currentMessage.messageSize))
                    {
                        throw new Exception($"Wrong message size ({currentMessage.messageSize}) for message type {currentMessage.messageType} in device {deviceID}");
                    }
                    item.method.Invoke(currentMessage);
                }
            }
            else
            {
                // An unknown type is logged rather than thrown, so the rest of the batch can still
                // be handled by the caller.
                MasterLogger.Error($"No handler for message type {currentMessage.messageType} ({(DeviceMessageType)currentMessage.messageType}) on device {deviceID}", nameof(HandleDeviceMessage));
            }
        }

        /// <summary>
        /// Holds one pending request: its UID, the event the sender waits on, and a private
        /// 255-byte copy of the first answer. Instances are pooled and reused.
        /// </summary>
        private class DeviceRequestACK_Listener
        {
            /// <summary>
            /// An AutoResetEvent lets one waiting thread through and then resets. An answer that
            /// arrives between two waits is still seen by the next wait.
            /// </summary>
            public AutoResetEvent eventTrigger = new AutoResetEvent(false);
            private bool triggered;
            private byte requestUID;
            private DeviceResponseCode responseCode;
            private Memory<byte> responseData = new byte[255];
            private bool responseDataPresent;
            private int responseDataLength;

            /// <summary>
            /// Clears the triggered flag and the event, so a signal left from an earlier use cannot
            /// release the new wait.
            /// </summary>
            public void SetupNew(byte requestUID)
            {
                this.requestUID = requestUID;
                this.triggered = false;
                this.eventTrigger.Reset();
            }

            public bool WaitForResponse(TimeSpan timeout)
            {
                return this.eventTrigger.WaitOne(timeout);
            }

            public void SetResponse(DeviceResponseCode responseCode, bool responseDataPresent, DeviceMessageGroup.Message message)
            {
                // The lock makes only the first answer count, and duplicates that arrive later are
                // ignored. The fields are written before Set, and the waiter reads them only after
                // the event fires.
                lock (this)
                {
                    if (this.triggered) return;
                    this.triggered = true;
                }

                this.responseCode = responseCode;
                this.responseDataPresent = responseDataPresent;
                // WriteToSpan copies the message into the listener's own buffer and returns the
                // written length, which GetResponse uses to slice the payload.
                this.responseDataLength = message.WriteToSpan(this.responseData.Span, false);
                this.eventTrigger.Set();
            }

            public bool MatchesRequest(byte responseUID)
            {
                return responseUID == this.requestUID;
            }

            /// <summary>
            /// Read after the event fired. The message is copied out of the pooled buffer, so it stays
            /// valid after this listener is reused.
            /// </summary>
            public DeviceMessageGroup.Message GetResponse(out DeviceResponseCode responseCode, out bool responseDataPresent)
            {
                responseCode = this.responseCode;
                responseDataPresent = this.responseDataPresent;
                // When no response data came with the answer, the default Message is returned.
                if (!responseDataPresent) return default;

                // The buffer holds [size][type][payload], as written by SetResponse
                return new DeviceMessageGroup.Message(this.responseData.Span[1], this.responseData.Span.Slice(2, this.responseDataLength - 2).ToArray());
            }
        }

        // Save local device definitions
        public readonly CommonRoleHandler commonRoleHandler;
        /// <summary>
        /// These shortcuts are set by the constructor's switch and stay null for roles the device
        /// lacks.
        /// </summary>
        public RF_Edge_RoleHandler rf_edge_RoleHandler;
        public BatteryRoleHanlder battery_RoleHandler;
        public TrackedDeviceRoleHandler tracking_RoleHandler;

        private class ActiveHugeMessageData
        {
            public bool inProgress = false;
            public byte[] rentedArray = null;
            public int currentLength = 0;

            public byte messageType;
            public byte randomID;
        }

        private ActiveHugeMessageData hugeMessageState = new ActiveHugeMessageData();

        /// <summary>
        /// Two seconds is 20,000,000 ticks. A repeated request older than that runs its handler
        /// again instead of being replayed.
        /// </summary>
        private readonly long lastRequestResponseMaxValidTicks = TimeSpan.TicksPerSecond * 2; // Always treated as if the response was timed out after 2 seconds

        /// <summary>
        /// Guards the cached last answer below, which HandleDeviceRequest reads and writes only
        /// under this lock.
        /// </summary>
        private object lastRequestResponseLockObject = new object();
        private Memory<byte> lastRequestResponseData = new byte[255];
        private int lastRequestResponseDataLength = 0;
        private byte lastRequestResponseUID;
        private byte lastRequestMessageType = 0;
        /// <summary>
        /// Starts at DateTime.MinValue ticks, so the first request is always far outside the replay
        /// window.
        /// </summary>
        private long lastRequestResponseTime = DateTime.MinValue.Ticks;
        /// <summary>
        /// Counts up on every UID search, and only its low 5 bits are used. Wrapping the uint is
        /// harmless because only those bits matter.
        /// </summary>
        private uint lastRequestUID = 0;

        /// <summary>
        /// Defaults to Offline, the enum value 0.
        /// </summary>
        private DeviceStatus deviceStatusPrivate;

        /// <summary>
        /// Get hands out a retained listener or a new one, and listeners come back through Return
        /// after each round.
        /// </summary>
        private ObjectPool<DeviceRequestACK_Listener> deviceACKListenerPool = new DefaultObjectPool<DeviceRequestACK_Listener>(new DefaultPooledObjectPolicy<DeviceRequestACK_Listener>());

        /// <summary>
        /// Lists the listeners of requests still waiting. The list object itself is the lock, and
        /// it is also the monitor used for Wait and PulseAll.
        /// </summary>
        private List<DeviceRequestACK_Listener> online_deviceACKListeners = new List<DeviceRequestACK_Listener>();

        public SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDeviceRole AssignedRole
        {
            get
            {
                // Falls back to Unassigned when the environment handler or its assignedDevices is
                // null, or when GetDeviceRole returns null.
                return StaticData.gameEnvironmentHandler?.assignedDevices?.GetDeviceRole(deviceID) ?? SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDeviceRole.Unassigned;
            }
        }

        /// <summary>
        /// Sends nothing, without an error, when the common handler reports the device not alive or
        /// the device is disabled.
        /// </summary>
        private void SendMessageGroupRAW(Memory<byte> memory)
        {
            if (commonRoleHandler.IsAlive() && enabled)
            {
                StaticData.deviceEndpointServer.SendMessageToDeviceRAW(this.deviceID, memory.Span);
            }
        }

        private void SendMessageGroup(DeviceMessageGroup messageGroup)
        {
            if (commonRoleHandler.IsAlive() && enabled)
            {
                StaticData.deviceEndpointServer.SendMessageToDevice(messageGroup);
            }
        }

        /// <summary>
        /// Wraps one message in a group built over a 255-byte stack buffer and sends it without
        /// waiting for any answer.
        /// </summary>
        public void SendMessage(DeviceMessageGroup.Message messageToSend)
        {

            var messageGroup = DeviceMessageGroup.CreateFromScratch(this.deviceID, stackalloc byte[255]);
            messageGroup.AddMessage(messageToSend);

            SendMessageGroup(messageGroup);
        }

        /// <summary>
        /// Sends a request and waits for the device's RESPONSE. The attemptCount sends of one round share
        /// one request UID, so a device that already answered replays its cached answer instead of running
        /// the request again; every further round (rounds) uses a new UID. Returns true when an answer
        /// came in time; the response message is a copy that outlives the call.
        /// </summary>
        public bool SendMessageAndAwaitResponse(DeviceMessageGroup.Message message, out DeviceResponseCode responseCode, out bool responseMessagePresent, out DeviceMessageGroup.Message responseMessage, TimeSpan awaitTimeout, int attemptCount = 1, int rounds = 0)
        {
            // These are the results reported when no answer arrives in any round.
            responseCode = DeviceResponseCode.TIMEOUT;
            responseMessagePresent = false;
            responseMessage = default;

            // The same stack buffer is reused, and each round builds a fresh group over it with
            // that round's UID.
            Span<byte> groupBuffer = stackalloc byte[255];

            // With the default rounds of 0 there is one round. For example, attemptCount 3 and
            // rounds 1 give up to 6 sends, each waiting awaitTimeout, under 2 different UIDs. An
            // attemptCount of 0 sends nothing and returns false.
            for (int round = 0; round <= rounds; round++)
            {
                byte requestUID;
                DeviceRequestACK_Listener listener = deviceACKListenerPool.Get();
                lock (online_deviceACKListeners)
                {
                    // Request UIDs are 5 bits on the wire. A UID that a waiting request holds is skipped,
                    // and while all 32 are held the request waits for one to be freed.
                    do
                    {
                        while (online_deviceACKListeners.Count >= 32) Monitor.Wait(online_deviceACKListeners);
                        // For example, if lastRequestUID is 31, the increment gives 32, and 32 &
                        // 31 gives UID 0. If 0 is still held, the loop moves on to 1.
                        requestUID = (byte)(++lastRequestUID & 0b0001_1111);
                    } while (online_deviceACKListeners.Exists(p => p.MatchesRequest(requestUID)));
                    // The UID is set before the listener is added, so HandleDeviceResponse never
                    // matches it against a stale UID.
                    listener.SetupNew(requestUID);
                    online_deviceACKListeners.Add(listener);
                }

                var messageGroup = DeviceMessageGroup.CreateFromScratchWithACK(this.deviceID, requestUID, groupBuffer);
                messageGroup.AddMessage(message);

                try
                {
                    for (int attempt = 0; attempt < attemptCount; attempt++)
                    {
                        SendMessageGroup(messageGroup);

                        // Because each round keeps one UID, an answer to an earlier send of the
                        // same round satisfies a later wait.
                        if (listener.WaitForResponse(awaitTimeout))
                        {
                            // GetResponse copies the message out before the finally block returns
                            // the listener to the pool.
                            responseMessage = listener.GetResponse(out responseCode, out responseMessagePresent);
                            return true;
                        }
                    }
                }
                finally
                {
                    // Removed under the same lock HandleDeviceResponse uses, so no late answer reaches the pooled listener
                    lock (online_deviceACKListeners)
                    {
                        online_deviceACKListeners.Remove(listener);
                        // Wakes requesters that are waiting in the UID loop for one of the 32
                        // slots to free up.
                        Monitor.PulseAll(online_deviceACKListeners);
                    }
                    // The listener goes back to the pool only after it is off the list, so no
                    // answer can reach it once another request reuses it.
                    deviceACKListenerPool.Return(listener);
                }
            }

            return false;
        }

        /// <summary>
        /// Runs the request handler of the message type and answers with a RESPONSE message, followed by
        /// the handler's response message when it gives one. The answer is kept, so a repeat of the same
        /// request (same UID and type) within lastRequestResponseMaxValidTicks gets it again without the
        /// handler running twice.
        /// </summary>
        public void HandleDeviceRequest(byte requestUID, DeviceMessageGroup.Message message)
        {
            // A disabled device gives no answer at all, so the remote side will time out.
            if (!enabled) return;

            lock (lastRequestResponseLockObject)
            {
                // The cached bytes are replayed when the UID and type match within two seconds,
                // even if the payload differs. For example, UID 7 of type 3 arriving again after
                // 1.5 s is replayed, and after 2.5 s it runs the handler again.
                if (requestUID == lastRequestResponseUID && message.messageType == lastRequestMessageType && DateTime.UtcNow.Ticks - lastRequestResponseTime < lastRequestResponseMaxValidTicks)
                {
                    SendMessageGroupRAW(lastRequestResponseData.Slice(0, lastRequestResponseDataLength));
                    return;
                }

                DeviceResponseCode responseCode;
                bool includeResponseMessage = false;
                DeviceMessageGroup.Message responseMessage = default;

                if (requestHandlerMethodsByMessageType.TryGetValue(message.messageType, out var requestHandlers))
                {
                    // A request gets one answer, so only the first handler of the type runs
                    var requestHandler = requestHandlers[0];
                    // A requiredDataLength of -1 accepts any size. Any other value must equal
                    // messageSize exactly, or the answer is ERROR.
                    if (requestHandler.attrib.requiredDataLength != -1 && requestHandler.attrib.requiredDataLength != message.messageSize)
                    {
                        MasterLogger.Error($"Wrong request size ({message.messageSize}) for request type {message.messageType} in device {deviceID}", nameof(HandleDeviceRequest));
                        responseCode = DeviceResponseCode.ERROR;
                    }
                    else
                    {
                        // The handler returns the response code and may set includeResponseMessage
                        // and fill responseMessage through its out and ref parameters.
                        responseCode = requestHandler.method.Invoke(message, out includeResponseMessage, ref responseMessage);
                    }
                }
                else
                {
                    MasterLogger.Error($"No handler for request type {message.messageType} ({(DeviceMessageType)message.messageType}) on device {deviceID}", nameof(HandleDeviceRequest));
                    responseCode = DeviceResponseCode.NOT_FOUND;
                }

                Span<byte> responseHeader = stackalloc byte[1];
                // The UID, the include flag and the code are written into this single byte, which
                // becomes the RESPONSE payload.
                new DeviceResponseMesage(requestUID, includeResponseMessage, responseCode).WriteToSpan(responseHeader);

                var responseGroup = DeviceMessageGroup.CreateFromScratch(this.deviceID, stackalloc byte[255]);
                responseGroup.AddMessage(new DeviceMessageGroup.Message(DeviceMessageType.RESPONSE, responseHeader));
                if (includeResponseMessage)
                    responseGroup.AddMessage(responseMessage);

                Span<byte> responseBytes = responseGroup.AsSpan();
                // The group is copied into the persistent 255-byte cache before it is sent, so
                // replays send the identical bytes. ERROR and NOT_FOUND answers are cached too.
                responseBytes.CopyTo(lastRequestResponseData.Span);
                lastRequestResponseDataLength = responseBytes.Length;
                lastRequestResponseUID = requestUID;
                lastRequestMessageType = message.messageType;
                lastRequestResponseTime = DateTime.UtcNow.Ticks;

                SendMessageGroupRAW(lastRequestResponseData.Slice(0, lastRequestResponseDataLength));
            }
        }

        /// <summary>
        /// Hands the answer to the first waiting listener with the same UID, under the list lock.
        /// An answer for a request that has already been removed finds no listener and is dropped.
        /// </summary>
        public void HandleDeviceResponse(byte responseUID, DeviceResponseCode deviceResponseCode, bool containsResposeMessage, DeviceMessageGroup.Message responseMessage)
        {
            if (!enabled) return;
            bool handled = false;
            lock (online_deviceACKListeners)
            {
                foreach (DeviceRequestACK_Listener ackListener in online_deviceACKListeners)
                {
                    if (ackListener.MatchesRequest(responseUID))
                    {
                        ackListener.SetResponse(deviceResponseCode, containsResposeMessage, responseMessage);
                        handled = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Only configuration is written back, with both settings dictionaries copied into new
        /// dictionaries. Status, handlers and cached answers are not part of the definition.
        /// </summary>
        public SetupDefDevice ToSetupDefDevice()
        {
            return new SetupDefDevice
            {
                id = this.deviceID,
                name = this.name,
                parentDeviceID = this.parentDeviceID,
                type = this.deviceType,
                enabled = this.enabled,
                settingsStorage = new Dictionary<string, string>(this.localDeviceSettingsStorage),
                delayedRemoteSettingStorage = new Dictionary<string, string>(this.delayedRemoteSettingUpdates),
                remoteConnectionNeeded = this.remoteConnectionNeeded,
                originalIdentifierString = this.OriginalIdentifierString
            };
        }

        /// <summary>
        /// Only a device without a parent may be switched directly. The new state is pushed down
        /// recursively, with skipChildCheck set, to every device reachable through childDevices.
        /// </summary>
        public void SetEnabledStatus(bool enabled, bool skipChildCheck = false)
        {
            if (this.parentDeviceID != 0 && skipChildCheck == false) throw new Exception("Can not set enabled status on a child device");
            this.enabled = enabled;
            foreach (var child in childDevices)
            {
                child.SetEnabledStatus(enabled, skipChildCheck: true);
            }
        }

        public void ChangeName(string newName)
        {
            uint unused;
            // Names that parse as a uint, such as "42" or "007", are rejected before anything
            // changes.
            if (uint.TryParse(newName, out unused)) throw new Exception("Device name can not be a number");

            this.name = newName;

            // The old subscriptions were registered under the old name, so they are removed and
            // every field is registered again under the new one.
            StaticData.subscriptionHandler.RemoveAllSubscriptionsForDevice(this.deviceID);
            this.AddSubscribableFields();

            // Runs the full queue, not local-only, so remote settings and delayed updates are
            // queued again under the rebuilt caches.
            this.QueueUpSettingPreFetchAndDelayedUpdates();
        }

        /// <summary>
        /// Has an effect only while the device is Connecting. The device becomes ready when no
        /// entry of settingsCache still has a lastTimeUpdated of DateTime.MinValue, and an empty
        /// settings cache makes it ready at once.
        /// </summary>
        public void SettingWasJustUpdated()
        {
            if (this.deviceStatusPrivate == DeviceStatus.Connecting)
            {
                bool allSettingsSynced = true;
                foreach (var settingSubscription in this.settingsCache)
                {
                    if (settingSubscription.lastTimeUpdated == DateTime.MinValue) // Still not all settings are synned
                    {
                        allSettingsSynced = false;
                        break;
                    }
                }

                if (allSettingsSynced)
                    this.DoDeviceNowReadyWork();
            }
        }

        public void AssignedRoleMaybeChanged()
        {
            // Devices without a tracking handler or tracking system skip this.
            if (this.tracking_RoleHandler?.trackingSystem != null)
            {
                this.tracking_RoleHandler.trackingSystem.AssignedDeviceRoleMaybeChanged();
            }
        }

        public void IdentifyDevice()
        {
            this.commonRoleHandler.IdentifyDevice();
        }

        /// <summary>
        /// Status is set to Connecting before the handlers are notified and the settings are
        /// queued. The closing SettingWasJustUpdated call can then complete the switch to Connected
        /// at once if every setting already has a value.
        /// </summary>
        public void DoNewSessionDetectedInitialWork(bool probablyJustAReconnectionWithoutRestart)
        {
            MasterLogger.Info(deviceID, $"Device {this.deviceID} is connecting. Probably just a reconnection: {probablyJustAReconnectionWithoutRestart}", nameof(DoNewSessionDetectedInitialWork));
            deviceStatusPrivate = DeviceStatus.Connecting;

            foreach (var handler in this.hanlderByRole.Values)
            {
                handler.OnDeviceConnecting();
            }

            MasterLogger.Info(this.deviceID, $"Starting new session for device {this.deviceID}", nameof(DoNewSessionDetectedInitialWork));

            // Timing data is kept for a probable reconnection and cleared only for a device that
            // is assumed to have restarted.
            if (probablyJustAReconnectionWithoutRestart == false)
                StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.ClearAllDataForDevice(this.deviceID);

            this.QueueUpSettingPreFetchAndDelayedUpdates();
            this.SettingWasJustUpdated();
            // SettingWasJustUpdated will call DoDeviceNowReadyWork when all our settings are in to actually get the device ready
        }

        /// <summary>
        /// Sets Connected first, then lets every role handler start its session work.
        /// </summary>
        public void DoDeviceNowReadyWork()
        {
            MasterLogger.Info(deviceID, $"Device {this.deviceID} is ready", nameof(DoDeviceNowReadyWork));
            deviceStatusPrivate = DeviceStatus.Connected;

            foreach (var handler in this.hanlderByRole.Values)
            {
                handler.OnNewDeviceSessionStarted();
            }
        }

        public void ClearAllLocalSettings()
        {
            lock (this)
            {
                // This empties only the in-memory storage, and nothing is saved here.
                localDeviceSettingsStorage.Clear();
            }
        }

        /// <summary>
        /// Returns false only when onlyAdd is set and the key exists. An identical value returns
        /// true without saving, and any other change saves the definition.
        /// </summary>
        public bool AddOrUpdateDelayedRemoteSetting(string subscriptionName, string newDataJSON, bool onlyAdd = false)
        {
            // Locking the dictionary makes the check and the write atomic against
            // RemoveDelayedRemoteSetting, which takes the same lock.
            lock (delayedRemoteSettingUpdates)
            {
                if (delayedRemoteSettingUpdates.ContainsKey(subscriptionName))
                {
                    if (onlyAdd) return false;
                    if (delayedRemoteSettingUpdates[subscriptionName] == newDataJSON) return true;
                    delayedRemoteSettingUpdates[subscriptionName] = newDataJSON;
                    StaticData.gameEnvironmentHandler.SaveDefinition();
                    return true;
                }

                delayedRemoteSettingUpdates[subscriptionName] = newDataJSON;
                StaticData.gameEnvironmentHandler.SaveDefinition();
                return true;
            }
        }

        /// <summary>
        /// Removes the entry only while it still holds the given value, and saves the definition
        /// when it does. Returns whether anything was removed.
        /// </summary>
        public bool RemoveDelayedRemoteSetting(string subscriptionName, string subscriptionValueToEnsureIsCurrent)
        {
            lock (delayedRemoteSettingUpdates)
            {
                if (delayedRemoteSettingUpdates.ContainsKey(subscriptionName) && delayedRemoteSettingUpdates[subscriptionName] == subscriptionValueToEnsureIsCurrent)
                {
                    delayedRemoteSettingUpdates.Remove(subscriptionName, out string? dummy);
                    StaticData.gameEnvironmentHandler.SaveDefinition();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks type, id and liveness first, and throws on any mismatch before anything changes.
        /// The IMU calibration is then applied to every device type, and magnetic data only to RX,
        /// RXDepth and TX types.
        /// </summary>
        public void ApplyFinalCalibrationValues(DeviceFinalCalibrationData finalCalibData)
        {
            if (finalCalibData.deviceType != this.deviceType)
                throw new Exception($"Device {this.deviceID} tried to apply final calibration data for a different device type ({finalCalibData.deviceType})");

            if (finalCalibData.deviceID != this.deviceID)
                throw new Exception($"Device {this.deviceID} tried to apply final calibration data for a different device ID ({finalCalibData.deviceID})");

            if (this.commonRoleHandler.IsAlive() == false)
                throw new Exception($"Device {this.deviceID} is not alive");

            this.tracking_RoleHandler.AccelCalibration.SubmitChanges(finalCalibData.newAccelCalibration);
            this.tracking_RoleHandler.GyroCalibration.SubmitChanges(finalCalibData.newGyroCalibration);
            // Dynamic calibration is cleared after the new static calibration is submitted.
            this.tracking_RoleHandler.ClearDynamicCalibration();

            if (this.deviceType == DeviceType.RX || this.deviceType == DeviceType.RXDepth)
            {
                // If the handler is missing or of another class, the magnetic part is skipped
                // without an error.
                if (this.hanlderByRole.GetValueOrDefault(CalnoNor.DeviceHandler.MagneticReceiver) is MagneticReceiverRoleHandler magReceiverHandler)
                {
                    // Calibration objects are serialized to JSON because this settings call takes
                    // the new value as JSON and saves it.
                    StaticData.gameEnvironmentHandler.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON<RXMagneticCalibrationData>(magReceiverHandler.RXmagCalibration, JsonConvert.SerializeObject(finalCalibData.newRXCalibration));
                    StaticData.gameEnvironmentHandler.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON<RXPhaseCalibration>(magReceiverHandler.RXphaseCalibration, JsonConvert.SerializeObject(finalCalibData.newRXHWPhaseCalibration));
                }
            }
            else if (this.deviceType == DeviceType.TX)
            {
                if (this.hanlderByRole.GetValueOrDefault(CalnoNor.DeviceHandler.Emitter) is EmmiterRoleHandler magEmiterHandler)
                {
                    StaticData.gameEnvironmentHandler.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON<TXMagneticCalibrationData>(magEmiterHandler.TXmagCalibration, JsonConvert.SerializeObject(finalCalibData.newTXCalibration));
                    StaticData.gameEnvironmentHandler.deviceSettingsHandler.SetSubscriptionValueAndSaveSettingFromJSON<TXPhaseCalibration>(magEmiterHandler.TXphaseCalibration, JsonConvert.SerializeObject(finalCalibData.newTXHWPhaseCalibration));
                }
            }
        }
    }
}
