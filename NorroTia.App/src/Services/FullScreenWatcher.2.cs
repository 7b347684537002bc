/*
 * Polls the foreground window every two seconds on the dispatcher and sorts it into three nested
 * full-screen states, each paired with its monitor. The broadest state is the foreground window's
 * frame covering its monitor. The middle state drops maximized windows. The narrowest is a
 * game-like context. Check combines TryGetFullScreenMonitor, a bounds-versus-monitor test that
 * excludes this process's own windows and shell and desktop surfaces, with
 * IsTrueFullScreenContext. That method also accepts a small transient window that sits over a
 * game-like full-screen window of the same process. Start must be called to run the first check
 * and arm the timer, and Changed fires only when one of the six published values moves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Services
{
    /// <summary>
    /// 轮询前台全屏窗口（WM_DISPLAYCHANGE 不会因 App 切换而触发）。
    /// </summary>
    internal sealed class FullScreenWatcher : IDisposable
    {
        /// <summary>
        /// Polling period, so a switch into or out of full screen can be noticed up to two seconds
        /// late.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);
        /// <summary>
        /// GetWindow and GetAncestor selectors used to walk owner chains; the two style masks are
        /// the Win32 WS_EX_TRANSPARENT and WS_CAPTION bits.
        /// </summary>
        private const uint GW_OWNER = 4;
        private const uint GA_ROOTOWNER = 3;
        private const long WsExTransparent = 0x20;
        private const long WsCaption = 0x00C00000;
        private readonly DispatcherTimer _timer;

        internal FullScreenWatcher()
        {
            // DispatcherTimer binds to the dispatcher of the constructing thread, so construct on
            // the UI thread; Background priority lets input and rendering run first, and Changed
            // handlers run on that thread.
            _timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = CheckInterval
            };
            _timer.Tick += (_, _) => Check();
        }

        /// <summary>
        /// The flags nest: game-like implies true full screen, which implies full screen. Each
        /// monitor handle is zero whenever its flag is false.
        /// </summary>
        internal bool IsFullScreenInFront { get; private set; }
        internal bool IsTrueFullScreenInFront { get; private set; }
        internal bool IsGameLikeFullScreenInFront { get; private set; }
        internal nint FullScreenMonitorHandle { get; private set; }
        internal nint TrueFullScreenMonitorHandle { get; private set; }
        internal nint GameLikeFullScreenMonitorHandle { get; private set; }
        /// <summary>
        /// A zero argument never matches, so the zero handle stored while nothing is full screen
        /// cannot give a false positive.
        /// </summary>
        internal bool IsFullScreenOnMonitor(nint monitorHandle) =>
            monitorHandle != nint.Zero && FullScreenMonitorHandle == monitorHandle;
        internal bool IsTrueFullScreenOnMonitor(nint monitorHandle) =>
            monitorHandle != nint.Zero && TrueFullScreenMonitorHandle == monitorHandle;
        internal bool IsGameLikeFullScreenOnMonitor(nint monitorHandle) =>
            monitorHandle != nint.Zero && GameLikeFullScreenMonitorHandle == monitorHandle;

        internal event Action? Changed;

        /// <summary>
        /// Check runs synchronously first, so the properties are valid at once and Changed may fire
        /// before Start returns.
        /// </summary>
        internal void Start()
        {
            Check();
            _timer.Start();
        }

        /// <summary>
        /// Only stops the timer; Changed subscribers and the Tick handler stay attached.
        /// </summary>
        public void Dispose() => _timer.Stop();

        private void Check()
        {
            var fg = DockNativeMethods.GetForegroundWindow();
            // fg may be zero or minimized, which makes this false. monitor can still come back
            // non-zero when the window merely failed the coverage test, hence the masking below.
            var hasAnyFullScreen = TryGetFullScreenMonitor(fg, out var monitor);
            // 停靠条退边判定（不含最大化窗口）必须与「全屏兜底」分离：
            // 否则 Chromium 页面内全屏 + 窗口未最大化时，工作面积仍顶住边缘，条会一直占位。
            var hasVacateFullScreen = hasAnyFullScreen && !DockNativeMethods.IsZoomed(fg);
            var trueFullScreenContext = IsTrueFullScreenContext(fg);
            // Layout state: a non-maximized covering window, or a game context whose foreground
            // window need not cover the monitor itself.
            var hasFullScreenLayout = hasVacateFullScreen || trueFullScreenContext;

            // 任务栏暂避兜底：全屏窗口本身含非真全屏时，再按全屏上下文判定一次。
            var hasFullScreen = hasAnyFullScreen || trueFullScreenContext;

            // Prefers the monitor from the coverage test. When only the game context holds and
            // that test returned zero, it falls back to the monitor nearest the foreground window.
            var onMonitor = monitor != 0
                ? monitor
                : hasFullScreen && fg != nint.Zero
                    ? DockNativeMethods.MonitorFromWindow(fg, DockNativeMethods.MonitorDefaultToNearest)
                    : nint.Zero;
            var fullOnMonitor = hasFullScreen ? onMonitor : nint.Zero;
            var trueOnMonitor = hasFullScreenLayout ? onMonitor : nint.Zero;
            var gameOnMonitor = trueFullScreenContext ? onMonitor : nint.Zero;

            // Unchanged state raises nothing; for example, focus moving between two full-screen
            // windows on the same monitor keeps every value equal.
            if (hasFullScreen == IsFullScreenInFront
                && hasFullScreenLayout == IsTrueFullScreenInFront
                && trueFullScreenContext == IsGameLikeFullScreenInFront
                && fullOnMonitor == FullScreenMonitorHandle
                && trueOnMonitor == TrueFullScreenMonitorHandle
                && gameOnMonitor == GameLikeFullScreenMonitorHandle)
                return;

            // All six values are written before Changed is raised, so handlers read a consistent
            // snapshot.
            IsFullScreenInFront = hasFullScreen;
            IsTrueFullScreenInFront = hasFullScreenLayout;
            IsGameLikeFullScreenInFront = trueFullScreenContext;
            FullScreenMonitorHandle = fullOnMonitor;
            TrueFullScreenMonitorHandle = trueOnMonitor;
            GameLikeFullScreenMonitorHandle = gameOnMonitor;
            Changed?.Invoke();
        }

        /// <summary>
        /// 真实全屏游戏/视频（带标题栏/边框/缩放压边的窗口）。
        /// 无边框浏览器「浏览器窗口全屏」不算，任务栏保持可用。
        /// </summary>
        internal static bool IsGameLikeFullScreen(nint window, nint targetMonitor = 0) =>
            IsFullScreen(window, targetMonitor, true) && IsGameLikeFullScreenChrome(window);

        /// <summary>
        /// 游戏前台语境：游戏窗与真全屏游戏窗口共享同一显示器时，
        /// 游戏内设置/覆盖层等可能临时变成其他无边框窗口；
        /// 只要存在它们之上的前台窗口或进程内真全屏窗口，就仍按游戏处理。
        /// </summary>
        internal static bool IsTrueFullScreenContext(nint foregroundWindow, nint targetMonitor = 0)
        {
            // No foreground window, or a minimized one, is never a game context.
            if (foregroundWindow == nint.Zero || DockNativeMethods.IsIconic(foregroundWindow))
                return false;
            if (IsGameLikeFullScreen(foregroundWindow, targetMonitor))
                return true;

            // The out value is the owning process id; zero (window gone) or this process's own id
            // ends the check.
            DockNativeMethods.GetWindowThreadProcessId(foregroundWindow, out var fgTid);
            if (fgTid == 0 || fgTid == (uint)Environment.ProcessId)
                return false;

            // One monitor is resolved here and used to restrict the owner, root and z-order checks
            // below.
            var monitor = targetMonitor != nint.Zero
                ? targetMonitor
                : DockNativeMethods.MonitorFromWindow(
                    foregroundWindow,
                    DockNativeMethods.MonitorDefaultToNearest);
            // seen plus the cap of 8 bounds the owner walk and stops it on a repeated handle.
            var seen = new HashSet<nint> { foregroundWindow };

            // 游戏覆盖层通常由游戏窗体拥有，沿所有者链向上查找。
            var owned = NativeMethods.GetWindow(
                foregroundWindow,
                GW_OWNER);
            for (var i = 0; i < 8 && owned != nint.Zero && seen.Add(owned);
                owned = NativeMethods.GetWindow(owned, GW_OWNER), i++)
            {
                if (DockNativeMethods.IsWindowVisible(owned)
                    && IsGameLikeFullScreen(owned, monitor))
                    return true;
            }

            // Also tests the root owner, skipped when the foreground window is its own root.
            var root = DockNativeMethods.GetAncestor(
                foregroundWindow,
                GA_ROOTOWNER);
            if (root != nint.Zero
                && root != foregroundWindow
                && DockNativeMethods.IsWindowVisible(root)
                && IsGameLikeFullScreen(root, monitor))
                return true;

            // Class names longer than 63 characters are truncated by the 64-char buffer.
            var foregroundClass = new StringBuilder(64);
            DockNativeMethods.GetClassNameW(
                foregroundWindow,
                foregroundClass,
                foregroundClass.Capacity);
            var foregroundClassName = foregroundClass.ToString();
            if (ShellSurfaceWindows.IsShellSurface(foregroundClassName))
                return false;

            // 只有瞬态小窗（对话框/弹出/置顶窗）才可能盖在真全屏游戏之上。
            if (!IsTransientWindow(foregroundWindow, foregroundClassName))
                return false;

            // Zero when the taskbar window is missing, in which case any other-process window ends
            // the scan.
            var shellProcessId = ReadShellExplorerProcessId();
            if (shellProcessId != 0 && fgTid == shellProcessId)
                return false;

            // Walks the z-order downward from the foreground window, looking at most 256 windows
            // deep and counting at most 48 eligible ones.
            var candidate = NativeMethods.GetWindow(
                foregroundWindow,
                NativeMethods.GW_HWNDNEXT);
            var scanned = 0;
            var processWindowsAbove = 0;
            var classBuffer = new StringBuilder(64);
            while (candidate != nint.Zero && scanned++ < 256 && processWindowsAbove < 48)
            {
                // Invisible, minimized and cloaked windows are passed without counting toward the
                // 48.
                if (!DockNativeMethods.IsWindowVisible(candidate)
                    || DockNativeMethods.IsIconic(candidate)
                    || NativeMethods.IsWindowCloaked(candidate))
                {
                    candidate = NativeMethods.GetWindow(
                        candidate,
                        NativeMethods.GW_HWNDNEXT);
                    continue;
                }

                DockNativeMethods.GetWindowThreadProcessId(candidate, out var candidateTid);
                // Windows of this process or with no readable owner are ignored.
                if (candidateTid == 0 || candidateTid == (uint)Environment.ProcessId)
                {
                    candidate = NativeMethods.GetWindow(
                        candidate,
                        NativeMethods.GW_HWNDNEXT);
                    continue;
                }

                var exStyle = NativeMethods.GetExStyleOf(candidate);
                // 工具窗/鼠标穿透窗不算全屏覆盖层。
                if ((exStyle & (NativeMethods.WS_EX_TOOLWINDOW
                    | WsExTransparent)) != 0)
                {
                    candidate = NativeMethods.GetWindow(
                        candidate,
                        NativeMethods.GW_HWNDNEXT);
                    continue;
                }

                classBuffer.Clear();
                DockNativeMethods.GetClassNameW(
                    candidate,
                    classBuffer,
                    classBuffer.Capacity);
                var candidateClassName = classBuffer.ToString();
                if (ShellSurfaceWindows.IsShellSurface(candidateClassName))
                {
                    candidate = NativeMethods.GetWindow(
                        candidate,
                        NativeMethods.GW_HWNDNEXT);
                    continue;
                }

                // Windows nearest another monitor cannot be the game underneath.
                if (monitor != nint.Zero
                    && DockNativeMethods.MonitorFromWindow(
                        candidate,
                        DockNativeMethods.MonitorDefaultToNearest) != monitor)
                {
                    candidate = NativeMethods.GetWindow(
                        candidate,
                        NativeMethods.GW_HWNDNEXT);
                    continue;
                }

                // Same-process window: a game-like one ends the scan with true, and a
                // non-transient one blocks it. Any other process's window ends the scan unless it
                // belongs to the shell process. Example: game dialog, then Explorer window, then
                // the game's full-screen frame returns true.
                processWindowsAbove++;
                if (candidateTid == fgTid)
                {
                    if (IsGameLikeFullScreen(candidate, monitor))
                        return true;
                    if (!IsTransientWindow(candidate, candidateClassName))
                        break;
                }
                else if (shellProcessId == 0 || candidateTid != shellProcessId)
                {
                    break;
                }

                candidate = NativeMethods.GetWindow(
                    candidate,
                    NativeMethods.GW_HWNDNEXT);
            }

            // Nothing game-like was found before a blocker or a scan limit.
            return false;
        }

        /// <summary>
        /// Collects maximized, popup, standard-dialog class (#32770), tool-window,
        /// caption-with-sizing-frame and app-window traits; DockVacateRules decides from them.
        /// </summary>
        private static bool IsTransientWindow(nint window, string className)
        {
            var style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_STYLE);
            var exStyle = NativeMethods.GetExStyleOf(window);
            return DockVacateRules.IsTransientFullScreenChildWindow(
                DockNativeMethods.IsZoomed(window),
                (style & NativeMethods.WS_POPUP) != 0,
                string.Equals(className, "#32770", StringComparison.Ordinal),
                (exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0,
                hasCaptionAndThickFrame: (style & WsCaption) == WsCaption
                    && (style & NativeMethods.WS_SIZEBOX) != 0,
                isAppWindow: (exStyle & NativeMethods.WS_EX_APPWINDOW) != 0);
        }

        /// <summary>
        /// Process id owning the taskbar window Shell_TrayWnd, or 0 if none exists.
        /// </summary>
        private static uint ReadShellExplorerProcessId()
        {
            var shell = TaskbarNativeMethods.FindWindowW("Shell_TrayWnd", null);
            if (shell == nint.Zero)
                return 0;
            DockNativeMethods.GetWindowThreadProcessId(shell, out var shellTid);
            return shellTid;
        }

        /// <summary>为 true 时游戏类窗口最大化不算全屏（任务栏恢复显示）。</summary>
        internal static bool IsFullScreen(
            nint window,
            nint targetMonitor = 0,
            bool excludeMaximized = false)
            => TryGetFullScreenMonitor(window, out var monitor, targetMonitor, excludeMaximized)
                && (targetMonitor == nint.Zero || targetMonitor == monitor);

        /// <summary>
        /// 恢复时复用前台窗查询的显示器，避免再次枚举显示器目标窗口。
        /// 判定条件与 <see cref="IsFullScreen(nint,nint,bool)"/> 完全一致。
        /// </summary>
        private static bool TryGetFullScreenMonitor(
            nint window,
            out nint monitor,
            nint targetMonitor = 0,
            bool excludeMaximized = false)
        {
            // Cleared first so every early exit before the monitor lookup leaves zero.
            monitor = nint.Zero;

            if (window == nint.Zero
                || DockNativeMethods.IsIconic(window)
                || (excludeMaximized && DockNativeMethods.IsZoomed(window)))
                return false;

            DockNativeMethods.GetWindowThreadProcessId(window, out var tid);
            // This process's own windows never count as full screen.
            if (tid == (uint)Environment.ProcessId)
                return false;

            // 排除桌面 / 系统外壳拥有的那一大片「全屏」，否则任务栏永远藏着。
            var classBuf = new StringBuilder(64);
            DockNativeMethods.GetClassNameW(window, classBuf, classBuf.Capacity);
            var className = classBuf.ToString();
            if (ShellSurfaceWindows.IsShellSurface(className)
                || DesktopSurfaceWatcher.IsDesktopViewWindow(window, className))
                return false;

            // DWM extended frame bounds exclude invisible resize borders. A non-zero HRESULT falls
            // back to GetWindowRect, and failure of both gives false.
            if (DockNativeMethods.DwmGetWindowAttribute(
                window,
                DockNativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var rect,
                Marshal.SizeOf<DockNativeMethods.NativeRect>()) != 0
                && !DockNativeMethods.GetWindowRect(window, out rect))
                return false;

            // Set before the coverage test, so a false result can still carry a non-zero monitor.
            monitor = DockNativeMethods.MonitorFromWindow(
                window,
                DockNativeMethods.MonitorDefaultToNearest);
            // GetMonitorInfoW requires the Size field to be filled in.
            var mi = new DockNativeMethods.MonitorInfo
            {
                Size = (uint)Marshal.SizeOf<DockNativeMethods.MonitorInfo>(),
                DeviceName = string.Empty
            };
            if (monitor != nint.Zero
                && (targetMonitor == nint.Zero || targetMonitor == monitor)
                && DockNativeMethods.GetMonitorInfoW(monitor, ref mi))
            {
                // Compares against the full monitor rectangle rather than the work area, with a
                // tolerance argument of 2.
                return DockVacateRules.CoversMonitor(
                    new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom),
                    new PixelRect(
                        mi.Monitor.Left,
                        mi.Monitor.Top,
                        mi.Monitor.Right,
                        mi.Monitor.Bottom),
                    2);
            }

            return false;
        }

        /// <summary>
        /// Callers have already confirmed full screen, so isFullScreen is passed as true. The class
        /// check, the caption-plus-sizing-frame bits, the tool or transparent bits and the topmost
        /// bit feed TaskbarCornerRules.ShouldSuspendForFullScreen, whose result is returned.
        /// </summary>
        private static bool IsGameLikeFullScreenChrome(nint window)
        {
            var style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_STYLE);
            var exStyle = NativeMethods.GetExStyleOf(window);
            var classBuf = new StringBuilder(64);
            DockNativeMethods.GetClassNameW(window, classBuf, classBuf.Capacity);
            var appFrame = string.Equals(classBuf.ToString(), "ApplicationFrameWindow",
                StringComparison.Ordinal);
            var hasFrame = (style & WsCaption) == WsCaption
                && (style & NativeMethods.WS_SIZEBOX) != 0;
            var toolOrTransparent = (exStyle & (NativeMethods.WS_EX_TOOLWINDOW | WsExTransparent)) != 0;
            var topmost = (exStyle & NativeMethods.WS_EX_TOPMOST) != 0;
            return TaskbarCornerRules.ShouldSuspendForFullScreen(
                isFullScreen: true,
                excludeMaximized: false,
                hasFrame: hasFrame,
                isApplicationFrame: appFrame,
                hasWindowFrameEdge: toolOrTransparent,
                forceShow: topmost);
        }
    }
}
