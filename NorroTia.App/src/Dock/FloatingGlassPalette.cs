/*
 * Writes a set of frozen brushes into a WPF resource dictionary from a dock glass model's surface
 * colour, choosing light or dark ink from that colour's luminance. Apply picks one of three brush
 * sets: the launcher over clear glass, which returns early with fixed tints; the launcher
 * otherwise; or the dock, which gets a capsule brush derived from the surface alpha. Under high
 * contrast every key receives the supplied system brush instead. Paint and BrushOf turn colour
 * text or values into frozen brushes.
 */
using System.Windows;
using System.Windows.Media;
using NorroTia.Core.Models;

namespace NorroTia.App.Dock;

/// <summary>Maps a glass model to shell brushes.</summary>
internal static class FloatingGlassPalette
{
    /// <summary>
    /// Each key is assigned through the dictionary indexer, so a repeated call replaces its values,
    /// but keys written only by another mode, such as the capsule brush or the launcher panel
    /// brushes, stay from an earlier call. A non-null darkInk overrides the luminance test.
    /// </summary>
    internal static void Apply(
        ResourceDictionary resources,
        DockGlass dock,
        bool highContrast = false,
        bool launcher = false,
        bool? darkInk = null,
        bool clearGlass = false)
    {
        // Chooses between the two brushes for each key, so the highContrast flag decides every
        // entry in one place.
        void Add(string key, Brush normal, Brush contrast)
        {
            resources[key] = highContrast ? contrast : normal;
        }
        // The model's surface text goes through the WPF colour parser, which throws on text it
        // cannot parse, and the parsed colour keeps the model's alpha.
        Color surface = (Color)ColorConverter.ConvertFromString(dock.Surface)!;
        // Perceived luminance chooses neutral ink independently from translucent tint.
        bool isLightSurface = darkInk
            ?? (((0.2126 * surface.R) + (0.7152 * surface.G) + (0.0722 * surface.B)) / 255d
                > 0.6d);
        // Luminance uses only RGB, so alpha never affects the ink choice: white gives 1.0, a light
        // surface and the dark ink values, while pure red gives 0.2126 and the pale ink values.
        // Color is a struct, so setting alpha on this copy leaves surface translucent for the
        // panel brushes.
        Color opaqueSurface = surface;
        opaqueSurface.A = byte.MaxValue;
        // Clear glass only matters for the launcher and is ignored under high contrast, where the
        // general path below already yields system brushes.
        if (launcher && clearGlass && !highContrast)
        {
            // The full-screen blur has already been taken once; this brush
            // only adds a restrained tint instead of repeatedly colouring it.
            Add("FloatingGlassPanelBrush",
                BrushOf(surface), SystemColors.WindowBrush);
            // Unlike the other paths, the surface brush here is a fixed tint chosen only by the
            // ink decision, not the model's colour.
            Add("FloatingGlassSurfaceBrush",
                Paint(isLightSurface ? "#EAF3FAFF" : "#E624384E"),
                SystemColors.WindowBrush);
            // Match the companion Clear field without adding a visible sheet.
            Add("FloatingGlassLabelBrush",
                Paint(isLightSurface ? "#52F3FAFF" : "#34FFFFFF"),
                SystemColors.WindowBrush);
            // Focus wash is a luminous tint, not a bare recent frost patch.
            Add("LauncherTileHoverBrush",
                Paint(isLightSurface ? "#48FFFFFF" : "#38FFFFFF"),
                SystemColors.ControlBrush);
            Add("FloatingGlassNavigationBrush",
                Paint(isLightSurface ? "#3CF3FAFF" : "#24FFFFFF"),
                SystemColors.WindowBrush);
            Add("FloatingGlassHeadingBrush", Brushes.Transparent,
                SystemColors.WindowBrush);
            Add("FloatingGlassBorderBrush",
                Paint("#AAFFFFFF"), SystemColors.WindowTextBrush);
            Add("FloatingGlassInkBrush",
                Paint(isLightSurface ? "#122C44" : "#FFFFFFFF"),
                SystemColors.WindowTextBrush);
            Add("FloatingGlassMutedBrush",
                Paint(isLightSurface ? "#263F58" : "#E8F4FF"),
                SystemColors.WindowTextBrush);
            Add("FloatingGlassControlBrush",
                Paint(isLightSurface ? "#56F3FAFF" : "#2EFFFFFF"),
                SystemColors.WindowBrush);
            Add("FloatingGlassControlBorderBrush",
                Paint(isLightSurface ? "#665E7D98" : "#62FFFFFF"),
                SystemColors.WindowTextBrush);
            Add("FloatingGlassHoverBrush",
                Paint(isLightSurface ? "#7CF5FBFF" : "#44FFFFFF"),
                SystemColors.ControlBrush);
            Add("FloatingGlassSelectedBrush",
                Paint(isLightSurface ? "#88B6DDF7" : "#5A72BFEF"),
                SystemColors.ControlBrush);
            Add("FloatingGlassFocusBrush",
                Paint(isLightSurface ? "#316B9C" : "#D68CD8FF"),
                SystemColors.HighlightBrush);
            // Returning here means this call never writes FloatingGlassCapsuleBrush.
            return;
        }
        // WindowPaint and the primitives below share the same perceptual
        // luminance authority; no theme identifier can select the cool family.
        Add("FloatingGlassSurfaceBrush",
            BrushOf(opaqueSurface), SystemColors.WindowBrush);
        // The launcher keeps the translucent surface for its panel plus label, navigation and
        // heading keys, while the dock gets only a capsule brush.
        if (launcher)
        {
            Add("FloatingGlassPanelBrush",
                BrushOf(surface), SystemColors.WindowBrush);
            Add("FloatingGlassLabelBrush",
                Paint(isLightSurface ? "#CCF0F9FF" : "#C8182534"),
                SystemColors.WindowBrush);
            Add("LauncherTileHoverBrush",
                Paint(isLightSurface ? "#48FFFFFF" : "#348FB8EB"),
                SystemColors.ControlBrush);
            Add("FloatingGlassNavigationBrush",
                Paint(isLightSurface ? "#58F3FAFF" : "#35182534"),
                SystemColors.WindowBrush);
            Add("FloatingGlassHeadingBrush", Brushes.Transparent,
                SystemColors.WindowBrush);
        }
        else
        {
            // Keep controls noticeably denser than the page around them.
            byte controlAlpha = (byte)Math.Clamp(
                surface.A - 38, isLightSurface ? 166 : 184, 226);
            // Capsule alpha is the surface alpha minus 38, clamped to a floor of 166 on light or
            // 184 on dark surfaces and a ceiling of 226: A=255 gives 217, and A=180 on a dark
            // surface gives 142, raised to 184. The subtraction happens in int, so small alphas go
            // negative before the clamp instead of wrapping.
            Add("FloatingGlassCapsuleBrush",
                BrushOf(Color.FromArgb(
                    controlAlpha, surface.R, surface.G,
                    surface.B)), SystemColors.WindowBrush);
        }
        Add("FloatingGlassBorderBrush",
            Paint(isLightSurface ? "#D9FFFFFF" : "#58FFFFFF"),
            SystemColors.WindowTextBrush);
        Add("FloatingGlassInkBrush",
            Paint(isLightSurface ? "#122C44" : "#F2F6FC"),
            SystemColors.WindowTextBrush);
        Add("FloatingGlassMutedBrush",
            Paint(isLightSurface ? "#263F58" : "#D0DEED"),
            SystemColors.WindowTextBrush);
        // A solid backing layer keeps search/text controls legible over noisy
        // Windows or arbitrary DWM backdrop content.
        Add("FloatingGlassControlBrush",
            Paint(launcher
                ? (isLightSurface ? "#B4F3FAFF" : "#AA182534")
                : (isLightSurface ? "#50FFFFFF" : "#22FFFFFF")),
            SystemColors.WindowBrush);
        Add("FloatingGlassControlBorderBrush",
            Paint(isLightSurface ? "#48486681" : "#56FFFFFF"),
            SystemColors.WindowTextBrush);
        Add("FloatingGlassHoverBrush",
            Paint(launcher
                ? (isLightSurface ? "#D8F5FBFF" : "#C7223040")
                : (isLightSurface ? "#80FFFFFF" : "#38FFFFFF")),
            SystemColors.ControlBrush);
        // Mid tones pass both WCAG controls test with black and white text.
        Add("FloatingGlassSelectedBrush",
            Paint(isLightSurface ? "#AFC0DBF2"
                : (launcher ? "#CD385A79" : "#665581AC")),
            SystemColors.ControlBrush);
        Add("FloatingGlassFocusBrush",
            Paint(isLightSurface ? "#316B9C" : "#AFD5FF"),
            SystemColors.HighlightBrush);
    }

    /// <summary>
    /// Accepts #RRGGBB as opaque or #AARRGGBB with alpha first, following the WPF colour syntax.
    /// </summary>
    private static Brush Paint(string value)
    {
        return BrushOf((Color)ColorConverter.ConvertFromString(value)!);
    }

    /// <summary>
    /// Freezing makes the brush immutable, so one instance can be shared by every element that uses
    /// the resource and read from any thread.
    /// </summary>
    private static Brush BrushOf(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }
}
