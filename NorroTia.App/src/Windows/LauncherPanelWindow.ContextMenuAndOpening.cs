/*
 * Builds the right-click menu for a launcher row and carries row activation through a queued,
 * guarded open. OpenMenu picks its items from what the entry resolves to and from which optional
 * callbacks are set; most items lead into QueueOpen, DrillIntoDirectoryAsync, the clipboard
 * helpers or the file-box sender. QueueOpen posts OpenAsync to the dispatcher, and OpenAsync uses
 * _openingTarget to drop overlapping opens. It probes the target on a background thread behind a
 * gate and checks the search version again before launching, so stale keyboard activations are
 * discarded. Menu closing and panel deactivation both defer to CloseOnDeactivation at ContextIdle
 * priority so focus can settle first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{
    private void OpenMenu(PanelRow row)
    {
        if (_closed || _dismissing) return;
        // Closes any menu still open so only one is shown; SetCurrentValue changes the value
        // without replacing a binding on IsOpen.
        _menu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        ContextMenu menu = new();
        if (CanDrillDown(row.Entry))
        {
            MenuItem expand = new(); expand.Header = "在面板内展开";
            // The null-forgiving operator holds because CanDrillDown only returns true when
            // LocalPath gave a non-empty path.
            expand.Click += (_, _) => _ = DrillIntoDirectoryAsync(LocalPath(row.Entry)!, row.Name);
            menu.Items.Add(expand);
            MenuItem open = new(); open.Header = "在资源管理器中打开";
            open.Click += (_, _) => QueueOpen(row.Entry, false);
            menu.Items.Add(open);
        }
        else
        {
            MenuItem open = new(); open.Header = "打开";
            open.Click += (_, _) => QueueOpen(row.Entry, false);
            menu.Items.Add(open);
        }
        string? local = LocalPath(row.Entry);
        if (local is not null)
        {
            MenuItem locate = new(); locate.Header = "打开所在位置";
            locate.Click += (_, _) => QueueOpen(row.Entry, true);
            menu.Items.Add(locate);
            // Copy-file is offered only if the path exists right now, while copy-path below is
            // offered even for a missing target.
            if (File.Exists(local) || Directory.Exists(local))
            {
                MenuItem copyFile = new() { Header = "复制文件", InputGestureText = "Ctrl+C" };
                copyFile.Click += (_, _) => CopyRowFileToClipboard(row);
                menu.Items.Add(copyFile);
            }
            MenuItem copyPath = new() { Header = "复制路径" };
            copyPath.Click += (_, _) => CopyTextToClipboard(local, "已复制路径：" + row.Name);
            menu.Items.Add(copyPath);
            // Pinning a folder needs an existing directory and a save callback;
            // TogglePinnedFolderAsync is started without awaiting.
            if (Directory.Exists(local) && _saveOrganizer is not null)
            {
                bool isPinned = _preferences.IsFolderPinned(local);
                MenuItem pin = new();
                pin.Header = isPinned ? "从常用位置移除" : "固定到常用位置";
                pin.Click += (_, _) => TogglePinnedFolderAsync(local, false);
                menu.Items.Add(pin);
            }
        }
        if (_preferences.FavoriteMode == LauncherFavoriteMode.Independent && _saveOrganizer is not null)
        {
            MenuItem favorite = new()
            {
                Header = row.IsFavorite ? "移出常用" : "加入常用"
            };
            favorite.Click += (_, _) => ToggleIndependentFavorite(row);
            menu.Items.Add(favorite);
        }
        // A docked row needs either callback, an undocked row needs the pin callback; the entry
        // must also have a pinned record or a local path.
        if (row.IsDockPinned
                ? _unpinFromDock is not null || _pinToDock is not null
                : _pinToDock is not null)
        {
            if (row.Entry.Pinned is not null || LocalPath(row.Entry) is not null)
            {
                // If the row is docked but no unpin callback exists, the else branch shows a
                // disabled, checked pin item that only reports the docked state.
                if (row.IsDockPinned && _unpinFromDock is not null)
                {
                    MenuItem unpin = new();
                    unpin.Header = "从 Dock 取消固定";
                    unpin.Click += async (_, _) => await ChangeDockPinAsync(row.Entry, false);
                    menu.Items.Add(unpin);
                }
                else
                {
                    MenuItem pin = new();
                    pin.Header = "固定到 Dock"; pin.IsEnabled = !row.IsDockPinned; pin.IsChecked = row.IsDockPinned;
                    pin.Click += async (_, _) => await ChangeDockPinAsync(row.Entry, true);
                    menu.Items.Add(pin);
                }
            }
        }
        AddOrganizerMenu(menu, row);
        AddPurposeMenu(menu, row);
        if (SendPath(row.Entry) is { } sendPath)
        {
            IReadOnlyList<(Guid Id, string Name)> boxes = _readFileBoxes();
            MenuItem send = new(); send.Header = "发送到文件收纳盒";
            // An empty box list yields a single disabled placeholder, so the submenu is never
            // empty.
            if (boxes.Count == 0) send.Items.Add(new MenuItem { Header = "尚无文件收纳盒", IsEnabled = false });
            for (int i = 0; i < boxes.Count; i++)
            {
                (Guid id, string name) = boxes[i];
                MenuItem item = new(); item.Header = name;
                item.Click += async (_, _) =>
                {
                    // Only IO, access and invalid-operation failures become a status message;
                    // other exceptions are not caught here, and _closed guards status writes after
                    // the panel is gone.
                    try { string message = await _sendToFileBox(id, sendPath); if (!_closed) SetStatusText(message); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
                    { if (!_closed) SetStatusText("暂时无法发送到文件收纳盒"); }
                };
                send.Items.Add(item);
            }
            menu.Items.Add(send);
        }
        menu.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape) return;
            // Marked handled so Escape closes only the menu and does not reach the panel's own key
            // handling.
            menu.IsOpen = false; args.Handled = true;
        };
        menu.Closed += (_, _) =>
        {
            // Another OpenMenu call may already have stored a newer menu, so the field is cleared
            // only if it still points at this one.
            if (ReferenceEquals(_menu, menu)) _menu = null;
            // Deferred so activation settles; CloseOnDeactivation refuses to close while _menu is
            // open, so a deactivation during the menu is handled here instead.
            Dispatcher.BeginInvoke(() =>
            {
                if (_closed || _dismissing) return;
                if (IsActive || DockNativeMethods.GetForegroundWindow() == _handle)
                {
                    if (GroupEditor.Visibility == Visibility.Visible) GroupNameEditor.Focus(); else SearchBox.Focus();
                }
                else CloseOnDeactivation();
            }, DispatcherPriority.ContextIdle);
        };
        ResultsList.ScrollIntoView(row);
        // ScrollIntoView lets the row container be generated; if ContainerFromItem still gives
        // null, the menu anchors to the list itself.
        menu.PlacementTarget = ResultsList.ItemContainerGenerator.ContainerFromItem(row) as UIElement ?? ResultsList;
        menu.Placement = PlacementMode.Bottom;
        _menu = menu;
        menu.IsOpen = true;
    }

    private static string? LocalPath(LauncherPanelEntry entry)
    {
        // Preference order is TargetPath, then ExecutablePath, then the candidate path.
        string? path = entry.Pinned?.TargetPath
            ?? entry.Pinned?.ExecutablePath ?? entry.Candidate.Path;
        // Blank paths, shell entries and relative paths give null; for example "C:\Tools\a.exe"
        // passes, "a.exe" does not.
        if (string.IsNullOrWhiteSpace(path) || FileMappingService.IsShellEntry(path)
                || !Path.IsPathFullyQualified(path)) return null;
        return path;
    }

    private static bool CanDrillDown(LauncherPanelEntry entry)
    {
        if (entry.Candidate.Kind == TopBarSearchItemKind.Folder
                && LocalPath(entry) is { Length: > 0 } path)
        {
            // UNC paths such as "\\server\share" are never drilled into, only opened.
            return !path.StartsWith(@"\\", StringComparison.Ordinal);
        }
        return false;
    }

    private static string? SendPath(LauncherPanelEntry entry)
    {
        string? path = LocalPath(entry);
        DockPinnedApp? pinned = entry.Pinned;
        // Unpinned entries and pinned entries with a TargetPath send their local path unchanged.
        if (path is null || pinned is null || pinned.TargetPath is not null) return path;
        if (Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase)) return path;
        // A pinned executable launched with an app id or arguments is not sendable, because the
        // bare path would drop them.
        if (!string.IsNullOrWhiteSpace(pinned.AppUserModelId) ||
            !string.IsNullOrWhiteSpace(pinned.Arguments)) return null;
        string? directory = Path.GetDirectoryName(path);
        // Separators are trimmed before comparing: exe "C:\App\x.exe" with working folder
        // "C:\App\" matches and is sent, while "D:\Data" returns null.
        if (!string.IsNullOrWhiteSpace(pinned.WorkingDirectory) &&
            !string.Equals(
                pinned.WorkingDirectory.TrimEnd('\\', '/'),
                directory?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        { return null; }
        return path;
    }

    private void ActivateEntry(LauncherPanelEntry entry, bool locate, int? searchVersion = null)
    {
        // Drill-down replaces opening only for a plain activation on the Files tab while the query
        // is empty.
        if (!locate && _queryWasEmpty && _activeTab == LauncherMainTab.Files
                && CanDrillDown(entry))
        {
            _ = DrillIntoDirectoryAsync(LocalPath(entry)!, entry.Candidate.DisplayName);
            return;
        }
        QueueOpen(entry, locate, searchVersion);
    }

    private async Task OpenSelectionAsync(bool locate)
    {
        if (_closed || _dismissing || _composing || _snapshot is null) return;
        _debounce.Stop();
        int version = _searchVersion;
        // If results for the current version are not rendered and no search is running, a search
        // is started at once; if that still leaves nothing pending, the activation is dropped.
        if (_renderedSearchVersion != version && _searchCancellation is null)
        {
            SearchAsync(fromKeyboard: false);
            version = _searchVersion;
            if (_renderedSearchVersion != version && _searchCancellation is null) return;
        }
        await _searchRowsReady;
        // The query may have changed while waiting, so the selection is used only if the awaited
        // version is still current and rendered.
        if (!IsActivationCurrent(version) || _renderedSearchVersion != version) return;
        if (ResultsList.SelectedItem is PanelRow row) ActivateEntry(row.Entry, locate, version);
    }

    private bool IsActivationCurrent(int? version) =>
        !_closed && !_dismissing && (version is null || (!_composing && version == _searchVersion));

    private void QueueOpen(LauncherPanelEntry entry, bool locate, int? searchVersion = null) =>
        Dispatcher.BeginInvoke(() => OpenAsync(entry, locate, searchVersion),
            DispatcherPriority.Input);

    private async Task OpenAsync(LauncherPanelEntry entry, bool locate, int? searchVersion = null)
    {
        // A second open while one is checking is dropped, not queued.
        if (!IsActivationCurrent(searchVersion) || _openingTarget) return;
        string? path = LocalPath(entry);
        if (locate && path is null) return;
        _openingTarget = true;
        try
        {
            // Entries launched by an app id skip the existence check unless locating, since their
            // path is not what gets launched.
            bool checkLocalTarget = path is not null &&
                (locate || string.IsNullOrWhiteSpace(entry.Pinned?.AppUserModelId));
            if (checkLocalTarget &&
                    !await CheckLocalTargetAsync(path!)) return;
            // Checked again because panel state or the search may have changed during the awaited
            // probe.
            if (!IsActivationCurrent(searchVersion)) return;
            if (!locate && _saveOrganizer is not null &&
                !string.IsNullOrWhiteSpace(entry.Candidate.Path))
            {
                _preferences.RecordOpen(entry.Candidate.Path);
                _saveOrganizer();
            }
            LaunchedTarget = true;
            // An unpinned panel closes before the target opens.
            if (!_isPinned) ClosePanel(restoreForeground: false);
            _openTarget(entry, locate);
        }
        catch (OperationCanceledException) { }
        finally { _openingTarget = false; }
    }

    private async Task<bool> CheckLocalTargetAsync(string path)
    {
        SetStatusText("正在检查项目…");
        CancellationToken token = _lifetime.Token;
        try
        {
            // Waits at most 200 ms for the gate; a probe still holding it makes later checks fail
            // fast instead of stacking threads.
            if (!await PathCheckGate.WaitAsync(TimeSpan.FromMilliseconds(200), token))
            {
                if (!_closed && !_dismissing) SetStatusText("项目响应较慢，请稍后重试");
                return false;
            }
            bool exists = await Task.Run(() =>
            {
                try { return File.Exists(path) || Directory.Exists(path); }
                finally { PathCheckGate.Release(); }
            }).WaitAsync(TimeSpan.FromMilliseconds(1200), token);
            if (!exists && !_closed && !_dismissing) SetStatusText("文件或应用已不存在，可继续选择其他项目");
            return exists;
        }
        catch (TimeoutException)
        {
            if (!_closed && !_dismissing) SetStatusText("项目响应较慢，请检查连接后重试");
            return false;
        }
    }

    private void OnPanelDeactivated(object? sender, EventArgs args)
    {
        if (_closed || _dismissing) return;
        // Drops any earlier pending close so only the latest deactivation is handled.
        _deactivateOperation?.Abort();
        _deactivateOperation = Dispatcher.BeginInvoke(CloseOnDeactivation, DispatcherPriority.ContextIdle);
    }

    private void CloseOnDeactivation()
    {
        // Pinned panels, open dialogs or menus, drag-out and a panel that is still foreground all
        // keep the panel open.
        if (_closed || _isPinned || _modalDialogOpen || _draggingOut || IsActive ||
            _menu?.IsOpen == true || DockNativeMethods.GetForegroundWindow() == _handle) return;
        DismissedOnDeactivation = true;
        ClosePanel(restoreForeground: false);
    }

    private static DataObject BuildFileCopyDataObject(string path)
    {
        DataObject payload = new();
        StringCollection files = new() { path };
        payload.SetFileDropList(files);
        // The shell's Preferred DropEffect format takes a 4-byte DROPEFFECT value; 1 is
        // DROPEFFECT_COPY, so pasting copies rather than moves.
        payload.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        return payload;
    }

    private bool CopyRowFileToClipboard(PanelRow row)
    {
        string? source = LocalPath(row.Entry);
        if (source is null || (!File.Exists(source) && !Directory.Exists(source))) return false;
        try
        {
            // copy: true asks Windows to keep the data after this process exits; ExternalException
            // covers the clipboard being held by another process.
            Clipboard.SetDataObject(BuildFileCopyDataObject(source), copy: true);
            SetStatusText("已复制文件：" + row.Name + "（可直接粘贴）");
            return true;
        }
        catch (ExternalException)
        {
            SetStatusText("剪贴板暂忙，请稍后重试");
            return false;
        }
    }

    private void CopyTextToClipboard(string text, string successMessage)
    {
        try
        {
            Clipboard.SetText(text);
            SetStatusText(successMessage);
        }
        catch (ExternalException)
        {
            SetStatusText("剪贴板暂忙，请稍后重试");
        }
    }
}
