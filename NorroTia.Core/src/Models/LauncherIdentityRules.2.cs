/*
 * Decides which launcher entries are the same application and picks names for them. Each entry is
 * reduced to a target key, its arguments minus known harmless ones, and an upper-cased name. Group
 * feeds these through three dictionaries, so exact matches join first and name matches join only
 * under the same target. PreferDisplayName swaps a name that is just the executable's file name
 * for a shortcut name. FindLaunchVariantFamilies flags directories that hold many shortcuts of one
 * channel.
 */
namespace NorroTia.Core.Models;

/// <summary>极少数应用会把账号、作用域标识直接拼到命令行尾部（如 WhatsApp 的
/// --source-shortcut-location=startMenu|startupAppId=...）。此前载入会把每个人的入口
/// 都当成独立应用，同一个 WhatsApp 被刷出许多条重复记录，而真正能打开的只有其中一条。
/// 去掉这些无害参数后目标相同、规范化名称相同，就能认出它们是同一个应用。规则独立于
/// WinUI，便于单测。</summary>
public static class LauncherIdentityRules
{
    /// <summary>已知无害的参数前缀。故意不做全量白名单：一条误认为有害的参数只会让同一
    /// 应用残留两条记录（和修复前的行为一样），反过来把重要参数一并丢掉却会让程序张冠李戴。
    /// 大小写不敏感，且同样匹配外面套引号（%AppData%\...\Discord.exe"）的 Switcharoo 条目。</summary>
    private static readonly string[] BenignArgumentPrefixes =
    [
        "--source-shortcut-location=",
    ];

    /// <summary>发现快照里同一目标会对应多条入口，所以这里是目标内键（不带 native: 前缀）。</summary>
    public static string TargetKey(LauncherIdentityInput input)
    {
        // Keys are tried in the order executable path, AppUserModelId, then path, and the prefixes
        // keep the three kinds from colliding. The AppUserModelId is trimmed but keeps its case,
        // and CandidatePath is used only when TargetPath is null.
        if (!string.IsNullOrWhiteSpace(input.ExecutablePath))
        {
            return "exe:" + Normalize(input.ExecutablePath);
        }

        if (!string.IsNullOrWhiteSpace(input.AppUserModelId))
        {
            return "aumid:" + input.AppUserModelId.Trim();
        }

        return "path:" + Normalize(input.TargetPath ?? input.CandidatePath ?? string.Empty);
    }

    /// <summary>丢掉无害参数后剩下的部分（去空白）。返回空串表示“启动它等价于单纯打开程序”。</summary>
    public static string StripBenignArguments(string arguments)
    {
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return string.Empty;
        }

        // Splits on unquoted whitespace and rejoins the kept tokens with single spaces, e.g.
        // '--source-shortcut-location=startMenu  --profile "A B"' becomes '--profile "A B"'.
        var kept = new List<string>();
        var index = 0;
        while (index < arguments.Length)
        {
            while (index < arguments.Length && char.IsWhiteSpace(arguments[index]))
            {
                index++;
            }

            if (index >= arguments.Length)
            {
                break;
            }

            // 引号包住的参数按一个整体取出，避免把带空白的值错切成两半。
            var start = index;
            var inQuotes = false;
            // Quotes also toggle inside a token, so --x="a b" stays whole, and an unclosed quote
            // makes the rest of the string one token.
            for (; index < arguments.Length; index++)
            {
                var character = arguments[index];
                if (character == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (char.IsWhiteSpace(character) && !inQuotes)
                {
                    break;
                }
            }

            var token = arguments[start..index];
            if (!IsBenignToken(token))
            {
                kept.Add(token);
            }
        }

        return kept.Count == 0 ? string.Empty : string.Join(' ', kept).Trim();
    }

