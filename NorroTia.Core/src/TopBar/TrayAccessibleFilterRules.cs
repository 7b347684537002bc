/*
 * Filters tray icon candidates by their screen rectangles. It drops candidates with no usable
 * area, those in the overflow chevron's slot, and those that share a slot with any other
 * candidate, and keeps the rest in input order. Two slots match when every edge differs by at most
 * two pixels. A separate check recognises the chevron by comparing its trimmed name, ignoring
 * case, against fixed labels.
 */
namespace NorroTia.Core.TopBar;

public static class TrayAccessibleFilterRules
{
    /// <summary>
    /// The tolerance is inclusive, so edges 2.0 apart still match and edges 2.1 apart do not.
    /// </summary>
    private const double SameSlotTolerancePixels = 2d;

    private static readonly string[] KnownChevronNames =
    [
        "显示隐藏的图标",
        "Show hidden icons",
        "通知 V 形标记",
        "Notification Chevron"
    ];

    public static bool IsOverflowChevronName(string name)
    {
        // Null, empty or whitespace-only names never match.
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var trimmed = name.Trim();
        foreach (string known in KnownChevronNames)
        {
            if (trimmed.Equals(known, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool MatchesSameSlot(TrayIconBounds a, TrayIconBounds b)
    {
        return a.HasArea && b.HasArea &&
               Math.Abs(a.Left - b.Left) <= SameSlotTolerancePixels &&
               Math.Abs(a.Top - b.Top) <= SameSlotTolerancePixels &&
               Math.Abs(a.Right - b.Right) <= SameSlotTolerancePixels &&
               Math.Abs(a.Bottom - b.Bottom) <= SameSlotTolerancePixels;
    }

    public static T[] FilterExclusiveTaskbarCandidates<T>(
        IReadOnlyList<T> candidates,
        Func<T, TrayIconBounds> readBounds,
        TrayIconBounds? chevronBounds = null)
    {
        if (candidates.Count == 0)
        {
            return [];
        }

        // Bounds are read once per candidate, so the pairwise loop calls readBounds n times rather
        // than n squared times.
        var boundsSnapshot = new TrayIconBounds[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            boundsSnapshot[i] = readBounds(candidates[i]);
        }

        var kept = new List<T>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            TrayIconBounds current = boundsSnapshot[i];
            if (!current.HasArea)
            {
                continue;
            }

            // The chevron is only tested when its bounds are given and have area.
            if (chevronBounds is { HasArea: true } chevron &&
                MatchesSameSlot(current, chevron))
            {
                continue;
            }

            bool hasDuplicateSlot = false;
            // Both members of a duplicate pair are removed. For example, two candidates of equal
            // size at Left 100 and Left 101 exclude each other.
            for (int j = 0; j < candidates.Count; j++)
            {
                if (i != j && MatchesSameSlot(current, boundsSnapshot[j]))
                {
                    hasDuplicateSlot = true;
                    break;
                }
            }

            if (!hasDuplicateSlot)
            {
                kept.Add(candidates[i]);
            }
        }

        return [.. kept];
    }
}
