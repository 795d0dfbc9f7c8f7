namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>The hardware limiter (AT+AUTO) state as far as enabling Manual Switch is concerned.</summary>
internal enum AutoEnableGate
{
    /// <summary>The device has no hardware limiter.</summary>
    NotApplicable,
    /// <summary>The limiter state was not reported.</summary>
    Unknown,
    /// <summary>The limiter is reported off.</summary>
    Clear,
    /// <summary>The limiter is reported on.</summary>
    Active,
}

/// <summary>Why Manual Switch may not be enabled; None when it may.</summary>
internal enum EnableRefusal
{
    None,
    NotConnected,
    FleetStopped,
    HardwareLimiterActive,
    HardwareLimiterUnknown,
}

/// <summary>Who controls the output while Manual Switch is (or isn't) on.</summary>
internal enum ManualPrecedence
{
    Inactive,
    HoldAutomatic,
    FleetYields,
}
