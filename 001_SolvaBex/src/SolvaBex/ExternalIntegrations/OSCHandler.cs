/*
 * Sends tracked device poses to VRChat over OSC. Start connects to one fixed target and starts a
 * background thread that refreshes OSCQuery every three seconds. Each announced VRChat client is
 * added as another target, keyed by its port. As a subscription sink, the handler accepts only
 * "poseVsHMD" updates while OSC output is enabled; it converts each pose from the app's axes to
 * VRChat's and sends position and Euler rotation to every target. Devices reach output addresses
 * through eight tracker slots, which OnAssignedDevicesChanged rebuilds by mark-and-sweep when
 * roles change; the head device skips the slots and goes to "head".
 */
using System.Collections.Concurrent;
using System.Net;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SolvaBex.GameEnvironment.Helpers;
using CyviTor;
using CyviTor.DataSubscription;
using CalnoNor;
using CalnoNor.Utilities;
using VRChatOSCLib;

namespace SolvaBex.ExternalIntegrations
{
    public class OSCHandler : ISubscriptionSink
    {
        private VRChatOSC vrcOsc = new VRChatOSC();

        private VRC.OSCQuery.OSCQueryService? oscQueryService;

        /// <summary>
        /// One of VRChat's tracker outputs; its array position gives the OSC tracker number. In
        /// knee mode one device can hold two slots, a normal one and one with
        /// isFakeAdditionalTracker set.
        /// </summary>
        public struct OSCTrackerOutputSlot
        {
            /// <summary>
            /// True while the slot carries deviceID; freed slots also get deviceID reset to 0.
            /// </summary>
            public bool assigned;

            public uint deviceID;

            // Used for the lower leg trackers in full body tracking.
            public bool isFakeAdditionalTracker;
            
            /// <summary>
            /// Mark for OnAssignedDevicesChanged: cleared on all slots, set again by
            /// AssginDevicesIfPossible for each slot whose device is still assigned, and slots left
            /// unmarked are freed.
            /// </summary>
            public bool usedThisTime;
        }

        /// <summary>
        /// Eight slots, matching the tracker numbers 1 to 8 that GetAssignedTrackerIndex produces.
        /// </summary>
        private OSCTrackerOutputSlot[] trackerOutputSlots = new OSCTrackerOutputSlot[8];

        private Vector3 lastHMDPosition = Vector3.Zero;
        private Quaternion lastHMDRotation = Quaternion.Identity;

        // Local UDP port on which each client's messages are received; 0 lets every listener take a
        // free port.
        private int oscUDPListeningPort = 0;
        private int oscTCPListeningPort = -1;

        /// <summary>
        /// Output targets keyed by UDP port; Start stores its fixed target here too, and
        /// SendVector3ToOSC sends each pose to every value. The concurrent dictionary lets the
        /// discovery thread add clients while sends enumerate it.
        /// </summary>
        private ConcurrentDictionary<int, VRChatOSC> connectedVRChatInstances = new ConcurrentDictionary<int, VRChatOSC>();

        /// <summary>
        /// Set by OnAssignedDevicesChanged from the Head role; while headDeviceUsed is true this
        /// device is reported as "head" before any slot lookup.
        /// </summary>
        private uint headDeviceID;
        private bool headDeviceUsed = false;

        /// <summary>
        /// Runs for each OSCQuery service announcement. Only names containing "VRChat-Client-" are
        /// used, and a port already in the dictionary is skipped, so repeated announcements from
        /// the periodic refresh do not open duplicate connections. This also skips a client that
        /// announces the port passed to Start.
        /// </summary>
        private void ProfileSeen(VRC.OSCQuery.OSCQueryServiceProfile profile)
        {
            if (profile.name.Contains("VRChat-Client-"))
            {
                if (!connectedVRChatInstances.ContainsKey(profile.port))
                {
                    MasterLogger.Info($"OSCHandler: Found VRChat OSCQuery profile: {profile.name} at {profile.address}:{profile.port}");
                    VRChatOSC connectedVrcOsc = new VRChatOSC();
                    connectedVrcOsc.Connect(profile.address, profile.port);
                    connectedVRChatInstances.TryAdd(profile.port, connectedVrcOsc);
                    connectedVrcOsc.Listen(oscUDPListeningPort, 4096);
                    connectedVrcOsc.OnMessage += OnVRChatOSCMessageReceived;
                }
            }
        }

