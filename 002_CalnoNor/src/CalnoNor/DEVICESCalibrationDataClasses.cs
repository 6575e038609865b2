/*
 * Holds calibration and configuration data for magnetic receivers and emitters, IMUs, depth
 * cameras and adapter definition files, as mutable classes and structs with mostly public fields.
 * The magnetic calibration classes keep 3x3 matrices in the upper-left of Matrix4x4 values and
 * convert them to and from flat arrays in a fixed row-major order. Each Update method must
 * therefore read the same layout that its matching To...Array method writes. Lifetime and version
 * info decode packed raw device values. FPAdapterDefinitionFile checks its required fields and
 * owns an ExtraRXCalibration, which holds the adapter's nested HMDTrustConfig.
 */
using Newtonsoft.Json;
using System.Numerics;

namespace CalnoNor
{
    /// <summary>
    /// Receiver calibration: a sensitivity matrix, a crosstalk matrix whose diagonal is fixed at 1,
    /// and two temperature terms.
    /// </summary>
    public class RXMagneticCalibrationData
    {
        public RXMagneticCalibrationData()
        {
        }


        /// <summary>
        /// Starts as all sixteen entries set to 1. Once an Update method has run, the fourth row
        /// and column hold 0 and M44 holds 1.
        /// </summary>
        public Matrix4x4 RXsensitivityMatrix_pointWise = new Matrix4x4(
            1, 1, 1, 1,
            1, 1, 1, 1,
            1, 1, 1, 1,
            1, 1, 1, 1);
        /// <summary>
        /// Identity, so a fresh instance has zero crosstalk terms.
        /// </summary>
        public Matrix4x4 RXcrosstalkMatrix = Matrix4x4.Identity;

		public float tempCoeff;
		public float tempSetPoint;


        public void UpdateDataFromFloatArrayComplete(float[] data)
		{
			RXsensitivityMatrix_pointWise = new Matrix4x4(
				data[0], data[1], data[2], 0,
				data[3], data[4], data[5], 0,
				data[6], data[7], data[8], 0,
				0, 0, 0, 1);
			// Only the six off-diagonal entries come from data; the diagonal is always rewritten
			// as 1.
			RXcrosstalkMatrix = new Matrix4x4(
				1, data[0+9], data[1 + 9], 0,
				data[2 + 9],1 , data[3 + 9], 0,
				data[4+9], data[5+9], 1, 0,
				0, 0, 0, 1);
            tempCoeff = data[15]; 
            tempSetPoint = data[16]; 
		}

        public void UpdateDataFromDoubleArrayFitting(double[] data)
        {
            RXsensitivityMatrix_pointWise = new Matrix4x4(
                (float)data[0], (float)data[1], (float)data[2], 0,
                (float)data[3], (float)data[4], (float)data[5], 0,
                (float)data[6], (float)data[7], (float)data[8], 0,
                0, 0, 0, 1);
            RXcrosstalkMatrix = new Matrix4x4(
                1, (float)data[0 + 9], (float)data[1 + 9], 0,
                (float)data[2 + 9], 1, (float)data[3 + 9], 0,
                (float)data[4 + 9], (float)data[5 + 9], 1, 0,
                0, 0, 0, 1);
        }

        public override string ToString()
        {
            // The two temperature fields are printed under the labels psiOffset and thetaOffset.
            return "RXsensitivityMatrix: " + RXsensitivityMatrix_pointWise + ", RXcrosstalkMatrix: " + RXcrosstalkMatrix + ", psiOffset: " + tempCoeff + ", thetaOffset: " + tempSetPoint;
        }



        /// <summary>
        /// Writes 17 values in the order UpdateDataFromFloatArrayComplete reads them. The fixed
        /// crosstalk diagonal and the fourth row and column are not stored.
        /// </summary>
        public double[] ToDoubleArrayComplete()
        {
            return new double[] { RXsensitivityMatrix_pointWise.M11,
                RXsensitivityMatrix_pointWise.M12,
                RXsensitivityMatrix_pointWise.M13,
                RXsensitivityMatrix_pointWise.M21,
                RXsensitivityMatrix_pointWise.M22,
                RXsensitivityMatrix_pointWise.M23,
                RXsensitivityMatrix_pointWise.M31,
                RXsensitivityMatrix_pointWise.M32,
                RXsensitivityMatrix_pointWise.M33,
                RXcrosstalkMatrix.M12,
                RXcrosstalkMatrix.M13,
                RXcrosstalkMatrix.M21,
                RXcrosstalkMatrix.M23,
                RXcrosstalkMatrix.M31,
                RXcrosstalkMatrix.M32,
                tempCoeff,
                tempSetPoint,
            };
        }

