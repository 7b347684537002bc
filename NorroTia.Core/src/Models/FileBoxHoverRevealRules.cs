/*
 * Decides whether a file box that hides when idle must stay visible or may run its hide timer, and
 * normalizes the user's hide delay to a bounded value.
 */
namespace NorroTia.Core.Models;

public static class FileBoxHoverRevealRules
{
    public const double DefaultHideDelaySeconds = 0.5;
    public const double MinimumHideDelaySeconds = 0.1;
    public const double MaximumHideDelaySeconds = 5.0;
    public const int RevealAnimationMilliseconds = 120;
    public const int HideAnimationMilliseconds = 180;

    public static IReadOnlyList<double> DelayOptionsSeconds { get; } = [0.2, 0.5, 1.0, 2.0];

    public static double CoerceDelaySeconds(double? seconds)
    {
        // A null, non-finite, zero or negative delay falls back to 0.5 s. Any other value is
        // clamped to 0.1–5, so 10 becomes 5 and 0.05 becomes 0.1.
        if (seconds is not { } value || !double.IsFinite(value) || value <= 0)
        {
            return DefaultHideDelaySeconds;
        }

        return Math.Clamp(value, MinimumHideDelaySeconds, MaximumHideDelaySeconds);
    }

    public static TimeSpan ResolveDelay(double? seconds) => TimeSpan.FromSeconds(CoerceDelaySeconds(seconds));

    public static string FormatShortDelay(double? seconds)
    {
        var value = CoerceDelaySeconds(seconds);
        // Near-whole values print without decimals, so 2.0 prints as 2. Other values print with
        // one decimal, so 0.5 prints as 0.5.
        if (Math.Abs(value - Math.Round(value)) < 0.001)
        {
            return $"{Math.Round(value):0} 秒";
        }

        return $"{value:0.#} 秒";
    }

    public static bool ShouldStayVisible(
        bool hideWhenIdle,
        bool isEdgeDocked,
        bool isHighContrast,
        bool isPointerOver,
        bool isTitleEditing,
        bool isInteractionOpen,
        bool isDragging,
        bool isSelected,
        bool isKeyboardFocusWithin,
        bool isPeeked,
        bool isSettingsHighlighted)
    {
        // With hiding turned off, edge docking, or high contrast, the box is always visible,
        // whatever else is true.
        if (!hideWhenIdle || isEdgeDocked || isHighContrast)
        {
            return true;
        }

        // Otherwise any single sign of activity or attention keeps the box shown.
        return isPointerOver
            || isTitleEditing
            || isInteractionOpen
            || isDragging
            || isSelected
            || isKeyboardFocusWithin
            || isPeeked
            || isSettingsHighlighted;
    }

    public static bool ShouldRunHideTimer(
        bool hideWhenIdle,
        bool isEdgeDocked,
        bool isHighContrast,
        bool isPointerOver,
        bool isTitleEditing,
        bool isInteractionOpen,
        bool isDragging,
        bool isSelected,
        bool isKeyboardFocusWithin,
        bool isPeeked,
        bool isSettingsHighlighted)
    {
        // The timer runs only when hiding is on and nothing holds the box visible.
        return hideWhenIdle
            && !ShouldStayVisible(
                hideWhenIdle,
                isEdgeDocked,
                isHighContrast,
                isPointerOver,
                isTitleEditing,
                isInteractionOpen,
                isDragging,
                isSelected,
                isKeyboardFocusWithin,
                isPeeked,
                isSettingsHighlighted);
    }
}
