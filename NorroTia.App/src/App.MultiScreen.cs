using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Models;

namespace NorroTia.App;

/// <summary>
/// The other screens: <see cref="MultiScreenHost"/> keeps a desktop of widgets and file boxes on
/// each screen with a profile in <see cref="AppState.MultiScreen"/>, built through the same
/// factories as the primary screen's; the settings reach it through
/// <see cref="CreateMultiScreenSettingsBridge"/>. A root desktop that is bound to no screen yet is
/// reported by the <see cref="LegacyRootNoticeWindow"/>.
/// </summary>
public partial class App
{
    private MultiScreenHost? _multiScreen;
    /// <summary>
    /// The host takes the windows hidden from the tray along with the widget list, to drop the
    /// ones it closes; the notification-area menu (App.NotifyIcon) hides and shows the widgets all
    /// together and lists no single hidden window, so nothing else fills it.
    /// </summary>
    private readonly List<WidgetWindowBase> _widgetWindowsHiddenFromTray = [];
    private int _experienceChangeSuppression;
    private LegacyRootNoticeWindow? _legacyRootNotice;
    private bool _legacyRootNoticeAutoShown;

    /// <summary>While the host rebuilds windows, a widget's change is not written into its component.</summary>
    private bool ExperienceChangesSuppressed => _experienceChangeSuppression > 0;

    /// <summary>Creates the host once the widgets and the file boxes run, and builds the other screens' desktops.</summary>
    private void StartMultiScreen()
    {
        _multiScreen = CreateMultiScreenHost();
        SyncMultiScreen();
    }

    /// <summary>
    /// At exit, before the widgets and the file boxes stop: the other screens' windows write their
    /// placements back into their profiles and close.
    /// </summary>
    private void StopMultiScreen()
    {
        _legacyRootNotice?.Close();
        _multiScreen?.Dispose();
        _multiScreen = null;
    }

    /// <summary>
    /// A display was added, removed or rearranged: the host rebuilds the other screens, and the
    /// root desktop's shown cards, which the host leaves to App, are recalled onto the screens; an
    /// open settings window lists the screens and their windows anew.
    /// </summary>
    private void OnMultiScreenDisplayChanged()
    {
        SyncMultiScreen();
        WindowScreenRecovery.RecallAfterLayoutChange(
            [.. PrimaryScreenWindows().Where(window => window.IsVisible && window is not FileBoxWindow { IsEdgeDocked: true })]);
        RefreshSettingsUi();
    }

    private MultiScreenHost CreateMultiScreenHost() => new(
        _state,
        _widgetWindows,
        _widgetWindowsHiddenFromTray,
        new MultiScreenCoordinatorCallbacks
        {
            GetInformationState = () => _informationState,
            CreateInformationWindow = CreateInformationWindow,
            CreateTodoWindow = CreateTodoWindow,
            CreateNoteWindow = CreateNoteWindow,
            CreateFileBoxWindow = CreateFileBoxWindow,
            CreateQuickPlacesWindow = CreateQuickPlacesWindow,
            ApplyTodoComponent = ApplyTodoComponent,
            CopyTodoLookFromComponent = CopyTodoLookFromComponent,
            SyncComponentFromTodo = SyncComponentFromTodo,
            UseSharedLook = UseSharedLook,
            ApplyEdgeDock = () => _fileBoxEdgeDock?.ApplyAll(),
            UpdateSamplingMode = UpdateSamplingMode,
            ScheduleSave = ScheduleSave,
            SaveNow = SaveNow,
            RefreshSettingsUi = RefreshSettingsUi,
            IsDesktopHidden = () => _widgetsHidden,
            EnsureDesktopVisible = () => SetWidgetsVisible(true),
            RunSuppressingExperienceChanges = RunSuppressingExperienceChanges,
        });

