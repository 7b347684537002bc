/*
 * Tracks whether the Windows desktop is currently shown, meaning no ordinary application window
 * covers it, and raises Changed when that state, card coverage or the need for a topmost layer
 * changes. WinEvent subscriptions on a shared pump forward events onto the Dispatcher captured at
 * construction, and OnWinEvent decides which events lead to an evaluation. All evaluation work
 * goes through Evaluate, which three timers drive: a 16 ms fast timer that coalesces immediate
 * requests, a 150 ms settle timer debounced per burst, and a 500 ms trailing timer for one or two
 * follow-up passes. Evaluate finds the desktop window, rebinds the Explorer-scoped hook, tests the
 * foreground window, then walks top-level windows down to the desktop, counting blockers and card
 * windows above it. Start must run first, because both hook refresh methods return early until
 * _started is set.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Desktop;

namespace NorroTia.App.Services;

/// <summary>
/// Filters handed to the pump read the shell process id through Volatile and the reorder flag is
/// changed with Interlocked, because these fields are shared with pump callbacks that may run off
/// the dispatcher thread.
/// </summary>
internal sealed class DesktopSurfaceWatcher : IDisposable
{
    /// <summary>
    /// EvaluateImmediate calls Evaluate directly only when at least this long has passed since the
    /// last evaluation. For example, last at 100 and now 108 gives 8 &lt; 15, so the fast timer
    /// runs it about 16 ms later instead.
    /// </summary>
    private const long MinImmediateIntervalMs = 15;
    /// <summary>
    /// ScheduleCheck restarts the settle timer only within this window after a burst begins. A
    /// continuous stream of events therefore still produces an evaluation within about 200 + 150 ms
    /// of the burst start, instead of being postponed forever.
    /// </summary>
    private const long MaxBurstDebounceMs = 200;
    /// <summary>
    /// Zero serves both as OBJID_WINDOW for object ids and as CHILDID_SELF for child ids, so
    /// filters that require it pass only events about a window itself.
    /// </summary>
    private const int ObjidWindow = 0;
    private const uint EventSystemDesktopSwitch = 0x0020;
    private const uint EventObjectCloaked = 0x8017;
    private const uint EventObjectUncloaked = 0x8018;
    private const uint WinEventSkipOwnProcess = 0x0002;
    private const uint GaRoot = 2;
    /// <summary>
    /// A window counts as click-through only when this bit and WS_EX_TRANSPARENT are both set.
    /// </summary>
    private const long WsExLayered = 0x00080000;
    /// <summary>
    /// Both style bits must be present for a topmost non-tool window to count as application-like
    /// in IsApplicationWindowBlocking.
    /// </summary>
    private const long CaptionAndThickFrame = 0x00C40000;

    /// <summary>
    /// Called on every evaluation; handles that are zero, destroyed, hidden or minimized are
    /// dropped before use.
    /// </summary>
    private readonly Func<IReadOnlyList<nint>> _cardHandles;
    private readonly Dispatcher _dispatcher;
    private readonly BackgroundWinEventPump _pump;
    private readonly DispatcherTimer _fastTimer;
    private readonly DispatcherTimer _evaluateTimer;
    private readonly DispatcherTimer _trailingTimer;
    /// <summary>
    /// Holds only the fixed hooks created by Start that came back active; Dispose releases them.
    /// </summary>
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _subscriptions = [];
    /// <summary>
    /// Scoped to the Explorer process id in _shellProcessId, and replaced whenever that id changes.
    /// </summary>
    private BackgroundWinEventPump.WinEventSubscription? _shellShowHook;
    /// <summary>
    /// Exists only while the desktop is shown; SyncRaisedGlobalObjectHook creates and drops it.
    /// </summary>
    private BackgroundWinEventPump.WinEventSubscription? _raisedGlobalObjectHook;
    private uint _shellProcessId;
    private long _lastEvaluateTick;
    private long _burstStartedTick;
    /// <summary>
    /// A window that began restoring from minimized while the desktop was shown; it counts as
    /// blocking until _restoreDeadline or until it is no longer iconic.
    /// </summary>
    private nint _restoringWindow;
    private long _restoreDeadline;
    /// <summary>
    /// 1 while a REORDER dispatch is queued and has not yet started, 0 otherwise.
    /// </summary>
    private int _reorderQueued;
    private bool _started;
    /// <summary>
    /// True when trailing passes wait for the desktop to stop being shown, false when they wait for
    /// it to become shown.
    /// </summary>
    private bool _trailingForExit;
    private int _trailingPassesRemaining;
    private bool _disposed;

    private static readonly uint CurrentProcessId = (uint)Environment.ProcessId;
    private static readonly TimeSpan FastCoalesceDelay = TimeSpan.FromMilliseconds(16);
    /// <summary>
    /// Also serves as the grace period for a restoring window after EVENT_SYSTEM_MINIMIZEEND.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan TrailingSettleDelay = TimeSpan.FromMilliseconds(500);

    internal event Action? Changed;
    internal bool IsDesktopShown { get; private set; }
    internal bool IsTopmostLayerRequired { get; private set; }
    internal bool HasRaisedGlobalObjectHook => _raisedGlobalObjectHook?.IsActive == true;
    internal uint ShellHookProcessId => Volatile.Read(ref _shellProcessId);

    /// <summary>
    /// Must be constructed on the thread whose Dispatcher should own the timers, since
    /// Dispatcher.CurrentDispatcher is captured here and every handler and marshalled event runs
    /// there.
    /// </summary>
    internal DesktopSurfaceWatcher(Func<IReadOnlyList<nint>> cardHandles, BackgroundWinEventPump? pump = null)
    {
        _cardHandles = cardHandles;
        _pump = pump ?? BackgroundWinEventPump.Shared;
        var dispatcher = Dispatcher.CurrentDispatcher;
        _dispatcher = dispatcher;
        // The DispatcherTimer constructor that takes a callback starts the timer immediately, so
        // each timer is stopped right after creation.
        _fastTimer = new DispatcherTimer(FastCoalesceDelay, DispatcherPriority.Render, OnFastTick, dispatcher);
        _fastTimer.Stop();
        _evaluateTimer = new DispatcherTimer(SettleDelay, DispatcherPriority.Input, OnEvaluateTick, dispatcher);
        _evaluateTimer.Stop();
        _trailingTimer = new DispatcherTimer(TrailingSettleDelay, DispatcherPriority.Background, OnTrailingTick, dispatcher);
        _trailingTimer.Stop();
    }

    internal void Start()
    {
        if (_started || _disposed) return;
        // Set before RefreshShellShowHook is called below, since that method does nothing while
        // _started is false.
        _started = true;
        Hook(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND,
            e => e.ChildId == ObjidWindow && e.ObjectId == ObjidWindow);
        Hook(NativeMethods.EVENT_SYSTEM_MINIMIZESTART, NativeMethods.EVENT_SYSTEM_MINIMIZEEND,
            e => e.ChildId == ObjidWindow && e.ObjectId == ObjidWindow);
        // Desktop switch events are filtered on the child id only, not on the object id.
        Hook(EventSystemDesktopSwitch, EventSystemDesktopSwitch,
            e => e.ChildId == ObjidWindow);
        Hook(EventObjectCloaked, EventObjectUncloaked,
            e => BackgroundWinEventPump.IsTopLevelWindowEvent(in e));
        // Only the shell process id is used here; the returned handle is discarded.
        FindDesktopSurfaceWindow(out uint shell);
        RefreshShellShowHook(shell);
        ScheduleCheck();
    }

    /// <summary>
    /// Runs three stages: an immediate or coalesced evaluation, a debounced settle check about 150
    /// ms later, and a single trailing pass about 500 ms later, which runs only while the desktop
    /// is still not shown.
    /// </summary>
    internal void ScheduleToggleDesktopCheck()
    {
        if (_disposed) return;
        EvaluateImmediate();
        ScheduleCheck();
        ArmTrailingSettleCheck(forExit: false);
    }

    internal void ScheduleCheck()
    {
        if (_disposed)
            return;
        long now = Environment.TickCount64;
        // An idle settle timer marks the start of a new burst.
        if (!_evaluateTimer.IsEnabled)
        {
            _burstStartedTick = now;
            _evaluateTimer.Start();
            return;
        }
        // Past 200 ms into the burst, further requests leave the pending tick alone, so it fires
        // on schedule.
        if (now - _burstStartedTick < MaxBurstDebounceMs)
        {
            _evaluateTimer.Stop();
            _evaluateTimer.Start();
        }
    }

    /// <summary>
    /// 安排延后的补评估:退出换态补两拍,其余补一拍。
    /// </summary>
    private void ArmTrailingSettleCheck(bool forExit)
    {
        // Two passes are armed for exit mode and one otherwise; OnTrailingTick stops early once
        // the desktop reaches the state the mode waits for.
        _trailingForExit = forExit;
        _trailingPassesRemaining = forExit ? 2 : 1;
        // Stopping before starting restarts the full 500 ms interval even when the timer was
        // already running.
        _trailingTimer.Stop();
        _trailingTimer.Start();
    }

    public void Dispose()
    {
        // Set first, so queued dispatcher actions and timer ticks that check it do nothing once
        // disposal begins.
        _disposed = true;
        _fastTimer.Stop();
        _evaluateTimer.Stop();
        _trailingTimer.Stop();

        _raisedGlobalObjectHook?.Dispose();
        _raisedGlobalObjectHook = null;
        _shellShowHook?.Dispose();
        _shellShowHook = null;
        foreach (var subscription in _subscriptions)
            subscription.Dispose();
        _subscriptions.Clear();
    }

    /// <summary>
    /// 查找桌面窗口:优先选择 Explorer 进程中置顶的 Progman/WorkerW 候选,
    /// 其次是承载 SHELLDLL_DefView 的容器,最后回退到 Progman。
    /// </summary>
    internal static nint FindDesktopSurfaceWindow(out uint shellProcessId)
    {
        shellProcessId = 0;
        // The shell process id comes from Progman, or from GetShellWindow when Progman is absent.
        nint progman = NativeMethods.FindWindowW("Progman", null);
        if (progman != 0)
            NativeMethods.GetWindowThreadProcessId(progman, out shellProcessId);
        else
        {
            nint shellWindow = DockNativeMethods.GetShellWindow();
            if (shellWindow != 0)
                NativeMethods.GetWindowThreadProcessId(shellWindow, out shellProcessId);
        }
        nint progmanTarget = 0;
        nint progmanView = 0;
        if (progman != 0)
        {
            if (IsTopmostDesktopCandidate(progman, "Progman", shellProcessId))
                progmanTarget = progman;
            if (NativeMethods.FindWindowExW(progman, 0, "SHELLDLL_DefView", null) != 0)
                progmanView = progman;
        }
        nint target = progmanTarget;
        nint view = progmanView;
        nint worker = 0;
        // FindWindowExW with parent 0 walks top-level WorkerW windows one after another, starting
        // after the previous match.
        while ((worker = NativeMethods.FindWindowExW(0, worker, "WorkerW", null)) != 0)
        {
            NativeMethods.GetWindowThreadProcessId(worker, out uint workerProcess);
            // A WorkerW is chosen as target only when the shell process is known and owns it, and
            // only if no earlier candidate was found.
            if (target == 0 && shellProcessId != 0 && workerProcess == shellProcessId &&
                IsTopmostDesktopCandidate(worker, "WorkerW", shellProcessId))
                target = worker;
            if (view == 0 && NativeMethods.FindWindowExW(worker, 0, "SHELLDLL_DefView", null) != 0)
            {
                view = worker;
                // When neither Progman nor the shell window gave a process id, the process hosting
                // the first view container is adopted.
                if (shellProcessId == 0)
                    shellProcessId = workerProcess;
            }
            if (target != 0 && view != 0)
                break;
        }
        // Fallback order: a topmost candidate, else the window hosting SHELLDLL_DefView, else
        // Progman, which may itself be 0. For example, with a non-topmost Progman and a WorkerW
        // hosting the view, that WorkerW is returned.
        if (target is 0) return view is not 0 ? view : progman;

        return target;
    }

    /// <summary>判断窗口是否为 Explorer 桌面的 SHELLDLL_DefView 或其中的 SysListView32。</summary>
    internal static bool IsDesktopViewWindow(nint window, string className)
    {
        // Only the view window itself, or its first SysListView32 child, passes; the root must be
        // Progman or WorkerW and belong to the same process as GetShellWindow.
        bool isView = className is "SHELLDLL_DefView" or "SysListView32";
        if (!isView) return false;
        nint root = DockNativeMethods.GetAncestor(window, GaRoot);
        if (root is 0 || ClassNameOf(root) is not ("Progman" or "WorkerW")) return false;
        DockNativeMethods.GetWindowThreadProcessId(root, out uint rootProcess);
        DockNativeMethods.GetWindowThreadProcessId(DockNativeMethods.GetShellWindow(), out uint shellProcess);
        nint defView = NativeMethods.FindWindowExW(root, 0, "SHELLDLL_DefView", null);
        return rootProcess != 0 && rootProcess == shellProcess && defView != 0 &&
            (window == defView || window == NativeMethods.FindWindowExW(defView, 0, "SysListView32", null));
    }

    private static bool IsTopmostDesktopCandidate(nint window, string className, uint shellProcessId)
    {
        // Cheap rejections run first; cloaking does not reject here but is passed on to the rules
        // together with the window size.
        if (shellProcessId == 0)
            return false;
        bool visible = NativeMethods.IsWindowVisible(window);
        if (!visible)
            return false;
        bool topmost = NativeMethods.IsTopmostWindow(window);
        if (!topmost)
            return false;
        bool cloaked = NativeMethods.IsWindowCloaked(window);
        // A window whose rectangle cannot be read is never a candidate.
        if (!DockNativeMethods.GetWindowRect(window, out var rect))
            return false;
        return DesktopSurfaceRules.IsTopmostShellDesktopSurface(
            true, className, visible, cloaked, topmost,
            rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    private void Hook(uint eventMin, uint eventMax, Func<WinEventMessage, bool> filter)
    {
        // Subscriptions skip events from this process; an inactive subscription is disposed at
        // once and not kept.
        var subscription = _pump.Subscribe(
            eventMin, eventMax, filter, ForwardBackgroundEvent,
            0, WinEventSkipOwnProcess, 0);
        if (subscription.IsActive)
            _subscriptions.Add(subscription);
        else
            subscription.Dispose();
    }

    internal static bool ShouldForwardShellObjectEvent(in WinEventMessage message)
    {
        // REORDER events pass only for window 0 or the desktop window, which report top-level
        // z-order changes; other event types must concern a top-level window.
        if (message.ChildId != ObjidWindow)
            return false;
        if (message.EventType == NativeMethods.EVENT_OBJECT_REORDER)
            return message.Window == 0 || message.Window == DockNativeMethods.GetDesktopWindow();
        return BackgroundWinEventPump.IsTopLevelWindowEvent(in message);
    }

    internal static bool ShouldForwardRaisedObjectEvent(in WinEventMessage message, uint shellProcessId)
    {
        if (message.EventType == NativeMethods.EVENT_OBJECT_REORDER)
            return ShouldForwardShellObjectEvent(in message);
        if (message.EventType != NativeMethods.EVENT_OBJECT_SHOW ||
            !BackgroundWinEventPump.IsTopLevelWindowEvent(in message)) return false;
        NativeMethods.GetWindowThreadProcessId(message.Window, out uint process);
        // Windows of the shell process are left out because the shell-scoped hook already delivers
        // them; when the id is 0 this exclusion is skipped.
        if (shellProcessId != 0 && process == shellProcessId)
            return false;
        long exStyle = NativeMethods.GetExStyleOf(message.Window);
        bool appWindow = (exStyle & NativeMethods.WS_EX_APPWINDOW) != 0;
        bool noActivate = (exStyle & NativeMethods.WS_EX_NOACTIVATE) != 0;
        bool clickThrough = (exStyle & WsExLayered) != 0 && (exStyle & NativeMethods.WS_EX_TRANSPARENT) != 0;
        return DesktopSurfaceRules.ShouldEvaluateWindowShowWhileRaised(appWindow, noActivate, clickThrough);
    }

    /// <summary>
    /// Marshals each forwarded event onto the dispatcher at Input priority and rechecks disposal
    /// when it runs.
    /// </summary>
    private void ForwardBackgroundEvent(WinEventMessage message)
    {
        if (_disposed || _dispatcher.HasShutdownStarted)
            return;
        if (message.EventType == NativeMethods.EVENT_OBJECT_REORDER)
        {
            // 短时间内的大量 REORDER 只在队列中保留一次处理。
            if (Interlocked.CompareExchange(ref _reorderQueued, 1, 0) != 0)
                return;
            _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // The flag is cleared before OnWinEvent runs, so a REORDER arriving during that
                // handling queues a new pass.
                Interlocked.Exchange(ref _reorderQueued, 0);
                if (!_disposed) OnWinEvent(0, message.EventType, message.Window,
                    message.ObjectId, message.ChildId, message.EventThread, message.EventTime);
            }));
            return;
        }
        _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (!_disposed) OnWinEvent(0, message.EventType, message.Window,
                message.ObjectId, message.ChildId, message.EventThread, message.EventTime);
        }));
    }

    /// <summary>
    /// A process id of 0 removes the shell hook; the same id with an active hook is kept; any other
    /// id replaces the hook with one scoped to that process, without the skip-own-process flag.
    /// </summary>
    internal void RefreshShellShowHook(uint shellProcessId)
    {
        if (!_started || _disposed)
            return;
        if (shellProcessId == 0)
        {
            _shellShowHook?.Dispose();
            _shellShowHook = null;
            // Clearing the id also makes the raised-hook filter stop excluding any process.
            Volatile.Write(ref _shellProcessId, 0);
            return;
        }
        if (shellProcessId == Volatile.Read(ref _shellProcessId) && _shellShowHook?.IsActive == true)
            return;
        _shellShowHook?.Dispose();
        _shellShowHook = null;
        // The id is recorded even if subscribing fails; the IsActive check above then makes the
        // next call with the same id try again.
        Volatile.Write(ref _shellProcessId, shellProcessId);
        var subscription = _pump.Subscribe(
            NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_REORDER,
            message => ShouldForwardShellObjectEvent(in message), ForwardBackgroundEvent,
            shellProcessId, 0, 0);
        if (subscription.IsActive)
            _shellShowHook = subscription;
        else
            subscription.Dispose();
    }

    private void SyncRaisedGlobalObjectHook(bool desktopShown)
    {
        // The hook is dropped whenever the desktop is not shown or the watcher is stopped, and
        // created at most once while shown.
        if (!_started || _disposed || !desktopShown)
        {
            _raisedGlobalObjectHook?.Dispose();
            _raisedGlobalObjectHook = null;
            return;
        }
        if (_raisedGlobalObjectHook?.IsActive == true)
            return;
        var subscription = _pump.Subscribe(
            NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_REORDER,
            message => ShouldForwardRaisedObjectEvent(in message, Volatile.Read(ref _shellProcessId)),
            ForwardBackgroundEvent,
            0, WinEventSkipOwnProcess, 0);
        if (subscription.IsActive)
            _raisedGlobalObjectHook = subscription;
        else
            subscription.Dispose();
    }

    private void TryRebindShellProcess()
    {
        // Compares the process behind Progman, or the shell window, with the stored id and rebinds
        // only when it is nonzero and different.
        nint anchor = NativeMethods.FindWindowW("Progman", null);
        if (anchor == 0)
            anchor = DockNativeMethods.GetShellWindow();
        if (anchor == 0)
            return;

        NativeMethods.GetWindowThreadProcessId(anchor, out uint process);
        if (process != 0 && process != Volatile.Read(ref _shellProcessId))
            RefreshShellShowHook(process);
    }

    /// <summary>
    /// 合并评估入口:距上次评估不足最小间隔时交给快速计时器合并;force 时立即评估。
    /// </summary>
    private void EvaluateImmediate(bool force = false)
    {
        if (_disposed) return;
        long now = Environment.TickCount64;
        if (force || now - _lastEvaluateTick >= MinImmediateIntervalMs)
        {
            // A direct evaluation replaces any pending coalesced one.
            _fastTimer.Stop();
            Evaluate();
            return;
        }
        // An already running fast timer is not restarted, so repeated requests cannot postpone it.
        if (!_fastTimer.IsEnabled)
            _fastTimer.Start();
    }

    private void OnFastTick(object? sender, EventArgs e)
    {
        _fastTimer.Stop();
        if (!_disposed) Evaluate();
    }

    private void OnEvaluateTick(object? sender, EventArgs e)
    {
        _evaluateTimer.Stop();
        if (!_disposed) Evaluate();
    }

    private void OnTrailingTick(object? sender, EventArgs e)
    {
        _trailingTimer.Stop();
        if (_disposed) return;
        // Example in exit mode: 2 passes; the first tick leaves 1, evaluates and restarts if the
        // desktop is still shown; the second tick leaves 0 and stops.
        if (_trailingPassesRemaining > 0) _trailingPassesRemaining--;
        Evaluate();
        bool continueTrailing = _trailingForExit ? IsDesktopShown : !IsDesktopShown;
        if (_trailingPassesRemaining > 0 && continueTrailing) _trailingTimer.Start();
    }

    private void OnWinEvent(nint hook, uint eventType, nint window, int idObject, int idChild, uint eventThread, uint eventTime)
    {
        UiDiagnostics.Hit(UiActivity.DesktopEvent);
        if (_disposed || idChild != ObjidWindow) return;

        if (eventType == NativeMethods.EVENT_OBJECT_REORDER)
        {
            // Only desktop-level REORDER events matter; a settle check follows only while shown.
            if (window != 0 && window != DockNativeMethods.GetDesktopWindow()) return;
            EvaluateImmediate();
            if (IsDesktopShown) ScheduleCheck();
            return;
        }
        if (idObject != ObjidWindow) return;
        if (eventType is NativeMethods.EVENT_OBJECT_SHOW or NativeMethods.EVENT_OBJECT_HIDE or
            EventObjectCloaked or EventObjectUncloaked)
        {
            // Child windows and events without a window are ignored.
            if (window == 0 || NativeMethods.IsChildWindow(window)) return;
            if (eventType == NativeMethods.EVENT_OBJECT_SHOW)
            {
                string className = ClassNameOf(window);
                if (className == "Shell_TrayWnd")
                {
                    NativeMethods.GetWindowThreadProcessId(window, out uint pid);
                    // 托盘进程重建后重新挂接 Explorer 钩子,避免钩子停留在旧进程上。
                    if (pid != 0 && pid != _shellProcessId)
                    {
                        RefreshShellShowHook(pid);
                        EvaluateImmediate();
                        ScheduleCheck();
                        return;
                    }
                }
                if (className is "WorkerW" or "Progman")
                {
                    EvaluateImmediate();
                    ScheduleCheck();
                    return;
                }
                // While shown, another window appearing matters only when the rules accept its
                // styles, and any follow-up then runs in exit mode.
                if (IsDesktopShown)
                {
                    long exStyle = NativeMethods.GetExStyleOf(window);
                    bool appWindow = (exStyle & NativeMethods.WS_EX_APPWINDOW) != 0;
                    bool noActivate = (exStyle & NativeMethods.WS_EX_NOACTIVATE) != 0;
                    bool clickThrough = (exStyle & WsExLayered) != 0 && (exStyle & NativeMethods.WS_EX_TRANSPARENT) != 0;
                    if (DesktopSurfaceRules.ShouldEvaluateWindowShowWhileRaised(appWindow, noActivate, clickThrough))
                        EvaluateAndFollowUpWhileRaised();
                    return;
                }
                // While not shown, only these window classes fall through to the debounced check
                // at the end.
                if (className is not ("CabinetWClass" or "ExploreWClass" or "#32770" or "OperationStatusWindow")) return;
            }
            else if (eventType == NativeMethods.EVENT_OBJECT_HIDE)
            {
                string hiddenClass = ClassNameOf(window);
                if (hiddenClass is "WorkerW" or "Progman")
                {
                    EvaluateImmediate();
                    if (IsDesktopShown) ScheduleCheck();
                    return;
                }
                // Hiding of other window classes is ignored.
                if (hiddenClass is not ("CabinetWClass" or "ExploreWClass" or "#32770" or "OperationStatusWindow")) return;
            }
            else if (eventType == EventObjectUncloaked && IsDesktopShown)
            {
                EvaluateAndFollowUpWhileRaised();
                return;
            }
        }

        if (eventType == NativeMethods.EVENT_SYSTEM_FOREGROUND && window != 0)
        {
            // Rebinding runs first, so evaluations below use the current Explorer process.
            TryRebindShellProcess();
            if (IsDesktopShown)
            {
                // force skips the 15 ms coalescing, so the new foreground is judged at once.
                EvaluateAndFollowUpWhileRaised(force: true);
                return;
            }
            string foregroundClass = ClassNameOf(window);
            if (foregroundClass is "Progman" or "WorkerW")
            {
                EvaluateImmediate();
                ScheduleCheck();
                return;
            }
        }

        if (eventType == NativeMethods.EVENT_SYSTEM_MINIMIZEEND && IsDesktopShown)
        {
            // A restoring window that would block hides the desktop immediately, without
            // evaluating, since it may still be iconic; Evaluate keeps it as a blocker for at most
            // SettleDelay.
            if (IsApplicationWindowBlocking(window, _shellProcessId, isRestoring: true))
            {
                _restoringWindow = window;
                _restoreDeadline = Environment.TickCount64 + (long)SettleDelay.TotalMilliseconds;
                // Passes not shown and not covered, with no topmost layer required.
                UpdateDesktopState(false, false);
                ScheduleCheck();
            }
            else
            {
                EvaluateAndFollowUpWhileRaised(force: true);
            }
            return;
        }

        if (eventType == NativeMethods.EVENT_SYSTEM_MINIMIZESTART)
        {
            // A minimize may reveal the desktop; the single trailing pass keeps checking while it
            // is still not shown.
            if (!IsDesktopShown)
                EvaluateImmediate();
            ArmTrailingSettleCheck(forExit: false);
        }
        // Every event that reaches this point gets a debounced settle check.
        ScheduleCheck();
    }

    private void EvaluateAndFollowUpWhileRaised(bool force = false)
    {
        // When the request is coalesced onto the fast timer, IsDesktopShown still holds the
        // previous result, and the follow-ups depend on that value.
        EvaluateImmediate(force);
        if (!IsDesktopShown)
            return;
        ScheduleCheck();
        ArmTrailingSettleCheck(forExit: true);
    }

    private void Evaluate()
    {
        using var span = UiDiagnostics.Measure("桌面状态评估");

        // Recorded at the start, so the 15 ms interval and the restore deadline use this
        // evaluation's time.
        _lastEvaluateTick = Environment.TickCount64;
        nint desktopSurface = FindDesktopSurfaceWindow(out uint shellProcess);
        RefreshShellShowHook(shellProcess);
        bool hasSurface = desktopSurface != 0;

        // The restoring window is dropped once its deadline passes or it is no longer minimized.
        if (_restoringWindow != 0 &&
            (_lastEvaluateTick >= _restoreDeadline || !NativeMethods.IsIconic(_restoringWindow)))
            _restoringWindow = 0;

        nint foreground = DockNativeMethods.GetForegroundWindow();
        // Blocking can come from the foreground window, from the backing window that
        // TransientForegroundResolver finds for it, or from the restoring window; a zero restoring
        // window never blocks.
        bool foregroundBlocks = IsApplicationWindowBlocking(foreground, shellProcess, isRestoring: false) ||
            (TransientForegroundResolver.TryResolveBackingWindow(foreground, 0, out var backing) &&
                IsApplicationWindowBlocking(backing.Handle, shellProcess, isRestoring: false)) ||
            IsApplicationWindowBlocking(_restoringWindow, shellProcess, isRestoring: true);
        int blockers = 0;
        // A hash set gives fast lookups during enumeration, and its count is the number of visible
        // card windows.
        var surfaces = _cardHandles()
            .Where(handle => handle != 0 && DockNativeMethods.IsWindow(handle) &&
                NativeMethods.IsWindowVisible(handle) && !NativeMethods.IsIconic(handle))
            .ToHashSet();
        int surfacesAbove = 0;
        // When there is no surface or the foreground already blocks, enumeration is skipped and
        // both counters stay 0.
        if (hasSurface && !foregroundBlocks)
        {
            // 自上而下枚举到桌面窗口为止,遮挡窗口达到 3 个即停止。
            NativeMethods.EnumWindows((window, _) =>
            {
                // EnumWindows goes from top to bottom, so reaching the desktop surface ends the
                // walk; windows below it cannot cover it.
                if (window == desktopSurface)
                    return false;
                if (!NativeMethods.IsWindowVisible(window) || NativeMethods.IsIconic(window))
                    return true;

                // Card windows are counted before the cloaked and topmost checks, so they never
                // count as blockers.
                if (surfaces.Contains(window))
                {
                    surfacesAbove++;
                    return true;
                }
                if (NativeMethods.IsWindowCloaked(window))
                    return true;

                long ex = NativeMethods.GetExStyleOf(window);
                if ((ex & NativeMethods.WS_EX_TOPMOST) != 0)
                    return true;
                bool appWindow = (ex & NativeMethods.WS_EX_APPWINDOW) != 0;
                bool toolWindow = (ex & NativeMethods.WS_EX_TOOLWINDOW) != 0;
                bool noActivate = (ex & NativeMethods.WS_EX_NOACTIVATE) != 0;
                bool clickThrough = (ex & WsExLayered) != 0 && (ex & NativeMethods.WS_EX_TRANSPARENT) != 0;
                bool disabled = !DockNativeMethods.IsWindowEnabled(window);

                // App, tool and no-activate windows keep these defaults and are not measured; the
                // rules receive them as they are.
                int width = 100;
                int height = 100;
                bool hasTitle = true;
                if (!appWindow && !toolWindow && !noActivate)
                {
                    if (DockNativeMethods.GetWindowRect(window, out var rect))
                    {
                        width = rect.Right - rect.Left;
                        height = rect.Bottom - rect.Top;
                    }
                    else
                    {
                        // A rectangle that cannot be read is passed as zero size.
                        width = 0;
                        height = 0;
                    }
                    // The title length is read only for disabled windows.
                    if (disabled)
                        hasTitle = DockNativeMethods.GetWindowTextLengthW(window) > 0;
                }

                NativeMethods.GetWindowThreadProcessId(window, out uint processId);
                bool fromShell = shellProcess != 0 && processId == shellProcess;
                string className = ClassNameOf(window);
                if (DesktopSurfaceRules.CountsAsOrdinaryBlocker(
                        fromShell, className, appWindow, toolWindow, noActivate, false, false,
                        clickThrough, disabled, hasTitle, width, height))
                    blockers++;

                return blockers < 3;
            }, 0);
        }

        bool shown = DesktopSurfaceRules.IsDesktopShown(hasSurface, blockers, foregroundBlocks);

        // Cards count as covered when fewer were seen above the desktop than are visible. For
        // example, 3 visible and 2 above gives covered. When enumeration was skipped, any visible
        // card counts as covered.
        UpdateDesktopState(shown, surfacesAbove < surfaces.Count,
            shown && NativeMethods.IsTopmostWindow(desktopSurface));
    }

    /// <summary>只有桌面显示态、卡面覆盖或置顶层需求真实变化时才触发 Changed。</summary>
    private void UpdateDesktopState(bool shown, bool anySurfaceCovered, bool topmostLayerRequired = false)
    {
        // Trailing passes end once their goal is reached: normal mode when the desktop becomes
        // shown, exit mode when it stops being shown.
        if (shown)
        {
            if (!_trailingForExit)
            {
                _trailingPassesRemaining = 0;
                _trailingTimer.Stop();
            }
        }
        else if (_trailingForExit)
        {
            _trailingPassesRemaining = 0;
            _trailingTimer.Stop();
        }

        // The third argument is true when a card is covered or the topmost-layer requirement
        // differs from its previous value.
        DesktopSurfaceAction action = DesktopSurfaceRules.ActionFor(
            IsDesktopShown, shown, anySurfaceCovered || IsTopmostLayerRequired != topmostLayerRequired);
        IsDesktopShown = shown;
        IsTopmostLayerRequired = topmostLayerRequired;
        // Runs on every update, so the raised hook follows the new shown state even when Changed
        // is not raised.
        SyncRaisedGlobalObjectHook(shown);
        if (action != DesktopSurfaceAction.None)
            Changed?.Invoke();
    }

    /// <summary>
    /// 判定单个窗口是否作为前台遮挡桌面;本进程的窗口不计入。
    /// </summary>
    private static bool IsApplicationWindowBlocking(
        nint window, uint shellProcess, bool isRestoring = false)
    {
        // Zero, child and invisible windows are rejected before any process or style lookup.
        if (window == 0 || NativeMethods.IsChildWindow(window) || !NativeMethods.IsWindowVisible(window))
            return false;

        NativeMethods.GetWindowThreadProcessId(window, out uint processId);
        if (processId == CurrentProcessId || !DockNativeMethods.GetWindowRect(window, out var rect))
            return false;

        long exStyle = NativeMethods.GetExStyleOf(window);

        bool topmost = (exStyle & NativeMethods.WS_EX_TOPMOST) != 0;
        bool appLikeTopmost = false;
        if (topmost)
        {
            long style = NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_STYLE);
            // Topmost windows count as application-like when they have WS_EX_APPWINDOW, or when
            // they are not tool windows and have both caption and thick-frame style bits.
            appLikeTopmost = (exStyle & NativeMethods.WS_EX_APPWINDOW) != 0 ||
                (exStyle & NativeMethods.WS_EX_TOOLWINDOW) == 0 &&
                (style & CaptionAndThickFrame) == CaptionAndThickFrame;
        }

        bool fromShell = shellProcess != 0 && processId == shellProcess;
        string className = ClassNameOf(window);

        return DesktopSurfaceRules.CountsAsForegroundBlocker(
            true, false, false, fromShell,
            className, true,
            NativeMethods.IsIconic(window), NativeMethods.IsWindowCloaked(window), topmost,
            (exStyle & WsExLayered) != 0 && (exStyle & NativeMethods.WS_EX_TRANSPARENT) != 0,
            rect.Right - rect.Left, rect.Bottom - rect.Top,
            isRestoring, appLikeTopmost);
    }

    private static string ClassNameOf(nint window)
    {
        // Class names longer than the 64-character buffer come back truncated; on failure an empty
        // string is returned.
        var builder = new System.Text.StringBuilder(64);
        return DockNativeMethods.GetClassNameW(window, builder, builder.Capacity) > 0 ? builder.ToString() : string.Empty;
    }
}
