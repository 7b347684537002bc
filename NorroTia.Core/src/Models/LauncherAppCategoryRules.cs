/*
 * Sorts launcher entries into fixed categories and supplies each category's display label and icon
 * glyph. Classify runs a fixed cascade over one shortcut. Auxiliary signals come first, then an
 * executable-name table, package-identity fragments, Start Menu folder names and finally
 * display-name brand prefixes; the first match wins. ResolveEffectiveCategories then works on the
 * whole set of classified entries and demotes automatic categories with too few members to
 * Unclassified. The lookup tables are static and read-only after type initialization, so every
 * method can be called in any order without setup.
 */
namespace NorroTia.Core.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Stateless rule set: all tables are built once when the type initializes, and every method is a
/// pure function of its arguments.
/// </summary>
public static class LauncherAppCategoryRules
{
    /// <summary>
    /// Threshold used only by ResolveEffectiveCategories. An automatic category needs at least this
    /// many entries, counted across the whole input, to survive without a user choice.
    /// </summary>
    public const int MinimumCategoryItemCount = 3;

    /// <summary>
    /// Presentation order of the categories, with Unclassified and Auxiliary placed last after all
    /// the named buckets.
    /// </summary>
    public static readonly LauncherAppCategory[] OrderedCategories =
    [
        LauncherAppCategory.Office,
        LauncherAppCategory.Ai,
        LauncherAppCategory.WebAndCommunication,
        LauncherAppCategory.MediaAndEntertainment,
        LauncherAppCategory.Games,
        LauncherAppCategory.Design,
        LauncherAppCategory.Development,
        LauncherAppCategory.SystemTools,
        LauncherAppCategory.Unclassified,
        LauncherAppCategory.Auxiliary
    ];

    /// <summary>
    /// Maps a bare executable file name, compared case-insensitively, to its category. Classify
    /// consults it only after the auxiliary checks have failed.
    /// </summary>
    private static readonly Dictionary<string, LauncherAppCategory> Executables = BuildExecutableCategories();
    /// <summary>
    /// Whole-word markers. Each is compared case-insensitively against the display-name tokens and
    /// against the target's file name without extension. For example, "setup.exe" has the stem
    /// "setup", so it is Auxiliary. Substrings do not count: "Reinstaller" is not a match.
    /// </summary>
    private static readonly string[] AuxiliaryWords =
    [
        "uninstall", "uninstaller", "setup", "installer", "repair", "diagnostics",
        "updater", "upgrade", "documentation", "readme", "faq", "faqs", "changelog",
        "copying", "website"
    ];
    /// <summary>
    /// Multi-word markers matched as substrings of the display name. The guide phrase is listed
    /// with both a straight and a typographic apostrophe because ordinal matching treats them as
    /// different characters.
    /// </summary>
    private static readonly string[] AuxiliaryPhrases =
    [
        "release notes", "revision history", "example scripts", "user's guide", "user’s guide", "manual page",
        "online help", "sample desktop apps", "sample uwp apps", "documentation for desktop apps", "documentation for uwp apps"
    ];
    /// <summary>
    /// Markers matched as case-insensitive substrings anywhere in the display name. They are not
    /// tokenized, because the display-name tokenizer only splits on ASCII spaces and punctuation.
    /// </summary>
    private static readonly string[] AuxiliaryNames =
    [
        "卸载", "安装程序", "安装向导", "修复工具", "诊断工具", "维护工具", "升级工具",
        "更新工具", "检查更新", "帮助文档", "在线帮助", "用户手册", "用户手则",
        "新机手册", "使用说明", "访问我们的网站", "软件广播站",
        "文件清单", "崩溃补丁", "故障排查", "重置为默认值", "从早期版本进行移植",
        "批处理检查器", "附着数字签名", "语言首选项", "人工智能(AI)政策"
    ];
    /// <summary>
    /// Start Menu folder names that mark every shortcut beneath them as Auxiliary. Each path
    /// segment is compared exactly, so the folder can sit at any depth.
    /// </summary>
    private static readonly string[] AuxiliaryFolders =
    [
        "Documentation", "smartctl Examples", "smartd Examples", "移植自定义设置",
        "Microsoft Office 工具"
    ];
    /// <summary>
    /// Shortcuts whose target has one of these extensions open a document rather than a program.
    /// The leading dot matters because Path.GetExtension returns it.
    /// </summary>
    private static readonly string[] AuxiliaryExtensions = [".chm", ".html", ".htm", ".txt"];

