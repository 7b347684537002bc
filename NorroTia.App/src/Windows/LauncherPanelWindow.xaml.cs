/*
 * Drives the launcher's browse navigation: which main tab (Apps, Files, Groups) is active, which
 * app category, file type, place or group is chosen, and the saved sort and grid/list choices.
 * Click handlers change these fields, persist preference changes through the save callback, then
 * refresh the tab buttons and call Render on the unfiltered rows. While a query is typed, tab
 * clicks select a search filter through SelectSearchFilter instead of changing the browse state.
 * App rows get an effective category from manual overrides, their automatic category and a Core
 * resolver. The navigation chip lists are built from those categories and the group list.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.TopBar;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows
{
    /// <summary>
    /// Launcher panel that browses and searches applications, files and groups.
    /// </summary>
    public partial class LauncherPanelWindow : Window
    {
        /// <summary>
        /// Supplies the panel's data asynchronously. The callbacks below connect the window to its
        /// host: opening, pinning, file-box transfer and organizer state.
        /// </summary>
        private readonly Func<Task<LauncherPanelSnapshot>> _loadSnapshot;
        private readonly Action<LauncherPanelEntry, bool> _openTarget;
        private readonly Func<IReadOnlyList<(Guid Id, string Name)>> _readFileBoxes;
        private readonly Func<Guid, string, Task<string>> _sendToFileBox;
        private readonly Func<LauncherPanelEntry, string> _pinToDock;
        private readonly Func<LauncherPanelEntry, string> _unpinFromDock;
        /// <summary>
        /// Read again on every call, so group selection always checks the current group list rather
        /// than a cached copy.
        /// </summary>
        private readonly Func<IList<LauncherGroupState>> _readGroups;
        /// <summary>
        /// Maps row keys to manually chosen categories. It may be null, in which case no row has a
        /// manual override.
        /// </summary>
        private readonly Func<IDictionary<string, LauncherAppCategory>> _readCategoryOverrides;
        /// <summary>
        /// Invoked after each preference change made here. A null callback leaves the change in
        /// memory only.
        /// </summary>
        private readonly Action _saveOrganizer;
        /// <summary>
        /// The monitor this launcher is confined to.
        /// </summary>
        private readonly MonitorSnapshot? _monitor;
        private readonly DispatcherTimer _debounce;
        private readonly DockGlassSurface _glass;
        private readonly LauncherAppearanceState _appearance;
        private readonly LauncherPreferencesState _preferences;
        private readonly DesktopStyleState _style;
        private CancellationTokenSource? _searchCancellation;
        private LauncherPanelSnapshot? _snapshot;
        /// <summary>
        /// Starts on Apps. Read as the tab only while the query is empty; during a search the
        /// filter decides which tab button looks selected.
        /// </summary>
        private LauncherMainTab _activeTab = LauncherMainTab.Apps;
        /// <summary>
        /// In the Groups tab this holds the selected group's Id formatted with "N", matching the
        /// chip keys built in UpdateBrowseNavigation.
        /// </summary>
        private string? _category;
        /// <summary>
        /// Null means no app category is chosen. Together with an empty query and the Apps tab,
        /// that is the overview.
        /// </summary>
        private LauncherAppCategory? _purpose;
        private double _browseOffset;
        /// <summary>
        /// Cleared before each navigation render so a new view starts at the top instead of
        /// restoring an earlier scroll offset.
        /// </summary>
        private bool _restoreBrowseOffset;
        private bool _iconLoadQueued;
        private int _iconViewVersion;
        private FileBrowseMode _fileMode = FileBrowseMode.Overview;
        private LauncherFileCategory? _selectedFileType;
        private string? _selectedPlaceId;
        private CancellationTokenSource? _directoryCts;
        private bool _loadingDirectory;
        private bool _directoryTruncated;
        private string? _directoryError;
        private string? _browseSource;
        private string? _searchSource;
        private bool _changingSourceFilter;
        private LauncherPanelEntry? _pendingGroupMember;
        private Guid? _editingGroupId;
        private Guid? _deletingGroupId;
        private nint _handle;
        private int _searchVersion;
        private DispatcherOperation? _deactivateOperation;
        private EverythingSearchClient? _everything;
        private ContextMenu? _menu;
        private bool _closed;
        private bool _dismissing;
        private bool _composing;
        private bool _openingTarget;
        private bool _pinningTarget;
        private bool _isPinned;
        private bool _modalDialogOpen;
        private bool _draggingOut;
        private bool _suppressNextClick;
        private Point? _dragStartPoint;
        private PanelRow? _dragRow;
        private PixelRect? _panelPixelBounds;
        private MonitorSnapshot? _activeMonitor;
        private bool _hasWallpaperBackdrop;
        private DispatcherTimer? _statusFade;

        /// <summary>
        /// The visual viewport inside the result list's one template-owned scroll host. The host and
        /// the list are both declared in XAML; this is only a named-part lookup, not a creation path.
        /// </summary>
        private ScrollViewer? ResultViewport =>
            ResultsList.Template?.FindName("ResultViewport", ResultsList) as ScrollViewer;

        /// <summary>
        /// True only when all three hold: no query, the Apps tab, and no category chosen. It
        /// decides whether the overview chip shows as selected.
        /// </summary>
        private bool IsOverview => _queryWasEmpty && _activeTab == LauncherMainTab.Apps && _purpose is null;

        /// <summary>
        /// Returns the row's manual category override when one exists, otherwise its automatic category.
        /// </summary>
        private NorroTia.Core.Models.LauncherAppCategory RawPurposeOf(PanelRow row, out bool isManual)
        {
            // The override map is read fresh on each call, so a change saved elsewhere takes
            // effect at the next render.
            var state = _readCategoryOverrides?.Invoke();
            if (state is not null)
            {
                // A row can carry several keys. The first key that has an override wins, so the
                // order of row.Keys matters when more than one is overridden.
                foreach (var key in row.Keys)
                {
                    if (state.TryGetValue(key, out var purpose))
                    {
                        isManual = true;
                        return purpose;
                    }
                }
            }

            // No override matched, or there is no map, so the row's automatic category is used and
            // flagged as not manual.
            isManual = false;
            return row.AutomaticCategory;
        }

        /// <summary>
        /// Prefers the cached resolver result. Rows missing from that cache, such as rows added
        /// after the last ComputeEffectiveAppCategories, fall back to override-or-automatic without
        /// the family and resolver adjustments.
        /// </summary>
        private LauncherAppCategory PurposeOf(PanelRow row) => _effectiveCategories.TryGetValue(row.Entry.Key, out var purpose)
            ? purpose
            : RawPurposeOf(row, out _);

        // ---- effective application categories -------------------------------------------------

        /// <summary>
        /// Computes each row's effective category through the Core resolver.
        /// </summary>
        private void ComputeEffectiveAppCategories(List<PanelRow> rows)
        {
            static bool IsApplication(PanelRow row) => row.Entry.Candidate.Kind == NorroTia.Core.TopBar.TopBarSearchItemKind.App;

            // Only app rows take part. Each tuple gives the row key, its normalized target, its
            // Start menu folder, and whether it has arguments beyond the benign ones. These feed
            // Core's launch-variant family detection with a threshold of 3.
            var families = LauncherIdentityRules.FindLaunchVariantFamilies(rows.Where(IsApplication).Select(row => (
                row.Entry.Key,
                LauncherIdentityRules.TargetKey(IdentityOf(row.Entry)),
                row.StartMenuFolder,
                LauncherIdentityRules.StripBenignArguments(row.Entry.Pinned?.Arguments).Length > 0)), 3);

            // Built lazily, so RawPurposeOf runs while the resolver enumerates the sequence, not
            // here.
            var evidence = rows.Where(IsApplication).Select(row =>
            {
                var purpose = RawPurposeOf(row, out bool isManual);
                // A row that Core groups into a launch-variant family (checked with a threshold of
                // 3) and would otherwise be Other is counted as an auxiliary entry. This only
                // feeds the evidence given to the resolver.
                if (!isManual && purpose == LauncherAppCategory.Other && families.Contains(row.Entry.Key))
                {
                    purpose = LauncherAppCategory.Auxiliary;
                }
                return (row.Entry.Key, purpose, isManual);
            });
            // The resolver's result is copied into an ordinal dictionary, which replaces the whole
            // earlier cache. Keys of rows that have disappeared do not survive.
            _effectiveCategories = new Dictionary<string, LauncherAppCategory>(
                LauncherAppCategoryRules.ResolveEffectiveCategories(evidence, StringComparer.Ordinal), StringComparer.Ordinal);
            // Writes the resolved category back only to app rows. File and group rows keep
            // whatever EffectiveCategory they already had.
            foreach (var row in rows)
            {
                if (row.Entry.Candidate.Kind == NorroTia.Core.TopBar.TopBarSearchItemKind.App)
                {
                    row.EffectiveCategory = PurposeOf(row);
                }
            }
        }
        private void OnTabAllClick(object sender, RoutedEventArgs args)
        {
            // The All tab only means something as a search filter. It is collapsed in browse mode,
            // and a click there is ignored.
            if (!_queryWasEmpty)
            {
                SelectSearchFilter(PanelFilter.All);
            }
        }

        private void OnTabAppsClick(object sender, RoutedEventArgs args) => SwitchMainTab(LauncherMainTab.Apps, persist: true);

        private void OnTabFilesClick(object sender, RoutedEventArgs args) => SwitchMainTab(LauncherMainTab.Files, persist: true);

        private void OnTabGroupsClick(object sender, RoutedEventArgs args) => SwitchMainTab(LauncherMainTab.Groups, persist: true);

        /// <summary>Whether the Files tab still presents its common places rather than a directory.</summary>
        internal bool IsAtFilesCommonPlaces => _queryWasEmpty
             && _activeTab == LauncherMainTab.Files
             && _fileMode == FileBrowseMode.Overview
             && _folderStack.Count == 0
             && _selectedPlaceId is null
             && _selectedFileType is null;

        /// <summary>
        /// Backs the Files tab out of a directory to its common places.
        /// </summary>
        internal void NavigateToFilesCommonPlaces()
        {
            // Does nothing once the window is closed or dismissing, so a late call cannot
            // reactivate it.
            if (_closed || _dismissing)
            {
                return;
            }
            // The query is cleared so the panel returns to browse mode. Text is assigned only when
            // it is not already empty.
            if (!string.IsNullOrEmpty(SearchBox.Text))
            {
                SearchBox.Text = string.Empty;
            }
            // Set directly so that SwitchMainTab below takes the browse path instead of treating
            // the tab as a search filter.
            _queryWasEmpty = true;
            // A pending directory enumeration is cancelled before the folder stack is cleared, so
            // it cannot repopulate the view afterwards.
            CancelDirectoryLoad();
            _folderStack.Clear();
            _fileMode = FileBrowseMode.Overview;
            _selectedFileType = null;
            _selectedPlaceId = null;
            // Uses persist: false, so this programmatic return does not overwrite the saved last
            // tab.
            SwitchMainTab(LauncherMainTab.Files, persist: false);
            // The window is brought forward and focus goes to the search box, ready for typing.
            Activate();
            SearchBox.Focus();
        }

        private void SwitchMainTab(LauncherMainTab tab, bool persist = true)
        {
            // While searching, tabs map to filters and the browse state stays as it was. Any tab
            // other than Apps or Files maps to the Groups filter.
            if (!_queryWasEmpty)
            {
                var filter = tab switch
                {
                    LauncherMainTab.Apps => PanelFilter.Apps,
                    LauncherMainTab.Files => PanelFilter.Files,
                    _ => PanelFilter.Groups
                };
                SelectSearchFilter(filter);
                return;
            }

            // Group renames and deletions belong to the view being left, so both are disarmed
            // before the tab changes.
            EndGroupEditing(focusSearch: false);
            CancelGroupDelete(focusSearch: false);
            _activeTab = tab;
            // Browse filter and current filter are set together, so a later search-to-browse
            // return restores this tab's filter.
            _browseFilter = _filter = FilterForTab(tab);
            _browseSource = null;
            if (tab == LauncherMainTab.Apps)
            {
                _category = null;
                // Any concrete directory belongs to the Files tab. Returning to Applications never revives that
                // folder.
                CancelDirectoryLoad();
            }
            else if (tab == LauncherMainTab.Files)
            {
                _purpose = null;
                _category = null;
            }
            else
            {
                _purpose = null;
                CancelDirectoryLoad();
                // Entering Groups makes sure a folder is shown, picking the first group when none
                // or a stale one is selected.
                EnsureGroupSelected();
            }
            // Saves only when the remembered tab really changes, which avoids a save on each
            // repeated click of the same tab.
            if (persist && _preferences.LastTab != tab)
            {
                _preferences.LastTab = tab;
                _saveOrganizer?.Invoke();
            }
            UpdateMainTabButtons();
            _restoreBrowseOffset = false;
            Render(_unfilteredRows);
        }

        private void UpdateMainTabButtons()
        {
            // Returns early when the tab buttons are still null, which happens if this runs before
            // the XAML content exists.
            if (TabAppsButton is null)
            {
                return;
            }
            // The All button exists only as a search filter, so it is hidden whenever the query is
            // empty.
            TabAllButton.Visibility = _queryWasEmpty ? Visibility.Collapsed : Visibility.Visible;
            bool all = !_queryWasEmpty && _filter == PanelFilter.All;
            // In browse mode, selection follows the active tab. While searching it follows the
            // filter, so one button can look selected while a different tab's navigation panel is
            // showing.
            bool apps = _queryWasEmpty ? _activeTab == LauncherMainTab.Apps : _filter == PanelFilter.Apps;
            bool files = _queryWasEmpty ? _activeTab == LauncherMainTab.Files : _filter == PanelFilter.Files;
            bool groups = _queryWasEmpty ? _activeTab == LauncherMainTab.Groups : _filter == PanelFilter.Groups;
            TabAllButton.Tag = all ? "Selected" : null;
            TabAppsButton.Tag = apps ? "Selected" : null;
            TabFilesButton.Tag = files ? "Selected" : null;
            TabGroupsButton.Tag = groups ? "Selected" : null;
            // Mirrors each Tag selection into UI Automation item status, so assistive tools report
            // the selected tab. Unselected tabs get an empty status.
            AutomationProperties.SetItemStatus(TabAllButton, all ? "已选择" : "");
            AutomationProperties.SetItemStatus(TabAppsButton, apps ? "已选择" : "");
            AutomationProperties.SetItemStatus(TabFilesButton, files ? "已选择" : "");
            AutomationProperties.SetItemStatus(TabGroupsButton, groups ? "已选择" : "");

            // The side navigation panels always follow _activeTab, even while a search filter is
            // selected.
            AppsNavPanel.Visibility = _activeTab == LauncherMainTab.Apps ? Visibility.Visible : Visibility.Collapsed;
            FilesNavPanel.Visibility = _activeTab == LauncherMainTab.Files ? Visibility.Visible : Visibility.Collapsed;
            GroupsNavPanel.Visibility = _activeTab == LauncherMainTab.Groups ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOverviewClick(object sender, RoutedEventArgs args)
        {
            // SelectBrowse's parameters default to null, so this clears any chosen app category
            // and group and returns to the overview.
            _activeTab = LauncherMainTab.Apps;
            SelectBrowse(PanelFilter.Apps);
        }

        private void OnSortByCategoryClick(object sender, RoutedEventArgs args)
        {
            // Each sort handler returns early when its choice is already in effect, which skips
            // both the save and the re-render.
            if (!_preferences.AppsSortByName)
            {
                return;
            }
            _preferences.AppsSortByName = false;
            _saveOrganizer?.Invoke();
            Render(_unfilteredRows);
        }

        private void OnSortByNameClick(object sender, RoutedEventArgs args)
        {
            if (_preferences.AppsSortByName)
            {
                return;
            }
            _preferences.AppsSortByName = true;
            _saveOrganizer?.Invoke();
            Render(_unfilteredRows);
        }

        private void OnFileSortByNameClick(object sender, RoutedEventArgs args)
        {
            // FilesSortByModified being false means files sort by name, so this handler only acts
            // when sorting by modified time is on.
            if (!_preferences.FilesSortByModified)
            {
                return;
            }
            _preferences.FilesSortByModified = false;
            _saveOrganizer?.Invoke();
            Render(_unfilteredRows);
        }

        private void OnFileSortByModifiedClick(object sender, RoutedEventArgs args)
        {
            if (_preferences.FilesSortByModified)
            {
                return;
            }
            _preferences.FilesSortByModified = true;
            _saveOrganizer?.Invoke();
            Render(_unfilteredRows);
        }

        private void OnViewGridClick(object sender, RoutedEventArgs args) => SetListViewMode(false);

        private void OnViewListClick(object sender, RoutedEventArgs args) => SetListViewMode(true);

        /// <summary>
        /// Changes the grid/list presentation of the Files and Groups tabs. The choice is applied to
        /// already prepared rows before display; it never re-enumerates a directory.
        /// </summary>
        private void SetListViewMode(bool listMode)
        {
            bool changed = false;
            // Only the Files and Groups tabs keep a saved view choice. On Apps nothing is stored,
            // but the render below still runs.
            if (_activeTab == LauncherMainTab.Files && _preferences.FilesUseListView != listMode)
            {
                _preferences.FilesUseListView = listMode;
                changed = true;
            }
            else if (_activeTab == LauncherMainTab.Groups && _preferences.GroupsUseListView != listMode)
            {
                _preferences.GroupsUseListView = listMode;
                changed = true;
            }
            if (changed)
            {
                _saveOrganizer?.Invoke();
            }
            // Selection is not preserved, since switching between grid and list recreates the item
            // layout.
            Render(_unfilteredRows, preserveSelection: false);
        }

        /// <summary>
        /// Whether the visible browsing rows are laid out as a list. Recent files are always a list,
        /// and the Files and Groups tabs follow the saved choice. The Applications tab never uses a list.
        /// </summary>
        private bool IsListViewActive()
        {
            // Search results are never shown as a list, whatever the saved choice.
            if (!_queryWasEmpty)
            {
                return false;
            }
            if (_activeTab == LauncherMainTab.Files)
            {
                // Recent files are always a list. Otherwise the Files tab follows
                // FilesUseListView.
                return _fileMode == FileBrowseMode.Recent || _preferences.FilesUseListView;
            }
            return _activeTab == LauncherMainTab.Groups && _preferences.GroupsUseListView;
        }

        private void OnCategoryClick(object sender, RoutedEventArgs args)
        {
            // The chip comes from the clicked element's DataContext. Other senders are ignored.
            if ((sender as FrameworkElement)?.DataContext is not CategoryChip chip)
            {
                return;
            }
            // Checked in order: app category, file type, place. A chip carrying none of these is
            // treated as a group, keyed by its group Id.
            if (chip.Purpose is { } purpose)
            {
                _activeTab = LauncherMainTab.Apps;
                SelectBrowse(PanelFilter.Apps, purpose);
                return;
            }
            if (chip.FileKind is { } kind)
            {
                SelectFileType(kind);
                return;
            }
            if (chip.PlaceId is { } placeId)
            {
                SelectPlace(placeId);
                return;
            }
            // Group chips carry their Id string in Key, which becomes _category through
            // SelectBrowse.
            _activeTab = LauncherMainTab.Groups;
            SelectBrowse(PanelFilter.Groups, group: chip.Key);
        }

        private void SelectBrowse(
            PanelFilter filter,
            LauncherAppCategory? purpose = null,
            string? group = null)
        {
            // Editing state is cleared only when the shown group actually changes. Re-selecting
            // the same group keeps an open rename or delete prompt.
            if (group != _category)
            {
                // Renames and member removals are scoped to the folder being shown. Leaving that folder
                // must not leave this presentation's editor armed for another folder or a cleared query.
                EndGroupEditing(focusSearch: false);
                CancelGroupDelete(focusSearch: false);
            }
            // Both filters are updated so that browse mode and the current filter agree after the
            // change.
            _filter = _browseFilter = filter;
            _category = group;
            _purpose = purpose;
            _restoreBrowseOffset = false;
            UpdateMainTabButtons();
            Render(_unfilteredRows);
        }

        /// <summary>
        /// Keeps a valid group selected whenever the Groups tab shows a folder.
        /// </summary>
        private void EnsureGroupSelected()
        {
            var groups = _readGroups();
            // With no groups, the selection is cleared and the Groups view shows no folder.
            if (groups.Count == 0)
            {
                _category = null;
                return;
            }
            // If the selected group was deleted, or nothing was selected, the first group in the
            // list becomes the selection. For example, with groups A and B and a stale key, A is
            // chosen.
            if (_category is null || !groups.Any(g => g.Id.ToString("N") == _category))
            {
                _category = groups[0].Id.ToString("N");
            }
        }

        private void UpdateBrowseNavigation(List<PanelRow> rows, IList<LauncherGroupState> groups)
        {
            // Rows in the hidden dependency category are left out of the overview count.
            var items = rows.Where(row => row.Entry.Candidate.Kind == TopBarSearchItemKind.App).ToList();
            // Auxiliary rows are left out of the overview count. A count of zero shows as empty
            // text rather than "0".
            int visible = items.Count(row => PurposeOf(row) != LauncherAppCategory.Auxiliary);
            // Grouped by effective category, so a lookup can give each chip's row count without
            // scanning again.
            var byPurpose = items.ToLookup(PurposeOf);
            OverviewButton.DataContext = new CategoryChip(null, "全部应用", IsOverview, null, "\uE80A", visible > 0 ? visible.ToString() : "");
            // A category chip appears if it has rows, or if it is the current selection even with
            // zero rows, so the selected chip never vanishes. It is marked selected only in the
            // Apps tab outside the overview.
            var purposeChoices = Purposes.Where(purpose => byPurpose[purpose].Any() || purpose == _purpose)
                .Select(purpose => new CategoryChip(null, LauncherAppCategoryRules.DisplayName(purpose), IsOverview || _activeTab != LauncherMainTab.Apps ? false : purpose == _purpose, purpose, LauncherAppCategoryRules.Glyph(purpose), byPurpose[purpose].Count().ToString()));
            RefreshNavigation(PurposeList, purposeChoices);
            UpdateFilesNavigation(rows);
            // One chip per group, keyed by its "N" Id and showing its member count. It is selected
            // only while the Groups tab shows that group.
            RefreshNavigation(CategoriesList, groups.Select(group =>
            {
                string key = group.Id.ToString("N");
                return new CategoryChip(key, group.Name, _activeTab == LauncherMainTab.Groups && key == _category, Glyph: "\uE734", CountText: group.Members.Count.ToString());
            }));
        }

        /// <summary>
        /// Rebuilds a navigation list only when its content actually changed. Replacing
        /// <c>ItemsSource</c> swaps every item container, and a button that has just received a
        /// click is mid-press in <c>ButtonBase.OnMouseLeftButtonDown</c>: the press is released
        /// against a container that no longer exists and the Click is lost. The lists must
        /// change identity only on a real data or selection change.
        /// </summary>
        private static void RefreshNavigation(ItemsControl control, IEnumerable<CategoryChip> choices)
        {
            // The chips are materialized once so the comparison and the assignment use the same
            // array.
            var next = choices.ToArray();
            // Compares element by element using CategoryChip's Equals. Only a difference in
            // content, order or selection flags replaces ItemsSource.
            if (control.ItemsSource is not IEnumerable<CategoryChip> current || !current.SequenceEqual(next))
            {
                control.ItemsSource = next;
            }
        }
    }
}
