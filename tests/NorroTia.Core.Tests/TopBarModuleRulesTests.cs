using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Tests;

public class TopBarModuleRulesTests
{
    /// <summary>
    /// The rows show that a first value of 0 gives OnBattery, that a first value of 1 gives
    /// Charging or PluggedIn depending on whether the 8 bit is set in the flag, and that 255 gives
    /// Unknown.
    /// </summary>
    [Theory]
    [InlineData(0, 8, TopBarBatteryStatus.OnBattery)]
    [InlineData(1, 8 | 1, TopBarBatteryStatus.Charging)]
    [InlineData(1, 1, TopBarBatteryStatus.PluggedIn)]
    [InlineData(255, 8, TopBarBatteryStatus.Unknown)]
    public void ClassifyBattery_MapsPowerStatus(int acLine, int flag, TopBarBatteryStatus expected)
        => Assert.Equal(expected, TopBarModuleRules.ClassifyBattery(acLine, flag));

    [Fact]
    public void ClassifyNetwork_NeedsAnInterfaceUp_AndPrefersWlan()
    {
        // Each pair is (is up, is wireless). With nothing up the result is not connected, and with
        // a wired and a wireless interface both up the wireless label wins.
        Assert.Equal((false, "未连接"), TopBarModuleRules.ClassifyNetwork([(false, true), (false, false)]));
        Assert.Equal((true, "以太网"), TopBarModuleRules.ClassifyNetwork([(true, false), (false, true)]));
        Assert.Equal((true, "WLAN"), TopBarModuleRules.ClassifyNetwork([(true, false), (true, true)]));
    }

    [Fact]
    public void CountIncompleteTodos_CountsOnlyOpenNonBlankTodos()
    {
        var today = DateTime.Today;
        var first = new TodoWidgetState();
        TodoService.Add(first, "open", today);
        TodoService.SetCompleted(first, TodoService.Add(first, "done", today).Id, true);
        TodoService.Add(first, "   ", today);
        TodoService.SetKind(first, TodoService.Add(first, "event", today).Id, TodoItemKind.Event);
        var second = new TodoWidgetState();
        TodoService.Add(second, "old", today.AddDays(-2));

        // The 2 counted are the open item on today and second's item from two days ago; the
        // completed item, the whitespace-only one and the event are left out.
        Assert.Equal(2, TopBarModuleRules.CountIncompleteTodos([first, second]));
        // Today's count leaves out an open item from an earlier day unless carry-over is on.
        Assert.Equal(1, TopBarModuleRules.CountIncompleteTodosToday([first, second], today));
        second.CarryOverIncomplete = true;
        Assert.Equal(2, TopBarModuleRules.CountIncompleteTodosToday([first, second], today));
    }

    [Fact]
    public void FormatClock_PutsTheLunarDayOnceBetweenDateAndTime()
    {
        var newYear = new DateTime(2024, 2, 10, 9, 5, 0);
        // The lunar day text goes after the weekday, and two spaces part the date from the time,
        // with or without it.
        Assert.Equal("2月10日 周六 正月初一  09:05", TopBarModuleRules.FormatClock(newYear, use24HourClock: true, showLunarDate: true));
        Assert.Equal("2月10日 周六  09:05", TopBarModuleRules.FormatClock(newYear, use24HourClock: true));
        // With showDate off only the time remains.
        Assert.Equal("09:05", TopBarModuleRules.FormatClock(newYear, use24HourClock: true, showDate: false));
    }

