/*
 * Plain mutable settings holder: public fields with no logic, validation or defaults beyond
 * zero/false.
 */
namespace SolvaBex.GameEnvironment.Helpers
{
    public class PowerModeDefinition
    {
        public int TX_Hz;
        public float TX_timeSeconds;
        public float TX_powerMultiplier;
        public float RX_chunks;
        public bool useLowPowerRXMagnetic;
    }
}
