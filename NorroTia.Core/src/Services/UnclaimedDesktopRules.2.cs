/*
 * Decides when the box of desktop entries that no other box claims is shown, and keeps its state
 * consistent. Dismiss stores the box's current paths, and the window returns only when a path
 * outside that list appears. PruneDismissedPaths drops stored paths that have left the box.
 * Normalize keeps one such box, and Plan compares its items with a desktop snapshot.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

public static class UnclaimedDesktopRules
{
    public const string Title = "未归类";

    /// <summary>
    /// Case-insensitive, so "C:\A.txt" and "c:\a.txt" count as one path in dismissals and in Plan's
    /// desktop lookup.
    /// </summary>
    private static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

    public static void SetEnabled(AppState state, bool enabled)
    {
        state.UnclaimedDesktopEnabled = enabled;
        // Toggling either way forgets earlier dismissals.
        ClearDismissed(state);
    }

    public static void ClearDismissed(AppState state)
    {
        state.UnclaimedDesktopDismissedPaths.Clear();
    }

    public static void Dismiss(AppState state, FileBoxState view)
    {
        // Replaces rather than appends: the dismissed list becomes exactly the box's current
        // paths.
        state.UnclaimedDesktopDismissedPaths = NormalizePaths(view.Items.Select(static item => item.Path));
    }

    public static List<string> NormalizePaths(IEnumerable<string> paths)
    {
        // Null input gives an empty list, blanks are dropped and the rest trimmed, and case
        // variants keep their first spelling: [" a.txt", "A.TXT", ""] becomes ["a.txt"].
        return (paths ?? Array.Empty<string>())
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(static path => path.Trim())
            .Distinct(PathComparer)
            .ToList();
    }

    public static bool PruneDismissedPaths(AppState state, FileBoxState view)
    {
        var current = view.Items.Select(static item => item.Path).ToHashSet(PathComparer);
        // True only if something was removed, so callers can tell whether the state changed.
        return state.UnclaimedDesktopDismissedPaths.RemoveAll(path => !current.Contains(path)) > 0;
    }

    public static bool ShouldShowWindow(AppState state, FileBoxState? view)
    {
        if (!state.CleanDesktopEnabled || !state.UnclaimedDesktopEnabled || view?.Items?.Count is not > 0)
        {
            return false;
        }

        var dismissed = state.UnclaimedDesktopDismissedPaths.ToHashSet(PathComparer);
        // Any undismissed item brings the window back.
        return view.Items.Any(item => !dismissed.Contains(item.Path));
    }

    public static bool IsTemporarilyHidden(AppState state, FileBoxState? view)
    {
        // True only when the box would qualify but every item is dismissed, telling a dismissal
        // apart from having nothing to show.
        return state.CleanDesktopEnabled
            && state.UnclaimedDesktopEnabled
            && view?.Items?.Count is > 0
            && !ShouldShowWindow(state, view);
    }

    public static bool IsAutomationEffective(AppState state)
        => state.FileBoxAutomationEnabled || state.CleanDesktopEnabled;

    public static void Normalize(IEnumerable<FileBoxState> boxes)
    {
        var group = boxes.Where(static box => box.IsUnclaimedDesktop).ToList();
        // Without a flagged box on the primary screen the first flagged box wins; with none,
        // primary is null and nothing changes.
        var primary = group.FirstOrDefault(static box => ScreenProfileAccessor.IsPrimary(box.ScreenKey))
            ?? group.FirstOrDefault();
        foreach (var box in group)
        {
            // Clears the flag on every other box, so at most one keeps it.
            box.IsUnclaimedDesktop = ReferenceEquals(box, primary);
        }

        if (primary is null) return;
        // Forces the fixed title and strips visibility, category, collection and tab-group
        // settings.
        primary.Title = Title;
        primary.ScreenKey = null;
        primary.IsHidden = false;
        primary.DesktopCategory = DesktopGroupCategory.None;
        primary.CollectExtensions.Clear();
        primary.CollectFolders = false;
        primary.AutoCollectExcludedPaths.Clear();
        primary.GroupId = null;
        primary.TabOrder = 0;
        primary.IsActiveTab = false;
        primary.HoverSwitchTabs = false;
    }

    /// <summary>
    /// Entries [a, B] with items [a, b]: a matches exactly and leaves the order, b matches B only
    /// by case and goes to Updates, so Order is [B].
    /// </summary>
    public static (IReadOnlyList<string> Order, IReadOnlyDictionary<Guid, string> Updates) Plan(
        FileBoxState view,
        DesktopEntrySnapshot desktop,
        IEnumerable<FileBoxState> boxes)
    {
        var claimed = FileMappingService.ClaimedPaths(boxes);
        // Entries must be unique ignoring case, since ToDictionary throws on a repeated key; each
        // value keeps the snapshot's spelling.
        var desktopOrder = desktop.Entries.Where(path => !claimed.Contains(path))
            .ToDictionary(path => path, path => path, PathComparer);
        var updates = new Dictionary<Guid, string>();
        foreach (var item in view.Items)
        {
            if (desktopOrder.TryGetValue(item.Path, out var actualPath))
            {
                if (string.Equals(actualPath, item.Path, StringComparison.Ordinal)) desktopOrder.Remove(item.Path);
                else updates[item.Id] = item.Path;
                continue;
            }
            var root = FileMappingService.IsShellEntry(item.Path)
                ? null : Path.GetDirectoryName(item.Path);
            // A missing item stays out of Updates only when it is unclaimed and its folder is a
            // desktop root that was unreadable or lists the item as unreadable, so its absence
            // proves nothing.
            if (claimed.Contains(item.Path) || root is null || !desktop.Roots.Contains(root)
                || desktop.ReadableRoots.Contains(root) && !desktop.UnreadableEntries.Contains(item.Path))
                updates[item.Id] = item.Path;
        }
        return (desktop.Entries.Where(desktopOrder.ContainsKey).ToArray(), updates);
    }
}
