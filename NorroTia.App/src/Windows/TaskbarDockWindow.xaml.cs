using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// The dock: the saved pins merged with the running apps, one icon each, on one monitor's edge.
/// A click launches a pin that is not running (one that runs only in the tray is woken from its
/// tray icon instead), brings a running app forward or minimizes the one in front; the context
/// menu pins, unpins and quits. It reserves its edge as an app bar while always visible and steps
/// aside for full-screen windows (and, when auto-hiding, for windows that cover it or are
/// maximized on its monitor).
/// </summary>
internal sealed partial class TaskbarDockWindow : Window
{
    private const double IconSize = 44;
    private const double SlotSize = 56;
    private const double SurfaceThickness = 74;
    private const double SurfaceCornerRadius = 18;
    private const double ActiveMarkLength = 14;
    /// <summary>The hover magnification's largest scale (the rules clamp it to 1.2–1.7).</summary>
    private const double MaxScale = 1.5;
    /// <summary>HSHELL_FLASH: a window flashes its taskbar button to ask for attention.</summary>
    private const nint ShellFlash = 0x8006;
    private const int WmWindowPosChanged = 0x0047;
    /// <summary>WINDOWPOS.flags, after its two handles and four coordinates.</summary>
    private static readonly int WindowPosFlagsOffset = 2 * IntPtr.Size + 16;
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(120);
    private static readonly TimeSpan HintDuration = TimeSpan.FromSeconds(6);
    /// <summary>How long a window is waited for after a tray-only app's icon was clicked.</summary>
    private static readonly TimeSpan TrayRevealTimeout = TimeSpan.FromSeconds(3);

    private readonly AppState _state;
    private readonly Action _scheduleSave;
    private readonly Action? _openSettings;
    private readonly DockRuntime _runtime;
    /// <summary>The key of the screen this dock stands on, among the targets of <see cref="ResolveTargets"/>.</summary>
    private readonly string _targetKey;
    private readonly ElevatedWindowHelperClient _elevated = new();
    private readonly MaximizeStateWatcher _maximizeWatcher;
    private readonly DockFrameDiagnostics _frames;
    private readonly AppBarPositionGuard _appBarGuard = new();
    private readonly AppBarWorkAreaCheck _workAreaCheck = new();
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _appBarRetryTimer;
    private readonly List<BackgroundWinEventPump.WinEventSubscription> _winEvents = [];
    private readonly Dictionary<nint, AttentionEntry> _attention = [];
    /// <summary>Windows that asked for attention before the list had them; their slots bounce once it does.</summary>
    private readonly HashSet<nint> _pendingBounce = [];
    private readonly Dictionary<string, DateTimeOffset> _lastBounce = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The scale and lift the pointer asks of each magnified slot; the slot's transforms hold where it is now.</summary>
    private readonly Dictionary<DockSlot, (double Scale, double Lift)> _magnify = [];
    private long _magnifyFrameTick;
    private bool _smoothing;
    private List<DockSlot> _slots = [];
    private IReadOnlyList<DockItem> _items = [];
    private DockCompositionBackdrop? _backdrop;
    private DockGlassSurface? _glass;
    private NonActivatingPopupMenu? _menu;
    private NonActivatingHintPopup? _hint;
    private MonitorSnapshot? _monitor;
    private DockEdge _edge = DockEdge.Bottom;
    private DockVisibilityMode _mode = DockVisibilityMode.AlwaysVisible;
    private PixelRect? _reserved;
    private PixelRect? _surfaceBounds;
    private nint _handle;
    private uint _shellHookMessage;
    private uint _taskbarCreatedMessage;
    private int _refreshQueued;
    private long _attentionSequence;
    private bool _appBarRegistered;
    private bool _positioning;
    private bool _updatingLayer;
    private bool _refreshing;
    private bool _refreshAgain;
    private bool _fullScreen;
    private bool _away;
    private bool _closed;
    private bool? _useDarkInk;
    private double _overflow;
    private Brush _runningBrush = Brushes.White;
    private Brush _attentionBrush = Brushes.Orange;
    private Color _backdropFill;
    private Color _backdropBorder;

    /// <summary>One dock entry on screen: its item, its element and the transforms it animates.</summary>
    private sealed record DockSlot(
        DockItem Item,
        Border Root,
        Image Icon,
        Ellipse Dot,
        ScaleTransform Scale,
        TranslateTransform Lift,
        TranslateTransform Bounce);

    internal TaskbarDockWindow(AppState state, Action scheduleSave, Action? openSettings, DockRuntime runtime, string targetKey)
    {
        _state = state;
        _scheduleSave = scheduleSave;
        _openSettings = openSettings;
        _runtime = runtime;
        _targetKey = targetKey;
        InitializeComponent();
        CreateSystemButtons();
        // Frame cadence of the step-aside animations, recorded only with NORROTIA_DIAG_DOCK_FRAMES=1.
        _frames = new DockFrameDiagnostics(() => DockScale.ScaleX);
        _maximizeWatcher = new MaximizeStateWatcher(Dispatcher);
        _maximizeWatcher.TopLevelStateChanged += UpdatePresence;
        _refreshTimer = new DispatcherTimer(RefreshDelay, DispatcherPriority.Background, (_, _) =>
        {
            _refreshTimer!.Stop();
            Refresh();
        }, Dispatcher);
        _refreshTimer.Stop();
        _appBarRetryTimer = new DispatcherTimer(AppBarPositionGuard.DeferredDelay, DispatcherPriority.Background, (_, _) =>
        {
            _appBarRetryTimer!.Stop();
            _appBarGuard.Reset();
            Place();
        }, Dispatcher);
        _appBarRetryTimer.Stop();
        _runtime.BackgroundPinsChanged += OnBackgroundPinsChanged;

        DockSurface.MouseMove += (_, e) => Magnify(e.GetPosition(ItemsHost));
        DockSurface.MouseLeave += (_, _) => ResetMagnification();
        // Dropped files are only read, so the source is always told they were copied, never moved.
        DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += OnDockDrop;
        SourceInitialized += OnSourceInitialized;
        Closing += OnClosing;
        Closed += OnClosed;
        AccessibilityThemeManager.HighContrastChanged += OnHighContrastChanged;
        ApplyLook();
    }

    /// <summary>
    /// The screens that have a dock: the saved root screen (or the primary), and the others the
    /// Displays page turns the dock on for (<see cref="ScreenSurfacePreferences.DockEnableMode"/>),
    /// through the same target rules the top bar uses.
    /// </summary>
    internal static IReadOnlyList<SurfaceMonitorSelection> ResolveTargets(AppState state) =>
        SurfaceMonitorTargetResolver.ResolveTargets(
            state.MultiScreen?.RootMonitorKey ?? string.Empty,
            defaultEnabled: true,
            state.MultiScreen?.SurfacePreferences,
            preferences => preferences.DockEnableMode);

