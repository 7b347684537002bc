/*
 * Opens and closes Explorer's hidden-icon overflow flyout, first by invoking the taskbar chevron
 * through UI Automation and otherwise by sending Win+B and invoking the focused chevron. Each open
 * goes through the private OpenAsync, and each invocation goes through SetPanelVisibilityAsync.
 * That method runs the blocking UIA lookup on a worker task kept in _uiaCall, so only one
 * invocation is in flight at a time. Shared state records whether the app owns the visible flyout,
 * a claim deadline during which a newly shown flyout counts as ours, and the window to refocus
 * afterward. Bootstrap mode opens the flyout behind the tray panel and closes it again, and a
 * BootstrapFocus aborts it if the user switches away.
 */
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Tray;
using NorroTia.Core.TopBar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Threading;
using static NorroTia.App.Interop.DockNativeMethods;
using static NorroTia.App.Interop.TaskbarNativeMethods;

namespace NorroTia.App.Taskbar;

internal sealed class TrayOverflowController : IDisposable
{
    /// <summary>
    /// GetAncestor flag for the root window, which BelongsTo uses to match child windows to a
    /// top-level surface.
    /// </summary>
    private const uint GaRoot = 2;
    /// <summary>
    /// Length of the claim set by ClaimOpening after an ordinary invocation; a flyout that appears
    /// within it counts as opened by this controller.
    /// </summary>
    private const int ClaimWindowMs = 2000;
    /// <summary>
    /// Claim length for bootstrap opens; it also bounds how long FinishLateBootstrapAsync waits for
    /// a pending UIA call.
    /// </summary>
    private const int BootstrapClaimWindowMs = 8000;
    /// <summary>
    /// Window class of the overflow flyout; IsVisible and the Escape dismissals look it up with
    /// FindWindowW.
    /// </summary>
    private const string PanelClass = "TopLevelWindowForOverflowXamlIsland";
    /// <summary>
    /// ChevronId and ChevronClass together identify the chevron; pinned notify icons serve as a
    /// position reference in FindStructuralChevron.
    /// </summary>
    private const string ChevronId = "SystemTrayIcon";
    private const string ChevronClass = "SystemTray.NormalButton";
    private const string PinnedIconId = "NotifyItemIcon";

    /// <summary>
    /// How long a UIA call is awaited before it is reported as "pending" and left running in
    /// _uiaCall; CloseAsync uses the same bound.
    /// </summary>
    private static readonly TimeSpan UiaWait = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan SessionPollInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Known chevron names, compared case-insensitively, which give the strongest match in
    /// FindOverflowChevron.
    /// </summary>
    private static readonly string[] KnownChevronNames = ["显示隐藏的图标", "Show hidden icons"];

    /// <summary>
    /// Cancelled by CloseAsync and Dispose; every open operation links its token to this one.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Captured at construction, so the controller must be created on the UI thread;
    /// SetPanelVisibilityAsync calls VerifyAccess against it and the session timer runs on it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// When positive, InvokeButton sleeps this many milliseconds before its lookup, so every UIA
    /// call takes at least that long.
    /// </summary>
    private readonly int _slowUiaMs;
    private readonly Action<string> _log;
    private DispatcherTimer? _sessionTimer;
    /// <summary>
    /// The latest worker-thread invocation; while it is incomplete, IsInvoking is true and new
    /// invocations return "pending".
    /// </summary>
    private Task<string>? _uiaCall;
    /// <summary>
    /// Set when a bootstrap ends with work still outstanding; IsBootstrapping stays true until this
    /// task completes.
    /// </summary>
    private Task? _lateBootstrapCleanup;
    private bool _bootstrapping;
    /// <summary>
    /// Runtime id of the last chevron invoked, reused as a fallback match; cleared when the
    /// Explorer process changes.
    /// </summary>
    private int[]? _chevronRuntimeId;
    private uint _explorerProcessId;
    /// <summary>
    /// Foreground window captured before an open; RestoreForeground consumes it and resets it to
    /// zero.
    /// </summary>
    private nint _previousForeground;
    /// <summary>
    /// TickCount64 deadline during which a visible flyout is treated as opened by us; zero means no
    /// claim.
    /// </summary>
    private long _claimUntilTick;
    /// <summary>
    /// 0/1 busy flag, taken with CompareExchange so that only one OpenAsync runs at a time.
    /// </summary>
    private int _opening;
    private bool _ownsPanel;
    internal bool IsStopping => _stopping;
    internal bool IsBootstrapping => _bootstrapping || _lateBootstrapCleanup is { IsCompleted: false };
    private bool _stopping;
    private bool _disposed;
    /// <summary>
    /// Explorer instance of the last bootstrap attempt; it is set only once input or an invocation
    /// was sent, and the rules use it to decide on repeats.
    /// </summary>
    private TrayExplorerInstance? _lastBootstrap;
    /// <summary>
    /// Unmatched registered keys already seen around a bootstrap, so that only keys not yet seen
    /// count as new.
    /// </summary>
    private HashSet<string>? _syncedUnmatchedKeys;

