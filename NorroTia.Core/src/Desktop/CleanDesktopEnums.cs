/*
 * Enums naming the phases of clean-desktop mode and its startup plans.
 */
#nullable enable

namespace NorroTia.Core.Desktop;

public enum CleanDesktopPhase
{
    Prepared,
    Applied,
    Restoring,
}

public enum CleanDesktopStartupPlan
{
    KeepHidden,
    HidePreservingCheckpoint,
}
