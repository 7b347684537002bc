namespace NorroTia.Core.Dock;

// Resolves raw process/window names to canonical display names.
// Pure: no P/Invoke. Callers supply raw strings from the process runtime.
//
// Two-stage lookup:
//   1. Raw name → alias table (process names like "Weixin").
//   2. Executable file name → built-in table, only when the raw name carries no
//      identity beyond the executable.
// Normalize falls back to the cleaned raw name.
//
// A vague runtime title ("Electron") does not block the executable table lookup.

public static class AppDisplayNameRules
{
    public static string? TryResolveCanonicalName(string? executablePath, string? rawName = null)
    {
        // A null or blank raw name becomes empty, which counts as non-distinct, so the executable
        // table can still answer.
        string cleanedRaw = string.IsNullOrWhiteSpace(rawName) ? string.Empty : CleanRaw(rawName);
        // An alias hit wins even when the executable path names a different application.
        if (cleanedRaw.Length > 0 && KnownRawNameAliases.TryGetValue(cleanedRaw, out string? aliasedRaw))
        {
            return aliasedRaw;
        }

        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            // Surrounding whitespace is trimmed first and then quotes, so a quoted path still
            // yields its file name.
            string fileName = System.IO.Path.GetFileName(executablePath.Trim().Trim('"'));
            string exeStem = System.IO.Path.GetFileNameWithoutExtension(fileName);
            // fileName keeps its extension and the table keys end in ".exe", so a path with
            // another extension never matches.
            if (!string.IsNullOrWhiteSpace(fileName) &&
                IsNonDistinctRawName(cleanedRaw, exeStem) &&
                KnownExecutableNames.TryGetValue(fileName, out string? known))
            {
                return known;
            }
        }

