using System.Globalization;

namespace NorroTia.Core.TopBar;

/// <summary>
/// Text for the top bar's performance module: percentages and network rates.
/// </summary>
public static class PerformanceSamplingRules
{
    private static readonly string[] RateUnits = ["B/s", "KB/s", "MB/s", "GB/s"];

    /// <summary>
    /// Whole percent within 0–100, for example 23.6 gives "24%". NaN or infinity gives "--%".
    /// </summary>
    public static string FormatPercent(double percent)
    {
        if (!double.IsFinite(percent))
        {
            return "--%";
        }

        var value = Math.Clamp(Math.Round(percent, MidpointRounding.AwayFromZero), 0, 100);
        return value.ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Bytes per second in 1024 steps: "512 B/s", "128 KB/s", "2.4 MB/s". Values under 10 in KB/s
    /// and above keep one decimal, larger ones none. Negative, NaN or infinite rates read as 0.
    /// </summary>
    public static string FormatRate(double bytesPerSecond)
    {
        var value = double.IsFinite(bytesPerSecond) && bytesPerSecond > 0 ? bytesPerSecond : 0;
        var unit = 0;
        // 1000 rather than 1024 moves to the next unit early, so the text stays at most three
        // digits wide ("0.98 MB/s" is shown as "1.0 MB/s" instead of "1004 KB/s").
        while (value >= 1000 && unit < RateUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        var format = unit == 0 || value >= 10 ? "0" : "0.0";
        return value.ToString(format, CultureInfo.InvariantCulture) + " " + RateUnits[unit];
    }
}