        public double[] ToDoubleArrayCompleteFitting()
        {
            return new double[] { RXsensitivityMatrix_pointWise.M11,
                RXsensitivityMatrix_pointWise.M12,
                RXsensitivityMatrix_pointWise.M13,
                RXsensitivityMatrix_pointWise.M21,
                RXsensitivityMatrix_pointWise.M22,
                RXsensitivityMatrix_pointWise.M23,
                RXsensitivityMatrix_pointWise.M31,
                RXsensitivityMatrix_pointWise.M32,
                RXsensitivityMatrix_pointWise.M33,
                RXcrosstalkMatrix.M12,
                RXcrosstalkMatrix.M13,
                RXcrosstalkMatrix.M21,
                RXcrosstalkMatrix.M23,
                RXcrosstalkMatrix.M31,
                RXcrosstalkMatrix.M32,
            };
        }
    }

    /// <summary>
    /// Emitter calibration: one 3x3 matrix with no fixed diagonal, stored in a Matrix4x4.
    /// </summary>
    public class TXMagneticCalibrationData
    {
        public TXMagneticCalibrationData()
        {
        }

        public Matrix4x4 TXSensCrossMatrix = Matrix4x4.Identity;

        public override string ToString()
        {
            return "TXMatrix: "+TXSensCrossMatrix.ToString();
        }



        /// <summary>
        /// Needs at least 9 elements, read row by row and narrowed to float. The fourth row and
        /// column are reset to 0 and M44 to 1.
        /// </summary>
        public void UpdateDataFromDoubleArray(double[] data)
        {
            TXSensCrossMatrix = new Matrix4x4(
                (float)data[0], (float)data[1], (float)data[2], 0,
                (float)data[3], (float)data[4], (float)data[5], 0,
                (float)data[6], (float)data[7], (float)data[8], 0,
                0, 0, 0, 1);
        }

        /// <summary>
        /// Nine values in the row-major order UpdateDataFromDoubleArray reads.
        /// </summary>
        public double[] ToDoubleArray()
        {
            return new double[] { TXSensCrossMatrix.M11,
                TXSensCrossMatrix.M12,
                TXSensCrossMatrix.M13,
                TXSensCrossMatrix.M21,
                TXSensCrossMatrix.M22,
                TXSensCrossMatrix.M23,
                TXSensCrossMatrix.M31,
                TXSensCrossMatrix.M32,
                TXSensCrossMatrix.M33,
            };
        }
    }

    public class ExtraRXCalibration
    {
        public Matrix4x4 extraRXMatrix = Matrix4x4.Identity;
        /// <summary>
        /// Only written by UpdateReferenceToOutputFromManualEntry or by direct assignment.
        /// </summary>
        public Pose referenceToOutputPose = Pose.Identity;

        public Pose outputToReferenceManualEntry = Pose.Identity;

        public float extraHMDlatencyCompensation = 0f;

        public float baselineNoiseUV = 0.004f;

        public FPAdapterDefinitionFile.HMDTrustConfig hmdTrustConfig = new FPAdapterDefinitionFile.HMDTrustConfig();


        public void UpdateReferenceToOutputFromManualEntry()
        {
            // A manual entry equal to Pose.Identity leaves referenceToOutputPose unchanged; it is
            // not reset to identity.
            if (outputToReferenceManualEntry != Pose.Identity)
            {
                referenceToOutputPose = Pose.Inverse(outputToReferenceManualEntry);
            }
        }
    }

    public class DeviceLifetimeInfo
    {
        public uint restartCount;
        public float onTimeHours;
        public float trackingTimeHours;


        /// <summary>
        /// Reads 8 bytes as one little-endian 64-bit bit field, and a shorter span throws. Bits
        /// 0-17 are the restart count. Bits 18-40 and 41-63 are two 23-bit counters. Each counter
        /// is divided by 60 and rounded to two decimals, so a raw 90 gives 1.5.
        /// </summary>
        public void UpdateFromRAW(Span<byte> data)
        {
            // Example: bytes 0x10, 0x01, 0x02 give 0x10 | 0x100 | (2 << 16) = 131344, using only
            // the low two bits of byte 2.
            restartCount = (uint)(data[0] | (data[1] << 8) | ((data[2] & 3) << 16));
            onTimeHours = (float)Math.Round((float)(uint)((((data[2]) & 0b11111100) >> 2) | (data[3] << 6) | (data[4] << 14) | ((data[5] & 1) << 22)) / 60, 2);
            trackingTimeHours = (float)Math.Round((float)(uint)((((data[5]) & 0b11111110) >> 1) | (data[6] << 7) | (data[7] << 15)) / 60, 2);
        }
    }

