namespace NorroTia.Core.Models;

/// <summary>
/// Defaults, clean-up, value ranges and preset layouts of the built-in desktop components.
/// </summary>
public static class DesktopExperienceRules
{
    private const double DefaultFontScale = 1.0;
    private const double MinimumFontScale = 0.8;
    private const double MaximumFontScale = 1.6;

    private const double DefaultSpectrumBarWidth = 0.4;
    private const double MinimumSpectrumBarWidth = 0.1;
    private const double MaximumSpectrumBarWidth = 0.9;

    private const double DefaultSpectrumBaselineThickness = 1.25;
    private const double MinimumSpectrumBaselineThickness = 0.5;
    private const double MaximumSpectrumBaselineThickness = 4;

    private const double DefaultDividerThickness = 1;
    private const double MinimumDividerThickness = 0.5;
    private const double MaximumDividerThickness = 4;

    /// <summary>Canvas used for defaults; the same size ScreenProfileAccessor uses without a work area.</summary>
    private const double DefaultCanvasWidth = 1_920;
    private const double DefaultCanvasHeight = 1_040;

    /// <summary>Inset from the work-area edges, the same 92 DIP used for new cards.</summary>
    private const double EdgeInset = 92;
    private const double Gap = 16;

    private const double ClockWidth = 332, ClockHeight = 104;
    private const double CenterClockWidth = 520, CenterClockHeight = 200;
    private const double WeatherWidth = 286, WeatherHeight = 111;
    private const double GreetingWidth = 420, GreetingHeight = 64;
    private const double TodoWidth = 286, TodoHeight = 336;
    private const double SpectrumWidth = 360, SpectrumHeight = 96;
    /// <summary>Quick launch: 92 DIP from the left, 120 DIP above the bottom, 328 x 72 DIP.</summary>
    private const double QuickLaunchWidth = 328, QuickLaunchHeight = 72, QuickLaunchBottomOffset = 120;

    /// <summary>Each kind once, in declaration order (the enum has alias names).</summary>
    private static readonly DesktopComponentKind[] Kinds =
        Enum.GetValues<DesktopComponentKind>().Distinct().ToArray();

    public static DesktopExperienceState CreateDefault() => new();

    /// <summary>
    /// One component per kind. Todo, quick launch, greeting and clock are shown; the rest start
    /// hidden. Placements follow the default preset on a 1920 x 1040 DIP canvas.
    /// </summary>
    public static List<DesktopComponentState> CreateDefaultComponents()
    {
        var placements = PresetPlacements(default, 0, 0, DefaultCanvasWidth, DefaultCanvasHeight, audioSpectrumVisible: true);
        var components = new List<DesktopComponentState>(Kinds.Length);
        foreach (var kind in Kinds)
        {
            components.Add(CreateDefaultComponent(kind, placements));
        }

        return components;
    }

    /// <summary>
    /// Repairs an experience in place: an undefined preset becomes the default, null, undefined
    /// and repeated components are dropped (the first of a kind wins), missing kinds are added
    /// with their defaults, and every component's values are coerced into range.
    /// </summary>
    public static void Normalize(DesktopExperienceState experience)
    {
        ArgumentNullException.ThrowIfNull(experience);
        if (!Enum.IsDefined(experience.ActivePreset))
        {
            experience.ActivePreset = default;
        }

        var seen = new HashSet<DesktopComponentKind>();
        var components = new List<DesktopComponentState>(Kinds.Length);
        foreach (var component in experience.Components ?? [])
        {
            if (component is null || !Enum.IsDefined(component.Kind) || !seen.Add(component.Kind))
            {
                continue;
            }

            NormalizeComponent(component);
            components.Add(component);
        }

        IReadOnlyDictionary<DesktopComponentKind, WindowPlacement>? placements = null;
        foreach (var kind in Kinds)
        {
            if (!seen.Contains(kind))
            {
                placements ??= PresetPlacements(default, 0, 0, DefaultCanvasWidth, DefaultCanvasHeight, audioSpectrumVisible: true);
                components.Add(CreateDefaultComponent(kind, placements));
            }
        }

        experience.Components = components;
    }

