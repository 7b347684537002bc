using System;
using System.Collections.Generic;
using NorroTia.App.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

/// <summary>
/// A launcher entry for one candidate, with its optional pinned app, source and display metadata.
/// </summary>
internal sealed record LauncherPanelEntry(
    TopBarSearchCandidate Candidate,
    string Source,
    DockPinnedApp? Pinned = null,
    bool IsSavedFallback = false,
    string? StartMenuFolder = null,
    DateTimeOffset? LastAccessedLocal = null,
    string? IconSource = null,
    long? FileSizeBytes = null)
{
    // One identifier per launch variant. A pinned app with an AppUserModelId is
    // keyed by that id; otherwise the target path, executable path or candidate
    // path is used, combined with the arguments and working directory.
    internal string Key =>
        DockShortcuts.LaunchVariantKey(
            Pinned?.AppUserModelId is { Length: > 0 } aumid
                ? "aumid:" + aumid
                : Pinned?.TargetPath ?? Pinned?.ExecutablePath ?? Candidate.Path,
            Pinned?.Arguments,
            Pinned?.WorkingDirectory);
}

// The result of one launcher favorites refresh: the ordered panel entries and
// the shared Everything state they were resolved against.
internal sealed record LauncherPanelSnapshot(
    IReadOnlyList<LauncherPanelEntry> Entries,
    IReadOnlyList<LauncherPanelEntry> Favorites,
    bool EverythingEnabled,
    IReadOnlyList<LauncherPlace>? Places = null,
    IReadOnlyList<LauncherPanelEntry>? RecentEntries = null);
