/*
 * Carries optional theme values, null when unset; IsEmpty is true when the font, colors and corner
 * radius are all null.
 */
namespace NorroTia.Core.Themes;

public sealed record RainmeterLook(
    string? FontFace,
    string? TextColor,
    string? BackgroundColor,
    double? BackgroundOpacity,
    string? AccentColor,
    double? CornerRadius)
{
    public bool IsEmpty
        => FontFace is null && TextColor is null && BackgroundColor is null && AccentColor is null && CornerRadius is null;
}