        // Null means there is no canonical name; Normalize then falls back to the cleaned raw
        // name.
        return null;
    }

    // True when `cleaned` carries no identity beyond the executable process name and is
    // therefore unsafe to surface as a display title. Exact equality to the exe stem, raw host-
    // runtime descriptions (GenericRuntimeDescriptions), and the exe stem followed by a runtime
    // or version suffix all qualify ("Electron", "Electron 33", "Electron V33.0.0"); real titles
    // that merely share a prefix ("Electron Developer Guide") keep passing through.
    private static bool IsNonDistinctRawName(string cleaned, string exeStem)
    {
        if (cleaned.Length == 0 ||
            string.Equals(cleaned, exeStem, StringComparison.OrdinalIgnoreCase) ||
            GenericRuntimeDescriptions.Contains(cleaned))
        {
            return true;
        }

        // Stems shorter than four characters never take the suffix rule. With stem "QQ", a raw
        // name "QQ 9" still passes as a distinct title.
        if (exeStem.Length >= 4 &&
            cleaned.StartsWith(exeStem, StringComparison.OrdinalIgnoreCase) &&
            cleaned.Length > exeStem.Length &&
            char.IsWhiteSpace(cleaned[exeStem.Length]))
        {
            // A single whitespace character must follow the stem, so "Electron33" and
            // "Electron-33" do not qualify. For "Electron V33.0.0" the suffix is "V33.0.0"; for
            // "Electron Developer Guide" it is "Developer Guide", which fails every test below.
            string suffix = cleaned[(exeStem.Length + 1)..].Trim();
            if (suffix.Length > 0 &&
                (GenericRuntimeDescriptions.Contains(suffix) ||
                 char.IsDigit(suffix[0]) ||
                 ((suffix[0] == 'V' || suffix[0] == 'v') && suffix.Length > 1 && char.IsDigit(suffix[1]))))
            {
                return true;
            }
        }

        return false;
    }

    // A canonical name wins; otherwise the cleaned raw name, or null when nothing is left.
    public static string? Normalize(string? rawName, string? executablePath = null)
    {
        string? canonical = TryResolveCanonicalName(executablePath, rawName);
        if (canonical != null)
        {
            return canonical;
        }

        if (string.IsNullOrWhiteSpace(rawName))
        {
            // A raw name that is null or blank, with no canonical match, yields null rather than
            // an empty string.
            return null;
        }

        string cleaned = CleanRaw(rawName);
        return cleaned.Length == 0 ? null : cleaned;
    }

    private static string CleanRaw(string rawName)
    {
        string result = rawName.Trim();
        // The length guard leaves a bare ".exe" as it is instead of emptying it. Only one suffix
        // is removed: "a.exe.exe" becomes "a.exe", and "QQ .exe" becomes "QQ".
        if (result.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && result.Length > ".exe".Length)
        {
            result = result[..^".exe".Length].Trim();
        }

        return result;
    }

    // Known process executables. Matching is case-insensitive
    // to mirror Windows' case-insensitive filesystem.
    private static readonly Dictionary<string, string> KnownExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Weixin.exe"] = "微信",
        ["WeChat.exe"] = "微信",
        ["WeChatAppEx.exe"] = "微信小程序",
        ["WXWork.exe"] = "企业微信",
        ["DingTalk.exe"] = "钉钉",
        ["DingtalkLauncher.exe"] = "钉钉",
        ["Feishu.exe"] = "飞书",
        ["Lark.exe"] = "Lark",
        ["QQ.exe"] = "QQ",
        ["QQNT.exe"] = "QQ",
        ["TIM.exe"] = "TIM",
        ["QQMusic.exe"] = "QQ音乐",
        ["cloudmusic.exe"] = "网易云音乐",
        ["KuGou.exe"] = "酷狗音乐",
        ["BaiduNetdisk.exe"] = "百度网盘",
        ["AliyunDrive.exe"] = "阿里云盘",
        ["QuarkCloudDrive.exe"] = "夸克网盘",
        ["wps.exe"] = "WPS 文字",
        ["et.exe"] = "WPS 表格",
        ["wpp.exe"] = "WPS 演示",
        ["wpsoffice.exe"] = "WPS Office",
        ["ksolaunch.exe"] = "WPS Office",
        ["Douyin.exe"] = "抖音",
        ["bilibili.exe"] = "哔哩哔哩",
        ["SunloginClient.exe"] = "向日葵",
        ["ToDesk.exe"] = "ToDesk",
        ["explorer.exe"] = "文件资源管理器",
        ["control.exe"] = "控制面板",
        ["AliWorkbench.exe"] = "千牛工作台",
        ["QianNiu.exe"] = "千牛工作台",
        ["AliIM.exe"] = "阿里旺旺",
        ["AliWangWang.exe"] = "阿里旺旺",
        ["CNPrintClient.exe"] = "菜鸟打印",
        ["PddWorkbench.exe"] = "拼多多商家工作台",
        ["PddWebWorkbench.exe"] = "拼多多商家工作台",
        ["PinduoduoWorkbench.exe"] = "拼多多商家工作台",
        ["PddMerchant.exe"] = "拼多多商家工作台",
        ["PddIM.exe"] = "拼多多商家客服",
        ["PDDPrintClient.exe"] = "拼多多打印",
        ["DouDian.exe"] = "抖店",
        ["DoudianClient.exe"] = "抖店",
        ["DoudianWorkbench.exe"] = "抖店",
        ["DoudianFeige.exe"] = "飞鸽客服",
        ["OceanEngine.Feige.exe"] = "飞鸽客服",
        ["Feige.exe"] = "飞鸽",
        ["JingMai.exe"] = "京麦",
        ["JMWorkstation.exe"] = "京麦",
        ["JMWorkBench.exe"] = "京麦",
        ["JDWorkbench.exe"] = "京麦",
        ["JDShopAssistant.exe"] = "京麦",
        ["jm_dd_workbench.exe"] = "京东咚咚",
        ["dd_workbench_jd.exe"] = "京东咚咚",
        ["JDDongDong.exe"] = "京东咚咚",
        ["DongDong.exe"] = "京东咚咚",
        ["KuaishouShop.exe"] = "快手小店",
        ["kuaishou_shop.exe"] = "快手小店",
        ["KwaiShop.exe"] = "快手小店",
        ["KsImClient.exe"] = "快手客服",
        ["QianFan.exe"] = "小红书千帆",
        ["XhsQianFan.exe"] = "小红书千帆",
        ["WangDianTong.exe"] = "旺店通",
        ["WdtErp.exe"] = "旺店通",
        ["WdtClient.exe"] = "旺店通",
        ["JuShuiTan.exe"] = "聚水潭",
        ["msedge.exe"] = "Edge",
        ["chrome.exe"] = "Chrome",
        ["firefox.exe"] = "Firefox",
        ["Code.exe"] = "VS Code",
        ["ms-teams.exe"] = "Teams",
        ["Teams.exe"] = "Teams",
        ["Telegram.exe"] = "Telegram",
        ["Discord.exe"] = "Discord",
        ["Slack.exe"] = "Slack",
        ["Notion.exe"] = "Notion",
        ["Obsidian.exe"] = "Obsidian",
    };

    // Case-insensitive raw-name aliases, checked before the executable table. Used when the
    // input is a process or window name rather than an executable path.
    private static readonly Dictionary<string, string> KnownRawNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Weixin"] = "微信",
        ["WeChat"] = "微信",
        ["WXWork"] = "企业微信",
        ["WeChat Work"] = "企业微信",
        ["WeChatWork"] = "企业微信",
        ["WeCom"] = "企业微信",
        ["DingTalk"] = "钉钉",
        ["DingtalkLauncher"] = "钉钉",
        ["Feishu"] = "飞书",
        ["QQNT"] = "QQ",
        ["QQMusic"] = "QQ音乐",
        ["BaiduNetdisk"] = "百度网盘",
        ["AliyunDrive"] = "阿里云盘",
        ["QuarkCloudDrive"] = "夸克网盘",
        ["SunloginClient"] = "向日葵",
        ["cloudmusic"] = "网易云音乐",
        ["WPS Writer"] = "WPS 文字",
        ["WPS Spreadsheets"] = "WPS 表格",
        ["WPS Presentation"] = "WPS 演示",
        ["Windows Explorer"] = "文件资源管理器",
        ["Windows Control Panel"] = "控制面板",
        ["Control Panel"] = "控制面板",
        ["AliWorkbench"] = "千牛工作台",
        ["AliWorkbench Application"] = "千牛工作台",
        ["QianNiu"] = "千牛工作台",
        ["QianNiu Workbench"] = "千牛工作台",
        ["Taobao Seller Workbench"] = "千牛工作台",
        ["AliIM"] = "阿里旺旺",
        ["AliWangWang"] = "阿里旺旺",
        ["Alibaba TradeManager"] = "阿里旺旺",
        ["CNPrintClient"] = "菜鸟打印",
        ["PddWorkbench"] = "拼多多商家工作台",
        ["PddWebWorkbench"] = "拼多多商家工作台",
        ["PinduoduoWorkbench"] = "拼多多商家工作台",
        ["Pinduoduo Workbench"] = "拼多多商家工作台",
        ["PDD Workbench"] = "拼多多商家工作台",
        ["PddMerchant"] = "拼多多商家工作台",
        ["PddIM"] = "拼多多商家客服",
        ["PDDPrintClient"] = "拼多多打印",
        ["DouDian"] = "抖店",
        ["DoudianClient"] = "抖店",
        ["DoudianWorkbench"] = "抖店",
        ["DoudianFeige"] = "飞鸽客服",
        ["OceanEngine.Feige"] = "飞鸽客服",
        ["Feige"] = "飞鸽",
        ["JingMai"] = "京麦",
        ["JMWorkstation"] = "京麦",
        ["JMWorkBench"] = "京麦",
        ["JDWorkbench"] = "京麦",
        ["JDShopAssistant"] = "京麦",
        ["jm_dd_workbench"] = "京东咚咚",
        ["dd_workbench_jd"] = "京东咚咚",
        ["JDDongDong"] = "京东咚咚",
        ["DongDong"] = "京东咚咚",
        ["KuaishouShop"] = "快手小店",
        ["kuaishou_shop"] = "快手小店",
        ["KwaiShop"] = "快手小店",
        ["KsImClient"] = "快手客服",
        ["QianFan"] = "小红书千帆",
        ["XhsQianFan"] = "小红书千帆",
        ["WangDianTong"] = "旺店通",
        ["WdtErp"] = "旺店通",
        ["WdtClient"] = "旺店通",
        ["JuShuiTan"] = "聚水潭",
    };

    // Host-runtime descriptions: names of the hosting runtime (Electron/Chromium/CEF) or
    // generic words rather than the application. A raw name equal to one of these, or the exe
    // stem followed by one of these or a version suffix ("Electron 33", "Electron V33.0.0"),
    // is not treated as a distinct title.
    private static readonly HashSet<string> GenericRuntimeDescriptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "Electron",
        "Chromium",
        "CEF",
        "CefClient",
        "CefSharp",
        "nwjs",
        "Application",
        "Main",
        "Client",
        "Launcher",
        "Desktop",
        "App",
    };
}
