/*
 * Computes new pixel bounds for a card that grows or shrinks upward while its bottom edge and
 * horizontal extent stay fixed, converting DIP heights with a vertical DPI scale. Both methods
 * return the current rect unchanged when it has no area or the scale is not a finite positive
 * number.
 */
using NorroTia.Core.Dock;

namespace NorroTia.Core.Models;

public static class FileBoxExpansionRules
{
    public static PixelRect ResolveUpwardExpandedBounds(
        PixelRect current,
        PixelRect workArea,
        double desiredHeightDip,
        double dpiScaleY,
        double minimumHeightDip = ScreenProfileAccessor.MinimumWidgetHeightDip)
    {
        if (!current.HasArea || !workArea.HasArea || !double.IsFinite(dpiScaleY) || dpiScaleY <= 0)
        {
            return current;
        }

        // The minimum height is rounded up. The desired height is rounded and never allowed below
        // the minimum, and a non-positive or non-finite desired height becomes the minimum.
        var minimumHeightPx = Math.Max(1, (int)Math.Ceiling(minimumHeightDip * dpiScaleY));
        var desiredHeightPx = double.IsFinite(desiredHeightDip) && desiredHeightDip > 0
            ? Math.Max(minimumHeightPx, (int)Math.Round(desiredHeightDip * dpiScaleY))
            : minimumHeightPx;
        // Bottom is moved so that the minimum height, or the whole work area if it is shorter,
        // fits above it. Example: work area 0..1000, minimum 100 and current bottom 50 give bottom
        // 100, so a desired height of 400 shrinks to 100 and the result is 0..100.
        var bottom = Math.Clamp(current.Bottom, workArea.Top + Math.Min(minimumHeightPx, workArea.Height), workArea.Bottom);
        var height = Math.Max(minimumHeightPx, Math.Min(desiredHeightPx, bottom - workArea.Top));
        return new PixelRect(current.Left, bottom - height, current.Right, bottom);
    }

    public static PixelRect ResolveUpwardCollapsedBounds(
        PixelRect current,
        double dpiScaleY,
        double collapsedHeightDip = 48)
    {
        if (!current.HasArea || !double.IsFinite(dpiScaleY) || dpiScaleY <= 0)
        {
            return current;
        }

        // The collapsed height defaults to 48 DIP and is at least 1 px; the top is measured up
        // from the current bottom without reference to any work area.
        var collapsedHeightPx = Math.Max(1, (int)Math.Round(collapsedHeightDip * dpiScaleY));
        return new PixelRect(current.Left, current.Bottom - collapsedHeightPx, current.Right, current.Bottom);
    }
}
