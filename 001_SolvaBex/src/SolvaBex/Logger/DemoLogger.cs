/*
 * Records a demo file: a GZip-compressed binary stream written to demo.dat. Each record holds a
 * Stopwatch timestamp, a DemoLogType byte, a 4-byte device ID, a 4-byte payload length and the
 * payload. Starting writes a snapshot (timer frequency, home state, all device states, active
 * warnings). After that, text logs, subscription values, warnings and events append records until
 * stopping writes a closing snapshot and closes the file. Every writer checks isRecording and
 * rechecks it under writerLock. Subscription records are rate-limited per device and name, and
 * four subscriptions use fixed binary layouts instead of JSON.
 */
using CyviTor;
using CyviTor.DataSubscription;
using MessagePack;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using static CyviTor.MasterLogger;
using System.Text;
using System.Numerics;
using CalnoNor;
using CyviTor.GameEnvironment.ClassDefinitions;
using SolvaBex.DeviceCommunication.RoleHandlers.RF;

namespace SolvaBex.Logger
{
    /// <summary>
    /// As an ISubscriptionSink, it filters with CaresAboutSubscription and records values arriving
    /// through OnSubscriptionChangeRAW. OnSubscriptionChange is left empty.
    /// </summary>
    public class DemoLogger : ISubscriptionSink
    {
        /// <summary>
        /// Written as each record's type byte. Members take implicit values 0 to 7 in declaration
        /// order, so inserting or reordering members changes how existing demo files are read.
        /// </summary>
        public enum DemoLogType : byte
        {
            Text,
            DeviceSubscription,
            WarningStarted,
            WarningFinished,
            EventHappened,
            HomeState,
            DeviceState,
            StopwatchFrequency
        }

        /// <summary>
        /// The first payload byte of a subscription record, which tells a reader which layout
        /// follows. Reordering members breaks existing files, as with DemoLogType.
        /// </summary>
        public enum DemoLogSubscriptionFormat : byte
        {
            DefaultJSON,
            Pose,
            MagneticFields,
            MagneticFieldSphericalCoords,
            IMUData
        }

        /// <summary>
        /// Null while not recording. StartDemoRecording creates it, and StopDemoRecording closes
        /// and clears it.
        /// </summary>
        private BinaryWriter _writer;
        // Guards _writer and isRecording; the writer itself is nulled on stop, so it cannot be the lock.
        private readonly object writerLock = new object();
        private bool isRecording = false;

        public void StartDemoRecording()
        {
            // Only one recording runs at a time; a second start just logs a warning.
            if (isRecording)
            {
                MasterLogger.Warn("Demo recording is already started!");
                return;
            }

            // FileMode.Create overwrites any earlier demo.dat in the working directory.
            // BinaryWriter writes little-endian values into the GZip stream, which compresses them
            // on the way to the file.
            _writer = new BinaryWriter(new GZipStream(new FileStream("demo.dat", FileMode.Create), CompressionMode.Compress));

            // The flag must be set first, because every Add and Write method returns early while
            // isRecording is false. The nested lock calls inside those methods succeed because C#
            // locks are re-entrant on the same thread. The frequency record comes first so a
            // reader can turn the raw timestamps that follow into seconds.
            lock (writerLock)
            {
                isRecording = true;
                WriteStopwatchFrequency();
                AddHomeState();
                AddDeviceStates();
                AddManualInterestingNonChangingSubscriptions();
                SendAllActiveWarningsAsStarted();
            }
        }

        void AddManualInterestingNonChangingSubscriptions()
        {
            foreach (CyviTor.GameEnvironment.ClassDefinitions.GameEnvironmentDevice device in StaticData.gameEnvironmentHandler.GetAllDevices())
            {
                // Only HUB and Hyperball devices have their RF role handler's RemoteDeviceIDs
                // submitted.
                if(device.deviceType == CalnoNor.DeviceType.HUB || device.deviceType == CalnoNor.DeviceType.Hyperball)
                {
                    ((device.hanlderByRole[CalnoNor.DeviceHandler.HUB_RF]) as SolvaBex.DeviceCommunication.RoleHandlers.RF.HUB_RX_RoleHandler).RemoteDeviceIDs.SubmitChanges();
                }

            }
        }

