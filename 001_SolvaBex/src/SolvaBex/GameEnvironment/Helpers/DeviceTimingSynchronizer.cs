/*
 * Estimates the clock offset between a magnetic emitter (TX) and each receiver (RX) by pairing the
 * end times of the emitter's transmissions with the end times of receptions, then uses those
 * offsets to translate 16-bit device timestamps between devices. AddTXSync and
 * AddRXMagneticReception fill per-TX rows of circular buffers, and an RX reception is only
 * recorded under TX rows that AddTXSync has already created. A background loop started by
 * Initialize scans the rows every 3 seconds and hands each match to TXRXTimingMatchFound, which
 * keeps a table of offsets in 64 µs ticks. The conversion methods read only that table: directly
 * for TX–RX pairs, and through a shared TX for RX–RX pairs. Each row dictionary is also the lock
 * object that the producers, the clear methods and the worker take, so a row's buffers are not
 * pushed to while they are scanned.
 */
using CyviTor;
using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.GameEnvironment;
using CalnoNor;
using SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;
using System.Diagnostics;
using System.Reflection.Metadata;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Net.NetworkInformation;
using System.Collections.Immutable;

namespace SolvaBex.GameEnvironment.Helpers
{
    public class DeviceTimingSynchronizer
    {
        /// <summary>
        /// Source of device lookups; the worker reads each TX device's emitter settings through it
        /// on every pass.
        /// </summary>
        GameEnvironmentHandler gameEnvironmentHandler;
        private Thread? deviceSyncronizerThread;
        /// <summary>
        /// Tolerance, in milliseconds, when a gap between receptions is compared against one period
        /// or 1.5 periods of the emitter.
        /// </summary>
        public const int MAX_MS_DELAY_DRIFT = 3; //ms
        /// <summary>
        /// Duty cycle here is frequency times emission time: 5 Hz with 0.1 s gives 0.5 and is
        /// processed, while 10 Hz with 0.1 s gives 1.0 and the TX is skipped.
        /// </summary>
        public const float MAX_DUTY_CYCLE = 0.65f; // Max duty cycle for timing synchronization
        /// <summary>
        /// States of the high-frequency pattern search, which expects gaps of one period, 1.5
        /// periods, 1.5 periods and one period again, in the order the worker walks the buffer from
        /// its back toward its front.
        /// </summary>
        private enum TimingSearchProgress
        {
            None,
            FirstSmallFound,
            FirstBigFound,
            SecondBigFound
        }


        /// <summary>
        /// <TX_ID, <RX_ID, samples>>
        /// </summary>
        private ConcurrentDictionary<uint, ConcurrentDictionary<uint, CircularBuffer<DualTimestamp>>> deviceSamplesByTX = new();

        /// <summary>
        /// Tick time until the TX will be banned from timing sampling
        /// </summary>

        private ConcurrentDictionary<uint, long> TXbanTimes = new();

        /// <summary>
        /// <TX_ID, <RX_ID, clockDifference under uint16_t form>>
        /// </summary>
        private ConcurrentDictionary<uint, ConcurrentDictionary<uint, ushort>> delaysToDevicesByTX = new();


        /// <summary>
        /// Only stores the handler; nothing is sampled or matched until Initialize starts the
        /// worker.
        /// </summary>
        public DeviceTimingSynchronizer(GameEnvironmentHandler gameEnvironmentHandler)
        {
            this.gameEnvironmentHandler = gameEnvironmentHandler;
        }

        public void Initialize()
        {
            deviceSyncronizerThread = new Thread(DeviceSyncronizerWorker);
            // The worker loop never returns, so the thread is a background thread and does not
            // keep the process alive.
            deviceSyncronizerThread.IsBackground = true;
            deviceSyncronizerThread.Start();
        }

