/*
 * Pins TaskbarFullHideRules. UnavailableReason names why full hide is unavailable, or returns null
 * when every need is met. Decide maps foreground kind, panel session, reveal, time in foreground,
 * pointer on the bar and an open menu to three answers: whether the bar shows, whether a panel
 * session continues, and whether one just ended.
 */
using NorroTia.Core.Taskbar;

namespace NorroTia.Core.Tests;

public class TaskbarFullHideRulesTests
{
    /// <summary>
    /// Needs are checked in the order top bar on, tray module on, system support, top bar present,
    /// and the first false one picks the text.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, null)]
    [InlineData(false, false, false, false, "开启顶部信息条后可用。")] // only the first unmet need is named
    [InlineData(true, false, true, true, "开启顶部信息条的托盘模块后可用。")]
    [InlineData(true, true, false, false, "此系统不支持冰蓝托盘面板。")]
    [InlineData(true, true, true, false, "当前没有可用的顶部信息条。")]
    public void UnavailableReason_NamesTheFirstUnmetRequirement(
        bool topBarOn, bool trayOn, bool supported, bool hasTopBar, string? expected)
        => Assert.Equal(expected, TaskbarFullHideRules.UnavailableReason(topBarOn, trayOn, supported, hasTopBar));

    /// <summary>
    /// Outside a session, the bar shows for a reveal, a panel, or a taskbar menu. Within one, a
    /// popup keeps it at 5000 ms, the taskbar keeps it below 600 ms, and at 600 ms only with the
    /// pointer on it. Otherwise, or on an ordinary window, the session ends.
    /// </summary>
    [Theory]
    // foreground, panel session, revealing, ms in foreground, pointer over bar, menu open -> show, session, ended
    [InlineData(TaskbarFullHideForeground.Ordinary, false, false, 0, false, false, false, false, false)]
    [InlineData(TaskbarFullHideForeground.Ordinary, false, true, 0, false, false, true, true, false)] // reveal
    [InlineData(TaskbarFullHideForeground.Panel, false, false, 0, false, false, true, true, false)]
    [InlineData(TaskbarFullHideForeground.Taskbar, false, false, 0, false, true, true, true, false)] // taskbar menu
    [InlineData(TaskbarFullHideForeground.Taskbar, false, false, 0, false, false, false, false, false)]
    [InlineData(TaskbarFullHideForeground.Popup, true, false, 5000, false, false, true, true, false)]
    [InlineData(TaskbarFullHideForeground.Taskbar, true, false, 599, false, false, true, true, false)]
    [InlineData(TaskbarFullHideForeground.Taskbar, true, false, 600, true, false, true, true, false)] // pointer on bar
    [InlineData(TaskbarFullHideForeground.Taskbar, true, false, 600, false, false, false, false, true)]
    [InlineData(TaskbarFullHideForeground.Ordinary, true, false, 0, false, false, false, false, true)]
    public void Decide_KeepsTheBarWhileAPanelSessionLastsAndEndsItOnLeaving(
        TaskbarFullHideForeground foreground, bool session, bool revealing, long foregroundMs, bool pointerOverBar,
        bool menuOpen, bool show, bool panelSession, bool ended)
        => Assert.Equal(new TaskbarFullHideDecision(show, panelSession, ended),
            TaskbarFullHideRules.Decide(foreground, session, revealing, foregroundMs, pointerOverBar, menuOpen));
}
