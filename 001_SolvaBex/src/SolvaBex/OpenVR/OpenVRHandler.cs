using System.IO;
using System.Net;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.GameEnvironment.ClassDefinitions;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Other;
using SolvaBex.GameEnvironment.Helpers;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices;

namespace SolvaBex.OpenVR
{
    /// <summary>
    /// Endpoint server for our SteamVR driver. Every message is a type byte (OpenVRMessageType)
    /// followed by its payload, numbers in machine byte order. Poses, batteries, assignments and
    /// button presses go out as Data frames to every connection; the HMD pose and name are asked
    /// of the most recently connected driver with Requests.
    /// </summary>
    public class OpenVRHandler : BaseEndpointServer, ISubscriptionSink
    {
        const long NO_DRIVER = -1;
        /// <summary>
        /// position (3), rotation x,y,z,w (4), velocity (3), angular velocity (3).
        /// </summary>
        const int POSE_FLOAT_COUNT = 13;
        const int HMD_POLL_INTERVAL_MS = 20;
        const long HMD_POSE_MAX_AGE_MS = 1000;
        static readonly TimeSpan HMD_REQUEST_TIMEOUT = TimeSpan.FromMilliseconds(100);
        static readonly byte[] GET_HMD_POSE_REQUEST = { (byte)OpenVRMessageType.GetHMDPose };
        static readonly byte[] GET_HMD_NAME_REQUEST = { (byte)OpenVRMessageType.GetHMDName };

        /// <summary>
        /// Connection IDs are built from non-negative halves, so -1 never names a connection.
        /// </summary>
        long driverConnectionID = NO_DRIVER;
        long hmdNameAskedConnectionID = NO_DRIVER;
        long lastHMDPoseTimeMS = 0;
        volatile Pose lastHMDPose = new Pose();

        /// <summary>
        /// Name the driver reported for the headset, null until one answered. Meant for resolving
        /// the profile's "auto" HMD adapter.
        /// </summary>
        public volatile string hmdName;

        readonly object trackerLogLock = new object();
        BinaryWriter _trackerDebugFileWriter;
        /// <summary>
        /// When set, every tracker pose sent is also appended as: long systemTimestampUS, uint
        /// deviceID, 13 floats (as in SetDevicePose). Null = off.
        /// </summary>
        public BinaryWriter trackerDebugFileWriter
        {
            get { lock (trackerLogLock) { return _trackerDebugFileWriter; } }
            set { lock (trackerLogLock) { _trackerDebugFileWriter = value; } }
        }

        /// <summary>
        /// True while a driver is connected and its last HMD pose answer is under a second old.
        /// </summary>
        public bool isPoseUpToDate => Interlocked.Read(ref driverConnectionID) != NO_DRIVER
            && Environment.TickCount64 - Interlocked.Read(ref lastHMDPoseTimeMS) < HMD_POSE_MAX_AGE_MS;

        public bool isSteamVRDriverInstalled => Directory.Exists(GetInstallDirectoryForOurDriver());

        public OpenVRHandler(IPAddress ipToListenOn, int portToListenOn) : base(ipToListenOn, portToListenOn)
        {

        }

        /// <summary>
        /// The driver folder, holding resources/models/controller_left|right for the adapter render
        /// models (AdaptersHandler.UpdateSteamVRModelsIfNeccessary).
        /// </summary>
        public static string GetInstallDirectoryForOurDriver()
        {
            return Path.Combine(Environment.CurrentDirectory, "OpenVRDriver");
        }

        public Pose GetLastHMDPose()
        {
            return lastHMDPose;
        }

        public override void Start()
        {
            base.Start();
            new Thread(HMDPollingWork) { IsBackground = true, Name = "OpenVR HMD polling" }.Start();
        }

        public override void InternalMessageHandler(long localEndpointConnectionID, Span<byte> payload)
        {
            // The driver only sends Requests; a Data frame from it has no meaning here.
            MasterLogger.Warn($"[OpenVR] Ignoring unexpected data message ({payload.Length} bytes) from driver {localEndpointConnectionID}");
        }

