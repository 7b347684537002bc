/*
 * Covers the taskbar mode rules on one 1920 by 1080 monitor. They include the bottom strip watched
 * for edge reveal, recognising a bottom taskbar on the monitor and whether it is expanded, and the
 * restore plan from a checkpoint. They also include when a mode is reapplied, the failure breaker,
 * and when focus returns to the desktop after a minimize. Rects are left, top, right, bottom in
 * pixels, and only the breaker keeps state across calls.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Taskbar;

namespace NorroTia.Core.Tests;

public class TaskbarModeRulesTests
{
    private static readonly PixelRect Monitor = new(0, 0, 1920, 1080);

    [Fact]
    public void StripForMode_LeavesTheCornersOpenOrCoversTheWholeEdge()
    {
        // 15% of 1920 is 288, more than 160 DIP at 144 dpi (240); the collapsed bar shows 2 rows.
        Assert.Equal(new PixelRect(288, 1078, 1632, 1080),
            TaskbarCornerRules.StripForMode(Monitor, 144, TaskbarEdgeRevealMode.CornersOnly, 2));
        // A thicker collapsed bar is capped at 8 rows.
        Assert.Equal(new PixelRect(0, 1072, 1920, 1080),
            TaskbarCornerRules.StripForMode(Monitor, 96, TaskbarEdgeRevealMode.Disabled, 12));
        // Too narrow for both corners: no strip at all.
        Assert.Null(TaskbarCornerRules.StripForMode(new PixelRect(0, 0, 300, 600), 96, TaskbarEdgeRevealMode.CornersOnly));
    }

    /// <summary>
    /// Only a bar along this monitor's bottom edge and inside its horizontal span counts as on the
    /// monitor. Against the 96 dpi middle strip, the 48 px bar reads as expanded while 2 or 8 rows
    /// do not.
    /// </summary>
    [Theory]
    [InlineData(0, 1078, 1920, 1080, true, false)] // collapsed auto-hide bar
    [InlineData(0, 1032, 1920, 1080, true, true)] // expanded bar
    [InlineData(0, 1072, 1920, 1080, true, false)] // 8 rows still count as collapsed
    [InlineData(0, 0, 1920, 48, false, false)] // top taskbar
    [InlineData(0, 0, 48, 1080, false, false)] // left taskbar
    [InlineData(1920, 1032, 3840, 1080, false, false)] // the other monitor's bar
    public void BottomTaskbar_IsFoundOnItsMonitorAndSeenExpanded(
        int left, int top, int right, int bottom, bool onMonitor, bool expanded)
    {
        var bar = new PixelRect(left, top, right, bottom);
        Assert.Equal(onMonitor, TaskbarCornerRules.IsBottomTaskbarOnMonitor(bar, Monitor));
        var strip = TaskbarCornerRules.MiddleStrip(Monitor, 96);
        Assert.Equal(expanded, TaskbarCornerRules.IsBottomTaskbarExpanded(bar, strip));
    }

    /// <summary>
    /// Transparency and system transparency are reset only in the first row. Auto-hide is set back
    /// to its original off only when the checkpoint turned it on and it is still on; otherwise
    /// setAutoHide stays null.
    /// </summary>
    [Theory]
    // applied transparency, applied auto-hide, original auto-hide, original system transparency, auto-hide now
    [InlineData(true, true, false, false, true, true, false, true)] // all of it undone
    [InlineData(false, true, false, null, false, false, null, false)] // auto-hide already off
    [InlineData(false, true, true, true, true, false, null, false)] // auto-hide was the user's own
    [InlineData(false, false, false, null, true, false, null, false)] // auto-hide not ours
    public void Plan_UndoesOnlyWhatTheCheckpointApplied(
        bool transparency, bool autoHide, bool originalAutoHide, bool? originalSystemTransparency, bool autoHideNow,
        bool resetTransparency, bool? setAutoHide, bool resetSystemTransparency)
        => Assert.Equal(new TaskbarRestorePlan(resetTransparency, setAutoHide, resetSystemTransparency),
            TaskbarRecovery.Plan(new TaskbarCheckpoint(transparency, autoHide, originalAutoHide, originalSystemTransparency), autoHideNow));

    /// <summary>
    /// A null or empty problem with the same mode needs nothing, while any problem text or a
    /// different requested mode forces a reapply.
    /// </summary>
    [Theory]
    [InlineData(TaskbarMode.Transparent, TaskbarMode.Transparent, null, false)]
    [InlineData(TaskbarMode.Transparent, TaskbarMode.Transparent, "", false)]
    [InlineData(TaskbarMode.Transparent, TaskbarMode.Transparent, "资源管理器已重启", true)]
    [InlineData(TaskbarMode.Native, TaskbarMode.AutoHide, null, true)]
    public void NeedsModeReapply_OnAProblemOrAnotherMode(TaskbarMode active, TaskbarMode requested, string? problem, bool expected)
        => Assert.Equal(expected, TaskbarCornerRules.NeedsModeReapply(active, requested, problem));

    [Fact]
    public void FailureBreaker_TripsOnTheThirdFailureInARowAndASuccessResetsIt()
    {
        // Failures count in a row; the third one reports tripping, and a success leaves the
        // breaker untripped.
        var breaker = new TaskbarFailureBreaker();
        Assert.False(breaker.RecordFailure());
        Assert.False(breaker.RecordFailure());
        Assert.True(breaker.RecordFailure());
        breaker.RecordSuccess();
        Assert.False(breaker.IsTripped);
    }

    /// <summary>
    /// A baseline where every condition for restoring desktop focus holds; each assertion below
    /// changes one member with a with-expression.
    /// </summary>
    private static readonly TaskbarPassiveFocusInput QuietMinimize = new(
        IsTaskbarForeground: true, AutoHideEnabled: true, ElapsedSinceMinimizeMs: 120, MinimizedWindowStillIconic: true,
        HasNewUserInput: false, HasVisibleApplicationWindow: false, PointerInTaskbarOrEdge: false, AnyModifierHeld: false,
        AnyMouseButtonDown: false, HasAttentionFlash: false, SystemPopupOpen: false);

    [Fact]
    public void ShouldRestoreDesktopFocus_OnlyForAQuietLastMinimizeWithinTheGrace()
    {
        Assert.True(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize));
        // The grace ends at 450 ms inclusive: 450 passes and 451 fails.
        Assert.True(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { ElapsedSinceMinimizeMs = 450 }));
        Assert.False(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { ElapsedSinceMinimizeMs = 451 }));
        Assert.False(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { HasVisibleApplicationWindow = true }));
        Assert.False(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { HasNewUserInput = true }));
        Assert.False(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { HasAttentionFlash = true }));
        Assert.False(TaskbarPassiveFocusRules.ShouldRestoreDesktopFocus(QuietMinimize with { AutoHideEnabled = false }));
        // With the pointer in the taskbar, minimizing a window that is neither taskbar nor shell
        // is not recorded.
        Assert.False(TaskbarPassiveFocusRules.ShouldRecordMinimize(isTaskbarOrShellWindow: false, pointerInTaskbar: true));
    }

    /// <summary>
    /// The bar covers rows 1078 to 1080, and the band reaches 16 px up from the bottom edge, so
    /// 1064 = 1080 - 16 counts and 1063 does not.
    /// </summary>
    [Theory]
    [InlineData(960, 1079, true)] // on the collapsed bar
    [InlineData(960, 1064, true)] // within 16 px of the bottom edge
    [InlineData(960, 1063, false)]
    [InlineData(960, 0, false)]
    public void IsPointerNearTaskbarOrEdge_CountsTheBarAndTheBandAlongItsEdge(int x, int y, bool expected)
        => Assert.Equal(expected, TaskbarPassiveFocusRules.IsPointerNearTaskbarOrEdge(
            x, y, new PixelRect(0, 1078, 1920, 1080), Monitor, DockEdge.Bottom));
}
