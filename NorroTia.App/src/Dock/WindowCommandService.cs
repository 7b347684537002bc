using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using NorroTia.App.Interop;
using NorroTia.App.Tray;
using NorroTia.Core.Dock;
using static NorroTia.App.Interop.DockNativeMethods;

namespace NorroTia.App.Dock;

/// <summary>Window commands issued from the dock, tray panel and search popups.</summary>
internal static class WindowCommandService
{
    private const uint FlashwTray = 0x00000002;
    private const uint FlashwTimerNoForeground = 0x0000000C;
    private static readonly TimeSpan ActivationSettle = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// The first visible, non-minimized dock-eligible top-level window owned by one of the
    /// processes, in Z order; zero when none is shown.
    /// </summary>
    internal static nint FindShownWindow(IReadOnlySet<uint> processIds)
    {
        if (processIds.Count == 0) return 0;
        nint shell = GetShellWindow();
        nint found = 0;
        EnumWindows((window, _) =>
        {
            if (!processIds.Contains(ProcessIdOf(window))
                || IsIconic(window)
                || !WindowCatalog.ShouldInclude(window, shell))
            {
                return true;
            }

            found = window;
            return false;
        }, 0);
        return found;
    }

    /// <summary>The process and every other running process started from the same executable.</summary>
    internal static IReadOnlySet<uint> ResolveInstanceProcessIds(uint processId)
    {
        var result = new HashSet<uint> { processId };
        string? path = ReadProcessPath(processId);
        if (path is null) return result;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                uint candidate = (uint)process.Id;
                if (candidate == 0 || result.Contains(candidate)) continue;
                if (string.Equals(ReadProcessPath(candidate), path, StringComparison.OrdinalIgnoreCase))
                    result.Add(candidate);
            }
        }

        return result;
    }

    /// <summary>
    /// Wakes an app that runs only in the tray from its own tray icon instead of launching it
    /// again. The processes started from its executable are the ones whose icon may be clicked
    /// directly; when none runs, or no window shows, the result recommends the tray window with
    /// the app's hotkey hint.
    /// </summary>
    internal static async Task<WindowCommandResult> RevealTrayAppAsync(
        string displayName, string executablePath, TimeSpan timeout)
    {
        var processIds = await Task.Run(() => ProcessIdsOf(executablePath));
        nint window = 0;
        try
        {
            if (processIds.Count > 0)
                window = await TrayReader.RevealAppAsync(processIds, timeout, CancellationToken.None);
        }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException
            or ElementNotAvailableException or InvalidOperationException or COMException)
        {
            window = 0;
        }

        return window != 0
            ? new WindowCommandResult(true, string.Empty)
            : WindowCommandResult.TrayRevealFailed(displayName, processIds);
    }

    /// <summary>The running processes whose image is this executable (compared as normalized paths).</summary>
    private static IReadOnlySet<uint> ProcessIdsOf(string executablePath)
    {
        string fileName = Path.GetFileName(executablePath);
        return Native.ListProcesses()
            .Where(process => string.Equals(process.ExeFile, fileName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(WindowGrouping.NormalizeExecutablePath(ReadProcessPath(process.ProcessId)),
                    executablePath, StringComparison.OrdinalIgnoreCase))
            .Select(process => process.ProcessId)
            .ToHashSet();
    }

    /// <summary>
    /// Brings one of our own windows to the foreground when a plain Activate was refused, by
    /// joining the input state of the current foreground thread for the call.
    /// </summary>
    internal static bool TryActivateOwnWindow(nint window)
    {
        if (window == 0 || !IsWindow(window)) return false;
        if (GetForegroundWindow() == window) return true;
        ActivateWithForegroundInput(window);
        return GetForegroundWindow() == window;
    }

    /// <summary>
    /// Restores (when minimized) and activates another process's window, or the popup it last
    /// raised (a dialog that holds it). When Windows refuses the switch the window flashes and the
    /// result explains why, including elevation blocks.
    /// </summary>
    internal static async Task<WindowCommandResult> FocusAsync(TrackedWindow window, bool isMinimized)
    {
        nint handle = window.Handle;
        string name = DisplayNameOf(window);
        if (handle == 0 || !IsWindow(handle))
            return new WindowCommandResult(false, $"{(name.Length > 0 ? name : "该应用")} 的窗口已关闭", NoLiveWindows: true);

        bool wasMinimized = isMinimized || IsIconic(handle);
        if (wasMinimized) ShowWindowAsync(handle, NativeMethods.SW_RESTORE);
        AllowSetForegroundWindow(window.ProcessId);
        nint representative = WindowActivationRules.ResolveRepresentativeWindow(handle, GetLastActivePopup,
            candidate => IsWindow(candidate) && IsWindowVisible(candidate) && IsWindowEnabled(candidate) && !IsIconic(candidate));
        SetForegroundWindow(representative);
        await Task.Delay(ActivationSettle);
        if (!IsForegroundOrOwned(handle))
        {
            ActivateWithForegroundInput(representative);
            await Task.Delay(ActivationSettle);
        }

        if (IsForegroundOrOwned(handle)) return new WindowCommandResult(true, string.Empty);

        nint foreground = GetForegroundWindow();
        WindowElevationStatus targetElevation = ElevationOf(window.ProcessId);
        WindowElevationStatus foregroundElevation = ElevationOf(foreground != 0 ? ProcessIdOf(foreground) : 0);
        bool stillMinimized = IsIconic(handle);
        if (!stillMinimized) Flash(handle);
        bool selfElevated = IsProcessElevated((uint)Environment.ProcessId) == true;
        bool blocked = !selfElevated && targetElevation is WindowElevationStatus.Elevated or WindowElevationStatus.Unknown;
        return new WindowCommandResult(
            false,
            WindowActivationRules.FormatSwitchBlockedMessage(name, targetElevation, foregroundElevation, stillMinimized),
            BlockedByElevation: blocked ? targetElevation : WindowElevationStatus.NotBlocked,
            OfferEnableElevatedControl: blocked && targetElevation == WindowElevationStatus.Elevated,
            BlockedWindowHandle: handle,
            BlockedWindowProcessId: window.ProcessId,
            BlockedDisplayName: name,
            BlockedOperation: blocked ? ElevatedWindowOperation.RestoreAndFocus : ElevatedWindowOperation.None);
    }

    private static bool IsForegroundOrOwned(nint window)
    {
        nint foreground = GetForegroundWindow();
        return foreground != 0
            && (foreground == window || GetAncestor(foreground, NativeMethods.GA_ROOTOWNER) == GetAncestor(window, NativeMethods.GA_ROOTOWNER));
    }

    /// <summary>
    /// Raises the window while joined to the input state of the current foreground thread, which
    /// lets SetForegroundWindow pass the foreground lock.
    /// </summary>
    private static void ActivateWithForegroundInput(nint window)
    {
        nint foreground = GetForegroundWindow();
        uint ownThread = GetCurrentThreadId();
        uint foregroundThread = foreground != 0 ? GetWindowThreadProcessId(foreground, out _) : 0;
        bool attached = foregroundThread != 0 && foregroundThread != ownThread
            && AttachThreadInput(ownThread, foregroundThread, true);
        try
        {
            BringWindowToTop(window);
            SetForegroundWindow(window);
        }
        finally
        {
            if (attached) AttachThreadInput(ownThread, foregroundThread, false);
        }
    }

    private static WindowElevationStatus ElevationOf(uint processId) => IsProcessElevated(processId) switch
    {
        true => WindowElevationStatus.Elevated,
        false => WindowElevationStatus.Limited,
        null => WindowElevationStatus.Unknown,
    };

    /// <summary>The app's name from its executable, never the window title (which may name a document).</summary>
    private static string DisplayNameOf(TrackedWindow window)
    {
        if (string.IsNullOrWhiteSpace(window.ExecutablePath)) return string.Empty;
        return AppDisplayNameRules.Normalize(null, window.ExecutablePath)
            ?? Path.GetFileNameWithoutExtension(window.ExecutablePath);
    }

    private static void Flash(nint window)
    {
        var info = new FlashInfo
        {
            Size = (uint)Marshal.SizeOf<FlashInfo>(),
            Window = window,
            Flags = FlashwTray | FlashwTimerNoForeground,
            Count = 3,
        };
        FlashWindowEx(ref info);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [DllImport("user32.dll")]
    private static extern nint GetLastActivePopup(nint window);
}
