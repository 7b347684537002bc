/*
 * An immutable record bundles battery charge and status, power-saver and power-mode state, and
 * display brightness.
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
    int BrightnessPercent);
