/*
 * Runs a temporary peek mode that dims every monitor with a translucent overlay and lifts the
 * given file boxes above it. Toggle opens one PeekBackdropWindow per monitor, or one over the
 * virtual screen, and subscribes to each visible box's events. It then restacks boxes and
 * backdrops so the boxes sit at the top of the topmost band with the backdrops directly beneath
 * them. End closes the backdrops, unhooks the boxes, hands them to the return callback and can
 * reactivate the window that was in front before. The peek ends on a backdrop click or Escape, an
 * opened item, a finished drag-out, the last box closing, or another process taking the
 * foreground.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;

namespace NorroTia.App.Services;

internal sealed class DesktopPeekController : IDisposable
{
    /// <summary>
    /// Borderless, non-activating, topmost overlay. A mouse press or Escape on it asks the
    /// controller to dismiss, and Loaded tells the controller to restack the boxes.
    /// </summary>
    private sealed class PeekBackdropWindow : Window
    {
        private readonly bool _animate;
        private readonly PixelRect? _physicalBounds;
        /// <summary>
        /// Set at SourceInitialized and zero until then, which every native call below checks.
        /// </summary>
        private nint _handle;
        /// <summary>
        /// Set once dismissal begins, after which placement, hiding and dismissal do nothing.
        /// </summary>
        private bool _closing;

        internal event Action? DismissRequested;
        internal event Action? BackdropReady;

        internal nint WindowHandle => _handle;

        internal PeekBackdropWindow(bool animate, PixelRect? physicalBounds)
        {
            _animate = animate;
            _physicalBounds = physicalBounds;
            Title = "冰蓝文件收纳盒浮起遮罩";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;

            if (physicalBounds is { HasArea: true })
            {
                // Placement is overwritten with exact physical coordinates once
                // the HWND exists. A 100 DIU fallback avoids WPF scaling the
                // whole virtual desktop.
                Left = 0;
                Top = 0;
                Width = 100;
                Height = 100;
            }
            else
            {
                Left = SystemParameters.VirtualScreenLeft;
                Top = SystemParameters.VirtualScreenTop;
                Width = SystemParameters.VirtualScreenWidth;
                Height = SystemParameters.VirtualScreenHeight;
            }
            // Dark tint with alpha 82 of 255; the brush is frozen because it never changes.
            var backdrop = new SolidColorBrush(Color.FromArgb(82, 9, 16, 26));
            backdrop.Freeze();
            Background = backdrop;
            // With animation the window starts fully transparent, and Loaded fades it in over 110
            // ms.
            Opacity = animate ? 0 : 1;

            // HWND exists by SourceInitialized.
            SourceInitialized += (_, _) =>
            {
                _handle = new WindowInteropHelper(this).Handle;
                if (_handle != 0)
                {
                    // Adds WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE to the existing style, so the
                    // overlay stays out of the task switcher and does not take activation when
                    // clicked.
                    long exStyle = NativeMethods.GetWindowLongPtr(
                        _handle, DockNativeMethods.GwlExStyle)
                        | DockNativeMethods.WsExToolWindow
                        | DockNativeMethods.WsExNoActivate;
                    NativeMethods.SetWindowLongPtr(
                        _handle, DockNativeMethods.GwlExStyle, (nint)exStyle);

                    ApplyPhysicalBounds();
                }
            };
            Loaded += (_, _) =>
            {
                // Notify the controller before beginning the fade-in so the
                // desktop boxes are restacked immediately.
                BackdropReady?.Invoke();
                if (_animate && !_closing)
                {
                    BeginAnimation(OpacityProperty, new DoubleAnimation(
                        0, 1, TimeSpan.FromMilliseconds(110))
                    {
                        EasingFunction = new QuadraticEase
                        {
                            EasingMode = EasingMode.EaseOut,
                        },
                    });
                }
            };
            MouseDown += (_, e) =>
            {
                e.Handled = true;
                DismissRequested?.Invoke();
            };
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    DismissRequested?.Invoke();
                }
            };
        }

        private void ApplyPhysicalBounds()
        {
            // Only windows given a monitor rectangle with area are repositioned; the
            // virtual-screen fallback keeps its WPF placement.
            if (_closing
                || _handle == 0
                || _physicalBounds is not { HasArea: true } bounds)
            {
                return;
            }

            // Re-read the actual rectangle and drive it again if the first
            // request was not applied.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // At most two SetWindowPos requests are made. Each pass compares the real window
                // rectangle with the target and stops on a match, and the second request is not
                // checked again.
                if (DockNativeMethods.GetWindowRect(_handle, out var current)
                    && new PixelRect(
                        current.Left,
                        current.Top,
                        current.Right,
                        current.Bottom) == bounds)
                {
                    break;
                }

                NativeMethods.SetWindowPos(
                    _handle,
                    DockNativeMethods.HwndTopmost,
                    bounds.Left,
                    bounds.Top,
                    bounds.Width,
                    bounds.Height,
                    DockNativeMethods.SwpNoActivate);
            }
        }

        /// <summary>
        /// Inserting after the anchor puts the backdrop immediately below it in z-order, leaving
        /// its position and size unchanged.
        /// </summary>
        internal void PlaceDirectlyBelow(nint anchorWindow)
        {
            if (_closing
                || _handle == 0
                || anchorWindow == 0
                || anchorWindow == _handle)
            {
                return;
            }

            NativeMethods.SetWindowPos(
                _handle,
                anchorWindow,
                0,
                0,
                0,
                0,
                DockNativeMethods.SwpNoMove
                | DockNativeMethods.SwpNoSize
                | DockNativeMethods.SwpNoActivate);
        }

        internal void HideForDrag()
        {
            if (_closing)
            {
                return;
            }

            // The running fade has to be removed first, because an active animation would override
            // the local Opacity value.
            BeginAnimation(OpacityProperty, null);
            Opacity = 0;
            // The window is hidden, not closed, so IsActive stays true and the drag-end handler
            // can still end the peek.
            Visibility = Visibility.Hidden;
        }

        internal void DismissNow()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            BeginAnimation(OpacityProperty, null);
            Close();
        }
    }

    /// <summary>
    /// The watch timer ignores foreground changes within this many milliseconds after Toggle.
    /// </summary>
    private const long ForegroundGraceMs = 800;
    /// <summary>
    /// The unchecked cast lets it compare directly with the uint process id from
    /// GetWindowThreadProcessId.
    /// </summary>
    private static readonly uint CurrentProcessId =
        unchecked((uint)Environment.ProcessId);

    private readonly Action<IReadOnlyList<FileBoxWindow>> _returnBoxes;
    private readonly Action<FileBoxWindow> _returnSingleBox;
    private readonly List<FileBoxWindow> _peekedBoxes = [];
    private readonly List<PeekBackdropWindow> _backdrops = [];
    private readonly DispatcherTimer _foregroundWatchTimer;
    private nint _previousForeground;
    private bool _draggingOut;
    private bool _disposed;
    private long _startedTick;

    internal DesktopPeekController(
        Action<IReadOnlyList<FileBoxWindow>> returnBoxes,
        Action<FileBoxWindow>? returnSingleBox = null)
    {
        _returnBoxes = returnBoxes;
        // Without a dedicated callback, a single box goes back through the list callback as a
        // one-element list.
        _returnSingleBox = returnSingleBox
            ?? (box => returnBoxes([box]));
        // This DispatcherTimer constructor starts the timer immediately, so it is stopped until a
        // peek begins.
        _foregroundWatchTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(200),
            DispatcherPriority.Background,
            OnForegroundWatchTick,
            Dispatcher.CurrentDispatcher);
        _foregroundWatchTimer.Stop();
    }

    /// <summary>
    /// Peek mode is defined by the live backdrops, not by the boxes.
    /// </summary>
    internal bool IsActive => _backdrops.Count > 0;

    internal void RaiseSingleBoxTemporarily(FileBoxWindow box)
    {
        if (_disposed || box == null)
        {
            return;
        }

        // Lifts one box to the top of the topmost band without any backdrop or event hooks.
        box.RaiseAboveDesktop(DockNativeMethods.HwndTopmost, true, false);
    }

    internal void ReturnSingleBox(FileBoxWindow box)
    {
        if (box == null)
        {
            return;
        }
        _returnSingleBox(box);
    }

    internal bool Toggle(IReadOnlyList<FileBoxWindow> candidates, bool animate)
    {
        if (_disposed)
        {
            return false;
        }

        var foreground = DockNativeMethods.GetForegroundWindow();
        // Over a full-screen foreground window no peek starts, and an active peek is not toggled
        // off either.
        if (FullScreenWatcher.IsFullScreen(foreground, 0, true))
        {
            return false;
        }
        // A second Toggle while active ends the peek and restores the earlier foreground window.
        if (IsActive)
        {
            End(restoreForeground: true);
            return true;
        }

        // Hidden boxes are left out; when none is visible no backdrop is created and false is
        // returned.
        var peeked = candidates.Where(box => box.IsVisible).ToList();
        if (peeked.Count == 0)
        {
            return false;
        }

        _previousForeground = foreground;
        _draggingOut = false;
        // One backdrop per monitor, sized to its physical bounds; when no monitors are reported, a
        // single backdrop covers the WPF virtual screen.
        var monitors = NorroTia.App.Dock.MonitorCatalog.GetAll();
        if (monitors.Count > 0)
        {
            foreach (var monitor in monitors)
            {
                var backdrop = new PeekBackdropWindow(animate, monitor.Bounds);
                backdrop.DismissRequested += () => End(restoreForeground: true);
                backdrop.BackdropReady += EnsureBoxesAboveBackdrop;
                _backdrops.Add(backdrop);
                backdrop.Show();
            }
        }
        else
        {
            var backdrop = new PeekBackdropWindow(animate, null);
            backdrop.DismissRequested += () => End(restoreForeground: true);
            backdrop.BackdropReady += EnsureBoxesAboveBackdrop;
            _backdrops.Add(backdrop);
            backdrop.Show();
        }

        // Boxes are hooked after the backdrops are shown. A BackdropReady that fires before this
        // point meets an empty list and does nothing, and the explicit restack below covers that
        // case.
        _peekedBoxes.Clear();
        foreach (var box in peeked)
        {
            HookBox(box);
            _peekedBoxes.Add(box);
        }

        EnsureBoxesAboveBackdrop();
        var firstBox = _peekedBoxes[0].WindowHandle;
        if (firstBox != 0)
        {
            DockNativeMethods.SetForegroundWindow(firstBox);
        }
        // Start time for both the grace period and the QuickLook check.
        _startedTick = Environment.TickCount64;
        _foregroundWatchTimer.Start();
        return true;
    }

    /// <summary>
    /// Builds the z-order from the top down: the first box goes after HWND_TOPMOST and each later
    /// box directly below the one before. The first backdrop then goes below the last box, and each
    /// further backdrop below the previous one. For example, boxes A and B with backdrops X and Y
    /// end up stacked A, B, X, Y. Boxes without a handle are raised but not used as anchors, and if
    /// none has a handle the backdrops stay where they are.
    /// </summary>
    private void EnsureBoxesAboveBackdrop()
    {
        if (!IsActive || _peekedBoxes.Count == 0)
        {
            return;
        }

        var topmostAnchor = nint.Zero;
        var boxInsertAfter = DockNativeMethods.HwndTopmost;
        foreach (var box in _peekedBoxes)
        {
            box.RaiseAboveDesktop(boxInsertAfter, true, false);

            var handle = box.WindowHandle;
            if (handle != 0)
            {
                boxInsertAfter = handle;
                topmostAnchor = handle;
            }
        }

        if (topmostAnchor != 0)
        {
            var backdropInsertAfter = topmostAnchor;
            foreach (var backdrop in _backdrops)
            {
                backdrop.PlaceDirectlyBelow(backdropInsertAfter);
                var handle = backdrop.WindowHandle;
                if (handle != 0)
                {
                    backdropInsertAfter = handle;
                }
            }
        }
    }

    internal void End(bool restoreForeground)
    {
        // With both lists empty there is nothing to undo, so repeated calls return here.
        if (!IsActive && _peekedBoxes.Count == 0)
        {
            return;
        }

        _foregroundWatchTimer.Stop();
        _draggingOut = false;
        // The lists are copied and cleared before windows close and callbacks run, so any End
        // reached from those calls finds no state and returns at once.
        var backdrops = _backdrops.ToArray();
        _backdrops.Clear();
        foreach (var backdrop in backdrops)
        {
            backdrop.DismissNow();
        }

        var boxes = _peekedBoxes.ToArray();
        _peekedBoxes.Clear();
        foreach (var box in boxes)
        {
            UnhookBox(box);
        }

        // Boxes are handed back only after they are unhooked, and the callback is skipped when
        // there are none.
        if (boxes.Length > 0)
        {
            _returnBoxes(boxes);
        }

        // The saved window is cleared even when it is not restored, and it is reactivated only if
        // it still exists.
        var restoreTarget = _previousForeground;
        _previousForeground = 0;
        if (restoreForeground
            && restoreTarget != 0
            && DockNativeMethods.IsWindow(restoreTarget))
        {
            DockNativeMethods.SetForegroundWindow(restoreTarget);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before ending, so a Toggle during teardown is refused.
        _disposed = true;
        End(restoreForeground: false);
    }

    private void HookBox(FileBoxWindow box)
    {
        // Every subscription made here is undone in UnhookBox, which runs for each box either in
        // End or in OnBoxClosed, never both.
        box.SetPeekRevealed(true);
        box.DragOutStarted += OnBoxDragOutStarted;
        box.DragOutEnded += OnBoxDragOutEnded;
        box.ItemOpened += OnBoxItemOpened;
        box.PeekEscapeRequested += OnBoxEscapeRequested;
        box.Closed += OnBoxClosed;
    }

    private void UnhookBox(FileBoxWindow box)
    {
        box.SetPeekRevealed(false);
        box.DragOutStarted -= OnBoxDragOutStarted;
        box.DragOutEnded -= OnBoxDragOutEnded;
        box.ItemOpened -= OnBoxItemOpened;
        box.PeekEscapeRequested -= OnBoxEscapeRequested;
        box.Closed -= OnBoxClosed;
    }

    private void OnBoxDragOutStarted()
    {
        if (!IsActive)
        {
            return;
        }

        // Hide the backdrop while a file is dragged out; the boxes stay
        // lifted and the foreground watcher pauses until the drag ends.
        _draggingOut = true;
        // Hiding each backdrop keeps IsActive true, and _draggingOut makes the watch timer skip
        // its checks.
        foreach (var backdrop in _backdrops)
        {
            backdrop.HideForDrag();
        }
    }

    private void OnBoxDragOutEnded()
    {
        if (!IsActive)
        {
            return;
        }

        // The drag finished; end the peek without restoring the previous
        // foreground window.
        _draggingOut = false;
        End(restoreForeground: false);
    }

    private void OnBoxItemOpened()
    {
        if (!IsActive)
        {
            return;
        }

        // An opened item ends the peek and leaves the foreground as it is.
        End(restoreForeground: false);
    }

    private void OnBoxEscapeRequested()
    {
        // Escape from a box behaves like Escape on the backdrop and restores the earlier window.
        if (IsActive)
        {
            End(restoreForeground: true);
        }
    }

    private void OnBoxClosed(object? sender, EventArgs e)
    {
        if (sender is FileBoxWindow box)
        {
            UnhookBox(box);
            // The closed box is dropped so End does not unhook or return it again; the peek ends
            // once the last lifted box closes.
            _peekedBoxes.Remove(box);
            if (_peekedBoxes.Count == 0 && IsActive)
            {
                End(restoreForeground: false);
            }
        }
    }

    /// <summary>
    /// Ticks every 200 ms while a peek runs. Nothing happens during a drag-out or the grace period.
    /// It also does nothing while no window, a window of this process or process id 0 is in front,
    /// or when QuickLook is in front after a preview was toggled since the peek began. Any other
    /// foreground process ends the peek without restoring.
    /// </summary>
    private void OnForegroundWatchTick(object? sender, EventArgs e)
    {
        if (!IsActive || _draggingOut)
        {
            return;
        }

        // Small grace period right after the peek starts.
        if (Environment.TickCount64 - _startedTick < ForegroundGraceMs)
        {
            return;
        }

        var foreground = DockNativeMethods.GetForegroundWindow();
        if (foreground == 0)
        {
            return;
        }
        NativeMethods.GetWindowThreadProcessId(foreground, out var pid);
        if (pid == CurrentProcessId || pid == 0)
        {
            return;
        }

        // A QuickLook preview toggled during this peek does not end it.
        if (QuickPreviewLauncher.LastToggleTick >= _startedTick && IsQuickLook(pid))
        {
            return;
        }

        End(restoreForeground: false);
    }

    /// <summary>
    /// Lookup failures, such as a process that has already exited, count as not QuickLook, so the
    /// peek ends.
    /// </summary>
    private static bool IsQuickLook(uint pid)
    {
        try
        {
            using var process = Process.GetProcessById((int)pid);
            return string.Equals(
                process.ProcessName, "QuickLook", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
            when (exception is ArgumentException
                or InvalidOperationException
                or Win32Exception)
        {
            return false;
        }
    }
}
