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
    public void NewState_StartsWithTheDefaultQuickPlaces() =>
        Assert.Equal(QuickPlaceRules.CreateDefaults().Select(place => place.Target), new AppState().QuickPlaces.Select(place => place.Target));
}
