/*
 * Computes the settings window's initial placement from a work area. A non-finite origin becomes
 * 0, and a non-finite or non-positive size becomes the default size. The default size and minimums
 * are then capped to the work area, and the window is centered.
 */
namespace NorroTia.Core.Models;

/// <summary>
/// 设置窗口相对工作区的位置、尺寸和最小尺寸，使用虚拟桌面坐标（逻辑单位）。
/// </summary>
public readonly record struct SettingsWindowBounds(
    double Left,
    double Top,
    double Width,
    double Height,
    double MinWidth,
    double MinHeight);

/// <summary>
/// 设置窗口使用默认尺寸并在工作区内居中，尺寸和最小尺寸都限制在工作区之内。
/// 工作区数值无效时退回默认值。
/// </summary>
public static class SettingsWindowSizingRules
{
    public const double DefaultWidth = 1180;
    public const double DefaultHeight = 820;
    public const double DefaultMinWidth = 980;
    public const double DefaultMinHeight = 700;

    public static SettingsWindowBounds Resolve(
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight)
    {
        var safeLeft = double.IsFinite(workAreaLeft) ? workAreaLeft : 0;
        var safeTop = double.IsFinite(workAreaTop) ? workAreaTop : 0;
        var safeWidth = double.IsFinite(workAreaWidth) && workAreaWidth > 0 ? workAreaWidth : DefaultWidth;
        var safeHeight = double.IsFinite(workAreaHeight) && workAreaHeight > 0 ? workAreaHeight : DefaultHeight;

        // Example: a 1280×720 work area gives minimums 980×700 and a size of 1180×720. The left
        // offset is (1280−1180)/2 = 50 and the top offset is 0. An 800×600 area shrinks the
        // minimums and the size to 800×600.
        var minWidth = Math.Min(DefaultMinWidth, safeWidth);
        var minHeight = Math.Min(DefaultMinHeight, safeHeight);
        var width = Math.Max(minWidth, Math.Min(DefaultWidth, safeWidth));
        var height = Math.Max(minHeight, Math.Min(DefaultHeight, safeHeight));
        // Centering splits the leftover work-area space evenly on both sides and adds it to the
        // sanitized origin.
        var left = safeLeft + Math.Max(0, (safeWidth - width) / 2);
        var top = safeTop + Math.Max(0, (safeHeight - height) / 2);

        return new SettingsWindowBounds(left, top, width, height, minWidth, minHeight);
    }
}
