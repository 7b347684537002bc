namespace NorroTia.Core.Dock;

public enum WindowElevationStatus
{
    /// <summary>Not blocked by elevation (the default of a command result).</summary>
    NotBlocked = 0,
    Limited,
    Elevated,
    Unknown
}

/// <summary>Operation the elevated helper performs on a window.</summary>
public enum ElevatedWindowOperation
{
    None = 0,
    RestoreAndFocus,
    Minimize
}
