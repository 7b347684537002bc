using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorroTia.Core.TopBar;

/// <summary>
/// Pure tray-entry label/process matching rules.
/// </summary>
public static class TrayArtworkMatchRules
{
    /// <summary>
    /// Dashes and bars only split when surrounded by spaces, so hyphenated names such as "Foo-Bar"
    /// stay whole. Full-width colon and brackets split without a space.
    /// </summary>
    private static readonly string[] SegmentSeparators =
        [" - ", " – ", " — ", ": ", "：", " | ", " · ", " (", "（", " [", "【"];

    private static readonly string[] CjkMetadataSuffixes =
        ["防护中心", "安全中心", "主程序", "客户端", "桌面版", "电脑版", "启动器", "64位", "32位", "PC版", "服务"];

    private static readonly string[] AsciiMetadataSuffixes =
        ["for windows", "64-bit", "32-bit", "64 bit", "32 bit", "desktop", "launcher", "client", "setup", "x64", "x86", "app"];

    private static readonly HashSet<string> GenericConciseLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "助手", "中心", "工具", "服务", "管家", "管理", "设置", "桌面", "安全", "系统", "更新", "下载",
        "客户端", "桌面版", "主程序", "程序", "应用", "软件", "图标", "通知", "提醒",
    };

    // Best-effort filter for titles of hidden helper windows.
    private static readonly HashSet<string> IgnoredWindowTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Default IME", "MSCTFIME UI", "Message", "Hidden Window", "TrayIcon",
        "tray_icon_app", "Program Manager", "OleMainThreadWndName", "CiceroUIWndFrame",
        "Dwm", "MCI command handling window", "NVOGLDCInvisibleWindow",
        "BroadcastEventWindow", "Task Host Window", "BluetoothNotificationAreaIconWindowClass",
        "SystemResourceNotifyWindow", "NetDDE Agent", "DDE Server Window",
        "MediaContextNotificationWindow", "MS_WebcheckMonitor", "HiddenFaxWindow",
    };

    // Multi-document hosts legitimately expose per-tab/per-file captions.
    private static readonly HashSet<string> MultiDocumentExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "msedge.exe", "chrome.exe", "firefox.exe", "brave.exe", "opera.exe",
        "vivaldi.exe", "arc.exe", "360chrome.exe", "360se.exe", "qqbrowser.exe",
        "sogouexplorer.exe", "explorer.exe", "code.exe", "devenv.exe", "notepad.exe",
        "notepad++.exe", "winword.exe", "excel.exe", "powerpnt.exe", "wps.exe",
        "et.exe", "wpp.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "windowsterminal.exe",
    };

    /// <summary>
    /// Collapses every whitespace run to one space and trims the ends, so the label comparisons
    /// below can use plain Equals/StartsWith. The look-alike dot character is mapped to an ASCII
    /// period first.
    /// </summary>
    public static string Normalize(string value) =>
        string.Join(' ', value.Replace('․', '.').Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Leading blank lines are skipped, so the result is the first non-empty line. Empty input, or
    /// input made only of line breaks, gives "".
    /// </summary>
    public static string FirstLine(string value) =>
        value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    /// <summary>Letters/digits only, for exact process-name comparison.</summary>
    public static string Compact(string value) =>
        new(value.Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Collapses the messenger's alternate process names to one product key;
    /// any other application name is returned unchanged.
    /// </summary>
    public static string Product(string application) =>
        application.Equals("WeChat", StringComparison.OrdinalIgnoreCase)
        || application.Equals("Weixin", StringComparison.OrdinalIgnoreCase)
            ? "weixin"
            : application;

    /// <summary>
    /// Maps known system tray labels to Windows system glyphs. An empty label
    /// gets a generic glyph; unknown labels return null.
    /// </summary>
    public static string? TryGetSystemGlyph(string name)
    {
        var trimmed = name.Trim();
        // Whitespace-only names trim to empty and get this glyph, yet IsKnownSystemGlyphLabel
        // still reports false for them.
        if (trimmed.Length == 0)
        {
            return "\uE71D";
        }

        // The Bluetooth labels must match exactly. The other system labels below match by prefix,
        // so trailing status text is allowed.
        if (trimmed is "蓝牙设备" or "Bluetooth Devices")
        {
            return "\uE702";
        }

        if (trimmed.StartsWith("安全删除硬件", StringComparison.Ordinal)
            || trimmed.StartsWith("Safely Remove Hardware", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE88E";
        }

        if (trimmed.StartsWith("Windows 安全中心", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Windows Security", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE83D";
        }

        return null;
    }

    /// <summary>True when a tray label maps to a known system glyph.</summary>
    public static bool IsKnownSystemGlyphLabel(string name) =>
        !string.IsNullOrWhiteSpace(name) && TryGetSystemGlyph(name) is not null;

    /// <summary>
    /// True when the path names NorroTia's own executable.
    /// </summary>
    public static bool IsNorroTiaExecutablePath(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Only the file name is compared, so the directory does not matter.
        return Path.GetFileName(executablePath.Trim())
            .Equals("NorroTia.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Executables whose tray artwork is taken from the executable's own icon
    /// resources rather than Explorer's cached tray icon.
    /// </summary>
    public static bool PrefersExecutableResourceArtwork(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        var name = Path.GetFileName(executablePath.Trim());
        return name.Equals("NorroTia.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("QQ.exe", StringComparison.OrdinalIgnoreCase)
            || name.Equals("QQNT.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Chooses where the artwork for a tray-icon lookup comes from: the current
    /// app's brand, the executable's resources, or the default snapshot.
    /// </summary>
    public static LiveTrayArtworkPreference ResolveLiveArtworkPreference(
        uint resolvedProcessId,
        uint currentProcessId,
        string? currentProcessPath,
        IReadOnlyList<string> candidatePaths)
    {
        ArgumentNullException.ThrowIfNull(candidatePaths);
        // A process id of 0 means unknown and never identifies the current app.
        if (resolvedProcessId != 0 && currentProcessId != 0 && resolvedProcessId == currentProcessId)
        {
            // NorroTia's own tray icon keeps its configured brand artwork.
            return LiveTrayArtworkPreference.CurrentAppBrand;
        }

        // Blank paths are dropped and duplicates are compared case-insensitively before the checks
        // below.
        var distinct = candidatePaths.Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Every distinct path must prefer resource artwork. One other executable, or no usable
        // path at all, falls back to the snapshot.
        if (distinct.Length == 0 || !distinct.All(PrefersExecutableResourceArtwork))
        {
            return LiveTrayArtworkPreference.DefaultSnapshot;
        }

        // Brand artwork needs every path to be NorroTia.exe and one of them to equal the current
        // process path in full. A copy at another location gets its executable resources instead.
        if (distinct.All(IsNorroTiaExecutablePath) && !string.IsNullOrWhiteSpace(currentProcessPath)
            && distinct.Any(path => string.Equals(path, currentProcessPath, StringComparison.OrdinalIgnoreCase)))
        {
            return LiveTrayArtworkPreference.CurrentAppBrand;
        }

        return LiveTrayArtworkPreference.ExecutableResource;
    }

    /// <summary>
    /// Keeps multi-window icon hosts from turning a browser/document title or
    /// Explorer's parsed namespace title into tray product metadata.
    /// </summary>
    public static bool IsMultiDocumentProcessName(string executableName) =>
        !string.IsNullOrWhiteSpace(executableName)
        && MultiDocumentExecutables.Contains(executableName.Trim());

    /// <summary>
    /// Accepts compact UI window titles while rejecting known hidden-window,
    /// URL, and path titles.
    /// </summary>
    public static bool IsUsableProcessWindowTitle(string? rawTitle)
    {
        if (string.IsNullOrWhiteSpace(rawTitle))
        {
            return false;
        }

        // Only the first line counts. Titles outside 2 to 48 characters after normalization are
        // rejected.
        var title = Normalize(FirstLine(rawTitle));
        if (title.Length is < 2 or > 48)
        {
            return false;
        }

        if (IgnoredWindowTitles.Contains(title))
        {
            return false;
        }

        if (title.StartsWith("GDI+ Window", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("Qt5QWindow", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("Qt6QWindow", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("Chrome Legacy Window", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            || title.StartsWith("\\\\", StringComparison.Ordinal)
            || title is [var drive, ':', '\\' or '/', ..] && char.IsAsciiLetter(drive))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the product prefix before the first common label/status
    /// separator (e.g. "UU加速器"). Matching this prefix lets transient
    /// state suffixes ("UU加速器 已断开", "Steam - 已启动") resolve the same
    /// entry after a process relaunch.
    /// </summary>
    public static string LeadingSegment(string firstLine)
    {
        if (firstLine.Length == 0)
        {
            return "";
        }

        var firstSeparator = firstLine.Length;
        foreach (var separator in SegmentSeparators)
        {
            var index = firstLine.IndexOf(separator, StringComparison.Ordinal);
            // index > 0 ignores a separator at position 0, so the lead is never cut to empty.
            // Across all separators the earliest one wins. Example: "Steam - 已启动" gives "Steam".
            if (index > 0 && index < firstSeparator)
            {
                firstSeparator = index;
            }
        }

        // With no separator the whole trimmed line is returned.
        return firstLine[..firstSeparator].Trim();
    }

    /// <summary>
    /// True when <paramref name="current"/> is longer than <paramref name="label"/> and
    /// begins with it at a label boundary (whitespace or a common separator),
    /// so "Windows 安全中心" does not match "Windows 安全中心服务".
    /// </summary>
    public static bool HasLabelPrefix(string current, string label) =>
        label.Length >= 2
        && current.Length > label.Length
        && current.StartsWith(label, StringComparison.OrdinalIgnoreCase)
        && IsLabelBoundary(current[label.Length]);

    /// <summary>
    /// True when two full-length first lines denote the same tray entry despite
    /// different trailing suffixes (e.g., "UU加速器 已断开" vs
    /// "UU加速器 已连接"). Uses the
    /// leading product segment so truncated tooltips ("迅雷进程守护 工作
    /// 中...") and status phrasing changes still match.
    /// </summary>
    public static bool MatchesSameAppLabel(string currentFirstLine, string capturedFirstLine)
    {
        var current = Normalize(currentFirstLine);
        var captured = Normalize(capturedFirstLine);
        // After normalization a blank label never matches, even another blank one.
        if (current.Length == 0 || captured.Length == 0)
        {
            return false;
        }

        if (current.Equals(captured, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (HasLabelPrefix(current, captured) || HasLabelPrefix(captured, current))
        {
            return true;
        }

        var currentLead = LeadingSegment(current);
        var capturedLead = LeadingSegment(captured);
        // Leading segments shorter than 2 characters are too weak to identify an entry.
        return currentLead.Length >= 2
            && capturedLead.Length >= 2
            && currentLead.Equals(capturedLead, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes installer and distribution qualifiers from tray metadata, e.g.
    /// "HyperX NGenuity - Sonic 64-bit" → "HyperX NGenuity - Sonic".
    /// </summary>
    public static string StripMetadataSuffixes(string rawMetadata)
    {
        var text = Normalize(FirstLine(rawMetadata));
        if (text.Length < 2)
        {
            return text;
        }

        // Only one rule removes text per pass, tried in this order: bitness qualifier, version
        // token, CJK suffix, ASCII suffix. The loop repeats until a pass removes nothing. Example:
        // "Foo 客户端 v2.1 (x64)" becomes "Foo 客户端 v2.1", then "Foo 客户端", then "Foo".
        var stripped = true;
        while (stripped && text.Length >= 2)
        {
            stripped = false;

            var withoutQualifier = TrimTrailingParenthesizedQualifier(text);
            // A removal counts only if at least 2 characters remain and the text actually got
            // shorter. Otherwise the next rule is tried.
            if (withoutQualifier.Length >= 2 && withoutQualifier.Length < text.Length)
            {
                text = withoutQualifier;
                stripped = true;
                continue;
            }

            var withoutVersion = TrimTrailingVersionToken(text);
            if (withoutVersion.Length >= 2 && withoutVersion.Length < text.Length)
            {
                text = withoutVersion;
                stripped = true;
                continue;
            }

            // Only the first suffix in list order is removed per pass, so the order of
            // CjkMetadataSuffixes decides which overlapping suffix goes first.
            foreach (var suffix in CjkMetadataSuffixes)
            {
                // CJK suffixes need no separator because CJK words are not space-delimited. At
                // least 2 characters must stay before the suffix.
                if (text.Length - suffix.Length >= 2
                    && text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    text = text[..^suffix.Length].TrimEnd(' ', '-', '–', '—', '·', '_');
                    stripped = true;
                    break;
                }
            }

            if (stripped)
            {
                continue;
            }

            foreach (var suffix in AsciiMetadataSuffixes)
            {
                // ASCII suffixes need at least 3 preceding characters and a separator right before
                // them. So "Foo Desktop" becomes "Foo", but a word that merely ends in "app" keeps
                // its ending.
                if (text.Length - suffix.Length < 3
                    || !text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var separator = text[text.Length - suffix.Length - 1];
                if (!(char.IsWhiteSpace(separator) || separator is '-' or '_' or '·' or '–' or '—'))
                {
                    continue;
                }

                text = text[..^suffix.Length].TrimEnd(' ', '-', '–', '—', '·', '_');
                stripped = true;
                break;
            }
        }

        return text;
    }

    /// <summary>
    /// Scores a tray tooltip or owning process metadata against a registered
    /// tray entry. Higher scores are stronger matches; 0 means no match.
    /// </summary>
    public static int MatchLabel(
        string currentFull,
        string currentFirstLine,
        string registeredTooltip,
        string registeredFirstLine,
        string applicationName,
        string? productName = null,
        string? fileDescription = null,
        IReadOnlyList<string>? aliases = null,
        IReadOnlyList<string>? windowTitles = null)
    {
        if (registeredTooltip.Length > 0
            && currentFull.Equals(registeredTooltip, StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (registeredFirstLine.Length >= 2
            && currentFirstLine.Equals(registeredFirstLine, StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        // 120 characters is the minimum shared prefix. Shorter tooltips that prefix each other
        // only match through the first-line rules below.
        var shorter = currentFull.Length < registeredTooltip.Length ? currentFull : registeredTooltip;
        var longer = currentFull.Length < registeredTooltip.Length ? registeredTooltip : currentFull;
        // A long tooltip (120+ chars) that prefixes the other is treated as the
        // same entry with a changing suffix (e.g. sensor readings), not an
        // incidental prefix coincidence.
        if (shorter.Length >= 120 && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (registeredFirstLine.Length >= 2)
        {
            if (HasLabelPrefix(currentFirstLine, registeredFirstLine)
                || HasLabelPrefix(registeredFirstLine, currentFirstLine))
            {
                return 3;
            }

            var currentLead = LeadingSegment(currentFirstLine);
            var capturedLead = LeadingSegment(registeredFirstLine);
            if (currentLead.Length >= 2
                && capturedLead.Length >= 2
                && currentLead.Equals(capturedLead, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
        }

        if (MatchesMetadata(currentFirstLine, productName)
            || MatchesMetadata(currentFirstLine, fileDescription)
            || aliases?.Any(alias => MatchesMetadata(currentFirstLine, alias)) == true)
        {
            return 2;
        }

        // Window titles are weaker than owner-process metadata.
        if (windowTitles is { Count: > 0 })
        {
            // A title match scores at most 2, which ties with metadata but never exceeds it.
            var titleScore = MatchWindowTitles(currentFirstLine, windowTitles);
            if (titleScore >= 2)
            {
                return 2;
            }

            if (titleScore == 1)
            {
                return 1;
            }
        }

        if (MatchesConciseBrandAlias(currentFirstLine, productName)
            || MatchesConciseBrandAlias(currentFirstLine, fileDescription)
            || aliases?.Any(alias => MatchesConciseBrandAlias(currentFirstLine, alias)) == true)
        {
            return 1;
        }

        // Names shorter than 2 characters skip both the messenger rule and the basename rule.
        if (applicationName.Length < 2)
        {
            return 0;
        }

        // An old, generic messenger host is still the same tray. Keep this below
        // product/window metadata so unrelated tooltips are not promoted.
        if (Product(applicationName) == "weixin" && currentFirstLine is "微信" or "Weixin" or "WeChat")
        {
            return 1;
        }

        var compact = Compact(applicationName);
        if (compact.Length < 2)
        {
            return 0;
        }

        // Exact basename with no trailing letter/digit: "QQ" matches
        // "QQ", "QQ.exe", "QQ: NTQQ" but not "QQLive".
        var index = 0;
        for (var i = 0; i < currentFirstLine.Length; i++)
        {
            if (!char.IsLetterOrDigit(currentFirstLine[i]))
            {
                continue;
            }

            // Non-alphanumeric characters in the label are skipped, but the first letter or digit
            // that differs ends the match. So the name must start the label: "Foo QQ" gives 0.
            if (char.ToUpperInvariant(currentFirstLine[i]) != char.ToUpperInvariant(compact[index]))
            {
                return 0;
            }

            // The full name has matched. Example with compact "QQ": "QQ: NTQQ" stops at ':' and
            // gives 1, while "QQLive" continues with 'L' and gives 0. If the label ends before the
            // name is complete, the loop exits and 0 is returned.
            if (++index == compact.Length)
            {
                return i + 1 == currentFirstLine.Length || !char.IsLetterOrDigit(currentFirstLine[i + 1])
                    ? 1 : 0;
            }
        }

        return 0;
    }

    /// <summary>
    /// Selects tray-entry candidates from match scores. Currently
    /// running (or geometry-located) entries outrank same-score dormant
    /// rows: when both an old dormant row and a new running icon match,
    /// only the live icon is displayed. Ties still
    /// prefer entries whose executable path resolves on the current system.
    /// </summary>
    public static int[] SelectBestCandidateIndices(
        IReadOnlyList<TrayMatchCandidate> candidates,
        Func<int, bool>? pathExists = null)
    {
        if (candidates.Count == 0)
        {
            return [];
        }

        // Starting at 0 means zero or negative scores count as no match, and the method returns an
        // empty result.
        int globalMax = 0;
        for (var i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].Score > globalMax)
            {
                globalMax = candidates[i].Score;
            }
        }

        if (globalMax <= 0)
        {
            return [];
        }

        var liveMax = 0;
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if ((candidate.IsLocated || candidate.IsRunning) && candidate.Score > liveMax)
            {
                liveMax = candidate.Score;
            }
        }

        // Live (located or running) candidates win when their best score is at least 2, or when no
        // candidate reaches the exact-match scores 4 or 5. Example: dormant 5 vs live 1 picks the
        // dormant row, but dormant 3 vs live 1 picks the live one.
        if (liveMax > 0 && (liveMax >= 2 || globalMax < 4))
        {
            // At the live score, located entries outrank running ones. The running query below
            // cannot come back empty, because liveMax came from a located or running candidate.
            var located = candidates
                .Where(candidate => candidate.IsLocated && candidate.Score == liveMax)
                .Select(candidate => candidate.Index)
                .ToArray();
            if (located.Length > 0)
            {
                return located;
            }

            return candidates
                .Where(candidate => candidate.IsRunning && candidate.Score == liveMax)
                .Select(candidate => candidate.Index)
                .ToArray();
        }

        var best = candidates.Where(candidate => candidate.Score == globalMax).ToArray();
        // A single best candidate is returned without any path check.
        if (best.Length <= 1)
        {
            return best.Select(candidate => candidate.Index).ToArray();
        }

        // Ties keep only candidates whose path resolves, either from the flag or from the
        // callback. If none resolve, every tied candidate is returned rather than none.
        var alive = best.Where(candidate => candidate.PathExists || (pathExists?.Invoke(candidate.Index) ?? false)).ToArray();
        return (alive.Length > 0 ? alive : best).Select(candidate => candidate.Index).ToArray();
    }

    /// <summary>
    /// Matches window titles after the same whitespace normalization used for
    /// tooltips. An exact (or suffix-stripped) title match returns 2; a title
    /// matching at a label boundary or by leading segment returns 1.
    /// The strongest single title wins so unrelated titles never stack.
    /// </summary>
    private static int MatchWindowTitles(
        string currentFirstLine, IReadOnlyList<string> windowTitles)
    {
        var best = 0;
        // The label's leading segment is computed once and reused for every title.
        var currentLead = LeadingSegment(currentFirstLine);
        for (var i = 0; i < windowTitles.Count; i++)
        {
            var rawTitle = windowTitles[i];
            if (!IsUsableProcessWindowTitle(rawTitle))
            {
                continue;
            }

            var title = Normalize(FirstLine(rawTitle));
            var stripped = StripMetadataSuffixes(title);
            if (currentFirstLine.Equals(title, StringComparison.OrdinalIgnoreCase)
                || (stripped.Length >= 2
                    && currentFirstLine.Equals(stripped, StringComparison.OrdinalIgnoreCase)))
            {
                return 2;
            }

            // Once a weak match is found, later titles are only checked for an exact match, which
            // returns 2 at once.
            if (best == 0
                && (HasLabelPrefix(currentFirstLine, title)
                    || HasLabelPrefix(title, currentFirstLine)))
            {
                best = 1;
                continue;
            }

            if (best == 0)
            {
                var titleLead = LeadingSegment(title);
                if (currentLead.Length >= 2
                    && titleLead.Length >= 2
                    && currentLead.Equals(titleLead, StringComparison.OrdinalIgnoreCase))
                {
                    best = 1;
                }
            }
        }

        return best;
    }

    private static bool MatchesMetadata(string currentFirstLine, string? rawMetadata)
    {
        if (string.IsNullOrWhiteSpace(rawMetadata))
        {
            return false;
        }

        var metadata = Normalize(FirstLine(rawMetadata));
        if (MatchesMetadataCore(currentFirstLine, metadata))
        {
            return true;
        }

        var stripped = StripMetadataSuffixes(metadata);
        // The stripped form is retried only when stripping actually changed the text.
        return stripped.Length >= 2
            && !stripped.Equals(metadata, StringComparison.Ordinal)
            && MatchesMetadataCore(currentFirstLine, stripped);
    }

    private static bool MatchesMetadataCore(string currentFirstLine, string metadata)
    {
        if (metadata.Length < 2)
        {
            return false;
        }

        if (currentFirstLine.Equals(metadata, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (HasLabelPrefix(currentFirstLine, metadata)
            || HasLabelPrefix(metadata, currentFirstLine))
        {
            return true;
        }

        var currentLead = LeadingSegment(currentFirstLine);
        var metadataLead = LeadingSegment(metadata);
        return currentLead.Length >= 2
            && metadataLead.Length >= 2
            && currentLead.Equals(metadataLead, StringComparison.OrdinalIgnoreCase);
    }

    // Short CJK tooltip labels still identify a product when the owner's
    // FileDescription / ProductName is the same brand extended by a short
    // (1-4 character) prefix or suffix such as "主程序" or "64位".
    // Generic labels ("助手", "中心", ...) never match this way.
    private static bool MatchesConciseBrandAlias(string currentFirstLine, string? rawMetadata)
    {
        if (string.IsNullOrWhiteSpace(rawMetadata))
        {
            return false;
        }

        var currentLead = LeadingSegment(currentFirstLine);
        // Concise matching applies only to labels containing CJK ideographs, and never to the
        // generic words in GenericConciseLabels.
        if (currentLead.Length < 2 || !ContainsCjk(currentLead) || GenericConciseLabels.Contains(currentLead))
        {
            return false;
        }

        var metadata = Normalize(FirstLine(rawMetadata));
        if (MatchesConciseBrandCore(currentLead, metadata))
        {
            return true;
        }

        var stripped = StripMetadataSuffixes(metadata);
        return stripped.Length >= 2
            && !stripped.Equals(metadata, StringComparison.Ordinal)
            && MatchesConciseBrandCore(currentLead, stripped);
    }

    private static bool MatchesConciseBrandCore(string currentLead, string metadata)
    {
        var metadataLead = LeadingSegment(metadata);
        // The metadata lead must be 1 to 4 characters longer than the label lead. Example: "画图"
        // matches "画图主程序", which is 3 characters longer.
        var extension = metadataLead.Length - currentLead.Length;
        if (extension is < 1 or > 4)
        {
            return false;
        }

        if (metadataLead.StartsWith(currentLead, StringComparison.OrdinalIgnoreCase))
        {
            var current = currentLead[^1];
            var extra = metadataLead[currentLead.Length];
            // When both characters at the join are ASCII letters or digits, the result is a
            // different word: "云A" does not match "云AB".
            return !IsAsciiAlphaNumeric(current) || !IsAsciiAlphaNumeric(extra);
        }

        if (metadataLead.EndsWith(currentLead, StringComparison.OrdinalIgnoreCase))
        {
            // This is the character just before the label inside the metadata lead.
            var extra = metadataLead[^(currentLead.Length + 1)];
            var current = currentLead[0];
            return !IsAsciiAlphaNumeric(extra) || !IsAsciiAlphaNumeric(current);
        }

        return false;
    }

    private static string TrimTrailingParenthesizedQualifier(string text)
    {
        // 5 is the shortest string that can hold two characters, an opening bracket, a qualifier
        // character and the closing bracket.
        if (text.Length < 5)
        {
            return text;
        }

        var close = text[^1];
        if (close is not (')' or '）'))
        {
            return text;
        }

        var open = close == ')' ? '(' : '（';
        // The opening bracket must be the same width as the closing one. openIndex < 2 keeps at
        // least two characters in front of it.
        var openIndex = text.LastIndexOf(open);
        if (openIndex < 2)
        {
            return text;
        }

        var qualifier = text[(openIndex + 1)..^1].Trim();
        if (qualifier.Length == 0 || qualifier.Length > 16)
        {
            return text;
        }

        // Only fixed bitness qualifiers are removed. Other parenthesized text, such as an edition
        // name, is kept.
        if (qualifier.Equals("x64", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("x86", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("64-bit", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("32-bit", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("64 bit", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("32 bit", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("64位", StringComparison.OrdinalIgnoreCase)
            || qualifier.Equals("32位", StringComparison.OrdinalIgnoreCase))
        {
            return text[..openIndex].TrimEnd();
        }

        return text;
    }

    private static string TrimTrailingVersionToken(string text)
    {
        // Requires at least two characters before the last space. Normalized input has no trailing
        // space, so the token after it is never empty.
        var version = text.LastIndexOf(' ');
        if (version < 2 || version >= text.Length - 1)
        {
            return text;
        }

        var token = text[(version + 1)..];
        var prefixLength = token[0] is 'V' or 'v' ? 1 : 0;
        // A bare "v", or a token that does not start with a digit after the optional v, is not a
        // version.
        if (prefixLength >= token.Length || !char.IsAsciiDigit(token[prefixLength]))
        {
            return text;
        }

        var hasDot = false;
        for (var i = prefixLength; i < token.Length; i++)
        {
            if (token[i] == '.')
            {
                hasDot = true;
            }
            else if (!char.IsAsciiDigit(token[i]))
            {
                return text;
            }
        }

        // Without a dot the token is kept, so "Foo 2024" stays whole while "Foo v1.2.3" becomes
        // "Foo".
        return hasDot ? text[..version].TrimEnd() : text;
    }

    private static bool ContainsCjk(string text)
    {
        foreach (var ch in text)
        {
            // Only the basic CJK Unified Ideographs block counts. Kana, Hangul and the extension
            // blocks do not.
            if (ch is >= '\u4e00' and <= '\u9fff')
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsAsciiAlphaNumeric(char ch) => char.IsAsciiLetterOrDigit(ch);

    /// <summary>
    /// Opening brackets count as boundaries but closing ones do not. A label followed directly by
    /// ')' is not a prefix match.
    /// </summary>
    private static bool IsLabelBoundary(char ch) =>
        char.IsWhiteSpace(ch) || ch is '(' or '-' or '/' or ':' or '[' or '|' or '·' or '–' or '—' or '【' or '（' or '：';
}

/// <summary>Tray match snapshot for pure candidate selection.</summary>
public readonly record struct TrayAttentionCandidate(
    int Index,
    uint ProcessId,
    string? ExecutablePath);