    /// <summary>The monitor the dock stands on, or 0 before it has one.</summary>
    internal nint MonitorHandle => _monitor?.MonitorHandle ?? 0;

    /// <summary>
    /// Opens the top bar's tray panel on a monitor, for an app whose tray icon could not be used
    /// directly; false when no bar could open it.
    /// </summary>
    internal Func<nint, IReadOnlySet<uint>?, bool>? OpenTrayForApplication { get; init; }

    /// <summary>The processes of the windows that asked for attention and were not yet brought forward.</summary>
    internal IReadOnlySet<uint> AttentionProcessIds =>
        _attention.Values.Select(entry => entry.ProcessId).Where(processId => processId != 0).ToHashSet();

    /// <summary>
    /// Reads the dock's root screen, edge, visibility mode and look again after the settings
    /// changed, and places and fills the dock by them.
    /// </summary>
    internal void ApplySettings()
    {
        if (_closed) return;
        ApplyLook();
        ApplyScreen();
        Refresh();
    }

    /// <summary>
    /// Reads the pins again after <see cref="AppState.DockApps"/> changed (the launcher pins or
    /// unpins apps).
    /// </summary>
    internal void RefreshPins() => Refresh();

    /// <summary>
    /// The top edge, in physical pixels, of the dock's surface when it stands shown on the bottom
    /// of this monitor; null otherwise.
    /// </summary>
    internal int? ResolveDockTop(MonitorSnapshot monitor) =>
        _edge == DockEdge.Bottom && !_away && IsVisible && _surfaceBounds is { } surface
        && _monitor is { } own && string.Equals(own.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase)
            ? surface.Top
            : null;

    /// <summary>
    /// FullScreenWatcher.Changed, and after the dock read its screen again: whether a game-like
    /// full-screen window covers the dock's monitor.
    /// </summary>
    internal void SetFullScreen(bool fullScreen)
    {
        _fullScreen = fullScreen;
        UpdatePresence();
    }

    private MotionLevel Motion => _state.Style.Motion;

    private static bool SystemAnimations => SystemParameters.ClientAreaAnimation;

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        _handle = new WindowInteropHelper(this).Handle;
        // A click on the dock never takes the foreground from the app it acts on.
        NativeMethods.SetWindowLongPtr(_handle, NativeMethods.GWL_EXSTYLE, (nint)(NativeMethods.GetExStyleOf(_handle)
            | NativeMethods.WsExNoActivate | NativeMethods.WsExToolWindow));
        HwndSource.FromHwnd(_handle)?.AddHook(WndProc);
        _shellHookMessage = RegisterWindowMessageW("SHELLHOOK");
        _taskbarCreatedMessage = RegisterWindowMessageW("TaskbarCreated");
        RegisterShellHookWindow(_handle);

        try
        {
            _backdrop = new DockCompositionBackdrop();
        }
        catch (Exception ex)
        {
            // Without NorroTia.Composition.dll the system blur behind the window stands in.
            StartupLog.Write("Dock 玻璃背景不可用，改用系统模糊：" + ex.Message);
            _backdrop = null;
        }
        if (_backdrop is null)
            _glass = new DockGlassSurface(this, DockSurface,
                "FloatingGlassSurfaceBrush", "FloatingGlassBorderBrush", "FloatingGlassCapsuleBrush", enableBackdropBlur: true);
        else
            // Nearly clear, not clear: a layered window lets clicks through pixels of alpha 0, and the
            // backdrop below passes them on, so the surface keeps the lowest alpha to stay clickable.
            DockSurface.Background = Paint("#01000000");

        var pump = BackgroundWinEventPump.Shared;
        // Windows that open, close, come to the front, minimize or restore change the list.
        _winEvents.Add(pump.Subscribe(NativeMethods.EVENT_OBJECT_SHOW, NativeMethods.EVENT_OBJECT_HIDE,
            message => BackgroundWinEventPump.IsTopLevelWindowEvent(in message), _ => QueueRefresh()));
        _winEvents.Add(pump.Subscribe(NativeMethods.EVENT_SYSTEM_FOREGROUND, NativeMethods.EVENT_SYSTEM_FOREGROUND,
            message => message.Window != 0, _ => QueueRefresh()));
        _winEvents.Add(pump.Subscribe(NativeMethods.EVENT_SYSTEM_MINIMIZESTART, NativeMethods.EVENT_SYSTEM_MINIMIZEEND,
            message => message.Window != 0, _ => QueueRefresh()));
        _maximizeWatcher.Start();

