/*
 * Holds process-wide state as public static fields: the parsed options and the servers, handlers
 * and integrations that Program.DoMainWork creates once, so other code reaches them without
 * passing references around. Fields stay null until startup assigns them, which is why shutdown
 * stops them through null-conditional calls.
 */
using SolvaBex.DeviceCommunication;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DataSubscription.Sinks;
using CyviTor.DeviceCommunication;
using CyviTor.DeviceEndpoint;
using CyviTor.GameEnvironment;
using CyviTor.MasterAdvertiser;

namespace CyviTor;

public static class StaticData
{
    public static MasterOptions options;
    public static DeviceEndpointServer deviceEndpointServer;
    public static SubscriptionServer subscriptionServer;
    public static AdminEndpointServer adminServer;

    public static GameEnvironmentHandler gameEnvironmentHandler;
    public static RemoteLogging remoteLogging;

    public static MasterAdvertiserController masterAdvertiserController;

    public static OpenVRHandler localOpenVRDriverHandler;
    public static OSCHandler oscHandler;

    public static LocalUSBConnmunicationService localUSBConnmunicationService;

    public static RFGlobalController RFGlobalController;
    public static SubscriptionHandler subscriptionHandler;
    public static WiresharkAdapter wiresharkAdapter;
    public static DemoLogger demoLogger;
    public static VRChatIntegration vrChatIntegration;

    public const int MASTER_ADVERTISING_PORT = 6962;
    public const int MASTER_ADVERTISING_INTERVAL = 1000; // ms

    /// <summary>
    /// Program adds sinks in start order: the demo logger, subscription server, OpenVR handler and
    /// OSC handler.
    /// </summary>
    public static List<ISubscriptionSink> subscriptionsSinks = new();

    /// <summary>
    /// Copied as the first five bytes of every advertisement packet, ahead of the 32 endpoint
    /// bytes.
    /// </summary>
    public static readonly byte[] MASTER_ADVERTISING_BYTES = new byte[] { 105, 104, 254, 104, 105 };
}
