/*
 * Decides what the launcher's result list shows when the query is empty and fills the header,
 * empty hint and status line. It reads one shared browse state for all of this: _queryWasEmpty,
 * _activeTab, _fileMode, _folderStack and the preferences. With a query, rows are shown flat and
 * most header controls are hidden. It also drives arrow-key and page navigation geometrically,
 * using tile bounds taken from the LauncherGridPanel inside ResultsList. Icon loads for tiles near
 * the viewport are batched through a single pending dispatcher callback. The file-mode click
 * handlers reset the browse state and then call Render.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Services;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;
using IOPath = System.IO.Path;
namespace NorroTia.App.Windows;

/// <summary>
/// 启动面板：左侧用途导航、顶部搜索与模式切换下方，接键盘搜索与直接浏览两种入口。
/// </summary>
public partial class LauncherPanelWindow : Window
{
    /// <summary>
    /// Returns a flat list of LauncherPanelSection headers mixed with PanelRow items. Sections are
    /// built only for an empty query on the Apps overview or on a gridded Groups tab, and the Files
    /// tab has its own builder; every other case returns _rows unchanged.
    /// </summary>
    private IReadOnlyList<object> BuildDisplayItems()
    {
        if (!_queryWasEmpty)
        {
            return _rows;
        }

        if (_activeTab == LauncherMainTab.Files)
        {
            return BuildFilesDisplayItems();
        }

        if (_activeTab == LauncherMainTab.Groups)
        {
            return BuildGroupDisplayItems();
        }

        if (!IsOverview)
        {
            return _rows;
        }

        var items = new List<object>();
        // The usable width is divided into 110-unit tiles and clamped to 1–8 columns. For example,
        // 560 units of remaining width gives 560 / 110 = 5.09, truncated to 5, so at most 5
        // favorites are pinned.
        var columns = Math.Clamp((int)((Width - PanelContentGrid.Margin.Left - PanelContentGrid.Margin.Right - BrowseNavigation.Width
                                        - NavigationSurface.Margin.Right - SystemParameters.VerticalScrollBarWidth) / 110), 1, 8);
        // LaunchesOnly mode pins nothing. Pinned rows are excluded from the later sections, so a
        // favorite appears only once, under the first heading.
        var pinned = _preferences.FavoriteMode == LauncherFavoriteMode.LaunchesOnly
            ? []
            : _rows.Where(row => row.IsFavorite).Take(columns).ToHashSet();
        if (pinned.Count > 0)
        {
            AddSection(items, "常用", _rows.Where(pinned.Contains));
        }

        if (_preferences.AppsSortByName)
        {
            AddSection(items, "全部应用（A–Z）", _rows.Where(row => !pinned.Contains(row))
                .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase));
            return items;
        }

        // A lookup returns an empty sequence for a purpose with no rows, and AddSection skips it,
        // so no empty header appears. The Themes purpose gets no section here, so rows whose
        // purpose is Themes are not listed in this view.
        var categories = _rows.Where(row => !pinned.Contains(row)).ToLookup(PurposeOf);
        foreach (var category in Purposes)
        {
            if (category != LauncherAppCategory.Themes)
            {
                AddSection(items, LauncherAppCategoryRules.DisplayName(category), categories[category]);
            }
        }

        return items;
    }

    private IReadOnlyList<object> BuildGroupDisplayItems()
    {
        // List view shows group members without headers.
        if (_preferences.GroupsUseListView)
        {
            return _rows;
        }

        // 网格：应用与文件清单各自成段，分段而非混排——名称相似的应用与文档是常态
        // （“语雀”与“语雀.txt”），分开后谁是应用、谁是文档一眼可辨；应用在前。
        var apps = _rows.Where(row => row.Entry.Candidate.Kind == TopBarSearchItemKind.App).ToList();
        var others = _rows.Where(row => row.Entry.Candidate.Kind != TopBarSearchItemKind.App).ToList();
        // When a group holds only apps or only files and folders, it is returned flat without any
        // headers.
        if (apps.Count == 0 || others.Count == 0)
        {
            return _rows;
        }

        var items = new List<object>();
        AddSection(items, "相关应用", apps);
        AddSection(items, "相关文件与文件夹", others);
        return items;
    }

    /// <summary>
    /// Walks the sequence with a single enumerator, so lazy Where/OrderBy queries run once. The
    /// header is added only after the first row is known to exist, which means an empty sequence
    /// adds nothing at all.
    /// </summary>
    private static void AddSection(List<object> items, string name, IEnumerable<PanelRow> rows)
    {
        using var enumerator = rows.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return;
        }

        items.Add(new LauncherPanelSection(name));
        do
        {
            items.Add(enumerator.Current);
        }
        while (enumerator.MoveNext());
    }

    private void UpdateContextHeader(string scope)
    {
        // With a query, only the title, breadcrumb and places bar are collapsed here. The other
        // toggle buttons keep whatever visibility they were last given.
        if (!_queryWasEmpty)
        {
            SectionTitle.Visibility = Visibility.Collapsed;
            BreadcrumbBar.Visibility = Visibility.Collapsed;
            FilePlacesBar.Visibility = Visibility.Collapsed;
            return;
        }

        var inDetail = _activeTab == LauncherMainTab.Files && _folderStack.Count > 0;
        BackFolderButton.Visibility = inDetail ? Visibility.Visible : Visibility.Collapsed;
        AppSortToggle.Visibility = IsOverview ? Visibility.Visible : Visibility.Collapsed;
        // Within each toggle pair, exactly one button carries the "Selected" tag, chosen by the
        // same preference flag.
        SortByCategoryButton.Tag = _preferences.AppsSortByName ? null : "Selected";
        SortByNameButton.Tag = _preferences.AppsSortByName ? "Selected" : null;
        var sortingVisible = _activeTab == LauncherMainTab.Files && (inDetail || _fileMode is FileBrowseMode.Place or FileBrowseMode.FileType);
        FileSortToggle.Visibility = sortingVisible ? Visibility.Visible : Visibility.Collapsed;
        FileSortByNameButton.Tag = _preferences.FilesSortByModified ? null : "Selected";
        FileSortByModifiedButton.Tag = _preferences.FilesSortByModified ? "Selected" : null;
        // The `or` combines patterns inside the `is` test, so the privacy button appears on the
        // top level of Files, in either Overview or Recent mode.
        var recentVisible = _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 && _fileMode is FileBrowseMode.Overview or FileBrowseMode.Recent;
        RecentPrivacyButton.Visibility = recentVisible ? Visibility.Visible : Visibility.Collapsed;
        RecentPrivacyButton.Content = _preferences.ShowRecentFiles ? "隐藏最近" : "显示最近";
        var pinningVisible = _activeTab == LauncherMainTab.Files && _folderStack.Count == 0 && _fileMode == FileBrowseMode.Overview && _saveOrganizer != null;
        AddPinnedFolderButton.Visibility = pinningVisible ? Visibility.Visible : Visibility.Collapsed;
        // `&&` binds tighter than `||`, so the layout toggle shows on Groups always, and on Files
        // in every mode except Recent.
        var layoutVisible = _activeTab == LauncherMainTab.Groups
            || _activeTab == LauncherMainTab.Files && _fileMode != FileBrowseMode.Recent;
        LayoutToggle.Visibility = layoutVisible ? Visibility.Visible : Visibility.Collapsed;
        var listView = IsListViewActive();
        ViewGridButton.Tag = listView ? null : "Selected";
        ViewListButton.Tag = listView ? "Selected" : null;
        // Rename and delete appear only when _category equals an existing group id in "N" format,
        // which is 32 hex digits without hyphens, and an organizer saver exists.
        var groupHasContent = _activeTab == LauncherMainTab.Groups && _saveOrganizer != null
            && _readGroups().Any(group => group.Id.ToString("N") == _category);
        RenameGroupButton.Visibility = groupHasContent ? Visibility.Visible : Visibility.Collapsed;
        DeleteGroupButton.Visibility = groupHasContent ? Visibility.Visible : Visibility.Collapsed;
        OpenDirectoryButton.Visibility = CurrentOpenableDirectoryPath() != null ? Visibility.Visible : Visibility.Collapsed;
        var places = _snapshot?.Places ?? Array.Empty<LauncherPlace>();
        var showPlaces = _activeTab == LauncherMainTab.Files && _fileMode == FileBrowseMode.Overview && _folderStack.Count == 0 && places.Count > 0;
        FilePlacesBar.Visibility = showPlaces ? Visibility.Visible : Visibility.Collapsed;
        // Rebinding the same places collection is skipped, which avoids regenerating the place
        // cards on every header refresh.
        if (showPlaces && !ReferenceEquals(FilePlacesBar.ItemsSource, places))
        {
            FilePlacesBar.ItemsSource = places;
        }

        var header = ResolveHeaderTitle(scope);
        var headerTitle = header.Title;
        var headerSubtitle = header.Subtitle;
        SectionTitle.Text = headerTitle;
        var breadcrumbs = BuildFileBreadcrumbs();
        // Whenever breadcrumbs exist, they replace the section title.
        if (breadcrumbs.Count > 0)
        {
            BreadcrumbBar.ItemsSource = breadcrumbs;
            BreadcrumbBar.Visibility = Visibility.Visible;
            SectionTitle.Visibility = Visibility.Collapsed;
        }
        else
        {
            BreadcrumbBar.Visibility = Visibility.Collapsed;
            SectionTitle.Visibility = string.IsNullOrEmpty(headerTitle) ? Visibility.Collapsed : Visibility.Visible;
        }
        SectionSubtitle.Text = headerSubtitle;
    }

    /// <summary>
    /// Apps returns the purpose name, with a note only for Others, or else a sort description.
    /// Groups returns scope, or a default title when scope is null. Files is resolved by
    /// ResolveFilesHeader.
    /// </summary>
    private (string Title, string Subtitle) ResolveHeaderTitle(string scope)
    {
        if (_activeTab == LauncherMainTab.Apps)
        {
            if (_purpose != null)
            {
                var category = _purpose.Value;
                var note = category == LauncherAppCategory.Others ? "未识别及不足 3 项的小类自动归此" : string.Empty;
                return (LauncherAppCategoryRules.DisplayName(category), note);
            }

            return ("全部应用", _preferences.AppsSortByName ? "按名称排列" : "按用途分段");
        }
        if (_activeTab == LauncherMainTab.Groups)
        {
            return scope == null ? ("我的分组", "点左侧新建分组，右键任意应用或文件加入") : (scope, "支持应用与文件混排");
        }

        return ResolveFilesHeader();
    }

    private string ResolveEmptyHint()
    {
        if (!_queryWasEmpty)
        {
            return _filter == PanelFilter.Groups ? "我的分组中没有匹配项目" : "没有匹配项目";
        }

        // On Groups, a null _category means no group is selected.
        if (_activeTab == LauncherMainTab.Groups)
        {
            return _category == null ? "点击左侧「新建分组」创建你的第一个工作流分组"
                : "右键应用或文件可加入此分组";
        }

        if (_activeTab == LauncherMainTab.Files)
        {
            // For files, the precedence is: hidden recent files, then a directory error, then
            // loading, then the generic empty text.
            if (_fileMode == FileBrowseMode.Recent && !_preferences.ShowRecentFiles)
            {
                return "已隐藏最近使用文件，点击右上角「显示最近」可重新开启";
            }

            if (!string.IsNullOrEmpty(_directoryError))
            {
                return _directoryError;
            }

            return _loadingDirectory ? "正在读取文件夹…" : "此位置暂无可显示项目";
        }

        return "没有匹配项目";
    }

    /// <summary>
    /// Status precedence is query count, then loading, error and truncation on Files, then a
    /// filtered count. For example, 37 query results give "37 个项目", while zero results give an
    /// empty string.
    /// </summary>
    private string ResolveStatusText()
    {
        if (!_queryWasEmpty)
        {
            return _rows.Count == 0 ? "" : $"{_rows.Count} 个项目";
        }

        if (_activeTab == LauncherMainTab.Files && _loadingDirectory)
        {
            return "正在读取文件夹…";
        }

        if (_activeTab == LauncherMainTab.Files && !string.IsNullOrEmpty(_directoryError))
        {
            return _directoryError;
        }

        if (_activeTab == LauncherMainTab.Files && _directoryTruncated)
        {
            return $"已显示前 {_rows.Count} 项，点击「打开目录」查看全部";
        }

        // A count is shown here only while _browseSource is set and rows exist.
        return _browseSource == null ? "" : (_rows.Count == 0 ? "" : $"已筛选 · {_rows.Count} 项");
    }

    /// <summary>
    /// Adds a category submenu only for app rows, and only when both an override reader and an
    /// organizer saver exist. Each entry writes an override under row.Entry.Key, saves, and
    /// re-renders from _unfilteredRows so the row moves to its new section.
    /// </summary>
    private void AddPurposeMenu(ContextMenu menu, PanelRow row)
    {
        if (row.Entry.Candidate.Kind != TopBarSearchItemKind.App || _readCategoryOverrides == null || _saveOrganizer == null)
        {
            return;
        }

        var key = row.Entry.Key;
        var changeMenu = new MenuItem { Header = "更改类别" };
        var current = PurposeOf(row);
        foreach (var purpose in Purposes)
        {
            var name = LauncherAppCategoryRules.DisplayName(purpose);
            var item = new MenuItem { Header = name, IsChecked = purpose == current };
            item.Click += (_, _) =>
            {
                // The closure captures this iteration's purpose, name and key, so each menu item
                // assigns its own category.
                _readCategoryOverrides()[key] = purpose;
                _saveOrganizer();
                Render(_unfilteredRows, true);
                SetStatusText("已归入「" + name + "」");
            };
            changeMenu.Items.Add(item);
        }

        changeMenu.Items.Add(new Separator());
        var overrides = _readCategoryOverrides();
        // Reset is enabled if any of the row's keys has an override. It removes overrides for all
        // of row.Keys, not only Entry.Key, using the dictionary read when the menu was built.
        var reset = new MenuItem { Header = "恢复自动分类", IsEnabled = row.Keys.Any(overrides.ContainsKey) };
        reset.Click += (_, _) =>
        {
            var removed = false;
            foreach (var candidate in row.Keys)
            {
                removed |= overrides.Remove(candidate);
            }

            // Nothing was removed, so the save and re-render are skipped.
            if (!removed)
            {
                return;
            }

            _saveOrganizer();
            Render(_unfilteredRows, true);
            SetStatusText("已恢复自动分类");
        };
        changeMenu.Items.Add(reset);
        menu.Items.Add(changeMenu);
    }

    private void OnResultScrollChanged(object sender, ScrollChangedEventArgs args)
    {
        // ListBoxItem 会冒泡嵌套 ScrollViewer 的同类事件；只有结果列表自身视口代表当前滚动。
        if (ReferenceEquals(args.OriginalSource, ResultViewport))
        {
            QueueVisibleIcons();
        }
    }

    /// <summary>
    /// Yields only PanelRow tiles with their layout bounds, so section headers are skipped. It
    /// yields nothing when no LauncherGridPanel is in the visual tree yet.
    /// </summary>
    private IEnumerable<(PanelRow Row, Rect Bounds)> TilePositions()
    {
        var grid = FindGrid(ResultsList);
        if (grid == null)
        {
            yield break;
        }

        foreach (var (item, bounds) in grid.ItemPositions())
        {
            if (item is PanelRow row)
            {
                yield return (row, bounds);
            }
        }
    }

    /// <summary>
    /// A depth-first search through the visual tree that returns the first LauncherGridPanel found,
    /// or null.
    /// </summary>
    private static LauncherGridPanel FindGrid(DependencyObject element)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(element); index++)
        {
            var child = VisualTreeHelper.GetChild(element, index);
            if (child is LauncherGridPanel grid)
            {
                return grid;
            }

            var nested = FindGrid(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private void QueueVisibleIcons()
    {
        // The _iconLoadQueued flag keeps at most one callback pending, so a burst of scroll events
        // produces a single icon pass.
        if (_closed || _dismissing || _iconLoadQueued)
        {
            return;
        }

        _iconLoadQueued = true;
        // Background priority is below layout and render, so the tile bounds and VerticalOffset
        // read in the callback reflect the latest scroll.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _iconLoadQueued = false;
            if (_closed || _dismissing || ResultViewport is not { } viewer)
            {
                return;
            }

            var margin = IsListViewActive() ? 92d : 95d;
            var top = viewer.VerticalOffset;
            // The band extends past the viewport's bottom by the margin. For example, with offset
            // 200, viewport 400 and margin 95, the bottom is 695, so a tile spanning 680–780 is
            // included.
            var bottom = top + viewer.ViewportHeight + margin;
            var visible = TilePositions()
                .Where(tile => tile.Bounds.Bottom > top && tile.Bounds.Top < bottom)
                .Select(tile => tile.Row)
                .ToList();
            // Each batch gets a new, incremented version number, which is passed to
            // LoadIconsAsync.
            LoadIconsAsync(visible, ++_iconViewVersion);
        }), DispatcherPriority.Background);
    }

    private List<PanelRow> NavigableRows() => ResultsList.Items.OfType<PanelRow>().ToList();

    /// <summary>
    /// Left and Right move by item order and stop at the first or last row. Up and Down pick a tile
    /// geometrically. With no current selection, the first row is selected.
    /// </summary>
    private void SelectNeighbor(Key direction)
    {
        var rows = NavigableRows();
        if (rows.Count == 0)
        {
            return;
        }

        ResultsList.Tag = true;
        if (ResultsList.SelectedItem is not PanelRow current)
        {
            SelectAndReveal(rows[0]);
            return;
        }

        if (direction is Key.Left or Key.Right)
        {
            var index = rows.IndexOf(current) + (direction == Key.Right ? 1 : -1);
            SelectAndReveal(rows[Math.Clamp(index, 0, rows.Count - 1)]);
            return;
        }

        var tiles = TilePositions().ToArray();
        var origin = tiles.FirstOrDefault(tile => ReferenceEquals(tile.Row, current)).Bounds;
        var step = direction == Key.Down ? 1 : -1;
        // Candidates must lie more than 1 unit past the origin in the chosen direction. The
        // nearest one vertically wins, then the nearest horizontally. For example, moving down
        // from (220,100) with tiles at y=210 and x=0/110/220/330 selects x=220. A default tuple
        // has a null Row, so with no candidate the selection stays unchanged.
        var target = tiles
            .Where(tile => (tile.Bounds.Y - origin.Y) * step > 1)
            .OrderBy(tile => Math.Abs(tile.Bounds.Y - origin.Y))
            .ThenBy(tile => Math.Abs(tile.Bounds.X - origin.X))
            .FirstOrDefault().Row;
        if (target != null)
        {
            SelectAndReveal(target);
        }
    }

    private void SelectAndReveal(PanelRow row)
    {
        ResultsList.Tag = true;
        ResultsList.SelectedItem = row;
        ResultsList.ScrollIntoView(row);
    }

    // 翻页：视口下沿即上一视口的起点，先滚再选第一个进入视口的实格。
    private void ScrollResultPage(bool down)
    {
        if (ResultViewport is not { } viewer)
        {
            return;
        }

        ResultsList.Tag = true;
        // The offset moves by one viewport height and is clamped to the scrollable range. For
        // example, offset 300 with viewport 500 and ScrollableHeight 600, paging down, gives 800,
        // clamped to 600.
        var offset = Math.Clamp(viewer.VerticalOffset + (down ? 1 : -1) * viewer.ViewportHeight, 0d, viewer.ScrollableHeight);
        viewer.ScrollToVerticalOffset(offset);
        // Selects the first tile whose top is at or below the new offset. If there is none, it
        // falls back to the first tile that still overlaps that offset.
        var target = TilePositions().FirstOrDefault(tile => tile.Bounds.Top >= offset).Row
            ?? TilePositions().FirstOrDefault(tile => tile.Bounds.Bottom > offset).Row;
        if (target != null)
        {
            SelectAndReveal(target);
        }
    }

    private void OnFilesOverviewClick(object sender, RoutedEventArgs args)
    {
        // The pending directory load is cancelled before the folder stack is cleared. Type and
        // place selections are reset, so the view returns to the top level.
        CancelDirectoryLoad();
        _folderStack.Clear();
        _fileMode = FileBrowseMode.Overview;
        _selectedFileType = null;
        _selectedPlaceId = null;
        Render(_unfilteredRows, false);
    }

    private void OnFilesRecentClick(object sender, RoutedEventArgs args)
    {
        CancelDirectoryLoad();
        _folderStack.Clear();
        _fileMode = FileBrowseMode.Recent;
        _selectedFileType = null;
        _selectedPlaceId = null;
        Render(_unfilteredRows, false);
    }

    private void OnPlaceCardClick(object sender, RoutedEventArgs args)
    {
        // The clicked card's DataContext supplies the place, and only its Id is passed to
        // SelectPlace.
        if ((sender as FrameworkElement)?.DataContext is LauncherPlace place)
        {
            SelectPlace(place.Id);
        }
    }
}
