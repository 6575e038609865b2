/*
 * Drives the EKF position and rotation filters and the pose output filter directly with synthetic
 * data. A shared DualTimestamp starts at 1000 and advances in DT steps; helpers feed
 * constant-acceleration IMU samples and apply reference readings after forcing the manual gain
 * estimator's next gain to 1, so each reading is taken fully into the filter state. The tests
 * compare eased, past and predicted outputs against what plain sample feeding gives. The
 * floor-guard test also needs a master built by TestMaster in a temporary folder, which Dispose
 * deletes after each test.
 */
using System.Numerics;
using CalnoNor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CyviTor.GameEnvironment.ClassDefinitions;
using SolvaBex.DeviceCommunication.RoleHandlers;
using SolvaBex.GameEnvironment.Tracking;
using SolvaBex.GameEnvironment.Tracking.Filters;
using SolvaBex.GameEnvironment.Tracking.Filters.KalmanGainEstimators;
using Xunit;

namespace CyviTor.Tests
{
    /// <summary>
    /// The tracking filters driven as the tracking algorithm drives them: IMU samples every 8 ms
    /// (125 device ticks), reference readings with a forced gain, and output reads.
    /// </summary>
    public class TrackingFilterTests : IDisposable
    {
        private static readonly TimeSpan DT = TimeSpan.FromMilliseconds(8);
        private readonly string folder = Directory.CreateTempSubdirectory("cyvitor-filters").FullName;
        /// <summary>
        /// FeedIMU returns its advanced timestamp instead of writing this field, while the rotation
        /// test's local Feed does advance it.
        /// </summary>
        private DualTimestamp time = new DualTimestamp(1000);

        private EKFPositionFilter<ManualGainEstimator> NewPositionFilter() => new EKFPositionFilter<ManualGainEstimator>(Vector3.Zero, new FrictionRelaxer(), new TrackingAlgorithmSettings(), new ManualGainEstimator(), 0);

        // n samples of a constant acceleration (zero jerk), as the algorithm's world-frame dV and dS
        private static DualTimestamp FeedIMU(EKFPositionFilter<ManualGainEstimator> filter, DualTimestamp time, int n, Vector3 acceleration, bool fullScaleAtEnd = false)
        {
            // With a = 0.25 m/s² and dt = 0.008 s, each sample carries dv = 0.002 m/s and dS =
            // dv·0.5·dt = 0.000008 m, the a·dt²/2 term of the step.
            for (int i = 0; i < n; i++)
            {
                time = time.AddTimeSpan(DT);
                Vector3 dv = acceleration * (float)DT.TotalSeconds;
                // The full-scale flag is set only on the last of the n samples, and only when
                // fullScaleAtEnd is true.
                filter.InputIMUSample(dv, dv * 0.5f * (float)DT.TotalSeconds, DT, time, fullScaleAtEnd && i == n - 1, false);
            }
            return time;
        }

        private static PositionFilterFeedback InputReference(EKFPositionFilter<ManualGainEstimator> filter, Vector3 measurement, FrictionRelaxer.RelaxerMode mode, DualTimestamp timestamp)
        {
            var feedback = new PositionFilterFeedback();
            // Forcing gain 1 makes the filter state take the whole correction, which the first
            // test checks as X = 0.1 right after the reading.
            filter.gainEstimator.ForceNextGain(1);
            filter.InputReferencePosition(measurement, mode, timestamp, timestamp, feedback);
            return feedback;
        }

        [Fact]
        public void APositionCorrectionEasesInUnlessAFullScaleSampleBansIt()
        {
            // Runs the same scenario twice: once without and once with the full-scale flag on the
            // last IMU sample before the reading.
            foreach (bool fullScale in new[] { false, true })
            {
                var filter = NewPositionFilter();
                // 20 samples of zero acceleration put 160 ms on the clock with the position still
                // at 0.
                DualTimestamp now = FeedIMU(filter, time, 20, Vector3.Zero, fullScale);
                InputReference(filter, new Vector3(0.1f, 0, 0), FrictionRelaxer.RelaxerMode.Disabled, now);

                // The state takes the whole correction; the eased output starts where it was
                // before and has 20% of the jump left after 160 ms of the 200 ms, unless the
                // correction came within the ban after a full-scale sample.
                Assert.Equal(0.1f, filter.GetPositionOutput(TimeSpan.Zero, out _).X, 5);
                // The third argument selects the eased output: it is still at 0 straight after the
                // correction, unless the full-scale flag makes it jump to 0.1.
                Assert.Equal(fullScale ? 0.1f : 0f, filter.GetPositionOutput(TimeSpan.Zero, out _, true).X, 5);
                FeedIMU(filter, now, 20, Vector3.Zero);
                // 20 more samples are 160 ms; a linear ease over 200 ms gives 160/200 × 0.1 =
                // 0.08.
                Assert.Equal(fullScale ? 0.1f : 0.08f, filter.GetPositionOutput(TimeSpan.Zero, out _, true).X, 5);
            }
        }

