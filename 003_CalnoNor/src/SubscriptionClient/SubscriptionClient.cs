/*
 * Subscribes to named data feeds on a remote subscription service and delivers each update to
 * registered callbacks. Subscribe, SubscribeRAW and SubscribeAsJSON store wrapped callbacks per
 * name and signal a background thread. While connected, that thread sends an AddSubscription
 * request for each name the server has not yet been told about. Updates arrive through
 * InternalMessageHandler and are dispatched according to each callback's mode: run synchronously,
 * run on a thread-pool task, or queued until SyncEvents drains them. Payload copies come from a
 * private ArrayPool and are returned after the callback runs, so callbacks see the memory only for
 * the duration of the call.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalnoNor.EndpointNetworking;
using CalnoNor.MasterAdvertiserReceiver;
using CalnoNor.SubscriptionClient;
using CyviTor.DataSubscription;
using MessagePack;
using MessagePack.Resolvers;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CalnoNor.SubscriptionClient
{
    public class SubscriptionClient : BaseEndpointClient
    {
        /// <summary>
        /// 8192 bytes; the size of the response buffers used by the query methods.
        /// </summary>
        public const int MAX_SUBSCRIPTION_PAYLOAD_SIZE = 1024 * 8;
        private SubscriptionCallbackMode defaultCallbackMode;
        /// <summary>
        /// Maps each subscription name to its callbacks and their requested modes. Each list is
        /// locked while it is modified or copied, because the receive path reads it concurrently.
        /// </summary>
        ConcurrentDictionary<string, List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)>> subscribedCallbacks = new ConcurrentDictionary<string, List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)>>();

        private readonly Action<string> LogError;
        private readonly Action<string> LogInfo;

        private Thread subscriptionKeeperThread;
        /// <summary>
        /// Names already sent to the server on the current connection; only the keys matter. It is
        /// also the lock object that keeps ClearSubscriptions and the sync thread from
        /// interleaving.
        /// </summary>
        private ConcurrentDictionary<string, bool> subscriptionsAlreadyAddedInTheServer = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// This is used to flag that there are subscriptions to be added
        /// </summary>
        AutoResetEvent subscriptionsProbablyNeedToBeUpdated = new AutoResetEvent(false);

        /// <summary>
        /// Private pool for payload copies; rented arrays go back here after their callback runs or
        /// when a queued event is dropped.
        /// </summary>
        ArrayPool<byte> delayedEventsArrayPool = ArrayPool<byte>.Create();
        /// <summary>
        /// Each entry holds the callback, the subscription name, the payload sliced to its real
        /// length, and the rented backing array to return afterwards.
        /// </summary>
        public ConcurrentQueue<(Action<string, Memory<byte>>, string, Memory<byte>, byte[])> pendingDelayedEvents = new ConcurrentQueue<(Action<string, Memory<byte>>, string, Memory<byte>, byte[])>();

        /// <summary>
        /// Always overwritten by the constructor argument, whose default is 32768.
        /// </summary>
        private readonly int maxNumberOfQueuedEventsInSyncMode = 64;

        public event Action NewSubscriptionOnQueue;
        public event Action OnClientConnected;
        public event Action OnClientDisconnected;

        /// <summary>
        /// Callbacks registered with Default use callbackMode, and
        /// maxNumberOfQueuedEventsInSyncMode bounds the ExternalEventThread queue.
        /// </summary>
        public SubscriptionClient(Action<string> LogError, Action<string> LogInfo, SubscriptionCallbackMode callbackMode, int maxNumberOfQueuedEventsInSyncMode = 32768)
        {
            this.defaultCallbackMode = callbackMode;
            this.maxNumberOfQueuedEventsInSyncMode = maxNumberOfQueuedEventsInSyncMode;
            this.LogError = LogError;
            this.LogInfo = LogInfo;

            // Started here rather than in Start, so the thread is already polling before any
            // connection exists.
            subscriptionKeeperThread = new Thread(DoSubscriptionWork);
            subscriptionKeeperThread.IsBackground = true;
            subscriptionKeeperThread.Start();
        }

        public void ClearSubscriptions()
        {
            lock (subscriptionsAlreadyAddedInTheServer)
            {
                // Local state is cleared first, so even if the remote removal below throws,
                // nothing is re-subscribed later.
                subscribedCallbacks.Clear();
                subscriptionsAlreadyAddedInTheServer.Clear();
                if (isConnected)
                {
                    Span<byte> requestPayload = new byte[1];
                    requestPayload[0] = (byte)SubscriptionMessageType.RemoveAllSubscriptions;

                    Span<byte> responsePayload = Span<byte>.Empty;
                    // Sent while holding the lock, so the sync thread cannot re-add subscriptions
                    // between clearing and removal; a timeout or failure reaches the caller as an
                    // exception.
                    var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
                    if (requestResult != EndpointConnectionRequestResult.OK)
                    {
                        throw new Exception("Failed to remove remote subscriptions!");
                    }
                }
            }
        }

        private void DoSubscriptionWork()
        {
            while (true)
            {
                // Wakes when a subscribe or connect signals the event, or after 3 seconds
                // regardless, so a missed signal is covered by polling.
                subscriptionsProbablyNeedToBeUpdated.WaitOne(3000);

                // Updating the remote subscriptions...
                lock (subscriptionsAlreadyAddedInTheServer)
                {
                    if (this.isConnected)
                    {
                        try
                        {
                            int addedCounter = 0;
                            // Equal counts are taken to mean nothing is pending; continue releases
                            // the lock and goes back to waiting.
                            if (subscriptionsAlreadyAddedInTheServer.Count == subscribedCallbacks.Count)
                            {
                                continue;
                            }

                            foreach (var item in subscribedCallbacks)
                            {
                                if (!subscriptionsAlreadyAddedInTheServer.ContainsKey(item.Key))
                                {
                                    // Not_OK is only logged. Any other failure throws out of
                                    // SubscribeRemote and ends this pass, and the names not yet
                                    // sent are tried again on a later pass.
                                    var subscribeSuccessful = SubscribeRemote(item.Key);
                                    if (!subscribeSuccessful)
                                        LogError("Failed to subscribe to " + item.Key);
                                    // Recorded even when the server answered Not_OK, so that name
                                    // is not retried until OnConnected or ClearSubscriptions
                                    // clears the set.
                                    subscriptionsAlreadyAddedInTheServer[item.Key] = true;

                                    addedCounter++;
                                }
                            }

                            if (addedCounter > 0) LogInfo("Subscribed to " + addedCounter + " new items");


                        }
                        catch (Exception e)
                        {
                            LogError("Error in DoSubscriptionWork: " + e);
                        }
                    }
                }
            }
        }

        public override void InternalMessageHandler(Span<byte> payload)
        {
            // Messages too short for the expected layout are dropped silently.
            if (payload.Length < 1)
            {
                return;
            }
            var messageType = (SubscriptionMessageType)payload[0];
            var actualPayload = payload.Slice(1);
            if (messageType == SubscriptionMessageType.SubscriptionUpdated)
            {
                if (actualPayload.Length < 1)
                {
                    return;
                }
                // Layout after the type byte: one length byte, that many bytes of UTF-8 name, then
                // the data. Example: type, 3, 'a', 'b', 'c', then 10 data bytes gives the name
                // "abc" and a 10-byte realPayload starting at index 5 of payload. One length byte
                // caps names at 255 bytes.
                var subscriptionNameLength = actualPayload[0];
                if (actualPayload.Length < 1 + (int)subscriptionNameLength)
                {
                    return;
                }
                string subscriptionName = Encoding.UTF8.GetString(actualPayload.Slice(1, (int)subscriptionNameLength).ToArray());

                var realPayload = actualPayload.Slice(1 + (int)subscriptionNameLength);

                // Updates for names with no local callbacks are ignored.
                if (subscribedCallbacks.TryGetValue(subscriptionName, out var callbacks))
                {
                    List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)> callbacksSnapshot;
                    lock (callbacks)
                    {
                        // A copy is taken under the list lock, so callbacks run without holding it
                        // and subscriptions added during dispatch do not disturb this loop.
                        callbacksSnapshot = callbacks.ToList();
                    }
                    for (int i = 0; i < callbacksSnapshot.Count; i++)
                    {
                        // Default defers to the constructor's mode; a resolved mode that matches
                        // none of the branches below is not delivered.
                        var finalCallbackMode = callbacksSnapshot[i].Item2 == SubscriptionCallbackMode.Default ? this.defaultCallbackMode : callbacksSnapshot[i].Item2;

                        if (finalCallbackMode == SubscriptionCallbackMode.LowLatency || finalCallbackMode == SubscriptionCallbackMode.LowLatencyWithAsyncSupport)
                        {
                            // Rent may return a larger array, which is why every callback receives
                            // a slice of exactly realPayload.Length bytes.
                            byte[] copiedBuffer = delayedEventsArrayPool.Rent(realPayload.Length);
                            realPayload.CopyTo(copiedBuffer);

                            if (finalCallbackMode == SubscriptionCallbackMode.LowLatencyWithAsyncSupport)
                            {
                                // The task gets its own copy because it can run after this method
                                // returns; it hands that copy back to the pool in its finally.
                                byte[] tempBuffer = delayedEventsArrayPool.Rent(realPayload.Length);
                                realPayload.CopyTo(tempBuffer);
                                int subscriptionDataLength = realPayload.Length;
                                var callbackData = callbacksSnapshot[i];

                                Task.Run(() =>
                                {
                                    try
                                    {
                                        callbackData.Item1(subscriptionName, tempBuffer.AsMemory(0, subscriptionDataLength));
                                    }
                                    catch (Exception e)
                                    {
                                        LogError?.Invoke($"Exception during callback for subscription {subscriptionName}. " + e.Message);
                                    }
                                    finally
                                    {
                                        delayedEventsArrayPool.Return(tempBuffer);
                                    }
                                });
                            }
                            else
                            {
                                // Runs synchronously inside this handler, so the following
                                // callbacks and this method's return wait for it.
                                callbacksSnapshot[i].Item1(subscriptionName, copiedBuffer.AsMemory(0, realPayload.Length));
                            }

                            // Returned right after the synchronous call, so a LowLatency callback
                            // must copy any data it wants to keep.
                            delayedEventsArrayPool.Return(copiedBuffer);

                        }
                        else if (finalCallbackMode == SubscriptionCallbackMode.ExternalEventThread)
                        {
                            // Once more than the configured maximum is queued, the oldest event is
                            // discarded and its buffer returned. With a maximum of 64, the queue
                            // grows to 65 entries and then stays there, dropping one for each new
                            // arrival.
                            if (pendingDelayedEvents.Count > maxNumberOfQueuedEventsInSyncMode)
                            {
                                if (pendingDelayedEvents.TryDequeue(out var oldestEvent))
                                {
                                    delayedEventsArrayPool.Return(oldestEvent.Item4);
                                }
                            }
                            byte[] copiedPayload = delayedEventsArrayPool.Rent(realPayload.Length);
                            realPayload.CopyTo(copiedPayload);
                            pendingDelayedEvents.Enqueue((callbacksSnapshot[i].Item1, subscriptionName, copiedPayload.AsMemory(0, realPayload.Length), copiedPayload));
                            // Tells the owner that SyncEvents should be called on whatever thread
                            // it chooses.
                            NewSubscriptionOnQueue?.Invoke();
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Drains the queue in FIFO order on the calling thread, including events enqueued while
        /// draining, until TryDequeue finds it empty.
        /// </summary>
        public void SyncEvents()
        {
            int count = 0;
            while (true)
            {
                if (pendingDelayedEvents.TryDequeue(out var queuedEvent))
                {
                    queuedEvent.Item1(queuedEvent.Item2, queuedEvent.Item3);
                    // The stored wrappers catch callback exceptions, so this return is reached for
                    // every event.
                    delayedEventsArrayPool.Return(queuedEvent.Item4);
                    count++;
                }
                else
                {
                    break;
                }
            }
        }

        public override void OnConnected()
        {
            LogInfo?.Invoke("Connected to the master subscription service");
            // A fresh connection knows none of the earlier subscriptions, so forgetting what was
            // sent makes the sync thread resend every name.
            subscriptionsAlreadyAddedInTheServer.Clear();

            // Wakes the sync thread at once instead of waiting for its 3-second timeout.
            subscriptionsProbablyNeedToBeUpdated.Set();

            OnClientConnected?.Invoke();
        }

        public override void OnConnectionError()
        {
            LogInfo?.Invoke("An error has occurred in the master subscription service");
        }

        public override void OnDisconnected(string reason)
        {
            LogInfo?.Invoke("Disconnected from the master subscription service: " + reason);

            OnClientDisconnected?.Invoke();
        }

        public void Subscribe<T>(string subscriptionName, Action<T> callback, bool allowDuplicates = true, SubscriptionCallbackMode callbackMode = SubscriptionCallbackMode.Default)
        {
            // Only the name is checked, not the callback; with allowDuplicates true, each call
            // adds another callback under the same name.
            if(!allowDuplicates && subscribedCallbacks.ContainsKey(subscriptionName))
            {
                throw new Exception("Duplicate subscription name: " + subscriptionName);
            }
            Action<string, Memory<byte>> func = (subscriptionNameCallback, obj) =>
            {
                try
                {
                    // Deserialized on every update with the contractless resolver; a payload that
                    // does not fit T is logged and the callback is skipped.
                    T realObj = MessagePackSerializer.Deserialize<T>(obj, ContractlessStandardResolver.Options);
                    callback(realObj);
                }
                catch (Exception e)
                {
                    LogError?.Invoke($"Exception during callback for subscription {subscriptionNameCallback}. " + e.Message);
                }
            };

            // GetOrAdd creates the list atomically for a new name, but the list itself still needs
            // the lock because the receive path copies it.
            var callbackList = subscribedCallbacks.GetOrAdd(subscriptionName, (key) => new List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)>());
            lock (callbackList)
            {
                callbackList.Add((func, callbackMode));
            }

            // Only signals; the remote subscription happens later on the sync thread, and only
            // while connected.
            subscriptionsProbablyNeedToBeUpdated.Set();
        }

        public void SubscribeRAW(string subscriptionName, Action<string, Memory<byte>> ephemeralCallback, bool allowDuplicates = true, SubscriptionCallbackMode callbackMode = SubscriptionCallbackMode.Default, bool throwExceptionOnDuplicateNotAllowed = true)
        {
            // With throwExceptionOnDuplicateNotAllowed false, a duplicate name returns without
            // registering anything.
            if (!allowDuplicates && subscribedCallbacks.ContainsKey(subscriptionName))
            {
                if(throwExceptionOnDuplicateNotAllowed)
                {
                    throw new Exception("Duplicate subscription name: " + subscriptionName);
                } else {
                    return;
                }
            }
            Action<string, Memory<byte>> func = (subscriptionNameCallback, obj) =>
            {
                try
                {
                    // The memory is valid only until this call returns, because the dispatcher
                    // returns the pooled buffer afterwards.
                    ephemeralCallback(subscriptionName, obj);
                }
                catch (Exception e)
                {
                    LogError?.Invoke($"Exception during RAW callback for subscription {subscriptionNameCallback}. " + e.Message);
                }
            };

            var callbackList = subscribedCallbacks.GetOrAdd(subscriptionName, (key) => new List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)>());
            lock (callbackList)
            {
                callbackList.Add((func, callbackMode));
            }
            subscriptionsProbablyNeedToBeUpdated.Set();
        }

        public void SubscribeAsJSON(string subscriptionName, Action<string, string> ephemeralCallback, bool allowDuplicates = true, SubscriptionCallbackMode callbackMode = SubscriptionCallbackMode.Default, bool throwExceptionOnDuplicateNotAllowed = true)
        {
            if (!allowDuplicates && subscribedCallbacks.ContainsKey(subscriptionName))
            {
                if(throwExceptionOnDuplicateNotAllowed)
                {
                    throw new Exception("Duplicate subscription name: " + subscriptionName);
                } else {
                    return;
                }
            }
            Action<string, Memory<byte>> func = (subscriptionNameCallback, obj) =>
            {
                try
                {
                    // ConvertToJson turns the MessagePack bytes into a JSON string on every
                    // update, so no target type is needed.
                    string jsonRepresentation = MessagePackSerializer.ConvertToJson(obj);
                    ephemeralCallback(subscriptionName, jsonRepresentation);
                }
                catch (Exception e)
                {
                    LogError?.Invoke($"Exception during JSON callback for subscription {subscriptionNameCallback}. " + e.Message);
                }
            };

            var callbackList = subscribedCallbacks.GetOrAdd(subscriptionName, (key) => new List<(Action<string, Memory<byte>>, SubscriptionCallbackMode)>());
            lock (callbackList)
            {
                callbackList.Add((func, callbackMode));
            }
            subscriptionsProbablyNeedToBeUpdated.Set();
        }


        private bool SubscribeRemote(string subscriptionName)
        {
            // Request layout: one type byte followed by the UTF-8 name, sized exactly by
            // GetByteCount. Both buffers live on the stack.
            Span<byte> requestPayload = stackalloc byte[1 + Encoding.UTF8.GetByteCount(subscriptionName)];
            requestPayload[0] = (byte)SubscriptionMessageType.AddSubscription;
            Encoding.UTF8.GetBytes(subscriptionName).CopyTo(requestPayload.Slice(1));

            Span<byte> responsePayload = stackalloc byte[255];

            // Only the result code is used here; the response contents are ignored.
            var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
            if (requestResult == EndpointConnectionRequestResult.OK)
            {
                return true;
            }
            else if (requestResult == EndpointConnectionRequestResult.Not_OK)
            {
                return false;
            }
            else
            {
                // Timeouts, EndpointError when disconnected, and other codes become exceptions,
                // which the sync loop catches and logs.
                throw new Exception("Failed to remote subscribe! Response code: " + requestResult);
            }
        }

        /// <summary>
        /// The request is the single ListTags byte; the reply is newline-separated UTF-8 text of up
        /// to 8192 bytes.
        /// </summary>
        public string[] GetTags()
        {
            Span<byte> requestPayload = new byte[1];
            requestPayload[0] = (byte)SubscriptionMessageType.ListTags;

            var actualArray = new byte[MAX_SUBSCRIPTION_PAYLOAD_SIZE];
            Span<byte> responsePayload = actualArray;

            var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
            if (requestResult == EndpointConnectionRequestResult.OK)
            {
                // The length of responsePayload after the call is used as the reply length. Empty
                // entries are dropped, so "a\nb\n" gives ["a", "b"].
                return Encoding.UTF8.GetString(actualArray, 0, responsePayload.Length).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                throw new Exception("Failed to get tags. Error: " + requestResult);
            }
        }

        /// <summary>
        /// Same exchange as GetTags, with the UTF-8 tag appended after the type byte.
        /// </summary>
        public string[] GetSubscriptionsWithTag(string tag)
        {
            Span<byte> requestPayload = new byte[1 + Encoding.UTF8.GetByteCount(tag)];
            requestPayload[0] = (byte)SubscriptionMessageType.ListSubscriptionsWithTag;
            Encoding.UTF8.GetBytes(tag).CopyTo(requestPayload.Slice(1));

            var actualArray = new byte[MAX_SUBSCRIPTION_PAYLOAD_SIZE];
            Span<byte> responsePayload = actualArray.AsSpan();

            try
            {
                var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
                if (requestResult == EndpointConnectionRequestResult.OK)
                {
                    return Encoding.UTF8.GetString(actualArray, 0, responsePayload.Length).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    throw new Exception("Failed to GetSubscriptionsWithTag. Error: " + requestResult);
                }
            }
            finally
            {
                delayedEventsArrayPool.Return(actualArray);
            }
        }

        /// <summary>
        /// This can create memory pressure, prefer the RAW version
        /// </summary>
        public T GetCurrentSubscriptionValue<T>(string subscription)
        {
            // The request is the GetCurrentSubscriptionValue type byte followed by the UTF-8
            // subscription name.
            Span<byte> requestPayload = new byte[1 + Encoding.UTF8.GetByteCount(subscription)];
            requestPayload[0] = (byte)SubscriptionMessageType.GetCurrentSubscriptionValue;
            Encoding.UTF8.GetBytes(subscription).CopyTo(requestPayload.Slice(1));

            byte[] dataToSend = delayedEventsArrayPool.Rent(MAX_SUBSCRIPTION_PAYLOAD_SIZE);

            try
            {
                Span<byte> responsePayload = dataToSend.AsSpan();

                var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
                Memory<byte> payload = dataToSend.AsMemory().Slice(0, responsePayload.Length);

                if (requestResult == EndpointConnectionRequestResult.OK)
                {
                    // Deserialization completes before the finally returns the rented buffer to
                    // the pool.
                    return MessagePackSerializer.Deserialize<T>(payload, ContractlessStandardResolver.Options);
                }
                else
                {
                    throw new Exception("Failed to GetCurrentSubscriptionValue. Error: " + requestResult);
                }
            }
            finally
            {
                delayedEventsArrayPool.Return(dataToSend);
            }
        }

        public void GetCurrentSubscriptionValueRAW_SYNC(string subscription, Action<string, Memory<byte>> ephemeralCallback)
        {
            Span<byte> requestPayload = new byte[1 + Encoding.UTF8.GetByteCount(subscription)];
            requestPayload[0] = (byte)SubscriptionMessageType.GetCurrentSubscriptionValue;
            Encoding.UTF8.GetBytes(subscription).CopyTo(requestPayload.Slice(1));

            byte[] dataToSend = delayedEventsArrayPool.Rent(MAX_SUBSCRIPTION_PAYLOAD_SIZE);
            try
            {
                Span<byte> responsePayload = dataToSend.AsSpan();

                var requestResult = SendRequest(requestPayload, ref responsePayload, TimeSpan.FromMilliseconds(500));
                if (requestResult == EndpointConnectionRequestResult.OK)
                {
                    // The memory is valid only inside the callback; the finally returns the buffer
                    // to the pool immediately afterwards.
                    ephemeralCallback(subscription, dataToSend.AsMemory().Slice(0, responsePayload.Length));
                }
                else
                {
                    throw new Exception("Failed to GetCurrentSubscriptionValueRAW_SYNC. Error: " + requestResult);
                }
            }
            finally
            {
                delayedEventsArrayPool.Return(dataToSend);
            }
        }

        /// <summary>
        /// Every request initiated by the server is answered NotHandled with an empty response.
        /// </summary>
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            return EndpointConnectionRequestResult.NotHandled;
        }

        /// <summary>
        /// Polls every 100 ms with no timeout; it returns only after Start has been called and a
        /// connection is up.
        /// </summary>
        public void WaitForConnection()
        {
            while (!isConnected)
                Thread.Sleep(100);
        }
    }
}
