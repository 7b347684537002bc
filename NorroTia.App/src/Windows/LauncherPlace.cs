/*
 * Immutable description of one launcher place, with optional path, file-box entries and pin flag.
 */
namespace NorroTia.App.Windows;

internal sealed record LauncherPlace(
    string Id,
    string Name,
    string Subtitle,
    string? Path,
    string Glyph,
    bool IsFileBox,
    IReadOnlyList<LauncherPanelEntry>? BoxEntries = null,
    bool IsPinnedCustom = false);
