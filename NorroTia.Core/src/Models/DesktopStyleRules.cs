namespace NorroTia.Core.Models;

/// <summary>
/// Turns the global <see cref="DesktopStyleState"/> into the colours the cards, components, dock
/// and top bar draw, and keeps the style's numeric values in range. Colours in results are
/// "#RRGGBB", or "#AARRGGBB" where an alpha is part of the colour.
/// </summary>
public static class DesktopStyleRules
{
    internal const double DefaultGlassDensity = 0.66;
    private const double DefaultCardSpacing = 16;
    private const double MaximumCardSpacing = 48;
    private const double DefaultItemSurfaceStrength = 0.32;

    /// <summary>At or below this background opacity a card counts as naked text.</summary>
    private const double NakedOpacityThreshold = 0.015;

    /// <summary>The "磨砂" material's fixed surface, the same colour the launcher uses.</summary>
    private const string DarkGlassColor = "#18222F";
    private const string VividBlueInk = "#0B5CD5";
    private const string DefaultPaletteKey = "ice";

    private const string LightSurfaceBorder = "#99FFFFFF";
    private const string DarkSurfaceBorder = "#38FFFFFF";

    /// <summary>The card palettes in display order; the first one, "ice", is the default.</summary>
    public static IReadOnlyList<CardPalette> Palettes { get; } =
    [
        new(DefaultPaletteKey, "冰蓝", "#1C4E73", "#1EA9FF", "#FFFFFF"),
        new("graphite", "石墨", "#262D36", "#9AA8B8", "#FFFFFF"),
        new("mint", "薄荷", "#1D5C50", "#3DD6A8", "#FFFFFF"),
        new("rose", "樱粉", "#5E2C40", "#FF7FA3", "#FFFFFF"),
        new("amber", "琥珀", "#5E4420", "#FFB547", "#FFFFFF"),
        new("violet", "暮紫", "#3B3066", "#A990FF", "#FFFFFF"),
        new("paper", "纸白", "#F3F5F8", "#1EA9FF", "#1F2A37"),
    ];

