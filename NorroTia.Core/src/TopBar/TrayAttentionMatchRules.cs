/*
 * Picks which tray icon candidates to mark for attention by matching each candidate's process ID
 * against a given set and, for candidates with process ID 0, its executable path.
 * FindUniqueTargetIndex returns one candidate's index only when exactly one nonzero process ID
 * matches. FindHighlightedIndices collects every process ID match plus each path match whose path
 * occurs once among all candidates.
 */
namespace NorroTia.Core.TopBar;

/// <summary>Pure Explorer tray identity and synchronization rules.</summary>
public static class TrayAttentionMatchRules
{
    /// <summary>Returns the unique target child index, or -1 when the PID match is missing or not unique.</summary>
    public static int FindUniqueTargetIndex(IReadOnlyList<TrayAttentionCandidate> candidates, IReadOnlySet<uint> targetProcessIds)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // A null or empty target set gives -1 instead of throwing.
        if (targetProcessIds is null || targetProcessIds.Count == 0) return -1;
        var found = -1;
        foreach (var candidate in candidates)
        {
            if (candidate.ProcessId != 0 && targetProcessIds.Contains(candidate.ProcessId))
            {
                // A second match makes the result ambiguous: process IDs 7, 9, 7 with target {7}
                // return -1 at the third candidate.
                if (found >= 0) return -1;
                found = candidate.Index;
            }
        }
        return found;
    }

    /// <summary>Exclusive PID matches plus safe executable disambiguation for 32-bit/64-bit Explorer.</summary>
    public static HashSet<int> FindHighlightedIndices(
        IReadOnlyList<TrayAttentionCandidate> candidates,
        IReadOnlySet<uint>? attentionProcessIds,
        IReadOnlySet<string>? attentionExecutables = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        var highlighted = new HashSet<int>();
        if (candidates.Count == 0) return highlighted;

        if (attentionProcessIds is { Count: > 0 })
        {
            foreach (var candidate in candidates)
            {
                if (candidate.ProcessId != 0 && attentionProcessIds.Contains(candidate.ProcessId))
                {
                    // Unlike FindUniqueTargetIndex, several process ID matches are all kept here.
                    highlighted.Add(candidate.Index);
                }
            }
        }

        if (attentionExecutables is { Count: > 0 })
        {
            // Counts cover every candidate with a path, including those with a process ID, and
            // ignore case, so a path seen twice is never matched.
            var executableCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate.ExecutablePath)) continue;
                executableCounts[candidate.ExecutablePath] = executableCounts.TryGetValue(candidate.ExecutablePath, out var count)
                    ? count + 1
                    : 1;
            }

            foreach (var candidate in candidates)
            {
                if (candidate.ProcessId == 0
                    && !string.IsNullOrWhiteSpace(candidate.ExecutablePath)
                    && attentionExecutables.Contains(candidate.ExecutablePath)
                    && executableCounts.TryGetValue(candidate.ExecutablePath, out var executableCount)
                    && executableCount == 1)
                {
                    highlighted.Add(candidate.Index);
                }
            }
        }

        return highlighted;
    }
}
