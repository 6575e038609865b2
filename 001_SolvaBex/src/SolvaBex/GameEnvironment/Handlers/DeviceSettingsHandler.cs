/*
 * Keeps device settings and their subscription objects in step by running two background queues:
 * one reads setting values into subscriptions, the other writes new JSON values out to the device
 * or to local storage. Remote settings reach the device as compact semicolon-separated text
 * through GET_SETTING and SET_SETTING messages. Local settings stay as JSON in the device's
 * localDeviceSettingsStorage, and SaveDefinition persists them. SerializeMasterObject and
 * DeserializeMasterObjectIntoSubscription convert between the two text forms, and the JSON helpers
 * update the in-memory value. Nothing is processed until Initialize starts the workers. The
 * workers report progress through each SubscriptionInfo's lastTimeUpdated and statusError and
 * through the device's delayed remote setting records.
 */
using SolvaBex.DeviceCommunication.RoleHandlers;
using CalnoNor;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading;

namespace SolvaBex.GameEnvironment.Handlers
{
    /// <summary>
    /// Callers only enqueue through the public Queue and Modify methods; the two worker threads
    /// drain those queues, so calls return before any device is contacted.
    /// </summary>
    public class DeviceSettingsHandler
    {
        /// <summary>
        /// Pending reads. Each entry carries its own retry budget, and
        /// QueueSettingRequestIfNeccessary skips adding a second entry for the same device ID and
        /// subscription name while one is already waiting.
        /// </summary>
        private ConcurrentQueue<OngoingSettingRequest> settingsToRequest = new ConcurrentQueue<OngoingSettingRequest>();
        /// <summary>
        /// Pending writes, coalesced to one entry per device ID and subscription name. Both writers
        /// and the worker lock on this queue itself.
        /// </summary>
        private ConcurrentQueue<OngoingSettingUpdate> remoteSettingsToUpdate = new ConcurrentQueue<OngoingSettingUpdate>();
        /// <summary>
        /// Both thread fields are assigned only in Initialize.
        /// </summary>
        private Thread settingsRequestThread;
        private Thread remoteSettingsUpdateThread;
        private GameEnvironmentHandler gameEnvironmentHandler;

        /// <summary>
        /// With retriesLeft starting at 3, a read that keeps timing out is attempted at 3, 2, 1 and
        /// 0 retries left, which makes four sends before the read is marked errored.
        /// </summary>
        private class OngoingSettingRequest
        {
            public SubscriptionInfo objectInfo;
            public int retriesLeft = 3;
        }

        /// <summary>
        /// newJSONData can be replaced while the entry is still queued, so the worker always writes
        /// the latest value given for that setting.
        /// </summary>
        private class OngoingSettingUpdate
        {
            public SubscriptionInfo objectInfo;
            public string newJSONData;
            public int retriesLeft = 3;
        }

        enum SettingSource
        {
            Local,
            Remote,
        }

        /// <summary>
        /// Only stores the handler; no threads run until Initialize is called.
        /// </summary>
        public DeviceSettingsHandler(GameEnvironmentHandler gameEnvironmentHandler)
        {
            this.gameEnvironmentHandler = gameEnvironmentHandler;
        }

        /// <summary>
        /// Both threads are background threads, so they never keep the process alive. Each call
        /// starts another pair of threads that read the same two queues.
        /// </summary>
        public void Initialize()
        {
            settingsRequestThread = new Thread(SettingsRequestWorker);
            settingsRequestThread.IsBackground = true;
            settingsRequestThread.Start();

            remoteSettingsUpdateThread = new Thread(RemoteSettingsUpdateWorker);
            remoteSettingsUpdateThread.IsBackground = true;
            remoteSettingsUpdateThread.Start();
        }

        /// <summary>
        /// Decides whether a read is due. A local setting is read once, only while lastTimeUpdated
        /// is still MinValue. MarkAsComplete and MarkAsErrored both set that timestamp, so a local
        /// read that failed is not requested again by this check. A remote setting updated at time
        /// t returns false at t+1.5s and true at t+2.1s. Every other item type returns false.
        /// </summary>
        private bool ShouldSettingObjectBeRequested(SubscriptionInfo objectInfo)
        {
            if (objectInfo.attrData.type == SubscribableItemType.LocalSetting)
            {
                // Request local setting
                return objectInfo.lastTimeUpdated == DateTime.MinValue;
            }

            if (objectInfo.attrData.type != SubscribableItemType.RemoteSetting)
            {
                return false;
            }

            // Cooldown for remote setting requests (2 secs)
            return (DateTime.UtcNow - objectInfo.lastTimeUpdated) > TimeSpan.FromSeconds(2);
        }

        /// <summary>
        /// Throws if the item is not a remote setting or its device is unknown, then returns right
        /// away; the actual write happens later on the update worker. The device is looked up
        /// through StaticData.gameEnvironmentHandler.
        /// </summary>
        public void ModifyRemoteSettingJSONAsyncWhenPossible(SubscriptionInfo objectInfo, string newDataJSON)
        {
            if (objectInfo.attrData.type != SubscribableItemType.RemoteSetting)
            {
                throw new Exception("Tried to ModifyRemoteSettingsAsync a setting that is not a remote setting. Subscription path: " + objectInfo.subscriptionPath);
            }

            if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(objectInfo.deviceID, out var device))
            {
                throw new Exception($"Could not find device with ID {objectInfo.deviceID} when trying to modify remote setting {objectInfo.subscriptionPath}");
            }

