using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.App.Tray;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;
using static NorroTia.App.TopBar.TopBarSystemNativeMethods;

namespace NorroTia.App.TopBar;

/// <summary>
/// The strip along the top of one monitor: search, todo summary, clock with the lunar day,
/// weather, performance, network, input method, volume, battery, peripherals and the tray button.
/// It holds its strip (the screen's height) as an app bar while it is AlwaysVisible and the top edge
/// is free, and otherwise sits at the top of the work area (an AutoHide bar out of sight until the
/// pointer rests at the edge). The bar that owns global events polls the system facts and hands
/// them to the others through <see cref="SystemFactsChanged"/>.
/// </summary>
internal partial class TopBarWindow : Window
{
    internal const double BarHeight = 30;
    private const int ProbeHotkeyId = 0x7B01;
    private static readonly TimeSpan FactsInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan WeatherInterval = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan RevealInterval = TimeSpan.FromMilliseconds(100);
    private const int RevealDepthPixels = 2;
    private static readonly uint AppBarCallbackMessage = RegisterWindowMessageW("NorroTia.TopBar.AppBar");
    private static readonly uint TaskbarCreatedMessage = RegisterWindowMessageW("TaskbarCreated");
    private static readonly uint ShellHookMessage = RegisterWindowMessageW("SHELLHOOK");

    private readonly TopBarState _state;
    private readonly DesktopStyleState _style;
    private readonly ITopBarEnvironment _environment;
    private readonly IPerformanceSamplingService _sampler;
    private readonly bool _activateWindow;
    private readonly DispatcherTimer _clockTimer;
    private readonly DispatcherTimer _factsTimer;
    private readonly DispatcherTimer _weatherTimer;
    private readonly DispatcherTimer _revealTimer;
    private SurfaceMonitorSelection _target;
    private HwndSource? _source;
    private nint _handle;
    private bool _isOwner;
    private bool _appBarRegistered;
    private bool _reserved;
    private bool _shellHookRegistered;
    private PixelRect _strip;
    private bool? _useDarkInk;
    private TopBarAdaptivePalette? _palette;
    private TopBarSystemFacts? _facts;
    private WeatherSnapshot? _weather;
    private CancellationTokenSource? _weatherCancellation;
    private string? _clockText;
    private TrayPanelWindow? _trayPanel;
    private TopBarSearchWindow? _searchWindow;
    private NonActivatingPopupMenu? _menu;
    private long? _revealZoneEnteredTick;
    private bool _hiddenUnderWindow;

