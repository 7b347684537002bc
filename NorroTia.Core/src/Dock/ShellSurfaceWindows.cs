namespace NorroTia.Core.Dock;

/// <summary>
/// Pure string rules that recognise the Windows shell's own windows (taskbars, desktop, tray
/// overflow, Start, Search, Quick Settings) by window class and process name.
/// </summary>
public static class ShellSurfaceWindows
{
    public const string TaskbarClass = "Shell_TrayWnd";
    public const string SecondaryTaskbarClass = "Shell_SecondaryTrayWnd";
    public const string CoreWindowClass = "Windows.UI.Core.CoreWindow";
    public const string QuickSettingsClass = "ControlCenterWindow";
    public const string QuickLinkMenuClass = "LauncherTipContextMenu";
    public const string Win32MenuClass = "#32768";
    public const string XamlPopupClass = "Xaml_WindowedPopupClass";
    public const string OverflowXamlClass = "TopLevelWindowForOverflowXamlIsland";
    public const string NotifyIconOverflowClass = "NotifyIconOverflowWindow";

    /// <summary>
    /// Top-level shell windows that are never an app: the taskbars, the desktop hosts and the tray
    /// overflow and quick-link flyouts.
    /// </summary>
    private static readonly HashSet<string> ShellSurfaceClasses = new(StringComparer.Ordinal)
    {
        TaskbarClass,
        SecondaryTaskbarClass,
        "Progman",
        "WorkerW",
        OverflowXamlClass,
        NotifyIconOverflowClass,
        QuickLinkMenuClass,
    };

    /// <summary>Explorer's taskbar popups: menus, XAML flyouts and the tray overflow.</summary>
    private static readonly HashSet<string> TaskbarPopupClasses = new(StringComparer.Ordinal)
    {
        Win32MenuClass,
        XamlPopupClass,
        QuickLinkMenuClass,
        OverflowXamlClass,
        NotifyIconOverflowClass,
    };

    /// <summary>Hosts of Start, Search, the notification centre and Quick Settings.</summary>
    private static readonly HashSet<string> GlobalMenuProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "StartMenuExperienceHost",
        "SearchHost",
        "SearchApp",
        "ShellExperienceHost",
        "ShellHost",
    };

    private static readonly HashSet<string> QuickSettingsProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "ShellHost",
        "ShellExperienceHost",
    };

    public static bool IsTaskbar(string? className) =>
        className is TaskbarClass or SecondaryTaskbarClass;

    public static bool IsShellSurface(string? className) =>
        className is not null && ShellSurfaceClasses.Contains(className);

    /// <summary>
    /// Compares a process name as Process.ProcessName gives it ("explorer"); a trailing ".exe" and
    /// surrounding spaces are tolerated.
    /// </summary>
    public static bool IsExplorer(string? processName) =>
        string.Equals(ProcessStem(processName), "explorer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sorts a foreground window, given its class and its process name, into the shell surface it
    /// belongs to. Taskbars and their popups must come from Explorer; Start, Search and Quick
    /// Settings from their own hosts. Anything else is None.
    /// </summary>
    public static SystemSurfaceKind ClassifySystemMenu(string? className, string? processName)
    {
        if (string.IsNullOrEmpty(className))
        {
            return SystemSurfaceKind.None;
        }

        var process = ProcessStem(processName);
        if (IsExplorer(process))
        {
            if (IsTaskbar(className))
            {
                return SystemSurfaceKind.Taskbar;
            }

            if (TaskbarPopupClasses.Contains(className))
            {
                return SystemSurfaceKind.TaskbarPopup;
            }

            return SystemSurfaceKind.None;
        }

        if (className == CoreWindowClass && GlobalMenuProcesses.Contains(process))
        {
            return SystemSurfaceKind.GlobalSystemMenu;
        }

        if (className == QuickSettingsClass && QuickSettingsProcesses.Contains(process))
        {
            return SystemSurfaceKind.GlobalSystemMenu;
        }

        return SystemSurfaceKind.None;
    }

    private static string ProcessStem(string? processName)
    {
        var name = processName?.Trim() ?? string.Empty;
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