        public override void OnEndpointClientConnected(long localEndpointConnectionID)
        {
            MasterLogger.Info($"OpenVR driver {localEndpointConnectionID} connected");
            Interlocked.Exchange(ref lastHMDPoseTimeMS, 0);
            Interlocked.Exchange(ref driverConnectionID, localEndpointConnectionID);
            // The HMD name is asked by the polling thread, so this accept thread does not block.
            SendData(localEndpointConnectionID, BuildAssignedDevicesMessage());
        }

        public override void OnEndpointClientDisconnected(long localEndpointConnectionID, string reason)
        {
            MasterLogger.Info($"OpenVR driver {localEndpointConnectionID} disconnected: {reason}");
            // Called again for the same ID on later maintenance passes; only the current driver
            // clears the state.
            if (Interlocked.CompareExchange(ref driverConnectionID, NO_DRIVER, localEndpointConnectionID) == localEndpointConnectionID)
            {
                Interlocked.Exchange(ref lastHMDPoseTimeMS, 0);
            }
        }

        public override void OnServerStatsReady(EndpointServerStats stats)
        {
            // No per-second work: driver liveness is judged from HMD pose answers.
        }

        /// <summary>
        /// DoHapticPulse: type, deviceID u32, intensity float, durationMS u16. Answers Not_OK when
        /// the device has no haptic handler or its integrations are disabled.
        /// </summary>
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(long localEndpointConnectionID, int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            if (receivedPayload.Length < 1 || (OpenVRMessageType)receivedPayload[0] != OpenVRMessageType.DoHapticPulse)
                return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
            if (receivedPayload.Length != 1 + 4 + 4 + 2)
                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;

            uint deviceID = BitConverter.ToUInt32(receivedPayload.Slice(1));
            float intensity = BitConverter.ToSingle(receivedPayload.Slice(5));
            ushort durationMS = BitConverter.ToUInt16(receivedPayload.Slice(9));

            if (!StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out GameEnvironmentDevice device) ||
                device.hanlderByRole.GetValueOrDefault(DeviceHandler.Haptic) is not HapticRoleHandler haptic ||
                !haptic.hapticSettings.Value.enableIntegrations)
            {
                return EndpointConnection.EndpointConnectionRequestResult.Not_OK;
            }
            haptic.SendCustomPulse(intensity, durationMS);
            return EndpointConnection.EndpointConnectionRequestResult.OK;
        }

        /// <summary>
        /// Called on every assignment change, the first time from the GameEnvironmentHandler
        /// constructor, before Start, when no driver can be connected yet.
        /// </summary>
        public void AssignedDevicesChanged()
        {
            if (Interlocked.Read(ref driverConnectionID) == NO_DRIVER)
                return;
            Broadcast(BuildAssignedDevicesMessage());
        }

        public void OnMainButtonPressed(uint deviceID)
        {
            Span<byte> message = stackalloc byte[1 + 4];
            message[0] = (byte)OpenVRMessageType.MainButtonPressed;
            BitConverter.TryWriteBytes(message.Slice(1), deviceID);
            Broadcast(message);
        }

        /// <summary>
        /// SetAssignedDevices: type, then per assigned tracked device: deviceID u32, role byte
        /// (AssignedDeviceRole), additional tracker byte (OpenVRAdditionalTracker).
        /// </summary>
        byte[] BuildAssignedDevicesMessage()
        {
            var gameEnvironment = StaticData.gameEnvironmentHandler;
            List<byte> message = new List<byte> { (byte)OpenVRMessageType.SetAssignedDevices };
            // Copied first: the enumeration holds the assignments lock.
            foreach (uint deviceID in gameEnvironment.assignedDevices.GetAssignedDevices().ToArray())
            {
                if (!gameEnvironment.TryGetDeviceByID(deviceID, out GameEnvironmentDevice device) || device.tracking_RoleHandler == null)
                    continue;

                // A depth camera that sees the feet adds a feet tracker (its feetPose) to the device.
                bool hasFeetTracker = device.hanlderByRole.GetValueOrDefault(DeviceHandler.DepthCamera) is DepthCameraRoleHandler depthCamera && depthCamera.lidarFeetTrackingPresent.Value;
                message.AddRange(BitConverter.GetBytes(deviceID));
                message.Add((byte)gameEnvironment.assignedDevices.GetDeviceRole(deviceID));
                message.Add((byte)(hasFeetTracker ? OpenVRAdditionalTracker.FeetTracker : OpenVRAdditionalTracker.None));
            }
            return message.ToArray();
        }

