/*
 * Rewrites directory and recent-use launcher candidates. Normalize reads at most 256 entries:
 * unqualified paths and files that are not .lnk or .exe pass through, Folder entries under a Start
 * Menu root are dropped, skipped shortcut names are removed, remote paths stay as they are, and
 * local shortcuts or executables that DockShortcuts can pin are rebuilt as App entries. Roots and
 * paths are compared as full paths with one trailing separator.
 */
using System.IO;
using NorroTia.App.Dock;
using NorroTia.App.Windows;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Services;

/// <summary>启动器目录/最近使用候选规范化，不依赖任何 UI 显示状态。</summary>
internal static class LauncherSupplementalNormalizer
{
    private const int MaxItems = 256;

    internal static List<LauncherPanelEntry> Normalize(
        IEnumerable<LauncherPanelEntry> entries,
        IEnumerable<string>? startMenuRoots = null)
    {
        // Null means the current-user and common Start Menu folders; OfType drops the roots
        // NormalizeRoot rejected, and an empty array makes every root test false.
        var roots = (startMenuRoots ?? [Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)])
            .Select(NormalizeRoot)
            .OfType<string>()
            .ToArray();

        var output = new List<LauncherPanelEntry>();
        foreach (var entry in entries.Take(MaxItems))
        {
            var path = entry.Candidate.Path;
            // Unqualified paths skip all checks and are kept.
            if (!Path.IsPathFullyQualified(path))
            {
                output.Add(entry);
                continue;
            }

            // Folder entries are kept only outside all roots and never reach the pin step.
            if (entry.Candidate.Kind == TopBarSearchItemKind.Folder)
            {
                if (!IsUnderStartMenuRoot(path, roots))
                {
                    output.Add(entry);
                }

                continue;
            }

            var extension = Path.GetExtension(path);
            var isShortcut = extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase);
            var isExecutable = extension.Equals(".exe", StringComparison.OrdinalIgnoreCase);
            if (!isShortcut && !isExecutable)
            {
                output.Add(entry);
                continue;
            }

            var shortcutName = Path.GetFileNameWithoutExtension(path);
            // Skipped names are dropped, not kept.
            if (DockShortcuts.IsSkippedShortcutName(shortcutName))
            {
                continue;
            }

            if (LauncherFileCatalog.IsRemotePath(path))
            {
                output.Add(entry);
                continue;
            }

            // A pin without an ExecutablePath falls through, and the entry is kept unchanged.
            var pin = DockShortcuts.CreatePin(path);
            if (pin is { ExecutablePath: { } executablePath })
            {
                // The rebuilt entry keeps only the original Source and gets a candidate titled by
                // the pin that points at the resolved executable; the .lnk path is passed only for
                // shortcuts, so Tool.lnk passes its own path while Tool.exe passes null.
                output.Add(new LauncherPanelEntry(
                    new TopBarSearchCandidate(
                        TopBarSearchItemKind.App,
                        pin.DisplayName,
                        Path.GetFileName(executablePath),
                        executablePath),
                    entry.Source,
                    pin,
                    false,
                    null,
                    null,
                    isShortcut ? path : null,
                    null));
                continue;
            }

            output.Add(entry);
        }

        return output;
    }

    /// <summary>
    /// C:\Menu and C:\Menu\ both become C:\Menu\; blank or invalid roots give null.
    /// </summary>
    private static string? NormalizeRoot(string? root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Adding the separator to the path stops root C:\Menu\ from matching C:\Menus\x.lnk; invalid
    /// paths count as outside.
    /// </summary>
    private static bool IsUnderStartMenuRoot(string path, string[] roots)
    {
        if (roots.Length == 0)
        {
            return false;
        }

        string fullWithSeparator;
        try
        {
            fullWithSeparator = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }

        return roots.Any(root => fullWithSeparator.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }
}
