/*
 * Decides when the optional taskbar-hiding mode may run, classifies the foreground window, and
 * turns that class plus pointer, timing and menu state into a show, keep-session or end-session
 * decision. Classify feeds Decide, and the Session ended flag of its result can feed
 * ShouldReleaseFocus. The journal records identify the host and explorer processes by PID plus
 * start time. Parse only accepts a journal whose every field is in range.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Dock;

namespace NorroTia.Core.Taskbar;

/// <summary>
/// Rules for the optional taskbar-hiding mode: availability, foreground classification and visibility decisions.
/// </summary>
public static class TaskbarFullHideRules
{
    /// <summary>
    /// Checks run in a fixed order, so the first missing prerequisite's message wins. Null is
    /// returned only when all four conditions hold.
    /// </summary>
    public static string? UnavailableReason(bool topBarOn, bool trayOn, bool supported, bool hasTopBar)
    {
        if (!topBarOn)
            return "开启顶部信息条后可用。";
        if (!trayOn)
            return "开启顶部信息条的托盘模块后可用。";
        if (!supported)
            return "此系统不支持冰蓝托盘面板。";
        return hasTopBar ? null : "当前没有可用的顶部信息条。";
    }

    public static TaskbarFullHideForeground Classify(string name, string process)
    {
        // A null process yields Unknown instead of reaching the shell classifier.
        if (name.Length == 0 || process is null)
            return TaskbarFullHideForeground.Unknown;
        // Taskbar popups split in two: the overflow, notify-icon overflow and quick-link classes
        // count as Panel, and any other popup class stays Popup.
        return ShellSurfaceWindows.ClassifySystemMenu(name, process) switch
        {
            SystemSurfaceKind.Taskbar => TaskbarFullHideForeground.Taskbar,
            SystemSurfaceKind.TaskbarPopup => name is ShellSurfaceWindows.OverflowXamlClass or ShellSurfaceWindows.NotifyIconOverflowClass or ShellSurfaceWindows.QuickLinkMenuClass
                ? TaskbarFullHideForeground.Panel
                : TaskbarFullHideForeground.Popup,
            SystemSurfaceKind.GlobalSystemMenu => TaskbarFullHideForeground.Panel,
            _ => TaskbarFullHideForeground.Ordinary
        };
    }

    public static TaskbarFullHideDecision Decide(
        TaskbarFullHideForeground foreground,
        bool panelSession,
        bool revealing,
        long foregroundMs,
        bool pointerOverBar,
        bool taskbarMenuOpen = false)
    {
        // Reveal and panel foregrounds come first, so they show the bar even without a panel
        // session.
        if (revealing || foreground == TaskbarFullHideForeground.Panel)
            return new(true, true, false);
        if (taskbarMenuOpen && foreground is TaskbarFullHideForeground.Taskbar or TaskbarFullHideForeground.Unknown or TaskbarFullHideForeground.Popup)
            return new(true, true, false);
        // Without a session, anything not caught above returns default, with all three flags
        // false.
        if (!panelSession)
            return default;
        // The taskbar keeps the session only briefly. For example, a Taskbar foreground at 750 ms
        // with the pointer off the bar gives (false, false, true), while the same case at 300 ms
        // falls through to (true, true, false).
        if (foreground == TaskbarFullHideForeground.Taskbar && foregroundMs >= 600 && !pointerOverBar)
            return new(false, false, true);
        // Ordinary foregrounds end the session.
        return foreground is TaskbarFullHideForeground.Unknown or TaskbarFullHideForeground.Taskbar or TaskbarFullHideForeground.Popup
            ? new(true, true, false)
            : new(false, false, true);
    }

    /// <summary>
    /// A null sinceMinimizeMs skips the grace-window test. A held modifier only blocks the
    /// session-ended case, not the initial or minimize cases.
    /// </summary>
    public static bool ShouldReleaseFocus(bool initial, bool sessionEnded, long? sinceMinimizeMs, bool modifierHeld) =>
        initial || (sinceMinimizeMs is >= 0 and <= TaskbarPassiveFocusRules.MinimizeGraceWindowMs) || (sessionEnded && !modifierHeld);

    /// <summary>
    /// A visibility change is allowed only when the requested state matches whether input is
    /// enabled.
    /// </summary>
    public static bool CanChangeVisibility(bool show, bool inputEnabled) => show == inputEnabled;
}

public readonly record struct TaskbarFullHideDecision(bool Show, bool PanelSession, bool SessionEnded);

/*
 * Explorer/taskbar identity and host-owned journal schema.  Process is identified by PID
 * plus creation time because PIDs are reusable.
 * https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-getprocesstimes
 * https://learn.microsoft.com/en-us/windows/win32/shell/appbar-methods#recovering-from-explorer-crashes
 */
public sealed record TaskbarFullHideJournal(
    int SchemaVersion,
    Guid RunId,
    int HostPid,
    long HostStartedUtcTicks,
    [property: JsonRequired] int OriginalAppBarFlags,
    TaskbarFullHideShell? Shell = null)
{
    /// <summary>
    /// Parse rejects any other version, so a journal from a different schema version reads as null.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A new run owned by the current process, with a fresh run id. Its shell and original appbar
    /// flags are not bound yet (Shell is null); the host fills them in from the live taskbar
    /// before it writes the journal.
    /// </summary>
    public static TaskbarFullHideJournal Create()
    {
        // The process handle is disposed after its id and start time are read.
        using var host = System.Diagnostics.Process.GetCurrentProcess();
        return new TaskbarFullHideJournal(
            CurrentSchemaVersion, Guid.NewGuid(), host.Id, host.StartTime.ToUniversalTime().Ticks, 0);
    }

    public static TaskbarFullHideJournal? Parse(string json)
    {
        try
        {
            var j = JsonSerializer.Deserialize<TaskbarFullHideJournal>(json);
            // If the JSON is the literal null, Deserialize returns null and this pattern fails, so
            // the result is null.
            return j is
            {
                SchemaVersion: CurrentSchemaVersion,
                HostPid: > 0,
                HostStartedUtcTicks: > 0 and <= 3_155_378_975_999_999_999L,
                OriginalAppBarFlags: >= 0 and <= 3
            } && j.RunId != Guid.Empty && (j.Shell is null || j.Shell is
            {
                ExplorerPid: > 0,
                ExplorerStartedUtcTicks: > 0 and <= 3_155_378_975_999_999_999L,
                TaskbarHandles.Length: > 0
            } && j.Shell.TaskbarHandles.All(handle => handle != 0))
                ? j
                : null;
        }
        catch (JsonException)
        {
            // A missing OriginalAppBarFlags property makes the deserializer throw, which lands
            // here as well.
            return null;
        }
    }
}

public sealed record TaskbarFullHideShell(
    uint ExplorerPid,
    long ExplorerStartedUtcTicks,
    long[] TaskbarHandles);
