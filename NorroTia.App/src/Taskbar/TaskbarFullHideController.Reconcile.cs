using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

/// <summary>
/// The reconcile pass: binds a new run to the live taskbar (journal and watcher first), follows
/// Explorer restarts, and drives every bar to the state the foreground, the reveal leases and the
/// hidden-input leases ask for.
/// </summary>
internal sealed partial class TaskbarFullHideController
{
    private const int WatchAttachMs = 5000;
    private EventWaitHandle? _watchStop;
    private EventWaitHandle? _watchReady;
    private long _watchDeadline;
    private bool _watchAttached;

    /// <summary>Appbar state bits of ABM_GETSTATE / ABM_SETSTATE.</summary>
    [Flags]
    private enum ABF
    {
        AutoHide = 0x1,
        AlwaysOnTop = 0x2,
    }

    private static class Log
    {
        internal static void Warn(string message) => StartupLog.Write("任务栏隐藏: " + message);
    }

    private void Reconcile()
    {
        if (_disposed)
        {
            return;
        }
        if (!IsActive)
        {
            // After a failed restore the timer keeps running, and each tick retries the restore.
            if (NeedsRestore)
            {
                if (!IsRestoring)
                {
                    _ = RetryRecoveryAsync();
                }
            }
            else
            {
                _timer.Stop();
            }
            return;
        }
        try
        {
            ReconcileActive();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException
            or UnauthorizedAccessException or ExternalException)
        {
            Log.Warn($"taskbar full-hide pass failed: {ex.Message}");
            if (IsActive)
            {
                TrackResult(false);
            }
        }
    }

    private void ReconcileActive()
    {
        var journal = _journal;
        if (journal is null)
        {
            Fail("任务栏恢复记录已丢失。");
            return;
        }
        var now = Environment.TickCount64;
        var (primary, pid, started, bars) = _windows.Read();
        if (primary == 0 || pid == 0 || bars.Length == 0)
        {
            // Explorer is restarting: nothing can be shown or hidden until its taskbar returns,
            // and the wait does not count as a failure.
            _readyToUse = false;
            _quickLinkInputReady = false;
            _hiddenInputReady = false;
            _failureAt = null;
            return;
        }
        if (journal.Shell is null)
        {
            Bind(journal, primary, pid, started, bars, now);
            return;
        }
        if (!_watchAttached && !AwaitWatcher(now))
        {
            return;
        }
        TrackShell(journal, pid, started, bars);
        Volatile.Write(ref _observedBars, new HashSet<nint>(bars));

        var foreground = ObserveForeground(now, bars, pid);
        var menuForeground = foreground == TaskbarFullHideForeground.TaskbarMenu;
        // Our own panels stand in for the taskbar, so they never reveal it.
        var role = TaskbarFullHideWindows.PidOf(_foreground) == (uint)Environment.ProcessId
            ? TaskbarFullHideForeground.Ordinary
            : foreground switch
            {
                TaskbarFullHideForeground.TaskbarMenu => TaskbarFullHideForeground.Popup,
                TaskbarFullHideForeground.NativeShell => TaskbarFullHideForeground.Panel,
                TaskbarFullHideForeground.OurPanel => TaskbarFullHideForeground.Ordinary,
                _ => foreground,
            };
        var revealing = _revealCount > 0 || now < _revealUntil;
        var quickLink = _quickLinkCount > 0 || now < _quickLinkUntil;
        var hiddenInput = _hiddenInputCount > 0 || now < _hiddenInputUntil;
        var menuOpen = menuForeground || TaskbarFullHideWindows.HasActiveTaskbarMenu(
            bars, pid, _foreground, _panelSession || revealing || quickLink || hiddenInput);
        var decision = TaskbarFullHideRules.Decide(
            role, _panelSession, revealing, now - _foregroundAt, TaskbarFullHideWindows.PointerOverBar(bars), menuOpen);

        // Input leases keep the bars hidden but usable, also while a menu they opened is still up.
        // A full reveal overrides them.
        _quickLinkSession = !revealing && (quickLink || (_quickLinkSession && menuOpen));
        _hiddenInputSession = !revealing && (hiddenInput || (_hiddenInputSession && menuOpen));
        var keepInput = _quickLinkSession || _hiddenInputSession;
        var show = !keepInput && decision.Show;
        _panelSession = !keepInput && decision.PanelSession;

        if (!show && !keepInput && role == TaskbarFullHideForeground.Taskbar)
        {
            // A hidden taskbar must not keep the keyboard focus, for example after the last
            // window was minimized.
            var sinceMinimize = now - Interlocked.Read(ref _minimizedAt);
            if (TaskbarFullHideRules.ShouldReleaseFocus(_initial, decision.SessionEnded, sinceMinimize, ShellSurfaceNativeMethods.HasHeldModifier()))
            {
                ReleaseTaskbarFocus();
            }
        }
        else if (menuOpen && (show || keepInput))
        {
            RepairMenuFocus(pid);
        }

        var settled = keepInput
            ? ApplyQuickLinkHidden(primary, pid, bars)
            : Apply(primary, pid, bars, show);
        _quickLinkInputReady = settled && _quickLinkSession;
        _hiddenInputReady = settled && _hiddenInputSession;
        _readyToUse = settled && show;
        TrackResult(settled);
        if (!IsActive || !settled)
        {
            return;
        }
        var visible = show;
        if (_lastSettledShow != visible)
        {
            _lastSettledShow = visible;
            // Work areas and edge layouts change with the taskbar's visibility.
            TaskbarEdgeGuard.InvalidateNativeTaskbarLayouts();
        }
        if (!visible)
        {
            _initial = false;
        }
    }

