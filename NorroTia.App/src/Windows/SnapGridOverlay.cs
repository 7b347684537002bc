/*
 * Draws a tiled alignment grid over one monitor's working area while a window is being dragged,
 * using a single static instance that is reused across drags. ShowGrid cancels any pending idle
 * close, creates the window on first use and redraws it for the given monitor and cell size.
 * HideGrid only hides it and restarts a 30-second dispatcher timer; if the window is still hidden
 * when the timer fires, DisposeHiddenOverlay closes it and clears the instance.
 */
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
namespace NorroTia.App.Windows;

/// <summary>
/// 拖动窗口时显示的半格对齐预览网格。窗口本身点击穿透（WS_EX_TRANSPARENT）、
/// 不激活、不进任务栏。首次显示后窗口会常驻并缓存（见 HasCachedWindow），只在
/// 隐藏后一段空闲时间内释放——所有拖动都走这个热路径，不能每次重建 WPF 窗口。
/// </summary>
internal sealed class SnapGridOverlay : Window
{
    /// <summary>
    /// Win32 extended-window-style index and flags; they are ORed into the existing extended style
    /// once the HWND exists.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;
    private const long WsExToolWindow = 0x80;
    private const long WsExLayered = 0x80000;
    private const long WsExNoActivate = 0x8000000;
    private const uint SwpNoActivate = 0x10;

    private static readonly TimeSpan IdleCloseDelay = TimeSpan.FromSeconds(30);
    private static SnapGridOverlay _instance;
    private static System.Windows.Threading.DispatcherTimer _idleCloseTimer;
    /// <summary>
    /// Cell size in DIPs of the current background brush; it starts at 0, so the first positive
    /// size always builds a brush.
    /// </summary>
    private double _drawnCell;

    internal static bool HasCachedWindow => _instance is not null;

    private SnapGridOverlay()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Focusable = false;
        IsHitTestVisible = false;
        // The reference check keeps an older window's Closed event from clearing a newer instance
        // that has already replaced it.
        Closed += (_, _) => { if (ReferenceEquals(_instance, this)) { _instance = null; } };
        // The HWND only exists from SourceInitialized on, so the styles are applied here, before
        // the window first appears.
        SourceInitialized += (_, _) =>
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            long style = NativeMethods.GetWindowLongPtr(handle, GwlExStyle);
            NativeMethods.SetWindowLongPtr(handle, GwlExStyle,
                (IntPtr)(style | WsExTransparent | WsExToolWindow
                         | WsExLayered | WsExNoActivate));
        };
    }

    /// <summary>显示/刷新网格（首次调用创建窗口并弹出），cellPixels 为半格物理像素。</summary>
    internal static void ShowGrid(MonitorSnapshot monitor, int cellPixels)
    {
        // Stops a countdown left by an earlier HideGrid, so the reused window is not closed during
        // the drag.
        _idleCloseTimer?.Stop();
        _instance ??= new SnapGridOverlay();
        _instance.Draw(monitor, cellPixels);
    }

    internal static void HideGrid()
    {
        _instance?.HideSelf();
        ScheduleIdleClose();
    }

    internal static void DisposeHiddenOverlay()
    {
        _idleCloseTimer?.Stop();
        var overlay = _instance;
        // Only a hidden window is closed; one shown again by ShowGrid is left open.
        if (overlay is not null && !overlay.IsVisible)
        {
            _instance = null;
            overlay.Close();
        }
    }

    private static void ScheduleIdleClose()
    {
        if (_instance is null) { return; }
        // The timer is created once, on the first instance's dispatcher; Stop then Start makes
        // every hide restart the full 30 seconds.
        _idleCloseTimer ??= new System.Windows.Threading.DispatcherTimer(
            IdleCloseDelay,
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => DisposeHiddenOverlay(),
            _instance.Dispatcher);
        _idleCloseTimer.Stop();
        _idleCloseTimer.Start();
    }

    private void HideSelf()
    {
        if (IsVisible)
        {
            Hide();
        }
    }

    private void Draw(MonitorSnapshot monitor, int cellPixels)
    {
        // A non-positive cell size hides the grid instead of drawing zero-sized tiles.
        if (cellPixels <= 0)
        {
            HideSelf();
            return;
        }
        // Example: at 144 DPI the scale is 1.5, so a working area 2880 physical pixels wide gives
        // a Width of 1920 DIPs.
        double scale = monitor.Dpi / 96.0;
        PixelRect wa = monitor.WorkingArea;
        Left = wa.Left / scale;
        Top = wa.Top / scale;
        Width = (wa.Right - wa.Left) / scale;
        Height = (wa.Bottom - wa.Top) / scale;
        if (!IsVisible)
        {
            Show();
        }

        double cellDip = cellPixels / scale;
        // The brush is rebuilt only when the cell size changes by more than 0.01 DIP; for example,
        // 48 pixels at scale 1.5 gives a 32-DIP cell.
        if (Math.Abs(_drawnCell - cellDip) > 0.01)
        {
            _drawnCell = cellDip;
            Background = GridBrush(cellDip, scale);
        }
        // 以物理像素铺满工作区并保持置顶；SWP_NOACTIVATE：拖动中不抢焦点。
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, DockNativeMethods.HwndTopmost,
            wa.Left, wa.Top, wa.Right - wa.Left, wa.Bottom - wa.Top,
            SwpNoActivate);
    }

    // 每个平铺单元只画上边和左边两条半透明细线（一个物理像素宽），平铺后形成网格。
    private static Brush GridBrush(double cellDip, double scale)
    {
        Color accent = Color.FromRgb(0x1E, 0xA9, 0xFF);
        // An application resource of this key overrides the default accent when it is a
        // SolidColorBrush; alpha is then set to 0x42 either way.
        if (Application.Current?.TryFindResource("IceActionBrush") is SolidColorBrush ice)
        {
            accent = ice.Color;
        }
        var line = new SolidColorBrush(Color.FromArgb(0x42, accent.R, accent.G, accent.B));
        line.Freeze();
        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open())
        {
            var pen = new Pen(line, 1.0 / scale);
            pen.Freeze();
            dc.DrawLine(pen, new Point(0, 0), new Point(cellDip, 0));
            dc.DrawLine(pen, new Point(0, 0), new Point(0, cellDip));
        }
        // An absolute one-cell viewport makes the tiles repeat every cellDip from the window
        // origin, which is the working area's top-left corner.
        var brush = new DrawingBrush(group)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, cellDip, cellDip),
            ViewportUnits = BrushMappingMode.Absolute
        };
        brush.Freeze();
        return brush;
    }
}
