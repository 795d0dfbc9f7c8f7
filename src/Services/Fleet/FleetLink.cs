/*
 * Holds a device's id, key, name and an optional API base.
 */
namespace ZenbeTro.Services.Fleet;

internal sealed record FleetLink(string DeviceId, string DeviceKey, string Name, string? ApiBase = null);
