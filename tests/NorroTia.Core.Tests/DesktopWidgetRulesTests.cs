/*
 * Pins the rules behind the desktop widgets: the greeting for each hour, cleanup and icon fallback
 * for quick places, recalling cards from a vanished screen, and clock typography under the centre
 * preset. Every rule is a static call checked against literal input.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public class DesktopWidgetRulesTests
{
    /// <summary>
    /// The hours sit on the boundaries. Hour 4 still gets the late-night greeting and 5 the morning
    /// one; 12 alone is noon, 13 starts the afternoon, 22 is still evening and 23 wraps back to
    /// late night.
    /// </summary>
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

        // Surviving entries are edited in place. The blank name is filled from the shell:Downloads
        // target, names and targets are trimmed, and icons are lowercased or set to folder when
        // unknown. Nulls, blank targets and a later repeat of a target that differs only in case
        // are dropped.
        Assert.Same(downloads, places[0]);
        Assert.Equal([("下载", "shell:Downloads", "download"), ("工作", @"D:\Work", "folder")],
            places.Select(place => (place.Name, place.Target, place.Icon)));
        // More than 12 entries are cut to 12. A null list gives the defaults, but an empty list
        // stays empty.
        Assert.Equal(12, QuickPlaceRules.Normalize([.. Enumerable.Range(0, 20).Select(i => new QuickPlaceState { Target = $@"C:\{i}" })]).Count);
        Assert.Equal(QuickPlaceRules.CreateDefaults().Count, QuickPlaceRules.Normalize(null).Count);
        Assert.Empty(QuickPlaceRules.Normalize([]));
    }

    [Fact]
    public void Gather_BringsTheCardsOfARemovedScreenOntoTheNearestOneWithoutStacking()
    {
        // After a display change App recalls the root desktop's cards through this rule.
        var area = new PixelRect(0, 0, 1920, 1040);
        var staying = new PixelRect(100, 100, 400, 400);
        var placed = DisplayArrivalRules.Gather(
            [staying, new PixelRect(2000, 100, 2300, 400), new PixelRect(2010, 110, 2310, 410)], [area], area);

        // The two cards past x 1920 are moved inside the area at their 300 by 300 size, clear of
        // each other and of the card that stays.
        Assert.Equal(staying, placed[0]);
        Assert.All(placed, card => Assert.True(card.Left >= 0 && card.Right <= 1920 && card.Bottom <= 1040));
        Assert.False(placed[1].Intersects(placed[2]) || placed[1].Intersects(staying) || placed[2].Intersects(staying));
        Assert.Equal((300, 300), (placed[2].Width, placed[2].Height));
    }

    [Fact]
    public void ResolveTypography_TheCentreClockPresetMakesTheClassicClockLargeLightAndCentred()
    {
        var card = ClockLayoutRules.ResolveTypography(ClockLayoutPreset.Classic, null, 1, "#336699");
        var centre = ClockLayoutRules.ResolveTypography(ClockLayoutPreset.Classic, null, 1, "#336699", centerClockPreset: true);

        // At scale 1 the plain classic clock is 46.8 (rounded), weight 700 and not centred. The
        // preset switches to 96, weight 300 and centring, and leaves the colour as given.
        Assert.Equal((46.8, 700, false), (Math.Round(card.TimeFontSize, 2), card.TimeFontWeightOpenType, card.CenterHorizontally));
        Assert.Equal((96.0, 300, true), (centre.TimeFontSize, centre.TimeFontWeightOpenType, centre.CenterHorizontally));
        Assert.Equal("#336699", centre.EffectiveTextColor);
    }
}
