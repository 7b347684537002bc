/*
 * Chooses an ink colour and a surface opacity so that launcher text reaches a 4.5 contrast ratio
 * whether the translucent surface sits over black or over white. Resolve asks
 * FindMinimumReadableOpacity for the lowest workable opacity for each ink and keeps the ink that
 * needs less. FindMinimumReadableOpacity steps upward in whole percents and calls IsReadable to
 * test each one. A separate plate opacity is also returned for an explicit backing layer.
 */
namespace NorroTia.Core.Models;

public readonly record struct LauncherReadability(double SurfaceOpacity, bool DarkInk, double PlateOpacity);

public static class LauncherReadabilityRules
{
    public const string DarkInkColor = "#122C44";
    public const string LightInkColor = "#F2F6FC";
    public const double MinimumContrast = 4.5;
    public const double MinimumPlateOpacity = 0.78;

    public static LauncherReadability Resolve(string surfaceRgb, double requestedOpacity)
    {
        var surface = ColorContrastRules.ParseHex(
            WidgetAppearanceRules.CoerceColorOrDefault(surfaceRgb, "#D8F3FF"));
        // A non-finite request falls back to LauncherAppearanceState.DefaultSurfaceOpacity; any
        // other value is clamped to 0..1.
        var requested = double.IsFinite(requestedOpacity)
            ? Math.Clamp(requestedOpacity, 0d, 1d)
            : LauncherAppearanceState.DefaultSurfaceOpacity;
        var dark = ColorContrastRules.ParseHex(DarkInkColor);
        var light = ColorContrastRules.ParseHex(LightInkColor);
        // The floor of 0.01 means a request of zero still starts the search at 1%.
        var minimumAlpha = Math.Max(requested, 0.01);

        var darkMinimum = FindMinimumReadableOpacity(surface, dark, minimumAlpha);
        var lightMinimum = FindMinimumReadableOpacity(surface, light, minimumAlpha);
        bool dark_ink;
        double required;
        // The ink that becomes readable at a lower opacity wins. On a tie, dark ink is chosen when
        // the surface's relative luminance is above 0.5.
        if (darkMinimum.HasValue && lightMinimum.HasValue)
        {
            if (Math.Abs(darkMinimum.Value - lightMinimum.Value) < 0.000_001)
            {
                dark_ink = ColorContrastRules.RelativeLuminance(surface) > 0.5;
                required = darkMinimum.Value;
            }
            else if (darkMinimum.Value < lightMinimum.Value)
            {
                dark_ink = true;
                required = darkMinimum.Value;
            }
            else
            {
                dark_ink = false;
                required = lightMinimum.Value;
            }
        }
        else if (darkMinimum.HasValue)
        {
            dark_ink = true;
            required = darkMinimum.Value;
        }
        else if (lightMinimum.HasValue)
        {
            dark_ink = false;
            required = lightMinimum.Value;
        }
        else
        {
            // Neither ink is readable at any opacity, so the surface is made fully opaque and the
            // ink with the higher contrast against it is used.
            required = 1d;
            dark_ink = ColorContrastRules.ContrastRatio(dark, surface) >= ColorContrastRules.ContrastRatio(light, surface);
        }

        // The result never goes below what the user requested.
        required = Math.Max(requested, required);
        var ink = dark_ink ? dark : light;
        // A plate is an explicit readability layer: it must itself be opaque
        // enough for ink contrast and never lighter than MinimumPlateOpacity.
        var plateMinimum = FindMinimumReadableOpacity(surface, ink, 0.01) ?? 1d;
        var plate = Math.Max(MinimumPlateOpacity, plateMinimum);
        return new LauncherReadability(required, dark_ink, plate);
    }

    /// <summary>
    /// Returns startAlpha itself if it is already readable, otherwise the first whole percent above
    /// it that passes IsReadable, or null if none does up to 1.0. For example, 0.463 is tested
    /// first, then 0.47, 0.48 and so on.
    /// </summary>
    private static double? FindMinimumReadableOpacity(
        ColorContrastRules.SrgbColor surface,
        ColorContrastRules.SrgbColor ink,
        double startAlpha)
    {
        var black = new ColorContrastRules.SrgbColor(0, 0, 0, 1);
        var white = new ColorContrastRules.SrgbColor(1, 1, 1, 1);
        if (IsReadable(surface, ink, startAlpha, black, white))
        {
            return startAlpha;
        }
        // The requested opacity is round-tripped through a 0-100 slider and
        // double math. Start the upward search at the first integer percent
        // strictly above that request, including values such as 0.46
        // represented as 0.46000000000000002.
        var percent = Math.Clamp((int)Math.Ceiling(startAlpha * 100 - 1e-9), 1, 100);
        // Search up to fully opaque; no result means no opacity is readable.
        for (; percent <= 100; percent++)
        {
            var alpha = percent / 100d;
            if (alpha <= startAlpha)
            {
                continue;
            }
            if (IsReadable(surface, ink, alpha, black, white))
            {
                return alpha;
            }
        }
        return null;
    }

    /// <summary>
    /// The surface is composited at the given alpha over both black and white, and the ink must
    /// reach MinimumContrast against both results. This covers the darkest and lightest possible
    /// backdrops.
    /// </summary>
    private static bool IsReadable(
        ColorContrastRules.SrgbColor surface,
        ColorContrastRules.SrgbColor ink,
        double alpha,
        ColorContrastRules.SrgbColor black,
        ColorContrastRules.SrgbColor white)
    {
        var effective = surface with { A = alpha };
        var overBlack = ColorContrastRules.CompositeOver(effective, black);
        var overWhite = ColorContrastRules.CompositeOver(effective, white);
        return ColorContrastRules.ContrastRatio(ink, overBlack) >= MinimumContrast
            && ColorContrastRules.ContrastRatio(ink, overWhite) >= MinimumContrast;
    }
}
