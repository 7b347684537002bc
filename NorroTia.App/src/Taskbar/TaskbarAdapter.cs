using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NorroTia.App.Interop;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

/// <summary>
/// The live taskbar operations behind <see cref="TaskbarPlatformOps"/>: the appbar auto-hide
/// state, the taskbar's identity and responsiveness, the system transparency setting, the
/// environment facts the compatibility rules need, and the taskbars' accent policy.
/// </summary>
internal static class TaskbarAdapter
{
    private const string PrimaryClass = "Shell_TrayWnd";
    private const string SecondaryClass = "Shell_SecondaryTrayWnd";
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const int AutoHideFlag = 0x1;
    private const int RemoteSessionMetric = 0x1000;
    private const int AccentPolicyAttribute = 19;

    /// <summary>
    /// Running tools that also restyle or move the taskbar, by process name.
    /// </summary>
    private static readonly (string ProcessName, string DisplayName)[] Customizers =
    [
        ("TranslucentTB", "TranslucentTB"),
        ("RoundedTB", "RoundedTB"),
        ("TaskbarX", "TaskbarX"),
        ("TaskbarXI", "TaskbarXI"),
        ("Windhawk", "Windhawk"),
        ("7+ Taskbar Tweaker", "7+ Taskbar Tweaker"),
        ("StartAllBackCfg", "StartAllBack"),
        ("StartIsBackCfg", "StartIsBack"),
        ("SmartTaskbar", "SmartTaskbar"),
    ];

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern nint SendMessageTimeoutW(
        nint window, uint message, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    internal static bool GetAutoHide()
    {
        var (primary, _) = ReadTaskbarIdentity();
        return primary != 0 && (TaskbarFullHideWindows.ReadFlags(primary) & AutoHideFlag) != 0;
    }

    /// <summary>
    /// Turns the taskbar's auto-hide on or off, keeping the other appbar state bits; true when the
    /// state read back matches.
    /// </summary>
    internal static bool SetAutoHide(bool autoHide)
    {
        var (primary, pid) = ReadTaskbarIdentity();
        if (primary == 0) return false;
        var flags = TaskbarFullHideWindows.ReadFlags(primary);
        var wanted = autoHide ? flags | AutoHideFlag : flags & ~AutoHideFlag;
        return TaskbarFullHideWindows.SetFlags(primary, pid, wanted);
    }

    internal static bool HasTaskbarWindow() => NativeMethods.FindWindowExW(0, 0, PrimaryClass, null) != 0;

    /// <summary>
    /// The primary taskbar window and its Explorer process; zeros when there is no taskbar.
    /// </summary>
    internal static (nint hwnd, uint pid) ReadTaskbarIdentity()
    {
        var primary = NativeMethods.FindWindowExW(0, 0, PrimaryClass, null);
        if (primary == 0 || NativeMethods.GetWindowThreadProcessId(primary, out var pid) == 0 || pid == 0) return (0, 0);
        return (primary, pid);
    }

    internal static bool IsTaskbarResponsive()
    {
        var (primary, _) = ReadTaskbarIdentity();
        return primary != 0 && TaskbarFullHideWindows.Responsive(primary);
    }

    internal static bool IsProcessRunning(uint processId)
    {
        if (processId == 0) return false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Windows' "transparency effects" setting; a missing value means the default, which is on.
    /// </summary>
    internal static bool IsSystemTransparencyEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("EnableTransparency") is not int value || value != 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Writes the transparency setting and tells the shell that the colour set changed.
    /// </summary>
    internal static bool TryWriteSystemTransparency(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PersonalizeKey);
            key.SetValue("EnableTransparency", enabled ? 1 : 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
        // WM_SETTINGCHANGE to HWND_BROADCAST with SMTO_ABORTIFHUNG.
        SendMessageTimeoutW(0xFFFF, 0x001A, 0, "ImmersiveColorSet", 0x0002, 1000, out _);
        return IsSystemTransparencyEnabled() == enabled;
    }

    /// <summary>
    /// The environment facts for the compatibility rules. The process scan for competing taskbar
    /// tools runs only when asked for; otherwise none is reported.
    /// </summary>
    internal static TaskbarEnvironment ReadEnvironment(bool scanCustomizers)
    {
        int? revision = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(CurrentVersionKey);
            if (key?.GetValue("UBR") is int ubr) revision = ubr;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return new TaskbarEnvironment(
            Environment.OSVersion.Version.Build,
            System.Windows.SystemParameters.HighContrast,
            TaskbarNativeMethods.GetSystemMetrics(RemoteSessionMetric) != 0,
            IsSystemTransparencyEnabled(),
            scanCustomizers ? FindCompetingCustomizer() : "",
            revision);
    }

    internal static List<nint> FindTaskbars()
    {
        var bars = new List<nint>();
        foreach (var className in new[] { PrimaryClass, SecondaryClass })
        {
            var bar = NativeMethods.FindWindowExW(0, 0, className, null);
            // The walk is bounded so a changing window list cannot loop forever.
            for (var guard = 0; bar != 0 && guard < 16; guard++, bar = NativeMethods.FindWindowExW(0, bar, className, null))
                bars.Add(bar);
        }
        return bars;
    }

    /// <summary>
    /// Applies the accent policy to every taskbar; the error names each bar that refused it.
    /// </summary>
    internal static bool TrySetAccent(IReadOnlyList<nint> taskbars, int accentState, out string? error)
    {
        error = null;
        if (taskbars.Count == 0)
        {
            error = "no taskbar";
            return false;
        }
        var policy = new NativeMethods.AccentPolicy { AccentState = accentState };
        var size = Marshal.SizeOf<NativeMethods.AccentPolicy>();
        var buffer = Marshal.AllocHGlobal(size);
        var failures = new List<string>();
        try
        {
            Marshal.StructureToPtr(policy, buffer, false);
            foreach (var bar in taskbars)
            {
                var data = new NativeMethods.WindowCompositionAttributeData { Attribute = AccentPolicyAttribute, Data = buffer, SizeOfData = size };
                if (!NativeMethods.SetWindowCompositionAttribute(bar, ref data))
                    failures.Add($"0x{bar:X}: {Marshal.GetLastPInvokeError()}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        if (failures.Count == 0) return true;
        error = "accent refused by " + string.Join(", ", failures);
        return false;
    }

    private static string FindCompetingCustomizer()
    {
        foreach (var (processName, displayName) in Customizers)
        {
            var processes = Process.GetProcessesByName(processName);
            var running = processes.Length > 0;
            foreach (var process in processes) process.Dispose();
            if (running) return displayName;
        }
        return "";
    }
}
