using System.Net;
using System.Net.Sockets;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.GameEnvironment;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;

namespace CyviTor.Tests
{
    /// <summary>
    /// The master's StaticData as Program.DoMainWork builds it, on loopback, with the setup definition and
    /// the settings in the given folder. The servers are created, not started.
    /// </summary>
    public static class TestMaster
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Create(string folder, string setupDefinitionJson, int devicePort = 0, int adminPort = 0, int openVRPort = 0)
        {
            string setupPath = Path.Combine(folder, "setupDefinition.json");
            File.WriteAllText(setupPath, setupDefinitionJson);
            StaticData.options = new MasterOptions(["--ListenOnlyOnLocalhost", "--siteDefFilePath", setupPath, "--gameEnvironmentSettingsPath", Path.Combine(folder, "gameEnvironmentSettings.json")]);
            StaticData.subscriptionHandler = new SubscriptionHandler();
            StaticData.subscriptionsSinks.Clear();
            StaticData.demoLogger = new DemoLogger();
            StaticData.vrChatIntegration = new VRChatIntegration();
            StaticData.localOpenVRDriverHandler = new OpenVRHandler(IPAddress.Loopback, openVRPort);
            StaticData.oscHandler = new OSCHandler();
            StaticData.deviceEndpointServer = new DeviceEndpointServer(IPAddress.Loopback, devicePort);
            StaticData.adminServer = new AdminEndpointServer(IPAddress.Loopback, adminPort);
            StaticData.RFGlobalController = new RFGlobalController();
            StaticData.gameEnvironmentHandler = new GameEnvironmentHandler(StaticData.options.siteDefFilePath, StaticData.options.gameEnvironmentSettingsPath);
        }
    }
}
