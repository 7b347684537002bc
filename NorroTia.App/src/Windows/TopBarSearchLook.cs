/*
 * Turns a core search palette, whose colors are strings, into WPF Color values for the top bar
 * search box, passing its three flags through unchanged. Each color string uses the same parser
 * and falls back to its own fixed default.
 */
using System.Windows.Media;

namespace NorroTia.App.Windows;

internal sealed record TopBarSearchLook(
    bool UseDarkInk,
    bool AllowBackdropBlur,
    bool UseTextShadow,
    Color GlassTint,
    Color FallbackSurface,
    Color Border,
    Color Foreground,
    Color MutedForeground,
    Color PlaceholderForeground,
    Color Divider,
    Color BadgeBackground,
    Color BadgeBorder,
    Color ActiveRowBackground,
    Color HoverRowBackground,
    Color SelectionBrush) {
    /// <summary>
    /// Arguments are positional, so their order must match the record's parameter list; swapping
    /// two colors still compiles.
    /// </summary>
    internal static TopBarSearchLook FromPalette(NorroTia.Core.TopBar.TopBarSearchPalette palette) {
        ArgumentNullException.ThrowIfNull(palette);
        return new TopBarSearchLook(
            palette.UseDarkInk,
            palette.AllowBackdropBlur,
            palette.UseTextShadow,
            Parse(palette.GlassTint, Color.FromArgb(210, 236, 246, 255)),
            Parse(palette.FallbackSurface, Color.FromArgb(238, 236, 246, 255)),
            Parse(palette.Border, Color.FromArgb(54, 18, 44, 68)),
            Parse(palette.Foreground, Color.FromRgb(18, 44, 68)),
            Parse(palette.MutedForeground, Color.FromRgb(53, 81, 107)),
            Parse(palette.PlaceholderForeground, Color.FromRgb(62, 89, 115)),
            Parse(palette.Divider, Color.FromArgb(34, 18, 44, 68)),
            Parse(palette.BadgeBackground, Color.FromArgb(20, 18, 44, 68)),
            Parse(palette.BadgeBorder, Color.FromArgb(36, 18, 44, 68)),
            Parse(palette.ActiveRowBackground, Color.FromArgb(130, 185, 225, 250)),
            Parse(palette.HoverRowBackground, Color.FromArgb(20, 18, 44, 68)),
            Parse(palette.SelectionBrush, Color.FromArgb(92, 30, 169, 255)));
    }

    /// <summary>
    /// Accepts any form WPF's ColorConverter understands, such as named colors or "#80FFFFFF"
    /// (white at alpha 128); the fallback is used only when the converter returns no Color.
    /// </summary>
    private static Color Parse(string text, Color fallback) =>
        ColorConverter.ConvertFromString(text) is Color color
            ? color
            : fallback;
}
