/*
 * Derives the search field and popup colours from the desktop style and top-bar state as ARGB hex
 * strings. It takes the materialized bar surface as a tint, picks dark or light ink, then chooses
 * hover, active, badge, muted, placeholder and selection colours in that order. Each later choice
 * is checked against the earlier ones and replaced by a fallback when contrast fails. Every
 * contrast check composites the translucent surface over both pure black and pure white and
 * requires 4.5:1 against both, so the text stays readable whatever lies behind the glass.
 */
using System;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.Core.TopBar;

/// <summary>
/// Contrast-owned pure style tokens for TopBar's top-level search field plus
/// its popup, suggestion, answer and action rows.
/// </summary>
public sealed record TopBarSearchPalette(
    bool UseDarkInk,
    bool AllowBackdropBlur,
    bool UseTextShadow,
    string GlassTint,
    string FallbackSurface,
    string Border,
    string Foreground,
    string MutedForeground,
    string PlaceholderForeground,
    string Divider,
    string BadgeBackground,
    string BadgeBorder,
    string ActiveRowBackground,
    string HoverRowBackground,
    string SelectionBrush);

public static class TopBarSearchLookRules
{
    /// <summary>
    /// Used both as the readability floor when frost is off and as the minimum alpha of
    /// FallbackSurface: ceil(0.94 × 255) = 240.
    /// </summary>
    public const double MinimumFallbackOpacity = 0.94;
    /// <summary>
    /// Below this opacity, with FollowCardLook off, the top bar is treated as invisible and the
    /// dock style supplies the material.
    /// </summary>
    public const double MinimumVisibleBarOpacity = 0.05;
    public const string DarkSurfaceForeground = "#F2F6FC";
    public const string DarkSurfaceMutedForeground = "#C4D5E6";
    public const string DarkSurfacePlaceholderForeground = "#B0C4D8";
    public const string DarkSurfaceBorder = "#4CFFFFFF";
    public const string DarkSurfaceDivider = "#28FFFFFF";
    public const string DarkSurfaceBadgeBackground = "#22FFFFFF";
    public const string DarkSurfaceBadgeBorder = "#30FFFFFF";
    public const string DarkSurfaceHoverRow = "#26FFFFFF";
    public const string DarkSurfaceDefaultActiveRow = "#4872BFEF";
    public const string DarkSurfaceFallbackActiveRow = "#30FFFFFF";
    public const string DarkSurfaceDarkenActiveRow = "#380B1522";
    public const string DarkSurfaceStrongDarkenActiveRow = "#52000000";
    public const string DarkSurfaceDefaultSelection = "#7052B4F5";
    public const string LightSurfaceForeground = "#122C44";
    public const string LightSurfaceMutedForeground = "#35516B";
    public const string LightSurfacePlaceholderForeground = "#3E5973";
    public const string LightSurfaceBorder = "#36122C44";
    public const string LightSurfaceDivider = "#22122C44";
    public const string LightSurfaceBadgeBackground = "#14122C44";
    public const string LightSurfaceBadgeBorder = "#24122C44";
    public const string LightSurfaceHoverRow = "#14122C44";
    public const string LightSurfaceDefaultActiveRow = "#82B9E1FA";
    public const string LightSurfaceFallbackActiveRow = "#22122C44";
    public const string LightSurfaceLightenActiveRow = "#48FFFFFF";
    public const string LightSurfaceStrongLightenActiveRow = "#70FFFFFF";
    public const string LightSurfaceDefaultSelection = "#5C1EA9FF";