    /// <summary>
    /// Maps a category to its label. The discard arm covers Unclassified and any value not listed,
    /// so every enum value yields a string.
    /// </summary>
    public static string DisplayName(LauncherAppCategory category) => category switch
    {
        LauncherAppCategory.Office => "办公学习",
        LauncherAppCategory.Ai => "AI 应用",
        LauncherAppCategory.WebAndCommunication => "聊天上网",
        LauncherAppCategory.MediaAndEntertainment => "影音娱乐",
        LauncherAppCategory.Games => "游戏休闲",
        LauncherAppCategory.Design => "设计创作",
        LauncherAppCategory.Development => "开发工具",
        LauncherAppCategory.SystemTools => "系统工具",
        LauncherAppCategory.Auxiliary => "辅助入口",
        _ => "其他应用"
    };

    /// <summary>
    /// Maps a category to its icon glyph string. The discard arm supplies the Unclassified glyph
    /// for any value not listed.
    /// </summary>
    public static string Glyph(LauncherAppCategory category) => category switch
    {
        LauncherAppCategory.Office => "\uE8A5",
        LauncherAppCategory.Ai => "\uE99A",
        LauncherAppCategory.WebAndCommunication => "\uE8BD",
        LauncherAppCategory.MediaAndEntertainment => "\uE8D6",
        LauncherAppCategory.Games => "\uE7FC",
        LauncherAppCategory.Design => "\uE790",
        LauncherAppCategory.Development => "\uE943",
        LauncherAppCategory.SystemTools => "\uE90F",
        LauncherAppCategory.Auxiliary => "\uE7BA",
        _ => "\uE71D"
    };

    /// <summary>
    /// Returns the category shown by the launcher. Automatic sparse buckets are
    /// demoted to <see cref="LauncherAppCategory.Unclassified"/>; explicit user
    /// choices always win.
    /// </summary>
    public static IReadOnlyDictionary<TKey, LauncherAppCategory> ResolveEffectiveCategories<TKey>(
        IEnumerable<(TKey Key, LauncherAppCategory Classified, bool IsUserChoice)> items,
        IEqualityComparer<TKey>? comparer = null)
    {
        // Materialized because the items are walked twice, once to count and once to resolve. This
        // also means a lazy sequence is enumerated only once.
        var source = items.ToList();
        // The counts include every tuple, user-chosen ones and duplicate keys alike. Three tuples
        // classified as Games reach the threshold even if two share a key.
        var rawCounts = new Dictionary<LauncherAppCategory, int>();
        // If any single entry was placed in a category by the user, that category is protected
        // from demotion for all entries classified into it.
        var userChoiceCategories = new HashSet<LauncherAppCategory>();
        foreach (var (_, category, isUserChoice) in source)
        {
            rawCounts[category] = rawCounts.GetValueOrDefault(category) + 1;
            if (isUserChoice) userChoiceCategories.Add(category);
        }

        // A null comparer makes the dictionary use the key type's default equality.
        var result = new Dictionary<TKey, LauncherAppCategory>(comparer);
        // When keys repeat, the later tuple overwrites the earlier one in the result.
        foreach (var (key, classified, explicitUserChoice) in source)
        {
            // Unclassified and Auxiliary are treated like user choices so they are never demoted.
            // Auxiliary stays Auxiliary even when it has a single entry, and Unclassified would
            // map to itself anyway.
            var isExplicitUserChoice = explicitUserChoice || classified is LauncherAppCategory.Unclassified or LauncherAppCategory.Auxiliary;
            // Example: two automatic Games entries and nothing else in Games gives a count of 2,
            // below 3, so both become Unclassified. If the user had pinned a third entry to Games,
            // all three would stay Games, because that category appears in the user-choice set.
            var keepExplicitCategory = isExplicitUserChoice ||
                                       userChoiceCategories.Contains(classified) ||
                                       rawCounts.GetValueOrDefault(classified) >= MinimumCategoryItemCount;
            result[key] = keepExplicitCategory ? classified : LauncherAppCategory.Unclassified;
        }

        return result;
    }

