/*
 * Routes keyboard and mouse input for the launcher panel. The key-down handler lets modal
 * overlays, the source filter, IME composition and an open context menu claim keys first. Only
 * then does it handle tab and filter switching, folder back-navigation and result-list navigation.
 * The mouse handlers move the window by dragging its surface, drag a result out to other windows
 * as a file, and launch a row when the button is released. The down, move and up handlers share
 * _dragStartPoint, _dragRow and _suppressNextClick: down records the pressed row, move starts an
 * OLE drag once the system threshold is crossed, and up either swallows the release that ends a
 * drag or activates the row. Quick-action buttons toggle favourites, locate, copy paths and open
 * the group menu.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow
{
    // ── 键盘 ──

    private void OnPanelKeyDown(object sender, KeyEventArgs args)
    {
        // While the panel is dismissing, every key is swallowed so nothing acts on a closing
        // panel.
        if (_dismissing) { args.Handled = true; return; }

        // The delete confirmation is modal: only Escape is acted on, and other keys return
        // unhandled so the focused confirmation control processes them.
        if (GroupDeleteConfirm.Visibility == Visibility.Visible)
        {
            if (args.Key == Key.Escape) { CancelGroupDelete(true); args.Handled = true; }
            return;
        }

        // Enter saves only when the name editor holds focus and no modifier is down; anywhere else
        // in the editor Enter returns unhandled and goes to the focused control.
        if (GroupEditor.Visibility == Visibility.Visible)
        {
            if (args.Key == Key.Escape) { EndGroupEditing(true); args.Handled = true; }
            else if (GroupNameEditor.IsKeyboardFocusWithin && args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { SaveGroupEdit(); args.Handled = true; }
            return;
        }

        // All keys except Escape stay with the focused source filter, and Escape does too while
        // its drop-down is open, so the combo box closes its list before Escape can dismiss the
        // panel.
        if (SourceFilter.IsKeyboardFocusWithin && (args.Key != Key.Escape || SourceFilter.IsDropDownOpen))
            return;

        // The check box is toggled by hand on Enter, with a null state treated as unchecked, and
        // the cached unfiltered rows are rendered again under the new scope.
        if (SearchCurrentCategory.IsKeyboardFocusWithin && args.Key == Key.Enter)
        {
            SearchCurrentCategory.IsChecked = !(SearchCurrentCategory.IsChecked ?? false);
            Render(_unfilteredRows, false);
            args.Handled = true;
            return;
        }
        // ImeProcessed marks a keystroke the IME consumed; while _composing is set every later key
        // returns early, so keys used in the candidate list neither move the selection nor launch
        // anything.
        if (args.Key == Key.ImeProcessed) { SuspendForComposition(); return; }
        if (_composing) return;

        // With a context menu open only Escape is acted on: it closes the menu and puts focus back
        // in the search box.
        if (_menu?.IsOpen == true)
        {
            if (args.Key == Key.Escape)
            {
                _menu.IsOpen = false;
                SearchBox.Focus();
                args.Handled = true;
            }
            return;
        }
        // Alt+Left reports its key in SystemKey, not Key. Back-navigation applies only on the
        // Files tab with an empty query and at least one folder on the stack.
        if (Keyboard.Modifiers == ModifierKeys.Alt && args.SystemKey == Key.Left
            && _queryWasEmpty && _activeTab == LauncherMainTab.Files && _folderStack.Count > 0)
        {
            NavigateBackFolder();
            args.Handled = true;
            return;
        }

        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (args.Key == Key.C)
            {
                // Ctrl+C copies the row's file only when the search box has no text selection or
                // lacks focus, so ordinary text copying still works; when CopyRowFileToClipboard
                // returns false the key falls through unhandled.
                if (ResultsList.SelectedItem is PanelRow copyRow
                    && (!SearchBox.IsKeyboardFocusWithin || SearchBox.SelectionLength == 0)
                    && CopyRowFileToClipboard(copyRow))
                {
                    args.Handled = true;
                    return;
                }
            }

            // Ctrl+1, Ctrl+2 and Ctrl+3, from the top row or the numpad, pick the Apps, Files and
            // Groups tabs.
            if (args.Key is Key.D1 or Key.NumPad1)
            {
                SwitchMainTab(LauncherMainTab.Apps, true);
                args.Handled = true;
                return;
            }
            if (args.Key is Key.D2 or Key.NumPad2)
            {
                SwitchMainTab(LauncherMainTab.Files, true);
                args.Handled = true;
                return;
            }
            if (args.Key is Key.D3 or Key.NumPad3)
            {
                SwitchMainTab(LauncherMainTab.Groups, true);
                args.Handled = true;
                return;
            }
            if (args.Key == Key.Tab)
            {
                // With an empty query, Ctrl+Tab cycles the main tabs Apps → Files → Groups →
                // Apps; with a query it cycles the search filters All → Apps → Files → Groups →
                // All.
                if (_queryWasEmpty)
                {
                    var next = _activeTab switch
                    {
                        LauncherMainTab.Apps => LauncherMainTab.Files,
                        LauncherMainTab.Files => LauncherMainTab.Groups,
                        _ => LauncherMainTab.Apps,
                    };
                    SwitchMainTab(next, true);
                }
                else
                {
                    var next = _filter switch
                    {
                        PanelFilter.All => PanelFilter.Apps,
                        PanelFilter.Apps => PanelFilter.Files,
                        PanelFilter.Files => PanelFilter.Groups,
                        _ => PanelFilter.All,
                    };
                    SelectSearchFilter(next);
                }
                args.Handled = true;
                return;
            }
        }

        // Enter on a focused button is left unhandled so the button's own click runs instead of
        // opening the selection.
        if (Keyboard.FocusedElement is Button && args.Key == Key.Enter)
            return;

        var searchFocused = SearchBox.IsKeyboardFocusWithin;
        var resultsFocused = ResultsList.IsKeyboardFocusWithin;

        // Backspace goes up one folder only when both _queryWasEmpty and the live text agree the
        // query is empty; otherwise it deletes a character as usual.
        if (args.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None
            && _queryWasEmpty && SearchBox.Text.Length == 0
            && _activeTab == LauncherMainTab.Files && _folderStack.Count > 0
            && (searchFocused || resultsFocused))
        {
            NavigateBackFolder();
            args.Handled = true;
            return;
        }

        switch (args.Key)
        {
            case Key.Escape:
                Dismiss(true);
                args.Handled = true;
                break;
            // Ctrl+Enter passes true to OpenSelectionAsync; any other modifier combination passes
            // false.
            case Key.Enter when searchFocused || resultsFocused:
                OpenSelectionAsync(Keyboard.Modifiers == ModifierKeys.Control);
                args.Handled = true;
                break;
            // Space previews only when the search box is unfocused, so spaces can still be typed
            // into the query; a row without a local path leaves Space unhandled.
            case Key.Space when Keyboard.Modifiers == ModifierKeys.None && !searchFocused:
                if (ResultsList.SelectedItem is PanelRow previewRow && LocalPath(previewRow.Entry) is { } previewPath)
                {
                    QuickPreviewLauncher.TryTogglePreviewAsync(previewPath);
                    args.Handled = true;
                }
                break;
            // Left and Right move the selection only when they can't move the caret: the list has
            // focus, or the search box is focused but empty.
            case Key.Right when resultsFocused || (searchFocused && SearchBox.Text.Length == 0):
            case Key.Left when resultsFocused || (searchFocused && SearchBox.Text.Length == 0):
                SelectNeighbor(args.Key);
                args.Handled = true;
                break;
            case Key.Down when searchFocused || resultsFocused:
            case Key.Up when searchFocused || resultsFocused:
                SelectNeighbor(args.Key);
                args.Handled = true;
                break;
            case Key.PageDown when searchFocused || resultsFocused:
            case Key.PageUp when searchFocused || resultsFocused:
                ScrollResultPage(args.Key == Key.PageDown);
                args.Handled = true;
                break;
            // Home and End jump to the first and last navigable row; with no rows the key is still
            // marked handled.
            case Key.Home when resultsFocused || (searchFocused && SearchBox.Text.Length == 0):
                if (NavigableRows() is { Count: > 0 } homeRows)
                    SelectAndReveal(homeRows[0]);
                args.Handled = true;
                break;
            case Key.End when resultsFocused || (searchFocused && SearchBox.Text.Length == 0):
                if (NavigableRows() is { Count: > 0 } endRows)
                    SelectAndReveal(endRows[endRows.Count - 1]);
                args.Handled = true;
                break;
            // The Apps key and Shift+F10 are the keyboard equivalents of a right click on the
            // selected row.
            case Key.Apps:
            case Key.F10 when Keyboard.Modifiers == ModifierKeys.Shift:
                if (ResultsList.SelectedItem is PanelRow appsRow)
                    OpenMenu(appsRow);
                args.Handled = true;
                break;
        }
    }

    // ── 鼠标：整体拖曳放在外层面板区，项目点击交给 ListBox 原生选择 ──

    private void OnPanelMouseDown(object sender, MouseButtonEventArgs args)
    {
        // The mouse back button follows the same rule as Alt+Left: Files tab, empty query,
        // non-empty folder stack.
        if (args.ChangedButton == MouseButton.XButton1 && _queryWasEmpty
            && _activeTab == LauncherMainTab.Files && _folderStack.Count > 0)
        {
            NavigateBackFolder();
            args.Handled = true;
        }
    }

    private void OnPanelSurfaceMouseLeftButtonDown(object sender, MouseButtonEventArgs args)
    {
        // Presses already handled by a child, or that land inside an interactive control, never
        // start a window move, so clicks on buttons, text boxes, lists and scroll bars keep
        // working.
        if (_closed || _dismissing || _draggingOut || args.Handled || args.ButtonState != MouseButtonState.Pressed
            || IsInsideNonDragControl(args.OriginalSource as DependencyObject))
            return;

        // Double-clicking the surface calls PositionPanel instead of dragging.
        if (args.ClickCount == 2)
        {
            PositionPanel();
            args.Handled = true;
            return;
        }

        try
        {
            // DragMove returns only after the button is released, so SyncMovedBounds reads the
            // final position.
            DragMove();
            SyncMovedBounds();
        }
        catch (InvalidOperationException)
        {
            // 鼠标状态过期时 WPF 会拒绝拖曳。
        }
    }

    private void SyncMovedBounds()
    {
        // Without a handle or a successful GetWindowRect the previous bounds and monitor are kept.
        if (_closed || _dismissing || _handle == 0 || !DockNativeMethods.GetWindowRect(_handle, out var rect))
            return;

        _panelPixelBounds = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        // The window centre picks the monitor using half-open bounds, so a point on a shared edge
        // matches one monitor only; e.g. Left 100 and Right 500 give centerX 300. If no monitor
        // contains the centre, _activeMonitor is left unchanged.
        var centerX = (rect.Left + rect.Right) / 2;
        var centerY = (rect.Top + rect.Bottom) / 2;
        var monitor = MonitorCatalog.GetAll().FirstOrDefault(candidate =>
            centerX >= candidate.Bounds.Left && centerX < candidate.Bounds.Right
            && centerY >= candidate.Bounds.Top && centerY < candidate.Bounds.Bottom);
        if (monitor is not null) _activeMonitor = monitor;
        // In wallpaper mode the backdrop is reloaded for the new position.
        if (_preferences.BackdropMode == LauncherBackdropMode.Wallpaper)
            LoadWallpaperBackdropAsync();
    }

    /// <summary>
    /// Walks from the hit element toward the root and stops at the first interactive control.
    /// </summary>
    private static bool IsInsideNonDragControl(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is ButtonBase or TextBoxBase or Selector or ScrollBar or Thumb or MenuItem or System.Windows.Controls.ContextMenu)
                return true;
            // Visual and Visual3D nodes use their visual parent; other elements, such as text
            // content, have no visual parent and use their logical parent.
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Returns the nearest ListBoxItem enclosing the source, or null when the press fell outside
    /// every item.
    /// </summary>
    private static ListBoxItem? FindItem(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is ListBoxItem item) return item;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }

    private static bool IsInsideScrollBar(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is ScrollBar) return true;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// The walk stops at the first ListBoxItem, so only buttons between the hit element and its row
    /// count as inside a button.
    /// </summary>
    private static bool IsInsideButton(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button) return true;
            if (source is ListBoxItem) return false;
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    // 按下：记录坐标，为左键拖出铺垫
    private void OnResultMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Drag state is reset on every press so nothing from an earlier press can start a drag or
        // suppress a click.
        _dragStartPoint = null;
        _dragRow = null;
        _suppressNextClick = false;
        // Presses on row buttons or the scroll bar record no drag start.
        if (IsInsideButton(args.OriginalSource as DependencyObject)
            || IsInsideScrollBar(args.OriginalSource as DependencyObject)) return;

        // 记录本次按下的项目。
        if (FindItem(args.OriginalSource as DependencyObject)?.DataContext is PanelRow row
            && LocalPath(row.Entry) is not null)
        {
            // Only rows with a local path can be dragged; the point is measured relative to
            // ResultsList so the move handler can compare against it.
            _dragStartPoint = args.GetPosition(ResultsList);
            _dragRow = row;
        }
    }

    // 移动：左键按下且越过拖曳阈值时，把选中文件作为 CF_HDROP 交给 OLE 拖放
    private void OnResultMouseMove(object sender, MouseEventArgs args)
    {
        if (args.LeftButton != MouseButtonState.Pressed
            || _dragRow is not { } dragRow || _dragStartPoint is not { } start) return;

        var point = args.GetPosition(ResultsList);
        // The drag starts only when one axis reaches the system threshold; e.g. with a 4-pixel
        // minimum, a move of (3, 3) returns and a move of (5, 0) starts a drag.
        if (Math.Abs(point.X - start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(point.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // 清理后续拖出不应该续用的按下状态；拖曳事件与原始点击本身无关。
        _dragRow = null;
        _dragStartPoint = null;

        var path = LocalPath(dragRow.Entry);
        // When the path no longer exists, nothing is dragged and the next click is not suppressed.
        if (path is null || !File.Exists(path) && !Directory.Exists(path)) return;

        // Both flags are set before the drag: the release that ends the drag must not launch the
        // row, and _draggingOut keeps the surface handler from starting a window move.
        _suppressNextClick = true;
        _draggingOut = true;
        // The original extended style is kept so the finally block can restore it exactly; it is 0
        // when there is no handle.
        var exStyle = _handle != 0 ? NativeMethods.GetWindowLongPtr(_handle, NativeMethods.GWL_EXSTYLE) : 0L;
        var effect = DragDropEffects.None;
        try
        {
            // 拖曳进行期间本窗口完全透明并带 WS_EX_TRANSPARENT，让鼠标事件穿过到达底层目标窗口；
            // 效果同时允许复制与链接。
            var data = BuildFileCopyDataObject(path);
            Opacity = 0;
            _glass.SetClearMode(true);
            if (_handle != 0)
                NativeMethods.SetWindowLongPtr(_handle, NativeMethods.GWL_EXSTYLE, (nint)(exStyle | NativeMethods.WS_EX_TRANSPARENT));
            // DoDragDrop blocks until the drop completes or is cancelled, and returns None on
            // cancel.
            effect = DragDrop.DoDragDrop(ResultsList, data, DragDropEffects.Copy | DragDropEffects.Link);
        }
        catch (ExternalException)
        {
            // 剪贴板或拖放系统瞬时繁忙，视为本次拖出未进行。
        }
        finally
        {
            // Style, opacity and drag flag are restored whether the drag dropped, was cancelled or
            // threw. The glass mode is restored only while the panel is still alive, from the
            // clear-glass setting or the wallpaper backdrop.
            if (_handle != 0)
                NativeMethods.SetWindowLongPtr(_handle, NativeMethods.GWL_EXSTYLE, (nint)exStyle);
            Opacity = 1;
            if (!_closed && !_dismissing)
                _glass.SetClearMode(_appearance.UseClearGlass || _hasWallpaperBackdrop);
            _draggingOut = false;
            // 非置顶时拖出成功后关闭面板
            if (!_isPinned && effect != DragDropEffects.None && !_closed && !_dismissing)
                Dismiss(false);
        }
    }

    // 抬起：清除拖拽跟踪；抬起命中非按钮项且无独立鼠标动作时按左键启动
    private void OnResultMouseUp(object sender, MouseButtonEventArgs args)
    {
        _dragRow = null;
        _dragStartPoint = null;
        // A release that follows a drag-out is swallowed and the flag is cleared, so only this one
        // click is suppressed.
        if (_suppressNextClick)
        {
            // 拖出后抬起不应启动项目。
            _suppressNextClick = false;
            args.Handled = true;
            return;
        }
        if (IsInsideButton(args.OriginalSource as DependencyObject)) return;

        // A release over empty list space, outside the scroll bar, clears the selection only in
        // the empty-query state.
        if (FindItem(args.OriginalSource as DependencyObject)?.DataContext is not PanelRow row)
        {
            // 仅在清空搜索后的定位态抬起空白列表区域时，取消非数据选中标记。
            if (_queryWasEmpty && !IsInsideScrollBar(args.OriginalSource as DependencyObject))
            {
                ResultsList.SelectedItem = null;
                ResultsList.Tag = false;
            }
            return;
        }

        // Activation happens on release rather than press, so a press that turns into a drag never
        // launches the entry.
        ActivateEntry(row.Entry, false);
        args.Handled = true;
    }

    // ── 快速动作 ──

    private void OnToggleFavoriteClick(object sender, RoutedEventArgs args)
    {
        // The event is marked handled first, so it stops bubbling even when the sender carries no
        // row.
        args.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is PanelRow row) ToggleIndependentFavorite(row);
    }

    private void OnQuickLocateClick(object sender, RoutedEventArgs args)
    {
        args.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is PanelRow row) QueueOpen(row.Entry, true);
    }

    private void OnQuickCopyPathClick(object sender, RoutedEventArgs args)
    {
        args.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is PanelRow row && LocalPath(row.Entry) is { } path)
            try
            {
                // Clipboard.SetText throws ExternalException when the clipboard is busy, and the
                // status line reports that instead.
                Clipboard.SetText(path);
                SetStatusText("已复制路径：" + row.Name);
            }
            catch (ExternalException)
            {
                SetStatusText("剪贴板暂忙，请稍后重试");
            }
    }

    // 分组按钮：在按钮下方弹出分组菜单。
    private void OnQuickGroupClick(object sender, RoutedEventArgs args)
    {
        args.Handled = true;
        if (_closed || _dismissing || _saveOrganizer is null) return;
        if ((sender as FrameworkElement)?.DataContext is not PanelRow row) return;

        // Any menu already open is closed first. The Closed handler clears _menu only if _menu
        // still refers to this menu, so a newer menu opened in between is not lost.
        _menu?.SetCurrentValue(ContextMenu.IsOpenProperty, false);
        var menu = new ContextMenu();
        AddOrganizerMenu(menu, row);
        menu.Closed += (_, _) => { if (ReferenceEquals(_menu, menu)) _menu = null; };
        // The menu is anchored below the clicked button, falling back to ResultsList when the
        // sender is not a UIElement.
        menu.PlacementTarget = sender as UIElement ?? ResultsList;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        _menu = menu;
        menu.IsOpen = true;
    }

    // 仅在独立常用模式下生效
    private void ToggleIndependentFavorite(PanelRow row)
    {
        // This does nothing unless a save callback exists and favourites are in Independent mode.
        // ToggleFavoriteKey returns true when the key was added; the change is saved before the
        // rows are rendered again.
        if (_saveOrganizer is null || _preferences.FavoriteMode != LauncherFavoriteMode.Independent) return;
        var added = _preferences.ToggleFavoriteKey(row.Entry.Key, row.Keys);
        _saveOrganizer();
        Render(_unfilteredRows, true);
        SetStatusText(added ? "已将「" + row.Name + "」加入常用" : "已将「" + row.Name + "」移出常用");
    }

    // 右键菜单
    private void OnResultRightClick(object sender, MouseButtonEventArgs args)
    {
        // Right-clicking empty space clears the selection only in the empty-query state, and opens
        // no menu.
        if (FindItem(args.OriginalSource as DependencyObject)?.DataContext is not PanelRow row)
        {
            if (_queryWasEmpty)
            {
                ResultsList.SelectedItem = null;
                ResultsList.Tag = false;
            }
            return;
        }
        // The clicked row is selected and Tag set before the menu opens, so the selection matches
        // the row the menu acts on.
        ResultsList.Tag = true;
        ResultsList.SelectedItem = row;
        OpenMenu(row);
        args.Handled = true;
    }
}
