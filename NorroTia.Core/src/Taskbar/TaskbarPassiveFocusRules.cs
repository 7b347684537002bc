/*
 * Decides whether focus should go back to the desktop after a window is minimized while an
 * auto-hiding taskbar holds the foreground. The methods are pure and keep no shared state.
 * IsPointerNearTaskbarOrEdge yields the kind of value held in the input's PointerInTaskbarOrEdge
 * flag.
 */
namespace NorroTia.Core.Taskbar;

public readonly record struct TaskbarPassiveFocusInput(
    bool IsTaskbarForeground,
    bool AutoHideEnabled,
    long ElapsedSinceMinimizeMs,
    bool MinimizedWindowStillIconic,
    bool HasNewUserInput,
    bool HasVisibleApplicationWindow,
    bool PointerInTaskbarOrEdge,
    bool AnyModifierHeld,
    bool AnyMouseButtonDown,
    bool HasAttentionFlash,
    bool SystemPopupOpen);

public static class TaskbarPassiveFocusRules
{
    /// <summary>
    /// The bound is inclusive: 450 ms passes and 451 ms fails.
    /// </summary>
    public const long MinimizeGraceWindowMs = 450;

    public static bool ShouldRecordMinimize(
        bool isTaskbarOrShellWindow,
        bool pointerInTaskbar)
    {
        // A minimize counts only when it neither comes from the taskbar or shell nor happens with
        // the pointer on the taskbar.
        return !isTaskbarOrShellWindow && !pointerInTaskbar;
    }

    public static bool ShouldRestoreDesktopFocus(TaskbarPassiveFocusInput input)
    {
        // Every condition must hold, so any one of these vetoes the restore: new input, a visible
        // app window, a held key or button, a flash, a popup, or a negative elapsed time.
        return input.IsTaskbarForeground
            && input.AutoHideEnabled
            && input.MinimizedWindowStillIconic
            && !input.HasNewUserInput
            && !input.HasVisibleApplicationWindow
            && input.ElapsedSinceMinimizeMs >= 0
            && input.ElapsedSinceMinimizeMs <= MinimizeGraceWindowMs
            && !input.PointerInTaskbarOrEdge
            && !input.AnyModifierHeld
            && !input.AnyMouseButtonDown
            && !input.HasAttentionFlash
            && !input.SystemPopupOpen;
    }

    public static bool IsPointerNearTaskbarOrEdge(
        int cursorX,
        int cursorY,
        Dock.PixelRect taskbarBounds,
        Dock.PixelRect monitorBounds,
        Dock.DockEdge taskbarEdge,
        int edgeTolerancePixels = 16)
    {
        // The taskbar test is half-open: Right and Bottom themselves are outside.
        if (taskbarBounds.HasArea
            && cursorX >= taskbarBounds.Left
            && cursorX < taskbarBounds.Right
            && cursorY >= taskbarBounds.Top
            && cursorY < taskbarBounds.Bottom)
        {
            return true;
        }

        if (!monitorBounds.HasArea)
        {
            return false;
        }

        // The tolerance is at least 2. For example, 0 becomes 2, so a Top edge with monitor Top 0
        // matches Y 0 and 1.
        var tolerance = Math.Max(2, edgeTolerancePixels);
        // The default arm handles Bottom and any other edge value.
        return taskbarEdge switch
        {
            Dock.DockEdge.Top => cursorX >= monitorBounds.Left
                && cursorX < monitorBounds.Right
                && cursorY >= monitorBounds.Top
                && cursorY < monitorBounds.Top + tolerance,
            Dock.DockEdge.Left => cursorY >= monitorBounds.Top
                && cursorY < monitorBounds.Bottom
                && cursorX >= monitorBounds.Left
                && cursorX < monitorBounds.Left + tolerance,
            Dock.DockEdge.Right => cursorY >= monitorBounds.Top
                && cursorY < monitorBounds.Bottom
                && cursorX >= monitorBounds.Right - tolerance
                && cursorX < monitorBounds.Right,
            _ => cursorX >= monitorBounds.Left
                && cursorX < monitorBounds.Right
                && cursorY >= monitorBounds.Bottom - tolerance
                && cursorY < monitorBounds.Bottom
        };
    }
}
