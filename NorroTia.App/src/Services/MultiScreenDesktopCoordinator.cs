using NorroTia.App.Controls;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Layout;

namespace NorroTia.App.Services;

/// <summary>
/// BuiltInKind is nullable, so a tag can carry only a screen key.
/// </summary>
internal sealed record WindowScreenTag(string ScreenKey, DesktopComponentKind? BuiltInKind);

/// <summary>协调器与主窗口共享的业务／生命周期回调。</summary>
internal sealed class MultiScreenCoordinatorCallbacks
{
    /// <summary>
    /// Every required member must be set in the object initializer, or construction does not
    /// compile.
    /// </summary>
    public required Func<InformationWidgetState> GetInformationState { get; init; }
    public required Func<InformationWidgetState, DesktopExperienceState, DesktopComponentKind, InformationWidgetWindow> CreateInformationWindow { get; init; }
    public required Func<TodoWidgetState, DesktopComponentState, TodoWidgetWindow> CreateTodoWindow { get; init; }
    public required Func<NoteWidgetState, NoteWidgetWindow> CreateNoteWindow { get; init; }
    public required Func<IReadOnlyList<FileBoxState>, FileBoxWindow> CreateFileBoxWindow { get; init; }
    public required Func<QuickPlacesWindow> CreateQuickPlacesWindow { get; init; }
    public required Action<TodoWidgetWindow, DesktopComponentState> ApplyTodoComponent { get; init; }
    public required Action<TodoWidgetState, DesktopComponentState> CopyTodoLookFromComponent { get; init; }
    public required Action<DesktopComponentState, TodoWidgetState> SyncComponentFromTodo { get; init; }
    public required Action<WidgetAppearanceState> UseSharedLook { get; init; }
    public required Action ApplyEdgeDock { get; init; }
    public required Action UpdateSamplingMode { get; init; }
    public required Action ScheduleSave { get; init; }
    public required Action SaveNow { get; init; }
    public required Action RefreshSettingsUi { get; init; }
    public required Func<bool> IsDesktopHidden { get; init; }
    public required Action EnsureDesktopVisible { get; init; }
    public required Action<Action> RunSuppressingExperienceChanges { get; init; }
    /// <summary>
    /// This is the only optional callback; it may be null, so callers must check it before use.
    /// </summary>
    public Func<string, DesktopComponentKind, bool>? IsInformationCardSuppressed { get; init; }
}
