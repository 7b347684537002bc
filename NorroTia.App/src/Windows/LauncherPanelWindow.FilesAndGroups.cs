/*
 * Builds what the launcher panel's file view shows, picks its header text, keeps the source-filter
 * drop-down in step with the rows, and runs the create, rename, delete and membership actions for
 * panel groups. Whether the query box is empty (_queryWasEmpty) decides whether browse-mode or
 * search-mode state is read and written. Group actions are offered only while _saveOrganizer is
 * set. Each group change goes through LauncherGroupRules, then _saveOrganizer() and then Render.
 * Entries added to groups are cached in _groupEntries and appended to later snapshots by
 * IncludeGroupEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{
/// <summary>
/// Folder browsing, file-type mode and place mode return _rows unchanged. Recent mode splits rows
/// into three date sections. The overview puts up to eight recent rows under their own heading,
/// then the rest in a second section, and returns the plain row list when the recent section added
/// nothing.
/// </summary>
private IReadOnlyList<object> BuildFilesDisplayItems()
{
    if (_folderStack.Count > 0 || _fileMode is FileBrowseMode.FileType or FileBrowseMode.Place)
    {
        return _rows;
    }

    if (_fileMode == FileBrowseMode.Recent)
    {
        if (!_preferences.ShowRecentFiles || _rows.Count == 0)
        {
            return Array.Empty<object>();
        }

        var today = DateTime.Today;
        // ToLookup returns an empty sequence for a missing key, so groups[title] below works even
        // when a bucket has no rows; rows with no last-access time go to the final bucket.
        var groups = _rows.ToLookup(row => row.Entry.LastAccessedLocal is { } accessed
            ? LauncherFileCategoryRules.RecentBucket(accessed, today)
            : "更早");
        var recent = new List<object>();
        // The fixed title array sets the section order, whatever order the rows arrive in.
        foreach (var title in new[] { "今天", "本周", "更早" })
        {
            AddSection(recent, title, groups[title]);
        }

        return recent;
    }

    var items = new List<object>();
    // Holds the keys already shown as recent, compared ordinally, so those rows are not listed a
    // second time below.
    var recentKeys = new HashSet<string>(StringComparer.Ordinal);
    if (_preferences.ShowRecentFiles)
    {
        var recent = BuildRecentRows().Take(8).ToList();
        foreach (var row in recent)
        {
            recentKeys.Add(row.Entry.Key);
        }

        AddSection(items, "最近使用", recent);
    }

    // Drops rows already shown as recent and rows whose only source is the recent-use source, so
    // recent-only entries appear solely in the recent section.
    var files = _rows.Where(row => !recentKeys.Contains(row.Entry.Key) && !IsRecentOnly(row)).ToList();
    if (items.Count > 0)
    {
        AddSection(items, "已收录文件与文件夹", files);
        return items;
    }

    return files;
}

/// <summary>
/// Wraps each recent entry from the snapshot in a PanelRow whose only source is the entry's own
/// source. A null snapshot yields an empty list, and group actions are enabled only when
/// _saveOrganizer exists.
/// </summary>
private List<PanelRow> BuildRecentRows()
{
    var canManageGroups = _saveOrganizer is not null;
    return (_snapshot?.RecentEntries ?? Array.Empty<LauncherPanelEntry>())
        .Select(entry =>
        {
            var row = new PanelRow(entry, false, false, [entry.Source], "", null, false, canManageGroups);
            row.RefreshFavorite(_preferences, canManageGroups);
            return row;
        })
        .ToList();
}

/// <summary>
/// True only when there is exactly one source and it matches the recent-use label, ignoring case.
/// </summary>
private static bool IsRecentOnly(PanelRow row)
{
    return row.Sources.Count == 1
        && string.Equals(row.Sources[0], "最近使用", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Returns the header title and meta line. For a folder stack, the folder names are joined with ›
/// in reversed enumeration order. The meta line shows a loading note while reading, drops the item
/// count when the listing was truncated, and otherwise shows the count.
/// </summary>
private (string Title, string Meta) ResolveFilesHeader()
{
    if (_folderStack.Count > 0)
    {
        var path = string.Join(" › ", _folderStack.Reverse().Select(x => x.Name));
        var meta = _loadingDirectory
            ? "正在读取…"
            : _directoryTruncated
                ? "面板内只读浏览"
                : $"{_rows.Count} 项 · 面板内只读浏览";
        return (path, meta);
    }

    if (_fileMode == FileBrowseMode.Recent)
    {
        return ("最近使用", _preferences.ShowRecentFiles ? "来自 Windows 最近记录" : "已隐藏");
    }

    if (_fileMode == FileBrowseMode.FileType && _selectedFileType is { } category)
    {
        return (LauncherFileCategoryRules.DisplayName(category), string.Empty);
    }

    if (_fileMode == FileBrowseMode.Place && _selectedPlaceId is { } placeId)
    {
        // If the selected place id is no longer in the snapshot, control falls through to the
        // default overview header.
        var place = (_snapshot?.Places ?? Array.Empty<LauncherPlace>()).FirstOrDefault(p => p.Id == placeId);
        if (place is not null)
        {
            // A file-box place shows a fixed label. Other places show their path plus the item
            // count, or the path alone when truncated.
            var meta = place.IsFileBox
                ? "文件收纳盒"
                : _loadingDirectory
                    ? "正在读取…"
                    : _directoryTruncated
                        ? place.Path ?? string.Empty
                        : $"{place.Path} · {_rows.Count} 项";
            return (place.Name, meta);
        }
    }

    return ("文件总览", "常用位置、文件收纳盒与最近使用（只读路径，不移动原文件）");
}
    /// <summary>
    /// With an empty query, this flags the browse scroll offset for restoring. Otherwise it stores
    /// the viewport's current offset, or 0 without a viewport. It then clears the search source and
    /// the current-category scope.
    /// </summary>
    private void ResetSearchScope()
    {
        if (_queryWasEmpty)
        {
            _restoreBrowseOffset = true;
        }
        else
        {
            _browseOffset = ResultViewport?.VerticalOffset ?? 0;
        }

        _searchSource = null;
        SearchCurrentCategory.IsChecked = false;
    }
    /// <summary>
    /// Lists "all sources" (null key) first, then each source once, ignoring case and sorted by
    /// current culture. Distinct keeps the first spelling seen, so the sources "A", "a", "B" give
    /// All, A, B.
    /// </summary>
    private SourceOption UpdateSourceChoices(List<PanelRow> rows)
    {
        var choices = new List<SourceOption> { new(null, "全部来源") };
        choices.AddRange(rows
            .SelectMany(row => row.Sources)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(source => source, StringComparer.CurrentCultureIgnoreCase)
            .Select(source => new SourceOption(source, source)));

        // The requested key comes from browse or search state. If no choice matches it, it is
        // appended so the saved selection still shows.
        var requested = _queryWasEmpty ? _browseSource : _searchSource;
        var selected = choices.FirstOrDefault(option => string.Equals(option.Key, requested, StringComparison.OrdinalIgnoreCase));
        if (selected is null)
        {
            selected = new SourceOption(requested, requested ?? "全部来源");
            choices.Add(selected);
        }

        // The flag makes OnSourceFilterChanged ignore the changes made here; the finally block
        // clears it even if setting the control throws.
        _changingSourceFilter = true;
        try
        {
            // ItemsSource is replaced only when the option sequence differs under the option
            // type's equality, so an unchanged list is not rebound.
            if (SourceFilter.ItemsSource is not IEnumerable<SourceOption> current
                || !current.SequenceEqual(choices))
            {
                SourceFilter.ItemsSource = choices;
            }

            SourceFilter.SelectedIndex = choices.IndexOf(selected);
        }
        finally
        {
            _changingSourceFilter = false;
        }

        return selected;
    }
    /// <summary>
    /// Ignored while closed, dismissing or during programmatic updates. Otherwise the chosen key
    /// goes to browse or search state, and the rows are re-rendered with the selection kept.
    /// </summary>
    private void OnSourceFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_closed || _dismissing || _changingSourceFilter || SourceFilter.SelectedItem is not SourceOption option)
        {
            return;
        }

        if (_queryWasEmpty)
        {
            _browseSource = option.Key;
        }
        else
        {
            _searchSource = option.Key;
        }

        Render(_unfilteredRows, preserveSelection: true);
    }

    private void OnSearchScopeClick(object sender, RoutedEventArgs args)
    {
        Render(_unfilteredRows, preserveSelection: true);
    }

    private void OnNewGroupClick(object sender, RoutedEventArgs args)
    {
        BeginGroupEditing(entry: null);
    }

    private void OnCancelGroupClick(object sender, RoutedEventArgs args)
    {
        EndGroupEditing();
    }

    private void OnSaveGroupClick(object sender, RoutedEventArgs args)
    {
        SaveGroupEdit();
    }

    private void OnCancelDeleteGroupClick(object sender, RoutedEventArgs args)
    {
        CancelGroupDelete();
    }

    private void OnConfirmDeleteGroupClick(object sender, RoutedEventArgs args)
    {
        ConfirmGroupDelete();
    }

    private void OnRenameGroupClick(object sender, RoutedEventArgs args)
    {
        // Group ids are compared in "N" format (32 hex digits, no hyphens), the form _category
        // holds when a group is selected.
        if (_readGroups().FirstOrDefault(group => group.Id.ToString("N") == _category) is { } group)
        {
            BeginGroupEditing(null, group);
        }
    }

    private void OnDeleteGroupClick(object sender, RoutedEventArgs args)
    {
        if (_readGroups().FirstOrDefault(group => group.Id.ToString("N") == _category) is { } group)
        {
            BeginGroupDelete(group);
        }
    }

    /// <summary>
    /// Right-clicking a group chip opens a rename/delete menu. Nothing happens when grouping is
    /// unavailable, the chip has no key, or no group has that id.
    /// </summary>
    private void OnGroupNavRightClick(object sender, MouseButtonEventArgs args)
    {
        if (_closed
            || _dismissing
            || _saveOrganizer is null
            || sender is not FrameworkElement { DataContext: CategoryChip chip }
            || string.IsNullOrEmpty(chip.Key)
            || _readGroups().FirstOrDefault(candidate => candidate.Id.ToString("N") == chip.Key) is not { } group)
        {
            return;
        }

        // Closes any menu already tracked in _menu before this one opens.
        _menu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = "重命名分组" }; 
        // BeginInvoke lets the menu finish closing before the editor takes focus.
        rename.Click += (_, _) => Dispatcher.BeginInvoke(() => BeginGroupEditing(null, group)); 
        var delete = new MenuItem { Header = "删除分组" }; 
        delete.Click += (_, _) => Dispatcher.BeginInvoke(() => BeginGroupDelete(group)); 
        menu.Items.Add(rename);
        menu.Items.Add(delete);
        // Escape closes just this menu and is marked handled so the key goes no further.
        menu.PreviewKeyDown += (_, keyArgs) =>
        {
            if (keyArgs.Key != Key.Escape)
            {
                return;
            }

            menu.IsOpen = false;
            keyArgs.Handled = true;
        };
        // _menu is cleared only if it still refers to this menu, because a newer menu may have
        // replaced it.
        menu.Closed += (_, _) =>
        {
            if (ReferenceEquals(_menu, menu))
            {
                _menu = null;
            }

            // At ContextIdle, focus returns to whichever panel is open, or to the search box, if
            // the window is still foreground. Otherwise the panel closes as on deactivation.
            Dispatcher.BeginInvoke(() =>
            {
                if (_closed || _dismissing)
                {
                    return;
                }

                if (IsActive || DockNativeMethods.GetForegroundWindow() == _handle)
                {
                    if (GroupEditor.Visibility == Visibility.Visible)
                    {
                        GroupNameEditor.Focus();
                    }
                    else if (GroupDeleteConfirm.Visibility == Visibility.Visible)
                    {
                        ConfirmDeleteGroupButton.Focus();
                    }
                    else
                    {
                        SearchBox.Focus();
                    }
                }
                else
                {
                    CloseOnDeactivation();
                }
            }, DispatcherPriority.ContextIdle);
        };
        // Falls back to CategoriesList when the sender is not a UIElement.
        menu.PlacementTarget = sender as UIElement ?? CategoriesList;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        _menu = menu;
        menu.IsOpen = true;
        args.Handled = true;
    }

    /// <summary>
    /// Opens the editor to create a group, with an optional entry to add on save, or to rename
    /// existingGroup. Setting _editingGroupId is what sends SaveGroupEdit down the rename path.
    /// </summary>
    private void BeginGroupEditing(
        LauncherPanelEntry? entry,
        LauncherGroupState? existingGroup = null)
    {
        if (_closed || _dismissing || _saveOrganizer is null)
        {
            return;
        }

        // Hides any delete prompt without moving focus, so the editor and the delete confirmation
        // never show together.
        CancelGroupDelete(focusSearch: false);
        _pendingGroupMember = existingGroup is null ? entry : null;
        _editingGroupId = existingGroup?.Id;
        SaveGroupButton.Content = existingGroup is null ? "创建" : "保存";
        if (existingGroup is null)
        {
            GroupNameEditor.Clear();
        }
        else
        {
            GroupNameEditor.Text = existingGroup.Name;
            GroupNameEditor.SelectAll();
        }

        GroupEditor.Visibility = Visibility.Visible;
        GroupNameEditor.Focus();
    }

    private void EndGroupEditing(bool focusSearch = true)
    {
        _pendingGroupMember = null;
        _editingGroupId = null;
        GroupEditor.Visibility = Visibility.Collapsed;
        if (focusSearch)
        {
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// Rename path: TryRename validates the name, and on failure the rule message is shown and the
    /// editor stays open. On success the editor closes, the change is saved, and rows re-render
    /// without keeping the selection.
    /// </summary>
    private void SaveGroupEdit()
    {
        if (_saveOrganizer is null)
        {
            return;
        }

        if (_editingGroupId is { } groupId)
        {
            if (!LauncherGroupRules.TryRename(_readGroups(), groupId, GroupNameEditor.Text, out var renamed)
                || renamed is null)
            {
                SetStatusText("请输入 1–32 个字符。分组名称不能重复或使用「全部」「常用」「未分组」");
                GroupNameEditor.Focus();
                return;
            }

            EndGroupEditing();
            _saveOrganizer();
            Render(_unfilteredRows, preserveSelection: false);
            SetStatusText($"已重命名为「{renamed.Name}」");
            return;
        }

        // Create path: the same validation applies to new names.
        if (!LauncherGroupRules.TryCreate(_readGroups(), GroupNameEditor.Text, out var group)
            || group is null)
        {
            SetStatusText("请输入 1–32 个字符。分组名称不能重复或使用「全部」「常用」「未分组」");
            GroupNameEditor.Focus();
            return;
        }

        // The pending entry is cached only when TryAdd reports it was added to the new group.
        if (_pendingGroupMember is { } pending
            && LauncherGroupRules.TryAdd(group, DescribeMember(pending)))
        {
            RememberGroupEntry(pending);
        }

        EndGroupEditing();
        _saveOrganizer();
        // In browse mode the view switches to the Groups tab (remembered in preferences) and
        // selects the new group; during a search the rows just re-render.
        if (_queryWasEmpty)
        {
            _activeTab = LauncherMainTab.Groups;
            _preferences.LastTab = LauncherMainTab.Groups;
            SelectBrowse(PanelFilter.Groups, group: group.Id.ToString("N"));
        }
        else
        {
            Render(_unfilteredRows, preserveSelection: false);
        }

        SetStatusText($"已创建「{group.Name}」");
    }

    /// <summary>
    /// Closes the editor without moving focus, records which group is pending deletion, and focuses
    /// the confirm button.
    /// </summary>
    private void BeginGroupDelete(LauncherGroupState group)
    {
        if (_closed || _dismissing || _saveOrganizer is null)
        {
            return;
        }

        EndGroupEditing(focusSearch: false);
        _deletingGroupId = group.Id;
        GroupDeletePrompt.Text = $"删除分组「{group.Name}」？（仅移除分组，不影响原文件和应用）";
        GroupDeleteConfirm.Visibility = Visibility.Visible;
        ConfirmDeleteGroupButton.Focus();
    }

    private void CancelGroupDelete(bool focusSearch = true)
    {
        _deletingGroupId = null;
        GroupDeleteConfirm.Visibility = Visibility.Collapsed;
        if (focusSearch)
        {
            SearchBox.Focus();
        }
    }

    /// <summary>
    /// With no organizer or no pending id, or when TryDelete fails, this only hides the prompt.
    /// </summary>
    private void ConfirmGroupDelete()
    {
        if (_saveOrganizer is null || _deletingGroupId is not { } groupId)
        {
            CancelGroupDelete();
            return;
        }

        var states = _readGroups();
        if (!LauncherGroupRules.TryDelete(states, groupId, out var deleted) || deleted is null)
        {
            CancelGroupDelete();
            return;
        }

        // Collects member keys from every group in the list read before deletion, then removes
        // cached entries for the deleted group's members that are not among those keys.
        var retained = states.SelectMany(group => group.Members).Select(member => member.Key)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var removed in deleted.Members.Where(member => !retained.Contains(member.Key)))
        {
            _groupEntries.Remove(removed.Key);
        }

        _deletingGroupId = null;
        GroupDeleteConfirm.Visibility = Visibility.Collapsed;
        // If the deleted group was the selected category, the selection is cleared and
        // EnsureGroupSelected chooses a replacement before rendering.
        if (_category == deleted.Id.ToString("N"))
        {
            _category = null;
            EnsureGroupSelected();
        }

        _saveOrganizer();
        Render(_unfilteredRows, preserveSelection: true);
        SetStatusText($"已删除分组「{deleted.Name}」");
        SearchBox.Focus();
    }

    /// <summary>
    /// Adds an "add to group" submenu with one checkable item per group. An item is checked and
    /// disabled when the row's key is already in that group, compared ordinally. A final item opens
    /// the editor with this row as the pending member. A remove item is added only when the
    /// selected group holds the row.
    /// </summary>
    private void AddOrganizerMenu(ContextMenu menu, PanelRow row)
    {
        if (_saveOrganizer is null)
        {
            return;
        }

        var groups = _readGroups();
        var member = DescribeMember(row.Entry);
        var contextMenuItem = new MenuItem { Header = "加入面板分组" };
        foreach (var group in groups)
        {
            var alreadyMember = group.Members.Any(candidate =>
                string.Equals(candidate.Key, member.Key, StringComparison.Ordinal));
            var groupItem = new MenuItem
            {
                Header = group.Name,
                IsEnabled = !alreadyMember,
                IsChecked = alreadyMember,
                IsCheckable = true,
                StaysOpenOnClick = false
            };
            groupItem.Click += (_, _) =>
            {
                // The entry is cached only on a successful add. Saving and rendering happen either
                // way.
                if (LauncherGroupRules.TryAdd(group, member))
                {
                    RememberGroupEntry(row.Entry);
                }

                _saveOrganizer();
                Render(_unfilteredRows, preserveSelection: true);
                SetStatusText(alreadyMember ? $"已在「{group.Name}」中" : $"已加入「{group.Name}」");
            };
            contextMenuItem.Items.Add(groupItem);
        }

        var create = new MenuItem { Header = "新建分组…" };
        create.Click += (_, _) => BeginGroupEditing(row.Entry);
        contextMenuItem.Items.Add(create);
        menu.Items.Add(contextMenuItem);

        var current = groups.FirstOrDefault(group => group.Id.ToString("N") == _category);
        var matchedMember = current?.Members.FirstOrDefault(candidate =>
            string.Equals(candidate.Key, member.Key, StringComparison.Ordinal));
        if (current is null || matchedMember is null)
        {
            return;
        }

        var remove = new MenuItem { Header = "移出当前面板分组" };
        remove.Click += (_, _) =>
        {
            // Stops without saving if LauncherGroupRules.Remove reports nothing was removed.
            if (!LauncherGroupRules.Remove(current, matchedMember.Key))
            {
                return;
            }

            // After removal, the cached entry is dropped once the current group no longer holds
            // the key.
            if (current.Members.All(group => group.Key != member.Key))
            {
                _groupEntries.Remove(member.Key);
            }

            _saveOrganizer();
            Render(_unfilteredRows, preserveSelection: true);
            SetStatusText($"已移出「{current.Name}」");
        };
        menu.Items.Add(remove);
    }
    /// <summary>
    /// A pinned entry is stored with a copy of its pin and no path. Other entries store their local
    /// path, or the candidate path when it is a shell entry, or else no path.
    /// </summary>
    private static LauncherGroupMember DescribeMember(LauncherPanelEntry entry)
    {
        var path = entry.Pinned is not null
            ? null
            : LocalPath(entry)
              ?? (FileMappingService.IsShellEntry(entry.Candidate.Path) ? entry.Candidate.Path : null);
        return new LauncherGroupMember(
            entry.Key,
            path,
            entry.Candidate.DisplayName,
            entry.Pinned is null ? null : DockPinRules.Copy(entry.Pinned));
    }
    private void RememberGroupEntry(LauncherPanelEntry entry)
    {
        // Overwrites any earlier cached entry with the same key, relabelling its source and
        // marking it as a saved fallback.
        _groupEntries[entry.Key] = entry with { Source = "已保存入口", IsSavedFallback = true };
    }
    /// <summary>
    /// Returns the snapshot unchanged when the cache is empty. Otherwise cached entries are
    /// appended after the snapshot's entries, with no removal of keys that already appear.
    /// </summary>
    private LauncherPanelSnapshot IncludeGroupEntries(LauncherPanelSnapshot snapshot)
    {
        return _groupEntries.Count == 0
            ? snapshot
            : snapshot with { Entries = snapshot.Entries.Concat(_groupEntries.Values).ToArray() };
    }
}
