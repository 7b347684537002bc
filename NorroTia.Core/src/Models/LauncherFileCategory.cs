/*
 * Sorts recently opened launcher entries into six categories and builds the text shown beside
 * them. Classify returns Folder for anything flagged as a folder, and otherwise looks the
 * extension up in four case-insensitive sets. DisplayName and Glyph turn a category into its label
 * and badge glyph, and OrderedCategories gives a fixed order for listing categories. RecentBucket
 * and FormatRecentTime compare the calendar date of an access time with today's date to choose a
 * section heading and a relative time, and FormatFileSize writes a byte count in 1024-based units.
 */
namespace NorroTia.Core.Models;

/// <summary>桌面启动器「最近打开的文件」按类型分组。</summary>
public enum LauncherFileCategory
{
    Folder,
    Document,
    Image,
    Media,
    Archive,
    Other
}

/// <summary>文件分类与呈现的纯规则：按扩展名归类、类型名与角标、按访问时间分桶、相对时间与大小格式化。</summary>
public static class LauncherFileCategoryRules
{
    /// <summary>各分类的固定顺序。</summary>
    public static readonly LauncherFileCategory[] OrderedCategories =
    [
        LauncherFileCategory.Folder,
        LauncherFileCategory.Document,
        LauncherFileCategory.Image,
        LauncherFileCategory.Media,
        LauncherFileCategory.Archive,
        LauncherFileCategory.Other
    ];

    /// <summary>
    /// The four extension sets ignore case, so ".PDF" and ".pdf" both match, and Classify checks
    /// them in the order document, image, media, archive.
    /// </summary>
    private static readonly HashSet<string> DocumentExtensions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".pdf", ".txt", ".md", ".markdown",
        ".csv", ".tsv", ".rtf", ".odt", ".ods", ".odp", ".wps", ".et", ".dps", ".epub",
        ".json", ".xml", ".yaml", ".yml", ".ini", ".cfg", ".log"
    };

    private static readonly HashSet<string> ImageExtensions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg", ".ico", ".tif", ".tiff",
        ".heic", ".avif", ".psd", ".ai", ".raw", ".cr2", ".nef", ".dng"
    };

    private static readonly HashSet<string> MediaExtensions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".ts",
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma", ".opus"
    };

    private static readonly HashSet<string> ArchiveExtensions = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".iso", ".cab"
    };

    /// <summary>文件夹优先；其余按扩展名归类，认不出的归「其他文件」。</summary>
    public static LauncherFileCategory Classify(string path, bool isFolder)
    {
        if (isFolder)
        {
            return LauncherFileCategory.Folder;
        }

        // GetExtension keeps the leading dot; for example, "report.Docx" gives ".Docx", which
        // matches ".docx", while a name with no dot gives an empty string and falls to Other.
        var extension = SafeExtension(path);
        if (string.IsNullOrEmpty(extension))
        {
            return LauncherFileCategory.Other;
        }

        if (DocumentExtensions.Contains(extension)) return LauncherFileCategory.Document;
        if (ImageExtensions.Contains(extension)) return LauncherFileCategory.Image;
        if (MediaExtensions.Contains(extension)) return LauncherFileCategory.Media;
        if (ArchiveExtensions.Contains(extension)) return LauncherFileCategory.Archive;
        return LauncherFileCategory.Other;
    }

    /// <summary>
    /// Other, and any value outside the five named categories, gets "其他文件".
    /// </summary>
    public static string DisplayName(LauncherFileCategory category) => category switch
    {
        LauncherFileCategory.Folder => "文件夹",
        LauncherFileCategory.Document => "文档",
        LauncherFileCategory.Image => "图片",
        LauncherFileCategory.Media => "影音",
        LauncherFileCategory.Archive => "压缩包",
        _ => "其他文件"
    };

    /// <summary>类型角标字形。</summary>
    public static string Glyph(LauncherFileCategory category) => category switch
    {
        LauncherFileCategory.Folder => "\uE8B7",
        LauncherFileCategory.Document => "\uE8A5",
        LauncherFileCategory.Image => "\uEB9F",
        LauncherFileCategory.Media => "\uE714",
        LauncherFileCategory.Archive => "\uE7B8",
        _ => "\uE7C3"
    };

    /// <summary>最近使用分组的标题：今天 / 本周 / 更早。</summary>
    public static string RecentBucket(DateTimeOffset accessedLocal, DateTime today)
    {
        // Takes the date part of the offset's own clock time with no conversion, so the caller
        // must pass a time in the same zone as today.
        var day = accessedLocal.Date;
        // Uses >=, so an access time later than today is also filed under 今天.
        if (day >= today.Date) return "今天";
        // Seven days back, inclusive: if today is the 10th, the 3rd through the 9th give 本周 and
        // the 2nd gives 更早. This window is one day wider than the six-day "N 天前" range in
        // FormatRecentTime, so an entry from exactly seven days ago sits under 本周 but shows its
        // MM-dd date.
        if (day >= today.Date.AddDays(-7)) return "本周";
        return "更早";
    }

    /// <summary>相对时间：今天 HH:mm / 昨天 HH:mm / 六天内显示「N 天前」/ 更早显示 MM-dd。</summary>
    public static string FormatRecentTime(DateTimeOffset accessedLocal, DateTime today)
    {
        var day = accessedLocal.Date;
        if (day == today.Date)
            return $"今天 {accessedLocal:HH:mm}";
        if (day == today.Date.AddDays(-1))
            return $"昨天 {accessedLocal:HH:mm}";
        // If today is the 10th, an access on the 5th gives "5 天前" and one on the 4th gives "6 天前",
        // while the 3rd falls through to MM-dd.
        if (day >= today.Date.AddDays(-6))
            return $"{(int)(today.Date - day).TotalDays} 天前";
        return accessedLocal.ToString("MM-dd");
    }

    /// <summary>大小格式化：B / KB、MB（一位小数）/ GB（两位小数）。</summary>
    public static string FormatFileSize(long bytes)
    {
        // A negative size gives an empty string rather than a number.
        if (bytes < 0) return string.Empty;
        if (bytes < 1024) return $"{bytes} B";
        // The "0.#" format drops a trailing zero; for example, 1536 bytes gives "1.5 KB" and 2048
        // gives "2 KB".
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.#} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        // There is no larger unit, so a 2 TiB size prints as "2048 GB".
        return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
    }

    /// <summary>Path.GetExtension 抛出 ArgumentException 时视为无扩展名。</summary>
    private static string SafeExtension(string path)
    {
        try
        {
            return System.IO.Path.GetExtension(path);
        }
        catch (System.ArgumentException)
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// Every field is nullable, so a caller can fill in only the identifiers it has.
/// </summary>
public readonly record struct LauncherIdentityInput(
    string? ExecutablePath,
    string? AppUserModelId,
    string? TargetPath,
    string? CandidatePath,
    string? Arguments,
    string? DisplayName);
