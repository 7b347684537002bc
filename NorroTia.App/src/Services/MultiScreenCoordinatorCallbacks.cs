/*
 * Groups the delegates that a multi-screen coordinator is given to create each kind of widget
 * window, read and copy widget state, and trigger saving, docking, sampling and settings
 * refreshes. Every member except the card-suppression check is required, so an instance cannot be
 * built without supplying them.
 */
using System;
using System.Collections.Generic;
using NorroTia.App.Windows;
using NorroTia.Core.Models;

namespace NorroTia.App.Services;

/// <summary>
/// Links a window to its screen key; BuiltInKind is optional and defaults to null.
/// </summary>
internal sealed record WindowScreenTag(string ScreenKey, DesktopComponentKind? BuiltInKind = null);

internal sealed class MultiScreenCoordinatorCallbacks
{
    public required Func<InformationWidgetState> GetInformationState { get; init; }
    public required Func<InformationWidgetState, DesktopExperienceState, DesktopComponentKind, InformationWidgetWindow> CreateInformationWindow { get; init; }
    public required Func<TodoWidgetState, DesktopComponentState?, TodoWidgetWindow> CreateTodoWindow { get; init; }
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
    /// <summary>
    /// Receives the work as an argument, so the callee decides what runs around that work.
    /// </summary>
    public required Action<Action> RunSuppressingExperienceChanges { get; init; }
    /// <summary>
    /// Unlike every other member, this one is optional, so it can be null and needs a null check
    /// before it is invoked.
    /// </summary>
    public Func<string, DesktopComponentKind, bool>? IsInformationCardSuppressed { get; init; }
}
