/*
 * Turns a clock layout preset and user settings into a ClockTypographySpec, and formats a clock
 * instant into time, period and date strings. Both public entry points coerce the preset first, so
 * undefined enum values behave as Classic. ResolveTypography normalizes font, scale, colour and
 * background opacity through other rule classes, hands them to one private builder per preset, and
 * then lets an explicit alignment override the builder's centring. FormatClockParts shares only
 * the preset choice: it delegates Classic text to GreetingService and builds the other presets'
 * strings itself.
 */
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>
/// 时钟微版式纯规则：预设合法性校验、文案格式化、排版解析。
/// 不依赖 UI 框架，便于单元测试与多入口共用。
/// </summary>
public static class ClockLayoutRules
{
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the order must start with Sunday.
    /// </summary>
    private static readonly string[] WeekdayNames =
    {
        "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六",
    };

    /// <summary>合法预设集合，与设置列表一一对应。</summary>
    public static IReadOnlyList<ClockLayoutPreset> AllPresets { get; } =
    [
        ClockLayoutPreset.Classic,
        ClockLayoutPreset.MinimalDigits,
        ClockLayoutPreset.DatePoster,
        ClockLayoutPreset.VerticalDigits,
    ];

    /// <summary>内置可选字体 family 名称（供 UI 绑定）。</summary>
    public static IReadOnlyList<string> BundledFontNames { get; } =
    [
        "得意黑",
        "Jost 极细",
        "Jost 细",
        "Jost",
        "Jost 中粗",
        "Quicksand 细",
        "Quicksand",
        "Abril Fatface 衬线",
    ];

    /// <summary>
    /// Enum.IsDefined rejects casts of unknown numbers, so (ClockLayoutPreset)99 becomes Classic;
    /// GetDisplayName, ResolveTypography and FormatClockParts all start from this.
    /// </summary>
    public static ClockLayoutPreset CoercePreset(ClockLayoutPreset value)
    {
        return Enum.IsDefined(value) ? value : ClockLayoutPreset.Classic;
    }

    /// <summary>
    /// Classic and any undefined value share the fallback arm.
    /// </summary>
    public static string GetDisplayName(ClockLayoutPreset preset) =>
        CoercePreset(preset) switch
        {
            ClockLayoutPreset.MinimalDigits => "极简大数字",
            ClockLayoutPreset.DatePoster => "日期海报",
            ClockLayoutPreset.VerticalDigits => "纵向数字",
            _ => "经典",
        };

    /// <summary>
    /// 解析当前设置下的排版说明。alignment 为 Left / Center 时覆盖水平居中设置；
    /// centerClockPreset true 时强制按"居中大钟"最大档位切换。
    /// </summary>
    public static ClockTypographySpec ResolveTypography(
        ClockLayoutPreset preset,
        string? userFontFamily,
        double fontScale,
        string? textColor,
        bool centerClockPreset = false,
        bool lowChrome = true,
        double backgroundOpacity = 0.66,
        ClockHorizontalAlignment alignment = ClockHorizontalAlignment.FollowLayout)
    {
        var coerced = CoercePreset(preset);
        var scale = DesktopExperienceRules.CoerceFontScale(fontScale);
        // A blank or whitespace font becomes null, and each builder reads null as "use the bundled
        // default"; Classic passes the null through unchanged.
        var customFont = string.IsNullOrWhiteSpace(userFontFamily)
            ? null
            : WidgetAppearanceRules.CoerceTitleFontFamily(userFontFamily);
        var normalizedInk = WidgetAppearanceRules.CoerceTextColor(textColor);
        var opacity = WidgetAppearanceRules.CoerceBackgroundOpacity(backgroundOpacity);
        // 背景完全透明（无衬底）或接近透明时，次级文案改为高对比色，保证在混合背景上可读。
        var isUnbacked = opacity < 0.05;
        // isUnbacked compares the coerced opacity, so an input of 0.03 counts as unbacked. The
        // contrast flag reaches only the MinimalDigits and VerticalDigits builders; Classic and
        // DatePoster always keep the date in primary ink.
        var lowBackingPrimaryDate = ColorContrastRules.SecondaryTextUsesPrimaryInk(opacity);

        // lowChrome affects only Classic and isUnbacked only MinimalDigits; DatePoster uses
        // neither setting.
        var baseSpec = coerced switch
        {
            ClockLayoutPreset.MinimalDigits =>
                BuildMinimalDigits(customFont, scale, normalizedInk, centerClockPreset, isUnbacked, lowBackingPrimaryDate),

            ClockLayoutPreset.DatePoster =>
                BuildDatePoster(customFont, scale, normalizedInk, centerClockPreset),

            ClockLayoutPreset.VerticalDigits =>
                BuildVerticalDigits(customFont, scale, normalizedInk, centerClockPreset, lowBackingPrimaryDate),

            _ => BuildClassic(customFont, scale, normalizedInk, centerClockPreset, lowChrome),
        };

        // 显式对齐覆盖组件默认居中。
        return alignment switch
        {
            ClockHorizontalAlignment.Left => baseSpec with { CenterHorizontally = false },
            ClockHorizontalAlignment.Center => baseSpec with { CenterHorizontally = true },
            _ => baseSpec,
        };
    }

