/*
 * Holds a monitor's identity, geometry and DPI, and derives a screen key, scale percentage and a
 * display summary from them; a second record carries hardware lookup results.
 */
using System;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

internal sealed record ResolvedMonitor(
    string MonitorKey,
    string HardwareId,
    string DeviceName,
    string FriendlyName,
    string DisplayLabel,
    int DisplayIndex,
    nint MonitorHandle,
    PixelRect Bounds,
    PixelRect WorkingArea,
    bool IsPrimary,
    uint Dpi)
{
    internal MonitorIdentityKind IdentityKind { get; init; }

    /// <summary>
    /// Only a device-interface-path identity counts as persistent.
    /// </summary>
    internal bool IsPersistentIdentity => IdentityKind == MonitorIdentityKind.DeviceInterfacePath;

    internal string? LegacyScreenKey { get; init; }

    internal string LegacyDeviceKey { get; init; } = string.Empty;

    /// <summary>
    /// The primary monitor gets no key; others prefer the legacy key, falling back to MonitorKey.
    /// </summary>
    internal string? ScreenKey => IsPrimary ? null : LegacyScreenKey ?? MonitorKey;

    /// <summary>
    /// A zero Dpi reads as 100%; 144 dpi gives 150.
    /// </summary>
    internal int ScalePercent => Dpi <= 0 ? 100 : (int)Math.Round(Dpi * 100d / 96d);

    internal string ResolutionSummary => $"{Bounds.Width}×{Bounds.Height} · {ScalePercent}%";
}

internal sealed record MonitorHardwareInfo(string DevicePath, string FriendlyName, uint? TargetId = null, bool IsAmbiguous = false, bool IsVirtual = false);
