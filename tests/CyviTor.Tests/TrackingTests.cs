/*
 * Runs the tracking path from device payloads to published poses, using a master built by
 * TestMaster. IMU updates and magnetic data are packed into device payloads and sent through a
 * DeviceLink into the role handlers. Results are read from the role handlers' outputs, from a
 * subscription sink, or from files written in a temporary folder. The fixed txToRX pose serves as
 * ground truth: the ideal magnetic transfer function turns it into field values, and the solver or
 * the full pipeline must recover it or its mirror. Further tests cover auto-hemisphere work with a
 * loopback OpenVR driver and the 6DoF+ calibration fit. Dispose clears the global sinks and
 * deletes the folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using CalnoNor;
using CalnoNor.EndpointNetworking;
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using Newtonsoft.Json;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Tracking;
using SolvaBex.OpenVR;
using Xunit;
using static CalnoNor.EndpointNetworking.EndpointConnection;
using static SolvaBex.GameEnvironment.Tracking.DeviceTrackingAlgorithm;

namespace CyviTor.Tests
{
    public class TrackingTests : IDisposable
    {
        private const uint TX = 0x7A000201, RX = 0x7A000202;
        private readonly string folder = Directory.CreateTempSubdirectory("cyvitor-tracking").FullName;
        /// <summary>
        /// The ground-truth pose of RX relative to TX; the rotation is normalized so dot-product
        /// comparisons against it stay near 1.
        /// </summary>
        private readonly Pose txToRX = new Pose(new Vector3(0.3f, -0.4f, 0.5f), Quaternion.Normalize(Quaternion.CreateFromYawPitchRoll(0.4f, -0.3f, 0.2f)));

        // A master as Program builds it, from a setup definition with an emitter (TX) on the head and
        // a receiver (RX) in the given role, with a device link on the device endpoint server.
        private DeviceLink StartMaster(string rxRole, string workingMode, out GameEnvironmentDevice tx, out GameEnvironmentDevice rx)
        {
            // The $$$ raw string needs triple braces to interpolate, so the JSON's own braces stay
            // literal; rxRole becomes RX's profile key and workingMode the trackingMode.
            TestMaster.Create(folder, $$$"""{"devices":[{"name":"emitter","type":"TX","id":{{{TX}}}},{"name":"tracker","type":"RX","id":{{{RX}}}}],"profiles":[{"head":{{{TX}}},"{{{rxRole}}}":{{{RX}}},"editableSettings":{"name":"Default","trackingMode":"{{{workingMode}}}","powerMode":"Saving"}}],"currentProfileName":"Default"}""");
            // & rather than && makes both calls run, so both out parameters are definitely
            // assigned before the method returns.
            Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(TX, out tx) & StaticData.gameEnvironmentHandler.TryGetDeviceByID(RX, out rx));
            return StaticData.deviceEndpointServer.CreateNewFakeCommunicationChannel<DeviceLink>(null);
        }

        // "Smallest three" with 18-bit components: 2-bit index of the largest, then the others,
        // little-endian, as Message.ReadCompressedQuaternion(18) reads them.
        private static byte[] Compress(Quaternion q)
        {
            float[] c = { q.X, q.Y, q.Z, q.W };
            // The largest component is dropped and rebuilt by the reader from unit length, so its
            // index goes in the low 2 bits.
            int largest = Enumerable.Range(0, 4).MaxBy(i => MathF.Abs(c[i]));
            ulong packed = (ulong)largest;
            int shift = 2;
            foreach (int i in Enumerable.Range(0, 4).Where(i => i != largest))
            {
                // The sign flip makes the dropped component positive (q and −q are the same
                // rotation). The other components are at most 1/√2, so ×√2 maps them onto ±131071.
                // For example, 0.5 becomes round(0.5·1.41421·131071) = 92682, masked to 18 bits in
                // two's complement.
                packed |= ((ulong)(long)MathF.Round(MathF.Sign(c[largest]) * c[i] * MathF.Sqrt(2) * ((1 << 17) - 1)) & 0x3FFFF) << shift;
                shift += 18;
            }
            // 2 + 3×18 = 56 bits fill exactly 7 bytes; BitConverter uses machine byte order, so
            // these are the low bytes on a little-endian machine.
            return BitConverter.GetBytes(packed)[..7];
        }

        // IMU_UPDATE: flags, compressed delta and reference rotations, dV, dS, counter, timestamp (64 us units).
        private static byte[] IMUUpdate(Quaternion deltaQ, Quaternion reference, Vector3 dV, byte counter, ushort timestamp) =>
            [0, .. Compress(deltaQ), .. Compress(reference), .. BitConverter.GetBytes(dV.X), .. BitConverter.GetBytes(dV.Y), .. BitConverter.GetBytes(dV.Z), .. new byte[12], counter, .. BitConverter.GetBytes(timestamp)];

        [Fact]
        public void Magnetic1979FindsThePoseTheForwardModelGivesAndTheOtherHemisphere()
        {
            Vector3 currents = new Vector3(1, 1.1f, 0.9f);
            // The ideal forward model turns txToRX and the currents into the field values the
            // solver must invert.
            float[] fields = MagneticMisc.MagneticTransferFunctionIdeal(txToRX, currents, 0, new TXMagneticCalibrationData(), new RXMagneticCalibrationData(), out _, out _).Select(f => (float)f).ToArray();

            // Seeded as the tracking algorithm does, with the IMU's guess: near the pose, or near its mirror
            foreach (var (seed, mirrored) in new[] { (new Pose(txToRX.position * 0.8f, Quaternion.Identity), false), (new Pose(-txToRX.position * 0.8f, Quaternion.Identity), true) })
            {
                var solver = new Magnetic1979();
                solver.SetPose(seed);
                // Each index makes one solver call; the assert passes on the first call that
                // returns true and fails if none does within MAX_MAGNETIC_ITERATIONS calls.
                Assert.Contains(Enumerable.Range(0, MAX_MAGNETIC_ITERATIONS), _ => solver.MagneticFieldsReceived(currents, fields, 0));
                Pose solved = solver.GetPose();
                // the other hemisphere is the negated position with the same rotation
                Assert.True(Vector3.Distance(mirrored ? -solved.position : solved.position, txToRX.position) < 1e-3f, solved.ToString());
                Assert.True(Math.Abs(Quaternion.Dot(solved.rotation, txToRX.rotation)) > 0.99999f, solved.ToString());
                // The fields come from the ideal model, so the fit leaves almost no residual for
                // the metal score.
                Assert.True(solver.GetMetalErrorScore() < 1e-3f);
            }
        }

        [Fact]
        public void AnIMUUpdateDecodesToTheEncodedRotations()
        {
            var link = StartMaster("chest", "DOF6", out _, out var rx);
            Quaternion deltaQ = Quaternion.Normalize(new Quaternion(0.1f, -0.2f, 0.3f, -0.9f)), reference = Quaternion.Normalize(new Quaternion(-0.6f, 0.5f, 0.1f, 0.3f));
            // The first update sets a baseline at counter 0 and timestamp 1000; the second follows
            // 160 ticks later (160 × 64 µs = 10.24 ms) with counter 1.
            link.Send(RX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(Quaternion.Identity, Quaternion.Identity, Vector3.Zero, 0, 1000));
            link.Send(RX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(deltaQ, reference, new Vector3(0.01f, -0.02f, 0.03f), 1, 1160));

            // Holds the last decoded update, which is the second one.
            var received = rx.tracking_RoleHandler.receivedIMUData.Value;
            // a quaternion and its negation are one rotation
            Assert.True(Math.Abs(Quaternion.Dot(received.deltaQ, deltaQ)) > 0.99999f, received.deltaQ.ToString());
            Assert.True(Math.Abs(Quaternion.Dot(received.referenceOrientation, reference)) > 0.99999f, received.referenceOrientation.ToString());
            // dV is sent as raw floats, so exact equality holds.
            Assert.Equal(new Vector3(0.01f, -0.02f, 0.03f), received.dV);
        }

        [Fact]
        public void EachSampleOfAPacketSpanningTwoSamplesIsTurnedOnlyByItsOwnReferenceRotation()
        {
            var link = StartMaster("chest", "DOF6", out _, out var rx);
            // Counter 0 at 1000 is the baseline; the next update's counter of 2 and 312 ticks mark
            // it as covering two samples.
            link.Send(RX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(Quaternion.Identity, Quaternion.Identity, Vector3.Zero, 0, 1000));
            // Two samples in 312 ticks: the first turned by 45 degrees, the second by 90 degrees
            link.Send(RX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(Quaternion.Identity, Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2), new Vector3(0.01f, 0, 0), 2, 1312));

            var outputs = rx.tracking_RoleHandler.debuggingOutputs.Value;
            outputs.UpdateEstimates(out _, SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDeviceRole.Chest);
            // Each sample holds dV / (1 + 0.99) over dt = 312 * 64 us / 2; two of them 45 degrees apart average to cos(22.5°) of one
            Assert.Equal(0.01f / 1.99f / 0.009984f * MathF.Cos(MathF.PI / 8), outputs.averageRemainingAcceleration, 3);
        }

        [Fact]
        public void AutoHemisphereWorkSettlesTheFeetPastAChestWithNoOppositeHemispherePose()
        {
            int port = TestMaster.FreePort();
            // Here RX is on the head and TX on the waist, with devices 3 and 4 as chest and left
            // foot; the OpenVR handler gets the free port.
            TestMaster.Create(folder, $$$"""{"devices":[{"name":"head","type":"RX","id":{{{RX}}}},{"name":"waist","type":"TX","id":{{{TX}}}},{"name":"chest","type":"RX","id":3},{"name":"foot","type":"RX","id":4}],"profiles":[{"head":{{{RX}}},"waist":{{{TX}}},"chest":3,"leftFoot":4,"editableSettings":{"name":"Default","trackingMode":"DOF6","powerMode":"Saving"}}],"currentProfileName":"Default"}""", openVRPort: port);
            var link = StaticData.deviceEndpointServer.CreateNewFakeCommunicationChannel<DeviceLink>(null);
            var openVR = StaticData.localOpenVRDriverHandler;
            openVR.Start();
            // A headset 1.6 m up
            var driver = new OpenVRDriver { hmdPose = [0, 1.6f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0] };
            try
            {
                driver.Start(IPAddress.Loopback, port);
                // Waits up to 3 s for the handler to report an up-to-date pose from the driver it
                // started.
                Assert.True(SpinWait.SpinUntil(() => openVR.isPoseUpToDate, 3000));
                // All four connected and tracking; head and waist settled, the chest without any magnetic update
                foreach (uint id in new uint[] { RX, TX, 3, 4 })
                {
                    Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(id, out GameEnvironmentDevice device));
                    link.StartSession(device);
                    // Forces Good quality on every device, so only hemisphere certainty differs
                    // between them.
                    device.tracking_RoleHandler.debuggingOutputs.Value.summarizedTrackingQuality = TrackingDebuggingOutputs.SummarizedTrackingQualityEnum.Good;
                    if (id == RX || id == TX)
                        device.tracking_RoleHandler.trackingSystem.GiveHemisphereCertainty();
                    if (id == 4) // 0.8 m below the waist
                        device.tracking_RoleHandler.trackingSystem.UNSAFE_ForceSetPositionAndResetFilters(new Pose(new Vector3(0, -0.8f, 0), Quaternion.Identity), Vector3.Zero, Quaternion.Identity);
                }

                // A single pass; the foot must leave it with hemisphere certainty.
                StaticData.gameEnvironmentHandler.trackingCoordinator.DoAutoHemisphereWork();
                Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(4, out GameEnvironmentDevice foot) && foot.tracking_RoleHandler.trackingSystem.HasHemisphereCertainty());
            }
            finally
            {
                // Stopped even when an assert fails, so the driver and the handler do not outlive
                // the test.
                driver.Stop();
                openVR.Stop();
            }
        }

        // A subscription sink that keeps the receiver's last published pose
        private class PoseSink : ISubscriptionSink
        {
            /// <summary>
            /// Written on the master's publishing side and read by the test's loop, hence volatile.
            /// </summary>
            public volatile TrackingOutput pose;
            public bool CaresAboutSubscription(SubscriptionInfo info) => info.deviceID == RX && info.subscriptionName == "pose";
            /// <summary>
            /// The byte-span notification is ignored; only the raw one keeps the published object.
            /// </summary>
            public void OnSubscriptionChange(string subscriptionName, uint deviceID, ReadOnlySpan<byte> writtenSpan) { }
            /// <summary>
            /// Keeps the object reference, which the final Assert.Same compares with the role
            /// handler's own pose.
            /// </summary>
            public void OnSubscriptionChangeRAW(SubscriptionInfo info) => pose = (TrackingOutput)info.underlyingObject.GetValue();
        }

        [Fact]
        public void IMUAndMagneticDataThroughTheRoleHandlersBecomeTheReceiversPoseAtTheSinks()
        {
            var link = StartMaster("chest", "DOF6", out var tx, out var rx);
            var sink = new PoseSink();
            // Added to the global list; Dispose clears it so the sink does not outlive the test.
            StaticData.subscriptionsSinks.Add(sink);
            // Alive (PING), a session (lifetime info) and ready; the emitter's session start turns its periodic emission on
            foreach (var device in new[] { tx, rx })
            {
                link.StartSession(device);
            }
            // Waits up to 2 s for the master to send the emitter its periodic start/stop message.
            Assert.True(SpinWait.SpinUntil(() => link.sent.Contains(DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_STARTSTOP_PERIODIC), 2000));
            link.Send(TX, DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_CURRENT_FEEDBACK, [0, 0x80, 0, 0x80, 0, 0x80]);
            // Reads back the averaged currents the emitter handler derived from the feedback, so
            // the fields are computed from the same currents the master uses.
            Vector3 currents = ((EmmiterRoleHandler)tx.hanlderByRole[DeviceHandler.Emitter]).currentFeedback.Value.averageCurrents;
            // Each field is sent as a float divided by 1000.
            byte[] fields = MagneticMisc.MagneticTransferFunctionIdeal(txToRX, currents, 0, new TXMagneticCalibrationData(), new RXMagneticCalibrationData(), out _, out _).SelectMany(f => BitConverter.GetBytes((float)f / 1000)).ToArray();
            // Static data cannot tell the two hemispheres apart: the pose or its mirror
            bool Tracked(TrackingOutput pose) => pose != null && Math.Min(Vector3.Distance(pose.position, txToRX.position), Vector3.Distance(-pose.position, txToRX.position)) < 0.02f && Math.Abs(Quaternion.Dot(pose.rotation, txToRX.rotation)) > 0.999f;

            // Both devices send IMU updates every 10 ms (device clocks in 64 us units, the emitter's
            // 1000 ahead) and pings every second; the receiver gets the 25 Hz pulses, and about once a
            // second two 60 ms gaps, with the emitter's sync for the pulse between them, let the
            // timing synchronizer pair the two clocks.
            var clock = Stopwatch.StartNew();
            // The first pulse goes out on the first pass; the first pings follow at 1000 ms.
            double nextPulse = 0, nextPing = 1000;
            // Stops as soon as the sink holds a tracked pose, or after 8 s.
            for (int pulse = 0; clock.ElapsedMilliseconds < 8000 && !Tracked(sink.pose);)
            {
                double now = clock.Elapsed.TotalMilliseconds;
                // Milliseconds ×1000/64 gives 64 µs ticks; the ushort wraps every 65536 ticks,
                // about 4.19 s.
                ushort rxTime = (ushort)(now * 1000 / 64);
                // The counter steps once per 10 ms and wraps as a byte; TX's clock runs 1000 ticks
                // ahead of RX's.
                link.Send(TX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(Quaternion.Identity, Quaternion.Identity, Vector3.Zero, (byte)(now / 10), (ushort)(rxTime + 1000)));
                link.Send(RX, DeviceMessageType.DCH_MESSAGE_TYPE_IMU_UPDATE, IMUUpdate(Quaternion.Identity, txToRX.rotation, Vector3.Zero, (byte)(now / 10), rxTime));
                if (now >= nextPulse)
                {
                    // Uses the scheduled pulse time rather than the actual one, so the device
                    // timestamps stay on the 40/60 ms grid.
                    ushort pulseTime = (ushort)(nextPulse * 1000 / 64);
                    link.Send(RX, DeviceMessageType.MAGNETIC_SYSTEM_DATA, [0, .. BitConverter.GetBytes(pulseTime), .. BitConverter.GetBytes(pulseTime), .. fields]);
                    // The sync goes with pulse 1 of each 25, the pulse between the two 60 ms gaps,
                    // with the TX clock's 1000-tick offset.
                    if (pulse % 25 == 1)
                        link.Send(TX, DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_SYNC, BitConverter.GetBytes((ushort)(pulseTime + 1000)));
                    // Pulses 0 and 1 of each 25 are followed by 60 ms, the rest by 40 ms: 2×60 +
                    // 23×40 = 1040 ms per cycle.
                    nextPulse += pulse++ % 25 < 2 ? 60 : 40;
                }
                if (now >= nextPing)
                {
                    link.Send(TX, DeviceMessageType.PING, new byte[7]);
                    link.Send(RX, DeviceMessageType.PING, new byte[7]);
                    nextPing += 1000;
                }
                // Sleeps to the next 10 ms boundary; for example, now = 23.4 waits until 30.
                while (clock.Elapsed.TotalMilliseconds < ((int)(now / 10) + 1) * 10)
                    Thread.Sleep(1);
            }
            Assert.True(Tracked(sink.pose), $"{sink.pose?.position} {sink.pose?.rotation} after {clock.ElapsedMilliseconds} ms");
            // The sink must hold the same object the role handler exposes, not a copy.
            Assert.Same(rx.tracking_RoleHandler.pose.Value, sink.pose);
        }

        [Fact]
        public void The6DoFPlusFitFindsKnownOffsetsInSavedSamplesAndWritesTheFootsResultsFile()
        {
            // The foot role uses DOF6PLUS mode, which the calibration calls below work on.
            StartMaster("leftFoot", "DOF6PLUS", out _, out var foot);
            var trackingSystem = foot.tracking_RoleHandler.trackingSystem;
            // foot = leg + legToJoint + rotation * jointToFoot, 20 s at 50 Hz
            Vector3 legToJoint = new Vector3(0.05f, -0.35f, 0.02f), jointToFoot = new Vector3(0.02f, -0.08f, 0.12f);
            // A fixed seed makes the 1000 samples the same on every run.
            var random = new Random(5);
            DateTime start = DateTime.Now;
            var samples = Enumerable.Range(0, 1000).Select(i =>
            {
                // Yaw, pitch and roll are each uniform in [−1, 1) rad, which gives the fit varied
                // rotations to separate the two offsets.
                Quaternion rotation = Quaternion.CreateFromYawPitchRoll(random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1, random.NextSingle() * 2 - 1);
                return new Dof6PlusCalibrationSample { timestamp = start.AddMilliseconds(20 * i), Leg2Foot = new Pose(legToJoint + Vector3.Transform(jointToFoot, rotation), rotation), madwickDelta = rotation };
            }).ToList();

            string workingDirectory = Environment.CurrentDirectory;
            // The samples and results files are named relative to the working directory, so it
            // points at the temporary folder and is restored in finally.
            Environment.CurrentDirectory = folder;
            try
            {
                // As the console's 6DoF+CalLd: the saved samples, Enter, the fit, the results file
                File.WriteAllText("Dof6CalibrationSamples.json", JsonConvert.SerializeObject(samples));
                // Run in this order: start, stop and fit, then commit and save, which writes the
                // results file read below.
                trackingSystem.Start6DOFPlusCalibration(true);
                trackingSystem.StopAndProcess6DOFPlusCalibration(true);
                trackingSystem.CommitAndSaveCurrent6DOFPlusCalibration();

                var saved = JsonConvert.DeserializeObject<Dof6PlusCalibrationDataRuntime.Dof6PlusSaveData>(File.ReadAllText("6DOFPlusCalibrationResultsLeft.json"));
                // Both fitted offsets must be within 2 mm of the ones used to build the samples.
                Assert.True(Vector3.Distance(saved.legToJoint, legToJoint) < 0.002f && Vector3.Distance(saved.jointToFeet, jointToFoot) < 0.002f, $"{saved.legToJoint} {saved.jointToFeet}");
                Assert.True(trackingSystem.GetLast6DofPlusCalibrationMMError() < 1);
                Assert.True(trackingSystem.Dof6PlusHasValidCalibrationLoaded());
                // The committed runtime offset must be exactly the saved jointToFeet.
                Assert.Equal(saved.jointToFeet, trackingSystem.calibrationDataRuntime.jointToTracker.position);
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
        }

        public void Dispose()
        {
            // Sinks are global, so they are cleared before the next test builds its master.
            StaticData.subscriptionsSinks.Clear();
            Directory.Delete(folder, true);
        }
    }
}
