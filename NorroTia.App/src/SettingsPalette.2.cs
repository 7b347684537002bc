/*
 * Fills a WPF resource dictionary with the settings window's brushes in one of three looks: high
 * contrast, where every key maps to a system brush, or light or dark colors taken from the token
 * tables. Apply walks the tables in turn, writing each key as a frozen brush, then sets four extra
 * keys by hand. When translucent is false, Blend flattens colors that carry alpha onto the opaque
 * page color, so the window gets solid brushes that look as the translucent ones would over that
 * page. The tables share one shape: key, light hex, dark hex and high-contrast role.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace NorroTia.App;

internal static class SettingsPalette
{
    /// <summary>
    /// These are the page backgrounds that Blend composites onto, and they match the IcePageBrush
    /// token colors.
    /// </summary>
    private const string LightPage = "#F3F6FA";
    private const string DarkPage = "#10151E";

    /// <summary>
    /// These are the roles chosen per token in high contrast, and SystemBrush turns each into the
    /// matching SystemColors brush.
    /// </summary>
    private enum HighContrast
    {
        Window,
        WindowText,
        Control,
        ControlText,
        Highlight,
        HighlightText
    }

    // translucent=true keeps every surface's own alpha (the OS backdrop shows through).
    // translucent=false composites those surfaces against the opaque page color at
    // their own alpha, so a control keeps the same role relationship instead of sharing one value.
    internal static void Apply(ResourceDictionary target, bool highContrast, bool dark, bool translucent, bool includeShared)
    {
        var page = Parse(dark ? DarkPage : LightPage);

        // With includeShared false only OwnTokens keys are written, so shared keys already in
        // target stay as they were; with it true the shared tokens go first and OwnTokens follow.
        foreach (var (key, light, darkColor, system) in includeShared ? [.. SharedTokens, .. OwnTokens] : OwnTokens)
        {
            // High contrast ignores both the dark and translucent flags.
            target[key] = highContrast
                ? SystemBrush(system)
                : Solid(translucent ? Parse(dark ? darkColor : light) : Blend(Parse(dark ? darkColor : light), page));
        }

        // Always opaque: popup chrome.
        foreach (var (key, light, darkColor, system) in OpaqueTokens)
        {
            // This table skips Blend in every mode and is written even when includeShared is
            // false.
            target[key] = highContrast ? SystemBrush(system) : Solid(Parse(dark ? darkColor : light));
        }

        // Outside high contrast the tint shows only in translucent mode, and opaque mode uses a
        // fully transparent tint.
        target["SettingsWindowTintBrush"] = highContrast
            ? SystemColors.WindowBrush
            : Solid(translucent ? Parse(dark ? "#990E131C" : "#80F4F7FB") : Colors.Transparent);
        // The two gradient keys ignore translucent and are never blended.
        target["SettingsAccentFillBrush"] = highContrast
            ? SystemColors.HighlightBrush
            : Gradient(dark ? "#8AD8FF" : "#4FC3F7", dark ? "#55BDF6" : "#1985D3");
        target["SettingsMapWallpaperBrush"] = highContrast
            ? SystemColors.WindowBrush
            : Gradient(dark ? "#2D628F" : "#8EC5EA", dark ? "#0A1729" : "#27486E");
        // The shadow brush is transparent in both light and dark, and only high contrast gives it
        // a color.
        target["SettingsLiftShadowBrush"] = highContrast ? SystemColors.WindowBrush : Brushes.Transparent;
    }

    /// <summary>
    /// Window has no arm of its own and falls to the default, which also catches any unlisted
    /// value.
    /// </summary>
    private static Brush SystemBrush(HighContrast system) => system switch
    {
        HighContrast.WindowText => SystemColors.WindowTextBrush,
        HighContrast.Control => SystemColors.ControlBrush,
        HighContrast.ControlText => SystemColors.ControlTextBrush,
        HighContrast.Highlight => SystemColors.HighlightBrush,
        HighContrast.HighlightText => SystemColors.HighlightTextBrush,
        _ => SystemColors.WindowBrush
    };

    /// <summary>
    /// Composites each channel source-over and returns an opaque color. For example,
    /// SettingsSurfaceBrush light #CCFFFFFF on #F3F6FA has alpha 204/255 = 0.8, so red is 255 * 0.8
    /// + 243 * 0.2 = 252.6, rounded to 253, and the result is #FDFDFE. A fully opaque input comes
    /// back unchanged, while alpha 00, as in SettingsNavigationBrush, yields the page color.
    /// </summary>
    private static Color Blend(Color color, Color page)
    {
        var alpha = color.A / 255d;
        return Color.FromRgb(
            (byte)Math.Round(color.R * alpha + page.R * (1 - alpha)),
            (byte)Math.Round(color.G * alpha + page.G * (1 - alpha)),
            (byte)Math.Round(color.B * alpha + page.B * (1 - alpha)));
    }
    /// <summary>
    /// ColorConverter reads #RRGGBB as opaque and #AARRGGBB with alpha first, and it throws on a
    /// string it cannot read.
    /// </summary>
    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);
    /// <summary>
    /// Freezing makes each brush immutable and usable from any thread.
    /// </summary>
    private static SolidColorBrush Solid(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    /// <summary>
    /// The gradient runs diagonally from the top-left to the bottom-right corner of the filled
    /// area.
    /// </summary>
    private static LinearGradientBrush Gradient(string from, string to)
    {
        var brush = new LinearGradientBrush(Parse(from), Parse(to), new Point(0, 0), new Point(1, 1));
        brush.Freeze();
        return brush;
    }

    // Key, LightColor, DarkColor, HighContrastSystemBrush.
    private static readonly (string Key, string Light, string Dark, HighContrast System)[] SharedTokens =
    [
        ("IcePageBrush", "#F3F6FA", "#10151E", HighContrast.Window),
        ("IceInkBrush", "#0F1B2D", "#EDF2F8", HighContrast.WindowText),
        ("IceMutedInkBrush", "#5A667A", "#97A3B6", HighContrast.WindowText),
        ("IceActionBrush", "#1985D3", "#55BDF6", HighContrast.Highlight),
        ("IceActionTextBrush", "#FFFFFF", "#06131F", HighContrast.HighlightText),

        // Resting surfaces. Nav has no tint of its own.
        ("SettingsNavigationBrush", "#00FFFFFF", "#00000000", HighContrast.Control),
        ("SettingsSurfaceBrush", "#CCFFFFFF", "#0EFFFFFF", HighContrast.Window),
        ("SettingsSurfaceHoverBrush", "#B8ECF2F8", "#09FFFFFF", HighContrast.Control),
        ("SettingsSurfaceBorderBrush", "#14102440", "#12FFFFFF", HighContrast.WindowText),
        ("SettingsControlBrush", "#CCFFFFFF", "#0EFFFFFF", HighContrast.Control),
        ("SettingsControlHoverBrush", "#B8ECF2F8", "#17FFFFFF", HighContrast.Control),
        ("SettingsControlBorderBrush", "#26102440", "#21FFFFFF", HighContrast.ControlText),
        ("SettingsToggleOffBrush", "#64748B", "#97A3B6", HighContrast.WindowText),
        ("SettingsTrackBrush", "#26102440", "#21FFFFFF", HighContrast.ControlText),
        ("SettingsSegmentTrackBrush", "#B8ECF2F8", "#09FFFFFF", HighContrast.Control),
        ("SettingsNavSelectedBrush", "#DBFFFFFF", "#17FFFFFF", HighContrast.Highlight),
        ("SettingsNavSelectedTextBrush", "#0F1B2D", "#EDF2F8", HighContrast.HighlightText),
        ("SettingsChoiceSelectedBrush", "#CCFFFFFF", "#0EFFFFFF", HighContrast.Window),
        ("SettingsBadgeBrush", "#1F1985D3", "#2955BDF6", HighContrast.Control),
        ("SettingsBadgeTextBrush", "#5A667A", "#97A3B6", HighContrast.ControlText),
        ("SettingsCoordinateTextBrush", "#5A667A", "#97A3B6", HighContrast.WindowText),
        ("SettingsPreviewBrush", "#B8ECF2F8", "#09FFFFFF", HighContrast.Window),
    ];

    private static readonly (string Key, string Light, string Dark, HighContrast System)[] OpaqueTokens =
    [
        ("SettingsPopupBrush", "#FFFFFF", "#1B212B", HighContrast.Window),
        ("SettingsPopupBorderBrush", "#D3D9E1", "#333B47", HighContrast.WindowText),
    ];

    /// <summary>
    /// These tokens are written on every call, unlike SharedTokens.
    /// </summary>
    private static readonly (string Key, string Light, string Dark, HighContrast System)[] OwnTokens =
    [
        ("SettingsFaintInkBrush", "#98A3B3", "#5E6A7C", HighContrast.WindowText),
        ("SettingsAccentSoftBrush", "#1F1985D3", "#2955BDF6", HighContrast.Highlight),
        ("SettingsSelectedTextBrush", "#0F1B2D", "#EDF2F8", HighContrast.HighlightText),
        ("SettingsKnobBrush", "#FFFFFF", "#FFFFFF", HighContrast.HighlightText),
        ("SettingsKnobOffBrush", "#FFFFFF", "#E6EDF5", HighContrast.WindowText),
        ("SettingsToggleTrackOffBrush", "#30102440", "#26FFFFFF", HighContrast.Control),
        ("SettingsToggleBorderBrush", "#00FFFFFF", "#00FFFFFF", HighContrast.ControlText),
        ("SettingsWarnBrush", "#29FFB74D", "#1FFFB74D", HighContrast.Window),
        ("SettingsWarnTextBrush", "#8A5300", "#F0C063", HighContrast.WindowText),
        ("SettingsOkBrush", "#1F9D57", "#4CCB86", HighContrast.Highlight),
        ("SettingsHighlightBrush", "#59FFD666", "#2EFFD666", HighContrast.Highlight),
        ("SettingsDangerTextBrush", "#C2413B", "#FF8A80", HighContrast.WindowText),
        // Map geometry.
        ("SettingsMapBarBrush", "#C7121A26", "#C7121A26", HighContrast.Control),
        ("SettingsMapTaskbarBrush", "#99121A26", "#99121A26", HighContrast.Control),
        ("SettingsMapDockBrush", "#47FFFFFF", "#33FFFFFF", HighContrast.Control),
        ("SettingsMapTextBrush", "#FFFFFF", "#FFFFFF", HighContrast.ControlText),
        ("SettingsMapDeskTextBrush", "#8CFFFFFF", "#8CFFFFFF", HighContrast.WindowText),
    ];
}