            // The delayed record is added before the write is queued, so it exists while the value
            // waits. The update worker's no-change path and a successful SaveSetting are the
            // places that call RemoveDelayedRemoteSetting.
            device.AddOrUpdateDelayedRemoteSetting(objectInfo.subscriptionName, newDataJSON, false);
            QueueRemoteSettingUpdate(objectInfo, newDataJSON);
        }

        /// <summary>
        /// Coalesces writes. If an entry for the same device ID and subscription name is still
        /// queued, only its JSON is replaced, so it keeps its place in the queue. For example,
        /// queuing A=1 and then A=2 before the worker runs produces a single write of 2.
        /// </summary>
        public void QueueRemoteSettingUpdate(SubscriptionInfo objectInfo, string newDataJSON)
        {
            // The worker takes this same lock around TryDequeue, so the search-and-overwrite never
            // interleaves with a dequeue. An update that arrives after its entry was taken is
            // queued as a new entry instead of changing the one being processed.
            lock (remoteSettingsToUpdate)
            {
                var existingQueue = remoteSettingsToUpdate.FirstOrDefault(p => p.objectInfo.deviceID == objectInfo.deviceID && p.objectInfo.subscriptionName == objectInfo.subscriptionName);
                if (existingQueue != null)
                {
                    existingQueue.newJSONData = newDataJSON;
                    MasterLogger.Info($"Overwriting remote setting update for {objectInfo.subscriptionPath} on device {objectInfo.deviceID} ({objectInfo.attrData.type}) with new data {newDataJSON}", "QueueRemoteSettingUpdate");
                    return;
                }

                MasterLogger.Info($"Queueing remote setting update for {objectInfo.subscriptionPath} on device {objectInfo.deviceID} ({objectInfo.attrData.type})", "QueueRemoteSettingUpdate");
                remoteSettingsToUpdate.Enqueue(new OngoingSettingUpdate
                {
                    objectInfo = objectInfo,
                    newJSONData = newDataJSON,
                });
            }
        }

        /// <summary>
        /// The cooldown rule in ShouldSettingObjectBeRequested runs first. The duplicate check then
        /// compares device ID and subscription name, and a request that was re-enqueued for a retry
        /// counts as already queued.
        /// </summary>
        public void QueueSettingRequestIfNeccessary(SubscriptionInfo objectInfo)
        {
            if (!ShouldSettingObjectBeRequested(objectInfo))
            {
                return;
            }

            if (!settingsToRequest.Any(p => p.objectInfo.deviceID == objectInfo.deviceID && p.objectInfo.subscriptionName == objectInfo.subscriptionName))
            {
                MasterLogger.Debug($"Queueing setting request for {objectInfo.subscriptionPath} on device {objectInfo.deviceID} ({objectInfo.attrData.type})", "QueueSettingRequestIfNeccessary");
                settingsToRequest.Enqueue(new OngoingSettingRequest { objectInfo = objectInfo });
            }
            else
            {
                MasterLogger.Info($"Setting request for {objectInfo.subscriptionPath} on device {objectInfo.deviceID} is already queued. Skipping it", "QueueSettingRequestIfNeccessary");
            }
        }

