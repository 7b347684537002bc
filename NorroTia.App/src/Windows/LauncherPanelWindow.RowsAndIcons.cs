/*
 * Turns launcher snapshot entries into merged, filtered rows and shows them in the results list,
 * loading their icons in the background. BuildRows groups favorites, catalogue entries, recents
 * and supplemental entries by launch identity. It picks one primary entry per group and fills its
 * gaps from the other members, then sorts the rows for browsing or ranks them by search query.
 * Render refreshes favorite state, applies organizer filters, reuses cached icons and starts
 * loading for uncached rows near the top. Every icon load checks _iconViewVersion, which each
 * Render with uncached top rows increments, so loads started for an older view stop early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;
using Microsoft.Win32;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{
    private static List<PanelRow> BuildRows(LauncherPanelSnapshot snapshot, IReadOnlyList<LauncherPanelEntry> supplemental, string query, PanelFilter filter, bool includeRecent, LauncherFavoriteMode favoriteMode, IReadOnlySet<string> independentFavorites, bool canManageGroups, IReadOnlyDictionary<string, int>? openCounts = null)
    {
        var favoriteKeys = snapshot.Favorites.Select(entry => entry.Key).ToHashSet(StringComparer.Ordinal);
        // Favorite keys are compared ordinally, but pin identity keys ignore case, so a dock pin
        // matches regardless of path casing.
        var dockKeys = snapshot.Favorites.Where(entry => entry.Pinned is not null).Select(entry => DockPinRules.IdentityKey(entry.Pinned!)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var recents = includeRecent ? snapshot.RecentEntries ?? [] : [];
        var rows = LauncherIdentityRules.Group(snapshot.Favorites.Concat(snapshot.Entries).Concat(recents).Concat(supplemental), IdentityOf).Select(group =>
        {
            // The primary is chosen in this order: a non-fallback pinned entry, then a
            // non-fallback entry whose Source is not that fixed label, then any non-fallback
            // entry, then the first. For example, in a group of [saved fallback, start-menu
            // entry], the start-menu entry becomes primary.
            var primaryPreferred = group.FirstOrDefault(entry => !entry.IsSavedFallback && entry.Pinned is not null);
            var primary = primaryPreferred ?? group.FirstOrDefault(entry => !entry.IsSavedFallback && entry.Source != "最近使用") ?? group.FirstOrDefault(entry => !entry.IsSavedFallback) ?? group[0];
            // The primary is a fallback only when every member is one, so the whole group is used
            // then; otherwise fallbacks add no Source labels.
            var metadataEntries = primary.IsSavedFallback ? group : group.Where(entry => !entry.IsSavedFallback);
            var groupMapping = group.Select(entry => entry.StartMenuFolder).FirstOrDefault(name => !string.IsNullOrEmpty(name));
            // Max over only the non-null times yields null for a group without any access time.
            var lastAccessed = group.Select(entry => entry.LastAccessedLocal).Where(time => time.HasValue).Max();
            var size = group.Select(entry => entry.FileSizeBytes).FirstOrDefault(size => size.HasValue);
            var entry = primary;
            // Record copies fill in the access time and size the primary lacks from other members,
            // leaving the snapshot entries unchanged.
            if (lastAccessed.HasValue && !entry.LastAccessedLocal.HasValue) entry = entry with { LastAccessedLocal = lastAccessed };
            if (size.HasValue && !entry.FileSizeBytes.HasValue) entry = entry with { FileSizeBytes = size };
            var displayName = LauncherIdentityRules.PreferDisplayName(entry.Candidate.DisplayName, entry.Pinned?.ExecutablePath, group.Where(item => item.IconSource is not null).Select(item => item.Candidate.DisplayName));
            if (!string.Equals(displayName, entry.Candidate.DisplayName, StringComparison.Ordinal))
                entry = entry with { Candidate = entry.Candidate with { DisplayName = displayName } };
            // An icon path is borrowed from another member only when the primary has no icon
            // source, pinned icon file or AppUserModelId of its own, because those would otherwise
            // decide the icon in ExtractIcon.
            if (entry.IconSource is null && string.IsNullOrWhiteSpace(entry.Pinned?.IconFile) && string.IsNullOrWhiteSpace(entry.Pinned?.AppUserModelId) &&
                group.Select(item => item.IconSource).FirstOrDefault(path => !string.IsNullOrEmpty(path)) is { } icon)
                entry = entry with { IconSource = icon };
            // A row counts as dock-stored if any member matches a favorite, either by entry key or
            // by pin identity.
            var dockStored = group.Any(item => favoriteKeys.Contains(item.Key) || item.Pinned is { } pin && dockKeys.Contains(DockPinRules.IdentityKey(pin)));
            // The primary key comes first, and duplicates are dropped ordinally.
            var allKeys = group.Select(item => item.Key).Prepend(primary.Key).Distinct(StringComparer.Ordinal).ToArray();
            var active = favoriteMode switch
            {
                LauncherFavoriteMode.Unified => dockStored,
                LauncherFavoriteMode.Independent => allKeys.Any(independentFavorites.Contains),
                _ => false
            };
            var starUsesOpenPanel = favoriteMode == LauncherFavoriteMode.Independent && canManageGroups;
            var sources = metadataEntries.Select(item => item.Source).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return new PanelRow(entry, active, dockStored, sources, groupMapping, allKeys, starUsesOpenPanel, canManageGroups);
        }).Where(row => MatchesFilter(row.Entry, filter)).ToArray();
        // With no query, favorites come first. Favorites all sort by the empty string, so the
        // stable ordering keeps their grouping order, and the other rows sort by name.
        if (query.Length == 0) return rows.OrderByDescending(row => row.IsFavorite).ThenBy(row => row.IsFavorite ? string.Empty : row.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Several rows can share one candidate, so search ranks the distinct candidates and then
        // expands each back to all its rows; int.MaxValue means no result is cut off.
        var byCandidate = rows.ToLookup(row => row.Entry.Candidate);
        return TopBarSearchRules.Search(byCandidate.Select(group => group.Key), query, int.MaxValue, openCounts).SelectMany(candidate => byCandidate[candidate]).ToList();
    }
    internal static LauncherIdentityInput IdentityOf(LauncherPanelEntry entry) => new(entry.Pinned?.ExecutablePath, entry.Pinned?.AppUserModelId, entry.Pinned?.TargetPath, entry.Candidate.Path, entry.Pinned?.Arguments, entry.Candidate.DisplayName);
    /// <summary>
    /// All and Groups keep every entry, Apps keeps App kinds, and any other filter, such as Files,
    /// keeps everything that is not an App.
    /// </summary>
    private static bool MatchesFilter(LauncherPanelEntry entry, PanelFilter filter)
        => filter == PanelFilter.All || filter == PanelFilter.Groups || (entry.Candidate.Kind == TopBarSearchItemKind.App) == (filter == PanelFilter.Apps);
    private static PanelFilter FilterForTab(LauncherMainTab tab) => tab switch
    {
        LauncherMainTab.Apps => PanelFilter.Apps,
        LauncherMainTab.Files => PanelFilter.Files,
        _ => PanelFilter.All
    };
    private void Render(List<PanelRow> rows, bool preserveSelection = false)
    {
        // The previously selected entry is remembered only when the caller asks to keep the
        // selection.
        var previous = preserveSelection ? (ResultsList.SelectedItem as PanelRow)?.Entry : null;
        var organizing = _saveOrganizer is not null;
        foreach (var row in rows) row.RefreshFavorite(_preferences, organizing);
        foreach (var row in _directoryRows) row.RefreshFavorite(_preferences, organizing);
        // _unfilteredRows keeps the rows from before the organizer filters narrow them.
        _unfilteredRows = rows;
        ComputeEffectiveAppCategories(rows);
        var contextName = ApplyOrganizerFilters(rows);
        var offset = preserveSelection ? ResultViewport?.VerticalOffset ?? 0 : 0;
        // When returning to an empty query, the saved browse offset is restored once and the flag
        // is cleared.
        if (_queryWasEmpty && _restoreBrowseOffset) { offset = _browseOffset; _restoreBrowseOffset = false; }
        var items = BuildDisplayItems();
        _rows = items.OfType<PanelRow>().ToList();
        var missingInitial = new List<PanelRow>();
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            // Only uncached rows among the first 36 displayed are loaded right away; later rows
            // wait for QueueVisibleIcons.
            if (LauncherIconCache.TryGet(IconIdentity(row.Entry), out var icon)) row.Icon = icon;
            else if (index < 36) missingInitial.Add(row);
        }
        UpdateResultsLayoutMode();
        ResultsList.ItemsSource = items;
        // In search mode the first row is the fallback selection; in browse mode only the
        // previously selected entry is reselected, otherwise nothing is selected.
        var selected = !_queryWasEmpty
            ? (previous is null ? null : _rows.FirstOrDefault(row => row.Entry.Key == previous.Key)) ?? _rows.FirstOrDefault()
            : previous is null ? null : _rows.FirstOrDefault(row => row.Entry.Key == previous.Key);
        ResultsList.Tag = selected is not null;
        ResultsList.SelectedItem = selected;
        UpdateContextHeader(contextName);
        EmptyHint.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyHint.Text = ResolveEmptyHint();
        SetStatusText(ResolveStatusText());
        // Incrementing the version makes loads from earlier renders stop at their next check.
        if (missingInitial.Count > 0) _ = LoadIconsAsync(missingInitial, ++_iconViewVersion);
        // This runs at Loaded priority after layout, and it skips the step if the window closed or
        // a newer render replaced ItemsSource. Visible icons are queued only when the list is
        // scrolled or nothing was queued above, because the initial load already covers the top
        // rows.
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed || !ReferenceEquals(ResultsList.ItemsSource, items)) return;
            ResultViewport?.ScrollToVerticalOffset(offset);
            if (offset > 0 || missingInitial.Count == 0) QueueVisibleIcons();
        }, DispatcherPriority.Loaded);
    }
    private void UpdateResultsLayoutMode()
    {
        var list = IsListViewActive();
        ResultsList.ItemTemplate = (DataTemplate)Resources[list ? "ListItemTemplate" : "TileItemTemplate"];
        if (FindGrid(ResultsList) is { } grid && grid.IsListMode != list) grid.IsListMode = list;
    }
    private async Task LoadIconsAsync(List<PanelRow> rows, int version)
    {
        var missing = new List<(string key, LauncherPanelEntry entry, string name)>();
        // Rows sharing an icon key request one extraction; ApplyIcon later assigns the result to
        // every row with that key.
        var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // A closed or dismissing window, or a newer version, abandons the whole batch.
            if (_closed || _dismissing || version != _iconViewVersion) return;
            var iconKey = IconIdentity(row.Entry);
            if (LauncherIconCache.TryGet(iconKey, out var cached))
            {
                if (row.Icon is null) row.Icon = cached;
            }
            else if (attempted.Add(iconKey))
            {
                missing.Add((iconKey, row.Entry, row.Name));
            }
        }
        if (missing.Count == 0) return;
        var loads = missing.Select(item => LoadSingleIconAsync(item.key, item.entry, item.name, version)).ToArray();
        // Cancellation from the window lifetime is expected on close and is ignored.
        try { await Task.WhenAll(loads); }
        catch (OperationCanceledException) { }
    }
    private async Task LoadSingleIconAsync(string iconKey, LauncherPanelEntry entry, string name, int version)
    {
        if (_closed || _dismissing || version != _iconViewVersion) return;
        try
        {
            var load = LauncherIconCache.GetOrLoadAsync(iconKey, () => ExtractIconGuardedAsync(entry, iconKey, name, _lifetime.Token));
            // This waits at most 900 ms, or until the lifetime token cancels; WaitAsync throws
            // TimeoutException on expiry.
            var completed = await load.WaitAsync(TimeSpan.FromMilliseconds(900), _lifetime.Token);
            if (!_closed && completed is not null) ApplyIcon(iconKey, completed);
        }
        catch (TimeoutException)
        {
            // After a timeout, the cache is asked again with a factory that only yields null, so
            // no new extraction starts here. The continuation runs on the thread pool, so a
            // resolved icon is applied back on the dispatcher.
            _ = LauncherIconCache.GetOrLoadAsync(iconKey, () => Task.FromResult<ImageSource?>(null))
                .ContinueWith(completed =>
                {
                    var resolved = completed.IsCompletedSuccessfully ? completed.Result : null;
                    if (resolved is not null && !_closed)
                        Dispatcher.BeginInvoke(() => ApplyIcon(iconKey, resolved));
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
        catch (OperationCanceledException) { }
    }
    internal static async Task<ImageSource?> ExtractIconGuardedAsync(LauncherPanelEntry entry, string iconKey, string name, CancellationToken token)
    {
        // If the gate cannot be entered within 900 ms, null is returned before the try, so Release
        // runs only after a successful wait.
        if (!await IconGate.WaitAsync(TimeSpan.FromMilliseconds(900), token).ConfigureAwait(false)) return null;
        try
        {
            if (token.IsCancellationRequested) return null;
            return await Task.Run(() =>
            {
                // Expected shell, file and COM errors produce a null icon instead of a fault;
                // other exceptions still propagate.
                try { return ExtractIcon(entry, iconKey, name); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or COMException) { return null; }
            }, token).ConfigureAwait(false);
        }
        finally { IconGate.Release(); }
    }
    private void ApplyIcon(string iconKey, ImageSource icon)
    {
        if (_closed || icon is null) return;
        foreach (var row in _rows)
            if (string.Equals(IconIdentity(row.Entry), iconKey, StringComparison.OrdinalIgnoreCase)) row.Icon = icon;
    }
    private static ImageSource? ExtractIcon(LauncherPanelEntry entry, string iconKey, string name)
    {
        // Source precedence: a pin with an icon file or AppUserModelId goes to the dock resolver.
        // Otherwise an IconSource path goes through the shell, falling back to the pin or the
        // candidate path. Without an IconSource, the pin or the candidate path is used.
        var icon = entry.Pinned is { } pin && (!string.IsNullOrWhiteSpace(pin.IconFile) || !string.IsNullOrWhiteSpace(pin.AppUserModelId))
            ? DockAppResolver.Resolve(new DockItem(iconKey, name, pin, null)).Icon
            : !string.IsNullOrWhiteSpace(entry.IconSource)
                ? ShellIconProvider.GetIcon(entry.IconSource) ?? (entry.Pinned is { } pinned ? DockAppResolver.Resolve(new DockItem(iconKey, name, pinned, null)).Icon : ShellIconProvider.GetIcon(entry.Candidate.Path))
                : entry.Pinned is { } storedPin ? DockAppResolver.Resolve(new DockItem(iconKey, name, storedPin, null)).Icon : ShellIconProvider.GetIcon(entry.Candidate.Path);
        // The icon is created on a pool thread, so it is frozen to let the UI thread use it.
        if (icon is not null && !icon.IsFrozen && icon.CanFreeze) icon.Freeze();
        return icon;
    }
    /// <summary>
    /// The NUL separators keep adjacent parts from running together when one of them is empty.
    /// </summary>
    private static string IconIdentity(LauncherPanelEntry entry) => (entry.IconSource ?? entry.Candidate.Path) + "\0" + entry.Pinned?.AppUserModelId + "\0" + entry.Pinned?.IconFile;
    private void UpdateFilters()
    {
        // Navigation and the header bar show only while browsing with an empty query.
        BrowseNavigation.Visibility = _queryWasEmpty ? Visibility.Visible : Visibility.Collapsed;
        ContentHeaderBar.Visibility = _queryWasEmpty ? Visibility.Visible : Visibility.Collapsed;
        UpdateMainTabButtons();
    }
    private void SelectSearchFilter(PanelFilter filter)
    {
        _filter = filter;
        UpdateFilters();
        // Stopping the debounce timer keeps a pending keystroke search from repeating the
        // immediate search below.
        _debounce.Stop();
        SearchAsync(false);
    }
    private void OnCloseClick(object sender, RoutedEventArgs args) => Dismiss(true);
}