    /// <summary>
    /// Records the taskbar as it is before anything changes (original appbar flags, Explorer and
    /// bars), writes the journal and starts the watcher that restores it if this process dies.
    /// The bars stay untouched until the watcher reports that it is attached.
    /// </summary>
    private void Bind(TaskbarFullHideJournal journal, nint primary, uint pid, long started, nint[] bars, long now)
    {
        var flags = TaskbarFullHideWindows.ReadFlags(primary) & (int)(ABF.AutoHide | ABF.AlwaysOnTop);
        var bound = journal with
        {
            OriginalAppBarFlags = flags,
            Shell = new TaskbarFullHideShell(pid, started, bars.Select(bar => (long)bar).ToArray()),
        };
        ReleaseWatch();
        // The watcher needs the Stop event to exist, and sets Ready once it waits on this host.
        _watchStop = TaskbarFullHideRecovery.CreateStopEvent(bound.RunId);
        _watchReady = TaskbarFullHideRecovery.CreateReadyEvent(bound.RunId);
        _watchAttached = false;
        // Published first, so a failed write still restores with the real flags.
        _journal = bound;
        if (!TaskbarFullHideRecovery.Write(bound))
        {
            Log.Warn("taskbar full-hide journal could not be written");
            Fail("无法写入任务栏恢复记录。");
            return;
        }
        var watcher = TaskbarFullHideWatchdogLaunch.StartWatcher(bound.RunId, out var error);
        if (watcher is null)
        {
            Log.Warn($"taskbar full-hide watcher was {error}");
            Fail("任务栏守护进程未能启动。");
            return;
        }
        _guard?.Dispose();
        _guard = watcher;
        _watchDeadline = now + WatchAttachMs;
        _initial = true;
        _lastSettledShow = null;
    }

    private bool AwaitWatcher(long now)
    {
        if (_watchReady?.WaitOne(0) == true)
        {
            _watchAttached = true;
            // From here on the taskbars belong to full hide rather than to the edge guard.
            TaskbarEdgeGuard.FullHideOwnsTaskbars = true;
            TaskbarEdgeGuard.InvalidateNativeTaskbarLayouts();
            return true;
        }
        if (_guard is null || _guard.HasExited || now >= _watchDeadline)
        {
            Log.Warn(_guard is { HasExited: true }
                ? $"taskbar full-hide watcher exited before attaching (exit {_guard.ExitCode})"
                : "taskbar full-hide watcher did not attach within 5s");
            Fail("任务栏守护进程未能就绪。");
        }
        return false;
    }

    /// <summary>
    /// Follows the live shell: a new Explorer gets fresh bar hooks and starts over as on a first
    /// pass, and the journal is rewritten so a watcher restores the bars that exist now.
    /// </summary>
    private void TrackShell(TaskbarFullHideJournal journal, uint pid, long started, nint[] bars)
    {
        var explorer = (pid, started / TimeSpan.TicksPerMillisecond);
        if (_explorer != explorer)
        {
            var restarted = _explorer.pid != 0;
            _explorer = explorer;
            ClearBarHooks();
            SubscribeBars(0x8000, 0x8003, pid);
            if (restarted)
            {
                _initial = true;
                _lastSettledShow = null;
            }
        }
        if (journal.Shell is { } shell
            && (shell.ExplorerPid != pid
                || shell.ExplorerStartedUtcTicks != started
                || !shell.TaskbarHandles.SequenceEqual(bars.Select(bar => (long)bar))))
        {
            var updated = journal with
            {
                Shell = new TaskbarFullHideShell(pid, started, bars.Select(bar => (long)bar).ToArray()),
            };
            if (TaskbarFullHideRecovery.Update(updated))
            {
                _journal = updated;
            }
        }
    }

    /// <summary>
    /// Hands the keyboard focus from the hidden taskbar to the desktop.
    /// </summary>
    private static void ReleaseTaskbarFocus()
    {
        var desktop = DockNativeMethods.GetShellWindow();
        if (desktop != 0)
        {
            DockNativeMethods.SetForegroundWindow(desktop);
        }
    }

    private void ReleaseWatch()
    {
        _watchStop?.Dispose();
        _watchStop = null;
        _watchReady?.Dispose();
        _watchReady = null;
    }
}