    /// <summary>格式化时间字符串（按预设不同档位插入换行）。</summary>
    public static ClockFormattedParts FormatClockParts(
        DateTime localTime,
        ClockLayoutPreset preset,
        bool use24HourClock,
        bool showDate,
        bool showLunarDate = false)
    {
        // Lunar text is built only when both showDate and showLunarDate are set, and stays empty
        // otherwise; every branch below chooses its plain date format by testing for that
        // emptiness.
        var coerced = CoercePreset(preset);

        // 仅当启用农历时拼接日子后缀；纯公历时维持原行为。
        var lunarSuffix = showDate && showLunarDate ? LunarDayText.FullDate(localTime) : string.Empty;

        // Classic returns early with GreetingService's own time and date text and a null period,
        // appending any lunar text after " · ".
        if (coerced == ClockLayoutPreset.Classic)
        {
            var classicTime = GreetingService.FormatTime(localTime, use24HourClock);
            var classicDate = showDate
                ? (string.IsNullOrEmpty(lunarSuffix)
                    ? GreetingService.FormatDate(localTime)
                    : GreetingService.FormatDate(localTime) + " · " + lunarSuffix)
                : string.Empty;
            return new ClockFormattedParts(classicTime, null, classicDate);
        }

        // In 12-hour mode the hour wraps modulo 12 and 0 is shown as 12, so 00:30 gives "12:30"
        // and 13:05 gives "01:05" after D2 padding. In 24-hour mode the hour is kept, so 13:05
        // stays "13:05".
        var hour = use24HourClock ? localTime.Hour : localTime.Hour % 12;
        var displayHour = use24HourClock ? hour : (hour == 0 ? 12 : hour);
        var minute = localTime.Minute;
        // The period tests the unreduced hour, so any 12:xx time is 下午 and any 00:xx time is 上午;
        // in 24-hour mode it is null.
        string? period = use24HourClock ? null : (localTime.Hour < 12 ? "上午" : "下午");
        var weekday = WeekdayNames[(int)localTime.DayOfWeek];

        // The presets differ only in layout: MinimalDigits writes zero-padded year.month.day plus
        // the weekday, DatePoster uses a 月/日 form joined with " · ", and VerticalDigits puts hour
        // and minute, and each date part, on separate lines. A hidden date is an empty string, not
        // null. The fallback arm repeats Classic formatting for any other defined value.
        return coerced switch
        {
            ClockLayoutPreset.MinimalDigits =>
                new ClockFormattedParts(
                    $"{displayHour:D2}:{minute:D2}",
                    period,
                    showDate
                        ? (string.IsNullOrEmpty(lunarSuffix)
                            ? $"{localTime.Year}.{localTime.Month:D2}.{localTime.Day:D2}  {weekday}"
                            : $"{localTime.Year}.{localTime.Month:D2}.{localTime.Day:D2}  {weekday}  {lunarSuffix}")
                        : string.Empty),

            ClockLayoutPreset.DatePoster =>
                new ClockFormattedParts(
                    $"{displayHour:D2}:{minute:D2}",
                    period,
                    showDate
                        ? (string.IsNullOrEmpty(lunarSuffix)
                            ? $"{localTime.Month}月{localTime.Day}日 · {weekday}"
                            : $"{localTime.Month}月{localTime.Day}日 · {weekday} · {lunarSuffix}")
                        : string.Empty),

            ClockLayoutPreset.VerticalDigits =>
                new ClockFormattedParts(
                    $"{displayHour:D2}\n{minute:D2}",
                    period,
                    showDate
                        ? (string.IsNullOrEmpty(lunarSuffix)
                            ? $"{localTime.Month}月{localTime.Day}日\n{weekday}"
                            : $"{localTime.Month}月{localTime.Day}日\n{weekday}\n{lunarSuffix}")
                        : string.Empty),

            _ =>
                new ClockFormattedParts(
                    GreetingService.FormatTime(localTime, use24HourClock),
                    null,
                    showDate
                        ? (string.IsNullOrEmpty(lunarSuffix)
                            ? GreetingService.FormatDate(localTime)
                            : GreetingService.FormatDate(localTime) + " · " + lunarSuffix)
                        : string.Empty),
        };
    }

