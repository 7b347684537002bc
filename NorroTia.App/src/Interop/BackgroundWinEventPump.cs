using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;

namespace NorroTia.App.Interop;

/// <summary>One WinEvent as delivered to a <see cref="BackgroundWinEventPump"/> subscriber.</summary>
internal readonly record struct WinEventMessage(
    nint Window,
    uint EventType,
    int ObjectId,
    int ChildId,
    uint EventThread,
    uint EventTime);

/// <summary>
/// Owns out-of-context WinEvent hooks on one background thread with its own message loop, so no
/// hook depends on the UI thread staying responsive. Filters and callbacks run on that thread;
/// subscribers marshal to their dispatcher themselves.
/// </summary>
internal sealed class BackgroundWinEventPump
{
    private const uint WineventOutOfContext = 0x0000;
    private const uint WmApp = 0x8000;
    private const uint PmNoRemove = 0x0000;
    private const int ChildidSelf = 0;
    private static readonly TimeSpan HookTimeout = TimeSpan.FromSeconds(2);

    internal static BackgroundWinEventPump Shared { get; } = new();

    private readonly object _startGate = new();
    private readonly ConcurrentQueue<Action> _work = new();
    // Read and written only on the pump thread.
    private readonly Dictionary<nint, WinEventSubscription> _byHook = [];
    private readonly WinEventProc _procedure;
    private Thread? _thread;
    private uint _threadId;

    internal BackgroundWinEventPump()
    {
        // Kept in a field for as long as the pump lives, because native code holds its pointer.
        _procedure = OnWinEvent;
    }

    /// <summary>
    /// True for an event about a window object itself (OBJID_WINDOW, CHILDID_SELF) whose window is
    /// not a child window.
    /// </summary>
    internal static bool IsTopLevelWindowEvent(in WinEventMessage message)
    {
        if (message.Window == 0 || message.ObjectId != NativeMethods.ObjectWindow || message.ChildId != ChildidSelf)
            return false;
        return !NativeMethods.IsChildWindow(message.Window);
    }

    /// <summary>
    /// Installs a hook for the event range. The returned subscription is inactive when the hook
    /// could not be installed; disposing it removes the hook.
    /// </summary>
    internal WinEventSubscription Subscribe(
        uint eventMin,
        uint eventMax,
        Func<WinEventMessage, bool> filter,
        Action<WinEventMessage> callback,
        uint processId = 0,
        uint flags = 0,
        uint threadId = 0)
    {
        var subscription = new WinEventSubscription(this, filter, callback);
        void Install()
        {
            nint hook = SetWinEventHook(eventMin, eventMax, 0, _procedure, processId, threadId,
                flags | WineventOutOfContext);
            if (hook != 0)
            {
                // Disposed while the request was queued: the hook is removed again at once.
                if (subscription.IsDisposed)
                {
                    UnhookWinEvent(hook);
                    return;
                }
                _byHook[hook] = subscription;
                subscription.Activate(hook);
                // A Dispose racing with activation leaves exactly one side holding the handle.
                nint taken = subscription.IsDisposed ? subscription.TakeHook() : 0;
                if (taken != 0)
                {
                    _byHook.Remove(taken);
                    UnhookWinEvent(taken);
                }
            }
        }

        if (IsPumpThread)
        {
            Install();
            return subscription;
        }
        if (!EnsureStarted())
            return subscription;
        // Not disposed: a request that outlives the timeout still signals it later.
        var done = new ManualResetEventSlim(false);
        Post(() =>
        {
            try { Install(); }
            finally { done.Set(); }
        });
        done.Wait(HookTimeout);
        return subscription;
    }

    private bool IsPumpThread => ReferenceEquals(Thread.CurrentThread, _thread);

    private bool EnsureStarted()
    {
        lock (_startGate)
        {
            if (_thread is not null) return _threadId != 0;
            using var ready = new ManualResetEventSlim(false);
            _thread = new Thread(() => Run(ready))
            {
                IsBackground = true,
                Name = "NorroTia WinEvent pump",
            };
            _thread.Start();
            ready.Wait();
            return _threadId != 0;
        }
    }

    private void Run(ManualResetEventSlim ready)
    {
        // PeekMessage creates the thread's message queue, so PostThreadMessage works from here on.
        PeekMessageW(out _, 0, 0, 0, PmNoRemove);
        _threadId = DockNativeMethods.GetCurrentThreadId();
        ready.Set();
        while (DesktopDoubleClickNativeMethods.GetMessageW(out DesktopDoubleClickNativeMethods.NativeMessage message, 0, 0, 0) > 0)
        {
            if (message.Window == 0 && message.Message == WmApp)
            {
                DrainWork();
                continue;
            }
            TranslateMessage(ref message);
            DesktopDoubleClickNativeMethods.DispatchMessageW(ref message);
        }
    }

    private void Post(Action work)
    {
        _work.Enqueue(work);
        PostThreadMessageW(_threadId, WmApp, 0, 0);
    }

    private void DrainWork()
    {
        while (_work.TryDequeue(out var work))
        {
            try { work(); }
            catch (Exception) { /* A failed hook request leaves its subscription inactive. */ }
        }
    }

    private void Release(nint hook)
    {
        if (hook == 0) return;
        void Remove()
        {
            _byHook.Remove(hook);
            UnhookWinEvent(hook);
        }

        // UnhookWinEvent has to run on the thread that installed the hook.
        if (IsPumpThread) Remove();
        else Post(Remove);
    }

    private void OnWinEvent(nint hook, uint eventType, nint window, int objectId, int childId,
        uint eventThread, uint eventTime)
    {
        if (!_byHook.TryGetValue(hook, out var subscription) || !subscription.IsActive) return;
        var message = new WinEventMessage(window, eventType, objectId, childId, eventThread, eventTime);
        try
        {
            if (subscription.Filter(message)) subscription.Callback(message);
        }
        catch (Exception)
        {
            // An exception must not unwind into the native hook dispatcher.
        }
    }

    /// <summary>A hook lease. Disposing it stops delivery at once and removes the hook.</summary>
    internal sealed class WinEventSubscription : IDisposable
    {
        private readonly BackgroundWinEventPump _pump;
        private nint _hook;
        private int _disposed;

        internal WinEventSubscription(
            BackgroundWinEventPump pump, Func<WinEventMessage, bool> filter, Action<WinEventMessage> callback)
        {
            _pump = pump;
            Filter = filter;
            Callback = callback;
        }

        internal Func<WinEventMessage, bool> Filter { get; }
        internal Action<WinEventMessage> Callback { get; }
        internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;
        internal bool IsActive => Volatile.Read(ref _hook) != 0 && !IsDisposed;

        internal void Activate(nint hook) => Volatile.Write(ref _hook, hook);

        internal nint TakeHook() => Interlocked.Exchange(ref _hook, 0);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _pump.Release(TakeHook());
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void WinEventProc(nint hook, uint eventType, nint window, int objectId,
        int childId, uint eventThread, uint eventTime);

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module,
        WinEventProc procedure, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PeekMessageW(out DesktopDoubleClickNativeMethods.NativeMessage message, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool TranslateMessage(ref DesktopDoubleClickNativeMethods.NativeMessage message);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostThreadMessageW(uint threadId, uint message, nint wParam, nint lParam);
}
