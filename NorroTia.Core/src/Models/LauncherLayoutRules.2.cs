/*
 * Sizes the launcher panel from a monitor work area and DPI. It returns DIP sizes for layout and a
 * pixel rectangle centered in the work area. Work pixels are converted to DIPs, a share of the
 * area is clamped into the orientation's ranges below, and the result is then capped by the area
 * inside the margins.
 */
namespace NorroTia.Core.Models;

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
        var safeWorkWidth = Math.Max(1, workWidth);
        var safeWorkHeight = Math.Max(1, workHeight);
        // A DPI below 96, or one that is non-finite or non-positive, counts as scale 1, so DIPs
        // never exceed pixels.
        var scale = double.IsFinite(dpi) && dpi > 0
            ? Math.Max(1, dpi / 96)
            : 1;

        var workDipWidth = safeWorkWidth / scale;
        var workDipHeight = safeWorkHeight / scale;
        var marginDipX = Math.Clamp(workDipWidth * 0.04, 16, 48);
        var marginDipY = Math.Clamp(workDipHeight * 0.05, 16, 48);
        var safeWorkDipWidth = Math.Max(120, workDipWidth - (marginDipX * 2));
        var safeWorkDipHeight = Math.Max(120, workDipHeight - (marginDipY * 2));

        var isPortrait = workDipHeight > workDipWidth;

        var maxWidth = isPortrait
            ? Math.Clamp(workDipWidth * 0.80, MinPortraitWidth, MaxPortraitWidth)
            : Math.Clamp(workDipWidth * 0.58, MinLandscapeWidth, MaxLandscapeWidth);

        var maxHeight = isPortrait
            ? Math.Clamp(workDipHeight * 0.50, MinPortraitHeight, MaxPortraitHeight)
            : Math.Clamp(workDipHeight * 0.66, MinLandscapeHeight, MaxLandscapeHeight);

        // The caps apply after the minimums, so on a small work area the panel can fall below
        // MinLandscapeWidth.
        var dipWidth = Math.Min(workDipWidth, Math.Min(maxWidth, safeWorkDipWidth));
        var dipHeight = Math.Min(workDipHeight, Math.Min(maxHeight, safeWorkDipHeight));
        var navigationWidth = Math.Clamp(dipWidth * 0.165, 112, 164);

        // E.g. 1920x1080 at 144 DPI gives scale 1.5 and 1280x720 DIP, with margins of 48 and 36.
        // The caps clamp up to 760x480, giving 1140x720 pixels at workLeft+390, workTop+180.
        var pixelWidth = Math.Clamp((int)Math.Round(dipWidth * scale), 1, safeWorkWidth);
        var pixelHeight = Math.Clamp((int)Math.Round(dipHeight * scale), 1, safeWorkHeight);
        var pixelLeft = workLeft + Math.Max(0, (safeWorkWidth - pixelWidth) / 2);
        var pixelTop = workTop + Math.Max(0, (safeWorkHeight - pixelHeight) / 2);

        return new LauncherPanelBounds(
            dipWidth,
            dipHeight,
            navigationWidth,
            pixelLeft,
            pixelTop,
            pixelWidth,
            pixelHeight);
    }
}
