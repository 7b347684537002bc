/*
 * Sizes and centers the launcher panel inside a monitor work area. Pixel work-area dimensions are
 * turned into DIPs by the DPI scale, and a desired size is chosen from the portrait or landscape
 * ranges. That size is capped by margins and the work area, then scaled back to pixels and
 * centered.
 */
using System;

namespace NorroTia.Core.Models;

public readonly record struct LauncherPanelBounds(
    double DipWidth,
    double DipHeight,
    double NavigationDipWidth,
    int PixelLeft,
    int PixelTop,
    int PixelWidth,
    int PixelHeight);

public static class LauncherLayoutRules
{
    public const double MinLandscapeWidth = 760;
    public const double MaxLandscapeWidth = 1080;
    public const double MinLandscapeHeight = 480;
    public const double MaxLandscapeHeight = 720;
    public const double MinPortraitWidth = 520;
    public const double MaxPortraitWidth = 900;
    public const double MinPortraitHeight = 520;
    public const double MaxPortraitHeight = 820;

    public static LauncherPanelBounds ComputeBounds(
        int workLeft,
        int workTop,
        int workWidth,
        int workHeight,
        double dpi)
    {
        var pixelWorkWidth = Math.Max(1, workWidth);
        var pixelWorkHeight = Math.Max(1, workHeight);
        // Non-finite, non-positive or below-96 DPI yields scale 1, so DIP sizes never exceed pixel
        // sizes; dpi 144 gives 1.5.
        var scale = double.IsFinite(dpi) && dpi > 0 ? Math.Max(1, dpi / 96.0) : 1.0;
        var workingWidth = pixelWorkWidth / scale;
        var workingHeight = pixelWorkHeight / scale;

        // Side margins are 4% of width and top/bottom margins 5% of height, each clamped to 16–48
        // DIPs; 1280×720 DIPs gives 48 and 36.
        var margin = Math.Clamp(workingWidth * 0.04, 16, 48);
        var verticalMargin = Math.Clamp(workingHeight * 0.05, 16, 48);
        var maximumWidth = Math.Max(120, workingWidth - margin * 2);
        var maximumHeight = Math.Max(120, workingHeight - verticalMargin * 2);

        double desiredWidth;
        double desiredHeight;

        // A square work area takes the landscape branch.
        if (workingHeight > workingWidth)
        {
            desiredWidth = Math.Clamp(workingWidth * 0.80, MinPortraitWidth, MaxPortraitWidth);
            desiredHeight = Math.Clamp(workingHeight * 0.50, MinPortraitHeight, MaxPortraitHeight);
        }
        else
        {
            desiredWidth = Math.Clamp(workingWidth * 0.58, MinLandscapeWidth, MaxLandscapeWidth);
            desiredHeight = Math.Clamp(workingHeight * 0.66, MinLandscapeHeight, MaxLandscapeHeight);
        }

        // The 120-DIP floor above can exceed a tiny work area, so the work size caps the result
        // again; 1280×720 landscape yields 760×480.
        var width = Math.Min(workingWidth, Math.Min(desiredWidth, maximumWidth));
        var height = Math.Min(workingHeight, Math.Min(desiredHeight, maximumHeight));

        var navigation = Math.Clamp(width * 0.165, 112, 164);

        // Convert the DIP size back to device pixels and center it in the work area.
        var pixelWidth = Math.Clamp((int)Math.Round(width * scale), 1, pixelWorkWidth);
        var pixelHeight = Math.Clamp((int)Math.Round(height * scale), 1, pixelWorkHeight);
        // Integer halving puts any odd leftover pixel on the right or bottom; 1920 pixels with a
        // 1140-pixel panel starts 390 right of workLeft.
        var left = workLeft + Math.Max(0, (pixelWorkWidth - pixelWidth) / 2);
        var top = workTop + Math.Max(0, (pixelWorkHeight - pixelHeight) / 2);

        return new LauncherPanelBounds(
            DipWidth: width,
            DipHeight: height,
            NavigationDipWidth: navigation,
            PixelLeft: left,
            PixelTop: top,
            PixelWidth: pixelWidth,
            PixelHeight: pixelHeight);
    }
}