    /// <summary>渠道名/简介不影响是不是同一个程序（Edge 弹窗入口会另造一个“扩充”名字）。</summary>
    public static string NameKey(string displayName) => (displayName ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>把条目归成“同一个应用”的簇，簇按首次出现的位置排序。
    ///
    /// 先按“目标 + 去掉无害参数后的参数”精确归簇，这是对快照里可能残留的重复做兜底；
    /// 再按“目标 + 规范化名称”把剩下的接上，把“参数里带账号标识”的兄弟入口收进来。
    /// 后者必须带上目标：Slack 这类 Electron 程序把每个频道做成一个快捷方式且名称各不相同，
    /// 若只按名称归簇就会把整个应用折成一条。</summary>
    public static IReadOnlyList<IReadOnlyList<T>> Group<T>(IEnumerable<T> items, Func<T, LauncherIdentityInput> describe)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(describe);

        var clusters = new List<List<T>>();
        var byTargetAndArguments = new Dictionary<(string Target, string Arguments), List<T>>();
        var byTargetAndName = new Dictionary<(string Target, string Name), List<T>>();
        var byTargetAndBareName = new Dictionary<(string Target, string Name), List<T>>();
        foreach (var item in items)
        {
            var input = describe(item);
            var target = TargetKey(input);
            var arguments = StripBenignArguments(input.Arguments);
            var name = NameKey(input.DisplayName);

            // A miss on the exact key falls back to the name. A bare entry may join any cluster
            // with that name under the same target, but an entry with arguments only joins a
            // cluster that already holds a bare entry. So for App --a, App (bare), App --c in that
            // order, all three merge; without the bare one, the two argument entries stay apart.
            if (!byTargetAndArguments.TryGetValue((target, arguments), out var cluster))
            {
                if (arguments.Length == 0)
                {
                    byTargetAndName.TryGetValue((target, name), out cluster);
                }
                else
                {
                    byTargetAndBareName.TryGetValue((target, name), out cluster);
                }
            }

            if (cluster is null)
            {
                cluster = [];
                clusters.Add(cluster);
            }

            cluster.Add(item);
            // TryAdd keeps the first cluster registered for each key. Blank names are never
            // indexed, so nameless entries join only on exact target and arguments.
            byTargetAndArguments.TryAdd((target, arguments), cluster);
            if (name.Length > 0)
            {
                byTargetAndName.TryAdd((target, name), cluster);
                if (arguments.Length == 0)
                {
                    byTargetAndBareName.TryAdd((target, name), cluster);
                }
            }
        }

        return clusters;
    }

    /// <summary>当主名退化成可执行文件名（无描述的程序那个裸字）时，挑一个商店起的名字。
    ///
    /// 先挑的是手写清单名，那里没有“入口名就是可执行文件名”的退化情形；开始菜单与
    /// AppUserModelId 的显示名则可能恰好就是可执行文件名，遇到时换用后者。</summary>
    public static string PreferDisplayName(string primaryName, string? executablePath, IEnumerable<string> shortcutNames)
    {
        ArgumentNullException.ThrowIfNull(shortcutNames);

        // The comparison uses the trimmed name, but the untrimmed primaryName is what comes back
        // when nothing replaces it.
        var primary = (primaryName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            string? executableName = null;
            try
            {
                executableName = Path.GetFileNameWithoutExtension(executablePath);
            }
            catch (ArgumentException)
            {
                // 含非法字符的路径（常见于 CommandLine 注册行）不是退化名，原样保留主名即可。
            }

            if (!string.IsNullOrEmpty(executableName)
                && string.Equals(primary, executableName, StringComparison.OrdinalIgnoreCase))
            {
                // The first non-blank shortcut name that differs from the primary wins, trimmed.
                // E.g. primary 'notes' for ...\Notes.exe with names 'NOTES' and ' Quick Notes '
                // gives 'Quick Notes'.
                foreach (var name in shortcutNames)
                {
                    var candidate = name?.Trim();
                    if (!string.IsNullOrWhiteSpace(candidate)
                        && !string.Equals(candidate, primary, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
        }

        return primaryName ?? string.Empty;
    }

    /// <summary>找出崩溃上报等程序的“编号启动副本”族群（同目录同渠道的快捷方式达标即是）。</summary>
    public static IReadOnlySet<string> FindLaunchVariantFamilies(
        IEnumerable<(string Key, string Directory, string Channel, bool IsShortcut)> rows,
        int threshold = 3)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var familyKeys = new HashSet<string>(StringComparer.Ordinal);
        // Non-shortcut rows are ignored, and groups compare directories ordinally and treat a null
        // channel as empty. With the default threshold 3, three shortcuts sharing a directory and
        // channel put all three keys in the set, while two put none.
        foreach (var cluster in rows
                     .Where(row => row.IsShortcut)
                     .GroupBy(row => (row.Directory, Channel: row.Channel ?? string.Empty)))
        {
            var shortcuts = cluster.ToList();
            if (shortcuts.Count < threshold)
            {
                continue;
            }

            foreach (var shortcut in shortcuts)
            {
                familyKeys.Add(shortcut.Key);
            }
        }

        return familyKeys;
    }

    /// <summary>
    /// Matches each prefix against the token as written and with surrounding quotes trimmed, so a
    /// fully quoted token still counts as benign.
    /// </summary>
    private static bool IsBenignToken(string token)
    {
        var unquoted = token.StartsWith('"') ? token.Trim('"') : token;
        foreach (var prefix in BenignArgumentPrefixes)
        {
            if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || unquoted.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string path)
    {
        var normalized = path.Trim();
        // Only fully qualified paths are resolved with GetFullPath and lose trailing separators;
        // relative or environment-variable paths are only trimmed. Upper-casing makes the key
        // case-insensitive.
        if (Path.IsPathFullyQualified(normalized))
        {
            try
            {
                normalized = Path.GetFullPath(normalized);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
            {
                // 含非法字符的路径（常见于 CommandLine 注册表项）原样参与比较即可。
            }

            normalized = normalized.TrimEnd('\\', '/');
        }

        return normalized.ToUpperInvariant();
    }
}