    private void RunSuppressingExperienceChanges(Action action)
    {
        _experienceChangeSuppression++;
        try
        {
            action();
        }
        finally
        {
            _experienceChangeSuppression--;
        }
    }

    /// <summary>
    /// After <see cref="AppState.Style"/> changed: the other screens' components that still show
    /// the shared look of <paramref name="previousStyle"/> take the new one, and their cards redraw.
    /// </summary>
    internal void ApplyDesktopStyleToOtherScreens(DesktopStyleState previousStyle) =>
        _multiScreen?.ApplyGlassToSecondaryScreens(previousStyle, _state.Style);

    /// <summary>Called after the host changed what a screen shows: an open settings window rebuilds its Displays page.</summary>
    internal void RefreshSettingsUi() => _settingsWindow?.RefreshDisplaysPage();

    /// <summary>Builds or closes the other screens' windows for the displays connected now, then checks the root's screen.</summary>
    private void SyncMultiScreen()
    {
        _multiScreen?.SyncConnectedScreens(MonitorIdentityResolver.ResolveConnected());
        // The boxes the host just built on other screens take their edge dock.
        _fileBoxEdgeDock?.ApplyAll();
        UpdateLegacyRootNotice();
    }

    /// <summary>The monitor that owns a box on another screen, for the edge dock; null for the primary screen's boxes.</summary>
    private string? OwnedMonitorDeviceName(FileBoxWindow box) =>
        _multiScreen is { } host && host.TryGetScreenKey(box) is { } screenKey
            ? host.ConnectedMonitors.FirstOrDefault(monitor => host.GetScreenKeyForMonitor(monitor) == screenKey)?.DeviceName
            : null;

    /// <summary>A tab split off a box on another screen opens on that screen; false for the primary screen's boxes.</summary>
    private bool TryShowDetachedFileBoxOnOtherScreen(FileBoxWindow group, FileBoxState tab) =>
        _multiScreen is { } host
        && host.TryGetScreenKey(group) is { } screenKey
        && host.ShowDetachedFileBoxOnScreen(screenKey, tab) is not null;

    /// <summary>A widget dropped on another screen moves to that screen's desktop.</summary>
    private void ReconcileScreenAfterDrag(WidgetWindowBase window)
    {
        if (_multiScreen?.ReconcileWindowScreenAfterMove(window) == true)
            ScheduleSave();
    }

    /// <summary>
    /// Turns multi-screen on or off. The first time on binds the root desktop to the primary
    /// screen; off closes the other screens' windows after they wrote their placements back.
    /// </summary>
    internal void SetMultiScreenEnabled(bool enabled)
    {
        var monitors = MonitorIdentityResolver.ResolveConnected();
        var primaryKey = monitors.FirstOrDefault(monitor => monitor.IsPrimary && monitor.IsPersistentIdentity)?.MonitorKey;
        if (!ScreenProfileAccessor.SetMultiScreenEnabled(_state, enabled, primaryKey))
            return;
        if (!enabled)
        {
            _multiScreen?.Dispose();
            _multiScreen = CreateMultiScreenHost();
        }

        SyncMultiScreen();
        // The bars read the per-screen choices only while multi-screen is on.
        _topBar?.Apply();
        // The first time on binds the root desktop, whose screen the dock stands on.
        ApplyDockState();
        SaveNow();
        // An open settings window no longer offers the windows closed here (later, as the
        // notice's button or the settings row that led here may still be raising its event).
        Dispatcher.BeginInvoke(RefreshSettingsUi);
    }

    /// <summary>Binds the root desktop to a screen that holds nothing of its own; false when it cannot.</summary>
    internal bool BindLegacyRoot(string monitorKey)
    {
        if (!ScreenProfileAccessor.BindLegacyRootToScreen(_state, monitorKey))
            return false;
        SyncMultiScreen();
        // The dock stands on the root desktop's screen.
        ApplyDockState();
        SaveNow();
        // The bound screen is the root desktop's now; an open settings window no longer offers its
        // old screen key, under which a card added would make a profile for the root's screen.
        Dispatcher.BeginInvoke(RefreshSettingsUi);
        return true;
    }

