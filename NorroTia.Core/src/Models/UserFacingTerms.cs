/*
 * Holds a fixed catalog of user-facing terms and a check for leftover technical words. FindByKey
 * and FindByLegacyTerm scan Entries in order with case-sensitive ordinal comparison and return the
 * first match or null. ContainsInternalIdentifier splits text into ASCII tokens with a generated
 * regex. It returns true on the first token that contains an underscore or is missing from a
 * case-insensitive allowlist. Nothing here changes after type initialization.
 */
using System.Text.RegularExpressions;

namespace NorroTia.Core.Models;

/// <summary>
/// One catalog row. SearchSynonyms may repeat words used by other rows, so a synonym does not
/// identify a single entry.
/// </summary>
public sealed record UserFacingTermEntry(
    string Key,
    string LegacyTerm,
    string DisplayText,
    string DescriptionHint,
    IReadOnlyList<string> SearchSynonyms);

/// <summary>
/// 面向用户的中文命名目录：每项给出稳定键、旧称（LegacyTerm）、显示文本、说明与搜索同义词。
///
/// 纯数据：不碰任何 UI / 平台 API；可按稳定键或旧称查找，
/// 并提供"对外可见文本禁止残留内部标识符"的确定性自检守卫。
/// </summary>
public static partial class UserFacingTerms
{
    /// <summary>允许出现在用户可见文本中的 ASCII 词（系统名、键名等），不区分大小写。</summary>
    private static readonly HashSet<string> AllowedUserFacingTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Dock", "Esc", "Ctrl", "Alt", "Shift", "Win", "Tab", "Enter", "Space",
        "Wi", "Fi", "WLAN", "Everything", "Rainmeter", "macOS", "CPU", "RAM", "GitHub"
    };

    /// <summary>
    /// Keys are distinct across rows, and so are legacy terms, so each lookup matches at most one
    /// entry. The two file box rows share display text and hint but differ in key and legacy term.
    /// </summary>
    public static IReadOnlyList<UserFacingTermEntry> Entries { get; } = new[]
    {
        new UserFacingTermEntry(LauncherKey, "冰蓝总览卡", "冰蓝总览卡", "快速找应用、翻常用文件夹的全局面板（按快捷键随时呼出）", new[] { "冰蓝总览卡", "总览卡", "启动台", "启动面板", "Launcher" }),
        new UserFacingTermEntry(DesktopFileBoxKey, "桌面分组盒", "文件收纳盒", "把常用文件归类放桌面上，只记路径不搬原文件", new[] { "桌面分组盒", "分组盒", "文件盒", "围栏", "Fences" }),
        new UserFacingTermEntry(FileBoxShortKey, "分组盒", "文件收纳盒", "把常用文件归类放桌面上，只记路径不搬原文件", new[] { "分组盒", "桌面分组盒", "文件盒", "围栏", "Fences" }),
        new UserFacingTermEntry(PeekFileBoxesKey, "临时速览桌面分组盒", "临时浮起文件收纳盒", "不回桌面，按快捷键把桌面的文件盒浮到当前窗口上层拿文件或拖文件，松开或按 Esc 退回", new[] { "临时速览桌面分组盒", "临时速览", "速览", "Peek", "唤出", "分组盒" }),
        new UserFacingTermEntry(BarsNavigationKey, "顶栏与底栏", "冰蓝 Dock / 顶部信息条 / Windows 任务栏", "在左侧分别独立管理冰蓝 Dock、顶部信息和任务栏设置页", new[] { "顶栏与底栏", "顶栏底栏", "Dock", "任务栏", "状态栏" }),
        new UserFacingTermEntry(DesktopCardsKey, "桌面组件", "桌面卡片", "管理桌面上的信息卡片、待办、便签和文件收纳盒", new[] { "桌面组件", "组件", "桌面卡片", "卡片" }),
        new UserFacingTermEntry(TopBarKey, "顶端信息条", "顶部信息条", "屏幕最上方的状态栏（时间、天气、网速、音量等）", new[] { "顶端信息条", "顶栏", "状态栏", "菜单栏" }),
        new UserFacingTermEntry(CleanDesktopKey, "清爽桌面", "隐藏 Windows 桌面图标", "只显示冰蓝卡片和文件收纳盒，桌面更干净；关闭或退出软件自动恢复原图标", new[] { "清爽桌面", "隐藏桌面图标", "桌面图标" }),
        new UserFacingTermEntry(ClearGlassKey, "无底板", "纯透明（无底板）", "去掉卡片背景板，文字直接浮在壁纸上", new[] { "无底板", "裸文字", "透明" }),
        new UserFacingTermEntry(CardSpacingKey, "吸附间距", "卡片间自动留白", "拖动卡片靠近其他卡片时保留的距离", new[] { "吸附间距", "间距", "磁吸" }),
        new UserFacingTermEntry(LauncherBackdropLiveKey, "实时透视", "直接浮在当前窗口上（默认）", "直接叠加在当前窗口上方，最快捷", new[] { "实时透视", "动态壁纸" }),
        new UserFacingTermEntry(LauncherBackdropWallpaperKey, "静态壁纸底衬", "用桌面壁纸作底", "在面板内展示当前系统壁纸，不收起窗口", new[] { "静态壁纸底衬", "壁纸", "动态壁纸" }),
        new UserFacingTermEntry(LauncherBackdropShowDesktopKey, "弹出时切到桌面", "先切回桌面（适合动态壁纸）", "先切回桌面再展开，自动收起其他窗口，适合动态壁纸（按 Esc 还原）", new[] { "弹出时切到桌面", "切到桌面", "动态壁纸" }),
    };

    public static UserFacingTermEntry? FindByKey(string? key)
    {
        // Blank input returns null before any scan. Matching is case-sensitive, so "launcher" does
        // not find the Launcher row.
        if (string.IsNullOrWhiteSpace(key)) return null;
        foreach (var entry in Entries)
        {
            if (string.Equals(entry.Key, key, StringComparison.Ordinal)) return entry;
        }
        return null;
    }

    public static UserFacingTermEntry? FindByLegacyTerm(string? legacyTerm)
    {
        // Same rules as FindByKey, applied to LegacyTerm.
        if (string.IsNullOrWhiteSpace(legacyTerm)) return null;
        foreach (var entry in Entries)
        {
            if (string.Equals(entry.LegacyTerm, legacyTerm, StringComparison.Ordinal)) return entry;
        }
        return null;
    }

    /// <summary>
    /// 确定性自检守卫：检测面板文本中是否残留"看不懂的技术标识符"（ASCII 类标识符）。
    ///
    ///  - 每个 ASCII 字母开头的 token 若不在 `AllowedUserFacingTokens`（如 `Windows`、`Dock`、`Esc`、`Ctrl` 等系统词/键名）中，即判违规。
    ///  - 含下划线的 token（如 `file_box`）一律判违规。
    ///  - 中文字符不受影响。
    ///  - `text` 为 null/空白 → 返回 false（不报违规）。
    /// </summary>
    public static bool ContainsInternalIdentifier(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Each match is a maximal run that starts with an ASCII letter. "Wi-Fi" yields the allowed
        // tokens Wi and Fi. "CPU2" is a single token that is not in the allowlist, and "5G" yields
        // G; both are flagged.
        foreach (Match match in AsciiIdentifierRegex().Matches(text))
        {
            var token = match.Value;
            // 含下划线的 token 一律判违规
            if (token.Contains('_')) return true;
            // The allowlist ignores case, so "windows" and "WINDOWS" both pass.
            if (!AllowedUserFacingTokens.Contains(token)) return true;
        }

        // Reached only when every token passed, including text that contains no ASCII letters at
        // all.
        return false;
    }

    /// <summary>匹配纯 ASCII 字母开头的标识符（可含数字/下划线）；中文字符等非 ASCII 字符不匹配。</summary>
    [GeneratedRegex("[A-Za-z][A-Za-z0-9_]*", RegexOptions.CultureInvariant)]
    private static partial Regex AsciiIdentifierRegex();

    // 稳定键：供查找与绑定引用，不随显示文本改动
    public const string LauncherKey = "Launcher";
    /// <summary>
    /// Because these keys are constants, the Entries initializer above can use them even though
    /// they are declared later.
    /// </summary>
    public const string DesktopFileBoxKey = "DesktopFileBox";
    public const string FileBoxShortKey = "FileBoxShort";
    public const string PeekFileBoxesKey = "PeekFileBoxes";
    public const string BarsNavigationKey = "BarsNavigation";
    public const string DesktopCardsKey = "DesktopCards";
    public const string TopBarKey = "TopBar";
    public const string CleanDesktopKey = "CleanDesktop";
    public const string ClearGlassKey = "ClearGlass";
    public const string CardSpacingKey = "CardSpacing";
    public const string LauncherBackdropLiveKey = "LauncherBackdropLive";
    public const string LauncherBackdropWallpaperKey = "LauncherBackdropWallpaper";
    public const string LauncherBackdropShowDesktopKey = "LauncherBackdropShowDesktop";
}