        /// <summary>
        /// Runs forever, polling every 100 ms. For each entry it checks that the device exists and
        /// is connected, skips the write when the value already serializes to the same JSON, and
        /// otherwise writes through SetSubscriptionValueAndSaveSettingFromJSON. An entry that fails
        /// or is cancelled is dropped, not re-queued.
        /// </summary>
        public void RemoteSettingsUpdateWorker()
        {
            while (true)
            {
                try
                {
                    OngoingSettingUpdate request = null;
                    do
                    {
                        // IsEmpty is checked without the lock so an idle poll does not take it;
                        // TryDequeue inside the lock makes the real decision.
                        if (!remoteSettingsToUpdate.IsEmpty)
                        {
                            lock (remoteSettingsToUpdate)
                            {
                                if (remoteSettingsToUpdate.TryDequeue(out request))
                                {
                                    // Leaves the do-while loop with request set and skips the
                                    // sleep, so a backlog is drained without pauses.
                                    break;
                                }
                            }
                        }

                        Thread.Sleep(100);
                    }
                    while (request == null);

                    if (!gameEnvironmentHandler.TryGetDeviceByID(request.objectInfo.deviceID, out var device))
                    {
                        MasterLogger.Error($"Could not find device with ID {request.objectInfo.deviceID} when trying to update setting {request.objectInfo.subscriptionPath}", "RemoteSettingsUpdateWorker");
                        continue;
                    }

                    // Any status other than Connected cancels a remote write. For other item types
                    // the status is ignored. The cancelled entry is discarded.
                    if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected && request.objectInfo.attrData.type == SubscribableItemType.RemoteSetting)
                    {
                        MasterLogger.Warn($"Cancelling setting update because device with ID {request.objectInfo.deviceID} is offline when trying to update setting {request.objectInfo.subscriptionPath}", "RemoteSettingsUpdateWorker");
                        continue;
                    }

                    // Check if the setting is the current setting value in the device
                    if (JsonConvert.SerializeObject(request.objectInfo.underlyingObject.GetValue()) == request.newJSONData)
                    {
                        // The check is plain string equality between the default JsonConvert
                        // output and the queued text. A current 1.5f gives "1.5", which matches
                        // "1.5" but not "1.50"; the latter still goes on to be written.
                        MasterLogger.Info($"Setting {request.objectInfo.subscriptionPath} on device {request.objectInfo.deviceID} already has the value {request.newJSONData}. No need to update it", "RemoteSettingsUpdateWorker");
                        // Nothing will be sent, so the device's delayed record for this value is
                        // cleared here.
                        device.RemoveDelayedRemoteSetting(request.objectInfo.subscriptionName, request.newJSONData);
                        continue;
                    }

                    // For remote settings this blocks on the SET_SETTING round trip. Any
                    // exception, such as a timeout or a disconnected device, goes to the catch
                    // below, which drops the entry.
                    SetSubscriptionValueAndSaveSettingFromJSON(request.objectInfo, request.newJSONData);
                }
                catch (Exception ex)
                {
                    MasterLogger.Error($"Exception in settings update worker: {ex}", "RemoteSettingsUpdateWorker");
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Runs forever, polling every 200 ms. For each request it finds the device, fetches the
        /// raw value by item type, applies it to the subscription and marks the request complete.
        /// Timeouts are retried by re-enqueueing while retries remain. Other failures, and timeouts
        /// once retries run out, call MarkAsErrored.
        /// </summary>
        public void SettingsRequestWorker()
        {
            while (true)
            {
                try
                {
                    // When the queue is empty the thread sleeps 200 ms and then checks again.
                    if (!settingsToRequest.TryDequeue(out OngoingSettingRequest request))
                    {
                        Thread.Sleep(200);
                        continue;
                    }

                    if (!gameEnvironmentHandler.TryGetDeviceByID(request.objectInfo.deviceID, out var device))
                    {
                        MasterLogger.Error($"Could not find device with ID {request.objectInfo.deviceID} when trying to request setting {request.objectInfo.subscriptionPath}", "SettingsRequestWorker");
                        continue;
                    }

                    // Only the Offline status cancels a read here, while the update worker
                    // requires Connected. A cancelled read is neither completed nor errored, so
                    // lastTimeUpdated does not change and the remote cooldown lets it be queued
                    // again straight away.
                    if (device.Status == GameEnvironmentDevice.DeviceStatus.Offline && request.objectInfo.attrData.type == SubscribableItemType.RemoteSetting)
                    {
                        MasterLogger.Warn($"Cancelling setting request because device with ID {request.objectInfo.deviceID} is offline when trying to request setting {request.objectInfo.subscriptionPath}", "SettingsRequestWorker");
                        continue;
                    }

                    // Starts empty so that every path not assigning a value ends up in the "not
                    // updated" branch below.
                    string newData = "";
                    switch (request.objectInfo.attrData.type)
                    {
                        case SubscribableItemType.LocalSetting:
                            // When the key is missing, the request is still marked complete
                            // further down without changing the object, which stops a local
                            // setting from being requested again.
                            if (!device.localDeviceSettingsStorage.TryGetValue(request.objectInfo.subscriptionName, out newData))
                            {
                                MasterLogger.Info($"Could not find local setting {request.objectInfo.subscriptionName} for device {request.objectInfo.deviceID}. No change will be done to the object.", "SettingsRequestWorker");
                            }
                            break;
                        case SubscribableItemType.RemoteSetting:
                            // The payload is the setting name in UTF-8, with a 1-second timeout. A
                            // false result is logged as the device not answering in time.
                            if (!device.SendMessageAndAwaitResponse(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_GET_SETTING, Encoding.UTF8.GetBytes(request.objectInfo.subscriptionName)), out DeviceResponseCode respCode, out bool respExists, out DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 1))
                            {
                                // A retry goes to the back of the queue, so other requests are
                                // served between attempts.
                                if (request.retriesLeft > 0)
                                {
                                    MasterLogger.Warn($"Failed to send setting request (device didn't answer in time) for {request.objectInfo.subscriptionName} on device {request.objectInfo.deviceID}. Re-enqueueing the request", "SettingsRequestWorker");
                                    request.retriesLeft--;
                                    settingsToRequest.Enqueue(request);
                                }
                                else
                                {
                                    MasterLogger.Error($"Failed to get setting value for {request.objectInfo.subscriptionName} on device {request.objectInfo.deviceID}. Device didn't answer in time and no retries left. Setting will have its value unchanged", "SettingsRequestWorker");
                                    MarkAsErrored(request, device);
                                }
                                continue;
                            }
                            else
                            {
                                // A reply with a non-OK code or no body is treated as final and is
                                // not retried.
                                if (respCode != DeviceResponseCode.OK || !respExists)
                                {
                                    MasterLogger.Error($"Failed to get setting value for {request.objectInfo.subscriptionName} on device {request.objectInfo.deviceID}. Response code: {respCode} RespExists: {respExists}. Setting will have its value unchanged", "SettingsRequestWorker");
                                    MarkAsErrored(request, device);
                                    continue;
                                }

                                // The reply body is the compact semicolon text that
                                // DeserializeMasterObjectIntoSubscription parses.
                                newData = Encoding.UTF8.GetString(response.messageData.ToArray());
                            }

                            break;
                        default:
                            MasterLogger.Error("Tried to request a setting that is not a setting. Subscription path: " + request.objectInfo.subscriptionName, "SettingsRequestWorker");
                            MarkAsErrored(request, device);
                            continue;
                    }

                    // An empty or null value leaves the object unchanged but still ends with
                    // MarkAsComplete. That starts the remote cooldown, and for a local setting it
                    // means no further requests.
                    if (!string.IsNullOrEmpty(newData))
                    {
                        if (request.objectInfo.attrData.type == SubscribableItemType.RemoteSetting)
                        {
                            var currentValue = request.objectInfo.underlyingObject.GetValue();
                            // A parse failure here marks the request errored. An exception that
                            // escapes elsewhere goes to the outer catch instead, which marks
                            // nothing.
                            try
                            {
                                // Remote replies are in the compact text format, not JSON. A parse
                                // failure is logged and the request is marked errored.
                                DeserializeMasterObjectIntoSubscription(newData, request.objectInfo);
                            }
                            catch (Exception ex)
                            {
                                MasterLogger.Error($"Failed to deserialize setting value for {request.objectInfo.subscriptionPath} on device {request.objectInfo.deviceID}. Exception: {ex}", "SettingsRequestWorker");
                                MarkAsErrored(request, device);
                                continue;
                            }
                        }
                        else
                        {
                            // Local storage holds JSON.
                            SubmitJSONValue(newData, request.objectInfo);
                        }

                        MasterLogger.Info($"Setting {request.objectInfo.subscriptionPath} on device {request.objectInfo.deviceID} was updated with value {newData}", "SettingsRequestWorker");
                    }
                    else
                    {
                        MasterLogger.Info($"Setting {request.objectInfo.subscriptionPath} on device {request.objectInfo.deviceID} was not updated because the setting value was null or empty", "SettingsRequestWorker");
                    }

                    // Reached after a successful update or an empty value. It clears statusError
                    // and stamps lastTimeUpdated.
                    MarkAsComplete(request, device);
                }
                catch (Exception ex)
                {
                    // The dequeued request is dropped without being marked, and the one-second
                    // pause stops a repeating fault from spinning the loop.
                    MasterLogger.Error($"Exception in settings request worker: {ex}", "SettingsRequestWorker");
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Convenience overload that uses the subscription object's SubscriptionInfo.
        /// </summary>
        public void SetSubscriptionValueAndSaveSettingFromJSON<T>(Subscribable<T> subscriptionObject, string newDataJSON)
        {
            SetSubscriptionValueAndSaveSettingFromJSON(subscriptionObject.GetSubscriptionInfo(), newDataJSON);
        }

        /// <summary>
        /// Saves first and updates the in-memory value second, so if SaveSetting throws (device not
        /// connected, timeout, data over 200 characters) the subscription keeps its old value. For
        /// a remote setting the JSON is converted into the current value's type and then into
        /// compact text. For example, a Vector3 given {"X":1,"Y":2,"Z":3} becomes "1;2;3", and the
        /// device receives "name=1;2;3".
        /// </summary>
        public void SetSubscriptionValueAndSaveSettingFromJSON(SubscriptionInfo subscriptionInfo, string newDataJSON)
        {
            if (subscriptionInfo.attrData.type == SubscribableItemType.RemoteSetting)
            {
                SaveSetting(subscriptionInfo.deviceID, subscriptionInfo.attrData.type, subscriptionInfo.subscriptionName, SerializeMasterObject(DeserializeMasterObjectFromJSON(newDataJSON, subscriptionInfo)));
            }
            else if (subscriptionInfo.attrData.type == SubscribableItemType.LocalSetting)
            {
                SaveSetting(subscriptionInfo.deviceID, subscriptionInfo.attrData.type, subscriptionInfo.subscriptionName, newDataJSON);
            }

            // Runs for every item type, including ones that matched neither branch above and were
            // therefore not saved.
            SubmitJSONValue(newDataJSON, subscriptionInfo);
        }

        /// <summary>
        /// The target type is the runtime type of the current value. A null current value falls
        /// back to typeof(object), which gives Json.NET's loosely typed result.
        /// </summary>
        private object DeserializeMasterObjectFromJSON(string newDataJSON, SubscriptionInfo subscriptionInfo)
        {
            return JsonConvert.DeserializeObject(newDataJSON, subscriptionInfo.underlyingObject.GetValue()?.GetType() ?? typeof(object));
        }

        private void SubmitJSONValue(string newDataJSON, SubscriptionInfo subscriptionInfo)
        {
            // Value types, strings and arrays are replaced with a freshly deserialized value.
            // Other reference types are populated in place so that existing references to the
            // object see the new data; that needs a non-null current value.
            var currentType = subscriptionInfo.underlyingObject.GetValue()?.GetType();
            // A null current value takes the else branch, where UpdateMasterObjectWithJSON throws.
            // Arrays are replaced with a new instance here, whereas
            // DeserializeMasterObjectIntoSubscription fills existing arrays in place.
            if (currentType != null && (currentType.IsValueType || currentType == typeof(string) || currentType.IsArray))
            {
                subscriptionInfo.underlyingObject.SubmitChanges(DeserializeMasterObjectFromJSON(newDataJSON, subscriptionInfo));
            }
            else
            {
                UpdateMasterObjectWithJSON(newDataJSON, subscriptionInfo);
                // The no-argument SubmitChanges follows an in-place edit, the same pattern this
                // class uses after every mutation of an existing object.
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
        }

        /// <summary>
        /// PopulateObject writes only the members present in the JSON onto the existing instance;
        /// members missing from the JSON keep their current values.
        /// </summary>
        private void UpdateMasterObjectWithJSON(string newDataJSON, SubscriptionInfo subscriptionInfo)
        {
            var currentValue = subscriptionInfo.underlyingObject.GetValue();
            if (currentValue == null)
            {
                throw new Exception("Tried to update a null object with JSON. Creating the object instead of updating it. Path: " + subscriptionInfo.subscriptionPath);
            }

            JsonConvert.PopulateObject(newDataJSON, currentValue);
        }

        /// <summary>
        /// Parses the compact text that SerializeMasterObject produces, choosing the format by the
        /// runtime type of the current value. A null current value leaves objType null and reaches
        /// the unsupported-type exception. Scalars and structs are submitted as new values, while
        /// arrays and class instances are modified in place and then submitted. The parsing methods
        /// use the current culture, as ToString does on the serializing side.
        /// </summary>
        private void DeserializeMasterObjectIntoSubscription(string newData, SubscriptionInfo subscriptionInfo)
        {
            var objType = subscriptionInfo?.underlyingObject?.GetValue()?.GetType();
            if (objType == typeof(float))
            {
                subscriptionInfo.underlyingObject.SubmitChanges(float.Parse(newData));
            }
            else if (objType == typeof(int))
            {
                subscriptionInfo.underlyingObject.SubmitChanges(int.Parse(newData));
            }
            else if (objType == typeof(string))
            {
                subscriptionInfo.underlyingObject.SubmitChanges(newData);
            }
            else if (objType == typeof(bool))
            {
                // bool.Parse reads "True" or "False" without regard to case, matching
                // bool.ToString in the serializer; "1" would throw.
                subscriptionInfo.underlyingObject.SubmitChanges(bool.Parse(newData));
            }
            else if (objType == typeof(Quaternion))
            {
                // Parts are read in X;Y;Z;W order. Fewer than four parts throw an index exception,
                // which the request worker turns into an errored request.
                var splitData = newData.Split(';');

                Quaternion obj = new Quaternion();
                obj.X = float.Parse(splitData[0]);
                obj.Y = float.Parse(splitData[1]);
                obj.Z = float.Parse(splitData[2]);
                obj.W = float.Parse(splitData[3]);

                subscriptionInfo.underlyingObject.SubmitChanges(obj);
            }
            else if (objType == typeof(float[]))
            {
                // The loop runs over the existing array's length, so extra parts are ignored. Too
                // few parts throw after the earlier elements have already been overwritten.
                var splitData = newData.Split(';');

                var arr = (float[])subscriptionInfo.underlyingObject.GetValue();
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = float.Parse(splitData[i]);
                }
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(int[]))
            {
                // Same length rule as the float array above.
                var splitData = newData.Split(';');

                var arr = (int[])subscriptionInfo.underlyingObject.GetValue();
                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = int.Parse(splitData[i]);
                }
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(Vector2))
            {
                // Two parts, X then Y; any further parts are ignored.
                var splitData = newData.Split(';');

                var obj = new Vector2();
                obj.X = float.Parse(splitData[0]);
                obj.Y = float.Parse(splitData[1]);

                subscriptionInfo.underlyingObject.SubmitChanges(obj);
            }
            else if (objType == typeof(Vector3))
            {
                // Three parts, X, Y and Z, in that order.
                var splitData = newData.Split(';');

                var obj = new Vector3();
                obj.X = float.Parse(splitData[0]);
                obj.Y = float.Parse(splitData[1]);
                obj.Z = float.Parse(splitData[2]);

                subscriptionInfo.underlyingObject.SubmitChanges(obj);
            }
            else if (objType == typeof(bool[]))
            {
                // The length must match exactly, and this is checked before any element changes.
                // Each part must be an integer, and only 1 counts as true, so "1;0;2" gives true,
                // false, false.
                var splitData = newData.Split(';');

                var arr = (bool[])subscriptionInfo.underlyingObject.GetValue();

                if (arr.Length != splitData.Length)
                {
                    throw new Exception("Length of bool array does not match the length of the new data");
                }

                for (int i = 0; i < arr.Length; i++)
                {
                    arr[i] = int.Parse(splitData[i]) == 1;
                }
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(Pose))
            {
                // Seven parts: position X, Y and Z, then rotation X, Y, Z and W. The serializer
                // uses "as Pose", so Pose is a class and is modified in place.
                var splitData = newData.Split(';');
                var obj = (Pose)subscriptionInfo.underlyingObject.GetValue();
                obj.position.X = float.Parse(splitData[0]);
                obj.position.Y = float.Parse(splitData[1]);
                obj.position.Z = float.Parse(splitData[2]);
                obj.rotation.X = float.Parse(splitData[3]);
                obj.rotation.Y = float.Parse(splitData[4]);
                obj.rotation.Z = float.Parse(splitData[5]);
                obj.rotation.W = float.Parse(splitData[6]);
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(AccelCalibrationData))
            {
                // Twenty-one parts in the serializer's order: indices 0 to 8 are the sensitivities
                // and crosstalk terms, 9 to 11 the biases, 12 to 17 temperature c1 and c2, and 18
                // to 20 the nonlinearity terms.
                var splitData = newData.Split(';');
                var obj = (AccelCalibrationData)subscriptionInfo.underlyingObject.GetValue();
                obj.SensitivityX = float.Parse(splitData[0]);
                obj.CrosstalkXY = float.Parse(splitData[1]);
                obj.CrosstalkXZ = float.Parse(splitData[2]);
                obj.CrosstalkYX = float.Parse(splitData[3]);
                obj.SensitivityY = float.Parse(splitData[4]);
                obj.CrosstalkYZ = float.Parse(splitData[5]);
                obj.CrosstalkZX = float.Parse(splitData[6]);
                obj.CrosstalkZY = float.Parse(splitData[7]);
                obj.SensitivityZ = float.Parse(splitData[8]);
                obj.BiasX = float.Parse(splitData[9]);
                obj.BiasY = float.Parse(splitData[10]);
                obj.BiasZ = float.Parse(splitData[11]);
                obj.temperatureCalibration.c1.X = float.Parse(splitData[12]);
                obj.temperatureCalibration.c1.Y = float.Parse(splitData[13]);
                obj.temperatureCalibration.c1.Z = float.Parse(splitData[14]);
                obj.temperatureCalibration.c2.X = float.Parse(splitData[15]);
                obj.temperatureCalibration.c2.Y = float.Parse(splitData[16]);
                obj.temperatureCalibration.c2.Z = float.Parse(splitData[17]);
                obj.NonLinearityX = float.Parse(splitData[18]);
                obj.NonLinearityY = float.Parse(splitData[19]);
                obj.NonLinearityZ = float.Parse(splitData[20]);
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(GyroCalibrationData))
            {
                // The same first eighteen parts as the accelerometer layout, without the
                // nonlinearity terms.
                var splitData = newData.Split(';');
                var obj = (GyroCalibrationData)subscriptionInfo.underlyingObject.GetValue();
                obj.SensitivityX = float.Parse(splitData[0]);
                obj.CrosstalkXY = float.Parse(splitData[1]);
                obj.CrosstalkXZ = float.Parse(splitData[2]);
                obj.CrosstalkYX = float.Parse(splitData[3]);
                obj.SensitivityY = float.Parse(splitData[4]);
                obj.CrosstalkYZ = float.Parse(splitData[5]);
                obj.CrosstalkZX = float.Parse(splitData[6]);
                obj.CrosstalkZY = float.Parse(splitData[7]);
                obj.SensitivityZ = float.Parse(splitData[8]);
                obj.BiasX = float.Parse(splitData[9]);
                obj.BiasY = float.Parse(splitData[10]);
                obj.BiasZ = float.Parse(splitData[11]);
                obj.temperatureCalibration.c1.X = float.Parse(splitData[12]);
                obj.temperatureCalibration.c1.Y = float.Parse(splitData[13]);
                obj.temperatureCalibration.c1.Z = float.Parse(splitData[14]);
                obj.temperatureCalibration.c2.X = float.Parse(splitData[15]);
                obj.temperatureCalibration.c2.Y = float.Parse(splitData[16]);
                obj.temperatureCalibration.c2.Z = float.Parse(splitData[17]);
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(TXMagneticCalibrationData))
            {
                var splitData = newData.Split(';').Select(p => double.Parse(p.Trim())).ToArray();
                var obj = subscriptionInfo.underlyingObject.GetValue() as TXMagneticCalibrationData;
                obj.UpdateDataFromDoubleArray(splitData);
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(RXMagneticCalibrationData))
            {
                // The serializer writes these as doubles with five decimals; here they are read
                // back as floats.
                var splitData = newData.Split(';').Select(p => float.Parse(p.Trim())).ToArray();
                var obj = subscriptionInfo.underlyingObject.GetValue() as RXMagneticCalibrationData;
                obj.UpdateDataFromFloatArrayComplete(splitData);
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if(objType == typeof(IMURuntimeCalibrationData))
            {
                // Accepts either one value or five. With one value, only gravity is set, the gyro
                // bias is reset to zero and the flag is left alone. With five,
                // "1.00000;0.1;0.2;0.3;1" enables the flag because its last value equals 1. Two to
                // four values throw after gravity has already been set.
                var splitData = newData.Split(';').Select(p => float.Parse(p.Trim())).ToArray();
                var obj = subscriptionInfo.underlyingObject.GetValue() as IMURuntimeCalibrationData;
                obj.gravityMultiplier = splitData[0];
                if (splitData.Length > 1)
                {
                    obj.extraGyroBias.X = splitData[1];
                    obj.extraGyroBias.Y = splitData[2];
                    obj.extraGyroBias.Z = splitData[3];
                    obj.runtimeStaticCalibrationEnabled = splitData[4] == 1;
                }
                else
                {
                    obj.extraGyroBias = Vector3.Zero;
                }
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(RXPhaseCalibration))
            {
                var splitData = newData.Split(';').Select(p => float.Parse(p.Trim())).ToArray();
                var obj = subscriptionInfo.underlyingObject.GetValue() as RXPhaseCalibration;
                // The count is checked before any field is written, so a wrong length leaves the
                // object untouched.
                if(splitData.Length != 8)
                {
                    throw new Exception("RXPhaseCalibration format is invalid");
                }
                obj.phaseC2_F1 = splitData[0];
                obj.phaseC2_F2 = splitData[1];
                obj.phaseC2_F3 = splitData[2];
                obj.phaseC3_F1 = splitData[3];
                obj.phaseC3_F2 = splitData[4];
                obj.phaseC3_F3 = splitData[5];
                obj.freq1Offset = splitData[6];
                obj.freq2Offset = splitData[7];
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else if (objType == typeof(TXPhaseCalibration))
            {
                var splitData = newData.Split(';').Select(p => float.Parse(p.Trim())).ToArray();
                var obj = subscriptionInfo.underlyingObject.GetValue() as TXPhaseCalibration;
                // Exactly two values are required: the frequency 1 offset, then the frequency 2
                // offset.
                if (splitData.Length != 2)
                {
                    throw new Exception("TXPhaseCalibration format is invalid");
                }
                obj.freq1Offset = splitData[0];
                obj.freq2Offset = splitData[1];
                subscriptionInfo.underlyingObject.SubmitChanges();
            }
            else
            {
                // Also reached when the current value is null.
                throw new Exception("Unsupported type for deserialization");
            }
        }

        /// <summary>
        /// A local setting is written into the device's storage and then the whole definition is
        /// saved. A remote setting is sent as "name=data" in a SET_SETTING message with a 1-second
        /// timeout, but only while the device is Connected. On success the delayed record is
        /// cleared and the device is notified. Every failure throws to the caller.
        /// </summary>
        public void SaveSetting(uint deviceID, SubscribableItemType itemType, string settingName, string newData)
        {
            MasterLogger.Info($"Saving setting {settingName} (type={itemType}) (data={newData})", "SaveSetting");

            if (!gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
            {
                throw new Exception($"Could not find device with ID {deviceID} when trying to save setting {settingName}");
            }

            if (itemType == SubscribableItemType.LocalSetting)
            {
                device.localDeviceSettingsStorage[settingName] = newData;
                gameEnvironmentHandler.SaveDefinition();
            }
            else if (itemType == SubscribableItemType.RemoteSetting)
            {
                // The limit applies to the data alone, without the "name=" prefix. A 201-character
                // value is rejected before any message is sent.
                if (newData.Length > 200)
                {
                    throw new Exception($"Setting data for {settingName} is too long ({newData.Length} characters). Maximum length is 200 characters.");
                }

                if (device.Status == GameEnvironmentDevice.DeviceStatus.Connected)
                {
                    if (!device.SendMessageAndAwaitResponse(new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_SET_SETTING, Encoding.UTF8.GetBytes(settingName + "=" + newData)), out DeviceResponseCode respCode, out bool respExists, out DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 3))
                    {
                        throw new Exception($"Failed to set setting value for {settingName} on device {deviceID}. Device didn't answer in time");
                    }
                    else
                    {
                        // Only the response code is checked; whether the reply carries a body does
                        // not matter here.
                        if (respCode != DeviceResponseCode.OK)
                        {
                            throw new Exception($"Failed to set setting value for {settingName} on device {deviceID}. Response code: {respCode} RespExists: {respExists}");
                        }
                    }

                    MasterLogger.Info($"Setting {settingName} on device {deviceID} was updated with value {newData}", "SaveSetting");
                    device.RemoveDelayedRemoteSetting(settingName, newData);
                    device.SettingWasJustUpdated();
                }
                else
                {
                    throw new Exception($"Device {deviceID} is not connected. Cannot save remote setting {settingName} update");
                }
            }
            else
            {
                throw new Exception($"Tried to save a setting that is not a setting. Subscription path: {settingName}, type={itemType}");
            }
        }

        /// <summary>
        /// Produces the compact text that DeserializeMasterObjectIntoSubscription reads back. A
        /// null value gives "". The type checks run in order and the first match wins. Simple
        /// numbers use default ToString, while calibration types use fixed decimals. For example,
        /// Vector3(1, 2.5, -3) gives "1;2.5;-3" in a culture whose decimal separator is '.'.
        /// </summary>
        public string SerializeMasterObject(object value)
        {
            if (value == null)
            {
                return "";
            }

            if (value is float)
            {
                var obj = (float)value;
                return obj.ToString();
            }
            else if (value is int)
            {
                var obj = (int)value;
                return obj.ToString();
            }
            else if (value is string)
            {
                var obj = (string)value;
                return obj;
            }
            else if (value is bool)
            {
                var obj = (bool)value;
                // Gives "True" or "False", which bool.Parse reads back.
                return obj.ToString();
            }
            else if (value is Quaternion)
            {
                var obj = (Quaternion)value;
                return $"{obj.X};{obj.Y};{obj.Z};{obj.W}";
            }
            else if (value is float[])
            {
                var obj = value as float[];
                return string.Join(";", obj);
            }
            else if (value is int[])
            {
                var obj = value as int[];
                return string.Join(";", obj);
            }
            else if (value is Vector2)
            {
                var obj = (Vector2)value;
                return $"{obj.X};{obj.Y}";
            }
            else if (value is Vector3)
            {
                var obj = (Vector3)value;
                return $"{obj.X};{obj.Y};{obj.Z}";
            }
            else if (value is Pose)
            {
                var obj = value as Pose;
                return $"{obj.position.X};{obj.position.Y};{obj.position.Z};{obj.rotation.X};{obj.rotation.Y};{obj.rotation.Z};{obj.rotation.W}";
            }
            else if (value is bool[])
            {
                var arr = value as bool[];
                // Writes 1 and 0, for example {true, false} gives "1;0", matching the parser's
                // "equals 1" rule.
                return string.Join(";", arr.Select(p => p ? "1" : "0"));
            }
            else if (value is AccelCalibrationData)
            {
                var obj = (AccelCalibrationData)value;
                // f5 writes five decimals, so 1.0 becomes "1.00000". Biases and temperature terms
                // use f4 here, so 0.00004 is written as "0.0000".
                return $"{obj.SensitivityX:f5};{obj.CrosstalkXY:f5};{obj.CrosstalkXZ:f5};{obj.CrosstalkYX:f5};{obj.SensitivityY:f5};{obj.CrosstalkYZ:f5};{obj.CrosstalkZX:f5};{obj.CrosstalkZY:f5};{obj.SensitivityZ:f5};{obj.BiasX:f4};{obj.BiasY:f4};{obj.BiasZ:f4};{obj.temperatureCalibration.c1.X:f4};{obj.temperatureCalibration.c1.Y:f4};{obj.temperatureCalibration.c1.Z:f4};{obj.temperatureCalibration.c2.X:f4};{obj.temperatureCalibration.c2.Y:f4};{obj.temperatureCalibration.c2.Z:f4};{obj.NonLinearityX:f5};{obj.NonLinearityY:f5};{obj.NonLinearityZ:f5}";
            }
            else if (value is GyroCalibrationData)
            {
                var obj = (GyroCalibrationData)value;
                // Unlike the accelerometer, the gyro biases use f5.
                return $"{obj.SensitivityX:f5};{obj.CrosstalkXY:f5};{obj.CrosstalkXZ:f5};{obj.CrosstalkYX:f5};{obj.SensitivityY:f5};{obj.CrosstalkYZ:f5};{obj.CrosstalkZX:f5};{obj.CrosstalkZY:f5};{obj.SensitivityZ:f5};{obj.BiasX:f5};{obj.BiasY:f5};{obj.BiasZ:f5};{obj.temperatureCalibration.c1.X:f4};{obj.temperatureCalibration.c1.Y:f4};{obj.temperatureCalibration.c1.Z:f4};{obj.temperatureCalibration.c2.X:f4};{obj.temperatureCalibration.c2.Y:f4};{obj.temperatureCalibration.c2.Z:f4}";
            }
            else if (value is TXMagneticCalibrationData)
            {
                var obj = value as TXMagneticCalibrationData;
                return string.Join(";", obj.ToDoubleArray().Select(p => p.ToString("F5")));
            }
            else if (value is RXMagneticCalibrationData)
            {
                var obj = (value as RXMagneticCalibrationData);
                return string.Join(";", obj.ToDoubleArrayComplete().Select(p => p.ToString("F5")));
            }
            else if (value is IMURuntimeCalibrationData)
            {
                var obj = (value as IMURuntimeCalibrationData);
                // Always writes all five fields with the flag as 1 or 0, so the one-value form the
                // parser accepts is never produced here.
                return $"{obj.gravityMultiplier:f5};{obj.extraGyroBias.X:f5};{obj.extraGyroBias.Y:f5};{obj.extraGyroBias.Z:f5};{(obj.runtimeStaticCalibrationEnabled ? 1 : 0)}";
            }
            else if (value is RXPhaseCalibration)
            {
                var obj = (value as RXPhaseCalibration);
                // f3 writes three decimals, so 0.12345 becomes "0.123".
                return $"{obj.phaseC2_F1:f3};{obj.phaseC2_F2:f3};{obj.phaseC2_F3:f3};{obj.phaseC3_F1:f3};{obj.phaseC3_F2:f3};{obj.phaseC3_F3:f3};{obj.freq1Offset:f3};{obj.freq2Offset:f3}";
            }
            else if (value is TXPhaseCalibration)
            {
                var obj = (value as TXPhaseCalibration);
                return $"{obj.freq1Offset:f3};{obj.freq2Offset:f3}";
            }
            else
            {
                throw new Exception("Unsupported type for serialization");
            }
        }

        /// <summary>
        /// Stamping lastTimeUpdated starts the 2-second remote cooldown and ends any future local
        /// reads; SettingWasJustUpdated is then signalled on the device.
        /// </summary>
        private void MarkAsComplete(OngoingSettingRequest request, GameEnvironmentDevice device)
        {
            request.objectInfo.lastTimeUpdated = DateTime.UtcNow;
            request.objectInfo.statusError = false;
            device.SettingWasJustUpdated();
        }

        /// <summary>
        /// Uses the same timestamp as completion, so an errored remote read is retried after the
        /// cooldown and an errored local read is not requested again.
        /// </summary>
        private void MarkAsErrored(OngoingSettingRequest request, GameEnvironmentDevice device)
        {
            request.objectInfo.lastTimeUpdated = DateTime.UtcNow;
            request.objectInfo.statusError = true;
            device.SettingWasJustUpdated();
        }

        /// <summary>
        /// Uses the same default JsonConvert serialization as the update worker's no-change
        /// comparison.
        /// </summary>
        public string GetSubscriptionValueAsJSON(SubscriptionInfo subscription)
        {
            return JsonConvert.SerializeObject(subscription.underlyingObject.GetValue());
        }
    }
}