    [Fact]
    public void RevealAfterDwell_AutoHideAtOnce_CoveredBarWaits_ButtonRestarts()
    {
        // entered holds the time the pointer reached the edge; the rule sets and clears it through
        // ref, so one variable is carried across calls.
        long? entered = null;
        // An auto-hide bar with no window over it comes down on entry.
        Assert.True(TopBarRevealRules.ShouldTriggerRevealAfterDwell(true, false, false, ref entered, false, 1000));
        entered = null;
        // With a window over the bar, the first call only records 1000 as the entry time; the
        // reveal fires once 350 has passed, at 1350 and not at 1349.
        Assert.False(TopBarRevealRules.ShouldTriggerRevealAfterDwell(true, true, false, ref entered, false, 1000));
        Assert.False(TopBarRevealRules.ShouldTriggerRevealAfterDwell(true, true, false, ref entered, false, 1349));
        Assert.True(TopBarRevealRules.ShouldTriggerRevealAfterDwell(true, true, false, ref entered, false, 1350));
        // A drag along the edge restarts the wait.
        Assert.False(TopBarRevealRules.ShouldTriggerRevealAfterDwell(true, true, false, ref entered, true, 1400));
        // Clearing the entry time is how the restart shows: the next call records a fresh one.
        Assert.Null(entered);
    }

    private static readonly PixelRect Screen = new(0, 0, 1920, 1080);
    private static readonly PixelRect Strip = new(0, 0, 1920, 30);

    [Fact]
    public void ShouldReserve_KeepsItsStrip_ButYieldsToANativeTopTaskbar()
    {
        // With the second flag false, a work area already cut at the top makes the rule decline to
        // reserve; with it true the cut is accepted, unless nativeTopEdgeOccupied is set. With the
        // first flag false, no strip is reserved.
        var pushedDown = Screen with { Top = 30 };
        Assert.True(TopBarReserveRules.ShouldReserve(true, false, Screen, Screen));
        Assert.False(TopBarReserveRules.ShouldReserve(true, false, Screen, pushedDown));
        Assert.True(TopBarReserveRules.ShouldReserve(true, true, Screen, pushedDown));
        Assert.False(TopBarReserveRules.ShouldReserve(true, true, Screen, pushedDown, nativeTopEdgeOccupied: true));
        Assert.False(TopBarReserveRules.ShouldReserve(false, true, Screen, Screen));
    }

    [Fact]
    public void ReservedStrip_MustSitAtTheTop_AndBeClearedFromTheWorkArea()
    {
        // The strip counts as anchored only when its top matches the screen's top; the same strip
        // moved to 30..60 fails.
        Assert.True(TopBarReserveRules.IsStripAnchoredAtTop(Strip, Screen));
        Assert.False(TopBarReserveRules.IsStripAnchoredAtTop(Strip with { Top = 30, Bottom = 60 }, Screen));
        // With the work area starting at 30, below the strip, the reservation counts as in place;
        // a work area equal to the screen does not.
        Assert.True(TopBarReserveRules.IsWorkAreaReserved(Screen with { Top = 30 }, Strip));
        Assert.False(TopBarReserveRules.IsWorkAreaReserved(Screen, Strip));
    }

    [Fact]
    public void ComputeNudgedWindowRect_MovesAFillingWindowBelowTheStrip_AndLeavesMaximizedOnes()
    {
        // The four values are left, top, right and bottom, as the with-expressions on Top and
        // Bottom show; the strip runs from 0 to 30 and the work area from 30 to 1040.
        var work = Screen with { Top = 30, Bottom = 1040 };
        var window = new PixelRect(0, 0, 1920, 1040);
        // Moved down by the strip and shortened to end at the work area's bottom.
        Assert.Equal(new PixelRect(0, 30, 1920, 1040),
            TopBarReserveRules.ComputeNudgedWindowRect(window, window, Strip, work, false, false, false, false, false, true));
        // Setting the first flag, which the test name ties to maximized windows, leaves the window
        // where it is.
        Assert.Null(TopBarReserveRules.ComputeNudgedWindowRect(window, window, Strip, work, true, false, false, false, false, true));
        // Within the seam tolerance a window is left where it is.
        var touching = window with { Top = 28 };
        // A top of 28 overlaps the strip by 2 pixels, which is still within the tolerance.
        Assert.Null(TopBarReserveRules.ComputeNudgedWindowRect(touching, touching, Strip, work, false, false, false, false, false, true));
    }

