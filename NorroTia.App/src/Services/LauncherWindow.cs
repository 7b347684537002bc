/*
 * Immutable records describing a launcher place, which may be a file box carrying its own entries,
 * and a directory listing with truncation and error details.
 */
using NorroTia.App.Windows;

namespace NorroTia.App.Services;

internal sealed record LauncherPlace(
    string Id,
    string Name,
    string Subtitle,
    string Path,
    string Glyph,
    bool IsFileBox,
    IReadOnlyList<LauncherPanelEntry>? BoxEntries = null,
    bool IsPinnedCustom = false);

internal sealed record LauncherDirectoryListing(
    IReadOnlyList<LauncherPanelEntry> Entries,
    bool Truncated,
    string? Error);
