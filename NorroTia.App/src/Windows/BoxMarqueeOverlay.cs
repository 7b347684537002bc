/*
 * A full-screen, topmost, translucent window that lets the user drag a rectangle across all
 * monitors, reports it, then closes. The mouse handlers record two parallel tracks: physical
 * cursor pixels from GetCursorPos, and DIP positions that drive the visible dashed rectangle.
 * CompleteMarquee prefers the physical track, checks the box against the 40 DIP minimum converted
 * with the DPI of the monitor under its centre, closes the window and raises PhysicalBoxSelected.
 * Only when no physical start was captured does it use the DIP track and BoxSelected. Escape,
 * right-click, deactivation and losing capture mid-drag all lead to Cancel, and CloseOnce runs
 * Close at most once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using Linq = System.Linq.Enumerable;

namespace NorroTia.App.Windows;

/// <summary>
/// 全虚拟屏框选拖拽覆盖窗口。拖拽采用 Win32 物理像素坐标进行命中检测与 DIP 换算，
/// 兼容混合 DPI 多屏场景（坐标计算全程保持物理像素，仅在显示 UI 时换算回 DIP）。
/// 拖拽单位为物理像素，且支持负坐标外延虚拟屏幕。
/// </summary>
internal sealed class BoxMarqueeOverlay : Window
{
    /// <summary>
    /// Minimum width and height, in DIP, for a drag to count; smaller boxes are treated like a
    /// click and cancel.
    /// </summary>
    private const double MinDragDip = 40;

    private readonly Rectangle _marquee = CreateMarquee();
    private readonly Grid _hintHost = CreateHintHost();
    /// <summary>
    /// Non-null only while a DIP drag is in progress. CompleteMarquee and Cancel reset it before
    /// closing, so the capture loss caused by Close does not re-enter Cancel.
    /// </summary>
    private Point? _startPoint;
    private Point _lastPoint;
    /// <summary>
    /// Physical counterpart of _startPoint, set only when GetCursorPos succeeds on mouse down or by
    /// BeginPhysicalMarquee.
    /// </summary>
    private (int X, int Y)? _physicalStart;
    private (int X, int Y) _physicalLast;
    private bool _closeRequested;

    internal event Action<Rect>? BoxSelected;

    /// <summary>框选完成。矩形为共享虚拟屏物理像素坐标（可为负值），覆窗已关闭。</summary>
    internal event Action<PixelRect>? PhysicalBoxSelected;

    internal BoxMarqueeOverlay()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        // A faint but non-zero alpha keeps the layered window hit-testable across its whole area
        // while the desktop stays visible.
        Background = AccentBrush(18);
        ShowInTaskbar = false;
        ShowActivated = true;
        Topmost = true;
        Focusable = true;
        Cursor = Cursors.Cross;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // These DIP bounds are only a first placement; SourceInitialized resizes the window in
        // physical pixels.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        var content = new Grid();
        content.Children.Add(_marquee);
        content.Children.Add(_hintHost);
        Content = content;

        // 窗口句柄创建后，按物理像素铺满全部显示器的并集外框。
        SourceInitialized += (_, _) => PositionAcrossPhysicalVirtualScreen();

        MouseLeftButtonDown += (_, e) =>
        {
            // Capture keeps MouseMove and MouseLeftButtonUp arriving at this window even if the
            // pointer leaves it.
            CaptureMouse();
            if (NorroTia.App.Interop.DockNativeMethods.GetCursorPos(out var nativePoint))
            {
                _physicalStart = (nativePoint.X, nativePoint.Y);
                _physicalLast = (nativePoint.X, nativePoint.Y);
            }
            BeginMarquee(e.GetPosition(this));
        };
        MouseMove += (_, e) =>
        {
            // Physical end tracking happens only after a successful start reading, so a failed
            // GetCursorPos on mouse down leaves the DIP track in charge.
            if (_physicalStart.HasValue && NorroTia.App.Interop.DockNativeMethods.GetCursorPos(out var nativePoint))
            {
                _physicalLast = (nativePoint.X, nativePoint.Y);
            }
            UpdateMarquee(e.GetPosition(this));
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (_physicalStart.HasValue && NorroTia.App.Interop.DockNativeMethods.GetCursorPos(out var nativePoint))
            {
                _physicalLast = (nativePoint.X, nativePoint.Y);
            }
            CompleteMarquee();
        };
        MouseRightButtonUp += (_, _) => Cancel();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
            }
        };
        // Switching to another window abandons the selection.
        Deactivated += (_, _) => Cancel();
        LostMouseCapture += (_, _) =>
        {
            if (_startPoint.HasValue || _physicalStart.HasValue) Cancel();
        };
    }

    /// <summary>
    /// 计算全部显示器物理外框的并集；没有显示器或并集为空时返回 null。
    /// </summary>
    internal static PixelRect? ComputePhysicalUnion(IReadOnlyList<MonitorSnapshot> monitors)
    {
        if (monitors.Count == 0) return null;
        // Example: a 1920×1080 primary at the origin plus a 2560×1440 monitor to its left at
        // (-2560, 0) give the union (-2560, 0, 1920, 1440).
        int left = Linq.Min(monitors, m => m.Bounds.Left);
        int top = Linq.Min(monitors, m => m.Bounds.Top);
        int right = Linq.Max(monitors, m => m.Bounds.Right);
        int bottom = Linq.Max(monitors, m => m.Bounds.Bottom);
        return right > left && bottom > top
            ? new PixelRect(left, top, right, bottom)
            : null;
    }

    /// <summary>
    /// 将目标显示器的工作区（为空时取其边界）换算为覆窗局部的 DIP 矩形，用于定位提示条。
    /// </summary>
    internal static Rect? ComputeHintHostRect(
        PixelRect union,
        MonitorSnapshot targetMonitor,
        double overlayScale)
    {
        var workingArea = targetMonitor.WorkingArea.HasArea
            ? targetMonitor.WorkingArea
            : targetMonitor.Bounds;
        // A monitor with neither a usable work area nor usable bounds, or a non-positive scale,
        // yields null.
        if (!workingArea.HasArea || overlayScale <= 0) return null;

        // Offsets are taken from the union's top-left, which is the window's origin. With
        // union.Left at -2560, a work area starting at X 0 and a scale of 1.5, the hint host
        // starts at about 1706.7 DIP.
        return new Rect(
            (workingArea.Left - union.Left) / overlayScale,
            (workingArea.Top - union.Top) / overlayScale,
            workingArea.Width / overlayScale,
            workingArea.Height / overlayScale);
    }

    private void PositionAcrossPhysicalVirtualScreen()
    {
        var handle = new WindowInteropHelper(this).Handle;
        var monitors = MonitorCatalog.GetAll();
        // Without a handle or any monitor, the DIP bounds set in the constructor are kept.
        if (handle == IntPtr.Zero || ComputePhysicalUnion(monitors) is not { } union) return;

        // 以 SWP_NOACTIVATE 摆放到物理并集外框；若摆放后矩形仍不一致则再试一次。
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // At most two SetWindowPos calls are made, and the loop exits as soon as GetWindowRect
            // reports the union, so a window already in place is not moved.
            if (DockNativeMethods.GetWindowRect(handle, out var current) &&
                new PixelRect(current.Left, current.Top, current.Right, current.Bottom) == union) break;
            NativeMethods.SetWindowPos(handle, DockNativeMethods.HwndTopmost,
                union.Left, union.Top, union.Width, union.Height, NativeMethods.SwpNoActivate);
        }

        PositionHintWithinVisibleMonitor(union, monitors);
    }

    private void PositionHintWithinVisibleMonitor(
        PixelRect union,
        IReadOnlyList<MonitorSnapshot> monitors)
    {
        MonitorSnapshot? target = null;
        // The hint goes on the monitor under the cursor, otherwise on the primary, otherwise on
        // the first listed; the half-open bounds test puts a shared edge on one monitor only.
        if (DockNativeMethods.GetCursorPos(out var cursor)) 
            target = Linq.FirstOrDefault(monitors, m => cursor.X >= m.Bounds.Left && cursor.X < m.Bounds.Right && cursor.Y >= m.Bounds.Top && cursor.Y < m.Bounds.Bottom);
        target ??= Linq.FirstOrDefault(monitors, m => m.IsPrimary) ?? Linq.FirstOrDefault(monitors);
        if (target is null) return;

        // The window's own DPI scale is preferred; the target monitor's DPI, or 1.0, is used only
        // when that scale is zero or less.
        var overlayScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (overlayScale <= 0)
            overlayScale = target.Dpi > 0 ? target.Dpi / 96.0 : 1.0;
        if (ComputeHintHostRect(union, target, overlayScale) is not { } hintRect)
            return;

        // 把提示条宿主定位到目标显示器工作区对应的 DIP 区域。
        _hintHost.HorizontalAlignment = HorizontalAlignment.Left;
        _hintHost.VerticalAlignment = VerticalAlignment.Top;
        _hintHost.Width = hintRect.Width;
        _hintHost.Margin = new Thickness(hintRect.Left, hintRect.Top, 0, 0);
    }

    /// <summary>
    /// 以物理像素坐标开始框选，同时把 DIP 起点重置为原点。
    /// </summary>
    internal void BeginPhysicalMarquee(int x, int y)
    {
        _physicalStart = (x, y);
        _physicalLast = (x, y);
        // The DIP track is set to the origin so it is non-null alongside the physical one;
        // CompleteMarquee still uses only the physical values while _physicalStart is set.
        _startPoint = new Point(0, 0);
        _lastPoint = new Point(0, 0);
    }

    /// <summary>
    /// 以物理像素坐标更新框选终点；视觉矩形不随之更新。
    /// </summary>
    internal void UpdatePhysicalMarquee(int x, int y)
    {
        if (!_physicalStart.HasValue) return;
        // Calls made before BeginPhysicalMarquee or after completion are ignored.
        _physicalLast = (x, y);
    }

    internal void BeginMarquee(Point point)
    {
        _startPoint = point;
        _lastPoint = point;
        _marquee.Visibility = Visibility.Visible;
        UpdateMarquee(point);
    }

    internal void UpdateMarquee(Point point)
    {
        if (_startPoint is not { } start) return;
        _lastPoint = point;
        // Rect(start, point) normalises the corners, so dragging up or left works. The right and
        // bottom margins clamp at zero when the drag reaches past the window edge.
        var rectangle = new Rect(start, point);
        _marquee.Margin = new Thickness(rectangle.X, rectangle.Y,
            Math.Max(0, ActualWidth - rectangle.Right),
            Math.Max(0, ActualHeight - rectangle.Bottom));
    }

    internal void CompleteMarquee()
    {
        if (_physicalStart is { } physicalStartPair)
        {
            var physicalEndPair = _physicalLast;
            _physicalStart = null;
            _startPoint = null;
            // Ordering the corners with Min and Max gives a positive-sized PixelRect for any drag
            // direction.
            var rawRect = new PixelRect(Math.Min(physicalStartPair.X, physicalEndPair.X),
                Math.Min(physicalStartPair.Y, physicalEndPair.Y),
                Math.Max(physicalStartPair.X, physicalEndPair.X),
                Math.Max(physicalStartPair.Y, physicalEndPair.Y));

            // 物理像素自适应阈值：用拖拽区域中心判定目标显示器，使用其 DPI 将 MinDragDip 换算为物理像素。
            var midX = (rawRect.Left + rawRect.Right) / 2;
            var midY = (rawRect.Top + rawRect.Bottom) / 2;
            // The centre is matched against monitors the same way as the hint: the containing
            // monitor, then the primary, then the first listed.
            var monitors = MonitorCatalog.GetAll();
            var target = Linq.FirstOrDefault(monitors, m =>
                midX >= m.Bounds.Left && midX < m.Bounds.Right && midY >= m.Bounds.Top && midY < m.Bounds.Bottom)
                ?? Linq.FirstOrDefault(monitors, m => m.IsPrimary)
                ?? Linq.FirstOrDefault(monitors);
            var scale = target is { Dpi: > 0 } ? target.Dpi / 96.0 : 1.0;
            // Example: a centre on a 144 DPI monitor gives a scale of 1.5 and a 60 pixel
            // threshold; when no monitor is found the threshold stays at 40 pixels.
            var threshold = MinDragDip * scale;

            if (rawRect.Width < threshold || rawRect.Height < threshold)
            {
                Cancel();
                return;
            }

            // Close is requested before the event is raised, so handlers run after the overlay has
            // been dismissed.
            CloseOnce();
            PhysicalBoxSelected?.Invoke(rawRect);
            return;
        }

        // Reached when the button is released without any recorded start; the overlay simply
        // closes.
        if (_startPoint is not { } start)
        {
            Cancel();
            return;
        }

        var rect = new Rect(start, _lastPoint);
        _startPoint = null;
        if (rect.Width < MinDragDip || rect.Height < MinDragDip)
        {
            Cancel();
            return;
        }

        // The DIP rectangle is relative to the window, so adding Left and Top turns it into screen
        // DIP coordinates for BoxSelected.
        var selectedRect = new Rect(Left + rect.X, Top + rect.Y, rect.Width, rect.Height);
        CloseOnce();
        BoxSelected?.Invoke(selectedRect);
    }

    internal void Cancel()
    {
        _startPoint = null;
        _physicalStart = null;
        CloseOnce();
    }

    private void CloseOnce()
    {
        // Guards against repeated Close calls from the several cancel paths and against closing a
        // window that is not loaded.
        if (_closeRequested || !IsLoaded) return;
        _closeRequested = true;
        Close();
    }

    private static Rectangle CreateMarquee() => new()
    {
        Stroke = AccentBrush(204),
        StrokeThickness = 1.5,
        Fill = AccentBrush(34),
        StrokeDashArray = [4, 3],
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false
    };

    // 提示条放在不参与命中测试的宿主中，以便按目标显示器的工作区重新定位。
    private static Grid CreateHintHost()
    {
        var host = new Grid { IsHitTestVisible = false };
        host.Children.Add(CreateHint());
        return host;
    }

    /// <summary>
    /// Inside its host the hint is centred horizontally 24 DIP below the top, which after
    /// positioning is the top of the target monitor's work area.
    /// </summary>
    private static FrameworkElement CreateHint() => new Border
    {
        Child = new TextBlock
        {
            Text = "拖动框选桌面区域，松开后在此处新建文件收纳盒 · Esc 或右键取消",
            Foreground = Brushes.White,
            FontSize = 13
        },
        Background = new SolidColorBrush(Color.FromArgb(196, 24, 34, 47)),
        BorderBrush = AccentBrush(102),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(14, 8, 14, 8),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 24, 0, 0),
        IsHitTestVisible = false
    };

    private static SolidColorBrush AccentBrush(byte alpha)
    {
        var accent = Color.FromRgb(0x1E, 0xA9, 0xFF);
        // An application resource named IceActionBrush, when it is a SolidColorBrush, replaces the
        // built-in accent colour; only its RGB is kept, and the requested alpha is applied.
        if (Application.Current?.TryFindResource("IceActionBrush") is SolidColorBrush ice)
            accent = ice.Color;
        var brush = new SolidColorBrush(Color.FromArgb(alpha, accent.R, accent.G, accent.B));
        // Each call returns a new frozen brush, so the static factory helpers can use it outside
        // any instance.
        brush.Freeze();
        return brush;
    }
}
