using System.Globalization;

namespace NorroTia.Core.Models;

/// <summary>
/// Bright/dark is chosen ONLY from the shared flat desktop backdrop (原色),
/// never from renderer luminance (screenshot) or global/accent theme.
/// </summary>
public static class ColorContrastRules
{
    /// <summary>
    /// The flat backdrops that bright/dark text is checked against.
    /// </summary>
    public const string BrightWallpaper = "#E8EEF5";
    public const string DarkWallpaper = "#141C28";

    /// <summary>
    /// Secondary text = primary + fixed opacity, evaluated over the actual render
    /// context. In reduced-item-glass / near-clear mode callers use <see cref="ResolveSecondaryTextAlpha"/>.
    /// </summary>
    public const double SecondaryTextAlpha = 0.76; // #2B2B2B @ 0.76 over #E8EEF5 → ≥4.5:1 small text
    public const double DisabledTextAlpha = 0.45;

    public const double LightTextLuminanceThreshold = 0.5;

    /// <summary>Near-clear toggle keeps composited backdrop opacity below this value.</summary>
    public const double NearClearBackgroundOpacityThreshold = 0.2;

    /// <summary>
    /// Maximum total item-surface strength allowed for secondary text to merge with primary ink
    /// in near-clear mode.
    /// </summary>
    public const double NearClearMaxItemSurfaceStrength = 0.16;

    public const double MinimumNormalTextContrast = 4.5;
    public const double MinimumLargeTextContrast = 3.0;

    /// <summary>
    /// True when reduced-item-glass / near-clear mode applies: the rendered backdrop opacity
    /// is below the threshold.
    /// </summary>
    public static bool SecondaryTextUsesPrimaryInk(double renderedBackgroundOpacity)
    {
        // The comparison is strict, so an opacity of exactly 0.2 still uses the 0.76 secondary
        // alpha.
        return renderedBackgroundOpacity < NearClearBackgroundOpacityThreshold;
    }

    /// <summary>
    /// Resolved secondary-text alpha for the actual render context. Reduced-item-glass /
    /// near-clear mode merges secondary text with primary ink (alpha 1.0).
    /// </summary>
    public static double ResolveSecondaryTextAlpha(double renderedBackgroundOpacity)
    {
        return SecondaryTextUsesPrimaryInk(renderedBackgroundOpacity) ? 1.0 : SecondaryTextAlpha;
    }

    /// <summary>
    /// Parse a hex color string (#rrggbb / #aarrggbb, with or without leading #).
    /// Throws <see cref="FormatException"/> on unrecognized formats. Pure: no WPF dependency.
    /// </summary>
    public static SrgbColor ParseHex(string hex)
    {
        // Null, empty or whitespace input throws ArgumentException rather than FormatException.
        if (string.IsNullOrWhiteSpace(hex))
        {
            throw new ArgumentException("Color hex value cannot be empty.", nameof(hex));
        }

        var value = hex.Trim().AsSpan();
        if (value.StartsWith('#'))
        {
            value = value[1..];
        }

        if (value.Length == 6)
        {
            return new SrgbColor(
                ParseChannel(value[..2]),
                ParseChannel(value[2..4]),
                ParseChannel(value[4..6]),
                1.0);
        }

        if (value.Length == 8)
        {
            // The eight-digit form is alpha-first (aarrggbb), so alpha comes from the first pair,
            // not the last.
            return new SrgbColor(
                ParseChannel(value[2..4]),
                ParseChannel(value[4..6]),
                ParseChannel(value[6..8]),
                ParseChannel(value[..2]));
        }

        throw new FormatException($"Unsupported hex color format: '{hex}'.");
    }

    /// <summary>Apply an opacity to a hex color, returning an <see cref="SrgbColor"/> with the given alpha.</summary>
    public static SrgbColor WithAlpha(string hex, double alpha)
    {
        var color = ParseHex(hex);
        // Any alpha in the hex string is replaced. The new alpha is clamped to [0, 1].
        var clamped = Math.Clamp(alpha, 0.0, 1.0);
        return color with { A = clamped };
    }

    /// <summary>
    /// Standard Porter–Duff "over" compositing in non-premultiplied form.
    /// </summary>
    public static SrgbColor CompositeOver(SrgbColor foreground, SrgbColor background)
    {
        var fa = Math.Clamp(foreground.A, 0.0, 1.0);
        var ba = Math.Clamp(background.A, 0.0, 1.0);

        var outAlpha = fa + ba * (1.0 - fa);
        // This only happens when both layers are fully transparent. Returning transparent black
        // avoids dividing by zero.
        if (outAlpha <= 0)
        {
            return new SrgbColor(0, 0, 0, 0);
        }

        // Each channel is weighted by its effective alpha, then un-premultiplied. For example, a
        // foreground at 0.5 over an opaque background gives outAlpha 1 and a channel of 0.5·fg +
        // 0.5·bg.
        var outR = (foreground.R * fa + background.R * ba * (1.0 - fa)) / outAlpha;
        var outG = (foreground.G * fa + background.G * ba * (1.0 - fa)) / outAlpha;
        var outB = (foreground.B * fa + background.B * ba * (1.0 - fa)) / outAlpha;
        return new SrgbColor(outR, outG, outB, outAlpha);
    }

    /// <summary>Composite an ordered layer stack (bottom → top) over a flat backdrop hex color.</summary>
    public static SrgbColor CompositeLayers(string backdropHex, params SrgbColor[] layers)
    {
        var current = ParseHex(backdropHex);
        // Layers are applied in array order, so index 0 sits directly on the backdrop. With no
        // layers the result is the parsed backdrop.
        foreach (var layer in layers)
        {
            current = CompositeOver(layer, current);
        }

        return current;
    }

    public static double RelativeLuminance(string hex) => RelativeLuminance(ParseHex(hex));

    /// <summary>
    /// Luminance ignores A, so a translucent color is measured as if it were opaque.
    /// </summary>
    public static double RelativeLuminance(SrgbColor color) =>
        0.2126 * Linearize(color.R) + 0.7152 * Linearize(color.G) + 0.0722 * Linearize(color.B);

    public static double ContrastRatio(string foregroundHex, string backgroundHex) =>
        ContrastRatio(ParseHex(foregroundHex), ParseHex(backgroundHex));

    public static double ContrastRatio(SrgbColor foreground, SrgbColor background)
    {
        // A translucent foreground is first blended over the background so the ratio reflects what
        // is seen. The background's own alpha is not resolved.
        var l1 = RelativeLuminance(foreground.A < 1.0 ? CompositeOver(foreground, background) : foreground);
        var l2 = RelativeLuminance(background);
        var lighter = Math.Max(l1, l2);
        var darker = Math.Min(l1, l2);
        // The ratio runs from 1 for equal luminance to 21 for black on white: (1 + 0.05) / (0 +
        // 0.05).
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double ParseChannel(ReadOnlySpan<char> pair) =>
        byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255.0;

    private static double Linearize(double channel) =>
        channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);

    /// <summary>Straight-alpha sRGB color, components in [0, 1]. Pure; no WPF dependency.</summary>
    public record struct SrgbColor(double R, double G, double B, double A = 1.0);
}
