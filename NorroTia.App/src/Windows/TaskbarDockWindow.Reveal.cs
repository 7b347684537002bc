using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// Smart hide (<see cref="DockVisibilityMode.AutoHide"/>): the dock steps aside while a window
/// covers it or is maximized on its monitor, and comes back while the pointer is at the edge
/// (<see cref="DockEdgeReveal.EdgeStrip"/>) and stays while it is on the dock
/// (<see cref="DockEdgeReveal.Zone"/>).
/// </summary>
internal sealed partial class TaskbarDockWindow
{
    /// <summary>How deep, inside the dock's outer edge, the strip that calls it back reaches.</summary>
    private const int EdgeStripPixels = 2;
    private static readonly TimeSpan RevealPollInterval = TimeSpan.FromMilliseconds(150);

    private DispatcherTimer? _revealTimer;
    private DockEdgeReveal _reveal;
    private bool _covered;

    /// <summary>The pointer is watched only while the dock hides itself by its mode, or stands open from its handle.</summary>
    private void UpdateRevealWatch()
    {
        bool watch = (_mode == DockVisibilityMode.AutoHide || (_mode == DockVisibilityMode.Hidden && _handleOpen)) && !_closed;
        if (!watch)
        {
            _revealTimer?.Stop();
            _reveal = DockEdgeReveal.None;
            return;
        }
        _revealTimer ??= new DispatcherTimer(RevealPollInterval, DispatcherPriority.Background, (_, _) => OnRevealTick(), Dispatcher);
        _revealTimer.Start();
    }

    private void OnRevealTick()
    {
        if (_closed || _monitor is not { } monitor || _surfaceBounds is not { } surface) return;
        DockNativeMethods.GetCursorPos(out var pointer);
        if (_mode == DockVisibilityMode.Hidden)
        {
            // The dock opened from its handle folds back once the pointer leaves both (its menu aside);
            // the dock's window holds the room its magnified icons grow into.
            if (_handleOpen && !_travelling && _menu is not { IsOpen: true } && _handleBounds is { } handle
                && !Contains(DockMorphMotion.TravelBounds(_windowBounds ?? surface, handle), pointer.X, pointer.Y))
            {
                _handleOpen = false;
                UpdateRevealWatch();
                UpdatePresence();
            }
            return;
        }
        _reveal = ResolveEdgeReveal(pointer.X, pointer.Y, monitor.Bounds, surface);
        // Windows that moved over the dock or away from it are seen here too.
        UpdatePresence();
    }

    /// <summary>
    /// The pointer in the strip between the dock's outer edge and the monitor's edge calls the dock
    /// back; the pointer on the shown dock, or on its magnified icons above it, keeps it.
    /// </summary>
    private DockEdgeReveal ResolveEdgeReveal(int x, int y, PixelRect monitor, PixelRect surface)
    {
        var strip = _edge switch
        {
            DockEdge.Left => surface with { Left = monitor.Left, Right = surface.Left + EdgeStripPixels },
            DockEdge.Right => surface with { Left = surface.Right - EdgeStripPixels, Right = monitor.Right },
            _ => surface with { Top = surface.Bottom - EdgeStripPixels, Bottom = monitor.Bottom },
        };
        if (Contains(strip, x, y)) return DockEdgeReveal.EdgeStrip;
        return !_away && Contains(_windowBounds ?? surface, x, y) ? DockEdgeReveal.Zone : DockEdgeReveal.None;
    }

    private static bool Contains(PixelRect rect, int x, int y) =>
        x >= rect.Left && x < rect.Right && y >= rect.Top && y < rect.Bottom;

    /// <summary>
    /// Whether a window covers the dock or is maximized on its monitor, for smart hide. A menu,
    /// tooltip or other short-lived popup in front, and the dock's own open menu, leave the answer
    /// as it was.
    /// </summary>
    private bool IsCoveredForSmartHide(MonitorSnapshot monitor)
    {
        if (_reveal != DockEdgeReveal.None || _surfaceBounds is not { } surface) return false;
        if (_menu is { IsOpen: true }) return _covered;
        nint foreground = DockNativeMethods.GetForegroundWindow();
        if (foreground != 0 && foreground != _handle
            && TransientForegroundResolver.IsTransientPopupWindow(foreground, ShellSurfaceNativeMethods.ClassNameOf(foreground)))
            return _covered;
        return TransientForegroundResolver.TryFindCoveringWindowOnMonitor(
            monitor.MonitorHandle, surface, _handle, out _, out _, out _);
    }
}
