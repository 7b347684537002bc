namespace NorroTia.Core.Models;

/// <summary>
/// 窗口背景采样坐标系下的一条矩形区域（物理位图像素坐标）。
///
/// 用于坞自适应色（Dock adaptive）与顶栏自适应色共用同一个核心采样函数
/// <see cref="NorroTia.Core.Interop.WindowBackdropCaptureService.TryAverageLuminance(string, BackdropSampleStrip[])"/>：
/// 这里只放位置/尺寸，把"算亮度"（<see cref="NorroTia.Core.Editors.SidebarColorResolver.ComputeDockAdaptiveColors"/> vs
/// <see cref="NorroTia.Core.Editors.SidebarColorResolver.DetermineTopBarTheme"/>）拆到两个不同维度。
/// </summary>
/// <param name="Left">矩形左边缘（窗口采样图像素，相对截图左上角）</param>
/// <param name="Top">矩形上边缘（窗口采样图像素，相对截图左上角）</param>
/// <param name="Width">矩形宽（像素）</param>
/// <param name="Height">矩形高（像素）</param>
public readonly record struct BackdropSampleStrip(
    int Left,
    int Top,
    int Width,
    int Height);
