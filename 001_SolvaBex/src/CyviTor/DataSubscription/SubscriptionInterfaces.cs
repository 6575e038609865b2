/*
 * Contracts for the data subscription system. An ISubscribable wraps a value that can be read,
 * submitted with or without a new value, and watched through a change callback that receives a
 * SubscriptionInfo. An ISubscriptionSink decides which subscriptions it follows and takes their
 * changes as written bytes or as the raw SubscriptionInfo.
 */
using System;

namespace CyviTor.DataSubscription
{
    public interface ISubscribable
    {
        public object GetValue();

        public void SubmitChanges();

        public void SubmitChanges(object newValue);

        public void RegisterOnChangeEvent(Action<ISubscribable, SubscriptionInfo> onChangeEvent, SubscriptionInfo eventArg);
    }

    public interface ISubscriptionSink
    {
        public bool CaresAboutSubscription(SubscriptionInfo subscriptionInfo);
        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan);
        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo);
    }

    public enum SubscribableItemType
    {
        /// <summary>
        /// Hidden items are left out of the device viewer state.
        /// </summary>
        Internal = 0, Hidden, LocalSetting, RemoteSetting, Action
    }

    public enum SubscribableUIControl
    {
        NotDefined = 0, Color, MagneticFields, SquareArrayMatrix, Action, Chart, DeviceID
    }
}
