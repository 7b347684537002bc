/*
 * Builds the list of attached monitors, each with a stable identity key, a hardware id and a
 * display label, by matching each GDI monitor to the display paths behind it. ResolveConnected
 * takes the monitors from MonitorCatalog and looks up each one's targets in the QueryDisplayConfig
 * result keyed by GDI device name. When a device name is not found there, it falls back to
 * EnumDisplayDevices. A source with several targets is marked ambiguous, and device paths are
 * counted to detect sharing. Only a monitor with a single, unambiguous and unshared device path
 * gets that path as its key; the others keep their device name. The remaining members answer
 * overlap, monitor-count and connection questions.
 */
using System.Runtime.InteropServices;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>
/// Gives every attached monitor a key that survives restarts and display renumbering: its device
/// interface path from the display configuration. A monitor whose path is unknown or shared (clone
/// mode) falls back to its GDI device name and is not a persistent identity.
/// </summary>
internal static class MonitorIdentityResolver
{
    /// <summary>
    /// Only active paths are queried. The status values are the Win32 success and
    /// insufficient-buffer codes.
    /// </summary>
    private const uint QdcOnlyActivePaths = 0x00000002;
    private const int ErrorSuccess = 0;
    private const int ErrorInsufficientBuffer = 122;
    private const uint DeviceInfoGetSourceName = 1;
    private const uint DeviceInfoGetTargetName = 2;
    private const uint OutputTechnologyIndirectVirtual = 17;
    private const uint EddGetDeviceInterfaceName = 0x00000001;
    private const uint DisplayDeviceActive = 0x00000001;
    /// <summary>
    /// GetSystemMetrics index for the number of display monitors.
    /// </summary>
    private const int SmCMonitors = 80;

