using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

// Decides where a window lands when windows
// that span several displays are recalled after the topology has changed.
//
// Pure, like PlacementResolver: it sees rectangles and queries no screens.
// What counts as a display's work area (the taskbar is excluded) and where
// the nearest area falls from a window are PlacementResolver's decisions.

public static class DisplayArrivalRules
{
    /// <summary>
    /// Pixel step between cascade grid cells, horizontally and vertically.
    /// </summary>
    public const int CascadeStride = 24;

    // When a window with a known minimum size cannot find a free spot, its size is reduced
    // by this factor of the recall size at each step, down to MinimumScale.
    public const double ShrinkStep = 0.1;

    // The smallest scale tried, as a ratio of the window's size at recall.
    public const double MinimumScale = 0.5;

    // Places cards.Length windows, one per card, preserving their relative layout.
    // A window that fits inside a current work area stays exactly where the user put it
    // and those positions are reserved. Each window that does not fit is anchored inside
    // the work area nearest to it and cascaded past whatever is already there, so windows
    // sharing a monitor do not stack exactly. Displaced windows are handled top to bottom,
    // then left to right. reserved rectangles, when given, are seeded as occupied so windows
    // placed in an earlier pass are cascaded away from too. When no free spot exists, the
    // window is clamped inside the nearest area.
    //
    // Optional per-window minimumSizes (same order as cards) let a window shrink step by step,
    // never below its own minimum; a window whose minimum exceeds its scaled size holds the
    // minimum. No entry, or a null entry, keeps the window's own size.
    public static IReadOnlyList<PixelRect> Gather(
        IReadOnlyList<PixelRect> cards,
        IReadOnlyList<PixelRect> workAreas,
        PixelRect fallback,
        IReadOnlyList<PixelRect>? reserved = null,
        IReadOnlyList<(int Width, int Height)?>? minimumSizes = null)
    {
        ArgumentNullException.ThrowIfNull(cards);
        ArgumentNullException.ThrowIfNull(workAreas);
        if (minimumSizes is not null && minimumSizes.Count != cards.Count)
        {
            throw new ArgumentException("Minimum sizes, when given, must have one entry per card.", nameof(minimumSizes));
        }

        // Zero-area work areas are ignored. The fallback is used only when none remain.
        List<PixelRect> areas = workAreas.Where(area => area.HasArea).ToList();
        if (areas.Count == 0)
        {
            if (!fallback.HasArea)
            {
                throw new ArgumentException("At least one work area or a valid fallback must have a positive area.", nameof(workAreas));
            }

            areas.Add(fallback);
        }

        // Reserved rectangles without area are dropped, so they never block a cascade cell.
        List<PixelRect> occupied = reserved?.Where(spot => spot.HasArea).ToList() ?? [];
        PixelRect[] placed = new PixelRect[cards.Count];
        List<int> displaced = [];
        for (int index = 0; index < cards.Count; index++)
        {
            PixelRect card = cards[index];
            if (!card.HasArea)
            {
                throw new ArgumentException($"Card bounds must have a positive area (index {index}).", nameof(cards));
            }

            // Windows that fit claim their spots in this first pass, before any displaced window
            // is placed, so displaced windows cascade around them whatever their list order.
            if (areas.Any(area => FitsInside(card, area)))
            {
                placed[index] = card;
                occupied.Add(card);
            }
            else
            {
                displaced.Add(index);
            }
        }

        // Sorting by Top, then Left, makes the cascade order follow the on-screen layout rather
        // than the input order.
        displaced.Sort((first, second) =>
        {
            int rows = cards[first].Top.CompareTo(cards[second].Top);
            return rows != 0 ? rows : cards[first].Left.CompareTo(cards[second].Left);
        });

        foreach (int index in displaced)
        {
            PixelRect card = cards[index];
            PixelRect area = NearestArea(card, areas);
            (int Width, int Height)? floor = minimumSizes?[index];
            PixelRect? spot = null;
            foreach ((int width, int height) in CandidateSizes(card, floor))
            {
                // The first size that finds a free cell wins, so a window shrinks only as far as
                // it has to.
                spot = Cascade(Anchor(card, area, width, height), area, occupied);
                if (spot.HasValue)
                {
                    break;
                }
            }

            // A clamped window may overlap others; it is still marked occupied so later windows
            // avoid it.
            placed[index] = spot ?? PlacementResolver.ClampInside(card, area);
            occupied.Add(placed[index]);
        }

        return placed;
    }

