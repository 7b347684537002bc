/*
 * Hides and restores the Windows taskbar for one run recorded in a recovery journal, with every
 * change made by Reconcile on the dispatcher thread. WinEvent hooks on a background pump reach
 * Reconcile through the coalescing Queue, and a 500 ms timer calls it directly. Stopping first
 * suspends hooks, timer and reveal state, then restores from the journal. The journal stays set
 * until a restore succeeds, so NeedsRestore remains true and the timer is restarted. RevealAsync
 * lends the taskbar out briefly, counted in _revealCount and followed by a short grace window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

internal sealed partial class TaskbarFullHideController : IDisposable
{
    /// <summary>
    /// How long unsettled results may go on before TrackResult fails the run.
    /// </summary>
    private const int FailureGraceMs = 1500;
    /// <summary>
    /// After a reveal ends, _revealUntil is set this many milliseconds ahead.
    /// </summary>
    private const int RevealGraceMs = 750;
    private Task? _menuFocus;
    private const uint EventSystemMenuPopupStart = 0x0006, EventSystemMenuPopupEnd = 0x0007;
    private const uint EventObjectLocationChange = 0x800B;
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly TaskbarFullHideWindows _windows = new(null);
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _hooks = [];
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _barHooks = [];
    /// <summary>
    /// Read on the pump thread by the bar hook filter through Volatile.Read.
    /// </summary>
    private HashSet<nint> _observedBars = [];
    private long _minimizedAt = -1000,
        _foregroundAt, _revealUntil;
    private (uint Pid, long Created) _explorer;
    private TaskbarFullHideJournal? _journal;
    private Process? _guard;
    private Task<bool>? _stopTask;
    private nint _foreground;
    private long? _failureAt;
    private bool? _lastSettledShow;
    private bool _initial, _panelSession, _readyToUse, _disposed;
    private int _revealCount, _queued;

    internal TaskbarFullHideController()
        => _timer.Tick += (_, _) => Reconcile();
    internal bool IsActive { get; private set; }
    internal bool NeedsRestore => _journal is not null;
    internal bool IsRestoring => _stopTask is { IsCompleted: false };
    internal event Action<string>? Failed;
    internal event Action? Restored;
    internal event Action<bool>? EdgeBlockingChanged;

    internal Task<bool> StopAsync()
    {
        // A stop already in progress is shared, so concurrent callers await the same restore.
        if (_stopTask is { IsCompleted: false }) return _stopTask;
        Suspend();
        var journal = _journal;
        if (journal is null) return Task.FromResult(FinishStop(true));
        return _stopTask = RestoreAsync(journal);
    }
    private async Task<bool> RestoreAsync(TaskbarFullHideJournal journal)
    {
        var restored = await Task.Run(() => TaskbarFullHideRecovery.Restore(journal, 6));
        // If the journal was replaced or cleared during the off-thread restore, the result no
        // longer belongs to it, so this only reports whether a restore is still owed and leaves
        // the newer state untouched.
        return _journal != journal ? !NeedsRestore : FinishStop(restored);
    }
    private bool Stop(int recoveryAttempts = 1)
    {
        Suspend();
        var journal = _journal;
        return FinishStop(journal is null || TaskbarFullHideRecovery.Restore(journal, recoveryAttempts));
    }
    private void Suspend()
    {
        IsActive = false;
        _readyToUse = false;
        _revealCount = 0;
        _revealUntil = 0;
        foreach (var hook in _hooks) hook.Dispose();
        _hooks.Clear();
        ClearBarHooks();
        _timer.Stop();
        EdgeBlockingChanged?.Invoke(false);
    }
    private bool FinishStop(bool restored)
    {
        // On failure the journal is kept, edges stay blocked and the timer restarts (unless
        // disposed), so Reconcile runs again.
        if (!restored)
        {
            EdgeBlockingChanged?.Invoke(true);
            if (!_disposed) _timer.Start();
            return false;
        }
        // Only a successful restore drops the journal and hands taskbar ownership back.
        _journal = null;
        EdgeBlockingChanged?.Invoke(false);
        TaskbarEdgeGuard.FullHideOwnsTaskbars = false;
        TaskbarEdgeGuard.InvalidateNativeTaskbarLayouts();
        _guard?.Dispose();
        _guard = null;
        return true;
    }
    private void Subscribe(uint type, bool minimize)
        => _hooks.Add(BackgroundWinEventPump.Shared.Subscribe(type, type,
            e => e.Window != 0 && e.ObjectId == 0 && e.ChildId == 0, e =>
            {
                if (minimize)
                {
                    var now = Environment.TickCount64;
                    // Converts the 32-bit event time to the TickCount64 base, and unchecked
                    // handles wraparound: if now's low 32 bits are 0x10 and EventTime is
                    // 0xFFFFFFF0, the difference is 0x20, so _minimizedAt becomes now - 32 ms.
                    Interlocked.Exchange(ref _minimizedAt, now - unchecked((uint)now - e.EventTime));
                }
                Queue();
            }));
    private void Queue()
    {
        // Coalesces bursts: only the caller that flips _queued from 0 to 1 posts a dispatch.
        if (_dispatcher.HasShutdownStarted || Interlocked.Exchange(ref _queued, 1) != 0) return;
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // Cleared before Reconcile, so events that arrive during it schedule one more pass.
            Interlocked.Exchange(ref _queued, 0);
            if (IsActive) Reconcile();
        });
    }
    private async Task RetryRecoveryAsync()
    {
        if (await StopAsync() && !_disposed) Restored?.Invoke();
    }
    private void RepairMenuFocus(uint pid)
    {
        // At most one repair task runs at a time.
        if (_menuFocus is { IsCompleted: false }) return;
        var popup = TaskbarFullHideWindows.FindXamlMenuPopup(pid);
        if (popup != 0) _menuFocus = Task.Run(() => TaskbarMenuKeyboardFocus.Repair(popup));
    }
    private void ClearBarHooks()
    {
        foreach (var hook in _barHooks) hook.Dispose();
        _barHooks.Clear();
    }
    private void SubscribeBars(uint first, uint last, uint pid)
        => _barHooks.Add(BackgroundWinEventPump.Shared.Subscribe(first, last,
            e => e.ObjectId == 0 && e.ChildId == 0 && Volatile.Read(ref _observedBars).Contains(e.Window),
            _ => Queue(), pid, 2));
    private bool Apply(nint primary, uint pid, nint[] bars, bool show)
    {
        // Input is restored before showing; if any bar cannot take input again, flags and
        // visibility are left alone.
        if (show && !RestoreBarInput(bars, pid)) return false;
        // Bit 1 is always set on top of the journaled original flags.
        var flags = _journal!.OriginalAppBarFlags | 1;
        if (!TaskbarFullHideWindows.SetFlags(primary, pid, flags))
            return false;
        EdgeBlockingChanged?.Invoke(!show);
        var ok = true;
        // When hiding, && skips ApplyVisibility for a bar whose input could not be disabled, but
        // the loop still handles the remaining bars.
        foreach (var bar in bars)
            ok &= (show || TaskbarFullHideWindows.ApplyInput(bar, pid, false))
                && TaskbarFullHideWindows.ApplyVisibility(bar, pid, show, false);
        return ok;
    }
    private static bool RestoreBarInput(nint[] bars, uint pid)
    {
        var ok = true;
        foreach (var bar in bars)
            if (!TaskbarFullHideWindows.ApplyInput(bar, pid, true))
            {
                // A bar that still refuses input is kept hidden rather than shown unresponsive.
                TaskbarFullHideWindows.ApplyVisibility(bar, pid, false, false);
                ok = false;
            }
        return ok;
    }
    private TaskbarFullHideForeground ObserveForeground(long now, nint[] bars, uint explorerPid)
    {
        var window = TaskbarFullHideWindows.ReadForeground();
        // _foregroundAt changes only when the foreground window changes, not on every observation.
        if (window != _foreground)
        {
            _foreground = window;
            _foregroundAt = now;
        }
        var role = TaskbarFullHideRules.Classify(
            ShellSurfaceNativeMethods.ClassNameOf(window),
            ShellSurfaceNativeMethods.ProcessNameOf(window));
        // Shell windows that are menus of these taskbars are promoted to ExclusiveMenu.
        if ((role is TaskbarFullHideForeground.ShellWindowId or TaskbarFullHideForeground.NativeShell)
            && TaskbarFullHideWindows.IsTaskbarMenuWindow(window, bars, explorerPid))
            return TaskbarFullHideForeground.ExclusiveMenu;
        return role;
    }
    private void TrackResult(bool settled)
    {
        if (settled)
        {
            _failureAt = null;
            return;
        }
        var now = Environment.TickCount64;
        // The first unsettled result starts the clock. For example, unsettled at 1000 ms and again
        // at 2600 ms gives 1600 ≥ 1500, so the run fails; a settled result in between resets it.
        var since = _failureAt ??= now;
        if (now - since >= FailureGraceMs) Fail("Windows 任务栏未能切换显示状态。");
    }
    private void Fail(string reason)
    {
        Stop(1);
        Failed?.Invoke(reason);
    }
    internal async Task<Reveal?> RevealAsync()
    {
        // When inactive, a non-ready reveal says a restore is still owed, and null says nothing is
        // hidden.
        if (!IsActive) return NeedsRestore ? new Reveal(null, false) : null;
        var run = _journal!.RunId;
        _revealCount++;
        try
        {
            // Polls Reconcile every 50 ms for about 350 ms and returns as soon as the taskbar is
            // ready; disposing that Reveal ends the reveal.
            var deadline = Environment.TickCount64 + 350;
            do
            {
                Reconcile();
                if (_readyToUse) return new Reveal(() => EndReveal(run), true);
                if (!IsActive || _journal?.RunId != run) break;
                await Task.Delay(50);
            } while (Environment.TickCount64 < deadline);
        }
        catch
        {
            // Keeps _revealCount balanced when Reconcile throws.
            EndReveal(run);
            throw;
        }
        EndReveal(run);
        return new Reveal(null, false);
    }
    private void EndReveal(Guid run)
    {
        // Reveals from a stale run are ignored, because Suspend already zeroed the count.
        if (!IsActive || _journal?.RunId != run) return;
        _revealCount--;
        _revealUntil = Environment.TickCount64 + RevealGraceMs;
    }
    public void Dispose()
    {
        // Set first so FinishStop does not restart the timer during the restore below.
        _disposed = true;
        _timer.Stop();
        Stop(6);
        _guard?.Dispose();
        _guard = null;
    }
    internal sealed class Reveal(Action? release, bool ready) : IDisposable
    {
        private Action? _release = release;
        internal bool Ready { get; } = ready;
        /// <summary>
        /// Exchange makes release run at most once, even under repeated or concurrent Dispose.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