    public class DeviceVersionInfo
    {
        /// <summary>
        /// Newtonsoft skips versionInternal and writes the read-only version string instead.
        /// Because version has no setter, it is not read back into versionInternal.
        /// </summary>
        [JsonIgnore]
        public DeviceVersionInfoClass versionInternal = new DeviceVersionInfoClass();
        public string version { get => versionInternal.ToString(); }

        public byte hardwareId = 0;

        public class DeviceVersionInfoClass
        {
            public uint major;
            public uint minor;
            public uint build;
            private string lastCachedInternalVersionString = "";

            //caching stuff
            private bool changeHappened = false;

            /// <summary>
            /// Decodes the decimal packing major*100000 + minor*1000 + build. For example, 1203045
            /// gives 12, 3 and 45, which ToString prints as "12.3.45". A minor above 99 or a build
            /// above 999 cannot be told apart from the next field.
            /// </summary>
            public void UpdateFromRAW(uint raw)
            {
                major = raw / 100000;
                raw -= major * 100000;

                minor = raw / 1000;
                raw -= minor * 1000;

                build = raw;
                changeHappened = true;
            }

            public override string ToString()
            {
                // Rebuilds the text when UpdateFromRAW has run or nothing is cached yet. A fresh
                // instance prints "0.0.0".
                if (changeHappened || string.IsNullOrEmpty(lastCachedInternalVersionString))
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(10);
                    sb.Append(major);
                    sb.Append(".");
                    sb.Append(minor);
                    sb.Append(".");
                    sb.Append(build);

                    lastCachedInternalVersionString = sb.ToString();
                }

                return lastCachedInternalVersionString;
            }

            public int ToRAW()
            {
                // Matches UpdateFromRAW only while minor is below 100 and build below 1000.
                return (int)((major * 100000) + (minor * 1000) + build);
            }

            public static string GetStringFromRAW(int raw)
            {
                DeviceVersionInfoClass dvi = new DeviceVersionInfoClass();
                // A negative raw wraps when cast to uint: -1 becomes 4294967295, which prints as
                // "42949.67.295".
                dvi.UpdateFromRAW((uint)raw);
                return dvi.ToString();
            }

