/*
 * Runs the emitter role of a device: it holds the emitter's settings and actions as subscribables,
 * sends each local change to the device as a binary message, and decodes the sync, coil current
 * and calibration messages the device sends back. The constructor ties four subscribables to
 * handlers, and each handler sends its message on a background task, logging the outcome instead
 * of throwing. When a new device session starts, the current history is cleared and the periodic
 * and magnetic settings are sent again, so edits made while the device was disconnected still
 * reach it. Each current feedback message updates a ring buffer, then recomputes the average and
 * standard deviation over the filled part of it.
 */
using SolvaBex.DeviceCommunication;
using CyviTor;
using CyviTor.DataSubscription;
using CyviTor.GameEnvironment.ClassDefinitions;
using CalnoNor;
using System.Numerics;
using DeviceEndpoint = CyviTor.DeviceEndpoint;
using GameEnvironment = CyviTor.GameEnvironment;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;

/// <summary>
/// Handler bound to the Emitter device role through the DeviceRole attribute, with its device
/// messages sent and received through the inherited device.
/// </summary>
[DeviceRole(DeviceHandler.Emitter)]
public class EmmiterRoleHandler : BASE_DeviceRoleHandler
{
    [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined, false)]
    public Subscribable<TXMagneticSettings> magneticSettings = new(TXMagneticSettings.Default());

    [SubscribableDetails(true, SubscribableItemType.LocalSetting, SubscribableUIControl.NotDefined, false)]
    public Subscribable<MagneticPeriodicSettings> magneticPeriodicSettings = new(new(false, 1f)); // enabled, frequencyHz

    [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
    private Subscribable<object> doSingleEmission = new(new());

    [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
    private Subscribable<bool[]> coilSign = new(new bool[3] { false, false, false });

    [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
    public Subscribable<Pose> IMUtoCoilPose = new(new());

    [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Action, false)]
    private Subscribable<object> startFrequencyCalibration = new(new());

    [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
    public Subscribable<TXMagneticCalibrationData> TXmagCalibration = new(new());

    /// <summary>
    /// Starts with fixed seven-point series per axis, which HandleCurrentCalibrationResults
    /// replaces with 75 points per axis.
    /// </summary>
    [SubscribableDetails(false, SubscribableItemType.Internal, SubscribableUIControl.Chart, true)]
    private Subscribable<EmitterFrequencyCalibrationResults> frequencyCalibrationResults = new(new EmitterFrequencyCalibrationResults()
    {
        currentAxisX = [new(1, 2), new(2, 1), new(3, 8), new(4, 2), new(5, 1), new(6, 4), new(7, 2)],
        currentAxisY = [new(1, 3), new(2, 2), new(3, 3), new(4, 3), new(5, 6), new(6, 8), new(7, 7)],
        currentAxisZ = [new(1, 1), new(2, 1), new(3, 4), new(4, 1), new(5, 2), new(6, 6), new(7, 7)]
    });

    /// <summary>
    /// Changed in place by HandleMagneticCurrentFeedback and published with SubmitChanges after
    /// each message.
    /// </summary>
    public Subscribable<EmmiterCurrentFeedback> currentFeedback = new(new());

    [SubscribableDetails(false, SubscribableItemType.RemoteSetting, SubscribableUIControl.NotDefined, false)]
    public Subscribable<TXPhaseCalibration> TXphaseCalibration = new(new(0, 0));

    public EmmiterRoleHandler(GameEnvironmentDevice parentDevice) : base(parentDevice)
    {
        // Only these four subscribables react to local edits; the remote settings below are not
        // sent from this class.
        magneticSettings.RegisterLocalOnChangeEvent(OnMagneticSettingsEdited);
        magneticPeriodicSettings.RegisterLocalOnChangeEvent(OnMagneticPeriodicSettingsEdited);
        doSingleEmission.RegisterLocalOnChangeEvent(StartSingleEmmision);
        startFrequencyCalibration.RegisterLocalOnChangeEvent(StartCurrentCalibration);
    }

    public override void OnNewDeviceSessionStarted()
    {
        // Resets the ring buffer so that statistics for the new session do not include readings
        // from an earlier session.
        currentFeedback.Value.ClearHistory();
        currentFeedback.SubmitChanges();

        // Each handler queues its own send task, so this order only decides which send is queued
        // first; the two sends may still overlap. Both handlers return without sending if the
        // device is not Connected when they run.
        Task.Run(() =>
        {
            OnMagneticPeriodicSettingsEdited(magneticPeriodicSettings);
            OnMagneticSettingsEdited(magneticSettings);
        });
    }

    private void StartCurrentCalibration(Subscribable<object> subscribable)
    {
        Task.Run(() =>
        {
            try
            {
                // Marks earlier results as stale, so the chart shows them as not updated until
                // HandleCurrentCalibrationResults submits new lists.
                frequencyCalibrationResults.InvalidateValueAsNotUpdated();
                DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message = new(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_START_CURRENT_CALIBRATION);
                // Passes a one-second timeout and a count of 3. Success needs both a true return
                // and an OK response code; a true return with any other code is logged as an error
                // along with that code.
                if (device.SendMessageAndAwaitResponse(message, out DeviceEndpoint.MessageDefinitions.DeviceResponseCode responseCode, out bool acknowledged, out DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 3)
                    && responseCode == DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    MasterLogger.Info(this, $"Current calibration for device {device.deviceID} started!", nameof(StartCurrentCalibration));
                }
                else MasterLogger.Error(this, $"Failed to start current calibration for device {device.deviceID}! Response code: {responseCode}", nameof(StartCurrentCalibration));
            }
            catch (Exception ex) { MasterLogger.Error(this, $"Failed to start current calibration for device {device.deviceID}! Exception: {ex.Message}", nameof(StartCurrentCalibration)); }
        });
    }



    private void OnMagneticSettingsEdited(Subscribable<TXMagneticSettings> subscribable)
    {
        // Returns silently when the device is not connected; the edit is sent again on the next
        // OnNewDeviceSessionStarted.
        if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected) return;
        Task.Run(() =>
        {
            try
            {
                // 32 bytes hold the eight 4-byte floats written below, and the device must read
                // them in this same order.
                DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message = new(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_SETTINGS, stackalloc byte[32]);
                message.WriteFloat(subscribable.Value.emmitTimeSeconds);
                message.WriteFloat(subscribable.Value.emmitFreqSetMain_0_Hz);
                message.WriteFloat(subscribable.Value.emmitFreqSetMain_1_Hz);
                message.WriteFloat(subscribable.Value.emmitFreqSetMain_2_Hz);
                message.WriteFloat(subscribable.Value.emmitPowerMultiplier);
                message.WriteFloat(subscribable.Value.extraPhaseX);
                message.WriteFloat(subscribable.Value.extraPhaseY);
                message.WriteFloat(subscribable.Value.extraPhaseZ);
                if (device.SendMessageAndAwaitResponse(message, out DeviceEndpoint.MessageDefinitions.DeviceResponseCode responseCode, out bool acknowledged, out DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 3)
                    && responseCode == DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    MasterLogger.Info(this, $"Magnetic settings for device {device.deviceID} set!", nameof(OnMagneticSettingsEdited));
                }
                else MasterLogger.Error(this, $"Failed to set magnetic settings for device {device.deviceID}! Response code: {responseCode}", nameof(OnMagneticSettingsEdited));
            }
            catch (Exception ex) { MasterLogger.Error(this, $"Failed to set magnetic settings for device {device.deviceID}! Exception: {ex.Message}", nameof(OnMagneticSettingsEdited)); }
        });
    }

    private void OnMagneticPeriodicSettingsEdited(Subscribable<MagneticPeriodicSettings> subscribable)
    {
        if (device.Status != GameEnvironmentDevice.DeviceStatus.Connected) return;

        // Runs on the caller's thread before the send is queued. It drops timing samples already
        // gathered for this transmitter and blocks sampling for one second, so sync samples from
        // the old period or on/off state are not mixed with samples taken after the change.
        StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.ClearSamplesForTX(device.deviceID);
        StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.BanTXTimingSampling(device.deviceID, TimeSpan.FromSeconds(1));

        Task.Run(() =>
        {
            try
            {
                // 5 bytes: one for the enabled flag and four for the frequency float.
                DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message = new(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_STARTSTOP_PERIODIC, stackalloc byte[5]);
                message.WriteBool(subscribable.Value.enabled);
                message.WriteFloat(subscribable.Value.frequencyHz);
                if (device.SendMessageAndAwaitResponse(message, out DeviceEndpoint.MessageDefinitions.DeviceResponseCode responseCode, out bool acknowledged, out DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 3)
                    && responseCode == DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    MasterLogger.Info(this, $"Magnetic periodic settings for device {device.deviceID} set!", nameof(OnMagneticPeriodicSettingsEdited));
                }
                else MasterLogger.Error(this, $"Failed to set magnetic periodic settings for device {device.deviceID}! Response code: {responseCode}", nameof(OnMagneticPeriodicSettingsEdited));
            }
            catch (Exception ex) { MasterLogger.Error(this, $"Failed to set magnetic periodic settings for device {device.deviceID}! Exception: {ex.Message}", nameof(OnMagneticPeriodicSettingsEdited)); }
        });
    }

    /// <summary>
    /// Unlike the settings handlers, this does not check the connection status; a send to a
    /// disconnected device ends in the error log.
    /// </summary>
    private void StartSingleEmmision(Subscribable<object> subscribable)
    {
        Task.Run(() =>
        {
            try
            {
                DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message = new(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_DO_SINGLE);
                if (device.SendMessageAndAwaitResponse(message, out DeviceEndpoint.MessageDefinitions.DeviceResponseCode responseCode, out bool acknowledged, out DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message response, TimeSpan.FromSeconds(1), 3)
                    && responseCode == DeviceEndpoint.MessageDefinitions.DeviceResponseCode.OK)
                {
                    MasterLogger.Info(this, $"Single magnetic emmision for device {device.deviceID} started!", nameof(StartSingleEmmision));
                }
                else MasterLogger.Error(this, $"Failed to start single magnetic emmision for device {device.deviceID}! Response code: {responseCode}", nameof(StartSingleEmmision));
            }
            catch (Exception ex) { MasterLogger.Error(this, $"Failed to start single magnetic emmision for device {device.deviceID}! Exception: {ex.Message}", nameof(StartSingleEmmision)); }
        });
    }

    [DeviceRoleMessageHandler(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_SYNC, requiredDataLengths = [2])]
    public void HandleMagneticSync(DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message)
    {
        // The attribute requires a two-byte payload, and that counter value is passed to the
        // timing synchronizer as this transmitter's sync point.
        ushort syncVal = message.ReadUInt16();
        StaticData.gameEnvironmentHandler.deviceTimingSynchronizer.AddTXSync(device.deviceID, new CyviTor.GameEnvironment.DeviceRoles.Tracking.DualTimestamp(syncVal));
    }

    [DeviceRoleMessageHandler(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_CURRENT_FEEDBACK)]
    public void HandleMagneticCurrentFeedback(DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message)
    {
        // Maps the full ushort range to 0 to 2; for example, a raw 32768 gives 32768 * 2 / 65535,
        // about 1.0.
        float uint16ToAmp = 2 / 65535f;

        float currX = message.ReadUInt16() * uint16ToAmp;
        float currY = message.ReadUInt16() * uint16ToAmp;
        float currZ = message.ReadUInt16() * uint16ToAmp;

        currentFeedback.Value.lastCurrents.X = currX;
        currentFeedback.Value.lastCurrents.Y = currY;
        currentFeedback.Value.lastCurrents.Z = currZ;

        // Writes the reading at the current ring slot, then the index moves forward and wraps to 0
        // after the last slot.
        currentFeedback.Value.currentHistory[currentFeedback.Value.currentHistoryIndex].X = currX;
        currentFeedback.Value.currentHistory[currentFeedback.Value.currentHistoryIndex].Y = currY;
        currentFeedback.Value.currentHistory[currentFeedback.Value.currentHistoryIndex].Z = currZ;

        currentFeedback.Value.currentHistoryIndex = (currentFeedback.Value.currentHistoryIndex + 1) % currentFeedback.Value.currentHistory.Length;

        // If the last history slot is still all zero, the buffer has not wrapped yet, so only
        // entries before the write index count toward the statistics; once the last slot holds
        // data, the whole buffer is used. A real reading of exactly zero on all three axes in the
        // last slot is treated as not yet filled, unless it was just written there (the index
        // wrapped to zero).
        int historyLastNotEmptyIndex = currentFeedback.Value.currentHistoryIndex != 0 && currentFeedback.Value.currentHistory[^1].X == 0 && currentFeedback.Value.currentHistory[^1].Y == 0 && currentFeedback.Value.currentHistory[^1].Z == 0
            ? currentFeedback.Value.currentHistoryIndex : currentFeedback.Value.currentHistory.Length;

        // Example with a 10-slot buffer: after three readings the index is 3 and the last slot is
        // still zero, so only slots 0 to 2 are averaged. After ten readings the index wraps to 0
        // and all 10 slots count. The count is 0 only if the history array is empty.
        float xSum = 0, ySum = 0, zSum = 0;
        for (int i = 0; i < historyLastNotEmptyIndex; i++)
        {
            xSum += currentFeedback.Value.currentHistory[i].X;
            ySum += currentFeedback.Value.currentHistory[i].Y;
            zSum += currentFeedback.Value.currentHistory[i].Z;
        }

        // The divisor is the number of slots counted above, not the buffer length, so empty slots
        // do not pull the average toward zero.
        float currentXAverage = xSum / historyLastNotEmptyIndex;
        float currentYAverage = ySum / historyLastNotEmptyIndex;
        float currentZAverage = zSum / historyLastNotEmptyIndex;

        currentFeedback.Value.averageCurrents.X = currentXAverage;
        currentFeedback.Value.averageCurrents.Y = currentYAverage;
        currentFeedback.Value.averageCurrents.Z = currentZAverage;

        float stdX = 0;
        float stdY = 0;
        float stdZ = 0;

        // Population standard deviation, divided by the count rather than count minus one; for
        // example, readings 1 and 3 give a mean of 2, a variance of (1 + 1) / 2 = 1 and a
        // deviation of 1.
        for (int i = 0; i < historyLastNotEmptyIndex; i++)
        {
            stdX += (currentFeedback.Value.currentHistory[i].X - currentXAverage) * (currentFeedback.Value.currentHistory[i].X - currentXAverage);
            stdY += (currentFeedback.Value.currentHistory[i].Y - currentYAverage) * (currentFeedback.Value.currentHistory[i].Y - currentYAverage);
            stdZ += (currentFeedback.Value.currentHistory[i].Z - currentZAverage) * (currentFeedback.Value.currentHistory[i].Z - currentZAverage);
        }

        currentFeedback.Value.currentSTD.X = MathF.Sqrt(stdX / historyLastNotEmptyIndex);
        currentFeedback.Value.currentSTD.Y = MathF.Sqrt(stdY / historyLastNotEmptyIndex);
        currentFeedback.Value.currentSTD.Z = MathF.Sqrt(stdZ / historyLastNotEmptyIndex);

        // A single submit publishes the last reading, the history, the averages and the deviations
        // together.
        currentFeedback.SubmitChanges();
    }

    /// <summary>
    /// 225 bytes: 75 bytes for X first, then 75 for Y, then 75 for Z, one byte per point. Reading
    /// the loops in any other order would swap axes.
    /// </summary>
    [DeviceRoleMessageHandler(DeviceEndpoint.MessageDefinitions.DeviceMessageType.DCH_MESSAGE_TYPE_MAGNETIC_EMMITTER_CURRENT_CALIBRATION_RESULTS, requiredDataLengths = [3 * 75])]
    public void HandleCurrentCalibrationResults(DeviceEndpoint.MessageDefinitions.DeviceMessageGroup.Message message)
    {

        List<Vector2> TXCurrentPowerCalibrationX = [];
        List<Vector2> TXCurrentPowerCalibrationY = [];
        List<Vector2> TXCurrentPowerCalibrationZ = [];

        for (int i = 0;i<75;i++)
        {
            // Point i is at 15000 + 200 * i, so the series covers 15000 to 29800 in steps of 200.
            // Each byte is scaled by 2/255, so 255 gives 2.0 and 128 about 1.004.
            TXCurrentPowerCalibrationX.Add(new Vector2(15000 + 200*i, message.ReadByte()*2f/255));
        }
        for (int i = 0; i < 75; i++)
        {
            TXCurrentPowerCalibrationY.Add(new Vector2(15000 + 200 * i, message.ReadByte() * 2f / 255));
        }
        for (int i = 0; i < 75; i++)
        {
            TXCurrentPowerCalibrationZ.Add(new Vector2(15000 + 200 * i, message.ReadByte() * 2f / 255));
        }

        // Replaces the whole lists rather than appending, so each calibration result shows only
        // the latest run.
        frequencyCalibrationResults.Value.currentAxisX = TXCurrentPowerCalibrationX;
        frequencyCalibrationResults.Value.currentAxisY = TXCurrentPowerCalibrationY;
        frequencyCalibrationResults.Value.currentAxisZ = TXCurrentPowerCalibrationZ;
        frequencyCalibrationResults.SubmitChanges();
    }

    /// <summary>
    /// Reads the local setting, not any confirmation from the device. For example, enabled at 0.5
    /// Hz returns false with the default minimum of 1 and true with a minimum of 0.5.
    /// </summary>
    public bool IsTrackingEnabledAndRunning(float minFrequencyHz = 1)
    {
        return magneticPeriodicSettings.Value.enabled && magneticPeriodicSettings.Value.frequencyHz >= minFrequencyHz;
    }
}

/// <summary>
/// Holds the per-axis point series for the calibration chart; format holds a JSON string with the
/// chart's width and height.
/// </summary>
public class EmitterFrequencyCalibrationResults()
{
    public List<Vector2> currentAxisX = [];
    public List<Vector2> currentAxisY = [];
    public List<Vector2> currentAxisZ = [];
    public string format = "{\"width\":\"320px\", \"height\":\"200px\"}";
}
