/*
 * Builds weekday headers and week arithmetic for a calendar grid that starts on Monday or Sunday,
 * with every method using the same 0-based column index.
 */
using System;
using System.Collections.Generic;

namespace NorroTia.Core.Services;

public static class WeeklyCalendarRules
{
    private static readonly string[] MondayFirstHeaders =
        { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
    private static readonly string[] SundayFirstHeaders =
        { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
    private static readonly string[] MondayFirstShortHeaders =
        { "一", "二", "三", "四", "五", "六", "日" };
    private static readonly string[] SundayFirstShortHeaders =
        { "日", "一", "二", "三", "四", "五", "六" };

    public static IReadOnlyList<string> WeekdayHeaders(bool weekStartsOnSunday, bool shortForm = false)
        => weekStartsOnSunday
            ? (shortForm ? SundayFirstShortHeaders : SundayFirstHeaders)
            : (shortForm ? MondayFirstShortHeaders : MondayFirstHeaders);

    /// <summary>
    /// Sunday-first puts Sunday at 0 and Saturday at 6; Monday-first puts Saturday at 5 and Sunday
    /// at 6.
    /// </summary>
    public static bool IsWeekendColumn(int columnIndex, bool weekStartsOnSunday)
        => weekStartsOnSunday
            ? columnIndex is 0 or 6
            : columnIndex is 5 or 6;

    public static DateTime WeekStartOf(DateTime date, bool weekStartsOnSunday)
    {
        var day = date.Date;
        // DayOfWeek counts Sunday as 0; adding 6 mod 7 makes Monday 0, so Wednesday (3) gives 2
        // and steps back to Monday.
        var offset = weekStartsOnSunday ? (int)day.DayOfWeek : ((int)day.DayOfWeek + 6) % 7;
        return day.AddDays(-offset);
    }

    /// <summary>
    /// Blank cells before day 1 use the same offset; a month starting on Sunday gets 6 when
    /// Monday-first.
    /// </summary>
    public static int LeadingDaysForMonth(DateTime firstOfMonth, bool weekStartsOnSunday)
        => weekStartsOnSunday
            ? (int)firstOfMonth.DayOfWeek
            : ((int)firstOfMonth.DayOfWeek + 6) % 7;
}
