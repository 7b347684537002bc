/*
 * Carries optional theme settings for font, colors, background opacity and corner radius, where
 * any setting may be absent.
 */
using System.Text.Json;

namespace NorroTia.Core.Themes;

public sealed record RainmeterLook(
    string? FontFace,
    string? TextColor,
    string? BackgroundColor,
    double? BackgroundOpacity,
    string? AccentColor,
    double? CornerRadius)
{
    public bool IsEmpty =>
        FontFace is null &&
        TextColor is null &&
        BackgroundColor is null &&
        AccentColor is null &&
        CornerRadius is null;
}
