/*
 * Describes one charge session's summary, with JSON names shared by writing and reading. Read
 * accepts only a positive sample count with both averages, and turns any other field that is
 * missing, of the wrong type or out of range into null instead of failing. BatteryHealth derives a
 * health percentage from capacities.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenbeTro.Services.History;

// Measured numbers for one charge session, summarized rather than sampled.
internal sealed record ChargeSessionStats(
    [property: JsonPropertyName("samples")] int Samples,
    [property: JsonPropertyName("avg_volts")] double AvgVolts,
    [property: JsonPropertyName("avg_amps")] double AvgAmps,
    [property: JsonPropertyName("avg_temp_c")] double? AvgTempC,
    [property: JsonPropertyName("max_temp_c")] double? MaxTempC,
    [property: JsonPropertyName("thermal_state")] int? ThermalState,
    [property: JsonPropertyName("health_pct")] double? HealthPct,
    [property: JsonPropertyName("health_source")] string? HealthSource,
    [property: JsonPropertyName("health_status")] string? HealthStatus)
{
    internal const string MeasuredHealth = "measured";
    internal const string UserHealth = "user";

    internal static ChargeSessionStats? Read(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        int? samples = IntOf(element, "samples");
        double? avgVolts = NumberOf(element, "avg_volts");
        double? avgAmps = NumberOf(element, "avg_amps");
        // Zero samples or a missing average rejects the whole record, even when other fields are
        // present.
        if (samples is null or < 1 || avgVolts is null || avgAmps is null) return null;
        int? thermal = IntOf(element, "thermal_state");
        // Thermal state is kept only from 0 to 3.
        return new ChargeSessionStats(
            samples.Value, avgVolts.Value, avgAmps.Value,
            NumberOf(element, "avg_temp_c"), NumberOf(element, "max_temp_c"),
            thermal is >= 0 and <= 3 ? thermal : null,
            NumberOf(element, "health_pct"),
            TextOf(element, "health_source"), TextOf(element, "health_status"));
    }

    internal static JsonElement ToElement(ChargeSessionStats stats) =>
        JsonSerializer.SerializeToElement(stats);

    /// <summary>
    /// Checking ValueKind first makes a string or null property give null rather than an exception.
    /// </summary>
    private static double? NumberOf(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetDouble(out var number) && double.IsFinite(number) ? number : null;

    /// <summary>
    /// A fractional or out-of-range number such as 2.5 or 3000000000 fails TryGetInt32 and counts
    /// as absent.
    /// </summary>
    private static int? IntOf(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var number) ? number : null;

    private static string? TextOf(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}

/// <summary>
/// For example, 45000 full against 50000 design gives 90; the result exceeds 100 when full is above
/// design.
/// </summary>
internal static class BatteryHealth
{
    // Full-charge capacity against design, as a percentage. Non-finite, zero or negative inputs
    // give nothing.
    internal static double? Percent(double? fullChargedCapacity, double? designCapacity) =>
        fullChargedCapacity is { } full && designCapacity is { } designed &&
        double.IsFinite(full) && double.IsFinite(designed) && full > 0 && designed > 0
            ? full / designed * 100.0
            : null;
}
