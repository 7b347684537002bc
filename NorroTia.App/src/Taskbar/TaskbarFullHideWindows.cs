/*
 * Keeps track of the Explorer process that owns the taskbar and of its top-level bar windows, and
 * offers guarded ways to change a bar's state, visibility and input. An instance caches handles in
 * a map from each window to the pid and class seen when it was recorded. Read prunes that cache,
 * finds the primary bar, pins the Explorer pid and start time, and gathers every bar of that pid.
 * The static helpers take that pid and re-check each handle's owner and class around every change,
 * because a window handle can be reused after the window is destroyed. Other helpers decide
 * whether a taskbar menu is open by reading GUI thread info and scanning Explorer's popup windows.
 */
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Taskbar;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorroTia.App.Taskbar;

internal sealed class TaskbarFullHideWindows
{
    private const string PrimaryClass = "Shell_TrayWnd";
    /// <summary>
    /// Window classes of the quick-link menu, the standard Win32 popup menu and XAML windowed
    /// popups, matched exactly against the class of a candidate window.
    /// </summary>
    private const string QuickLinkMenuClass = "LauncherTipContextMenu", Win32PopupMenuClass = "#32768", XamlPopupClass = "Xaml_WindowedPopupClass";
    // Bounded probe: give up on a hung receiver or one whose thread exits.
    private const uint SmtoAbortIfHung = 0x0002, SmtoErrorOnExit = 0x0020, GuiInMenuMode = 0x4;
    // GUITHREADINFO flag for an active popup menu; XAML menus are at least this tall.
    private const uint GuiPopupMenuMode = 0x10;
    /// <summary>
    /// XAML popups shorter than this are not treated as menus by FindXamlMenuPopup, and
    /// HasActiveTaskbarMenu accepts them only when they are foreground or under the pointer.
    /// </summary>
    private const int MinimumXamlMenuHeightPixels = 120;
    /// <summary>
    /// GetAncestor flag that returns the root window, used to map child or owned windows to their
    /// top-level window.
    /// </summary>
    private const uint GetAncestorRoot = 2;
    /// <summary>
    /// Pairs the Explorer pid with its process start time in UTC ticks, so a later Explorer that
    /// reuses the same pid can be told apart by callers that compare both values.
    /// </summary>
    private (uint Pid, long StartedUtcTicks) _explorer;
    /// <summary>
    /// Each entry records the pid and class seen when the window was stored; Read drops an entry
    /// once the window is gone or either value no longer matches.
    /// </summary>
    private readonly Dictionary<nint, (uint Pid, string ClassName)> _known = [];
    private static readonly object ScopeGate = new();
    /// <summary>
    /// Held handle to the named event; static, so one claim serves every instance in the process,
    /// and read or written only under ScopeGate.
    /// </summary>
    private static EventWaitHandle? _runtimeScope;

    /// <summary>
    /// Seeds the cache from saved shell state only if that pid is still an Explorer with the same
    /// start time; otherwise the instance starts empty and Read discovers everything itself.
    /// </summary>
    internal TaskbarFullHideWindows(TaskbarFullHideShell? shell = null)
    {
        // ReadExplorerStart yields null for a missing or non-Explorer process, which never equals
        // the saved ticks, so stale state is ignored.
        if (shell is null || ReadExplorerStart(shell.ExplorerPid) != shell.ExplorerStartedUtcTicks) return;
        _explorer = (shell.ExplorerPid, shell.ExplorerStartedUtcTicks);
        foreach (long raw in shell.TaskbarHandles)
        {
            var window = (nint)raw;
            string name = ShellSurfaceNativeMethods.ClassNameOf(window);
            if (ShellSurfaceWindows.IsTaskbar(name) && PidOf(window) == shell.ExplorerPid)
                _known[window] = (shell.ExplorerPid, name);
        }
    }

