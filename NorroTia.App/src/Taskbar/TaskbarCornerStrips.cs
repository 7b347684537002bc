using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

/// <summary>
/// Corner reveal: while the taskbar is auto-hidden or fully hidden, a thin window that takes the
/// pointer covers the bottom edge of each monitor with a bottom taskbar, as
/// <see cref="TaskbarCornerRules.StripForMode"/> gives it, so the taskbar comes up only where the
/// edge stays open. A strip steps aside while its taskbar is expanded and is put back where it
/// belongs when something moved it. A monitor with a full-screen window in front gets no strip
/// (<see cref="TaskbarCornerRules.ShouldSuspendForFullScreen"/>, through the full-screen watcher).
/// </summary>
internal sealed class TaskbarCornerStrips : IDisposable
{
    private const uint GwHwndPrev = 3;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly List<HwndSource> _strips = [];
    private readonly Func<nint, bool> _fullScreenOnMonitor;
    private TaskbarEdgeRevealMode _mode;

    internal TaskbarCornerStrips(Func<nint, bool> fullScreenOnMonitor)
    {
        _fullScreenOnMonitor = fullScreenOnMonitor;
        _timer.Tick += (_, _) => Update();
    }

    /// <summary>Turns the strips on or off; the timer follows the taskbars while they are on.</summary>
    internal void Apply(bool active, TaskbarEdgeRevealMode mode)
    {
        _mode = mode;
        if (active)
        {
            _timer.Start();
            Update();
            return;
        }
        _timer.Stop();
        foreach (var strip in _strips)
            DockNativeMethods.ShowWindowAsync(strip.Handle, DockNativeMethods.ShowHide);
    }

    private void Update()
    {
        var bars = new List<(nint Window, PixelRect Bounds)>();
        foreach (var bar in TaskbarAdapter.FindTaskbars())
            if (DockNativeMethods.GetWindowRect(bar, out var rect))
                bars.Add((bar, new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom)));
        var used = 0;
        foreach (var monitor in MonitorCatalog.GetAll())
        {
            if (bars.FirstOrDefault(bar => TaskbarCornerRules.IsBottomTaskbarOnMonitor(bar.Bounds, monitor.Bounds)) is not { Bounds: { Width: > 0 } taskbar } found)
                continue;
            // A collapsed taskbar's visible rows give the strip's thickness.
            var strip = TaskbarCornerRules.StripForMode(monitor.Bounds, monitor.Dpi, _mode, monitor.Bounds.Bottom - taskbar.Top);
            if (strip is not { } bounds || TaskbarCornerRules.IsBottomTaskbarExpanded(taskbar, bounds)
                || _fullScreenOnMonitor(monitor.MonitorHandle))
                continue;
            if (used == _strips.Count)
                _strips.Add(CreateStrip());
            Place(_strips[used++].Handle, bounds, found.Window);
        }
        for (var index = used; index < _strips.Count; index++)
            DockNativeMethods.ShowWindowAsync(_strips[index].Handle, DockNativeMethods.ShowHide);
    }

    private static void Place(nint strip, PixelRect bounds, nint taskbar)
    {
        if (NativeMethods.IsWindowVisible(strip)
            && DockNativeMethods.GetWindowRect(strip, out var rect)
            && !TaskbarCornerRules.NeedsGeometryRestore(new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom), bounds))
            return;
        // Just above the taskbar, which is topmost too, so the pointer meets the strip first; not
        // above the whole band, where it would take the bottom edge from the dock standing there.
        var above = NativeMethods.GetWindow(taskbar, GwHwndPrev);
        NativeMethods.SetWindowPos(strip, above == 0 ? NativeMethods.HwndTopmost : above, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            NativeMethods.SwpNoActivate | NativeMethods.SwpShowWindow | (above == strip ? NativeMethods.SwpNoZOrder : 0));
    }

    /// <summary>
    /// A tool window that never activates, nearly transparent: a layered window takes the pointer
    /// wherever its alpha is not zero.
    /// </summary>
    private static HwndSource CreateStrip() => new(new HwndSourceParameters("NorroTia.TaskbarCornerStrip")
    {
        WindowStyle = unchecked((int)NativeMethods.WsPopup),
        ExtendedWindowStyle = (int)(NativeMethods.WsExToolWindow | NativeMethods.WsExNoActivate | NativeMethods.WsExTopMost),
        UsesPerPixelTransparency = true,
        Width = 1,
        Height = 1,
    })
    {
        RootVisual = new Border { Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)) },
    };

    public void Dispose()
    {
        _timer.Stop();
        foreach (var strip in _strips)
            strip.Dispose();
        _strips.Clear();
    }
}