    internal TopBarWindow(
        TopBarState state,
        DesktopStyleState style,
        ITopBarEnvironment environment,
        IPerformanceSamplingService sampler,
        bool isPrimary,
        SurfaceMonitorSelection target,
        bool activateWindow)
    {
        _state = state;
        _style = style;
        _environment = environment;
        _sampler = sampler;
        _isOwner = isPrimary;
        _target = target;
        _activateWindow = activateWindow;
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowActivated = activateWindow;

        _clockTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _clockTimer.Tick += (_, _) => RefreshClock();
        _clockTimer.Tick += (_, _) => RefreshInk();
        _factsTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = FactsInterval };
        _factsTimer.Tick += (_, _) => PollSystemFacts(share: true);
        _weatherTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = WeatherInterval };
        _weatherTimer.Tick += (_, _) => _ = RefreshWeatherAsync();
        _revealTimer = new DispatcherTimer(DispatcherPriority.Input) { Interval = RevealInterval };
        _revealTimer.Tick += (_, _) => UpdateOverlapReveal();

        _sampler.Sampled += OnPerformanceSampled;
        _environment.PeripheralBatteryChanged += RenderPeripheralModule;
        Loaded += OnLoaded;
    }

    /// <summary>Top of the bottom dock on a monitor, so flyouts stop above it; null when there is none.</summary>
    internal Func<MonitorSnapshot, int?>? ResolveBottomDockTop { get; set; }

    /// <summary>Set by the host: closes the other bars' popups, then calls <see cref="TriggerOwnedSearch"/>.</summary>
    internal Action? SearchRequested { get; set; }

    /// <summary>The launcher's entries for the search popup; set by App through the host.</summary>
    internal Func<Task<LauncherPanelSnapshot>>? ReadLauncherSnapshot { get; set; }

    /// <summary>Opens a launcher entry picked in the search popup.</summary>
    internal Action<LauncherPanelEntry>? OpenLauncherEntry { get; set; }

    /// <summary>Whether the search popup asks Everything for files.</summary>
    internal Func<bool>? IsEverythingEnabled { get; set; }

    /// <summary>The processes asking for attention (the dock's), whose icons the tray panel highlights.</summary>
    internal Func<IReadOnlySet<uint>>? ReadAttentionProcessIds { get; set; }

    /// <summary>What counts as in front: the host maps a bar's open tray panel to that bar.</summary>
    internal Func<nint, nint>? ResolveForeground { get; set; }

    /// <summary>Explorer's hidden-icons overflow for the tray panel; null before Windows 11.</summary>
    internal TrayOverflowController? TrayOverflow { get; set; }

    /// <summary>The todo lists the summary counts.</summary>
    internal Func<IEnumerable<TodoWidgetState>>? ReadTodoWidgets { get; set; }

    /// <summary>The weather for the saved city, from the shared fetcher.</summary>
    internal Func<CancellationToken, Task<WeatherSnapshot>>? ReadWeather { get; set; }

    internal event Action? EnvironmentChanged;
    internal event Action? ExplorerNotified;
    internal event Action? ShellRecovered;
    internal event Action<TopBarSystemFacts>? SystemFactsChanged;
    internal event Action? InputMethodChanged;
    internal event Action<int, nint>? ShellEventReceived;

    internal nint ActiveMonitorHandle => _target.Monitor.MonitorHandle;

    internal IEnumerable<nint> ActiveDesktopHandles()
    {
        if (_handle != 0 && IsVisible && !_hiddenUnderWindow) yield return _handle;
    }

    internal void ApplyScreenTarget(SurfaceMonitorSelection target)
    {
        _target = target;
        PlaceAndReserve();
    }

    internal int? GetReservedBottomForMonitor(MonitorSnapshot monitor) =>
        _reserved && monitor.MonitorHandle == _target.Monitor.MonitorHandle ? _strip.Bottom : null;

    internal void SetDesktopShown(bool shown, nint cardSlot, bool topmost)
    {
        if (_handle == 0) return;
        // While the desktop is shown the bar goes into the cards' layer so it stays above it;
        // afterwards it is the topmost strip again.
        var insertAfter = shown ? cardSlot : NativeMethods.HwndTopmost;
        NativeMethods.SetWindowPos(_handle, insertAfter, 0, 0, 0, 0,
            NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
        Topmost = !shown || topmost;
    }

    /// <summary>
    /// The owner polls the system facts, listens to the shell hook and keeps the search popup;
    /// the other bars take the facts it shares.
    /// </summary>
    internal void SetGlobalEventOwner(bool owner)
    {
        _isOwner = owner;
        if (owner)
        {
            RegisterShellHook();
            _factsTimer.Start();
            PollSystemFacts(share: true);
        }
        else
        {
            _factsTimer.Stop();
            if (_shellHookRegistered && _handle != 0) DeregisterShellHookWindow(_handle);
            _shellHookRegistered = false;
        }
    }

    internal bool ProbeSearchHotkey(string text)
    {
        if (_handle == 0 || TopBarSearchRules.ParseHotkey(text) is not { } binding) return false;
        var free = TopBarNativeMethods.RegisterHotKey(_handle, ProbeHotkeyId, binding.Modifiers | TopBarNativeMethods.MOD_NOREPEAT, binding.VirtualKey);
        if (free) TopBarNativeMethods.UnregisterHotKey(_handle, ProbeHotkeyId);
        return free;
    }

    internal void RefreshAppearance()
    {
        var glass = DesktopStyleRules.TopBar(_style, _state);
        _palette = BarAdaptiveInkRules.ResolveTopBarPalette(glass, hasAcrylicBackdrop: false, SampleBackdrop(glass.Surface), _useDarkInk);
        _useDarkInk = _palette.UseDarkInk;
        BarSurface.Background = Brush(glass.Surface);
        BarSurface.BorderBrush = Brush(_palette.Border);
        Resources["BarInk"] = Brush(_palette.Foreground);
        Resources["BarSoftInk"] = Brush(_palette.SecondaryForeground);
        Resources["BarHover"] = Brush(_palette.IconButtonHover);
        Resources["BarPressed"] = Brush(_palette.IconButtonPressed);
        _searchWindow?.ApplyLook(SearchLook());
    }

    /// <summary>
    /// A translucent bar samples its backdrop again each second; the look is redone only when the
    /// ink flips. Without a sample (the bar out of sight) the ink is kept as it was.
    /// </summary>
    private void RefreshInk()
    {
        var glass = DesktopStyleRules.TopBar(_style, _state);
        if (_useDarkInk is not { } useDarkInk || SampleBackdrop(glass.Surface) is not { } backdrop) return;
        if (BarAdaptiveInkRules.ResolveTopBarPalette(glass, hasAcrylicBackdrop: false, backdrop, useDarkInk).UseDarkInk != useDarkInk)
            RefreshAppearance();
    }

    /// <summary>
    /// What lies under a translucent bar: a row just above its bottom border (under the buttons),
    /// taken in thirds from the screen and freed of the bar's own surface; the median third wins.
    /// Null while the surface hides the backdrop or the bar is not on screen.
    /// </summary>
    private ColorContrastRules.SrgbColor? SampleBackdrop(string surface)
    {
        if (!BarAdaptiveInkRules.NeedsBackdropSampling(surface) || _handle == 0 || !IsVisible || _hiddenUnderWindow || !_strip.HasArea)
            return null;
        var third = _strip.Width / 3;
        // 3 DIP up, so the 1 DIP border (3 pixels at 300%) stays below the row at any scale.
        var row = _strip.Bottom - (int)Math.Ceiling(3 * (_target.Monitor.Dpi > 0 ? _target.Monitor.Dpi / 96.0 : 1));
        var samples = WindowBackdropCaptureService.CaptureStripColors(
            new BackdropSampleStrip(_strip.Left, row, third, 1),
            new BackdropSampleStrip(_strip.Left + third, row, third, 1),
            new BackdropSampleStrip(_strip.Left + 2 * third, row, _strip.Width - 2 * third, 1));
        return BarAdaptiveInkRules.PickRepresentativeBackdropColor(
            samples.Select(observed => BarAdaptiveInkRules.UncompositeOverSurface(observed, surface)).ToArray());
    }

    internal void RefreshClock()
    {
        var now = DateTime.Now;
        var text = TopBarModuleRules.FormatClock(now, use24HourClock: true, showDate: true, showLunarDate: true);
        if (text == _clockText) return;
        _clockText = text;
        // The rule ends with the time; the date before it (with the lunar day) is shown softer.
        var time = TopBarModuleRules.FormatClock(now, use24HourClock: true, showDate: false);
        DateText.Text = text[..^time.Length].TrimEnd();
        TimeText.Text = time;
        // The summary's next timed item moves on with the clock, once a minute.
        RefreshTodoSummary();
    }

    internal void RefreshTodoSummary()
    {
        var widgets = ReadTodoWidgets?.Invoke()?.ToArray() ?? [];
        var count = TopBarModuleRules.CountIncompleteTodosToday(widgets);
        TodoButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        TodoText.Text = count.ToString();
        var next = TopBarModuleRules.NextTimedTodoToday(widgets.SelectMany(widget => widget.Items), DateTime.Now);
        TodoButton.ToolTip = next is { DeadlineTime: { } time }
            ? $"今日待办：{count} 项\n下一项 {time:HH\\:mm} {next.Text}"
            : $"今日待办：{count} 项";
    }

    internal void RenderPeripheralModule()
    {
        var snapshot = _environment.ReadPeripheralBattery();
        var shown = TopBarModuleRules.ShownPeripherals(snapshot);
        PeripheralItems.Children.Clear();
        foreach (var device in shown)
        {
            PeripheralItems.Children.Add(new TextBlock
            {
                Text = $"{device.Name} {TopBarModuleRules.FormatPeripheralPercent(device.Percent)}",
                Margin = new Thickness(PeripheralItems.Children.Count == 0 ? 0 : 8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        PeripheralButton.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PeripheralButton.ToolTip = TopBarModuleRules.FormatPeripheralBatteryTooltip(snapshot);
    }

    /// <summary>Asks for the weather again, e.g. after the saved city changed.</summary>
    internal void RefreshWeather() => _ = RefreshWeatherAsync();

    internal void RefreshInputMethod()
    {
        var (layout, conversionMode) = _environment.ReadInputMethod();
        InputMethodText.Text = TopBarModuleRules.DescribeInputMethod(layout, conversionMode);
        InputMethodButton.ToolTip = _environment.ReadInputMethodOptions().FirstOrDefault(option => option.IsActive)?.DisplayName ?? "输入法";
    }

    internal void ApplySharedSystemFacts(TopBarSystemFacts facts)
    {
        _facts = facts;
        RenderSystemFacts();
    }

    /// <summary>A window coming to the front or a layout switch changes the foreground input method.</summary>
    internal void HandleShellEvent(int shellEvent, nint handle)
    {
        if (shellEvent is ShellWindowActivated or ShellRudeAppActivated or ShellLanguage)
            RefreshInputMethod();
        if (shellEvent is ShellWindowActivated or ShellRudeAppActivated)
            NudgeBelowStrip(handle);
    }

    /// <summary>
    /// A window that fills the screen and covers the reserved strip is moved (and if need be
    /// shortened) to start below it, as <see cref="TopBarReserveRules.ComputeNudgedWindowRect"/> decides.
    /// </summary>
    private void NudgeBelowStrip(nint window)
    {
        if (!_reserved
            || NativeMethods.GetWindowThreadProcessId(window, out var processId) == 0 || processId == (uint)Environment.ProcessId
            || !DockNativeMethods.GetWindowRect(window, out var rect)) return;
        var windowRect = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        var visible = DockNativeMethods.DwmGetWindowAttribute(window, DockNativeMethods.DwmwaExtendedFrameBounds, out var frame,
                Marshal.SizeOf<DockNativeMethods.NativeRect>()) == DockNativeMethods.SOk
            ? new PixelRect(frame.Left, frame.Top, frame.Right, frame.Bottom)
            : windowRect;
        var style = (long)NativeMethods.GetWindowLongPtr(window, NativeMethods.GWL_STYLE);
        var exStyle = NativeMethods.GetExStyleOf(window);
        var moved = TopBarReserveRules.ComputeNudgedWindowRect(
            visible,
            windowRect,
            _strip,
            DockAppBarController.GetLiveWorkingArea(_target.Monitor) ?? _target.Monitor.WorkingArea,
            isMaximized: DockNativeMethods.IsZoomed(window),
            isFullScreen: DockVacateRules.CoversMonitor(visible, _target.Monitor.Bounds),
            isTopmost: (exStyle & NativeMethods.WsExTopMost) != 0,
            isToolOrPopup: (exStyle & NativeMethods.WsExToolWindow) != 0 || (style & NativeMethods.WsPopup) != 0,
            hasOwner: NativeMethods.GetWindow(window, NativeMethods.GwOwner) != 0,
            hasCaption: (style & NativeMethods.WsCaption) == NativeMethods.WsCaption);
        // Posted to the window's own thread, so a window that stops answering cannot hold the bar.
        if (moved is { } next)
            NativeMethods.SetWindowPos(window, 0, next.Left, next.Top, next.Width, next.Height,
                NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder | SwpAsyncWindowPos);
    }

    internal void TriggerOwnedSearch()
    {
        if (_searchWindow is not null)
        {
            CloseSearchPopup();
            return;
        }

        var anchor = ScreenPixelsOf(SearchButton);
        _searchWindow = new TopBarSearchWindow(
            SearchLook(),
            TopBarSearchRowRules.ResolveEngine(_state.SearchEngineKey, _state.SearchCustomUrlTemplate),
            (int)anchor.Left,
            _strip.Bottom,
            _target.Monitor,
            IsEverythingEnabled?.Invoke() ?? false,
            ReadLauncherSnapshot,
            OpenLauncherEntry);
        _searchWindow.Closed += (sender, _) =>
        {
            if (ReferenceEquals(sender, _searchWindow)) _searchWindow = null;
        };
        _searchWindow.Show();
    }

    internal void CloseSearchPopup()
    {
        var search = _searchWindow;
        _searchWindow = null;
        search?.RequestClose();
    }

    /// <summary>
    /// Opens the tray panel under the tray button; one panel at a time. The app's processes the
    /// dock could not reach through their tray icon are marked in it.
    /// </summary>
    internal bool TryOpenTrayForApplication(IReadOnlySet<uint>? focusedProcessIds = null)
    {
        if (_handle == 0 || !IsVisible) return false;
        if (_trayPanel is not null)
        {
            if (focusedProcessIds is not null) _trayPanel.SetFocusedAttentionProcessIds(focusedProcessIds);
            _trayPanel.Activate();
            return true;
        }

        var overflow = TrayOverflow;
        var panel = new TrayPanelWindow(anchored: true, activateApp: TrayPanelWindow.ActivateTrayAppAsync)
        {
            OpenWindowsTray = overflow is null ? null : overflow.OpenForTrayPanel,
            LoadHiddenIconsAsync = overflow is null ? null : overflow.LoadHiddenIconsAsync,
            ReadAttentionProcessIds = ReadAttentionProcessIds
        };
        var button = ScreenPixelsOf(TrayButton);
        var fromDevice = _source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var right = fromDevice.Transform(new Point(button.Right, _strip.Bottom));
        var host = TopBarReserveRules.ResolveBottomHostArea(
            DockAppBarController.GetLiveWorkingArea(_target.Monitor) ?? _target.Monitor.WorkingArea,
            ResolveBottomDockTop?.Invoke(_target.Monitor));
        var hostBottom = fromDevice.Transform(new Point(0, host.Bottom));
        panel.Left = Math.Max(fromDevice.Transform(new Point(_strip.Left, 0)).X, right.X - panel.Width);
        panel.Top = right.Y;
        panel.MaxHeight = Math.Max(120, hostBottom.Y - right.Y);
        panel.Closed += (sender, _) =>
        {
            if (ReferenceEquals(sender, _trayPanel)) _trayPanel = null;
        };
        panel.Deactivated += (_, _) => Dispatcher.BeginInvoke(() => CloseTrayPanelOnLeave(panel), DispatcherPriority.ContextIdle);
        panel.HiddenIconsLoadFinished += () => CloseTrayPanelOnLeave(panel);
        if (focusedProcessIds is not null) panel.SetFocusedAttentionProcessIds(focusedProcessIds);
        _trayPanel = panel;
        panel.Show();
        panel.Activate();
        return true;
    }

    /// <summary>
    /// The panel closes once the foreground has left it, unless a context menu request or the
    /// hidden-icons load holds it; the end of that load checks again.
    /// </summary>
    private void CloseTrayPanelOnLeave(TrayPanelWindow panel)
    {
        if (!ReferenceEquals(panel, _trayPanel) || panel.IsActive
            || panel.IsRequestingContextMenu || panel.IsLoadingHiddenIcons) return;
        var foreground = DockNativeMethods.GetForegroundWindow();
        if ((ResolveForeground?.Invoke(foreground) ?? foreground) == _handle) return;
        panel.Close();
    }

    /// <summary>The tray panel counts as this bar when the caller asks what is in front.</summary>
    internal nint ResolveTrayPanelForeground(nint current)
    {
        if (_trayPanel is null || current == 0) return current;
        var panel = new WindowInteropHelper(_trayPanel).Handle;
        return panel != 0 && current == panel ? _handle : current;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _handle = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(_handle);
        _source?.AddHook(WndProc);
        // A tool window stays out of Alt+Tab; clicks on the bar leave the foreground window alone.
        var exStyle = NativeMethods.GetExStyleOf(_handle) | NativeMethods.WsExToolWindow | (_activateWindow ? 0 : NativeMethods.WsExNoActivate);
        NativeMethods.SetWindowLongPtr(_handle, NativeMethods.GWL_EXSTYLE, (nint)exStyle);
        RefreshAppearance();
        PlaceAndReserve();
        if (_isOwner) SetGlobalEventOwner(true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PlaceAndReserve();
        RefreshClock();
        RefreshTodoSummary();
        RefreshInputMethod();
        RenderPeripheralModule();
        RenderPerformance(_sampler.Current);
        PollSystemFacts(share: false);
        _clockTimer.Start();
        _weatherTimer.Start();
        _ = RefreshWeatherAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        _clockTimer.Stop();
        _factsTimer.Stop();
        _weatherTimer.Stop();
        _revealTimer.Stop();
        _weatherCancellation?.Cancel();
        _sampler.Sampled -= OnPerformanceSampled;
        _environment.PeripheralBatteryChanged -= RenderPeripheralModule;
        _menu = null;
        CloseSearchPopup();
        _trayPanel?.Close();
        if (_handle != 0)
        {
            if (_shellHookRegistered) DeregisterShellHookWindow(_handle);
            ReleaseStrip();
        }

        _source?.RemoveHook(WndProc);
        base.OnClosed(e);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        var message = (uint)msg;
        if (message == AppBarCallbackMessage)
        {
            // Explorer moved the app bars or a full-screen app came or went.
            if ((int)wParam == AppBarNotifyPosChanged) PlaceAndReserve();
            if ((int)wParam is AppBarNotifyPosChanged or AppBarNotifyFullScreenApp) ExplorerNotified?.Invoke();
        }
        else if (message == TaskbarCreatedMessage)
        {
            // Explorer restarted: its app-bar list and shell hooks are gone.
            _appBarRegistered = false;
            _reserved = false;
            PlaceAndReserve();
            if (_isOwner)
            {
                _shellHookRegistered = false;
                RegisterShellHook();
                ShellRecovered?.Invoke();
            }
        }
        else if (message == ShellHookMessage && _isOwner)
        {
            HandleShellEvent((int)wParam, lParam);
            ShellEventReceived?.Invoke((int)wParam, lParam);
        }
        else if (message == WmDpiChanged)
        {
            // Posted, so the host places the bar again after WPF has applied the new DPI.
            Dispatcher.BeginInvoke(() => EnvironmentChanged?.Invoke(), DispatcherPriority.Background);
        }
        else if (message == NativeMethods.WmMouseActivate && !_activateWindow)
        {
            handled = true;
            return NativeMethods.MaNoActivate;
        }

        return 0;
    }

    private const uint WmDpiChanged = 0x02E0;

    private void RegisterShellHook()
    {
        if (_handle == 0 || _shellHookRegistered) return;
        _shellHookRegistered = RegisterShellHookWindow(_handle);
    }

    /// <summary>The screen's choice; the host opens no bar where it is Hidden.</summary>
    private TopBarVisibilityMode VisibilityMode =>
        _target.Preferences?.TopBarVisibilityMode ?? TopBarVisibilityMode.AlwaysVisible;

    /// <summary>
    /// Holds the strip (the screen's height, else <see cref="BarHeight"/>) as a top app bar while
    /// the bar is AlwaysVisible and the top edge is free (or already ours); otherwise the bar sits
    /// unreserved at the top of what the native taskbar leaves.
    /// </summary>
    private void PlaceAndReserve()
    {
        if (_handle == 0) return;
        var monitor = _target.Monitor;
        var height = (int)Math.Round((_target.Preferences?.TopBarHeight ?? BarHeight) * (monitor.Dpi > 0 ? monitor.Dpi / 96.0 : 1));
        var live = DockAppBarController.GetLiveWorkingArea(monitor) ?? monitor.WorkingArea;
        // A native taskbar on the top edge (an auto-hidden one too) keeps that edge for itself.
        var nativeTopEdgeOccupied = TaskbarEdgeGuard.AvoidNativeTaskbar(monitor.Bounds, monitor.Bounds).Top > monitor.Bounds.Top;
        PixelRect strip;
        if (TopBarReserveRules.ShouldReserve(VisibilityMode == TopBarVisibilityMode.AlwaysVisible, _reserved, monitor.Bounds, live, nativeTopEdgeOccupied))
        {
            strip = ReserveStrip(monitor.Bounds, height);
        }
        else
        {
            var released = _appBarRegistered;
            ReleaseStrip();
            // A strip just given up (AutoHide, or a native taskbar now on top) no longer holds
            // the work area down.
            if (released) live = DockAppBarController.GetLiveWorkingArea(monitor) ?? monitor.WorkingArea;
            var host = TopBarReserveRules.ResolveUnreservedHostArea(monitor.Bounds, live);
            strip = new PixelRect(host.Left, host.Top, host.Right, host.Top + height);
        }

        _strip = strip;
        // Only an unreserved bar can be covered by a window (or auto-hide); it then waits for the
        // pointer.
        if (_reserved)
        {
            _revealTimer.Stop();
            SetHiddenUnderWindow(false);
        }
        else
        {
            _revealTimer.Start();
        }

        // The z-order stays with Topmost and SetDesktopShown.
        NativeMethods.SetWindowPos(_handle, 0, strip.Left, strip.Top, strip.Width, strip.Height,
            NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
    }

    private PixelRect ReserveStrip(PixelRect bounds, int height, bool again = false)
    {
        var data = AppBarData();
        if (!_appBarRegistered)
        {
            data.CallbackMessage = AppBarCallbackMessage;
            // FALSE also means the bar was registered already; either way it is removed at close.
            TaskbarNativeMethods.SHAppBarMessage(AppBarNew, ref data);
            _appBarRegistered = true;
        }

        data.Edge = AppBarEdgeTop;
        data.Bounds = new DockNativeMethods.NativeRect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Top + height };
        // Explorer may move the proposed rect down below another top bar; the height is kept.
        TaskbarNativeMethods.SHAppBarMessage(AppBarQueryPos, ref data);
        data.Bounds.Bottom = data.Bounds.Top + height;
        var strip = new PixelRect(data.Bounds.Left, data.Bounds.Top, data.Bounds.Right, data.Bounds.Bottom);
        // An unchanged strip is not set again: every SETPOS notifies the other app bars, and the
        // bars on other screens would answer each other without end.
        if (_reserved && strip == _strip && !again) return strip;
        TaskbarNativeMethods.SHAppBarMessage(AppBarSetPos, ref data);
        _reserved = true;
        var granted = new PixelRect(data.Bounds.Left, data.Bounds.Top, data.Bounds.Right, data.Bounds.Bottom);
        // Explorer does not always clear the strip (it may keep the old work area or hand out a
        // strip below the top); the strip is then asked for once more.
        var live = DockAppBarController.GetLiveWorkingArea(_target.Monitor) ?? _target.Monitor.WorkingArea;
        if (!again && (!TopBarReserveRules.IsStripAnchoredAtTop(granted, bounds) || !TopBarReserveRules.IsWorkAreaReserved(live, granted)))
            return ReserveStrip(bounds, height, again: true);
        return granted;
    }

    private void ReleaseStrip()
    {
        if (!_appBarRegistered) return;
        var data = AppBarData();
        TaskbarNativeMethods.SHAppBarMessage(AppBarRemove, ref data);
        _appBarRegistered = false;
        _reserved = false;
    }

    /// <summary>
    /// An unreserved bar steps aside while the foreground window covers it (an AutoHide bar
    /// always), comes back when the pointer rests at the top edge (outside the window's caption
    /// buttons), and steps aside again once the pointer leaves it.
    /// </summary>
    private void UpdateOverlapReveal()
    {
        var foreground = DockNativeMethods.GetForegroundWindow();
        var covering = false;
        var foregroundBounds = default(PixelRect);
        if (foreground != 0
            && NativeMethods.GetWindowThreadProcessId(foreground, out var processId) != 0
            && processId != (uint)Environment.ProcessId
            && !ShellSurfaceWindows.IsShellSurface(ShellSurfaceNativeMethods.ClassNameOf(foreground))
            && DockNativeMethods.GetWindowRect(foreground, out var rect))
        {
            foregroundBounds = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
            covering = TopBarReserveRules.IsWindowCoveringReservedBar(foregroundBounds, _strip);
        }

        if (!(covering || VisibilityMode == TopBarVisibilityMode.AutoHide) || _menu is { IsOpen: true } || _trayPanel is not null || _searchWindow is not null)
        {
            _revealZoneEnteredTick = null;
            SetHiddenUnderWindow(false);
            return;
        }

        if (!DockNativeMethods.GetCursorPos(out var cursor)) return;
        if (!_hiddenUnderWindow)
        {
            if (!TopBarRevealRules.IsPointerOverBar(cursor.X, cursor.Y, true, _strip)) SetHiddenUnderWindow(true);
            return;
        }

        var scale = _target.Monitor.Dpi > 0 ? _target.Monitor.Dpi / 96.0 : 1;
        var exclusion = TopBarRevealRules.ComputeCaptionButtonExclusion(
            foregroundBounds, _strip, (int)Math.Round(TopBarRevealRules.CaptionButtonsExclusionDip * scale));
        var inZone = TopBarRevealRules.IsInRevealZone(cursor.X, cursor.Y, _strip, RevealDepthPixels, exclusion);
        if (TopBarRevealRules.ShouldTriggerRevealAfterDwell(
                inZone,
                overlapIsMaximizedOrCovering: covering,
                isCurrentlyShown: false,
                ref _revealZoneEnteredTick,
                TopBarNativeMethods.IsKeyCurrentlyDown(TopBarNativeMethods.VkLButton),
                Environment.TickCount64))
        {
            _revealZoneEnteredTick = null;
            SetHiddenUnderWindow(false);
        }
    }

    private void SetHiddenUnderWindow(bool hidden)
    {
        if (_hiddenUnderWindow == hidden) return;
        _hiddenUnderWindow = hidden;
        // Made fully clear rather than hidden: clicks pass through a layered window's clear
        // pixels, and the window keeps its handle and place.
        Opacity = hidden ? 0 : 1;
        IsHitTestVisible = !hidden;
    }

    private TaskbarNativeMethods.AppBarData AppBarData() =>
        new() { Size = (uint)Marshal.SizeOf<TaskbarNativeMethods.AppBarData>(), Window = _handle };

    private void PollSystemFacts(bool share)
    {
        var facts = new TopBarSystemFacts(_environment.ReadBattery(), _environment.ReadNetwork(), _environment.ReadAudio());
        _facts = facts;
        RenderSystemFacts();
        RenderPeripheralModule();
        if (share) SystemFactsChanged?.Invoke(facts);
    }

    private void RenderSystemFacts()
    {
        if (_facts is not { } facts) return;

        // Battery: shown only for a system battery with a real percentage.
        if (facts.Battery is { } battery && TopBarModuleRules.IsBatteryPercentKnown(battery.Percent))
        {
            BatteryButton.Visibility = Visibility.Visible;
            var charging = battery.Status == TopBarBatteryStatus.Charging;
            BatteryGlyph.Text = ((char)((charging ? 0xEBAB : 0xEBA0) + Math.Clamp(battery.Percent / 10, 0, 10))).ToString();
            BatteryText.Text = TopBarModuleRules.FormatBatteryLabel(battery.Percent);
            BatteryButton.ToolTip = TopBarModuleRules.FormatBatteryTooltip(battery.Percent, battery.Status) + "\n"
                + TopBarControlRules.FormatBatteryHeadline(battery.Status, battery.Percent, battery.IsPowerSaver) + "\n"
                + TopBarControlRules.FormatBatteryRemaining(battery.Status, battery.Percent, battery.RemainingSeconds, battery.IsPowerSaver)
                + (battery.PowerModeSupported ? "\n电源模式：" + TopBarControlRules.PowerModeLabel(battery.PowerMode) : string.Empty)
                + (battery.BrightnessSupported ? $"\n亮度：{battery.BrightnessPercent}%" : string.Empty);
        }
        else
        {
            BatteryButton.Visibility = Visibility.Collapsed;
        }

        // Network: the labelled adapter, with the Wi-Fi name and signal bars.
        var network = facts.Network;
        var status = TopBarModuleRules.DescribeNetwork(network.IsConnected, network.IsWireless, network.CurrentSsid, network.SignalQuality, showWifiName: true);
        NetworkGlyph.Text = !status.Connected ? "\uF384"
            : !status.IsWireless ? "\uE839"
            : TopBarModuleRules.WifiSignalBars(status.SignalQuality) switch { 1 => "\uE872", 2 => "\uE873", 3 => "\uE874", _ => "\uE701" };
        NetworkText.Text = TopBarModuleRules.FormatNetworkLabel(status, showWifiName: true);
        var details = new List<string> { status.Tooltip };
        if (TopBarControlRules.FormatLinkSpeed(network.LinkSpeedBitsPerSecond) is { } speed) details.Add("速率：" + speed);
        if (network.Ipv4Address is { } address) details.Add("IPv4：" + address);
        NetworkButton.ToolTip = string.Join("\n", details);

        // Volume: the default endpoint, with the output devices and its sessions listed in the tooltip.
        var audio = facts.Audio;
        VolumeButton.Visibility = audio.Available ? Visibility.Visible : Visibility.Collapsed;
        VolumeGlyph.Text = audio.MasterMuted ? "\uE74F" : audio.MasterPercent switch { 0 => "\uE992", < 34 => "\uE993", < 67 => "\uE994", _ => "\uE995" };
        VolumeText.Text = TopBarModuleRules.FormatVolumeLabel(audio.MasterPercent, audio.MasterMuted);
        VolumeButton.ToolTip = string.Join("\n",
            new[] { TopBarModuleRules.FormatVolumeTooltip(audio.MasterPercent, audio.MasterMuted) }
                .Concat(audio.Devices.Select(device => $"输出：{device.Name}{(device.IsDefault ? "（当前）" : string.Empty)}"))
                .Concat(audio.Sessions.Select(session =>
                    $"{session.DisplayName}：{(session.IsMuted ? "静音" : session.VolumePercent + "%")}")));
    }

    private void OnPerformanceSampled(PerformanceSnapshot snapshot) => RenderPerformance(snapshot);

    private void RenderPerformance(PerformanceSnapshot? snapshot)
    {
        PerformanceText.Text = TopBarModuleRules.FormatPerformanceLabel(snapshot);
        PerformanceButton.ToolTip = TopBarModuleRules.FormatPerformanceTooltip(snapshot);
    }

    private async Task RefreshWeatherAsync()
    {
        if (ReadWeather is null) return;
        _weatherCancellation?.Cancel();
        var cancellation = _weatherCancellation = new CancellationTokenSource();
        try
        {
            _weather = await ReadWeather(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        WeatherButton.Visibility = Visibility.Visible;
        WeatherText.Text = TopBarModuleRules.FormatWeatherLabel(_weather);
        WeatherIcon.Data = Geometry.Parse(WeatherIconRules.GetPathData(_weather.Condition));
        WeatherButton.ToolTip = _weather.City is { } city ? $"{city}\n{_weather.Condition}" : _weather.Condition;
    }

    private void OnSearchClick(object sender, RoutedEventArgs e) => SearchRequested?.Invoke();

    private void OnTrayClick(object sender, RoutedEventArgs e)
    {
        if (_trayPanel is not null) _trayPanel.Close();
        else TryOpenTrayForApplication();
    }

    private void OnPerformanceClick(object sender, RoutedEventArgs e) =>
        _ = ShellLauncher.StartAsync(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true });

    private void OnVolumeClick(object sender, RoutedEventArgs e)
    {
        if (_facts is not { Audio.Available: true } facts) return;
        _environment.SetMasterMuted(!facts.Audio.MasterMuted);
        PollSystemFacts(share: true);
    }

    private void OnVolumeWheel(object sender, MouseWheelEventArgs e)
    {
        if (_facts is not { Audio.Available: true } facts) return;
        _environment.SetMasterVolume(TopBarControlRules.AdjustVolumeByWheelDelta(facts.Audio.MasterPercent, e.Delta));
        e.Handled = true;
        PollSystemFacts(share: true);
    }

    /// <summary>
    /// The visible Wi-Fi networks; a saved one is joined through its profile, one without a profile
    /// opens the Wi-Fi page, and a list Windows withholds opens the location privacy page.
    /// </summary>
    private void OnNetworkClick(object sender, RoutedEventArgs e)
    {
        if (_facts is not { } facts || !facts.Network.HasWifiInterface) return;
        var menu = NewMenu(NetworkButton);
        if (facts.Network.WifiListAccessDenied)
            menu.AddItem("无法读取 WLAN 列表（请在系统设置中允许位置访问）", () => ShellSurfaceService.OpenSystemSettings("ms-settings:privacy-location"));
        foreach (var network in facts.Network.AvailableNetworks)
        {
            var marks = network.IsConnected ? "（已连接）" : network.IsSaved ? "（已保存）" : string.Empty;
            var secured = network.IsSecured ? " · 加密" : string.Empty;
            var header = $"{network.Ssid}{secured}  {network.SignalQuality}%{marks}";
            if (network is { IsSaved: true, IsConnected: false, ProfileName: { } profile })
            {
                menu.AddItem(header, () =>
                {
                    var start = new ProcessStartInfo("netsh") { CreateNoWindow = true, UseShellExecute = false };
                    foreach (var argument in new[] { "wlan", "connect", "name=" + profile }) start.ArgumentList.Add(argument);
                    _ = ShellLauncher.StartAsync(start);
                });
            }
            else if (!network.IsSaved)
            {
                menu.AddItem(header, () => ShellSurfaceService.OpenSystemSettings("ms-settings:network-wifi"));
            }
            else
            {
                menu.AddItem(header, () => { });
            }
        }

        menu.IsOpen = true;
    }

    private void OnInputMethodClick(object sender, RoutedEventArgs e)
    {
        var menu = NewMenu(InputMethodButton);
        foreach (var option in _environment.ReadInputMethodOptions())
        {
            menu.AddItem($"{option.LanguageTag}  {option.DisplayName}{(option.IsActive ? "（当前）" : string.Empty)}", () =>
            {
                _environment.SelectInputMethod(option);
                // The layout switches once the foreground window has handled the request.
                Dispatcher.BeginInvoke(() =>
                {
                    RefreshInputMethod();
                    InputMethodChanged?.Invoke();
                }, DispatcherPriority.Background);
            });
        }

        menu.IsOpen = true;
    }

    private NonActivatingPopupMenu NewMenu(UIElement target)
    {
        if (_menu is not null) _menu.IsOpen = false;
        _menu = new NonActivatingPopupMenu(target, PlacementMode.Bottom, darkSurface: _palette is { Flyout.UseDarkInk: false });
        return _menu;
    }

    private TopBarSearchLook SearchLook() =>
        TopBarSearchLook.FromPalette(TopBarSearchLookRules.ResolveForTopBar(_style, _state));

    /// <summary>An element's bounds in screen pixels.</summary>
    private static Rect ScreenPixelsOf(FrameworkElement element)
    {
        var topLeft = element.PointToScreen(new Point(0, 0));
        var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
        return new Rect(topLeft, bottomRight);
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
