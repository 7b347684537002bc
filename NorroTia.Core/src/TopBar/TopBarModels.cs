namespace NorroTia.Core.TopBar;

public enum TopBarPowerMode
{
    /// <summary>
    /// Being zero, Unknown is the default for any unset TopBarPowerMode.
    /// </summary>
    Unknown = 0,
    BestPowerEfficiency,
    Balanced,
    BestPerformance,
}

public enum TopBarBatteryStatus
{
    /// <summary>
    /// Zero here, so an unset TopBarBatteryStatus reads as OnBattery, not Unknown.
    /// </summary>
    OnBattery = 0,
    PluggedIn,
    Charging,
    Unknown,
}

public enum TrayOverflowBootstrapDecision
{
    Skip = 0,
    Attempt,
    OfferRetry,
}

public enum TopBarSearchItemKind
{
    App = 0,
    Folder,
    File,
}
