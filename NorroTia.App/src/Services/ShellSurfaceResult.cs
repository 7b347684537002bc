namespace NorroTia.App.Services;

/// <summary>Outcome of asking the native shell to open one of its surfaces.</summary>
internal enum ShellSurfaceResult
{
    Opened,
    Failed,
    /// <summary>An elevated taskbar or foreground window blocks input from this process.</summary>
    ElevatedForeground,
}