        private void OnVRChatOSCMessageReceived(object? source, VRCMessage message)
        {
            if (message.Address.Contains("/avatar/parameters/"))
            {
            }
        }

        /// <summary>
        /// Poses go to the given output target and to the VRChat clients found through OSCQuery, each
        /// at the address and port it announces (SendVector3ToOSC).
        /// </summary>
        public void Start(string ipAddress, int port)
        {
            // IPAddress.Parse throws on an invalid address before anything is registered.
            vrcOsc.Connect(IPAddress.Parse(ipAddress), port);
            connectedVRChatInstances.TryAdd(port, vrcOsc);
            oscQueryService = new VRC.OSCQuery.OSCQueryService();
            oscQueryService.OnOscServiceAdded += OnOscServiceAdded;
            // A background thread, so the endless refresh loop does not keep the process alive;
            // OnOscServiceAdded is hooked first so the first refresh already reaches ProfileSeen.
            new Thread(() => FindAndConnectToVRChatInstancesWorker()) { IsBackground = true, Name = "OSCQuery discovery" }.Start();
        }

        /// <summary>
        /// Accepts only "poseVsHMD", and only while OSC output is enabled at the moment of the
        /// check.
        /// </summary>
        public bool CaresAboutSubscription(SubscriptionInfo subscriptionInfo)
        {
            if (!StaticData.gameEnvironmentHandler.gameEnvironmentSettings.enableOSCOutput)
                return false;
            return subscriptionInfo.subscriptionName == "poseVsHMD";
        }

        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan)
        {

        }

