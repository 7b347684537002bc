/*
 * Collects the settings window's pure rules. They cover link resolution to a page and fold
 * section, arrow movement over a list with separators, a quick action's execution mode, and
 * whether a pending reveal completes, retries or stops. They also cover window sizing inside the
 * work area, the count of list items hidden below the viewport, appearance part texts, which folds
 * open for a target control, and the unclaimed-desktop view. Each test calls static rules with
 * literal inputs.
 */
using NorroTia.Core.Models;
using NorroTia.Core.Services;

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
        // The page key goes through NormalizePageKey before comparing, so rows state canonical
        // page names; unknown and null links land on Scheme with no section.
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
        // The local helper passes one flag for both primary checks and always claims a fallback
        // target, so only primary, entry visibility and the domain flag vary.
        SettingsQuickActionResolution Resolve(SettingsQuickAction action, bool primary, bool entryShown, bool domain = true)
            => SettingsQuickActions.ResolveExecution(action, primary, primary, entryShown, hasFallbackTarget: true, domain);

        Assert.Equal(SettingsQuickActionExecutionMode.OpenPrimarySearchEntry, Resolve(weather, true, true).Mode);
        Assert.Equal(SettingsQuickActionExecutionMode.JumpToPrimaryTarget, Resolve(weather, true, false).Mode);
        // Without the primary, weather jumps to its fallback with false as the second value, while
        // the file box action is Unavailable. With the domain flag off, the file box jumps to the
        // fallback, with true, even though the primary could answer.
        Assert.Equal(new(SettingsQuickActionExecutionMode.JumpToFallbackTarget, false), Resolve(weather, false, false));
        Assert.Equal(SettingsQuickActionExecutionMode.Unavailable, Resolve(fileBox, false, false).Mode);
        Assert.Equal(new(SettingsQuickActionExecutionMode.JumpToFallbackTarget, true), Resolve(fileBox, true, true, domain: false));
    }

    /// <summary>
    /// Arguments are request id, latest id, window closed, target visible and retries left. A stale
    /// id or a closed window aborts, and a hidden target retries while retries remain, giving up at
    /// zero.
    /// </summary>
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
        // The default 1180 by 820 is centred in 1920 by 1080: (1920 - 1180) / 2 = 370 and (1080 -
        // 820) / 2 = 130, with a minimum of 980 by 700.
        Assert.Equal(new SettingsWindowBounds(370, 130, 1180, 820, 980, 700), SettingsWindowSizingRules.Resolve(0, 0, 1920, 1080));
        // A small screen clamps size and minimum size to it; an invalid work area gives the defaults.
        Assert.Equal(new SettingsWindowBounds(100, 40, 900, 600, 900, 600), SettingsWindowSizingRules.Resolve(100, 40, 900, 600));
        // The NaN origin and negative height make the area invalid, so the origin is 0, 0 and both
        // sizes are the defaults.
        Assert.Equal(new SettingsWindowBounds(0, 0, 1180, 820, 980, 700), SettingsWindowSizingRules.Resolve(double.NaN, 0, 0, -1));
    }

    /// <summary>
    /// In item units, the result is extent minus offset minus viewport: 10 - 0 - 4 = 6, and 10 -
    /// 5.97 - 4 = 0.03 rounds to none. In pixels, the hidden 150 px over 600 / 10 = 60 px per item
    /// gives 2.5, rounded up to 3.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 4, 10, true, 6)] // item units: the count itself
    [InlineData(10, 5.97, 4, 10, true, 0)] // scrolled to the end within the rounding slack
    [InlineData(10, 0, 450, 600, false, 3)] // pixels: 150 px hidden of 60 px items gives 2.5, so 3
    [InlineData(10, 0, 599.5, 600, false, 0)] // half a pixel left counts as nothing
    [InlineData(0, 0, 4, 10, true, 0)]
    public void ComputeHiddenBelowCount_CountsTheCardsBelowTheList(int total, double offset, double viewport, double extent, bool itemUnits, int expected)
        => Assert.Equal(expected, ComponentListScrollRules.ComputeHiddenBelowCount(total, offset, viewport, extent, itemUnits));

    [Fact]
    public void FormatOverflowHint_IsEmptyWhenNothingIsHidden()
    {
        Assert.Equal("下方还有 3 项", ComponentListScrollRules.FormatOverflowHint(3));
        Assert.Equal(string.Empty, ComponentListScrollRules.FormatOverflowHint(0));
    }

    [Fact]
    public void AppearanceParts_DesktopCardsReportTheCardsWithTheirOwnLook()
    {
        // Titles come back in the order of Parts.
        Assert.Equal(
            ["桌面卡片", "冰蓝总览卡", "冰蓝 Dock", "顶部信息条"],
            AppearancePartLookRules.Parts.Select(part => AppearancePartLookRules.GetPartTitle(part.Kind)));
        // Three cards with their own look give a count text and both flags true; a negative count
        // reads like none and gives the all-follow-global text.
        Assert.Equal(
            new AppearancePartStatus(AppearancePartKind.DesktopCards, true, "3 张卡片使用独立外观", true),
            AppearancePartLookRules.EvaluateDesktopCardsPart(3));
        Assert.Equal(AppearancePartLookRules.AllCardsFollowGlobalText, AppearancePartLookRules.EvaluateDesktopCardsPart(-3).StatusText);
        // The button label switches on whether any card has its own look: a view label for 3, a
        // go-to-page label for 0.
        Assert.Equal("查看使用独立外观的卡片 ›", AppearancePartLookRules.FormatViewCardsButtonLabel(3));
        Assert.Equal("前往桌面卡片页 ›", AppearancePartLookRules.FormatViewCardsButtonLabel(0));
        Assert.Equal("外观：已自定义", AppearancePartLookRules.FormatPageSummary(false));
    }

    /// <summary>
    /// Arguments are target control, its ancestor folds, whether the target is itself a fold, and
    /// the folds expected open, outermost first; a control under no fold gives an empty list.
    /// </summary>
    [Theory]
    [InlineData("ApplyLayoutButton", new string[0], false, new[] { "AppearanceLayoutFold" })]
    [InlineData("AppearanceLayoutFold", new string[0], true, new[] { "AppearanceLayoutFold" })] // the "Layout" link opens the fold itself
    [InlineData("ClockDividerCheckBox", new[] { "ComponentMoreFold" }, false, new[] { "ComponentMoreFold" })] // listed once
    [InlineData("FileBoxAutomationCheckBox", new[] { "", "Outer" }, false, new[] { "Outer", "SelectedWidgetMoreFold" })] // ancestors first, blanks skipped
    [InlineData("MotionSelector", new string[0], false, new[] { "DockAdvancedFold" })]
    [InlineData("DesktopComponentList", new string[0], false, new string[0])]
    public void ResolveFoldsToExpand_OpensOuterFoldsBeforeInnerOnes(string target, string[] ancestors, bool isFold, string[] expected)
        => Assert.Equal(expected, SettingsFoldRules.ResolveFoldsToExpand(target, ancestors, isFold));

    [Fact]
    public void UnclaimedDesktop_FramelessIdleLookAndStatus()
    {
        // The local helper fixes every flag except frameless, hide-when-idle and pointer-over, so
        // each assertion changes exactly one of those.
        bool Frameless(bool frameless = true, bool hideWhenIdle = false, bool pointerOver = false)
            => UnclaimedDesktopRules.ShouldUseFramelessIdleVisual(true, frameless, hideWhenIdle, false, false, false,
                pointerOver, false, false, false, false, false, false);
        Assert.True(Frameless());
        Assert.False(Frameless(frameless: false));
        Assert.False(Frameless(hideWhenIdle: true)); // the idle hide has its own look
        Assert.False(Frameless(pointerOver: true));

        var state = new AppState { CleanDesktopEnabled = true };
        UnclaimedDesktopRules.SetEnabled(state, true);
        var view = new FileBoxState { IsUnclaimedDesktop = true, Items = [new FileMappingState { Path = @"C:\a.txt" }] };
        // Dismissing the unclaimed view hides it for now while the automation stays in effect, and
        // ClearDismissed brings it back.
        UnclaimedDesktopRules.Dismiss(state, view);
        Assert.True(UnclaimedDesktopRules.IsAutomationEffective(state));
        Assert.True(UnclaimedDesktopRules.IsTemporarilyHidden(state, view));
        UnclaimedDesktopRules.ClearDismissed(state); // "show again"
        Assert.False(UnclaimedDesktopRules.IsTemporarilyHidden(state, view));
    }
}
