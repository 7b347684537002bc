/*
 * Draws a 48-band audio spectrum from levels held in a shared service, in one of three styles:
 * bars, a centre-mirrored bar set, or a single curve. While the control is loaded, visible and not
 * suspended, it holds one subscription. The subscription's callback, RequestFrame, may run off the
 * UI thread, and it posts at most one pending RenderFrame. RenderFrame copies the latest levels
 * into the local buffer and invalidates the visual, and OnRender then reads only that buffer and
 * the dependency properties. Losing any of the three conditions disposes the subscription and
 * zeroes the buffer.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NorroTia.App.Audio;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// 运行在降低召回频率共享音频快照上的轻量预览/模式面板频谱视图。
/// 控件仍然根据自己的大小在本地绘制；共享采集器使其管线准备工作与可见的 UI 数量无关。
/// </summary>
public sealed class AudioSpectrumView : FrameworkElement
{
    public static readonly DependencyProperty SpectrumBrushProperty =
        DependencyProperty.Register(nameof(SpectrumBrush), typeof(Brush), typeof(AudioSpectrumView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Fraction of each column's width that a bar fills, passed through the shared coercion rule
    /// before use. With a 360 DIP width each of the 48 columns is 7.5 DIP, so the default 0.4 gives
    /// 3 DIP bars.
    /// </summary>
    public static readonly DependencyProperty BarWidthProperty =
        DependencyProperty.Register(nameof(BarWidth), typeof(double), typeof(AudioSpectrumView),
            new FrameworkPropertyMetadata(0.4,
                FrameworkPropertyMetadataOptions.AffectsRender,
                null,
                (_, value) => DesktopExperienceRules.CoerceSpectrumBarWidth((double)value)));

    public static readonly DependencyProperty SpectrumStyleProperty =
        DependencyProperty.Register(nameof(SpectrumStyle), typeof(AudioSpectrumStyle), typeof(AudioSpectrumView),
            new FrameworkPropertyMetadata(AudioSpectrumStyle.Bars, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ShowBaselineProperty =
        DependencyProperty.Register(nameof(ShowBaseline), typeof(bool), typeof(AudioSpectrumView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BaselineThicknessProperty =
        DependencyProperty.Register(nameof(BaselineThickness), typeof(double), typeof(AudioSpectrumView),
            new FrameworkPropertyMetadata(1.25,
                FrameworkPropertyMetadataOptions.AffectsRender,
                null,
                (_, value) => DesktopExperienceRules.CoerceSpectrumBaselineThickness((double)value)));

    // Win11 的频谱曲线是细而明亮的光带。保持 1.75 DIP 的笔端与整体线宽。
    private const double CurveThickness = 1.75;

    private readonly Action _renderFrame;
    /// <summary>
    /// One slot per band, written on the UI thread by CopyLevels in RenderFrame and zeroed by
    /// StopListening; its length sets the column count for every style.
    /// </summary>
    private readonly float[] _levels = new float[48];
    private IDisposable? _subscription;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so the collector thread and the UI thread agree on
    /// whether a render is already queued.
    /// </summary>
    private int _framePending;
    private bool _suspended;
    /// <summary>
    /// Cached so that a new pen is built only when the brush reference changes.
    /// </summary>
    private Pen? _curvePen;

    public AudioSpectrumView()
    {
        // The view is decoration only, so it takes no input or focus and clips its drawing to its
        // own bounds.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        // Converting the method group once avoids allocating a new delegate for every BeginInvoke.
        _renderFrame = RenderFrame;
        // Loaded, Unloaded and visibility changes all lead into the same subscribe-or-stop
        // decision.
        Loaded += (_, _) => UpdateSubscription();
        Unloaded += (_, _) => StopListening();
        IsVisibleChanged += (_, _) => UpdateSubscription();
    }

    public Brush? SpectrumBrush
    {
        get => (Brush?)GetValue(SpectrumBrushProperty);
        set => SetValue(SpectrumBrushProperty, value);
    }

    public double BarWidth
    {
        get => (double)GetValue(BarWidthProperty);
        set => SetValue(BarWidthProperty, value);
    }

    public AudioSpectrumStyle SpectrumStyle
    {
        get => (AudioSpectrumStyle)GetValue(SpectrumStyleProperty);
        set => SetValue(SpectrumStyleProperty, value);
    }

    public bool ShowBaseline
    {
        get => (bool)GetValue(ShowBaselineProperty);
        set => SetValue(ShowBaselineProperty, value);
    }

    public double BaselineThickness
    {
        get => (double)GetValue(BaselineThicknessProperty);
        set => SetValue(BaselineThicknessProperty, value);
    }

    /// <summary>暂停时取消订阅并停止绘制；恢复时按当前加载与可见状态重新订阅。</summary>
    public void SetSuspended(bool suspended)
    {
        // Repeated calls with the same value do nothing, so callers can push the suspension state
        // freely.
        if (_suspended == suspended) return;
        _suspended = suspended;
        UpdateSubscription();
        InvalidateVisual();
    }

    private void UpdateSubscription()
    {
        if (IsLoaded && IsVisible && !_suspended && !Dispatcher.HasShutdownStarted)
        {
            // The ??= keeps a single subscription when several events fire while the view is
            // already subscribed.
            _subscription ??= SharedAudioSpectrumService.Subscribe(RequestFrame);
        }
        else
        {
            StopListening();
        }
    }

    private void StopListening()
    {
        _subscription?.Dispose();
        _subscription = null;
        // Zeroing the levels means a later resubscribe starts from a flat spectrum instead of
        // showing stale bars.
        Array.Clear(_levels);
        InvalidateVisual();
    }

    private void RequestFrame()
    {
        // 采集器线程最多发布一个待处理工作项；绘制队列永远不会包含重复刷新。
        if (!Dispatcher.HasShutdownStarted &&
            Interlocked.Exchange(ref _framePending, 1) == 0)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, _renderFrame);
        }
    }

    private void RenderFrame()
    {
        // The flag is cleared before copying, so a snapshot published during the copy still queues
        // another frame.
        Interlocked.Exchange(ref _framePending, 0);
        // A frame posted just before unsubscribing is dropped here, which leaves the cleared
        // buffer in place.
        if (_subscription is null) return;

        // Render 优先级的延迟工作会合并超过一个快照的采集速度。只采第一个挂起值，
        // 可得到一个绘制帧在线程池时间之后呈现的最新共享快照。
        SharedAudioSpectrumService.CopyLevels(_levels);
        InvalidateVisual();
    }

    /// <summary>
    /// Under unbounded layout the control asks for 360 by 100 DIP; otherwise it takes all the space
    /// offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 360 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 100 : availableSize.Height);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (_suspended || ActualWidth <= 0 || ActualHeight <= 0) return;

        // Without SpectrumBrush the inherited TextElement foreground is used, so the spectrum
        // follows the surrounding text colour.
        var brush = SpectrumBrush ?? (Brush?)GetValue(TextElement.ForegroundProperty);
        if (SpectrumStyle == AudioSpectrumStyle.Curve)
        {
            DrawCurve(drawingContext, brush);
            return;
        }

        bool mirror = SpectrumStyle == AudioSpectrumStyle.Mirror;
        if (ShowBaseline)
        {
            var baseline = Math.Min(BaselineThickness, ActualHeight);
            // In Mirror style the baseline is a centred strip one third of the width at
            // mid-height; in Bars style it spans the full width along the bottom edge.
            var width = mirror ? ActualWidth / 3 : ActualWidth;
            var top = mirror ? (ActualHeight - baseline) / 2 : ActualHeight - baseline;
            drawingContext.PushOpacity(0.7);
            drawingContext.DrawRoundedRectangle(brush, null,
                new Rect((ActualWidth - width) / 2, top, width, baseline),
                baseline / 2, baseline / 2);
            drawingContext.Pop();
        }

        // Example: a width of 360 DIP gives 7.5 DIP columns. BarWidth 0.4 then gives 3 DIP bars,
        // centred with 2.25 DIP on each side, with a corner radius of min(2.5, 1.5) = 1.5.
        double columnWidth = ActualWidth / _levels.Length;
        double barWidth = columnWidth * BarWidth;
        double radius = Math.Min(2.5, barWidth * .5);
        for (int i = 0; i < _levels.Length; i++)
        {
            double height = DisplayLevel(i) * ActualHeight;
            // Bars of 1.25 DIP or less are skipped, so near-silent bands leave no specks.
            if (height <= 1.25) continue;

            double top = mirror ? (ActualHeight - height) / 2 : ActualHeight - height;
            drawingContext.DrawRoundedRectangle(brush, null,
                new Rect(i * columnWidth + (columnWidth - barWidth) * .5, top, barWidth, height), radius, radius);
        }
    }

    /// <summary>把镜像排列的列映射到从中心向两侧展开的频段索引，并对电平做平滑整形。</summary>
    private double DisplayLevel(int column)
    {
        // With 48 columns center is 23. Column 23 reads band 0, 24 reads band 1, 22 reads band 2
        // and 25 reads band 3, out to column 0 reading band 46 and column 47 reading band 47, so
        // low bands sit in the middle and higher ones alternate outward for every style.
        int center = (_levels.Length - 1) / 2;
        int band = column <= center
            ? (center - column) * 2
            : (column - center) * 2 - 1;
        float value = _levels[band];
        // Blends 40% linear with 60% smoothstep. A value of 0.5 stays 0.5, while 0.25 becomes 0.1
        // + 0.6 × 0.15625 ≈ 0.194, pushing quiet bands down.
        return .4 * value + .6 * value * value * (3 - 2 * value);
    }

    private void DrawCurve(DrawingContext drawingContext, Brush? brush)
    {
        float peakLevel = 0;
        foreach (float level in _levels) peakLevel = Math.Max(peakLevel, level);
        // Peak drives opacity and scales with height: on a 100 DIP panel a peak level of 0.03
        // gives 0.5, and any level from 0.06 up is fully opaque.
        double peak = Math.Min(1, peakLevel * ActualHeight / 6);
        // Below one 8-bit alpha step the curve would be invisible, so no geometry is built.
        if (peak < 1d / 255) return;
        if (_curvePen is null || !ReferenceEquals(_curvePen.Brush, brush))
        {
            _curvePen = new Pen(brush, CurveThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // The pen can be frozen only when its brush is frozen too.
            if (brush is { IsFrozen: true }) _curvePen.Freeze();
        }

        // 上下各留出最多 0.875 DIP 的边距；面板很矮时压到 height/2 以内，
        // 避免边距超过可绘制范围。
        double inset = Math.Min(0.875, ActualHeight / 2);
        double amplitude = ActualHeight - 2 * inset;
        double step = ActualWidth / _levels.Length;
        Point BandPoint(int column) => new(
            (column + .5) * step,
            ActualHeight - inset - amplitude * DisplayLevel(column));

        // 以各频段点作为二次贝塞尔控制点、相邻频段点的中点作为端点，得到平滑连续的曲线。
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure starts exactly at band 0's point and the final LineTo reaches the last
            // band's point, so both ends touch real band values rather than midpoints.
            Point previous = BandPoint(0);
            context.BeginFigure(previous, false, false);
            for (int column = 1; column < _levels.Length; column++)
            {
                var point = BandPoint(column);
                var middle = new Point((previous.X + point.X) / 2, (previous.Y + point.Y) / 2);
                context.QuadraticBezierTo(previous, middle, true, true);
                previous = point;
            }
            context.LineTo(previous, true, true);
        }
        // Freezing the finished geometry makes it immutable before it is drawn.
        geometry.Freeze();

        // 不透明度随峰值电平变化，接近静音时光带淡出。
        drawingContext.PushOpacity(peak);
        drawingContext.DrawGeometry(null, _curvePen!, geometry);
        drawingContext.Pop();
    }
}
