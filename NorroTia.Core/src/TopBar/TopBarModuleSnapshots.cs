namespace NorroTia.Core.TopBar;

/// <summary>One performance sample: percentages 0–100 and network rates in bytes per second.</summary>
public sealed record PerformanceSnapshot(
    double CpuPercent,
    double MemoryPercent,
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond);

public sealed record WeatherSnapshot(
    WeatherModuleStatus Status,
    string? City,
    double? TemperatureCelsius,
    string Condition)
{
    private static readonly string[] LocationSeparators = ["·", ",", "，", "、"];

    /// <summary>
    /// The first part of a stored location such as "杭州 · 浙江 · 中国"; blank gives "天气".
    /// </summary>
    public static string CompactLocation(string? city)
    {
        if (string.IsNullOrWhiteSpace(city))
        {
            return "天气";
        }

        var first = city.Split(LocationSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault();
        return string.IsNullOrEmpty(first) ? city.Trim() : first;
    }
}
