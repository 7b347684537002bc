namespace NorroTia.Core.Dock;

/// <summary>
/// Pure placement rules on physical-pixel rectangles: how far a window is from a work area, and
/// how it is pulled back inside one. It queries no screens; callers pass work areas that already
/// leave out the taskbar.
/// </summary>
public static class PlacementResolver
{
    /// <summary>
    /// Squared distance from the window's centre to the nearest point of the area; 0 when the
    /// centre lies inside. Squares keep the comparison free of square roots.
    /// </summary>
    public static long DistanceSquared(PixelRect window, PixelRect area)
    {
        // Doubled coordinates keep the centre on whole numbers; the result is scaled back by 4,
        // rounding down.
        long centreX = (long)window.Left + window.Right;
        long centreY = (long)window.Top + window.Bottom;
        long dx = Gap(centreX, 2L * area.Left, 2L * area.Right);
        long dy = Gap(centreY, 2L * area.Top, 2L * area.Bottom);
        return (dx * dx + dy * dy) / 4;
    }

    /// <summary>
    /// Moves the window the least distance that puts it fully inside the area. A window larger than
    /// the area is first cut to the area's size, keeping its top-left corner.
    /// </summary>
    public static PixelRect ClampInside(PixelRect window, PixelRect area)
    {
        int width = Math.Min(Math.Max(0, window.Width), Math.Max(0, area.Width));
        int height = Math.Min(Math.Max(0, window.Height), Math.Max(0, area.Height));
        int left = Math.Clamp(window.Left, area.Left, Math.Max(area.Left, area.Right - width));
        int top = Math.Clamp(window.Top, area.Top, Math.Max(area.Top, area.Bottom - height));
        return new PixelRect(left, top, left + width, top + height);
    }

    /// <summary>
    /// A window already fully inside one of the work areas is returned unchanged; otherwise it is
    /// clamped inside the nearest one (the first listed wins a tie). Work areas without area are
    /// ignored, and the fallback is used when none remain.
    /// </summary>
    public static PixelRect EnsureVisible(PixelRect window, IReadOnlyList<PixelRect> workAreas, PixelRect fallback)
    {
        ArgumentNullException.ThrowIfNull(workAreas);

        PixelRect? nearest = null;
        long nearestDistance = long.MaxValue;
        foreach (var area in workAreas)
        {
            if (!area.HasArea)
            {
                continue;
            }

            if (window.Left >= area.Left && window.Top >= area.Top
                && window.Right <= area.Right && window.Bottom <= area.Bottom)
            {
                return window;
            }

            long distance = DistanceSquared(window, area);
            if (distance < nearestDistance)
            {
                nearest = area;
                nearestDistance = distance;
            }
        }

        var target = nearest ?? fallback;
        return target.HasArea ? ClampInside(window, target) : window;
    }

    private static long Gap(long value, long low, long high) =>
        value < low ? low - value : value > high ? value - high : 0;
}
