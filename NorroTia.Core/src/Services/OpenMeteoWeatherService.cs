using System.Net.Http.Headers;
using System.Text.Json;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Services;

/// <summary>
/// Current weather for the saved city from the Open-Meteo forecast endpoint, the same provider as
/// the city search. The top bar and the information widget share one instance, so a city is asked
/// for at most once per <see cref="RefreshInterval"/>.
/// </summary>
public sealed class OpenMeteoWeatherService
{
    private const string Endpoint = "https://api.open-meteo.com/v1/forecast";
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    private readonly HttpClient _httpClient;
    private readonly object _gate = new();
    private WeatherSnapshot? _last;
    private string? _lastKey;
    private DateTimeOffset _lastAt;

    public OpenMeteoWeatherService(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        _httpClient.Timeout = timeout ?? DefaultTimeout;
        var version = typeof(OpenMeteoWeatherService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NorroTia", version.ToString(3)));
    }

    /// <summary>The last snapshot fetched, or null before the first answer.</summary>
    public WeatherSnapshot? Current
    {
        get { lock (_gate) return _last; }
    }

    /// <summary>
    /// A ready snapshot younger than the refresh interval for the same city is returned as it is;
    /// otherwise the forecast is asked for again. No city gives NeedsLocation without a request.
    /// </summary>
    public async Task<WeatherSnapshot> GetAsync(CitySearchResult? city, CancellationToken cancellationToken)
    {
        if (city is null)
        {
            return new WeatherSnapshot(WeatherModuleStatus.NeedsLocation, null, null, "未设置城市");
        }

        var key = city.CoordinateText;
        lock (_gate)
        {
            if (_last is { Status: WeatherModuleStatus.Ready } last && _lastKey == key
                && DateTimeOffset.UtcNow - _lastAt < RefreshInterval)
            {
                return last;
            }
        }

        var url = FormattableString.Invariant(
            $"{Endpoint}?latitude={city.Latitude}&longitude={city.Longitude}&current=temperature_2m,weather_code&timezone=auto");
        WeatherSnapshot snapshot;
        try
        {
            var json = await _httpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            var (temperature, code) = ParseCurrent(json);
            snapshot = new WeatherSnapshot(WeatherModuleStatus.Ready, city.DisplayName, temperature, DescribeCode(code));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client timeout, not the caller: the caller's cancellation propagates.
            snapshot = new WeatherSnapshot(WeatherModuleStatus.Failed, city.DisplayName, null, "天气获取超时");
        }
        catch (HttpRequestException)
        {
            snapshot = new WeatherSnapshot(WeatherModuleStatus.Failed, city.DisplayName, null, "天气获取失败");
        }
        catch (JsonException)
        {
            snapshot = new WeatherSnapshot(WeatherModuleStatus.Failed, city.DisplayName, null, "天气数据无法解析");
        }

        lock (_gate)
        {
            _last = snapshot;
            _lastKey = key;
            _lastAt = DateTimeOffset.UtcNow;
        }

        return snapshot;
    }

    private static (double Temperature, int Code) ParseCurrent(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.True
            || !root.TryGetProperty("current", out var current)
            || current.ValueKind != JsonValueKind.Object
            || !current.TryGetProperty("temperature_2m", out var temperature)
            || temperature.ValueKind != JsonValueKind.Number
            || !current.TryGetProperty("weather_code", out var code)
            || code.ValueKind != JsonValueKind.Number
            || !code.TryGetInt32(out var codeValue))
        {
            throw new JsonException("天气接口未返回当前天气");
        }

        return (temperature.GetDouble(), codeValue);
    }

    /// <summary>
    /// WMO weather codes as the Chinese words <see cref="WeatherIconRules"/> reads (晴, 多云, 阴,
    /// 雾, 雨, 雪, 雷).
    /// </summary>
    public static string DescribeCode(int code) => code switch
    {
        0 => "晴",
        1 or 2 => "多云",
        3 => "阴",
        45 or 48 => "雾",
        51 or 53 or 55 => "毛毛雨",
        56 or 57 or 66 or 67 => "冻雨",
        61 => "小雨",
        63 => "中雨",
        65 => "大雨",
        71 => "小雪",
        73 => "中雪",
        75 => "大雪",
        77 => "米雪",
        80 or 81 or 82 => "阵雨",
        85 or 86 => "阵雪",
        95 => "雷阵雨",
        96 or 99 => "雷阵雨伴有冰雹",
        _ => "未知天气"
    };
}
