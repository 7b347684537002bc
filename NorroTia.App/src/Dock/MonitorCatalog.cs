/*
 * Queries Win32 for monitor geometry: the work area of one monitor handle, or a snapshot of every
 * display with bounds, work area, primary flag and DPI. Snapshots are sorted primary first, then
 * by left edge, then by top edge.
 */
using System.Runtime.InteropServices;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>Native monitor discovery.</summary>
internal static class MonitorCatalog
{
    /// <summary>
    /// Size must hold the structure's byte size for GetMonitorInfoW to accept it; a zero handle or
    /// a failed call yields null.
    /// </summary>
    internal static PixelRect? TryGetWorkingArea(nint monitor)
    {
        DockNativeMethods.MonitorInfo information = new()
        {
            Size = (uint)Marshal.SizeOf<DockNativeMethods.MonitorInfo>(),
            DeviceName = string.Empty
        };
        return monitor == 0 ||
            !DockNativeMethods.GetMonitorInfoW(monitor, ref information)
            ? null
            : ToPixelRect(information.WorkArea);
    }

    internal static IReadOnlyList<MonitorSnapshot> GetAll()
    {
        List<MonitorSnapshot> monitors = [];
        // Zero device context and clip rectangle enumerate all monitors, and the callback runs
        // during this call, so the list is complete before sorting.
        DockNativeMethods.EnumDisplayMonitors(
            0, 0, (nint monitor, nint _, ref DockNativeMethods.NativeRect _, nint _) =>
            {
                DockNativeMethods.MonitorInfo information = new()
                {
                    Size = (uint)Marshal.SizeOf<DockNativeMethods.MonitorInfo>(),
                    DeviceName = string.Empty
                };
                // A monitor whose info cannot be read is skipped, and returning true keeps
                // enumeration going.
                if (!DockNativeMethods.GetMonitorInfoW(monitor, ref information))
                {
                    return true;
                }

                // Bit 1 of Flags is the Win32 primary-monitor flag.
                monitors.Add(new MonitorSnapshot(monitor,
                    information.DeviceName,
                    ToPixelRect(information.Monitor),
                    ToPixelRect(information.WorkArea),
                    (information.Flags & 1) != 0,
                    GetDpi(monitor)));
                return true;
            }, 0);
        return [.. monitors.OrderByDescending(screen => screen.IsPrimary)
            .ThenBy(screen => screen.Bounds.Left)
            .ThenBy(screen => screen.Bounds.Top)];
    }

    /// <summary>
    /// Requests effective DPI (type 0) and falls back to 96 when the handle is zero, the call fails
    /// or it reports zero.
    /// </summary>
    private static uint GetDpi(nint monitor)
    {
        return monitor != 0 &&
            DockNativeMethods.GetDpiForMonitor(
                monitor, 0, out uint x, out _) == 0 && x > 0
            ? x
            : 96u;
    }

    /// <summary>
    /// Right and Bottom are kept as edges, not converted to width and height.
    /// </summary>
    private static PixelRect ToPixelRect(
        DockNativeMethods.NativeRect rectangle)
    {
        return new PixelRect(
            rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom);
    }
}
