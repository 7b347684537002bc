using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App;

/// <summary>
/// File boxes: the primary screen's box windows built from the saved state, the peek hotkey, the
/// edge dock, tab merging by drag, new boxes drawn with the marquee, and the Desktop folders kept
/// in step with what the boxes claim (the unclaimed box and automatic collection).
/// </summary>
public partial class App
{
    private static readonly TimeSpan DesktopRefreshDelay = TimeSpan.FromMilliseconds(400);

    private readonly List<FileBoxWindow> _fileBoxWindows = [];
    private readonly List<FileSystemWatcher> _desktopWatchers = [];
    private DesktopPeekController? _desktopPeek;
    private FileBoxEdgeDockController? _fileBoxEdgeDock;
    private DispatcherTimer? _desktopRefreshTimer;

    /// <summary>Every open file box window, on any screen (the launcher's "send to file box" uses them).</summary>
    internal IReadOnlyList<FileBoxWindow> FileBoxWindows => _fileBoxWindows;

    /// <summary>Handles of the box windows, which the desktop surface watcher keeps on the desktop layer.</summary>
    private IReadOnlyList<nint> FileBoxWindowHandles() =>
        _fileBoxWindows.Select(window => window.WindowHandle).Where(handle => handle != 0).ToArray();

    /// <summary>Builds the primary screen's boxes from <see cref="AppState.FileBoxes"/> and starts the peek, the edge dock and the Desktop watch.</summary>
    private void StartFileBoxes()
    {
        _desktopPeek = new DesktopPeekController(ReturnPeekedBoxes);
        _fileBoxEdgeDock = new FileBoxEdgeDockController(_desktopPeek, _fileBoxWindows, ScheduleSave, OwnedMonitorDeviceName);
        FileBoxGroupRules.NormalizeGroups(_state.FileBoxes);
        UnclaimedDesktopRules.Normalize(_state.FileBoxes);
        AddMissingUnclaimedDesktopBox();

        foreach (var tabs in FileBoxGroupRules.PartitionIntoHosts(ScreenProfileAccessor.GetFileBoxesForScreen(_state, null)))
        {
            var window = CreateFileBoxWindow(tabs);
            // The unclaimed box shows only when it has something to show (RefreshDesktopFiles).
            if (!window.State.IsHidden && !window.IsUnclaimedDesktop)
                window.Show();
        }

        _desktopRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = DesktopRefreshDelay };
        _desktopRefreshTimer.Tick += (_, _) =>
        {
            _desktopRefreshTimer.Stop();
            RefreshDesktopFiles();
        };
        WatchDesktopFolders();
        RefreshDesktopFiles();
        _fileBoxEdgeDock.ApplyAll();
        // The peek, and the edge dock for a box it slid out, own those boxes' z-order meanwhile.
        if (_desktopSurface is { } desktop)
            desktop.Changed += () => FollowDesktopSurface(
                _desktopPeek?.IsActive == true ? [] : _fileBoxWindows.Where(box => !box.IsEdgeDockExpanded), desktop);
        SystemEvents.DisplaySettingsChanged += OnFileBoxDisplaySettingsChanged;
    }

    /// <summary>The unclaimed box, added to the saved boxes when it is turned on and there is none yet; null otherwise.</summary>
    private FileBoxState? AddMissingUnclaimedDesktopBox()
    {
        if (!_state.UnclaimedDesktopEnabled || _state.FileBoxes.Any(box => box.IsUnclaimedDesktop))
            return null;
        var box = new FileBoxState { IsUnclaimedDesktop = true, Title = UnclaimedDesktopRules.Title };
        _state.FileBoxes.Add(box);
        return box;
    }

    /// <summary>Creates and wires one box window for a box or a tab group; the caller shows and places it.</summary>
    internal FileBoxWindow CreateFileBoxWindow(IReadOnlyList<FileBoxState> tabs)
    {
        var window = new FileBoxWindow(tabs);
        window.SameKindOtherTitles = () => _state.FileBoxes
            .Where(box => !box.IsUnclaimedDesktop && !ReferenceEquals(box, window.State))
            .Select(box => box.Title);
        window.WidgetStateChanged += (_, _) =>
        {
            ScheduleSave();
            ScheduleDesktopRefresh();
        };
        // The drag's own message loop has ended before the merge or dock closes or moves the box.
        window.DragEnded += (_, _) => Dispatcher.BeginInvoke(() => OnFileBoxDragEnded(window));
        window.TabDetached += OnFileBoxTabDetached;
        window.EdgeDockToggleRequested += (box, enable) => _fileBoxEdgeDock?.ToggleEdgeDock(box, enable);
        window.EdgeDockDragEntered += box => _fileBoxEdgeDock?.RevealImmediatelyForDrag(box);
        window.NewBoxRequested += BeginFileBoxMarquee;
        window.DismissRequested += OnUnclaimedDesktopDismissed;
        window.IsVisibleChanged += (_, _) => _fileBoxEdgeDock?.SyncTimerState();
        window.Closed += (_, _) => _fileBoxWindows.Remove(window);
        _fileBoxWindows.Add(window);
        return window;
    }

    /// <summary>The PeekFileBoxes hotkey: lifts the visible boxes above the windows, or ends the peek.</summary>
    private void TogglePeekFileBoxes() =>
        _desktopPeek?.Toggle(_fileBoxWindows, CardMotionAnimator.IsAnimationEnabled);

    private static void ReturnPeekedBoxes(IReadOnlyList<FileBoxWindow> boxes)
    {
        foreach (var box in boxes)
            box.ReturnBelowOrdinaryWindows();
    }

    private void OnFileBoxDisplaySettingsChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => _fileBoxEdgeDock?.InvalidateMonitors());

    /// <summary>A box dropped onto another merges into its tab group; otherwise a drop at an outer screen edge docks it.</summary>
    private void OnFileBoxDragEnded(FileBoxWindow box)
    {
        if (!_fileBoxWindows.Contains(box) || TryMergeFileBox(box) || !DockNativeMethods.GetCursorPos(out var cursor))
            return;
        if (_fileBoxEdgeDock?.TryDockOnDragRelease(box, cursor.X, cursor.Y) != true)
            ReconcileScreenAfterDrag(box);
    }

    private bool TryMergeFileBox(FileBoxWindow source)
    {
        if (source.IsUnclaimedDesktop || source.IsEdgeDocked || ReadFileBoxBounds(source) is not { } dragged)
            return false;
        var altHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var target = _fileBoxWindows.FirstOrDefault(window =>
            !ReferenceEquals(window, source) && window.IsVisible && !window.IsUnclaimedDesktop && !window.IsEdgeDocked &&
            ReadFileBoxBounds(window) is { } bounds && FileBoxGroupRules.CanMergeOnDrop(dragged, bounds, altHeld));
        if (target is null)
            return false;

        source.CaptureState();
        target.CaptureState();
        var sourceTabs = source.Tabs.ToList();
        FileBoxGroupRules.Merge(sourceTabs, target.Tabs);
        var merged = target.Tabs.Concat(sourceTabs).ToList();
        // The source's placement now belongs to the group, so closing must not write it back,
        // nor may the host capture the closed window of another screen into the merged tab.
        using (source.SuppressPlacementCapture())
        {
            source.CanClose = true;
            source.Close();
        }
        _multiScreen?.UntrackSecondaryWindow(source);

        target.SyncTabsFromStates(merged, (merged.FirstOrDefault(tab => tab.IsActiveTab) ?? merged[0]).Id);
        ScheduleSave();
        // An open settings window no longer lists the closed box.
        RefreshSettingsUi();
        return true;
    }

    private static PixelRect? ReadFileBoxBounds(FileBoxWindow window) =>
        window.WindowHandle != 0 && DockNativeMethods.GetWindowRect(window.WindowHandle, out var rect)
            ? new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom)
            : null;

    private void OnFileBoxTabDetached(FileBoxWindow group, FileBoxState tab)
    {
        // An open settings window lists the new box.
        if (TryShowDetachedFileBoxOnOtherScreen(group, tab))
        {
            ScheduleSave();
            RefreshSettingsUi();
            return;
        }

        var window = CreateFileBoxWindow([tab]);
        window.Show();
        ScheduleSave();
        RefreshSettingsUi();
    }

    /// <summary>Lets the user draw a Desktop region and creates a new box there.</summary>
    internal void BeginFileBoxMarquee()
    {
        var overlay = new BoxMarqueeOverlay();
        overlay.PhysicalBoxSelected += AddFileBoxAt;
        // Where the cursor could not be read, the overlay gives the box in its DIP; its DPI scale
        // turns them into pixels.
        overlay.BoxSelected += rect =>
        {
            var scale = VisualTreeHelper.GetDpi(overlay).DpiScaleX;
            AddFileBoxAt(new PixelRect(
                (int)Math.Round(rect.Left * scale), (int)Math.Round(rect.Top * scale),
                (int)Math.Round(rect.Right * scale), (int)Math.Round(rect.Bottom * scale)));
        };
        overlay.Show();
        overlay.Activate();
    }

    private void AddFileBoxAt(PixelRect bounds)
    {
        var box = new FileBoxState();
        box.Title = WidgetTitleRules.NextTitle(box.Title, _state.FileBoxes.Select(item => item.Title));
        // A new box takes the shared card look, as the host's new boxes do.
        UseSharedLook(box.Appearance);
        _state.FileBoxes.Add(box);
        var window = CreateFileBoxWindow([box]);
        using (WindowScreenRecovery.DeferShowRecovery())
            window.Show();
        NativeMethods.SetWindowPos(window.WindowHandle, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
        // A box drawn on another screen belongs to that screen's desktop.
        ReconcileScreenAfterDrag(window);
        // An open settings window lists the new box, so its rows can be reached.
        RefreshSettingsUi();
        // The placement is read once layout has taken the new size.
        Dispatcher.BeginInvoke(() =>
        {
            window.CaptureState();
            ScheduleSave();
        }, DispatcherPriority.Background);
    }

    private void OnUnclaimedDesktopDismissed(FileBoxWindow window)
    {
        UnclaimedDesktopRules.Dismiss(_state, window.State);
        window.Hide();
        ScheduleSave();
    }

    // ---- Desktop folders ----

    private void ScheduleDesktopRefresh()
    {
        if (_desktopRefreshTimer is null) return;
        _desktopRefreshTimer.Stop();
        _desktopRefreshTimer.Start();
    }

    private void WatchDesktopFolders()
    {
        foreach (var root in FileBoxFiles.DesktopRoots().Where(Directory.Exists))
        {
            try
            {
                var watcher = new FileSystemWatcher(root)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes,
                };
                watcher.Created += (_, _) => Dispatcher.BeginInvoke(ScheduleDesktopRefresh);
                watcher.Deleted += (_, _) => Dispatcher.BeginInvoke(ScheduleDesktopRefresh);
                watcher.Changed += (_, _) => Dispatcher.BeginInvoke(ScheduleDesktopRefresh);
                watcher.Renamed += (_, e) => Dispatcher.BeginInvoke(() => OnDesktopEntryRenamed(e.OldFullPath, e.FullPath));
                watcher.EnableRaisingEvents = true;
                _desktopWatchers.Add(watcher);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                StartupLog.Write($"无法监视桌面文件夹 {root}：{ex.Message}");
            }
        }
    }

    /// <summary>A renamed Desktop entry stays in the box that claims it.</summary>
    private void OnDesktopEntryRenamed(string oldPath, string newPath)
    {
        foreach (var window in _fileBoxWindows.Where(window => !window.IsUnclaimedDesktop))
        {
            var renamed = false;
            foreach (var item in window.Tabs.SelectMany(tab => tab.Items))
            {
                if (!string.Equals(item.Path, oldPath, StringComparison.OrdinalIgnoreCase)) continue;
                item.Path = newPath;
                renamed = true;
            }

            if (renamed) window.RefreshItems();
        }

        ScheduleSave();
        ScheduleDesktopRefresh();
    }

    /// <summary>
    /// Reads the Desktop folders, collects unclaimed entries into the boxes that collect them, and
    /// updates the unclaimed box: what no box claims is shown there, stale mappings leave it, and
    /// it shows only while <see cref="UnclaimedDesktopRules.ShouldShowWindow"/> says so and the
    /// widgets are not hidden.
    /// </summary>
    private void RefreshDesktopFiles()
    {
        var view = _fileBoxWindows.FirstOrDefault(window => window.IsUnclaimedDesktop);
        if (!UnclaimedDesktopRules.ShouldWatchMappings(_state))
        {
            view?.Hide();
            return;
        }

        var desktop = FileBoxFiles.ReadDesktop();
        var changed = UnclaimedDesktopRules.ShouldAutoCollectIntoOrdinaryBoxes(_state) && CollectDesktopEntries(desktop);
        if (view is not null)
        {
            var (paths, invalid) = UnclaimedDesktopRules.Plan(view.State, desktop, _state.FileBoxes);
            changed |= view.State.Items.RemoveAll(item => invalid.ContainsKey(item.Id)) > 0;
            var order = view.State.Items.Count == 0 ? 0 : view.State.Items.Max(item => item.Order) + 1;
            foreach (var path in paths)
                view.State.Items.Add(new FileMappingState { Path = path, Order = order++ });
            changed |= paths.Count > 0;
            changed |= UnclaimedDesktopRules.PruneDismissedPaths(_state, view.State);
            view.RefreshItems();
            if (!UnclaimedDesktopRules.ShouldShowWindow(_state, view.State))
                view.Hide();
            else if (!view.IsVisible && !_widgetsHidden)
                view.Show();
        }

        if (changed)
            ScheduleSave();
    }

    /// <summary>
    /// Automatic collection: each unclaimed Desktop entry goes into the first ordinary box that
    /// collects its extension (or folders) and has not excluded it.
    /// </summary>
    private bool CollectDesktopEntries(DesktopEntrySnapshot desktop)
    {
        var collectors = _state.FileBoxes
            .Where(box => !box.IsUnclaimedDesktop && (box.CollectFolders || box.CollectExtensions.Count > 0))
            .ToList();
        if (collectors.Count == 0)
            return false;
        var claimed = FileMappingService.ClaimedPaths(_state.FileBoxes);
        var collected = new HashSet<FileBoxState>();
        foreach (var path in desktop.Entries.Where(path => !claimed.Contains(path)))
        {
            var isFolder = Directory.Exists(path);
            var extension = Path.GetExtension(path);
            var box = collectors.FirstOrDefault(candidate =>
                !candidate.AutoCollectExcludedPaths.Contains(path, StringComparer.OrdinalIgnoreCase) &&
                (isFolder
                    ? candidate.CollectFolders
                    : candidate.CollectExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)));
            if (box is null)
                continue;
            var order = box.Items.Count == 0 ? 0 : box.Items.Max(item => item.Order) + 1;
            box.Items.Add(new FileMappingState { Path = path, Order = order });
            collected.Add(box);
        }

        foreach (var window in _fileBoxWindows.Where(window => window.Tabs.Any(collected.Contains)))
            window.RefreshItems();
        return collected.Count > 0;
    }

    /// <summary>At exit: the watchers stop and every box writes back its state before closing.</summary>
    private void StopFileBoxes()
    {
        SystemEvents.DisplaySettingsChanged -= OnFileBoxDisplaySettingsChanged;
        foreach (var watcher in _desktopWatchers)
            watcher.Dispose();
        _desktopWatchers.Clear();
        _desktopRefreshTimer?.Stop();
        _desktopPeek?.Dispose();
        _fileBoxEdgeDock?.Dispose();
        foreach (var window in _fileBoxWindows.ToList())
        {
            window.CaptureState();
            window.SyncGroupSharedProperties();
            window.CanClose = true;
            window.Close();
        }
    }
}
