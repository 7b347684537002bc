/*
 * Stacks up to two children vertically, the first as a body and the second as a footer directly
 * beneath it; any further children are neither measured nor arranged. The footer is measured first
 * at its natural height, and the body gets whatever height remains. With FillBody, the panel
 * claims all finite available height and the body stretches to fill it, which pushes the footer to
 * the bottom edge. Without FillBody, the footer sits right under the body's natural height.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroTia.App.Windows;

public sealed class CompactFooterPanel : Panel
{
    public static readonly DependencyProperty FillBodyProperty = DependencyProperty.Register(
        nameof(FillBody), typeof(bool), typeof(CompactFooterPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public bool FillBody
    {
        get => (bool)GetValue(FillBodyProperty);
        set => SetValue(FillBodyProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var availableWidth = availableSize.Width;
        var availableHeight = availableSize.Height;
        var body = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        var footer = InternalChildren.Count > 1 ? InternalChildren[1] : null;

        double footerHeight = 0, footerWidth = 0;
        if (footer is not null && footer.Visibility != Visibility.Collapsed)
        {
            // The footer gets unlimited height, so its full height is reserved before the body is
            // constrained.
            footer.Measure(new Size(availableWidth, double.PositiveInfinity));
            footerHeight = footer.DesiredSize.Height;
            footerWidth = footer.DesiredSize.Width;
        }

        double naturalBodyHeight = 0, bodyWidth = 0;
        if (body is not null && body.Visibility != Visibility.Collapsed)
        {
            // Available height 300 with a 40-high footer measures the body against 260.
            var bodyConstraint = double.IsPositiveInfinity(availableHeight)
                ? double.PositiveInfinity
                : Math.Max(0, availableHeight - footerHeight);
            body.Measure(new Size(availableWidth, bodyConstraint));
            naturalBodyHeight = body.DesiredSize.Height;
            bodyWidth = body.DesiredSize.Width;
        }

        var desired = double.IsPositiveInfinity(availableWidth)
            ? Math.Max(bodyWidth, footerWidth)
            : availableWidth;
        // With available height 300, body 100 and footer 40, the panel wants 140 without FillBody
        // and 300 with it; under infinite height, FillBody falls back to 140.
        var height = FillBody && !double.IsPositiveInfinity(availableHeight)
            ? availableHeight
            : Math.Min(availableHeight, naturalBodyHeight + footerHeight);
        return new Size(desired, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var body = InternalChildren.Count > 0 ? InternalChildren[0] : null;
        var footer = InternalChildren.Count > 1 ? InternalChildren[1] : null;
        // The footer is capped by the final height; in a panel shorter than the footer, the body
        // gets 0.
        var footerHeight = footer is not null && footer.Visibility != Visibility.Collapsed
            ? Math.Min(finalSize.Height, footer.DesiredSize.Height)
            : 0;
        var bodyHeight = Math.Max(0, finalSize.Height - footerHeight);
        var desiredBodyHeight = body is not null && body.Visibility != Visibility.Collapsed
            ? (FillBody ? bodyHeight : Math.Min(bodyHeight, body.DesiredSize.Height))
            : 0;

        if (body is not null && body.Visibility != Visibility.Collapsed)
        {
            body.Arrange(new Rect(0, 0, finalSize.Width, desiredBodyHeight));
        }

        if (footer is not null && footer.Visibility != Visibility.Collapsed)
        {
            // The footer starts at the body's bottom edge, which is the panel's bottom only when
            // FillBody is set or the body fills the space.
            footer.Arrange(new Rect(0, desiredBodyHeight, finalSize.Width, footerHeight));
        }
        return finalSize;
    }
}
