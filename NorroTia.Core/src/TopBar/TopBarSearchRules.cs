using System.Globalization;

namespace NorroTia.Core.TopBar;

/// <summary>
/// Pure rules for the search popup and the global hotkeys: hotkey text, shortened locations and
/// the ranking of local candidates.
/// </summary>
public static class TopBarSearchRules
{
    // RegisterHotKey modifier flags (winuser.h).
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;

    private const int VirtualKeyF1 = 0x70;
    private const int VirtualKeyF13 = 0x7C;
    private const int VirtualKeyF24 = 0x87;
    private const string Ellipsis = "…";

    /// <summary>Modifiers in the order they are written.</summary>
    private static readonly (uint Flag, string Name)[] ModifierNames =
    [
        (ModControl, "Ctrl"),
        (ModAlt, "Alt"),
        (ModShift, "Shift"),
        (ModWin, "Win"),
    ];

    private static readonly Dictionary<string, uint> ModifierAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = ModControl,
        ["Control"] = ModControl,
        ["Alt"] = ModAlt,
        ["Shift"] = ModShift,
        ["Win"] = ModWin,
        ["Windows"] = ModWin,
    };

    /// <summary>Named keys; the first name of each virtual key is the one written.</summary>
    private static readonly (int VirtualKey, string Name)[] NamedKeys =
    [
        (0x20, "Space"),
        (0x0D, "Enter"),
        (0x09, "Tab"),
        (0x1B, "Esc"),
        (0x08, "Backspace"),
        (0x2E, "Delete"),
        (0x2D, "Insert"),
        (0x24, "Home"),
        (0x23, "End"),
        (0x21, "PageUp"),
        (0x22, "PageDown"),
        (0x25, "Left"),
        (0x26, "Up"),
        (0x27, "Right"),
        (0x28, "Down"),
        (0x2C, "PrintScreen"),
        (0x13, "Pause"),
        (0xBA, ";"),
        (0xBB, "="),
        (0xBC, ","),
        (0xBD, "-"),
        (0xBE, "."),
        (0xBF, "/"),
        (0xC0, "`"),
        (0xDB, "["),
        (0xDC, "\\"),
        (0xDD, "]"),
        (0xDE, "'"),
    ];

    private static readonly Dictionary<string, int> KeyAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Escape"] = 0x1B,
        ["Return"] = 0x0D,
        ["Back"] = 0x08,
        ["Del"] = 0x2E,
        ["Ins"] = 0x2D,
        ["PgUp"] = 0x21,
        ["PgDn"] = 0x22,
        ["PageDn"] = 0x22,
        ["PrtSc"] = 0x2C,
        ["Plus"] = 0xBB,
        ["Minus"] = 0xBD,
    };

    /// <summary>
    /// Reads text such as "Ctrl+Alt+F" or "ctrl + shift + space" into modifiers and a virtual key.
    /// Parts are split on '+', trimmed and compared without case. Exactly one non-modifier key is
    /// required, each modifier at most once, and at least one of Ctrl, Alt or Win unless the key
    /// is F13–F24, so a key used in typing (a letter, Shift+letter, F5) is never taken globally.
    /// Anything else gives null.
    /// </summary>
    public static TopBarHotkeyBinding? ParseHotkey(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        uint modifiers = 0;
        int? key = null;
        foreach (var rawPart in text.Split('+'))
        {
            var part = rawPart.Trim();
            if (part.Length == 0)
            {
                return null;
            }

            if (ModifierAliases.TryGetValue(part, out var modifier))
            {
                if ((modifiers & modifier) != 0)
                {
                    return null;
                }

                modifiers |= modifier;
                continue;
            }

            if (key is not null || TryParseKey(part) is not { } virtualKey)
            {
                return null;
            }

            key = virtualKey;
        }

        if (key is not { } resolved)
        {
            return null;
        }

        // F13–F24 exist only on macro keyboards and remappers, so they may stand alone.
        var isExtraFunctionKey = resolved is >= VirtualKeyF13 and <= VirtualKeyF24;
        if (!isExtraFunctionKey && (modifiers & (ModControl | ModAlt | ModWin)) == 0)
        {
            return null;
        }

        return new TopBarHotkeyBinding(modifiers, resolved);
    }

    /// <summary>
    /// Canonical text: modifiers in the order Ctrl, Alt, Shift, Win, then the key, joined by '+'.
    /// ParseHotkey reads it back to the same binding.
    /// </summary>
    public static string FormatHotkey(TopBarHotkeyBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var parts = new List<string>(5);
        foreach (var (flag, name) in ModifierNames)
        {
            if ((binding.Modifiers & flag) != 0)
            {
                parts.Add(name);
            }
        }

        parts.Add(KeyName(binding.VirtualKey));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Shortens a path to at most <paramref name="maxLength"/> characters for a subtitle. The start
    /// (drive or first segment) and as many trailing segments as fit are kept around "…", for
    /// example "C:\…\Projects\report.docx"; a last segment too long on its own keeps its end.
    /// </summary>
    public static string FormatLocation(string? path, int maxLength)
    {
        var text = path?.Trim() ?? string.Empty;
        if (text.Length <= maxLength)
        {
            return text;
        }

        if (maxLength <= 1)
        {
            return maxLength == 1 ? Ellipsis : string.Empty;
        }

        var separator = text.Contains('\\') ? '\\' : '/';
        var segments = text.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return Ellipsis + text[^(maxLength - 1)..];
        }

        // A UNC path or a rooted Unix path keeps its leading separators in the head.
        var leading = text[..(text.Length - text.TrimStart('\\', '/').Length)];
        var head = segments.Length > 1 ? leading + segments[0] + separator : string.Empty;
        var tail = segments[^1];
        if (head.Length + Ellipsis.Length + 1 + tail.Length > maxLength)
        {
            head = string.Empty;
        }

        var prefix = head + Ellipsis + separator;
        if (prefix.Length + tail.Length > maxLength)
        {
            return Ellipsis + tail[^Math.Min(tail.Length, maxLength - 1)..];
        }

        // Adds parent segments while the result still fits, stopping before the head segment.
        for (var index = segments.Length - 2; index >= (head.Length > 0 ? 1 : 0); index--)
        {
            var longer = segments[index] + separator + tail;
            if (prefix.Length + longer.Length > maxLength)
            {
                break;
            }

            tail = longer;
        }

        return prefix + tail;
    }

    /// <summary>
    /// Ranks the candidates that match every whitespace-separated term of the query and returns at
    /// most <paramref name="maxResults"/> of them. A term matches the display name or the file name
    /// by exact name, prefix, word start or substring, or the path by substring; the weakest term
    /// decides the rank. Ties go to more opens (counts keyed by candidate path), then applications,
    /// then shorter names, then the input order. A blank query or a cap below 1 gives no results.
    /// </summary>
    public static IReadOnlyList<TopBarSearchCandidate> Search(
        IEnumerable<TopBarSearchCandidate> candidates,
        string? query,
        int maxResults,
        IReadOnlyDictionary<string, int>? openCounts = null)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var terms = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0 || maxResults < 1)
        {
            return [];
        }

        var ranked = new List<(TopBarSearchCandidate Candidate, int Score, int Opens, int Order)>();
        var order = 0;
        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                continue;
            }

            var score = int.MaxValue;
            foreach (var term in terms)
            {
                score = Math.Min(score, ScoreTerm(candidate, term));
                if (score == 0)
                {
                    break;
                }
            }

            if (score > 0)
            {
                var opens = openCounts is not null && !string.IsNullOrWhiteSpace(candidate.Path)
                            && openCounts.TryGetValue(candidate.Path.Trim(), out var count)
                    ? count
                    : 0;
                ranked.Add((candidate, score, opens, order));
            }

            order++;
        }

        return ranked
            .OrderByDescending(entry => entry.Score)
            .ThenByDescending(entry => entry.Opens)
            .ThenBy(entry => entry.Candidate.Kind == TopBarSearchItemKind.App ? 0 : 1)
            .ThenBy(entry => entry.Candidate.DisplayName?.Length ?? 0)
            .ThenBy(entry => entry.Order)
            .Take(maxResults)
            .Select(entry => entry.Candidate)
            .ToArray();
    }

    private static int ScoreTerm(TopBarSearchCandidate candidate, string term)
    {
        var score = Math.Max(ScoreName(candidate.DisplayName, term), ScoreName(candidate.FullFileName, term));
        if (score == 0 && candidate.Path?.Contains(term, StringComparison.OrdinalIgnoreCase) == true)
        {
            score = 1;
        }

        return score;
    }

    private static int ScoreName(string? name, string term)
    {
        if (string.IsNullOrEmpty(name))
        {
            return 0;
        }

        if (string.Equals(name, term, StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (name.StartsWith(term, StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        var index = name.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        while (index > 0)
        {
            // A match right after a space, separator or lower-to-upper case change starts a word.
            var before = name[index - 1];
            if (!char.IsLetterOrDigit(before) || (char.IsLower(before) && char.IsUpper(name[index])))
            {
                return 3;
            }

            index = name.IndexOf(term, index + 1, StringComparison.OrdinalIgnoreCase);
        }

        return name.Contains(term, StringComparison.OrdinalIgnoreCase) ? 2 : 0;
    }

    private static int? TryParseKey(string part)
    {
        if (part.Length == 1)
        {
            var character = char.ToUpperInvariant(part[0]);
            if (character is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                return character;
            }
        }

        if (part.Length is 2 or 3 && part[0] is 'F' or 'f'
            && int.TryParse(part.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number is >= 1 and <= 24)
        {
            return VirtualKeyF1 + number - 1;
        }

        // The hex form FormatHotkey writes for keys without a name.
        if (part.Length is 3 or 4 && part.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(part.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var code)
            && code is > 0 and <= 0xFE)
        {
            return code;
        }

        foreach (var (virtualKey, name) in NamedKeys)
        {
            if (string.Equals(name, part, StringComparison.OrdinalIgnoreCase))
            {
                return virtualKey;
            }
        }

        return KeyAliases.TryGetValue(part, out var alias) ? alias : null;
    }

    private static string KeyName(int virtualKey)
    {
        if (virtualKey is >= 'A' and <= 'Z' or >= '0' and <= '9')
        {
            return ((char)virtualKey).ToString();
        }

        if (virtualKey is >= VirtualKeyF1 and <= VirtualKeyF24)
        {
            return "F" + (virtualKey - VirtualKeyF1 + 1).ToString(CultureInfo.InvariantCulture);
        }

        foreach (var (key, name) in NamedKeys)
        {
            if (key == virtualKey)
            {
                return name;
            }
        }

        // Keys without a name are written as their hex code, which ParseHotkey reads back.
        return "0x" + virtualKey.ToString("X2", CultureInfo.InvariantCulture);
    }
}