        /// <summary>
        /// For every TX row it matches that TX's sync timestamps against each RX buffer in the row,
        /// records offsets through TXRXTimingMatchFound and trims consumed RX samples; TX sync
        /// buffers are never trimmed here.
        /// </summary>
        private void DeviceSyncronizerWorker()
        {
            // Each pass covers every TX row and then the finally block waits 3 seconds; an
            // exception abandons the rest of that pass, is logged, and the next pass starts
            // normally.
            while (true)
            {
                try
                {
                    foreach (var item in deviceSamplesByTX)
                    {
                        // Rows for unknown devices or devices whose periodic emission is disabled
                        // are skipped, and their samples stay buffered for a later pass.
                        if (gameEnvironmentHandler.TryGetDeviceByID(item.Key, out GameEnvironmentDevice txDevice) && 
                            (txDevice.hanlderByRole[DeviceHandler.Emitter] as EmmiterRoleHandler).magneticPeriodicSettings.Value.enabled)
                        {

                            float txFreqHz = (txDevice.hanlderByRole[DeviceHandler.Emitter] as EmmiterRoleHandler).magneticPeriodicSettings.Value.frequencyHz;
                            float txEmmitTimeSeconds = (txDevice.hanlderByRole[DeviceHandler.Emitter] as EmmiterRoleHandler).magneticSettings.Value.emmitTimeSeconds;
                            if (txFreqHz * txEmmitTimeSeconds > MAX_DUTY_CYCLE) // too high transmission time
                            {
                                MasterLogger.Info($"Too high duty cycle. TX {item.Key} has a too high frequency ({txFreqHz}Hz) and emission time ({txEmmitTimeSeconds}s) for timing synchronization", nameof(DeviceSyncronizerWorker));
                                continue;
                            }

                            // Gaps between consecutive receptions are expected to be one period or
                            // 1.5 periods, for example 250 ms and 375 ms at 4 Hz.
                            float transmissionPeriodMs = 1000.0f / txFreqHz;
                            float secontTransmissionPeriodMs = (1000.0f / txFreqHz) * 1.5f; // Second transmission period with margin

                            // Holding the row lock keeps AddTXSync, AddRXMagneticReception and
                            // ClearSamplesForTX for this TX waiting while its buffers are read and
                            // trimmed.
                            lock (item.Value)
                            {

                                // The TX's own sync timestamps live under its own ID in its row;
                                // without that buffer there is nothing to match, so the worker
                                // moves on to the next TX.
                                if (!item.Value.ContainsKey(item.Key))
                                    continue;

                                CircularBuffer<DualTimestamp> txSamples = item.Value[item.Key];

                                foreach (var rxItem in item.Value)
                                {
                                    if (rxItem.Key == item.Key)
                                        continue; // Skip self-measurement

                                    var rxSamples = rxItem.Value;

                                    // A buffer of exactly two samples still yields no match on the
                                    // low-frequency path, which needs at least three.
                                    if (rxSamples.Count() >= 2) // Only process if we have at least 2 samples
                                    {
                                        // Holds the smallest buffer index that produced a match in
                                        // this RX buffer, -1 while there is none; it decides how
                                        // much of the buffer is trimmed after all TX samples are
                                        // tried.
                                        int maxIndex = -1;

                                        // Every buffered TX sync timestamp is tried against the
                                        // whole RX buffer, so one pass can record several matches
                                        // for the same pair, each folded into the averaged offset.
                                        foreach (var txSample in txSamples)
                                        {
                                            // While a ban is active every TX sample is skipped, so
                                            // a banned TX records no matches and trims nothing in
                                            // this pass.
                                            if (TXbanTimes.TryGetValue(item.Key, out long banTime))
                                            {
                                                if (banTime > Environment.TickCount64)
                                                {
                                                    continue; // Stop processing for this TX sample
                                                }
                                            }

                                            // At 4 Hz or below a single candidate near the TX
                                            // sample in system time is accepted; the window is
                                            // ±0.375 of a period, e.g. 187.5 ms at 2 Hz, so two
                                            // receptions a full period apart cannot both lie
                                            // inside it.
                                            if (txFreqHz <= 4) // If transmission frequency is low, use simple matching to save CPU cycles
                                            {
                                                var samplesWithinWindow = CountSamplesWithinSystemTimeWindow(rxSamples, txSample, TimeSpan.FromMilliseconds(1000.0f / txFreqHz / 2 * 0.75f), out DualTimestamp timeSample, out TimeSpan delayBefore, out TimeSpan delayAfter, out int indexOfSample);

                                                // Zero candidates means nothing to match and more
                                                // than one means the match is ambiguous, so both
                                                // cases are dropped for this TX sample.
                                                if (samplesWithinWindow == 1) // Only one sample within the window
                                                {
                                                    // A candidate is rejected when SystemFromTo from the
                                                    // TX sample to it is 100 ms or more; negative values
                                                    // pass this check.
                                                    if (DualTimestamp.SystemFromTo(txSample, timeSample).TotalMilliseconds >= 100)
                                                    {
                                                        continue;
                                                    }

                                                    // Both device-time gaps around the candidate must
                                                    // lie within 3 ms of one or 1.5 periods, e.g. 500 or
                                                    // 750 ms at 2 Hz, tying the candidate to this TX's
                                                    // emission rhythm.
                                                    if ((Math.Abs(delayBefore.TotalMilliseconds - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT ||
                                                      Math.Abs(delayBefore.TotalMilliseconds - secontTransmissionPeriodMs) < MAX_MS_DELAY_DRIFT) &&
                                                      (Math.Abs(delayAfter.TotalMilliseconds - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT ||
                                                      Math.Abs(delayAfter.TotalMilliseconds - secontTransmissionPeriodMs) < MAX_MS_DELAY_DRIFT))
                                                    {
                                                        TXRXTimingMatchFound(item.Key, txSample, rxItem.Key, timeSample);
                                                        // Keep the lowest index matched so far, which limits
                                                        // how far the later trimming reaches toward the
                                                        // front.
                                                        if (indexOfSample < maxIndex || maxIndex == -1)
                                                            maxIndex = indexOfSample;
                                                    }
                                                }
                                                continue; // Low frequency, skip complex matching

                                            }

                                            // Progress and found restart for every TX sample, so
                                            // each TX sample runs its own search over the RX
                                            // buffer.
                                            TimingSearchProgress progress = TimingSearchProgress.None;
                                            bool found = false;

                                            // Walks adjacent pairs (i + 1, i) from the back of the
                                            // buffer toward index 0, the end that PushFront fills.
                                            for (int i = rxSamples.Count() - 2; i >= 0; i -= 1)
                                            {
                                                // Pairs whose device times cannot be compared are
                                                // passed over without changing progress, so a
                                                // pattern can continue across them.
                                                if (DualTimestamp.IsDeviceTimeComparisonSafe(rxSamples[i + 1], rxSamples[i]))
                                                {
                                                    // Device-time gap between the two receptions,
                                                    // truncated to whole milliseconds before it is
                                                    // compared with the expected periods.
                                                    int irxSampleMsDifference = (int)DualTimestamp.DeviceFromTo(rxSamples[i + 1], rxSamples[i]).TotalMilliseconds;

                                                    // Only RX samples within 500 ms of the TX sample in
                                                    // system time take part; skipping the others also
                                                    // leaves progress unchanged.
                                                    if (DualTimestamp.SystemFromTo(txSample, rxSamples[i + 0]).TotalMilliseconds > 500)
                                                        continue;
                                                    else if (DualTimestamp.SystemFromTo(txSample, rxSamples[i + 0]).TotalMilliseconds < -500)
                                                        continue;

                                                    // A one-period gap starts the pattern, two gaps of
                                                    // 1.5 periods advance it, and a final one-period gap
                                                    // completes it; a one-period gap in a middle state
                                                    // restarts at FirstSmallFound and any other gap
                                                    // resets to None.
                                                    switch (progress)
                                                    {
                                                        case TimingSearchProgress.None:
                                                            if (Math.Abs(irxSampleMsDifference - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.FirstSmallFound;
                                                            }
                                                            else
                                                            {
                                                                progress = TimingSearchProgress.None;
                                                            }
                                                            break;
                                                        case TimingSearchProgress.FirstSmallFound:
                                                            if (Math.Abs(irxSampleMsDifference - secontTransmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.FirstBigFound;
                                                            }
                                                            else if (Math.Abs(irxSampleMsDifference - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.FirstSmallFound;
                                                            }
                                                            else
                                                            {
                                                                progress = TimingSearchProgress.None;
                                                            }

                                                            break;
                                                        case TimingSearchProgress.FirstBigFound:
                                                            if (Math.Abs(irxSampleMsDifference - secontTransmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.SecondBigFound;
                                                            }
                                                            else if (Math.Abs(irxSampleMsDifference - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.FirstSmallFound;
                                                            }
                                                            else
                                                            {
                                                                progress = TimingSearchProgress.None;
                                                            }
                                                            break;
                                                        case TimingSearchProgress.SecondBigFound:
                                                            // At this point we found two consecutive big transmission periods,
                                                            // So we can assume that after this there will be first small transmission period
                                                            if (Math.Abs(irxSampleMsDifference - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                // When no pair was skipped, rxSamples[i + 2] is the
                                                                // reception between the two long gaps: a match at i
                                                                // = 5 uses index 7, whose gaps were (8, 7) and (7,
                                                                // 6).
                                                                TXRXTimingMatchFound(item.Key, txSample, rxItem.Key, rxSamples[i + 2]);
                                                                // Storing i rather than i + 2 means the later
                                                                // trimming removes index i and everything behind it,
                                                                // which includes the matched sample at i + 2.
                                                                if (i < maxIndex || maxIndex == -1)
                                                                {
                                                                    maxIndex = i;
                                                                }
                                                                found = true;
                                                            }
                                                            else if (Math.Abs(irxSampleMsDifference - transmissionPeriodMs) < MAX_MS_DELAY_DRIFT)
                                                            {
                                                                progress = TimingSearchProgress.FirstSmallFound;
                                                            }
                                                            else
                                                            {
                                                                progress = TimingSearchProgress.None;
                                                            }
                                                            break;

                                                    }

                                                    if (found)
                                                        break; // Already found a match for this TX sample, no need to check further
                                                }
                                            }
                                        }

                                        // Popping from the back removes the matched region and all
                                        // samples behind it: with 50 samples and maxIndex 12, 38
                                        // are popped and indices 0 to 11 remain. A match at index
                                        // 0 removes nothing.
                                        if (maxIndex > 0)
                                        {
                                            MasterLogger.Debug("Last used index: " + maxIndex, nameof(DeviceSyncronizerWorker));
                                            int removedSamples = rxSamples.Count() - maxIndex;

                                            for (int i = 0; i < removedSamples; i++)
                                            {
                                                rxSamples.PopBack();
                                            }

                                            MasterLogger.Debug("Removed " + removedSamples + " samples from RX " + rxItem.Key + ". " + rxSamples.Count() + " samples left.", nameof(DeviceSyncronizerWorker));
                                        }

                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception e) { MasterLogger.Error("An error has ocurred: " + e, nameof(DeviceSyncronizerWorker)); }
                finally
                {
                    Thread.Sleep(3000);
                }
            }
        }

        /// <summary>
        /// Turns one matched pair into an RX-minus-TX offset in 64 µs device ticks and merges it
        /// into delaysToDevicesByTX[txID][rxID], creating the TX's table on its first match.
        /// </summary>
        private void TXRXTimingMatchFound(uint txID, DualTimestamp txSample, uint rxID, DualTimestamp rxSample)
        {
            // Device timestamps are 16-bit tick counters, so the subtraction wraps: TX 65500 and
            // RX 100 give 136 ticks, logged as 8704 µs.
            ushort deviceTimeDiff64usUnits = (ushort)(rxSample.deviceTimestamp64usUnits - txSample.deviceTimestamp64usUnits);
            MasterLogger.Debug("TX-RX timing match found between TX " + txID + " and RX " + rxID + " with a delay of " + (deviceTimeDiff64usUnits * 64) + "uS (" + deviceTimeDiff64usUnits + ") ticks", nameof(TXRXTimingMatchFound));
            // Add or update the timing match for this TX-RX pair

            delaysToDevicesByTX.GetOrAdd(txID, (tx) => new ConcurrentDictionary<uint, ushort>())
                .AddOrUpdate(rxID, (rx) => deviceTimeDiff64usUnits, (rx, old) =>
                {
                    // The ushort cast gives the forward distance from old to new modulo 65536, and
                    // anything above 32767 is read as a step backwards: old 10 and new 5 give
                    // 65531, which becomes -5.
                    int difference = (ushort)(deviceTimeDiff64usUnits - old);
                    if (difference > short.MaxValue)
                    {
                        difference = -(ushort)(old - deviceTimeDiff64usUnits);
                    }

                    // A jump of more than 100 ticks (6.4 ms) replaces the stored offset outright,
                    // while smaller differences move it halfway toward the new value.
                    if (Math.Abs(difference) > 100)
                    {
                        return deviceTimeDiff64usUnits; // If the difference is too big, replace with new value
                    }

                    // Integer division truncates toward zero: old 10 and new 5 give 10 + (-2) = 8,
                    // and the ushort cast keeps the result within 16 bits.
                    return (ushort)(old + (difference / 2));

                });
        }

        /// <summary>
        /// Counts RX samples whose system time lies within margin of the TX sample and whose device
        /// times compare safely with both neighbours, and reports the first one found with its
        /// device-time gaps to those neighbours and its index.
        /// </summary>
        private int CountSamplesWithinSystemTimeWindow(
            CircularBuffer<DualTimestamp> samples,
            DualTimestamp txSample,
            TimeSpan margin,
            out DualTimestamp firstSample,
            out TimeSpan delayFromPrevious,
            out TimeSpan delayToNext,
            out int indexOfSample)
        {
            firstSample = default;
            delayFromPrevious = TimeSpan.Zero;
            delayToNext = TimeSpan.Zero;
            indexOfSample = -1;
            int countInThreshold = 0;

            // Three samples are the minimum for an interior sample with a neighbour on each side;
            // with fewer, the out values keep their defaults and indexOfSample stays -1.
            if (samples.Count() < 3)
                return 0; // Not enough samples to check

            // Index 0 and the last index are never candidates because each lacks one neighbour; i
            // + 1 is used as the previous sample and i - 1 as the next.
            for (int i = samples.Count() - 2; i > 0; --i)
            {
                DualTimestamp sample = samples[i];
                DualTimestamp prevSample = samples[i + 1];
                DualTimestamp nextSample = samples[i - 1];

                if (Math.Abs(DualTimestamp.SystemFromTo(sample, txSample).TotalMilliseconds) <= margin.TotalMilliseconds &&
                    DualTimestamp.IsDeviceTimeComparisonSafe(prevSample, sample) &&
                    DualTimestamp.IsDeviceTimeComparisonSafe(sample, nextSample))
                {
                    countInThreshold++;
                    // Only the first qualifying sample, the one nearest the back of the buffer,
                    // fills the out values; later ones only raise the count.
                    if (countInThreshold == 1)
                    {
                        firstSample = sample;
                        delayFromPrevious = DualTimestamp.DeviceFromTo(prevSample, sample);
                        delayToNext = DualTimestamp.DeviceFromTo(sample, nextSample);
                        indexOfSample = i;
                    }
                }
            }

            return countInThreshold;
        }

        /// <summary>
        /// Appends the reception to this device's buffer in every existing TX row, creating a
        /// 200-entry buffer on first use; a reception that arrives before any AddTXSync call is
        /// recorded nowhere.
        /// </summary>
        public void AddRXMagneticReception(uint deviceID, DualTimestamp deviceTimestampEnd)
        {
            foreach (var item in deviceSamplesByTX)
            {
                lock (item.Value)
                {
                    item.Value.GetOrAdd(deviceID, devID => new CircularBuffer<DualTimestamp>(200)).PushFront(deviceTimestampEnd);
                }
            }
        }

        /// <summary>
        /// Dispatches on device types: RX–RX goes through a shared TX, TX–RX in either direction
        /// uses the stored offset, and any other pairing, such as TX to TX, throws.
        /// </summary>
        public bool TryConvertLocalTimestampToAnotherDeviceWithDeviceTypes(uint sourceDeviceID, DualTimestamp sourceTimestamp, DeviceType sourceDeviceType, uint destinationDeviceID, ref DualTimestamp destinationTimestamp, DeviceType destinationDeviceType)
        {
            // A device's own time needs no conversion, and a depth receiver is a receiver.
            if (sourceDeviceID == destinationDeviceID)
            {
                destinationTimestamp = sourceTimestamp;
                return true;
            }
            sourceDeviceType = sourceDeviceType == DeviceType.RXDepth ? DeviceType.RX : sourceDeviceType;
            destinationDeviceType = destinationDeviceType == DeviceType.RXDepth ? DeviceType.RX : destinationDeviceType;

            if (sourceDeviceType == DeviceType.RX && destinationDeviceType == DeviceType.RX)
            { //RXRX
                return TryConvertLocalTimestampToAnotherDeviceRXandRX(sourceDeviceID, sourceTimestamp, destinationDeviceID, ref destinationTimestamp);
            }
            else if ((sourceDeviceType == DeviceType.TX && destinationDeviceType == DeviceType.RX) ||
                     (sourceDeviceType == DeviceType.RX && destinationDeviceType == DeviceType.TX))
            { //TXRX
                return TryConvertLocalTimestampToAnotherDeviceTXandRX(sourceDeviceID, sourceTimestamp, destinationDeviceID, ref destinationTimestamp);
            }
            else
            {
                throw new Exception("DeviceTimingSynchronizer: Unsupported device type conversion from " + sourceDeviceType + " to " + destinationDeviceType);
            }
        }

        /// <summary>
        /// Shifts only the device timestamp by the learned offset and keeps the system timestamp;
        /// returns false when neither direction of the pair has an offset.
        /// </summary>
        public bool TryConvertLocalTimestampToAnotherDeviceTXandRX(uint sourceDeviceID, DualTimestamp sourceTimestamp, uint destinationDeviceID, ref DualTimestamp destinationTimestamp)
        {
            ushort delayToDestinationDeviceTicks = 0;
            // Try to convert the local timestamp to another device's timestamp using the other device's clock
            if (delaysToDevicesByTX.TryGetValue(sourceDeviceID, out var sourceDeviceDelays) &&
                sourceDeviceDelays.TryGetValue(destinationDeviceID, out ushort delayToDestination))
            {
                // The stored offset is RX minus TX, so adding it to a TX time gives the matching
                // RX time.
                delayToDestinationDeviceTicks = delayToDestination;
            }
            else if (delaysToDevicesByTX.TryGetValue(destinationDeviceID, out var destinationDevicedelays) &&
                destinationDevicedelays.TryGetValue(sourceDeviceID, out ushort delayToSource)) // A bug has been found where A matched B, but B didnt match A and when trying to convert A to B delay to B doesnt exist, but we can instead use B to A but subtracting the delay to A from 65535. REMEMBER THE +1 ACCOUNT FOR THIS!
            {
                // 65536 minus the stored offset, cast to ushort, is its 16-bit negation: 136
                // becomes 65400, and 0 wraps back to 0, so adding it subtracts the offset.
                delayToDestinationDeviceTicks = (ushort)((65535 - delayToSource) + 1);

            }
            else
            {
                return false;
            }

            // The addition wraps within 16 bits, for example 65500 + 136 gives 100.
            destinationTimestamp = new DualTimestamp((ushort)(sourceTimestamp.deviceTimestamp64usUnits + delayToDestinationDeviceTicks), sourceTimestamp.systemTimestampUS);
            return true;
        }

        /// <summary>
        /// Finds a TX holding offsets to both receivers, converts source to that TX and then TX to
        /// destination; the first TX whose first step succeeds decides the result, even if its
        /// second step fails.
        /// </summary>
        public bool TryConvertLocalTimestampToAnotherDeviceRXandRX(uint sourceDeviceID, DualTimestamp sourceTimestamp, uint destinationDeviceID, ref DualTimestamp destinationTimestamp)
        {
            foreach (var item in delaysToDevicesByTX)
            {
                if (item.Value.ContainsKey(sourceDeviceID) && item.Value.ContainsKey(destinationDeviceID))
                {
                    DualTimestamp timestamp = default; // intermediate

                    if (TryConvertLocalTimestampToAnotherDeviceTXandRX(sourceDeviceID, sourceTimestamp, item.Key, ref timestamp))
                    {
                        return TryConvertLocalTimestampToAnotherDeviceTXandRX(item.Key, timestamp, destinationDeviceID, ref destinationTimestamp);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the TX's row if needed and stores the sync timestamp under the TX's own ID in a
        /// 10-entry buffer; only rows created here collect RX samples later.
        /// </summary>
        public void AddTXSync(uint deviceID, DualTimestamp timestampTransmissionEnd)
        {
            var deviceRow = deviceSamplesByTX.GetOrAdd(deviceID, devID => new ConcurrentDictionary<uint, CircularBuffer<DualTimestamp>>());

            lock (deviceRow)
            {
                deviceRow.GetOrAdd(deviceID, devID => new CircularBuffer<DualTimestamp>(10)).PushFront(timestampTransmissionEnd);
            }
        }

        /// <summary>
        /// Empties every buffer in the TX's row, its own sync buffer included, but keeps the
        /// buffers and their keys so new samples keep flowing in; offsets already learned are
        /// untouched.
        /// </summary>
        public void ClearSamplesForTX(uint deviceID)
        {
            if (deviceSamplesByTX.ContainsKey(deviceID))
            {
                var deviceRow = deviceSamplesByTX[deviceID];

                lock (deviceRow)
                {
                    foreach (var rxItem in deviceRow)
                    {
                        lock (rxItem.Value) { rxItem.Value.Clear(); }
                    }
                }

            }
        }

        /// <summary>
        /// Stores an expiry on the Environment.TickCount64 millisecond clock; a new call replaces
        /// any earlier expiry, even a later one.
        /// </summary>
        public void BanTXTimingSampling(uint deviceID, TimeSpan timeSpan)
        {
            TXbanTimes[deviceID] = Environment.TickCount64 + (long)timeSpan.TotalMilliseconds;
            MasterLogger.Info("TX " + deviceID + " has been banned from timing sampling for " + timeSpan.TotalMilliseconds + "ms", nameof(BanTXTimingSampling));
        }

        /// <summary>
        /// Forgets the device in each role: its own TX row, offset table and ban, its RX buffers in
        /// other rows, and its entries in other TXs' offset tables. Conversions between it and
        /// another device fail until new matches are found.
        /// </summary>
        public void ClearAllDataForDevice(uint deviceID)
        {
            deviceSamplesByTX.TryRemove(deviceID, out var deviceRow);

            foreach (var item in deviceSamplesByTX)
            {
                deviceRow = item.Value;
                lock (deviceRow)
                {
                    item.Value.TryRemove(deviceID, out _);
                }
            }

            delaysToDevicesByTX.TryRemove(deviceID, out var delays);

            foreach (var tx in delaysToDevicesByTX)
            {
                tx.Value.TryRemove(deviceID, out _);
            }

            TXbanTimes.TryRemove(deviceID, out _);

        }
    }
}
