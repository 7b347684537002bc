/*
 * Scores how well a tray icon's current tooltip matches a registered icon's tooltip, its first
 * line, its file metadata or its application name. MatchLabel tries the tests from strongest to
 * weakest and returns the first score that applies, from 5 down to 0. Normalize, FirstLine,
 * Compact and LeadingSegment are shared text helpers. MatchesMetadata repeats the first-line tests
 * against product names and file descriptions.
 */
using System.Linq;

namespace NorroTia.Core.TopBar;

public static class TrayArtworkMatchRules
{
    /// <summary>
    /// LeadingSegment cuts a line at the earliest of these separators.
    /// </summary>
    private static readonly string[] SegmentSeparators =
        [" - ", " – ", " — ", ": ", "：", " | ", " · ", " (", "（", " [", "【"];

    /// <summary>
    /// A null separator array splits on any whitespace, so runs of whitespace collapse to one space
    /// and the ends are trimmed: "  a \t b " becomes "a b".
    /// </summary>
    public static string Normalize(string value)
        => string.Join(' ', value.Split(default(char[])!, StringSplitOptions.RemoveEmptyEntries));

    public static string FirstLine(string value)
    {
        // Blank lines are dropped, so a leading line break is skipped. Text that is empty or holds
        // only line breaks yields "".
        var lines = value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        return lines.FirstOrDefault() ?? "";
    }

    public static string Compact(string value)
    {
        // Keeps only letters and digits: "Foo-Bar 2" becomes "FooBar2".
        return new string(Enumerable.Where(value, char.IsLetterOrDigit).ToArray());
    }

    public static string Product(string application)
        => application.Equals("WeChat", StringComparison.OrdinalIgnoreCase) ||
           application.Equals("Weixin", StringComparison.OrdinalIgnoreCase) ? "weixin" : application;

    public static string LeadingSegment(string firstLine)
    {
        if (firstLine.Length == 0)
        {
            return "";
        }

        var end = firstLine.Length;
        foreach (var separator in SegmentSeparators)
        {
            var index = firstLine.IndexOf(separator, StringComparison.Ordinal);
            // A separator at position 0 is ignored, so "Spotify - Song" gives "Spotify" but "-
            // Song" stays whole.
            if (index > 0 && index < end)
            {
                end = index;
            }
        }

        return firstLine[..end].Trim();
    }

    /// <summary>
    /// The label must be at least two characters long and strictly shorter than current, and the
    /// next character must be a boundary. "Discord" is a prefix of "Discord - 3 new", but "Disc" is
    /// not a prefix of "Discord".
    /// </summary>
    public static bool HasLabelPrefix(string current, string label)
        => label.Length >= 2 &&
           current.Length > label.Length &&
           current.StartsWith(label, StringComparison.OrdinalIgnoreCase) &&
           IsLabelBoundary(current[label.Length]);

    public static int MatchLabel(string currentFull, string currentFirstLine, string registeredTooltip, string registeredFirstLine, string applicationName, string? productName = null, string? fileDescription = null)
    {
        if (registeredTooltip.Length > 0 && currentFull.Equals(registeredTooltip, StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }

        if (registeredFirstLine.Length >= 2 && currentFirstLine.Equals(registeredFirstLine, StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }

        // One whole tooltip may start with the other, but only when the shorter one has at least
        // 120 characters.
        var shorter = currentFull.Length < registeredTooltip.Length ? currentFull : registeredTooltip;
        var longer = currentFull.Length < registeredTooltip.Length ? registeredTooltip : currentFull;
        if (shorter.Length >= 120 && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        if (registeredFirstLine.Length >= 2)
        {
            if (HasLabelPrefix(currentFirstLine, registeredFirstLine) ||
                HasLabelPrefix(registeredFirstLine, currentFirstLine))
            {
                return 3;
            }

            var currentSegment = LeadingSegment(currentFirstLine);
            var registeredSegment = LeadingSegment(registeredFirstLine);
            if (currentSegment.Length >= 2 &&
                registeredSegment.Length >= 2 &&
                currentSegment.Equals(registeredSegment, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
        }

        if (MatchesMetadata(currentFirstLine, productName) ||
            MatchesMetadata(currentFirstLine, fileDescription))
        {
            return 2;
        }

        if (applicationName.Length < 2)
        {
            return 0;
        }

        // Both WeChat and Weixin map to "weixin", so either name accepts any of the three listed
        // titles.
        if (Product(applicationName) == "weixin" &&
            (currentFirstLine is "微信" or "Weixin" or "WeChat"))
        {
            return 1;
        }

        var target = Compact(applicationName);
        if (target.Length < 2)
        {
            return 0;
        }

        // Compares the letters and digits of the first line, in order and ignoring case, with the
        // compacted application name, skipping other characters. A mismatch ends the match, so the
        // name must begin the line. For "Foo Bar", "Foo-Bar - x" scores 1, but "FooBarz" scores 0
        // because the match must end at a non-alphanumeric character.
        var index = 0;
        for (var i = 0; i < currentFirstLine.Length; i++)
        {
            if (!char.IsLetterOrDigit(currentFirstLine[i]))
            {
                continue;
            }

            if (char.ToUpperInvariant(currentFirstLine[i]) != char.ToUpperInvariant(target[index++]))
            {
                return 0;
            }

            if (index == target.Length)
            {
                return i + 1 == currentFirstLine.Length || !char.IsLetterOrDigit(currentFirstLine[i + 1])
                    ? 1
                    : 0;
            }
        }

        // Reached when the line runs out before the whole name has matched.
        return 0;
    }

    private static bool MatchesMetadata(string currentFirstLine, string? rawMetadata)
    {
        if (string.IsNullOrWhiteSpace(rawMetadata))
        {
            return false;
        }

        // Only the metadata's first line counts, with its whitespace collapsed.
        var metadata = Normalize(FirstLine(rawMetadata));
        if (metadata.Length < 2)
        {
            return false;
        }

        if (currentFirstLine.Equals(metadata, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (HasLabelPrefix(currentFirstLine, metadata) ||
            HasLabelPrefix(metadata, currentFirstLine))
        {
            return true;
        }

        var currentSegment = LeadingSegment(currentFirstLine);
        var metadataSegment = LeadingSegment(metadata);
        return currentSegment.Length >= 2 &&
               metadataSegment.Length >= 2 &&
               currentSegment.Equals(metadataSegment, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLabelBoundary(char ch)
        => char.IsWhiteSpace(ch) || ch is '(' or '-' or '/' or ':' or '[' or '|' or '·' or '–' or '—' or '【' or '（' or '：';
}
