using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class SettingsRulesTests
{
    [Theory]
    [InlineData(null, "Scheme", null)]
    [InlineData(" topbar ", "TopBar", null)]
    [InlineData("Bars", "Dock", null)] // legacy key
    [InlineData("Theme", "Appearance", "Layout")]
    [InlineData("backup", "General", "Backup")]
    [InlineData("NoSuchPage", "Scheme", null)]
    public void ResolveLink_MapsOldAndRenamedKeysToAPageAndSection(string? link, string page, string? section)
    {
        var (pageKey, fold) = SettingsNavigationRules.ResolveLink(link);

        Assert.Equal((page, section), (SettingsNavigationRules.NormalizePageKey(pageKey), fold));
    }

    [Theory]
    [InlineData(0, 1, 2)] // the separator at 1 is skipped
    [InlineData(2, -1, 0)]
    [InlineData(-1, -1, 3)] // nothing selected: enter from the end
    [InlineData(3, 1, 3)] // no wrap past the end
    public void FindNextSelectableIndex_SkipsSeparators(int current, int direction, int expected)
        => Assert.Equal(expected, SettingsNavigationRules.FindNextSelectableIndex([true, false, true, true], current, direction));

    [Fact]
    public void ResolveExecution_UsesTheFallbackOnlyWhereThePrimaryCannotAnswer()
    {
        var weather = SettingsQuickActions.FindByKey(SettingsQuickActions.SetWeatherCityKey)!;
        var fileBox = SettingsQuickActions.FindByKey(SettingsQuickActions.OrganizeDesktopFilesKey)!;
        SettingsQuickActionResolution Resolve(SettingsQuickAction action, bool primary, bool entryShown, bool domain = true)
            => SettingsQuickActions.ResolveExecution(action, primary, primary, entryShown, hasFallbackTarget: true, domain);

        Assert.Equal(SettingsQuickActionExecutionMode.OpenPrimarySearchEntry, Resolve(weather, true, true).Mode);
        Assert.Equal(SettingsQuickActionExecutionMode.JumpToPrimaryTarget, Resolve(weather, true, false).Mode);
        Assert.Equal(new(SettingsQuickActionExecutionMode.JumpToFallbackTarget, false), Resolve(weather, false, false));
        Assert.Equal(SettingsQuickActionExecutionMode.Unavailable, Resolve(fileBox, false, false).Mode);
        Assert.Equal(new(SettingsQuickActionExecutionMode.JumpToFallbackTarget, true), Resolve(fileBox, true, true, domain: false));
    }

    [Theory]
    [InlineData(2, 2, false, true, 2, SettingsRevealAction.Complete)]
    [InlineData(1, 2, false, true, 2, SettingsRevealAction.Abort)] // a newer reveal started
    [InlineData(2, 2, true, true, 2, SettingsRevealAction.Abort)] // window closed
    [InlineData(2, 2, false, false, 1, SettingsRevealAction.Retry)]
    [InlineData(2, 2, false, false, 0, SettingsRevealAction.GiveUp)]
    public void EvaluateRevealAttempt_StopsStaleAttemptsAndBoundsRetries(
        long request, long latest, bool closed, bool visible, int retries, SettingsRevealAction expected)
        => Assert.Equal(expected, SettingsQuickActions.EvaluateRevealAttempt(request, latest, closed, visible, retries));

    [Fact]
    public void SizingResolve_CentresTheDefaultSizeInsideTheWorkArea()
    {
        Assert.Equal(new SettingsWindowBounds(370, 130, 1180, 820, 980, 700), SettingsWindowSizingRules.Resolve(0, 0, 1920, 1080));
        // A small screen clamps size and minimum size to it; an invalid work area gives the defaults.
        Assert.Equal(new SettingsWindowBounds(100, 40, 900, 600, 900, 600), SettingsWindowSizingRules.Resolve(100, 40, 900, 600));
        Assert.Equal(new SettingsWindowBounds(0, 0, 1180, 820, 980, 700), SettingsWindowSizingRules.Resolve(double.NaN, 0, 0, -1));
    }
}
