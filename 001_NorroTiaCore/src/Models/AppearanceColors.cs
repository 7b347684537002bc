namespace NorroTia.Core.Models;

/// <summary>
/// 顶栏（搜索框 / 设置按钮）的侧栏内自适应颜色集。整个集由 SidebarColorResolver
/// 根据"窗口当前背景像素亮度"一次性算出来，保证色调统一。
/// </summary>
/// <param name="UseDarkInk">true = 浅底深字（用 #33333D）；false = 深底浅字（白/黑透明）</param>
/// <param name="Foreground">搜索框 placeholder + 设置按钮前景色 hex</param>
/// <param name="MutedForeground">搜索框放大镜 + 右侧 ⌘N 徽章文字色 hex</param>
/// <param name="HoverBackground">搜索框 hover 半透明覆盖色 hex（rgba 字符串）</param>
/// <param name="PressedBackground">搜索框按下半透明覆盖色 hex（rgba 字符串）</param>
/// <param name="SearchBackground">搜索框背景半透明覆盖色 hex（rgba 字符串，随亮度自适应）</param>
/// <param name="SearchHoverBackground">搜索框悬停背景半透明覆盖色 hex（rgba 字符串）</param>
/// <param name="SearchBorder">搜索框边框半透明描边色 hex（rgba 字符串）</param>
/// <param name="BadgeBackground">搜索框里常驻 ⌘N 徽章背景半透明覆盖色 hex（rgba 字符串）</param>
/// <param name="DividerColor">竖线分隔符半透明色 hex（rgba 字符串）</param>
/// <param name="BarBorderColor">顶栏底边描边半透明色 hex（rgba 字符串）</param>
/// <param name="Flyout">搜索悬浮层自己的主题色组（与侧栏自适应完全独立）</param>
/// <param name="AttentionForeground">有新动静时的语义化橙色提示色（不会被 UseDarkInk 调暗，用作小三角/圆点）</param>
public sealed record TopBarAdaptivePalette(
    bool UseDarkInk,
    string Foreground,
    string MutedForeground,
    string HoverBackground,
    string PressedBackground,
    string SearchBackground,
    string SearchHoverBackground,
    string SearchBorder,
    string BadgeBackground,
    string DividerColor,
    string BarBorderColor,
    string AttentionForeground,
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
    string Divider,
    string BadgeBackground,
    string ActiveBadgeBackground,
    string ActiveRowBackground,
    string HoverRowBackground);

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
