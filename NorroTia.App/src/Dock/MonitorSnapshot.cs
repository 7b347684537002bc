using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>One attached monitor as seen by GDI: handle, device name, physical bounds and DPI.</summary>
internal sealed record MonitorSnapshot(
    nint MonitorHandle,
    string DeviceName,
    PixelRect Bounds,
    PixelRect WorkingArea,
    bool IsPrimary,
    uint Dpi);

/// <summary>Where a <see cref="ResolvedMonitor"/>'s key came from.</summary>
internal enum MonitorIdentityKind
{
    /// <summary>The GDI device name (\\.\DISPLAYn), which can move between monitors.</summary>
    DeviceName,

    /// <summary>The monitor's device interface path, stable for the same monitor on the same port.</summary>
    DeviceInterfacePath,
}
