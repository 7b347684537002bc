/*
 * Watches top-level window state changes through a background WinEvent pump and raises
 * TopLevelStateChanged on the given dispatcher. Start subscribes once; OnWinEvent filters each
 * event down to top-level windows and coalesces bursts so that at most one notification waits on
 * the dispatcher at a time; Dispose ends the subscription and suppresses any notification still
 * queued.
 */
using System.Threading;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.App.Services;

namespace NorroTia.App.Dock;

/// <summary>
/// Coalesced top-level maximize/minimize state change lease. Its UI callbacks
/// require a live dispatcher; disposal prevents future notifications, while
/// converting the callback to a weak adapter remains a caller-owned concern.
/// </summary>
internal sealed class MaximizeStateWatcher : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly BackgroundWinEventPump _pump;
    private BackgroundWinEventPump.WinEventSubscription? _subscription;
    private int _disposed;
    private int _notifyQueued;

    internal MaximizeStateWatcher(
        Dispatcher dispatcher, BackgroundWinEventPump? pump = null)
    {
        _dispatcher = dispatcher;
        _pump = pump ?? BackgroundWinEventPump.Shared;
    }

    internal event Action? TopLevelStateChanged;

    /// <summary>
    /// Does nothing after disposal or when already subscribed; an inactive subscription is released
    /// and not stored, so a later Start can try again.
    /// </summary>
    internal void Start()
    {
        if (Volatile.Read(ref _disposed) != 0 || _subscription is not null) return;
        BackgroundWinEventPump.WinEventSubscription subscription =
            _pump.Subscribe(
                NativeMethods.EventObjectStateChange,
                NativeMethods.EventObjectStateChange,
                message => BackgroundWinEventPump.IsTopLevelWindowEvent(in message),
                message => OnWinEvent(0, message.EventType, message.Window,
                    message.ObjectId, message.ChildId,
                    message.EventThread, message.EventTime));
        if (subscription.IsActive) _subscription = subscription;
        else subscription.Dispose();
    }

    public void Dispose()
    {
        // The exchange lets only the first of several Dispose calls release the subscription.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _subscription?.Dispose();
        _subscription = null;
    }

    internal void OnWinEvent(
        nint hook, uint eventType, nint window, int objectId,
        int childId, uint eventThread, uint eventTime)
    {
        // Counted before any filtering, so rejected events are included too.
        UiDiagnostics.Hit(UiActivity.StateEvent); // invariant: window-state-observed
        // The CompareExchange is checked last, so only events that pass every other test claim the
        // queued flag.
        if (Volatile.Read(ref _disposed) != 0
            || _dispatcher.HasShutdownStarted || window == 0
            || objectId != NativeMethods.ObjectWindow || childId != 0
            || NativeMethods.IsChildWindow(window)
            || Interlocked.CompareExchange(ref _notifyQueued, 1, 0) != 0)
        {
            return;
        }

        _dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            // Clearing the flag before raising the event lets a state change during a handler
            // queue a fresh notification.
            Interlocked.Exchange(ref _notifyQueued, 0);
            // Disposal can happen between queueing and running, so the flag is checked again here.
            if (Volatile.Read(ref _disposed) == 0) TopLevelStateChanged?.Invoke();
        });
    }
}
