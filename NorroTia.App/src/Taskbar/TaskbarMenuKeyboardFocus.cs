using System.Windows.Automation;

namespace NorroTia.App.Taskbar;

// When the taskbar still holds keyboard focus while its menu is open, move focus to the
// first menu item so keyboard input reaches the menu.
internal static class TaskbarMenuKeyboardFocus
{
    private const string TaskbarClass = "Shell_TrayWnd";
    private const string MenuItemClass = "MenuFlyoutItem";
    /// <summary>
    /// Acts only when the focused element is the taskbar itself, so focus is never taken from
    /// anything else.
    /// </summary>
    internal static void Repair(nint popup)
    {
        try
        {
            if (AutomationElement.FocusedElement?.Current.ClassName != TaskbarClass) return;
            // Focuses only the first XAML menu item found among the popup's descendants; with no
            // match, nothing changes.
            AutomationElement.FromHandle(popup).FindFirst(TreeScope.Descendants,
                new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.MenuItem),
                    new PropertyCondition(AutomationElement.ClassNameProperty, MenuItemClass)))?.SetFocus();
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException or
            System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // The popup or item may close between discovery and focus. The mouse remains usable.
        }
    }
}