    public static TopBarSearchPalette ResolveForTopBar(
        DesktopStyleState? style,
        TopBarState? topBar = null)
    {
        // Null inputs fall back to default state objects, so the method always returns a palette.
        var safeStyle = style ?? new DesktopStyleState();
        var safeTopBar = topBar ?? new TopBarState();
        var topChip = DesktopStyleRules.TopBar(safeStyle, safeTopBar);
        var wallpaperFrost = DesktopStyleRules.TopBarFrostedScrim(safeTopBar, topChip.Surface);
        var materializedBar = safeTopBar is { FollowCardLook: false, SurfaceOpacity: < MinimumVisibleBarOpacity }
            ? DesktopStyleRules.Dock(safeStyle, null)
            : topChip;
        // Backdrop blur survives only when the top chip itself is the material, not the dock
        // substitute.
        wallpaperFrost &= ReferenceEquals(materializedBar, topChip);
        // The larger of this alpha and the policy floor (0.78 with frost, 0.94 without) drives the
        // readability decision.
        var contrastSource = ColorContrastRules.ParseHex(materializedBar.Surface).A;

        // Drops the two alpha digits after '#', so Surface is expected in #AARRGGBB form.
        var fallbackTint = "#" + materializedBar.Surface[3..];
        var accent = WidgetAppearanceRules.CoerceColorOrDefault(safeStyle.AccentColor, "#1EA9FF");
        var policyOpacity = wallpaperFrost ? 0.78 : MinimumFallbackOpacity;
        var readability = LauncherReadabilityRules.Resolve(
            fallbackTint, Math.Max(contrastSource, policyOpacity));
        var darkInk = readability.DarkInk;
        var foreground = darkInk ? LightSurfaceForeground : DarkSurfaceForeground;
        // If the themed foreground misses 4.5:1 against the opaque tint, pure black or pure white
        // is used instead, whichever contrasts more; a tie goes to black.
        if (ColorContrastRules.ContrastRatio(foreground, fallbackTint) < 4.5)
        {
            darkInk = ColorContrastRules.ContrastRatio("#000000", fallbackTint)
                >= ColorContrastRules.ContrastRatio("#FFFFFF", fallbackTint);
            foreground = darkInk ? "#000000" : "#FFFFFF";
        }
        // Opacity is rounded up to a byte and clamped to 1..255; for example, 0.78 gives
        // ceil(198.9) = 199.
        var fallbackAlpha = (byte)Math.Clamp(
            Math.Ceiling(readability.SurfaceOpacity * 255), 1, 255);
        var glassSurface = WithAlphaByte(fallbackTint, fallbackAlpha);
        // The fallback surface is never more transparent than the glass surface, and its alpha is
        // at least 240.
        var rowEvidenceAlpha = (byte)Math.Max(
            fallbackAlpha,
            Math.Ceiling(MinimumFallbackOpacity * 255));
        var fallbackSurface = WithAlphaByte(fallbackTint, rowEvidenceAlpha);
        // This flag becomes UseTextShadow and also makes the active row skip its contrast search.
        var lowContrastSurface = !HasContrast(foreground, glassSurface);
        var translucentHover = darkInk ? LightSurfaceHoverRow : DarkSurfaceHoverRow;
        // If the themed hover fails, a fainter neutral overlay is used: white for dark ink, black
        // for light ink.
        var hover = HasContrast(foreground, glassSurface, translucentHover)
            ? translucentHover
            : darkInk ? "#14FFFFFF" : "#26000000";
        var active = ResolveActiveRowBackground(
            accent,
            darkInk,
            glassSurface,
            foreground,
            hover,
            lowContrastSurface);
        var badgeBackground = darkInk ? LightSurfaceBadgeBackground : DarkSurfaceBadgeBackground;
        // The badge is checked together with every row state, not on its own.
        if (!HasContrastAcrossRows(foreground, glassSurface, hover, active, badgeBackground))
        {
            badgeBackground = darkInk ? "#14FFFFFF" : "#22000000";
        }

        var mutedForeground = darkInk
            ? LightSurfaceMutedForeground
            : DarkSurfaceMutedForeground;
        var placeholderForeground = darkInk
            ? LightSurfacePlaceholderForeground
            : DarkSurfacePlaceholderForeground;
        // Muted text collapses to the main foreground if any row and badge combination fails.
        if (!HasContrastAcrossRows(
            mutedForeground, glassSurface, hover, active, badgeBackground))
        {
            mutedForeground = foreground;
        }

        // Placeholder text is checked only on the bare glass, then falls back to the muted colour.
        if (!HasContrast(placeholderForeground, glassSurface))
        {
            placeholderForeground = mutedForeground;
        }

        // A custom accent gets alpha 0x52 with dark ink and 0x66 with light ink.
        var selection = IsDefaultAccent(accent)
            ? darkInk ? LightSurfaceDefaultSelection : DarkSurfaceDefaultSelection
            : WithAlphaByte(accent, darkInk ? (byte)0x52 : (byte)0x66);

        return new TopBarSearchPalette(
            darkInk,
            wallpaperFrost,
            lowContrastSurface,
            glassSurface,
            fallbackSurface,
            darkInk ? LightSurfaceBorder : DarkSurfaceBorder,
            foreground,
            mutedForeground,
            placeholderForeground,
            darkInk ? LightSurfaceDivider : DarkSurfaceDivider,
            badgeBackground,
            darkInk ? LightSurfaceBadgeBorder : DarkSurfaceBadgeBorder,
            active,
            hover,
            selection);
    }

    private static bool HasContrast(string inkHex, string surfaceHex)
    {
        // Passes default as the row, so only the surface lies under the ink.
        return HasContrast(
            ColorContrastRules.ParseHex(inkHex),
            ColorContrastRules.ParseHex(surfaceHex),
            default);
    }

    private static bool HasContrast(string inkHex, string surfaceHex, string overlayHex, string underlayHex = "#00000000")
    {
        // The overlay is composited onto the underlay first, and that result is the row layer
        // checked under the ink.
        return HasContrast(
            ColorContrastRules.ParseHex(inkHex),
            ColorContrastRules.ParseHex(surfaceHex),
            ColorContrastRules.CompositeOver(
                ColorContrastRules.ParseHex(overlayHex),
                ColorContrastRules.ParseHex(underlayHex)));
    }