    // ---------------- 内部构建器 ----------------

    private static ClockTypographySpec BuildClassic(
        string? customFont, double scale, string? effectiveColor, bool centerClockPreset, bool lowChrome)
    {
        // The centred size is fixed at 96 and ignores lowChrome. Otherwise lowChrome raises 36 to
        // 46.8 before scaling, so a scale of 1.2 gives about 56.2. The centred variant also drops
        // the weight from 700 to 300.
        var primarySize = centerClockPreset ? 96.0 : 36.0 * (lowChrome ? 1.30 : 1.00);
        return new ClockTypographySpec(
            Preset: ClockLayoutPreset.Classic,
            Arrangement: ClockDateArrangement.TimeAboveDate,
            EffectiveTimeFontFamily: customFont,
            EffectiveDateFontFamily: customFont,
            TimeFontWeightOpenType: centerClockPreset ? 300 : 700,
            DateFontWeightOpenType: 400,
            TimeFontSize: primarySize * scale,
            DateFontSize: 13.0 * scale,
            PeriodFontSize: 13.0 * scale,
            TimeLineHeight: null,
            CenterHorizontally: centerClockPreset,
            DateUsesPrimaryInk: true,
            EffectiveTextColor: effectiveColor);
    }

    /// <summary>
    /// This is the only builder that centres regardless of centerClockPreset, though the alignment
    /// override in ResolveTypography can still undo it.
    /// </summary>
    private static ClockTypographySpec BuildMinimalDigits(
        string? customFont, double scale, string? effectiveColor, bool centerClockPreset, bool isUnbacked, bool lowBackingPrimaryDate)
    {
        // Line height is 1.04 times the scaled size, rounded to two places, so 68 at scale 1 gives
        // 70.72. The period reuses the date size.
        var primarySize = (centerClockPreset ? 104.0 : 68.0) * scale;
        var secondary = (centerClockPreset ? 14.0 : 12.5) * scale;
        // 透明/低背景时时间行改用 Light 避免显示为残缺的轮廓字体。
        var timeFamily = customFont
            ?? (isUnbacked ? "Jost 细" : "Jost 极细");
        var dateFamily = customFont ?? "Quicksand 细";
        // Without a custom font, an unbacked clock gets Jost 细 at weight 300 instead of Jost 极细 at
        // 200; a custom font keeps its own family but still takes the weight switch.
        return new ClockTypographySpec(
            Preset: ClockLayoutPreset.MinimalDigits,
            Arrangement: ClockDateArrangement.MinimalCentered,
            EffectiveTimeFontFamily: timeFamily,
            EffectiveDateFontFamily: dateFamily,
            TimeFontWeightOpenType: isUnbacked ? 300 : 200,
            DateFontWeightOpenType: 300,
            TimeFontSize: primarySize,
            DateFontSize: secondary,
            PeriodFontSize: secondary,
            TimeLineHeight: System.Math.Round(primarySize * 1.04, 2),
            CenterHorizontally: true,
            DateUsesPrimaryInk: lowBackingPrimaryDate,
            EffectiveTextColor: effectiveColor);
    }

