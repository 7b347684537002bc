/*
 * Result of listing a directory: entries, a truncation flag, optional error text.
 */
namespace NorroTia.App.Windows;

internal sealed record LauncherDirectoryListing(
    IReadOnlyList<LauncherPanelEntry> Entries,
    bool Truncated,
    string? Error);
