/*
 * Turns a saved checkpoint and the current auto-hide state into a plan that says which taskbar
 * changes to undo.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Taskbar;

public sealed record TaskbarRestorePlan(
    bool ResetTransparency,
    bool? SetAutoHide,
    bool ResetSystemTransparency);

public static class TaskbarRecovery
{
    public static TaskbarRestorePlan Plan(TaskbarCheckpoint checkpoint, bool currentAutoHide)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        // Turns auto-hide off only if it was applied, is on now and was off originally; otherwise
        // null leaves it untouched.
        bool? autoHide = checkpoint.AutoHideApplied && currentAutoHide && !checkpoint.OriginalAutoHide
            ? false
            : null;
        // System transparency is reset only when the saved original compares equal to false.
        return new TaskbarRestorePlan(checkpoint.TransparencyApplied, autoHide, checkpoint.OriginalSystemTransparency == false);
    }
}
