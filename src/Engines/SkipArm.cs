namespace ZenbeTro.Engines;

/// <summary>
/// A skip armed by the scheduler until a deadline, pinned to one device.
/// </summary>
internal readonly record struct SkipArm(long Generation, DateTime Deadline, UInt64 Device);