        [Fact]
        public void ReadingThePositionForAPastTimeLeavesTheNextCorrectionAsItIs()
        {
            // Twin filters given the same samples and readings; one of them is also read for
            // 100 ms in the past in between.
            var filters = new[] { NewPositionFilter(), NewPositionFilter() };
            var feedbacks = new PositionFilterFeedback[2];
            for (int f = 0; f < 2; f++)
            {
                var filter = filters[f];
                // 50 samples at 0.25 m/s² are 400 ms of steady acceleration along X.
                DualTimestamp now = FeedIMU(filter, time, 50, new Vector3(0.25f, 0, 0));
                // The reading equals the filter's own output, so this first correction is zero and
                // only the motion remains.
                InputReference(filter, filter.GetPositionOutput(TimeSpan.Zero, out _), FrictionRelaxer.RelaxerMode.Disabled, now);
                now = FeedIMU(filter, now, 50, new Vector3(0.25f, 0, 0));
                if (f == 1)
                    for (int i = 0; i < 10; i++)
                        filter.GetPositionOutput(TimeSpan.FromMilliseconds(-100), out _);
                // The only difference between the twins is the ten reads at −100 ms, so any gap in
                // positionError or in the final output comes from those reads.
                feedbacks[f] = InputReference(filter, Vector3.Zero, FrictionRelaxer.RelaxerMode.Normal, now);
            }

            Assert.True(feedbacks[0].frictionScore < 1);
            Assert.True(Vector3.Distance(feedbacks[0].positionError, feedbacks[1].positionError) < 1e-4f, $"{feedbacks[0].positionError} {feedbacks[1].positionError}");
            Assert.True(Vector3.Distance(filters[0].GetPositionOutput(TimeSpan.Zero, out _), filters[1].GetPositionOutput(TimeSpan.Zero, out _)) < 1e-4f);
        }

        [Fact]
        public void APredictedRotationFadesTheCorrectionAsThePresentDoesAtThatTime()
        {
            var filter = new EKFRotationFilter<ManualGainEstimator>(Quaternion.Identity, new FrictionRelaxer(), new TrackingAlgorithmSettings(), new ManualGainEstimator(), 0);
            // Each IMU sample turns 0.01 rad about Y.
            Quaternion dq = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.01f);
            void Feed(int n)
            {
                for (int i = 0; i < n; i++)
                {
                    time = time.AddTimeSpan(DT);
                    filter.InputIMUSample(dq, Quaternion.Identity, DT, time);
                }
            }

            Feed(10);
            filter.gainEstimator.ForceNextGain(1);
            // After 10 samples (80 ms), a 90° turn about X is applied with gain 1 at the current
            // time.
            filter.InputReferenceRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI / 2), time);

            // 48 ms ahead, then the same 48 ms of samples: the same rotation
            Quaternion predicted = filter.GetRotationOutput(TimeSpan.FromMilliseconds(48), true);
            Feed(6);
            Quaternion present = filter.GetRotationOutput(TimeSpan.Zero, true);
            Assert.True(Math.Abs(Quaternion.Dot(predicted, present)) > 0.99999f, $"{predicted} {present}");
        }

        [Fact]
        public void TheFloorGuardHoldsAFootAtTheFloorPlusItsOffsetInMillimetres()
        {
            const uint TX = 0x7A000301, RX = 0x7A000302;
            // The setup puts TX on the head and RX on the left foot, in 6DoF tracking mode.
            TestMaster.Create(folder, $$$"""{"devices":[{"name":"emitter","type":"TX","id":{{{TX}}}},{"name":"foot","type":"RX","id":{{{RX}}}}],"profiles":[{"head":{{{TX}}},"leftFoot":{{{RX}}},"editableSettings":{"name":"Default","trackingMode":"DOF6","powerMode":"Saving"}}],"currentProfileName":"Default"}""");
            Assert.True(StaticData.gameEnvironmentHandler.TryGetDeviceByID(RX, out GameEnvironmentDevice foot));
            // Set on the loaded settings after the master is built; GetOutput below must show this
            // offset.
            StaticData.gameEnvironmentHandler.gameEnvironmentSettings.floorGuardOffsetMM = 20;

            var filter = new PoseOutputFilter(foot.tracking_RoleHandler.trackingSystem);
            filter.SetFloorState(new Pose(new Vector3(0, 0.1f, 0), Quaternion.Identity));
            // The pose given is 5 cm below the 0.1 m floor state.
            filter.Update(time, new Pose(new Vector3(0.3f, 0.05f, 0.2f), Quaternion.Identity), new Vector3(0, -1, 0));

            Pose output = filter.GetOutput(time, out Vector3 velocity);
            // Floor 0.1 m plus 20 mm gives 0.12 m, and the vertical velocity is zeroed with it.
            Assert.Equal(0.12f, output.position.Y, 5);
            Assert.Equal(0, velocity.Y);
        }

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so each test's
        /// temporary folder is removed.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
