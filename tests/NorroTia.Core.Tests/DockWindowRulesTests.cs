/*
 * Exercises the dock's window and shell rules: grouping windows into items, what a file drop does,
 * start-menu and smart-hide decisions, motion geometry, app-bar notifications, activation and
 * adaptive ink sampling. All are static calls except the work-area check, which keeps state, so
 * its calls run in a fixed order.
 */
using NorroTia.Core.Dock;

namespace NorroTia.Core.Tests;

public class DockWindowRulesTests
{
    private static readonly string Root = Path.GetPathRoot(Path.GetTempPath())!;
    private static readonly string Editor = Path.Combine(Root, "Tools", "Editor.exe");

    private static TrackedWindow Window(nint handle, string exe, string appId = "")
        => new(handle, 10, "title", appId, exe, false, false);

    [Fact]
    public void Group_JoinsWindowsOfOneProgramInFirstSeenOrder()
    {
        // Windows group by executable under an "exe:" key, or by app id under "aumid:" when no
        // executable is known. A group's name is its file name without the extension.
        var groups = WindowGrouping.Group([Window(1, Editor), Window(2, "", "Contoso.Mail"), Window(3, Editor)]);

        Assert.Equal(["exe:" + Editor, "aumid:Contoso.Mail"], groups.Select(group => group.Key));
        Assert.Equal([(nint)1, 3], groups[0].Windows.Select(window => window.Handle));
        Assert.Equal("Editor", groups[0].DisplayName);
    }

    [Fact]
    public void Group_LeavesOutWindowsWithoutAppOrProgram()
    {
        Assert.Empty(WindowGrouping.Group([Window(1, "")]));
    }

    [Fact]
    public void DropAction_PinsProgramsAndOpensDocumentsWithTheItem()
    {
        Assert.Equal(DockFileDropAction.PinToDock, DockFileDropRules.ResolveDropAction(["a.exe", "b.LNK"], null));
        // A single non-program in the list switches the action to opening with the item's program,
        // even with an .exe beside it.
        Assert.Equal(DockFileDropAction.OpenWithApp, DockFileDropRules.ResolveDropAction(["a.txt", "b.exe"], Editor));
    }

    [Fact]
    public void DropAction_NothingWithoutAProgramThatOpensFiles()
    {
        Assert.Equal(DockFileDropAction.None, DockFileDropRules.ResolveDropAction([], Editor));
        Assert.Equal(DockFileDropAction.None, DockFileDropRules.ResolveDropAction(["a.txt"], null));
        Assert.Equal(DockFileDropAction.None,
            DockFileDropRules.ResolveDropAction(["a.txt"], Path.Combine(Root, "Windows", "ApplicationFrameHost.exe")));
    }

    [Fact]
    public void StartMenuBlockedMessage_NamesTheElevatedTaskbarFirst()
    {
        // With both flags set the Explorer message wins, so the first flag is checked before the
        // second.
        Assert.Contains("资源管理器", WindowActivationRules.FormatStartMenuBlockedMessage(true, true));
        Assert.Contains("前台是管理员程序", WindowActivationRules.FormatStartMenuBlockedMessage(false, true));
        Assert.Contains("稍后重试", WindowActivationRules.FormatStartMenuBlockedMessage(false, false));
    }

    [Fact]
    public void SmartHide_MenusAndDialogsAreTransientButMaximizedAppWindowsAreNot()
    {
        // #32768 is the Win32 menu class and #32770 the dialog class. The dialog counts as
        // transient only while the second argument is false.
        Assert.True(DockVacateRules.IsTransientPopupForSmartHide("#32768", true, false, false, true, true));
        Assert.True(DockVacateRules.IsTransientPopupForSmartHide("#32770", false, false, false, true, false));
        Assert.False(DockVacateRules.IsTransientPopupForSmartHide("#32770", true, false, false, true, false));
        Assert.False(DockVacateRules.IsTransientPopupForSmartHide("Chrome_WidgetWin_1", false, true, false, true, false));
    }

    [Fact]
    public void HandleTravel_SpansDockAndHandleInTheDocksUnits()
    {
        var dock = new PixelRect(100, 900, 700, 1000);
        var handle = new PixelRect(1500, 1060, 1584, 1080);

        Assert.Equal(new PixelRect(100, 900, 1584, 1080), DockMorphMotion.TravelBounds(dock, handle));
        // Screen points are made dock-relative and divided by the scale: (1300 - 100) / 1.5 = 800
        // and (1050 - 900) / 1.5 = 100. A scale of 0 is treated as 1, giving 1200, 150.
        Assert.Equal((800d, 100d), DockMorphMotion.ToElementPoint(1300, 1050, dock, 1.5));
        Assert.Equal((1200d, 150d), DockMorphMotion.ToElementPoint(1300, 1050, dock, 0));
        Assert.True(DockMorphMotion.IsTravelEnabled(Models.MotionLevel.Standard));
        Assert.False(DockMorphMotion.IsTravelEnabled(Models.MotionLevel.Reduced));
    }

