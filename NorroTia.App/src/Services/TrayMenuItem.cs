/*
 * Holds a tray menu entry's text, visibility and separator flag; PerformClick runs the click
 * action given at construction.
 */
namespace NorroTia.App.Services;

/// <summary>
/// A notification-area menu item.
/// </summary>
internal sealed class TrayMenuItem(string text, Action click, bool isSeparator = false)
{
    public bool Visible { get; set; } = true;
    public string Text { get; set; } = text;
    internal bool IsSeparator { get; } = isSeparator;
    public void PerformClick() => click?.Invoke();
}
