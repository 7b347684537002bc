/*
 * Looks up a place name on the Open-Meteo geocoding endpoint and turns the JSON reply into a
 * CitySearchOutcome: a success flag, the candidate places and a status message. SearchAsync builds
 * the query and downloads the body. It hands the body to ParseResults, which checks the document
 * and maps each usable entry to a CitySearchResult through ReadString and TryReadCoordinate. A
 * timeout, a network error or malformed JSON comes back as a failed outcome instead of an
 * exception. Cancellation requested by the caller still propagates.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

public sealed class OpenMeteoCitySearchService
{
    private const string Endpoint = "https://geocoding-api.open-meteo.com/v1/search";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    private readonly HttpClient _httpClient;

    public OpenMeteoCitySearchService(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        _httpClient = handler is null ? new HttpClient() : new HttpClient(handler);
        // When this timeout expires, the request ends with an OperationCanceledException whose
        // token is not the caller's. SearchAsync reports that case as a timeout.
        _httpClient.Timeout = timeout ?? DefaultTimeout;
        // The fallback has three parts, so ToString(3) below has enough fields to format.
        var version = typeof(OpenMeteoCitySearchService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("NorroTia", version.ToString(3)));
    }

    public async Task<CitySearchOutcome> SearchAsync(string name, CancellationToken cancellationToken)
    {
        // The name is URL-escaped, and count=8 caps how many candidates are requested.
        var url = $"{Endpoint}?name={Uri.EscapeDataString(name)}&count=8&language=zh&format=json";
        try
        {
            var json = await _httpClient.GetStringAsync(url, cancellationToken).ConfigureAwait(false);
            var results = ParseResults(json);
            return new CitySearchOutcome(true, results, results.Count == 0 ? "没有找到匹配地点" : $"找到 {results.Count} 个候选地点");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter only matches when the caller's token was not cancelled, so a caller
            // cancellation skips this handler and propagates.
            return new CitySearchOutcome(false, [], "城市搜索超时");
        }
        catch (HttpRequestException)
        {
            return new CitySearchOutcome(false, [], "城市搜索网络请求失败");
        }
        catch (JsonException)
        {
            return new CitySearchOutcome(false, [], "城市搜索结果无法解析");
        }
    }

    private static IReadOnlyList<CitySearchResult> ParseResults(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A root that is not an object, or a true error flag, is raised as JsonException so that
        // SearchAsync reports an unparsable result.
        if (root.ValueKind != JsonValueKind.Object ||
            root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.True)
        {
            throw new JsonException("城市搜索未返回有效结果");
        }

        if (!root.TryGetProperty("results", out var results))
        {
            // A missing results property means no match, not an error.
            return [];
        }
        if (results.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("城市搜索结果不是数组");
        }

        var items = new List<CitySearchResult>();
        foreach (var item in results.EnumerateArray())
        {
            // An entry that is not an object, has no name, or has missing, non-finite or
            // out-of-range coordinates is skipped; it does not fail the whole search.
            if (item.ValueKind != JsonValueKind.Object
                || !TryReadCoordinate(item, "latitude", 90, out var latitude)
                || !TryReadCoordinate(item, "longitude", 180, out var longitude))
            {
                continue;
            }

            var name = ReadString(item, "name");
            if (name.Length == 0) continue;

            var country = ReadString(item, "country");
            // Admin areas run from the most to the least specific. Blank ones and ones that repeat
            // the name or the country are dropped, and duplicates are removed. For example, name
            // Suzhou with admin2 Suzhou and admin1 Jiangsu gives the detail Jiangsu.
            var detailParts = new[] { "admin4", "admin3", "admin2", "admin1" }
                .Select(property => ReadString(item, property))
                .Where(area => area.Length > 0
                    && !area.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && !area.Equals(country, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var detail = string.Join(" · ", detailParts);
            // A missing or non-integer id becomes 0.
            var id = item.TryGetProperty("id", out var idValue)
                && idValue.ValueKind == JsonValueKind.Number
                && idValue.TryGetInt64(out var parsedId) ? parsedId : 0;
            items.Add(new CitySearchResult(id, name, detail, country, latitude, longitude));
        }

        return items;
    }

    private static string ReadString(JsonElement item, string property)
    {
        return item.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    private static bool TryReadCoordinate(JsonElement item, string property, double limit, out double value)
    {
        // The out value must be assigned before any early false return.
        value = 0;
        return item.TryGetProperty(property, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out value)
            && double.IsFinite(value)
            && value >= -limit
            && value <= limit;
    }
}
