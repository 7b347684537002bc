using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using NorroTia.App.Interop;
using NorroTia.Core.Services;

namespace NorroTia.App.Services;

/// <summary>
/// The file side of the file boxes: the Desktop folders and what lies in them, opening a mapped
/// entry, whether a drag ended over the Desktop, and sending an original to the Recycle Bin.
/// </summary>
internal static class FileBoxFiles
{
    /// <summary>The user's Desktop folder and the public one, where they exist.</summary>
    internal static IReadOnlyList<string> DesktopRoots() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        }
        .Where(path => !string.IsNullOrEmpty(path))
        .Select(path => Path.TrimEndingDirectorySeparator(path))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Reads the Desktop folders once: every visible entry (full paths, in folder order), the
    /// folders that exist, those that could be listed, and the entries whose attributes could not
    /// be read.
    /// </summary>
    internal static DesktopEntrySnapshot ReadDesktop()
    {
        var entries = new List<string>();
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var readable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unreadable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in DesktopRoots())
        {
            if (!Directory.Exists(root))
                continue;
            roots.Add(root);
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(root))
                {
                    try
                    {
                        // Hidden and system entries (desktop.ini) are not shown on the Desktop.
                        if ((File.GetAttributes(entry) & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                            entries.Add(entry);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        unreadable.Add(entry);
                    }
                }

                readable.Add(root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StartupLog.Write($"无法读取桌面文件夹 {root}：{ex.Message}");
            }
        }

        return new DesktopEntrySnapshot(entries, roots, readable, unreadable);
    }

    internal static bool Exists(string path) =>
        FileMappingService.IsShellEntry(path) || File.Exists(path) || Directory.Exists(path);

    /// <summary>Opens a mapped entry through the shell; shell entries open in Explorer.</summary>
    internal static Task<bool> OpenAsync(string path)
    {
        var startInfo = FileMappingService.IsShellEntry(path)
            ? new ProcessStartInfo("explorer.exe", path)
            : new ProcessStartInfo(path) { UseShellExecute = true };
        return ShellLauncher.StartAsync(startInfo);
    }

    /// <summary>True when the screen point lies on the Desktop itself, not on a window above it.</summary>
    internal static bool IsDesktopAt(DockNativeMethods.NativePoint point)
    {
        var window = DesktopDoubleClickNativeMethods.WindowFromPoint(point);
        var root = window == 0 ? 0 : DockNativeMethods.GetAncestor(window, DockNativeMethods.GaRoot);
        return root != 0 && ShellSurfaceNativeMethods.ClassNameOf(root) is "Progman" or "WorkerW";
    }

    /// <summary>
    /// Sends an original to the Recycle Bin when <see cref="OriginalFileDeleteRules.Check"/>
    /// allows it; returns the reason it was not deleted, or null once it is gone.
    /// </summary>
    internal static string? TryDeleteOriginal(string path)
    {
        var exists = File.Exists(path) || Directory.Exists(path);
        var block = OriginalFileDeleteRules.Check(path, exists, IsOnFixedLocalDrive(path), ProtectedFolders());
        if (block != OriginalFileDeleteBlock.None)
            return OriginalFileDeleteRules.Describe(block);
        try
        {
            if (Directory.Exists(path))
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            return null;
        }
        catch (OperationCanceledException)
        {
            return "已取消删除";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "删除失败：" + ex.Message;
        }
    }

    private static bool IsOnFixedLocalDrive(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return !string.IsNullOrEmpty(root) && !root.StartsWith(@"\\", StringComparison.Ordinal)
                && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Folders that are never deleted from a box, nor any folder holding one of them.</summary>
    private static IEnumerable<string> ProtectedFolders() =>
        new[]
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
        }
        .Select(Environment.GetFolderPath)
        .Where(path => !string.IsNullOrEmpty(path));
}
