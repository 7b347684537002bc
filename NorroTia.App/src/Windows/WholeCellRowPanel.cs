/*
 * Lays children out in a single left-to-right row with Gap between visible ones and shows only
 * children that fit whole. The first child that does not fit, and every later child, gets a
 * zero-size rect. Measure and arrange apply the same half-pixel tolerance, so they agree on which
 * children are shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroTia.App.Windows;

public sealed class WholeCellRowPanel : Panel
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(WholeCellRowPanel),
        new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var gap = Math.Max(0, Gap);
        double width = 0, height = 0;
        var hasVisibleElement = false;
        var wrapped = false;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // Unbounded width gives each child's natural width.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            var childWidth = child.DesiredSize.Width;
            // Zero-width children take no space and add no gap.
            if (childWidth <= 0) continue;
            // Height includes children that later wrap, so hidden children still count toward the
            // row height.
            height = Math.Max(height, child.DesiredSize.Height);
            var gapBefore = hasVisibleElement ? gap : 0;
            var includesChild = width + gapBefore + childWidth;
            // With width 300 and gap 12, three 100-wide children reach 100 and 212, then 324,
            // which exceeds 300.5, so the third is dropped.
            if (!wrapped && (double.IsPositiveInfinity(availableSize.Width) || includesChild <= availableSize.Width + 0.5))
            {
                width = includesChild;
                hasVisibleElement = true;
            }
            else
            {
                wrapped = true;
            }
        }
        return new Size(
            double.IsPositiveInfinity(availableSize.Width) ? width : Math.Min(availableSize.Width, width),
            double.IsPositiveInfinity(availableSize.Height) ? height : Math.Min(availableSize.Height, height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var gap = Math.Max(0, Gap);
        double x = 0;
        var hasVisibleElement = false;
        var overflowed = false;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            var width = child.DesiredSize.Width;
            if (width <= 0) { child.Arrange(new Rect(0, 0, 0, 0)); continue; }
            var gapBefore = hasVisibleElement ? gap : 0;
            // Once one child overflows, every later child is hidden even if it would fit, so no
            // child appears beyond a gap.
            if (overflowed || x + gapBefore + width > finalSize.Width + 0.5)
            {
                overflowed = true;
                child.Arrange(new Rect(0, 0, 0, 0));
                continue;
            }
            child.Arrange(new Rect(x + gapBefore, 0, width, finalSize.Height));
            x += gapBefore + width;
            hasVisibleElement = true;
        }
        return finalSize;
    }
}
