namespace NorroTia.Core.Models;

/// <summary>格式化后的时钟文本片段（主行 / 次行 / 日期行）。</summary>
public sealed record ClockFormattedParts(
    string TimeText,
    string? PeriodText,
    string? DateText);