    internal (nint Primary, uint Pid, long StartedUtcTicks, nint[] Handles) Read()
    {
        // ToArray takes a snapshot so entries can be removed while iterating.
        foreach ((nint window, (uint knownPid, string className)) in _known.ToArray())
            if (!DockNativeMethods.IsWindow(window) || PidOf(window) != knownPid || ShellSurfaceNativeMethods.ClassNameOf(window) != className)
                _known.Remove(window);
        // Fallback chain for the primary bar: a top-level class search, then FindWindowW, then a
        // cached handle recorded with the primary class, then a full enumeration that stops at the
        // first match.
        var primary = NativeMethods.FindWindowExW(0, 0, PrimaryClass, null);
        if (primary == 0) primary = TaskbarNativeMethods.FindWindowW(PrimaryClass, null);
        // On an empty or non-matching cache, FirstOrDefault yields a default pair whose key is 0,
        // so the enumeration below still runs.
        if (primary == 0) primary = _known.FirstOrDefault(pair => pair.Value.ClassName == PrimaryClass).Key;
        if (primary == 0) DockNativeMethods.EnumWindows((window, _) =>
        {
            if (ShellSurfaceNativeMethods.ClassNameOf(window) != PrimaryClass) return true;
            primary = window;
            return false;
        }, 0);
        // PidOf(0) is 0, so finding no primary bar leads to the all-zero result below.
        uint pid = PidOf(primary);
        if (pid == 0) return (0, 0, 0, Array.Empty<nint>());
        // The start time is re-read only when the pid changed or no cached bar belongs to it;
        // otherwise the earlier ticks are kept. For example, cached pid 1200 and a primary now
        // owned by 3400 reads the start of 3400, and if that process is not Explorer or cannot be
        // read, Read returns zeros and no handles.
        if (_explorer.Pid != pid || !_known.Any(pair => pair.Value.Pid == pid))
        {
            if (ReadExplorerStart(pid) is not { } startedUtcTicks) return (0, 0, 0, Array.Empty<nint>());
            _explorer = (pid, startedUtcTicks);
        }
        // Walks every top-level window of the primary and secondary bar classes by chaining
        // FindWindowExW from the previous hit.
        foreach (string bar in new[] { PrimaryClass, "Shell_SecondaryTrayWnd" })
        {
            nint scan = NativeMethods.FindWindowExW(0, 0, bar, null);
            while (scan != 0)
            {
                Remember(scan, bar);
                scan = NativeMethods.FindWindowExW(0, scan, bar, null);
            }
        }
        // Picks up any other taskbar-class window of the same pid that the class walks did not
        // reach; windows already cached are skipped.
        DockNativeMethods.EnumWindows((window, _) =>
        {
            if (!_known.ContainsKey(window) && PidOf(window) == pid)
            {
                string name = ShellSurfaceNativeMethods.ClassNameOf(window);
                if (ShellSurfaceWindows.IsTaskbar(name)) Remember(window, name);
            }
            return true;
        }, 0);
        Remember(primary, PrimaryClass);
        // Only entries of the current pid are returned, sorted by handle value so the order is
        // stable between calls.
        return (primary, pid, _explorer.StartedUtcTicks, _known.Where(pair => pair.Value.Pid == pid).Select(pair => pair.Key).Order().ToArray());

        // Stores a window only while it still belongs to pid, overwriting any class recorded
        // before.
        void Remember(nint window, string name)
        {
            if (PidOf(window) == pid) _known[window] = (pid, name);
        }
    }

    /// <summary>
    /// The current Explorer that owns the primary taskbar, read afresh; zeros when there is none.
    /// </summary>
    internal (uint pid, long startedUtcTicks) Explorer
    {
        // Each access runs a full Read, including window enumeration, and may update the cache.
        get
        {
            var (_, pid, startedUtcTicks, _) = Read();
            return (pid, startedUtcTicks);
        }
    }

    /// <summary>
    /// Claims the session-wide right to hide the taskbar for this process. The named object exists
    /// only while its creator holds it, so a second process is refused and a crashed holder frees
    /// it. Claiming again from the process that holds it succeeds.
    /// </summary>
    internal static bool ClaimRuntimeScope(string name)
    {
        lock (ScopeGate)
        {
            // A second claim from the holding process returns at once without touching the named
            // object.
            if (_runtimeScope is not null) return true;
            var scope = new EventWaitHandle(false, EventResetMode.ManualReset, name, out bool createdNew);
            if (!createdNew)
            {
                // When another process created the event, this handle is closed so this process
                // does not keep that object alive after its holder exits.
                scope.Dispose();
                return false;
            }
            _runtimeScope = scope;
            return true;
        }
    }

    internal static void ReleaseRuntimeScope()
    {
        // Closing the held handle lets another process claim the name; with nothing held this does
        // nothing.
        lock (ScopeGate)
        {
            _runtimeScope?.Dispose();
            _runtimeScope = null;
        }
    }