    internal TrayOverflowController(int slowUiaMs = 0, Action<string>? log = null)
    {
        _slowUiaMs = slowUiaMs;
        // A null log becomes a no-op, so _log is never null.
        _log = log ?? (_ => { });
    }
    internal static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
    /// <summary>
    /// True when the flyout window exists and is shown, whoever opened it.
    /// </summary>
    internal static bool IsVisible
    {
        get
        {
            var panel = FindWindowW(PanelClass, null);
            return panel != 0 && IsWindowVisible(panel);
        }
    }
    /// <summary>
    /// Ownership is reported only while the flyout is still visible.
    /// </summary>
    internal bool OwnsPanel => _ownsPanel && IsVisible;
    internal bool IsInvoking => _uiaCall is { IsCompleted: false };
    /// <summary>
    /// Ordinary open: a zero panel handle turns bootstrap mode off.
    /// </summary>
    internal Task<string> OpenAsync(bool invokeButton = true) => OpenAsync(invokeButton, 0, 0, null, CancellationToken.None);
    /// <summary>
    /// Opened is true only when the flyout was opened and then closed again by the time this
    /// returns. NoOverflowChevron is true when the probe found no chevron. The method returns
    /// (false, false) at once while any open, bootstrap or invocation is under way.
    /// </summary>
    internal async Task<(bool Opened, bool NoOverflowChevron)> BootstrapAsync(
        nint panel,
        uint explorerProcessId,
        Action onAttempt,
        CancellationToken cancellationToken)
    {
        if (_disposed || _stopping || Volatile.Read(ref _opening) != 0 || IsBootstrapping || IsInvoking)
            return (false, false);
        // Success and cancellation must both wait for any pending UIA invocation.
        var result = await OpenAsync(true, panel, explorerProcessId, onAttempt, cancellationToken);
        // A late cleanup may still be closing the flyout, so the IsVisible check below sees the
        // final state only after it ends.
        var cleanup = _lateBootstrapCleanup;
        if (cleanup is not null) await cleanup.WaitAsync(cancellationToken);
        return (result == "opened" && !IsVisible, result == "no-chevron");
    }

    /// <summary>
    /// The tray panel's hidden-icon load. When the overflow could not be read or registered icons
    /// went unmatched, Explorer's overflow is opened once and closed again (so its icons become
    /// readable) and the tray is read afresh; <see cref="TrayOverflowBootstrapRules"/> decides
    /// whether to visit, skip or offer a retry.
    /// </summary>
    internal async Task<(TrayPanelEntry[] Entries, bool RetryOffered)> LoadHiddenIconsAsync(
        nint panel,
        TraySnapshot snapshot,
        bool manualRetry,
        CancellationToken cancellationToken)
    {
        // Pairs the Explorer process id with its start time, which is null when the process cannot
        // be read.
        var explorer = new TrayExplorerInstance(snapshot.ExplorerProcessId, ReadStartedUtcTicks(snapshot.ExplorerProcessId));
        var unmatched = snapshot.UnmatchedRegisteredKeys ?? [];
        var hasNewUnmatched = TrayOverflowBootstrapRules.HasNewUnmatchedRegisteredIcons(unmatched, _syncedUnmatchedKeys);
        var taskbar = FindWindowW("Shell_TrayWnd", null);
        // A missing taskbar window counts as hidden.
        var taskbarHidden = taskbar == 0 || !IsWindowVisible(taskbar);
        // HasOverflowChevron performs a blocking UIA scan, so it runs off the UI thread; it yields
        // null when it cannot decide.
        var hasChevron = await Task.Run(() => HasOverflowChevron(explorer.ProcessId), cancellationToken);
        var decision = TrayOverflowBootstrapRules.Decide(explorer, snapshot.HasReadableOverflow, hasChevron,
            _lastBootstrap, manualRetry, snapshot.HasOverflowReadError, taskbarHidden, hasNewUnmatched);
        // Skip and OfferRetry return the caller's entries without touching Explorer.
        if (decision != TrayOverflowBootstrapDecision.Attempt)
            return (snapshot.Entries, decision == TrayOverflowBootstrapDecision.OfferRetry);
        // The attempt is remembered only once input or an invocation was actually sent.
        var (overflowClosed, noChevron) = await BootstrapAsync(
            panel, explorer.ProcessId, () => _lastBootstrap = explorer, cancellationToken);
        // Without a chevron there is nothing to open, so no retry is offered.
        if (noChevron) return (snapshot.Entries, false);
        // The tray is reread after the visit, bounded by the reader's timeout and the caller's
        // token.
        var fresh = await TrayReader.ReadSnapshotAsync().WaitAsync(TrayReader.OperationTimeout, cancellationToken);
        // When the reread fails, the retry offer is judged from the original snapshot's state.
        if (fresh is null)
            return (snapshot.Entries, TrayOverflowBootstrapRules.ShowsRetryWithoutSync(
                snapshot.HasReadableOverflow, taskbarHidden, hasNewUnmatched));
        // Keys from both reads are merged, so a later load flags only keys seen in neither.
        _syncedUnmatchedKeys = [.. unmatched, .. fresh.UnmatchedRegisteredKeys ?? []];
        // The retry decision uses whether the flyout was closed, whether Explorer is the same
        // process, and whether the overflow is now readable.
        return (fresh.Entries, TrayOverflowBootstrapRules.NeedsRetry(
            overflowClosed, fresh.ExplorerProcessId == explorer.ProcessId, fresh.HasReadableOverflow));
    }

    /// <summary>
    /// The tray panel's "open Windows tray" link: opens the overflow for the user and, while it
    /// shows, captures its icons' pictures for later reads.
    /// </summary>
    internal async void OpenForTrayPanel()
    {
        // Binding capture starts only after a confirmed "opened"; its task is discarded.
        if (await OpenAsync() == "opened")
            _ = TrayReader.StartVisibleOverflowBindingCapture(TrayReader.ReadExplorerProcessId(), CancellationToken.None);
    }

