using System.IO;

namespace NorroTia.Core.Services;

/// <summary>Pure policy for the built-in desktop leftover window and its invisible drop source.</summary>
public static class UnclaimedDesktopRules
{
    public const string Title = "未归类";
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>Opt-in to (or out of) the built-in leftover window. Resets the session dismissals.</summary>
    public static void SetEnabled(Models.AppState state, bool enabled)
    {
        state.UnclaimedDesktopEnabled = enabled;
        ClearDismissed(state);
    }

    public static void SetFrameless(Models.AppState state, bool frameless) =>
        state.UnclaimedDesktopFrameless = frameless;

    public static void ClearDismissed(Models.AppState state) =>
        state.UnclaimedDesktopDismissedPaths.Clear();

    /// <summary>
    /// Null input yields an empty list. Paths differing only in case collapse to the first trimmed
    /// spelling.
    /// </summary>
    public static List<string> NormalizePaths(IEnumerable<string> paths) =>
        (paths ?? Array.Empty<string>())
        .Where(path => !string.IsNullOrWhiteSpace(path))
        .Select(path => path.Trim())
        .Distinct(PathComparer)
        .ToList();

    /// <summary>
    /// Replaces the dismissals with the current paths rather than adding to them.
    /// </summary>
    public static void Dismiss(Models.AppState state, Models.FileBoxState view) =>
        state.UnclaimedDesktopDismissedPaths = NormalizePaths(view.Items.Select(item => item.Path));

    public static bool PruneDismissedPaths(Models.AppState state, Models.FileBoxState view)
    {
        var current = view.Items.Select(item => item.Path).ToHashSet(PathComparer);
        // Returns true only when something was removed, so a caller can tell whether the state
        // changed.
        return state.UnclaimedDesktopDismissedPaths.RemoveAll(path => !current.Contains(path)) > 0;
    }

    /// <summary>Shown only when enabled and a non-dismissed entry remains.</summary>
    public static bool ShouldShowWindow(Models.AppState state, Models.FileBoxState? view)
    {
        // Both flags must be on. A null or empty view never shows.
        if (!state.CleanDesktopEnabled || !state.UnclaimedDesktopEnabled || view is not { Items.Count: > 0 })
            return false;
        var dismissed = state.UnclaimedDesktopDismissedPaths.ToHashSet(PathComparer);
        return view.Items.Any(item => !dismissed.Contains(item.Path));
    }

    /// <summary>True when every current entry has been hidden by this session's dismissals.</summary>
    public static bool IsTemporarilyHidden(Models.AppState state, Models.FileBoxState? view) =>
        state.CleanDesktopEnabled && state.UnclaimedDesktopEnabled && view is { Items.Count: > 0 }
        && !ShouldShowWindow(state, view);

    /// <summary>Mapping watchers drive both classification and the built-in presentation.</summary>
    public static bool ShouldWatchMappings(Models.AppState state) =>
        state.FileBoxAutomationEnabled || state.CleanDesktopEnabled;

    /// <summary>File Box decides whether drops become custom mappings; cleaning governs auto-classification.</summary>
    public static bool ShouldAutoCollectIntoOrdinaryBoxes(Models.AppState state) =>
        state.FileBoxAutomationEnabled;

    /// <summary>Automatic processing is active when File Box automation OR Desktop Cleaning is opted in.</summary>
    public static bool IsAutomationEffective(Models.AppState state) => ShouldWatchMappings(state);