    /// <summary>The palette with this key, ignoring case; unknown or blank keys give "ice".</summary>
    public static CardPalette GetPalette(string? key)
    {
        var trimmed = key?.Trim();
        foreach (var palette in Palettes)
        {
            if (string.Equals(palette.Key, trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return palette;
            }
        }

        return Palettes[0];
    }

    /// <summary>NaN or infinity gives 0.66; finite values are clamped into [0, 1].</summary>
    public static double CoerceGlassDensity(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : DefaultGlassDensity;

    /// <summary>NaN or infinity gives 16; finite values are clamped into [0, 48] DIP.</summary>
    public static double CoerceCardSpacing(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, MaximumCardSpacing) : DefaultCardSpacing;

    /// <summary>NaN or infinity gives 0.32; finite values are clamped into [0, 1].</summary>
    public static double CoerceItemSurfaceStrength(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 1) : DefaultItemSurfaceStrength;

    /// <summary>
    /// A dock-style surface of one colour at one opacity. The colour is coerced (invalid gives the
    /// launcher's ice surface) and the opacity clamped into [0, 1] (NaN gives 0.46). Light surfaces
    /// get a bright edge and a dark running dot, dark surfaces a faint edge and a light dot.
    /// </summary>
    public static DockGlass CustomDock(string? color, double opacity)
    {
        var rgb = WidgetAppearanceRules.CoerceColorOrDefault(color, LauncherAppearanceState.DefaultSurfaceColor);
        var alpha = double.IsFinite(opacity)
            ? Math.Clamp(opacity, 0, 1)
            : LauncherAppearanceState.DefaultSurfaceOpacity;
        var light = ColorContrastRules.RelativeLuminance(rgb) > ColorContrastRules.LightTextLuminanceThreshold;
        return new DockGlass(
            WithAlpha(rgb, alpha),
            light ? LightSurfaceBorder : DarkSurfaceBorder,
            light ? BarAdaptiveInkRules.DarkRunningDotColor : BarAdaptiveInkRules.LightRunningDotColor);
    }

    /// <summary>
    /// The dock follows the card look the same way the launcher does. A surface opacity, when
    /// given, replaces the opacity that look would use but keeps its colour.
    /// </summary>
    public static DockGlass Dock(DesktopStyleState style, double? surfaceOpacity = null)
    {
        ArgumentNullException.ThrowIfNull(style);
        var followed = new LauncherAppearanceState { FollowCardLook = true }.ResolveGlass(style);
        return surfaceOpacity is { } opacity
            ? CustomDock("#" + followed.Surface[3..], opacity)
            : followed;
    }

    /// <summary>
    /// The top bar's chip surface: the dock look, with the bar's own opacity when it does not
    /// follow the card look.
    /// </summary>
    public static DockGlass TopBar(DesktopStyleState style, TopBarState topBar)
    {
        ArgumentNullException.ThrowIfNull(topBar);
        return Dock(style, topBar.FollowCardLook ? null : topBar.SurfaceOpacity);
    }

    /// <summary>
    /// Whether the top bar puts a frosted wallpaper scrim under a translucent surface. A bar made
    /// almost invisible on purpose gets none, and a surface opaque enough to decide its own ink
    /// needs none.
    /// </summary>
    public static bool TopBarFrostedScrim(TopBarState topBar, string surface)
    {
        ArgumentNullException.ThrowIfNull(topBar);
        if (!topBar.FollowCardLook && topBar.SurfaceOpacity < NorroTia.Core.TopBar.TopBarSearchLookRules.MinimumVisibleBarOpacity)
        {
            return false;
        }

        double alpha;
        try
        {
            alpha = ColorContrastRules.ParseHex(surface).A;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return false;
        }

        return alpha < BarAdaptiveInkRules.OpaqueSurfaceAlphaThreshold;
    }

    /// <summary>
    /// The shared card look. 玻璃 (Auto) uses the palette body at the glass density, 磨砂 (Dark)
    /// the fixed dark surface at that density, 素色 (Tinted) the palette body fully opaque, and the
    /// naked look no surface at all. Text follows <see cref="NakedTextColor"/> except for the
    /// automatic ink on a backed card, which takes the palette's text colour (white on 磨砂).
    /// </summary>
    public static GlassAppearance Appearance(DesktopStyleState style)
    {
        ArgumentNullException.ThrowIfNull(style);
        var palette = GetPalette(style.Palette);
        var density = CoerceGlassDensity(style.GlassDensity);
        var (background, opacity) = style.Glass switch
        {
            GlassMode.Dark => (DarkGlassColor, density),
            GlassMode.Tinted => (palette.Body, 1d),
            GlassMode.Clear => (palette.Body, 0d),
            _ => (palette.Body, density),
        };
        var nearClear = ColorContrastRules.SecondaryTextUsesPrimaryInk(opacity);
        var text = style.TextInk == TextInk.Auto && !nearClear
            ? style.Glass == GlassMode.Dark ? BarAdaptiveInkRules.LightInkColor : palette.Text
            : NakedTextColor(style);
        return new GlassAppearance(
            background,
            opacity,
            palette.Header,
            1,
            text,
            ItemSurface(style, opacity, 1));
    }

    /// <summary>
    /// What a card actually draws. A naked card whose shadow is off still gets the soft shadow so
    /// its text stays readable on the wallpaper. Note bodies use half the item-surface strength.
    /// </summary>
    public static RenderedCardLook ResolveRenderedCard(DesktopStyleState style)
    {
        var look = Appearance(style);
        var naked = look.BackgroundOpacity <= NakedOpacityThreshold;
        return new RenderedCardLook(
            look.BackgroundColor,
            look.BackgroundOpacity,
            look.ItemSurfaceColor,
            WithAlpha(look.TextColor, 0.10),
            WithAlpha(look.TextColor, 0.18),
            naked && style.CardShadow == CardShadow.None ? CardShadow.Soft : style.CardShadow,
            ItemSurface(style, look.BackgroundOpacity, 0.5));
    }

    /// <summary>
    /// Ink for text drawn straight on the wallpaper: the custom colour, the vivid blue, or white
    /// for both white and automatic ink.
    /// </summary>
    public static string NakedTextColor(DesktopStyleState style)
    {
        ArgumentNullException.ThrowIfNull(style);
        return style.TextInk switch
        {
            TextInk.Custom => WidgetAppearanceRules.CoerceTextColor(style.CustomTextColor),
            TextInk.VividBlue => VividBlueInk,
            _ => BarAdaptiveInkRules.LightInkColor,
        };
    }

    /// <summary>
    /// The shared look of one built-in component. Text-first components (clock, greeting,
    /// spectrum, input-method indicator) sit on a lighter backing: the card opacity, capped at
    /// <paramref name="notepadBackgroundOpacity"/>. Below the near-clear threshold the text takes
    /// the naked ink.
    /// </summary>
    public static ComponentGlass ComponentLook(
        DesktopComponentKind kind,
        DesktopStyleState style,
        double notepadBackgroundOpacity)
    {
        var look = Appearance(style);
        var opacity = IsTextFirst(kind)
            ? Math.Min(look.BackgroundOpacity, WidgetAppearanceRules.CoerceBackgroundOpacity(notepadBackgroundOpacity))
            : look.BackgroundOpacity;
        var text = ColorContrastRules.SecondaryTextUsesPrimaryInk(opacity)
            ? NakedTextColor(style)
            : look.TextColor;
        return new ComponentGlass(look.BackgroundColor, opacity, text);
    }

    /// <summary>
    /// Moves a component that still shows the shared look of <paramref name="previousStyle"/> to
    /// the shared look of <paramref name="nextStyle"/>. A component with its own colours, meaning
    /// any of background, opacity or text differs from the previous shared look, is left alone.
    /// </summary>
    public static void ApplySharedComponentLook(
        DesktopComponentState component,
        DesktopStyleState previousStyle,
        DesktopStyleState nextStyle,
        double notepadBackgroundOpacity)
    {
        ArgumentNullException.ThrowIfNull(component);
        var appearance = component.Appearance;
        if (appearance is null)
        {
            return;
        }

        if (HasOwnComponentLook(component, previousStyle, notepadBackgroundOpacity))
        {
            return;
        }

        var next = ComponentLook(component.Kind, nextStyle, notepadBackgroundOpacity);
        appearance.BackgroundColor = next.BackgroundColor;
        appearance.BackgroundOpacity = next.BackgroundOpacity;
        appearance.TextColor = next.TextColor;
    }

    /// <summary>
    /// Whether a component shows colours of its own: any of background, opacity or text differs
    /// from the shared look of <paramref name="style"/> (<see cref="ComponentLook"/>).
    /// </summary>
    public static bool HasOwnComponentLook(
        DesktopComponentState component,
        DesktopStyleState style,
        double notepadBackgroundOpacity)
    {
        var appearance = component.Appearance;
        var shared = ComponentLook(component.Kind, style, notepadBackgroundOpacity);
        return !string.Equals(appearance.BackgroundColor, shared.BackgroundColor, StringComparison.OrdinalIgnoreCase)
            || Math.Abs(appearance.BackgroundOpacity - shared.BackgroundOpacity) > 0.005
            || !string.Equals(appearance.TextColor, shared.TextColor, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTextFirst(DesktopComponentKind kind) =>
        kind is DesktopComponentKind.Clock
            or DesktopComponentKind.Greeting
            or DesktopComponentKind.AudioVisualizer
            or DesktopComponentKind.Ime;

    /// <summary>
    /// Row backing inside a card: white or black by the item tone, at the item-surface strength
    /// times <paramref name="factor"/>. On a near-clear card the strength is capped so secondary
    /// text can keep the primary ink.
    /// </summary>
    private static string ItemSurface(DesktopStyleState style, double backgroundOpacity, double factor)
    {
        var strength = CoerceItemSurfaceStrength(style.ItemSurfaceStrength);
        if (ColorContrastRules.SecondaryTextUsesPrimaryInk(backgroundOpacity))
        {
            strength = Math.Min(strength, ColorContrastRules.NearClearMaxItemSurfaceStrength);
        }

        return WithAlpha(style.ItemSurfaceTone == SurfaceTone.Dark ? "#000000" : "#FFFFFF", strength * factor);
    }

    /// <summary>"#RRGGBB" plus an opacity in [0, 1] gives "#AARRGGBB".</summary>
    private static string WithAlpha(string rgb, double opacity)
    {
        var alpha = (byte)Math.Clamp((int)Math.Round(opacity * 255), 0, 255);
        return $"#{alpha:X2}{rgb.TrimStart('#')}";
    }
}
