using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App;

/// <summary>
/// The primary screen's desktop widgets, created from the saved state: the todo lists, the notes,
/// the information cards and the quick places of <see cref="AppState.DesktopExperience"/>. Every
/// change is written back into <see cref="AppState"/> and saved through <see cref="ScheduleSave"/>;
/// at exit each widget captures its state before the last save.
/// </summary>
public partial class App
{
    /// <summary>The components shown by an <see cref="InformationWidgetWindow"/>, one card each.</summary>
    private static readonly DesktopComponentKind[] InformationComponentKinds =
    [
        DesktopComponentKind.Clock,
        DesktopComponentKind.AudioVisualizer,
        DesktopComponentKind.Weather,
        DesktopComponentKind.Greeting,
        DesktopComponentKind.Ime,
    ];

    /// <summary>Every widget window the factories below created, on any screen.</summary>
    private readonly List<WidgetWindowBase> _widgetWindows = [];
    private readonly InformationWidgetState _informationState = new();
    private bool _widgetsHidden;

    /// <summary>Creates and shows the primary screen's widgets from <see cref="AppState"/>.</summary>
    private void StartWidgets()
    {
        var experience = _state.DesktopExperience;
        DesktopExperienceRules.Normalize(experience);
        _state.QuickPlaces = QuickPlaceRules.Normalize(_state.QuickPlaces);
        // Every card, on any screen, snaps while dragged as the shared style says.
        WidgetWindowBase.SnapStyle = () => _state.Style;

        // A shown todo component with no todo list yet gets one, placed and styled like the
        // component.
        var todoComponent = experience.GetComponent(DesktopComponentKind.Todo);
        if (todoComponent.IsVisible && ScreenProfileAccessor.GetTodosForScreen(_state, null).Count == 0)
        {
            var todo = TodoService.CreateDefaultWidget();
            CopyTodoLookFromComponent(todo, todoComponent);
            todo.IsLocked = todoComponent.IsLocked;
            todo.Placement = ScreenProfileAccessor.ClonePlacement(todoComponent.Placement);
            _state.TodoWidgets.Add(todo);
        }

        if (todoComponent.IsVisible)
        {
            var primaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, null);
            foreach (var todo in ScreenProfileAccessor.GetTodosForScreen(_state, null))
            {
                var component = todo.Id == primaryTodoId ? todoComponent : null;
                if (component is not null)
                {
                    CopyTodoLookFromComponent(todo, component);
                    todo.IsLocked = component.IsLocked;
                }
                ShowWidget(CreateTodoWindow(todo, component));
            }
        }

        // A hidden note gets its window too, unshown, as the host builds one on another screen, so
        // the settings' card list can show it again.
        foreach (var note in ScreenProfileAccessor.GetNotesForScreen(_state, null))
        {
            var window = CreateNoteWindow(note);
            if (!note.IsHidden)
                ShowWidget(window);
        }

        foreach (var kind in InformationComponentKinds)
        {
            var component = experience.GetComponent(kind);
            if (!component.IsVisible)
                continue;
            var window = CreateInformationWindow(_informationState, experience, kind);
            window.ApplyPlacement(component.Placement, component.IsLocked);
            ShowWidget(window);
        }

        var quickPlaces = experience.GetComponent(DesktopComponentKind.QuickPlaces);
        if (quickPlaces.IsVisible)
        {
            var window = CreateQuickPlacesWindow();
            window.SetItems(_state.QuickPlaces);
            window.ApplyComponent(quickPlaces);
            window.ApplyPlacement(quickPlaces.Placement, quickPlaces.IsLocked);
            ShowWidget(window);
        }

