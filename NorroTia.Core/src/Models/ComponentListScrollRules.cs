namespace NorroTia.Core.Models;

/// <summary>
/// Scroll-affordance math for "N 项" hints. Pure: only doubles/ints, no WPF.
/// </summary>
public static class ComponentListScrollRules
{
    /// <summary>
    /// How many items sit below the viewport when a list has more rows than it can show.
    /// <para>
    /// When <paramref name="canContentScroll"/> is true the offset, viewport and extent are in ITEM
    /// units, so the hidden run is the count itself.
    /// </para>
    /// <para>
    /// Otherwise they are in pixels and the count is estimated as the hidden run divided by the
    /// average item height — exact when every item is the same height.
    /// </para>
    /// </summary>
    public static int ComputeHiddenBelowCount(
        int totalItemCount,
        double verticalOffset,
        double viewportHeight,
        double extentHeight,
        bool canContentScroll)
    {
        // An empty list or a non-finite or non-positive size reports nothing hidden.
        if (totalItemCount <= 0 ||
            !double.IsFinite(verticalOffset) || !double.IsFinite(viewportHeight) || !double.IsFinite(extentHeight) ||
            viewportHeight <= 0 || extentHeight <= 0)
        {
            return 0;
        }

        // A negative offset from overscroll is treated as the top.
        var offset = Math.Max(0, verticalOffset);
        var hiddenBelow = extentHeight - (offset + viewportHeight);
        if (canContentScroll)
        {
            // The 0.05 slack absorbs rounding, so a list scrolled to its end shows no hint. For
            // example, 2.03 gives 2 and 2.5 gives 3.
            if (hiddenBelow <= 0.05)
            {
                return 0;
            }

            return Math.Clamp((int)Math.Ceiling(hiddenBelow - 0.05), 1, totalItemCount);
        }

        // In pixel mode up to one pixel of remainder counts as nothing hidden.
        if (hiddenBelow <= 1.0)
        {
            return 0;
        }

        var averageItemHeight = extentHeight / totalItemCount;
        if (averageItemHeight <= 0)
        {
            return 0;
        }

        // For example, an extent of 600 with 10 items gives 60 px each. Hiding 150 px gives 2.5,
        // so 3 items.
        return Math.Clamp((int)Math.Ceiling(hiddenBelow / averageItemHeight - 0.05), 1, totalItemCount);
    }

    /// <summary>The Chinese "N more items below" affordance text. Empty when nothing is hidden.</summary>
    public static string FormatOverflowHint(int hiddenBelowCount) =>
        hiddenBelowCount <= 0 ? string.Empty : $"下方还有 {hiddenBelowCount} 项";
}
