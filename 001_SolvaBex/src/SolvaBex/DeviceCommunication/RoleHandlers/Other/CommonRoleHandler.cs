/*
 * Handles general device traffic: button presses, pings, version and lifetime reports, test
 * messages, log lines and remote-setting notices. It also sends power, restart, backup, identify
 * and screen-disable requests. Each ping stamps lastTimeSeen, and IsAlive judges liveness from
 * that stamp. A ping after more than five seconds of silence resets the session counters. The next
 * lifetime report then starts a new session through DoNewSessionDetectedInitialWork, or the second
 * ping does if no report has come. Received values go into subscribables and are published with
 * SubmitChanges, and the BatteryState struct filled by the battery handler is defined here.
 */
using CyviTor.DataSubscription;
using CyviTor.DeviceEndpoint.MessageDefinitions;
using static CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using static CyviTor.MasterLogger;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalnoNor;
using CalnoNor.DeviceEndpoint;
using CyviTor;
using System.Buffers.Text;
using System.Diagnostics;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Other;

[DeviceRole(DeviceHandler.Common)]
public class CommonRoleHandler : BASE_DeviceRoleHandler
{
    Subscribable<uint> deviceID = new(0);

    [SubscribableDetails(allowEdit: true, type: SubscribableItemType.RemoteSetting)]
    public Subscribable<string> screenText = new("HELLO");

    public Subscribable<DeviceVersionInfo> versionInfo = new Subscribable<DeviceVersionInfo>(new DeviceVersionInfo());

    Subscribable<ushort> lastPing = new Subscribable<ushort>(0);
    /// <summary>
    /// Stopwatch timestamp of the last ping; it stays 0 until the first ping is handled.
    /// </summary>
    long lastTimeSeen = 0;

    Subscribable<DeviceCapabilities> capabilities = new Subscribable<DeviceCapabilities>(new DeviceCapabilities());

    public Subscribable<DeviceLifetimeInfo> deviceLifetimeInfo = new Subscribable<DeviceLifetimeInfo>(new DeviceLifetimeInfo());

    /// <summary>
    /// This counter and the flag below are reset when a ping follows a silent spell. They decide
    /// when a session is started without a lifetime report and when HasUpToDateHWInfo turns true.
    /// </summary>
    long receivedPingsSinceLastDisconnect = 0;
    bool receivedDeviceLifetimeInfoSinceLastReset = false;

    /// <summary>
    /// counter, lastData and lastTime serve only HandleTestMessage's sequence and rate checks.
    /// </summary>
    int counter = 0;
    int lastData = 0;
    DateTime lastTime = DateTime.UtcNow;    

    public CommonRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
    {
        this.deviceID.Value = parentDevice.deviceID;
    }

