using System.Windows;

namespace NorroTia.App.Tray;

/// <summary>
/// Where a tray icon's context menu should appear: the panel button's screen bounds in device
/// pixels, the device scale of that button (1.5 at 150%), and whether the menu opens above it.
/// </summary>
internal sealed record TrayMenuAnchor(Rect Bounds, double Dpi, bool PreferAbove);
