/*
 * Decides whether an entry's original file may be deleted. Check returns the first blocking reason
 * in a fixed order: shell entry, missing file, unresolvable path or drive root, a path that is or
 * contains a protected folder, and last a location off a fixed local drive. Describe turns each
 * reason into text for the user.
 */
namespace NorroTia.Core.Services;

public static class OriginalFileDeleteRules
{
    public static OriginalFileDeleteBlock Check(
        string path,
        bool exists,
        bool onFixedLocalDrive,
        IEnumerable<string> protectedFolders)
    {
        ArgumentNullException.ThrowIfNull(protectedFolders);

        if (FileMappingService.IsShellEntry(path)) return OriginalFileDeleteBlock.ShellEntry;
        if (!exists) return OriginalFileDeleteBlock.Missing;

        string fullPath;
        string? root;
        try
        {
            // Trailing separators are removed so that C:\Data\ and C:\Data compare equal below.
            fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            root = Path.GetPathRoot(fullPath);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return OriginalFileDeleteBlock.ProtectedLocation;
        }
        // TrimEndingDirectorySeparator leaves a root intact, so C:\ equals its own root and is
        // blocked. A path with no root is blocked too.
        if (string.IsNullOrEmpty(root) ||
            string.Equals(Path.TrimEndingDirectorySeparator(root), fullPath,
                StringComparison.OrdinalIgnoreCase))
        {
            return OriginalFileDeleteBlock.ProtectedLocation;
        }

        foreach (var protectedFolder in protectedFolders)
        {
            if (string.IsNullOrWhiteSpace(protectedFolder)) continue;
            var protectedFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedFolder));
            // A path is blocked when it is a protected folder or one of its ancestors, so C:\Users
            // is blocked if C:\Users\Me\Desktop is protected. The appended separator stops C:\Use
            // from matching.
            if (string.Equals(protectedFull, fullPath, StringComparison.OrdinalIgnoreCase) ||
                protectedFull.StartsWith(
                    fullPath + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return OriginalFileDeleteBlock.ProtectedLocation;
        }

        return onFixedLocalDrive
            ? OriginalFileDeleteBlock.None
            : OriginalFileDeleteBlock.NotRecyclable;
    }

    public static string Describe(OriginalFileDeleteBlock block) => block switch
    {
        OriginalFileDeleteBlock.ShellEntry => "系统入口不能删除，可以选择“移除映射”",
        OriginalFileDeleteBlock.Missing => "原文件已不存在，可以选择“移除映射”",
        OriginalFileDeleteBlock.ProtectedLocation => "这是磁盘根目录或系统文件夹，不能从文件收纳盒删除",
        OriginalFileDeleteBlock.NotRecyclable => "此位置无法放入回收站，请在文件管理器中删除",
        _ => string.Empty
    };
}
