/*
 * Turns a motion level into dock morph animation settings: whether anything animates, whether
 * travel runs, and the durations and scales. It also maps screen pixels into element coordinates
 * and bounds the area between dock and handle.
 */
namespace NorroTia.Core.Dock;

using NorroTia.Core.Models;

public static class DockMorphMotion {
    /// <summary>
    /// Reduced still animates; only Off or a disabled system switch stops animation.
    /// </summary>
    public static bool IsAnimated(MotionLevel motion, bool systemAnimationsEnabled)
        => systemAnimationsEnabled && motion != MotionLevel.Off;

    /// <summary>True only at Standard.</summary>
    public static bool IsTravelEnabled(MotionLevel motion)
        => motion == MotionLevel.Standard;

    /// <summary>
    /// Only Reduced gets the shorter timings; every other level, Off included, gets the longer
    /// ones.
    /// </summary>
    public static TimeSpan ExpandDuration(MotionLevel motion)
        => motion == MotionLevel.Reduced ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromMilliseconds(200);
    public static TimeSpan CollapseDuration(MotionLevel motion)
        => motion == MotionLevel.Reduced ? TimeSpan.FromMilliseconds(100) : TimeSpan.FromMilliseconds(360);
    public static TimeSpan YieldDuration(MotionLevel motion)
        => motion == MotionLevel.Reduced ? TimeSpan.FromMilliseconds(80) : TimeSpan.FromMilliseconds(140);
    public static TimeSpan ReappearDuration(MotionLevel motion)
        => motion == MotionLevel.Reduced ? TimeSpan.FromMilliseconds(80) : TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Reduced gives 0.9, near full size, while other levels give 0.15.
    /// </summary>
    public static double MorphScale(MotionLevel motion)
        => motion == MotionLevel.Reduced ? 0.9 : 0.15;
    public static double ReappearScale(MotionLevel motion)
        => motion == MotionLevel.Reduced ? 1.0 : 0.85;
    public static TimeSpan HandlePulseDuration => TimeSpan.FromMilliseconds(150);

    public static (double X, double Y) ToElementPoint(int pixelX, int pixelY, PixelRect placement, double dpiScale) {
        // A zero or negative scale falls back to 1; e.g. pixel (300, 200), placement at (100, 50),
        // scale 2 gives (100, 75).
        var scale = dpiScale <= 0 ? 1.0 : dpiScale;
        return ((pixelX - placement.Left) / scale, (pixelY - placement.Top) / scale);
    }

    public static PixelRect TravelBounds(PixelRect dock, PixelRect handle)
        => new(
            Math.Min(dock.Left, handle.Left),
            Math.Min(dock.Top, handle.Top),
            Math.Max(dock.Right, handle.Right),
            Math.Max(dock.Bottom, handle.Bottom));
}
