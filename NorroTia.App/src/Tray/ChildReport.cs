/*
 * Immutable record of one child window's handle, class, visibility, first children, accessible
 * child count and error text.
 */
namespace NorroTia.App.Tray;

internal sealed record ChildReport(
    string Handle,
    string Class,
    bool Visible,
    string[] RawFirstChildren,
    int? AccessibleChildren,
    string Error);