    [Fact]
    public void TopBarPalette_TakesDarkInkOverABrightSampleSeenThroughTheBar()
    {
        var glass = new DockGlass("#33000000", "#33FFFFFF", "#FFFFFFFF");
        // A surface with 0x33 alpha lets enough of the backdrop through that it must be sampled,
        // while an E0 alpha surface needs no sampling.
        Assert.True(BarAdaptiveInkRules.NeedsBackdropSampling(glass.Surface));
        Assert.False(BarAdaptiveInkRules.NeedsBackdropSampling("#E0000000"));
        // White wallpaper through a 20% black bar shows as 0.8 grey; the median of the samples
        // freed of the bar is white again.
        ColorContrastRules.SrgbColor[] observed = [new(0.8, 0.8, 0.8), new(0.8, 0.8, 0.8), new(0.2, 0.2, 0.2)];
        // Each sample is first uncomposited from the surface, which turns the two 0.8 greys back
        // into white, and the representative colour is then picked from the corrected samples.
        var backdrop = BarAdaptiveInkRules.PickRepresentativeBackdropColor(
            observed.Select(color => BarAdaptiveInkRules.UncompositeOverSurface(color, glass.Surface)).ToArray());
        Assert.Equal(new ColorContrastRules.SrgbColor(1, 1, 1), backdrop);
        var palette = BarAdaptiveInkRules.ResolveTopBarPalette(glass, false, backdrop, null);
        Assert.True(palette.UseDarkInk);
        Assert.True(palette.Flyout.UseDarkInk);
        // With no backdrop sample, this glass keeps light ink.
        Assert.False(BarAdaptiveInkRules.ResolveTopBarPalette(glass, false, null, null).UseDarkInk);
    }

    [Fact]
    public void InputMethods_TextServicesGetTipKeysAndTheirOwnNames()
    {
        var clsid = Guid.NewGuid();
        var profile = Guid.NewGuid();
        // A text service's key is tip, the language as four hex digits and both GUIDs in N format;
        // a plain layout's key is hkl, the language and the layout value as eight hex digits.
        Assert.Equal($"tip:0804:{clsid:N}:{profile:N}", TopBarModuleRules.BuildInputMethodKey(true, 0x0804, clsid, profile, 0x08040804));
        Assert.Equal("hkl:0409:04090409", TopBarModuleRules.BuildInputMethodKey(false, 0x0409, clsid, profile, 0x04090409));
        // The name is trimmed and used only when the language in the layout value matches the
        // language given, 0804 in both here.
        Assert.Equal("微软拼音", TopBarModuleRules.ResolveInputMethodDisplayName(" 微软拼音 ", 0x08040804, null, 0x0804));
        // A service of another language than the layout is not named after it.
        Assert.Null(TopBarModuleRules.ResolveInputMethodDisplayName("微软拼音", 0x04090409, null, 0x0804));
        var idle = new TopBarInputMethodOption("tip:0804:a:b", "微软拼音", "", 0x0804, true, false, 0x08040804, clsid, profile);
        // The two options differ only in the case of their keys and the active flag. Normalizing
        // merges them into one that stays active, and fills the empty language tag as 中 for
        // 0x0804.
        var options = TopBarModuleRules.NormalizeInputMethodOptions([idle, idle with { Key = "TIP:0804:A:B", IsActive = true }]);
        Assert.True(Assert.Single(options).IsActive);
        Assert.Equal("中", options[0].LanguageTag);
    }

    [Theory]
    [InlineData(TopBarPowerMode.BestPowerEfficiency, "最佳能效")]
    [InlineData(TopBarPowerMode.BestPerformance, "最佳性能")]
    [InlineData(TopBarPowerMode.Unknown, "平衡")]
    public void PowerModeLabel_NamesTheMode(TopBarPowerMode mode, string expected)
        => Assert.Equal(expected, TopBarControlRules.PowerModeLabel(mode));
}
