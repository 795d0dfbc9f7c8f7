/*
 * Immutable bundle pairing captured and live address, generation and link values with connection,
 * disposal, mode and firmware-update flags.
 */
namespace ZenbeTro.Engines.ManualSwitch;

internal readonly record struct WriteCheck(
    bool EngineIsCaptured, bool Disposed, bool Connected,
    ulong CapturedAddress, ulong LiveAddress, long CapturedGeneration, long CurrentGeneration,
    bool ModeEnabled, bool FirmwareUpdating, long CapturedLink, long LiveLink);
