/*
 * Manages the user's named launcher groups: creating, renaming and deleting them, adding and
 * removing members, and repairing a loaded list. Every incoming name goes through NormalizeName,
 * which trims it and rejects empty, over-long, control-character and reserved names. Group names
 * are unique ignoring case, while member keys are unique under ordinal comparison. The Try methods
 * change the list or group passed in and report failure through their bool result. Normalize works
 * on stored data and returns the incoming list object, refilled, when one is given.
 */
namespace NorroTia.Core.Models;

public sealed record LauncherGroupMember(
    string Key,
    string? FallbackPath = null,
    string? FallbackName = null,
    DockPinnedApp? FallbackPin = null)
{
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; init; }
}

public static class LauncherGroupRules
{
    /// <summary>
    /// Counted after trimming, in string.Length characters.
    /// </summary>
    public const int MaximumNameLength = 32;

    private static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "全部", "常用", "未分组"
    };

    /// <summary>
    /// The name is checked after normalizing, so " Work " is stored as "Work" and is refused if
    /// "work" already exists; the new group gets its Guid from the LauncherGroupState initializer.
    /// </summary>
    public static bool TryCreate(IList<LauncherGroupState> groups, string? name, out LauncherGroupState? group)
    {
        group = null;
        var normalized = NormalizeName(name);
        if (normalized is null || groups.Any(candidate => string.Equals(candidate.Name, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        group = new()
        {
            Name = normalized
        };
        groups.Add(group);
        return true;
    }

    public static bool TryRename(IList<LauncherGroupState> groups, Guid groupId, string? name, out LauncherGroupState? group)
    {
        // When the group exists but the new name is refused, the method returns false yet still
        // passes the unchanged group out.
        group = groups.FirstOrDefault(candidate => candidate.Id == groupId);
        if (group is null)
        {
            return false;
        }

        var normalized = NormalizeName(name);
        // The renamed group itself is left out of the clash check, so changing only the case, as
        // in "work" to "Work", succeeds.
        if (normalized is null || groups.Any(candidate =>
                candidate.Id != groupId && string.Equals(candidate.Name, normalized, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        group.Name = normalized;
        return true;
    }

    public static bool TryDelete(IList<LauncherGroupState> groups, Guid groupId, out LauncherGroupState? removed)
    {
        // Only the first group with a matching Id is removed.
        for (var index = 0; index < groups.Count; index++)
        {
            if (groups[index].Id != groupId)
            {
                continue;
            }

            removed = groups[index];
            groups.RemoveAt(index);
            return true;
        }

        removed = null;
        return false;
    }

    public static bool TryAdd(LauncherGroupState group, LauncherGroupMember member)
    {
        // Blank keys are refused, and the duplicate check is ordinal, so "App" and "app" count as
        // different members.
        if (string.IsNullOrWhiteSpace(member.Key) ||
            group.Members.Any(existing => string.Equals(existing.Key, member.Key, StringComparison.Ordinal)))
        {
            return false;
        }

        group.Members.Add(member);
        return true;
    }

    /// <summary>
    /// Removes every member with the key and returns true if at least one was removed.
    /// </summary>
    public static bool Remove(LauncherGroupState group, string key) =>
        group.Members.RemoveAll(member => string.Equals(member.Key, key, StringComparison.Ordinal)) > 0;

    /// <summary>
    /// 状态损坏时可能出现空 ID 或同名分组；在此收敛为可用目录。
    /// </summary>
    public static List<LauncherGroupState> Normalize(List<LauncherGroupState>? groups)
    {
        var normalizedGroups = new List<LauncherGroupState>();
        var knownIds = new HashSet<Guid>();

        foreach (var source in groups ?? [])
        {
            if (source is null)
            {
                continue;
            }

            var name = NormalizeName(source.Name);
            if (name is null)
            {
                continue;
            }

            // Null and blank-key members are dropped, and DistinctBy keeps the first member for
            // each key in its original order.
            var members = (source.Members ?? [])
                .Where(member => member is not null && !string.IsNullOrWhiteSpace(member.Key))
                .DistinctBy(member => member.Key, StringComparer.Ordinal)
                .ToList();

            // A later group whose name matches an earlier one, ignoring case, is merged into it:
            // its members are appended through TryAdd, which skips keys already present, and its
            // Id and ExtensionData are dropped.
            var duplicate = normalizedGroups.FirstOrDefault(existing =>
                string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase));
            if (duplicate is not null)
            {
                foreach (var member in members)
                {
                    TryAdd(duplicate, member);
                }
                continue;
            }

            // An empty Id, or one already taken by an earlier group, gets a new Guid; merged
            // groups never record their Id here.
            if (source.Id == Guid.Empty || !knownIds.Add(source.Id))
            {
                source.Id = Guid.NewGuid();
                knownIds.Add(source.Id);
            }

            // The source objects themselves are kept and changed, not copied.
            source.Name = name;
            source.Members = members;
            normalizedGroups.Add(source);
        }

        if (groups is null)
        {
            return normalizedGroups;
        }

        // The passed-in list is cleared and refilled, so callers holding that list see the
        // repaired contents.
        groups.Clear();
        groups.AddRange(normalizedGroups);
        return groups;
    }

    private static string? NormalizeName(string? name)
    {
        var normalized = name?.Trim();
        // Tabs or line breaks anywhere in the trimmed name reject it, and the reserved names match
        // ignoring case.
        if (string.IsNullOrEmpty(normalized) ||
            normalized.Length > MaximumNameLength ||
            normalized.Any(char.IsControl) ||
            ReservedNames.Contains(normalized))
        {
            return null;
        }

        return normalized;
    }
}