            public static int ToRAWFromNETVersion(Version version)
            {
                // System.Version reports Build as -1 when it has only two parts, so version 1.2
                // gives 100000 + 2000 - 1 = 101999.
                return (version.Major * 100000) + (version.Minor * 1000) + version.Build; 
            }
        }

    }

    public class DeviceCalibrationHWInfo
    {
        /// <summary>
        /// The pose fields and both pose arrays stay null until they are assigned.
        /// </summary>
        public DeviceCalibrationHWInfo(DeviceType DeviceType, int HardwareID)
        {
            this.DeviceType = DeviceType;
            HardwareVersion = HardwareID;
        }
        public Pose IMUtoCoil; //CalibrationOrigin
        public Pose IMUToOutput; //Output

        public Pose[] calibrationOriginToOutputsGIMBAL; //[2] (or more. Index is the CenterOfRotationIndex)
        public Pose[] calibrationOriginToOutputsSTATIONARY; //[2] (or more. Index is the CenterOfRotationIndex)
        

        /// <summary>
        /// Three flags, all false by default.
        /// </summary>
        public bool[] coilInversions = new bool[3];

        public DeviceType DeviceType;
        public int HardwareVersion;

        public float magneticTemperatureCalibrationGainCoeff;
        public float magneticTemperatureCalibrationSetPoint;
    }    

    public class TXMagneticSettings
    {        
        /// <summary>
        /// Copies each argument into the field of the same name.
        /// </summary>
        public TXMagneticSettings(float emmitTimeSeconds, float emmitFreqSetMain_0_Hz, float emmitFreqSetMain_1_Hz, float emmitFreqSetMain_2_Hz, float emmitPowerMultiplier, float extraPhaseX, float extraPhaseY, float extraPhaseZ)
        {
            this.emmitTimeSeconds = emmitTimeSeconds;
            this.emmitFreqSetMain_0_Hz = emmitFreqSetMain_0_Hz;
            this.emmitFreqSetMain_1_Hz = emmitFreqSetMain_1_Hz;
            this.emmitFreqSetMain_2_Hz = emmitFreqSetMain_2_Hz;
            this.emmitPowerMultiplier = emmitPowerMultiplier;
            this.extraPhaseX = extraPhaseX;
            this.extraPhaseY = extraPhaseY;
            this.extraPhaseZ = extraPhaseZ;
        }


        public float emmitTimeSeconds; //6000/1000000



        /// <summary>
        /// This settings are a guideline, actual value before TX firmware version 51 was (20000+this.emmitFreqSetNoize_0_Hz) in TXs HW version 16 and up (actual Driver2 version is 17-19). 
        /// 
        /// TX HW versions 13 to 15 only used emmitFreqSetMain_0_Hz it seems, as hw 16+ splits the main into multiple 
        /// 
        /// </summary>
        public float emmitFreqSetMain_0_Hz;

        /// <summary>
        /// This settings are a guideline, actual value before TX firmware version 51 was (20000+this.emmitFreqSetNoize_1_Hz) in TXs HW version 16 and up (actual Driver2 version is 17-19)
        /// </summary>
        public float emmitFreqSetMain_1_Hz; 

        /// <summary>
        /// This settings are a guideline, actual value before TX firmware version 51 was (20000+this.emmitFreqSetNoize_2_Hz) in TXs HW version 16 and up (actual Driver2 version is 17-19)
        /// </summary>
        public float emmitFreqSetMain_2_Hz;
        public float emmitPowerMultiplier;
        //This was also renamed to some extra phase with version >= 51 txs (txs younger than hw18 ignore it)
        public float extraPhaseX;

        public float extraPhaseY;
        public float extraPhaseZ;

        /// <summary>
        /// Use tx generating default settings
        /// </summary>
        /// <returns></returns>
        public static TXMagneticSettings Default()
        {
            // 6 ms emit time, mains of 19, 20 and 21 kHz, a power multiplier of 1 and no extra
            // phase. These are the same frequencies as RXMagneticSettings.Default.
            return new TXMagneticSettings(0.006f, 19000, 20000, 21000, 1f, 0, 0, 0);
        }
    }

    /// <summary>
    /// Data structure representing the ToF-Depth camera raw capture (8x8 or 4x4 matrix)
    /// </summary>
    public class DepthCameraRAWCapture
    {
        /// <summary>
        /// _8x8 is 0, so a new capture reports 8x8 until resolution is set.
        /// </summary>
        public enum DepthCameraSampleResolution
        {
            _8x8=0,
            _4x4
        }

        /// <summary>
        /// Fills every slot, so zones holds no nulls. The array always has 64 entries, even for a
        /// 4x4 capture.
        /// </summary>
        public DepthCameraRAWCapture()
        {
            for (int i = 0; i < zones.Length; i++)
            {
                zones[i] = new DepthCameraSingleSample();
            }
        }

        /// <summary>
        /// Serialized by Newtonsoft as the enum member name, not as its number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DepthCameraSampleResolution resolution;

        public CyviTor.GameEnvironment.DeviceRoles.Tracking.DualTimestamp timestamp;

        public DepthCameraSingleSample[] zones = new DepthCameraSingleSample[8 * 8];

        public class DepthCameraSingleSample
        {
            public float rangeCM;
            public bool valid;
        }
    }


    public class FPAdapterDefinitionFile
    {
        public string name;
        public string author;
        public string HMDName;
        public DateTime creationDate;

        public ExtraRXCalibration extraRXCalibration = new ExtraRXCalibration();

		public float mmErrorRemaining;
		public float degreeErrorRemaining;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public FPAdapterType adapterType;

        public string id; //GUID
        public string base64Icon;
        public string description;

        public bool useCustomRenderModel;


        /// <summary>
        /// Excluded when the object is serialized with System.Text.Json.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string filePath = "";

        public enum FPAdapterType
        {
            HMD,
            Controller
        }

        /// <summary>
        /// Runs the checks in order and stops at the first one that fails, setting its message. On
        /// success the message is empty. For example, an id of "abc" fails with "GUID is missing or
        /// too short".
        /// </summary>
        public bool IsValid(out string errorMessage)
        {
            errorMessage = string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                errorMessage = "Name is missing";
                return false;
            }
            if (string.IsNullOrEmpty(author))
            {
                errorMessage = "Author is missing";
                return false;
            }
            if (string.IsNullOrEmpty(HMDName))
            {
                errorMessage = "HMDName is missing";
                return false;
            }
            // Only the length is checked; the text is not decoded as Base64.
            if (base64Icon == null || base64Icon.Length < 10)
            {
                errorMessage = "Base64 icon is missing or too short";
                return false;
            }
            if (string.IsNullOrEmpty(id) || id.Length < 10)
            {
                errorMessage = "GUID is missing or too short";
                return false;
            }
            // The rejected characters are the ones Windows reserves in file names.
            if (id.Contains('/') || id.Contains('\\') || id.Contains(':') || id.Contains('*') || id.Contains('?') || id.Contains('"') || id.Contains('<') || id.Contains('>') || id.Contains('|'))
            {
                errorMessage = "GUID contains invalid characters";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defaults: all three switches off and each base trust at 0.7.
        /// </summary>
        public class HMDTrustConfig
        {
            public bool dropPositionTrustWithSpeed = false;
            public bool dropRotationTrustWithAngSpeed = false;
            public bool applyPicoFix = false;

            public float basePositionTrust = 0.7f;
            public float baseVelocityTrust = 0.7f;
            public float baseRotationTrust = 0.7f;
            
        }
    }
}

