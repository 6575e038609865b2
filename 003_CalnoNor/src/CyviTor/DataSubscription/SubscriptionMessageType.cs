/*
 * Byte-sized message kinds for a subscription protocol: adding, removing, listing and querying
 * subscriptions, plus updates and errors.
 */
namespace CyviTor.DataSubscription
{
    public enum SubscriptionMessageType : byte
    {
        AddSubscription,
        RemoveSubscription,
        SubscriptionUpdated,
        Error,
        ListTags,
        ListSubscriptionsWithTag,
        ListAllSubscriptions,
        RemoveAllSubscriptions,
        GetCurrentSubscriptionValue
    }
}