        public bool CaresAboutSubscription(SubscriptionInfo subscriptionInfo)
        {
            bool driverConnected = Interlocked.Read(ref driverConnectionID) != NO_DRIVER;
            bool wanted = subscriptionInfo.subscriptionName switch
            {
                // The adapter-corrected pose is the one the game must get; "pose" is the bare
                // tracker (or a debug view of it).
                nameof(TrackedDeviceRoleHandler.poseWithAdapterOffset) => driverConnected || trackerDebugFileWriter != null,
                nameof(DepthCameraRoleHandler.feetPose) => driverConnected,
                nameof(BatteryRoleHanlder.battery) => driverConnected,
                _ => false
            };
            return wanted && StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(subscriptionInfo.deviceID) != AssignedDeviceRole.Unassigned;
        }

        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan)
        {
            // Updates are sent from OnSubscriptionChangeRAW, which has the typed value.
        }

        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo)
        {
            object value = subscriptionInfo.underlyingObject.GetValue();
            if (value is TrackingOutput trackingOutput)
            {
                bool isFeet = subscriptionInfo.subscriptionName == nameof(DepthCameraRoleHandler.feetPose);
                SendDevicePose(subscriptionInfo.deviceID, isFeet ? OpenVRAdditionalTracker.FeetTracker : OpenVRAdditionalTracker.None, trackingOutput);
            }
            else if (value is CommonRoleHandler.BatteryState battery)
            {
                SendDeviceBattery(subscriptionInfo.deviceID, battery);
            }
        }

        /// <summary>
        /// SetDevicePose: type, deviceID u32, additional tracker byte, 13 floats.
        /// </summary>
        void SendDevicePose(uint deviceID, OpenVRAdditionalTracker additionalTracker, TrackingOutput output)
        {
            Span<float> floats = stackalloc float[POSE_FLOAT_COUNT];
            output.position.CopyTo(floats);
            floats[3] = output.rotation.X;
            floats[4] = output.rotation.Y;
            floats[5] = output.rotation.Z;
            floats[6] = output.rotation.W;
            output.velocity.CopyTo(floats.Slice(7));
            output.angularVelocity.CopyTo(floats.Slice(10));

            Span<byte> message = stackalloc byte[1 + 4 + 1 + POSE_FLOAT_COUNT * 4];
            message[0] = (byte)OpenVRMessageType.SetDevicePose;
            BitConverter.TryWriteBytes(message.Slice(1), deviceID);
            message[5] = (byte)additionalTracker;
            MemoryMarshal.AsBytes(floats).CopyTo(message.Slice(6));
            Broadcast(message);

            if (additionalTracker == OpenVRAdditionalTracker.None)
            {
                lock (trackerLogLock)
                {
                    try
                    {
                        if (_trackerDebugFileWriter != null)
                        {
                            _trackerDebugFileWriter.Write(output.systemTimestampUS);
                            _trackerDebugFileWriter.Write(deviceID);
                            foreach (float f in floats)
                                _trackerDebugFileWriter.Write(f);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // stoptrackerlog closes the writer without this lock, before clearing it.
                    }
                }
            }
        }

        /// <summary>
        /// SetDeviceBattery: type, deviceID u32, percent i32, isCharging, isVinPresent,
        /// isChargeComplete (1 byte each), voltage, current, temperature floats.
        /// </summary>
        void SendDeviceBattery(uint deviceID, CommonRoleHandler.BatteryState battery)
        {
            Span<byte> message = stackalloc byte[1 + 4 + 4 + 3 + 3 * 4];
            message[0] = (byte)OpenVRMessageType.SetDeviceBattery;
            BitConverter.TryWriteBytes(message.Slice(1), deviceID);
            BitConverter.TryWriteBytes(message.Slice(5), battery.percent);
            message[9] = (byte)(battery.isCharging ? 1 : 0);
            message[10] = (byte)(battery.isVinPresent ? 1 : 0);
            message[11] = (byte)(battery.isChargeComplete ? 1 : 0);
            BitConverter.TryWriteBytes(message.Slice(12), battery.voltage);
            BitConverter.TryWriteBytes(message.Slice(16), battery.current);
            BitConverter.TryWriteBytes(message.Slice(20), battery.temperature);
            Broadcast(message);
        }

        /// <summary>
        /// Runs until Stop. Asks the current driver for the HMD name once per connection, then for
        /// the HMD pose every HMD_POLL_INTERVAL_MS.
        /// </summary>
        void HMDPollingWork()
        {
            byte[] responseBuffer = new byte[256];
            while (IsRunning)
            {
                try
                {
                    long connectionID = Interlocked.Read(ref driverConnectionID);
                    if (connectionID != NO_DRIVER)
                    {
                        if (hmdNameAskedConnectionID != connectionID)
                        {
                            hmdNameAskedConnectionID = connectionID;
                            RequestHMDName(connectionID, responseBuffer);
                        }
                        RequestHMDPose(connectionID, responseBuffer);
                    }
                }
                catch (Exception e)
                {
                    MasterLogger.Error($"[OpenVR] HMD polling failed: {e.Message}");
                }
                Thread.Sleep(HMD_POLL_INTERVAL_MS);
            }
        }

        /// <summary>
        /// The driver answers GetHMDName with the headset name in UTF-8.
        /// </summary>
        void RequestHMDName(long connectionID, byte[] responseBuffer)
        {
            Span<byte> response = responseBuffer;
            SendRequest(connectionID, GET_HMD_NAME_REQUEST, HMD_REQUEST_TIMEOUT, ref response);
            // Empty on timeout or refusal; left at full length when the connection is gone.
            if (response.Length == 0 || response.Length == responseBuffer.Length)
            {
                MasterLogger.Warn($"[OpenVR] Driver {connectionID} gave no HMD name");
                return;
            }
            hmdName = Encoding.UTF8.GetString(response);
            MasterLogger.Info($"[OpenVR] Driver reports HMD \"{hmdName}\"");
            AdaptersHandler.UpdateAutomaticAdapterIDs();
        }

        /// <summary>
        /// The driver answers GetHMDPose with 13 floats laid out as in SetDevicePose; the pose is
        /// fed to the head tracker as its reference.
        /// </summary>
        void RequestHMDPose(long connectionID, byte[] responseBuffer)
        {
            Span<byte> response = responseBuffer;
            SendRequest(connectionID, GET_HMD_POSE_REQUEST, HMD_REQUEST_TIMEOUT, ref response);
            if (response.Length != POSE_FLOAT_COUNT * 4)
                return;

            ReadOnlySpan<float> floats = MemoryMarshal.Cast<byte, float>(response);
            Vector3 position = new Vector3(floats.Slice(0, 3));
            Quaternion rotation = new Quaternion(floats[3], floats[4], floats[5], floats[6]);
            Vector3 velocity = new Vector3(floats.Slice(7, 3));
            Vector3 angularVelocity = new Vector3(floats.Slice(10, 3));

            lastHMDPose = new Pose(position, rotation);
            Interlocked.Exchange(ref lastHMDPoseTimeMS, Environment.TickCount64);
            // A separate instance: the coordinator may adjust the rotation it is given.
            StaticData.gameEnvironmentHandler.trackingCoordinator.InputReferencePositionForAssignedRole(new Pose(position, rotation), velocity, angularVelocity, AssignedDeviceRole.Head);
        }
    }
}
