/*
 * Decides whether bar and dock chrome use dark or light ink from a glass surface hex, and derives
 * the colours that go with that choice. Surface alpha is checked first. At or above the opaque
 * threshold, the surface's own luminance decides. Below it, the surface is composited over a
 * sampled backdrop, and a hysteresis band keeps the choice from flipping back and forth when
 * luminance hovers near one value. ComputeDockSampleStrip picks where to sample,
 * PickRepresentativeBackdropColor reduces the samples to one colour, and UncompositeOverSurface
 * strips the surface tint from an observed pixel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroTia.Core.Models;

/// <summary>
/// Resolves topbar and dock chrome tones from the same rendered surface that
/// will be composited onto the wallpaper. Keep this file free of WPF types so
/// the policy remains unit-testable in every runtime RID.
/// </summary>
public static class BarAdaptiveInkRules
{
    public const string DarkInkColor = "#122C44";
    public const string LightInkColor = "#FFFFFF";
    public const string DarkRunningDotColor = "#C21F3A55";
    public const string LightRunningDotColor = "#E6FFFFFF";
    /// <summary>Alert color used with the dark ink palette.</summary>
    public const string DarkAttentionColor = "#C45100";
    /// <summary>Alert color used with the light ink palette.</summary>
    public const string LightAttentionColor = "#FFA500";
    public const string LightSurfaceDarkBorderColor = "#2E122C44";
    public const string LightSurfaceDarkDividerColor = "#38122C44";
    public const string DarkSurfaceLightDividerColor = "#66FFFFFF";
    /// <summary>
    /// Surface alpha at or above this counts as opaque, so the surface alone decides the ink and no
    /// backdrop sample is needed.
    /// </summary>
    public const double OpaqueSurfaceAlphaThreshold = 0.55;
    /// <summary>
    /// Together with the exit value this forms a hysteresis band: switching to dark ink needs a
    /// higher luminance than staying on it.
    /// </summary>
    public const double BrightBackdropEnterLuminance = 0.54;
    public const double BrightBackdropExitLuminance = 0.42;
    /// <summary>
    /// Used when there is no previous choice; it lies between the enter and exit thresholds.
    /// </summary>
    private const double InitialBrightBackdropLuminance = 0.48;

    /// <summary>
    /// Floors for flyout alpha on acrylic or opaque bars: 0.90 for light-ink flyouts and 0.92 for
    /// dark-ink flyouts.
    /// </summary>
    public const double MinimumDarkFlyoutOpacity = 0.90;
    public const double MinimumLightFlyoutOpacity = 0.92;
    /// <summary>Translucent flyout fallback for light wallpaper without an acrylic backdrop.</summary>
    public const string ClearLightFlyoutBackground = "#EEEDF4FC";
    /// <summary>Translucent flyout fallback for dark wallpaper without an acrylic backdrop.</summary>
    public const string ClearDarkFlyoutBackground = "#EB1E1F24";
    public const string LightFlyoutBorder = "#38122C44";
    public const string DarkFlyoutBorder = "#33FFFFFF";

    /// <summary>
    /// Sampling is skipped with a dark acrylic scrim, because the ink is then always light. It is
    /// also skipped for surfaces at or above the opaque threshold, including unparseable ones,
    /// which fall back to alpha 0.82.
    /// </summary>
    public static bool NeedsBackdropSampling(string surfaceWithAlpha, bool hasDarkAcrylicScrim = false)
    {
        if (hasDarkAcrylicScrim) return false;
        return ParseSurfaceOrDefault(surfaceWithAlpha).A < OpaqueSurfaceAlphaThreshold;
    }

    public static bool ResolveUseDarkInk(
        string surfaceWithAlpha,
        bool hasDarkAcrylicScrim,
        ColorContrastRules.SrgbColor? sampledBackdrop,
        bool? previousUseDarkInk)
    {
        // A dark scrim forces light ink whatever the surface or backdrop.
        if (hasDarkAcrylicScrim) return false;

        var surface = ParseSurfaceOrDefault(surfaceWithAlpha);
        // For an opaque enough surface, alpha is forced to 1 so only the surface colour counts,
        // and dark ink is chosen when its relative luminance exceeds 0.5.
        if (surface.A >= OpaqueSurfaceAlphaThreshold)
        {
            var opaqueSurface = surface;
            opaqueSurface.A = 1;
            return ColorContrastRules.RelativeLuminance(opaqueSurface) > 0.5;
        }

        // Without a sample, a translucent surface falls back to light ink.
        if (sampledBackdrop is not { } backdrop) return false;

        // The backdrop is made opaque first, so the composite is a fully covered colour whose
        // luminance reflects what is seen.
        var opaqueBackdrop = backdrop;
        opaqueBackdrop.A = 1;
        var effective = ColorContrastRules.CompositeOver(surface, opaqueBackdrop);
        var luminance = ColorContrastRules.RelativeLuminance(effective);
        // Example: a composite luminance of 0.50 keeps dark ink (above 0.42) and keeps light ink
        // (below 0.54), so it keeps whichever ink was already in use; with no previous choice it
        // gives dark ink (at least 0.48).
        return previousUseDarkInk switch
        {
            true => luminance > BrightBackdropExitLuminance,
            false => luminance >= BrightBackdropEnterLuminance,
            null => luminance >= InitialBrightBackdropLuminance
        };
    }

    /// <summary>
    /// Solves the over blend observed = a·surface + (1−a)·backdrop for the backdrop. Alpha is
    /// capped at 0.95 so the divisor never falls below 0.05. Example: surface red 0.12 at alpha 0.5
    /// and observed red 0.56 give (0.56 − 0.06) / 0.5 = 1.0. Channels are clamped to 0..1 and the
    /// result is opaque.
    /// </summary>
    public static ColorContrastRules.SrgbColor UncompositeOverSurface(
        ColorContrastRules.SrgbColor observed,
        string surfaceWithAlpha)
    {
        var surface = ParseSurfaceOrDefault(surfaceWithAlpha);
        var alpha = Math.Clamp(surface.A, 0, 0.95);
        // A near-transparent surface adds no tint, so the observed colour is returned unchanged
        // apart from being made opaque.
        if (alpha <= 0.005)
        {
            var opaqueObserved = observed;
            opaqueObserved.A = 1;
            return opaqueObserved;
        }

        var inverseAlpha = 1 - alpha;
        return new ColorContrastRules.SrgbColor(
            Math.Clamp((observed.R - alpha * surface.R) / inverseAlpha, 0, 1),
            Math.Clamp((observed.G - alpha * surface.G) / inverseAlpha, 0, 1),
            Math.Clamp((observed.B - alpha * surface.B) / inverseAlpha, 0, 1),
            1);
    }

    /// <summary>
    /// Returns the median sample by luminance with alpha forced to 1, or null for a null or empty
    /// list. For an even count the upper middle is taken: four samples give index 4 / 2 = 2, the
    /// third from darkest.
    /// </summary>
    public static ColorContrastRules.SrgbColor? PickRepresentativeBackdropColor(
        IReadOnlyList<ColorContrastRules.SrgbColor> samples)
    {
        if (samples is null || samples.Count == 0) return null;
        if (samples.Count == 1)
        {
            var only = samples[0];
            only.A = 1;
            return only;
        }

        var ordered = samples.Select(color =>
        {
            var opaque = color;
            opaque.A = 1;
            return (Color: opaque, Luminance: ColorContrastRules.RelativeLuminance(opaque));
        }).OrderBy(static item => item.Luminance).ToArray();
        return ordered[ordered.Length / 2].Color;
    }

    public static TopBarAdaptivePalette ResolveTopBarPalette(
        DockGlass baseGlass,
        bool hasAcrylicBackdrop,
        ColorContrastRules.SrgbColor? sampledBackdrop,
        bool? previousUseDarkInk)
    {
        ArgumentNullException.ThrowIfNull(baseGlass);

        var surface = ParseSurfaceOrDefault(baseGlass.Surface);
        bool useDarkInk;
        // The hysteresis path runs only for translucent surfaces, and under an acrylic backdrop
        // only when a sample exists. A translucent surface with neither acrylic nor a sample
        // therefore gets light ink.
        if (surface.A < OpaqueSurfaceAlphaThreshold && (!hasAcrylicBackdrop || sampledBackdrop.HasValue))
        {
            useDarkInk = ResolveUseDarkInk(
                baseGlass.Surface,
                hasDarkAcrylicScrim: false,
                sampledBackdrop,
                previousUseDarkInk);
        }
        else
        {
            // FormatHex yields #AARRGGBB, and Substring(3) drops "#AA", so the readability rules
            // receive "#RRGGBB" with alpha passed separately.
            useDarkInk = LauncherReadabilityRules.Resolve("#" + FormatHex(surface).Substring(3), surface.A).DarkInk;
        }

        // The border and flyout take the ink decided above, so the flyout always uses the same ink
        // as the bar.
        var border = ResolveTopBarBorder(baseGlass.Border, useDarkInk);
        TopBarFlyoutPalette flyout = ResolveTopBarFlyout(baseGlass, hasAcrylicBackdrop, useDarkInk);
        if (useDarkInk)
        {
            return new TopBarAdaptivePalette(
                true,
                DarkInkColor,
                SecondaryForeground: "#BF122C44",
                ChipBackground: "#18122C44",
                ChipBorder: "#26122C44",
                ActionBackground: "#14122C44",
                ActionHover: "#22122C44",
                ActionPressed: "#28122C44",
                IconButtonHover: "#1A122C44",
                IconButtonPressed: "#24122C44",
                Border: border,
                AttentionColor: DarkAttentionColor,
                Flyout: flyout);
        }

        return new TopBarAdaptivePalette(
            false,
            LightInkColor,
            SecondaryForeground: "#B8FFFFFF",
            ChipBackground: "#22FFFFFF",
            ChipBorder: "#46FFFFFF",
            ActionBackground: "#26FFFFFF",
            ActionHover: "#38FFFFFF",
            ActionPressed: "#22FFFFFF",
            IconButtonHover: DarkFlyoutBorder,
            IconButtonPressed: "#26FFFFFF",
            Border: border,
            AttentionColor: LightAttentionColor,
            Flyout: flyout);
    }

    /// <summary>
    /// Acrylic or opaque bars tint the flyout with the bar's own surface colour, with alpha raised
    /// to at least the ink-specific floor. For example, alpha 0.6 with light ink becomes 0.90,
    /// while 0.97 stays 0.97. Translucent bars without acrylic use a fixed fallback background
    /// instead.
    /// </summary>
    public static TopBarFlyoutPalette ResolveTopBarFlyout(
        DockGlass baseGlass,
        bool hasAcrylicBackdrop,
        bool barUseDarkInk)
    {
        ArgumentNullException.ThrowIfNull(baseGlass);

        var surface = ParseSurfaceOrDefault(baseGlass.Surface);
        string flyoutBackground;
        string flyoutBorder;
        bool useDarkInk;
        if (hasAcrylicBackdrop || surface.A >= OpaqueSurfaceAlphaThreshold)
        {
            if (!barUseDarkInk)
            {
                useDarkInk = false;
                var opacity = Math.Max(surface.A, MinimumDarkFlyoutOpacity);
                var flyoutSurface = surface;
                flyoutSurface.A = opacity;
                flyoutBackground = FormatHex(flyoutSurface);
                flyoutBorder = DarkFlyoutBorder;
            }
            else
            {
                useDarkInk = true;
                var opacity = Math.Max(surface.A, MinimumLightFlyoutOpacity);
                var flyoutSurface = surface;
                flyoutSurface.A = opacity;
                flyoutBackground = FormatHex(flyoutSurface);
                flyoutBorder = LightFlyoutBorder;
            }
        }
        else if (barUseDarkInk)
        {
            useDarkInk = true;
            flyoutBackground = ClearLightFlyoutBackground;
            flyoutBorder = LightFlyoutBorder;
        }
        else
        {
            useDarkInk = false;
            flyoutBackground = ClearDarkFlyoutBackground;
            flyoutBorder = DarkFlyoutBorder;
        }

        if (useDarkInk)
        {
            return new TopBarFlyoutPalette(
                true,
                flyoutBackground,
                flyoutBorder,
                DarkInkColor,
                SubtleFill: "#22122C44",
                HoverFill: "#1A122C44",
                InputBorder: LightSurfaceDarkBorderColor,
                ListHover: "#22122C44",
                ListAccent: "#16122C44");
        }

        return new TopBarFlyoutPalette(
            false,
            flyoutBackground,
            flyoutBorder,
            LightInkColor,
            SubtleFill: "#26FFFFFF",
            HoverFill: "#26FFFFFF",
            InputBorder: "#4AFFFFFF",
            ListHover: "#30FFFFFF",
            ListAccent: "#24FFFFFF");
    }

    /// <summary>
    /// Ink comes from ResolveUseDarkInk without a scrim. An opaque surface decides by its own
    /// luminance, and a translucent one decides by the sample and the hysteresis band.
    /// </summary>
    public static DockAdaptiveColors ResolveDockAdaptiveColors(
        DockGlass baseGlass,
        ColorContrastRules.SrgbColor? sampledBackdrop,
        bool? previousUseDarkInk)
    {
        ArgumentNullException.ThrowIfNull(baseGlass);

        var useDarkInk = ResolveUseDarkInk(
            baseGlass.Surface,
            hasDarkAcrylicScrim: false,
            sampledBackdrop,
            previousUseDarkInk);
        var surface = ParseSurfaceOrDefault(baseGlass.Surface);
        var translucentSurface = surface.A < OpaqueSurfaceAlphaThreshold;

        var runningDot = useDarkInk
            ? DarkRunningDotColor
            : LightRunningDotColor;

        var observedBorder = ParseSurfaceOrDefault(baseGlass.Border);
        // Borders with alpha under 0.02 count as invisible. They pass through unchanged but are
        // never reused as the divider.
        var hasVisibleBorder = observedBorder.A >= 0.02;

        var opaqueBorder = observedBorder;
        opaqueBorder.A = 1;
        // Only a visible, bright border over a translucent surface with dark ink is swapped for
        // the fixed dark border; every other case keeps the base border.
        var border = !hasVisibleBorder
            ? baseGlass.Border
            : translucentSurface && useDarkInk && ColorContrastRules.RelativeLuminance(opaqueBorder) > 0.5
                ? LightSurfaceDarkBorderColor
                : baseGlass.Border;

        // Dark ink always gets the fixed dark divider. Light ink reuses a visible base border, or
        // otherwise the fixed light divider.
        var divider = useDarkInk
            ? LightSurfaceDarkDividerColor
            : hasVisibleBorder ? baseGlass.Border : DarkSurfaceLightDividerColor;
        return new DockAdaptiveColors(useDarkInk, runningDot, border, divider);
    }

    /// <summary>
    /// Picks a one-pixel-thick wallpaper strip 3 pixels outside the dock, clipped to the monitor
    /// and at least 4 pixels long. It returns null when none fits or either rectangle has no area.
    /// Example: dock Left 100, Right 900, Bottom 1040 on a monitor with Bottom 1080 gives a strip
    /// at x 100, y 1043, width 800, height 1.
    /// </summary>
    public static BackdropSampleStrip? ComputeDockSampleStrip(
        NorroTia.Core.Dock.PixelRect dockBounds,
        NorroTia.Core.Dock.PixelRect monitorBounds,
        NorroTia.Core.Dock.DockEdge edge)
    {
        if (!dockBounds.HasArea || !monitorBounds.HasArea)
        {
            return null;
        }

        var normalizedEdge = NorroTia.Core.Dock.DockEdgeRules.Normalize(edge);
        // A bottom dock tries a row below, then a column left of the dock, then one to the right,
        // then a row above.
        if (normalizedEdge == NorroTia.Core.Dock.DockEdge.Bottom)
        {
            var belowOffset = dockBounds.Bottom + 3;
            var spanStart = Math.Max(monitorBounds.Left, dockBounds.Left);
            var spanEnd = Math.Min(monitorBounds.Right, dockBounds.Right);
            if (belowOffset < monitorBounds.Bottom && spanEnd - spanStart >= 4)
            {
                return new BackdropSampleStrip(spanStart, belowOffset, spanEnd - spanStart, 1);
            }

            // No strip below the dock: sample flanking columns.
            var flankTop = Math.Max(monitorBounds.Top, dockBounds.Top + 4);
            // Flank columns are inset 4 pixels from the dock's top and bottom, and need at least 4
            // pixels left between them.
            var flankBottom = Math.Min(monitorBounds.Bottom, dockBounds.Bottom - 4);
            if (flankBottom - flankTop >= 4)
            {
                if (dockBounds.Left - 3 >= monitorBounds.Left)
                {
                    return new BackdropSampleStrip(dockBounds.Left - 3, flankTop, 1, flankBottom - flankTop);
                }

                if (dockBounds.Right + 3 < monitorBounds.Right)
                {
                    return new BackdropSampleStrip(dockBounds.Right + 3, flankTop, 1, flankBottom - flankTop);
                }
            }

            var aboveOffset = dockBounds.Top - 3;
            return aboveOffset >= monitorBounds.Top && spanEnd - spanStart >= 4
                ? new BackdropSampleStrip(spanStart, aboveOffset, spanEnd - spanStart, 1)
                : null;
        }

        // Side docks try a column on the outer side, then a row above, then a row below. Any
        // normalized edge other than Left or Bottom takes the right-hand offset.
        var crossAxisStart = Math.Max(monitorBounds.Top, dockBounds.Top);
        var crossAxisEnd = Math.Min(monitorBounds.Bottom, dockBounds.Bottom);
        var outerOffset = normalizedEdge == NorroTia.Core.Dock.DockEdge.Left
            ? dockBounds.Left - 3
            : dockBounds.Right + 3;
        if (normalizedEdge == NorroTia.Core.Dock.DockEdge.Left
            ? outerOffset >= monitorBounds.Left
            : outerOffset < monitorBounds.Right)
        {
            if (crossAxisEnd - crossAxisStart >= 4)
            {
                return new BackdropSampleStrip(outerOffset, crossAxisStart, 1, crossAxisEnd - crossAxisStart);
            }
        }

        // Fallback rows are inset 4 pixels from each side of the dock.
        var horizontalStart = Math.Max(monitorBounds.Left, dockBounds.Left + 4);
        var horizontalEnd = Math.Min(monitorBounds.Right, dockBounds.Right - 4);
        if (horizontalEnd - horizontalStart >= 4)
        {
            if (dockBounds.Top - 3 >= monitorBounds.Top)
            {
                return new BackdropSampleStrip(horizontalStart, dockBounds.Top - 3, horizontalEnd - horizontalStart, 1);
            }

            if (dockBounds.Bottom + 3 < monitorBounds.Bottom)
            {
                return new BackdropSampleStrip(horizontalStart, dockBounds.Bottom + 3, horizontalEnd - horizontalStart, 1);
            }
        }

        return null;
    }

    /// <summary>
    /// Light ink keeps the base border. With dark ink, an invisible or bright border is swapped for
    /// a fixed dark border.
    /// </summary>
    private static string ResolveTopBarBorder(string baseBorderHex, bool useDarkInk)
    {
        if (!useDarkInk) return baseBorderHex;

        var border = ParseSurfaceOrDefault(baseBorderHex);
        if (border.A < 0.02) return "#22122C44";

        var opaqueBorder = border;
        opaqueBorder.A = 1;
        return ColorContrastRules.RelativeLuminance(opaqueBorder) > 0.5
            ? "#22122C44"
            : baseBorderHex;
    }

    /// <summary>
    /// Null, blank or unparseable hex gives a fixed dark colour with alpha 0.82. That alpha is
    /// above the opaque threshold, so callers treat the fallback as an opaque dark surface.
    /// </summary>
    private static ColorContrastRules.SrgbColor ParseSurfaceOrDefault(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return new ColorContrastRules.SrgbColor(0.12, 0.12, 0.14, 0.82);
        }

        try
        {
            return ColorContrastRules.ParseHex(hex);
        }
        catch
        {
            return new ColorContrastRules.SrgbColor(0.12, 0.12, 0.14, 0.82);
        }
    }

    /// <summary>
    /// Writes #AARRGGBB, with each channel scaled to 0..255, rounded and clamped.
    /// </summary>
    private static string FormatHex(ColorContrastRules.SrgbColor color)
    {
        var alpha = (byte)Math.Clamp((int)Math.Round(color.A * 255), 0, 255);
        var red = (byte)Math.Clamp((int)Math.Round(color.R * 255), 0, 255);
        var green = (byte)Math.Clamp((int)Math.Round(color.G * 255), 0, 255);
        var blue = (byte)Math.Clamp((int)Math.Round(color.B * 255), 0, 255);
        return $"#{alpha:X2}{red:X2}{green:X2}{blue:X2}";
    }
}
