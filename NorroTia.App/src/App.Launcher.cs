using System.Diagnostics;
using System.IO;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App;

/// <summary>
/// The launcher's wiring: the snapshot of apps, places and recent files that the launcher panel
/// and the top bar's search share, opening an entry, dock pins, file boxes, and the hotkeys.
/// </summary>
public partial class App
{
    private const string StartMenuSource = "开始菜单";
    private const string DockSource = "Dock";

    private LauncherPanelWindow? _launcherPanel;

    /// <summary>
    /// The launcher snapshot: Start-menu shortcuts (user and common), the dock pins as favorites,
    /// the places and the recent files. The saved state is read here, on the UI thread; the disk
    /// work runs on the thread pool.
    /// </summary>
    internal Task<LauncherPanelSnapshot> ReadLauncherSnapshotAsync()
    {
        var pins = _state.DockApps.Select(DockPinRules.Copy).ToArray();
        var fileBoxes = _state.FileBoxes
            .Select(box => (box.Id, box.Title, (IReadOnlyList<(string Path, string DisplayName)>)box.Items
                .OrderBy(item => item.Order)
                .Select(item => (item.Path, item.Title ?? string.Empty))
                .ToArray()))
            .ToArray();
        var preferences = _state.LauncherPreferences;
        var pinnedFolders = preferences.PinnedFolders.ToArray();
        var showRecent = preferences.ShowRecentFiles;
        var everything = preferences.UseEverything;
        return Task.Run(() => new LauncherPanelSnapshot(
            ReadStartMenuEntries(),
            pins.Select(pin => new LauncherPanelEntry(DockPinCandidate(pin), DockSource, pin)).ToArray(),
            everything,
            LauncherFileCatalog.BuildPlaces(fileBoxes, pinnedFolders),
            showRecent ? LauncherFileCatalog.ReadRecentFiles() : []));
    }

    /// <summary>
    /// Every shortcut under the user and common Start menus, normalized into app entries; each
    /// keeps the folder it sits in under the Start menu, which the category rules read.
    /// </summary>
    private static IReadOnlyList<LauncherPanelEntry> ReadStartMenuEntries()
    {
        string[] roots =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
        ];
        var entries = new List<LauncherPanelEntry>();
        foreach (var root in roots.Where(root => !string.IsNullOrWhiteSpace(root) && Directory.Exists(root)))
        {
            IEnumerable<string> shortcuts;
            try
            {
                shortcuts = Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var shortcut in shortcuts)
            {
                var folder = Path.GetRelativePath(root, Path.GetDirectoryName(shortcut) ?? root);
                var name = Path.GetFileNameWithoutExtension(shortcut);
                var raw = new LauncherPanelEntry(
                    new TopBarSearchCandidate(TopBarSearchItemKind.App, name, Path.GetFileName(shortcut), shortcut),
                    StartMenuSource);
                // One at a time, so the normalizer's cap never cuts a large Start menu short.
                foreach (var entry in LauncherSupplementalNormalizer.Normalize([raw], roots))
                    entries.Add(entry with { StartMenuFolder = folder == "." ? null : folder });
            }
        }

