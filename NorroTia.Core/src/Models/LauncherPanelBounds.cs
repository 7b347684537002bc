/*
 * Carries the panel size in DIPs and its screen rectangle in pixels.
 */
namespace NorroTia.Core.Models;

public readonly record struct LauncherPanelBounds(
    double DipWidth,
    double DipHeight,
    double NavigationDipWidth,
    int PixelLeft,
    int PixelTop,
    int PixelWidth,
    int PixelHeight);