    /// <summary>
    /// Frameless leftover windows use colour alone when their chrome is hidden: one opaque wallpaper-coloured
    /// rectangle, with no shadow, border, or translucency. Pointer reveal, dragging, resizing, keyboard focus,
    /// selection, peek, and settings temporarily restore their ordinary chrome.
    /// </summary>
    public static bool ShouldUseFramelessIdleVisual(bool isUnclaimedDesktop, bool framelessEnabled,
        bool isHideWhenIdleEnabled, bool isEdgeDocked, bool isCollapsed, bool isHighContrast,
        bool isChromeRevealed, bool isInteractionActive, bool isDraggingOrResizing, bool isWidgetSelected,
        bool isKeyboardFocusWithin, bool isPeekRevealed, bool isSettingsRevealed)
    {
        if (!isUnclaimedDesktop || !framelessEnabled || isHideWhenIdleEnabled || isEdgeDocked || isCollapsed
            || isHighContrast)
            return false;
        return !isChromeRevealed && !isInteractionActive && !isDraggingOrResizing && !isWidgetSelected
            && !isKeyboardFocusWithin && !isPeekRevealed && !isSettingsRevealed;
    }

    /// <summary>This feature has one leftover window; surplus flags or formerly named boxes do not make it many.</summary>
    public static void Normalize(IEnumerable<Models.FileBoxState> boxes)
    {
        var owners = boxes.Where(box => box.IsUnclaimedDesktop).ToList();
        // The first box on the primary screen wins, otherwise the first flagged box. The loop
        // leaves the flag set on the keeper only.
        var keeper = owners.FirstOrDefault(box => Models.ScreenProfileAccessor.IsPrimary(box.ScreenKey))
                     ?? owners.FirstOrDefault();
        foreach (var duplicate in owners)
            duplicate.IsUnclaimedDesktop = ReferenceEquals(duplicate, keeper);
        if (keeper is null)
            return;

        // Strips title, screen, category, collection, grouping and tab settings, so the keeper
        // acts only as the leftover window.
        keeper.Title = Title;
        keeper.ScreenKey = null;
        keeper.IsHidden = false;
        keeper.DesktopCategory = Models.DesktopGroupCategory.None;
        keeper.CollectExtensions.Clear();
        keeper.CollectFolders = false;
        keeper.AutoCollectExcludedPaths.Clear();
        keeper.GroupId = null;
        keeper.TabOrder = 0;
        keeper.IsActiveTab = false;
        keeper.HoverSwitchTabs = false;
    }

    /// <summary>
    /// Matched entries are purposely severed from their old custom mappings and projected only here. Every mapped id
    /// is then audited against the full current desktop: a missing non-matching source is an ordinary mapping, while
    /// an existing, ungoverned (often access-denied or subfolder) source is invalid and already removed from the model.
    /// </summary>
    public static (IReadOnlyList<string> Paths, IReadOnlyDictionary<Guid, string> Invalid) Plan(
        Models.FileBoxState view, DesktopEntrySnapshot desktop, IEnumerable<Models.FileBoxState> boxes)
    {
        var claimed = FileMappingService.ClaimedPaths(boxes);
        var matches = desktop.Entries.Where(path => !claimed.Contains(path))
            .ToDictionary(path => path, path => path, PathComparer);
        var invalid = new Dictionary<Guid, string>();
        foreach (var mapping in view.Items)
        {
            if (matches.TryGetValue(mapping.Path, out var live))
            {
                // Lookup in matches ignores case, but this comparison does not. A mapping "a.txt"
                // against live "A.txt" is marked invalid, and "A.txt" stays in matches and is
                // still projected.
                if (string.Equals(live, mapping.Path, StringComparison.Ordinal))
                    matches.Remove(mapping.Path);
                else
                    invalid[mapping.Id] = mapping.Path;
                continue;
            }

            var parent = FileMappingService.IsShellEntry(mapping.Path) ? null : Path.GetDirectoryName(mapping.Path);
            // A mapping is kept only when its parent is a desktop root and either that root is
            // unreadable or the entry itself is listed as unreadable. Claimed paths, shell entries
            // and other parents are invalid.
            if (claimed.Contains(mapping.Path) || parent is null || !desktop.Roots.Contains(parent)
                || (desktop.ReadableRoots.Contains(parent) && !desktop.UnreadableEntries.Contains(mapping.Path)))
                invalid[mapping.Id] = mapping.Path;
        }
        // Output order follows the desktop enumeration, not the order of the view's items.
        return (desktop.Entries.Where(matches.ContainsKey).ToArray(), invalid);
    }

}
