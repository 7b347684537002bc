/*
 * Enum naming kinds of system shell surface, with None for no match.
 */
#nullable enable

namespace NorroTia.Core.Dock;

public enum SystemSurfaceKind
{
    None,
    Taskbar,
    TaskbarPopup,
    GlobalSystemMenu,
}
