/*
 * Runs the city search service against a stubbed HTTP handler and checks what it reports: which
 * candidates survive parsing, the message for each success or failure, and the query it sends.
 * Every search goes through one helper that sets a 300 ms timeout, and the handler keeps the last
 * request URI so it can be inspected after the call.
 */
using System.Net;
using System.Text;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public class CitySearchServiceTests
{
    /// <summary>
    /// Answers every request with one status and a UTF-8 JSON body. The delay is awaited with the
    /// request's token, so the service's timeout cancels it rather than waiting it out.
    /// </summary>
    private sealed class FakeHandler(HttpStatusCode status, string body, TimeSpan delay = default) : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            RequestUri = request.RequestUri;
            await Task.Delay(delay, ct);
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private static Task<CitySearchOutcome> Search(FakeHandler handler, string name = "x")
        => new OpenMeteoCitySearchService(handler, TimeSpan.FromMilliseconds(300)).SearchAsync(name, CancellationToken.None);

    [Fact]
    public async Task Search_ParsesCandidatesAndSkipsBadOnes()
    {
        // Of the four entries, the one at latitude 95 and the one whose name is only a space are
        // dropped. The entry without an id comes back with id 0, and the region is taken from
        // admin2.
        const string json = """
            {"results":[
              {"id":1796236,"name":"上海","latitude":31.22,"longitude":121.46,"country":"中国","admin2":"浦东","admin1":"上海"},
              {"id":2,"name":"Nowhere","latitude":95,"longitude":10},
              {"id":3,"name":" ","latitude":1,"longitude":1},
              {"name":"Springfield","latitude":39.8,"longitude":-89.6,"country":"US","admin2":"Sangamon","admin1":"sangamon"}
            ]}
            """;
        var handler = new FakeHandler(HttpStatusCode.OK, json);

        var outcome = await Search(handler, "上海 市");

        Assert.True(outcome.Succeeded);
        Assert.Equal("找到 2 个候选地点", outcome.Message);
        Assert.Equal(new CitySearchResult(1796236, "上海", "浦东", "中国", 31.22, 121.46), outcome.Results[0]);
        Assert.Equal(new CitySearchResult(0, "Springfield", "Sangamon", "US", 39.8, -89.6), outcome.Results[1]);
        // The name is percent-encoded as UTF-8 with its inner space kept as %20, and eight
        // candidates are requested.
        Assert.Contains("name=%E4%B8%8A%E6%B5%B7%20%E5%B8%82&count=8", handler.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task Search_WithoutResults_SucceedsEmpty()
    {
        // A body with no results member is a success with nothing found, not a parse failure.
        var outcome = await Search(new FakeHandler(HttpStatusCode.OK, """{"generationtime_ms":0.5}"""));
        Assert.Equal((true, "没有找到匹配地点"), (outcome.Succeeded, outcome.Message));
        Assert.Empty(outcome.Results);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}", "城市搜索网络请求失败")]
    [InlineData(HttpStatusCode.OK, "<html>", "城市搜索结果无法解析")]
    [InlineData(HttpStatusCode.OK, """{"error":true,"reason":"x"}""", "城市搜索结果无法解析")]
    [InlineData(HttpStatusCode.OK, """{"results":{}}""", "城市搜索结果无法解析")]
    public async Task Search_Failure_ReportsWhy(HttpStatusCode status, string body, string message)
    {
        var outcome = await Search(new FakeHandler(status, body));
        Assert.Equal((false, message), (outcome.Succeeded, outcome.Message));
        Assert.Empty(outcome.Results);
    }

    [Fact]
    public async Task Search_Timeout_ReportsTimeout()
    {
        var outcome = await Search(new FakeHandler(HttpStatusCode.OK, "{}", TimeSpan.FromSeconds(10)));
        Assert.Equal((false, "城市搜索超时"), (outcome.Succeeded, outcome.Message));
    }
}
