/*
 * Options for how subscription callbacks are delivered; Default has the value 0.
 */
namespace CalnoNor.SubscriptionClient
{
    public enum SubscriptionCallbackMode
    {
        Default = 0,
        LowLatency,
        LowLatencyWithAsyncSupport,
        ExternalEventThread
    }
}
