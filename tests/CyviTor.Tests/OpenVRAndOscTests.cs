using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CyviTor.DataSubscription;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using SolvaBex.ExternalIntegrations;
using SolvaBex.OpenVR;
using Xunit;
using static CalnoNor.EndpointNetworking.EndpointConnection;

namespace CyviTor.Tests
{
    public class OpenVRAndOscTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("cyvitor-openvr-osc").FullName;
        /// <summary>
        /// The pose submitted in the tests: position (1, 2, 3), a 0.5 rad turn about Y, then two
        /// vectors whose values 4 to 9 appear in order in the driver message.
        /// </summary>
        private readonly TrackingOutput trackerPose = new TrackingOutput(new Pose(new Vector3(1, 2, 3), Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f)), new Vector3(4, 5, 6), new Vector3(7, 8, 9), 1234);

        // A master as Program builds it, from a setup definition with one RX tracker (7) on the waist.
        private GameEnvironmentDevice StartMaster(int openVRPort)
        {
            TestMaster.Create(folder, """{"devices":[{"name":"tracker","type":1,"id":7}],"profiles":[{"waist":7,"editableSettings":{"name":"Default"}}],"currentProfileName":"Default"}""", openVRPort: openVRPort);
            Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(7, out GameEnvironmentDevice tracker));
            return tracker;
        }

        [Fact]
        public void TrackerPosesReachTheDriverAndItsHMDPoseIsKept()
        {
            int port = TestMaster.FreePort();
            var tracker = StartMaster(port);
            var openVR = StaticData.localOpenVRDriverHandler;
            openVR.Start();
            StaticData.subscriptionsSinks.Add(openVR);
            var driver = new OpenVRDriver();
            try
            {
                driver.Start(IPAddress.Loopback, port);
                // The handler reports the pose as up to date only once the driver has sent its HMD
                // pose, allowed up to 3 s here.
                Assert.True(SpinWait.SpinUntil(() => openVR.isPoseUpToDate, 3000));
                Assert.Equal(new Vector3(0.1f, 1.6f, 0.2f), openVR.GetLastHMDPose().position);
                // Both position and rotation must match what the driver sent exactly, so the
                // handler keeps the HMD pose as received.
                Assert.Equal(new Quaternion(0, 0.6f, 0, 0.8f), openVR.GetLastHMDPose().rotation);

                tracker.tracking_RoleHandler.poseWithAdapterOffset.SubmitChanges(trackerPose);
                byte[] message;
                do
                    Assert.True(driver.received.TryTake(out message, 2000));
                while (message[0] != 3); // SetDevicePose, after SetAssignedDevices
                // Byte 0 is the message type and bytes 1 to 4 the device ID, 7 for the waist
                // tracker.
                Assert.Equal(7u, BitConverter.ToUInt32(message, 1));
                // From byte 6, the payload is 13 floats: the position, the rotation as X, Y, Z, W,
                // then the two vectors of trackerPose.
                Assert.Equal([1, 2, 3, trackerPose.rotation.X, trackerPose.rotation.Y, trackerPose.rotation.Z, trackerPose.rotation.W, 4, 5, 6, 7, 8, 9], MemoryMarshal.Cast<byte, float>(message.AsSpan(6)).ToArray());
            }
            finally
            {
                driver.Stop();
                openVR.Stop();
                // Clearing the static sink list keeps this handler from receiving pose changes in
                // later tests.
                StaticData.subscriptionsSinks.Clear();
            }
        }

        [Fact]
        public void PoseVsHMDGoesToADiscoveredVRChatOnTheTrackerSlotUnlessOscOutputIsOff()
        {
            var tracker = StartMaster(TestMaster.FreePort());
            using var vrchat = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Receive then throws a SocketException after 500 ms, which the loop uses to retry and
            // the end of the test uses to prove silence.
            vrchat.Client.ReceiveTimeout = 500;
            // The process ID keeps the announced service name distinct between runs.
            using var announcement = VRC.OSCQuery.OSCQueryService.Announce("VRChat-Client-Test" + Environment.ProcessId, ((IPEndPoint)vrchat.Client.LocalEndPoint).Port);
            StaticData.oscHandler.Start("127.0.0.1", 9000);
            StaticData.subscriptionsSinks.Add(StaticData.oscHandler);
            try
            {
                // Discovery runs at once and then every 3 s; submit until a position message arrives
                // (discovery may land between a position and its rotation).
                IPEndPoint from = null;
                string message = "";
                // Up to ten tries of at most 500 ms each give about 5 s, longer than one 3 s
                // discovery round.
                for (int i = 0; i < 10 && !message.StartsWith("/tracking/trackers/1/position\0"); i++)
                {
                    tracker.tracking_RoleHandler.poseVsHMD.SubmitChanges(trackerPose);
                    try { message = System.Text.Encoding.ASCII.GetString(vrchat.Receive(ref from)); } catch (SocketException) { }
                }
                Assert.StartsWith("/tracking/trackers/1/position\0", message);
                // Rotation and any other pending packets are drained so the final Receive only
                // sees messages sent after OSC output is off.
                while (vrchat.Available > 0)
                    vrchat.Receive(ref from);

                // With output off, the next pose change must send nothing, so Receive times out;
                // the setting is left off after the test.
                StaticData.gameEnvironmentHandler.gameEnvironmentSettings.enableOSCOutput = false;
                tracker.tracking_RoleHandler.poseVsHMD.SubmitChanges(trackerPose);
                Assert.Throws<SocketException>(() => vrchat.Receive(ref from));
            }
            finally
            {
                StaticData.subscriptionsSinks.Clear();
            }
        }

        [Fact]
        public void ALegTrackerKeepsItsSlotWhenItsKneeSlotIsBelowIt()
        {
            TestMaster.Create(folder, """{"devices":[{"name":"waist","type":1,"id":7},{"name":"leg","type":1,"id":8}],"profiles":[{"waist":7,"leftLeg":8,"editableSettings":{"name":"Default","trackingMode":"DOF6"}}],"currentProfileName":"Default"}""");
            var assignedDevices = StaticData.gameEnvironmentHandler.assignedDevices;
            var osc = StaticData.oscHandler;
            osc.OnAssignedDevicesChanged(); // slot 1 waist, slot 2 leg
            // Unassigning the waist device frees slot 1, while the leg keeps slot 2.
            assignedDevices.UnassignDevice(7);
            // the knee slot of 6DoF+ takes the freed slot 1
            assignedDevices.SetActiveProfileEditableSettings("""{"trackingMode":"DOF6PLUS"}""");
            osc.OnAssignedDevicesChanged();

            // Using & rather than && runs both lookups, so both out strings are definitely
            // assigned for the next line.
            Assert.True(osc.GetAssignedTrackerIndex(8, false, out string normal) & osc.GetAssignedTrackerIndex(8, true, out string knee));
            // The leg keeps slot 2 for its normal pose, and its knee gets the lower slot 1.
            Assert.Equal(("2", "1"), (normal, knee));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
