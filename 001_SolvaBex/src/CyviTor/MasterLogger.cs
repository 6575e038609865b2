using System.Collections.Concurrent;

namespace CyviTor
{
    /// <summary>
    /// Process-wide logger. Every text log is printed as one console line (unless
    /// options.disableLoggingPrinting is set) and forwarded to the demo logger. Events and
    /// repeatable warnings are forwarded to the demo logger as well.
    /// </summary>
    public static class MasterLogger
    {
        public enum MasterLoggerLevel : byte
        {
            Debug,
            Info,
            Warn,
            Error
        }

        public enum MasterLoggerEventType
        {
            AutoHemisphere_GotAssurance,
            AutoHemisphere_Switch,
            BadRFDetected,
            ButtonPress,
            FullScaleAccel,
            FullScaleGyro,
            GoodRFDetected,
            HemisphereChange,
            HemisphereChangeRejected,
            HemisphereGotAssurance,
            HemisphereLostAssurance,
            IMUDataTimestampDeltaInvalid,
            IMUDataTimestampTooFar,
            IMUPacketNoPrevious,
            InvalidIMUDeltaQ,
            InvalidIMUDeltaS,
            InvalidIMUDeltaV,
            InvalidPosePosition,
            MagneticClippingDetected,
            PosFilter_MagneticSampleOutlier,
            PosFilter_MagneticTimestampTooInTheFuture,
            PoseOutputFilterTimeBackwards,
            PositionOutputInterpolationLargerThanNormal,
            RFHUB_ChannelChange,
            RFHUB_RemoteDeviceIDsChange,
            RotFilter_ReferenceRotationRequestBeforeBufferStart,
            SignFlippedDetected,
            TrackingAlgo_ResetTracking,
            TripleButtonPress
        }

        public enum MasterLoggerRepeatableWarningType
        {
            MagReceiver_MagneticFieldsNotOK,
            MagReceiver_NoTXOnlineOnRXData,
            PosFilter_IntegrateIMU_NoStartOrEndMagneticData,
            PosFilter_IntegrateIMU_StartEndComparisonNotSafe,
            PosFilter_IntegrateIMU_StartIsAfterEnd,
            PosFilter_VelCalc_NoPreviousMagneticState,
            PosFilter_VelCalc_NoValidPairs,
            PosFilter_VelCalc_NoValidVelocity,
            TrackedDevHandler_IMU_HWInterferenceReported,
            TrackedDevHandler_IMU_NoRecentPacketForPCTimeSync,
            TrackedDevHandler_IMU_NoTimeSyncWithHMD,
            TrackedDevHandler_IMU_PacketTooOldFromPCTime,
            TrackingAlgo_6DOFPlusIMU_NoTimeSync,
            TrackingAlgo_6DOFPlusIMU_NoValidFootMadwick,
            TrackingAlgo_6DOFPlusIMU_NoValidLegMadwick,
            TrackingAlgo_6DOFPlusIMU_NoValidLegUpdate,
            TrackingAlgo_ProcessMag_BadFieldQuality,
            TrackingAlgo_ProcessMag_MetalErrorTooHigh,
            TrackingAlgo_ProcessMag_MetalErrorTooHigh_6DOFPlus,
            TrackingAlgo_ProcessMag_NoTimeSync,
            TrackingAlgo_ProcessMag_NotConverged,
            TrackingAlgo_ProcessMag_RadiusTooHigh,
            TrackingCoordinator_BothJumpCountsInvalid,
            TrackingCoordinator_BothJumpCountsReference
        }

        /// <summary>
        /// State of one repeatable warning on one device. count is the total number of hits, and
        /// burstHitCount the hits of the burst in progress (inBurst).
        /// </summary>
        public class RepeatableWarningState
        {
            public int count;
            public int burstHitCount;
            public bool inBurst;
            public DateTime lastHitTime;
        }

        /// <summary>
        /// A burst of a repeatable warning ends once no hit arrived for this long.
        /// </summary>
        public static readonly TimeSpan REPEATABLE_WARNING_BURST_END_TIMEOUT = TimeSpan.FromSeconds(1);

        /// <summary>
        /// deviceID -> warning type -> state. Entries are kept after a burst ends, so the counts
        /// remain readable (console "warnings" command).
        /// </summary>
        public static ConcurrentDictionary<uint, ConcurrentDictionary<MasterLoggerRepeatableWarningType, RepeatableWarningState>> lastRepeatableWarningByFinishTime = new();

        private static Timer burstEndTimer;

        /// <summary>
        /// Starts the timer that closes the bursts of repeatable warnings that stopped repeating.
        /// Runs before the options exist.
        /// </summary>
        public static void Initialize()
        {
            burstEndTimer ??= new Timer(_ => FinishIdleBursts(), null, REPEATABLE_WARNING_BURST_END_TIMEOUT, REPEATABLE_WARNING_BURST_END_TIMEOUT);
        }

