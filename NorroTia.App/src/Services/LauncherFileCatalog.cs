/*
 * Builds the launcher's file-browsing data from the file system: a list of places (up to four
 * standard folders, then user-pinned folders, then file boxes), a list of recently used items read
 * from shortcut files in the Recent folder, and a capped, sorted listing of one directory's
 * children. Results are LauncherPlace or LauncherPanelEntry records wrapping TopBarSearchCandidate
 * values. The methods share no mutable state; only the constant limits and the extension skip sets
 * are common, and ClassifyPath decides the kind of each file-box item. ReadDirectoryEntriesAsync
 * runs the synchronous listing on the thread pool so the caller can cancel it.
 */
using System.IO;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Services;

/// <summary>
/// 启动器「文件探索」数据源：快速访问 / 收纳盒 → <see cref="LauncherPlace"/>；最近使用扫描 Recent 目录。
/// </summary>
internal static partial class LauncherFileCatalog
{
    private const int MaxRecentFiles = 30;
    /// <summary>
    /// Inspects at most three shortcuts per wanted result (90 for 30), so a Recent folder full of
    /// dead, duplicate or filtered links still bounds the work, at the cost of sometimes returning
    /// fewer than 30 items.
    /// </summary>
    private const int MaxRecentLinksToInspect = MaxRecentFiles * 3;
    /// <summary>
    /// Shared cap on folders plus files in one directory listing; reaching it marks the listing
    /// truncated.
    /// </summary>
    private const int MaxDirectoryItems = 300;

