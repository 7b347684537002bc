namespace NorroTia.Core.Models;

/// <summary>
/// 顶栏（搜索框 / 设置按钮）的侧栏内自适应颜色集。整个集由 SidebarColorResolver
/// 根据"窗口当前背景像素亮度"一次性算出来，保证色调统一。
/// </summary>
/// <param name="UseDarkInk">true = 浅底深字；false = 深底浅字</param>
/// <param name="Foreground">Primary text and icon colour.</param>
/// <param name="SecondaryForeground">Dimmed text colour.</param>
/// <param name="ChipBackground">Chip fill.</param>
/// <param name="ChipBorder">Chip outline.</param>
/// <param name="ActionBackground">Action button fill at rest.</param>
/// <param name="ActionHover">Action button fill on hover.</param>
/// <param name="ActionPressed">Action button fill while pressed.</param>
/// <param name="IconButtonHover">Icon button fill on hover.</param>
/// <param name="IconButtonPressed">Icon button fill while pressed.</param>
/// <param name="Border">Bar outline.</param>
/// <param name="AttentionColor">Attention mark colour (not dimmed by UseDarkInk).</param>
/// <param name="Flyout">搜索悬浮层自己的主题色组（与侧栏自适应完全独立）</param>
public sealed record TopBarAdaptivePalette(
    bool UseDarkInk,
    string Foreground,
    string SecondaryForeground,
    string ChipBackground,
    string ChipBorder,
    string ActionBackground,
    string ActionHover,
    string ActionPressed,
    string IconButtonHover,
    string IconButtonPressed,
    string Border,
    string AttentionColor,
    TopBarFlyoutPalette Flyout);

/// <summary>
/// 搜索悬浮层自成一套的主题色。
///
/// 和"侧栏自适应"分开算是有明确业务理由的：
/// - 侧栏自适应目的是**和壁纸融合/对比**（侧栏是嵌入窗口底色的那一块）。
/// - 搜索悬浮层是 Popup，浮在**全屏壁纸之上**——既不属于侧栏也不属于顶栏，
///   它需要的是**和界面其它部分（行、徽章、分割线）一致的配色语言**，
///   优先级是"自成体系的清爽"，而非"与壁纸融合"。
///
/// 视觉基线：
/// - 浅色：纯白面板 + 红/橙/绿小圆点 + 圆角胶囊 ⌘N 徽章 + 极浅绿色当前行 + 黑色大号 heading
/// - 深色：<c>#1B1B25</c> 近黑紫面板 + 浅紫大圆点 + 深紫徽章 + 半透明紫当前行 + 亮紫大 heading
/// </summary>
public sealed record TopBarFlyoutPalette(
    bool UseDarkInk,
    string Background,
    string Border,
    string Foreground,
    string SubtleFill,
    string HoverFill,
    string InputBorder,
    string ListHover,
    string ListAccent);

/// <summary>
/// 坞自适应色集：坞边框线段、内部分割线与运行中状态点的颜色。
///
/// 由
/// <see cref="NorroTia.Core.Editors.SidebarColorResolver.ComputeDockAdaptiveColors(BackdropSampleStrip[])"/>
/// 跟随三个坞采样区的整体亮度算出"融为一体"色。
/// </summary>
/// <param name="UseDarkInk">lum 偏高（亮/灰背景）时 true → 边框偏深；lum 偏低（黑底）时 false → 边框偏浅</param>
/// <param name="RunningDot">运行中状态点颜色 hex</param>
/// <param name="Border">坞边框线段色，由 UseDarkInk 决定</param>
/// <param name="Divider">坞内部竖分割线色</param>
public sealed record DockAdaptiveColors(
    bool UseDarkInk,
    string RunningDot,
    string Border,
    string Divider);
