/*
 * Client for the admin side of the connection to the master, sending requests over the inherited
 * SendRequest and reacting to the base class's connection callbacks. Each outgoing request starts
 * with a little-endian int request type, usually followed by a uint device ID and then a payload.
 * Responses arrive in a span passed by ref and are either decoded as UTF-8 JSON or read as a small
 * binary header. A manual-reset event records whether the client is connected, so callers can
 * block in WaitForConnection before sending. Server-pushed internal messages are parsed here and
 * raised as button-press events.
 */
using CyviTor.DeviceEndpoint.MessageDefinitions;
using CalnoNor.EndpointNetworking;

using static CalnoNor.MasterAdminClient.SharedAdminClasses;

using System;
using System.Buffers;
using System.Collections.Generic;

namespace CalnoNor.MasterAdminClient
{
    /// <summary>
    /// The packets that master and admin exchange use this endpoint.
    /// This is basically the master device connection.
    /// It just might need to do a lot more than usual.
    /// </summary>
    public class AdminEndpointClient : BaseEndpointClient, IRemoteDeviceRequestSender
    {
        /// <summary>
        /// Raised from OnConnected after the wait handle is set, so handlers see WaitForConnection
        /// already released.
        /// </summary>
        public event Action OnClientConnected;
        public event Action OnClientDisconnected;

        /// <summary>
        /// Carries the device ID taken from bytes 4 to 8 of a button-press internal message.
        /// </summary>
        public event Action<uint> OnDeviceButtonPress;

        /// <summary>
        /// Starts unsignaled, is set on connect and reset on disconnect, so it tracks the current
        /// connection state rather than a one-time event.
        /// </summary>
        System.Threading.ManualResetEvent connectionWaitHandle = new System.Threading.ManualResetEvent(false);

        public AdminEndpointClient()
        {

        }

        /// <summary>
        /// Reads the first four bytes as the message type. Only Event_ButtonPress is acted on;
        /// every other type is logged and dropped.
        /// </summary>
        public override void InternalMessageHandler(Span<byte> payload)
        {
            // At least the four-byte type field must be present before BitConverter can read it,
            // or the read would throw.
            if (payload.Length < 4)
            {
                Console.WriteLine("Received invalid internal message in AdminEndpointClient");
                return;
            }

            var messageType = (AdminEndpointRequestType)BitConverter.ToInt32(payload);

            if (messageType == AdminEndpointRequestType.Event_ButtonPress)
            {
                // A button press needs the type plus a four-byte device ID, eight bytes in all;
                // shorter messages are logged and ignored.
                if (payload.Length < 8)
                {
                    Console.WriteLine("Received invalid button press event message in AdminEndpointClient");
                    return;
                }

                uint deviceID = BitConverter.ToUInt32(payload.Slice(4));

                OnDeviceButtonPress?.Invoke(deviceID);
            }
            else
            {
                Console.WriteLine("Received unknown internal message type in AdminEndpointClient: " + messageType);
            }
        }

        public override void OnConnected()
        {
            Console.WriteLine("Connected to server in AdminEndpointClient");
            // Setting the handle here releases any thread blocked in WaitForConnection.
            connectionWaitHandle.Set();
            OnClientConnected?.Invoke();
        }

        public override void OnConnectionError()
        {
            Console.WriteLine("Connection error in AdminEndpointClient");
        }

        public override void OnDisconnected(string reason)
        {
            Console.WriteLine("Disconnected from server in AdminEndpointClient: " + reason);
            // Resetting makes later WaitForConnection calls block again until the next connect.
            connectionWaitHandle.Reset();
            OnClientDisconnected?.Invoke();
        }