        if (_desktopSurface is { } desktop)
            desktop.Changed += () => FollowDesktopSurface(_widgetWindows, desktop);
        // The spectrum stops listening to the audio while a full-screen window is in front.
        if (_fullScreen is { } fullScreen)
            fullScreen.Changed += () =>
            {
                foreach (var information in _widgetWindows.OfType<InformationWidgetWindow>())
                    information.SpectrumView.SetSuspended(fullScreen.IsFullScreenInFront);
            };
    }

    /// <summary>
    /// While the desktop is shown the cards stand above it, in the top bar's layer; once it is
    /// covered again they go back below ordinary windows.
    /// </summary>
    private static void FollowDesktopSurface(IEnumerable<WidgetWindowBase> windows, DesktopSurfaceWatcher desktop)
    {
        var topmost = desktop.IsTopmostLayerRequired;
        foreach (var window in windows.ToList())
        {
            if (desktop.IsDesktopShown)
                window.RaiseAboveDesktop(topmost ? DockNativeMethods.HwndTopmost : DockNativeMethods.HwndTop, restack: true, syncToOriginalOrderFirst: !topmost);
            else
                window.ReturnBelowOrdinaryWindows();
        }
    }

    /// <summary>The desktop-layer windows whose covering the desktop watcher tests: the widgets, the file boxes and the top bars.</summary>
    private IReadOnlyList<nint> DesktopCardHandles() =>
        [.. _widgetWindows.Select(window => window.WindowHandle), .. FileBoxWindowHandles(), .. _topBar?.ActiveDesktopHandles() ?? []];

    /// <summary>
    /// A todo list's window. With a component (the screen's primary todo list) the list's look,
    /// placement and lock are mirrored into that component on every change.
    /// </summary>
    internal TodoWidgetWindow CreateTodoWindow(TodoWidgetState todo, DesktopComponentState? component)
    {
        var window = new TodoWidgetWindow(todo)
        {
            SameKindOtherTitles = () => _state.TodoWidgets.Where(other => other != todo).Select(other => other.Title),
        };
        window.WidgetStateChanged += (_, _) =>
        {
            window.CaptureState(commitDayEditor: false);
            if (component is not null && !ExperienceChangesSuppressed)
                SyncComponentFromTodo(component, todo);
            _topBar?.RefreshTodoSummary();
            ScheduleSave();
        };
        window.DragEnded += (_, _) => ReconcileScreenAfterDrag(window);
        _widgetWindows.Add(window);
        return window;
    }

    internal NoteWidgetWindow CreateNoteWindow(NoteWidgetState note)
    {
        var window = new NoteWidgetWindow(note)
        {
            SameKindOtherTitles = () => _state.NoteWidgets.Where(other => other != note).Select(other => other.Title),
        };
        window.WidgetStateChanged += (_, _) =>
        {
            window.CaptureState();
            ScheduleSave();
        };
        window.DragEnded += (_, _) => ReconcileScreenAfterDrag(window);
        _widgetWindows.Add(window);
        return window;
    }

    /// <summary>
    /// The card of one information component of <paramref name="experience"/>; its weather comes
    /// from the shared fetcher, for the saved city.
    /// </summary>
    internal InformationWidgetWindow CreateInformationWindow(
        InformationWidgetState state,
        DesktopExperienceState experience,
        DesktopComponentKind kind)
    {
        var window = new InformationWidgetWindow(state, experience, kind)
        {
            WeatherSource = cancellationToken => Weather.GetAsync(_state.WeatherCity, cancellationToken)
        };
        window.ApplyStyle(_state.Style);
        window.WidgetStateChanged += (_, _) =>
        {
            if (ExperienceChangesSuppressed)
                return;
            window.CaptureState();
            ScheduleSave();
        };
        window.DragEnded += (_, _) => ReconcileScreenAfterDrag(window);
        _widgetWindows.Add(window);
        return window;
    }

    /// <summary>The quick places card; the caller sets its places, component and placement.</summary>
    internal QuickPlacesWindow CreateQuickPlacesWindow()
    {
        var window = new QuickPlacesWindow();
        window.ApplyStyle(_state.Style);
        // The card's placement is its component's, written back by the base window.
        window.WidgetStateChanged += (_, _) => ScheduleSave();
        window.DragEnded += (_, _) => ReconcileScreenAfterDrag(window);
        _widgetWindows.Add(window);
        return window;
    }

    /// <summary>Shows a todo list in its component's look.</summary>
    internal static void ApplyTodoComponent(TodoWidgetWindow window, DesktopComponentState component)
    {
        window.ApplyAppearance(component.Appearance);
        window.WidgetCornerRadius = component.CornerRadius;
        window.SetContentFontScale(component.FontScale);
        window.SetContentFontFamily(component.FontFamily);
    }

    internal static void CopyTodoLookFromComponent(TodoWidgetState todo, DesktopComponentState component)
    {
        FileBoxGroupRules.CopyAppearance(component.Appearance, todo.Appearance);
        todo.CornerRadius = component.CornerRadius;
        todo.FontScale = component.FontScale;
        todo.FontFamily = component.FontFamily;
    }

    internal static void SyncComponentFromTodo(DesktopComponentState component, TodoWidgetState todo)
    {
        FileBoxGroupRules.CopyAppearance(todo.Appearance, component.Appearance);
        component.CornerRadius = todo.CornerRadius;
        component.FontScale = todo.FontScale;
        component.FontFamily = todo.FontFamily;
        component.IsLocked = todo.IsLocked;
        component.Placement = ScreenProfileAccessor.ClonePlacement(todo.Placement);
    }

    /// <summary>Gives a new card the shared card look of <see cref="AppState.Style"/>.</summary>
    internal void UseSharedLook(WidgetAppearanceState appearance)
    {
        var look = DesktopStyleRules.Appearance(_state.Style);
        appearance.BackgroundColor = look.BackgroundColor;
        appearance.BackgroundOpacity = look.BackgroundOpacity;
        appearance.HeaderColor = look.HeaderColor;
        appearance.HeaderOpacity = look.HeaderOpacity;
        appearance.TextColor = look.TextColor;
    }

    /// <summary>Shows or hides every widget and file box, on every screen (the ToggleWidgets hotkey).</summary>
    internal void SetWidgetsVisible(bool visible)
    {
        _widgetsHidden = !visible;
        foreach (var window in _widgetWindows.Concat<WidgetWindowBase>(_fileBoxWindows).ToList())
        {
            // A hidden note's or box's window stays out of view (the host builds one for another
            // screen's note), and the unclaimed box waits for RefreshDesktopFiles below.
            // Another screen's window is shown by the host, at its place on that screen.
            if (visible && window is not NoteWidgetWindow { State.IsHidden: true }
                and not FileBoxWindow { State.IsHidden: true } and not FileBoxWindow { IsUnclaimedDesktop: true })
            {
                if (_multiScreen?.TryShowSecondaryWindow(window) != true)
                {
                    window.Show();
                    // An edge-docked box keeps its dock position (the edge dock applies it below).
                    if (window is not FileBoxWindow { IsEdgeDocked: true })
                        window.ApplyReservedEdges(WindowScreenRecovery.ReservedEdgeTarget, WindowScreenRecovery.CurrentLayout());
                }
            }
            else if (!visible)
                window.Hide();
        }

        if (visible)
        {
            _fileBoxEdgeDock?.ApplyAll();
            RefreshDesktopFiles();
        }
    }

    private void HandleWidgetHotkey(GlobalHotkeyKind kind)
    {
        if (kind == GlobalHotkeyKind.ToggleWidgets)
        {
            SetWidgetsVisible(_widgetsHidden);
        }
        else if (kind == GlobalHotkeyKind.QuickTodo
                 && ScreenProfileAccessor.GetPrimaryTodoId(_state, null) is { } primaryTodoId
                 && _widgetWindows.OfType<TodoWidgetWindow>().FirstOrDefault(window => window.State.Id == primaryTodoId) is { } todoWindow)
        {
            if (_widgetsHidden)
                SetWidgetsVisible(true);
            todoWindow.QuickAddAndFocus();
        }
    }

    private void ShowWidget(WidgetWindowBase window)
    {
        if (!_widgetsHidden)
            window.Show();
    }

    /// <summary>At exit: every widget writes its state back into AppState, then closes.</summary>
    private void StopWidgets()
    {
        foreach (var window in _widgetWindows.ToList())
        {
            switch (window)
            {
                case TodoWidgetWindow todo:
                    todo.CaptureState();
                    break;
                case NoteWidgetWindow note:
                    note.CaptureState();
                    break;
                case InformationWidgetWindow information:
                    information.CaptureState();
                    break;
            }

            window.CanClose = true;
            try
            {
                window.Close();
            }
            catch (InvalidOperationException)
            {
                // The window was already closing with the application.
            }
        }

        _widgetWindows.Clear();
    }
}
