namespace NorroTia.Core.Models;

/// <summary>
/// 规范化后的时钟排版说明，供 UI 与设置预览共用。
/// 所有字阶与字号档位在此一次性解析，避免各处魔法数字。
/// </summary>
public sealed record ClockTypographySpec(
    ClockLayoutPreset Preset,
    ClockDateArrangement Arrangement,
    string? EffectiveTimeFontFamily,
    string? EffectiveDateFontFamily,
    int TimeFontWeightOpenType,
    int DateFontWeightOpenType,
    double TimeFontSize,
    double DateFontSize,
    double PeriodFontSize,
    double? TimeLineHeight,
    bool CenterHorizontally,
    bool DateUsesPrimaryInk,
    string? EffectiveTextColor);
