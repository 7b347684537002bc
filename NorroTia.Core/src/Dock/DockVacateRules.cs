namespace NorroTia.Core.Dock;

/// <summary>
/// When the dock and the bars step aside: full-screen detection and the transient windows that
/// must not count as the app in front.
/// </summary>
public static class DockVacateRules
{
    /// <summary>Class of a Win32 popup menu.</summary>
    private const string MenuClass = "#32768";

    /// <summary>Class of a standard dialog box.</summary>
    private const string DialogClass = "#32770";

    /// <summary>
    /// Classes that are always short-lived popups: menus, tooltips, drop-down lists and XAML
    /// popup hosts.
    /// </summary>
    private static readonly HashSet<string> TransientPopupClasses = new(StringComparer.Ordinal)
    {
        MenuClass,
        "tooltips_class32",
        "ComboLBox",
        ShellSurfaceWindows.XamlPopupClass,
    };

    /// <summary>
    /// True when the window reaches every monitor edge, allowing <paramref name="tolerance"/>
    /// pixels short on each side. A window larger than the monitor covers it too.
    /// </summary>
    public static bool CoversMonitor(PixelRect window, PixelRect monitor, int tolerance = 0)
    {
        if (!window.HasArea || !monitor.HasArea)
        {
            return false;
        }

        var slack = Math.Max(0, tolerance);
        return window.Left <= monitor.Left + slack
               && window.Top <= monitor.Top + slack
               && window.Right >= monitor.Right - slack
               && window.Bottom >= monitor.Bottom - slack;
    }

    /// <summary>
    /// A true full-screen window covers its monitor without being a tool or overlay window, and
    /// without the caption and sizing frame of an ordinary window (a maximized window with an
    /// auto-hidden taskbar covers the monitor too). A framed window still counts when it is
    /// topmost and not maximized, which is how some players present full screen.
    /// </summary>
    public static bool IsTrueFullScreen(
        bool coversMonitor,
        bool foregroundIsZoomed,
        bool hasCaptionAndThickFrame,
        bool isToolOrOverlayWindow,
        bool isTopmost)
    {
        if (!coversMonitor || isToolOrOverlayWindow)
        {
            return false;
        }

        if (hasCaptionAndThickFrame)
        {
            return isTopmost && !foregroundIsZoomed;
        }

        return true;
    }

    /// <summary>
    /// True for a short-lived window that sits over a full-screen app without replacing it: a
    /// dialog, a tool window, or a popup without a normal title bar and sizing frame. Maximized
    /// windows and windows that force a taskbar button (WS_EX_APPWINDOW) are real app windows.
    /// </summary>
    public static bool IsTransientFullScreenChildWindow(
        bool isZoomed,
        bool isPopup,
        bool isDialogClass,
        bool isToolWindow,
        bool hasCaptionAndThickFrame,
        bool isAppWindow)
    {
        if (isZoomed || isAppWindow)
        {
            return false;
        }

        return isDialogClass || isToolWindow || (isPopup && !hasCaptionAndThickFrame);
    }

    /// <summary>
    /// The smart-hide version of <see cref="IsTransientFullScreenChildWindow"/>: menus, tooltips and
    /// popup hosts are transient by class whatever their styles; other windows follow the style
    /// rules, with the dialog class taken from the class name.
    /// </summary>
    public static bool IsTransientPopupForSmartHide(
        string? className,
        bool isZoomed,
        bool isPopup,
        bool isToolWindow,
        bool hasCaptionAndThickFrame,
        bool isAppWindow)
    {
        if (className is not null && TransientPopupClasses.Contains(className))
        {
            return true;
        }

        return IsTransientFullScreenChildWindow(
            isZoomed,
            isPopup,
            string.Equals(className, DialogClass, StringComparison.Ordinal),
            isToolWindow,
            hasCaptionAndThickFrame,
            isAppWindow);
    }
}
