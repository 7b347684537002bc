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

    /// <summary>
    /// The greeting for the time of day: 早上好 from 5:00, 中午好 from 11:00, 下午好 from 13:00,
    /// 晚上好 from 18:00 and 夜深了 from 23:00 until 5:00.
    /// </summary>
    public static string FormatGreeting(DateTime localTime) => localTime.Hour switch
    {
        >= 5 and < 11 => "早上好",
        >= 11 and < 13 => "中午好",
        >= 13 and < 18 => "下午好",
        >= 18 and < 23 => "晚上好",
        _ => "夜深了",
    };

    /// <summary>Month, day and weekday, for example "10月26日 星期一".</summary>
    public static string FormatDate(DateTime localTime) =>
        $"{localTime.Month}月{localTime.Day}日 {WeekdayNames[(int)localTime.DayOfWeek]}";
}
