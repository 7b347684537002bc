namespace NorroTia.Core.Services;

/// <summary>
/// Date and time text for the classic desktop clock.
/// </summary>
public static class GreetingService
{
    private static readonly string[] WeekdayNames =
    [
        "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六",
    ];

    /// <summary>
    /// 24-hour time is "09:41"; 12-hour time carries its period in front, "上午 9:41", since the
    /// classic clock has no separate period line. Midnight and noon show as 12.
    /// </summary>
    public static string FormatTime(DateTime localTime, bool use24HourClock)
    {
        if (use24HourClock)
        {
            return $"{localTime.Hour:D2}:{localTime.Minute:D2}";
        }

        var hour = localTime.Hour % 12;
        var period = localTime.Hour < 12 ? "上午" : "下午";
        return $"{period} {(hour == 0 ? 12 : hour)}:{localTime.Minute:D2}";
    }

    /// <summary>Month, day and weekday, for example "10月26日 星期一".</summary>
    public static string FormatDate(DateTime localTime) =>
        $"{localTime.Month}月{localTime.Day}日 {WeekdayNames[(int)localTime.DayOfWeek]}";
}
