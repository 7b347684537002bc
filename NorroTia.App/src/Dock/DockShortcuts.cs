/*
 * Reads Windows shortcut files through the shell's link COM object and turns shortcuts or program
 * files into dock pins. It also provides two string helpers, one for launch identity and one for
 * filtering uninstallers. CreatePin accepts an existing .exe directly or reads a .lnk through
 * TryReadShortcut. TryReadShortcut loads the file, copies its target, arguments, working folder,
 * icon location and AppUserModelId, and releases the COM object on every path. Read failures of
 * the listed kinds yield null rather than an exception.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Dock;

/// <summary>Shortcut (.lnk) reading and dock pins built from shortcuts and programs.</summary>
internal static class DockShortcuts
{
    /// <summary>
    /// Character capacity of the shared buffer, passed to each IShellLinkW getter as its maximum
    /// length.
    /// </summary>
    private const int MaxPath = 1024;
    /// <summary>
    /// STGM_READ mode for IPersistFile.Load, which opens the link for reading only.
    /// </summary>
    private const uint StgmRead = 0x00000000;

    /// <summary>
    /// One key per launch variant: the same target with other arguments or another working folder
    /// is another variant. Paths compare without case; arguments keep theirs.
    /// </summary>
    internal static string LaunchVariantKey(string target, string? arguments, string? workingDirectory) =>
        string.Join('\0',
            (target ?? string.Empty).Trim().Trim('"').ToUpperInvariant(),
            (arguments ?? string.Empty).Trim(),
            (workingDirectory ?? string.Empty).Trim().Trim('"').TrimEnd('\\', '/').ToUpperInvariant());

    /// <summary>Uninstallers are never offered as apps.</summary>
    internal static bool IsSkippedShortcutName(string? name)
    {
        // Blank names are skipped too, so a nameless entry is never offered.
        if (string.IsNullOrWhiteSpace(name)) return true;
        string trimmed = name.Trim();
        // Skips a name that contains "uninstall" in any case, contains a fixed non-Latin word
        // compared exactly, or starts with "unins". "Uninstall Foo" and "unins000" are both
        // skipped.
        return trimmed.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
            || trimmed.Contains("卸载", StringComparison.Ordinal)
            || trimmed.StartsWith("unins", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The shortcut's target path, or null when it cannot be read or has none.</summary>
    internal static string? TryResolveShortcutTarget(string shortcutPath) =>
        TryReadShortcut(shortcutPath) is { Target: { Length: > 0 } target } ? target : null;

    /// <summary>
    /// A pin for a shortcut or a program. A shortcut to a program pins the program with the
    /// shortcut's arguments, folder, icon and app id; a shortcut to anything else pins its target.
    /// Null when nothing launchable can be read.
    /// </summary>
    internal static DockPinnedApp? CreatePin(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string extension = Path.GetExtension(path);
        string name = Path.GetFileNameWithoutExtension(path);
        if (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // A program pin needs the file to exist. Its name passes through AppDisplayNameRules
            // and falls back to the file name.
            return File.Exists(path)
                ? new DockPinnedApp
                {
                    DisplayName = AppDisplayNameRules.Normalize(name, path) ?? name,
                    ExecutablePath = path,
                }
                : null;
        }

        // Null for anything that is not a .lnk, that cannot be read, or that has neither a target
        // nor an app id. A link with only an app id still pins.
        if (!extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase)
            || TryReadShortcut(path) is not { } link
            || (link.Target is null && link.AppUserModelId is null))
        {
            return null;
        }

        // Only an .exe target becomes ExecutablePath and any other target goes to TargetPath. At
        // most one of the two is set, and neither is set when only an app id exists.
        bool isProgram = link.Target is not null
            && Path.GetExtension(link.Target).Equals(".exe", StringComparison.OrdinalIgnoreCase);
        // The shortcut's own file name is the display name, not the target's.
        return new DockPinnedApp
        {
            DisplayName = name,
            ExecutablePath = isProgram ? link.Target : null,
            TargetPath = isProgram ? null : link.Target,
            AppUserModelId = link.AppUserModelId,
            Arguments = link.Arguments,
            WorkingDirectory = link.WorkingDirectory,
            IconFile = link.IconFile,
        };
    }

    private sealed record ShortcutData(
        string? Target,
        string? Arguments,
        string? WorkingDirectory,
        string? IconFile,
        string? AppUserModelId);

    private static ShortcutData? TryReadShortcut(string shortcutPath)
    {
        // A missing file returns null before any COM object is created.
        if (string.IsNullOrWhiteSpace(shortcutPath) || !File.Exists(shortcutPath)) return null;
        object? link = null;
        try
        {
            // Loading through IPersistFile fills the link object, which the IShellLinkW and
            // IPropertyStore casts below then read.
            link = new ShellLink();
            ((IPersistFile)link).Load(shortcutPath, (int)StgmRead);
            var shellLink = (IShellLinkW)link;

            var buffer = new StringBuilder(MaxPath);
            // Flags 0 and no find-data pointer: only the path string is requested.
            shellLink.GetPath(buffer, buffer.Capacity, 0, 0);
            string? target = NullIfBlank(buffer.ToString());

            // One buffer is reused; Clear empties it and keeps its capacity.
            buffer.Clear();
            shellLink.GetArguments(buffer, buffer.Capacity);
            string? arguments = NullIfBlank(buffer.ToString());

            buffer.Clear();
            shellLink.GetWorkingDirectory(buffer, buffer.Capacity);
            string? workingDirectory = NullIfBlank(buffer.ToString());

            buffer.Clear();
            shellLink.GetIconLocation(buffer, buffer.Capacity, out int iconIndex);
            string? iconPath = NullIfBlank(buffer.ToString());
            // Index 0 keeps the bare path. Otherwise the location becomes "path,index", the form
            // DockAppResolver splits at its last comma; shell32.dll with index 4 gives
            // shell32.dll,4.
            string? iconFile = iconPath is null ? null : iconIndex == 0 ? iconPath : $"{iconPath},{iconIndex}";

            // The AppUserModelId is read only when the link object exposes a property store;
            // otherwise it is null.
            string? appId = link is DockNativeMethods.IPropertyStore store
                ? DockNativeMethods.ReadString(store, DockNativeMethods.AppUserModelIdKey)
                : null;
            return new ShortcutData(target, arguments, workingDirectory, iconFile, appId);
        }
        catch (Exception ex) when (ex is ExternalException or IOException or UnauthorizedAccessException
            or InvalidCastException or ArgumentException)
        {
            // Any listed failure, including a cast to an interface the object lacks, counts as an
            // unreadable shortcut.
            return null;
        }
        finally
        {
            // Released on every path, including when Load or a getter throws.
            if (link is not null) Marshal.ReleaseComObject(link);
        }
    }

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    /// <summary>
    /// The methods follow the COM vtable order, so every slot must stay in place, even for setters
    /// that are never called.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(nint window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
