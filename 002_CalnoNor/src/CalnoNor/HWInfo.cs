/*
 * Holds fixed calibration geometry for each kind of hardware in a static table, and finds an entry
 * by device type and hardware version. Two enums name the hardware identifiers and the calibration
 * variants. The dictionary maps four of the eight variants to DeviceCalibrationHWInfo objects,
 * which the static initializer builds once when the class is first used. GetCalibrationFixedInfo
 * searches that table without using its keys, matching on the DeviceType and HardwareVersion
 * stored in each value. Entries of the same device type differ only in a few offsets and optional
 * temperature fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace CalnoNor
{
	public static class HWInfo
	{

		/// <summary>
		/// Values are explicit and not contiguous: 1 to 17 run in sequence, then PCClient jumps to
		/// 69. The hardware version numbers passed to the calibration entries below (7, 14, 11 and
		/// 16) match RX_2_0, TX_4_0, RX_4_0 and TX_4_1.
		/// </summary>
		public enum HWId : int
		{
			TX_1_0 = 1,
			RX_1_0 = 2,
			HUB_1_0 = 3,
			TX_RF = 4,
			RX_RF = 5,
			TX_2_0 = 6,
			RX_2_0 = 7,
			HUB_2_0 = 8,
			RX_3_0 = 9,
			RX_3_1 = 10,
			RX_4_0 = 11,
			TX_3_0 = 12,
			HUB_2_2 = 13,
			TX_4_0 = 14,
			HUB_2_4 = 15,
			TX_4_1 = 16,
			HUB_USB_2_4 = 17,
			PCClient = 69
		}

		/// <summary>
		/// Both RX entries below use this one array instance as their coilInversions. readonly only
		/// stops the field from being reassigned, so changing an element here or through either
		/// entry changes it for both entries.
		/// </summary>
		public static readonly bool[] coil3DV9SignInversions = new bool[] { true, false, false };

		/// <summary>
		/// Members take the implicit values 0 to 7 in declaration order. Only RX_FP_Dev_2,
		/// TX_FP_Dev_2, RX_FP_Dev_4_X and TX_FP_Dev_4_X have entries in the table.
		/// </summary>
		public enum CalibrationHWTypeAndVersion
		{
			/// <summary>
			/// Being 0, this member is also the value that default() gives for this enum.
			/// </summary>
			RX_FP_Dev_1 = 0,
			TX_FP_Dev_1,
			RX_FP_Dev_2,
			TX_FP_Dev_2,
			RX_FP_Dev_3,
			RX_FP_Dev_3_1,
			RX_FP_Dev_4_X,
			TX_FP_Dev_4_X
		}

		/// <summary>
		/// Every translation literal is divided by 1000, so -64.469 is stored as -0.064469. Degrees
		/// become radians through /360*2*π, so 93 gives about 1.623 and -17.5 about -0.305. In the
		/// RX entries, 1.2566371 is 2π/5, so k = 0..4 gives five base rotations about Z, 72° apart.
		/// Each one is combined through AddLocalPose with the same offset pose, and the STATIONARY
		/// and GIMBAL arrays hold identical values. System.Numerics multiplies row vectors, so in
		/// RotationX(π/2) * RotationZ(π/2) the X turn is applied first. Only RX_FP_Dev_4_X sets the
		/// magnetic temperature gain and set point.
		/// </summary>
		public static readonly Dictionary<CalibrationHWTypeAndVersion, DeviceCalibrationHWInfo> deviceCalibrationValues = new()
		{
			{ CalibrationHWTypeAndVersion.RX_FP_Dev_2, new DeviceCalibrationHWInfo(DeviceType.RX, 7)
				{
					coilInversions = coil3DV9SignInversions,
					IMUtoCoil = new Pose(new Vector3(-7.5f, -4.72f, -3f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-MathF.PI/4))),
					calibrationOriginToOutputsSTATIONARY = new Pose[5]
					{
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*0f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*1f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*2f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*3f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*4f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
					},
					calibrationOriginToOutputsGIMBAL = new Pose[5]
					{
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*0f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*1f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*2f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*3f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
						new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*4f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.685f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
					},
					IMUToOutput = new Pose(new Vector3(-8.45f, 9.687f, -6.515f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(MathF.PI)))
				}
			},
			{ CalibrationHWTypeAndVersion.TX_FP_Dev_2, new DeviceCalibrationHWInfo(DeviceType.TX, 14)
				{
					coilInversions = new bool[3] { false, false, false },
					IMUtoCoil = new Pose(new Vector3(3.426f, 35.15f, 13.855f) / 1000, Quaternion.Identity),
					IMUToOutput = new Pose(new Vector3(-13.424f, -2.2f, -3.95f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(MathF.PI/2) * Matrix4x4.CreateRotationZ(MathF.PI/2))),
					calibrationOriginToOutputsSTATIONARY = new Pose[] { new Pose(new Vector3(-24.596f, -8.272f, 6.900f) /  1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-17.5f/360*2*MathF.PI))) },
					calibrationOriginToOutputsGIMBAL = new Pose[] { new Pose(new Vector3(-24.596f, -8.272f, 6.900f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-17.5f/360*2*MathF.PI))) },
				}
			},
			{ CalibrationHWTypeAndVersion.RX_FP_Dev_4_X, new DeviceCalibrationHWInfo(DeviceType.RX, 11)
					{
						IMUtoCoil = new Pose(new Vector3(18.04f, -10.443f, -3f) / 1000, Quaternion.Identity),
						coilInversions = coil3DV9SignInversions,
						IMUToOutput = new Pose(new Vector3(7.115f, -0.625f, -7.715f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-135f/360f*2*MathF.PI))),
						magneticTemperatureCalibrationGainCoeff = 0.00296f,
						magneticTemperatureCalibrationSetPoint = 25,

                        calibrationOriginToOutputsSTATIONARY = new Pose[5]
                        {
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*0f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*1f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*2f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*3f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*4f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                        },
                        calibrationOriginToOutputsGIMBAL = new Pose[5]
                        {
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*0f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*1f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*2f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*3f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                            new Pose(Vector3.Zero, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(1.2566371f*4f))).AddLocalPose(new Pose(new Vector3(0.565f, -64.469f, 7.485f) / 1000f, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(93f/360*2*MathF.PI)))),
                        }
                    }
			},
			{ CalibrationHWTypeAndVersion.TX_FP_Dev_4_X, new DeviceCalibrationHWInfo(DeviceType.TX, 16)
				{
					coilInversions = new bool[3] { false, false, false },
					IMUtoCoil = new Pose(new Vector3(3.426f, 35.15f, 13.855f) / 1000, Quaternion.Identity),
					IMUToOutput = new Pose(new Vector3(-13.174f, -2.2f, -3.95f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationX(MathF.PI/2) * Matrix4x4.CreateRotationZ(MathF.PI/2))),
					calibrationOriginToOutputsSTATIONARY = new Pose[] { new Pose(new Vector3(-24.596f, -8.272f, 6.900f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-17.5f/360*2*MathF.PI))) },
					calibrationOriginToOutputsGIMBAL = new Pose[] { new Pose(new Vector3(-24.596f, -8.272f, 6.900f) / 1000, Quaternion.CreateFromRotationMatrix(Matrix4x4.CreateRotationZ(-17.5f/360*2*MathF.PI))) },
				}
			}
		};

		/// <summary>
		/// The search runs along the dictionary's values, comparing DeviceType and HardwareVersion;
		/// it does not look up a key. For (DeviceType.RX, 11) it returns the RX_FP_Dev_4_X entry.
		/// For a pair that isn't listed, such as (DeviceType.RX, 9), FirstOrDefault yields a
		/// default KeyValuePair. The caller then gets default(DeviceCalibrationHWInfo) rather than
		/// an exception and has to handle that case.
		/// </summary>
		public static DeviceCalibrationHWInfo GetCalibrationFixedInfo(DeviceType deviceType, int hardwareVersion)
		{
			return deviceCalibrationValues.FirstOrDefault(x => x.Value.DeviceType == deviceType && x.Value.HardwareVersion == hardwareVersion).Value;
		}
	}
}
