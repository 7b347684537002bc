/*
 * Tests the weather service against a fake HTTP handler that counts requests, keeps the last URI
 * and answers every request with one fixed status and JSON body. A successful answer is reused for
 * the same city without a second request. A missing city returns NeedsLocation without any
 * request. Failures are not reused, so each call asks again.
 */
using System.Net;
using System.Text;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Tests;

public class WeatherServiceTests
{
    /// <summary>
    /// Requests and RequestUri let the tests check how often the service called out and what it
    /// asked for.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Requests { get; private set; }
        public Uri? RequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests++;
            RequestUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private static readonly CitySearchResult Hangzhou = new(1, "杭州", "浙江", "中国", 30.29, 120.16);

    [Fact]
    public async Task Get_ParsesCurrentAndReusesFreshAnswer()
    {
        // Weather code 61 maps to the light rain label, and the place name joins city, province
        // and country with a middle dot.
        var handler = new FakeHandler(HttpStatusCode.OK, """{"current":{"temperature_2m":21.6,"weather_code":61}}""");
        var service = new OpenMeteoWeatherService(handler);

        var snapshot = await service.GetAsync(Hangzhou, CancellationToken.None);
        await service.GetAsync(Hangzhou, CancellationToken.None);

        Assert.Equal(new WeatherSnapshot(WeatherModuleStatus.Ready, "杭州 · 浙江 · 中国", 21.6, "小雨"), snapshot);
        Assert.Equal(1, handler.Requests);
        // The query sends latitude and longitude as given and asks only for temperature_2m and
        // weather_code.
        Assert.Contains("latitude=30.29&longitude=120.16&current=temperature_2m,weather_code", handler.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task Get_WithoutCity_NeedsLocationWithoutRequest()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, "{}");
        var snapshot = await new OpenMeteoWeatherService(handler).GetAsync(null, CancellationToken.None);
        Assert.Equal(WeatherModuleStatus.NeedsLocation, snapshot.Status);
        Assert.Equal(0, handler.Requests);
    }

    /// <summary>
    /// A bad status and a temperature given as a string produce different condition texts, so a
    /// failed request can be told apart from an answer that could not be read.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadGateway, "{}", "天气获取失败")]
    [InlineData(HttpStatusCode.OK, """{"current":{"temperature_2m":"warm"}}""", "天气数据无法解析")]
    public async Task Get_Failure_ReportsWhyAndAsksAgain(HttpStatusCode status, string body, string condition)
    {
        var handler = new FakeHandler(status, body);
        var service = new OpenMeteoWeatherService(handler);

        var snapshot = await service.GetAsync(Hangzhou, CancellationToken.None);
        await service.GetAsync(Hangzhou, CancellationToken.None);

        Assert.Equal((WeatherModuleStatus.Failed, condition), (snapshot.Status, snapshot.Condition));
        // Two requests for two calls show that a failure is not kept as a reusable answer.
        Assert.Equal(2, handler.Requests);
    }
}
