/*
 * Enums choosing how the clock places time and date relative to each other and how it aligns
 * horizontally.
 */
#nullable enable
namespace NorroTia.Core.Models;

public enum ClockDateArrangement
{
    TimeAboveDate,     // 原默认：倒三角（时间大在上，日期在下）
    MinimalCentered,   // Minimal：上下大小差不多，内容居中
    DateAboveTime,     // 颠倒：日期在上，大字时间在下
    VerticalSideBySide,// 竖着
}

public enum ClockHorizontalAlignment
{
    FollowLayout,
    Left,
    Center,
}
