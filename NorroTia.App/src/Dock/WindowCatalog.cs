using System.Diagnostics;
using System.IO;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using static NorroTia.App.Interop.DockNativeMethods;

namespace NorroTia.App.Dock;

/// <summary>
/// Snapshots the top-level windows the dock lists (the Alt+Tab set of other processes) and the
/// running processes used to match background pins. Safe to call from worker threads.
/// </summary>
internal sealed class WindowCatalog
{
    private static readonly uint CurrentProcessId = (uint)Environment.ProcessId;

    internal IReadOnlyList<TrackedWindow> Capture()
    {
        nint shell = GetShellWindow();
        nint foreground = GetForegroundWindow();
        var handles = new List<nint>();
        EnumWindows((window, _) =>
        {
            handles.Add(window);
            return true;
        }, 0);

        var paths = new Dictionary<uint, string>();
        var windows = new List<TrackedWindow>(handles.Count / 4);
        foreach (nint window in handles)
        {
            if (!ShouldInclude(window, shell)) continue;
            uint processId = ProcessIdOf(window);
            if (processId == 0 || processId == CurrentProcessId) continue;
            string path = PathOf(processId, paths);
            // A UWP frame belongs to ApplicationFrameHost; the app is the process of its core window.
            uint hosted = string.Equals(Path.GetFileName(path), "ApplicationFrameHost.exe", StringComparison.OrdinalIgnoreCase)
                ? FindHostedAppProcess(window, processId)
                : 0;
            if (hosted != 0)
            {
                processId = hosted;
                path = PathOf(processId, paths);
            }

            string appId = ReadWindowAppId(window) ?? ReadProcessAppId(processId) ?? string.Empty;
            windows.Add(new TrackedWindow(
                window,
                processId,
                ReadTitle(window),
                appId,
                path,
                window == foreground,
                IsIconic(window)));
        }

        return windows;
    }

    /// <summary>Every process whose image path or package app id can be read.</summary>
    internal static IReadOnlyList<RunningAppProcess> CaptureRunningProcesses()
    {
        var processes = new List<RunningAppProcess>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                uint processId = (uint)process.Id;
                // The idle and system processes have no image to match.
                if (processId is 0 or 4 || processId == CurrentProcessId) continue;
                string? path = ReadProcessPath(processId);
                string? appId = ReadProcessAppId(processId);
                if (path is null && appId is null) continue;
                processes.Add(new RunningAppProcess(path, appId));
            }
        }

        return processes;
    }

    /// <summary>
    /// True for a visible, unowned (or app-window) top-level window other than the shell's desktop
    /// that the dock rules accept.
    /// </summary>
    internal static bool ShouldInclude(nint window, nint shellWindow)
    {
        if (window == 0 || window == shellWindow || !IsWindowVisible(window)) return false;
        long style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlStyle);
        long exStyle = NativeMethods.GetWindowLongPtr(window, GwlExStyle);
        if ((style & NativeMethods.WsChild) != 0) return false;
        bool appWindow = (exStyle & NativeMethods.WsExAppWindow) != 0;
        // Owned windows (dialogs, palettes) are reached through their owner.
        if (!appWindow && NativeMethods.GetWindow(window, NativeMethods.GwOwner) != 0) return false;
        GetWindowRect(window, out NativeRect rect);
        return WindowActivationRules.ShouldIncludeTopLevelWindow(
            isAppWindow: appWindow,
            isToolWindow: (exStyle & WsExToolWindow) != 0,
            isNoActivate: (exStyle & WsExNoActivate) != 0,
            isCloaked: NativeMethods.IsWindowCloaked(window),
            isMinimized: IsIconic(window),
            isLayeredClickThrough: (exStyle & NativeMethods.WsExLayered) != 0 && (exStyle & NativeMethods.WsExTransparent) != 0,
            isDisabled: !IsWindowEnabled(window),
            hasTitle: !string.IsNullOrWhiteSpace(ReadTitle(window)),
            width: rect.Right - rect.Left,
            height: rect.Bottom - rect.Top);
    }

    private static string PathOf(uint processId, Dictionary<uint, string> cache)
    {
        if (!cache.TryGetValue(processId, out var path))
            cache[processId] = path = ReadProcessPath(processId) ?? string.Empty;
        return path;
    }

    private static uint FindHostedAppProcess(nint frame, uint frameProcessId)
    {
        nint child = 0;
        while ((child = NativeMethods.FindWindowExW(frame, child, "Windows.UI.Core.CoreWindow", null)) != 0)
        {
            uint processId = ProcessIdOf(child);
            if (processId != 0 && processId != frameProcessId) return processId;
        }

        return 0;
    }
}
