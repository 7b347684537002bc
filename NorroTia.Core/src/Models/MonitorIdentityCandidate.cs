/*
 * Immutable set of optional monitor identifiers; every field may be null, and only LegacyDeviceKey
 * can be omitted.
 */
namespace NorroTia.Core.Models;

public sealed record MonitorIdentityCandidate(
    string? MonitorKey,
    string? HardwareId,
    string? DeviceName,
    string? FriendlyName,
    string? DisplayLabel,
    string? LegacyDeviceKey = null);
