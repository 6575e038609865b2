/*
 * Keeps the registry of subscriptions and turns each change into a binary frame for the sinks.
 * AddSubscribableObject indexes a SubscriptionInfo by full path and by each tag, and hooks
 * ObjectUpdated into the object, so SubmitChanges on that object calls back here. ObjectUpdated
 * builds one frame per change and hands the same bytes to every sink in
 * StaticData.subscriptionsSinks that wants it. RemoveAllSubscriptionsForDevice undoes the indexing
 * and detaches the callback for one device.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Net.Mime;
using System.Text;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using CalnoNor;
using MessagePack;
using MessagePack.Resolvers;

using static CalnoNor.DeviceHandler;

namespace CyviTor.DataSubscription
{
    public class SubscriptionHandler
    {
        public ConcurrentDictionary<string, SubscriptionInfo> subscriptionInfoBySubscriptionName = new ConcurrentDictionary<string, SubscriptionInfo>();
        public ConcurrentDictionary<string, ConcurrentDictionary<string, SubscriptionInfo>> subscriptionsByTag = new ConcurrentDictionary<string, ConcurrentDictionary<string, SubscriptionInfo>>();

        private ArrayPool<byte> subscriptionSendingMemoryPool = ArrayPool<byte>.Create();
        /// <summary>
        /// Rejects paths over 255 UTF-8 bytes because ObjectUpdated stores the path length in a
        /// single byte. This check and the duplicate check both run before any tag index is
        /// touched, so a rejected path leaves both indexes unchanged.
        /// </summary>
        public void AddSubscribableObject(SubscriptionInfo subscriptionInfo)
        {
            //serialize the subscription path into utf8
            if(Encoding.UTF8.GetByteCount(subscriptionInfo.subscriptionPath) > 255)
                throw new System.Exception("Subscription name path too large (max 255 UTF8 bytes)");

            if (!subscriptionInfoBySubscriptionName.TryAdd(subscriptionInfo.subscriptionPath, subscriptionInfo))
            {
                throw new Exception($"AddSubscribableObject called with name {subscriptionInfo.subscriptionPath} object called more than once. This probably happened because two objects in the sitedef have the same name.");
            }

            foreach (var tag in subscriptionInfo.tags)
            {
                // TryAdd creates the tag's inner dictionary only the first time that tag is seen.
                subscriptionsByTag.TryAdd(tag, new ConcurrentDictionary<string, SubscriptionInfo>());
                subscriptionsByTag[tag].TryAdd(subscriptionInfo.subscriptionPath, subscriptionInfo);
            }

            subscriptionInfo.underlyingObject.RegisterOnChangeEvent(ObjectUpdated, subscriptionInfo);
            MasterLogger.Info($"Added subscribable object {subscriptionInfo.subscriptionPath}", "AddSubscribableObject");

        }

        public void ObjectUpdated(ISubscribable subscriptionObject, SubscriptionInfo subscriptionInfo)
        {
            if (subscriptionObject == null || subscriptionInfo == null)
                return;

            bool atLeastOneSinkInterestedInSubscription = false;
            // This first pass only decides whether to serialize at all, so no frame is built when
            // no sink wants it.
            foreach (var sink in StaticData.subscriptionsSinks)
            {
                if (sink.CaresAboutSubscription(subscriptionInfo))
                {
                    atLeastOneSinkInterestedInSubscription = true;
                    break;
                }
            }
            if (!atLeastOneSinkInterestedInSubscription)
                return;

            var buffer = new ArrayPoolBufferWriter<byte>(subscriptionSendingMemoryPool , 4096);

            // Frame layout: type byte 2, path length byte, UTF-8 path, then the MessagePack value.
            // Example: path "a/pose" gives 02 06, then 6 path bytes, then the serialized value.
            buffer.Write((byte)2); //payload type
            buffer.Write((byte)(uint)Encoding.UTF8.GetByteCount(subscriptionInfo.subscriptionPath));
            Encoding.UTF8.GetBytes(subscriptionInfo.subscriptionPath, buffer);
            MessagePackSerializer.Serialize<object>(buffer, subscriptionObject?.GetValue() ?? null, ContractlessStandardResolver.Options);

            foreach (var sink in StaticData.subscriptionsSinks)
            {
                if (sink.CaresAboutSubscription(subscriptionInfo))
                {
                    // Sinks get a span over this writer's pooled memory and must copy anything
                    // they keep beyond the call, as LocalLEOSubscriber does.
                    sink.OnSubscriptionChange(subscriptionInfo.subscriptionPath, subscriptionInfo.deviceID, buffer.WrittenSpan);
                    sink.OnSubscriptionChangeRAW(subscriptionInfo);
                }
            }
        }

        internal Subscribable<T> GetSubscribableObjectByName<T>(string subscriptionName)
        {
            // Keyed by the full path, not the short name; returns null when the path is absent or
            // the stored object has a different T.
            if (subscriptionInfoBySubscriptionName.TryGetValue(subscriptionName, out var subscriptionInfo))
            {
                if (subscriptionInfo.underlyingObject is Subscribable<T> subscribable)
                    return subscribable;
                else
                    return null;
            }
            else
            { 
                return null;
            }
        }

        //REMOVAL

        public void RemoveAllSubscriptionsForDevice(uint deviceID)
        {
            // Values returns a snapshot, so entries can be removed inside this loop.
            foreach(var subscriptionsForDevice in subscriptionInfoBySubscriptionName.Values)
            {
                if(subscriptionsForDevice.deviceID == deviceID)
                {
                    // A null SubscriptionInfo stops SubmitChanges on the object from reaching
                    // ObjectUpdated.
                    subscriptionsForDevice.underlyingObject.RegisterOnChangeEvent(ObjectUpdated, null);

                    MasterLogger.Info($"Removing subscribable object {subscriptionsForDevice.subscriptionPath}", "RemoveAllSubscriptionsForDevice");

                    subscriptionInfoBySubscriptionName.TryRemove(subscriptionsForDevice.subscriptionPath, out var _);

                    foreach (var tag in subscriptionsForDevice.tags)
                    {
                        // Tag dictionaries stay in place even when they become empty.
                        subscriptionsByTag[tag].TryRemove(subscriptionsForDevice.subscriptionPath, out var _);
                    }
                }
            }
        }
    }
}
