/*
 * Buffers log lines that remote devices send, per device ID, and lets callers drain them by
 * minimum level. A device's lines are kept only while it has an entry in enabledRemoteLoggers.
 * KeepDeviceLoggingEnabled creates or renews that entry with an expiry. A background thread
 * started by Initialize drops expired entries and, at most every three seconds, sends each live
 * device a log-enable message carrying its minimum level. LogLine objects come from one shared
 * pool: AddLogLine takes them, GetLogsForDevice_LEASE hands them out inside a LogLineResult whose
 * Dispose returns them, and StopDeviceLogging returns queued ones and sends a disable message.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.ObjectPool;
using Newtonsoft.Json;
using static SolvaBex.GameEnvironment.Handlers.RemoteLogging.LogLine;

namespace SolvaBex.GameEnvironment.Handlers;

public class RemoteLogging
{
    /// <summary>
    /// Reuses LogLine objects along with their 255-char buffers, so a line must not be read after
    /// it has been returned here.
    /// </summary>
    ObjectPool<LogLine> logLinePool = new DefaultObjectPoolProvider().Create<LogLine>();

    /// <summary>
    /// Pending lines per device, oldest first; AddLogLine creates a queue lazily and
    /// StopDeviceLogging removes it.
    /// </summary>
    ConcurrentDictionary<uint, ConcurrentQueue<LogLine>> logsAvailable = new();

    // Ensures that we do not keep chugging logs that may no longer be relevant (such as when a tab loses focus).
    ConcurrentDictionary<uint, EnabledRemoteLoggerDatum> enabledRemoteLoggers = new();
    /// <summary>
    /// Null until Initialize runs.
    /// </summary>
    Thread? remoteLoggerKeepAliveSender;

    public void AddLogLine(uint deviceID, LogLine.LogLevel logLevel, Span<byte> data)
    {
        CyviTor.MasterLogger.Debug($"AddLogLine: {deviceID} {logLevel} {System.Text.Encoding.UTF8.GetString(data)}", "AddLogLine");
        // Lines for devices that are not enabled are dropped before any pooled object is taken.
        if (!enabledRemoteLoggers.ContainsKey(deviceID))
            return;

        // Taken once, so a StopDeviceLogging on another thread cannot remove it between a check
        // and a lookup.
        var deviceLogs = logsAvailable.GetOrAdd(deviceID, _ => new ConcurrentQueue<LogLine>());

        // Every field that Message depends on is overwritten below, so leftover contents of a
        // reused object do not show through.
        var logLine = logLinePool.Get();
        logLine.timestamp = DateTime.UtcNow;
        logLine.level = logLevel;
        int byteCount = data.Length;
        // Example: 300 input bytes and a 255-char buffer start the cut at 255; if data[255] is a
        // continuation byte (10xxxxxx), the loop steps back to that character's lead byte and
        // drops the partial character.
        if (byteCount > logLine.messageBuffer.Length)
        {
            byteCount = logLine.messageBuffer.Length;
            // Cut at the start of a UTF-8 sequence so no character is split.
            while (byteCount > 0 && (data[byteCount] & 0xC0) == 0x80)
                byteCount--;
        }
        // GetChars returns the number of chars written, and Message reads only that many.
        logLine.messageLengthChars = System.Text.Encoding.UTF8.GetChars(data.Slice(0, byteCount), logLine.messageBuffer);

        lock (deviceLogs)
            deviceLogs.Enqueue(logLine);
    }

    public void KeepDeviceLoggingEnabled(uint deviceID, LogLine.LogLevel minLogLevel, TimeSpan duration)
    {
        CyviTor.MasterLogger.Debug($"KeepDeviceLoggingEnabled: {deviceID} {minLogLevel} {duration}", "KeepDeviceLoggingEnabled");
        // Ensure that the device is in the enabledRemoteLoggers dictionary, and set / update it.
        // A new entry replaces the old one, so the keep-alive thread's removal of an expired
        // entry (by key and entry) cannot drop this extension.
        enabledRemoteLoggers.TryGetValue(deviceID, out var existingEntry);
        // Carrying over lastTimeKeepAliveSent stops a renewal from forcing an extra send, while a
        // new device gets the default DateTime and is sent a keep-alive on the next pass.
        enabledRemoteLoggers[deviceID] = new() { minLogLevel = minLogLevel, enabledUntil = DateTime.UtcNow + duration, lastTimeKeepAliveSent = existingEntry?.lastTimeKeepAliveSent ?? default };
    }

    void RemoteLoggerKeepAliveThread()
    {
        while (true)
        {
            try
            {
                foreach (var pair in enabledRemoteLoggers)
                {
                    if (pair.Value.enabledUntil < DateTime.UtcNow)
                    {
                        enabledRemoteLoggers.TryRemove(pair);
                        continue;
                    }

                    if (pair.Value.lastTimeKeepAliveSent < DateTime.UtcNow - TimeSpan.FromSeconds(3))
                    {
                        // A device that cannot be found loses its entry so it is not retried; its
                        // queued lines stay until StopDeviceLogging.
                        if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(pair.Key, out var device))
                        {
                            CyviTor.MasterLogger.Warn($"RemoteLoggerKeepAliveThread: Device not found: {pair.Key}", "RemoteLoggerKeepAliveThread");
                            enabledRemoteLoggers.TryRemove(pair.Key, out _);
                            continue;
                        }
                        
                        // The payload is byte 1 followed by the level as a byte (Debug 0 through
                        // Error 3); StopDeviceLogging sends 0, 0.
                        byte[] data = [1, (byte)pair.Value.minLogLevel];

                        device.SendMessage(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_SET_LOG_ENABLE, data));
                        CyviTor.MasterLogger.Debug($"RemoteLoggerKeepAliveThread: Sent keep alive for device: {pair.Key}", "RemoteLoggerKeepAliveThread");
                        
                        pair.Value.lastTimeKeepAliveSent = DateTime.UtcNow;
                    }
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                CyviTor.MasterLogger.Error($"RemoteLoggerKeepAliveThread exception: {ex.Message}", "RemoteLoggerKeepAliveThread");
            }
            finally
            {
                // Runs after both a normal pass and an exception, so a pass waits about two
                // seconds in all and repeated failures do not spin.
                Thread.Sleep(1000);
            }
        }
    }

    public void Initialize()
    {
        CyviTor.MasterLogger.Debug("RemoteLogging.Initialize", "Initialize");
        // Background thread, so it does not keep the process alive; it loops for the process
        // lifetime.
        remoteLoggerKeepAliveSender = new Thread(RemoteLoggerKeepAliveThread);
        remoteLoggerKeepAliveSender.IsBackground = true;
        remoteLoggerKeepAliveSender.Start();
    }

    /// <summary>
    /// Dispose returns every held line to the pool, so callers must read or serialize the lines
    /// before disposing.
    /// </summary>
    public class LogLineResult : IDisposable
    {
        private ObjectPool<LogLine> logLinePool;
        public List<LogLine> logs;
        public LogLineResult(ObjectPool<LogLine> logObjectPool, List<LogLine> logs)
        {
            this.logLinePool = logObjectPool;
            this.logs = logs;
        }

        public void Dispose()
        {
            foreach (var log in logs)
                logLinePool.Return(log);
        }
    }

    /// <summary>
    /// The caller owns the result and must dispose it; lines below minLogLevel are consumed and
    /// discarded, not kept for later calls.
    /// </summary>
    public LogLineResult GetLogsForDevice_LEASE(uint deviceID, LogLine.LogLevel minLogLevel, int maxLines)
    {
        if (!logsAvailable.TryGetValue(deviceID, out var logs))
            return new LogLineResult(logLinePool, new List<LogLine>());

        var validLogs = new List<LogLine>();

        while (logs.Count > 0 && validLogs.Count < maxLines)
        {
            if (!logs.TryDequeue(out var log))
                break;

            // Enum order sets the threshold: with minLogLevel Warning, Debug and Info lines are
            // dropped.
            if (log.level < minLogLevel)
            {
                logLinePool.Return(log);
                continue;
            }

            validLogs.Add(log);
        }

        return new LogLineResult(logLinePool, validLogs);
    }

    public void StopDeviceLogging(uint deviceID)
    {
        CyviTor.MasterLogger.Debug($"StopDeviceLogging: {deviceID}", "StopDeviceLogging");
        enabledRemoteLoggers.TryRemove(deviceID, out _);
        if (logsAvailable.TryRemove(deviceID, out var logs))
        {
            // Return all logs to the pool
            while (logs.TryDequeue(out var log))
                logLinePool.Return(log);
        }

        if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
        {
            byte[] data = [0, (byte)0];

            device.SendMessage(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_SET_LOG_ENABLE, data));
        }
    }
    


    public class LogLine
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Warning,
            Error
        }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public LogLevel level;
        public DateTime timestamp;

        [JsonIgnore]
        public char[] messageBuffer = new char[255];
        public int messageLengthChars;

        [JsonProperty("message")]
        public string Message => messageBuffer.AsSpan(0, messageLengthChars).ToString();
    }

    /// <summary>
    /// Renewal replaces the whole instance, while the keep-alive thread updates
    /// lastTimeKeepAliveSent in place.
    /// </summary>
    public class EnabledRemoteLoggerDatum
    {
        public LogLine.LogLevel minLogLevel;
        public DateTime enabledUntil;
        public DateTime lastTimeKeepAliveSent;
    }
}