        return entries;
    }

    private static TopBarSearchCandidate DockPinCandidate(DockPinnedApp pin)
    {
        var target = pin.ExecutablePath ?? pin.TargetPath
            ?? (string.IsNullOrWhiteSpace(pin.AppUserModelId) ? pin.DisplayName : @"shell:AppsFolder\" + pin.AppUserModelId.Trim());
        return new TopBarSearchCandidate(TopBarSearchItemKind.App, pin.DisplayName, Path.GetFileName(target), target);
    }

    /// <summary>
    /// Opens a launcher entry, or with <paramref name="locate"/> shows it selected in Explorer. A
    /// program pin runs with its arguments and folder; an app id without a program opens through
    /// the Apps folder; anything else goes to the shell.
    /// </summary>
    internal void OpenLauncherEntry(LauncherPanelEntry entry, bool locate)
    {
        var pin = entry.Pinned;
        var path = pin?.TargetPath ?? pin?.ExecutablePath ?? entry.Candidate.Path;
        ProcessStartInfo startInfo;
        if (locate)
            startInfo = new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"");
        else if (pin?.ExecutablePath is { Length: > 0 } executable)
            startInfo = new ProcessStartInfo(executable, pin.Arguments ?? string.Empty)
            {
                WorkingDirectory = pin.WorkingDirectory ?? Path.GetDirectoryName(executable) ?? string.Empty,
            };
        else if (pin?.TargetPath is null && pin?.AppUserModelId is { Length: > 0 } appUserModelId)
            startInfo = new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + appUserModelId.Trim());
        else
            startInfo = new ProcessStartInfo(path);
        startInfo.UseShellExecute = true;
        _ = ShellLauncher.StartAsync(startInfo);
    }

    /// <summary>Adds the entry to the dock's pins; the message is shown in the launcher.</summary>
    internal string PinLauncherEntryToDock(LauncherPanelEntry entry)
    {
        var path = entry.Candidate.Path;
        var pin = entry.Pinned is { } pinned
            ? DockPinRules.Copy(pinned)
            : DockShortcuts.CreatePin(path) ?? new DockPinnedApp { DisplayName = entry.Candidate.DisplayName, TargetPath = path };
        var key = DockPinRules.IdentityKey(pin);
        if (_state.DockApps.Any(existing => DockPinRules.IdentityKey(existing) == key))
            return $"「{entry.Candidate.DisplayName}」已在 Dock 中";
        _state.DockApps.Add(pin);
        ScheduleSave();
        RefreshDockPins();
        return $"已固定到 Dock：{entry.Candidate.DisplayName}";
    }

    /// <summary>Removes the entry's pin from the dock; the message is shown in the launcher.</summary>
    internal string UnpinLauncherEntryFromDock(LauncherPanelEntry entry)
    {
        var pin = entry.Pinned ?? DockShortcuts.CreatePin(entry.Candidate.Path);
        var key = pin is null ? null : DockPinRules.IdentityKey(pin);
        if (key is null || _state.DockApps.RemoveAll(existing => DockPinRules.IdentityKey(existing) == key) == 0)
            return $"「{entry.Candidate.DisplayName}」不在 Dock 中";
        ScheduleSave();
        RefreshDockPins();
        return $"已从 Dock 取消固定：{entry.Candidate.DisplayName}";
    }

    private IReadOnlyList<(Guid Id, string Name)> ReadFileBoxNames() =>
        // The unclaimed-items box lists only the Desktop's own files; anything sent there would be dropped.
        _state.FileBoxes.Where(box => !box.IsUnclaimedDesktop).Select(box => (box.Id, box.Title)).ToArray();

    /// <summary>
    /// Adds a path to a file box's items, through the box's open window where it has one so it shows
    /// at once; the box keeps only the path, the file stays where it is.
    /// </summary>
    private Task<string> SendToFileBoxAsync(Guid boxId, string path)
    {
        var box = _state.FileBoxes.FirstOrDefault(candidate => candidate.Id == boxId);
        if (box is null)
            return Task.FromResult("该文件收纳盒已不存在");
        var window = FileBoxWindows.FirstOrDefault(candidate => candidate.Tabs.Contains(box));
        if (window is not null
                ? window.AddPaths(box, [path]) == 0
                : box.Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult($"已在「{box.Title}」中");
        if (window is null)
            box.Items.Add(new FileMappingState { Path = path, Order = box.Items.Count == 0 ? 0 : box.Items.Max(item => item.Order) + 1 });
        ScheduleSave();
        return Task.FromResult($"已发送到「{box.Title}」");
    }

    /// <summary>
    /// The Launcher key opens the panel or closes an open one; LauncherFiles opens it on the Files
    /// tab, brings an open one back to the common places, or closes it when it is already there.
    /// </summary>
    private void OnLauncherHotkey(GlobalHotkeyKind kind)
    {
        if (kind is not (GlobalHotkeyKind.Launcher or GlobalHotkeyKind.LauncherFiles)) return;
        if (_launcherPanel is { } open)
        {
            if (kind == GlobalHotkeyKind.LauncherFiles && !open.IsAtFilesCommonPlaces)
                open.NavigateToFilesCommonPlaces();
            else
                open.Dismiss(true);
            return;
        }

        ShowLauncherPanel(kind == GlobalHotkeyKind.LauncherFiles ? LauncherMainTab.Files : null);
    }

    /// <summary>
    /// After a preference of the Launcher page changed (recent files, Everything, backdrop,
    /// favourites): an open panel reads its snapshot again, searches again and redraws.
    /// </summary>
    internal void RefreshLauncherPreferences()
    {
        _launcherPanel?.RefreshRecentPreference();
        _launcherPanel?.ApplyAppearance();
    }

    private void ShowLauncherPanel(LauncherMainTab? initialTab)
    {
        var monitors = MonitorCatalog.GetAll();
        if (monitors.Count == 0) return;
        DockNativeMethods.GetCursorPos(out var cursor);
        var monitor = monitors.FirstOrDefault(candidate =>
                cursor.X >= candidate.Bounds.Left && cursor.X < candidate.Bounds.Right
                && cursor.Y >= candidate.Bounds.Top && cursor.Y < candidate.Bounds.Bottom)
            ?? monitors.FirstOrDefault(candidate => candidate.IsPrimary)
            ?? monitors[0];
        // Saved groups may be damaged (blank ids, repeated names, null members); the panel gets them whole.
        _state.LauncherGroups = LauncherGroupRules.Normalize(_state.LauncherGroups);
        var panel = new LauncherPanelWindow(
            ReadLauncherSnapshotAsync,
            OpenLauncherEntry,
            ReadFileBoxNames,
            SendToFileBoxAsync,
            DockNativeMethods.GetForegroundWindow(),
            monitor,
            _state.LauncherAppearance,
            _state.Style,
            PinLauncherEntryToDock,
            () => _state.LauncherGroups,
            ScheduleSave,
            () => _state.LauncherCategoryOverrides,
            _state.LauncherPreferences,
            UnpinLauncherEntryFromDock,
            initialTab);
        // The show-desktop backdrop minimizes the other windows once the panel has taken the
        // previous foreground, before it opens.
        var minimized = _state.LauncherPreferences.BackdropMode == LauncherBackdropMode.ShowDesktop
            ? LauncherDesktopBackdropService.MinimizeOtherWindows()
            : [];
        panel.Closed += (_, _) =>
        {
            if (ReferenceEquals(_launcherPanel, panel)) _launcherPanel = null;
            LauncherDesktopBackdropService.ScheduleReleaseWallpaperCache();
            // A launch keeps the desktop to the launched target; after a deactivation the
            // windows come back but focus stays where the user went.
            if (minimized.Count > 0 && !panel.LaunchedTarget)
                LauncherDesktopBackdropService.RestoreWindows(
                    minimized, panel.DismissedOnDeactivation ? 0 : panel.PreviousForeground);
        };
        _launcherPanel = panel;
        panel.Show();
    }
}