    /// <summary>
    /// Keeps the three most recent main-button press times for triple-click detection.
    /// </summary>
    public CircularBuffer<DateTime> buttonPressTimesTrackerForTripleClick = new CircularBuffer<DateTime>(3);

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_MAIN_BUTTON_PRESSED, null)]
    public void HandleMainButtonPressed(DeviceMessageGroup.Message message)
    {
        LogEvent(device.deviceID, MasterLoggerEventType.ButtonPress);
        StaticData.adminServer?.SendButtonPressEvent(device.deviceID);

        buttonPressTimesTrackerForTripleClick.PushFront(DateTime.UtcNow);
        if (buttonPressTimesTrackerForTripleClick.Count() == 3)
        {
            // Entry 0 is the press just pushed to the front and entry 2 the oldest one kept.
            // Presses at 0.0, 0.3 and 0.6 s span 0.6 s and count as a triple press.
            if (buttonPressTimesTrackerForTripleClick[0] - buttonPressTimesTrackerForTripleClick[2] < TimeSpan.FromSeconds(0.8))
            {
                LogEvent(device.deviceID, MasterLoggerEventType.TripleButtonPress);

                // Clearing means a fourth quick press starts a fresh count instead of pairing with
                // the last two presses to fire again.
                buttonPressTimesTrackerForTripleClick.Clear();
                if (device.tracking_RoleHandler?.trackingSystem != null)
                {
                    // A short haptic pulse is submitted only when the quick calibration reports
                    // true.
                    if ((device.tracking_RoleHandler?.trackingSystem.DoUserQuickCalibrationWork() ?? false))
                    {
                        (device.hanlderByRole.GetValueOrDefault(DeviceHandler.Haptic) as HapticRoleHandler)?.shortPulse.SubmitChanges();
                    }
                }
            }
        }

        // Only devices assigned a controller role forward the press to the OpenVR driver handler.
        if (SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDevicesProfile.IsRoleController(StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID)))
        {
            StaticData.localOpenVRDriverHandler?.OnMainButtonPressed(device.deviceID);
        }
    }

    [DeviceRoleMessageHandler(DeviceMessageType.PING, [7])]
    public void HandlePINGMessage(DeviceMessageGroup.Message message)
    {
        // Read before lastTimeSeen is updated, so it tells whether the device was alive before
        // this ping; read afterwards it would always be true.
        bool aliveStatus = IsAlive();

        lastTimeSeen = Stopwatch.GetTimestamp();

        // The first four payload bytes go straight back as the PONG payload.
        Message pingOK = new Message(DeviceMessageType.PONG, message.messageData[..4]);
        device.SendMessage(pingOK);

        uint crcResponse = BitConverter.ToUInt32(message.messageData);
        // Bytes 4–5 hold a ushort that is halved, so 100 becomes 50. This halved value is what
        // GetLastPingRTT returns.
        ushort ping = (ushort)(BitConverter.ToUInt16(message.messageData[4..]) / 2);

        if (!aliveStatus)
        {
            // Setting lastRestartCount to -1 makes the next lifetime report always start a new
            // session.
            receivedPingsSinceLastDisconnect = 0;
            lastRestartCount = -1;
            receivedDeviceLifetimeInfoSinceLastReset = false;
        }

        if (receivedDeviceLifetimeInfoSinceLastReset == false)
        {
            // After a reset the first ping sees 0 here, and the second sees 1 and starts a session
            // without erasing if no lifetime report came in between.
            if (receivedPingsSinceLastDisconnect == 1)
            {
                MasterLogger.Info("Device " + device.deviceID + " did not provide lifetime info, triggering new session manually");
                device.DoNewSessionDetectedInitialWork(false);
            }
        }

        receivedPingsSinceLastDisconnect++;

        lastPing.Value = ping;
        lastPing.SubmitChanges();

        // Byte 6 carries capability bits, published only when UpdateFromByte returns true.
        if (capabilities.Value.UpdateFromByte(message.messageData[6]))
            capabilities.SubmitChanges();
    }

    [DeviceRoleRequestHandler(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, (int)TestingRequestTypes.REQ_SIMPLE_ECHO_TEST)]
    public DeviceResponseCode HandleTestRequest(DeviceMessageGroup.Message message, out bool includeResponseMessage, ref DeviceMessageGroup.Message responseMessage)
    {
        includeResponseMessage = true;

        // The request payload is echoed unchanged as a TEST_2 message with an OK response code.
        responseMessage = new Message(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_2, message.messageData);

        return DeviceResponseCode.OK;
    }

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_VERSION_INFO, [5])]
    public void HandleVersionInfoMessage(DeviceMessageGroup.Message message)
    {
        // A 4-byte raw version is followed by one hardware id byte, matching the 5 in the
        // attribute.
        uint raw_version = message.ReadUInt32();
        byte hardwareId = message.ReadByte();

        versionInfo.Value.hardwareId = hardwareId;
        versionInfo.Value.versionInternal.UpdateFromRAW(raw_version);
        versionInfo.SubmitChanges();
    }
    
    public bool HasUpToDateHWInfo()
    {
        // Turns true from the second ping after a reset, that is, once a session had a chance to
        // start.
        return receivedPingsSinceLastDisconnect > 1;
    }

    int lastRestartCount = -1;
    /// <summary>
    /// Restart count seen when the previous lifetime report started a session; ping resets leave it
    /// alone.
    /// </summary>
    int lastRestartCountNoErase = -1;

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_DEVICE_LIFETIME_INFO, [8])]
    public void HandleDeviceLifetimeMessage(DeviceMessageGroup.Message message)
    {
        receivedDeviceLifetimeInfoSinceLastReset = true;
        deviceLifetimeInfo.Value.UpdateFromRAW(message.messageData);
        deviceLifetimeInfo.SubmitChanges();

        // Example: the first report with restartCount 4 starts a session with false. After a
        // disconnect, a report still showing 4 starts one with true. A report showing 5 starts one
        // with false.
        if (lastRestartCount == -1 || lastRestartCount != deviceLifetimeInfo.Value.restartCount)
        {
            lastRestartCount = (int)deviceLifetimeInfo.Value.restartCount;
            MasterLogger.Info("Triggering new session for device " + device.deviceID + " because the lifetimeInfo is different");
            device.DoNewSessionDetectedInitialWork(lastRestartCountNoErase == lastRestartCount);
            lastRestartCountNoErase = lastRestartCount;
        }
    }


    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_TEST_1, [(int)TestingRequestTypes.REQ_SIMPLE_ECHO_TEST])]
    public void HandleTestMessage(DeviceMessageGroup.Message message)
    { 
        int data = BitConverter.ToInt32(message.messageData);

        // With lastData 5, data 8 logs a loss of 2, and 5 or lower logs a repeat or a backward
        // step. lastData starts at 0, so a first value of 1 passes silently.
        if (data < lastData)
        {
            MasterLogger.Error("Error: Test message data is not increasing");
        }
        else if (data == lastData)
        {
            MasterLogger.Error("Error: Test message data is the same");
        }
        else if (data > lastData + 1)
        {
            MasterLogger.Error("Error: Test message data packet loss (" + (data - lastData - 1) + ")");
        }

        lastData = data;

        counter++;

        // counter holds the messages received since lastTime, so after about one second the log
        // line shows the rate in messages per second.
        if (DateTime.UtcNow - lastTime > TimeSpan.FromSeconds(1))
        {
            MasterLogger.Info("Test message rate: " + counter + "Hz");
            counter = 0;
            lastTime = DateTime.UtcNow;
        }
    }

    [DeviceRoleMessageHandler(DeviceMessageType.LOG, null)]
    public void HandleLogMessage(DeviceMessageGroup.Message message)
    {
        // The first byte is the log level; the rest of the payload is passed on as raw text bytes.
        SolvaBex.GameEnvironment.Handlers.RemoteLogging.LogLine.LogLevel type = (SolvaBex.GameEnvironment.Handlers.RemoteLogging.LogLine.LogLevel)message.ReadByte();
        var stringData = message.messageData[1..];
        StaticData.remoteLogging.AddLogLine(device.deviceID, type, stringData);
    }

    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_REMOTE_SETTING_UPDATED, null)]
    public void HandleRemoteSettingUpdated(DeviceMessageGroup.Message message)
    {
        string name = System.Text.Encoding.ASCII.GetString(message.messageData);
        MasterLogger.Info("Remote setting updated notification received: " + name + ". DeviceID: " + device.deviceID);

        // Only a setting the device has a cached subscription for is queued for a fresh request;
        // any other name is just logged.
        if (device.TryGetSettingsCachedSubscriptionByName(name, out var val))
        {
            StaticData.gameEnvironmentHandler.deviceSettingsHandler.QueueSettingRequestIfNeccessary(val);
        }
        else MasterLogger.Warn("Remote setting updated, but setting not found: " + name);
    }
    [DeviceRoleMessageHandler(DeviceMessageType.DCH_MESSAGE_TYPE_STRESSTEST_REQUEST, null)]
    public void HandleStressTestMessage(DeviceMessageGroup.Message message)
    {
        NetworkingStressTests.SignalStressTestMessageReceived(device, message);
    }

    public bool IsAlive()
    {
        lock (this)
        {
            // A device counts as alive for five seconds after its last ping.
            return Stopwatch.GetElapsedTime(lastTimeSeen) < TimeSpan.FromSeconds(5);
        }
    }

    public ushort GetLastPingRTT()
    {
        lock (this)
        {
            return lastPing.Value;
        }
    }

    public DeviceCapabilities GetCapabilities()
    {
        return capabilities.Value;
    }

    public struct BatteryState
    {
        public int percent;
        public bool isCharging;
        public bool isVinPresent;
        public bool isChargeComplete;
        public float voltage;
        public float current;
        public float temperature;
    }

    public bool TurnOffDevice()
    {
        // This and the next four requests return true only when the send-and-await call succeeds
        // and the response code is OK, each with a 150 ms wait.
        return device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_POWER_REQUEST_OFF, []), out var restult, out var didReceiveResponse, out var responseMsg, TimeSpan.FromMilliseconds(150)) && restult == DeviceResponseCode.OK;
    }

    public bool RestartDevice()
    {
        return device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_RESTART_SYSTEM, []), out var restult, out var didReceiveResponse, out var responseMsg, TimeSpan.FromMilliseconds(150)) && restult == DeviceResponseCode.OK;
    }
    public bool CreateSettingsBackup()
    {
        return device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_CREATE_SETTINGS_BACKUP, []), out var restult, out var didReceiveResponse, out var responseMsg, TimeSpan.FromMilliseconds(150)) && restult == DeviceResponseCode.OK;
    }
    public bool RestoreSettingsBackup()
    {
        return device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_RESTORE_SETTINGS_BACKUP, []), out var restult, out var didReceiveResponse, out var responseMsg, TimeSpan.FromMilliseconds(150)) && restult == DeviceResponseCode.OK;
    }

    public bool IdentifyDevice()
    {
        return device.SendMessageAndAwaitResponse(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY, []), out var restult, out var didReceiveResponse, out var responseMsg, TimeSpan.FromMilliseconds(150), rounds: 0) && restult == DeviceResponseCode.OK;
    }

    internal void SendScreenDisableMessage(TimeSpan timeSpan)
    {
        // Durations are clamped to 0–60000 ms so they fit a ushort, so 90 s is sent as 60000.
        int disableTime = (int)timeSpan.TotalMilliseconds;
        if (disableTime < 0) disableTime = 0;

        if(disableTime > 60000) disableTime = 60000;

        Span<byte> data = stackalloc byte[2];
        // The two bytes are written in the host's byte order.
        BitConverter.TryWriteBytes(data, (ushort)disableTime);
        device.SendMessage(new CyviTor.DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_SCREEN_DISABLE, data));
    }
}
