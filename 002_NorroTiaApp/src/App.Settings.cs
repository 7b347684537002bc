using NorroTia.App.Dock;
using NorroTia.App.Taskbar;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Taskbar;

namespace NorroTia.App;

/// <summary>
/// The settings window and what it reads and applies: one window at a time, opened from the
/// dock's menu and the widgets' settings buttons.
/// </summary>
public partial class App
{
    private SettingsWindow? _settingsWindow;

    /// <summary>The saved state the settings window edits; after a change it calls ScheduleSave and the part's Apply method.</summary>
    internal AppState State => _state;

    /// <summary>
    /// Opens the settings window, or brings the open one to the front. <paramref name="link"/> is a
    /// page key or an older settings key (<see cref="SettingsNavigationRules.ResolveLink"/>).
    /// </summary>
    internal void OpenSettings(string? link = null)
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(this, CreateMultiScreenSettingsBridge());
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        else
        {
            if (_settingsWindow.WindowState == System.Windows.WindowState.Minimized)
                _settingsWindow.WindowState = System.Windows.WindowState.Normal;
            _settingsWindow.Activate();
        }
        if (link is not null)
            _settingsWindow.Navigate(link);
    }

    /// <summary>
    /// The monitor whose <see cref="ScreenSurfacePreferences.DockEnableMode"/> turns the dock on or
    /// off: the root desktop's screen, or the primary monitor, found as the dock finds it; null
    /// when that monitor has no lasting identity to keep a choice under.
    /// </summary>
    internal string? DockMonitorKey()
    {
        var monitors = MonitorIdentityResolver.ResolveConnected();
        var index = SurfaceMonitorTargetRules.ResolveIndex(
            _state.MultiScreen?.RootMonitorKey,
            monitors.Select(monitor => new SurfaceMonitorTarget(monitor.MonitorKey, monitor.IsPrimary, monitor.IsPersistentIdentity)).ToList());
        return index is int found && monitors[found].IsPersistentIdentity ? monitors[found].MonitorKey : null;
    }

    /// <summary>Whether a hotkey candidate is free; without the hotkey host nothing can register.</summary>
    internal GlobalHotkeyProbeResult ProbeHotkey(GlobalHotkeyKind kind, string candidateText) =>
        _hotkeys?.Probe(kind, candidateText) ?? GlobalHotkeyProbeResult.OwnedByOtherProgram;

    /// <summary>Applies <see cref="AppState.CleanDesktopEnabled"/>: the desktop icons and the hotkey that switches them.</summary>
    internal void ApplyCleanDesktop()
    {
        SetDesktopIconsVisible(!_state.CleanDesktopEnabled);
        SyncHotkeys();
    }

    /// <summary>Backup files of the saved state, newest first.</summary>
    internal IReadOnlyList<string> ListBackups() => _store?.ListBackups() ?? [];

    /// <summary>Opens, moves or closes the top bars after <see cref="TopBarState.IsEnabled"/> or <see cref="TopBarState.MonitorKey"/> changed.</summary>
    internal void ApplyTopBar() => _topBar?.Apply();

    /// <summary>Redraws the open bars after the bar's own look (<see cref="TopBarState.FollowCardLook"/>, <see cref="TopBarState.SurfaceOpacity"/>) changed.</summary>
    internal void RefreshTopBarAppearance() => _topBar?.RefreshAppearance();

    /// <summary>Reads <see cref="TopBarState.BatteryHubPath"/> again and redraws the bars' peripheral batteries.</summary>
    internal void RefreshPeripheralBattery() => _topBar?.RefreshPeripheralBattery();

    /// <summary>Fetches the weather again for the new <see cref="AppState.WeatherCity"/>: the bars and the weather cards.</summary>
    internal void ApplyWeatherCity()
    {
        _topBar?.RefreshWeather();
        foreach (var window in _widgetWindows.OfType<InformationWidgetWindow>())
            window.RefreshWeather();
    }

    /// <summary>
    /// Applies a changed <see cref="AppState.Style"/>: the components that still show the shared
    /// look of <paramref name="previousStyle"/> take the new one, then the open widgets, the other
    /// screens' widgets, the bars and an open launcher redraw.
    /// </summary>
    internal void ApplyDesktopStyle(DesktopStyleState previousStyle)
    {
        var experience = _state.DesktopExperience;
        foreach (var component in experience.Components)
            // 0.18: the text-first backing the multi-screen host uses for the same step.
            DesktopStyleRules.ApplySharedComponentLook(component, previousStyle, _state.Style, notepadBackgroundOpacity: 0.18);
        var primaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, null);
        foreach (var window in _widgetWindows.Where(IsPrimaryScreenWindow))
        {
            switch (window)
            {
                case InformationWidgetWindow information:
                    information.ApplyDesktopExperience(experience);
                    information.ApplyStyle(_state.Style);
                    break;
                case QuickPlacesWindow quickPlaces:
                    quickPlaces.ApplyComponent(experience.GetComponent(DesktopComponentKind.QuickPlaces));
                    quickPlaces.ApplyStyle(_state.Style);
                    break;
                case TodoWidgetWindow todo when todo.State.Id == primaryTodoId:
                    var todoComponent = experience.GetComponent(DesktopComponentKind.Todo);
                    CopyTodoLookFromComponent(todo.State, todoComponent);
                    ApplyTodoComponent(todo, todoComponent);
                    break;
            }
        }
        ApplyDesktopStyleToOtherScreens(previousStyle);
        _topBar?.RefreshAppearance();
        ApplyDockState();
        _launcherPanel?.ApplyAppearance();
    }

    /// <summary>The root desktop's windows; the other screens' windows follow their own profiles.</summary>
    private bool IsPrimaryScreenWindow(WidgetWindowBase window) => _multiScreen?.IsSecondaryWindow(window) != true;

    /// <summary>Re-applies <see cref="AppState.DesktopExperience"/> to the open information cards after a component option changed.</summary>
    internal void ApplyDesktopExperience()
    {
        foreach (var window in _widgetWindows.Where(IsPrimaryScreenWindow).OfType<InformationWidgetWindow>())
            window.ApplyDesktopExperience(_state.DesktopExperience);
    }

    /// <summary>
    /// Opens or closes an information card or the quick places card after its component's
    /// <see cref="DesktopComponentState.IsVisible"/> changed; a closing card keeps its placement.
    /// </summary>
    internal void ApplyComponentVisibility(DesktopComponentKind kind)
    {
        var experience = _state.DesktopExperience;
        var component = experience.GetComponent(kind);
        var open = _widgetWindows.Where(IsPrimaryScreenWindow).FirstOrDefault(window => kind == DesktopComponentKind.QuickPlaces
            ? window is QuickPlacesWindow
            : window is InformationWidgetWindow information && information.ComponentKind == kind);
        if (component.IsVisible == (open is not null))
            return;
        if (open is not null)
        {
            (open as InformationWidgetWindow)?.CaptureState();
            _widgetWindows.Remove(open);
            open.CanClose = true;
            open.Close();
            return;
        }

        WidgetWindowBase window;
        if (kind == DesktopComponentKind.QuickPlaces)
        {
            var quickPlaces = CreateQuickPlacesWindow();
            quickPlaces.SetItems(_state.QuickPlaces);
            quickPlaces.ApplyComponent(component);
            window = quickPlaces;
        }
        else
        {
            window = CreateInformationWindow(_informationState, experience, kind);
        }
        window.ApplyPlacement(component.Placement, component.IsLocked);
        ShowWidget(window);
    }

    /// <summary>Redraws an open launcher after <see cref="AppState.LauncherAppearance"/> changed; a closed one reads it when opened.</summary>
    internal void ApplyLauncherAppearance() => _launcherPanel?.ApplyAppearance();

    /// <summary>Why the taskbar's full hide cannot start now; null when it can.</summary>
    internal string? TaskbarFullHideUnavailableReason() => TaskbarFullHideRules.UnavailableReason(
        _state.TopBar.IsEnabled, _state.TopBar.IsEnabled, TrayOverflowController.IsSupported, _topBar?.HasWindow == true);
}
