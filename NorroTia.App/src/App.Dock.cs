using System.Windows.Threading;
using Microsoft.Win32;
using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.TopBar;

namespace NorroTia.App;

/// <summary>
/// The docks, one for each screen that has one: created and shown at start with the saved state,
/// sharing one <see cref="DockRuntime"/>, closed at exit.
/// </summary>
public partial class App
{
    private readonly Dictionary<string, TaskbarDockWindow> _docks = new(StringComparer.OrdinalIgnoreCase);
    private readonly DockRuntime _dockRuntime = new();

    private void StartDock()
    {
        if (_fullScreen is not null) _fullScreen.Changed += OnFullScreenChangedForDock;
        WindowScreenRecovery.ReservedEdgeTarget = ResolveReservedEdgeArea;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChangedForDock;
        ApplyDocks();
    }

    /// <summary>Closing the docks releases their app bars, hooks, backdrops and elevated helpers.</summary>
    private void StopDock()
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChangedForDock;
        if (_fullScreen is not null) _fullScreen.Changed -= OnFullScreenChangedForDock;
        foreach (var dock in _docks.Values.ToArray()) dock.Close();
        _docks.Clear();
    }

    /// <summary>
    /// Opens a dock on each screen that has one now and closes the docks of the others, as the top
    /// bar host does for its bars; the docks that stay read their screen and look again.
    /// </summary>
    private void ApplyDocks()
    {
        var targets = TaskbarDockWindow.ResolveTargets(_state);
        var desired = targets.Select(target => target.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in _docks.Keys.Where(key => !desired.Contains(key)).ToArray())
        {
            // Removed before Close, so its Closed handler finds nothing to remove.
            _docks.Remove(key, out var gone);
            gone!.Close();
        }
        foreach (var target in targets)
        {
            if (_docks.TryGetValue(target.Key, out var running))
            {
                running.ApplySettings();
                continue;
            }
            // A pin added or removed on one dock is shown on the others too.
            var dock = new TaskbarDockWindow(_state, () => { ScheduleSave(); RefreshDockPins(); },
                () => OpenSettings(Core.Models.SettingsNavigationRules.DockPageKey), _dockRuntime, target.Key)
            {
                // A tray-only app whose icon could not be clicked directly is left to the bar's tray panel.
                OpenTrayForApplication = (monitor, processIds) => _topBar?.TryOpenTrayForApplication(monitor, processIds) ?? false,
                OpenLauncher = () =>
                {
                    if (_launcherPanel is null) ShowLauncherPanel(null);
                },
                TaskbarFullHide = () => _taskbarFullHide,
                DesktopToggled = () => _desktopSurface?.ScheduleToggleDesktopCheck(),
            };
            // At shutdown WPF closes every window before OnExit; a closed dock is not closed again.
            string key = target.Key;
            dock.Closed += (_, _) =>
            {
                if (_docks.TryGetValue(key, out var current) && ReferenceEquals(current, dock)) _docks.Remove(key);
            };
            _docks[key] = dock;
            dock.Show();
        }
        // A dock may now stand on another monitor, with or without a full-screen window.
        OnFullScreenChangedForDock();
    }

    /// <summary>
    /// A screen came or went: the docks follow the screens that have one, and those that stay read
    /// their screen and look again here (a dock does not listen for display changes itself).
    /// </summary>
    private void OnDisplaySettingsChangedForDock(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!_stopped) ApplyDocks();
        });

    /// <summary>
    /// Each dock steps aside for a game-like full-screen window on its monitor, also on a monitor
    /// without the focus (the watcher's background scan, which skips NorroTia's own windows).
    /// </summary>
    private void OnFullScreenChangedForDock()
    {
        if (_fullScreen is not { } watcher) return;
        foreach (var dock in _docks.Values)
            dock.SetFullScreen(watcher.IsGameLikeFullScreenOnMonitor(dock.MonitorHandle));
    }

    /// <summary>
    /// Makes the docks read their screens, edge, <see cref="Core.Models.DockVisibilityMode"/>
    /// and style again, after the settings' Dock or Displays page changed them.
    /// </summary>
    internal void ApplyDockState()
    {
        if (_stopped) return;
        ApplyDocks();
    }

    /// <summary>The processes whose windows asked a dock for attention; the tray panel highlights their icons.</summary>
    internal IReadOnlySet<uint> ReadDockAttentionProcessIds() =>
        _docks.Values.SelectMany(dock => dock.AttentionProcessIds).ToHashSet();

    /// <summary>Shows <see cref="Core.Models.AppState.DockApps"/> again after others changed it (the launcher).</summary>
    internal void RefreshDockPins()
    {
        foreach (var dock in _docks.Values) dock.RefreshPins();
    }

    /// <summary>The top of the dock when it stands on the bottom of this monitor, in physical pixels; the top bar keeps above it.</summary>
    internal int? ResolveDockTop(MonitorSnapshot monitor) =>
        _docks.Values.Select(dock => dock.ResolveDockTop(monitor)).FirstOrDefault(top => top is not null);

    /// <summary>The monitor's working area less the top bar's reserved strip and the bottom dock, in physical pixels.</summary>
    private PixelRect ResolveReservedEdgeArea(MonitorSnapshot monitor)
    {
        var area = TopBarReserveRules.ResolveBottomHostArea(monitor.WorkingArea, ResolveDockTop(monitor));
        return _topBar?.GetReservedBottomForMonitor(monitor) is { } top && top > area.Top && top < area.Bottom
            ? area with { Top = top }
            : area;
    }
}
