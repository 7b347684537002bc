/*
 * Immutable record that bundles battery level, status, remaining time, power mode and brightness
 * values.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarBatterySnapshot(
    int Percent,
    TopBarBatteryStatus Status,
    bool IsPowerSaver,
    int? RemainingSeconds,
    bool PowerModeSupported,
    TopBarPowerMode PowerMode,
    bool BrightnessSupported,
    int BrightnessPercent)
{
}
