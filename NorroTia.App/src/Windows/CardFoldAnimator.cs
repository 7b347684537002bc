/*
 * Animates a card body surface folding shut or opening out by animating its Height between a
 * collapsed height and a target, while fading a given set of body elements out or in. Each begin
 * call and each Snap advances a flight counter, and a completion handler acts only if its captured
 * flight is still the latest, so an interrupted animation's completion does nothing. While
 * animating, the surface holds a fixed Height, a vertical anchor and a rounded clip that
 * SizeChanged keeps in step with the animated size. Snap removes all of this and restores the
 * tracked elements to full opacity. When animation is off or there is no distance to travel, both
 * directions snap at once, and collapse still runs its commit callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

internal sealed class CardFoldAnimator
{
    private readonly WidgetWindowBase _window;
    private readonly Grid _bodySurface;
    /// <summary>
    /// Advanced by every begin call and by Snap; a completion handler compares its captured value
    /// with this to tell whether it is still current.
    /// </summary>
    private int _flight;
    private bool _isAnimating;
    /// <summary>
    /// Elements whose opacity animations Snap must remove; replaced by each begin call and emptied
    /// by Snap.
    /// </summary>
    private IReadOnlyList<UIElement> _trackedElements = Array.Empty<UIElement>();

    internal CardFoldAnimator(WidgetWindowBase window, Grid bodySurface)
    {
        _window = window;
        _bodySurface = bodySurface;
        _bodySurface.SizeChanged += BodySurface_SizeChanged;
        _window.Closed += Window_Closed;
    }

    internal bool IsAnimating => _isAnimating;

    internal void BeginCollapse(
        double collapsedHeight,
        IReadOnlyList<UIElement> bodyElements,
        Action onCollapsedCommitted,
        bool anchorBottom = false)
    {
        if (!CardMotionAnimator.IsAnimationEnabled)
        {
            Snap();
            onCollapsedCommitted();
            return;
        }

        // Uses the surface's rendered height, so a collapse that interrupts an expand continues
        // from the mid-flight height, and falls back to the window's actual, then nominal, height
        // before the first layout.
        var currentHeight = _isAnimating && _bodySurface.ActualHeight > 0
            ? _bodySurface.ActualHeight
            : _bodySurface.ActualHeight > 0
                ? _bodySurface.ActualHeight
                : _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;
        // A non-finite height, or one within half a pixel of the target, leaves nothing to
        // animate: a current height of 40.3 against a collapsed height of 40 snaps and commits at
        // once.
        if (!double.IsFinite(currentHeight) || currentHeight <= collapsedHeight + 0.5)
        {
            Snap();
            onCollapsedCommitted();
            return;
        }

        // Read before _isAnimating is set so the fades below resume from each element's current
        // opacity instead of restarting from 1.
        var wasAnimating = _isAnimating;
        var flight = ++_flight;
        _isAnimating = true;
        _trackedElements = bodyElements;
        _bodySurface.VerticalAlignment = anchorBottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        // A fixed local Height keeps the surface from jumping before the first animation frame;
        // Snap resets it to NaN (auto).
        _bodySurface.Height = currentHeight;
        UpdateBodyClip(_bodySurface.ActualWidth > 0 ? _bodySurface.ActualWidth : _window.ActualWidth, currentHeight);

        var duration = new Duration(CardMotionRules.ResolveFoldDuration(CardMotionAnimator.Motion,
            CardMotionAnimator.AreSystemAnimationsEnabled()));
        foreach (var element in bodyElements)
        {
            var from = wasAnimating ? element.Opacity : 1;
            // The local value is 1, so when Snap removes the animation the element is fully
            // visible rather than left at 0.
            element.Opacity = 1;
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(from, 0, duration) { EasingFunction = CardMotionAnimator.CreateEase() });
        }

        var animation = new DoubleAnimation(currentHeight, collapsedHeight, duration)
        {
            EasingFunction = CardMotionAnimator.CreateEase()
        };
        animation.Completed += (_, _) =>
        {
            // A newer begin call or Snap has advanced _flight, so this stale completion must
            // neither snap nor commit.
            if (flight != _flight) return;
            Snap();
            // The commit runs after Snap, so the caller sees the surface back at auto height with
            // no clip.
            onCollapsedCommitted();
        };
        _bodySurface.BeginAnimation(FrameworkElement.HeightProperty, animation);
    }

    internal void BeginExpand(
        double collapsedHeight,
        double targetHeight,
        IReadOnlyList<UIElement> bodyElements,
        bool anchorBottom = false)
    {
        if (!CardMotionAnimator.IsAnimationEnabled)
        {
            Snap();
            return;
        }

        var wasAnimating = _isAnimating;
        // An expand that interrupts a fold starts from the rendered height clamped into the
        // collapsed-to-target range. With collapsed 40, target 200 and a rendered 250, it starts
        // at 200 and then snaps, because no distance remains.
        var currentHeight = wasAnimating && _bodySurface.ActualHeight > 0
            ? Math.Clamp(_bodySurface.ActualHeight, collapsedHeight, Math.Max(collapsedHeight, targetHeight))
            : collapsedHeight;
        if (!double.IsFinite(targetHeight) || targetHeight <= currentHeight + 0.5)
        {
            Snap();
            return;
        }

        // Captured for every element before any new animation starts, so each fade-in resumes
        // where an interrupted fade-out left it; a fresh expand starts every element at 0.
        var currentOpacities = new double[bodyElements.Count];
        for (var index = 0; index < bodyElements.Count; index++)
        {
            currentOpacities[index] = wasAnimating ? bodyElements[index].Opacity : 0;
        }

        var flight = ++_flight;
        _isAnimating = true;
        _trackedElements = bodyElements;
        _bodySurface.VerticalAlignment = anchorBottom ? VerticalAlignment.Bottom : VerticalAlignment.Top;
        _bodySurface.Height = currentHeight;
        UpdateBodyClip(_bodySurface.ActualWidth > 0 ? _bodySurface.ActualWidth : _window.ActualWidth, currentHeight);

        var duration = new Duration(CardMotionRules.ResolveFoldDuration(CardMotionAnimator.Motion,
            CardMotionAnimator.AreSystemAnimationsEnabled()));
        for (var index = 0; index < bodyElements.Count; index++)
        {
            var element = bodyElements[index];
            element.Opacity = 1;
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(currentOpacities[index], 1, duration)
                {
                    EasingFunction = CardMotionAnimator.CreateEase()
                });
        }

        var animation = new DoubleAnimation(currentHeight, targetHeight, duration)
        {
            EasingFunction = CardMotionAnimator.CreateEase()
        };
        animation.Completed += (_, _) =>
        {
            // Expand has no commit callback; a current completion only snaps.
            if (flight == _flight) Snap();
        };
        _bodySurface.BeginAnimation(FrameworkElement.HeightProperty, animation);
    }

    internal void Snap()
    {
        // Invalidates any pending completion, so a running collapse cannot commit after this snap.
        _flight++;
        _isAnimating = false;
        // Passing null removes the height animation, so the NaN local Height set next takes
        // effect.
        _bodySurface.BeginAnimation(FrameworkElement.HeightProperty, null);
        _bodySurface.Height = double.NaN;
        _bodySurface.VerticalAlignment = VerticalAlignment.Stretch;
        _bodySurface.Clip = null;
        foreach (var element in _trackedElements)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
        }
        _trackedElements = Array.Empty<UIElement>();
    }

    private void BodySurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip follows the animated size only while animating; Snap clears it otherwise.
        if (!_isAnimating) return;
        UpdateBodyClip(e.NewSize.Width, e.NewSize.Height);
    }

    private void UpdateBodyClip(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            _bodySurface.Clip = null;
            return;
        }

        // The radius is capped at half the shorter side: a corner radius of 12 on a 300 by 16
        // surface gives 8.
        var radius = Math.Min(_window.WidgetCornerRadius, Math.Min(width, height) / 2.0);
        _bodySurface.Clip = radius <= 0
            ? null
            : new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        Snap();
        // Detaches both handlers so the window and surface stop calling into this animator.
        _bodySurface.SizeChanged -= BodySurface_SizeChanged;
        _window.Closed -= Window_Closed;
    }
}
