using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

/// <summary>
/// Plain auto-hide: minimizing the last window hands the focus to the taskbar, which then slides
/// up and stays. A minimize is noted, and when the taskbar takes the foreground within the grace
/// that follows, the focus goes back to the desktop as <see cref="TaskbarPassiveFocusRules"/>
/// decide. Must be created on the UI thread.
/// </summary>
internal sealed class TaskbarPassiveFocus : IDisposable
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly Func<bool> _autoHideEnabled;
    private readonly Func<bool> _hasAttentionFlash;
    private readonly BackgroundWinEventPump.WinEventSubscription _minimizeHook;
    private readonly BackgroundWinEventPump.WinEventSubscription _foregroundHook;
    private nint _minimized;
    private long _minimizedAt;
    private uint? _inputAtMinimize;

    /// <param name="autoHideEnabled">True while NorroTia's plain auto-hide (not a full hide) runs.</param>
    /// <param name="hasAttentionFlash">True while a window asks for attention.</param>
    internal TaskbarPassiveFocus(Func<bool> autoHideEnabled, Func<bool> hasAttentionFlash)
    {
        _autoHideEnabled = autoHideEnabled;
        _hasAttentionFlash = hasAttentionFlash;
        // Minimize events arrive on the background pump thread and are posted to the UI
        // dispatcher, so the recorded fields are only touched there. Only top-level windows are
        // recorded.
        _minimizeHook = BackgroundWinEventPump.Shared.Subscribe(NativeMethods.EVENT_SYSTEM_MINIMIZESTART, NativeMethods.EVENT_SYSTEM_MINIMIZESTART,
            e => BackgroundWinEventPump.IsTopLevelWindowEvent(e), e => _dispatcher.BeginInvoke(() => OnMinimized(e.Window)));
        // The event's window is not used: OnForeground reads the foreground when it runs on the
        // dispatcher, which may have moved on since. Events with a zero window are dropped.
        _foregroundHook = BackgroundWinEventPump.Shared.Subscribe(NativeMethods.EventSystemForeground, NativeMethods.EventSystemForeground,
            e => e.Window != 0, _ => _dispatcher.BeginInvoke(OnForeground));
    }

    private void OnMinimized(nint window)
    {
        var isShell = ShellSurfaceWindows.IsShellSurface(ShellSurfaceNativeMethods.ClassNameOf(window));
        if (!TaskbarPassiveFocusRules.ShouldRecordMinimize(isShell, IsPointerNearTaskbar())) return;
        _minimized = window;
        _minimizedAt = Environment.TickCount64;
        // Compared in OnForeground. Any change in the last-input tick since the minimize is passed
        // to the rules as input by the user.
        _inputAtMinimize = ShellSurfaceNativeMethods.GetLastInputTick();
    }

    private void OnForeground()
    {
        // A zero handle means no minimize is pending, either none was recorded or the last one was
        // already handled.
        if (_minimized == 0) return;
        var foreground = DockNativeMethods.GetForegroundWindow();
        var input = new TaskbarPassiveFocusInput(
            ShellSurfaceWindows.IsTaskbar(ShellSurfaceNativeMethods.ClassNameOf(foreground)),
            _autoHideEnabled() && TaskbarAdapter.GetAutoHide(),
            Environment.TickCount64 - _minimizedAt,
            NativeMethods.IsIconic(_minimized),
            ShellSurfaceNativeMethods.GetLastInputTick() != _inputAtMinimize,
            HasVisibleApplicationWindow(),
            IsPointerNearTaskbar(),
            ShellSurfaceNativeMethods.HasHeldModifier(),
            ShellSurfaceNativeMethods.IsAnyMouseButtonPressed(),
            _hasAttentionFlash(),
            ShellSurfaceNativeMethods.IsSystemMenuForeground());
        if (!TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(input)) return;
        // Cleared before switching so one minimize restores the desktop at most once. The
        // desktop's own foreground event then stops at the check above.
        _minimized = 0;
        var desktop = DockNativeMethods.GetShellWindow();
        // With no shell desktop window, nothing is done, but the recorded minimize is still
        // dropped.
        if (desktop != 0) DockNativeMethods.SetForegroundWindow(desktop);
    }

    private static bool IsPointerNearTaskbar()
    {
        if (!DockNativeMethods.GetCursorPos(out var cursor)) return false;
        var monitors = MonitorCatalog.GetAll();
        foreach (var bar in TaskbarAdapter.FindTaskbars())
        {
            if (!DockNativeMethods.GetWindowRect(bar, out var rect)) continue;
            var bounds = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
            // A taskbar that touches no known monitor cannot be placed and is skipped.
            if (monitors.FirstOrDefault(monitor => monitor.Bounds.Intersects(bounds)) is not { } screen) continue;
            // When the docked edge cannot be inferred from the bounds, the bottom edge is assumed.
            var edge = TaskbarLayoutRules.InferDockedEdge(bounds, screen.Bounds) ?? DockEdge.Bottom;
            if (TaskbarPassiveFocusRules.IsPointerNearTaskbarOrEdge(cursor.X, cursor.Y, bounds, screen.Bounds, edge))
                return true;
        }
        return false;
    }

    /// <summary>A shown, not minimized, unowned app window of another process that is no shell surface.</summary>
    private static bool HasVisibleApplicationWindow()
    {
        var found = false;
        var own = (uint)Environment.ProcessId;
        NativeMethods.EnumWindows((window, _) =>
        {
            found = NativeMethods.IsWindowVisible(window)
                && !NativeMethods.IsIconic(window)
                && !NativeMethods.IsWindowCloaked(window)
                && (NativeMethods.GetExStyleOf(window) & NativeMethods.WS_EX_TOOLWINDOW) == 0
                && NativeMethods.GetWindow(window, NativeMethods.GwOwner) == 0
                && TaskbarFullHideWindows.PidOf(window) != own
                && !ShellSurfaceWindows.IsShellSurface(ShellSurfaceNativeMethods.ClassNameOf(window));
            // Returning false stops the enumeration at the first match, so found stays true.
            return !found;
        }, 0);
        return found;
    }

    public void Dispose()
    {
        _minimizeHook.Dispose();
        _foregroundHook.Dispose();
    }
}