    /// <summary>
    /// Returns the process start time in UTC ticks only when the pid opens as a process named as
    /// Explorer; a Win32Exception or InvalidOperationException while reading yields null.
    /// </summary>
    internal static long? ReadExplorerStart(uint pid)
    {
        try
        {
            using Process? process = TaskbarFullHideRecovery.OpenProcess((int)pid);
            return process is not null && ShellSurfaceWindows.IsExplorer(process.ProcessName) ? process.StartTime.ToUniversalTime().Ticks : null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Returns 0 for a null handle or when GetWindowThreadProcessId reports no thread; callers
    /// treat 0 as no owner.
    /// </summary>
    internal static uint PidOf(nint window) => window == 0 || DockNativeMethods.GetWindowThreadProcessId(window, out uint pid) == 0 ? 0 : pid;
    internal static int ReadFlags(nint primary) { var data = AppBar(primary); return (int)TaskbarNativeMethods.SHAppBarMessage(TaskbarNativeMethods.AppBarMessageGetState, ref data); }
    internal static bool SetFlags(nint primary, uint pid, int flags)
    {
        // Identity is checked again after the responsiveness probe, which can take up to 150 ms,
        // in case the window was replaced meanwhile.
        if (!IsSameBar(primary, pid) || !Responsive(primary) || !IsSameBar(primary, pid)) return false;
        // Matching flags count as success without sending the state message; after setting, the
        // read-back decides the result.
        if (ReadFlags(primary) == flags) return true;
        var data = AppBar(primary); data.Parameter = flags;
        TaskbarNativeMethods.SHAppBarMessage(TaskbarNativeMethods.AppBarMessageSetState, ref data); return ReadFlags(primary) == flags;
    }
    /// <summary>
    /// The size field must hold the struct size for SHAppBarMessage to accept the data.
    /// </summary>
    private static TaskbarNativeMethods.AppBarData AppBar(nint primary) => new() { Size = (uint)Marshal.SizeOf<TaskbarNativeMethods.AppBarData>(), Window = primary };
    /// <summary>
    /// Sends message 0 with a 150 ms timeout; a nonzero return means the bar's thread processed it
    /// in time.
    /// </summary>
    internal static bool Responsive(nint window) => DockNativeMethods.SendMessageTimeoutW(window, 0, 0, 0, SmtoAbortIfHung | SmtoErrorOnExit, 150, out _) != 0;
    private static bool IsSameBar(nint window, uint pid) => PidOf(window) == pid && ShellSurfaceWindows.IsTaskbar(ShellSurfaceNativeMethods.ClassNameOf(window));
    /// <summary>
    /// Returns true only when the same bar ends up in the requested enabled state; when it already
    /// matches, no probe or change is made.
    /// </summary>
    internal static bool ApplyInput(nint window, uint pid, bool enabled)
    {
        if (!IsSameBar(window, pid)) return false;
        if (DockNativeMethods.IsWindowEnabled(window) != enabled)
        {
            // Re-check the exact HWND/PID immediately before every mutation and its verification.
            if (!Responsive(window) || !IsSameBar(window, pid)) return false;
            TaskbarNativeMethods.EnableWindow(window, enabled);
        }
        return IsSameBar(window, pid) && DockNativeMethods.IsWindowEnabled(window) == enabled;
    }
    /// <summary>
    /// TaskbarFullHideRules decides whether the change is allowed for the bar's enabled state.
    /// Returns true only when visibility already matches and forceRequest is false; forceRequest
    /// sends the request even when it matches.
    /// </summary>
    internal static bool ApplyVisibility(nint window, uint pid, bool show, bool forceRequest = false)
    {
        if (!IsSameBar(window, pid) || !TaskbarFullHideRules.CanChangeVisibility(show, DockNativeMethods.IsWindowEnabled(window))) return false;
        if (!forceRequest && DockNativeMethods.IsWindowVisible(window) == show) return true;
        // ShowNoActivate shows the bar without taking focus from the foreground window.
        DockNativeMethods.ShowWindowAsync(window, show ? DockNativeMethods.ShowNoActivate : DockNativeMethods.ShowHide);
        return false; // the request is asynchronous; visibility is verified on a later pass
    }
    /// <summary>
    /// Hides a bar while it keeps accepting input, so Explorer can still serve its menus and tray
    /// buttons. Only an enabled bar qualifies; like <see cref="ApplyVisibility"/>, a hide request
    /// is asynchronous and is confirmed on a later pass.
    /// </summary>
    internal static bool HideKeepingInput(nint window, uint pid)
    {
        if (!IsSameBar(window, pid) || !DockNativeMethods.IsWindowEnabled(window)) return false;
        // An already hidden bar counts as done.
        if (!DockNativeMethods.IsWindowVisible(window)) return true;
        if (!Responsive(window) || !IsSameBar(window, pid)) return false;
        DockNativeMethods.ShowWindowAsync(window, DockNativeMethods.ShowHide);
        return false;
    }
    /// <summary>
    /// False when the cursor position cannot be read; hidden bars are ignored and right and bottom
    /// edges are exclusive, so with a bar from Left 0 to Right 1920 a pointer at x 1920 is not over
    /// it.
    /// </summary>
    internal static bool PointerOverBar(IEnumerable<nint> bars) => DockNativeMethods.GetCursorPos(out DockNativeMethods.NativePoint p) && bars.Any(window =>
        DockNativeMethods.IsWindowVisible(window) && DockNativeMethods.GetWindowRect(window, out DockNativeMethods.NativeRect r) &&
        p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom);
    /// <summary>
    /// Maps the foreground window to its root window, falling back to the window itself when
    /// GetAncestor returns 0.
    /// </summary>
    internal static nint ReadForeground() { nint window = DockNativeMethods.GetForegroundWindow(); nint owner = DockNativeMethods.GetAncestor(window, GetAncestorRoot); return owner == 0 ? window : owner; }
    /// <summary>
    /// Returns the first visible, uncloaked XAML popup of this Explorer at least 120 px tall,
    /// checking at most 32 windows of that class; 0 when none qualifies.
    /// </summary>
    internal static nint FindXamlMenuPopup(uint explorerPid)
    {
        nint scan = NativeMethods.FindWindowExW(0, 0, XamlPopupClass, null);
        for (nint guard = 0; scan != 0 && guard < 32; guard++, scan = NativeMethods.FindWindowExW(0, scan, XamlPopupClass, null))
            if (PidOf(scan) == explorerPid && IsVisibleNonEmpty(scan, out var rect) &&
                rect.Bottom - rect.Top >= MinimumXamlMenuHeightPixels) return scan;
        return 0;
    }
    internal static bool IsTaskbarMenuWindow(nint window, nint[] bars, uint explorerPid)
    {
        // Only windows of the exact Explorer process qualify.
        if (window == 0 || explorerPid == 0 || PidOf(window) != explorerPid) return false;
        string windowClass = ShellSurfaceNativeMethods.ClassNameOf(window);
        // A quick-link menu of this Explorer counts without checking its owner.
        if (windowClass == QuickLinkMenuClass) return true;
        bool popupClass = windowClass is Win32PopupMenuClass or XamlPopupClass;
        if (!popupClass) return false;
        // Walk up to four owners: a bar or quick-link owner counts, a desktop or folder owner does not.
        nint ancestor = NativeMethods.GetWindow(window, NativeMethods.GwOwner);
        for (int depth = 0; depth < 4 && ancestor != 0; ancestor = NativeMethods.GetWindow(ancestor, NativeMethods.GwOwner), depth++)
        {
            // Each owner is mapped to its root window before being compared with the bars and
            // classes.
            nint root = DockNativeMethods.GetAncestor(ancestor, GetAncestorRoot);
            if (root != 0) ancestor = root;
            if (Array.IndexOf(bars, ancestor) >= 0) return true;
            string name = ShellSurfaceNativeMethods.ClassNameOf(ancestor);
            if (ShellSurfaceWindows.IsTaskbar(name) || name == QuickLinkMenuClass) return true;
            if (IsDesktopOrFolderClass(name)) return false;
        }
        // Otherwise the popup counts when it runs on the thread of one of the bars.
        uint popupThreadId = DockNativeMethods.GetWindowThreadProcessId(window, out _);
        // A popup on the same UI thread as any bar counts even when the owner walk ended without a
        // decision.
        return popupThreadId != 0 && bars.Any(bar => DockNativeMethods.GetWindowThreadProcessId(bar, out uint barPid) == popupThreadId);
    }
    /// <summary>
    /// Checks in order for a visible quick-link menu, then menu state in the GUI thread info of
    /// each distinct bar thread, then visible Win32 and XAML popups; the popup scan runs only while
    /// a session or reveal is active or the foreground belongs to this Explorer.
    /// </summary>
    internal static bool HasActiveTaskbarMenu(nint[] bars, uint explorerPid, nint foreground, bool sessionOrRevealing)
    {
        if (bars.Length == 0 || explorerPid == 0) return false;
        // A visible quick-link menu of this Explorer counts as active.
        for (nint popup = NativeMethods.FindWindowExW(0, 0, QuickLinkMenuClass, null), guard = 0; popup != 0 && guard < 16;
            guard++, popup = NativeMethods.FindWindowExW(0, popup, QuickLinkMenuClass, null))
            if (PidOf(popup) == explorerPid && IsVisibleNonEmpty(popup)) return true;
        var threads = new HashSet<uint>();
        foreach (nint bar in bars)
        {
            uint thread = DockNativeMethods.GetWindowThreadProcessId(bar, out uint pid);
            // Bars sharing one thread are queried once, as the set rejects a repeated thread id.
            if (thread == 0 || pid != explorerPid || !threads.Add(thread)) continue;
            // GetGUIThreadInfo needs the size field set to the struct size.
            var info = new TopBarNativeMethods.GuiThreadInfo { Size = Marshal.SizeOf<TopBarNativeMethods.GuiThreadInfo>() };
            if (!TopBarNativeMethods.GetGUIThreadInfo(thread, ref info)) continue;
            // A menu owned by a bar or the quick-link menu counts as active.
            if (info.HwndMenuOwner != 0)
            {
                if (IsBarOrQuickLink(info.HwndMenuOwner, bars)) return true;
            }
            else if ((info.Flags & (GuiInMenuMode | GuiPopupMenuMode)) != 0)
            {
                // When the thread reports no active window, the foreground window is tested
                // instead.
                nint activeWindow = info.HwndActive != 0 ? info.HwndActive : foreground;
                if (activeWindow != 0 && (IsBarOrQuickLink(activeWindow, bars) || IsTaskbarMenuWindow(activeWindow, bars, explorerPid))) return true;
            }
        }
        if (!sessionOrRevealing && (foreground == 0 || PidOf(foreground) != explorerPid)) return false;
        bool hasCursor = DockNativeMethods.GetCursorPos(out DockNativeMethods.NativePoint pointer);
        foreach (string menuClass in new[] { Win32PopupMenuClass, XamlPopupClass })
        {
            nint popup = NativeMethods.FindWindowExW(0, 0, menuClass, null);
            for (nint guard = 0; popup != 0 && guard < 32; guard++, popup = NativeMethods.FindWindowExW(0, popup, menuClass, null))
            {
                if (PidOf(popup) != explorerPid || !IsVisibleNonEmpty(popup, out DockNativeMethods.NativeRect popupRect) ||
                    !IsTaskbarMenuWindow(popup, bars, explorerPid)) continue;
                // A Win32 menu that passes the ownership test counts whatever its size.
                if (menuClass == Win32PopupMenuClass) return true;
                // A XAML popup counts when it is foreground, tall enough to be a menu, or under the pointer.
                bool popupIsForeground = foreground == popup;
                bool isTallMenu = popupRect.Bottom - popupRect.Top >= MinimumXamlMenuHeightPixels;
                // For example, a 100 px tall XAML popup that is not foreground and has the pointer
                // outside it is skipped.
                if (popupIsForeground || isTallMenu || (hasCursor &&
                    pointer.X >= popupRect.Left && pointer.X < popupRect.Right && pointer.Y >= popupRect.Top && pointer.Y < popupRect.Bottom)) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Maps the window to its root and accepts it when it is one of the bars, has a taskbar class
    /// or is the quick-link menu.
    /// </summary>
    private static bool IsBarOrQuickLink(nint window, nint[] bars)
    {
        nint root = DockNativeMethods.GetAncestor(window, GetAncestorRoot);
        nint owner = root != 0 ? root : window;
        if (Array.IndexOf(bars, owner) >= 0) return true;
        string name = ShellSurfaceNativeMethods.ClassNameOf(owner);
        return ShellSurfaceWindows.IsTaskbar(name) || name == QuickLinkMenuClass;
    }
    /// <summary>
    /// Desktop and folder window classes; an owner with one of these ends the owner walk as not a
    /// taskbar menu.
    /// </summary>
    private static bool IsDesktopOrFolderClass(string className) => className
        is "Progman" or "WorkerW" or "SHELLDLL_DefView" or "CabinetWClass";
    private static bool IsVisibleNonEmpty(nint window)
        => IsVisibleNonEmpty(window, out _);
    /// <summary>
    /// Requires a visible, uncloaked window with positive width and height; rect stays zeroed when
    /// the window is not visible.
    /// </summary>
    private static bool IsVisibleNonEmpty(nint window, out DockNativeMethods.NativeRect rect)
    {
        rect = default;
        return DockNativeMethods.IsWindowVisible(window) && !NativeMethods.IsWindowCloaked(window) &&
            DockNativeMethods.GetWindowRect(window, out rect) && rect.Right > rect.Left && rect.Bottom > rect.Top;
    }
}
