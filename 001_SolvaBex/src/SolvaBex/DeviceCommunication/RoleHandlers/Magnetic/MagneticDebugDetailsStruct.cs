/*
 * Groups five debug readings into one value that compares member by member.
 */
using System.Numerics;

namespace SolvaBex.DeviceCommunication.RoleHandlers.Magnetic;

/// <summary>
/// Not declared readonly, so its generated properties stay settable after construction.
/// </summary>
public record struct MagneticDebugDetailsStruct(
    byte gainUsedDB,
    float decayR2,
    float LEOphaseXerror,
    float LEOphaseYerror,
    long timeFromTXtoRecording);