    internal static IReadOnlyList<ResolvedMonitor> ResolveConnected()
    {
        IReadOnlyList<MonitorSnapshot> monitors = MonitorCatalog.GetAll();
        Dictionary<string, List<MonitorHardwareInfo>> bySource = ReadDisplayConfig();
        var hardware = new MonitorHardwareInfo?[monitors.Count];
        for (int i = 0; i < monitors.Count; i++)
        {
            // A device name missing from the display configuration, including when that query
            // failed, falls back to EnumDisplayDevices for that source.
            hardware[i] = SelectHardware(
                bySource.TryGetValue(monitors[i].DeviceName, out var targets) ? targets : ReadDisplayDevices(monitors[i].DeviceName));
        }

        // A path reported for two monitors cannot tell them apart.
        var pathCounts = hardware
            .Where(info => info is { IsAmbiguous: false } && info.DevicePath.Length > 0)
            .GroupBy(info => info!.DevicePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        // Built in the same order as monitors, so index i refers to the same monitor in hardware
        // and in resolved.
        var resolved = new List<ResolvedMonitor>(monitors.Count);
        for (int i = 0; i < monitors.Count; i++)
        {
            MonitorSnapshot monitor = monitors[i];
            MonitorHardwareInfo? info = hardware[i];
            // Persistent only when the path is non-empty, the source had one target, and no other
            // monitor reported the same path. pathCounts holds every path meeting the first two
            // conditions, so the lookup cannot miss. Two monitors reporting one path give a count
            // of 2, and both fall back to their device names.
            bool persistent = info is { IsAmbiguous: false, DevicePath.Length: > 0 }
                && pathCounts[info.DevicePath] == 1;
            string friendlyName = info?.FriendlyName.Trim() ?? string.Empty;
            // The digits at the end of the device name give the index; otherwise the list position
            // plus one is used. "\\.\DISPLAY2" gives 2, and a name without digits at position 0
            // gives 1.
            int displayIndex = ParseDisplayIndex(monitor.DeviceName) ?? i + 1;
            // The label is a fixed prefix and the index, followed by the friendly name when one is
            // known.
            string label = friendlyName.Length > 0
                ? $"显示器 {displayIndex} · {friendlyName}"
                : $"显示器 {displayIndex}";
            // The key is the device path when persistent and the GDI device name otherwise.
            // LegacyDeviceKey keeps whatever path was found, even an ambiguous or shared one.
            resolved.Add(new ResolvedMonitor(
                persistent ? info!.DevicePath : monitor.DeviceName,
                HardwareIdOf(info?.DevicePath),
                monitor.DeviceName,
                friendlyName,
                label,
                displayIndex,
                monitor.MonitorHandle,
                monitor.Bounds,
                monitor.WorkingArea,
                monitor.IsPrimary,
                monitor.Dpi)
            {
                IdentityKind = persistent ? MonitorIdentityKind.DeviceInterfacePath : MonitorIdentityKind.DeviceName,
                LegacyDeviceKey = info?.DevicePath ?? string.Empty,
            });
        }

        return resolved;
    }

    /// <summary>The monitor that overlaps the rectangle most, or null when none overlaps it.</summary>
    internal static ResolvedMonitor? FindByBounds(IReadOnlyList<ResolvedMonitor> monitors, PixelRect bounds)
    {
        ResolvedMonitor? best = null;
        long bestArea = 0;
        foreach (var monitor in monitors)
        {
            // The overlap is computed in long so that extreme coordinates cannot overflow. A
            // rectangle 0..100 × 0..50 over a monitor 60..1980 × 0..1080 overlaps 40 × 50 = 2000.
            long width = Math.Min(bounds.Right, monitor.Bounds.Right) - (long)Math.Max(bounds.Left, monitor.Bounds.Left);
            long height = Math.Min(bounds.Bottom, monitor.Bounds.Bottom) - (long)Math.Max(bounds.Top, monitor.Bounds.Top);
            if (width <= 0 || height <= 0) continue;
            long area = width * height;
            // The comparison is strictly greater, so on equal overlap the earlier monitor wins,
            // and a zero-area rectangle finds none.
            if (area > bestArea)
            {
                best = monitor;
                bestArea = area;
            }
        }

        return best;
    }

    internal static bool HasMultipleMonitors() => TaskbarNativeMethods.GetSystemMetrics(SmCMonitors) > 1;

    internal static bool IsDeviceConnected(string? deviceName) =>
        !string.IsNullOrWhiteSpace(deviceName)
        && MonitorCatalog.GetAll().Any(monitor =>
            string.Equals(monitor.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// No targets give null, one target is used as it is, and several targets keep the first with
    /// IsAmbiguous set, which later rules out a persistent key.
    /// </summary>
    private static MonitorHardwareInfo? SelectHardware(List<MonitorHardwareInfo> targets) => targets.Count switch
    {
        0 => null,
        1 => targets[0],
        // Clone mode: one desktop area shows on several monitors.
        _ => targets[0] with { IsAmbiguous = true },
    };

    /// <summary>"\\?\DISPLAY#GSM5B08#5&amp;…#{…}" gives "MONITOR\GSM5B08".</summary>
    private static string HardwareIdOf(string? devicePath)
    {
        // The second '#'-separated part is the hardware id. Fewer than two parts, or an empty
        // second part, give an empty string.
        if (string.IsNullOrWhiteSpace(devicePath)) return string.Empty;
        string[] parts = devicePath.Split('#');
        return parts.Length >= 2 && parts[1].Length > 0 ? @"MONITOR\" + parts[1] : string.Empty;
    }

    private static int? ParseDisplayIndex(string deviceName)
    {
        // Walks back over the trailing ASCII digits. A zero, an empty run or a run too long to
        // parse gives null.
        int end = deviceName.Length;
        int start = end;
        while (start > 0 && char.IsAsciiDigit(deviceName[start - 1])) start--;
        return start < end && int.TryParse(deviceName.AsSpan(start, end - start), out int index) && index > 0
            ? index
            : null;
    }

    /// <summary>Active display paths keyed by GDI device name, each with its target monitor.</summary>
    private static Dictionary<string, List<MonitorHardwareInfo>> ReadDisplayConfig()
    {
        var result = new Dictionary<string, List<MonitorHardwareInfo>>(StringComparer.OrdinalIgnoreCase);
        DisplayConfigPathInfo[] paths = [];
        uint pathCount = 0;
        try
        {
            // The topology can change between the size query and the read; a few retries cover it.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The sizes are read again on every attempt, because counts from an earlier
                // attempt may no longer fit.
                if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out pathCount, out uint modeCount) != ErrorSuccess)
                    return result;
                paths = new DisplayConfigPathInfo[pathCount];
                var modes = new DisplayConfigModeInfo[modeCount];
                int status = QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0);
                if (status == ErrorSuccess) break;
                // Only the insufficient-buffer status is retried. Any other failure, or a third
                // failure, returns the still-empty result.
                if (status != ErrorInsufficientBuffer || attempt == 2) return result;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return result;
        }

        // QueryDisplayConfig sets pathCount to the number of paths it filled, and the array length
        // also bounds the loop.
        for (int i = 0; i < pathCount && i < paths.Length; i++)
        {
            // Each path needs two requests: the source name supplies the GDI device name that keys
            // the result, and the target name supplies the monitor's friendly name, device path
            // and output technology.
            var source = new DisplayConfigSourceDeviceName
            {
                Header = new DisplayConfigDeviceInfoHeader
                {
                    Type = DeviceInfoGetSourceName,
                    Size = (uint)Marshal.SizeOf<DisplayConfigSourceDeviceName>(),
                    AdapterId = paths[i].SourceAdapterId,
                    Id = paths[i].SourceId,
                },
            };
            var target = new DisplayConfigTargetDeviceName
            {
                Header = new DisplayConfigDeviceInfoHeader
                {
                    Type = DeviceInfoGetTargetName,
                    Size = (uint)Marshal.SizeOf<DisplayConfigTargetDeviceName>(),
                    AdapterId = paths[i].TargetAdapterId,
                    Id = paths[i].TargetId,
                },
            };
            // A path whose source or target lookup fails, or whose source has no GDI name, is
            // skipped.
            if (DisplayConfigGetDeviceInfo(ref source) != ErrorSuccess
                || DisplayConfigGetDeviceInfo(ref target) != ErrorSuccess
                || string.IsNullOrEmpty(source.ViewGdiDeviceName))
            {
                continue;
            }

            // Several paths that share one source collect in one list, which SelectHardware then
            // marks as ambiguous.
            if (!result.TryGetValue(source.ViewGdiDeviceName, out var list))
                result[source.ViewGdiDeviceName] = list = [];
            list.Add(new MonitorHardwareInfo(
                target.MonitorDevicePath ?? string.Empty,
                target.MonitorFriendlyDeviceName ?? string.Empty,
                paths[i].TargetId,
                IsVirtual: target.OutputTechnology == OutputTechnologyIndirectVirtual));
        }

        return result;
    }

