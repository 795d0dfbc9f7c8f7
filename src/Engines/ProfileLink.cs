namespace ZenbeTro.Engines;

/// <summary>One coherent live device relation sampled while changing or reading profiles.</summary>
public readonly record struct ProfileLink(
    bool Connected,
    bool Disconnecting,
    ulong LinkedAddress,
    long Generation);
