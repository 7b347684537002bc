/*
 * Maps a panel's screen rectangle onto the pixels of a wallpaper that fills its monitor, so the
 * backdrop can be cropped. The image is scaled to cover the monitor and centered, so the panel box
 * is shifted by the cut-off overflow and divided by the scale.
 */
namespace NorroTia.Core.Models;

public readonly record struct WallpaperCropRect(
    int X,
    int Y,
    int Width,
    int Height);

public static class LauncherBackdropRules
{
    public static WallpaperCropRect? ComputeWallpaperCrop(
        int imageWidth,
        int imageHeight,
        int monitorLeft,
        int monitorTop,
        int monitorWidth,
        int monitorHeight,
        int panelLeft,
        int panelTop,
        int panelWidth,
        int panelHeight)
    {
        // Any non-positive size yields null instead of a zero-size crop or a division by zero.
        if (imageWidth <= 0 ||
            imageHeight <= 0 ||
            monitorWidth <= 0 ||
            monitorHeight <= 0 ||
            panelWidth <= 0 ||
            panelHeight <= 0)
        {
            return null;
        }

        // Cover fit: the larger ratio lets one axis overflow the monitor.
        var scale = Math.Max(
            monitorWidth / (double)imageWidth,
            monitorHeight / (double)imageHeight);

        var scaledWidth = imageWidth * scale;
        var scaledHeight = imageHeight * scale;
        var scaledLeft = (scaledWidth - monitorWidth) / 2;
        var scaledTop = (scaledHeight - monitorHeight) / 2;

        var monitorRelativeLeft = panelLeft - monitorLeft;
        var monitorRelativeTop = panelTop - monitorTop;

        // E.g. a 1000x1000 image on a 2000x1000 monitor gives scale 2 and scaledTop 500, so a
        // full-height panel maps to image rows 250 to 750.
        var imageLeftUnclamped = (monitorRelativeLeft + scaledLeft) / scale;
        var imageTopUnclamped = (monitorRelativeTop + scaledTop) / scale;
        var imageRightUnclamped = (monitorRelativeLeft + panelWidth + scaledLeft) / scale;
        var imageBottomUnclamped = (monitorRelativeTop + panelHeight + scaledTop) / scale;

        // Floor and ceiling round outward, and the clamps keep the crop inside the image and at
        // least one pixel wide and high.
        var cropX = Math.Clamp((int)Math.Floor(imageLeftUnclamped), 0, imageWidth - 1);
        var cropY = Math.Clamp((int)Math.Floor(imageTopUnclamped), 0, imageHeight - 1);
        var cropRight = Math.Clamp((int)Math.Ceiling(imageRightUnclamped), cropX + 1, imageWidth);
        var cropBottom = Math.Clamp((int)Math.Ceiling(imageBottomUnclamped), cropY + 1, imageHeight);

        return new WallpaperCropRect(
            cropX,
            cropY,
            cropRight - cropX,
            cropBottom - cropY);
    }
}