        /// <summary>
        /// Request layout is a 12-byte header of an int zero, the target device ID and the device
        /// timeout, followed by the serialized message. The reply's byte 0 is the admin result
        /// code, byte 1 the device's response code, byte 2 a flag that is 1 when a response message
        /// follows from byte 3. A transport failure throws; a non-OK admin code returns with the
        /// device code set to ERROR.
        /// </summary>
        public AdminEndpointDeviceRequestResponseCode SendRemoteDeviceRequest(uint deviceID, DeviceMessageGroup.Message message, out DeviceResponseCode deviceResponseCode, out DeviceMessageGroup.Message responseMessage, int requestTimeoutMS = 1000)
        {
            // Sized exactly: for a message whose total size is 20 bytes the buffer is 32 bytes.
            var requestBuffer = new byte[12 + message.GetTotalMessageSize()];

            var requestSpan = new Span<byte>(requestBuffer);
            BitConverter.TryWriteBytes(requestSpan, (int)0);
            BitConverter.TryWriteBytes(requestSpan.Slice(4), deviceID);
            BitConverter.TryWriteBytes(requestSpan.Slice(8), requestTimeoutMS);

            message.WriteToSpan(requestSpan.Slice(12), false);

            var responseBuffer = new Span<byte>(new byte[1024]);
            // The local wait is the device timeout plus 250 ms, so with the default 1000 it waits
            // 1250 ms and outlasts the timeout sent in the header.
            var requestResult = SendRequest(requestSpan, ref responseBuffer, TimeSpan.FromMilliseconds(requestTimeoutMS + 250));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }

            AdminEndpointDeviceRequestResponseCode adminRequestResponseCode = (AdminEndpointDeviceRequestResponseCode)responseBuffer[0];

            if (adminRequestResponseCode != AdminEndpointDeviceRequestResponseCode.DeviceResponseOK)
            {
                responseMessage = default(DeviceMessageGroup.Message);
                deviceResponseCode = DeviceResponseCode.ERROR;
                return adminRequestResponseCode;
            }

            deviceResponseCode = (DeviceResponseCode)responseBuffer[1];

            // With the flag not 1 the device code is still returned but responseMessage stays
            // default, so callers must not read from it.
            if (responseBuffer[2] != 1)
            {
                responseMessage = default(DeviceMessageGroup.Message);
                return adminRequestResponseCode;
            }

            responseMessage = default(DeviceMessageGroup.Message);
            // The response message is parsed starting after the three header bytes; the residual
            // output is not used.
            if (!DeviceMessageGroup.Message.TryParseFromSpan(responseBuffer.Slice(3), out var residual, ref responseMessage))
            {
                throw new Exception("Failed to parse device response message from span");
            }

            return adminRequestResponseCode;
        }

        /// <summary>
        /// Every request the server sends to this client gets NotHandled with an empty response.
        /// </summary>
        public override EndpointConnection.EndpointConnectionRequestResult HandleRequest(int requestID, Span<byte> receivedPayload, Span<byte> responsePayload, out int responsePayloadSize)
        {
            responsePayloadSize = 0;
            return EndpointConnection.EndpointConnectionRequestResult.NotHandled;
        }

        /// <summary>
        /// Returns once connected or when the timeout elapses; the WaitOne result is not passed on,
        /// so callers cannot tell which happened.
        /// </summary>
        public void WaitForConnection(TimeSpan timeout)
        {
            connectionWaitHandle.WaitOne(timeout);
        }

        public void WaitForConnection()
        {
            // Blocks with no time limit until OnConnected has set the handle.
            connectionWaitHandle.WaitOne();
        }