    /// <summary>Shows, updates or closes the notice as <see cref="LegacyRootNoticeRules"/> says.</summary>
    private void UpdateLegacyRootNotice()
    {
        var evaluation = LegacyRootNoticeRules.Evaluate(_state, RootBindingCandidates(), _legacyRootNoticeAutoShown);
        _legacyRootNoticeAutoShown = evaluation.NextAutoShown;
        if (evaluation.CloseWindow)
        {
            // Later, so a notice button that led here closes its own window first.
            Dispatcher.BeginInvoke(() => _legacyRootNotice?.Close());
            return;
        }

        if (evaluation.AutoShowWindow && _legacyRootNotice is null)
            OpenLegacyRootNotice();

        _legacyRootNotice?.UpdateCandidate(evaluation.Candidate?.MonitorKey ?? string.Empty, evaluation.CandidateDescription);
    }

    /// <summary>Whether the notification-area menu offers the notice again (after "稍后再说").</summary>
    private bool IsLegacyRootNoticeInTray() =>
        LegacyRootNoticeRules.Evaluate(_state, RootBindingCandidates(), autoShown: true).TrayVisible;

    /// <summary>Opens the notice, or brings an open one forward (the notification-area menu).</summary>
    private void ShowLegacyRootNotice()
    {
        if (_legacyRootNotice is null)
            OpenLegacyRootNotice();
        else
            _legacyRootNotice.Activate();
        UpdateLegacyRootNotice();
    }

    private void OpenLegacyRootNotice()
    {
        _legacyRootNotice = new LegacyRootNoticeWindow(new LegacyRootNoticeActions
        {
            BindToScreen = BindLegacyRoot,
            SwitchToSharedDesktop = () => SetMultiScreenEnabled(false),
            OpenDisplaySettings = () => OpenSettings(SettingsNavigationRules.DisplaysPageKey),
        });
        _legacyRootNotice.Closed += (_, _) => _legacyRootNotice = null;
        _legacyRootNotice.Show();
    }

    // ---- The settings' Displays page ----

    /// <summary>What the Displays page reads and changes: the screens, their profiles, surfaces and cards.</summary>
    internal MultiScreenSettingsBridge CreateMultiScreenSettingsBridge() => new()
    {
        IsEnabled = () => ScreenProfileAccessor.IsMultiScreenEnabled(_state),
        HasMultipleMonitors = MonitorIdentityResolver.HasMultipleMonitors,
        GetConnectedMonitorCount = () => MonitorIdentityResolver.ResolveConnected().Count,
        HasSavedSecondaryState = () => _state.MultiScreen is { Screens.Count: > 0 }
            || _state.TodoWidgets.Any(todo => !ScreenProfileAccessor.IsPrimary(todo.ScreenKey))
            || _state.NoteWidgets.Any(note => !ScreenProfileAccessor.IsPrimary(note.ScreenKey))
            || _state.FileBoxes.Any(box => !ScreenProfileAccessor.IsPrimary(box.ScreenKey)),
        SetEnabled = SetMultiScreenEnabled,
        CanBindLegacyRoot = () => LegacyRootNoticeRules.Evaluate(_state, RootBindingCandidates(), autoShown: true).Candidate is not null,
        BindLegacyRoot = BindLegacyRoot,
        GetScreens = GetScreenOptions,
        GetSurfacePreferences = GetSurfacePreferences,
        ApplySurfacePreferences = ApplySurfacePreferences,
        GetSurfaceStatus = GetSurfaceStatus,
        GetOfflineProfiles = GetOfflineProfiles,
        BindOfflineProfile = BindOfflineProfile,
        GetExperience = screenKey => ScreenProfileAccessor.GetExperience(_state, screenKey),
        ApplyExperience = ApplyExperienceForScreen,
        ApplyLayoutPreset = ApplyLayoutPresetForScreen,
        GetQuickPlaces = screenKey => ScreenProfileAccessor.GetQuickPlaces(_state, screenKey),
        SetQuickPlaces = SetQuickPlacesForScreen,
        GetPrimaryTodoId = screenKey => ScreenProfileAccessor.GetPrimaryTodoId(_state, screenKey),
        GetWindowsForScreen = GetWindowsForScreen,
        GetScreenKeyForWindow = window => _multiScreen?.TryGetScreenKey(window),
        // The host adds, resets and copies on the other screens only; for the primary screen it
        // returns null, false or its message.
        AddWidgetOnScreen = (screenKey, kind) => _multiScreen?.AddWidgetOnScreen(screenKey, kind),
        ResetWidgetPlacement = (screenKey, window, kind) => _multiScreen?.ResetPlacementForScreen(screenKey, window, kind) == true,
        CopyPrimaryProfileToScreen = screenKey => _multiScreen?.CopyPrimaryProfileToScreen(screenKey) ?? string.Empty,
        MoveWidgetToScreen = (window, screenKey) =>
            _multiScreen?.MoveWindowToScreen(window, screenKey, MonitorIdentityResolver.ResolveConnected())
            ?? new MoveWidgetResult(false, string.Empty),
    };

