using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// Hidden mode (<see cref="DockVisibilityMode.Hidden"/>): the dock folds into a small handle at
/// <see cref="ScreenSurfacePreferences.DockHiddenHandleLeftDip"/>/<see cref="ScreenSurfacePreferences.DockHiddenHandleTopDip"/>
/// (from the monitor's top-left corner; centred on the dock's edge until it is dragged) and grows
/// back from it when the handle is clicked. Dragging the handle saves its position there.
/// </summary>
internal sealed partial class TaskbarDockWindow
{
    private const double HandleLengthDip = 56;
    private const double HandleThicknessDip = 14;
    /// <summary>How far the pointer moves on the handle before a press is a drag, not a click.</summary>
    private const int HandleDragPixels = 4;

    private Window? _handleWindow;
    private Border? _handlePill;
    private ScaleTransform? _handlePulse;
    private nint _handleHwnd;
    private PixelRect? _handleBounds;
    private PixelRect? _windowBounds;
    private ScreenSurfacePreferences? _preferences;
    private bool _persistentTarget;
    private bool _handleOpen;
    private bool _travelling;
    private (int X, int Y)? _dragStart;
    private PixelRect _dragFrom;
    private bool _dragged;

    /// <summary>
    /// The handle stands in Hidden mode, on a monitor without a full-screen window; elsewhere it is
    /// hidden and the dock is folded again.
    /// </summary>
    private void UpdateHandle()
    {
        bool show = _mode == DockVisibilityMode.Hidden && _monitor is not null && !_fullScreen && !_closed && _handle != 0;
        if (!show)
        {
            _handleOpen = false;
            _handleWindow?.Hide();
            UpdateRevealWatch();
            return;
        }
        EnsureHandleWindow();
        _handlePill!.Background = _runningBrush;
        _handleWindow!.Show();
        // Placed once for each reading of the screen; a dragged handle stays where it was left.
        if (_handleBounds is null) PlaceHandle();
    }

