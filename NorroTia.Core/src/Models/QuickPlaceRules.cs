using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>
/// The quick-place list shown by the quick launch component: defaults and clean-up.
/// </summary>
public static class QuickPlaceRules
{
    private const int MaximumCount = 12;
    private const string DefaultIconKey = "folder";

    /// <summary>Icon keys a place may use; glyphs are Segoe Fluent/MDL2 code points.</summary>
    private static readonly QuickPlaceIcon[] Icons =
    [
        new(DefaultIconKey, "\uE8B7", "文件夹"),
        new("computer", "\uE7F8", "此电脑"),
        new("desktop", "\uE7F4", "桌面"),
        new("download", "\uE896", "下载"),
        new("document", "\uE8A5", "文档"),
        new("picture", "\uE91B", "图片"),
        new("music", "\uE8D6", "音乐"),
        new("video", "\uE714", "视频"),
        new("star", "\uE734", "收藏"),
        new("cloud", "\uE753", "云盘"),
        new("work", "\uE821", "工作"),
        new("code", "\uE943", "代码"),
    ];

    /// <summary>
    /// A fresh list on every call, so callers may change it. Targets are shell folder names that
    /// resolve to the user's real folders, including relocated ones.
    /// </summary>
    public static List<QuickPlaceState> CreateDefaults() =>
    [
        new() { Name = "此电脑", Target = "shell:MyComputerFolder", Icon = "computer" },
        new() { Name = "桌面", Target = "shell:Desktop", Icon = "desktop" },
        new() { Name = "下载", Target = "shell:Downloads", Icon = "download" },
        new() { Name = "文档", Target = "shell:Personal", Icon = "document" },
        new() { Name = "图片", Target = "shell:My Pictures", Icon = "picture" },
    ];

    /// <summary>
    /// Returns a new list: null entries and entries without a target are dropped, names and
    /// targets are trimmed, a blank name takes the target's display name, unknown icons become
    /// "folder", targets are deduplicated ignoring case (first wins) and at most 12 are kept. The
    /// kept entries are the same instances, cleaned in place. A null list gives the defaults; an
    /// empty list stays empty. Applying it twice changes nothing.
    /// </summary>
    public static List<QuickPlaceState> Normalize(List<QuickPlaceState>? items)
    {
        if (items is null)
        {
            return CreateDefaults();
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<QuickPlaceState>(Math.Min(items.Count, MaximumCount));
        foreach (var place in items)
        {
            if (result.Count >= MaximumCount)
            {
                break;
            }

            var target = place?.Target?.Trim();
            if (place is null || string.IsNullOrEmpty(target) || !seen.Add(target))
            {
                continue;
            }

            place.Target = target;
            var name = place.Name?.Trim();
            place.Name = string.IsNullOrEmpty(name) ? FileMappingService.GetDisplayName(target) : name;
            place.Icon = NormalizeIcon(place.Icon);
            result.Add(place);
        }

        return result;
    }

    /// <summary>The glyph of an icon key; an unknown key gives the folder glyph.</summary>
    public static string GetGlyph(string? icon)
    {
        var key = NormalizeIcon(icon);
        return Icons.First(known => known.Key == key).Glyph;
    }

    private static string NormalizeIcon(string? icon)
    {
        var key = icon?.Trim();
        foreach (var known in Icons)
        {
            if (string.Equals(known.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return known.Key;
            }
        }

        return DefaultIconKey;
    }
}
