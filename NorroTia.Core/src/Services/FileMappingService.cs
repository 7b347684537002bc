using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

/// <summary>
/// Rules shared by file boxes and the launcher for the paths they map: which desktop entries a box
/// already claims, shell entries, and the name an entry is shown under.
/// </summary>
public static class FileMappingService
{
    /// <summary>Extensions Windows always hides for links, so their names show without them.</summary>
    private static readonly HashSet<string> LinkExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lnk", ".url", ".appref-ms", ".pif",
    };

    /// <summary>Names of the common shell folders, keyed by shell: name or CLSID.</summary>
    private static readonly Dictionary<string, string> ShellDisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MyComputerFolder"] = "此电脑",
        ["::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"] = "此电脑",
        ["RecycleBinFolder"] = "回收站",
        ["::{645FF040-5081-101B-9F08-00AA002F954E}"] = "回收站",
        ["NetworkPlacesFolder"] = "网络",
        ["::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"] = "网络",
        ["ControlPanelFolder"] = "控制面板",
        ["::{5399E694-6CE5-4D6C-8FCE-1D8870FDCBA0}"] = "控制面板",
        ["::{26EE0668-A00A-44D7-9371-BEB064C98683}"] = "控制面板",
        ["Desktop"] = "桌面",
        ["Downloads"] = "下载",
        ["Personal"] = "文档",
        ["My Pictures"] = "图片",
        ["My Music"] = "音乐",
        ["My Video"] = "视频",
    };

    /// <summary>
    /// Paths already mapped by ordinary boxes, compared without case. The unclaimed-desktop window
    /// only shows what nobody claims, so its own items claim nothing; blank paths are skipped.
    /// </summary>
    public static ISet<string> ClaimedPaths(IEnumerable<FileBoxState> boxes)
    {
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var box in boxes ?? [])
        {
            if (box is null || box.IsUnclaimedDesktop || box.Items is null)
            {
                continue;
            }

            foreach (var item in box.Items)
            {
                if (!string.IsNullOrWhiteSpace(item?.Path))
                {
                    claimed.Add(item.Path.Trim());
                }
            }
        }

        return claimed;
    }

    /// <summary>
    /// A shell entry names a shell namespace item rather than a file: "shell:…" or "::{CLSID}"
    /// (such as This PC or the Recycle Bin). It has no parent folder and cannot be deleted.
    /// </summary>
    public static bool IsShellEntry(string? path)
    {
        var text = path?.Trim();
        return !string.IsNullOrEmpty(text)
               && (text.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                   || text.StartsWith("::{", StringComparison.Ordinal));
    }

    /// <summary>
    /// The name shown for a mapped path: the file or folder name, without the extension for links
    /// (.lnk, .url); known shell entries get their Windows name, others their last segment.
    /// </summary>
    public static string GetDisplayName(string? path)
    {
        var text = path?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return string.Empty;
        }

        if (IsShellEntry(text))
        {
            var name = (text.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
                ? text["shell:".Length..]
                : text).TrimEnd('\\', '/');
            if (ShellDisplayNames.TryGetValue(name, out var known))
            {
                return known;
            }

            var shellCut = name.LastIndexOfAny(['\\', '/']);
            var shellName = shellCut >= 0 ? name[(shellCut + 1)..] : name;
            return shellName.Length > 0 ? shellName : text;
        }

        // Both separators are accepted, so a Windows path reads the same on every platform. A
        // drive root such as "D:\" keeps "D:".
        var trimmed = text.TrimEnd('\\', '/');
        if (trimmed.Length == 0)
        {
            return text;
        }

        var cut = trimmed.LastIndexOfAny(['\\', '/']);
        var fileName = cut >= 0 ? trimmed[(cut + 1)..] : trimmed;
        var extension = Path.GetExtension(fileName);
        if (extension.Length > 0 && extension.Length < fileName.Length && LinkExtensions.Contains(extension))
        {
            return fileName[..^extension.Length];
        }

        return fileName;
    }
}
