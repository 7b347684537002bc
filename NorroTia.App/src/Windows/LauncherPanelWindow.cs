/*
 * Drives the files side of the launcher panel: choosing a file type, a place or the recent list,
 * drilling into folders, and pinning or unpinning folders. Navigation state is shared through
 * _activeTab, _fileMode, _selectedPlaceId, _selectedFileType and _folderStack, which each
 * selection method resets before rendering. Folder contents load asynchronously into
 * _directoryRows, and each load owns a CancellationTokenSource so that a newer load or
 * CancelDirectoryLoad drops stale results. UpdateFilesNavigation builds the side chips and
 * ApplyFilesFilter picks the main rows. Directory rows win whenever the folder stack is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using NorroTia.App.Services;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;
using WpfApplication = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{

    private void OnPlaceCardRightClick(object sender, MouseButtonEventArgs args)
    {
        // Only non-file-box place cards get this menu; for file boxes and other elements the
        // method returns with Handled still false.
        if ((sender as FrameworkElement)?.DataContext is not LauncherPlace place || place.IsFileBox)
        {
            return;
        }
        // Marked handled before the closed/dismissing check, so the click is consumed even while
        // the window is going away.
        args.Handled = true;
        if (_closed || _dismissing)
        {
            return;
        }

        // Closes a menu left open by an earlier right click so that only one menu is shown at a
        // time.
        _menu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);

        var menu = new ContextMenu();
        var openItem = new MenuItem { Header = "在面板内展开" };
        // Reuses SelectPlace, which looks the place up again by id in the current snapshot and
        // ignores it if it has disappeared.
        openItem.Click += (_, _) => SelectPlace(place.Id);
        menu.Items.Add(openItem);

        // The reveal and unpin items need a real path; places without one get only the expand
        // item.
        var dirPath = place.Path;
        if (!string.IsNullOrEmpty(dirPath))
        {
            var revealItem = new MenuItem { Header = "在资源管理器中打开" };
            revealItem.Click += (_, _) =>
            {
                // Wraps the place path in a folder candidate so it goes through the same open
                // queue and flag as OnOpenCurrentDirectoryClick.
                var candidateRow = new LauncherPanelEntry(
                    new TopBarSearchCandidate(TopBarSearchItemKind.Folder, place.Name, Path.GetFileName(dirPath), dirPath),
                    "位置");
                QueueOpen(candidateRow, false);
            };
            menu.Items.Add(revealItem);

            // Unpinning is offered only for custom pinned folders and only when a save callback
            // exists, because TogglePinnedFolderAsync returns early without one.
            if (place.IsPinnedCustom && _saveOrganizer is not null)
            {
                menu.Items.Add(new Separator());
                var unpinItem = new MenuItem { Header = "取消收藏" };
                // Fire-and-forget; since the folder is currently pinned, the toggle removes it.
                unpinItem.Click += (_, _) => _ = TogglePinnedFolderAsync(dirPath);
                menu.Items.Add(unpinItem);
            }
        }

        // Clears _menu only while it still points at this menu, so a newer menu opened before this
        // Closed event fires is not forgotten.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_menu, menu))
            {
                _menu = null;
            }
        };

        // Falls back to the places bar as anchor when the sender is not a UIElement.
        menu.PlacementTarget = sender as UIElement ?? FilePlacesBar;
        _menu = menu;
        menu.IsOpen = true;
    }

    private async void OnAddPinnedFolderClick(object sender, RoutedEventArgs args)
    {
        if (_closed || _dismissing || _saveOrganizer is null)
        {
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = "选择要收藏到常用位置的文件夹",
        };
        // The flag is raised only while the blocking dialog runs and is reset in finally, so a
        // throwing dialog cannot leave it set.
        _modalDialogOpen = true;
        bool? result;
        try
        {
            result = dialog.ShowDialog(this);
        }
        finally
        {
            _modalDialogOpen = false;
        }
        if (result != true || string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            return;
        }

        // pinOnly keeps a folder that is already pinned pinned, and a status message is shown
        // instead of toggling it off.
        await TogglePinnedFolderAsync(dialog.FolderName, pinOnly: true);
    }

    /// <summary>
    /// Normalizes the path and flips its pinned state in _preferences, then persists it. Next it
    /// reloads the snapshot, resets the view if the removed folder was open, reruns the search and
    /// reports the change. Reload failures of the listed kinds end the method without a status
    /// message.
    /// </summary>
    private async Task TogglePinnedFolderAsync(string path, bool pinOnly = false)
    {
        if (_closed || _dismissing || _saveOrganizer is null)
        {
            return;
        }

        var normalized = LauncherPreferencesState.NormalizeFolderPath(path);
        // Paths the normalizer rejects are ignored without any message.
        if (normalized is null)
        {
            return;
        }

        bool added;
        if (_preferences.IsFolderPinned(normalized))
        {
            if (pinOnly)
            {
                SetStatusText("该文件夹已在常用位置中");
                return;
            }

            _preferences.UnpinFolder(normalized);
            added = false;
        }
        else
        {
            // When PinFolder reports false, nothing is saved or reloaded.
            if (!_preferences.PinFolder(normalized))
            {
                return;
            }

            added = true;
        }

        // The save runs before the reload, so a reload failure swallowed below does not lose the
        // preference change.
        _saveOrganizer.Invoke();
        // Trimming the trailing separator makes GetFileName return the last segment: "C:\Docs\"
        // becomes "C:\Docs" and gives "Docs". A drive root such as "C:\" gives an empty name and
        // falls back to the full path.
        var folderName = Path.GetFileName(Path.TrimEndingDirectorySeparator(normalized));
        if (string.IsNullOrWhiteSpace(folderName))
        {
            folderName = normalized;
        }

        try
        {
            var snapshot = await _loadSnapshot();
            // The window may have closed or started dismissing during the await; nothing is
            // touched then.
            if (_closed || _dismissing)
            {
                return;
            }

            _snapshot = snapshot;
            // Compares against the id "pinned:" plus the normalized path. If the unpinned folder
            // was the open place, the view returns to the overview with an empty folder stack.
            if (!added && _fileMode == FileBrowseMode.Place &&
                _selectedPlaceId == "pinned:" + normalized)
            {
                _fileMode = FileBrowseMode.Overview;
                _selectedPlaceId = null;
                _folderStack.Clear();
            }

            await SearchAsync(true);
            if (!_closed && !_dismissing)
            {
                SetStatusText(added ? $"已收藏常用文件夹：{folderName}" : $"已从常用位置移除：{folderName}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
        }
    }

    private void OnBackFolderClick(object sender, RoutedEventArgs args) => NavigateBackFolder();

    private void OnBreadcrumbClick(object sender, RoutedEventArgs args)
    {
        if ((sender as FrameworkElement)?.DataContext is BreadcrumbSegment segment && !segment.IsCurrent)
        {
            NavigateToBreadcrumbDepth(segment.Depth);
        }
    }

    /// <summary>
    /// Flips the recent-files preference, saves it when a save callback exists, then refreshes and
    /// reports the new state.
    /// </summary>
    private void OnToggleRecentPrivacyClick(object sender, RoutedEventArgs args)
    {
        _preferences.ShowRecentFiles = !_preferences.ShowRecentFiles;
        _saveOrganizer?.Invoke();
        RefreshRecentPreference();
        SetStatusText(_preferences.ShowRecentFiles ? "已开启最近使用文件" : "已隐藏最近使用文件");
    }

    private void OnOpenCurrentDirectoryClick(object sender, RoutedEventArgs args)
    {
        var path = CurrentOpenableDirectoryPath();
        if (path is null)
        {
            return;
        }

        // Prefers the name stored when the folder was pushed; otherwise uses the last path
        // segment, and the full path when that is empty, as for a drive root.
        var title = _folderStack.Count > 0 ? _folderStack.Peek().Name : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var candidateRow = new LauncherPanelEntry(
            new TopBarSearchCandidate(
                TopBarSearchItemKind.Folder,
                string.IsNullOrWhiteSpace(title) ? path : title,
                Path.GetFileName(Path.TrimEndingDirectorySeparator(path)),
                path),
            "位置");
        QueueOpen(candidateRow, false);
    }

    /// <summary>
    /// Any open folder drill-down is dropped before switching, so ApplyFilesFilter filters the
    /// unfiltered rows by category rather than showing directory rows.
    /// </summary>
    private void SelectFileType(LauncherFileCategory kind)
    {
        CancelDirectoryLoad();
        _folderStack.Clear();
        _activeTab = LauncherMainTab.Files;
        _fileMode = FileBrowseMode.FileType;
        _selectedFileType = kind;
        _selectedPlaceId = null;
        UpdateMainTabButtons();
        Render(_unfilteredRows);
    }

    private void SelectPlace(string placeId)
    {
        // An id missing from the current snapshot leaves all navigation state unchanged.
        var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == placeId);
        if (place is null)
        {
            return;
        }

        CancelDirectoryLoad();
        _folderStack.Clear();
        _activeTab = LauncherMainTab.Files;
        _fileMode = FileBrowseMode.Place;
        _selectedPlaceId = placeId;
        _selectedFileType = null;
        UpdateMainTabButtons();
        // File boxes show their stored entries through ApplyFilesFilter, and no disk read is
        // started.
        if (place.IsFileBox)
        {
            Render(_unfilteredRows);
            return;
        }

        var placePath = place.Path;
        if (!string.IsNullOrEmpty(placePath))
        {
            // Fire-and-forget; LoadDirectoryRowsAsync renders the loading state and the result
            // itself.
            _ = LoadDirectoryRowsAsync(placePath);
        }
    }

    private async Task DrillIntoDirectoryAsync(string path, string title)
    {
        // Pushed before loading so that the stack top, which breadcrumbs and ApplyFilesFilter
        // read, already matches the folder being loaded.
        _folderStack.Push((path, title));
        await LoadDirectoryRowsAsync(path);
    }

    /// <summary>
    /// Pops one level. The new top is reloaded if one remains; otherwise the selected disk place's
    /// root is reloaded; otherwise the view falls back to the unfiltered rows.
    /// </summary>
    private void NavigateBackFolder()
    {
        if (_folderStack.Count == 0)
        {
            return;
        }

        _folderStack.Pop();
        if (_folderStack.Count > 0)
        {
            _ = LoadDirectoryRowsAsync(_folderStack.Peek().Path);
            return;
        }

        if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is not null)
        {
            var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId);
            if (place is not null && !place.IsFileBox)
            {
                var placePath = place.Path;
                if (!string.IsNullOrEmpty(placePath))
                {
                    _ = LoadDirectoryRowsAsync(placePath);
                    return;
                }
            }
        }

        CancelDirectoryLoad();
        Render(_unfilteredRows);
    }

    /// <summary>
    /// Depth 0 is the root label and depth n keeps the first n pushed folders. With A, B, C pushed
    /// in that order, depth 1 pops C and B and reloads A.
    /// </summary>
    private void NavigateToBreadcrumbDepth(int targetDepth)
    {
        // A target at or beyond the current count pops nothing and reloads the current top.
        while (_folderStack.Count > targetDepth)
        {
            _folderStack.Pop();
        }

        if (_folderStack.Count > 0)
        {
            _ = LoadDirectoryRowsAsync(_folderStack.Peek().Path);
            return;
        }

        if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is not null)
        {
            var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId);
            if (place is not null && !place.IsFileBox)
            {
                var placePath = place.Path;
                if (!string.IsNullOrEmpty(placePath))
                {
                    _ = LoadDirectoryRowsAsync(placePath);
                    return;
                }
            }
        }

        CancelDirectoryLoad();
        Render(_unfilteredRows);
    }

    private IReadOnlyList<BreadcrumbSegment> BuildFileBreadcrumbs()
    {
        // Breadcrumbs exist only inside a drill-down on the files tab; the place root alone shows
        // none.
        if (_activeTab != LauncherMainTab.Files || _folderStack.Count == 0)
        {
            return Array.Empty<BreadcrumbSegment>();
        }

        // The root label follows the browse mode. A selected place missing from the snapshot falls
        // back to a generic label.
        var rootLabel = _fileMode switch
        {
            FileBrowseMode.Place when _selectedPlaceId is not null
                => ((_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId)?.Name) ?? "文件",
            FileBrowseMode.FileType when _selectedFileType is { } category => LauncherFileCategoryRules.DisplayName(category),
            FileBrowseMode.Recent => "最近使用",
            _ => "文件总览",
        };

        var segments = new List<BreadcrumbSegment>(_folderStack.Count + 1)
        {
            new(0, rootLabel, false),
        };
        // A Stack enumerates from the top, so Reverse yields push order: outermost folder first,
        // current folder last and marked current.
        var stack = _folderStack.Reverse().ToArray();
        for (var i = 0; i < stack.Length; i++)
        {
            segments.Add(new BreadcrumbSegment(i + 1, stack[i].Name, i == stack.Length - 1));
        }

        return segments;
    }

    private string? CurrentDirectoryDisplayName()
    {
        if (_activeTab != LauncherMainTab.Files)
        {
            return null;
        }

        if (_folderStack.Count > 0)
        {
            return _folderStack.Peek().Name;
        }

        if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is not null)
        {
            var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId);
            // IsFileBox == false is false for a null place, so a missing place returns null before
            // Path is read.
            return place?.IsFileBox == false && !string.IsNullOrEmpty(place.Path) ? place.Name : null;
        }

        return null;
    }

    /// <summary>
    /// Cancels and disposes any pending read and clears rows, errors and flags, so no stale listing
    /// or loading indicator survives a navigation change.
    /// </summary>
    private void CancelDirectoryLoad()
    {
        _directoryCts?.Cancel();
        _directoryCts?.Dispose();
        _directoryCts = null;
        _loadingDirectory = false;
        _directoryTruncated = false;
        _directoryError = null;
        _directoryRows = Array.Empty<PanelRow>();
    }

    private async Task LoadDirectoryRowsAsync(string path)
    {
        CancelDirectoryLoad();
        // Linked to the window lifetime token, so closing the window also cancels a pending read.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _directoryCts = cts;
        _loadingDirectory = true;
        _directoryError = null;
        // This first render shows the loading state with the old rows already cleared.
        Render(_unfilteredRows);

        try
        {
            var listing = await LauncherFileCatalog.ReadDirectoryEntriesAsync(path, cts.Token);
            // Results are dropped if the window closed, this load was cancelled, or another load
            // replaced _directoryCts in the meantime.
            if (_closed || _dismissing || cts.IsCancellationRequested || !ReferenceEquals(_directoryCts, cts))
            {
                return;
            }

            _loadingDirectory = false;
            _directoryTruncated = listing.Truncated;
            _directoryError = listing.Error;
            var canManageGroups = _saveOrganizer is not null;
            _directoryRows = listing.Entries
                .Select(entry =>
                {
                    // Each entry becomes a row with its source as its only group and its favorite
                    // state taken from preferences, as file box rows are built in
                    // ApplyFilesFilter.
                    var row = new PanelRow(entry, false, false, [entry.Source], null, null, false, canManageGroups);
                    row.RefreshFavorite(_preferences, canManageGroups);
                    return row;
                })
                .ToArray();
            Render(_unfilteredRows);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns a path only for content that comes from disk: the current drill-down folder or a
    /// non-box place root; file boxes, other tabs and modes give null.
    /// </summary>
    private string? CurrentOpenableDirectoryPath()
    {
        if (_activeTab != LauncherMainTab.Files)
        {
            return null;
        }

        if (_folderStack.Count > 0)
        {
            return _folderStack.Peek().Path;
        }

        if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is not null)
        {
            var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId);
            if (place is not null && !place.IsFileBox && !string.IsNullOrEmpty(place.Path))
            {
                return place.Path;
            }
        }

        return null;
    }

    private void UpdateFilesNavigation(List<PanelRow> rows)
    {
        // Apps are excluded, and rows that are only recent are hidden while recent files are
        // switched off.
        var fileRows = rows
            .Where(row => row.Entry.Candidate.Kind != TopBarSearchItemKind.App &&
                          (_preferences.ShowRecentFiles || !IsRecentOnly(row)))
            .ToList();
        // Recent rows are built only when shown, so the chip reads "hidden" instead of a count.
        var recentRows = _preferences.ShowRecentFiles ? BuildRecentRows() : new List<PanelRow>();

        // Overview is a destination chip for the main file area, not a category filter.
        FilesOverviewButton.DataContext = new CategoryChip(
            null,
            "文件总览",
            _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 && _fileMode == FileBrowseMode.Overview,
            null,
            "\uE71D",
            string.Empty);

        // Recentness is a files-side rule (profile documents), not an app catalog category.
        FilesRecentButton.DataContext = new CategoryChip(
            null,
            "最近使用",
            _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 && _fileMode == FileBrowseMode.Recent,
            null,
            "\uE71D",
            _preferences.ShowRecentFiles ? recentRows.Count.ToString() : "已隐藏");

        // A lookup returns an empty sequence for a missing key, so categories without rows show a
        // count of 0 rather than failing.
        var byType = fileRows.ToLookup(row => row.FileCategory);
        // Every category chip is shown except Folder, which appears only when it has rows or is
        // the selected type.
        var typeChips = LauncherFileCategoryRules.OrderedCategories
            .Where(kind => kind != LauncherFileCategory.Folder ||
                byType[kind].Any() ||
                _selectedFileType == kind)
            .Select(kind =>
            {
                var name = LauncherFileCategoryRules.DisplayName(kind);
                // Chips are highlighted only at the top level; once a folder is drilled into, no
                // type chip is active.
                var active = _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 &&
                    _fileMode == FileBrowseMode.FileType && _selectedFileType == kind;
                return new CategoryChip(null, name, active, null,
                    LauncherFileCategoryRules.Glyph(kind), byType[kind].Count().ToString(),
                    kind);
            })
            .ToArray();
        RefreshNavigation(FileTypeList, typeChips);

        var places = _snapshot?.Places ?? Array.Empty<LauncherPlace>();
        // The places heading is collapsed when the snapshot has no places.
        FilePlacesNavHeading.Visibility = places.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var placeChips = places.Select(place =>
        {
            var name = place.Name;
            var active = _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 &&
                _fileMode == FileBrowseMode.Place && _selectedPlaceId == place.Id;
            var glyph = place.Glyph;
            // Only file boxes with entries show a count; disk places show none because their
            // contents load lazily.
            var count = place.IsFileBox && place.BoxEntries is not null
                ? place.BoxEntries.Count.ToString()
                : string.Empty;
            var placeId = place.Id;
            return new CategoryChip(null, name, active, null, glyph, count, null, placeId);
        }).ToArray();
        RefreshNavigation(FilePlacesNavList, placeChips);
    }

    private List<PanelRow> ApplyFilesFilter(List<PanelRow> available)
    {
        // An open drill-down overrides every mode and shows the loaded directory rows.
        if (_folderStack.Count > 0)
        {
            return SortFileRows(_directoryRows);
        }

        if (_fileMode == FileBrowseMode.Recent)
        {
            // With recent files hidden, the recent view is empty rather than falling back to other
            // rows.
            if (!_preferences.ShowRecentFiles)
            {
                return new List<PanelRow>();
            }

            var recentRows = BuildRecentRows();
            return recentRows;
        }

        if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is not null)
        {
            var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == _selectedPlaceId);
            if (place is null)
            {
                return new List<PanelRow>();
            }

            if (place.IsFileBox)
            {
                var canManageGroups = _saveOrganizer is not null;
                // File box rows are rebuilt from the stored entries on each call, so favorite
                // changes show up on the next render.
                return SortFileRows((place.BoxEntries ?? Array.Empty<LauncherPanelEntry>())
                    .Select(entry =>
                    {
                        var row = new PanelRow(entry, false, false, [entry.Source], null, null, false, canManageGroups);
                        row.RefreshFavorite(_preferences, canManageGroups);
                        return row;
                    }));
            }

            // A disk place at its root shows the rows loaded for the place path, which stay empty
            // until that load finishes.
            return SortFileRows(_directoryRows);
        }

        var fileRows = available
            .Where(row => row.Entry.Candidate.Kind != TopBarSearchItemKind.App &&
                          (_preferences.ShowRecentFiles || !IsRecentOnly(row)))
            .ToList();
        if (_fileMode == FileBrowseMode.FileType && _selectedFileType is { } kind)
        {
            // Type filtering uses the same app and recent exclusions as the navigation counts, so
            // the list length matches the chip count.
            return SortFileRows(fileRows.Where(row => row.FileCategory == kind));
        }

        // The overview keeps the incoming row order and is not re-sorted.
        return fileRows;
    }

    /// <summary>
    /// Folders always come first. Without the modified preference, rows are then ordered by name,
    /// ignoring case. With it, they are ordered by last access, newest first, with missing times
    /// treated as oldest and names breaking ties.
    /// </summary>
    private List<PanelRow> SortFileRows(IEnumerable<PanelRow> source)
    {
        if (!_preferences.FilesSortByModified)
        {
            return source
                .OrderByDescending(row => row.Entry.Candidate.Kind == TopBarSearchItemKind.Folder)
                .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        return source
            .OrderByDescending(row => row.Entry.Candidate.Kind == TopBarSearchItemKind.Folder)
            .ThenByDescending(row => row.Entry.LastAccessedLocal ?? DateTimeOffset.MinValue)
            .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
