using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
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
    /// page key or an older settings key (<see cref="SettingsNavigationRules.ResolveLink"/>);
    /// <paramref name="card"/> a card to show on the Components page.
    /// </summary>
    internal void OpenSettings(string? link = null, WidgetWindowBase? card = null)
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
        if (card is not null)
            _settingsWindow.ShowCard(card);
        else if (link is not null)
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

    /// <summary>
    /// While a hotkey row records, every key NorroTia holds is released (but the one that brings the
    /// desktop icons back), so a combination NorroTia holds can be captured; <see cref="SyncHotkeys"/>
    /// registers them again.
    /// </summary>
    internal void SuspendHotkeys() =>
        _hotkeys?.Sync(_state.Hotkeys, launcherEnabled: true, cleanDesktopEnabled: _state.CleanDesktopEnabled, suspendAll: true);

    /// <summary>Applies <see cref="AppState.CleanDesktopEnabled"/>: the desktop icons, the hotkey that switches them and the unclaimed-items box.</summary>
    internal void ApplyCleanDesktop()
    {
        SetDesktopIconsVisible(!_state.CleanDesktopEnabled);
        SyncHotkeys();
        ScheduleDesktopRefresh();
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
    /// screens' widgets, the bars, the dock and an open launcher redraw.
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

    // ---- The Components page's cards ----

    /// <summary>
    /// Locks or unlocks a card: another screen's through the host, which keeps the lock in that
    /// screen's profile; the root desktop's directly, a built-in card and the primary todo list
    /// also in their component.
    /// </summary>
    internal void SetWidgetLock(WidgetWindowBase window, bool locked)
    {
        if (_multiScreen?.TryApplyWidgetLock(window, locked) != true)
        {
            window.ApplyWidgetLock(locked);
            if (ComponentKindOf(window) is { } kind)
                _state.DesktopExperience.GetComponent(kind).IsLocked = locked;
            else if (window is TodoWidgetWindow todo && todo.State.Id == ScreenProfileAccessor.GetPrimaryTodoId(_state, null))
                _state.DesktopExperience.GetComponent(DesktopComponentKind.Todo).IsLocked = locked;
        }
        ScheduleSave();
    }

    /// <summary>The component a built-in card shows; null for a todo list, a note or a box.</summary>
    internal static DesktopComponentKind? ComponentKindOf(WidgetWindowBase window) => window switch
    {
        InformationWidgetWindow information => information.ComponentKind,
        QuickPlacesWindow => DesktopComponentKind.QuickPlaces,
        _ => null,
    };

    /// <summary>
    /// Removes a card: another screen's through the host; on the root desktop a built-in card is
    /// hidden with its component, a todo list, a note or a box leaves the saved state and closes.
    /// </summary>
    internal void RemoveWidget(WidgetWindowBase window)
    {
        if (_multiScreen?.TryRemoveSecondaryWindow(window) == true)
            return;
        if (ComponentKindOf(window) is { } kind)
        {
            _state.DesktopExperience.GetComponent(kind).IsVisible = false;
            ApplyComponentVisibility(kind);
            ScheduleSave();
            return;
        }

        switch (window)
        {
            case TodoWidgetWindow todo:
                var wasPrimary = todo.State.Id == ScreenProfileAccessor.GetPrimaryTodoId(_state, null);
                _state.TodoWidgets.Remove(todo.State);
                // As on another screen: without a todo list the screen's todo component is hidden,
                // and the list that becomes the primary one lends the component its look and place.
                var remaining = ScreenProfileAccessor.GetTodosForScreen(_state, null);
                if (remaining.Count == 0)
                    _state.DesktopExperience.GetComponent(DesktopComponentKind.Todo).IsVisible = false;
                else if (wasPrimary)
                    SyncComponentFromTodo(_state.DesktopExperience.GetComponent(DesktopComponentKind.Todo), remaining[0]);
                _widgetWindows.Remove(window);
                _topBar?.RefreshTodoSummary();
                break;
            case NoteWidgetWindow note:
                _state.NoteWidgets.Remove(note.State);
                _widgetWindows.Remove(window);
                break;
            case FileBoxWindow box:
                var tabs = box.Tabs.ToHashSet();
                _state.FileBoxes.RemoveAll(tabs.Contains);
                // As the host does: a removed box's Desktop category counts as dismissed, once.
                foreach (var category in tabs.Select(tab => tab.DesktopCategory).Where(category => category != DesktopGroupCategory.None).Distinct())
                    if (!_state.DismissedDesktopCategories.Contains(category))
                        _state.DismissedDesktopCategories.Add(category);
                ScheduleDesktopRefresh();
                break;
        }
        window.CanClose = true;
        window.Close();
        SaveNow();
    }

    /// <summary>
    /// A new note or todo list on the root desktop, placed on the root's screen as the host places
    /// one on another screen; a first todo list becomes the screen's primary one and takes its
    /// component's look. Null when no screen is found.
    /// </summary>
    internal WidgetWindowBase? AddRootWidget(NewWidgetKind kind)
    {
        var monitors = MonitorIdentityResolver.ResolveConnected();
        if (RootMonitor(monitors) is not { } root)
            return null;
        var layout = MultiScreenHost.CurrentLayoutKey(monitors);
        WidgetWindowBase window;
        if (kind == NewWidgetKind.Todo)
        {
            var component = _state.DesktopExperience.GetComponent(DesktopComponentKind.Todo);
            var ordinal = ScreenProfileAccessor.GetTodosForScreen(_state, null).Count;
            var todo = TodoService.CreateDefaultWidget();
            todo.Title = WidgetTitleRules.NextTitle(todo.Title, _state.TodoWidgets.Select(item => item.Title));
            CopyTodoLookFromComponent(todo, component);
            todo.Placement = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(root.WorkingArea, root.Dpi, 92, 92, 286, 336, ordinal, layout).Placement;
            if (ordinal == 0)
            {
                component.IsVisible = true;
                todo.IsLocked = component.IsLocked;
            }
            _state.TodoWidgets.Add(todo);
            var todoWindow = CreateTodoWindow(todo, ordinal == 0 ? component : null);
            ApplyTodoComponent(todoWindow, component);
            window = todoWindow;
        }
        else
        {
            var ordinal = ScreenProfileAccessor.GetNotesForScreen(_state, null).Count;
            var note = NoteService.CreateDefaultWidget();
            note.Title = WidgetTitleRules.NextTitle(note.Title, _state.NoteWidgets.Select(item => item.Title));
            UseSharedLook(note.Appearance);
            note.BodyTypography.Color = note.Appearance.TextColor;
            note.Placement = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(root.WorkingArea, root.Dpi, 232, 148, 306, 266, ordinal, layout).Placement;
            _state.NoteWidgets.Add(note);
            window = CreateNoteWindow(note);
        }
        ShowWidget(window);
        SaveNow();
        return window;
    }

    /// <summary>Shows or hides a note or a box (its <c>IsHidden</c>); another screen's shows at its place there.</summary>
    internal void SetWidgetHidden(WidgetWindowBase window, bool hidden)
    {
        switch (window)
        {
            case NoteWidgetWindow note:
                note.State.IsHidden = hidden;
                break;
            case FileBoxWindow box:
                box.State.IsHidden = hidden;
                box.SyncGroupSharedProperties();
                break;
            default:
                return;
        }
        if (hidden)
            window.Hide();
        else if (!_widgetsHidden && _multiScreen?.TryShowSecondaryWindow(window) != true)
            window.Show();
        ScheduleSave();
    }

    /// <summary>
    /// After <see cref="AppState.FileBoxAutomationEnabled"/>, a box's collection or the unclaimed
    /// box's switches changed: the unclaimed box is created when it is turned on and has none yet,
    /// and the Desktop is read again.
    /// </summary>
    internal void ApplyFileBoxAutomation()
    {
        if (AddMissingUnclaimedDesktopBox() is { } box)
            CreateFileBoxWindow([box]);
        ScheduleSave();
        ScheduleDesktopRefresh();
    }

    /// <summary>The unclaimed box takes its frameless idle look, or its ordinary one, after <see cref="AppState.UnclaimedDesktopFrameless"/> changed.</summary>
    internal void RefreshUnclaimedDesktopLook()
    {
        foreach (var box in _fileBoxWindows.Where(box => box.IsUnclaimedDesktop))
            box.RefreshFramelessIdleVisual();
    }

    /// <summary>
    /// The cards and the launcher animate at <see cref="DesktopStyleState.Motion"/>, at start and
    /// after it changed; the dock reads it from the style itself.
    /// </summary>
    internal void ApplyMotion() => CardMotionAnimator.Motion = _state.Style.Motion;

    /// <summary>Redraws an open launcher after <see cref="AppState.LauncherAppearance"/> changed; a closed one reads it when opened.</summary>
    internal void ApplyLauncherAppearance() => _launcherPanel?.ApplyAppearance();

    /// <summary>Why the taskbar's full hide cannot start now; null when it can.</summary>
    internal string? TaskbarFullHideUnavailableReason() => TaskbarFullHideRules.UnavailableReason(
        _state.TopBar.IsEnabled, _state.TopBar.IsEnabled, TrayOverflowController.IsSupported, _topBar?.HasWindow == true);
}
