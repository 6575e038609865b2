/*
 * Starts the master. It parses command-line options, then constructs the device, subscription and
 * admin servers, the OpenVR and OSC handlers and other services, and starts them. The subscription
 * server and the OpenVR and OSC handlers are added to the shared sink list once started, and only
 * after that does advertising of their ports begin. All objects are stored in StaticData so other
 * code and the shutdown path can reach them. After startup the main thread reads console commands
 * forever; an exception escaping startup is logged and written to error_log.txt, and the finally
 * block stops whichever servers were created.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Numerics;
using SolvaBex.AdminSystem;
using SolvaBex.DeviceCommunication;
using SolvaBex.ExternalIntegrations;
using SolvaBex.GameEnvironment.Handlers;
using SolvaBex.GameEnvironment.Helpers;
using SolvaBex.Logger;
using SolvaBex.OpenVR;
using CyviTor;
using CyviTor.AdminSystem;
using CyviTor.DataSubscription;
using CyviTor.DataSubscription.Sinks;
using CyviTor.DeviceCommunication;
using CyviTor.DeviceEndpoint;
using CyviTor.GameEnvironment;
using CyviTor.GameEnvironment.ClassDefinitions;
using CyviTor.MasterAdvertiser;

namespace CyviTor;

public class Program
{
    /// <summary>
    /// The four ports from 6963 to 6966 are bound by the servers built in DoMainWork and are the
    /// ones placed in the advertisement; the advertisement itself goes out on port 6962 from
    /// StaticData.
    /// </summary>
    public const int DEFAULT_MASTER_DEVICE_ENDPOINT_PORT = 6963;
    public const int DEFAULT_MASTER_SUBSCRIPTION_ENDPOINT_PORT = 6964;
    public const int DEFAULT_MASTER_ADMIN_ENDPOINT_PORT = 6965;
    public const int DEFAULT_MASTER_OPENVR_ENDPOINT_PORT = 6966;
    /// <summary>
    /// Only bound when the Wireshark adapter option is set.
    /// </summary>
    public const int DEFAULT_MASTER_WIRESHARK_ADAPTER_PORT = 6987;
    public const int DEFAULT_OSC_SERVER_PORT = 9000;

    /// <summary>
    /// Setting the invariant culture first makes number parsing and formatting on this thread,
    /// including the console commands below, use '.' as the decimal separator, so "vibrate 3 200
    /// 0.5" reads 0.5 on any system locale.
    /// </summary>
    private static void Main(string[] args)
    {
        // reset system culture to invariarnt
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // DoMainWork normally never returns because it ends in the console loop, so this try only
        // completes through an exception.
        try
        {
            DoMainWork(args);
        }
        catch (Exception err)
        {
            // Error handling
            MasterLogger.Info($"Error: {err.Message}" + $"Stack Trace: {err.StackTrace}", "Main");
            try
            {
                // The path is relative to the current working directory, which can differ from the
                // executable's folder.
                string logFilePath = Path.Combine(Environment.CurrentDirectory, "error_log.txt");
                // false overwrites any earlier error_log.txt, so the file holds only the latest
                // failure.
                using (StreamWriter writer = new StreamWriter(logFilePath, false))
                {
                    writer.WriteLine($"Error: {err.Message}");
                    writer.WriteLine($"Stack Trace: {err.StackTrace}");
                }
                MasterLogger.Info($"Error log written to {logFilePath}", "Main");
            }
            catch (Exception logError)
            {
                MasterLogger.Info($"Error writing to error log: {logError.Message}", "Main");
            }
        }
        finally
        {
            // Cleanup
            StaticData.deviceEndpointServer?.Stop();
            // Each Stop uses ?. because startup may fail before a field is assigned, leaving it
            // null.
            StaticData.subscriptionServer?.Stop();
            StaticData.adminServer?.Stop();
            StaticData.localOpenVRDriverHandler?.Stop();
        }
    }

    /// <summary>
    /// Construction and start are split: the servers and handlers are created first and started
    /// only afterwards, and the advertiser starts last, so a peer that sees the advertisement finds
    /// the listeners already running.
    /// </summary>
    private static void DoMainWork(string[] args)
    {

        MasterLogger.Initialize();

        // Options are parsed before anything else because every later step reads
        // StaticData.options.
        StaticData.options = new MasterOptions(args);
        StaticData.options.PrintOptions();
        
        // -1 means no UI process ID was given; otherwise a pool task polls that process and exits
        // this one once it is gone.
        if(StaticData.options.uiPID != -1)
        {
            // kill self if UI dies
            _ = Task.Run(() => KillSelfIfUIDies(StaticData.options.uiPID));
        }

        // load adpters to be safe
        AdaptersHandler.LoadHMDAdapters();

        // These three are only constructed here; the VRChat integration is initialized near the
        // end of startup.
        StaticData.subscriptionHandler = new SubscriptionHandler();
        StaticData.demoLogger = new DemoLogger();
        StaticData.vrChatIntegration = new VRChatIntegration();

        // Each listener binds to the loopback address when ListenOnlyOnLocalhost is set and to all
        // interfaces otherwise; its Start is called further down.
        StaticData.localOpenVRDriverHandler = new OpenVRHandler(StaticData.options.ListenOnlyOnLocalhost ? IPAddress.Loopback : IPAddress.Any, DEFAULT_MASTER_OPENVR_ENDPOINT_PORT);
        StaticData.oscHandler = new OSCHandler();

        // The demo logger is the first sink; the subscription server, OpenVR handler and OSC
        // handler are appended only after their own Start calls.
        StaticData.subscriptionsSinks.Add(StaticData.demoLogger);

        // Start the server for the "fake" devices
        StaticData.deviceEndpointServer = new DeviceEndpointServer(StaticData.options.ListenOnlyOnLocalhost ? IPAddress.Loopback : IPAddress.Any, DEFAULT_MASTER_DEVICE_ENDPOINT_PORT);
        
        // Start the server for data subscriptions
        StaticData.subscriptionServer = new SubscriptionServer(StaticData.options.ListenOnlyOnLocalhost ? IPAddress.Loopback : IPAddress.Any, DEFAULT_MASTER_SUBSCRIPTION_ENDPOINT_PORT);
        
        StaticData.adminServer = new AdminEndpointServer(StaticData.options.ListenOnlyOnLocalhost ? IPAddress.Loopback : IPAddress.Any, DEFAULT_MASTER_ADMIN_ENDPOINT_PORT);
        
        StaticData.RFGlobalController = new RFGlobalController();
        StaticData.RFGlobalController.Initialize();

        // Initialize other handlers/systems
        StaticData.gameEnvironmentHandler = new GameEnvironmentHandler(StaticData.options.siteDefFilePath, StaticData.options.gameEnvironmentSettingsPath);

        StaticData.remoteLogging = new RemoteLogging();
        StaticData.remoteLogging.Initialize();

        // When the adapter is enabled and told to wait, startup does not reach the servers until
        // WaitForConnection returns.
        if(StaticData.options.wiresharkAdapterEnabled)
        {
            StaticData.wiresharkAdapter = new WiresharkAdapter();
            StaticData.wiresharkAdapter.Initialize(DEFAULT_MASTER_WIRESHARK_ADAPTER_PORT);
            if(StaticData.options.wiresharkAdapterWaitForConnection)
            {
                MasterLogger.Info($"Waiting for Wireshark connection...");
                StaticData.wiresharkAdapter.WaitForConnection(true);
            }
        }

        // Start the event loops (after initializing everything, just in case)
        MasterLogger.Info($"Starting endpoint server...");
        StaticData.deviceEndpointServer.Start();
        
        StaticData.localUSBConnmunicationService = new LocalUSBConnmunicationService();
        StaticData.localUSBConnmunicationService.Initialize();

        MasterLogger.Info($"Starting subscription server...");
        StaticData.subscriptionServer.Start();
        StaticData.subscriptionsSinks.Add(StaticData.subscriptionServer);


        MasterLogger.Info($"Starting admin server...");
        StaticData.adminServer.Start();

        // local driver handler
        MasterLogger.Info($"Starting OpenVR handler...");
        StaticData.localOpenVRDriverHandler.Start();
        StaticData.subscriptionsSinks.Add(StaticData.localOpenVRDriverHandler);

        // osc
        MasterLogger.Info($"Starting OSC handler...");
        // OSC output is broadcast to the limited broadcast address rather than to a single host,
        // or kept on this machine when listening only on localhost.
        StaticData.oscHandler.Start(StaticData.options.ListenOnlyOnLocalhost ? "127.0.0.1" : "255.255.255.255", StaticData.gameEnvironmentHandler.gameEnvironmentSettings.OSCOutputPort);
        // The OSC port is taken from the loaded game environment settings, so the game environment
        // handler must already exist at this point.
        StaticData.subscriptionsSinks.Add(StaticData.oscHandler);
        
        // Advertise the server (only after everything is properly initialized)
        var masterAddress = new MasterAdvertiserAddress(DEFAULT_MASTER_DEVICE_ENDPOINT_PORT);
        var dataRequesterEndpoint = new MasterAdvertiserAddress(DEFAULT_MASTER_SUBSCRIPTION_ENDPOINT_PORT);
        var adminEndpoint = new MasterAdvertiserAddress(DEFAULT_MASTER_ADMIN_ENDPOINT_PORT);
        // In localhost mode the advertisement is sent to the loopback address; otherwise null lets
        // the controller guess a broadcast address from the local network.
        StaticData.masterAdvertiserController = new(
            deviceEndpoint : masterAddress, 
            dataRequesterEndpoint : dataRequesterEndpoint,
            openVREndpoint : new MasterAdvertiserAddress(DEFAULT_MASTER_OPENVR_ENDPOINT_PORT),
            adminEndpoint : adminEndpoint,
            advertisingNetworkBroadcastAddress : StaticData.options.ListenOnlyOnLocalhost ? IPAddress.Loopback : null
        );
        // Start returns after launching the advertising thread, so startup continues at once.
        StaticData.masterAdvertiserController.Start();

        StaticData.vrChatIntegration.Initialize(); // if VRChat is running
        FirmwareUpdaterHelper.WarmUp_Background();

        MasterLogger.Info($"Initialization successful!");

        // Console command loop. Commands compare case-insensitively, except "help", which must
        // match exactly. An exception from one command is logged and the loop keeps reading.
        // At the end of standard input (a UI may start the master with it redirected) no command
        // can come any more, so this thread sleeps while the servers and tracking keep running.
        while (true)
        {
            var input = Console.ReadLine();
            if (input == null)
                Thread.Sleep(Timeout.Infinite);
            try
            {
                if (input == "help")
                {
                    MasterLogger.Info("Available commands:");
                    MasterLogger.Info("statsOff - Disable stat printing");
                    MasterLogger.Info("statsOn - Enable stat printing");
                    MasterLogger.Info("6DoF+CalL - Start 6DoF+ calibration for Left Leg and Left Foot devices");
                    MasterLogger.Info("6DoF+CalR - Start 6DoF+ calibration for Right Leg and Right Foot devices");
                }
                else if (input!.ToLower() == "statsoff")
                {
                    StaticData.options.disableStatPrinting = true;
                    MasterLogger.Info("Stats disabled");
                }
                else if (input!.ToLower() == "statson")
                {
                    StaticData.options.disableStatPrinting = false;
                    MasterLogger.Info("Stats enabled");
                }
                else if (input!.ToLower() == "loggingoff")
                {
                    StaticData.options.disableLoggingPrinting = true;
                    MasterLogger.Info("Logging disabled");
                }
                else if (input!.ToLower() == "loggingon")
                {
                    StaticData.options.disableLoggingPrinting = false;
                    MasterLogger.Info("Logging enabled");
                }
                else if (input!.ToLower().StartsWith("6dof+call"))
                {
                    // Both the left-leg and left-foot roles must resolve to a device found by ID,
                    // yet only the foot device is passed on; deviceID is reused for the second
                    // lookup.
                    if(StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.LeftLeg, out var deviceID) &&
                       StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var leftLegDevice) &&
                       StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.LeftFoot, out deviceID) &&
                       StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var leftFootDevice))
                    {
                        // A trailing "d" sets the flag, so "6dof+calld" passes true and
                        // "6dof+call" passes false.
                        Run6DOFPlusCalibrationFromConsole(leftFootDevice, "Left Leg and Left Foot", input.ToLower().EndsWith("d"));
                    }
                    else
                    {
                        MasterLogger.Info($"6DoF+ cal left failed. Not all devices are assigned.");
                    }
                }
                else if (input!.ToLower().StartsWith("6dof+calr"))
                {
                    // Same checks as the left command with the right-leg and right-foot roles;
                    // "6dof+calr" cannot reach the left branch because it does not start with
                    // "6dof+call".
                    if(StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.RightLeg, out var deviceID) &&
                       StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var rightLegDevice) &&
                       StaticData.gameEnvironmentHandler.assignedDevices.TryGetSingleDeviceFromRole(AssignedDevices.AssignedDeviceRole.RightFoot, out deviceID) &&
                       StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var rightFootDevice))
                    {
                        Run6DOFPlusCalibrationFromConsole(rightFootDevice, "Right Leg and Right Foot", input.ToLower().EndsWith("d"));
                    }
                    else
                    {
                        MasterLogger.Info($"6DoF+ cal right failed. Not all devices are assigned.");
                    }
                }
                else if (input!.ToLower() == "startdemo")
                {
                    StaticData.demoLogger.StartDemoRecording();
                    MasterLogger.Info($"Demo recording started. Use 'stopdemo' to stop it");
                }
                else if (input!.ToLower() == "stopdemo")
                {
                    StaticData.demoLogger.StopDemoRecording();
                    MasterLogger.Info("Demo recording stopped");
                }
                else if (input!.ToLower() == "warnings")
                {
                    // The dictionary is keyed by device ID, and each entry's inner map goes from a
                    // warning key to a record carrying its count; devices without warnings print
                    // only their header line.
                    var warnings = MasterLogger.lastRepeatableWarningByFinishTime;
                    foreach(var device in StaticData.gameEnvironmentHandler.GetAllDevices())
                    {
                        MasterLogger.Info($"\tDevice {device.Name} ({device.deviceID}) - {StaticData.gameEnvironmentHandler.assignedDevices.GetDeviceRole(device.deviceID)}:");
                        
                        if (warnings.TryGetValue(device.deviceID, out var warningsForDevice))
                        {
                            foreach(var warning in warningsForDevice)
                            {
                                MasterLogger.Info($"\t\t{warning.Key} - {warning.Value.count}");
                            }
                        }
                    }
                    
                }
                else if (input!.ToLower() == "starttrackerlog")
                {
                    // FileMode.Create truncates an existing tracker_log.bin, and FileShare.None
                    // keeps other processes from opening it while logging runs.
                    StaticData.localOpenVRDriverHandler.trackerDebugFileWriter = new BinaryWriter(
                        new FileStream(Path.Combine(Environment.CurrentDirectory, "tracker_log.bin"), FileMode.Create, FileAccess.Write, FileShare.None)
                    );
                    MasterLogger.Info($"Tracker log started. Use 'stopTrackerLog' to stop it");
                }
                else if (input!.ToLower() == "stoptrackerlog")
                {
                    // Closing the writer flushes it and releases the file, and setting the field
                    // to null marks the log as stopped for the next check.
                    if (StaticData.localOpenVRDriverHandler.trackerDebugFileWriter != null)
                    {
                        StaticData.localOpenVRDriverHandler.trackerDebugFileWriter.Close();
                        StaticData.localOpenVRDriverHandler.trackerDebugFileWriter = null;
                        MasterLogger.Info("Tracker log stopped.");
                    }
                    else
                    {
                        MasterLogger.Info("Tracker log is not running.");
                    }
                }
                else if (input!.ToLower() == "reloadadapters")
                {
                    // will require driver restart also.
                    AdaptersHandler.LoadHMDAdapters(true);
                    // After the adapters are reloaded, each device's tracking role handler, where
                    // one is present, has its adapter cache cleared.
                    foreach (var device in StaticData.gameEnvironmentHandler.GetAllDevices())
                    {
                        device.tracking_RoleHandler?.ClearAdapterCache();
                    }
                    MasterLogger.Info("HMD adapters reloaded.");
                }
                else if (input!.ToLower() == "vrcal")
                {
                    StaticData.gameEnvironmentHandler.trackingCoordinator.DoStandingMiniVRCalibration();
                    MasterLogger.Info($"VR Calibration started");
                }
                else if (input!.ToLower() == "calcrf")
                {
                    StaticData.RFGlobalController.TriggerHUBRecalculation();
                    MasterLogger.Info($"RF HUB settings recalculated");
                }
                else if (input!.ToLower() == "hmdaxis")
                {
                    // Without an up-to-date pose the last stored HMD pose could be stale, so
                    // nothing is computed.
                    if (StaticData.localOpenVRDriverHandler.isPoseUpToDate)
                    {
                        var hmdPose = StaticData.localOpenVRDriverHandler.GetLastHMDPose();
                        // Expresses the world up direction (Y) in the headset's local frame using
                        // its rotation, which shows how the HMD is tilted.
                        var upAxisInLocalFrame = CalnoNor.Utilities.BRAREVELMath.GetWorldAxisInLocalFrame(Vector3.UnitY, hmdPose.rotation);
                        MasterLogger.Info($"HMD Up Axis in local frame: {upAxisInLocalFrame}");
                    }
                    else
                    {
                        MasterLogger.Info("HMD position is not up to date");
                    }
                }
                else if (input!.ToLower().StartsWith("vibrate "))
                {
                    var split = input.Split(' ');
                    // Exactly four space-separated parts are required, for example "vibrate 12 250
                    // 0.5" gives device 12, 250 ms and intensity 0.5. A double space adds an empty
                    // part and falls through to the usage message, and a duration above 65535
                    // fails the ushort parse.
                    if(split.Length == 4 && uint.TryParse(split[1], out var deviceID) && ushort.TryParse(split[2], out var timeMs) && float.TryParse(split[3], out var intensity))
                    {
                        if(StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out var device))
                        {
                            if(device.hanlderByRole.TryGetValue(CalnoNor.DeviceHandler.Haptic, out var hapticHandler))
                            {
                                (hapticHandler as SolvaBex.DeviceCommunication.RoleHandlers.Other.HapticRoleHandler)?.SendCustomPulse(intensity, timeMs);
                                MasterLogger.Info($"Sent haptic impulse to device {device.Name} ({device.deviceID}) with time {timeMs}ms");
                            }
                            else
                            {
                                MasterLogger.Info($"Device {device.Name} ({device.deviceID}) does not support haptics");
                            }
                        }
                        else
                        {
                            MasterLogger.Info($"Device with ID {deviceID} not found");
                        }
                    }
                    else
                    {
                        MasterLogger.Info("Invalid syntax. Usage: vibrate <deviceID> <duration [mS]> <intensity [0 -> 1]>");
                    }
                }
                else
                {
                    MasterLogger.Info("Unknown command. Type 'help' for a list of commands");
                }
            }
            catch (Exception err)
            {
                // Only the message is logged, not the stack trace, and the loop goes on to read
                // the next line.
                MasterLogger.Info($"Error: {err.Message}");
            }
        }
    }

    /// <summary>
    /// The 6DoF+ console commands: samples are collected on the foot tracker until Enter is pressed, then
    /// the fit is calculated, saved and applied. dFlag is the command's trailing "d", passed to both start
    /// and stop.
    /// </summary>
    static void Run6DOFPlusCalibrationFromConsole(GameEnvironmentDevice footDevice, string devicesName, bool dFlag)
    {
        // Every step of the calibration runs on the foot device's tracking system.
        var trackingSystem = footDevice.tracking_RoleHandler.trackingSystem;
        // The current sample is the right-angle reference the quick re-centering uses.
        trackingSystem.Dof6PlusUseCurrentSampleAsReference();
        trackingSystem.Start6DOFPlusCalibration(dFlag);
        MasterLogger.Info($"6DoF+ calibration started for {devicesName} devices. Press enter to stop it");
        // Reading a line here blocks the console loop, so no other command is handled until Enter
        // is pressed.
        Console.ReadLine();
        MasterLogger.Info("Stopping 6DoF+ calibration...");
        // Processing runs on a pool task so the console loop resumes at once; the catch inside
        // logs failures because an exception here would never reach the loop's handler.
        _ = Task.Run(() => {
            try
            {
                trackingSystem.StopAndProcess6DOFPlusCalibration(dFlag);
                // The fit is saved to the foot's results file and applied, unless no samples were there to fit.
                if (trackingSystem.Get6DOFPlusCalibrationSampleCount() > 0)
                    trackingSystem.CommitAndSaveCurrent6DOFPlusCalibration();
                MasterLogger.Info($"6DoF+ calibration completed for {devicesName} devices.");
            }
            catch (Exception ex)
            {
                MasterLogger.Error($"6DoF+ calibration for {devicesName} devices failed: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Polls once a second; GetProcessById throws ArgumentException when no process has that ID,
    /// which ends this process with exit code 0. Any other error is logged and polling continues.
    /// </summary>
    static void KillSelfIfUIDies(int uiPID)
    {
        // watch process
        while (true)
        {
            try
            {
                Process.GetProcessById(uiPID);
            }
            catch (ArgumentException)
            {
                MasterLogger.Info($"UI process has exited. Killing self...");
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                MasterLogger.Info($"Error checking UI process: {e.Message}");
            }
            Thread.Sleep(1000);
        }
    }
}