namespace CalnoNor
{
    /// <summary>
    /// Temperature drift terms of an IMU sensor, per axis.
    /// </summary>
    public class IMUTemperatureCalibration
    {
        public Vector3 c1;
        public Vector3 c2;
    }

    /// <summary>
    /// Gyroscope calibration: a 3x3 sensitivity and crosstalk matrix, a bias and temperature
    /// terms. Sent to the device as 18 ";"-joined values.
    /// </summary>
    public class GyroCalibrationData
    {
        /// <summary>
        /// Defaults give identity sensitivity with zero crosstalk and zero bias.
        /// </summary>
        public float SensitivityX = 1, CrosstalkXY, CrosstalkXZ;
        public float CrosstalkYX, SensitivityY = 1, CrosstalkYZ;
        public float CrosstalkZX, CrosstalkZY, SensitivityZ = 1;
        public float BiasX, BiasY, BiasZ;
        public IMUTemperatureCalibration temperatureCalibration = new IMUTemperatureCalibration();
    }

    /// <summary>
    /// Accelerometer calibration: the gyroscope layout plus a non-linearity term per axis. Sent
    /// to the device as 21 ";"-joined values.
    /// </summary>
    public class AccelCalibrationData : GyroCalibrationData
    {
        /// <summary>
        /// Each term defaults to 0.
        /// </summary>
        public float NonLinearityX, NonLinearityY, NonLinearityZ;
    }

    /// <summary>
    /// Phase calibration of an emitter: the offsets of its second and third frequencies.
    /// </summary>
    public class TXPhaseCalibration
    {
        public TXPhaseCalibration(float freq1Offset, float freq2Offset)
        {
            this.freq1Offset = freq1Offset;
            this.freq2Offset = freq2Offset;
        }

        public float freq1Offset;
        public float freq2Offset;
    }

    /// <summary>
    /// Phase calibration of a receiver: coil 2 and coil 3 phases at each of the three
    /// frequencies, and the frequency offsets.
    /// </summary>
    public class RXPhaseCalibration
    {
        public float phaseC2_F1, phaseC2_F2, phaseC2_F3;
        public float phaseC3_F1, phaseC3_F2, phaseC3_F3;
        public float freq1Offset, freq2Offset;
    }

    /// <summary>
    /// Reception settings of a magnetic receiver, sent to it as 19 bytes. A struct, so a read
    /// of a subscribable's Value is a copy.
    /// </summary>
    public struct RXMagneticSettings
    {
        public float freq0, freq1, freq2;
        public bool sendRawData, sendScopeDFT, applyAxisCorrection, enforceLEOPhaseLimits, sendDebugDataAndLogErrors, sendRawDataOnError, useLowPowerMode;
        public byte minIdentificationSNR;
        public byte recordingChunkCount;
        public uint recordingMarginUS;

        /// <summary>
        /// The frequencies of TXMagneticSettings.Default, 4 chunks of 1 ms each, axis
        /// correction and phase limits on, every debug output off.
        /// </summary>
        public static RXMagneticSettings Default()
        {
            // Fields not set here keep their defaults: the remaining flags are false and
            // recordingMarginUS is 0.
            return new RXMagneticSettings()
            {
                freq0 = 19000,
                freq1 = 20000,
                freq2 = 21000,
                applyAxisCorrection = true,
                enforceLEOPhaseLimits = true,
                minIdentificationSNR = 10,
                recordingChunkCount = 4,
            };
        }
    }
}