    private List<RootBindingCandidate> RootBindingCandidates() =>
        (_multiScreen?.ConnectedMonitors ?? [])
            .Select(monitor => new RootBindingCandidate(
                monitor.MonitorKey,
                monitor.IsPrimary,
                monitor.IsPersistentIdentity,
                monitor.DisplayLabel,
                monitor.DisplayIndex))
            .ToList();

    /// <summary>The todo lists, notes and file boxes of one screen (null or blank: the primary screen).</summary>
    private int CardCountForScreen(string? screenKey) =>
        ScreenProfileAccessor.GetTodosForScreen(_state, screenKey).Count
        + ScreenProfileAccessor.GetNotesForScreen(_state, screenKey).Count
        + ScreenProfileAccessor.GetFileBoxesForScreen(_state, screenKey).Count;

    /// <summary>The connected screens; the one holding the root desktop has an empty screen key.</summary>
    private IReadOnlyList<MonitorCardOption> GetScreenOptions() =>
        MonitorIdentityResolver.ResolveConnected()
            .Select(monitor =>
            {
                var screenKey = _multiScreen?.GetScreenKeyForMonitor(monitor);
                return new MonitorCardOption(
                    screenKey ?? string.Empty,
                    monitor.MonitorKey,
                    monitor.DisplayLabel,
                    $"显示器 {monitor.DisplayIndex}",
                    monitor.ResolutionSummary,
                    monitor.DisplayIndex,
                    monitor.IsPrimary,
                    IsConnected: true,
                    monitor.Bounds,
                    monitor.WorkingArea,
                    monitor.Dpi,
                    CardCountForScreen(screenKey));
            })
            .ToList();

    /// <summary>A monitor's dock and top bar choices; a monitor without any gets a new, unsaved set.</summary>
    private ScreenSurfacePreferences GetSurfacePreferences(string monitorKey) =>
        MultiScreenRules.NormalizeScreenKey(monitorKey) is { } key
        && _state.MultiScreen?.SurfacePreferences.TryGetValue(key, out var preferences) == true
            ? preferences
            : new ScreenSurfacePreferences();

    private void ApplySurfacePreferences(string monitorKey, ScreenSurfacePreferences preferences)
    {
        if (MultiScreenRules.NormalizeScreenKey(monitorKey) is not { } key)
            return;
        var multiScreen = _state.MultiScreen ??= new MultiScreenState();
        preferences.Normalize();
        if (preferences.IsEmpty)
            multiScreen.SurfacePreferences.Remove(key);
        else
            multiScreen.SurfacePreferences[key] = preferences;
        _topBar?.Apply();
        ApplyDockState();
        ScheduleSave();
    }

