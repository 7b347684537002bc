using NorroTia.App.Interop;
using NorroTia.App.Taskbar;
using NorroTia.Core.Dock;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Services;

/// <summary>
/// Keeps NorroTia's surfaces clear of the native taskbar. An auto-hidden taskbar leaves the work
/// area whole, yet covers its edge when it slides in; its expanded size is remembered per bar
/// whenever it is seen expanded, and work areas are shrunk by it. While full hide owns the
/// taskbars they never slide in, so nothing is avoided.
/// </summary>
internal static class TaskbarEdgeGuard
{
    private static readonly object Gate = new();
    private static readonly Dictionary<nint, (PixelRect Monitor, DockEdge Edge, int Thickness)> Layouts = [];
    private static volatile bool _fullHideOwnsTaskbars;

    /// <summary>
    /// True while taskbar full hide holds the taskbars; the taskbars are then hidden and their
    /// edges need no avoiding.
    /// </summary>
    internal static bool FullHideOwnsTaskbars
    {
        get => _fullHideOwnsTaskbars;
        set => _fullHideOwnsTaskbars = value;
    }

    /// <summary>
    /// Forgets every remembered taskbar layout, after the taskbars were hidden, restored or moved.
    /// </summary>
    internal static void InvalidateNativeTaskbarLayouts()
    {
        lock (Gate) Layouts.Clear();
    }

    /// <summary>
    /// The work area less the space a native taskbar on this monitor covers when expanded.
    /// </summary>
    internal static PixelRect AvoidNativeTaskbar(PixelRect workArea, PixelRect monitor)
    {
        if (FullHideOwnsTaskbars || !monitor.HasArea) return workArea;
        var result = workArea;
        foreach (var bar in TaskbarAdapter.FindTaskbars())
        {
            if (!NativeMethods.IsWindowVisible(bar) || !DockNativeMethods.GetWindowRect(bar, out var bounds)) continue;
            var rect = new PixelRect(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            if (!rect.Intersects(monitor)) continue;
            if ((TaskbarLayoutRules.GetEdge(rect, monitor, workArea) ?? TaskbarLayoutRules.InferDockedEdge(rect, monitor))
                is not { } edge) continue;
            PixelRect avoid;
            lock (Gate)
            {
                if (!TaskbarLayoutRules.IsCollapsedAutoHideTaskbar(rect, monitor, edge))
                {
                    Layouts[bar] = (monitor, edge, Thickness(rect, monitor, edge));
                    avoid = rect;
                }
                else if (Layouts.TryGetValue(bar, out var known) && known.Monitor == monitor && known.Edge == edge)
                {
                    avoid = Expanded(monitor, edge, known.Thickness);
                }
                else
                {
                    // A collapsed bar never seen expanded has no known size.
                    continue;
                }
            }
            result = TaskbarLayoutRules.AvoidTaskbar(result, monitor, avoid, edge);
        }
        return result;
    }

    private static int Thickness(PixelRect bar, PixelRect monitor, DockEdge edge) => edge switch
    {
        DockEdge.Top => bar.Bottom - monitor.Top,
        DockEdge.Left => bar.Right - monitor.Left,
        DockEdge.Right => monitor.Right - bar.Left,
        _ => monitor.Bottom - bar.Top,
    };

    private static PixelRect Expanded(PixelRect monitor, DockEdge edge, int thickness) => edge switch
    {
        DockEdge.Top => monitor with { Bottom = monitor.Top + thickness },
        DockEdge.Left => monitor with { Right = monitor.Left + thickness },
        DockEdge.Right => monitor with { Left = monitor.Right - thickness },
        _ => monitor with { Top = monitor.Bottom - thickness },
    };
}