    /// <summary>
    /// Logical placements of the components a preset arranges (clock, greeting, weather, todo,
    /// and the spectrum only when it is shown) inside the given DIP rectangle. Quick launch and the
    /// input-method indicator are not part of a preset. Each placement is shrunk to the rectangle
    /// and kept inside it. A non-finite or non-positive size uses the 1920 x 1040 DIP canvas.
    /// </summary>
    public static IReadOnlyDictionary<DesktopComponentKind, WindowPlacement> PresetPlacements(
        DesktopLayoutPreset preset,
        double left,
        double top,
        double width,
        double height,
        bool audioSpectrumVisible)
    {
        if (!double.IsFinite(left)) left = 0;
        if (!double.IsFinite(top)) top = 0;
        if (!double.IsFinite(width) || width <= 0) width = DefaultCanvasWidth;
        if (!double.IsFinite(height) || height <= 0) height = DefaultCanvasHeight;

        var result = new Dictionary<DesktopComponentKind, WindowPlacement>();
        void Put(DesktopComponentKind kind, double x, double y, double w, double h)
        {
            w = Math.Min(w, width);
            h = Math.Min(h, height);
            result[kind] = new WindowPlacement
            {
                Left = left + Math.Clamp(x, 0, width - w),
                Top = top + Math.Clamp(y, 0, height - h),
                Width = w,
                Height = h,
            };
        }

        // The inset shrinks on small work areas so the cards keep most of the room.
        var inset = Math.Min(EdgeInset, Math.Min(width, height) * 0.1);
        var right = width - inset;
        var center = width / 2;
        switch (preset)
        {
            case DesktopLayoutPreset.TransparentApple:
                // Light information stacked in the top-right corner, text first.
                Put(DesktopComponentKind.Clock, right - ClockWidth, inset, ClockWidth, ClockHeight);
                Put(DesktopComponentKind.Greeting, right - GreetingWidth, inset + ClockHeight, GreetingWidth, GreetingHeight);
                Put(DesktopComponentKind.Weather, right - WeatherWidth, inset + ClockHeight + GreetingHeight + Gap, WeatherWidth, WeatherHeight);
                Put(DesktopComponentKind.Todo, right - TodoWidth, inset + ClockHeight + GreetingHeight + WeatherHeight + Gap * 2, TodoWidth, TodoHeight);
                break;
            case DesktopLayoutPreset.CenterClock:
                // A large centred clock with the greeting under it; cards move to the right edge.
                var clockTop = height * 0.28;
                Put(DesktopComponentKind.Clock, center - CenterClockWidth / 2, clockTop, CenterClockWidth, CenterClockHeight);
                Put(DesktopComponentKind.Greeting, center - GreetingWidth / 2, clockTop + CenterClockHeight, GreetingWidth, GreetingHeight);
                Put(DesktopComponentKind.Weather, right - WeatherWidth, inset, WeatherWidth, WeatherHeight);
                Put(DesktopComponentKind.Todo, right - TodoWidth, inset + WeatherHeight + Gap, TodoWidth, TodoHeight);
                break;
            default:
                // Clock and weather top-left, greeting top-centre, todo top-right.
                Put(DesktopComponentKind.Clock, inset, inset, ClockWidth, ClockHeight);
                Put(DesktopComponentKind.Weather, inset, inset + ClockHeight + Gap, WeatherWidth, WeatherHeight);
                Put(DesktopComponentKind.Greeting, center - GreetingWidth / 2, inset, GreetingWidth, GreetingHeight);
                Put(DesktopComponentKind.Todo, right - TodoWidth, inset, TodoWidth, TodoHeight);
                break;
        }

        if (audioSpectrumVisible)
        {
            // Bottom centre, level with the quick launch row.
            Put(DesktopComponentKind.AudioVisualizer, center - SpectrumWidth / 2, height - QuickLaunchBottomOffset - (SpectrumHeight - QuickLaunchHeight), SpectrumWidth, SpectrumHeight);
        }

        return result;
    }

    /// <summary>NaN, infinity, zero and negative give 1; other values are clamped into [0.8, 1.6].</summary>
    public static double CoerceFontScale(double value) =>
        double.IsFinite(value) && value > 0
            ? Math.Clamp(value, MinimumFontScale, MaximumFontScale)
            : DefaultFontScale;