        void SendAllActiveWarningsAsStarted()
        {
            // Each warning whose burst is still going is written once, under its own device.
            foreach (var deviceWarning in lastRepeatableWarningByFinishTime)
            {
                foreach (var typeWarning in deviceWarning.Value)
                {
                    if (typeWarning.Value.inBurst)
                        WarningStarted(deviceWarning.Key, typeWarning.Key);
                }
            }
        }

        public void AddTextLog(string text, MasterLoggerLevel level, string tag, uint deviceID = 0)
        {
            // Unlocked fast path for the usual not-recording case. The recheck under the lock
            // covers a stop that ran in between and nulled the writer.
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.Text);
                _writer.Write((uint)deviceID);
                var tagUtf8 = System.Text.Encoding.UTF8.GetBytes(tag);
                var textUtf8 = System.Text.Encoding.UTF8.GetBytes(text);
                // The payload is the level byte, a 4-byte tag length, the tag, a 4-byte text
                // length and the text, giving 5 + tag + 4 + text. For tag "RF" and text "ok" this
                // is 13.
                _writer.Write((uint)(5 + tagUtf8.Length + 4 + textUtf8.Length));
                _writer.Write((byte)level);
                // tagUtf8.Length is an int, so this writes the 4 bytes counted above.
                _writer.Write(tagUtf8.Length);
                _writer.Write(tagUtf8);
                _writer.Write((int)textUtf8.Length);
                _writer.Write(textUtf8);
            }
        }

        public bool IsRecording()
        {
            return isRecording;
        }

        /// <summary>
        /// Holds, per device, the last UTC time each subscription was recorded.
        /// WantToAcceptSubscription reads it, and it is updated only when a record is accepted, so
        /// refused updates do not push the window back.
        /// </summary>
        ConcurrentDictionary<uint, ConcurrentDictionary<string, DateTime>> lastTimeSubsciptionUpdatedOnEachDevice = new ConcurrentDictionary<uint, ConcurrentDictionary<string, DateTime>>();
        /// <summary>
        /// These names skip rate limiting entirely. Of them, only pose, magneticFields,
        /// RAWMagneticPositionTX2RX and receivedIMUData have binary layouts; the rest are written
        /// as JSON.
        /// </summary>
        List<string> alwaysLogSubscriptions = new List<string>() { "pose", "magneticFields", "debuggingOutputs", "currentFeedback", "RAWMagneticPositionTX2RX", "receivedIMUData", "filterFeedback", "magneticDebugDetails", "lastMagneticDebugResults" };
        /// <summary>
        /// These names use the 10-second minimum interval instead of the 0.9-second default.
        /// </summary>
        List<string> slowUpdates = new List<string>() { "deviceLifetimeInfo", "battery", "capabilities", "versionInfo" };

        TimeSpan defaultMinInterval = TimeSpan.FromSeconds(0.9);
        TimeSpan slowUpdateMinInterval = TimeSpan.FromSeconds(10);

        public void AddDeviceSubscription(string subscriptionName, uint deviceID, bool isAuto, object subscriptionContents)
        {
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                // Filtering and time stamping happen under the same lock, so two updates for one
                // subscription cannot both pass before either is stamped.
                if (!WantToAcceptSubscription(deviceID, subscriptionName))
                {
                    return;
                }
                else
                {
                    SetSubscriptionAsUpdated(deviceID, subscriptionName);
                }

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.DeviceSubscription);
                _writer.Write(deviceID);

                // These four names get fixed binary layouts, and each value must be the exact type
                // its writer casts to. Any other name is written as JSON.
                if (subscriptionName == "pose")
                {
                    WritePoseCustomFormat(subscriptionContents);
                }
                else if (subscriptionName == "magneticFields")
                {
                    WriteMagneticFieldsCustomFormat(subscriptionContents);
                }
                else if (subscriptionName == "RAWMagneticPositionTX2RX")
                {
                    WriteSphericalCoordsCustomFormat(subscriptionContents);
                }
                else if (subscriptionName == "receivedIMUData")
                {
                    WriteReceivedIMUDataCustomFormat(subscriptionContents);
                }
                else
                {
                    var nameUtf8 = System.Text.Encoding.UTF8.GetBytes(subscriptionName);
                    var subscriptionContentsStr = JsonConvert.SerializeObject(subscriptionContents, Formatting.None);
                    var subscriptionContentsUtf8 = System.Text.Encoding.UTF8.GetBytes(subscriptionContentsStr);
                    // The payload is the format byte, a 4-byte name length, the name, a 4-byte
                    // JSON length, the JSON and the isAuto byte, giving 10 + name + JSON bytes.
                    // The custom layouts carry neither the name nor isAuto.
                    _writer.Write((uint)(5 + nameUtf8.Length + 4 + subscriptionContentsUtf8.Length + 1));
                    _writer.Write((byte)DemoLogSubscriptionFormat.DefaultJSON);
                    _writer.Write(nameUtf8.Length);
                    _writer.Write(nameUtf8);
                    _writer.Write(subscriptionContentsUtf8.Length);
                    _writer.Write(subscriptionContentsUtf8);
                    _writer.Write(isAuto);
                }
            }
        }

        private void WriteReceivedIMUDataCustomFormat(object subscriptionContents)
        {
            var p = (IMUDataAsReceived)subscriptionContents;

            // This fixed length must equal the format byte plus every field written below.
            // Changing any field's type, or adding or removing one, means changing 67.
            _writer.Write((uint)(67));
            _writer.Write((byte)DemoLogSubscriptionFormat.IMUData);
            _writer.Write(p.deltaQ.X);
            _writer.Write(p.deltaQ.Y);
            _writer.Write(p.deltaQ.Z);
            _writer.Write(p.deltaQ.W);
            _writer.Write(p.dV.X);
            _writer.Write(p.dV.Y);
            _writer.Write(p.dV.Z);
            _writer.Write(p.dS.X);
            _writer.Write(p.dS.Y);
            _writer.Write(p.dS.Z);
            _writer.Write(p.packetCounterDelta);
            _writer.Write(p.timestamp);
            // Narrowed to float so this field has a fixed 4-byte size whatever the source type.
            _writer.Write((float)p.deviceDT);
            _writer.Write(p.accelFS ? (byte)1 : (byte)0);
            _writer.Write(p.gyroFS ? (byte)1 : (byte)0);
            _writer.Write(p.referenceOrientation.X);
            _writer.Write(p.referenceOrientation.Y);
            _writer.Write(p.referenceOrientation.Z);
            _writer.Write(p.referenceOrientation.W);
            _writer.Write(p.HWinterference ? (byte)1 : (byte)0);
        }

        private void WriteSphericalCoordsCustomFormat(object subscriptionContents)
        {
            var p = (SphericalCoordinates)subscriptionContents;
            // 25 counts the format byte and the six fields below, so it must change with them.
            _writer.Write((uint)(25));
            _writer.Write((byte)DemoLogSubscriptionFormat.MagneticFieldSphericalCoords);
            _writer.Write(p.radius);
            _writer.Write(p.alpha);
            _writer.Write(p.beta);
            _writer.Write(p.psi);
            _writer.Write(p.theta);
            _writer.Write(p.phi);
        }

        private void WriteMagneticFieldsCustomFormat(object subscriptionContents)
        {

            float[] magneticFields = (float[])subscriptionContents;
            // 37 is the format byte plus nine 4-byte floats. The array must hold at least nine
            // values, and only the first nine are recorded.
            _writer.Write((uint)(37));
            _writer.Write((byte)DemoLogSubscriptionFormat.MagneticFields);
            for (int i = 0; i < 9; i++)
            {
                _writer.Write(magneticFields[i]);
            }
        }

        private void WritePoseCustomFormat(object subscriptionContents)
        {
            // 41 counts the format byte and the ten position, rotation and velocity components
            // below, so it must change with them.
            _writer.Write((uint)(41));
            _writer.Write((byte)DemoLogSubscriptionFormat.Pose);

            var p = (TrackingOutput)subscriptionContents;
            _writer.Write(p.position.X);
            _writer.Write(p.position.Y);
            _writer.Write(p.position.Z);

            _writer.Write(p.rotation.X);
            _writer.Write(p.rotation.Y);
            _writer.Write(p.rotation.Z);
            _writer.Write(p.rotation.W);

            _writer.Write(p.velocity.X);
            _writer.Write(p.velocity.Y);
            _writer.Write(p.velocity.Z);
        }

        /// <summary>
        /// Called only under writerLock from AddDeviceSubscription, so the check-then-insert for a
        /// new device cannot race with itself.
        /// </summary>
        private void SetSubscriptionAsUpdated(uint deviceID, string subscriptionName)
        {
            if (lastTimeSubsciptionUpdatedOnEachDevice.TryGetValue(deviceID, out var subsciptionUpdateTimes))
            {
                subsciptionUpdateTimes[subscriptionName] = DateTime.UtcNow;
            }
            else
            {
                var newDict = new ConcurrentDictionary<string, DateTime>();
                newDict[subscriptionName] = DateTime.UtcNow;
                lastTimeSubsciptionUpdatedOnEachDevice[deviceID] = newDict;
            }
        }

        public void StopDemoRecording()
        {
            // Reads _writer outside the lock only to warn early. The check that decides is on
            // isRecording, inside the lock.
            var writer = _writer;
            if (writer == null)
            {
                MasterLogger.Warn("Demo recording is not started!");
                return;
            }

            lock (writerLock)
            {
                // The closing snapshot is written before the flag is cleared, because AddHomeState
                // and AddDeviceStates do nothing once isRecording is false.
                AddHomeState();
                AddDeviceStates();
                if (!isRecording)
                {
                    MasterLogger.Warn("Demo recording is not started!");
                    return;
                }

                isRecording = false;
                // Closing the BinaryWriter also closes the GZip and file streams, which writes the
                // compressed trailer. Without this, demo.dat would be incomplete.
                _writer?.Close();
                _writer = null;
            }
        }

        /// <summary>
        /// Applies the same rule as AddDeviceSubscription but does not stamp the time, so a
        /// subscription judged wanted here still passes when its value arrives.
        /// </summary>
        public bool CaresAboutSubscription(SubscriptionInfo subscription)
        {
            if (!isRecording)
                return false;

            lock (writerLock)
            {
                return WantToAcceptSubscription(subscription.deviceID, subscription.subscriptionName);
            }
        }

        private bool WantToAcceptSubscription(uint deviceID, string subscriptionName)
        {
            // Names in alwaysLogSubscriptions pass, and so does any device not seen yet. Otherwise
            // a subscription passes if it was never recorded for that device or if strictly more
            // than its interval has passed. For example, battery recorded at 0 s is refused at 5 s
            // and accepted at 10.5 s.
            if (alwaysLogSubscriptions.Contains(subscriptionName))
            {
                return true;
            }
            else if (lastTimeSubsciptionUpdatedOnEachDevice.TryGetValue(deviceID, out var subsciptionUpdateTimes))
            {
                var minInterval = slowUpdates.Contains(subscriptionName) ? slowUpdateMinInterval : defaultMinInterval;
                if (!subsciptionUpdateTimes.TryGetValue(subscriptionName, out var lastUpdateTime) || (DateTime.UtcNow - lastUpdateTime) > minInterval)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Serialized updates are ignored. Recording uses the object passed to
        /// OnSubscriptionChangeRAW.
        /// </summary>
        public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan)
        {
        }

        public void AddHomeState()
        {
            if (!isRecording)
                return;

            // State is fetched and serialized before the lock is taken, so the lock covers only
            // the writes.
            var adminServer = CyviTor.StaticData.adminServer;
            var homeState = adminServer.GetHomeState();
            var homeStateStr = JsonConvert.SerializeObject(homeState, Formatting.None);
            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.HomeState);
                // Home state has no device, so 0 fills the device ID slot as a 4-byte int.
                _writer.Write(0);
                var homeStateUtf8 = System.Text.Encoding.UTF8.GetBytes(homeStateStr);
                _writer.Write((uint)(homeStateUtf8.Length));
                _writer.Write(homeStateUtf8);
            }
        }

        public void AddDeviceStates()
        {
            // Each device gets its own record through AddDeviceState, and each call takes the lock
            // separately.
            var allDevices = StaticData.gameEnvironmentHandler.GetAllDevices();
            foreach (var item in allDevices)
            {
                AddDeviceState(item.deviceID);
            }
        }

        public void AddDeviceState(uint deviceID)
        {
            if (!isRecording)
                return;

            var adminServer = CyviTor.StaticData.adminServer;
            var deviceViewerState = adminServer.GetDeviceViewerState(deviceID);
            var deviceViewerStateStr = JsonConvert.SerializeObject(deviceViewerState, Formatting.None);
            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.DeviceState);
                _writer.Write(deviceID);
                var deviceViewerStateUtf8 = System.Text.Encoding.UTF8.GetBytes(deviceViewerStateStr);
                // The payload is a 4-byte length followed by the JSON, so the record length adds
                // sizeof(uint). For example, 200 bytes of JSON give 204.
                _writer.Write((uint)(sizeof(uint) + deviceViewerStateUtf8.Length));
                _writer.Write((uint)(deviceViewerStateUtf8.Length));
                _writer.Write(deviceViewerStateUtf8);
            }
        }

        public void OnSubscriptionChangeRAW(SubscriptionInfo subscriptionInfo)
        {
            if (!isRecording)
                return;

            // Values arriving here are marked isAuto true. They go through the same rate limit and
            // layouts as direct calls.
            AddDeviceSubscription(subscriptionInfo.subscriptionName, subscriptionInfo.deviceID, true, subscriptionInfo.underlyingObject.GetValue());
        }

        public void WarningStarted(uint deviceID, MasterLoggerRepeatableWarningType warningType)
        {
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.WarningStarted);
                _writer.Write(deviceID);
                // The payload is the warning type as a 4-byte int.
                _writer.Write(sizeof(int));
                _writer.Write((int)warningType);
            }
        }

        public void WriteStopwatchFrequency()
        {
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.StopwatchFrequency);
                // No device applies here. The 8 that follows is the payload length for the 8-byte
                // frequency, in ticks per second.
                _writer.Write(0);
                _writer.Write(8);
                _writer.Write(System.Diagnostics.Stopwatch.Frequency);
            }
        }

        public void WarningFinished(uint deviceID, MasterLoggerRepeatableWarningType warningType, int hitCount)
        {
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.WarningFinished);
                _writer.Write(deviceID);
                // The payload is the warning type followed by the hit count, 8 bytes in all.
                _writer.Write(sizeof(int) + sizeof(int));
                _writer.Write((int)warningType);
                _writer.Write(hitCount);
            }
        }

        internal void EventHappened(uint deviceID, MasterLoggerEventType eventType)
        {
            if (!isRecording)
                return;

            lock (writerLock)
            {
                if (!isRecording)
                    return;

                _writer.Write(System.Diagnostics.Stopwatch.GetTimestamp());
                _writer.Write((byte)DemoLogType.EventHappened);
                _writer.Write(deviceID);
                // The payload is the event type as a 4-byte int.
                _writer.Write(sizeof(int));
                _writer.Write((int)eventType);
            }
        }
    }
}
