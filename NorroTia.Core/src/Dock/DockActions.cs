/*
 * Enums for dock decisions: what a click or a file drop does, an item's state, and how a tray
 * reveal is served.
 */
#nullable enable
namespace NorroTia.Core.Dock;

public enum DockClickAction
{
    MinimizeForeground,
    Activate,
    RestoreAndActivate,
}

public enum DockFileDropAction
{
    None,
    PinToDock,
    OpenWithApp,
}

public enum DockItemState
{
    Pinned,
    Running,
    Active,
}

public enum TrayRevealAction
{
    LaunchNewProcess,
    SendGlobalHotkey,
    NotifyMultiInstanceInTray,
    NotifyHotkeyUnavailable,
    NotifyTargetUnavailable,
    NotifyTrayInstanceChoiceRequired,
}
