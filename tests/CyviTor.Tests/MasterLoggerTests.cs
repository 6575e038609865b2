/*
 * Logs repeatable warnings for two devices and checks that the static per-device table counts each
 * warning type separately. Repeats of one type on one device add up, while other types and other
 * devices keep their own counts.
 */
using CyviTor;
using Xunit;
using static CyviTor.MasterLogger;

namespace CyviTor.Tests
{
    public class MasterLoggerTests
    {
        [Fact]
        public void RepeatableWarningsAreCountedPerDeviceAndType()
        {
            const uint deviceA = 0x7A000001, deviceB = 0x7A000002;
            LogRepeatableWarning(deviceA, MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK);
            LogRepeatableWarning(deviceA, MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK);
            LogRepeatableWarning(deviceA, MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_NoTimeSync);
            LogRepeatableWarning(deviceB, MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK);

            // read the way the console's "warnings" command reads them
            Assert.True(lastRepeatableWarningByFinishTime.TryGetValue(deviceA, out var warningsA));
            // Two calls for the same device and type give a count of 2; the table is static, so
            // this holds only if nothing else logs these device IDs meanwhile.
            Assert.Equal(2, warningsA[MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK].count);
            Assert.Equal(1, warningsA[MasterLoggerRepeatableWarningType.TrackingAlgo_ProcessMag_NoTimeSync].count);
            Assert.Equal(1, lastRepeatableWarningByFinishTime[deviceB][MasterLoggerRepeatableWarningType.MagReceiver_MagneticFieldsNotOK].count);
        }
    }
}
