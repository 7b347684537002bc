namespace NorroTia.Core.Models;

/// <summary>
/// Coercion for the colours, opacities, radius and title font a widget card stores. Every setter
/// and JSON load goes through these, so stored values are always safe to render.
/// </summary>
public static class WidgetAppearanceRules
{
    private const string DefaultTextColor = BarAdaptiveInkRules.LightInkColor;
    private const double DefaultBackgroundOpacity = DesktopStyleRules.DefaultGlassDensity;
    private const double DefaultCornerRadius = 12;
    private const double MinimumCornerRadius = 0;
    private const double MaximumCornerRadius = 32;

    /// <summary>
    /// Accepts "#RRGGBB" or "RRGGBB" (any case, surrounding blanks ignored) and returns "#RRGGBB"
    /// in upper case. Anything else, including an alpha form, gives the fallback unchanged.
    /// </summary>
    public static string CoerceColorOrDefault(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var hex = value.Trim().AsSpan();
        if (hex.StartsWith('#'))
        {
            hex = hex[1..];
        }

        if (hex.Length != 6)
        {
            return fallback;
        }

        foreach (var c in hex)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return fallback;
            }
        }

        return "#" + hex.ToString().ToUpperInvariant();
    }

    public static string CoerceTextColor(string? value) =>
        CoerceColorOrDefault(value, DefaultTextColor);

    /// <summary>NaN or infinity gives 0.66; finite values are clamped into [0, 1].</summary>
    public static double CoerceBackgroundOpacity(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : DefaultBackgroundOpacity;

    /// <summary>NaN or infinity gives 12; finite values are clamped into [0, 32].</summary>
    public static double CoerceCornerRadius(double value) =>
        double.IsFinite(value)
            ? Math.Clamp(value, MinimumCornerRadius, MaximumCornerRadius)
            : DefaultCornerRadius;

    /// <summary>Blank means "no custom font" and gives null; other names are trimmed.</summary>
    public static string? CoerceTitleFontFamily(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
