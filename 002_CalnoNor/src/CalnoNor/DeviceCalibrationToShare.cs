using CyviTor.GameEnvironment.DeviceRoles.Tracking;
using System.Text.Json.Serialization;

namespace CalnoNor
{
    public class DeviceFinalCalibrationData
    {
        /// <summary>
        /// Only for deserializers; the calibration members stay null until assigned.
        /// </summary>
        [Obsolete("This constructor is only for deserialization purposes, please use the other constructor instead.")]
        public DeviceFinalCalibrationData()
        {

        }

        public DeviceFinalCalibrationData(uint _deviceID, DeviceType _deviceType, CalibrationType _calibrationType)
        {
            deviceID = _deviceID;
            deviceType = _deviceType;
            calibrationType = _calibrationType;
        }

        public uint deviceID;
        public DeviceType deviceType;
        public CalibrationType calibrationType;

        /// <summary>
        /// Each new* member may be null when that part was not calibrated.
        /// </summary>
        public TXMagneticCalibrationData newTXCalibration;
        public RXMagneticCalibrationData newRXCalibration;

        public AccelCalibrationData newAccelCalibration;
        public GyroCalibrationData newGyroCalibration;
        public TXPhaseCalibration newTXHWPhaseCalibration; //Phase calibration for TX boards >= v18 (real values for TX HW rev >= 18, SW rev 52+)
        public RXPhaseCalibration newRXHWPhaseCalibration; //Phase ratio Calibration for TX boards >= v18 (real values for TX HW rev >= 18, SW rev 52+)
    }
}
