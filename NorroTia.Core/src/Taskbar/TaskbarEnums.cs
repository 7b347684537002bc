namespace NorroTia.Core.Taskbar;

/// <summary>
/// What the foreground window is while the taskbar is fully hidden. The first five come from
/// TaskbarFullHideRules.Classify; the rest are roles the App's controller reports.
/// </summary>
public enum TaskbarFullHideForeground
{
    Unknown = 0,
    Ordinary,
    Taskbar,
    Panel,
    Popup,
    NativeShell,
    OurPanel,
    TaskbarMenu
}
