using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroTia.Core.Services;

/// <summary>
/// Defaults, trimming, cleanup, and unique naming for editable widget titles.
/// Keep app-level persistence/settings adapters thin; put title rules here so every
/// widget type and migration path shares one source of truth.
/// </summary>
public static class WidgetTitleRules
{
    public const string DefaultTodoTitle = "今日待办";
    /// <summary>今日待办清空后闲置框回显的兜底文案。</summary>
    public const string TodoEmptyTitleFallback = "待办便签";
    public const string DefaultNoteTitle = "便签";
    /// <summary>文件收纳盒默认 / 历史标题。历史别名只用于兼容旧数据，
    /// 新建容器一律 <see cref="DefaultFileBoxTitle"/>。</summary>
    public const string DefaultFileBoxTitle = "文件收纳盒";
    public const string LegacyDefaultFileBoxTitle = "桌面分组";

    /// <summary>Factory default title for a widget kind (used when creating a new widget).</summary>
    public static string GetDefaultTitle(EditableWidgetTitleKind kind) => kind switch
    {
        EditableWidgetTitleKind.Todo => DefaultTodoTitle,
        EditableWidgetTitleKind.Note => DefaultNoteTitle,
        EditableWidgetTitleKind.FileBox => DefaultFileBoxTitle,
        _ => DefaultFileBoxTitle,
    };

    /// <summary>
    /// Title shown when the resolved title is blank (empty-state placeholder, or
    /// deleted-collection fallback). For Todo this is deliberately "待办便签" rather
    /// than the create-new default "今日待办".
    /// </summary>
    public static string GetEmptyFallbackTitle(EditableWidgetTitleKind kind) => kind switch
    {
        EditableWidgetTitleKind.Todo => TodoEmptyTitleFallback,
        EditableWidgetTitleKind.Note => DefaultNoteTitle,
        EditableWidgetTitleKind.FileBox => DefaultFileBoxTitle,
        _ => DefaultFileBoxTitle,
    };

    /// <summary>
    /// Commits a title at edit-commit time (Enter, lost focus, before save/notify).
    /// Null/empty → <see cref="GetEmptyFallbackTitle"/>; whitespace/control-char-only →
    /// fallback; otherwise returns the cleaned, trimmed title.
    /// </summary>
    public static string CommitTitle(string? rawTitle, EditableWidgetTitleKind kind)
        => CommitTitle(rawTitle, GetEmptyFallbackTitle(kind));

    /// <summary>Same as <see cref="CommitTitle(string?, EditableWidgetTitleKind)"/> but with an explicit fallback.</summary>
    public static string CommitTitle(string? rawTitle, string fallbackTitle)
    {
        // Null or empty returns the fallback as given, without stripping or trimming it.
        if (string.IsNullOrEmpty(rawTitle))
        {
            return fallbackTitle;
        }

        // Strip before trimming. Zero-width characters and the BOM are not whitespace to Trim, so
        // spaces sitting behind them would otherwise survive.
        var cleaned = StripDisallowedChars(rawTitle).Trim();
        // A title made only of whitespace and disallowed characters ends up here.
        if (cleaned.Length == 0)
        {
            return fallbackTitle;
        }

        return cleaned;
    }

    /// <summary>
    /// Commits a title and then resolves a case-insensitive duplicate against other titles
    /// of the same kind (via <see cref="NextTitle(string, IEnumerable{string})"/>);
    /// only the trailing number appends a Chinese-style space (第2个→"X 2" ...).
    /// Pass otherSameKindTitles=null to skip uniqueness.
    /// </summary>
    public static string CommitUniqueTitle(
        string? rawTitle,
        EditableWidgetTitleKind kind,
        IEnumerable<string>? otherSameKindTitles)
        => CommitUniqueTitle(rawTitle, GetEmptyFallbackTitle(kind), otherSameKindTitles);

    /// <summary>Same as <see cref="CommitUniqueTitle(string?, EditableWidgetTitleKind, IEnumerable{string}?)"/> with an explicit fallback.</summary>
    public static string CommitUniqueTitle(
        string? rawTitle,
        string fallbackTitle,
        IEnumerable<string>? otherSameKindTitles)
    {
        // Uniqueness is checked on the committed text, so a fallback title can also come back
        // numbered.
        var committed = CommitTitle(rawTitle, fallbackTitle);
        return otherSameKindTitles is null
            ? committed
            : NextTitle(committed, otherSameKindTitles);
    }

    private static string StripDisallowedChars(string value)
    {
        // Fast path: most titles contain no disallowed chars.
        var hasDisallowed = false;
        // This first pass only detects. When nothing matches, the same string instance is returned
        // without allocating.
        foreach (var ch in value)
        {
            if (IsDisallowedTitleChar(ch))
            {
                hasDisallowed = true;
                break;
            }
        }

        if (!hasDisallowed)
        {
            return value;
        }

        // The output never exceeds the input length, so a buffer of that size holds every kept
        // character.
        var buffer = new char[value.Length];
        var count = 0;
        foreach (var ch in value)
        {
            if (!IsDisallowedTitleChar(ch))
            {
                buffer[count++] = ch;
            }
        }

        return new string(buffer, 0, count);
    }

    /// <summary>
    /// IsControl also catches tab, CR and LF, which are removed rather than replaced, joining the
    /// surrounding text.
    /// </summary>
    private static bool IsDisallowedTitleChar(char ch)
        => char.IsControl(ch)
            || ch is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';

    /// <summary>旧桌面分组标题仅作历史别名兼容，新建布局必须使用「文件收纳盒」。</summary>
    public static bool IsDefaultFileBoxTitle(string? title)
        => string.Equals(title, DefaultFileBoxTitle, StringComparison.Ordinal)
           || string.Equals(title, LegacyDefaultFileBoxTitle, StringComparison.Ordinal);

    /// <summary>
    /// 仅尾序号允许「笔记 2、笔记 3」这样的纯中文风格：
    /// 第1个不带序号。
    /// </summary>
    public static string NextTitle(
        string baseTitle,
        IEnumerable<string> existingTitles)
    {
        // Matching is case-insensitive under the current culture, so results can vary with the
        // thread's culture. Duplicates in the input are harmless.
        var existing = existingTitles.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!existing.Contains(baseTitle))
        {
            return baseTitle;
        }

        // Numbering starts at 2 because the bare title counts as the first. With 便签 and 便签 2
        // taken, the result is 便签 3. The loop ends because the set is finite.
        for (var index = 2; ; index++)
        {
            var candidate = $"{baseTitle} {index}";
            if (!existing.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>Convenience overload that uses <see cref="GetDefaultTitle(EditableWidgetTitleKind)"/> as the base.</summary>
    public static string NextTitle(
        EditableWidgetTitleKind kind,
        IEnumerable<string> existingTitles)
        => NextTitle(GetDefaultTitle(kind), existingTitles);
}