        ApplyScreen();
        Refresh();
    }

    /// <summary>The app bar and the shell hook are released while the window handle still lives.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_handle == 0) return;
        DeregisterShellHookWindow(_handle);
        if (_appBarRegistered) DockAppBarController.Send(AppBarMessage.Unregister, _handle);
        _appBarRegistered = false;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _runtime.BackgroundPinsChanged -= OnBackgroundPinsChanged;
        AccessibilityThemeManager.HighContrastChanged -= OnHighContrastChanged;
        _refreshTimer.Stop();
        _appBarRetryTimer.Stop();
        _revealTimer?.Stop();
        _handleWindow?.Close();
        StopSmoothing();
        foreach (var subscription in _winEvents) subscription.Dispose();
        _winEvents.Clear();
        _maximizeWatcher.Dispose();
        _frames.Finish(completed: false);
        if (_menu is not null) _menu.IsOpen = false;
        _hint?.Close();
        _glass?.Dispose();
        _backdrop?.Dispose();
        _elevated.Dispose();
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if ((uint)message == DockAppBarController.CallbackMessage && wParam == DockAppBarController.PositionChanged)
        {
            // Another bar moved: claim the edge again, unless repositions come in a burst.
            if (_appBarGuard.TryHandleNow(Environment.TickCount64))
            {
                _appBarGuard.Reset();
                Place();
            }
            else if (!_appBarRetryTimer.IsEnabled)
            {
                _appBarRetryTimer.Start();
            }
        }
        else if (_shellHookMessage != 0 && (uint)message == _shellHookMessage && wParam == ShellFlash)
        {
            OnAttention(lParam);
        }
        else if (message == WmWindowPosChanged)
        {
            // The shell hears of the dock's own moves, not of its z-order changes or of the moves it asked for.
            bool zOrderOnly = AppBarPositionGuard.IsZOrderOnlyWindowPosFlags((uint)Marshal.ReadInt32(lParam, WindowPosFlagsOffset));
            if (AppBarPositionGuard.ShouldNotifyWindowPosChanged(_appBarRegistered, _positioning, _updatingLayer, zOrderOnly))
                DockAppBarController.NotifyWindowPosChanged(_handle);
        }
        else if (_taskbarCreatedMessage != 0 && (uint)message == _taskbarCreatedMessage)
        {
            // Explorer restarted: its app-bar list and shell hooks are gone.
            _appBarRegistered = false;
            _reserved = null;
            _appBarGuard.Reset();
            _workAreaCheck.Reset();
            RegisterShellHookWindow(_handle);
            Place();
        }

        return 0;
    }

    private void OnBackgroundPinsChanged() => Dispatcher.BeginInvoke(Refresh);

    private void OnHighContrastChanged(object? sender, EventArgs e)
    {
        ApplyLook();
        RenderSlots();
    }

    // ---- screen, edge and visibility ----

    /// <summary>
    /// The dock's monitor: its target among <see cref="ResolveTargets"/>, with that screen's saved
    /// edge and visibility mode; a screen that no longer has a dock keeps it hidden.
    /// </summary>
    private void ApplyScreen()
    {
        var target = ResolveTargets(_state)
            .FirstOrDefault(candidate => string.Equals(candidate.Key, _targetKey, StringComparison.OrdinalIgnoreCase));
        var edge = DockEdgeRules.Normalize(target?.Preferences?.DockEdge ?? DockEdge.Bottom);
        var mode = target is null ? DockVisibilityMode.Hidden : target.Preferences?.DockVisibilityMode ?? DockVisibilityMode.AlwaysVisible;
        if (_appBarRegistered && (mode != DockVisibilityMode.AlwaysVisible || edge != _edge || target?.Monitor.DeviceName != _monitor?.DeviceName))
        {
            DockAppBarController.Send(AppBarMessage.Unregister, _handle);
            _appBarRegistered = false;
        }
        _monitor = target?.Monitor;
        _preferences = target?.Preferences;
        _persistentTarget = target?.IsPersistentIdentity == true;
        _handleBounds = null;
        _edge = edge;
        _mode = mode;
        _reserved = null;
        _appBarGuard.Reset();
        _workAreaCheck.Reset();
        _overflow = DockMagnificationRules.RequiredTopOverflowDip(true, MaxScale, IconSize, Motion, SystemAnimations);

        ItemsHost.Orientation = edge == DockEdge.Bottom ? Orientation.Horizontal : Orientation.Vertical;
        ApplySystemButtonsEdge(edge);
        DockSurface.HorizontalAlignment = edge switch
        {
            DockEdge.Left => HorizontalAlignment.Left,
            DockEdge.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Stretch,
        };
        DockSurface.VerticalAlignment = edge == DockEdge.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        DockSurface.Width = edge == DockEdge.Bottom ? double.NaN : SurfaceThickness;
        DockSurface.Height = edge == DockEdge.Bottom ? SurfaceThickness : double.NaN;
        DockRoot.RenderTransformOrigin = EdgeOrigin();
        UpdateRevealWatch();
        UpdatePresence();
        Place();
    }

    /// <summary>The point on the dock's outer edge that its animations grow from.</summary>
    private Point EdgeOrigin() => _edge switch
    {
        DockEdge.Left => new Point(0, 0.5),
        DockEdge.Right => new Point(1, 0.5),
        _ => new Point(0.5, 1),
    };

    /// <summary>
    /// Sizes the dock to its items and puts it on its edge: inside the strip it reserves as an
    /// app bar when always visible, otherwise on the edge of the monitor's working area.
    /// </summary>
    private void Place()
    {
        // A smart-hidden dock stays where it is, but its bounds follow its screen, edge and items,
        // for the edge strip that calls it back and the windows that cover it.
        if (_closed || _handle == 0 || _monitor is not { } monitor
            || (_away && !_travelling && _mode != DockVisibilityMode.AutoHide)) return;
        double scale = monitor.Dpi / ScreenProfileAccessor.DefaultDpi;
        int thickness = (int)Math.Ceiling(SurfaceThickness * scale);
        int length = (int)Math.Ceiling((Math.Max(1, _slots.Count) * SlotSize + SystemButtonsLength + 18) * scale);
        int overflow = (int)Math.Ceiling(_overflow * scale);

        PixelRect strip;
        if (_mode == DockVisibilityMode.AlwaysVisible)
        {
            if (!_appBarRegistered) _appBarRegistered = DockAppBarController.Send(AppBarMessage.Register, _handle);
            if (_reserved is null || _appBarGuard.NeedsSubmit(monitor.Bounds))
            {
                _reserved = DockAppBarController.Reserve(_handle, _edge, monitor.Bounds, thickness);
                _appBarGuard.Submitted(monitor.Bounds);
                // A work area that did not move off the strip is answered with one more submission.
                if (DockAppBarController.GetLiveWorkingArea(monitor) is { } workArea
                    && _workAreaCheck.NeedsResubmit(WorkAreaEdge(workArea), StripInnerEdge(_reserved.Value)))
                    _reserved = DockAppBarController.Reserve(_handle, _edge, monitor.Bounds, thickness);
            }
            strip = _reserved.Value;
        }
        else
        {
            var area = DockAppBarController.GetLiveWorkingArea(monitor) ?? monitor.WorkingArea;
            strip = _edge switch
            {
                DockEdge.Left => area with { Right = area.Left + thickness },
                DockEdge.Right => area with { Left = area.Right - thickness },
                _ => area with { Top = area.Bottom - thickness },
            };
        }

        PixelRect surface, window;
        if (_edge == DockEdge.Bottom)
        {
            int width = Math.Min(length, Math.Max(1, strip.Width));
            int left = strip.Left + (strip.Width - width) / 2;
            surface = new PixelRect(left, strip.Bottom - thickness, left + width, strip.Bottom);
            window = surface with { Top = surface.Top - overflow };
        }
        else
        {
            int height = Math.Min(length, Math.Max(1, strip.Height));
            int top = strip.Top + (strip.Height - height) / 2;
            surface = _edge == DockEdge.Left
                ? new PixelRect(strip.Left, top, strip.Left + thickness, top + height)
                : new PixelRect(strip.Right - thickness, top, strip.Right, top + height);
            window = _edge == DockEdge.Left ? surface with { Right = surface.Right + overflow } : surface with { Left = surface.Left - overflow };
        }
        window = PlacementResolver.ClampInside(window, monitor.Bounds);
        _surfaceBounds = surface;
        _windowBounds = window;
        if (_away && !_travelling) return;
        var placed = TravelWindow(window, scale);
        _positioning = true;
        try
        {
            NativeMethods.SetWindowPos(_handle, NativeMethods.HwndTopmost, placed.Left, placed.Top, placed.Width, placed.Height,
                NativeMethods.SwpNoActivate);
        }
        finally
        {
            _positioning = false;
        }
        // The glass stands still while the dock travels between its place and its handle.
        if (_travelling) _backdrop?.Hide();
        else PlaceBackdrop(window, surface, scale);
    }

    /// <summary>The working area's side that faces the dock's strip.</summary>
    private int WorkAreaEdge(PixelRect workArea) => _edge switch
    {
        DockEdge.Left => workArea.Left,
        DockEdge.Right => workArea.Right,
        _ => workArea.Bottom,
    };

    /// <summary>The strip's side that faces the rest of the screen.</summary>
    private int StripInnerEdge(PixelRect strip) => _edge switch
    {
        DockEdge.Left => strip.Right,
        DockEdge.Right => strip.Left,
        _ => strip.Top,
    };

    private void PlaceBackdrop(PixelRect window, PixelRect surface, double scale)
    {
        if (_backdrop is null || !IsVisible) return;
        var (bounds, _, _) = DockMagnificationRules.ComputeBackdropSurfaceBounds(
            window, surface.Left - window.Left, surface.Top - window.Top, surface.Width, surface.Height, isMorphAnimating: false);
        _updatingLayer = true;
        try
        {
            _backdrop.Position(_handle, bounds, reorder: true);
            double radius = SurfaceCornerRadius * scale;
            _backdrop.Update(new Rect(0, 0, bounds.Width, bounds.Height), radius, radius, 1,
                _backdropFill, _backdropBorder, _backdropFill.A);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
        {
            StartupLog.Write("Dock 玻璃背景定位失败：" + ex.Message);
        }
        finally
        {
            _updatingLayer = false;
        }
    }

    /// <summary>
    /// Hidden mode keeps the dock away; a full-screen window on its monitor, and when auto-hiding a
    /// window that covers the dock or is maximized on its monitor, make it step aside until they
    /// are gone or the pointer calls it back.
    /// </summary>
    private void UpdatePresence()
    {
        if (_closed) return;
        UpdateHandle();
        _covered = _mode == DockVisibilityMode.AutoHide && _monitor is { } monitor && IsCoveredForSmartHide(monitor);
        bool away = (_mode == DockVisibilityMode.Hidden && !_handleOpen) || _monitor is null || _fullScreen || _covered;
        if (away == _away) return;
        _away = away;
        // Smart hide yields quickly to the window that covers the dock.
        Morph(away, yielding: _covered && !_fullScreen);
    }

    /// <summary>
    /// Shrinks the dock into its edge and hides it, or shows it and grows it back, by the motion
    /// level; in Hidden mode it folds into its handle and grows back from it.
    /// </summary>
    private void Morph(bool away, bool yielding = false)
    {
        bool animated = DockMorphMotion.IsAnimated(Motion, SystemAnimations) && _handle != 0;
        if (away)
        {
            if (!animated || !IsVisible)
            {
                HideDock();
                return;
            }
            var duration = yielding ? DockMorphMotion.YieldDuration(Motion) : DockMorphMotion.CollapseDuration(Motion);
            var fade = new DoubleAnimation(0, duration);
            fade.Completed += (_, _) =>
            {
                _frames.Finish(completed: true);
                EndTravel();
                if (_away) HideDock();
            };
            if (!yielding && HandleTravelOffset() is { } toHandle) BeginTravel(new Vector(), toHandle, duration);
            _frames.Begin("collapse", useOwnRendering: true);
            DockScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(DockMorphMotion.MorphScale(Motion), duration));
            DockScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(DockMorphMotion.MorphScale(Motion), duration));
            DockRoot.BeginAnimation(OpacityProperty, fade);
            return;
        }

        Show();
        Place();
        if (!animated)
        {
            DockScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            DockScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            DockRoot.BeginAnimation(OpacityProperty, null);
            return;
        }
        var reappear = DockMorphMotion.ReappearDuration(Motion);
        double from = DockMorphMotion.ReappearScale(Motion);
        if (_mode == DockVisibilityMode.Hidden)
        {
            // Opened from the handle: it grows from the handle's size, travelling from it at Standard.
            reappear = DockMorphMotion.ExpandDuration(Motion);
            from = DockMorphMotion.MorphScale(Motion);
            if (HandleTravelOffset() is { } fromHandle) BeginTravel(fromHandle, new Vector(), reappear);
        }
        DockScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(from, 1, reappear));
        DockScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(from, 1, reappear));
        var grow = new DoubleAnimation(0, 1, reappear);
        grow.Completed += (_, _) =>
        {
            _frames.Finish(completed: true);
            EndTravel();
        };
        _frames.Begin("reappear", useOwnRendering: true);
        DockRoot.BeginAnimation(OpacityProperty, grow);
    }

    /// <summary>Posted, so a dock that must stay away from its first showing is hidden after Show returns.</summary>
    private void HideDock() =>
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            if (!_away || _closed) return;
            if (_menu is not null) _menu.IsOpen = false;
            _backdrop?.Hide();
            Hide();
        });

    // ---- colours ----

    /// <summary>
    /// The dock's glass follows the card look; ink, running dots and border adapt to it and, when
    /// the glass lets the wallpaper show, to the screen sampled beside the dock.
    /// </summary>
    private void ApplyLook()
    {
        var glass = DesktopStyleRules.Dock(_state.Style);
        bool highContrast = AccessibilityThemeManager.IsHighContrastEnabled || SystemParameters.HighContrast;
        var adaptive = BarAdaptiveInkRules.ResolveDockAdaptiveColors(glass, SampleBackdrop(glass), _useDarkInk);
        _useDarkInk = adaptive.UseDarkInk;
        FloatingGlassPalette.Apply(Resources, glass, highContrast, darkInk: adaptive.UseDarkInk);
        if (!highContrast) Resources["FloatingGlassBorderBrush"] = Paint(adaptive.Border);
        SystemDivider.Fill = highContrast ? SystemColors.WindowTextBrush : Paint(adaptive.Divider);
        _runningBrush = highContrast ? SystemColors.WindowTextBrush : Paint(adaptive.RunningDot);
        _attentionBrush = highContrast ? SystemColors.HighlightBrush
            : Paint(adaptive.UseDarkInk ? BarAdaptiveInkRules.DarkAttentionColor : BarAdaptiveInkRules.LightAttentionColor);
        _backdropFill = (Color)ColorConverter.ConvertFromString(glass.Surface)!;
        _backdropBorder = (Color)ColorConverter.ConvertFromString(adaptive.Border)!;
        if (_monitor is not null) Place();
    }

    /// <summary>
    /// The backdrop's colour in the strip beside the shown dock that
    /// <see cref="BarAdaptiveInkRules.ComputeDockSampleStrip"/> gives, through the shared screen
    /// sampler; null when the glass is opaque enough to decide alone or nothing can be sampled.
    /// </summary>
    private ColorContrastRules.SrgbColor? SampleBackdrop(DockGlass glass)
    {
        if (!BarAdaptiveInkRules.NeedsBackdropSampling(glass.Surface) || _away
            || _monitor is not { } monitor || _surfaceBounds is not { } surface
            || BarAdaptiveInkRules.ComputeDockSampleStrip(surface, monitor.Bounds, _edge) is not { } strip)
            return null;
        return BarAdaptiveInkRules.PickRepresentativeBackdropColor(WindowBackdropCaptureService.CaptureStripColors(strip));
    }

    /// <summary>When the backdrop beside the shown dock turns its ink, the look is applied again.</summary>
    private void FollowBackdropInk()
    {
        if (_away) return;
        var glass = DesktopStyleRules.Dock(_state.Style);
        if (BarAdaptiveInkRules.ResolveDockAdaptiveColors(glass, SampleBackdrop(glass), _useDarkInk).UseDarkInk != _useDarkInk)
            ApplyLook();
    }

    private static Brush Paint(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)!);
        brush.Freeze();
        return brush;
    }

    // ---- items ----

    /// <summary>Called from the WinEvent thread: one refresh shortly after a burst of window changes.</summary>
    private void QueueRefresh()
    {
        if (_closed || Interlocked.Exchange(ref _refreshQueued, 1) != 0) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (_closed) return;
            _refreshTimer.Stop();
            _refreshTimer.Start();
        });
    }

    /// <summary>
    /// Rebuilds the items: the saved pins joined with the running window groups, pins whose app
    /// runs in the background marked as running. A refresh asked for during one runs after it.
    /// </summary>
    private async void Refresh()
    {
        if (_closed) return;
        if (_refreshing)
        {
            _refreshAgain = true;
            return;
        }

        _refreshing = true;
        try
        {
            do
            {
                _refreshAgain = false;
                var windows = await _runtime.CaptureAsync();
                if (_closed) return;
                _items = DockItemComposer.Compose(_state.DockApps, WindowGrouping.Group(windows));
                _runtime.RetainVisuals(_items.Select(item => item.Key));
                foreach (var handle in _attention.Keys.Where(handle => !windows.Any(window => window.Handle == handle && !window.IsForeground)).ToArray())
                    _attention.Remove(handle);
                FollowBackdropInk();
                RenderSlots();
                BouncePending();
                UpdatePresence();
            }
            while (_refreshAgain && !_closed);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or UnauthorizedAccessException)
        {
            StartupLog.Write("Dock 刷新窗口列表失败：" + ex.Message);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void RenderSlots()
    {
        var background = _runtime.GetBackgroundPins(_state.DockApps)
            .Select(match => match.PinKey)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        ItemsHost.Children.Clear();
        _magnify.Clear();
        var slots = new List<DockSlot>(_items.Count);
        foreach (var item in _items)
        {
            var slot = CreateSlot(item);
            bool running = item.Group is { Windows.Count: > 0 } || background.Contains(item.Key);
            var state = item.Group?.Windows.Any(window => window.IsForeground) == true ? DockItemState.Active
                : running ? DockItemState.Running
                : DockItemState.Pinned;
            bool attention = item.Group?.Windows.Any(window => _attention.ContainsKey(window.Handle)) == true;
            slot.Dot.Visibility = state != DockItemState.Pinned || attention ? Visibility.Visible : Visibility.Hidden;
            slot.Dot.Fill = attention ? _attentionBrush : _runningBrush;
            // The active app's mark runs longer along the dock than a running app's dot.
            double mark = state == DockItemState.Active ? ActiveMarkLength : 5;
            slot.Dot.Width = _edge == DockEdge.Bottom ? mark : 5;
            slot.Dot.Height = _edge == DockEdge.Bottom ? 5 : mark;
            ItemsHost.Children.Add(slot.Root);
            slots.Add(slot);
            _ = LoadVisualAsync(slot);
        }
        _slots = slots;
        Place();
    }

    private DockSlot CreateSlot(DockItem item)
    {
        var scale = new ScaleTransform();
        var lift = new TranslateTransform();
        var bounce = new TranslateTransform();
        var icon = new Image
        {
            Width = IconSize,
            Height = IconSize,
            RenderTransformOrigin = EdgeOrigin(),
            RenderTransform = new TransformGroup { Children = { scale, lift } },
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        var dot = new Ellipse { Width = 5, Height = 5, Margin = new Thickness(2) };
        var panel = new StackPanel
        {
            Orientation = _edge == DockEdge.Bottom ? Orientation.Vertical : Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The running dot sits between the icon and the screen edge.
        if (_edge == DockEdge.Left)
        {
            panel.Children.Add(dot);
            panel.Children.Add(icon);
        }
        else
        {
            panel.Children.Add(icon);
            panel.Children.Add(dot);
        }
        var root = new Border
        {
            Width = SlotSize,
            Height = SlotSize,
            Background = Brushes.Transparent,
            AllowDrop = true,
            ToolTip = item.DisplayName,
            RenderTransform = bounce,
            Child = panel,
        };
        var slot = new DockSlot(item, root, icon, dot, scale, lift, bounce);
        root.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OnItemClick(slot.Item);
        };
        root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenMenu(slot);
        };
        root.Drop += (_, e) => OnSlotDrop(slot, e);
        return slot;
    }

    private async Task LoadVisualAsync(DockSlot slot)
    {
        try
        {
            var visual = await _runtime.ResolveVisualAsync(slot.Item);
            if (_closed) return;
            slot.Icon.Source = visual.Icon;
            slot.Root.ToolTip = visual.DisplayName;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            StartupLog.Write("Dock 图标读取失败：" + ex.Message);
        }
    }

    // ---- hover magnification and bounce ----

    private void Magnify(Point pointer)
    {
        double maxScale = DockMagnificationRules.EffectiveMaxScale(true, MaxScale, Motion, SystemAnimations);
        if (maxScale <= 1) return;
        double radius = DockMagnificationRules.InfluenceRadiusCells * SlotSize;
        double along = _edge == DockEdge.Bottom ? pointer.X : pointer.Y;
        for (int index = 0; index < _slots.Count; index++)
        {
            var slot = _slots[index];
            double centre = index * SlotSize + SlotSize / 2;
            double scale = DockMagnificationRules.ComputeScale(along - centre, radius, maxScale);
            double lift = DockMagnificationRules.ComputeLiftDip(scale, IconSize, Motion);
            _magnify[slot] = (scale, lift);
        }
        if (_smoothing) return;
        _smoothing = true;
        _magnifyFrameTick = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering += OnMagnifyFrame;
    }

    /// <summary>
    /// Each frame moves the icons part of the way to the scale and lift the pointer asks for, at
    /// <see cref="DockMagnificationRules.SmoothingRatePerSecond"/> (at once when motion is off).
    /// </summary>
    private void OnMagnifyFrame(object? sender, EventArgs e)
    {
        long tick = Stopwatch.GetTimestamp();
        double seconds = Math.Clamp((tick - _magnifyFrameTick) / (double)Stopwatch.Frequency, 0, 0.1);
        _magnifyFrameTick = tick;
        double rate = DockMagnificationRules.SmoothingRatePerSecond(Motion);
        double follow = double.IsPositiveInfinity(rate) ? 1 : 1 - Math.Exp(-rate * seconds);
        bool settled = true;
        foreach (var slot in _slots)
        {
            if (!_magnify.TryGetValue(slot, out var target)) continue;
            // From where the slot stands, also part way through its return animation.
            double nowScale = slot.Scale.ScaleX;
            double nowLift = _edge == DockEdge.Bottom ? slot.Lift.Y : _edge == DockEdge.Left ? -slot.Lift.X : slot.Lift.X;
            double scale = nowScale + (target.Scale - nowScale) * follow;
            double lift = nowLift + (target.Lift - nowLift) * follow;
            if (Math.Abs(target.Scale - scale) < 0.001 && Math.Abs(target.Lift - lift) < 0.01)
                (scale, lift) = target;
            else
                settled = false;
            SetMagnification(slot, scale, lift, null);
        }
        if (settled) StopSmoothing();
    }

    private void StopSmoothing()
    {
        if (!_smoothing) return;
        _smoothing = false;
        CompositionTarget.Rendering -= OnMagnifyFrame;
    }

    private void ResetMagnification()
    {
        StopSmoothing();
        _magnify.Clear();
        var duration = DockMagnificationRules.ReturnDuration(Motion);
        foreach (var slot in _slots)
            SetMagnification(slot, 1, 0, duration > TimeSpan.Zero ? duration : null);
    }

    /// <summary>Scales an icon and lifts it away from the screen edge (a negative lift is inward).</summary>
    private void SetMagnification(DockSlot slot, double scale, double lift, TimeSpan? duration)
    {
        var liftProperty = _edge == DockEdge.Bottom ? TranslateTransform.YProperty : TranslateTransform.XProperty;
        double offset = _edge == DockEdge.Left ? -lift : lift;
        if (duration is { } time)
        {
            slot.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, time));
            slot.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, time));
            slot.Lift.BeginAnimation(liftProperty, new DoubleAnimation(offset, time));
            return;
        }
        slot.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        slot.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        slot.Lift.BeginAnimation(liftProperty, null);
        slot.Scale.ScaleX = slot.Scale.ScaleY = scale;
        if (_edge == DockEdge.Bottom) slot.Lift.Y = offset;
        else slot.Lift.X = offset;
    }

    /// <summary>A window flashed for attention: its item is marked and bounces, at most once per interval.</summary>
    private void OnAttention(nint window)
    {
        if (window == 0) return;
        uint processId = DockNativeMethods.ProcessIdOf(window);
        _attention[window] = new AttentionEntry(window, processId, 0,
            DockNativeMethods.ReadProcessPath(processId), ++_attentionSequence);
        var slot = SlotOf(window);
        if (slot is null)
        {
            _pendingBounce.Add(window);
            QueueRefresh();
            return;
        }

        slot.Dot.Fill = _attentionBrush;
        slot.Dot.Visibility = Visibility.Visible;
        var now = DateTimeOffset.Now;
        if (!DockBounceRules.IntervalElapsed(_lastBounce.TryGetValue(slot.Item.Key, out var last) ? last : null, now)) return;
        int count = DockBounceRules.BounceCount(true, Motion, SystemAnimations);
        if (count == 0) return;
        _lastBounce[slot.Item.Key] = now;
        double amplitude = DockBounceRules.AmplitudeDip(IconSize, Motion) * (_edge == DockEdge.Left ? 1 : -1);
        var bounce = new DoubleAnimationUsingKeyFrames();
        var time = TimeSpan.Zero;
        for (int index = 0; index < count; index++)
        {
            time += DockBounceRules.RiseDuration;
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(amplitude, KeyTime.FromTimeSpan(time), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            time += DockBounceRules.FallDuration;
            bounce.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(time), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
        }
        slot.Bounce.BeginAnimation(_edge == DockEdge.Bottom ? TranslateTransform.YProperty : TranslateTransform.XProperty, bounce);
    }

    private DockSlot? SlotOf(nint window) =>
        _slots.FirstOrDefault(candidate => candidate.Item.Group?.Windows.Any(tracked => tracked.Handle == window) == true);

    /// <summary>
    /// After a refresh: the windows that asked for attention and now have a slot bounce it; those
    /// that no longer ask are forgotten.
    /// </summary>
    private void BouncePending()
    {
        foreach (var window in _pendingBounce.Where(window => SlotOf(window) is not null).ToArray())
        {
            _pendingBounce.Remove(window);
            OnAttention(window);
        }
        _pendingBounce.RemoveWhere(window => !_attention.ContainsKey(window));
    }

    // ---- click: launch, activate, minimize ----

    private void OnItemClick(DockItem item)
    {
        var windows = item.Group?.Windows.Where(window => DockNativeMethods.IsWindow(window.Handle)).ToArray() ?? [];
        if (windows.Length == 0)
        {
            if (item.LaunchTarget is not { } pin) return;
            if (ResolveRunningTrayExecutable(item, pin) is { } executable)
                _ = RevealFromTrayAsync(item, executable);
            else
                _ = LaunchAsync(item, pin);
            return;
        }

        if (!_runtime.ToggleCooldown.TryAcquire(item.Key)) return;
        nint foreground = DockNativeMethods.GetForegroundWindow();
        nint foregroundRoot = foreground == 0 ? 0 : DockNativeMethods.GetAncestor(foreground, NativeMethods.GA_ROOTOWNER);
        var action = windows.Any(window => window.Handle == foreground || window.Handle == foregroundRoot)
            ? DockClickAction.MinimizeForeground
            : windows.All(window => DockNativeMethods.IsIconic(window.Handle))
                ? DockClickAction.RestoreAndActivate
                : DockClickAction.Activate;
        if (action == DockClickAction.MinimizeForeground)
            Minimize(item, windows);
        else
            _ = ActivateAsync(windows, action == DockClickAction.RestoreAndActivate);
    }

    /// <summary>Starts a pin through the shell; clicks on the same pin inside the cooldown are one launch.</summary>
    private async Task LaunchAsync(DockItem item, DockPinnedApp pin)
    {
        if (!_runtime.LaunchCooldown.TryAcquire(item.Key)) return;
        var startInfo = !string.IsNullOrWhiteSpace(pin.AppUserModelId)
            ? new ProcessStartInfo(@"shell:AppsFolder\" + pin.AppUserModelId.Trim()) { UseShellExecute = true }
            : new ProcessStartInfo(pin.ExecutablePath ?? pin.TargetPath ?? string.Empty)
            {
                UseShellExecute = true,
                Arguments = pin.Arguments ?? string.Empty,
                WorkingDirectory = pin.WorkingDirectory ?? string.Empty,
            };
        if (await ShellLauncher.StartAsync(startInfo)) return;
        _runtime.LaunchCooldown.Clear(item.Key);
        ShowHint($"无法启动 {item.DisplayName}");
    }

    /// <summary>
    /// The running executable of a pin whose allowlisted app lives in the tray, where launching it
    /// again would not bring its window back; null otherwise. The background match names the
    /// process a stub pin stands for.
    /// </summary>
    private string? ResolveRunningTrayExecutable(DockItem item, DockPinnedApp pin)
    {
        var match = _runtime.GetBackgroundPins(_state.DockApps)
            .FirstOrDefault(candidate => string.Equals(candidate.PinKey, item.Key, StringComparison.OrdinalIgnoreCase));
        string executable = match.ProcessExecutable ?? match.IdentityExecutablePath
            ?? WindowGrouping.NormalizeExecutablePath(pin.ExecutablePath);
        return executable.Length > 0 && _runtime.RunningTrayExecutables.Contains(executable) ? executable : null;
    }

    /// <summary>
    /// Wakes a pinned app that runs only in the tray from its tray icon; when that fails the hint
    /// names its hotkey and the top bar's tray panel opens on the dock's monitor.
    /// </summary>
    private async Task RevealFromTrayAsync(DockItem item, string executable)
    {
        if (!_runtime.LaunchCooldown.TryAcquire(item.Key)) return;
        var result = await WindowCommandService.RevealTrayAppAsync(item.DisplayName, executable, TrayRevealTimeout);
        if (_closed || result.Succeeded) return;
        _runtime.LaunchCooldown.Clear(item.Key);
        // The panel opens first: it takes the foreground, and the hint closes when that changes.
        if (result.OpenTrayRecommended) OpenTrayForApplication?.Invoke(MonitorHandle, result.DirectTrayProcessIds);
        ShowHint(result.Message);
    }

    /// <summary>
    /// Brings the app's best window forward (a window asking for attention first). When Windows
    /// refuses because the window runs as administrator, the elevated helper is offered.
    /// </summary>
    private async Task ActivateAsync(TrackedWindow[] windows, bool restore)
    {
        var candidates = windows.Select(window => new WindowCandidateInfo(
            window.Handle,
            DockNativeMethods.IsIconic(window.Handle),
            DockNativeMethods.IsWindowEnabled(window.Handle),
            HasEnabledPopup: false,
            HasTitle: !string.IsNullOrWhiteSpace(window.Title))).ToArray();
        var pick = WindowActivationRules.SelectActivationTarget(candidates, handle => _attention.ContainsKey(handle) ? 2 : 0);
        var target = windows.First(window => window.Handle == pick!.Handle);
        var result = await WindowCommandService.FocusAsync(target, restore || pick!.IsMinimized);
        if (result.Succeeded)
        {
            _attention.Remove(target.Handle);
            return;
        }

        if (result.NoLiveWindows)
        {
            Refresh();
            return;
        }

        if (result.BlockedOperation != ElevatedWindowOperation.None)
            OfferElevatedControl(result.BlockedOperation, result.BlockedWindowHandle, result.BlockedWindowProcessId, result.Message);
        // While the taskbar is fully hidden, the switch can go through the taskbar shown on the dock's monitor.
        else if (result.OfferTaskbarReveal && TaskbarFullHide?.Invoke() is { IsActive: true } fullHide)
            ShowHint(result.Message, "显示任务栏", () => _ = fullHide.RevealTemporarilyForSwitchAsync(MonitorHandle));
        else
            ShowHint(result.Message);
    }

    /// <summary>
    /// Minimizes the app's shown windows. A window running as administrator does not take the
    /// command from a normal process, so it goes through the elevated helper.
    /// </summary>
    private void Minimize(DockItem item, TrackedWindow[] windows)
    {
        bool selfElevated = DockNativeMethods.IsProcessElevated((uint)Environment.ProcessId) == true;
        foreach (var window in windows.Where(window => !DockNativeMethods.IsIconic(window.Handle)))
        {
            if (!selfElevated && DockNativeMethods.IsProcessElevated(window.ProcessId) == true)
            {
                OfferElevatedControl(ElevatedWindowOperation.Minimize, window.Handle, window.ProcessId,
                    WindowActivationRules.FormatMinimizeBlockedMessage(item.DisplayName, WindowElevationStatus.Elevated));
                continue;
            }

            DockNativeMethods.ShowWindowAsync(window.Handle, NativeMethods.SW_MINIMIZE);
        }
    }

    /// <summary>
    /// Runs the command through the elevated helper when it already runs; otherwise shows why it
    /// was refused, with the offer to start the helper (one UAC prompt).
    /// </summary>
    private void OfferElevatedControl(ElevatedWindowOperation operation, nint window, uint processId, string blockedMessage)
    {
        if (_elevated.IsRunning)
        {
            _ = ControlElevatedAsync(operation, window, processId, blockedMessage, allowPrompt: false);
            return;
        }

        ShowHint(blockedMessage, "启用管理员窗口控制",
            () => _ = ControlElevatedAsync(operation, window, processId, blockedMessage, allowPrompt: true));
    }

    private async Task ControlElevatedAsync(
        ElevatedWindowOperation operation, nint window, uint processId, string blockedMessage, bool allowPrompt)
    {
        var status = await _elevated.EnsureStartedAsync(allowPrompt);
        if (_closed) return;
        if (status != ElevatedHelperStartStatus.Started)
        {
            ShowHint(status switch
            {
                ElevatedHelperStartStatus.HelperMissing => "未找到管理员窗口助手（NorroTia.ElevatedWindowHelper.exe）。" + blockedMessage,
                ElevatedHelperStartStatus.UserCancelled or ElevatedHelperStartStatus.DeclinedThisSession =>
                    "已取消管理员授权。" + blockedMessage,
                _ => "管理员窗口助手未能启动。" + blockedMessage,
            });
            return;
        }

        var result = await _elevated.ExecuteAsync(operation, window, processId);
        if (!_closed && !result.Succeeded)
            ShowHint(result.CommunicationFailed ? "管理员窗口助手没有响应。" + blockedMessage : blockedMessage);
    }

    private void ShowHint(string message, string? actionLabel = null, Action? action = null)
    {
        if (_closed || string.IsNullOrWhiteSpace(message)) return;
        _hint?.Close();
        _hint = new NonActivatingHintPopup(DockSurface, HintPlacement(), _useDarkInk != true, message,
            actionLabel, action, HintDuration);
        _hint.Open();
    }

    private PlacementMode HintPlacement() => _edge switch
    {
        DockEdge.Left => PlacementMode.Right,
        DockEdge.Right => PlacementMode.Left,
        _ => PlacementMode.Top,
    };

    // ---- context menu: pin, unpin, quit, settings ----

    private void OpenMenu(DockSlot slot)
    {
        var item = slot.Item;
        if (_menu is not null) _menu.IsOpen = false;
        var menu = new NonActivatingPopupMenu(slot.Root, HintPlacement(), _useDarkInk != true);
        if (item.Pinned is not null)
            menu.AddItem("从 Dock 取消固定", () => Unpin(item));
        else if (item.Group is { Windows.Count: > 0 })
            menu.AddItem("固定到 Dock", () => Pin(item));
        if (DockQuitRules.CanOfferQuit(item, _items))
            menu.AddItem("退出", () => _ = QuitAsync(item));
        if (_openSettings is { } openSettings)
        {
            menu.AddSeparator();
            menu.AddItem("Dock 设置", openSettings);
        }
        _menu = menu;
        menu.IsOpen = true;
    }

    /// <summary>Pins a running app by its app id, or by its program when it has none.</summary>
    private void Pin(DockItem item)
    {
        var window = item.Group!.Windows.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.AppUserModelId))
            ?? item.Group.Windows[0];
        var pin = new DockPinnedApp
        {
            DisplayName = item.DisplayName,
            ExecutablePath = string.IsNullOrWhiteSpace(window.ExecutablePath) ? null : window.ExecutablePath,
            AppUserModelId = string.IsNullOrWhiteSpace(window.AppUserModelId) ? null : window.AppUserModelId.Trim(),
        };
        AddPins([pin]);
    }

    private void Unpin(DockItem item)
    {
        if (_state.DockApps.RemoveAll(pin => string.Equals(DockPinRules.IdentityKey(pin), item.Key, StringComparison.OrdinalIgnoreCase)) == 0)
            return;
        _scheduleSave();
        Refresh();
    }

    /// <summary>Adds the pins not already in <see cref="AppState.DockApps"/>, saves and refreshes.</summary>
    private void AddPins(IEnumerable<DockPinnedApp> pins)
    {
        var keys = _state.DockApps.Select(DockPinRules.IdentityKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool added = false;
        foreach (var pin in pins)
        {
            if (!keys.Add(DockPinRules.IdentityKey(pin))) continue;
            _state.DockApps.Add(pin);
            added = true;
        }
        if (!added) return;
        _scheduleSave();
        Refresh();
    }

    /// <summary>
    /// Ends the processes the quit rules select for the item: its windows' programs and what they
    /// started, never a process of another dock item or of the system.
    /// </summary>
    private async Task QuitAsync(DockItem item)
    {
        var windows = item.Group?.Windows ?? [];
        var executables = windows.Select(window => window.ExecutablePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(WindowGrouping.NormalizeExecutablePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var appIds = windows.Select(window => window.AppUserModelId?.Trim())
            .OfType<string>()
            .Where(appId => appId.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var others = _items.Where(other => !ReferenceEquals(other, item))
            .SelectMany(other => (other.Group?.Windows.Select(window => window.ExecutablePath) ?? [])
                .Append(other.Pinned?.ExecutablePath))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(WindowGrouping.NormalizeExecutablePath)
            .Where(path => !executables.Contains(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int failed = await Task.Run(() =>
        {
            var running = NorroTia.App.Tray.Native.ListProcesses()
                .Select(process => new ProcessQuitCandidate(
                    process.ProcessId,
                    process.ParentProcessId,
                    DockNativeMethods.ReadProcessPath(process.ProcessId) ?? string.Empty,
                    DockNativeMethods.ReadProcessAppId(process.ProcessId) ?? string.Empty))
                .ToArray();
            int failures = 0;
            foreach (uint processId in DockQuitRules.SelectProcessesToTerminate(item.Pinned, executables, appIds, running, others))
            {
                try
                {
                    using var process = Process.GetProcessById((int)processId);
                    process.Kill();
                }
                catch (ArgumentException)
                {
                    // Already gone.
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    failures++;
                }
            }
            return failures;
        });
        if (failed > 0) ShowHint($"{item.DisplayName} 有 {failed} 个进程未能结束（可能以管理员身份运行）。");
        Refresh();
    }

    // ---- file drops ----

    private void OnSlotDrop(DockSlot slot, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        e.Effects = DragDropEffects.Copy;
        var item = slot.Item;
        string? executable = item.Pinned?.ExecutablePath
            ?? item.Group?.Windows.Select(window => window.ExecutablePath).FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        switch (DockFileDropRules.ResolveDropAction(paths, executable))
        {
            case DockFileDropAction.PinToDock:
                PinPaths(paths);
                break;
            case DockFileDropAction.OpenWithApp:
                _ = ShellLauncher.StartAsync(new ProcessStartInfo(executable!)
                {
                    UseShellExecute = true,
                    Arguments = string.Join(' ', paths.Select(path => "\"" + path + "\"")),
                });
                break;
        }
    }

    /// <summary>Programs and shortcuts dropped on the dock itself are pinned.</summary>
    private void OnDockDrop(object sender, DragEventArgs e)
    {
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        e.Effects = DragDropEffects.Copy;
        if (DockFileDropRules.ResolveDropAction(paths, null) == DockFileDropAction.PinToDock)
            PinPaths(paths);
    }

    private void PinPaths(IEnumerable<string> paths) =>
        AddPins(paths.Select(DockShortcuts.CreatePin).OfType<DockPinnedApp>());

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterShellHookWindow(nint window);

    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeregisterShellHookWindow(nint window);
}
