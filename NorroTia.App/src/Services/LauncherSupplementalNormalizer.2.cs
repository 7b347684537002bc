/*
 * Cleans probed supplemental launcher entries before display. Normalize reads at most 256 entries
 * and runs each through ordered checks: unqualified paths and files that are not .lnk or .exe pass
 * through, Start Menu items under a root are dropped, skipped names are removed, remote paths stay
 * unresolved, and pinnable local files become Application entries. Roots and paths are brought to
 * one form, the full path plus one trailing separator, so the containment check is a
 * case-insensitive prefix test.
 */
using System.IO;
using NorroTia.App.Dock;
using NorroTia.App.Windows;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Services;

/// <summary>
/// 探测补充项规范化：把 .lnk/.exe 补充项解析为应用 pin，
/// 并剔除开始菜单下的重复项与指向文件夹的快捷方式。
/// </summary>
internal static class LauncherSupplementalNormalizer
{
    /// <summary>
    /// Entries past the 256th are dropped, not passed through.
    /// </summary>
    private const int MaxItems = 256;

    /// <summary>
    /// 规范化探测补充项。<paramref name="startMenuRoots"/> 留空时按当前用户与公共开始菜单根判定（便于测试注入）。
    /// </summary>
    internal static List<LauncherPanelEntry> Normalize(
        IEnumerable<LauncherPanelEntry> entries,
        IEnumerable<string>? startMenuRoots = null)
    {
        // Null means the current-user and common Start Menu folders; rejected roots are filtered
        // out, and an empty result makes every containment test false.
        var roots = (startMenuRoots ?? new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            })
            .OfType<string>()
            .Select(NormalizeRoot)
            .Where(static root => root is not null)
            .Cast<string>()
            .ToArray();

        var result = new List<LauncherPanelEntry>();
        foreach (var entry in entries.Take(MaxItems))
        {
            var path = entry.Candidate.Path;
            // Unqualified paths cannot be checked against roots or files, so they are kept as they
            // are.
            if (!Path.IsPathFullyQualified(path))
            {
                result.Add(entry);
                continue;
            }

            // Start Menu items are kept only when they lie outside every root, and they never
            // reach the pin step.
            if (entry.Candidate.Kind == TopBarSearchItemKind.StartMenu)
            {
                if (!IsUnderStartMenuRoot(path, roots))
                {
                    result.Add(entry);
                }

                continue;
            }

            var extension = Path.GetExtension(path);
            if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(entry);
                continue;
            }

            var name = Path.GetFileNameWithoutExtension(path);
            if (DockShortcuts.IsSkippedShortcutName(name))
                continue;

            // Remote paths are kept without trying CreatePin.
            if (LauncherFileCatalog.IsRemotePath(path))
            {
                result.Add(entry);
                continue;
            }

            // Only a pin with an ExecutablePath replaces the entry; the preserved flag and the
            // scan fields are reset.
            if (DockShortcuts.CreatePin(path) is { ExecutablePath: { } target } pin)
            {
                // For example C:\Links\Tool.lnk resolving to D:\Tool\tool.exe keeps the .lnk path
                // here, while a pinned .exe leaves null.
                var replacementLinkPath = extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? path
                    : null;
                result.Add(entry with
                {
                    Candidate = new TopBarSearchCandidate(
                        TopBarSearchItemKind.Application,
                        pin.DisplayName,
                        Path.GetFileName(target),
                        target),
                    Pin = pin,
                    IsPreserved = false,
                    ResolvedTargetPath = null,
                    ScanTimestampUtc = null,
                    ReplacementLinkPath = replacementLinkPath,
                    ScanSequence = null
                });
                continue;
            }

            // Reached only when no pin was made: a .lnk under a root is dropped if its name is
            // synthetic or its resolved target is an existing directory.
            if (extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
                && IsUnderStartMenuRoot(path, roots))
            {
                // 开始菜单中指向文件夹的快捷方式（含合成的系统文件夹名）不保留。
                if (SyntheticStartMenuShortcutNames.Contains(name))
                    continue;

                var shortcutTarget = DockShortcuts.TryResolveShortcutTarget(path);
                if (!string.IsNullOrWhiteSpace(shortcutTarget) && Directory.Exists(shortcutTarget))
                    continue;
            }

            result.Add(entry);
        }

        return result;
    }

    /// <summary>合成的系统文件夹快捷方式名，规范化时跳过。</summary>
    private static readonly HashSet<string> SyntheticStartMenuShortcutNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "File Explorer", "文件资源管理器",
            "Control Panel", "控制面板"
        };

    /// <summary>
    /// C:\Menu and C:\Menu\ both become C:\Menu\; blank or invalid roots give null.
    /// </summary>
    private static string? NormalizeRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return null;

        try
        {
            return $"{Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The path gets the same trailing separator, so root C:\Menu\ matches C:\Menu and
    /// C:\Menu\a.lnk but not C:\Menus\a.lnk; an invalid path counts as outside.
    /// </summary>
    private static bool IsUnderStartMenuRoot(string path, string[] roots)
    {
        if (roots.Length == 0)
            return false;

        string fullWithSeparator;
        try
        {
            fullWithSeparator = $"{Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }

        return roots.Any(root => fullWithSeparator.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }
}
