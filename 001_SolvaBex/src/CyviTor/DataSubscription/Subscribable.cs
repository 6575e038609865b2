/*
 * Wraps a value so that each change reaches one registered subscription callback and one local
 * callback, and carries per-subscription metadata. Callers set Value directly and then call
 * SubmitChanges, or flag it with MarkAsUpdateNeeded and later call SubmitChangesIfNeccesary.
 * SubmitChanges runs the validation handler first, then stamps SubscriptionInfo.lastTimeUpdated
 * and calls the subscription callback, then the local one. SubscriptionInfo derives the short name
 * from the path. SubscribableDetailsAttribute supplies the flag that decides whether a value that
 * was never updated counts as invalid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CalnoNor;
using CalnoNor.EndpointNetworking;

using static CalnoNor.DeviceHandler;

namespace CyviTor.DataSubscription
{
    public class Subscribable<T> : ISubscribable
    {
        public T Value;
        /// <summary>
        /// Only one handler of each kind is kept; registering again replaces the previous one.
        /// </summary>
        Action<ISubscribable, SubscriptionInfo> OnValueChange;
        Action<Subscribable<T>> LocalOnValueChange;
        Action<Subscribable<T>> ValidationHandler;

        SubscriptionInfo EventArg;
        
        private bool needsUpdate = false;


        public Subscribable(T value)
        {
            Value = value;
        }

        public Subscribable()
        {
        }

        public SubscriptionInfo GetSubscriptionInfo()
        {
            return EventArg;
        }

        /// <summary>
        /// The validation handler runs before the callbacks, so any change it makes to Value is
        /// what they see. With no SubscriptionInfo registered, only the local callback fires.
        /// </summary>
        public void SubmitChanges()
        {
            ValidationHandler?.Invoke(this);

            if (EventArg != null)
            {
                EventArg.lastTimeUpdated = DateTime.UtcNow;
            }

            if (EventArg != null)
            {
                OnValueChange?.Invoke(this, EventArg);
            }
            LocalOnValueChange?.Invoke(this);
        }

        public void SubmitChangesIfNeccesary()
        {
            if (needsUpdate == true)
            {
                SubmitChanges();
                // Cleared only after SubmitChanges returns, so an exception leaves the flag set
                // and the next call tries again.
                needsUpdate = false;
            }
        }

        public void MarkAsUpdateNeeded()
        {
            needsUpdate = true;
        }

        public object GetValue()
        {
            return Value;
        }

        public void RegisterOnChangeEvent(Action<ISubscribable, SubscriptionInfo> onChangeEvent, SubscriptionInfo eventArg)
        {
            // Passing null, as RemoveAllSubscriptionsForDevice does, keeps the callback but stops
            // SubmitChanges from calling it.
            EventArg = eventArg;
            OnValueChange = onChangeEvent;
        }

        public void InvalidateValueAsNotUpdated()
        {
            if(EventArg != null)
            {
                // MinValue is the value IsDataValid reads as never updated.
                EventArg.lastTimeUpdated = DateTime.MinValue;
            }
        }

        public void SubmitChanges(object newValue)
        {
            // A null newValue fails this test even when T is a reference type, so it throws.
            if (newValue is T)
            {
                Value = (T)newValue;
                SubmitChanges();
            }
            else
            {
                throw new Exception("Invalid type on SubmitChanges");
            }
        }

        public void RegisterLocalOnChangeEvent(Action<Subscribable<T>> onMagneticSettingsEdited)
        {
            LocalOnValueChange = onMagneticSettingsEdited;
        }

        public void AddValidationHandler(Action<Subscribable<T>> value)
        {
            ValidationHandler = value;
        }
    }

    public class SubscriptionInfo
    {
        public readonly string subscriptionPath;
        public readonly string subscriptionName;
        public readonly ImmutableList<string> tags;
        public readonly ISubscribable underlyingObject;
        public readonly uint deviceID;
        public DeviceHandler role;
        public SubscribableDetailsAttribute attrData;

        public bool statusError = false;

        public DateTime lastTimeUpdated = DateTime.MinValue;


        public SubscriptionInfo(string subscriptionPath, List<string> itemTags, ISubscribable subscribableField, DeviceHandler key, uint deviceID, SubscribableDetailsAttribute attrData)
        {
            this.subscriptionPath = subscriptionPath;
            this.tags = itemTags.ToImmutableList();
            this.underlyingObject = subscribableField;
            this.role = key;
            this.deviceID = deviceID;
            this.attrData = attrData;

            // Example: "dev/3/pose" gives "pose"; a path without '/' is used whole.
            subscriptionName = subscriptionPath.Split('/').Last();
        }

        public bool IsDataValid()
        {
            // Only flagged subscriptions can be invalid, and only while lastTimeUpdated still
            // holds MinValue, either from construction or from InvalidateValueAsNotUpdated.
            if(attrData.canBeInvalid && lastTimeUpdated == DateTime.MinValue)
                return false;
            return true;
        }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class SubscribableDetailsAttribute : Attribute
    {
        public readonly bool allowEdit;
        public readonly SubscribableItemType type;
        public readonly SubscribableUIControl UIType;
        public readonly bool canBeInvalid;

        public SubscribableDetailsAttribute(
            bool allowEdit = false,
            SubscribableItemType type = SubscribableItemType.Internal,
            SubscribableUIControl UIType = SubscribableUIControl.NotDefined,
            bool canBeInvalid = false
            )
        {
            this.allowEdit = allowEdit;
            this.UIType = UIType;
            this.type = type;

            // Settings of either kind always count as possibly invalid, whatever the canBeInvalid
            // argument says.
            this.canBeInvalid = canBeInvalid || (type == SubscribableItemType.LocalSetting || type == SubscribableItemType.RemoteSetting);
        }
    }
}
