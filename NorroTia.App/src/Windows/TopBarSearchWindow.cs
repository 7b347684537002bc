/*
 * Shows a borderless, topmost search popup anchored to a top-bar position, where typing runs a
 * debounced search over a launcher catalog snapshot plus a file index and lists matching rows
 * alongside browser rows for URLs or web search. The constructor builds the whole visual tree in
 * code and computes a first placement. OnSourceInitialized then repositions the window in device
 * pixels once a handle exists, and Loaded starts the snapshot preload and takes focus. Each
 * keystroke bumps _version and cancels the running search, and SearchAsync captures its own
 * version so results from a superseded search are dropped after every await. Enter, arrow keys and
 * clicks all lead to OpenIndex/OpenRow, which close the popup before handing the target to the
 * launcher callback or the shell, and losing activation closes it otherwise.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.TopBar;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

/// <summary>
/// 顶栏精简搜索窗口：本机应用索引优先，安全网址允许直达浏览器，且保留网页搜索入口。
/// </summary>
/// <remarks>
/// 窗口锚定在顶栏触发位置下方 8 逻辑像素处（向上弹出时位于其上方），搜索框和结果共享同一张玻璃面，
/// 整体最大高度受可用工作区约束。
/// 宽度等于顶栏搜索药丸的 <see cref="SurfaceWidth"/> = 520 DIP，结果列表没有匹配行时不显示。
/// </remarks>
internal sealed class TopBarSearchWindow : Window
{
    /// <summary>搜索浮窗与顶栏搜索药丸对齐的逻辑宽度。</summary>
    internal const double SurfaceWidth = 520;
    /// <summary>展开态最大高度（逻辑像素）。</summary>
    private const double SurfaceMaxHeight = 440;
    /// <summary>搜索框与结果列表区的固定视觉副行（逻辑像素）。</summary>
    private const double ChromeHeightReserve = 104;
    /// <summary>浮窗与顶栏底边之间的逻辑间距，百分百 DPI 时等于 8 物理像素。</summary>
    private const double AnchorGap = 8;
    /// <summary>浮窗与屏幕边缘以及工作区底边之间的逻辑留白。</summary>
    private const double EdgeMargin = 8;

    /// <summary>
    /// Quiet period after the last keystroke before a search starts; the timer restarts on every
    /// text change, so typing four letters quickly yields one search 140 ms after the last one.
    /// </summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(140);
    /// <summary>
    /// Longest a search waits for an unfinished catalog snapshot; past this it continues without
    /// the catalog and records a timeout, which changes what Enter does when nothing local matched.
    /// </summary>
    private static readonly TimeSpan SnapshotWaitBudget = TimeSpan.FromMilliseconds(350);
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Not readonly because ApplyLook swaps it in place while the popup stays open.
    /// </summary>
    private TopBarSearchLook _look;

    /// <summary>
    /// Engine named in the web-search row and status text; the constructor substitutes a default
    /// engine when null is passed.
    /// </summary>
    private readonly TopBarSearchEngineInfo _engine;
    /// <summary>
    /// Anchor coordinates are device pixels, the same unit as the working-area rectangles used in
    /// ComputePlacement.
    /// </summary>
    private readonly int _anchorX;
    private readonly int _anchorY;
    /// <summary>
    /// When true the popup grows upward with its bottom edge pinned above the anchor instead of
    /// hanging below it.
    /// </summary>
    private readonly bool _opensUpward;
    private readonly MonitorSnapshot? _monitor;
    private readonly bool _everythingEnabled;
    /// <summary>
    /// Supplies the launcher catalog; StartSnapshotPreload calls it at most once per window, and
    /// every search reuses the resulting task.
    /// </summary>
    private readonly Func<Task<LauncherPanelSnapshot>>? _readSnapshot;
    /// <summary>
    /// Opens a catalog entry through the launcher; when null, catalog rows fall back to
    /// shell-executing their path in OpenRow.
    /// </summary>
    private readonly Action<LauncherPanelEntry>? _openEntry;
    /// <summary>
    /// Result rows in display order; _list.Items is rebuilt from this list on every render, so a
    /// ListBox index is also an index into _rows.
    /// </summary>
    private readonly List<TopBarSearchRow> _rows = [];
    // 按引用查找候选对应的启动器条目。
    private readonly Dictionary<TopBarSearchCandidate, LauncherPanelEntry> _entryLookup =
        new(ReferenceEqualityComparer.Instance);

    private readonly Border _card;
    private readonly DockGlassSurface _glass;
    private readonly TextBox _input;
    private readonly TextBlock _placeholder;
    private readonly TextBlock _searchGlyph;
    private readonly Border _escHint;
    private readonly TextBlock _escHintText;
    private readonly Border _divider;
    private readonly ListBox _list;
    private readonly TextBlock _status;
    /// <summary>
    /// Created with the dispatcher so its tick runs on the UI thread; the tick handler stops it, so
    /// each burst of typing triggers a single search.
    /// </summary>
    private readonly DispatcherTimer _debounce;

    /// <summary>
    /// Null in high contrast so rows keep the default ListBoxItem look and the system highlight.
    /// </summary>
    private Style? _rowItemStyle;
    /// <summary>
    /// Brushes cached by ApplyTheme and copied into each row when it is built, which is why rows
    /// are rebuilt after a theme change.
    /// </summary>
    private Brush _ink = Brushes.Black;
    private Brush _muted = Brushes.Gray;
    private Brush _placeholderBrush = Brushes.Gray;
    private Brush _badgeBrush = Brushes.Transparent;
    private Brush _badgeBorderBrush = Brushes.Transparent;
    /// <summary>
    /// Kept after a timed-out wait, so a later search can use the snapshot once the task has
    /// finished.
    /// </summary>
    private Task<LauncherPanelSnapshot>? _snapshotTask;
    /// <summary>
    /// Created in OnSourceInitialized only when enabled, and disposed in OnClosed.
    /// </summary>
    private EverythingSearchClient? _everything;
    /// <summary>
    /// Token source of the running search; any keystroke or new search cancels and disposes the
    /// previous one through CancelSearch.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Trimmed query of the running search; OpenSelected compares it with the input to decide
    /// whether to wait for that search rather than start another.
    /// </summary>
    private string? _inFlightQuery;
    /// <summary>
    /// Query and version that produced the rows now listed; both must match the current input and
    /// _version before Enter or a click may open a row.
    /// </summary>
    private string _renderedQuery = string.Empty;
    private int _renderedVersion = -1;
    private bool _lastLocalAvailable;
    /// <summary>
    /// Generation counter bumped by every text change and every search start; a search that finds a
    /// different value after an await throws its results away.
    /// </summary>
    private int _version;
    /// <summary>
    /// Set when Enter asks for the first result of a search still running; SearchAsync opens a row
    /// at its end and clears the flag.
    /// </summary>
    private bool _openFirstOnComplete;
    /// <summary>
    /// _closing is set as soon as closing starts and _closed only once Closed fires; handlers and
    /// async continuations check them so late work and repeated close requests do nothing.
    /// </summary>
    private bool _closing;
    private bool _closed;
    /// <summary>
    /// True once the window has actually been activated; until then a Deactivated event does not
    /// close the popup.
    /// </summary>
    private bool _activated;
    /// <summary>
    /// Set right before closing to open a result, so the deactivation that follows schedules no
    /// second close and callers can read it through IsOpeningResult.
    /// </summary>
    private bool _openingResult;
    /// <summary>
    /// Native handle, zero until OnSourceInitialized; SetWindowPos and the upward resize handler
    /// both need it.
    /// </summary>
    private IntPtr _handle;

    internal TopBarSearchWindow(
        TopBarSearchLook look,
        TopBarSearchEngineInfo engine,
        int anchorX,
        int anchorY,
        MonitorSnapshot? monitor,
        bool everythingEnabled,
        Func<Task<LauncherPanelSnapshot>>? readSnapshot = null,
        Action<LauncherPanelEntry>? openEntry = null,
        bool opensUpward = false)
    {
        _look = look;
        _engine = engine ?? TopBarSearchRowRules.BingEngine;
        _anchorX = anchorX;
        _anchorY = anchorY;
        _opensUpward = opensUpward;
        _monitor = monitor;
        _everythingEnabled = everythingEnabled;
        _readSnapshot = readSnapshot;
        _openEntry = openEntry;

        // Borderless, transparent, topmost window without a taskbar button, so the rounded glass
        // card is the only visible surface.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Width = SurfaceWidth;
        MaxHeight = SurfaceMaxHeight;
        MinHeight = 0;
        // 窗口高度紧贴内容，让浮窗保持精简搜索浮窗的动态视觉高度。
        SizeToContent = SizeToContent.Height;

        // Scale is the monitor DPI divided by the default DPI, or 1 without a positive DPI; a
        // monitor at one and a half times the default gives 1.5.
        double scale = monitor is { Dpi: > 0 } ? monitor.Dpi / ScreenProfileAccessor.DefaultDpi : 1d;
        (int x, int y, double height) placement = ComputePlacement(scale);
        // Placement is in device pixels; dividing by scale gives a first position in DIPs before
        // any handle exists, and PositionFromAnchor corrects it afterwards.
        Left = placement.x / scale;
        Top = placement.y / scale;
        // Overrides the fixed 440 cap with the height that fits the working area below or above
        // the anchor.
        MaxHeight = placement.height;

        _input = new TextBox
        {
            Text = string.Empty,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 14.5,
            Padding = new Thickness(0, 2, 0, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_input, "搜索框");
        _input.TextChanged += OnInputChanged;
        _input.PreviewKeyDown += OnInputKeyDown;

        _placeholder = new TextBlock
        {
            Text = "搜索本机应用、文件，或输入网址…", FontSize = 14,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(2, 0, 0, 0), Visibility = Visibility.Visible,
        };
        // The placeholder hides as soon as any character, even a space, is typed, while searching
        // uses the trimmed text.
        _input.TextChanged += (_, _) => _placeholder.Visibility =
            _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Both children share one grid cell so the placeholder is drawn over the empty input.
        var inputArea = new Grid();
        inputArea.Children.Add(_input);
        inputArea.Children.Add(_placeholder);

        _searchGlyph = new TextBlock
        {
            Text = "\uE721", FontFamily = IconFont, FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 10, 0),
        };
        _escHintText = new TextBlock
        {
            Text = "Esc", FontSize = 10.5, FontWeight = FontWeights.Medium,
        };
        _escHint = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            Child = _escHintText,
        };

        // Three columns: search glyph and Esc badge take their natural width and the input
        // stretches between them.
        var topRow = new Grid();
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_searchGlyph, 0);
        Grid.SetColumn(inputArea, 1);
        Grid.SetColumn(_escHint, 2);
        topRow.Children.Add(_searchGlyph);
        topRow.Children.Add(inputArea);
        topRow.Children.Add(_escHint);

        _divider = new Border
        {
            Height = 1, Margin = new Thickness(0, 10, 0, 6),
            Visibility = Visibility.Collapsed,
        };

        // The list gets whatever the window cap leaves after the fixed chrome; a 440 cap leaves
        // 336, and a cap below 104 leaves 0.
        _list = new ListBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            MaxHeight = Math.Max(0, placement.height - ChromeHeightReserve), Padding = new Thickness(0),
            Visibility = Visibility.Collapsed,
        };
        // Horizontal scrolling is disabled so long titles are trimmed with an ellipsis instead of
        // widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_list, "搜索结果");
        // Preview phase so a click still opens a row even though items cannot take focus.
        _list.PreviewMouseLeftButtonUp += OnListMouseUp;

        _status = new TextBlock
        {
            Text = string.Empty, FontSize = 11.5, Margin = new Thickness(4, 6, 4, 0),
            Visibility = Visibility.Collapsed,
        };

        var stack = new StackPanel();
        stack.Children.Add(topRow);
        stack.Children.Add(_divider);
        stack.Children.Add(_list);
        stack.Children.Add(_status);

        _card = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 10, 14, 10), Child = stack,
        };
        // Resource references, so ApplyTheme replacing these keys in the window's Resources
        // recolours the card without touching it directly.
        _card.SetResourceReference(Border.BackgroundProperty, "FloatingGlassSurfaceBrush");
        _card.SetResourceReference(Border.BorderBrushProperty, "FloatingGlassBorderBrush");

        Content = _card;
        // The glass surface is given the same resource keys that ApplyTheme writes.
        _glass = new DockGlassSurface(this, _card,
            "FloatingGlassSurfaceBrush", "FloatingGlassBorderBrush",
            "FloatingGlassPanelBrush", enableBackdropBlur: true);

        // When the app defines this style, every scroll bar inside this window uses it as its
        // implicit style.
        if (TryFindResource("CardScrollBarStyle") is Style scrollBarStyle)
        {
            Resources[typeof(ScrollBar)] = scrollBarStyle;
        }

        // Must run after all controls it colours exist; the subscription below is released in
        // OnClosed.
        ApplyTheme();
        AccessibilityThemeManager.HighContrastChanged += OnHighContrastChanged;

        _debounce = new DispatcherTimer(
            DebounceInterval,
            DispatcherPriority.Input,
            (_, _) => OnDebounceElapsed(),
            Dispatcher);

        // Deactivation goes through CloseUnlessOpeningResult, which ignores it while a result is
        // being opened or before first activation.
        Deactivated += (_, _) => CloseUnlessOpeningResult();
        Loaded += (_, _) =>
        {
            // Preloading here lets the catalog load while the user is still typing the first
            // characters.
            StartSnapshotPreload();
            FocusInput();
        };

        if (_opensUpward)
        {
            // 向上弹出时底边固定在锚点上方，内容高度变化后需要重新定位。
            SizeChanged += (_, args) =>
            {
                // Needs the native handle, since repositioning uses SetWindowPos; earlier size
                // changes are covered by OnSourceInitialized.
                if (args.HeightChanged && _handle != IntPtr.Zero)
                {
                    PositionFromAnchor();
                }
            };
        }

        Closed += OnClosed;
    }

    internal TopBarSearchLook CurrentLook => _look;

    internal IntPtr WindowHandle => _handle;

    internal bool HasUserInput => !string.IsNullOrWhiteSpace(_input.Text);

    internal bool IsOpeningResult => _openingResult;

    /// <summary>原地刷新外观，保留搜索框文字和结果列表。</summary>
    internal void ApplyLook(TopBarSearchLook look)
    {
        ArgumentNullException.ThrowIfNull(look);
        if (_closed || _look == look)
        {
            return;
        }
        _look = look;
        ApplyTheme();
        // Rows hold brushes copied at build time, so they are rebuilt; preserveSelection keeps the
        // highlighted row.
        if (_rows.Count > 0)
        {
            RenderRows(_lastLocalAvailable, _renderedQuery, preserveSelection: true);
        }
    }

    private void OnHighContrastChanged(object? sender, EventArgs e)
    {
        // The static theme event may still arrive during shutdown, so a closed window ignores it.
        if (_closed)
        {
            return;
        }
        ApplyTheme();
        if (_rows.Count > 0)
        {
            RenderRows(_lastLocalAvailable, _renderedQuery, preserveSelection: true);
        }
    }

    private void ApplyTheme()
    {
        // 系统高对比优先：透明度、玻璃效果与主题色都会抹掉用户选择的高对比色组合。
        bool highContrast = AccessibilityThemeManager.IsHighContrastEnabled || SystemParameters.HighContrast;
        // Brushes go into the window's own Resources so the card, glass surface and other dynamic
        // references pick them up without rebuilding.
        Resources["FloatingGlassSurfaceBrush"] =
            highContrast ? SystemColors.WindowBrush : FrozenBrush(_look.FallbackSurface);
        Resources["FloatingGlassPanelBrush"] =
            highContrast ? SystemColors.WindowBrush : FrozenBrush(_look.GlassTint);
        Resources["FloatingGlassBorderBrush"] =
            highContrast ? SystemColors.WindowTextBrush : FrozenBrush(_look.Border);
        _ink = highContrast ? SystemColors.WindowTextBrush : FrozenBrush(_look.Foreground);
        _muted = highContrast ? SystemColors.WindowTextBrush : FrozenBrush(_look.MutedForeground);
        _placeholderBrush = highContrast
            ? SystemColors.GrayTextBrush
            : FrozenBrush(_look.PlaceholderForeground);
        _badgeBrush = highContrast ? SystemColors.ControlBrush : FrozenBrush(_look.BadgeBackground);
        _badgeBorderBrush = highContrast ? SystemColors.WindowTextBrush : FrozenBrush(_look.BadgeBorder);
        Brush divider = highContrast ? SystemColors.WindowTextBrush : FrozenBrush(_look.Divider);
        Brush selection = highContrast ? SystemColors.HighlightBrush : FrozenBrush(_look.SelectionBrush);

        // Text and caret brushes are also published by key for styles inside this window that
        // resolve them dynamically.
        Resources["PrimaryTextBrush"] = _ink;
        Resources["WidgetCaretBrush"] = _ink;
        _rowItemStyle = highContrast
            ? null
            : BuildRowItemStyle(FrozenBrush(_look.HoverRowBackground), FrozenBrush(_look.ActiveRowBackground));

        _input.Foreground = _ink;
        _input.CaretBrush = _ink;
        _input.SelectionBrush = selection;
        // Slightly stronger selection opacity in high contrast, where the selection brush is the
        // system highlight.
        _input.SelectionOpacity = highContrast ? 0.6 : 0.45;
        _placeholder.Foreground = _placeholderBrush;
        _placeholder.Opacity = 1d;
        _searchGlyph.Foreground = _muted;
        _escHint.Background = _badgeBrush;
        _escHint.BorderBrush = _badgeBorderBrush;
        // The badge text uses the control text colour in high contrast so it contrasts with the
        // control-coloured badge.
        _escHintText.Foreground = highContrast
            ? SystemColors.ControlTextBrush
            : _muted;
        _divider.Background = divider;
        _list.Foreground = _ink;
        _status.Foreground = _muted;

        // 按外观启用文字投影；高对比主题不加投影。
        DropShadowEffect? shadow = null;
        if (_look.UseTextShadow && !highContrast)
        {
            // Dark ink gets a white shadow and light ink a black one, so the text stands out
            // against the glass.
            shadow = new DropShadowEffect
            {
                Color = _look.UseDarkInk ? Colors.White : Colors.Black,
                Opacity = 0.65,
                BlurRadius = 8,
                ShadowDepth = 1,
                Direction = 270,
            };
            // Frozen so one instance can be shared by the six elements below.
            shadow.Freeze();
        }
        _input.Effect = shadow;
        _placeholder.Effect = shadow;
        _searchGlyph.Effect = shadow;
        _escHintText.Effect = shadow;
        _list.Effect = shadow;
        _status.Effect = shadow;

        _glass.SetClearMode(false);
        // Backdrop blur only when the look allows it and high contrast is off.
        _glass.SetFrostedGlass(_look.AllowBackdropBlur && !highContrast);
    }

    private void StartSnapshotPreload()
    {
        // Idempotent: Loaded and every search call it, but the reader runs only once.
        if (_snapshotTask is null && _readSnapshot is not null)
        {
            _snapshotTask = _readSnapshot();
        }
    }

    private void FocusInput()
    {
        // Foreground window and last input tick are captured before activating, so the idle retry
        // can compare them with later values.
        IntPtr foregroundAtOpen = DockNativeMethods.GetForegroundWindow();
        uint? inputTickAtOpen = ShellSurfaceNativeMethods.GetLastInputTick();
        Activate();
        IntPtr handle = new WindowInteropHelper(this).Handle;
        // Activate alone may not bring the window to the foreground, so a second activation path
        // is tried.
        if (handle != IntPtr.Zero && DockNativeMethods.GetForegroundWindow() != handle)
        {
            WindowCommandService.TryActivateOwnWindow(handle);
        }
        // Either WPF or the native foreground check counts as success; focus then moves into the
        // text box immediately.
        if (IsActive || (handle != IntPtr.Zero &&
            DockNativeMethods.GetForegroundWindow() == handle))
        {
            _activated = true;
            _input.Focus();
            Keyboard.Focus(_input);
            return;
        }
        // Otherwise one retry runs after the dispatcher goes idle, skipped when the popup is
        // already closing.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() =>
        {
            if (_closing || _closed)
            {
                return;
            }
            IntPtr currentForeground = DockNativeMethods.GetForegroundWindow();
            // Retries only while still not foreground and only when WindowActivationRules allows
            // it given the foreground windows and input ticks from open and now.
            if (handle != IntPtr.Zero &&
                !IsActive &&
                currentForeground != handle &&
                WindowActivationRules.CanRetryForegroundRequest(
                    foregroundAtOpen,
                    currentForeground,
                    inputTickAtOpen,
                    ShellSurfaceNativeMethods.GetLastInputTick()))
            {
                WindowCommandService.TryActivateOwnWindow(handle);
                Activate();
            }

            // Focus is taken only if activation finally succeeded, leaving _activated false
            // otherwise so a stray deactivation does not close the popup.
            if (IsActive ||
                (handle != IntPtr.Zero &&
                 DockNativeMethods.GetForegroundWindow() == handle))
            {
                _activated = true;
                _input.Focus();
                Keyboard.Focus(_input);
            }
        }));
    }

    internal void RequestClose()
    {
        // Repeated requests, for example Escape after a deactivation close has been queued, return
        // here.
        if (_closing || _closed)
        {
            return;
        }
        _closing = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Also set here so closes not started by RequestClose mark the window as closing too.
        _closing = true;
        base.OnClosing(e);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _activated = true;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            // The client takes the window's HwndSource, so it can only be built once the source
            // exists.
            if (_everythingEnabled)
            {
                _everything = new EverythingSearchClient(source);
            }
            if (source.Handle != IntPtr.Zero)
            {
                // First point where device-pixel positioning is possible.
                _handle = source.Handle;
                PositionFromAnchor();
            }
        }
    }

    /// <summary>依据锚点与可用区域(向上弹出仅受顶栏底边约束)把窗口定位到合适的位置。</summary>
    private void PositionFromAnchor()
    {
        // Prefers the monitor DPI passed in, otherwise the DPI this window is rendered at.
        double scale = _monitor is { Dpi: > 0 } monitor
            ? monitor.Dpi / ScreenProfileAccessor.DefaultDpi
            : VisualTreeHelper.GetDpi(this).DpiScaleX;
        (int x, int y, double height) placement = ComputePlacement(scale);
        // MaxHeight is in DIPs, and the list cap is recomputed with it so the list can scroll
        // within the new limit.
        MaxHeight = placement.height;
        _list.MaxHeight = Math.Max(0, placement.height - ChromeHeightReserve);
        // Position is in device pixels; NoSize leaves sizing to WPF, NoActivate avoids a second
        // activation, and the topmost handle keeps the popup above other topmost windows.
        NativeMethods.SetWindowPos(
            _handle,
            DockNativeMethods.HwndTopmost,
            placement.x,
            placement.y,
            0,
            0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
    }

    private (int X, int Y, double MaxHeight) ComputePlacement(double scale)
    {
        // Guards against NaN, infinite or non-positive scales, which would break the pixel
        // conversions below.
        double safeScale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        // At scale 1.5 the popup is 780 pixels wide, and the gap and margin are 12 pixels each.
        int surfaceWidth = (int)Math.Round(SurfaceWidth * safeScale);
        int gap = (int)Math.Round(AnchorGap * safeScale);
        int margin = (int)Math.Round(EdgeMargin * safeScale);
        // Uses the live working area when it is non-empty, then the monitor's stored working area,
        // then its bounds; without a monitor the system work area is converted from DIPs to
        // pixels.
        PixelRect area = _monitor is { } monitor
            ? DockAppBarController.GetLiveWorkingArea(monitor) is { Width: > 0, Height: > 0 } live
                ? live
                : monitor.WorkingArea.Width > 0
                    ? monitor.WorkingArea
                    : monitor.Bounds
            : new PixelRect(
                (int)Math.Round(SystemParameters.WorkArea.Left * safeScale),
                (int)Math.Round(SystemParameters.WorkArea.Top * safeScale),
                (int)Math.Round(SystemParameters.WorkArea.Right * safeScale),
                (int)Math.Round(SystemParameters.WorkArea.Bottom * safeScale));

        // Horizontal position comes from the anchor, clamped by the helper so the surface width
        // fits within the area and margin.
        int x = TopBarSearchRowRules.ClampHorizontalPixels(
            _anchorX, surfaceWidth, area.Left, area.Right, margin);
        if (_opensUpward)
        {
            // Upward case at scale 1.5 with an area from 0 to 1000 and anchor y 1000: top 12,
            // bottom clamp(988, 13, 1000) = 988.
            int availableTop = Math.Min(area.Top + margin, area.Bottom - 1);
            int availableBottom = Math.Clamp(_anchorY - gap, availableTop + 1, area.Bottom);
            // Continuing: 976 pixels / 1.5 = 650.7 DIPs, capped to 440.
            double maxDip = Math.Min(SurfaceMaxHeight, (availableBottom - availableTop) / safeScale);
            // Before the first layout ActualHeight is 0, so the chrome reserve is used as the
            // height estimate; SizeChanged repositions once the real height is known.
            double estimatedHeight = ActualHeight > 0 ? ActualHeight : ChromeHeightReserve;
            int estimatedHeightPixels = (int)Math.Round(Math.Min(maxDip, estimatedHeight) * safeScale);
            // With the 104 estimate at 1.5 the height is 156 pixels, so y = 988 - 156 = 832;
            // Max(1, …) keeps at least one pixel between top and bottom.
            int y = availableBottom - Math.Max(1, estimatedHeightPixels);
            return (x, y, maxDip);
        }

        // Downward case: the top sits one gap below the anchor, e.g. anchor 60 at scale 1.5 gives
        // 72.
        int y2 = _anchorY + gap;

        // 工作区过窄(小窗口/横向任务栏)时收紧高度，避免浮窗顶出工作区外。
        int minDropHeight = (int)Math.Round(160 * safeScale);
        // The top may go no lower than a 160-DIP drop plus margin above the bottom; with area 0 to
        // 1000 at 1.5 that is max(0, 1000 - 240 - 12) = 748.
        int maxTop = Math.Max(area.Top, area.Bottom - minDropHeight - margin);
        int clampedY = Math.Clamp(y2, area.Top, maxTop);
        // Continuing: (1000 - 72) / 1.5 - 8 = 610.7 DIPs available, so the height cap stays at
        // 440.
        double available = (area.Bottom - clampedY) / safeScale - EdgeMargin;
        // If no space remains below, the cap falls back to the whole area height, at least 1 DIP.
        double maxHeight = double.IsFinite(available) && available > 0
            ? Math.Min(SurfaceMaxHeight, available)
            : Math.Min(SurfaceMaxHeight, Math.Max(1, (area.Bottom - area.Top) / safeScale));
        return (x, clampedY, maxHeight);
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Every edit cancels pending work first: the queued debounce, a pending open-on-complete
        // and the running search, and bumps the version so old rows can no longer be opened.
        _debounce.Stop();
        _openFirstOnComplete = false;
        CancelSearch();
        _version++;

        string query = _input.Text.Trim();
        // An empty or all-space query clears every result surface and shows no status.
        if (query.Length == 0)
        {
            _renderedQuery = string.Empty;
            _rows.Clear();
            _list.Items.Clear();
            _list.Visibility = Visibility.Collapsed;
            _divider.Visibility = Visibility.Collapsed;
            SetStatus(null);
            return;
        }

        _divider.Visibility = Visibility.Visible;
        // The old rows stay visible until the next render, but their selection is cleared once the
        // query differs from the one they were built for.
        if (!string.Equals(_renderedQuery, query, StringComparison.Ordinal))
        {
            _list.SelectedIndex = -1;
        }

        // An explicit http or https address that normalizes gets a hint showing the display URL
        // that Enter will open.
        if (TopBarSearchRowRules.HasExplicitHttpScheme(query) &&
            TopBarSearchRowRules.TryNormalizeDirectUrl(query, out _, out string? directDisplayUrl))
        {
            SetStatus($"按 Enter 直接打开 {directDisplayUrl}");
        }
        else
        {
            SetStatus("正在检索本机应用与文件…");
        }
        _debounce.Start();
    }

    private void OnDebounceElapsed()
    {
        // Stopping first makes the tick one-shot until the next text change restarts it.
        _debounce.Stop();
        _ = SearchAsync(openFirstOnComplete: false);
    }

    private async Task SearchAsync(bool openFirstOnComplete)
    {
        // Input is reread because Enter can start a search directly without a debounce.
        string query = _input.Text.Trim();
        if (query.Length == 0 || _closed)
        {
            return;
        }

        CancelSearch();
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        _inFlightQuery = query;
        CancellationToken token = cancellation.Token;
        // The search owns this new version; any later edit or search makes it stale.
        int version = ++_version;
        _openFirstOnComplete = openFirstOnComplete;
        _divider.Visibility = Visibility.Visible;
        if (_rows.Count == 0)
        {
            SetStatus("正在检索本机应用与文件…");
        }

        var catalogCandidates = new List<TopBarSearchCandidate>();
        bool catalogAvailable = false;
        bool catalogTimedOut = false;

        try
        {
            StartSnapshotPreload();
            // 按启动器条目键去重，并记下已见路径，索引结果中的同一路径不再重复出现。
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            // Paths compare case-insensitively while entry keys compare ordinally, matching how
            // each kind of value is deduplicated.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Task<LauncherPanelSnapshot>? snapshotTask = _snapshotTask;
            if (snapshotTask is not null)
            {
                LauncherPanelSnapshot? snapshot = null;
                try
                {
                    // A completed task is awaited directly; otherwise the wait is limited to the
                    // budget and to this search's token.
                    snapshot = snapshotTask.IsCompleted
                        ? await snapshotTask.ConfigureAwait(true)
                        : await snapshotTask.WaitAsync(SnapshotWaitBudget, token).ConfigureAwait(true);
                }
                catch (TimeoutException)
                {
                    // On timeout the search goes on with an empty catalog; the task itself keeps
                    // running for later searches.
                    catalogTimedOut = true;
                }
                catch (OperationCanceledException)
                {
                    // A newer search or edit cancelled this one, so it ends silently.
                    return;
                }
                catch (Exception ex) when (ex is IOException
                    or UnauthorizedAccessException or InvalidOperationException)
                {
                    // 启动器目录快照损坏或不可读时不阻塞本机文件搜索，降级为空目录继续。
                }

                // Rechecked after the await, since typing may have happened while waiting.
                if (_closed || token.IsCancellationRequested || version != _version)
                {
                    return;
                }
                if (snapshot is not null)
                {
                    catalogAvailable = true;
                    // The lookup is rebuilt from the snapshot on each search, so it only holds the
                    // candidates of the latest snapshot read.
                    _entryLookup.Clear();
                    // Favorites come first, then entries, then recent ones, and the first
                    // occurrence of a key wins; entries with blank paths are skipped.
                    foreach (LauncherPanelEntry entry in snapshot.Favorites.Concat(snapshot.Entries)
                                 .Concat(snapshot.RecentEntries ?? [])
                    )
                    {
                        string path = entry.Candidate.Path;
                        if (string.IsNullOrWhiteSpace(path) || !seenKeys.Add(entry.Key))
                        {
                            continue;
                        }
                        catalogCandidates.Add(entry.Candidate);
                        _entryLookup[entry.Candidate] = entry;
                        seenPaths.Add(path);
                        if (!string.IsNullOrWhiteSpace(entry.IconSource))
                        {
                            // The icon source path is also marked as seen, so an index hit on that
                            // file is not listed again beside its catalog entry.
                            seenPaths.Add(entry.IconSource);
                        }
                    }
                }
            }

            if (catalogCandidates.Count > 0)
            {
                // Catalog matches are rendered right away, so local apps appear before the slower
                // index search returns.
                IReadOnlyList<TopBarSearchCandidate> catalogMatches =
                    TopBarSearchRules.Search(catalogCandidates, query, maxResults: 24);
                if (catalogMatches.Count > 0)
                {
                    // Recording this version here lets the merged render below treat these rows as
                    // its own and keep the user's selection.
                    _renderedQuery = query;
                    _renderedVersion = version;
                    _rows.Clear();
                    _rows.AddRange(TopBarSearchRowRules.Compose(catalogMatches, query, _engine));
                    RenderRows(localAvailable: true, query, preserveSelection: false);
                }
            }

            bool indexAvailable = false;
            var indexedCandidates = new List<TopBarSearchCandidate>();
            // The _everything client is tried first; the Windows index is queried only when it is
            // absent or reports itself unavailable.
            if (_everything is not null)
            {
                EverythingSearchResult everythingResult =
                    await _everything.SearchAsync(query, token).ConfigureAwait(true);
                if (_closed || token.IsCancellationRequested || version != _version)
                {
                    return;
                }
                if (everythingResult.Available)
                {
                    indexAvailable = true;
                    indexedCandidates.AddRange(everythingResult.Candidates);
                }
            }
            if (!indexAvailable)
            {
                WindowsIndexSearchResult searchResult =
                    await WindowsIndexSearchClient.SearchAsync(query, token).ConfigureAwait(true);
                if (_closed || token.IsCancellationRequested || version != _version)
                {
                    return;
                }
                if (searchResult.Available)
                {
                    indexAvailable = true;
                    indexedCandidates.AddRange(searchResult.Candidates);
                }
            }

            // 索引结果跳过已见路径后与目录候选并入同一排序。
            var merged = new List<TopBarSearchCandidate>(catalogCandidates.Count + indexedCandidates.Count);
            merged.AddRange(catalogCandidates);
            foreach (TopBarSearchCandidate candidate in indexedCandidates)
            {
                // Index hits with blank or already seen paths are dropped; if the catalog holds a
                // path, the same path in any letter case from the index is skipped.
                if (!string.IsNullOrWhiteSpace(candidate.Path) && seenPaths.Add(candidate.Path))
                {
                    merged.Add(candidate);
                }
            }
            // Catalog and index candidates are ranked together, capped at 24 matches.
            IReadOnlyList<TopBarSearchCandidate> merge = merged.Count <= 0
                ? []
                : TopBarSearchRules.Search(merged, query, maxResults: 24);

            // True when this same search already rendered catalog rows, so the row selected since
            // then is carried over.
            bool previousMatches = _renderedVersion == version &&
                                   string.Equals(_renderedQuery, query, StringComparison.Ordinal);
            TopBarSearchRow? previouslySelected = previousMatches &&
                                                  _list.SelectedIndex >= 0 &&
                                                  _list.SelectedIndex < _rows.Count
                ? _rows[_list.SelectedIndex]
                : null;
            _renderedQuery = query;
            _renderedVersion = version;
            _rows.Clear();
            _rows.AddRange(TopBarSearchRowRules.Compose(merge, query, _engine));
            // Local search counts as available if either the catalog or an index answered.
            RenderRows(
                localAvailable: catalogAvailable || indexAvailable,
                query,
                preserveSelection: previousMatches,
                previouslySelected);

            // Honours an Enter pressed while this search was running, unless a newer version has
            // taken over.
            if (_openFirstOnComplete && version == _version && _rows.Count > 0)
            {
                _openFirstOnComplete = false;
                // With the catalog timed out and no local match, the only rows are browser rows,
                // so the popup asks for a second Enter instead of opening a web search unasked.
                if (catalogTimedOut && merge.Count == 0)
                {
                    // 目录快照仍在加载且没有本机候选时不直接打开，提示用户再按一次 Enter。
                    SetStatus($"本机应用列表仍在加载 · 再按 Enter 用{_engine.DisplayName}搜索");
                    return;
                }
                // Opens the selected row if one survived the render, otherwise the first.
                OpenIndex(_list.SelectedIndex >= 0 ? _list.SelectedIndex : 0);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // 本机索引不可用或超时时，仍呈现目录匹配并保留 Enter 搜索入口，不让浮窗停留在搜索中。
            if (!_closed && version == _version)
            {
                // Index failure falls back to matching the catalog candidates alone.
                IReadOnlyList<TopBarSearchCandidate> localMatches = catalogCandidates.Count <= 0
                    ? []
                    : TopBarSearchRules.Search(catalogCandidates, query, maxResults: 24);
                _renderedQuery = query;
                _renderedVersion = version;
                _rows.Clear();
                _rows.AddRange(TopBarSearchRowRules.Compose(localMatches, query, _engine));
                RenderRows(localAvailable: catalogAvailable, query, preserveSelection: false);
                // Opens at once if there are local matches or the catalog did not time out;
                // otherwise the flag stays set until the next search starts.
                if (_openFirstOnComplete && _rows.Count > 0)
                {
                    // 目录超时且没有本机候选时不立即打开，等待用户再次按 Enter；已有候选则立即打开。
                    if (!catalogTimedOut || localMatches.Count > 0)
                    {
                        _openFirstOnComplete = false;
                        OpenIndex(0);
                    }
                }
            }
        }
        finally
        {
            // Only the search still owning the field clears it; a replaced source was already
            // cancelled and disposed by CancelSearch.
            if (ReferenceEquals(_cancellation, cancellation))
            {
                _cancellation = null;
                _inFlightQuery = null;
                cancellation.Dispose();
            }
        }
    }

    private void RenderRows(bool localAvailable, string query, bool preserveSelection, TopBarSearchRow? previouslySelected = null)
    {
        // Remembered so ApplyLook and theme changes can re-render with the same status text.
        _lastLocalAvailable = localAvailable;
        // An explicit previous row wins; otherwise the row under the current index, read before
        // the list items are replaced.
        TopBarSearchRow? currentSelected = !preserveSelection
            ? null
            : previouslySelected ??
              (_list.SelectedIndex >= 0 && _list.SelectedIndex < _rows.Count
                  ? _rows[_list.SelectedIndex]
                  : null);
        _list.Items.Clear();
        foreach (TopBarSearchRow row in _rows)
        {
            _list.Items.Add(BuildRow(row));
        }
        bool hasRows = _rows.Count > 0;
        // The divider stays visible for a non-empty query even without rows, separating the input
        // from the status line.
        _divider.Visibility = hasRows || query.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _list.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;

        int selectionIndex = -1;
        if (hasRows)
        {
            // Selection defaults to the first row whenever there are rows.
            selectionIndex = 0;
            if (currentSelected is not null)
            {
                // A local row is first matched by the same candidate instance.
                int matchedIndex = currentSelected.Local is not null
                    ? _rows.FindIndex(row => ReferenceEquals(row.Local, currentSelected.Local))
                    : -1;
                if (matchedIndex < 0)
                {
                    // Otherwise a row with the same kind and title, the same local path ignoring
                    // case and the same browser URL counts as the same row.
                    matchedIndex = _rows.FindIndex(row =>
                    {
                        if (row.Kind != currentSelected.Kind ||
                            !string.Equals(row.Title, currentSelected.Title, StringComparison.Ordinal))
                        {
                            return false;
                        }

                        return string.Equals(row.Local?.Path, currentSelected.Local?.Path, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(row.BrowserUrl, currentSelected.BrowserUrl, StringComparison.Ordinal);
                    });
                }
                if (matchedIndex >= 0)
                {
                    selectionIndex = matchedIndex;
                }
            }
        }
        _list.SelectedIndex = selectionIndex;

        if (!hasRows)
        {
            // With no rows at all, the status also says whether local search could run.
            SetStatus(localAvailable
                ? "未找到匹配项"
                : "未找到匹配项，本机搜索暂不可用");
            return;
        }
        // Status priority: local result count, then a direct URL hint, then a web-search hint
        // worded by whether local search was available.
        int localCount = _rows.Count(row => row.Kind == TopBarSearchRowKind.Local);
        SetStatus(localCount > 0
            ? $"{localCount} 个本机结果 · ↑↓ 选择 · Enter 打开"
            : TopBarSearchRowRules.TryNormalizeDirectUrl(query, out _, out _)
                ? "Enter 在默认浏览器中打开网址"
                : localAvailable
                ? $"本机无匹配 · Enter 用{_engine.DisplayName}搜索"
                : $"本机索引暂不可用 · Enter 用{_engine.DisplayName}搜索");
    }

    private ListBoxItem BuildRow(TopBarSearchRow row)
    {
        bool highContrast = AccessibilityThemeManager.IsHighContrastEnabled ||
                            SystemParameters.HighContrast;
        // The badge glyph depends on the row kind and, for local rows, on the item kind, with a
        // generic glyph for other kinds.
        string glyph = row.Kind == TopBarSearchRowKind.Browser
            ? "\uE774"
            : row.Local?.Kind switch
            {
                TopBarSearchItemKind.App => "\uE737",
                TopBarSearchItemKind.File => "\uE8B7",
                _ => "\uE8A5",
            };
        // The badge border is drawn only in high contrast, where it has a 1-pixel thickness.
        var badge = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(7),
            Background = _badgeBrush,
            BorderBrush = _badgeBorderBrush,
            BorderThickness = new Thickness(highContrast ? 1 : 0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                Text = glyph, FontFamily = IconFont, FontSize = 13.5,
                Foreground = highContrast ? SystemColors.ControlTextBrush : _ink,
                Opacity = highContrast ? 1 : 0.88,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        string subtitle = row.Subtitle;
        // Only app rows found in the current lookup with a non-blank source get the prefix.
        if (row.Kind == TopBarSearchRowKind.Local &&
            row.Local is { } local &&
            _entryLookup.TryGetValue(local, out LauncherPanelEntry? entry) &&
            !string.IsNullOrWhiteSpace(entry.Source) &&
            local.Kind == TopBarSearchItemKind.App)
        {
            // 应用行的副标题前加上条目来源。
            subtitle = entry.Source + " · " + subtitle;
        }
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock
        {
            Text = row.Title, Foreground = _ink, FontSize = 13, FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        texts.Children.Add(new TextBlock
        {
            Text = subtitle, Foreground = _muted, FontSize = 11,
            Margin = new Thickness(0, 1, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(texts, 1);
        content.Children.Add(badge);
        content.Children.Add(texts);

        // Items never take keyboard focus, so typing, arrows and Enter keep going to the input.
        var item = new ListBoxItem
        {
            Content = content, Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 1, 0, 1),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Focusable = false,
        };

        // Without a style, for example in high contrast, the item uses the default ListBoxItem
        // template.
        if (_rowItemStyle is not null)
        {
            item.Style = _rowItemStyle;
        }

        return item;
    }

    /// <summary>行项样式：悬停/选中时整行圆角高亮底色(鼠标不改变列表的键盘选中态)。</summary>
    private static Style BuildRowItemStyle(Brush hoverBrush, Brush activeBrush)
    {
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // No focus rectangle, since selection is shown by the row background instead.
        style.Setters.Add(new Setter(FocusVisualStyleProperty, null));

        // 重新声明 ContentPresenter：显式模板会替换默认模板，不声明横向对齐时内容会贴左而垂直居中仍然有效。
        var template = new ControlTemplate(typeof(ListBoxItem));
        // The border is named so the trigger setters can target it by name.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // The template forwards the item's Padding to the border, so the 8/6 padding set in
        // BuildRow still applies.
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(SnapsToDevicePixelsProperty, true);
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        border.AppendChild(presenter);
        template.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBrush, "Bd"));
        template.Triggers.Add(hover);

        // Added after the hover trigger, so a selected row under the mouse shows the active
        // colour.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, activeBrush, "Bd"));
        template.Triggers.Add(selected);

        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        // Sealed before it is shared by every row built until the next theme change.
        style.Seal();
        return style;
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so the TextBox does not also act on these keys; other keys
        // fall through to normal typing.
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                RequestClose();
                break;
            case Key.Down:
                e.Handled = true;
                MoveSelection(1);
                break;
            case Key.Up:
                e.Handled = true;
                MoveSelection(-1);
                break;
            case Key.Enter:
                e.Handled = true;
                OpenSelected();
                break;
        }
    }

    private void MoveSelection(int delta)
    {
        if (_rows.Count == 0)
        {
            return;
        }
        // With no selection, Down picks the first row and Up the last; otherwise moves clamp at
        // the ends without wrapping, so Down on the last of four rows stays on it.
        int index = _list.SelectedIndex < 0
            ? (delta > 0 ? 0 : _rows.Count - 1)
            : Math.Clamp(_list.SelectedIndex + delta, 0, _rows.Count - 1);
        _list.SelectedIndex = index;
        _list.ScrollIntoView(_list.Items[index]);
    }

    private void OpenSelected()
    {
        string query = _input.Text.Trim();
        if (query.Length == 0)
        {
            return;
        }
        // Rows are opened only if they were rendered for the current version and input; otherwise
        // the stale list is ignored.
        if (_rows.Count > 0 && _renderedVersion == _version &&
            string.Equals(_renderedQuery, query, StringComparison.Ordinal))
        {
            OpenIndex(_list.SelectedIndex >= 0 ? _list.SelectedIndex : 0);
            return;
        }
        // An explicit http or https address opens without waiting for local results, using the
        // first row composed for it.
        if (TopBarSearchRowRules.HasExplicitHttpScheme(query) &&
            TopBarSearchRowRules.TryNormalizeDirectUrl(query, out _, out _))
        {
            // 显式网址不等待本机结果，直接打开。
            IReadOnlyList<TopBarSearchRow> directRow = TopBarSearchRowRules.Compose(Array.Empty<TopBarSearchCandidate>(), query, _engine);
            if (directRow.Count > 0)
            {
                OpenRow(directRow[0]);
            }
            return;
        }
        // When the same query is already being searched, Enter only asks that search to open its
        // first result.
        if (_cancellation is not null && string.Equals(_inFlightQuery, query, StringComparison.Ordinal))
        {
            // 同一查询仍在检索时，标记在检索完成后直接打开首项。
            _debounce.Stop();
            _openFirstOnComplete = true;
            return;
        }
        _debounce.Stop();
        // Otherwise a search starts immediately, bypassing the debounce, and opens a row when it
        // completes.
        _ = SearchAsync(openFirstOnComplete: true);
    }

    private void OnListMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Preview 阶段按点击命中的行选中并打开；结果与当前输入不一致时忽略点击。
        string query = _input.Text.Trim();
        // Clicks on stale rows, from before the latest edit, are ignored.
        if (_renderedVersion != _version || !string.Equals(_renderedQuery, query, StringComparison.Ordinal))
        {
            return;
        }
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        // Maps the clicked element, such as a title text block, to the list item that contains it.
        if (ItemsControl.ContainerFromElement(_list, source) is not ListBoxItem item)
        {
            return;
        }
        int index = _list.ItemContainerGenerator.IndexFromContainer(item);
        _list.SelectedIndex = index;
        OpenIndex(index);
    }

    private void OpenIndex(int index)
    {
        // Out-of-range indexes, including -1 from an empty list, are ignored.
        if (index < 0 || index >= _rows.Count)
        {
            return;
        }
        OpenRow(_rows[index]);
    }

    private void OpenRow(TopBarSearchRow row)
    {
        // A local row whose candidate is in the current lookup is opened through the launcher
        // callback, when one is given.
        if (row.Kind == TopBarSearchRowKind.Local &&
            row.Local is { } local &&
            _openEntry is not null &&
            _entryLookup.TryGetValue(local, out LauncherPanelEntry? entry))
        {
            // 目录条目交给启动器自己的打开链路处理。
            _openingResult = true;
            // The popup is closed before the callback runs, so a window the launcher brings up is
            // not hidden behind this topmost popup.
            RequestClose();
            _openEntry(entry);
            return;
        }

        ProcessStartInfo? startInfo = null;
        if (row.BrowserUrl is { Length: > 0 })
        {
            // Only absolute http or https addresses are passed to the shell; any other URL leads
            // to the error status below.
            if (Uri.TryCreate(row.BrowserUrl, UriKind.Absolute, out Uri? uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                startInfo = new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true };
            }
        }
        else if (row.Local?.Path is { Length: > 0 } path)
        {
            // A local row outside the catalog lookup is opened by shell-executing its path.
            startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
        }

        if (startInfo is null)
        {
            SetStatus("无法打开该链接，请检查搜索引擎网址设置");
            return;
        }

        _openingResult = true;
        RequestClose();
        ShellLauncher.StartAsync(startInfo);
    }

    private void CloseUnlessOpeningResult()
    {
        // Ignored while closing or opening a result, and before the first activation.
        if (_closing || _closed || _openingResult || !_activated)
        {
            return;
        }
        // 窗口曾激活过且未在打开结果时，失焦后异步关闭浮窗。
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)RequestClose);
    }

    private void CancelSearch()
    {
        // Clearing the in-flight query keeps OpenSelected from waiting on a cancelled search.
        _inFlightQuery = null;
        CancellationTokenSource? cancellation = _cancellation;
        _cancellation = null;
        if (cancellation is null)
        {
            return;
        }
        // A source that was already disposed is tolerated, so cancelling is safe to repeat.
        try
        {
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        cancellation.Dispose();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Marking closed first makes every pending continuation bail out at its next check.
        _closed = true;
        // The event is static, so unsubscribing keeps it from holding a reference to this window
        // after close.
        AccessibilityThemeManager.HighContrastChanged -= OnHighContrastChanged;
        _debounce.Stop();
        CancelSearch();
        _everything?.Dispose();
        _everything = null;
        _glass.Dispose();
    }

    private void SetStatus(string? text)
    {
        // Null or empty text hides the status line entirely, so it takes no vertical space.
        if (string.IsNullOrEmpty(text))
        {
            _status.Text = string.Empty;
            _status.Visibility = Visibility.Collapsed;
            return;
        }
        _status.Text = text;
        _status.Visibility = Visibility.Visible;
    }

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable, so one instance can be reused by every row and resource.
        brush.Freeze();
        return brush;
    }
}
