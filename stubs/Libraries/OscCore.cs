// Stand-in for the OscCore library (not served by any package registry here): only the two types the
// OscCore fragment in 001_SolvaBex/src/OscCore/OSCCore.cs refers to.
namespace OscCore
{
    // OSC time tag: 64-bit NTP time (seconds since 1900 in the high 32 bits, fraction in the low 32).
    public struct OscTimeTag
    {
        public ulong Value;
    }
}

namespace OscCore.LowLevel
{
    // Identifies an OSC argument type; no member is named by the fragment.
    public enum OscToken
    {
        None
    }
}
