/*
 * Hides the Windows taskbars for a session that is backed by a durable journal and an external
 * guard process, and restores them when the session is stopped, fails or is disposed. StartAsync
 * creates the journal, registers WinEvent hooks, claims a named runtime scope and launches the
 * guard. The guard must exit with code 0 within two seconds before the caller's policy callback
 * runs. Hook callbacks arrive off the UI thread and only call Queue, which folds them into one
 * dispatcher pass of Reconcile; a 500 ms timer calls Reconcile as well. Callers that need a usable
 * taskbar take a Reveal lease, which is counted against the journal's RunId and, once disposed,
 * leaves a short grace window.
 */
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Taskbar;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace NorroTia.App.Taskbar;

/// <summary>
/// Runtime host for the process-binding full-hide primitive. Windows remains
/// authoritative: menu projections are event scoped, and polling repairs the
/// state if a shell surface ignores a prior observation.
/// </summary>
internal sealed partial class TaskbarFullHideController : IDisposable
{
    /// <summary>
    /// How long consecutive unsettled results may persist before TrackResult gives up and calls
    /// Fail.
    /// </summary>
    private const int FailureGraceMs = 1500;
    /// <summary>
    /// Grace window, in milliseconds, that EndReveal and EndQuickLinkMenu add after a lease is
    /// released.
    /// </summary>
    private const int RevealGraceMs = 750;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Each tick runs Reconcile, including after a failed restore, when FinishStop restarts the
    /// timer so recovery keeps being attempted.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(500),
    };
    private readonly TaskbarFullHideWindows _windows = new(null);
    /// <summary>
    /// Session-wide hooks created by StartAsync; Suspend disposes and clears them.
    /// </summary>
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _hooks = [];
    /// <summary>
    /// Hooks filtered to the current bar snapshot; they are kept separate so ClearBarHooks can drop
    /// them without touching _hooks.
    /// </summary>
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _barHooks = [];
    // Immutable snapshot: the poller takes a local reference and never
    // iterates a collection the UI thread mutates.
    private HashSet<nint> _observedBars = [];
    /// <summary>
    /// Non-null means taskbar state has been changed and still has to be restored; NeedsRestore
    /// reads it.
    /// </summary>
    private TaskbarFullHideJournal? _journal;
    /// <summary>
    /// Guard process started by the watchdog launcher; its exit code decides whether the session
    /// may proceed.
    /// </summary>
    private Process? _guard;
    /// <summary>
    /// Tick of the last minimize or focus event, corrected for queue delay; it starts below zero,
    /// before any real tick value, and is written from hook threads through Interlocked.
    /// </summary>
    private long _minimizedAt = -1000;
    private (uint pid, long startMs) _explorer;
    private nint _foreground;
    /// <summary>
    /// Set by ObserveForeground only when the foreground handle changes, so it records when the
    /// current foreground window arrived.
    /// </summary>
    private long _foregroundAt;
    private long _revealUntil;
    private long _quickLinkUntil;
    private long _hiddenInputUntil;
    /// <summary>
    /// Tick of the first unsettled result in an unbroken run of failures; null while results
    /// settle.
    /// </summary>
    private long? _failureAt;
    private bool? _lastSettledShow;
    private bool _initial;
    private bool _panelSession;
    private bool _quickLinkSession;
    private bool _hiddenInputSession;
    private bool _readyToUse;
    private bool _quickLinkInputReady;
    private bool _hiddenInputReady;
    private bool _disposed;
    /// <summary>
    /// Outstanding lease counts; a count above zero, or a deadline in the matching *Until field
    /// that has not yet passed, keeps a lease window open.
    /// </summary>
    private int _revealCount;
    private int _quickLinkCount;
    private int _hiddenInputCount;
    /// <summary>
    /// 0/1 flag that folds many hook callbacks into a single pending dispatcher pass.
    /// </summary>
    private int _queued;
    /// <summary>
    /// In-flight journal restore; StopAsync hands it back to repeat callers instead of starting a
    /// second restore.
    /// </summary>
    private Task<bool>? _stopTask;
    /// <summary>
    /// Pending keyboard-focus repair for a taskbar menu popup; only one runs at a time.
    /// </summary>
    private Task? _menuFocus;

    private const uint EventSystemMenuPopupStart = 0x0006;
    private const uint EventSystemMenuPopupEnd = 0x0007;
    private const uint EventObjectLocationChange = 0x800B;

    /// <summary>
    /// Lease handle returned to callers. Ready tells whether the taskbar reached a usable state
    /// before the wait ended. A not-ready handle carries a null release, so disposing it does
    /// nothing.
    /// </summary>
    internal sealed class Reveal(Action? release, bool ready) : IDisposable
    {
        private Action? _release = release;

        internal bool Ready { get; } = ready;

        public void Dispose()
        {
            // Swapping the delegate out before invoking it makes release run at most once, even
            // when Dispose is called twice or from two threads.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

    internal TaskbarFullHideController()
    {
        _timer.Tick += (_, _) => Reconcile();
    }

    internal bool IsActive { get; private set; }
    internal bool NeedsRestore => _journal != null;
    /// <summary>
    /// True only while a restore task from StopAsync is still running.
    /// </summary>
    internal bool IsRestoring => _stopTask is { IsCompleted: false };
    internal bool IsTemporarySwitchRevealActive => _switchRevealCts != null;
    internal event Action<string>? Failed;
    internal event Action? Restored;
    internal event Action<bool>? EdgeBlockingChanged;
    internal event Action? SwitchRevealChanged;

    /// <summary>
    /// Returns true only when a new session was fully started and mayStart reported success; a
    /// session that was already active and stopped cleanly returns the earlier active state instead
    /// of starting again.
    /// </summary>
    internal async Task<bool> StartAsync(Func<bool> mayStart)
    {
        BackgroundWinEventPump.WinEventSubscription? minimize = null;
        BackgroundWinEventPump.WinEventSubscription? focusTheft = null;
        var scopeQueued = 0;
        var claimed = false;
        // Starting after a failed restore must also finish restoring journals
        // from a prior process. One recovery gate avoids competing writers.
        var active = !_disposed && IsActive;
        await StopAsync();
        // A restore that has not completed leaves NeedsRestore set, and that blocks any new start
        // until the journal is gone.
        if (_disposed || IsActive || NeedsRestore)
        {
            return active;
        }

        // Block our own acquisition path until a prior unclean exit has been restored.
        var guardScope = $@"Local\NorroTia-Taskbar-Guard-{Process.GetCurrentProcess().SessionId}";
        // An outstanding restore ticket means earlier taskbar changes are still unrestored, so
        // acquisition stops here.
        if (TaskbarFullHideRecovery.HasRestoreTicket(guardScope))
        {
            return false;
        }
        EventWaitHandle ownerReady;
        EventWaitHandle guardReady;
        try
        {
            ownerReady = TaskbarFullHideWatchdogLaunch.CreateOwnerReadyEvent(guardScope);
            guardReady = TaskbarFullHideWatchdogLaunch.CreateGuardReadyEvent(guardScope);
        }
        catch (Exception ex)
        {
            Log.Warn($"taskbar full-hide guard scope unavailable: {ex.Message}");
            return false;
        }
        try
        {
            // Acquire the durable transaction first.
            var journal = TaskbarFullHideJournal.Create();
            var previous = _journal;
            // Published before any hook exists, so a hook callback or a concurrent stop already
            // sees a journal to restore.
            _journal = journal;

            // Hook registration is part of the transaction.
            try
            {
                foreach (var type in new[] { 0x0003u, 0x0004u, 0x0005u, 0x0010u })
                {
                    Subscribe(type, false);
                }
                // The minimize callback reads the current tick and subtracts the 32-bit elapsed
                // time since the event. Example: now=0x1_0000_0100 and EventTime=0xFFFFFFF0 give
                // (uint)0x100−0xFFFFFFF0=272, so _minimizedAt=now−272 even across the 32-bit wrap.
                minimize = BackgroundWinEventPump.Shared.Subscribe(NativeMethods.EVENT_SYSTEM_MINIMIZESTART, NativeMethods.EVENT_SYSTEM_MINIMIZESTART, e => e.Window != 0 && e.ObjectId == 0 && e.ChildId == 0, e =>
                {
                    var now = Environment.TickCount64;
                    Interlocked.Exchange(ref _minimizedAt, now - unchecked((uint)now - e.EventTime));
                    Queue();
                });
                // Native focus theft is asynchronous, so its projection is
                // bounded rather than inherited by an indefinite user click.
                focusTheft = BackgroundWinEventPump.Shared.Subscribe(0x000A, 0x000A, e => e.Window != 0 && e.ObjectId == 0 && e.ChildId == 0, e =>
                {
                    var now = Environment.TickCount64;
                    Interlocked.Exchange(ref _minimizedAt, now - unchecked((uint)now - e.EventTime));
                    // scopeQueued debounces bursts: the first event schedules one Queue after 150
                    // ms, and events arriving before that only refresh _minimizedAt.
                    if (Interlocked.Exchange(ref scopeQueued, 1) == 0)
                    {
                        _ = Task.Delay(150).ContinueWith(_ =>
                        {
                            Interlocked.Exchange(ref scopeQueued, 0);
                            Queue();
                        }, TaskScheduler.Default);
                    }
                });
                _hooks.Add(minimize);
                _hooks.Add(focusTheft);
            }
            catch
            {
                minimize?.Dispose();
                focusTheft?.Dispose();
                foreach (var hook in _hooks)
                {
                    hook.Dispose();
                }
                _hooks.Clear();
                // Undoes the publication above so a failed hook registration does not leave a
                // journal that forces a restore.
                Interlocked.Exchange(ref _journal, previous);
                throw;
            }

            try
            {
                // The named scope is process-wide; on any later failure it must be released, which
                // the catch below does when claimed is true.
                claimed = TaskbarFullHideWindows.ClaimRuntimeScope(@"Local\NorroTia-TaskbarFullHide");
                if (!claimed)
                {
                    Interlocked.Exchange(ref _journal, previous);
                    return false;
                }

                _guard = TaskbarFullHideWatchdogLaunch.Start(out var bindingError);
                if (_guard is null)
                {
                    Interlocked.Exchange(ref _journal, previous);
                    IReadOnlyList<string> suppressed = ["edge-blocking", "fullscreen-input"];
                    Log.Warn($"taskbar full-hide guard was {bindingError}; suppressed {string.Join(", ", suppressed)}");
                    return false;
                }
                // Dispose may have run while the guard was launching; the guard is then dropped
                // and no session is started.
                if (_disposed)
                {
                    _guard.Dispose();
                    _guard = null;
                    Interlocked.Exchange(ref _journal, previous);
                    return false;
                }
            }
            catch
            {
                _guard?.Dispose();
                _guard = null;
                foreach (var hook in _hooks)
                {
                    hook.Dispose();
                }
                _hooks.Clear();
                Interlocked.Exchange(ref _journal, previous);
                if (claimed)
                {
                    TaskbarFullHideWindows.ReleaseRuntimeScope();
                }
                throw;
            }

            IsActive = true;
            // Posted to the dispatcher rather than run inline. It subscribes the bar event range
            // only for the explorer process id that _windows currently reports.
            _dispatcher.InvokeAsync(() => SubscribeBars(0x8000, 0x8003, _windows.Explorer.pid));
            _timer.Start();

            // The guard proves ownership by exiting. If it does not exit within 2 s, or exits with
            // a non-zero code, the just-started session is torn down through StopAsync.
            if (!_guard!.WaitForExit(2000))
            {
                Log.Warn($"taskbar full-hide guard did not prove ownership within 2s (pid {_guard.Id})");
                await StopAsync();
                IReadOnlyList<string> suppressed = ["edge-blocking", "fullscreen-input"];
                Log.Warn($"taskbar full-hide guard unavailable; suppressed {string.Join(", ", suppressed)}");
                return false;
            }
            if (_guard!.ExitCode != 0)
            {
                await StopAsync();
                IReadOnlyList<string> suppressed = ["edge-blocking", "fullscreen-input"];
                Log.Warn($"taskbar full-hide guard did not own its journaled processes (exit {_guard.ExitCode}); suppressed {string.Join(", ", suppressed)}");
                return false;
            }

            // The policy callback runs only after the guard has confirmed ownership; a Queue then
            // makes the first Reconcile pass pick up its result.
            var policyApplied = mayStart();
            Queue();
            return policyApplied;
        }
        catch (Exception ex)
        {
            Log.Warn($"taskbar full-hide unavailable: {ex.Message}");
            // Unblocks the edge before StopAsync; StopAsync sends true again if the restore fails.
            EdgeBlockingChanged?.Invoke(false);
            await StopAsync();
            return false;
        }
        finally
        {
            // The ready events are disposed on every exit path after they were created.
            ownerReady.Dispose();
            guardReady.Dispose();
        }
    }

    /// <summary>
    /// Suspends first so hooks and the timer stop before the journal is restored. With no journal
    /// it finishes synchronously as a success.
    /// </summary>
    internal Task<bool> StopAsync()
    {
        var pending = _stopTask;
        if (pending is { IsCompleted: false })
        {
            return pending;
        }
        Suspend();
        var journal = _journal;
        if (journal is null)
        {
            return Task.FromResult(FinishStop(true));
        }
        return _stopTask = RestoreAsync(journal);
    }

    private async Task<bool> RestoreAsync(TaskbarFullHideJournal journal)
    {
        // Restore runs off the UI thread with six attempts.
        var restored = await Task.Run(() => TaskbarFullHideRecovery.Restore(journal, 6));
        // If _journal was replaced or cleared while restoring, this result is stale; the return
        // only reports whether any restore is still needed.
        return _journal != journal ? !NeedsRestore : FinishStop(restored);
    }

    /// <summary>
    /// Synchronous variant used by Fail, with one attempt by default, and by Dispose, with six.
    /// </summary>
    private bool Stop(int recoveryAttempts = 1)
    {
        Suspend();
        var journal = _journal;
        return FinishStop(journal is null || TaskbarFullHideRecovery.Restore(journal, recoveryAttempts));
    }

    /// <summary>
    /// Zeroes every lease count and deadline, so leases released afterwards find an inactive
    /// controller and change nothing.
    /// </summary>
    private void Suspend()
    {
        IsActive = false;
        _readyToUse = false;
        _revealCount = 0;
        _revealUntil = 0;
        _quickLinkCount = 0;
        _quickLinkUntil = 0;
        _quickLinkSession = false;
        _quickLinkInputReady = false;
        _hiddenInputCount = 0;
        _hiddenInputUntil = 0;
        _hiddenInputSession = false;
        _hiddenInputReady = false;
        foreach (var hook in _hooks)
        {
            hook.Dispose();
        }
        _hooks.Clear();
        ClearBarHooks();
        _timer.Stop();
        EdgeBlockingChanged?.Invoke(false);
    }

    /// <summary>
    /// On failure the edge stays blocked and the timer keeps ticking unless disposed. On success
    /// the journal is cleared, shared taskbar ownership is dropped and the guard is released.
    /// </summary>
    private bool FinishStop(bool restored)
    {
        if (!restored)
        {
            // Restore failed: keep the edge blocked and let the timer retry.
            EdgeBlockingChanged?.Invoke(true);
            if (!_disposed)
            {
                _timer.Start();
            }
            return false;
        }

        _journal = null;
        EdgeBlockingChanged?.Invoke(false);
        // Clears the shared flag before native layouts are invalidated, so the layout pass no
        // longer treats the taskbars as owned here.
        TaskbarEdgeGuard.FullHideOwnsTaskbars = false;
        TaskbarEdgeGuard.InvalidateNativeTaskbarLayouts();
        _guard?.Dispose();
        _guard = null;
        return true;
    }

    /// <summary>
    /// Registers one event type; with minimize set, it also records the queue-corrected event time
    /// in _minimizedAt, as the dedicated minimize hook does.
    /// </summary>
    private void Subscribe(uint type, bool minimize)
    {
        _hooks.Add(BackgroundWinEventPump.Shared.Subscribe(type, type, e =>
            e.Window != 0 && e.ObjectId == 0 && e.ChildId == 0, e =>
        {
            if (minimize)
            {
                // Event queue time can be stale under load. Project the delay
                // onto the current tick.
                var now = Environment.TickCount64;
                Interlocked.Exchange(ref _minimizedAt, now - unchecked((uint)now - e.EventTime));
            }
            Queue();
        }));
    }

    private void Queue()
    {
        // A pass is skipped once the dispatcher is shutting down, or when one is already pending.
        if (_dispatcher.HasShutdownStarted || Interlocked.Exchange(ref _queued, 1) != 0)
        {
            return;
        }
        _ = _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // The flag is reset before Reconcile, so events arriving during the pass queue one
            // more pass instead of being lost.
            Interlocked.Exchange(ref _queued, 0);
            if (IsActive)
            {
                Reconcile();
            }
        });
    }

    /// <summary>
    /// Raises Restored only when the restore finished and the controller was not disposed
    /// meanwhile.
    /// </summary>
    private async Task RetryRecoveryAsync()
    {
        if (await StopAsync() && !_disposed)
        {
            Restored?.Invoke();
        }
    }

    private void RepairMenuFocus(uint pid)
    {
        var popup = TaskbarFullHideWindows.FindXamlMenuPopup(pid);
        if (popup != 0)
        {
            RepairMenuFocusForPopup(popup);
        }
    }

    /// <summary>
    /// A new popup is ignored while an earlier repair task is still running, so at most one repair
    /// is in flight.
    /// </summary>
    private void RepairMenuFocusForPopup(nint popup)
    {
        var pending = _menuFocus;
        if (pending is { IsCompleted: false } || popup == 0)
        {
            return;
        }
        _menuFocus = Task.Run(() => TaskbarMenuKeyboardFocus.Repair(popup));
    }

    private void ClearBarHooks()
    {
        foreach (var hook in _barHooks)
        {
            hook.Dispose();
        }
        _barHooks.Clear();
    }

    private void SubscribeBars(uint first, uint last, uint pid)
    {
        // The filter reads the latest published _observedBars snapshot on the hook thread, so
        // events from windows outside it never reach Queue.
        _barHooks.Add(BackgroundWinEventPump.Shared.Subscribe(first, last, e =>
            e.ObjectId == 0 && e.ChildId == 0 && Volatile.Read(ref _observedBars).Contains(e.Window), _ => Queue(), pid, 2));
    }

    // Once an input lease is revoked, keep it removed through every visibility
    // retry until its owner returns all journaled bars to untransparency.
    private bool ApplyQuickLinkHidden(nint primary, uint pid, nint[] bars)
    {
        // Input is restored and the auto-hide flag is set on top of the journaled original appbar
        // flags before anything is hidden; if either fails, no bar is touched.
        if (!RestoreBarInput(bars, pid)
            || !TaskbarFullHideWindows.SetFlags(primary, pid, _journal!.OriginalAppBarFlags | (int)ABF.AutoHide))
        {
            return false;
        }
        EdgeBlockingChanged?.Invoke(true);
        var ok = true;
        foreach (var bar in bars)
        {
            // Non-short-circuit &= keeps hiding the remaining bars after one fails, then reports
            // the combined result.
            ok &= TaskbarFullHideWindows.HideKeepingInput(bar, pid);
        }
        return ok;
    }

    // Apply complete normalization before the durable appbar marker flips, so
    // an exception remains recoverable and never publishes a partial state.
    private bool Apply(nint primary, uint pid, nint[] bars, bool show)
    {
        // Restore disabled and transparent-input bars before showing them.
        if (show && !RestoreBarInput(bars, pid))
        {
            return false;
        }
        // The appbar flags come from the journal, so restore can put back the exact original
        // value.
        if (!TaskbarFullHideWindows.SetFlags(primary, pid, _journal!.OriginalAppBarFlags | (int)ABF.AutoHide))
        {
            return false;
        }
        EdgeBlockingChanged?.Invoke(!show);
        var ok = true;
        foreach (var bar in bars)
        {
            // When hiding, input is made transparent first and visibility is changed only if that
            // worked; when showing, input was already restored above. &= still visits every bar.
            ok &= (show || TaskbarFullHideWindows.ApplyInput(bar, pid, false))
                  && TaskbarFullHideWindows.ApplyVisibility(bar, pid, show, false);
        }
        return ok;
    }

    private static bool RestoreBarInput(nint[] bars, uint pid)
    {
        var ok = true;
        foreach (var bar in bars)
        {
            // A bar whose input cannot be restored is hidden instead of left as it is, and the
            // method reports false.
            if (!TaskbarFullHideWindows.ApplyInput(bar, pid, true))
            {
                TaskbarFullHideWindows.ApplyVisibility(bar, pid, false, false);
                ok = false;
            }
        }
        return ok;
    }

    private TaskbarFullHideForeground ObserveForeground(long now, nint[] bars, uint explorerPid)
    {
        var hwnd = TaskbarFullHideWindows.ReadForeground();
        if (hwnd != _foreground)
        {
            _foreground = hwnd;
            _foregroundAt = now;
        }
        var fg = TaskbarFullHideRules.Classify(
            ShellSurfaceNativeMethods.ClassNameOf(hwnd),
            ShellSurfaceNativeMethods.ProcessNameOf(hwnd));
        // A native-shell or own-panel foreground that is a menu window of one of the observed bars
        // for the explorer process is reported as TaskbarMenu instead.
        return fg is TaskbarFullHideForeground.NativeShell or TaskbarFullHideForeground.OurPanel
               && TaskbarFullHideWindows.IsTaskbarMenuWindow(hwnd, bars, explorerPid)
            ? TaskbarFullHideForeground.TaskbarMenu
            : fg;
    }

    private void TrackResult(bool settled)
    {
        if (settled)
        {
            _failureAt = null;
            return;
        }
        var now = Environment.TickCount64;
        // Example: the first failure at tick 10000 sets _failureAt; a failure at 11200 is still
        // within grace; one at 11500 reaches 1500 ms and calls Fail. Any settled result resets the
        // run.
        _failureAt ??= now;
        if (now - _failureAt >= FailureGraceMs)
        {
            Fail("Windows 任务栏未能切换显示状态。");
        }
    }

    private void Fail(string reason)
    {
        // Stops synchronously before raising Failed, so handlers see an inactive controller.
        Stop();
        Failed?.Invoke(reason);
    }

    internal async Task<Reveal?> PrepareQuickLinkMenuAsync()
    {
        if (!IsActive)
        {
            // A pending restore yields a not-ready lease, so callers can tell "still restoring"
            // from "no session", which gets null.
            return NeedsRestore
                ? new Reveal(null, false)
                : null;
        }
        // The RunId ties release to this session; a lease that outlives a stop and restart does
        // not lower the new session's count.
        var run = _journal!.RunId;
        _quickLinkCount++;
        void release() => EndQuickLinkMenu(run);
        try
        {
            // Polls Reconcile every 35 ms until quick-link input or full readiness is reached,
            // about 300 ms pass, or the session ends or changes run.
            var deadline = Environment.TickCount64 + 300;
            while (true)
            {
                Reconcile();
                if (_quickLinkInputReady || _readyToUse)
                {
                    return new Reveal(release, true);
                }
                if (!IsActive || _journal?.RunId != run)
                {
                    break;
                }
                await Task.Delay(35);
                if (Environment.TickCount64 >= deadline)
                {
                    break;
                }
            }
        }
        catch
        {
            release();
            throw;
        }
        // Timed out or the session changed: the count is given back at once and the caller gets a
        // lease it cannot use.
        release();
        return new Reveal(null, false);
    }

    private void EndQuickLinkMenu(Guid run)
    {
        if (IsActive && _journal?.RunId == run)
        {
            // The count is clamped at zero, and a short grace window keeps the state for
            // RevealGraceMs after release.
            _quickLinkCount = Math.Max(0, _quickLinkCount - 1);
            _quickLinkUntil = Environment.TickCount64 + RevealGraceMs;
            Queue();
        }
    }

    internal async Task<Reveal?> PrepareHiddenInputAsync()
    {
        if (!IsActive)
        {
            return NeedsRestore
                ? new Reveal(null, false)
                : null;
        }
        var run = _journal!.RunId;
        _hiddenInputCount++;
        void release() => EndHiddenInput(run);
        try
        {
            var deadline = Environment.TickCount64 + 300;
            while (true)
            {
                Reconcile();
                // Hidden-input callers also accept quick-link input or full readiness, since each
                // of those states covers their need.
                if (_hiddenInputReady || _quickLinkInputReady || _readyToUse)
                {
                    return new Reveal(release, true);
                }
                if (!IsActive || _journal?.RunId != run)
                {
                    break;
                }
                await Task.Delay(35);
                if (Environment.TickCount64 >= deadline)
                {
                    break;
                }
            }
        }
        catch
        {
            release();
            throw;
        }
        release();
        return new Reveal(null, false);
    }

    private void EndHiddenInput(Guid run)
    {
        if (IsActive && _journal?.RunId == run)
        {
            _hiddenInputCount = Math.Max(0, _hiddenInputCount - 1);
            // The grace window here is 200 ms, shorter than RevealGraceMs.
            _hiddenInputUntil = Environment.TickCount64 + 200;
            Queue();
        }
    }

    internal async Task<Reveal?> RevealAsync()
    {
        if (!IsActive)
        {
            return NeedsRestore
                ? new Reveal(null, false)
                : null;
        }

        var run = _journal!.RunId;
        _revealCount++;
        void release() => EndReveal(run);

        // Full reveals wait up to about 350 ms, polling every 50 ms, and succeed only on full
        // readiness.
        var deadline = Environment.TickCount64 + 350;
        try
        {
            while (true)
            {
                Reconcile();
                if (_readyToUse)
                {
                    return new Reveal(release, true);
                }
                if (!IsActive || _journal?.RunId != run)
                {
                    break;
                }
                await Task.Delay(50);
                if (Environment.TickCount64 >= deadline)
                {
                    break;
                }
            }
        }
        catch
        {
            release();
            throw;
        }
        release();
        return new Reveal(null, false);
    }

    /// <summary>Reveal a concrete taskbar bar, bring it to the foreground, and keep
    /// an owned hold. The hold ends when a native shell surface takes the foreground
    /// or after <paramref name="maxHoldMs"/> (safety bound).</summary>
    internal async Task<bool> RevealTemporarilyForSwitchAsync(nint monitorHandle = 0, int maxHoldMs = 7500)
    {
        if (!IsActive || _disposed)
        {
            return false;
        }
        var reveal = await RevealAsync();
        if (reveal == null || !reveal.Ready)
        {
            reveal?.Dispose();
            return false;
        }
        var bar = ResolveTargetBar(monitorHandle);
        if (bar == 0)
        {
            reveal.Dispose();
            return false;
        }
        // The bar is brought to the foreground before waiting, so it can expand while the wait
        // runs.
        DockNativeMethods.SetForegroundWindow(bar);

        // Keep the lease only once the target bar has actually expanded.
        if (!await WaitForExpandedTaskbarAsync(bar, 400))
        {
            reveal.Dispose();
            return false;
        }

        // A repeated activation cancels the prior lease.
        // A failed continuation must still release its exact reveal handle.
        _switchRevealCts?.Cancel();
        _switchRevealCts?.Dispose();
        var cts = new CancellationTokenSource();
        _switchRevealCts = cts;
        SwitchRevealChanged?.Invoke();
        // The foreground captured here is ignored by the hold loop, so only a later change to a
        // native shell window ends the hold.
        var initialForeground = TaskbarFullHideWindows.ReadForeground();
        _ = HoldSwitchRevealAsync(reveal, initialForeground, maxHoldMs, cts);
        return true;
    }

    /// <summary>
    /// Picks the bar on the given monitor (nearest-monitor match). Otherwise it uses the primary
    /// bar, then the first bar, and returns 0 when there are no bars.
    /// </summary>
    private nint ResolveTargetBar(nint monitorHandle)
    {
        var (primary, _, _, bars) = _windows.Read();
        if (monitorHandle != 0)
        {
            foreach (var bar in bars)
            {
                if (DockNativeMethods.MonitorFromWindow(bar, DockNativeMethods.MonitorDefaultToNearest) == monitorHandle)
                {
                    return bar;
                }
            }
        }
        return primary != 0 ? primary : bars.FirstOrDefault();
    }

    private static async Task<bool> WaitForExpandedTaskbarAsync(nint bar, int timeoutMs)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            // A bar counts as expanded once it is visible and more than 12 px in both dimensions;
            // the check repeats every 40 ms until timeoutMs passes.
            if (DockNativeMethods.IsWindowVisible(bar)
                && DockNativeMethods.GetWindowRect(bar, out var rect)
                && rect.Right - rect.Left > 12
                && rect.Bottom - rect.Top > 12)
            {
                return true;
            }
            if (Environment.TickCount64 >= deadline)
            {
                return false;
            }
            await Task.Delay(40);
        }
    }

    private CancellationTokenSource? _switchRevealCts;

    private async Task HoldSwitchRevealAsync(
        Reveal reveal,
        nint initialForeground,
        int maxHoldMs,
        CancellationTokenSource cts)
    {
        try
        {
            var token = cts.Token;
            var deadline = Environment.TickCount64 + maxHoldMs;
            // At the safety bound, hold only while the pointer stays over a
            // taskbar bar, and never beyond the extra grace period.
            var pointerGraceDeadline = deadline + 2500;
            while (!token.IsCancellationRequested && !_disposed && IsActive)
            {
                // Cancelling the token throws here, and the catch below treats that as a
                // superseding activation.
                await Task.Delay(150, token);
                var hwnd = TaskbarFullHideWindows.ReadForeground();
                if (hwnd != 0 && hwnd != initialForeground
                    && TaskbarFullHideRules.Classify(
                        ShellSurfaceNativeMethods.ClassNameOf(hwnd),
                        ShellSurfaceNativeMethods.ProcessNameOf(hwnd))
                    == TaskbarFullHideForeground.NativeShell)
                {
                    break;
                }
                var now = Environment.TickCount64;
                if (now >= deadline)
                {
                    // Takes a private copy of the latest snapshot, so the pointer check never sees
                    // a set that changes while it runs.
                    var bars = Volatile.Read(ref _observedBars).ToArray();
                    if (now >= pointerGraceDeadline || bars.Length == 0
                        || !TaskbarFullHideWindows.PointerOverBar(bars))
                    {
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Repeated activation; the superseding request owns the lease.
        }
        finally
        {
            // The reveal is always released here. The field is cleared, and the change announced,
            // only if no newer activation replaced this source.
            reveal.Dispose();
            var changed = false;
            if (ReferenceEquals(_switchRevealCts, cts))
            {
                _switchRevealCts = null;
                changed = true;
            }
            cts.Dispose();
            if (changed && !_disposed)
            {
                SwitchRevealChanged?.Invoke();
            }
        }
    }

    private void EndReveal(Guid run)
    {
        if (IsActive && _journal?.RunId == run)
        {
            // This end path neither clamps the count nor queues a pass; it only decrements and
            // sets the reveal grace deadline.
            _revealCount--;
            _revealUntil = Environment.TickCount64 + RevealGraceMs;
        }
    }

    public void Dispose()
    {
        // Set first, so starts, holds and failed restores that are still running see disposal and
        // stop restarting work.
        _disposed = true;
        _switchRevealCts?.Cancel();
        _switchRevealCts?.Dispose();
        _switchRevealCts = null;
        _timer.Stop();
        // Disposal restores synchronously with six attempts; a failure here keeps the edge blocked
        // without restarting the timer.
        Stop(6);
        _guard?.Dispose();
        _guard = null;
    }
}