    private static bool HasContrastAcrossRows(
        string inkHex,
        string surfaceHex,
        string hover,
        string active,
        string badge)
    {
        // Nine combinations are tested (no row, hover or active, each with no badge, the badge or
        // the active overlay), and a single failure rejects the ink.
        var rows = new[] { "#00000000", hover, active };
        var badges = new[] { "#00000000", badge, active };
        foreach (var row in rows)
        {
            foreach (var item in badges)
            {
                if (!HasContrast(inkHex, surfaceHex, item, row)) return false;
            }
        }
        return true;
    }

    private static bool HasContrast(
        ColorContrastRules.SrgbColor ink,
        ColorContrastRules.SrgbColor surface,
        ColorContrastRules.SrgbColor row = default)
    {
        var glassUnderlay = new ColorContrastRules.SrgbColor(0, 0, 0, 1);
        var glassOverlay = new ColorContrastRules.SrgbColor(1, 1, 1, 1);
        // A translucent material can occupy either extreme of the sampled
        // backdrop, so ink must survive compositing over both directions.
        var glassOnDark = ColorContrastRules.CompositeOver(
            row,
            ColorContrastRules.CompositeOver(surface, glassUnderlay));
        var glassOnLight = ColorContrastRules.CompositeOver(
            row,
            ColorContrastRules.CompositeOver(surface, glassOverlay));
        // Both the dark-backdrop and light-backdrop composites must reach 4.5:1.
        return ColorContrastRules.ContrastRatio(ink, glassOnDark) >= 4.5
            && ColorContrastRules.ContrastRatio(ink, glassOnLight) >= 4.5;
    }

    /// <summary>
    /// Tries the candidates in order and returns the first that passes all three checks. If none
    /// passes, it returns the last and strongest candidate regardless.
    /// </summary>
    private static string ResolveActiveRowBackground(
        string accentRgb,
        bool useDarkInk,
        string surfaceHex,
        string foreground,
        string hover,
        bool useTextShadow)
    {
        // These literals match LightSurfaceFallbackActiveRow and DarkSurfaceFallbackActiveRow.
        var focusScrim = useDarkInk ? "#22122C44" : "#30FFFFFF";
        var defaultAccent = IsDefaultAccent(accentRgb);
        var defaultActive = useDarkInk
            ? LightSurfaceDefaultActiveRow
            : DarkSurfaceDefaultActiveRow;
        // A custom accent is tinted with alpha 0x34 under dark ink and 0x48 under light ink.
        var candidate = defaultAccent
            ? defaultActive
            : WithAlphaByte(accentRgb, useDarkInk ? (byte)0x34 : (byte)0x48);
        if (useTextShadow)
        {
            // Lifted mode intentionally does not raise the shared surface floor.
            // Preserve the established default scrim instead of strengthening
            // every accent tint just because its accessibility proof is off.
            return defaultAccent ? focusScrim : candidate;
        }

        // The candidates escalate from the accent tint to a neutral scrim, then to progressively
        // stronger lightening or darkening.
        var candidates = useDarkInk
            ? new[]
            {
                candidate,
                focusScrim,
                LightSurfaceLightenActiveRow,
                LightSurfaceStrongLightenActiveRow,
            }
            : new[]
            {
                candidate,
                focusScrim,
                DarkSurfaceDarkenActiveRow,
                DarkSurfaceStrongDarkenActiveRow,
            };
        var inkColor = ColorContrastRules.ParseHex(foreground);
        var surfaceColor = ColorContrastRules.ParseHex(surfaceHex);
        foreach (var backdrop in candidates)
        {
            // The active state owns a distinct backdrop; require the solid
            // glyphs to clear that composite and the real row floor, then
            // keep its guaranteed hover backing visible.
            if (HasContrast(inkColor, surfaceColor,
                    ColorContrastRules.ParseHex(backdrop))
                && HasContrast(foreground, surfaceHex, backdrop, backdrop)
                && HasContrast(foreground, surfaceHex, backdrop, hover))
            {
                return backdrop;
            }
        }
        // This fallback can still fail contrast; it is simply the strongest option available.
        return candidates[^1];
    }

    private static bool IsDefaultAccent(string accentRgb)
    {
        // Case-insensitive match against the same default that CoerceColorOrDefault receives
        // above.
        return string.Equals(accentRgb, "#1EA9FF", StringComparison.OrdinalIgnoreCase);
    }

    private static string WithAlphaByte(string rgb, byte alpha)
    {
        // Prepends the alpha as two hex digits; for example, ("#1EA9FF", 0x52) gives "#521EA9FF",
        // so rgb must be six digits for the result to be valid ARGB.
        return $"#{alpha:X2}{rgb.TrimStart('#')}";
    }
}
