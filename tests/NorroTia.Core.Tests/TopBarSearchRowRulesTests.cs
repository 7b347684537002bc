/*
 * Tests how the search row is built from local candidates and the typed text. Compose returns a
 * row for each local match, and adds a browser row on the engine from ResolveEngine when nothing
 * local matches or when the text is a web address; TryNormalizeDirectUrl decides what counts as a
 * typed address.
 */
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Tests;

public class TopBarSearchRowRulesTests
{
    private static readonly TopBarSearchCandidate Notepad =
        new(TopBarSearchItemKind.App, "记事本", "notepad.exe", "shell:AppsFolder\\Microsoft.WindowsNotepad");

    [Fact]
    public void Compose_WithoutLocalMatches_OffersOneSearchCardOnTheSavedEngine()
    {
        // The saved engine name is matched after trimming, so padded text still picks that engine.
        var engine = TopBarSearchRowRules.ResolveEngine(" Google ", null);

        // The query is trimmed for the title. In the URL the space becomes %20 and the ampersand
        // becomes %26, so it cannot split the query string.
        var row = Assert.Single(TopBarSearchRowRules.Compose([], "  a b&c ", engine));

        Assert.Equal(TopBarSearchRowKind.Browser, row.Kind);
        Assert.Equal("用Google搜索「a b&c」", row.Title);
        Assert.Equal("https://www.google.com/search?q=a%20b%26c", row.BrowserUrl);
    }

    [Fact]
    public void Compose_LocalMatchesHideTheCard_ButAnExplicitAddressStillOpens()
    {
        var engine = TopBarSearchRowRules.BingEngine;

        var local = Assert.Single(TopBarSearchRowRules.Compose([Notepad], "note", engine));
        // A local app row carries its kind's subtitle and no URL.
        Assert.Equal(("系统或商店应用", (string?)null), (local.Subtitle, local.BrowserUrl));

        // A local match is present, yet the explicit address still adds a browser row after it,
        // with the host lowercased and the port kept.
        var rows = TopBarSearchRowRules.Compose([Notepad], "https://Example.com:8443/x", engine);
        Assert.Equal([TopBarSearchRowKind.Local, TopBarSearchRowKind.Browser], rows.Select(row => row.Kind));
        Assert.Equal(("打开网站 example.com:8443", "https://example.com:8443/x"), (rows[1].Title, rows[1].BrowserUrl));
    }

    /// <summary>
    /// A custom template is accepted only with {0} outside the host and not for the ftp scheme;
    /// each rejected template falls back to the built-in engine keyed bing.
    /// </summary>
    [Theory]
    [InlineData("https://search.example.com/?q={0}", "custom")]
    [InlineData("https://{0}.example.com/", "bing")] // placeholder only in the host
    [InlineData("https://search.example.com/", "bing")] // no placeholder
    [InlineData("ftp://search.example.com/?q={0}", "bing")]
    public void ResolveEngine_CustomTemplateOnlyWhenValid(string template, string expectedKey)
        => Assert.Equal(expectedKey, TopBarSearchRowRules.ResolveEngine("custom", template).Key);

    /// <summary>
    /// Bare domains get https, while localhost and IP addresses get http. An address without a path
    /// gains a trailing slash, and the shown host keeps any port.
    /// </summary>
    [Theory]
    [InlineData("example.com/docs", "https://example.com/docs", "example.com")]
    [InlineData("localhost:8080/api", "http://localhost:8080/api", "localhost:8080")]
    [InlineData("192.168.1.10", "http://192.168.1.10/", "192.168.1.10")]
    [InlineData("1.2", null, null)] // Uri reads it as IPv4 shorthand, not typed as an address
    [InlineData("foo.local", null, null)] // unknown top-level domain
    [InlineData("user@example.com", null, null)]
    [InlineData("hello world.com", null, null)]
    public void TryNormalizeDirectUrl_AcceptsOnlyAddressesTypedAsSuch(string input, string? url, string? host)
    {
        var ok = TopBarSearchRowRules.TryNormalizeDirectUrl(input, out var absoluteUrl, out var displayHost);

        Assert.Equal(url is not null, ok);
        // On failure both out values are empty strings, not null.
        Assert.Equal((url ?? "", host ?? ""), (absoluteUrl, displayHost));
    }
}
