namespace NorroTia.Core.Taskbar;

/// <summary>
/// What NorroTia changed on the taskbar and the original values, so a restart can undo it.
/// OriginalSystemTransparency is null when it was never read.
/// </summary>
public sealed record TaskbarCheckpoint(
    bool TransparencyApplied,
    bool AutoHideApplied,
    bool OriginalAutoHide,
    bool? OriginalSystemTransparency);
