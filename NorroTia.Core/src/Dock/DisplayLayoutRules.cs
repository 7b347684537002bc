using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

// Remembers, per display topology, where each tracked window belongs.
//
// Restart-time display recovery only knows the current screens, which suits a
// plain laptop work area. A docking station is different: it has its own
// external displays and its own orientation, and the window should come back
// there rather than settle wherever the work area geometry suggests.
//
// Pure, like the rest of the rules: it sees rectangles and codes, no screens.

public static class DisplayLayoutRules
{
    // A layout that no longer exists should age out rather than accumulate forever.
    public const int MaximumRememberedLayouts = 6;

    // The key must not change when the list order does, so the monitors are
    // sorted into one canonical order first.
    public static string Key(IEnumerable<(PixelRect Rect, uint Dpi)> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        // Example key: "0,0,1920,1080@96;1920,0,4480,1440@144". LINQ ordering is stable, so
        // monitors sharing Left and Top keep their input order in the key.
        return string.Join(';', monitors
            .OrderBy(monitor => monitor.Rect.Left)
            .ThenBy(monitor => monitor.Rect.Top)
            .Select(monitor => $"{monitor.Rect.Left},{monitor.Rect.Top},{monitor.Rect.Right},{monitor.Rect.Bottom}@{monitor.Dpi}"));
    }

    // Most recently used last; the oldest entries fall off the front.
    public static void Remember(WindowPlacement placement, string layout, PixelRect bounds)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // An empty layout or zero-area bounds leave the stored entries untouched.
        if (string.IsNullOrEmpty(layout) || !bounds.HasArea)
        {
            return;
        }

        placement.DisplayLayouts ??= [];
        List<DisplayLayoutPlacement> entries = placement.DisplayLayouts;
        // Removing the layout's old entry before appending moves it to the end as the most recent.
        // Null entries are purged at the same time.
        entries.RemoveAll(entry => entry is null || entry.Layout == layout);
        entries.Add(new DisplayLayoutPlacement
        {
            Layout = layout,
            Left = bounds.Left,
            Top = bounds.Top,
            Right = bounds.Right,
            Bottom = bounds.Bottom,
        });
        if (entries.Count > MaximumRememberedLayouts)
        {
            // With seven entries, the first one, the oldest, is removed.
            entries.RemoveRange(0, entries.Count - MaximumRememberedLayouts);
        }
    }

    public static bool TryRecall(WindowPlacement placement, string layout, out PixelRect bounds)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Remember keeps at most one entry per layout; LastOrDefault takes the newest if more
        // exist.
        DisplayLayoutPlacement? entry = placement.DisplayLayouts?.LastOrDefault(candidate => candidate?.Layout == layout);
        bounds = entry is null
            ? default
            : new PixelRect(entry.Left, entry.Top, entry.Right, entry.Bottom);
        // A stored zero-area entry returns false, even though bounds has already been set.
        return entry is not null && bounds.HasArea;
    }
}
