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
    /// ones it closes; the program has no tray menu that lists hidden windows, so nothing else
    /// fills it.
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

    /// <summary>A display was added, removed or rearranged.</summary>
    private void OnMultiScreenDisplayChanged() => SyncMultiScreen();

    private MultiScreenHost CreateMultiScreenHost() => new(
        _state,
        _widgetWindows,
        _widgetWindowsHiddenFromTray,
        new MultiScreenCoordinatorCallbacks
        {
            GetInformationState = () => _informationState,
            CreateInformationWindow = CreateInformationWindow,
            CreateTodoWindow = (todo, component) => CreateTodoWindow(todo, component),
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
    /// Called after the host changed what a screen shows. The settings window builds its pages
    /// once and has no member to redraw them, so there is nothing to refresh yet.
    /// </summary>
    internal void RefreshSettingsUi()
    {
    }

    /// <summary>Builds or closes the other screens' windows for the displays connected now, then checks the root's screen.</summary>
    private void SyncMultiScreen()
    {
        _multiScreen?.SyncConnectedScreens(MonitorIdentityResolver.ResolveConnected());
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
        SaveNow();
    }

    /// <summary>Binds the root desktop to a screen that holds nothing of its own; false when it cannot.</summary>
    internal bool BindLegacyRoot(string monitorKey)
    {
        if (!ScreenProfileAccessor.BindLegacyRootToScreen(_state, monitorKey))
            return false;
        _multiScreen?.SyncConnectedScreens(MonitorIdentityResolver.ResolveConnected());
        SaveNow();
        return true;
    }

    /// <summary>Shows, updates or closes the notice as <see cref="LegacyRootNoticeRules"/> says.</summary>
    private void UpdateLegacyRootNotice()
    {
        var candidates = (_multiScreen?.ConnectedMonitors ?? [])
            .Select(monitor => new RootBindingCandidate(
                monitor.MonitorKey,
                monitor.IsPrimary,
                monitor.IsPersistentIdentity,
                monitor.DisplayLabel,
                monitor.DisplayIndex))
            .ToList();
        var evaluation = LegacyRootNoticeRules.Evaluate(_state, candidates, _legacyRootNoticeAutoShown);
        _legacyRootNoticeAutoShown = evaluation.NextAutoShown;
        if (evaluation.CloseWindow)
        {
            // Later, so a notice button that led here closes its own window first.
            Dispatcher.BeginInvoke(() => _legacyRootNotice?.Close());
            return;
        }

        if (evaluation.AutoShowWindow && _legacyRootNotice is null)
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

        _legacyRootNotice?.UpdateCandidate(evaluation.Candidate?.MonitorKey ?? string.Empty, evaluation.CandidateDescription);
    }
}
