using System.IO;
using System.Windows;
using NorroTia.App.Services;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow
{
    /// <summary>
    /// Runs the current query. The snapshot's rows render at once, so Enter always has a current
    /// result; when Everything is on, its matches join them once they arrive. A search started by
    /// typing selects the first row, any other keeps the selection that is still shown.
    /// </summary>
    private Task SearchAsync(bool fromKeyboard = true)
    {
        if (_closed || _dismissing || _snapshot is null) return Task.CompletedTask;
        _debounce.Stop();
        CancelSearch();
        var version = _searchVersion;
        var query = SearchBox.Text.Trim();
        RememberSavedGroupMembers();
        RenderSearchRows(query, version, preserveSelection: !fromKeyboard);
        if (query.Length == 0 || !_snapshot.EverythingEnabled || _everything is null)
        {
            _searchRowsReady = Task.CompletedTask;
            return _searchRowsReady;
        }

        var cancellation = new CancellationTokenSource();
        _searchCancellation = cancellation;
        _searchRowsReady = SearchEverythingAsync(query, version, cancellation);
        return _searchRowsReady;
    }

    private async Task SearchEverythingAsync(string query, int version, CancellationTokenSource cancellation)
    {
        // The token is taken before the first await, because CancelSearch disposes the source.
        var token = cancellation.Token;
        try
        {
            var result = await _everything!.SearchAsync(query, token);
            if (!IsCurrent(version, token) || !result.Available) return;
            var found = result.Candidates.Select(candidate => new LauncherPanelEntry(candidate, "Everything")).ToArray();
            var supplemental = await Task.Run(() => LauncherSupplementalNormalizer.Normalize(found), token);
            if (!IsCurrent(version, token)) return;
            _supplemental = supplemental;
            RenderSearchRows(query, version, preserveSelection: true);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Browsing builds every kind, so a tab switch can re-render without a rebuild; a query keeps
    /// its filter.
    /// </summary>
    private void RenderSearchRows(string query, int version, bool preserveSelection)
    {
        var rows = BuildRows(
            IncludeGroupEntries(_snapshot!),
            _supplemental,
            query,
            query.Length == 0 ? PanelFilter.All : _filter,
            _preferences.ShowRecentFiles,
            _preferences.FavoriteMode,
            _preferences.FavoriteKeys.ToHashSet(StringComparer.Ordinal),
            _saveOrganizer is not null,
            _preferences.OpenCounts);
        _renderedSearchVersion = version;
        Render(rows, preserveSelection);
    }

    /// <summary>
    /// Saved group members that this panel has not seen yet come back from their stored pin or
    /// path as saved fallbacks, so a group still lists them when the snapshot has no such entry.
    /// </summary>
    private void RememberSavedGroupMembers()
    {
        foreach (var member in _readGroups().SelectMany(group => group.Members))
        {
            if (_groupEntries.ContainsKey(member.Key)) continue;
            var target = member.FallbackPin is { } pin ? pin.ExecutablePath ?? pin.TargetPath : member.FallbackPath;
            if (string.IsNullOrWhiteSpace(target)) continue;
            var kind = member.FallbackPin is not null ? TopBarSearchItemKind.App : LauncherFileCatalog.ClassifyPath(target);
            var name = member.FallbackName ?? member.FallbackPin?.DisplayName ?? Path.GetFileName(Path.TrimEndingDirectorySeparator(target));
            RememberGroupEntry(new LauncherPanelEntry(
                new TopBarSearchCandidate(kind, name, Path.GetFileName(Path.TrimEndingDirectorySeparator(target)), target),
                string.Empty,
                member.FallbackPin));
        }
    }

    /// <summary>
    /// Narrows the built rows to what the view shows. Browsing follows the tab and its category,
    /// file mode or group; a search keeps its filter, and with 仅当前分类 also the browse selection.
    /// The source choice applies last. Returns the name of the group on view, or null.
    /// </summary>
    private string? ApplyOrganizerFilters(List<PanelRow> rows)
    {
        var groups = _readGroups();
        if (_activeTab == LauncherMainTab.Groups) EnsureGroupSelected();
        if (_queryWasEmpty) UpdateBrowseNavigation(rows, groups);
        var group = _activeTab == LauncherMainTab.Groups
            ? groups.FirstOrDefault(candidate => candidate.Id.ToString("N") == _category)
            : null;
        IEnumerable<PanelRow> shown = rows;
        if (_queryWasEmpty || SearchCurrentCategory.IsChecked == true)
        {
            shown = _activeTab switch
            {
                LauncherMainTab.Apps => rows.Where(row => row.Entry.Candidate.Kind == TopBarSearchItemKind.App
                    && (_purpose is null || PurposeOf(row) == _purpose)),
                LauncherMainTab.Files when _queryWasEmpty => ApplyFilesFilter(rows),
                LauncherMainTab.Files => rows.Where(row => row.Entry.Candidate.Kind != TopBarSearchItemKind.App
                    && (_fileMode != FileBrowseMode.FileType || row.FileCategory == _selectedFileType)),
                _ => group is null ? [] : GroupRows(rows, group)
            };
        }
        else if (_filter == PanelFilter.Groups)
        {
            shown = rows.Where(row => groups.Any(candidate => candidate.Members.Any(member => row.Keys.Contains(member.Key))));
        }

        var list = shown.ToList();
        if (UpdateSourceChoices(list).Key is { } source)
        {
            list = list.Where(row => row.Sources.Contains(source, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        _rows = list;
        return group?.Name;
    }

    /// <summary>A group's rows in the order its members were added.</summary>
    private static IEnumerable<PanelRow> GroupRows(List<PanelRow> rows, LauncherGroupState group) =>
        group.Members
            .Select(member => rows.FirstOrDefault(row => row.Keys.Contains(member.Key)))
            .OfType<PanelRow>()
            .Distinct();

    /// <summary>
    /// Pins to or unpins from the dock through the App, then reloads the snapshot so the row's
    /// dock state follows, and shows the App's message.
    /// </summary>
    private async Task ChangeDockPinAsync(LauncherPanelEntry entry, bool pin)
    {
        var change = pin ? _pinToDock : _unpinFromDock;
        if (_closed || _dismissing || _pinningTarget || change is null) return;
        _pinningTarget = true;
        try
        {
            var message = change(entry);
            var snapshot = await _loadSnapshot();
            if (_closed || _dismissing) return;
            _snapshot = snapshot;
            await SearchAsync(false);
            if (!_closed) SetStatusText(message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (!_closed) SetStatusText("暂时无法更改 Dock 固定");
        }
        finally
        {
            _pinningTarget = false;
        }
    }
}
