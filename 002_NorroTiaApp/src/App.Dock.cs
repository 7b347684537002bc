using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.TopBar;

namespace NorroTia.App;

/// <summary>The dock: created and shown at start with the saved state, closed at exit.</summary>
public partial class App
{
    private TaskbarDockWindow? _dock;

    private void StartDock()
    {
        _dock = new TaskbarDockWindow(_state, ScheduleSave, () => OpenSettings(Core.Models.SettingsNavigationRules.DockPageKey))
        {
            // A tray-only app whose icon could not be clicked directly is left to the bar's tray panel.
            OpenTrayForApplication = (monitor, processIds) => _topBar?.TryOpenTrayForApplication(monitor, processIds) ?? false,
        };
        // At shutdown WPF closes every window before OnExit; a closed dock is not closed again.
        _dock.Closed += (_, _) => _dock = null;
        if (_fullScreen is not null) _fullScreen.Changed += OnFullScreenChangedForDock;
        WindowScreenRecovery.ReservedEdgeTarget = ResolveReservedEdgeArea;
        _dock.Show();
        OnFullScreenChangedForDock();
    }

    /// <summary>Closing the dock releases its app bar, hooks, backdrop and elevated helper.</summary>
    private void StopDock()
    {
        if (_fullScreen is not null) _fullScreen.Changed -= OnFullScreenChangedForDock;
        _dock?.Close();
        _dock = null;
    }

    private void OnFullScreenChangedForDock()
    {
        if (_dock is { } dock && _fullScreen is { } watcher)
            dock.SetFullScreen(watcher.IsFullScreenOnMonitor(dock.MonitorHandle));
    }

    /// <summary>
    /// Makes the running dock read its root screen, edge, <see cref="Core.Models.DockVisibilityMode"/>
    /// and style again, after the settings' Dock page changed them.
    /// </summary>
    internal void ApplyDockState()
    {
        if (_dock is null) return;
        _dock.ApplySettings();
        // The dock may now stand on another monitor, with or without a full-screen window.
        OnFullScreenChangedForDock();
    }

    /// <summary>The processes whose windows asked the dock for attention; the tray panel highlights their icons.</summary>
    internal IReadOnlySet<uint> ReadDockAttentionProcessIds() =>
        _dock?.AttentionProcessIds ?? new HashSet<uint>();

    /// <summary>Shows <see cref="Core.Models.AppState.DockApps"/> again after others changed it (the launcher).</summary>
    internal void RefreshDockPins() => _dock?.RefreshPins();

    /// <summary>The top of the dock when it stands on the bottom of this monitor, in physical pixels; the top bar keeps above it.</summary>
    internal int? ResolveDockTop(MonitorSnapshot monitor) => _dock?.ResolveDockTop(monitor);

    /// <summary>The monitor's working area less the top bar's reserved strip and the bottom dock, in physical pixels.</summary>
    private PixelRect ResolveReservedEdgeArea(MonitorSnapshot monitor)
    {
        var area = TopBarReserveRules.ResolveBottomHostArea(monitor.WorkingArea, ResolveDockTop(monitor));
        return _topBar?.GetReservedBottomForMonitor(monitor) is { } top && top > area.Top && top < area.Bottom
            ? area with { Top = top }
            : area;
    }
}
