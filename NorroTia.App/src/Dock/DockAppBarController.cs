using System.Runtime.InteropServices;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

internal static class DockAppBarController
{
    // SHAppBarMessage messages; the ABE_* edge values are DockEdge's own (Left 0, Top 1, Right 2, Bottom 3).
    private const uint AppBarNew = 0x00000000;
    private const uint AppBarRemove = 0x00000001;
    private const uint AppBarQueryPosition = 0x00000002;
    private const uint AppBarSetPosition = 0x00000003;
    private const uint AppBarWindowPosChanged = 0x00000009;

    /// <summary>WM_APP-based message the shell sends the registered window; wParam 1 is ABN_POSCHANGED.</summary>
    internal const uint CallbackMessage = 0x8000 + 0x4E;
    internal const nint PositionChanged = 1;

    /// <summary>
    /// The monitor's working area as the system reports it now, after app bars (the dock, the
    /// top bar, the taskbar) have claimed their edges. A stale handle is looked up again by device
    /// name; null when the monitor is gone.
    /// </summary>
    internal static PixelRect? GetLiveWorkingArea(MonitorSnapshot monitor)
    {
        if (MonitorCatalog.TryGetWorkingArea(monitor.MonitorHandle) is { } live)
            return live;
        return MonitorCatalog.GetAll()
            .FirstOrDefault(candidate => string.Equals(
                candidate.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase))
            ?.WorkingArea;
    }

    /// <summary>Registers the window as an app bar (with <see cref="CallbackMessage"/>) or removes it.</summary>
    internal static bool Send(AppBarMessage message, nint window)
    {
        var data = Data(window);
        data.CallbackMessage = CallbackMessage;
        return TaskbarNativeMethods.SHAppBarMessage(
            message == AppBarMessage.Register ? AppBarNew : AppBarRemove, ref data) != 0;
    }

    /// <summary>Tells the shell that the registered window moved or changed size (ABM_WINDOWPOSCHANGED).</summary>
    internal static void NotifyWindowPosChanged(nint window)
    {
        var data = Data(window);
        TaskbarNativeMethods.SHAppBarMessage(AppBarWindowPosChanged, ref data);
    }

    /// <summary>
    /// Claims a strip of the given thickness along the monitor's edge. The shell moves the strip
    /// off bars that hold the edge already (the taskbar); the strip it grants is returned.
    /// </summary>
    internal static PixelRect Reserve(nint window, DockEdge edge, PixelRect monitor, int thickness)
    {
        var data = Data(window);
        data.Edge = (uint)edge;
        data.Bounds = ToNative(monitor);
        // The strip is proposed at the thickness; the query moves its outer side off other bars,
        // and the inner side then follows at the same thickness.
        void Fit()
        {
            switch (edge)
            {
                case DockEdge.Left: data.Bounds.Right = data.Bounds.Left + thickness; break;
                case DockEdge.Right: data.Bounds.Left = data.Bounds.Right - thickness; break;
                default: data.Bounds.Top = data.Bounds.Bottom - thickness; break;
            }
        }
        Fit();
        TaskbarNativeMethods.SHAppBarMessage(AppBarQueryPosition, ref data);
        Fit();
        TaskbarNativeMethods.SHAppBarMessage(AppBarSetPosition, ref data);
        return new PixelRect(data.Bounds.Left, data.Bounds.Top, data.Bounds.Right, data.Bounds.Bottom);
    }

    private static TaskbarNativeMethods.AppBarData Data(nint window) => new()
    {
        Size = (uint)Marshal.SizeOf<TaskbarNativeMethods.AppBarData>(),
        Window = window,
    };

    private static DockNativeMethods.NativeRect ToNative(PixelRect rect) => new()
    {
        Left = rect.Left,
        Top = rect.Top,
        Right = rect.Right,
        Bottom = rect.Bottom,
    };
}