    /// <summary>
    /// Whether a monitor has a top bar now, and whether a dock (one for each screen its choices
    /// give one) stands on it.
    /// </summary>
    private ScreenSurfaceStatus GetSurfaceStatus(string monitorKey)
    {
        var monitor = MonitorIdentityResolver.ResolveConnected().FirstOrDefault(candidate => candidate.MonitorKey == monitorKey);
        var dockOnScreen = monitor is null ? null : _docks.Values.FirstOrDefault(dock => dock.MonitorHandle == monitor.MonitorHandle);
        var dockHere = dockOnScreen is not null;
        var dockStatus = !dockHere ? "Dock 不在这块屏幕上" : dockOnScreen!.IsVisible ? "Dock 显示中" : "Dock 已隐藏";
        // Without per-screen choices the bars are keyed by the monitor's device name.
        var deviceName = monitor?.DeviceName;
        var barKey = new[] { monitorKey, deviceName }
            .FirstOrDefault(key => key is not null && _topBar?.IsRunningOnMonitor(key) == true);
        var topBarStatus = barKey is null
            ? "顶部信息条未开启"
            : _topBar!.IsVisibleOnMonitor(barKey) ? "顶部信息条显示中" : "顶部信息条已隐藏";
        return new ScreenSurfaceStatus(dockStatus, topBarStatus, DockEnabled: dockHere, TopBarEnabled: barKey is not null);
    }

    /// <summary>
    /// Saved screens that are not connected now (profiles, the root's screen, surface choices),
    /// each with whether it can be moved onto the connected monitor <paramref name="targetMonitorKey"/>.
    /// </summary>
    private IReadOnlyList<OfflineScreenProfileOption> GetOfflineProfiles(string targetMonitorKey)
    {
        if (_state.MultiScreen is not { } multiScreen)
            return [];
        var connected = MonitorIdentityResolver.ResolveConnected().Select(monitor => monitor.MonitorKey).ToHashSet(StringComparer.Ordinal);
        var canBind = ScreenProfileAccessor.CanBindArchivedProfile(_state, targetMonitorKey);
        return multiScreen.Screens.Keys
            .Concat(multiScreen.SurfacePreferences.Keys)
            .Append(multiScreen.RootMonitorKey)
            .Select(MultiScreenRules.NormalizeScreenKey)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .Where(key => !connected.Contains(key))
            .Select(key => new OfflineScreenProfileOption(
                key,
                (multiScreen.Screens.TryGetValue(key, out var profile) ? profile.DisplayLabel ?? profile.FriendlyName : null)
                    ?? (multiScreen.SurfacePreferences.TryGetValue(key, out var preferences) ? preferences.DisplayLabel : null)
                    ?? key,
                CardCountForScreen(key),
                canBind))
            .ToList();
    }

    /// <summary>Moves the saved screen <paramref name="sourceKey"/> onto the connected monitor <paramref name="targetMonitorKey"/>.</summary>
    private bool BindOfflineProfile(string sourceKey, string targetMonitorKey)
    {
        var target = MonitorIdentityResolver.ResolveConnected()
            .FirstOrDefault(monitor => monitor.MonitorKey == MultiScreenRules.NormalizeScreenKey(targetMonitorKey));
        if (target is null
            || !ScreenProfileAccessor.BindArchivedProfile(_state, sourceKey, new MonitorIdentityCandidate(
                target.MonitorKey, target.HardwareId, target.DeviceName, target.FriendlyName, target.DisplayLabel, target.LegacyDeviceKey)))
            return false;
        SyncMultiScreen();
        _topBar?.Apply();
        ApplyDockState();
        SaveNow();
        return true;
    }

