using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

internal static class DockAppBarController
{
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
}