    /// <summary>
    /// Returns null when the process is gone or its start time cannot be read; only these three
    /// exception types are caught.
    /// </summary>
    private static long? ReadStartedUtcTicks(uint processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            return process.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
                                          System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a status string. The method first invokes the chevron directly. If that reports the
    /// chevron as missing or unavailable, it sends Win+B and polls for the taskbar to take focus,
    /// then invokes the chevron through the focused element. A nonzero panel selects bootstrap
    /// mode, in which the panel must stay foreground, the claim is longer and FinishBootstrapAsync
    /// closes the flyout again. Cleanup always runs in finally.
    /// </summary>
    private async Task<string> OpenAsync(
        bool invokeButton,
        nint panel,
        uint explorerProcessId,
        Action? onAttempt,
        CancellationToken cancellationToken)
    {
        // Order matters: disposal first, then a running invocation ("pending"), then the busy
        // flag, which the inner finally clears.
        if (_disposed || _stopping) return "disposed";
        if (IsInvoking) return "pending";
        if (IsBootstrapping || Interlocked.CompareExchange(ref _opening, 1, 0) != 0) return "busy";
        // A nonzero panel handle turns bootstrap mode on.
        _bootstrapping = panel != 0;
        var bootstrap = _bootstrapping;
        // Drops the previous late cleanup so that IsBootstrapping reflects only this run.
        if (bootstrap) _lateBootstrapCleanup = null;
        var opened = false;
        var inputSent = false;
        Task<string>? pendingOpen = null;
        // Either shutdown or the caller can cancel the operation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken);
        var token = operation.Token;
        TaskbarFullHideController.Reveal? reveal = null;
        BootstrapFocus? focus = null;
        try
        {
            if (!IsSupported) return "unsupported-build";
            if (IsVisible) return "already-open";
            // A bootstrap proceeds only while the tray panel is foreground; this is checked again
            // after each await.
            if (bootstrap && GetForegroundWindow() != panel)
                return "focus-changed";
            // A reveal that is not Ready aborts the open; the reveal is disposed in the inner
            // finally.
            reveal = await ShellSurfaceService.RevealTaskbarAsync();
            if (reveal is not null && !reveal.Ready)
                return "taskbar-unavailable";
            token.ThrowIfCancellationRequested();
            // Visibility is rechecked because the reveal await may have let the flyout open.
            if (IsVisible) return "already-open";
            var tray = FindWindowW("Shell_TrayWnd", null);
            if (tray == 0) return "taskbar-missing";
            // May clear the cached chevron runtime id if Explorer restarted.
            TrackExplorerInstance(tray);
            // Explorer restarted, or the panel lost focus, during the reveal.
            if (bootstrap && (_explorerProcessId != explorerProcessId || GetForegroundWindow() != panel))
                return "focus-changed";
            // Resets session state before the new open; the foreground captured here is what
            // RestoreForeground brings back.
            _sessionTimer?.Stop();
            _ownsPanel = false;
            Interlocked.Exchange(ref _claimUntilTick, 0);
            _previousForeground = GetForegroundWindow();
            if (bootstrap)
                focus = new BootstrapFocus(panel, tray, explorerProcessId, () =>
                    _dispatcher.BeginInvoke(DispatcherPriority.Send, onAttempt));
            if (invokeButton)
            {
                // First attempt: a direct invocation with no keyboard input.
                var direct = await SetPanelVisibilityAsync(false, token, false, focus, revealTaskbar: false);
                // Keeps the still-running call so that bootstrap cleanup can wait for it.
                if (direct == "pending") pendingOpen = _uiaCall;
                // Only "missing" and "unavailable" fall through to the keyboard path; every other
                // result is final.
                if (direct is not ("missing" or "unavailable"))
                {
                    opened = await ObserveOpenAsync(direct, focus, 800, token);
                    return opened ? "opened" : OpenFailure(direct);
                }
                // HasOverflowChevron returns false only when the chevron's absence is established;
                // null still falls through to Win+B.
                if (bootstrap && direct == "missing" &&
                    await Task.Run(() => HasOverflowChevron(explorerProcessId), token) == false)
                    return "no-chevron";
            }
            token.ThrowIfCancellationRequested();
            // CanOpen(false) requires that the panel is still foreground and that the user never
            // switched away.
            if (focus is not null && !focus.CanOpen(false)) return "focus-changed";
            if (ShellSurfaceNativeMethods.IsForegroundElevated()) return "elevated-foreground";
            // Win+B moves keyboard focus to the notification area, after which the chevron can be
            // found as the focused element.
            if (!ShellSurfaceNativeMethods.SendChord(LeftWindowsKey, VirtualKeyB))
                return "rejected";
            inputSent = true;
            // Input was sent, so the attempt is recorded and the finally block waits for focus to
            // settle before restoring it.
            onAttempt?.Invoke();
            // Without invokeButton only the chord is sent.
            if (!invokeButton) return "injected-failure";
            // Polls for up to 1.5 s in 100 ms steps for the taskbar to become foreground.
            var focusDeadline = Environment.TickCount64 + 1500;
            while (Environment.TickCount64 < focusDeadline)
            {
                await Task.Delay(100, token);
                if (!IsTaskbarForeground())
                {
                    var foreground = GetForegroundWindow();
                    // Focus that has not moved yet (still on the previous window, or on none)
                    // keeps the loop waiting; any other window means the user moved on.
                    if (foreground == _previousForeground || foreground == 0) continue;
                    return "focus-changed";
                }
                // This time the chevron may be matched through the focused element.
                var result = await SetPanelVisibilityAsync(false, token, true, focus, revealTaskbar: false);
                // The focused element may not be ready yet, so polling continues.
                if (result is "missing" or "unavailable") continue;
                if (result == "pending") pendingOpen = _uiaCall;
                opened = await ObserveOpenAsync(
                    result,
                    focus,
                    bootstrap ? 800 : ClaimWindowMs,
                    token);
                return opened ? "opened" : OpenFailure(result);
            }
            return "button-missing";
        }
        catch (OperationCanceledException)
        {
            return "cancelled";
        }
        finally
        {
            try
            {
                // Bootstrap cleanup runs whenever a focus tracker was created; cancelling first
                // stops the waits still in flight.
                if (bootstrap && focus is not null)
                {
                    operation.Cancel();
                    await FinishBootstrapAsync(focus, inputSent, pendingOpen);
                }
                else if (!opened && !IsVisible && !IsInvoking && Environment.TickCount64 > Interlocked.Read(ref _claimUntilTick))
                {
                    _ownsPanel = false;
                    _sessionTimer?.Stop();
                    // After keyboard input, focus is given time to settle before it is restored.
                    if (inputSent)
                        await RestoreAfterInputAsync();
                    else
                        RestoreForeground();
                }
            }
            finally
            {
                // Always runs, even if cleanup throws, so the busy flags can never stay set.
                reveal?.Dispose();
                _bootstrapping = false;
                Volatile.Write(ref _opening, 0);
            }
        }
    }

    /// <summary>
    /// "invoked" without a visible flyout becomes "panel-missing"; "state-changed" during an open
    /// means the flyout was already visible.
    /// </summary>
    private static string OpenFailure(string result) => result switch
    {
        "invoked" => "panel-missing",
        "state-changed" => "already-open",
        _ => result,
    };

    /// <summary>
    /// Returns true only when an "invoked" result is followed by a visible flyout within waitMs,
    /// with Explorer unchanged in bootstrap mode. Results that might still open the flyout late
    /// start the session monitor, so a late flyout gets claimed.
    /// </summary>
    private async Task<bool> ObserveOpenAsync(
        string result,
        BootstrapFocus? focus,
        int waitMs,
        CancellationToken cancellationToken)
    {
        if (focus is null &&
            result is "invoked" or "pending" or "toggle-unconfirmed")
            StartSessionMonitor();
        if (result != "invoked")
            return false;
        // An ordinary open marks ownership before waiting, so the session monitor does not treat
        // the flyout as foreign.
        if (focus is null)
            _ownsPanel = true;
        var deadline = Environment.TickCount64 + waitMs;
        while (!IsVisible && Environment.TickCount64 < deadline)
        {
            // A bootstrap stops waiting if Explorer has restarted.
            if (focus is not null && !focus.IsCurrentExplorer) return false;
            focus?.ObserveForeground();
            await Task.Delay(25);
        }
        if (!IsVisible || (focus is not null && !focus.IsCurrentExplorer))
            return false;
        _ownsPanel = true;
        if (focus is null)
            Interlocked.Exchange(ref _claimUntilTick, 0);
        else
            for (var check = 0; check < 6; check++)
            {
                focus.ObserveForeground();
                await Task.Delay(25, cancellationToken);
            }
        return true;
    }
    /// <summary>
    /// A nonzero claim marks the flyout as opened by this bootstrap; such a flyout is closed here
    /// if it shows and no call is running.
    /// </summary>
    private async Task FinishBootstrapAsync(BootstrapFocus focus, bool inputSent, Task<string>? pendingOpen)
    {
        try
        {
            if (focus.IsCurrentExplorer && Volatile.Read(ref _claimUntilTick) != 0 && IsVisible && !IsInvoking)
            {
                _ownsPanel = true;
                // The claim is cleared only after a confirmed close; otherwise the late cleanup
                // retries.
                if (await CloseOwnedPanelCoreAsync(focus, revealTaskbar: false))
                    Interlocked.Exchange(ref _claimUntilTick, 0);
            }
            else if (_ownsPanel && !IsVisible)
            {
                Interlocked.Exchange(ref _claimUntilTick, 0);
            }
            // Focus is restored only once the claim is resolved and the user stayed on the panel.
            if (inputSent && Volatile.Read(ref _claimUntilTick) == 0 && !focus.UserSwitchedAway)
                await RestoreAfterInputAsync(focus);
        }
        finally
        {
            // Prefers the call now in flight; otherwise it uses the call captured during the open.
            var late = _uiaCall is { IsCompleted: false } current ? current : pendingOpen;
            // An unfinished call or an unresolved claim hands EndBootstrap to a tracked late
            // cleanup, so IsBootstrapping stays true until that cleanup is done.
            if (late is not null || Volatile.Read(ref _claimUntilTick) != 0)
                _lateBootstrapCleanup = FinishLateBootstrapAsync(late, focus);
            else
                EndBootstrap(focus);
        }
    }

    /// <summary>
    /// Waits up to BootstrapClaimWindowMs (8000 ms) for the pending call, then closes the flyout if
    /// it appears before the claim deadline.
    /// </summary>
    private async Task FinishLateBootstrapAsync(Task<string>? pending, BootstrapFocus focus)
    {
        try
        {
            var waitUntil = Environment.TickCount64 + BootstrapClaimWindowMs;
            var dismissedWhilePending = false;
            while (pending is not null && !pending.IsCompleted && focus.IsCurrentExplorer && Environment.TickCount64 < waitUntil)
            {
                focus.ObserveForeground();
                // If the flyout already shows while the call is still pending, Escape is sent to
                // it once.
                if (!dismissedWhilePending && Volatile.Read(ref _claimUntilTick) != 0 && IsVisible)
                {
                    var panel = FindWindowW(PanelClass, null);
                    dismissedWhilePending = ShellSurfaceNativeMethods.DismissForegroundPopupWithEscape(panel);
                    _ownsPanel = true;
                }
                await Task.WhenAny(pending, Task.Delay(25));
            }
            // The loop above can time out; awaiting here lets the call's outcome, or its
            // exception, arrive before the close attempt.
            if (pending is not null) await pending;
            if (!focus.IsCurrentExplorer || Volatile.Read(ref _claimUntilTick) == 0) return;
            // The claim value is itself the deadline; for example, a claim set at tick 100000
            // lasts until tick 108000.
            var deadline = Interlocked.Read(ref _claimUntilTick);
            while (focus.IsCurrentExplorer)
            {
                focus.ObserveForeground();
                if (IsVisible)
                {
                    _ownsPanel = true;
                    await CloseOwnedPanelCoreAsync(focus, revealTaskbar: true);
                    break;
                }
                // Stops when ownership was already taken or the claim expired without the flyout
                // showing.
                if (_ownsPanel || Environment.TickCount64 >= deadline) break;
                await Task.Delay(25);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged; finally still ends the bootstrap.
            _log("OVERFLOW late cleanup=" + ex.GetType().Name);
        }
        finally
        {
            EndBootstrap(focus);
        }
    }

    /// <summary>
    /// Ownership is kept only if the flyout is still visible on the same Explorer; the claim is
    /// always cleared.
    /// </summary>
    private void EndBootstrap(BootstrapFocus focus)
    {
        if (!focus.IsCurrentExplorer || !IsVisible) _ownsPanel = false;
        Interlocked.Exchange(ref _claimUntilTick, 0);
        RestoreForeground(focus);
    }

    /// <summary>
    /// A new Explorer process makes the old runtime id meaningless, so it is dropped.
    /// </summary>
    private void TrackExplorerInstance(nint tray)
    {
        GetWindowThreadProcessId(tray, out var processId);
        if (processId == _explorerProcessId) return;
        _explorerProcessId = processId;
        Volatile.Write(ref _chevronRuntimeId, null);
    }

    /// <summary>
    /// Close path used by CloseAsync, which reveals the taskbar first.
    /// </summary>
    private Task<string> InvokeAsync(bool expectVisible, CancellationToken cancellationToken) =>
        SetPanelVisibilityAsync(expectVisible, cancellationToken, false, null, expectVisible);

    /// <summary>
    /// expectVisible is the state before the toggle, so true means closing. The method runs
    /// InvokeButton on a worker and returns its result, or "pending" once UiaWait passes. Callers
    /// must be on the UI thread.
    /// </summary>
    private async Task<string> SetPanelVisibilityAsync(
        bool expectVisible,
        CancellationToken cancellationToken,
        bool useFocusedElement,
        BootstrapFocus? focus,
        bool revealTaskbar)
    {
        _dispatcher.VerifyAccess();
        // Checked again after the reveal await, since another call may have started in the
        // meantime.
        if (IsInvoking) return "pending";
        using var reveal = revealTaskbar
            ? await ShellSurfaceService.RevealTaskbarAsync()
            : null;
        if (reveal is not null && !reveal.Ready)
            return "taskbar-unavailable";
        if (IsInvoking) return "pending";
        using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = request.Token;
        // The Explorer id is read on the UI thread before the worker starts.
        var processId = _explorerProcessId;
        var call = Task.Run(() => InvokeButton(expectVisible, useFocusedElement, processId, focus, token));
        // Stored before any await so that concurrent callers immediately see IsInvoking.
        _uiaCall = call;
        if (focus is null && await Task.WhenAny(call, Task.Delay(UiaWait)) == call)
            return await call;
        // A bootstrap polls in 25 ms steps so that the user switching away is noticed during the
        // wait.
        if (focus is not null)
        {
            var deadline = Environment.TickCount64 + (long)UiaWait.TotalMilliseconds;
            while (!call.IsCompleted && Environment.TickCount64 < deadline)
            {
                focus.ObserveForeground();
                await Task.WhenAny(call, Task.Delay(25));
            }
            if (call.IsCompleted) return await call;
        }
        // The worker checks the token only before it invokes, so the call may still complete
        // later; it stays visible through IsInvoking.
        request.Cancel();
        return "pending";
    }

    /// <summary>
    /// Runs on a worker thread. Returns "invoked" after calling Invoke. It returns "missing" when
    /// no enabled, invokable chevron is found, "cancelled" when the token is cancelled or Explorer
    /// changed, "focus-changed" when the panel or taskbar lost focus during a bootstrap,
    /// "state-changed" when the flyout is not in the expected state, and "unavailable" or
    /// "toggle-unconfirmed" on UIA failures.
    /// </summary>
    private string InvokeButton(
        bool expectVisible,
        bool useFocusedElement,
        uint explorerProcessId,
        BootstrapFocus? focus,
        CancellationToken cancellationToken)
    {
        var changed = false;
        try
        {
            if (_slowUiaMs > 0) Thread.Sleep(_slowUiaMs);
            if (cancellationToken.IsCancellationRequested) return "cancelled";
            var button = FindChevron(explorerProcessId, useFocusedElement, Volatile.Read(ref _chevronRuntimeId),
                out var match, out _);
            if (button?.Current is not { IsEnabled: true } || !button.TryGetCurrentPattern(
                    InvokePattern.Pattern, out var patternValue) || patternValue is not InvokePattern pattern)
                return "missing";
            var runtimeId = button.GetRuntimeId();
            // Rechecked after the lookup, which can take long enough for Explorer to restart.
            if (cancellationToken.IsCancellationRequested || TrayReader.ReadExplorerProcessId() != explorerProcessId) return "cancelled";
            if (!expectVisible && focus is not null && !focus.CanOpen(useFocusedElement)) return "focus-changed";
            // Invoke toggles the flyout, so invoking from the wrong state would do the opposite of
            // what was asked.
            if (IsVisible != expectVisible) return "state-changed";
            Volatile.Write(ref _chevronRuntimeId, runtimeId);
            _log($"OVERFLOW invoke expect-visible={expectVisible} match={match}");
            if (!expectVisible)
            {
                // The claim is set before Invoke, so a flyout that appears at once is counted as
                // ours.
                focus?.MarkAttempt();
                ClaimOpening(focus);
            }
            // Set before Invoke, so a UIA failure inside it reports "toggle-unconfirmed" instead
            // of "unavailable".
            changed = true;
            pattern.Invoke();
            return "invoked";
        }
        catch (Exception ex) when (IsUiaFailure(ex))
        {
            _log("OVERFLOW UIA unavailable=" + ex.GetType().Name);
            return changed ? "toggle-unconfirmed" : "unavailable";
        }
        finally
        {
            // The claim is renewed after Invoke, which can block, so the window counts from the
            // moment Invoke returned.
            if (changed && !expectVisible)
                ClaimOpening(focus);
        }
    }

    /// <summary>
    /// For example, at tick 100000 this stores 102000 for an ordinary open, or 108000 for a
    /// bootstrap.
    /// </summary>
    private void ClaimOpening(BootstrapFocus? focus) =>
        Interlocked.Exchange(ref _claimUntilTick,
            Environment.TickCount64 + (focus is null ? ClaimWindowMs : BootstrapClaimWindowMs));

    /// <summary>
    /// Returns true when a chevron is matched; otherwise it returns the probe's verdict, where null
    /// means undecided.
    /// </summary>
    internal static bool? HasOverflowChevron(uint explorerProcessId) =>
        FindChevron(explorerProcessId, false, null, out _, out var hasChevron, probe: true) is null
            ? hasChevron : true;

    /// <summary>
    /// Searches each automation root of the given Explorer's taskbar for chevron and pinned-icon
    /// elements and returns the first chevron that FindOverflowChevron accepts. In probe mode it
    /// also collects evidence into hasChevron, which is left null unless a structural chevron is
    /// seen or the chevron's absence is established.
    /// </summary>
    private static AutomationElement? FindChevron(
        uint explorerProcessId,
        bool useFocusedElement,
        int[]? remembered,
        out string match,
        out bool? hasChevron,
        bool probe = false)
    {
        match = "";
        hasChevron = default;
        var tray = FindWindowW("Shell_TrayWnd", null);
        // Only the taskbar of the requested Explorer process is searched.
        if (tray == 0 || GetWindowThreadProcessId(tray, out var processId) == 0 || processId != explorerProcessId) return null;
        var complete = true;
        var chevronCandidateSeen = false;
        var pinnedExists = false;
        // A single FindAll collects both chevrons and pinned icons.
        var condition = new OrCondition(
            new PropertyCondition(AutomationElement.AutomationIdProperty, ChevronId),
            new PropertyCondition(AutomationElement.AutomationIdProperty, PinnedIconId));
        var focused = useFocusedElement ? AutomationElement.FocusedElement : null;
        // false sorts before true, so roots other than the taskbar window itself are searched
        // first.
        foreach (var automationRoot in TrayReader.GetAutomationRoots(tray, processId).OrderBy(handle => handle == tray))
        {
            try
            {
                var descendants = AutomationElement.FromHandle(automationRoot).FindAll(TreeScope.Descendants, condition);
                var elements = new List<AutomationElement>(descendants.Count);
                var buttons = new List<TrayButtonInfo>(descendants.Count);
                var focusedIndex = -1;
                var rememberedIndex = -1;
                foreach (AutomationElement element in descendants)
                {
                    try
                    {
                        var current = element.Current;
                        if (current.ProcessId != processId) continue;
                        // Bounds are read only when the focus or probe checks need them; otherwise
                        // they become NaN.
                        var bounds = useFocusedElement || probe
                            ? current.BoundingRectangle
                            : Rect.Empty;
                        if (focusedIndex < 0 && focused is not null &&
                            Automation.Compare(element, focused))
                            focusedIndex = buttons.Count;
                        if (rememberedIndex < 0 && remembered is not null &&
                            element.GetRuntimeId().AsSpan().SequenceEqual(remembered))
                            rememberedIndex = buttons.Count;
                        buttons.Add(new TrayButtonInfo(current.AutomationId, current.ClassName, current.Name,
                            bounds.IsEmpty ? double.NaN : bounds.Left,
                            bounds.IsEmpty ? double.NaN : bounds.Right));
                        elements.Add(element);
                    }
                    catch (Exception enumerationEx) when (IsUiaFailure(enumerationEx))
                    {
                        // A failed read skips the element and marks the result incomplete, which
                        // blocks the probe from concluding there is no chevron.
                        complete = false;
                    }
                }
                var index = FindOverflowChevron(buttons, focusedIndex, rememberedIndex, out match);
                // The first root with a match wins.
                if (index >= 0) return elements[index];
                if (!probe) continue;
                if (FindStructuralChevron(buttons) >= 0) hasChevron = true;
                pinnedExists |= buttons.Any(button => button.AutomationId == PinnedIconId);
                chevronCandidateSeen |= buttons.Any(IsChevronCandidate);
            }
            catch (Exception outerEx) when (IsUiaFailure(outerEx)) { complete = false; }
        }
        // "No chevron" is concluded only when every read succeeded, pinned icons exist, no
        // chevron-like button appeared at all and the taskbar is enabled.
        if (probe && hasChevron == null && complete && pinnedExists &&
            !chevronCandidateSeen && IsWindowEnabled(tray))
            hasChevron = false;
        return null;
    }

    /// <summary>
    /// These exception types are treated as UIA failures; any others propagate.
    /// </summary>
    private static bool IsUiaFailure(Exception exception) =>
        exception is ElementNotAvailableException or ElementNotEnabledException
            or InvalidOperationException or COMException or TimeoutException or ArgumentException;

    /// <summary>
    /// Three tiers, tried in order: an exact id, class and known-name match; the remembered runtime
    /// id with the right id and class; and the focused element, but only when it is the structural
    /// chevron. match names the tier reached and stays "focus" when nothing matched.
    /// </summary>
    internal static int FindOverflowChevron(
        IReadOnlyList<TrayButtonInfo> buttons,
        int focusedIndex,
        int rememberedIndex,
        out string match)
    {
        match = "name";
        for (var index = 0; index < buttons.Count; index++)
        {
            var button = buttons[index];
            if (button.AutomationId == ChevronId && button.ClassName == ChevronClass &&
                KnownChevronNames.Contains(button.Name, StringComparer.OrdinalIgnoreCase))
                return index;
        }
        match = "remembered";
        if (rememberedIndex >= 0 && rememberedIndex < buttons.Count &&
            buttons[rememberedIndex].AutomationId == ChevronId &&
            buttons[rememberedIndex].ClassName == ChevronClass) return rememberedIndex;
        match = "focus";
        if (focusedIndex < 0 || focusedIndex >= buttons.Count) return -1;
        return FindStructuralChevron(buttons) == focusedIndex ? focusedIndex : -1;
    }

    private static bool IsChevronCandidate(TrayButtonInfo button) =>
        button.AutomationId == ChevronId && button.ClassName == ChevronClass;

    /// <summary>
    /// Takes the first chevron-like button; it must come before the first pinned icon and lie
    /// horizontally outside the span of the pinned icons, allowing 1 px of overlap. For example,
    /// with pinned icons spanning 1000–1200, a chevron at 960–990 passes, while one at 1050–1080
    /// fails. NaN bounds fail.
    /// </summary>
    private static int FindStructuralChevron(IReadOnlyList<TrayButtonInfo> buttons)
    {
        int chevron = -1, pinned = -1;
        for (var index = 0; index < buttons.Count; index++)
        {
            if (chevron < 0 && IsChevronCandidate(buttons[index])) chevron = index;
            if (pinned < 0 && buttons[index].AutomationId == PinnedIconId) pinned = index;
        }
        if (chevron < 0 || pinned < 0 || chevron > pinned) return -1;
        var hidden = buttons[chevron];
        var pinnedButtons = buttons.Where(button => button.AutomationId == PinnedIconId &&
            !double.IsNaN(button.Left) && !double.IsNaN(button.Right)).ToList();
        if (pinnedButtons.Count == 0 || double.IsNaN(hidden.Left) || double.IsNaN(hidden.Right) ||
            (hidden.Right > pinnedButtons.Min(button => button.Left) + 1 &&
             hidden.Left < pinnedButtons.Max(button => button.Right) - 1)) return -1;
        return chevron;
    }

    /// <summary>
    /// NaN bounds mean the bounds were not read.
    /// </summary>
    internal readonly record struct TrayButtonInfo(
        string? AutomationId, string ClassName, string Name, double Left, double Right);

    /// <summary>
    /// Closes a user session, revealing the taskbar if it is hidden.
    /// </summary>
    internal Task<bool> CloseOwnedPanelAsync() => CloseOwnedPanelCoreAsync(null, true);
    /// <summary>
    /// Toggles the flyout and waits up to 1 s; a bootstrap additionally sends Escape and waits
    /// another 0.5 s. Returns false only if the flyout still shows on the same Explorer; an
    /// Explorer restart counts as closed.
    /// </summary>
    private async Task<bool> CloseOwnedPanelCoreAsync(
        BootstrapFocus? focus,
        bool revealTaskbar)
    {
        if (IsVisible && (focus is null || focus.IsCurrentExplorer))
        {
            if (await SetPanelVisibilityAsync(
                    true, CancellationToken.None, false, focus, revealTaskbar) is
                "invoked" or "pending" or "toggle-unconfirmed")
                await WaitForCloseAsync(focus, 1000);
            if (focus is not null && focus.IsCurrentExplorer && IsVisible)
            {
                var panel = FindWindowW(PanelClass, null);
                focus.ObserveForeground();
                ShellSurfaceNativeMethods.DismissForegroundPopupWithEscape(panel);
                await WaitForCloseAsync(focus, 500);
            }
            if (IsVisible && (focus is null || focus.IsCurrentExplorer)) return false;
        }
        _ownsPanel = false;
        // Only ordinary sessions reset the claim, timer and focus here; bootstrap callers handle
        // these themselves.
        if (focus is null)
        {
            Interlocked.Exchange(ref _claimUntilTick, 0);
            _sessionTimer?.Stop();
            RestoreForeground();
        }
        return true;
    }

    /// <summary>
    /// Stops early once the flyout hides or Explorer changes.
    /// </summary>
    private static async Task WaitForCloseAsync(BootstrapFocus? focus, int waitMs)
    {
        var deadline = Environment.TickCount64 + waitMs;
        while (IsVisible && (focus is null || focus.IsCurrentExplorer) && Environment.TickCount64 < deadline)
        {
            focus?.ObserveForeground();
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Tracks a bootstrap's Explorer process and whether the user left the tray panel; once set,
    /// the switched-away flag is never cleared.
    /// </summary>
    private sealed class BootstrapFocus(nint panel, nint tray, uint explorerProcessId, Action onAttempt)
    {
        private nint _panel = panel;
        private nint _tray = tray;
        private uint _explorerProcessId = explorerProcessId;
        private Action _onAttempt = onAttempt;
        private int _userSwitchedAway;
        internal bool UserSwitchedAway => Volatile.Read(ref _userSwitchedAway) != 0;
        internal bool IsCurrentExplorer => TrayReader.ReadExplorerProcessId() == _explorerProcessId;
        internal void MarkAttempt() => _onAttempt();
        /// <summary>
        /// The focused-element path expects the taskbar to hold focus after Win+B; the direct path
        /// expects the panel itself to be foreground.
        /// </summary>
        internal bool CanOpen(bool useFocusedElement)
        {
            var foreground = ObserveForeground();
            return !UserSwitchedAway &&
                   (useFocusedElement ? BelongsTo(foreground, _tray) : foreground == _panel);
        }

        /// <summary>
        /// Marks the user as switched away when a mouse button is held outside the panel, or when
        /// the foreground is some window other than the panel, the taskbar or the flyout. A zero
        /// foreground does not count.
        /// </summary>
        internal nint ObserveForeground()
        {
            var foreground = GetForegroundWindow();
            var pointerAway = (TopBarNativeMethods.IsMouseButtonDown(1) || TopBarNativeMethods.IsMouseButtonDown(2)) &&
                              GetCursorPos(out var point) &&
                              !BelongsTo(DesktopDoubleClickNativeMethods.WindowFromPoint(point), _panel);
            if (pointerAway ||
                (foreground != 0 && foreground != _panel && !BelongsTo(foreground, _tray) &&
                 !BelongsTo(foreground, FindWindowW(PanelClass, null))))
                Volatile.Write(ref _userSwitchedAway, 1);
            return foreground;
        }
    }

    /// <summary>
    /// Creates the timer once, on the controller's dispatcher, and reuses it afterward.
    /// </summary>
    private void StartSessionMonitor()
    {
        if (_disposed || _stopping) return;
        if (_sessionTimer is null)
        {
            _sessionTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
                { Interval = SessionPollInterval };
            _sessionTimer.Tick += (_, _) => MonitorSession();
        }
        _sessionTimer.Start();
    }

    /// <summary>
    /// Runs every 200 ms and skips ticks while an open is in progress. A visible flyout within the
    /// claim becomes owned. An owned flyout that has hidden ends the session. A hidden, unclaimed
    /// flyout stops the timer. A hidden flyout still under claim keeps the polling going.
    /// </summary>
    private void MonitorSession()
    {
        if (_disposed || _stopping)
        {
            _sessionTimer?.Stop();
            return;
        }
        if (Volatile.Read(ref _opening) != 0) return;
        var visible = IsVisible;
        var claimed = IsInvoking || Environment.TickCount64 <= Interlocked.Read(ref _claimUntilTick);
        if (visible)
        {
            if (!_ownsPanel && claimed)
            {
                _ownsPanel = true;
                Interlocked.Exchange(ref _claimUntilTick, 0);
            }
            return;
        }
        if (_ownsPanel)
        {
            _ownsPanel = false;
            Interlocked.Exchange(ref _claimUntilTick, 0);
            _sessionTimer?.Stop();
            RestoreForeground();
        }
        else if (!claimed)
        {
            _sessionTimer?.Stop();
            RestoreForeground();
        }
    }

    private static bool IsTaskbarForeground()
    {
        var tray = FindWindowW("Shell_TrayWnd", null);
        return BelongsTo(GetForegroundWindow(), tray);
    }

    /// <summary>
    /// A zero surface never matches, so a missing window gives false.
    /// </summary>
    private static bool BelongsTo(nint window, nint surface) =>
        surface != 0 && (window == surface || GetAncestor(window, GaRoot) == surface);

    /// <summary>
    /// Consumes the saved window and refocuses it only while focus sits on the taskbar or the
    /// flyout, so a window the user picked is left alone. Bootstrap restores also require the same
    /// Explorer and the rules' approval.
    /// </summary>
    private void RestoreForeground(BootstrapFocus? focus = null)
    {
        var expected = _previousForeground;
        _previousForeground = 0;
        if (expected == 0 || !IsWindow(expected)) return;
        var current = focus?.ObserveForeground() ?? GetForegroundWindow();
        var panel = FindWindowW(PanelClass, null);
        var useful = IsTaskbarForeground() || BelongsTo(current, panel);
        if (focus is not null && (!focus.IsCurrentExplorer ||
            !NorroTia.Core.TopBar.TrayOverflowBootstrapRules.CanRestoreFocus(expected, current, useful, focus.UserSwitchedAway)))
            return;
        // While an invocation is still running, the saved window is kept so that a later restore
        // can run again.
        if (!_disposed && IsInvoking && (current == expected || useful))
            _previousForeground = expected;
        if (useful)
            _log("OVERFLOW restore-focus=" + SetForegroundWindow(expected));
    }

    /// <summary>
    /// Checks up to 10 times, 50 ms apart (about 0.5 s), for focus to settle. It stops early if the
    /// taskbar holds focus or another window has taken it, in which case that window is logged
    /// before RestoreForeground decides.
    /// </summary>
    private async Task RestoreAfterInputAsync(BootstrapFocus? focus = null)
    {
        for (var attempt = 0; attempt is < 10 && _previousForeground != 0; attempt++)
        {
            if (IsTaskbarForeground()) break;
            var foreground = focus?.ObserveForeground() ?? GetForegroundWindow();
            if (foreground != 0 && foreground != _previousForeground)
            {
                _log("OVERFLOW preserve-focus previous=" + _previousForeground + " current=" + foreground);
                LogWindow(foreground);
                break;
            }
            await Task.Delay(50);
        }
        RestoreForeground(focus);
    }

    private void LogWindow(nint window)
    {
        // Class names longer than the 256-character buffer are cut off.
        var sb = new System.Text.StringBuilder(256);
        GetClassNameW(window, sb, sb.Capacity);
        _ = GetWindowThreadProcessId(window, out var pid);
        _ = GetWindowRect(window, out var rect);
        _log("OVERFLOW foreground class=" + sb + " pid=" + pid +
            " rect=" + rect.Left + "," + rect.Top + "," + rect.Right + "," + rect.Bottom +
            " root=" + GetAncestor(window, GaRoot));
    }

    /// <summary>
    /// Shuts down. It waits up to 60 × 50 ms = 3 s for an open to finish, then up to UiaWait each
    /// for the late cleanup and the UIA call, then closes an owned flyout and waits up to 20 × 50
    /// ms = 1 s for it to hide.
    /// </summary>
    internal async Task<string> CloseAsync()
    {
        _stopping = true;
        _lifetime.Cancel();
        for (var check = 0; check < 60 && Volatile.Read(ref _opening) != 0; check++)
            await Task.Delay(50);
        if (Volatile.Read(ref _opening) != 0) return "open-pending";
        var cleanup = _lateBootstrapCleanup;
        if (cleanup is { IsCompleted: false } &&
            await Task.WhenAny(cleanup, Task.Delay(UiaWait)) != cleanup) return "open-pending";
        var pending = _uiaCall;
        if (pending is { IsCompleted: false } &&
            await Task.WhenAny(pending, Task.Delay(UiaWait)) != pending) return "open-pending";
        if (_ownsPanel && IsVisible)
        {
            var result = await InvokeAsync(true, CancellationToken.None);
            if (result == "pending") return "close-pending";
            // "state-changed" is accepted because it means the flyout hid on its own before the
            // invocation.
            if (result is not ("invoked" or "state-changed")) return result;
            for (var check = 0; check < 20 && IsVisible; check++)
                await Task.Delay(50);
            if (IsVisible) return "close-unconfirmed";
        }
        _ownsPanel = false;
        Interlocked.Exchange(ref _claimUntilTick, 0);
        _sessionTimer?.Stop();
        RestoreForeground();
        return "closed";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sessionTimer?.Stop();
        _lifetime.Cancel();
        RestoreForeground();
        // The lifetime source is disposed only when no UIA call is still running, since a running
        // call may hold a token linked to it.
        if (_uiaCall is null || _uiaCall.IsCompleted) _lifetime.Dispose();
    }
}
