/*
 * Immutable record of peripheral battery status, device list, last update time and optional error
 * message, with two shared preset instances.
 */
namespace NorroTia.Core.Models;

public sealed record PeripheralBatterySnapshot(
    PeripheralBatteryStatus Status,
    IReadOnlyList<PeripheralDevice> Devices,
    DateTimeOffset? UpdatedAt,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Preset for the no-data case, with no devices, no update time and no error message.
    /// </summary>
    public static readonly PeripheralBatterySnapshot Empty = new(PeripheralBatteryStatus.NoData, Array.Empty<PeripheralDevice>(), null);

    /// <summary>
    /// Same empty shape as Empty but with NotConfigured status, so only Status tells the two apart.
    /// </summary>
    public static readonly PeripheralBatterySnapshot NotConfigured = new(PeripheralBatteryStatus.NotConfigured, Array.Empty<PeripheralDevice>(), null);
}
