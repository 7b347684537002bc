/*
 * Static helpers for item-level card motion: an entering item fades in and slides down 6 units, a
 * leaving item is replaced by a bitmap ghost that fades and slides up on an overlay canvas, and an
 * empty-state element fades in. Whether anything animates comes from CardMotionRules, given the
 * Motion level and the system animation setting, both of which can be replaced through the
 * settable properties. When animation is off, each method returns early or sets its final values.
 * CardFoldAnimator reads Motion, AreSystemAnimationsEnabled, IsAnimationEnabled and CreateEase
 * from here.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

internal static class CardMotionAnimator
{
    /// <summary>
    /// Per-element reveal counter, held weakly so entries go away with their element; it lets a
    /// finished fade tell whether a newer reveal has started.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, StrongBox<int>> RevealFlights = new();

    /// <summary>
    /// Evaluated on every call rather than cached, so a change to the system setting applies to the
    /// next animation.
    /// </summary>
    internal static Func<bool> AreSystemAnimationsEnabled { get; set; } = () => SystemParameters.ClientAreaAnimation;
    internal static MotionLevel Motion { get; set; } = MotionLevel.Full;

    internal static bool IsAnimationEnabled => CardMotionRules.IsAnimated(Motion, AreSystemAnimationsEnabled());

    internal static IEasingFunction CreateEase() => new QuadraticEase { EasingMode = EasingMode.EaseOut };

    internal static void AnimateItemEnter(FrameworkElement container)
    {
        // Elements not yet connected to a presentation source are left as they are.
        if (!IsAnimationEnabled || PresentationSource.FromVisual(container) is null) return;

        var duration = new Duration(CardMotionRules.ResolveItemDuration(Motion, AreSystemAnimationsEnabled()));
        var transform = new TranslateTransform(0, -6);
        container.RenderTransform = transform;
        container.Opacity = 0;

        var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = CreateEase() };
        var slide = new DoubleAnimation(-6, 0, duration) { EasingFunction = CreateEase() };
        fade.Completed += (_, _) =>
        {
            // If RenderTransform was replaced after this animation began, the completion leaves
            // the newer state alone.
            if (!ReferenceEquals(container.RenderTransform, transform)) return;
            container.BeginAnimation(UIElement.OpacityProperty, null);
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            container.Opacity = 1;
            container.RenderTransform = Transform.Identity;
        };
        container.BeginAnimation(UIElement.OpacityProperty, fade);
        transform.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    internal static void AnimateItemExit(FrameworkElement itemVisual, Canvas overlayHost)
    {
        // A ghost needs a loaded, visible item and a visible overlay. With 8 or more ghosts
        // already on the overlay, the item leaves with no ghost.
        if (!IsAnimationEnabled || !itemVisual.IsLoaded || !itemVisual.IsVisible || !overlayHost.IsVisible ||
            overlayHost.Children.Count >= 8 || PresentationSource.FromVisual(itemVisual) is null ||
            PresentationSource.FromVisual(overlayHost) is null) return;

        var width = itemVisual.ActualWidth;
        var height = itemVisual.ActualHeight;
        if (!double.IsFinite(width) || !double.IsFinite(height) || width < 1 || height < 1) return;
        // The ghost is placed at the item's position in overlay coordinates.
        var position = itemVisual.TranslatePoint(new Point(0, 0), overlayHost);

        var dpi = VisualTreeHelper.GetDpi(itemVisual);
        // The bitmap size is in device pixels, rounded up and at least 1: a 100.5-wide item at 1.5
        // scale gives ceil(150.75) = 151.
        var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX));
        var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * dpi.DpiScaleY));

        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            // A VisualBrush with an absolute Viewbox captures the item's area from its own 0,0 to
            // its width and height.
            var brush = new VisualBrush(itemVisual)
            {
                Viewbox = new Rect(0, 0, width, height),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            context.DrawRectangle(brush, null, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight,
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        var transform = new TranslateTransform();
        // The ghost takes no hit testing, so it does not intercept input meant for the live
        // content beneath it.
        var ghost = new Image { Source = bitmap, Width = width, Height = height, IsHitTestVisible = false, RenderTransform = transform };
        Canvas.SetLeft(ghost, position.X);
        Canvas.SetTop(ghost, position.Y);
        overlayHost.Children.Add(ghost);

        var duration = new Duration(CardMotionRules.ResolveItemDuration(Motion, AreSystemAnimationsEnabled()));
        var fade = new DoubleAnimation(1, 0, duration) { EasingFunction = CreateEase() };
        var slide = new DoubleAnimation(0, -6, duration) { EasingFunction = CreateEase() };
        // Removing the ghost when its fade ends brings the overlay's child count, which caps new
        // ghosts above, back down.
        fade.Completed += (_, _) => overlayHost.Children.Remove(ghost);
        ghost.BeginAnimation(UIElement.OpacityProperty, fade);
        transform.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    internal static void AnimateEmptyStateReveal(FrameworkElement emptyState)
    {
        var flightBox = RevealFlights.GetOrCreateValue(emptyState);
        // Every call advances the counter, including the non-animated path, so a fade still
        // pending from an earlier call finds a mismatch and does nothing.
        var flight = ++flightBox.Value;
        if (!IsAnimationEnabled)
        {
            emptyState.BeginAnimation(UIElement.OpacityProperty, null);
            emptyState.Opacity = 1;
            return;
        }

        emptyState.Opacity = 0;
        var duration = new Duration(CardMotionRules.ResolveItemDuration(Motion, AreSystemAnimationsEnabled()));
        var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = CreateEase() };
        fade.Completed += (_, _) =>
        {
            // A newer reveal has taken over, so this completion must not clear that reveal's
            // animation.
            if (flightBox.Value != flight) return;
            emptyState.BeginAnimation(UIElement.OpacityProperty, null);
            emptyState.Opacity = 1;
        };
        emptyState.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