    [Fact]
    public void AppBar_NotifiesOnlyOwnMovesOfARegisteredBar()
    {
        // 0x0001, 0x0002 and 0x0010 are SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE. Adding
        // SWP_SHOWWINDOW (0x0040) makes the call more than a z-order change.
        Assert.True(AppBarPositionGuard.IsZOrderOnlyWindowPosFlags(0x0001 | 0x0002 | 0x0010));
        Assert.False(AppBarPositionGuard.IsZOrderOnlyWindowPosFlags(0x0001 | 0x0002 | 0x0040));
        Assert.True(AppBarPositionGuard.ShouldNotifyWindowPosChanged(true, false, false, false));
        Assert.False(AppBarPositionGuard.ShouldNotifyWindowPosChanged(true, true, false, false));
        Assert.False(AppBarPositionGuard.ShouldNotifyWindowPosChanged(false, false, false, false));
    }

    [Fact]
    public void WorkAreaCheck_ResubmitsOnceForEachDisagreeingEdge()
    {
        var check = new AppBarWorkAreaCheck();

        // The same disagreement triggers only one resubmit. Once the edges agree, a later
        // disagreement is resubmitted again.
        Assert.True(check.NeedsResubmit(1080, 1006));
        Assert.False(check.NeedsResubmit(1080, 1006));
        Assert.False(check.NeedsResubmit(1006, 1006));
        Assert.True(check.NeedsResubmit(1080, 1006));
    }

    [Fact]
    public void MagnificationSmoothing_ReducedSettlesSoonerAndOffJumps()
    {
        Assert.True(DockMagnificationRules.SmoothingRatePerSecond(Models.MotionLevel.Reduced)
            > DockMagnificationRules.SmoothingRatePerSecond(Models.MotionLevel.Standard));
        Assert.Equal(double.PositiveInfinity, DockMagnificationRules.SmoothingRatePerSecond(Models.MotionLevel.Off));
    }

    [Fact]
    public void RepresentativeWindow_IsTheOwnersLastActivePopupWhileItIsEligible()
    {
        var popups = new Dictionary<nint, nint> { [1] = 2, [2] = 3 };
        nint LastPopup(nint window) => popups.GetValueOrDefault(window);

        // GetValueOrDefault gives 0 when a window has no popup, which ends the chain 1, 2, 3.
        // Window 3 is returned when eligible even though 2 is not, and the owner 1 is returned
        // otherwise.
        Assert.Equal(3, WindowActivationRules.ResolveRepresentativeWindow(1, LastPopup, window => window != 2));
        Assert.Equal(1, WindowActivationRules.ResolveRepresentativeWindow(1, LastPopup, window => window == 1));
        Assert.Equal(1, WindowActivationRules.ResolveRepresentativeWindow(1, LastPopup, _ => false));
    }

    [Fact]
    public void InkSampleStrip_LiesJustOutsideTheDockOnItsScreen()
    {
        var monitor = new PixelRect(0, 0, 1920, 1080);

        // Strips are x, y, width, height. A bottom dock with room below samples a 1 px row 3 px
        // under it (1060 + 3 = 1063) across its 700 px width. A dock flush with the screen edge
        // instead samples a column 3 px to its left (600 - 3 = 597), inset 4 px top and bottom (80
        // - 8 = 72).
        Assert.Equal(new Models.BackdropSampleStrip(600, 1063, 700, 1),
            Models.BarAdaptiveInkRules.ComputeDockSampleStrip(new PixelRect(600, 980, 1300, 1060), monitor, DockEdge.Bottom));
        Assert.Equal(new Models.BackdropSampleStrip(597, 1004, 1, 72),
            Models.BarAdaptiveInkRules.ComputeDockSampleStrip(new PixelRect(600, 1000, 1300, 1080), monitor, DockEdge.Bottom));
        // A left dock at x 4 samples column 1, again 3 px outside, over its full 500 px height.
        Assert.Equal(new Models.BackdropSampleStrip(1, 300, 1, 500),
            Models.BarAdaptiveInkRules.ComputeDockSampleStrip(new PixelRect(4, 300, 78, 800), monitor, DockEdge.Left));
    }

    [Fact]
    public void InkBackdrop_IsSampledOnlyBehindClearGlassAndTakesTheMedianByLuminance()
    {
        var dark = new Models.ColorContrastRules.SrgbColor(0.1, 0.1, 0.1, 1);
        var mid = new Models.ColorContrastRules.SrgbColor(0.5, 0.5, 0.5, 0.4);
        var light = new Models.ColorContrastRules.SrgbColor(0.9, 0.9, 0.9, 1);

        Assert.True(Models.BarAdaptiveInkRules.NeedsBackdropSampling("#40FFFFFF"));
        Assert.False(Models.BarAdaptiveInkRules.NeedsBackdropSampling("#E0FFFFFF"));
        // Sorted by luminance, the middle of light, dark and mid is mid, and it is returned
        // opaque. An empty sample gives null.
        Assert.Equal(mid with { A = 1 }, Models.BarAdaptiveInkRules.PickRepresentativeBackdropColor([light, dark, mid]));
        Assert.Null(Models.BarAdaptiveInkRules.PickRepresentativeBackdropColor([]));
    }
}
