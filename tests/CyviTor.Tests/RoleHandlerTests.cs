/*
 * Tests a handler class carrying two role attributes, the depth camera's report of feet tracking
 * on the first sample of a session, loading a numeric local setting from a device's stored
 * settings, and loading HMD adapters twice. The device tests build a master from a JSON setup
 * definition in the instance's temporary folder. xUnit creates that folder anew for each test, and
 * Dispose deletes it.
 */
using CalnoNor;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.GameEnvironment.Helpers;
using Xunit;

namespace CyviTor.Tests
{
    /// <summary>
    /// Role handlers, device settings and adapters on a master built by TestMaster, with devices on a
    /// fake channel of the device endpoint server.
    /// </summary>
    public class RoleHandlerTests : IDisposable
    {
        private const uint DepthTracker = 0x7A000301;
        private readonly string folder = Directory.CreateTempSubdirectory("cyvitor-roles").FullName;

        // One class may carry several roles
        [DeviceRole(DeviceHandler.HUB_Common)]
        [DeviceRole(DeviceHandler.HUB_Charging)]
        private class TwoRoleHandler : BASE_DeviceRoleHandler
        {
            public TwoRoleHandler() : base(null) { }
        }

        [Fact]
        public void AHandlerClassWithTwoRolesGivesARole()
        {
            // With two role attributes, GetRole gives the first listed, HUB_Common.
            Assert.Equal(DeviceHandler.HUB_Common, new TwoRoleHandler().GetRole());
        }

        [Fact]
        public void TheFirstDepthSampleOfASessionSubmitsFeetTrackingPresence()
        {
            // The $$ prefix makes {{ }} the interpolation, so the JSON's single braces stay
            // literal.
            TestMaster.Create(folder, $$"""{"devices":[{"name":"depth","type":"RXDepth","id":{{DepthTracker}}}]}""");
            Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(DepthTracker, out var device));
            var link = StaticData.deviceEndpointServer.CreateNewFakeCommunicationChannel<DeviceLink>(null);
            var depthCamera = (DepthCameraRoleHandler)device.hanlderByRole[DeviceHandler.DepthCamera];
            int submitted = 0;
            // Counts local change events so the test can check the presence was submitted exactly
            // once.
            depthCamera.lidarFeetTrackingPresent.RegisterLocalOnChangeEvent(p => submitted++);

            link.StartSession(device);
            // Starting the session alone does not report feet tracking.
            Assert.False(depthCamera.lidarFeetTrackingPresent.Value);

            // A low resolution sample: timestamp and 16 zones of 12 bits
            link.Send(DepthTracker, DeviceMessageType.DCH_MESSAGE_TYPE_TOF_SAMPLE, new byte[26]);
            // 16 zones of 12 bits take 24 bytes, leaving 2 of the 26 for the timestamp.
            Assert.True(SpinWait.SpinUntil(() => submitted == 1, 2000));
            Assert.True(depthCamera.lidarFeetTrackingPresent.Value);
        }

        [Fact]
        public void ALocalSettingHoldingANumberIsLoadedFromTheSetupDefinition()
        {
            // The stored value is the string "5", which must come back as the int 5; with $$$,
            // only triple braces interpolate.
            TestMaster.Create(folder, $$$"""{"devices":[{"name":"depth","type":"RXDepth","id":{{{DepthTracker}}},"settingsStorage":{"count":"5"}}]}""");
            var count = new Subscribable<int>(0);
            var info = new SubscriptionInfo("depth/count", ["depth", "count", DepthTracker.ToString()], count, DeviceHandler.Common, DepthTracker, new SubscribableDetailsAttribute(true, SubscribableItemType.LocalSetting));
            count.RegisterOnChangeEvent((_, _) => { }, info);

            StaticData.gameEnvironmentHandler.deviceSettingsHandler.QueueSettingRequestIfNeccessary(info);
            // lastTimeUpdated leaving MinValue marks the setting as loaded; the test allows 3 s.
            Assert.True(SpinWait.SpinUntil(() => info.lastTimeUpdated != DateTime.MinValue, 3000));
            Assert.Equal(5, count.Value);
        }

        [Fact]
        public void AdaptersLoadAgainAfterAFirstLoad()
        {
            string oldDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                // The fresh temporary folder holds no adapter files, so only the built-in none
                // adapter can be listed.
                AdaptersHandler.LoadHMDAdapters();
                AdaptersHandler.LoadHMDAdapters();
            }
            finally
            {
                Environment.CurrentDirectory = oldDirectory;
            }
            // Single fails if the second load duplicated the none adapter.
            Assert.Equal(AdaptersHandler.NONE_ADAPTER_GUID, Assert.Single(AdaptersHandler.GetControllerAdaptersDataReducedInfoUIOnly()).id);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
