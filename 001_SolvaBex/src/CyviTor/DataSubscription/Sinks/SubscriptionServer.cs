/*
 * Answers subscription requests from endpoint clients and pushes change data to the connections
 * that subscribed. HandleRequest treats the first payload byte as the request type and the rest as
 * a UTF-8 subscription path or tag. It then either edits the shared map from path to subscriber
 * connection IDs or writes a reply into the caller's response span. CaresAboutSubscription and
 * OnSubscriptionChange read that same map: OnSubscriptionChange sends the given bytes to every
 * connection listed for a path. Connect and disconnect events remove a connection ID from every
 * path's set, and known paths and tags are looked up through StaticData.subscriptionHandler.
 */
using CommunityToolkit.HighPerformance.Buffers;
using CyviTor;
using CyviTor.DataSubscription.Sinks;
using CalnoNor.EndpointNetworking;
using MessagePack;
using MessagePack.Resolvers;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Text;

namespace CyviTor.DataSubscription.Sinks
{
    public class SubscriptionServer : BaseEndpointServer, ISubscriptionSink
    {
        /// <summary>
        /// Maps a subscription path to a set of connection IDs; the inner dictionary serves as a
        /// concurrent set whose values are always true. Outer entries are only ever added, and
        /// removals just empty the inner set, so a path can stay present with zero subscribers.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<long, bool>> subscriptionSubscriberConnectionIDs = new();
        /// <summary>
        /// Private pool that the reply writers in HandleRequest rent from; each writer returns its
        /// buffer when its using block disposes it.
        /// </summary>
        ArrayPool<byte> subscriptionSendingMemoryPool = ArrayPool<byte>.Create();
        /// <summary>
        /// Interns decoded paths and tags, so repeated requests for the same name reuse one string
        /// instance instead of allocating a new one each time.
        /// </summary>
        StringPool subscriptionStringPool = StringPool.Shared;
        public SubscriptionServer(IPAddress ipToListenOn, int portToListenOn) : base(ipToListenOn, portToListenOn)
        {
            
        }
        public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload)
        {
            
        }
        public override void OnEndpointClientConnected(long localEndpointConnectionID)
        {
            MasterLogger.Info($"Subscription client {localEndpointConnectionID} connected");
            // Removing the ID from every set means a newly connected client starts with no
            // subscriptions, even if that ID is already listed under some path.
            foreach (var val in subscriptionSubscriberConnectionIDs)
            {
                val.Value.Remove(localEndpointConnectionID, out _);
            }
        }
        public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason)
        {
            MasterLogger.Info($"Subscription client {localEndpointConnectionID} disconnected: {reason}");
            // Clearing the ID here stops OnSubscriptionChange from sending to a connection that
            // has gone away.
            foreach (var val in subscriptionSubscriberConnectionIDs)
            {
                val.Value.Remove(localEndpointConnectionID, out _);
            }
        }
        public override void OnServerStatsReady(EndpointServerStats stats)
        {
            
        }

        /// <summary>
        /// Every branch sets responsePayloadSize before it returns. For example, a payload made of
        /// the AddSubscription byte followed by the bytes of "a/b" subscribes this connection to
        /// the path "a/b".
        /// </summary>
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(long localEndpointConnectionID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            // An empty payload has no type byte to read, so it is rejected at once.
            if (receivedPayload.Length < 1)
            {
                responsePayloadSize = 0;
                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
            }
            var requestType = (SubscriptionMessageType)receivedPayload[0];
            // The slice may be empty, in which case it decodes to an empty path or tag.
            var rawSubscriptionPath = receivedPayload.Slice(1);
            switch (requestType)
            {
                case SubscriptionMessageType.AddSubscription:
                    string subscriptionPath = subscriptionStringPool.GetOrAdd(rawSubscriptionPath, Encoding.UTF8);
                    // Only paths that subscriptionHandler already knows can be subscribed; an
                    // unknown path returns Not_OK, and the outer map stays unchanged.
                    if (!StaticData.subscriptionHandler.subscriptionInfoBySubscriptionName.ContainsKey(subscriptionPath))
                    {
                        MasterLogger.Warn($"[Subscription server] Failed to AddSubscription from endpoint {localEndpointConnectionID} becasuse subscription {subscriptionPath} was not found");
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    // A new path gets a fresh set holding this ID, while an existing path gets the
                    // ID through TryAdd, so subscribing twice is a no-op that still returns OK.
                    // The lock serialises concurrent AddSubscription calls only; the remove paths
                    // and readers do not take it.
                    lock (subscriptionSubscriberConnectionIDs)
                    {
                        subscriptionSubscriberConnectionIDs.AddOrUpdate(subscriptionPath, new ConcurrentDictionary<long, bool> { [localEndpointConnectionID] = true }, (key, oldValue) =>
                        {
                            oldValue.TryAdd(localEndpointConnectionID, true);
                            return oldValue;
                        });
                    }
                    responsePayloadSize = 0;
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                case SubscriptionMessageType.RemoveSubscription:
                    string subscriptionPathToRemove = subscriptionStringPool.GetOrAdd(rawSubscriptionPath, Encoding.UTF8);
                    if(subscriptionSubscriberConnectionIDs.TryGetValue(subscriptionPathToRemove, out var value))
                    {
                        // This succeeds even if this connection was never subscribed. Only a path
                        // that has never been added to the outer map gives Not_OK.
                        value.Remove(localEndpointConnectionID, out _);
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.OK;
                    }
                    else
                    {
                        MasterLogger.Warn($"[Subscription server] Failed to RemoveSubscription from endpoint {localEndpointConnectionID} becasuse subscription {subscriptionPathToRemove} was not found");
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                case SubscriptionMessageType.RemoveAllSubscriptions:
                    // Always returns OK, even when the connection had no subscriptions at all.
                    foreach (var val in subscriptionSubscriberConnectionIDs)
                    {
                        val.Value.Remove(localEndpointConnectionID, out _);
                    }
                    responsePayloadSize = 0;
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                case SubscriptionMessageType.ListTags:
                    // The writer starts at 4096 bytes and grows as needed; the real size limit is
                    // the length of responsePayload, which TryCopyResponse enforces.
                    using (var writer = new ArrayPoolBufferWriter<byte>(subscriptionSendingMemoryPool, 4096))
                    {
                        foreach(var val in StaticData.subscriptionHandler.subscriptionsByTag)
                        {
                            // Each tag is followed by "\n", so tags "a" and "b" give "a\nb\n" with
                            // a trailing newline. With no tags at all, the reply is an empty
                            // payload with OK.
                            Encoding.UTF8.GetBytes(val.Key.AsSpan(), writer);
                            Encoding.UTF8.GetBytes("\n".AsSpan(), writer);
                        }
                        if (!TryCopyResponse(writer.WrittenSpan, responsePayload, out responsePayloadSize))
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                case SubscriptionMessageType.ListSubscriptionsWithTag:
                    string tag = subscriptionStringPool.GetOrAdd(rawSubscriptionPath, Encoding.UTF8);
                    // An unknown tag is an error. A known tag with no subscriptions gives an empty OK
                    // payload.
                    if (!StaticData.subscriptionHandler.subscriptionsByTag.ContainsKey(tag))
                    {
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    using (var curSendingWriter = new ArrayPoolBufferWriter<byte>(subscriptionSendingMemoryPool, 4096))
                    {
                        // Writes each subscription key under the tag followed by "\n", in the same
                        // format as ListTags.
                        foreach (var val in StaticData.subscriptionHandler.subscriptionsByTag[tag])
                        {
                            Encoding.UTF8.GetBytes(val.Key.AsSpan(), curSendingWriter);
                            Encoding.UTF8.GetBytes("\n".AsSpan(), curSendingWriter);
                        }
                        if (!TryCopyResponse(curSendingWriter.WrittenSpan, responsePayload, out responsePayloadSize))
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                case SubscriptionMessageType.ListAllSubscriptions:
                    // Takes a tag rather than a path and builds the same newline-separated list as
                    // ListSubscriptionsWithTag. The difference is that the string is decoded
                    // fresh, not taken from the string pool.
                    string tag2 = Encoding.UTF8.GetString(rawSubscriptionPath);
                    if (!StaticData.subscriptionHandler.subscriptionsByTag.ContainsKey(tag2))
                    {
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    using (var curSendingWriter2 = new ArrayPoolBufferWriter<byte>(subscriptionSendingMemoryPool, 4096))
                    {
                        foreach (var val2 in (StaticData.subscriptionHandler.subscriptionsByTag[tag2]))
                        {
                            Encoding.UTF8.GetBytes(val2.Key.AsSpan(), curSendingWriter2);
                            Encoding.UTF8.GetBytes("\n".AsSpan(), curSendingWriter2);
                        }
                        if (!TryCopyResponse(curSendingWriter2.WrittenSpan, responsePayload, out responsePayloadSize))
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
                    return EndpointConnection.EndpointConnectionRequestResult.OK;
                case SubscriptionMessageType.GetCurrentSubscriptionValue:
                    // Not_OK comes back in three cases: an unknown path, a subscription with no
                    // underlying object, or a null current value. Only a non-null value yields a
                    // payload.
                    string subscriptionPath2 = subscriptionStringPool.GetOrAdd(rawSubscriptionPath, Encoding.UTF8);
                    if (StaticData.subscriptionHandler.subscriptionInfoBySubscriptionName.TryGetValue(subscriptionPath2, out var subscriptionInfo))
                    {
                        var underlyingObject = subscriptionInfo.underlyingObject;
                        if(underlyingObject != null)
                        {
                            var currentValue = underlyingObject.GetValue();
                            // A null current value is reported as Not_OK, not as an empty
                            // payload.
                            if (currentValue != null)
                            {
                                using (var writer4 = new ArrayPoolBufferWriter<byte>(subscriptionSendingMemoryPool, 4096))
                                {
                                    // The contractless resolver serialises the value without
                                    // needing MessagePack attributes on its type, and the reply is
                                    // exactly those MessagePack bytes.
                                    MessagePackSerializer.Serialize(writer4, currentValue, ContractlessStandardResolver.Options);
                                    if (!TryCopyResponse(writer4.WrittenSpan, responsePayload, out responsePayloadSize))
                                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                                }
                                return EndpointConnection.EndpointConnectionRequestResult.OK;
                            }
                            else
                            {
                                responsePayloadSize = 0;
                                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                            }
                        }
                        else
                        {
                            responsePayloadSize = 0;
                            return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                        }
                    }
                    else
                    {
                        responsePayloadSize = 0;
                        return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
                    }
            }
            // Any request type byte not handled above ends up here and is answered as NotHandled
            // rather than Not_OK.
            responsePayloadSize = 0;
            return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
        }

        /// <summary>
        /// Copies all or nothing. For example, 5000 written bytes against a 4096-byte response span
        /// returns false with size 0 and copies nothing, which the callers turn into Not_OK.
        /// </summary>
        private static bool TryCopyResponse(ReadOnlySpan<byte> written, Span<byte> responsePayload, out int responsePayloadSize)
        {
            if (written.Length > responsePayload.Length)
            {
                responsePayloadSize = 0;
                return false;
            }
            written.CopyTo(responsePayload);
            responsePayloadSize = written.Length;
            return true;
        }

        public bool CaresAboutSubscription(SubscriptionInfo subscriptionInfo)
        {
            // Looks the path up by subscriptionInfo.subscriptionPath. Both a path nobody ever
            // subscribed to and a path whose set has since been emptied give false.
            if(subscriptionSubscriberConnectionIDs.TryGetValue(subscriptionInfo.subscriptionPath, out var value))
            {
                return value.Count > 0;
            }
            return false;
        }

        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan)
        {
            // Sends the same bytes once to each connection ID in the path's set, and does nothing
            // when the path has no entry. Enumerating a ConcurrentDictionary does not throw if
            // subscribers are added or removed during the loop.
            if(subscriptionSubscriberConnectionIDs.TryGetValue(subscriptionName, out var subscriberConnectionIDs))
            {
                foreach (var connectionID in subscriberConnectionIDs)
                {
                    SendData(connectionID.Key, writtenSpan);
                }
            }
        }

        public List<SubscriptionInfo> GetSubscriptionsForTag(string tag)
        {
            // Throws for an unknown tag; otherwise the values are copied into a new list, so later
            // changes to the handler's map do not show up in it.
            if (!StaticData.subscriptionHandler.subscriptionsByTag.ContainsKey(tag))
                throw new Exception("Tag " + tag + " not found in the subscriptions list");

            return StaticData.subscriptionHandler.subscriptionsByTag[tag].Values.ToList();
        }

        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo)
        {
            
        }
    }
}