    /// <summary>
    /// Recent targets with these extensions are dropped: programs, shortcuts, installers, scripts
    /// and temporary or partial download files. Lookup ignores case, so .EXE matches too;
    /// directories are never filtered by this set.
    /// </summary>
    private static readonly HashSet<string> SkippedRecentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".lnk", ".url", ".msi", ".bat", ".cmd", ".com", ".scr", ".tmp", ".crdownload",
        ".part", ".download", ".partial",
    };
    /// <summary>
    /// Directory listings hide only temporary and partial-download extensions; programs and
    /// shortcuts stay visible there, unlike in the recent list.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectoryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tmp", ".crdownload", ".part", ".download", ".partial",
    };

    /// <summary>
    /// The result order is fixed: standard folders, then pinned folders in the given order, then
    /// one place per file box in the given order. A null or empty pinnedFolders adds nothing.
    /// </summary>
    internal static IReadOnlyList<LauncherPlace> BuildPlaces(
        IReadOnlyList<(Guid Id, string Name, IReadOnlyList<(string Path, string DisplayName)> Items)> fileBoxes,
        IReadOnlyList<string>? pinnedFolders = null)
    {
        var places = new List<LauncherPlace>();
        // Normalized paths already offered, so a pinned folder equal to a standard folder or to an
        // earlier pin is not listed twice; comparison ignores case.
        var seenDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each standard folder goes through AddPlace, which drops any path that does not normalize
        // or no longer exists.
        AddPlace("place:desktop", "桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "\uE7F4");
        AddPlace("place:downloads", "下载", KnownFolders.GetDownloadsPath(), "\uE896");
        AddPlace("place:documents", "文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "\uE8A5");
        AddPlace("place:pictures", "图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "\uEB9F");
        if (pinnedFolders is { Count: > 0 })
        {
            foreach (var raw in pinnedFolders)
            {
                // Normalization decides identity: two spellings that NormalizeFolderPath maps to
                // the same string count as one pin, and a null result drops the pin.
                var normalized = LauncherPreferencesState.NormalizeFolderPath(raw);
                // The path is added to seenDirectories before the existence check, so a second
                // copy of a missing pin is also skipped as a duplicate.
                if (normalized is null || !seenDirectories.Add(normalized)
                    || !System.IO.Directory.Exists(normalized))
                {
                    continue;
                }

                // Trimming the trailing separator first lets GetFileName return the last folder
                // name, e.g. D:\Work\ gives Work; for a drive root such as D:\ it returns an empty
                // string, so the whole path becomes the name.
                var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(normalized));
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = normalized;
                }

                // The id is the normalized path after a pinned: prefix, unique because duplicates
                // were skipped above; the subtitle passes 28 to FormatLocation where standard
                // folders pass 32.
                places.Add(new LauncherPlace(
                    "pinned:" + normalized,
                    name,
                    "收藏 · " + TopBarSearchRules.FormatLocation(normalized, 28),
                    normalized,
                    "\uE728",
                    IsFileBox: false,
                    BoxEntries: null,
                    IsPinnedCustom: true));
            }
        }

        // Every file box yields a place, even one with no usable items; its entries are built here
        // and carried in BoxEntries, and the place has no directory path.
        foreach (var (id, name, items) in fileBoxes)
        {
            var entries = new List<LauncherPanelEntry>();
            foreach (var (path, displayName) in items)
            {
                // Relative paths are dropped unless FileMappingService treats them as shell
                // entries; items are not checked for existence, so missing files still appear.
                if (!Path.IsPathFullyQualified(path) && !FileMappingService.IsShellEntry(path))
                {
                    continue;
                }

                var kind = ClassifyPath(path);
                var fileName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
                // A blank stored display name falls back to the name FileMappingService derives
                // from the path.
                var shown = string.IsNullOrWhiteSpace(displayName)
                    ? FileMappingService.GetDisplayName(path)
                    : displayName;
                entries.Add(new LauncherPanelEntry(
                    new TopBarSearchCandidate(kind, shown, fileName, path),
                    name));
            }

            // N formats the Guid as 32 hex digits without hyphens; the subtitle embeds the count
            // of kept entries, not of stored items.
            places.Add(new LauncherPlace(
                "box:" + id.ToString("N"),
                name,
                $"文件收纳盒 · {entries.Count} 项",
                null,
                "\uF12B",
                IsFileBox: true,
                BoxEntries: entries));
        }

        return places;
        // Runs for the standard folders before any pinned folder is read, so their paths are in
        // seenDirectories in time for the duplicate check. A null or unnormalizable path, or a
        // folder that does not exist, adds nothing.
        void AddPlace(string placeId, string placeName, string? path, string glyph)
        {
            var normalized = LauncherPreferencesState.NormalizeFolderPath(path);
            if (normalized is null || !System.IO.Directory.Exists(normalized))
            {
                return;
            }

            seenDirectories.Add(normalized);
            places.Add(new LauncherPlace(
                placeId,
                placeName,
                TopBarSearchRules.FormatLocation(normalized, 32),
                normalized,
                glyph,
                IsFileBox: false,
                BoxEntries: null));
        }
    }

    /// <summary>
    /// Returns up to 30 items, newest shortcut first. A blank or missing folder gives an empty
    /// list; an I/O or access error during enumeration returns whatever was collected so far.
    /// </summary>
    internal static IReadOnlyList<LauncherPanelEntry> ReadRecentFiles(string? recentDirectory = null)
    {
        var directory = recentDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return Array.Empty<LauncherPanelEntry>();
        }

        var entries = new List<LauncherPanelEntry>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Taken once per call: targets must lie on a fixed or removable drive that is ready at
        // this moment.
        var readyDrives = GetReadyDriveRoots();
        try
        {
            foreach (var link in new DirectoryInfo(directory)
                         .EnumerateFiles("*.lnk", SearchOption.TopDirectoryOnly)
                         .OrderByDescending(static file => file.LastWriteTimeUtc)
                         .Take(MaxRecentLinksToInspect))
            {
                // Stops once 30 entries are kept, so no more shortcuts are resolved than needed.
                if (entries.Count >= MaxRecentFiles)
                {
                    break;
                }

                var target = DockShortcuts.TryResolveShortcutTarget(link.FullName);
                // Skips shortcuts that resolve to nothing, to a relative path, or to a path
                // starting with two backslashes, so network shares are never probed.
                if (string.IsNullOrWhiteSpace(target)
                    || !Path.IsPathFullyQualified(target)
                    || target.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    continue;
                }

                // GetPathRoot yields e.g. C:\, the same form as DriveInfo.Name in readyDrives;
                // targets on network, optical or not-ready drives stop here, before any file
                // system probe.
                var root = Path.GetPathRoot(target);
                if (string.IsNullOrEmpty(root) || !readyDrives.Contains(root))
                {
                    continue;
                }

                string normalized;
                try
                {
                    // Trailing separators are trimmed so C:\Data\ and C:\Data dedupe as one path.
                    normalized = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
                {
                    continue;
                }

                // Three characters or fewer covers drive roots: C:\ trims to C:, length 2. A
                // repeat of a kept path is skipped, so the newest shortcut for a target wins.
                if (normalized.Length <= 3 || !seenPaths.Add(normalized))
                {
                    continue;
                }

                // Folders are kept whatever their extension; files need an allowed extension and
                // must still exist.
                var isDirectory = Directory.Exists(normalized);
                if (!isDirectory)
                {
                    var extension = Path.GetExtension(normalized);
                    if (SkippedRecentExtensions.Contains(extension) || !File.Exists(normalized))
                    {
                        continue;
                    }
                }

                var fileName = Path.GetFileName(normalized);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                var kind = isDirectory ? TopBarSearchItemKind.Folder : TopBarSearchItemKind.File;
                var displayName = isDirectory ? fileName : FileMappingService.GetDisplayName(normalized);
                // The time shown is the shortcut's write time, not the target's, converted from
                // UTC to local time.
                var modifiedAt = new DateTimeOffset(link.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime();
                // Size stays null for folders and when reading the file's length fails.
                long? bytes = null;
                if (!isDirectory)
                {
                    try
                    {
                        bytes = new FileInfo(normalized).Length;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }

                entries.Add(new LauncherPanelEntry(
                    new TopBarSearchCandidate(kind, displayName, fileName, normalized),
                    "最近使用",
                    default,
                    false,
                    null,
                    modifiedAt,
                    null,
                    bytes));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return entries;
        }

        return entries;
    }

    /// <summary>
    /// A token already cancelled makes the task cancelled without running the listing; later
    /// cancellation surfaces as OperationCanceledException from inside it.
    /// </summary>
    internal static Task<LauncherDirectoryListing> ReadDirectoryEntriesAsync(
        string directoryPath,
        CancellationToken token)
        => Task.Run(() => ReadDirectoryEntries(directoryPath, token), token);

    /// <summary>
    /// Lists the immediate children of one directory, each group sorted by name in current-culture,
    /// case-insensitive order. Blank, missing or unreadable directories return an empty listing
    /// with a message instead of throwing; only cancellation throws.
    /// </summary>
    internal static LauncherDirectoryListing ReadDirectoryEntries(
        string directoryPath,
        CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return new LauncherDirectoryListing([], false, "目录路径无效");
        }

        try
        {
            if (!Directory.Exists(directoryPath))
            {
                return new LauncherDirectoryListing([], false, "文件夹已不存在或暂时无法访问");
            }

            // Hidden and system entries are skipped and inaccessible ones ignored rather than
            // failing the whole listing.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            };
            // Source label put on every entry; a root such as E:\ has no last segment, so the full
            // path is used.
            var sourceName = Path.GetFileName(Path.TrimEndingDirectorySeparator(directoryPath));
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                sourceName = directoryPath;
            }

            var directory = new DirectoryInfo(directoryPath);
            var folders = new List<LauncherPanelEntry>();
            var files = new List<LauncherPanelEntry>();
            var truncated = false;

            // OrderBy reads the whole enumeration before sorting, so the cap limits returned
            // entries, not how many are read.
            foreach (var child in directory.EnumerateDirectories("*", options)
                         .OrderBy(static d => d.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                // The cap is checked before adding, so the 301st folder sets truncated; exactly
                // 300 folders are not marked here.
                if (folders.Count >= MaxDirectoryItems)
                {
                    truncated = true;
                    break;
                }

                var modifiedAt = new DateTimeOffset(child.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime();
                folders.Add(new LauncherPanelEntry(
                    new TopBarSearchCandidate(TopBarSearchItemKind.Folder, child.Name, child.Name, child.FullName),
                    sourceName,
                    default,
                    false,
                    null,
                    modifiedAt,
                    null,
                    null));
            }

            // When folders alone filled the cap, no files are listed.
            if (!truncated)
            {
                foreach (var file in directory.EnumerateFiles("*", options)
                             .OrderBy(static f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    token.ThrowIfCancellationRequested();
                    // Skipped extensions are filtered before the cap check, so they use up no
                    // slots.
                    if (SkippedDirectoryExtensions.Contains(file.Extension))
                    {
                        continue;
                    }

                    // Folders and files share the cap: with 120 folders at most 180 files are
                    // listed; with exactly 300 folders the first eligible file marks the listing
                    // truncated.
                    if (folders.Count + files.Count >= MaxDirectoryItems)
                    {
                        truncated = true;
                        break;
                    }

                    var modifiedAt = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime();
                    files.Add(new LauncherPanelEntry(
                        new TopBarSearchCandidate(
                            TopBarSearchItemKind.File,
                            FileMappingService.GetDisplayName(file.FullName),
                            file.Name,
                            file.FullName),
                        sourceName,
                        default,
                        false,
                        null,
                        modifiedAt,
                        null,
                        file.Length));
                }
            }

            // 文件夹排在前，与常见文件管理器一致。
            folders.AddRange(files);
            return new LauncherDirectoryListing(folders, truncated, null);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees cancellation, not an unreadable folder.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Errors raised mid-enumeration also land here, discarding entries already gathered.
            return new LauncherDirectoryListing([], false, "暂时无法读取该文件夹");
        }
    }

    /// <summary>
    /// Shell entries and paths ending in a separator count as folders without touching the disk,
    /// and paths IsRemotePath accepts count as files without probing; otherwise a path is a folder
    /// only if it exists as a directory now, so a missing path is reported as a file.
    /// </summary>
    internal static TopBarSearchItemKind ClassifyPath(string path)
    {
        if (FileMappingService.IsShellEntry(path) || Path.EndsInDirectorySeparator(path))
        {
            return TopBarSearchItemKind.Folder;
        }

        if (IsRemotePath(path))
        {
            return TopBarSearchItemKind.File;
        }

        return Directory.Exists(path) ? TopBarSearchItemKind.Folder : TopBarSearchItemKind.File;
    }

    /// <summary>
    /// Collects root names such as C:\ of fixed and removable drives that report ready. An
    /// IOException leaves the set as built so far, possibly empty, in which case ReadRecentFiles
    /// keeps nothing.
    /// </summary>
    private static HashSet<string> GetReadyDriveRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // The pattern binds before &&, so this reads (fixed or removable) and ready;
                // readiness is only queried for those two kinds.
                if (drive.DriveType is DriveType.Fixed or DriveType.Removable && drive.IsReady)
                {
                    roots.Add(drive.Name);
                }
            }
        }
        catch (IOException)
        {
            // 吞掉枚举驱动器时的偶发 I/O。
        }

        return roots;
    }
}
