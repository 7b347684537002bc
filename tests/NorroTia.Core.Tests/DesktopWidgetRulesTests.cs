using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public class DesktopWidgetRulesTests
{
    [Theory]
    [InlineData(4, "夜深了")]
    [InlineData(5, "早上好")]
    [InlineData(12, "中午好")]
    [InlineData(13, "下午好")]
    [InlineData(22, "晚上好")]
    [InlineData(23, "夜深了")]
    public void FormatGreeting_FollowsTheHour(int hour, string expected) =>
        Assert.Equal(expected, GreetingService.FormatGreeting(new DateTime(2026, 12, 13, hour, 30, 0)));

    [Fact]
    public void GetGlyph_UnknownKeyGivesTheFolderGlyph() =>
        Assert.Equal(QuickPlaceRules.GetGlyph("folder"), QuickPlaceRules.GetGlyph("nope"));

    [Fact]
    public void Normalize_CleansTheQuickPlacesTheWidgetsShow()
    {
        var downloads = new QuickPlaceState { Name = "  ", Target = " shell:Downloads ", Icon = " DOWNLOAD " };
        var places = QuickPlaceRules.Normalize(
        [
            downloads,
            null!,
            new() { Name = "空", Target = "  " },
            new() { Name = "重复", Target = "SHELL:downloads" },
            new() { Name = " 工作 ", Target = @"D:\Work", Icon = "nope" },
        ]);

        Assert.Same(downloads, places[0]);
        Assert.Equal([("下载", "shell:Downloads", "download"), ("工作", @"D:\Work", "folder")],
            places.Select(place => (place.Name, place.Target, place.Icon)));
        Assert.Equal(12, QuickPlaceRules.Normalize([.. Enumerable.Range(0, 20).Select(i => new QuickPlaceState { Target = $@"C:\{i}" })]).Count);
        Assert.Equal(QuickPlaceRules.CreateDefaults().Count, QuickPlaceRules.Normalize(null).Count);
        Assert.Empty(QuickPlaceRules.Normalize([]));
    }
}