    /// <summary>Fraction of each spectrum column the bar fills: [0.1, 0.9], 0.4 for NaN or infinity.</summary>
    public static double CoerceSpectrumBarWidth(double value) =>
        double.IsFinite(value)
            ? Math.Clamp(value, MinimumSpectrumBarWidth, MaximumSpectrumBarWidth)
            : DefaultSpectrumBarWidth;

    /// <summary>Baseline stroke in DIP: [0.5, 4], 1.25 for NaN or infinity.</summary>
    public static double CoerceSpectrumBaselineThickness(double value) =>
        double.IsFinite(value)
            ? Math.Clamp(value, MinimumSpectrumBaselineThickness, MaximumSpectrumBaselineThickness)
            : DefaultSpectrumBaselineThickness;

    /// <summary>Divider stroke in DIP: [0.5, 4], 1 for NaN or infinity.</summary>
    private static double CoerceDividerThickness(double value) =>
        double.IsFinite(value)
            ? Math.Clamp(value, MinimumDividerThickness, MaximumDividerThickness)
            : DefaultDividerThickness;

    /// <summary>The name shown to the user; an undefined kind gives "组件".</summary>
    public static string GetComponentName(DesktopComponentKind kind) => kind switch
    {
        DesktopComponentKind.Todo => "待办",
        DesktopComponentKind.QuickLaunch => "快捷入口",
        DesktopComponentKind.Greeting => "问候语",
        DesktopComponentKind.AudioVisualizer => "音乐频谱",
        DesktopComponentKind.Clock => "时钟",
        DesktopComponentKind.Weather => "天气",
        DesktopComponentKind.Ime => "输入法状态",
        _ => "组件",
    };

    private static DesktopComponentState CreateDefaultComponent(
        DesktopComponentKind kind,
        IReadOnlyDictionary<DesktopComponentKind, WindowPlacement> placements)
    {
        var component = new DesktopComponentState
        {
            Kind = kind,
            IsVisible = kind is DesktopComponentKind.Todo
                or DesktopComponentKind.QuickLaunch
                or DesktopComponentKind.Greeting
                or DesktopComponentKind.Clock,
        };
        if (placements.TryGetValue(kind, out var placement))
        {
            component.Placement = placement;
        }
        else if (kind == DesktopComponentKind.QuickLaunch)
        {
            component.Placement = new WindowPlacement
            {
                Left = EdgeInset,
                Top = DefaultCanvasHeight - QuickLaunchBottomOffset,
                Width = QuickLaunchWidth,
                Height = QuickLaunchHeight,
            };
        }

        return component;
    }

    private static void NormalizeComponent(DesktopComponentState component)
    {
        component.Placement ??= new WindowPlacement();
        component.Appearance ??= new WidgetAppearanceState();
        component.FontScale = CoerceFontScale(component.FontScale);
        component.FontFamily = WidgetAppearanceRules.CoerceTitleFontFamily(component.FontFamily);
        component.CornerRadius = WidgetAppearanceRules.CoerceCornerRadius(component.CornerRadius);
        component.DividerThickness = CoerceDividerThickness(component.DividerThickness);
        component.SpectrumBarWidth = CoerceSpectrumBarWidth(component.SpectrumBarWidth);
        component.SpectrumBaselineThickness = CoerceSpectrumBaselineThickness(component.SpectrumBaselineThickness);
        if (!Enum.IsDefined(component.SpectrumStyle))
        {
            component.SpectrumStyle = default;
        }

        var appearance = component.Appearance;
        appearance.TextColor = WidgetAppearanceRules.CoerceTextColor(appearance.TextColor);
        appearance.BackgroundOpacity = WidgetAppearanceRules.CoerceBackgroundOpacity(appearance.BackgroundOpacity);
        appearance.HeaderOpacity = WidgetAppearanceRules.CoerceBackgroundOpacity(appearance.HeaderOpacity);
        appearance.TitleFontFamily = WidgetAppearanceRules.CoerceTitleFontFamily(appearance.TitleFontFamily);
    }
}
