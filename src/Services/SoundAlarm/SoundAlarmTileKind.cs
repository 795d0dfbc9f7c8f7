namespace ZenbeTro.Services.SoundAlarm;

/// <summary>
/// Which tile a sound alarm preference belongs to.
/// </summary>
public enum SoundAlarmTileKind
{
    /// <summary>
    /// Explicit values keep each tile's number fixed if members are reordered.
    /// </summary>
    Power = 0,
    Ready = 1,
    Monitoring = 2,
    TargetReached = 3,
}