    public static LauncherAppCategory Classify(
        string displayName,
        string target,
        string arguments,
        string? startMenuFolder = null)
    {
        // An empty string comes back when the path contains characters Path rejects. The later
        // lookups then fail harmlessly, except for the extension check, which also sees an empty
        // value.
        var fileName = FileName(target);
        var extension = FileExtension(fileName);
        // A null folder becomes an empty array, which makes every folder-based rule fail. Both
        // slash styles are split so the rules see plain segment names at any depth.
        var folders = (startMenuFolder ?? string.Empty).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // Tokens split on spaces and common punctuation, so "Foo-Uninstall (x64)" yields Foo,
        // Uninstall and x64, and the Uninstall token matches AuxiliaryWords.
        var nameTokens = displayName.Split([' ', '\t', '-', '_', '.', '(', ')', '[', ']'], StringSplitOptions.RemoveEmptyEntries);

        // The auxiliary checks run before any positive rule. An uninstaller or help file belonging
        // to a known program must not inherit that program's category. For example, a shortcut
        // named "Editor Readme" targeting editor.exe is Auxiliary even if editor.exe is in the
        // executable table.
        if (AuxiliaryNames.Any(name => displayName.Contains(name, StringComparison.OrdinalIgnoreCase)) ||
            AuxiliaryPhrases.Any(phrase => displayName.Contains(phrase, StringComparison.OrdinalIgnoreCase)) ||
            nameTokens.Any(token => AuxiliaryWords.Contains(token, StringComparer.OrdinalIgnoreCase)) ||
            folders.Any(folder => AuxiliaryFolders.Contains(folder, StringComparer.OrdinalIgnoreCase)) ||
            AuxiliaryExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase) ||
            fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase) ||
            AuxiliaryWords.Contains(Path.GetFileNameWithoutExtension(fileName), StringComparer.OrdinalIgnoreCase) ||
            string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase) ||
            HasUninstallArgument(arguments))
        {
            // Returned immediately: no later rule can override an auxiliary signal.
            return LauncherAppCategory.Auxiliary;
        }

        // An exact file-name hit is the most specific signal, so it is checked before the
        // substring-based package and folder rules. For example, a target of
        // C:\Windows\notepad.exe yields notepad.exe, which is SystemTools.
        if (Executables.TryGetValue(fileName, out var category)) return category;
        // Package identity is needed for packaged apps, whose target strings carry a package name
        // rather than a conventional executable path.
        if (ClassifyByPackagedIdentity(target) is { } packaged) return packaged;
        if (ClassifyByStartMenuFolder(folders) is { } folder) return folder;
        if (ClassifyByKnownBrandName(displayName) is { } brand) return brand;

        // The fallback when no rule matches; ResolveEffectiveCategories never demotes this value
        // further.
        return LauncherAppCategory.Unclassified;
    }

    /// <summary>
    /// Scans the target for known package-name fragments and returns the first group that matches,
    /// or null. Fragments ending in "_" only match when the package name is followed directly by
    /// the underscore separator, so a longer name that merely starts with the same text does not
    /// match.
    /// </summary>
    private static LauncherAppCategory? ClassifyByPackagedIdentity(string target)
    {
        // Checked first, so a target containing fragments from several groups resolves to Ai.
        if (target.Contains("OpenAI.ChatGPT", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Claude_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Anthropic.", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.Copilot_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Google.Gemini", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("ByteDance.Doubao", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Tencent.Yuanbao", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.Ai;
        if (target.Contains("Microsoft.WindowsCalculator_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.WindowsNotepad_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.ScreenSketch_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.WindowsAlarms_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.SystemTools;
        if (target.Contains("Microsoft.WindowsTerminal_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.PowerShell_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.Development;
        if (target.Contains("Microsoft.ZuneMusic_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.ZuneVideo_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("SpotifyAB.SpotifyMusic_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.MediaAndEntertainment;
        if (target.Contains("Microsoft.Windows.Photos_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.Paint_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Clipchamp.Clipchamp_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.Design;
        if (target.Contains("Microsoft.GamingApp_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.Games;
        if (target.Contains("Microsoft.Todos_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.Office.OneNote_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.OutlookForWindows_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.MicrosoftStickyNotes_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("Microsoft.Whiteboard_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.Office;
        if (target.Contains("MSTeams_", StringComparison.OrdinalIgnoreCase) ||
            target.Contains("5319275A.WhatsAppDesktop_", StringComparison.OrdinalIgnoreCase))
            return LauncherAppCategory.WebAndCommunication;
        // Null lets Classify fall through to the folder rules.
        return null;
    }

    /// <summary>
    /// Each group tests every path segment, so a shortcut under "Games\Steam\Extras" still matches
    /// the Steam rule. Groups are tried in order. A path holding segments from two groups takes the
    /// earlier group, for example Office before Games.
    /// </summary>
    private static LauncherAppCategory? ClassifyByStartMenuFolder(string[] folders)
    {
        if (folders.Any(folder =>
                folder.Equals("Microsoft Office", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("WPS Office", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("LibreOffice", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("MiKTeX", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("知网研学", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("增值税电子发票阅读器", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("VDI登录客户端", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.Office;

        if (folders.Any(folder =>
                folder.Equals("微信", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("QQ", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("腾讯会议", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Telegram Desktop", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("WeLink", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("钉钉", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("飞书", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.WebAndCommunication;

        if (folders.Any(folder =>
                folder.Equals("网易云音乐", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("网易千千壁纸", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("网易叭哥说", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("QQ音乐", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("酷狗音乐", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("哔哩哔哩", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.MediaAndEntertainment;

        if (folders.Any(folder =>
                folder.Equals("暴雪战网", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("魔兽世界", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("HeyboxApp", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Steam", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Epic Games", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("WeGame", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Riot Games", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Battle.net", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.Games;

        // Prefix tests accept folder names that continue after the listed text, typically with an
        // edition or version suffix. The comparison is case-insensitive, so "autocadX" also
        // matches the AutoCAD prefix.
        if (folders.Any(folder =>
                folder.Equals("Adobe", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Inkscape", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Blender", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Section增强辅助制图系统", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("CorelDRAW", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("AutoCAD", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("Autodesk", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("ArcGIS", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("QGIS", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("mapgis", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.Design;

        // Single-letter names such as "R" and "VC" are exact comparisons. Only a segment named
        // exactly that matches, not every folder starting with the letter.
        if (folders.Any(folder =>
                folder.Equals("JetBrains", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Visual Studio Code", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Visual Studio Tools", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("VC", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Git", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Python", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Node.js", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("R", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("PowerShell", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows PowerShell", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows Software Development Kit", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows Performance Toolkit", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows App Certification Kit", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("微信开发者工具", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("Anaconda", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("Miniforge", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("Inno Setup", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("Application Verifier", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.Development;

        // The "HP " prefix keeps its trailing space, so "HP Support" matches but a segment like
        // "HPE" does not.
        if (folders.Any(folder =>
                folder.Equals("Windows Accessories", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows System", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows Administrative Tools", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Accessories", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Administrative Tools", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("System Tools", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Accessibility", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows 附件", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows 系统", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows 管理工具", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("360 Zip", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("傲梅轻松备份", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("向日葵远程控制", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("百度网盘", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Lenovo", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("NVIDIA Corporation", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("Windows优化大师", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("WizTree", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("SSDFresh", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("SSLVPN登录客户端", StringComparison.OrdinalIgnoreCase) ||
                folder.Equals("smartmontools", StringComparison.OrdinalIgnoreCase) ||
                folder.StartsWith("HP ", StringComparison.OrdinalIgnoreCase)))
            return LauncherAppCategory.SystemTools;

        // Null sends Classify on to the brand-name rules.
        return null;
    }

    /// <summary>
    /// The last positive rule. It compares the trimmed display name against brand lists in group
    /// order and returns the first group with a match. A blank or whitespace-only name returns null
    /// at once.
    /// </summary>
    private static LauncherAppCategory? ClassifyByKnownBrandName(string displayName)
    {
        var name = displayName.Trim();
        if (name.Length == 0) return null;

        // Ai is checked first. A name matching both an Ai brand and a later group's brand is
        // therefore classified as Ai.
        if (MatchesBrand(name,
                "ChatGPT", "Claude", "Gemini", "DeepSeek", "Kimi", "豆包", "腾讯元宝", "元宝", "通义", "文心一言", "智谱清言",
                "Grok", "Cursor", "Windsurf", "Trae", "Qoder", "ZCode", "Coffee CLI", "Cherry Studio", "LM Studio",
                "Ollama", "Antigravity", "CC Switch", "aicross", "Copilot", "yourmem", "skills-manager"))
            return LauncherAppCategory.Ai;

        // Office brands. Reached only when no Ai brand matched.
        if (MatchesBrand(name,
                "知网研学", "增值税电子发票", "协同办公系统", "Sticky Notes", "LibreOffice", "draw.io", "文颜", "Adobe Acrobat"))
            return LauncherAppCategory.Office;

        if (MatchesBrand(name, "小黑盒", "黑盒工坊", "暴雪战网", "魔兽世界"))
            return LauncherAppCategory.Games;

        if (MatchesBrand(name, "GeoLibre Desktop", "PicGo", "X-Rite Color Assistant"))
            return LauncherAppCategory.Design;

        if (MatchesBrand(name, "Local Project Bridge"))
            return LauncherAppCategory.Development;

        // SystemTools brands. The last group before the name falls through to Unclassified.
        if (MatchesBrand(name,
                "冰蓝桌面", "Metrik", "UU远程", "Clash Verge", "LocalSend", "联想电脑管家", "联想应用商店",
                "File Explorer", "文件资源管理器"))
            return LauncherAppCategory.SystemTools;

        return null;
    }

    /// <summary>
    /// A brand matches if it equals the whole name or is a prefix followed by one of the listed
    /// separators; the full-width parenthesis is included. For example, the brand "Kimi" matches
    /// "Kimi (Beta)" and "Kimi-x", but not "Kimiko". The Length guard keeps the index lookup inside
    /// the string.
    /// </summary>
    private static bool MatchesBrand(string displayName, params string[] brands) =>
        brands.Any(brand => displayName.Equals(brand, StringComparison.OrdinalIgnoreCase) ||
                            (displayName.StartsWith(brand, StringComparison.OrdinalIgnoreCase) &&
                             displayName.Length > brand.Length &&
                             displayName[brand.Length] is ' ' or '(' or '-' or '.' or '_' or '（'));

    /// <summary>
    /// Only whole tokens count. "--uninstall" and "/uninstall" match in any case, but
    /// "--uninstall=all" does not. A null argument string is treated as empty.
    /// </summary>
    private static bool HasUninstallArgument(string arguments) =>
        (arguments ?? string.Empty).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Any(argument => argument.Equals("--uninstall", StringComparison.OrdinalIgnoreCase) ||
                             argument.Equals("/uninstall", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both separator styles are rewritten to the platform separator so Windows-style targets yield
    /// a file name even where the separator differs. A target ending in a separator yields an empty
    /// name.
    /// </summary>
    private static string FileName(string target)
    {
        try
        {
            return Path.GetFileName(target.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
        }
        catch (ArgumentException)
        {
            // A path Path refuses to parse gives an empty name instead of an exception, so the
            // caller's lookups simply fail to match.
            return string.Empty;
        }
    }

    private static string FileExtension(string fileName)
    {
        try
        {
            // The result includes the leading dot, for example ".txt", and is empty when the name
            // has no extension.
            return Path.GetExtension(fileName);
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Called once from the static field initializer. The dictionary is case-insensitive, so
    /// "WINWORD.EXE" and "winword.exe" are the same key.
    /// </summary>
    private static Dictionary<string, LauncherAppCategory> BuildExecutableCategories()
    {
        var categories = new Dictionary<string, LauncherAppCategory>(StringComparer.OrdinalIgnoreCase);
        // Uses the indexer rather than Dictionary.Add, so a name listed twice does not throw. The
        // later Add call's category wins, which makes the order of the calls below significant for
        // duplicates.
        void Add(LauncherAppCategory category, params string[] names)
        {
            foreach (var name in names) categories[name] = category;
        }

        Add(LauncherAppCategory.Office,
            "winword.exe", "excel.exe", "powerpnt.exe", "onenote.exe", "outlook.exe", "olk.exe",
            "msaccess.exe", "mspub.exe", "visio.exe", "winproj.exe", "wps.exe", "et.exe",
            "wpp.exe", "wpsoffice.exe", "ksolaunch.exe", "soffice.exe", "swriter.exe",
            "scalc.exe", "simpress.exe", "sbase.exe", "sdraw.exe", "smath.exe",
            "obsidian.exe", "notion.exe", "typora.exe", "zotero.exe", "logseq.exe",
            "siyuan.exe", "acrobat.exe", "acrord32.exe", "sumatrapdf.exe",
            "foxitpdfreader.exe", "foxitphantompdf.exe", "pdfgear.exe", "xmind.exe",
            "edrawmax.exe", "edrawmind.exe", "mindmaster.exe", "calibre.exe",
            "anki.exe", "evernote.exe", "yinxiang.exe", "yuque.exe", "ticktick.exe",
            "todoist.exe", "youdaonote.exe", "cajviewer.exe", "e-study.exe", "cnkiestudy.exe",
            "texworks.exe", "miktex-console.exe",
            "draw.io.exe", "drawio.exe", "wenyan.exe", "ofdreader.exe", "suwellreader.exe");
        // Some entries contain spaces because FileName keeps the file name exactly as it appears
        // in the target, spaces included.
        Add(LauncherAppCategory.Ai,
            "chatgpt.exe", "claude.exe", "gemini.exe", "deepseek.exe", "kimi.exe", "doubao.exe",
            "yuanbao.exe", "tongyi.exe", "grok.exe", "grok bot.exe", "cherrystudio.exe", "cherry studio.exe",
            "ollama app.exe", "ollama.exe", "lm studio.exe", "lmstudio.exe", "jan.exe",
            "chatbox.exe", "anythingllm.exe", "poe.exe", "perplexity.exe", "copilot.exe",
            "cursor.exe", "windsurf.exe", "zcode.exe", "qoder.exe", "qoder cn.exe",
            "trae.exe", "trae cn.exe", "codebuddy.exe", "coffee-cli.exe", "coffee cli.exe",
            "antigravity.exe", "kiro.exe", "comate.exe", "lingma.exe", "aicross.exe",
            "cc switch.exe", "cc-switch.exe", "ccswitch.exe", "yourmem.exe", "skills-manager.exe");
        Add(LauncherAppCategory.WebAndCommunication,
            "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe", "arc.exe",
            "centbrowser.exe", "360chrome.exe", "360chromex.exe", "360se.exe",
            "quark.exe", "sogouexplorer.exe", "qqbrowser.exe", "ucbrowser.exe",
            "floorp.exe", "zen.exe", "librewolf.exe", "waterfox.exe", "thorium.exe", "chromium.exe",
            "wechat.exe", "weixin.exe", "qq.exe", "qqnt.exe", "tim.exe", "telegram.exe", "discord.exe",
            "slack.exe", "teams.exe", "ms-teams.exe",
            "zoom.exe", "dingtalk.exe", "dingtalklauncher.exe", "lark.exe", "feishu.exe", "feishulauncher.exe",
            "wxwork.exe", "wemeetapp.exe", "wemeet.exe", "welink.exe", "thunderbird.exe",
            "foxmail.exe", "mailmaster.exe", "neteasemail.exe", "skype.exe", "whatsapp.exe",
            "element.exe", "signal.exe", "kook.exe", "yy.exe");
        Add(LauncherAppCategory.MediaAndEntertainment,
            "vlc.exe", "potplayermini64.exe", "potplayermini.exe", "potplayer64.exe", "potplayer.exe", "mpv.exe",
            "mpvnet.exe", "mpc-hc64.exe", "mpc-be64.exe", "wmplayer.exe", "cloudmusic.exe",
            "qqmusic.exe", "kugou.exe", "kuwo.exe", "spotify.exe", "itunes.exe",
            "applemusic.exe", "foobar2000.exe", "musicbee.exe", "aimp.exe",
            "lx-music-desktop.exe", "yesplaymusic.exe", "saltplayer.exe", "ximalaya.exe",
            "bilibili.exe", "qqlive.exe", "qyclient.exe", "iqiyi.exe", "youkumedia.exe", "youku.exe", "mgtv.exe", "douyin.exe",
            "kodi.exe", "plex.exe", "jellyfinmediaplayer.exe",
            "duoduowallpaper.exe", "wallpaper32.exe", "wallpaper64.exe", "lively.exe", "qianqianwallpaper.exe", "bagspeak.exe");
        Add(LauncherAppCategory.Games,
            "steam.exe", "epicgameslauncher.exe", "galaxyclient.exe", "goggalaxy.exe", "battle.net.exe",
            "battle.net launcher.exe", "battlenet.exe", "ubisoftconnect.exe", "upc.exe",
            "eadesktop.exe", "riotclientservices.exe", "wegame.exe", "playnite.desktopapp.exe",
            "playnite.fullscreenapp.exe", "xboxpcapp.exe", "uu.exe", "leigod.exe",
            "biubiu.exe", "qiyou.exe", "xunyou.exe", "heybox.exe", "heyboxapp.exe", "xiaoheihe.exe",
            "wow.exe", "wowclassic.exe", "yuanshen.exe", "starrail.exe", "zenlesszonezero.exe",
            "leagueclient.exe", "prismlauncher.exe", "hmcl.exe", "pcl2.exe",
            "hyp.exe", "curseforge.exe", "modrinth.exe");
        Add(LauncherAppCategory.Design,
            "photoshop.exe", "illustrator.exe", "indesign.exe", "afterfx.exe", "adobe premiere pro.exe",
            "lightroom.exe", "lightroomclassic.exe", "adobe audition.exe",
            "figma.exe", "blender.exe",
            "gimp.exe", "gimp-2.10.exe", "gimp-3.exe", "inkscape.exe", "inkview.exe",
            "krita.exe", "paintdotnet.exe", "mspaint.exe", "obs64.exe", "obs32.exe", "capcut.exe",
            "jianyingpro.exe", "resolve.exe", "audacity.exe", "snipaste.exe", "pixpin.exe",
            "sharex.exe", "picgo.exe", "pureref.exe", "eagle.exe", "billfish.exe",
            "honeyview.exe", "imageglass.exe", "xnviewmp.exe", "fsviewer.exe", "photo.exe", "designer.exe", "publisher.exe",
            "aseprite.exe", "cinema 4d.exe", "maya.exe", "3dsmax.exe", "acad.exe",
            "coreldrw.exe", "corelpp.exe", "corelcap.exe", "qgis-bin.exe",
            "qgis-ltr-bin.exe", "arcgispro.exe", "arcmap.exe", "geolibre.exe", "sketchup.exe",
            "rhino.exe", "revit.exe", "sldworks.exe", "canva.exe", "mastergo.exe", "x-rite color assistant.exe");
        Add(LauncherAppCategory.Development,
            "code.exe", "zed.exe", "devenv.exe", "idea64.exe", "pycharm64.exe", "webstorm64.exe", "clion64.exe",
            "rider64.exe", "datagrip64.exe", "goland64.exe", "phpstorm64.exe", "rubymine64.exe", "rustrover64.exe",
            "androidstudio64.exe", "studio64.exe", "rstudio.exe", "r.exe", "rgui.exe",
            "powershell.exe", "pwsh.exe", "cmd.exe", "wt.exe", "windowsterminal.exe",
            "mintty.exe", "putty.exe", "mobaxterm.exe", "xshell.exe", "xftp.exe",
            "finalshell.exe", "termius.exe", "tabby.exe", "electerm.exe", "windterm.exe",
            "git-bash.exe", "git-gui.exe", "git-cmd.exe", "node.exe", "python.exe", "pythonw.exe",
            "compil32.exe", "wechatdevtools.exe",
            "hbuilderx.exe", "dbeaver.exe", "navicat.exe", "tableplus.exe", "heidisql.exe",
            "docker desktop.exe", "postman.exe", "apifox.exe", "insomnia.exe",
            "bruno.exe", "reqable.exe", "notepad++.exe", "sublime_text.exe", "winmergeu.exe",
            "bcompare.exe", "githubdesktop.exe", "sourcetree.exe", "fork.exe", "fiddler.exe",
            "wireshark.exe", "local project bridge.exe");
        Add(LauncherAppCategory.SystemTools,
            "explorer.exe", "notepad.exe", "calc.exe", "taskmgr.exe", "control.exe", "regedit.exe",
            "mmc.exe", "msinfo32.exe", "resmon.exe", "cleanmgr.exe", "dfrgui.exe", "eventvwr.exe",
            "perfmon.exe", "msconfig.exe", "mdsched.exe", "charmap.exe", "magnify.exe", "narrator.exe",
            "osk.exe", "livecaptions.exe", "voiceaccess.exe", "psr.exe", "recdisc.exe",
            "iscsicpl.exe", "odbcad32.exe", "dcomcnfg.exe", "snippingtool.exe", "7zfm.exe",
            "winrar.exe", "bandizip.exe", "peazip.exe", "360zip.exe", "everything.exe",
            "powertoys.exe", "procexp.exe", "procexp64.exe", "processhacker.exe", "systeminformer.exe",
            "wiztree.exe", "wiztree64.exe", "treesize.exe", "spacesniffer.exe",
            "onedrive.exe", "baidunetdisk.exe", "aliyundrive.exe", "alidrive.exe", "quarkclouddrive.exe", "dropbox.exe",
            "googledrivefs.exe", "filezilla.exe", "winscp.exe", "syncthing.exe",
            "qbittorrent.exe", "transmission-qt.exe", "motrix.exe", "idman.exe", "thunder.exe", "ndm.exe", "fdm.exe",
            "localsend_app.exe", "todesk.exe", "rustdesk.exe",
            "sunloginclient.exe", "teamviewer.exe", "anydesk.exe", "mstsc.exe", "gameviewer.exe", "easyconnect.exe",
            "cpuz.exe", "gpuz.exe", "diskinfo64.exe", "crystaldiskinfo.exe",
            "hwinfo64.exe", "aida64.exe", "ssdfresh.exe", "aomeibackupper.exe", "backupper.exe",
            "360safe.exe", "huorong.exe", "sysdiag.exe", "dism++.exe", "geek.exe",
            "nvidia app.exe", "lenovopcmgr.exe", "pcmgr.exe", "qqpcmgr.exe", "norrotia.exe", "metrik.exe",
            "quicklook.exe", "ditto.exe", "ecopaste.exe", "clash-verge.exe", "clash-nyanpasu.exe",
            "flclash.exe", "mihomo-party.exe", "v2rayn.exe", "hiddify.exe",
            "utools.exe", "quicker.exe", "listary.exe");
        // Returned as the writable Dictionary type, but the only reference to it is stored in a
        // private readonly field and nothing in this class modifies it afterwards.
        return categories;
    }
}