    /// <summary>The primary screen's widget and box windows, those the host does not keep for another screen.</summary>
    private IEnumerable<WidgetWindowBase> PrimaryScreenWindows() =>
        _widgetWindows.Concat(_fileBoxWindows).Where(window => _multiScreen?.IsSecondaryWindow(window) != true);

    private IReadOnlyList<WidgetWindowBase> GetWindowsForScreen(string screenKey) =>
        MultiScreenRules.NormalizeScreenKey(screenKey) is null
            ? PrimaryScreenWindows().ToList()
            : _multiScreen?.GetWindowsForSecondaryScreen(screenKey) ?? [];

    /// <summary>Another screen's scheme goes through the host; the primary screen's cards take it directly.</summary>
    private void ApplyExperienceForScreen(string screenKey, DesktopExperienceState experience)
    {
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is not null)
        {
            _multiScreen?.ApplyExperienceForScreen(screenKey, experience, saveImmediate: false);
            return;
        }

        DesktopExperienceRules.Normalize(experience);
        _state.DesktopExperience = experience;
        foreach (var window in PrimaryScreenWindows())
        {
            if (window is InformationWidgetWindow information)
                information.ApplyDesktopExperience(experience);
            else if (window is QuickPlacesWindow quickPlaces)
                quickPlaces.ApplyComponent(experience.GetComponent(DesktopComponentKind.QuickPlaces));
        }
        ScheduleSave();
    }

    /// <summary>A layout preset: on another screen through the host, on the primary screen onto the root's monitor.</summary>
    private void ApplyLayoutPresetForScreen(string screenKey, DesktopExperienceState experience)
    {
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is not null)
        {
            _multiScreen?.ApplyLayoutPresetForScreen(screenKey, experience);
            return;
        }

        var monitors = MonitorIdentityResolver.ResolveConnected();
        if (RootMonitor(monitors) is not { } root)
            return;
        DesktopExperienceRules.Normalize(experience);
        _state.DesktopExperience = experience;
        ScreenProfileAccessor.ApplyPresetToScreen(
            _state, null, experience.ActivePreset, root.WorkingArea, root.Dpi, MultiScreenHost.CurrentLayoutKey(monitors));
        var primaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, null);
        foreach (var window in PrimaryScreenWindows())
        {
            switch (window)
            {
                case InformationWidgetWindow { ComponentKind: { } kind } information:
                    var component = experience.GetComponent(kind);
                    information.ApplyDesktopExperience(experience);
                    information.ApplyPlacement(component.Placement, component.IsLocked);
                    break;
                case QuickPlacesWindow quickPlaces:
                    var quickPlacesComponent = experience.GetComponent(DesktopComponentKind.QuickPlaces);
                    quickPlaces.ApplyPlacement(quickPlacesComponent.Placement, quickPlacesComponent.IsLocked);
                    break;
                case TodoWidgetWindow todo when todo.State.Id == primaryTodoId:
                    todo.ApplyPlacement(todo.State.Placement, todo.State.IsLocked);
                    break;
            }
        }
        SaveNow();
    }

    /// <summary>The root desktop's monitor: the one it is bound to, else the primary; null when neither is connected.</summary>
    private ResolvedMonitor? RootMonitor(IReadOnlyList<ResolvedMonitor> monitors) =>
        monitors.FirstOrDefault(monitor => monitor.MonitorKey == _state.MultiScreen?.RootMonitorKey)
            ?? monitors.FirstOrDefault(monitor => monitor.IsPrimary);

    private void SetQuickPlacesForScreen(string screenKey, List<QuickPlaceState> items)
    {
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is not null)
        {
            _multiScreen?.ApplyQuickPlacesForScreen(screenKey, items);
            return;
        }

        ScreenProfileAccessor.SetQuickPlaces(_state, null, items);
        foreach (var quickPlaces in PrimaryScreenWindows().OfType<QuickPlacesWindow>())
            quickPlaces.SetItems(_state.QuickPlaces);
        ScheduleSave();
    }
}