    // Without a known minimum only the current size is tried. With one, the sizes step down
    // from the full size to MinimumScale, each held at the minimum; a size equal to the one
    // just yielded is skipped, so a minimum equal to the current size yields exactly one attempt.
    private static IEnumerable<(int Width, int Height)> CandidateSizes(PixelRect card, (int Width, int Height)? floor)
    {
        if (floor is null)
        {
            yield return (card.Width, card.Height);
            yield break;
        }

        (int Width, int Height) last = default;
        // The 0.001 tolerance absorbs floating-point drift so the 0.5 step is still tried, giving
        // scales 1.0 down to 0.5 in six steps. For a 1000 px wide card with a 700 px minimum
        // width, the widths are 1000, 900, 800, 700, 700, 700, and the repeats are skipped when
        // the height also repeats.
        for (double scale = 1; scale >= MinimumScale - 0.001; scale -= ShrinkStep)
        {
            int width = Math.Max((int)Math.Round(card.Width * scale), floor.Value.Width);
            int height = Math.Max((int)Math.Round(card.Height * scale), floor.Value.Height);
            if (width != last.Width || height != last.Height)
            {
                last = (width, height);
                yield return (width, height);
            }
        }
    }

    // Keeps the window's position when the smaller size still fits, and clamps it back
    // inside the area whenever it would stick out.
    private static PixelRect Anchor(PixelRect card, PixelRect area, int width, int height)
    {
        // The size is capped to the area, so a window can end up below its minimum when the area
        // itself is smaller.
        width = Math.Min(width, area.Width);
        height = Math.Min(height, area.Height);
        int left = Math.Clamp(card.Left, area.Left, area.Right - width);
        int top = Math.Clamp(card.Top, area.Top, area.Bottom - height);
        return new PixelRect(left, top, left + width, top + height);
    }

    // Walks a CascadeStride grid over the area in row-major order, starting at the anchor's
    // cell and wrapping around, and returns the first spot that overlaps nothing occupied.
    private static PixelRect? Cascade(PixelRect anchor, PixelRect area, List<PixelRect> occupied)
    {
        // Number of grid positions at which the window still fits. Area width 1920 and anchor
        // width 800 give 1120 / 24 + 1 = 47 columns, with the last left edge at offset 1104.
        int columns = Math.Max(1, (area.Width - anchor.Width) / CascadeStride + 1);
        int rows = Math.Max(1, (area.Height - anchor.Height) / CascadeStride + 1);
        int total = columns * rows;
        // The anchor is rounded down onto the grid, so even a free spot can land up to 23 px left
        // of or above the anchor.
        int startColumn = Math.Clamp((anchor.Left - area.Left) / CascadeStride, 0, columns - 1);
        int startRow = Math.Clamp((anchor.Top - area.Top) / CascadeStride, 0, rows - 1);
        int start = startRow * columns + startColumn;
        for (int offset = 0; offset < total; offset++)
        {
            // The index wraps around, so cells before the starting cell are tried last.
            int trial = (start + offset) % total;
            int left = area.Left + (trial % columns) * CascadeStride;
            int top = area.Top + (trial / columns) * CascadeStride;
            PixelRect candidate = new(left, top, left + anchor.Width, top + anchor.Height);
            if (occupied.All(taken => !candidate.Intersects(taken)))
            {
                return candidate;
            }
        }

        return null;
    }

    private static bool FitsInside(PixelRect card, PixelRect area)
    {
        // Edges are inclusive: a window touching the area boundary counts as inside.
        return card.Left >= area.Left
            && card.Right <= area.Right
            && card.Top >= area.Top
            && card.Bottom <= area.Bottom;
    }

    private static PixelRect NearestArea(PixelRect card, List<PixelRect> areas)
    {
        // Nearness is PlacementResolver.DistanceSquared from the window to each area.
        return areas
            .Select((area, index) => (Area: area, Index: index, Distance: PlacementResolver.DistanceSquared(card, area)))
            .OrderBy(candidate => candidate.Distance)
            .ThenBy(candidate => candidate.Index) // first listed wins an exact tie
            .First()
            .Area;
    }
}
