/*
 * Immutable result of copying a primary screen profile: the profile, pixel bounds per component,
 * the created to-do, and its optional bounds.
 */
using NorroTia.Core.Dock;

namespace NorroTia.Core.Models;

public sealed record CopyPrimaryProfileResult(
    ScreenProfileState Profile,
    IReadOnlyDictionary<DesktopComponentKind, PixelRect> ComponentPixelBounds,
    TodoWidgetState CreatedTodo,
    PixelRect? CreatedTodoPixelBounds);
