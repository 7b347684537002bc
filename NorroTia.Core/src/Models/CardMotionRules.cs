using System;

namespace NorroTia.Core.Models;

/// <summary>
/// Pure timing and gating helpers for card fold / item list motion.
/// Animations are skipped when the app motion level is off or OS reduced motion is on.
/// </summary>
public static class CardMotionRules
{
    /// <summary>
    /// Fold and item durations are meant to stay within this 120 to 200 ms range.
    /// </summary>
    public const int MinimumDurationMs = 120;
    public const int MaximumDurationMs = 200;
    public const double ItemSlideOffsetDip = 6;

    public static readonly TimeSpan FoldDuration = TimeSpan.FromMilliseconds(180);
    public static readonly TimeSpan ItemDuration = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Either the OS setting or an app motion level of Off disables animation; durations then
    /// become zero.
    /// </summary>
    public static bool IsAnimated(MotionLevel motion, bool systemAnimationsEnabled) =>
        systemAnimationsEnabled && motion != MotionLevel.Off;

    public static TimeSpan ResolveFoldDuration(MotionLevel motion, bool systemAnimationsEnabled) =>
        IsAnimated(motion, systemAnimationsEnabled) ? FoldDuration : TimeSpan.Zero;

    public static TimeSpan ResolveItemDuration(MotionLevel motion, bool systemAnimationsEnabled) =>
        IsAnimated(motion, systemAnimationsEnabled) ? ItemDuration : TimeSpan.Zero;
}
