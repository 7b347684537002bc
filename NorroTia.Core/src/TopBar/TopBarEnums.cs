/*
 * Enumerations for top-bar options: the live tray artwork source, each module's display style and
 * the weather module's status. The zero member of each is the default a new value takes.
 */
namespace NorroTia.Core.TopBar;

public enum LiveTrayArtworkPreference
{
    DefaultSnapshot = 0,
    ExecutableResource,
    CurrentAppBrand
}

public enum TopBarVolumeStyle
{
    IconAndPercent = 0,
    IconOnly
}

public enum TopBarBatteryStyle
{
    IconAndPercent = 0,
    IconOnly
}

public enum TopBarPerformanceStyle
{
    Full = 0,
    Compact,
    CpuOnly
}

public enum TopBarWeatherStyle
{
    Full = 0,
    Compact,
    TempAndCondition
}

public enum TopBarClockStyle
{
    Full = 0,
    Compact
}

public enum WeatherModuleStatus
{
    Ready = 0,
    Loading,
    NeedsLocation,
    Failed
}