        public static void Debug(string message, string funcName = null) => Log(MasterLoggerLevel.Debug, null, message, funcName);
        public static void Info(string message, string funcName = null) => Log(MasterLoggerLevel.Info, null, message, funcName);
        public static void Warn(string message, string funcName = null) => Log(MasterLoggerLevel.Warn, null, message, funcName);
        public static void Error(string message, string funcName = null) => Log(MasterLoggerLevel.Error, null, message, funcName);

        // source: the logging object, or a uint device ID
        public static void Debug(object source, string message, string funcName = null) => Log(MasterLoggerLevel.Debug, source, message, funcName);
        public static void Info(object source, string message, string funcName = null) => Log(MasterLoggerLevel.Info, source, message, funcName);
        public static void Warn(object source, string message, string funcName = null) => Log(MasterLoggerLevel.Warn, source, message, funcName);
        public static void Error(object source, string message, string funcName = null) => Log(MasterLoggerLevel.Error, source, message, funcName);

        public static void LogEvent(uint deviceID, MasterLoggerEventType eventType, string message = "", string funcName = "")
        {
            StaticData.demoLogger?.EventHappened(deviceID, eventType);
            Print(MasterLoggerLevel.Debug, BuildTag(deviceID, funcName), string.IsNullOrEmpty(message) ? $"Event {eventType}" : $"Event {eventType}: {message}");
        }

        /// <summary>
        /// Counts a hit of a warning that can repeat at a high rate. Only the start and the end of
        /// a burst are logged; a burst ends after REPEATABLE_WARNING_BURST_END_TIMEOUT without hits.
        /// </summary>
        public static void LogRepeatableWarning(uint deviceID, MasterLoggerRepeatableWarningType warningType)
        {
            var warningsForDevice = lastRepeatableWarningByFinishTime.GetOrAdd(deviceID, _ => new());
            var state = warningsForDevice.GetOrAdd(warningType, _ => new RepeatableWarningState());
            var now = DateTime.UtcNow;

            bool started;
            int finishedBurstHits;
            lock (state)
            {
                // the previous burst may have ended without the timer seeing it yet
                finishedBurstHits = TryFinishIdleBurst(state, now);

                started = !state.inBurst;
                if (started)
                {
                    state.inBurst = true;
                    state.burstHitCount = 0;
                }
                state.count++;
                state.burstHitCount++;
                state.lastHitTime = now;
            }

            // the demo logger is called outside the state lock
            if (finishedBurstHits > 0)
                ReportBurstFinished(deviceID, warningType, finishedBurstHits);
            if (started)
            {
                StaticData.demoLogger?.WarningStarted(deviceID, warningType);
                Log(MasterLoggerLevel.Warn, deviceID, $"Repeatable warning started: {warningType}", nameof(LogRepeatableWarning));
            }
        }

        private static void FinishIdleBursts()
        {
            var now = DateTime.UtcNow;
            foreach (var device in lastRepeatableWarningByFinishTime)
            {
                foreach (var warning in device.Value)
                {
                    int finishedBurstHits;
                    lock (warning.Value)
                    {
                        finishedBurstHits = TryFinishIdleBurst(warning.Value, now);
                    }
                    if (finishedBurstHits > 0)
                        ReportBurstFinished(device.Key, warning.Key, finishedBurstHits);
                }
            }
        }

        /// <summary>
        /// Ends the burst if it had no hit for REPEATABLE_WARNING_BURST_END_TIMEOUT and returns its
        /// hit count, else returns 0. The caller holds the lock on state.
        /// </summary>
        private static int TryFinishIdleBurst(RepeatableWarningState state, DateTime now)
        {
            if (!state.inBurst || now - state.lastHitTime < REPEATABLE_WARNING_BURST_END_TIMEOUT)
                return 0;

            state.inBurst = false;
            return state.burstHitCount;
        }

        private static void ReportBurstFinished(uint deviceID, MasterLoggerRepeatableWarningType warningType, int hitCount)
        {
            StaticData.demoLogger?.WarningFinished(deviceID, warningType, hitCount);
            Log(MasterLoggerLevel.Info, deviceID, $"Repeatable warning finished: {warningType} ({hitCount} hits)", nameof(LogRepeatableWarning));
        }

        private static void Log(MasterLoggerLevel level, object source, string message, string funcName)
        {
            string tag = BuildTag(source, funcName);
            uint deviceID = source is uint id ? id : 0;

            StaticData.demoLogger?.AddTextLog(message ?? "", level, tag, deviceID);
            Print(level, tag, message);
        }

        private static string BuildTag(object source, string funcName)
        {
            string sourceName = source switch
            {
                null => null,
                uint id => $"Device {id}",
                _ => source.GetType().Name
            };

            if (sourceName != null && !string.IsNullOrEmpty(funcName))
                return $"{sourceName}/{funcName}";
            return sourceName ?? funcName ?? "";
        }

        private static void Print(MasterLoggerLevel level, string tag, string message)
        {
            // options is still null while the program starts
            if (StaticData.options?.disableLoggingPrinting ?? false)
                return;

            Console.WriteLine(tag.Length > 0
                ? $"{DateTime.Now:HH:mm:ss.fff} {level} [{tag}] {message}"
                : $"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }
    }
}
