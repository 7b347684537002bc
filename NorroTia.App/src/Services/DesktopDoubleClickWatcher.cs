/*
 * Watches left-button presses across the whole system through raw input on its own background
 * thread. It reports each pair that the double-click rules accept to the UI dispatcher. Start
 * spawns the thread, which creates a hidden message-only window, registers the mouse for raw input
 * with that window as target, signals _ready and then pumps messages; Start blocks on _ready for
 * up to two seconds. Each WM_INPUT is decoded, timestamped and passed with the previous pending
 * press to DesktopDoubleClickRules. Dispose posts WM_CLOSE so teardown runs on the window's own
 * thread, then joins that thread.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Desktop;

namespace NorroTia.App.Services;

internal sealed class DesktopDoubleClickWatcher : IDisposable
{
    private const uint WmNcDestroy = 0x0082;
    private const ushort GenericDesktopUsagePage = 0x01;
    private const ushort MouseUsage = 0x02;
    /// <summary>
    /// RIDEV_INPUTSINK lets the target window receive mouse input while it is not in the
    /// foreground, which a message-only window never is.
    /// </summary>
    private const uint InputSinkFlag = 0x00000100;
    /// <summary>
    /// RIDEV_REMOVE, used with a zero target to drop the mouse registration again.
    /// </summary>
    private const uint RemoveDeviceFlag = 0x00000001;

    private static readonly uint RawInputHeaderSize =
        (uint)Marshal.SizeOf<DesktopDoubleClickNativeMethods.RawInputHeader>();
    private static readonly uint RawInputMouseSize =
        (uint)Marshal.SizeOf<DesktopDoubleClickNativeMethods.RawInputMouse>();
    private static readonly uint RawInputDeviceSize =
        (uint)Marshal.SizeOf<DesktopDoubleClickNativeMethods.RawInputDevice>();
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(2);

    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Set by the watcher thread once startup has either succeeded or failed, so Start and Dispose
    /// do not wait out the full timeout on a failure.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    private readonly string _className;
    private readonly NativeMethods.WindowProcedure _windowProc;
    private Thread? _thread;
    /// <summary>
    /// Written by the watcher thread and read by Dispose, so every access is interlocked; zero
    /// means there is no window.
    /// </summary>
    private nint _hwnd;
    private bool _rawInputRegistered;
    /// <summary>
    /// Previous unmatched left press; it is read and written only inside HandleRawInput on the
    /// watcher thread.
    /// </summary>
    private DesktopClickStamp? _pendingClick;
    private int _started;
    private int _disposed;

    internal DesktopDoubleClickWatcher(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        _dispatcher = dispatcher;
        // The random suffix gives each instance its own class name, so two watchers in one process
        // can register classes without clashing.
        _className = "NorroTiaDesktopDoubleClick_" + Guid.NewGuid().ToString("N");
        _windowProc = WndProc;
    }

    internal event Action<int, int>? DoubleClickDetected;

    /// <summary>
    /// The watcher thread clears the registration flag during teardown, so this turns false once
    /// the loop has stopped.
    /// </summary>
    internal bool IsRegistered => Volatile.Read(ref _disposed) == 0 && Volatile.Read(ref _rawInputRegistered);

    internal bool Start()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        // Only the first call creates the thread; later calls just report the current registration
        // state.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return IsRegistered;
        }

        var thread = new Thread(RunMessageLoop)
        {
            IsBackground = true,
            Name = "NorroTia.DesktopDoubleClick",
        };
        _thread = thread;
        thread.Start();
        // A timeout is not treated as an error: the result only reflects whether registration had
        // finished by then.
        _ready.Wait(StartupTimeout);
        return IsRegistered;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // This gives startup up to the timeout to publish _hwnd before it is read below, so the
        // close request is not skipped while the window is still being created.
        if (Volatile.Read(ref _started) != 0)
        {
            _ready.Wait(StartupTimeout);
        }

        var hwnd = Interlocked.CompareExchange(ref _hwnd, 0, 0);
        if (hwnd != 0)
        {
            // DestroyWindow works only on the thread that created the window, so closing is
            // requested through the message queue and WndProc destroys it.
            DockNativeMethods.PostMessageW(hwnd, DockNativeMethods.WmClose, 0, 0);
        }

        // The join is skipped when Dispose runs on the watcher thread itself, which would
        // otherwise wait on itself for the full timeout.
        if (_thread is { } thread
            && !ReferenceEquals(thread, Thread.CurrentThread)
            && thread.IsAlive)
        {
            thread.Join(ShutdownTimeout);
        }

        _ready.Dispose();
    }

    private void RunMessageLoop()
    {
        var instance = DesktopDoubleClickNativeMethods.GetModuleHandleW(null);
        var sameModuleClassRegistered = false;
        try
        {
            var windowClass = new NativeMethods.WindowClass
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.WindowClass>(),
                Procedure = _windowProc,
                Instance = instance,
                Name = _className,
            };

            // Keep the delegate rooted for the lifetime of the registered class.
            if (NativeMethods.RegisterClassEx(ref windowClass) == 0)
            {
                return;
            }
            sameModuleClassRegistered = true;

            // Parent HwndMessage makes this a message-only window: it is never shown but can still
            // receive raw input.
            var hwnd = NativeMethods.CreateWindowEx(
                0,
                _className,
                "NorroTiaDesktopDoubleClick",
                0,
                0,
                0,
                0,
                0,
                DesktopDoubleClickNativeMethods.HwndMessage,
                0,
                instance,
                0);
            if (hwnd == 0)
            {
                return;
            }

            Interlocked.Exchange(ref _hwnd, hwnd);
            // A Dispose that arrives during startup makes the thread exit here, and the finally
            // block cleans up.
            if (Volatile.Read(ref _disposed) != 0 || !RegisterRawInput(hwnd))
            {
                return;
            }

            _ready.Set();
            // GetMessageW returns 0 on WM_QUIT, which is posted from WM_NCDESTROY, and -1 on
            // error; both end the loop.
            while (DesktopDoubleClickNativeMethods.GetMessageW(out var message, 0, 0, 0) > 0)
            {
                if (message.Message == DesktopDoubleClickNativeMethods.WmInput)
                {
                    try
                    {
                        // Exceptions are logged so a bad packet cannot end the message loop.
                        HandleRawInput(message);
                    }
                    catch (Exception exception)
                    {
                        StartupLog.WriteCrash("DesktopDoubleClickWatcher.HandleRawInput", exception);
                    }
                }

                DesktopDoubleClickNativeMethods.DispatchMessageW(ref message);
            }
        }
        finally
        {
            // Raw input is unregistered first. The window is destroyed only if WndProc has not
            // already cleared _hwnd, and the class is unregistered last.
            UnregisterRawInput();
            var hwnd = Interlocked.Exchange(ref _hwnd, 0);
            if (hwnd != 0)
            {
                NativeMethods.DestroyWindow(hwnd);
            }

            if (sameModuleClassRegistered)
            {
                DesktopDoubleClickNativeMethods.UnregisterClassW(_className, instance);
            }

            // On an early failure this wakes Start instead of leaving it to time out. It is
            // skipped after Dispose, which may have released the event already.
            if (Volatile.Read(ref _disposed) == 0)
            {
                try
                {
                    _ready.Set();
                }
                catch (ObjectDisposedException)
                {
                    // Dispose already released the waiter.
                }
            }
        }
    }

    private bool RegisterRawInput(nint hwnd)
    {
        var device = new DesktopDoubleClickNativeMethods.RawInputDevice
        {
            UsagePage = GenericDesktopUsagePage,
            Usage = MouseUsage,
            Flags = InputSinkFlag,
            Target = hwnd,
        };
        var registered = DesktopDoubleClickNativeMethods.RegisterRawInputDevices(
            ref device,
            1,
            RawInputDeviceSize);
        Volatile.Write(ref _rawInputRegistered, registered);
        return registered;
    }

    private void UnregisterRawInput()
    {
        // Reached from WM_CLOSE, WM_NCDESTROY and the finally block; the flag lets only the first
        // call send the removal.
        if (!Volatile.Read(ref _rawInputRegistered))
        {
            return;
        }
        Volatile.Write(ref _rawInputRegistered, false);

        var device = new DesktopDoubleClickNativeMethods.RawInputDevice
        {
            UsagePage = GenericDesktopUsagePage,
            Usage = MouseUsage,
            Flags = RemoveDeviceFlag,
            Target = 0,
        };
        DesktopDoubleClickNativeMethods.RegisterRawInputDevices(ref device, 1, RawInputDeviceSize);
    }

    private nint WndProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        try
        {
            if (message == DockNativeMethods.WmClose)
            {
                UnregisterRawInput();
                NativeMethods.DestroyWindow(hwnd);
                return 0;
            }
            // WM_NCDESTROY is the last message a window receives. Clearing _hwnd stops the finally
            // block from destroying the window a second time, and PostQuitMessage ends the loop.
            if (message == WmNcDestroy)
            {
                UnregisterRawInput();
                Interlocked.Exchange(ref _hwnd, 0);
                DesktopDoubleClickNativeMethods.PostQuitMessage(0);
                return 0;
            }
        }
        catch (Exception exception)
        {
            StartupLog.WriteCrash("DesktopDoubleClickWatcher.WndProc", exception);
        }

        return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
    }

    /// <summary>
    /// Sees every raw mouse packet on the system; no window or position filtering happens here
    /// beyond the double-click rules.
    /// </summary>
    private void HandleRawInput(in DesktopDoubleClickNativeMethods.NativeMessage message)
    {
        var size = RawInputMouseSize;
        var bytesCopied = DesktopDoubleClickNativeMethods.GetRawInputData(
            message.LParam,
            DesktopDoubleClickNativeMethods.RawInputDataInput,
            out var rawInput,
            ref size,
            RawInputHeaderSize);
        // uint.MaxValue is the (UINT)-1 error result, and the packet is dropped.
        if (bytesCopied == uint.MaxValue)
        {
            return;
        }
        // Only left-button presses pass, so intervals are measured from press to press; releases,
        // moves and other buttons are ignored.
        if (rawInput.Header.Type != DesktopDoubleClickNativeMethods.MouseDevice
            || (rawInput.Mouse.ButtonFlags
                & DesktopDoubleClickNativeMethods.LeftButtonDown) == 0)
        {
            return;
        }
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var point = message.Point;
        var nowMs = DesktopDoubleClickRules.ExpandMessageTimestamp(
            message.Time,
            Environment.TickCount64);
        // Falls back to 500 ms when the system reports no positive interval; the distance limits
        // below fall back to 4 when a metric is negative.
        var intervalMs = (int)DesktopDoubleClickNativeMethods.GetDoubleClickTime();
        if (intervalMs <= 0)
        {
            intervalMs = 500;
        }
        var maxDeltaX = TaskbarNativeMethods.GetSystemMetrics(
            DockNativeMethods.SmCxDoubleClick);
        var maxDeltaY = TaskbarNativeMethods.GetSystemMetrics(
            DockNativeMethods.SmCyDoubleClick);
        if (maxDeltaX < 0)
        {
            maxDeltaX = 4;
        }
        if (maxDeltaY < 0)
        {
            maxDeltaY = 4;
        }
        // The rules compare the new press with the pending one using the interval and the x/y
        // limits. They return the verdict and the click to keep as pending for the next press.
        var decision = DesktopDoubleClickRules.EvaluateLeftButtonDown(
            _pendingClick,
            point.X,
            point.Y,
            nowMs,
            intervalMs,
            maxDeltaX,
            maxDeltaY);
        _pendingClick = decision.NextPendingClick;
        if (!decision.IsDoubleClick)
        {
            return;
        }

        // Raised at Input priority on the UI dispatcher. The disposed check is repeated there
        // because Dispose can run before the callback does.
        _dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (Volatile.Read(ref _disposed) == 0)
            {
                DoubleClickDetected?.Invoke(point.X, point.Y);
            }
        }));
    }
}