    /// <summary>
    /// The date sits above the time and gets its own larger size, 22 or 30, while the period gets
    /// the smaller caption size. Line height is 1.05 times the time size, so 48 at scale 1 gives
    /// 50.4.
    /// </summary>
    private static ClockTypographySpec BuildDatePoster(
        string? customFont, double scale, string? effectiveColor, bool centerClockPreset)
    {
        var primarySize = (centerClockPreset ? 76.0 : 48.0) * scale;
        var dateBlock = (centerClockPreset ? 30.0 : 22.0) * scale;
        var caption = (centerClockPreset ? 16.0 : 13.0) * scale;
        // With no custom font, time and date use two different bundled families; a custom font
        // replaces both.
        var timeFamily = customFont ?? "Abril Fatface 衬线";
        var dateFamily = customFont ?? "得意黑";
        return new ClockTypographySpec(
            Preset: ClockLayoutPreset.DatePoster,
            Arrangement: ClockDateArrangement.DateAboveTime,
            EffectiveTimeFontFamily: timeFamily,
            EffectiveDateFontFamily: dateFamily,
            TimeFontWeightOpenType: 400,
            DateFontWeightOpenType: 400,
            TimeFontSize: primarySize,
            DateFontSize: dateBlock,
            PeriodFontSize: caption,
            TimeLineHeight: System.Math.Round(primarySize * 1.05, 2),
            CenterHorizontally: centerClockPreset,
            DateUsesPrimaryInk: true,
            EffectiveTextColor: effectiveColor);
    }

    /// <summary>
    /// One family serves both lines, and the line height is 0.94 times the font size so the stacked
    /// hour and minute sit close together: 54 at scale 1 gives 50.76.
    /// </summary>
    private static ClockTypographySpec BuildVerticalDigits(
        string? customFont, double scale, string? effectiveColor, bool centerClockPreset, bool lowBackingPrimaryDate)
    {
        var primarySize = (centerClockPreset ? 68.0 : 54.0) * scale;
        var dateBlock = (centerClockPreset ? 15.0 : 13.0) * scale;
        var caption = (centerClockPreset ? 14.0 : 12.5) * scale;
        var family = customFont ?? "Quicksand";
        return new ClockTypographySpec(
            Preset: ClockLayoutPreset.VerticalDigits,
            Arrangement: ClockDateArrangement.VerticalSideBySide,
            EffectiveTimeFontFamily: family,
            EffectiveDateFontFamily: family,
            TimeFontWeightOpenType: 700,
            DateFontWeightOpenType: 400,
            TimeFontSize: primarySize,
            DateFontSize: dateBlock,
            PeriodFontSize: caption,
            TimeLineHeight: System.Math.Round(primarySize * 0.94, 2),
            CenterHorizontally: centerClockPreset,
            DateUsesPrimaryInk: lowBackingPrimaryDate,
            EffectiveTextColor: effectiveColor);
    }
}
