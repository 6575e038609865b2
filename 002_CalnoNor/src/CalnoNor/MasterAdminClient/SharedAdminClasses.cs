namespace CalnoNor.MasterAdminClient
{
    // NOTE: REMEMBER TO CHANGE TWIN FILE IN DCHUB SERVICE, sync changes between the files!!!!!!!!!!!!
    public class SharedAdminClasses
    {
        //DCH data transfer enums:
        // NOTE: REMEMBER TO CHANGE TWIN FILE IN DCHUB SERVICE, sync changes between the files!!!!!!!!!!!!
        public enum AdminEndpointDeviceRequestResponseCode : byte
        {
            UnknownError = 0, //SHOULD NEVER BE TRANSMITTED!
            DeviceNotFound = 1,
            DeviceNotConnected = 2,
            DeviceResponseTimeout = 3,
            /// <summary>
            /// This only means the device answered. Its own DeviceResponseCode still carries the
            /// result of the request.
            /// </summary>
            DeviceResponseOK = 4,
        }

        // NOTE: REMEMBER TO CHANGE TWIN FILE IN DCHUB SERVICE, sync changes between the files!!!!!!!!!!!!
        public enum AdminEndpointRequestType
        {
            /// <summary>
            /// Numbers are explicit and must match the twin file. Add new types at the end with the
            /// next unused number rather than reusing or shifting one.
            /// </summary>
            SendDeviceRequest = 0,
            ListDevices = 1,
            GetDeviceInfo = 2,
            DorteMexUIRequest = 3,
            EnableRAWIMUTrackingData = 4,
            StartMagneticPrecalibration = 5,
            StartLEOPhaseCalibrationRX = 6,
            ResetDeviceCalibrationLocalStatus = 7,
            SetEditableSettingValue = 8,
            GetEditableSettingValue = 9,
            SetDeviceFeetTrackingPoseDelta = 10,
            ClearDynamicCalibration = 11,
            GetMasterGameEnvironmentSettings = 12,
            SetMasterGameEnvironmentSettings = 13,
            ResetMasterGameEnvironmentSettings = 14,
            StartLEOPhaseCalibrationTX = 15,
            SendBroadcastMessageOnHUBs = 16,
            MakeOnDeviceSettingsBackup = 17,
            GetHMDPosition = 18,
            RequestMagneticNoFieldReadout = 19,

            // Do not permanently save setting changes
            PreventAutomaticDeviceSettingChangesThisSession = 20,
            Event_ButtonPress = 21,

            SendCustomHapticCommand = 22,
        }
    }
}