    private void EnsureHandleWindow()
    {
        if (_handleWindow is not null) return;
        _handlePulse = new ScaleTransform();
        _handlePill = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(4),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _handlePulse,
        };
        var window = new Window
        {
            Title = "NorroTia Dock Handle",
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            // Nearly clear, so the whole handle takes clicks.
            Background = Paint("#01000000"),
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Content = _handlePill,
        };
        _handleHwnd = new WindowInteropHelper(window).EnsureHandle();
        NativeMethods.SetWindowLongPtr(_handleHwnd, NativeMethods.GWL_EXSTYLE, (nint)(NativeMethods.GetExStyleOf(_handleHwnd)
            | NativeMethods.WsExNoActivate | NativeMethods.WsExToolWindow));
        window.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            DockNativeMethods.GetCursorPos(out var pointer);
            _dragStart = (pointer.X, pointer.Y);
            _dragFrom = _handleBounds ?? default;
            _dragged = false;
            window.CaptureMouse();
        };
        window.MouseMove += (_, _) => DragHandle();
        window.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragStart is null) return;
            e.Handled = true;
            _dragStart = null;
            window.ReleaseMouseCapture();
            if (_dragged && _handleBounds is { } moved) SaveHandlePosition(moved);
            else if (!_dragged) OnHandleClick();
        };
        _handleWindow = window;
    }

    /// <summary>The handle's saved place on the monitor, or the middle of the dock's edge.</summary>
    private void PlaceHandle()
    {
        if (_monitor is not { } monitor) return;
        double scale = monitor.Dpi / ScreenProfileAccessor.DefaultDpi;
        int length = (int)Math.Ceiling(HandleLengthDip * scale);
        int thickness = (int)Math.Ceiling(HandleThicknessDip * scale);
        int width = _edge == DockEdge.Bottom ? length : thickness;
        int height = _edge == DockEdge.Bottom ? thickness : length;
        var area = monitor.WorkingArea;
        int left, top;
        if (_preferences is { DockHiddenHandleLeftDip: { } leftDip, DockHiddenHandleTopDip: { } topDip })
        {
            left = monitor.Bounds.Left + (int)Math.Round(leftDip * scale);
            top = monitor.Bounds.Top + (int)Math.Round(topDip * scale);
        }
        else
        {
            left = _edge switch
            {
                DockEdge.Left => area.Left,
                DockEdge.Right => area.Right - width,
                _ => area.Left + (area.Width - width) / 2,
            };
            top = _edge == DockEdge.Bottom ? area.Bottom - height : area.Top + (area.Height - height) / 2;
        }
        MoveHandle(PlacementResolver.ClampInside(new PixelRect(left, top, left + width, top + height), monitor.Bounds));
    }

    /// <summary>Moves the handle without raising it, so the dock opened from it stays in front.</summary>
    private void MoveHandle(PixelRect bounds)
    {
        _handleBounds = bounds;
        NativeMethods.SetWindowPos(_handleHwnd, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
    }

    private void DragHandle()
    {
        if (_dragStart is not { } start || _monitor is not { } monitor || _handleWindow?.IsMouseCaptured != true) return;
        DockNativeMethods.GetCursorPos(out var pointer);
        int dx = pointer.X - start.X, dy = pointer.Y - start.Y;
        if (!_dragged && Math.Abs(dx) + Math.Abs(dy) < HandleDragPixels) return;
        _dragged = true;
        MoveHandle(PlacementResolver.ClampInside(
            new PixelRect(_dragFrom.Left + dx, _dragFrom.Top + dy, _dragFrom.Right + dx, _dragFrom.Bottom + dy), monitor.Bounds));
    }

    /// <summary>
    /// Saves the dragged handle in its screen's choices; a screen without a lasting identity keeps
    /// it for this session only.
    /// </summary>
    private void SaveHandlePosition(PixelRect bounds)
    {
        if (_monitor is not { } monitor || !_persistentTarget || _state.MultiScreen is not { } multiScreen) return;
        double scale = monitor.Dpi / ScreenProfileAccessor.DefaultDpi;
        if (_preferences is null)
        {
            _preferences = new ScreenSurfacePreferences();
            multiScreen.SurfacePreferences[_targetKey] = _preferences;
        }
        _preferences.DockHiddenHandleLeftDip = (bounds.Left - monitor.Bounds.Left) / scale;
        _preferences.DockHiddenHandleTopDip = (bounds.Top - monitor.Bounds.Top) / scale;
        _scheduleSave();
    }

    /// <summary>A click on the handle pulses it and opens the dock from it, or folds the open dock.</summary>
    private void OnHandleClick()
    {
        if (DockMorphMotion.IsAnimated(Motion, SystemAnimations) && _handlePulse is { } pulse)
        {
            var grow = new DoubleAnimation(1, 1.2, DockMorphMotion.HandlePulseDuration) { AutoReverse = true };
            pulse.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            pulse.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        }
        _handleOpen = !_handleOpen;
        UpdateRevealWatch();
        UpdatePresence();
    }

    /// <summary>
    /// The offset from the dock's centre to the handle's, in the dock's own units, that the morph
    /// travels in Hidden mode; null when it does not travel (other modes, no handle shown, or motion
    /// below Standard).
    /// </summary>
    private Vector? HandleTravelOffset()
    {
        if (_mode != DockVisibilityMode.Hidden || _handleWindow?.IsVisible != true || !DockMorphMotion.IsTravelEnabled(Motion)
            || _handleBounds is not { } handle || _windowBounds is not { } window || _monitor is not { } monitor)
            return null;
        double scale = monitor.Dpi / ScreenProfileAccessor.DefaultDpi;
        var (x, y) = DockMorphMotion.ToElementPoint(handle.Left + handle.Width / 2, handle.Top + handle.Height / 2, window, scale);
        return new Vector(x - window.Width / scale / 2, y - window.Height / scale / 2);
    }

    /// <summary>Moves the dock's content from or to the handle, in a window grown over both for the time.</summary>
    private void BeginTravel(Vector from, Vector to, TimeSpan duration)
    {
        _travelling = true;
        Place();
        DockTravel.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from.X, to.X, duration));
        DockTravel.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(from.Y, to.Y, duration));
    }

    private void EndTravel()
    {
        if (!_travelling) return;
        _travelling = false;
        DockTravel.BeginAnimation(TranslateTransform.XProperty, null);
        DockTravel.BeginAnimation(TranslateTransform.YProperty, null);
        DockTravel.X = DockTravel.Y = 0;
        DockRoot.Margin = new Thickness(0);
        Place();
    }

    /// <summary>While the window spans the travel, the dock's content keeps its own place in it.</summary>
    private PixelRect TravelWindow(PixelRect window, double scale)
    {
        var placed = _travelling && _handleBounds is { } handle ? DockMorphMotion.TravelBounds(window, handle) : window;
        DockRoot.Margin = new Thickness((window.Left - placed.Left) / scale, (window.Top - placed.Top) / scale,
            (placed.Right - window.Right) / scale, (placed.Bottom - window.Bottom) / scale);
        return placed;
    }
}
