namespace ZenbeTro.Engines;

/// <summary>Sends one adapter command of a pending power-mode resume; false refuses the resume.</summary>
internal delegate Task<bool> PendingStepWriter(string command);

/// <summary>Runs the PDMO2 ramp of a pending resume and returns the mode it confirmed, or null.</summary>
internal delegate Task<PowerMode?> PendingRampRunner();