        /// <summary>
        /// This request gets a list of connected devices, relatively fast because it doesn't have to fetch absolutely everything about a device
        /// </summary>
        /// <exception cref="Exception"></exception>
        public List<AdminDeviceInfo> GetDevices(bool onlyConnected)
        {
            // The eight-byte request is the ListDevices type and the flag written as one byte at
            // offset 4; the rest stays zero.
            var requestBuffer = new Span<byte>(new byte[8]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.ListDevices);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), onlyConnected);

            var responseBuffer = new Span<byte>(new byte[32768]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }

            // The response span is decoded from UTF-8 as a JSON list; a null result from a JSON
            // null is turned into an exception.
            var devicesInfos = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AdminDeviceInfo>>(System.Text.Encoding.UTF8.GetString(responseBuffer)) ?? throw new Exception("Bad request");

            return devicesInfos;
        }

        public AdminDeviceInfo GetDetailedDeviceInfo(uint deviceID)
        {
            // Request is the GetDeviceInfo type followed by the device ID, and the reply is a
            // single AdminDeviceInfo as JSON.
            var requestBuffer = new Span<byte>(new byte[8]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.GetDeviceInfo);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }

            var devicInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<AdminDeviceInfo>(System.Text.Encoding.UTF8.GetString(responseBuffer)) ?? throw new Exception("Bad request");

            return devicInfo;
        }

        /// <summary>
        /// Generic sender: an eight-byte header of type and device ID, then the optional data bytes
        /// copied after it. The response span is empty and the wait is two seconds, so only the
        /// transport result reaches the caller.
        /// </summary>
        public EndpointConnection.EndpointConnectionRequestResult SendRequestEASY(AdminEndpointRequestType requestType, uint deviceID, byte[]? dataBytes = null)
        {
            // Without data the request is just the eight-byte header.
            var requestBuffer = new Span<byte>(new byte[8 + (dataBytes != null ? dataBytes.Length : 0)]);
            var responseBuffer = Span<byte>.Empty;

            BitConverter.TryWriteBytes(requestBuffer, (int)requestType);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);
            if (dataBytes != null)
            {
                dataBytes.CopyTo(requestBuffer.Slice(8));
            }

            var result = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromSeconds(2));

            return result;
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first setting that fails; settings already written
        /// before it stay on the device.
        /// </summary>
        public bool UpdateTXCalibration(uint deviceID, TXMagneticCalibrationData magneticTXCalib, AccelCalibrationData accelCalib, GyroCalibrationData gyroCalib, TXPhaseCalibration TXPhaseCalibration)
        {
            return true
                && SetEditableSettingValueNoThrow(deviceID, "TXmagCalibration", magneticTXCalib)
                && UpdateTXPhaseCalibration(deviceID, TXPhaseCalibration)
                && UpdateIMUCalibration(deviceID, accelCalib, gyroCalib);
        }

        /// <summary>
        /// Same short-circuit rule as the TX variant, but the IMU calibration is written first,
        /// then the magnetic and phase settings.
        /// </summary>
        public bool UpdateRXCalibration(uint deviceID, RXMagneticCalibrationData magneticRXCalib, AccelCalibrationData accelCalib, GyroCalibrationData gyroCalib, RXPhaseCalibration RXPhaseCalibration)
        {
            return true
                && UpdateIMUCalibration(deviceID, accelCalib, gyroCalib)
                && SetEditableSettingValueNoThrow(deviceID, "RXmagCalibration", magneticRXCalib)
                && UpdateRXPhaseCalibration(deviceID, RXPhaseCalibration);
        }

        /// <summary>
        /// Gyro is written before accel; if the gyro write fails, the accel write is skipped.
        /// </summary>
        public bool UpdateIMUCalibration(uint deviceID, AccelCalibrationData accelCalib, GyroCalibrationData gyroCalib)
        {
            return true
                && SetEditableSettingValueNoThrow(deviceID, "GyroCalibration", gyroCalib)
                && SetEditableSettingValueNoThrow(deviceID, "AccelCalibration", accelCalib);
        }

        /// <summary>
        /// Writes coil signs, then the IMU-to-coil pose, then the IMU-to-output pose, stopping at
        /// the first failure.
        /// </summary>
        public bool UpdateHWInfoCalibrationData(uint deviceID, DeviceCalibrationHWInfo hwInfo)
        {
            return true
                && UpdateCoilSigns(deviceID, hwInfo.coilInversions)
                && UpdateIMUToCoilPose(deviceID, hwInfo.IMUtoCoil)
                && UpdateIMUToOutputPose(deviceID, hwInfo.IMUToOutput);
        }

        public void MakeDeviceSettingsBackup(uint deviceID)
        {
            // Only the type and device ID are sent; the reply content is not read, and a transport
            // failure throws.
            var requestBuffer = new Span<byte>(new byte[8]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.MakeOnDeviceSettingsBackup);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        public bool UpdateTXPhaseCalibration(uint deviceID, TXPhaseCalibration phaseCalibration)
        {
            return SetEditableSettingValueNoThrow(deviceID, "TXphaseCalibration", phaseCalibration);
        }

        private bool UpdateRXPhaseCalibration(uint deviceID, RXPhaseCalibration phaseCalibration)
        {
            return SetEditableSettingValueNoThrow(deviceID, "RXphaseCalibration", phaseCalibration);
        }

        private bool UpdateCoilSigns(uint deviceID, bool[] coilInversions)
        {
            return SetEditableSettingValueNoThrow(deviceID, "coilSign", coilInversions);
        }

        public bool UpdateIMUToCoilPose(uint deviceID, Pose imuToCoilPose)
        {
            return SetEditableSettingValueNoThrow(deviceID, "IMUtoCoilPose", imuToCoilPose);
        }

        public bool UpdateIMUToOutputPose(uint deviceID, Pose imuToOutputPose)
        {
            return SetEditableSettingValueNoThrow(deviceID, "IMUtoOutputPose", imuToOutputPose);
        }


        public void SetEditableSettingValue(uint deviceID, string settingName, object settingValue)
        {
            if (!SetEditableSettingValueNoThrow(deviceID, settingName, settingValue))
            {
                throw new Exception("Failed to SetEditableSettingValue");
            }
        }

        /// <summary>
        /// Builds the SetEditableSettingValue payload: name length, value length, the UTF-8 name,
        /// then the value as UTF-8 JSON. For name "coilSign" (8 bytes) and value [true,false] (JSON
        /// 12 bytes) the payload is 8+8+12 = 28 bytes, and SendRequestEASY adds its own eight-byte
        /// header for 36. Returns true only when the transport result is OK.
        /// </summary>
        public bool SetEditableSettingValueNoThrow(uint deviceID, string settingName, object settingValue)
        {
            // The rented array can be larger than 8192; only the slice actually written is sent,
            // copied out with ToArray before the buffer is returned in the finally block.
            var sharedArrayBuffer = ArrayPool<byte>.Shared.Rent(8192);
            try
            {
                var settingNameBytes = System.Text.Encoding.UTF8.GetBytes(settingName);
                var settingValueBytes = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(settingValue));

                var requestSpan = new Span<byte>(sharedArrayBuffer);
                BitConverter.TryWriteBytes(requestSpan.Slice(0), (int)settingNameBytes.Length);
                BitConverter.TryWriteBytes(requestSpan.Slice(4), (int)settingValueBytes.Length);
                settingNameBytes.CopyTo(requestSpan.Slice(8));
                settingValueBytes.CopyTo(requestSpan.Slice(8 + settingNameBytes.Length));

                // ToArray copies the used slice, so the pooled array can be returned safely after
                // the call.
                return SendRequestEASY(AdminEndpointRequestType.SetEditableSettingValue, deviceID, requestSpan.Slice(0, 8 + settingNameBytes.Length + settingValueBytes.Length).ToArray()) == EndpointConnection.EndpointConnectionRequestResult.OK;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(sharedArrayBuffer);
            }
        }

        /// <summary>
        /// Header is type, device ID and name length, 12 bytes, followed by the UTF-8 name; the
        /// JSON reply is deserialized as T, and a null result throws.
        /// </summary>
        public T GetEditableSettingValue<T>(uint deviceID, string settingName)
        {
            var settingNameBytes = System.Text.Encoding.UTF8.GetBytes(settingName);
            var requestBuffer = new Span<byte>(new byte[12 + settingNameBytes.Length]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.GetEditableSettingValue);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8), (int)settingNameBytes.Length);
            settingNameBytes.CopyTo(requestBuffer.Slice(12));

            var responseBuffer = new Span<byte>(new byte[2048]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }

            var settingValue = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(System.Text.Encoding.UTF8.GetString(responseBuffer)) ?? throw new Exception("Bad request");

            return settingValue;
        }

        /// <summary>
        /// Read-modify-write: the whole RXmagneticSettings object is fetched, one flag is changed,
        /// and the full object is written back, so the other fields keep the values that were read.
        /// </summary>
        public void SetMagneticDebugDetailsForRX(uint deviceID, bool debugEnabled)
        {
            var settings = GetEditableSettingValue<RXMagneticSettings>(deviceID, "RXmagneticSettings");
            settings.sendDebugDataAndLogErrors = debugEnabled;
            SetEditableSettingValue(deviceID, "RXmagneticSettings", settings);
        }

        public void SetDeviceFeetTrackingPoseDelta(uint deviceID, System.Numerics.Quaternion quaternion)
        {
            // 24 bytes: type at 0, device ID at 4, then the quaternion's X, Y, Z and W as
            // four-byte floats at 8, 12, 16 and 20.
            var requestBuffer = new Span<byte>(new byte[4 + 20]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.SetDeviceFeetTrackingPoseDelta);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8 + 0), quaternion.X);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8 + 4), quaternion.Y);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8 + 8), quaternion.Z);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8 + 12), quaternion.W);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        public void ClearDynamicCalibration(uint deviceID)
        {
            // Same type-plus-ID form as the other device commands, but with a 1000 ms wait instead
            // of 500.
            var requestBuffer = new Span<byte>(new byte[8]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.ClearDynamicCalibration);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(1000));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        public void DoDeviceIdentification(uint deviceID, bool quickIdentification)
        {
            // The identify message carries one byte, 1 for quick identification and 0 for full.
            Span<byte> identificationData = stackalloc byte[1];
            identificationData[0] = (byte)(quickIdentification ? 1 : 0);

            var message = new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_IDENTIFY, identificationData);
            var requestResult = SendRemoteDeviceRequest(deviceID, message,
                out var deviceResponseCode, out var responseMessage);

            // Two separate checks: the admin result must be DeviceResponseOK, then the device's
            // own response code must be OK, or an exception is thrown.
            if (requestResult != AdminEndpointDeviceRequestResponseCode.DeviceResponseOK)
            {
                throw new Exception("Request failed with status: " + requestResult);
            }
            if (deviceResponseCode != DeviceResponseCode.OK)
            {
                throw new Exception("Device response code was not OK: " + deviceResponseCode);
            }
        }

        /// <summary>
        /// This message directly sends a message to all connected WVLS which are connected to a DCH.
        /// Useful for sending things to all trackers, for example haptics or reset requests
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void SendDirectToDCHBroadcast(DeviceMessageGroup.Message message)
        {
            // No device ID is sent: the buffer is the request type followed directly by the
            // serialized message, so a 10-byte message gives a 14-byte request.
            var requestBuffer = new Span<byte>(new byte[4 + message.GetTotalMessageSize()]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.SendBroadcastMessageOnHUBs);
            message.WriteToSpan(requestBuffer.Slice(4), false);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        /// <summary>
        /// One IMU reading with the temperature it was taken at, as read from the device's stored
        /// batches.
        /// </summary>
        public class TemperatureCalibrationGatheringSample
        {
            public System.Numerics.Vector3 accel;
            public System.Numerics.Vector3 gyro;
            public float temperature;
            /// <summary>
            /// Filled from a 16-bit field, so its values stay within 0 to 65535.
            /// </summary>
            public ulong timestampSeconds;
        }

        /// <summary>
        /// Pages through the stored samples: each request sends the number already collected as a
        /// uint offset, and the device returns a batch led by a one-byte count. The loop ends when
        /// a batch count is zero. For example, batches of 10, 10 and 0 produce offsets 0, 10 and 20
        /// and a list of 20 samples.
        /// </summary>
        public List<TemperatureCalibrationGatheringSample> GetStoredTemperatureCalibrationValues(uint deviceID)
        {
            var ret = new List<TemperatureCalibrationGatheringSample>();

            int count = 0;

            do
            {
                var req = BitConverter.GetBytes((uint)ret.Count);
                var messageResult = SendRemoteDeviceRequest(deviceID, new DeviceMessageGroup.Message(DeviceMessageType.DCH_MESSAGE_TYPE_REQUEST_TEMPERATURE_CALIBRAITON_DATA, req), out var outResponseCode, out var childMessages, 1000);
                if (messageResult != AdminEndpointDeviceRequestResponseCode.DeviceResponseOK)
                {
                    throw new Exception("A request for temp cal data failed");
                }

                // NOT_FOUND gets its own exception so callers can tell there is no stored data
                // from a general device error.
                if (outResponseCode == DeviceResponseCode.NOT_FOUND)
                {
                    throw new Exception("Device has no temperature calibration data stored");
                }
                else if (outResponseCode != DeviceResponseCode.OK)
                {
                    throw new Exception("Device response code was not OK: " + outResponseCode);
                }

                // The count is one byte, so a single batch holds at most 255 samples.
                count = childMessages.ReadByte();

                for (int i = 0; i < count; i++)
                {
                    var sample = new TemperatureCalibrationGatheringSample();
                    // The raw value is a 16-bit integer in steps of 1/655 of a degree; a raw 16375
                    // gives 25.0.
                    sample.temperature = childMessages.ReadUInt16() / 655.0f; // Convert to degrees Celsius
                    // Fields are read in order, temperature, accel, gyro and timestamp, and must
                    // match the order the device writes them.
                    sample.accel = childMessages.ReadVector();
                    sample.gyro = childMessages.ReadVector();
                    sample.timestampSeconds = childMessages.ReadUInt16();
                    ret.Add(sample);
                }

            } while (count > 0);

            return ret;
        }

        public bool GetHMDPosition(out Pose pose)
        {
            // Twelve bytes: the request type, then the current time as a 64-bit count of
            // milliseconds since the Unix epoch.
            var requestBuffer = new Span<byte>(new byte[4 + 8]);
            var timestampNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.GetHMDPosition);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), timestampNow);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            // A transport failure returns false with the identity pose instead of throwing; a
            // reply that parses to null still throws.
            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                pose = Pose.Identity;
                return false;
            }

            pose = Newtonsoft.Json.JsonConvert.DeserializeObject<Pose>(System.Text.Encoding.UTF8.GetString(responseBuffer)) ?? throw new Exception("Failed to parse HMD position response");
            return true;
        }


        public void RequestMagneticNoFieldReadout(uint deviceID)
        {
            // Sends only the type and device ID and throws when the transport result is not OK.
            var requestBuffer = new Span<byte>(new byte[8]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.RequestMagneticNoFieldReadout);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));
            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        public void SendPreventAutomaticDeviceSettingChangesThisSession()
        {
            // Four bytes, the request type alone, since this applies to the session and not to one
            // device.
            var requestBuffer = new Span<byte>(new byte[4]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.PreventAutomaticDeviceSettingChangesThisSession);

            var responseBuffer = new Span<byte>(new byte[8192]);
            var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

            if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
            {
                throw new Exception("Failed to send request to server. Error code: " + requestResult);
            }
        }

        public void SendCustomHapticCommand(uint deviceID, float intensity, ushort timeMS)
        {
            // 14 bytes: type at 0, device ID at 4, intensity as a float at 8 and duration as a
            // ushort at 12.
            var requestBuffer = new Span<byte>(new byte[4 + 10]);
            BitConverter.TryWriteBytes(requestBuffer, (int)AdminEndpointRequestType.SendCustomHapticCommand);
            BitConverter.TryWriteBytes(requestBuffer.Slice(4), deviceID);
            BitConverter.TryWriteBytes(requestBuffer.Slice(8), intensity);
            BitConverter.TryWriteBytes(requestBuffer.Slice(12), timeMS);

            byte[]? responseBufferArray = null;
            try
            {
                // The response buffer is rented rather than allocated and is returned in the
                // finally block even when the request throws.
                responseBufferArray = ArrayPool<byte>.Shared.Rent(8192);
                var responseBuffer = new Span<byte>(responseBufferArray);
                var requestResult = SendRequest(requestBuffer, ref responseBuffer, TimeSpan.FromMilliseconds(500));

                if (requestResult != EndpointConnection.EndpointConnectionRequestResult.OK)
                {
                    throw new Exception("Failed to send request to server. Error code: " + requestResult);
                }
            }
            finally
            {
                // Null only if Rent itself threw, in which case there is nothing to return to the
                // pool.
                if (responseBufferArray != null)
                { 
                    ArrayPool<byte>.Shared.Return(responseBufferArray);
                }
            }
        }
    }
}