    /// <summary>Fallback through EnumDisplayDevices: the active monitors on one display source.</summary>
    private static List<MonitorHardwareInfo> ReadDisplayDevices(string deviceName)
    {
        var result = new List<MonitorHardwareInfo>();
        var device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        // Given a device name, EnumDisplayDevicesW enumerates that source's monitors. The flag
        // makes DeviceId a device interface path, the same form as the display-config path.
        for (uint index = 0; EnumDisplayDevicesW(deviceName, index, ref device, EddGetDeviceInterfaceName); index++)
        {
            if ((device.StateFlags & DisplayDeviceActive) != 0)
                result.Add(new MonitorHardwareInfo(device.DeviceId ?? string.Empty, device.DeviceString ?? string.Empty));
            // The struct is reset with its Size each round, so no string from the previous monitor
            // carries over.
            device = new DisplayDevice { Size = (uint)Marshal.SizeOf<DisplayDevice>() };
        }

        return result;
    }

    /// <summary>
    /// Adapter identifier, copied from each path into the device-info request headers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO flattened: source info, target info, flags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigPathInfo
    {
        public Luid SourceAdapterId;
        public uint SourceId;
        public uint SourceModeInfoIdx;
        public uint SourceStatusFlags;
        public Luid TargetAdapterId;
        public uint TargetId;
        public uint TargetModeInfoIdx;
        public uint OutputTechnology;
        public uint Rotation;
        public uint Scaling;
        public uint RefreshRateNumerator;
        public uint RefreshRateDenominator;
        public uint ScanLineOrdering;
        public int TargetAvailable;
        public uint TargetStatusFlags;
        public uint Flags;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO; only its size matters here.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DisplayConfigModeInfo
    {
        public uint InfoType;
        public uint Id;
        public Luid AdapterId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DisplayConfigDeviceInfoHeader
    {
        public uint Type;
        public uint Size;
        public Luid AdapterId;
        public uint Id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string ViewGdiDeviceName;
    }

    /// <summary>
    /// The field order and the inline string lengths reproduce the native target-name struct, whose
    /// size is passed in the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public uint Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount,
        [Out] DisplayConfigPathInfo[] paths, ref uint modeCount,
        [Out] DisplayConfigModeInfo[] modes, nint currentTopologyId);

    /// <summary>
    /// Two overloads of one entry point, one for each request struct, so each call marshals the
    /// right layout.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDeviceName request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetDeviceName request);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevicesW(string deviceName, uint deviceIndex, ref DisplayDevice device, uint flags);
}
