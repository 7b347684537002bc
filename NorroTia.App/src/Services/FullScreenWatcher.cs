/*
 * Tracks whether the foreground window fills its monitor and which monitors show an unobstructed
 * full-screen window, and raises Changed only when that picture changes. Check runs once on Start,
 * then every two seconds from a background-priority dispatcher timer, and again at input priority
 * whenever the foreground window changes. Foreground classification uses TryGetFullScreenMonitor
 * for covering and IsTrueFullScreenContext for game-like windows and their transient dialogs. The
 * per-monitor scan walks top-level windows and settles each monitor on the first window that
 * matters to it. The scan stores its result in a static cache that lives 150 ms and is shared by
 * every instance and by HasUnobstructedFullScreenOnMonitor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Services;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Services;

internal sealed class FullScreenWatcher : IDisposable
{
    /// <summary>
    /// Polling period for the dispatcher timer; foreground-change events add faster checks between
    /// ticks.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long, in Environment.TickCount64 milliseconds, a shared scan result is reused before
    /// windows are enumerated again.
    /// </summary>
    private const long SharedMonitorScanCacheMs = 150;
    private const long WsExTransparent = 0x20;
    private const uint GaRootOwner = 3;
    private const uint MonitorDefaultToNearest = 2;
    /// <summary>
    /// Pixel slack passed to DockVacateRules.CoversMonitor, so a window off by up to 2 px on an
    /// edge still counts as covering the monitor.
    /// </summary>
    private const int CoverTolerance = 2;
    /// <summary>
    /// Guards s_sharedScanTick and s_sharedVisibleMonitors, which are replaced together so readers
    /// never see a tick paired with another scan's set.
    /// </summary>
    private static readonly object SharedScanLock = new();
    /// <summary>
    /// Zero means no scan has been stored yet; each freshness test checks this before comparing
    /// ages.
    /// </summary>
    private static long s_sharedScanTick;
    private static HashSet<nint> s_sharedVisibleMonitors = new();
    internal FullScreenWatcher()
    {
        // _dispatcher is a field initializer, so it runs before this constructor body and binds
        // the timer to the constructing thread's dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = CheckInterval,
        };
        _timer.Tick += (_, _) => Check();
    }

    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer;
    private BackgroundWinEventPump.WinEventSubscription? _foregroundHook;
    private int _checkQueued;
    private bool _disposed;

    internal bool IsFullScreenInFront { get; private set; }
    internal bool IsTrueFullScreenInFront { get; private set; }
    internal bool IsGameLikeFullScreenInFront { get; private set; }
    internal nint FullScreenMonitorHandle { get; private set; }
    internal nint TrueFullScreenMonitorHandle { get; private set; }
    internal nint GameLikeFullScreenMonitorHandle { get; private set; }
    /// <summary>
    /// Zero never matches, so callers passing an unresolved monitor handle get false rather than
    /// matching an empty stored handle.
    /// </summary>
    internal bool IsFullScreenOnMonitor(nint monitorHandle) =>
        monitorHandle != nint.Zero && FullScreenMonitorHandle == monitorHandle;
    internal bool IsTrueFullScreenOnMonitor(nint monitorHandle) =>
        monitorHandle != nint.Zero && TrueFullScreenMonitorHandle == monitorHandle;
    /// <summary>
    /// Also true for monitors found by the background scan, not only the foreground's monitor.
    /// </summary>
    internal bool IsGameLikeFullScreenOnMonitor(nint monitorHandle) =>
        monitorHandle != nint.Zero &&
        (GameLikeFullScreenMonitorHandle == monitorHandle ||
         _visibleFullScreenMonitors.Contains(monitorHandle));

    internal IReadOnlySet<nint> VisibleFullScreenMonitors => _visibleFullScreenMonitors;

    /// <summary>
    /// Updated in place only by Check, so the set returned by VisibleFullScreenMonitors stays the
    /// same object and reflects later changes.
    /// </summary>
    private readonly HashSet<nint> _visibleFullScreenMonitors = new();

    /// <summary>
    /// Raised on the dispatcher thread after all properties have been updated, and only when at
    /// least one of them changed.
    /// </summary>
    internal event Action? Changed;

    /// <summary>
    /// Calling Start again does not add a second hook, but it does run another Check and restarts
    /// the timer.
    /// </summary>
    internal void Start()
    {
        if (_disposed)
        {
            return;
        }

        // The filter passes only events that name a window with child id 0, so events about child
        // objects inside a window do not trigger checks.
        _foregroundHook ??= BackgroundWinEventPump.Shared.Subscribe(
            NativeMethods.EventSystemForeground,
            NativeMethods.EventSystemForeground,
            static e => e.Window != 0 && e.ChildId == 0,
            _ => ScheduleImmediateCheck());
        Check();
        _timer.Start();
    }

    /// <summary>
    /// A check already queued through BeginInvoke may still run, but it sees _disposed and does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _timer.Stop();
        _foregroundHook?.Dispose();
        _foregroundHook = null;
    }

    /// <summary>
    /// Forces a fresh window scan instead of reusing a cache entry younger than 150 ms.
    /// </summary>
    internal void RefreshNow()
    {
        if (!_disposed)
        {
            Check(forceScanRefresh: true);
        }
    }

    /// <summary>
    /// Can be called from any thread: it only touches an interlocked flag and posts work to the
    /// dispatcher.
    /// </summary>
    private void ScheduleImmediateCheck()
    {
        if (_disposed || _dispatcher.HasShutdownStarted)
        {
            return;
        }

        // Coalesces bursts of foreground events: while one check is queued, later events return
        // here instead of queuing more.
        if (Interlocked.Exchange(ref _checkQueued, 1) != 0)
        {
            return;
        }

        _ = _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // The flag is cleared before Check runs, so an event that arrives during this check
            // queues one more check instead of being lost.
            Interlocked.Exchange(ref _checkQueued, 0);
            if (!_disposed)
            {
                Check(forceScanRefresh: true);
            }
        }));
    }

    /// <summary>
    /// Derives three levels. Full screen means the foreground covers its monitor, even when
    /// maximized, or is in a true full-screen context. Layout additionally excludes maximized
    /// covering windows. Game-like means true context only. Example: a maximized browser covering
    /// its monitor gives full screen true, layout false, game-like monitor 0.
    /// </summary>
    private void Check(bool forceScanRefresh = false)
    {
        nint foreground = DockNativeMethods.GetForegroundWindow();
        bool isNativeFullScreen = TryGetFullScreenMonitor(
            foreground,
            out nint nativeFullScreenMonitorHandle,
            excludeMaximized: false);
        bool isUnmaximizedFullScreen = isNativeFullScreen && !DockNativeMethods.IsZoomed(foreground);
        bool isTrueFullScreenContext = IsTrueFullScreenContext(foreground);
        bool isFullScreenLayout = isUnmaximizedFullScreen || isTrueFullScreenContext;
        bool isFullScreen = isNativeFullScreen || isTrueFullScreenContext;
        // TryGetFullScreenMonitor can return before it resolves a monitor, leaving 0, while
        // IsTrueFullScreenContext still reports true through an owner or a window below; the
        // nearest monitor of the foreground is used then.
        nint monitorHandle = isFullScreen && nativeFullScreenMonitorHandle == 0 && foreground != 0
            ? DockNativeMethods.MonitorFromWindow(foreground, MonitorDefaultToNearest)
            : nativeFullScreenMonitorHandle;
        nint fullScreenMonitorHandle = isFullScreen ? monitorHandle : 0;
        nint trueFullScreenMonitorHandle = isFullScreenLayout ? monitorHandle : 0;
        nint gameLikeFullScreenMonitor = isTrueFullScreenContext ? monitorHandle : 0;

        HashSet<nint> visibleFullScreenMonitors = CollectVisibleFullScreenMonitors(
            foreground,
            gameLikeFullScreenMonitor,
            forceScanRefresh);

        // Only set membership is compared, so the same monitors in a different order do not count
        // as a change.
        bool visibleMonitorsChanged = !_visibleFullScreenMonitors.SetEquals(visibleFullScreenMonitors);

        // Nothing is written and Changed is not raised unless at least one of the seven values
        // differs from the stored state.
        if (isFullScreen == IsFullScreenInFront &&
            isFullScreenLayout == IsTrueFullScreenInFront &&
            isTrueFullScreenContext == IsGameLikeFullScreenInFront &&
            fullScreenMonitorHandle == FullScreenMonitorHandle &&
            trueFullScreenMonitorHandle == TrueFullScreenMonitorHandle &&
            gameLikeFullScreenMonitor == GameLikeFullScreenMonitorHandle &&
            !visibleMonitorsChanged)
        {
            return;
        }

        IsFullScreenInFront = isFullScreen;
        IsTrueFullScreenInFront = isFullScreenLayout;
        IsGameLikeFullScreenInFront = isTrueFullScreenContext;
        FullScreenMonitorHandle = fullScreenMonitorHandle;
        TrueFullScreenMonitorHandle = trueFullScreenMonitorHandle;
        GameLikeFullScreenMonitorHandle = gameLikeFullScreenMonitor;
        // Copies into the existing set instead of replacing it, so references handed out by
        // VisibleFullScreenMonitors stay valid.
        _visibleFullScreenMonitors.Clear();
        _visibleFullScreenMonitors.UnionWith(visibleFullScreenMonitors);
        Changed?.Invoke();
    }

    /// <summary>
    /// Starts from the foreground's game-like monitor, then adds monitors from the shared scan.
    /// </summary>
    private static HashSet<nint> CollectVisibleFullScreenMonitors(
        nint foreground,
        nint foregroundGameLikeMonitor,
        bool forceRefresh)
    {
        var result = new HashSet<nint>();
        if (foregroundGameLikeMonitor != 0)
        {
            result.Add(foregroundGameLikeMonitor);
        }

        IReadOnlyList<MonitorSnapshot> monitors = MonitorCatalog.GetAll();
        // With no monitors, or a single monitor already taken by the foreground, a scan cannot add
        // anything. The result is still written to the shared cache so static callers see it.
        if (monitors.Count == 0 ||
            (monitors.Count == 1 && foregroundGameLikeMonitor != 0))
        {
            UpdateSharedMonitorScanCache(result);
            return result;
        }

        HashSet<nint> scanned = GetOrScanVisibleFullScreenMonitors(monitors, foreground, forceRefresh);
        result.UnionWith(scanned);
        return result;
    }

    /// <summary>
    /// Lets code without a watcher instance ask about one monitor. It reuses a cache entry younger
    /// than 150 ms, otherwise it scans against the current foreground window.
    /// </summary>
    internal static bool HasUnobstructedFullScreenOnMonitor(nint monitorHandle)
    {
        if (monitorHandle == 0)
        {
            return false;
        }

        long now = Environment.TickCount64;
        lock (SharedScanLock)
        {
            if (s_sharedScanTick != 0 && now - s_sharedScanTick < SharedMonitorScanCacheMs)
            {
                return s_sharedVisibleMonitors.Contains(monitorHandle);
            }
        }

        var monitors = MonitorCatalog.GetAll();
        var foreground = DockNativeMethods.GetForegroundWindow();
        return GetOrScanVisibleFullScreenMonitors(monitors, foreground, forceRefresh: false)
            .Contains(monitorHandle);
    }

    /// <summary>
    /// Stores a copy so later changes to the caller's set cannot alter the cached snapshot.
    /// </summary>
    private static void UpdateSharedMonitorScanCache(HashSet<nint> visibleMonitors)
    {
        lock (SharedScanLock)
        {
            var snapshot = new HashSet<nint>();
            foreach (nint monitor in visibleMonitors)
            {
                snapshot.Add(monitor);
            }

            s_sharedVisibleMonitors = snapshot;
            s_sharedScanTick = Environment.TickCount64;
        }
    }

    /// <summary>
    /// Settles each monitor on the first qualifying window that touches it. A non-maximized window
    /// with game-like chrome that covers the monitor marks it visible full screen. A non-transient
    /// window that significantly obstructs it rules it out. Monitors never settled stay out of the
    /// result. Writes the result to the shared cache even when forceRefresh skipped reading it.
    /// </summary>
    private static HashSet<nint> GetOrScanVisibleFullScreenMonitors(
        IReadOnlyList<MonitorSnapshot> monitors,
        nint foreground,
        bool forceRefresh)
    {
        long now = Environment.TickCount64;
        if (!forceRefresh)
        {
            lock (SharedScanLock)
            {
                if (s_sharedScanTick != 0 && now - s_sharedScanTick < SharedMonitorScanCacheMs)
                {
                    // Returns a copy because callers, such as CollectVisibleFullScreenMonitors,
                    // modify the set they receive.
                    var cached = new HashSet<nint>();
                    foreach (nint monitor in s_sharedVisibleMonitors)
                    {
                        cached.Add(monitor);
                    }

                    return cached;
                }
            }
        }

        var result = new HashSet<nint>();
        int monitorCount = monitors.Count;
        if (monitorCount == 0)
        {
            UpdateSharedMonitorScanCache(result);
            return result;
        }

        var undecided = new List<MonitorSnapshot>(monitorCount);
        for (int i = 0; i < monitorCount; i++)
        {
            MonitorSnapshot monitor = monitors[i];
            // Monitors with a zero handle or an empty area cannot be matched against window
            // rectangles, so they are never settled or reported.
            if (monitor.MonitorHandle == 0 || !monitor.Bounds.HasArea)
            {
                continue;
            }

            undecided.Add(monitor);
        }

        uint ownPid = unchecked((uint)Environment.ProcessId);
        var classBuffer = new StringBuilder(64);
        int visited = 0;
        _ = NativeMethods.EnumWindows(
            (hwnd, _) =>
            {
                // Stops enumerating once every monitor is settled or after 256 windows, which
                // bounds the cost of each scan.
                if (undecided.Count == 0 || ++visited > 256)
                {
                    return false;
                }

                // Hidden, minimized and cloaked windows are skipped; they neither claim nor block
                // a monitor.
                if (hwnd == 0 ||
                    !DockNativeMethods.IsWindowVisible(hwnd) ||
                    DockNativeMethods.IsIconic(hwnd) ||
                    NativeMethods.IsWindowCloaked(hwnd))
                {
                    return true;
                }

                DockNativeMethods.GetWindowThreadProcessId(hwnd, out uint processId);
                // Windows of this process, such as the dock itself, and windows with no resolvable
                // process never decide a monitor.
                if (processId == 0 || processId == ownPid)
                {
                    return true;
                }

                long exStyle = NativeMethods.GetExStyleOf(hwnd);
                if ((exStyle & (NativeMethods.WsExToolWindow | WsExTransparent)) != 0)
                {
                    return true;
                }

                classBuffer.Clear();
                _ = DockNativeMethods.GetClassNameW(hwnd, classBuffer, classBuffer.Capacity);
                string className = classBuffer.ToString();
                if (ShellSurfaceWindows.IsShellSurface(className) ||
                    DesktopSurfaceWatcher.IsDesktopViewWindow(hwnd, className))
                {
                    return true;
                }

                var nativeRect = new DockNativeMethods.NativeRect();
                // DWM extended frame bounds are tried first; GetWindowRect is the fallback, and
                // the window is skipped only when both fail.
                if (DockNativeMethods.DwmGetWindowAttribute(
                        hwnd,
                        DockNativeMethods.DwmWaExtendedFrameBounds,
                        out nativeRect,
                        System.Runtime.InteropServices.Marshal.SizeOf<DockNativeMethods.NativeRect>()) != 0 &&
                    !DockNativeMethods.GetWindowRect(hwnd, out nativeRect))
                {
                    return true;
                }

                var rect = new PixelRect(
                    nativeRect.Left,
                    nativeRect.Top,
                    nativeRect.Right,
                    nativeRect.Bottom);
                if (!rect.HasArea)
                {
                    return true;
                }

                bool isMaximized = DockNativeMethods.IsZoomed(hwnd);
                bool isForeground = hwnd == foreground;
                // Chrome and transience are computed at most once per window, on first need, even
                // when the window touches several monitors.
                bool? gameLikeChrome = null;
                bool? transient = null;

                // Walks backwards so RemoveAt(i) does not shift the monitors still to be visited.
                for (int i = undecided.Count - 1; i >= 0; i--)
                {
                    MonitorSnapshot monitor = undecided[i];
                    if (!rect.Intersects(monitor.Bounds))
                    {
                        continue;
                    }

                    // Maximized windows never mark a monitor as visible full screen, but they can
                    // still obstruct it below.
                    if (!isMaximized && DockVacateRules.CoversMonitor(rect, monitor.Bounds, CoverTolerance))
                    {
                        bool chrome = gameLikeChrome ??= IsGameLikeFullScreenChrome(hwnd);
                        if (chrome)
                        {
                            result.Add(monitor.MonitorHandle);
                            undecided.RemoveAt(i);
                            continue;
                        }
                    }

                    // Transient windows, by the DockVacateRules test, neither claim nor block a
                    // monitor, so a full-screen window further down can still decide it.
                    bool transientWindow = transient ??= IsTransientWindow(hwnd, className);
                    if (!transientWindow &&
                        FullScreenAvoidanceRules.IsSignificantMonitorObstruction(
                            rect,
                            monitor.Bounds,
                            isForeground))
                    {
                        undecided.RemoveAt(i);
                    }
                }

                // Returning false ends EnumWindows early once no monitor is left undecided.
                return undecided.Count > 0;
            },
            0);

        UpdateSharedMonitorScanCache(result);

        return result;
    }

    /// <summary>
    /// Requires a non-maximized window covering its monitor, or targetMonitor when given, and
    /// game-like chrome.
    /// </summary>
    internal static bool IsGameLikeFullScreen(nint window, nint targetMonitor = 0) =>
        IsFullScreen(window, targetMonitor, excludeMaximized: true) &&
        IsGameLikeFullScreenChrome(window);

    /// <summary>
    /// True when the foreground is game-like full screen itself, or is a transient window of the
    /// same process as a game-like full-screen window. That window can be its owner, its root
    /// owner, or the first relevant window below it on the same monitor. Example: a popup dialog
    /// raised by a full-screen game sits above the game window, so the game stays in this state.
    /// </summary>
    internal static bool IsTrueFullScreenContext(nint foregroundWindow, nint targetMonitor = 0)
    {
        if (foregroundWindow == nint.Zero || DockNativeMethods.IsIconic(foregroundWindow))
        {
            return false;
        }

        if (IsGameLikeFullScreen(foregroundWindow, targetMonitor))
        {
            return true;
        }

        _ = DockNativeMethods.GetWindowThreadProcessId(foregroundWindow, out uint foregroundPid);
        if (foregroundPid == 0 || foregroundPid == unchecked((uint)Environment.ProcessId))
        {
            return false;
        }

        nint monitor = targetMonitor != 0
            ? targetMonitor
            : DockNativeMethods.MonitorFromWindow(foregroundWindow, MonitorDefaultToNearest);

        var seen = new HashSet<nint>
        {
            foregroundWindow,
        };

        nint owner = NativeMethods.GetWindow(foregroundWindow, NativeMethods.GwOwner);
        // Follows at most 8 owner links, and seen.Add stops the walk if the chain loops back to a
        // window already visited.
        for (int i = 0; i < 8 && owner != 0 && seen.Add(owner); i++, owner = NativeMethods.GetWindow(owner, NativeMethods.GwOwner))
        {
            if (DockNativeMethods.IsWindowVisible(owner) &&
                IsGameLikeFullScreen(owner, monitor))
            {
                return true;
            }
        }

        // The root owner is checked separately because it can lie past the 8 links walked above.
        nint ancestor = DockNativeMethods.GetAncestor(foregroundWindow, GaRootOwner);
        if (ancestor != 0 &&
            ancestor != foregroundWindow &&
            DockNativeMethods.IsWindowVisible(ancestor) &&
            IsGameLikeFullScreen(ancestor, monitor))
        {
            return true;
        }

        var classBuffer = new StringBuilder(64);
        _ = DockNativeMethods.GetClassNameW(foregroundWindow, classBuffer, classBuffer.Capacity);
        string className = classBuffer.ToString();
        if (ShellSurfaceWindows.IsShellSurface(className))
        {
            return false;
        }

        // A non-transient foreground window is treated as a real application in front and ends the
        // search.
        if (!IsTransientWindow(foregroundWindow, className))
        {
            return false;
        }

        // The taskbar owner's process id is used to let shell windows be passed over during the
        // walk below. A foreground window belonging to that process is never counted.
        uint shellPid = ReadShellExplorerProcessId();
        if (shellPid != 0 && foregroundPid == shellPid)
        {
            return false;
        }

        // Walks downward in z-order from the foreground, visiting at most 256 windows and counting
        // at most 48 that pass the filters.
        nint zChild = NativeMethods.GetWindow(foregroundWindow, NativeMethods.GwHwndNext);
        const int MaxZScan = 256;
        const int MaxVisible = 48;
        int zScanned = 0;
        int visibleScanned = 0;
        var zClassBuffer = new StringBuilder(64);
        while (zChild != 0 && zScanned++ < MaxZScan && visibleScanned < MaxVisible)
        {
            if (!DockNativeMethods.IsWindowVisible(zChild) ||
                DockNativeMethods.IsIconic(zChild) ||
                NativeMethods.IsWindowCloaked(zChild))
            {
                zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                continue;
            }

            _ = DockNativeMethods.GetWindowThreadProcessId(zChild, out uint zPid);
            if (zPid == 0 || zPid == unchecked((uint)Environment.ProcessId))
            {
                zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                continue;
            }

            long zExStyle = NativeMethods.GetExStyleOf(zChild);
            if ((zExStyle & (NativeMethods.WsExToolWindow | WsExTransparent)) != 0)
            {
                zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                continue;
            }

            zClassBuffer.Clear();
            _ = DockNativeMethods.GetClassNameW(zChild, zClassBuffer, zClassBuffer.Capacity);
            string zClassName = zClassBuffer.ToString();
            if (ShellSurfaceWindows.IsShellSurface(zClassName))
            {
                zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                continue;
            }

            // Windows whose nearest monitor differs from the target are passed over, so windows on
            // other screens never end the walk.
            if (monitor != 0 &&
                DockNativeMethods.MonitorFromWindow(zChild, MonitorDefaultToNearest) != monitor)
            {
                zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                continue;
            }

            visibleScanned++;
            // Same-process windows decide the walk: game-like full screen returns true, transient
            // ones are stepped over, and any other ends the search with false.
            if (zPid == foregroundPid)
            {
                if (IsGameLikeFullScreen(zChild, monitor))
                {
                    return true;
                }

                if (IsTransientWindow(zChild, zClassName))
                {
                    zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
                    continue;
                }

                break;
            }

            // A window from another process ends the walk unless it belongs to the taskbar's
            // process; with no taskbar found, every such window ends it.
            if (shellPid == 0 || zPid != shellPid)
            {
                break;
            }

            zChild = NativeMethods.GetWindow(zChild, NativeMethods.GwHwndNext);
        }

        return false;
    }

    /// <summary>
    /// Reads the window's styles and passes six facts to DockVacateRules: maximized, popup style,
    /// standard dialog class "#32770", tool window, full caption with sizing frame, and app-window
    /// style.
    /// </summary>
    private static bool IsTransientWindow(nint window, string className)
    {
        long style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlStyle);
        long exStyle = NativeMethods.GetExStyleOf(window);
        return DockVacateRules.IsTransientFullScreenChildWindow(
            DockNativeMethods.IsZoomed(window),
            (style & NativeMethods.WsPopup) != 0,
            string.Equals(className, "#32770", StringComparison.Ordinal),
            (exStyle & NativeMethods.WsExToolWindow) != 0,
            (style & NativeMethods.WsCaption) == NativeMethods.WsCaption &&
                (style & NativeMethods.WsThickFrame) != 0,
            (exStyle & NativeMethods.WsExAppWindow) != 0);
    }

    /// <summary>
    /// Returns 0 when no Shell_TrayWnd window exists; callers treat 0 as no shell process known.
    /// </summary>
    private static uint ReadShellExplorerProcessId()
    {
        nint shellTray = TaskbarNativeMethods.FindWindowW("Shell_TrayWnd", null);
        if (shellTray == 0)
        {
            return 0;
        }

        _ = DockNativeMethods.GetWindowThreadProcessId(shellTray, out uint pid);
        return pid;
    }

    /// <summary>
    /// Collects caption and sizing frame, ApplicationFrameWindow host class, tool or transparent,
    /// and topmost from the window. It passes them, after two fixed leading arguments, to
    /// TaskbarCornerRules.ShouldSuspendForFullScreen.
    /// </summary>
    private static bool IsGameLikeFullScreenChrome(nint window)
    {
        long style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GwlStyle);
        long exStyle = NativeMethods.GetExStyleOf(window);
        var classBuffer = new StringBuilder(64);
        _ = DockNativeMethods.GetClassNameW(window, classBuffer, classBuffer.Capacity);
        var className = classBuffer.ToString();
        bool isUwpHost = string.Equals(
            className,
            "ApplicationFrameWindow",
            StringComparison.Ordinal);
        bool hasCaptionAndThickFrame =
            (style & NativeMethods.WsCaption) == NativeMethods.WsCaption &&
            (style & NativeMethods.WsThickFrame) != 0;
        bool isToolOrTransparent =
            (exStyle & (NativeMethods.WsExToolWindow | WsExTransparent)) != 0;
        bool isTopmost = (exStyle & NativeMethods.WsExTopMost) != 0;

        return TaskbarCornerRules.ShouldSuspendForFullScreen(
            true,
            false,
            hasCaptionAndThickFrame,
            isUwpHost,
            isToolOrTransparent,
            isTopmost);
    }

    /// <summary>
    /// The target comparison makes sure the window's own monitor is the one asked about.
    /// </summary>
    internal static bool IsFullScreen(nint window, nint targetMonitor = 0, bool excludeMaximized = false)
    {
        return TryGetFullScreenMonitor(window, out nint monitor, targetMonitor, excludeMaximized) &&
            (targetMonitor == 0 || targetMonitor == monitor);
    }

    /// <summary>
    /// Sets monitor to the window's nearest monitor whenever the rectangle read succeeds, even if
    /// the result is false. Check relies on that value when true context applies without native
    /// covering.
    /// </summary>
    private static bool TryGetFullScreenMonitor(
        nint window,
        out nint monitor,
        nint targetMonitor = 0,
        bool excludeMaximized = false)
    {
        monitor = 0;

        if (window == 0 ||
            DockNativeMethods.IsIconic(window) ||
            (excludeMaximized && DockNativeMethods.IsZoomed(window)))
        {
            return false;
        }

        _ = DockNativeMethods.GetWindowThreadProcessId(window, out uint pid);
        // Unlike the window scan, a process id of 0 is not rejected here; only this process's own
        // windows are.
        if (pid == unchecked((uint)Environment.ProcessId))
        {
            return false;
        }

        var classBuffer = new StringBuilder(64);
        _ = DockNativeMethods.GetClassNameW(window, classBuffer, classBuffer.Capacity);
        var className = classBuffer.ToString();
        if (ShellSurfaceWindows.IsShellSurface(className) ||
            DesktopSurfaceWatcher.IsDesktopViewWindow(window, className))
        {
            return false;
        }

        var nativeRect = new DockNativeMethods.NativeRect();
        var getBounds = DockNativeMethods.DwmGetWindowAttribute(
            window,
            DockNativeMethods.DwmWaExtendedFrameBounds,
            out nativeRect,
            System.Runtime.InteropServices.Marshal.SizeOf<DockNativeMethods.NativeRect>());
        if (getBounds != 0 && !DockNativeMethods.GetWindowRect(window, out nativeRect))
        {
            return false;
        }

        var windowRect = new PixelRect(
            nativeRect.Left,
            nativeRect.Top,
            nativeRect.Right,
            nativeRect.Bottom);

        monitor = DockNativeMethods.MonitorFromWindow(window, MonitorDefaultToNearest);

        // GetMonitorInfoW needs Size set to the structure's size before the call.
        var mi = new DockNativeMethods.MonitorInfo
        {
            Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<DockNativeMethods.MonitorInfo>(),
            DeviceName = string.Empty,
        };

        // Coverage is measured against the full monitor rectangle, not the work area, so a window
        // that leaves room for the taskbar does not count.
        if (monitor != 0 &&
            (targetMonitor == 0 || targetMonitor == monitor) &&
            DockNativeMethods.GetMonitorInfoW(monitor, ref mi))
        {
            return DockVacateRules.CoversMonitor(
                windowRect,
                new PixelRect(
                    mi.Monitor.Left,
                    mi.Monitor.Top,
                    mi.Monitor.Right,
                    mi.Monitor.Bottom),
                CoverTolerance);
        }

        return false;
    }
}
