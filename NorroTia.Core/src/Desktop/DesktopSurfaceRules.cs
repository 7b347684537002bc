#nullable enable
namespace NorroTia.Core.Desktop;

public enum DesktopSurfaceAction
{
    None,
    Raise,
    Lower,
}

public static class DesktopSurfaceRules
{
    /// <summary>
    /// All three conditions must hold, so a missing surface always reads as covered.
    /// </summary>
    public static bool IsDesktopShown(
        bool desktopSurfaceFound,
        int ordinaryWindowsAboveSurface,
        bool hasActiveApplication)
    {
        return desktopSurfaceFound && ordinaryWindowsAboveSurface == 0 && !hasActiveApplication;
    }

    public static bool CountsAsOrdinaryWindow(bool shellProcess, string className)
    {
        // Windows from processes other than the shell always count; shell windows count only for
        // these explorer and dialog classes.
        return !shellProcess ||
            className == "CabinetWClass" ||
            className == "ExploreWClass" ||
            className == "#32770" ||
            className == "OperationStatusWindow";
    }

    public static bool CountsAsOrdinaryBlocker(
        bool shellProcess,
        string className,
        bool isAppWindow,
        bool isToolWindow,
        bool isNoActivate,
        bool isCloaked,
        bool isMinimized,
        bool isLayeredClickThrough,
        bool isDisabled,
        bool hasTitle,
        int width,
        int height)
    {
        return CountsAsOrdinaryWindow(shellProcess, className) &&
            Dock.WindowActivationRules.ShouldIncludeTopLevelWindow(
                isAppWindow,
                isToolWindow,
                isNoActivate,
                isCloaked,
                isMinimized,
                isLayeredClickThrough,
                isDisabled,
                hasTitle,
                width,
                height);
    }

    public static bool CountsAsForegroundBlocker(
        bool hasWindow,
        bool isOwnProcess,
        bool isMonitoredDesktopSurface,
        bool shellProcess,
        string className,
        bool isVisible,
        bool isMinimized,
        bool isCloaked,
        bool isTopmost,
        bool isLayeredClickThrough,
        int width,
        int height,
        // Win+M / shell minimize-all are transient and do not retain a
        // WS_MINIMIZE style; their restoration state must still drive the
        // already-topmost NorroTia card shell back to the bottom.
        bool isRestoring = false,
        // A topmost window only counts when it has been verified as an
        // actually active application above the cards.
        bool isTopmostApplication = false)
    {
        // Windows a pixel wide or tall, or less, are ignored as they cannot cover the desktop.
        return hasWindow && !isOwnProcess && !isMonitoredDesktopSurface &&
            CountsAsOrdinaryWindow(shellProcess, className) &&
            isVisible &&
            (!isMinimized || isRestoring) &&
            !isCloaked &&
            (!isTopmost || isTopmostApplication) &&
            !isLayeredClickThrough &&
            width > 1 &&
            height > 1;
    }

    public static bool ShouldEvaluateWindowShowWhileRaised(
        bool isAppWindow,
        bool isNoActivate,
        bool isLayeredClickThrough)
    {
        // A no-activate window is still evaluated when it is marked as an app window.
        return !isLayeredClickThrough && (!isNoActivate || isAppWindow);
    }

    public static bool IsDesktopSurfaceHost(string className, bool hasShellDefView)
    {
        return hasShellDefView &&
            (className == "Progman" || className == "WorkerW");
    }

    /// <summary>
    /// Identifies the real Explorer shell surface that supports clean-desktop
    /// mode. Progman is the common Windows 11 path, but current Windows builds
    /// can also return an active WorkerW surface. WorkerW remains CLOAKED when
    /// a normal shell window has been raised above the wallpaper, so visibility
    /// must be combined with DWM's actual HWND_TOPMOST state rather than trusted
    /// layer cloaking alone.
    /// </summary>
    public static bool IsTopmostShellDesktopSurface(
        bool shellProcess,
        string className,
        bool isVisible,
        bool isCloaked,
        bool isTopmost,
        int width,
        int height)
    {
        // Small shell windows of these classes are excluded by the 100-pixel minimum size.
        return shellProcess &&
            isVisible &&
            !isCloaked &&
            isTopmost &&
            width > 100 &&
            height > 100 &&
            (className == "Progman" || className == "WorkerW");
    }

    public static DesktopSurfaceAction ActionFor(
        bool cardsRaised,
        bool desktopShown)
    {
        return ActionFor(cardsRaised, desktopShown, anySurfaceCovered: false);
    }

    /// <summary>
    /// Decides the reassertion for this tick. The Z-edge invariant is per
    /// surface: a surface covered without an ordinary-window estimate in this
    /// scan still receives Raise without owning the clean-mode decision.
    /// </summary>
    public static DesktopSurfaceAction ActionFor(
        bool cardsRaised,
        bool desktopShown,
        bool anySurfaceCovered)
    {
        // When the desktop is covered the cards are lowered, but only if they are raised.
        if (!desktopShown)
        {
            return cardsRaised ? DesktopSurfaceAction.Lower : DesktopSurfaceAction.None;
        }

        // When the desktop is shown, raised cards are raised again if any surface is covered;
        // otherwise nothing changes.
        return cardsRaised &&
            !anySurfaceCovered
                ? DesktopSurfaceAction.None
                : DesktopSurfaceAction.Raise;
    }
}
