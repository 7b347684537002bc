/*
 * Fills a WPF resource dictionary with the settings-window brushes for one theme combination. In
 * high contrast each key gets the system brush named by its token. Otherwise it gets a frozen
 * brush built from the light or dark hex value. Translucent mode keeps each token's alpha. Opaque
 * mode blends each token over the page colour into a solid colour. The popup tokens and the four
 * fixed keys at the end bypass that blending.
 */
using System.Windows;
using System.Windows.Media;

namespace NorroTia.App;

internal static class SettingsPalette
{
    private const string LightPage = "#F3F6FA";
    private const string DarkPage = "#10151E";

    /// <summary>
    /// The shared tokens are written only when includeShared is true; otherwise whatever the
    /// dictionary already holds under those keys stays untouched. Existing entries with the same
    /// key are overwritten.
    /// </summary>
    internal static void Apply(ResourceDictionary target, bool highContrast, bool dark, bool translucent, bool includeShared)
    {
        // The page colour is the backdrop that non-translucent tokens are flattened onto. It must
        // match the theme so that the blended colours look the same as the translucent ones drawn
        // over the page.
        var page = Parse(dark ? DarkPage : LightPage);
        var tokens = includeShared ? SharedTokens.Concat(OwnTokens) : OwnTokens.AsEnumerable();
        foreach (var (key, light, darkValue, system) in tokens)
            target[key] = highContrast ? SystemBrush(system) : Solid(translucent ? Parse(dark ? darkValue : light) : Blend(Parse(dark ? darkValue : light), page));
        // Popup tokens skip the blend and keep their parsed colour even in translucent mode, so
        // popups stay solid over whatever lies beneath.
        foreach (var (key, light, darkValue, system) in OpaqueTokens)
            target[key] = highContrast ? SystemBrush(system) : Solid(Parse(dark ? darkValue : light));
        // In translucent mode the window gets a semi-transparent wash. Otherwise the tint is fully
        // transparent, because the surfaces were already flattened onto the page colour.
        target["SettingsWindowTintBrush"] = highContrast ? SystemColors.WindowBrush : Solid(translucent ? Parse(dark ? "#990E131C" : "#80F4F7FB") : Colors.Transparent);
        target["SettingsAccentFillBrush"] = highContrast ? SystemColors.HighlightBrush : Gradient(dark ? "#8AD8FF" : "#4FC3F7", dark ? "#55BDF6" : "#1985D3");
        target["SettingsMapWallpaperBrush"] = highContrast ? SystemColors.WindowBrush : Gradient(dark ? "#2D628F" : "#8EC5EA", dark ? "#0A1729" : "#27486E");
        // Outside high contrast the lift shadow is transparent.
        target["SettingsLiftShadowBrush"] = highContrast ? SystemColors.WindowBrush : Brushes.Transparent;
    }

    /// <summary>
    /// Window has no explicit arm and falls through to the discard, which returns WindowBrush.
    /// </summary>
    private static Brush SystemBrush(HighContrast system) => system switch
    {
        HighContrast.WindowText => SystemColors.WindowTextBrush,
        HighContrast.Control => SystemColors.ControlBrush,
        HighContrast.ControlText => SystemColors.ControlTextBrush,
        HighContrast.Highlight => SystemColors.HighlightBrush,
        HighContrast.HighlightText => SystemColors.HighlightTextBrush,
        _ => SystemColors.WindowBrush,
    };

    // Approximation for one window tint pass, not alpha compositing over arbitrary windows.
    private static Color Blend(Color color, Color page)
    {
        // Six-digit hex values parse with alpha 255, so the blend returns them unchanged. Fully
        // transparent tokens such as #00FFFFFF collapse to the page colour.
        var alpha = color.A / 255d;
        return Color.FromRgb(
            (byte)Math.Round(color.R * alpha + page.R * (1 - alpha)),
            (byte)Math.Round(color.G * alpha + page.G * (1 - alpha)),
            (byte)Math.Round(color.B * alpha + page.B * (1 - alpha)));
    }

    private static Color Parse(string value) => (Color)ColorConverter.ConvertFromString(value);

    private static SolidColorBrush Solid(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush unmodifiable, so every element that references the key can
        // share one instance across threads.
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Gradient(string from, string to)
    {
        // The gradient runs from the top-left to the bottom-right corner of the painted element's
        // bounds.
        var brush = new LinearGradientBrush(Parse(from), Parse(to), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Selects which SystemColors brush a token falls back to when high contrast is on.
    /// </summary>
    private enum HighContrast { Window, WindowText, Control, ControlText, Highlight, HighlightText }
    /// <summary>
    /// Each tuple holds the resource key, the light and dark hex values (#RRGGBB or #AARRGGBB) and
    /// the high-contrast fallback.
    /// </summary>
    private static readonly (string Key, string Light, string Dark, HighContrast System)[] SharedTokens =
    [
        ("IcePageBrush", "#F3F6FA", "#10151E", HighContrast.Window),
        ("IceInkBrush", "#0F1B2D", "#EDF2F8", HighContrast.WindowText),
        ("IceMutedInkBrush", "#5A667A", "#97A3B6", HighContrast.WindowText),
        ("IceActionBrush", "#1985D3", "#55BDF6", HighContrast.Highlight),
        ("IceActionTextBrush", "#FFFFFF", "#06131F", HighContrast.HighlightText),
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
    /// <summary>
    /// Always written by Apply, unlike the shared set.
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
        ("SettingsMapBarBrush", "#C7121A26", "#C7121A26", HighContrast.Control),
        ("SettingsMapTaskbarBrush", "#99121A26", "#99121A26", HighContrast.Control),
        ("SettingsMapDockBrush", "#47FFFFFF", "#33FFFFFF", HighContrast.Control),
        ("SettingsMapTextBrush", "#FFFFFF", "#FFFFFF", HighContrast.ControlText),
        ("SettingsMapDeskTextBrush", "#8CFFFFFF", "#8CFFFFFF", HighContrast.WindowText),
    ];
    private static readonly (string Key, string Light, string Dark, HighContrast System)[] OpaqueTokens =
    [
        ("SettingsPopupBrush", "#FFFFFF", "#1B212B", HighContrast.Window),
        ("SettingsPopupBorderBrush", "#D3D9E1", "#333B47", HighContrast.WindowText),
    ];
}
