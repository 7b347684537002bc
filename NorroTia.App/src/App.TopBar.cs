using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.TopBar;
using NorroTia.App.Tray;
using NorroTia.Core.Services;
using System.Windows.Threading;

namespace NorroTia.App;

/// <summary>The top bar: one per screen, with the Windows facts, the sampler and the weather.</summary>
public partial class App
{
    private TopBarHost? _topBar;
    private TopBarEnvironment? _topBarEnvironment;
    private PerformanceSamplingService? _performanceSampler;

    /// <summary>The one weather fetcher, shared by the top bar and the information widget.</summary>
    internal OpenMeteoWeatherService Weather { get; } = new();

    /// <summary>Creates the bars from the saved state; runs after the full-screen and desktop watchers exist.</summary>
    private void StartTopBar()
    {
        _topBarEnvironment = new TopBarEnvironment(() => _state.TopBar.BatteryHubPath);
        _performanceSampler = new PerformanceSamplingService();
        _topBar = new TopBarHost(_state.TopBar, _state.Style, _topBarEnvironment, _performanceSampler, message => StartupLog.Write(message))
        {
            // Per-screen choices count only while multi-screen is on; otherwise one bar follows
            // TopBarState.MonitorKey.
            ReadScreenPreferences = () => _state.MultiScreen is { IsEnabled: true } multiScreen ? multiScreen.SurfacePreferences : null,
            ReadTodoWidgets = () => _state.TodoWidgets,
            ResolveBottomDockTop = ResolveDockTop,
            ReadAttentionProcessIds = ReadDockAttentionProcessIds,
            ReadLauncherSnapshot = ReadLauncherSnapshotAsync,
            OpenLauncherEntry = entry => OpenLauncherEntry(entry, locate: false),
            IsEverythingEnabled = () => _state.LauncherPreferences.UseEverything,
            ReadWeather = cancellationToken => Weather.GetAsync(_state.WeatherCity, cancellationToken)
        };
        _topBar.ShellRecovered += OnTopBarShellRecovered;
        _topBar.AvailabilityChanged += UpdateSamplingMode;
        _topBar.ExplorerNotified += () => _fullScreen?.RefreshNow();
        if (_fullScreen is { } fullScreen)
            fullScreen.Changed += () => _topBar?.SetSuppressed(fullScreen.IsTrueFullScreenInFront);
        if (_desktopSurface is { } desktop)
            desktop.Changed += () => _topBar?.SetDesktopShown(
                desktop.IsDesktopShown,
                desktop.IsTopmostLayerRequired ? DockNativeMethods.HwndTopmost : DockNativeMethods.HwndTop,
                desktop.IsTopmostLayerRequired);
        _topBar.Apply();
        // The tray is read once in the background after start, so a bar's first tray panel shows
        // the cached icons at once.
        if (_topBar.HasWindow)
            Dispatcher.BeginInvoke(() => _ = TrayReader.WarmSnapshotAsync(), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Samples while a bar is open; the widgets add their own need here.</summary>
    internal void UpdateSamplingMode() =>
        _performanceSampler?.UpdateSamplingMode(_topBar?.HasWindow == true);

    /// <summary>Explorer restarted: it shows the desktop icons again and forgets the desktop layers.</summary>
    private void OnTopBarShellRecovered()
    {
        if (_state.CleanDesktopEnabled)
            SetDesktopIconsVisible(false);
        _desktopSurface?.ScheduleCheck();
    }

    private void StopTopBar()
    {
        _topBar?.Dispose();
        _topBar = null;
        _topBarEnvironment?.StopPeripheralBattery();
        _performanceSampler?.Dispose();
    }
}
