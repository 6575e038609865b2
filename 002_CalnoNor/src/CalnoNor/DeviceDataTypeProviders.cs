
/*
 * Holds the numeric codes for a device's roles, for its hardware type stored as a single byte, and
 * for the calibration mode.
 */
namespace CalnoNor
{
    /// <summary>
    /// Each role has an explicit code, and the codes run without gaps from 0x00 to 0x0D.
    /// </summary>
    public enum DeviceHandler
    {
        Common = 0x00,
        TrackedDevice = 0x01,
        MagneticReceiver = 0x02,
        trigger = 0x03,
        feedback = 0x04,
        Edge_RF = 0x05,
        HUB_RF = 0x06,
        input = 0x07,
        HUB_Charging = 0x08,
        Battery = 0x09,
        Emitter = 0x0A,
        Haptic = 0x0B,
        DepthCamera = 0x0C,
        HUB_Common = 0x0D
    }

    /// <summary>
    /// Backed by byte, so each type fits in one byte; the values run from 0x00 to 0x0C.
    /// </summary>
    public enum DeviceType : byte
    {
        TX = 0x00,
        RX = 0x01,
        HUB = 0x02,
        EdgeRF = 0x03,
        RXDepth = 0x04,  //Deprecatedd
        USBDongle = 0x05,
        SPI_USB_Bridge = 0x06,
        Basic = 0x07,
        // Types the master names that no device identifier table here gives a number to.
        LHB = 0x08,
        Hyperball = 0x09,
        RemoteController1 = 0x0A,
        HumanTracker = 0x0B,
        Other = 0x0C,
    }

    /// <summary>
    /// These members have no explicit values, so they take 0 to 3 in declaration order, and
    /// reordering them changes their numbers.
    /// </summary>
    public enum CalibrationType
    {
        OnlyRX,
        OnlyTX,
        TXRX,
        CopyOriginal
    }
}
