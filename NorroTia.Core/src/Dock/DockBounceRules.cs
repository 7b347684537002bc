/*
 * Sets the count, height and timing of a dock icon bounce, and the throttle deciding whether
 * another bounce may start.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

public static class DockBounceRules
{
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan RiseDuration = TimeSpan.FromMilliseconds(150);
    public static readonly TimeSpan FallDuration = TimeSpan.FromMilliseconds(180);
    public const double MinAmplitudeDip = 6;
    public const double MaxAmplitudeDip = 14;

    /// <summary>
    /// Gives no bounce when disabled or when system animations are off, whatever the motion level.
    /// Otherwise Reduced gives one bounce, and any level other than Off gives three.
    /// </summary>
    public static int BounceCount(bool enabled, MotionLevel motion, bool systemAnimationsEnabled) =>
        !enabled || !systemAnimationsEnabled
            ? 0
            : motion switch
            {
                MotionLevel.Off => 0,
                MotionLevel.Reduced => 1,
                _ => 3
            };

    public static double AmplitudeDip(double iconSizeDip, MotionLevel motion)
    {
        // Height is 30% of icon size kept within 6 to 14, so 32 gives 9.6 and 48 gives 14. Reduced
        // scales by 0.6 after the clamp, so 16 gives 6, then 3.6.
        var amplitude = Math.Clamp(iconSizeDip * 0.3, MinAmplitudeDip, MaxAmplitudeDip);
        return motion == MotionLevel.Reduced ? amplitude * 0.6 : amplitude;
    }

    /// <summary>
    /// A last bounce later than now, as after a clock change, allows a new bounce instead of
    /// blocking it.
    /// </summary>
    public static bool IntervalElapsed(DateTimeOffset? lastBounce, DateTimeOffset now) =>
        lastBounce is not { } previous || previous > now || now - previous >= MinInterval;
}
