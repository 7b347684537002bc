/*
 * Turns a DateTime into Chinese lunar-calendar text through one shared ChineseLunisolarCalendar.
 * For gives a short label: the month name on the first day of a lunar month, and the day name on
 * other days. ShortMonthDay gives the month and the day together, and FullDate puts a prefix on
 * ShortMonthDay's text. Dates the calendar cannot convert give an empty string.
 */
using System.Globalization;

namespace NorroTia.Core.Services;

public static class LunarDayText
{
    private static readonly ChineseLunisolarCalendar Calendar = new();
    private static readonly string[] MonthNames =
    [
        "正月", "二月", "三月", "四月", "五月", "六月",
        "七月", "八月", "九月", "十月", "冬月", "腊月"
    ];
    private static readonly string[] DayNames =
    [
        "初一", "初二", "初三", "初四", "初五", "初六", "初七", "初八", "初九", "初十",
        "十一", "十二", "十三", "十四", "十五", "十六", "十七", "十八", "十九", "二十",
        "廿一", "廿二", "廿三", "廿四", "廿五", "廿六", "廿七", "廿八", "廿九", "三十"
    ];

    public static string For(DateTime date)
    {
        try
        {
            var month = Calendar.GetMonth(date);
            var day = Calendar.GetDayOfMonth(date);
            var leapMonth = Calendar.GetLeapMonth(Calendar.GetYear(date));
            // GetMonth counts a leap month as a month of its own. In a year whose GetLeapMonth is
            // 5, month 5 is the leap copy of the fourth month and shows at index 4, and month 6
            // shows as the fifth month.
            var displayMonth = leapMonth > 0 && month >= leapMonth ? month - 1 : month;
            var leapPrefix = leapMonth > 0 && month == leapMonth ? "闰" : "";
            // On the first day the month name stands in for the day name.
            return day == 1 ? $"{leapPrefix}{MonthNames[displayMonth - 1]}" : DayNames[day - 1];
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }

    public static string FullDate(DateTime date)
    {
        var monthAndDay = ShortMonthDay(date);
        // An empty result stays empty instead of becoming a bare prefix.
        return string.IsNullOrEmpty(monthAndDay) ? "" : "农历" + monthAndDay;
    }

    public static string ShortMonthDay(DateTime date)
    {
        try
        {
            var month = Calendar.GetMonth(date);
            var day = Calendar.GetDayOfMonth(date);
            var leapMonth = Calendar.GetLeapMonth(Calendar.GetYear(date));
            var displayMonth = leapMonth > 0 && month >= leapMonth ? month - 1 : month;
            var leapPrefix = leapMonth > 0 && month == leapMonth ? "闰" : "";
            return leapPrefix + MonthNames[displayMonth - 1] + DayNames[day - 1];
        }
        catch (ArgumentOutOfRangeException)
        {
            return "";
        }
    }
}