        /// <summary>
        /// Rechecks the setting and returns early without targets, so disabling output stops sends
        /// even for subscriptions already accepted. Values that are not TrackingOutput and devices
        /// without a slot are dropped; the lookup asks for the normal slot (isFakeTrackerFeet
        /// false).
        /// </summary>
        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo)
        {
            if (!StaticData.gameEnvironmentHandler.gameEnvironmentSettings.enableOSCOutput)
                return;
            int connectedInstances = connectedVRChatInstances.Count;
            if (connectedInstances == 0)
                return;

            if (subscriptionInfo.underlyingObject.GetValue() is not TrackingOutput trackingOutput ||
                !GetAssignedTrackerIndex(subscriptionInfo.deviceID, false, out string index))
                return;
            ConvertTrackingOutputToUnityCoords(trackingOutput, out Vector3 position, out Vector3 euler);
            SendVector3ToOSC($"/tracking/trackers/{index}/position", position);
            // VRChat takes the rotation as Euler angles in degrees.
            SendVector3ToOSC($"/tracking/trackers/{index}/rotation", euler * BRAREVELMath.RAD_TO_DEG);
        }

        private void OnOscServiceAdded(VRC.OSCQuery.OSCQueryServiceProfile service)
        {
            ProfileSeen(service);
        }

        /// <summary>
        /// Refreshes OSCQuery discovery every 3000 ms without end; because the wait sits in
        /// finally, a failed refresh is logged and the next one still follows after the same delay.
        /// </summary>
        private Task FindAndConnectToVRChatInstancesWorker()
        {
            while (true)
            {
                try
                {
                    oscQueryService.RefreshServices();
                }
                catch (Exception e)
                {
                    MasterLogger.Error($"OSCHandler: Exception while refreshing OSCQuery services: {e}");
                }
                finally
                {
                    Task.Delay(3000).Wait();
                }
            }
        }

        /// <summary>
        /// Sends one OSC message carrying the vector to every target, including Start's fixed
        /// target; with no targets nothing is sent.
        /// </summary>
        private void SendVector3ToOSC(string address, Vector3 vector)
        {
            foreach (var vrcInstance in connectedVRChatInstances.Values)
            {
                vrcInstance.SendTo(address,
                    [vector]);
            }
        }

        /// <summary>
        /// Swaps X and Z and keeps Y, so (1, 2, 3) becomes (3, 2, 1); applying it twice returns the
        /// input, so it converts in both directions.
        /// </summary>
        private Vector3 SwapCoordinateSystemVector(in Vector3 input)
        {
            // VRChat's and VRC OSC's coordinate system is:
            // X:  left-right
            // Y: up-down
            // Z: front-back
            // While DorteMex uses the following up until now:
            // X: right-left
            // Y: down-up
            // Z: back-front
            // So we swap the X and Z axes to convert between the two coordinate systems.
            return new Vector3(input.Z, input.Y, input.X);
        }

        /// <summary>
        /// Position needs only the axis swap. The rotation goes through axis-angle form so the same
        /// swap can be applied to its axis; the result leaves as ZXY Euler angles in radians, which
        /// the caller turns into degrees.
        /// </summary>
        public void ConvertTrackingOutputToUnityCoords(TrackingOutput input, out Vector3 outputPosition, out Vector3 outputEuler)
        {
            outputPosition = SwapCoordinateSystemVector(input.position);
            // DorteMex's and Virtual Motion Studio's rotations are based on every axis* pointing the same direction.
            // VRChat's rotations are based on X pointing left, Y pointing up and Z pointing forward.
            // This function converts from one to the other.
            BRAREVELMath.AxisAngle(input.rotation, out Vector3 axis, out float angle);
            // Swapping two axes mirrors space and reverses handedness, so the same physical turn
            // has the opposite sign in the new frame; negating the angle makes up for it.
            Quaternion actualQ = Quaternion.CreateFromAxisAngle(SwapCoordinateSystemVector(axis), -angle);
            outputEuler = BRAREVELMath.QuaternionToEulerUnity_ZXY(actualQ);
        }

        /// <summary>
        /// Rebuilds the slot table in passes: unmark all slots, let AssginDevicesIfPossible mark
        /// slots whose device is still assigned and fill free slots, then free unmarked slots. A
        /// second assignment runs after any slot is freed, so devices that found no room the first
        /// time can take the freed slots. Surviving devices keep their slot, so their tracker
        /// numbers stay the same.
        /// </summary>
        public void OnAssignedDevicesChanged()
        {
            // headDeviceID is meaningful only when TryGetSingleDeviceFromRole returns true.
            headDeviceUsed = StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.Head, out headDeviceID);
            for (int i = 0; i < trackerOutputSlots.Length; i++)
            {
                trackerOutputSlots[i].usedThisTime = false;
            }
            AssginDevicesIfPossible();

            bool dataChanged = false;
            for (int i = 0; i < trackerOutputSlots.Length; i++)
            {
                if (!trackerOutputSlots[i].usedThisTime && trackerOutputSlots[i].assigned)
                {
                    trackerOutputSlots[i].assigned = false;
                    trackerOutputSlots[i].deviceID = 0;
                    dataChanged = true;
                }
            }
            // If we removed a tracker, try to assign a new one.
            if (dataChanged)
            {
                AssginDevicesIfPossible();
            }
            
            MasterLogger.Info($"OSCHandler: Assigned devices changed, tracker output slots updated:");
            for (int i = 0; i < trackerOutputSlots.Length; i++)
            {
                MasterLogger.Info($"Slot {i}: Assigned: {trackerOutputSlots[i].assigned}, Device ID: {trackerOutputSlots[i].deviceID}, isFeet: {trackerOutputSlots[i].isFakeAdditionalTracker}");
            }
        }

        /// <summary>
        /// Walks the assigned devices while holding the lock of the shared assignedDevices object.
        /// Each device with a role other than Unassigned needs one normal slot; in DOF6PLUS mode
        /// the left and right leg devices also need a fake slot. A device's existing slots are
        /// marked first, and missing ones take the lowest free slots. When all eight are taken, the
        /// device gets no slot and its poses are not sent.
        /// </summary>
        private void AssginDevicesIfPossible()
        {
            var assigned_devices = StaticData.gameEnvironmentHandler.assignedDevices;
            lock (assigned_devices)
            {
                var allDevices = assigned_devices.GetAssignedDevices().ToList();
                for (int i = 0; i < allDevices.Count; i++)
                {
                    var deviceID = allDevices[i];
                    var deviceRole = assigned_devices.GetDeviceRole(deviceID);
                    if (deviceRole == AssignedDevices.AssignedDeviceRole.Unassigned)
                        continue;

                    bool isKneeTracking = assigned_devices.GetCurrentProfileWorkingMode() == AssignedDevices.AssignedDevicesProfile.EditableSettings.ProfileWorkingMode.DOF6PLUS;
                    bool isKneeMost = isKneeTracking && (deviceRole == AssignedDevices.AssignedDeviceRole.LeftLeg || deviceRole == AssignedDevices.AssignedDeviceRole.RightLeg);

                    bool isAlreadyAssigned = false;
                    // Starts true when no fake slot is needed, so other devices never look for or
                    // claim one.
                    bool isKneeAlreadyAssigned = !isKneeMost;
                    for (int j = 0; j < trackerOutputSlots.Length; j++)
                    {
                        // A matching slot not flagged isFakeAdditionalTracker is the normal one; a
                        // flagged match is only accepted as the fake slot.
                        if (!isAlreadyAssigned && trackerOutputSlots[j].assigned && trackerOutputSlots[j].deviceID == deviceID && !trackerOutputSlots[j].isFakeAdditionalTracker)
                        {
                            isAlreadyAssigned = true;
                            trackerOutputSlots[j].usedThisTime = true;
                        } else if (!isKneeAlreadyAssigned && trackerOutputSlots[j].assigned &&
                                   trackerOutputSlots[j].deviceID == deviceID &&
                                   trackerOutputSlots[j].isFakeAdditionalTracker)
                        {
                            isKneeAlreadyAssigned = true;
                            trackerOutputSlots[j].usedThisTime = true;
                        }
                    }

                    // Trace for a leg device in DOF6PLUS with all slots free: slot 0 becomes its
                    // normal slot, slot 1 its fake slot, and at slot 2 both flags are set so the
                    // loop breaks. A device needing one slot takes slot 0 and passes over the
                    // later free slots.
                    if (!isAlreadyAssigned || !isKneeAlreadyAssigned)
                    {
                        // Find a free spot in the tracker output slots
                        for (int j = 0; j < trackerOutputSlots.Length; j++)
                        {
                            if (!trackerOutputSlots[j].assigned)
                            {
                                // 'Normal' trackers do not need a fake tracker.
                                if (!isAlreadyAssigned)
                                {
                                    trackerOutputSlots[j].assigned = true;
                                    trackerOutputSlots[j].deviceID = deviceID;
                                    trackerOutputSlots[j].usedThisTime = true;
                                    trackerOutputSlots[j].isFakeAdditionalTracker = false;
                                    isAlreadyAssigned = true;
                                }

                                // Single leg trackers do not need a fake tracker.
                                else if (isKneeAlreadyAssigned && isKneeMost)
                                {
                                    break;
                                }

                                else if (!isKneeAlreadyAssigned)
                                {
                                    trackerOutputSlots[j].assigned = true;
                                    trackerOutputSlots[j].deviceID = deviceID;
                                    trackerOutputSlots[j].usedThisTime = true;
                                    trackerOutputSlots[j].isFakeAdditionalTracker = true;
                                    isKneeAlreadyAssigned = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The head device matches first, even if it also holds a slot. Otherwise returns the
        /// 1-based number of the first assigned slot whose device and fake flag both match: slot
        /// index 2 gives "3". With no match it returns false and indexString stays "none".
        /// </summary>
        public bool GetAssignedTrackerIndex(uint deviceID, bool isFakeTrackerFeet, out string indexString)
        {
            if (headDeviceUsed && deviceID == headDeviceID)
            {
                indexString = "head";
                return true;
            }
            indexString = "none";
            for (int i = 0; i < trackerOutputSlots.Length; i++)
            {
                if (trackerOutputSlots[i].assigned && trackerOutputSlots[i].deviceID == deviceID && trackerOutputSlots[i].isFakeAdditionalTracker == isFakeTrackerFeet)
                {
                    // VRChat numbers its OSC trackers 1 to 8.
                    indexString = (i + 1).ToString();
                    return true;
                }
            }
            return false;
        }
    }
}
