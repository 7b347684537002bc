/*
 * Holds the launcher's saved preferences: view and sort flags, enum modes, favorite keys, pinned
 * folder paths and per-key open counts. Normalize repairs state loaded from storage by resetting
 * undefined enum values, deduplicating and capping the lists, and rebuilding the counts. The pin,
 * favorite and open-count methods then edit that state in place and keep it within the same caps.
 * Unknown JSON properties go into ExtensionData so a load-and-save round trip does not lose them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class LauncherPreferencesState
{
    /// <summary>
    /// These caps are applied in bulk by Normalize and one item at a time by PinFolder,
    /// ToggleFavoriteKey and RecordOpen.
    /// </summary>
    public const int MaxFavoriteKeys = 64;
    public const int MaxPinnedFolders = 16;
    public const int MaxOpenCounts = 200;

    public LauncherMainTab LastTab { get; set; } = LauncherMainTab.Apps;
    public bool AppsSortByName { get; set; }
    public bool FilesSortByModified { get; set; }
    public bool FilesUseListView { get; set; }
    public bool GroupsUseListView { get; set; }
    public bool UseEverything { get; set; }
    public bool ShowRecentFiles { get; set; } = true;
    public LauncherFavoriteMode FavoriteMode { get; set; } = LauncherFavoriteMode.FollowDock;
    public LauncherBackdropMode BackdropMode { get; set; } = LauncherBackdropMode.LiveWindow;
    public List<string> FavoriteKeys { get; set; } = [];
    public List<string> PinnedFolders { get; set; } = [];
    /// <summary>
    /// Keys match case-insensitively; Normalize rebuilds the dictionary with this comparer whatever
    /// instance was assigned.
    /// </summary>
    public Dictionary<string, int> OpenCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// System.Text.Json puts any JSON property with no matching member here and writes it back when
    /// the object is serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    public void Normalize()
    {
        // Stored data can hold numbers that match no enum member, so each mode falls back to its
        // property default.
        if (!Enum.IsDefined(LastTab))
        {
            LastTab = LauncherMainTab.Apps;
        }
        if (!Enum.IsDefined(FavoriteMode))
        {
            FavoriteMode = LauncherFavoriteMode.FollowDock;
        }
        if (!Enum.IsDefined(BackdropMode))
        {
            BackdropMode = LauncherBackdropMode.LiveWindow;
        }
        // Favorites are trimmed, blanks are dropped, and duplicates are removed case-sensitively,
        // keeping the first occurrence; only the first 64 survive, in their stored order.
        FavoriteKeys = [.. (FavoriteKeys ?? [])
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Select(key => key.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxFavoriteKeys)];
        // Paths that cannot be normalized are dropped, and duplicates are compared
        // case-insensitively after normalization, so "C:\A\" and "c:\a" become one entry; the
        // first 16 are kept.
        PinnedFolders = [.. (PinnedFolders ?? [])
            .Select(NormalizeFolderPath)
            .Where(path => path is not null)
            .Select(path => path!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxPinnedFolders)];

        // Entries are visited highest count first, with ties ordered by key, so keys that trim to
        // the same text keep the larger count. For example, "A"=5 and " a"=3 leave only "A"=5. The
        // loop stops at 200 keys, so the most-used entries are the ones kept.
        var countsByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (OpenCounts is { Count: > 0 })
        {
            foreach (var entry in OpenCounts
                .Where(p => !string.IsNullOrWhiteSpace(p.Key) && p.Value > 0)
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                var path = entry.Key.Trim();
                if (!countsByPath.ContainsKey(path))
                {
                    countsByPath[path] = entry.Value;
                    if (countsByPath.Count >= MaxOpenCounts) { break; }
                }
            }
        }
        OpenCounts = countsByPath;
    }

    /// <summary>
    /// Returns null for blank, relative or unparseable input, and otherwise returns the full path
    /// without trailing separators. For example, "C:\Games\" becomes "C:\Games".
    /// </summary>
    public static string? NormalizeFolderPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        var trimmed = path.Trim();
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return null;
        }
        try
        {
            var full = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(full);
            // A root such as "C:\" keeps its separator, because trimming it to "C:" would make a
            // drive-relative path.
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd('\\', '/');
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    public bool IsFolderPinned(string? path)
    {
        var normalized = NormalizeFolderPath(path);
        return normalized is not null
               && PinnedFolders is { Count: > 0 }
               && PinnedFolders.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns false for an invalid or already pinned path. At the cap, the oldest pin at index 0
    /// is evicted to make room for the new one.
    /// </summary>
    public bool PinFolder(string? path)
    {
        var normalized = NormalizeFolderPath(path);
        if (normalized is null)
        {
            return false;
        }
        PinnedFolders ??= [];
        if (PinnedFolders.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (PinnedFolders.Count >= MaxPinnedFolders)
        {
            PinnedFolders.RemoveAt(0);
        }
        PinnedFolders.Add(normalized);
        return true;
    }

    /// <summary>
    /// Removes every case-insensitive match and returns true only if something was removed.
    /// </summary>
    public bool UnpinFolder(string? path)
    {
        var normalized = NormalizeFolderPath(path);
        return normalized is not null
            && PinnedFolders is not null
            && PinnedFolders.RemoveAll(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    /// <summary>
    /// Increments the trimmed key's count, capped at 10,000. When the dictionary grows past 200
    /// keys, every other key is halved with integer division and keys that reach zero are dropped;
    /// for example, 7 becomes 3 and 1 is removed. If the dictionary is still too large, the lowest
    /// counts are removed one at a time. The key just opened is never halved or evicted.
    /// </summary>
    public void RecordOpen(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        OpenCounts ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var trimmed = key.Trim();
        OpenCounts[trimmed] = OpenCounts.TryGetValue(trimmed, out var existing)
            ? Math.Min(existing + 1, 10_000)
            : 1;
        if (OpenCounts.Count > MaxOpenCounts)
        {
            foreach (var stale in OpenCounts.Keys.ToArray())
            {
                if (string.Equals(stale, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var halved = OpenCounts[stale] / 2;
                if (halved <= 0) { OpenCounts.Remove(stale); } else { OpenCounts[stale] = halved; }
            }
            while (OpenCounts.Count > MaxOpenCounts)
            {
                var weakest = OpenCounts
                    .Where(p => !string.Equals(p.Key, trimmed, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.Value)
                    .Select(p => p.Key)
                    .FirstOrDefault();
                if (weakest is null) { break; }
                OpenCounts.Remove(weakest);
            }
        }
    }

    /// <summary>
    /// Trims the key the same way RecordOpen does; returns 0 for a blank or unknown key.
    /// </summary>
    public int GetOpenCount(string? key) =>
        !string.IsNullOrWhiteSpace(key)
        && OpenCounts is { Count: > 0 }
        && OpenCounts.TryGetValue(key.Trim(), out var count)
            ? count
            : 0;

    /// <summary>
    /// True if any of the supplied keys are pinned to the independent
    /// favorite strip.
    /// </summary>
    public bool IsIndependentFavorite(IEnumerable<string> keys)
    {
        if (FavoriteKeys is not { Count: > 0 })
        {
            return false;
        }
        foreach (var key in keys)
        {
            // Matching is ordinal and case-sensitive, the same as the deduplication in Normalize.
            if (FavoriteKeys.Contains(key, StringComparer.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Toggle the favorite membership for an item. <paramref name="primaryKey"/>
    /// becomes the stored entry on add; any of <paramref name="allKeys"/>
    /// already in the list are removed so alternate identities of the same
    /// item are treated as one entry.
    /// Returns true when the item was added, false when it was removed.
    /// </summary>
    public bool ToggleFavoriteKey(string primaryKey, IEnumerable<string>? allKeys = null)
    {
        FavoriteKeys ??= [];
        // primaryKey is placed first so it is part of the removal set even when allKeys omits it.
        var candidates = allKeys is null
            ? [primaryKey]
            : allKeys.Prepend(primaryKey).Distinct(StringComparer.Ordinal).ToArray();
        var removed = FavoriteKeys.RemoveAll(existing => candidates.Contains(existing, StringComparer.Ordinal));
        // If any alternate identity was already stored, the call only removes; it never swaps in
        // primaryKey.
        if (removed > 0)
        {
            return false;
        }
        // A blank primaryKey with nothing removed changes nothing and returns false.
        if (!string.IsNullOrWhiteSpace(primaryKey))
        {
            FavoriteKeys.Add(primaryKey);
            if (FavoriteKeys.Count > MaxFavoriteKeys)
            {
                // Overflow drops the oldest favorites from the front of the list.
                FavoriteKeys.RemoveRange(0, FavoriteKeys.Count - MaxFavoriteKeys);
            }
            return true;
        }
        return false;
    }
}
