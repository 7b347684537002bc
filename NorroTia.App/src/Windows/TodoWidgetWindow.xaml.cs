using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NorroTia.App.Windows;

public partial class TodoWidgetWindow : WidgetWindowBase
{
    /// <summary>
    /// Minimum window sizes for each view mode, which ApplyViewMode and ToggleViewMode_Click assign
    /// to MinWidth and MinHeight while the card is expanded. The calendar's minimum height is not a
    /// constant but WeeklyMinimumHeight, which grows with the row count.
    /// </summary>
    private const double ListMinimumWidth = 226;
    private const double WeeklyMinimumWidth = 520;
    private const double ListMinimumHeight = 166;
    /// <summary>
    /// Bound for _weekOffset in both directions: WeekPrev_Click and WeekNext_Click clamp the offset
    /// to plus or minus 5200 weeks from the current week.
    /// </summary>
    private const int WeeklyOffsetLimit = 52 * 100;
    /// <summary>
    /// Base point sizes for each scaled font resource key. SetContentFontScale writes baseSize
    /// times the scale into Resources, so at scale 1.25 the card title becomes 19 × 1.25 = 23.75
    /// and the cell two-line height becomes 32 × 1.25 = 40.
    /// </summary>
    private static readonly (string Key, double BaseSize)[] ScaledFontSizes =
    [
        ("TodoFont.CardTitle", 19),
        ("TodoFont.CardMeta", 12),
        ("TodoFont.EmptyTitle", 15),
        ("TodoFont.ListItem", 14),
        ("TodoFont.CellItem", 12),
        ("TodoFont.CellLineHeight", 16),
        ("TodoFont.CellTwoLines", 32),
        ("TodoFont.Weekday", 11.5),
        ("TodoFont.DayNumber", 13.5),
        ("TodoFont.Lunar", 9.5),
        ("TodoFont.Overflow", 10.5),
        ("TodoFont.WeekRange", 12.5),
        ("TodoFont.PeekTitle", 13),
        ("TodoFont.PeekItem", 12),
        ("TodoFont.Status", 11.5)
    ];
    /// <summary>
    /// Remembers, for each cell border, the ScrollViewer that already has the click hook from
    /// WeekCellSurface_Preview. The weak keys let borders discarded by an earlier RenderWeekView be
    /// collected without explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, object> CellScrollHooked = new();

    /// <summary>
    /// All items in Order, the source for _todayItems and the summaries. Any change to it refilters
    /// _todayItems through the CollectionChanged handler set in the constructor.
    /// </summary>
    private readonly ObservableCollection<TodoItemState> _items;
    private readonly ObservableCollection<TodoItemState> _todayItems = new();
    private const double CollapsedHeight = 48;
    private string? _textBeforeEdit;
    /// <summary>
    /// Week offset from the current week. 0 is the default window and is also the condition for
    /// hiding the Today button.
    /// </summary>
    private int _weekOffset;
    private DayEditWindow? _dayEditor;
    /// <summary>
    /// Currently highlighted calendar cell. _lastSelectedWeekDate keeps its date so the selection
    /// survives a re-render or a trip through list mode, because cells are recreated each time.
    /// </summary>
    private WeekCellView? _selectedCellView;
    private DateTime? _lastSelectedWeekDate;
    /// <summary>
    /// Cell whose items the day peek overlay currently shows; it is null whenever the overlay is
    /// closed.
    /// </summary>
    private WeekCellView? _peekCell;
    /// <summary>
    /// The peek row in inline edit: the item, its text before the edit and its TextBox.
    /// PeekText_PreviewMouseDown sets all three together, and they are cleared together wherever
    /// the edit ends or the item is removed.
    /// </summary>
    private TodoItemState? _editingItem;
    /// <summary>
    /// Item just created by Add_Click whose editor has not yet received focus. PruneBlankItems
    /// spares it, so the new blank row is not removed before the user can type in it.
    /// </summary>
    private TodoItemState? _pendingFocusItem;
    private string? _editingOriginalText;
    private TextBox? _editingTextBox;
    /// <summary>
    /// Map from date to cell for the rendered calendar window. RenderWeekView rebuilds it and list
    /// mode empties it; a lookup that misses simply skips the cell refresh for a date outside the
    /// window.
    /// </summary>
    private readonly Dictionary<DateTime, WeekCellView> _cellsByDate = new();
    /// <summary>
    /// Undo data for the last move to another day: the item, its former date and its index within
    /// that day. ToastUndo_Click reads these.
    /// </summary>
    private TodoItemState? _lastMovedItem;
    private DateTime _lastMovedFrom;
    private int _lastMovedOrder;
    private DispatcherTimer? _moveToastTimer;
    /// <summary>
    /// Position of the list card at the moment it switched to calendar mode, used to return it to
    /// the same spot. OnDragEnded discards it when the user moves the calendar card away from
    /// _weeklyAppliedPosition, the place where the toggle put it.
    /// </summary>
    private (double Left, double Top)? _preWeeklyAnchor;
    private DispatcherTimer? _peekDwellTimer;
    private DispatcherTimer? _todayRefreshTimer;
    /// <summary>
    /// Date the today list was last scoped to. TodayRefreshTimer_Tick and OnActivated compare it
    /// with DateTime.Today to detect a change of day.
    /// </summary>
    private DateTime _todayScopeDate = DateTime.Today;
    private (double Left, double Top)? _weeklyAppliedPosition;
    // 锚点与周历落点的物理像素副本。
    private (int Left, int Top)? _preWeeklyAnchorPx;
    private (int Left, int Top)? _weeklyAppliedPositionPx;
    /// <summary>
    /// Ids of the items known to be completed. Completion_Changed uses it to tell a real state
    /// change from a repeated event for the same state.
    /// </summary>
    private readonly HashSet<Guid> _completedItemIds = [];
    private readonly CardFoldAnimator _foldAnimator;

    /// <summary>
    /// Drag-reorder state shared by the today list and the day peek list: the dwell anchor, the arm
    /// point, the target list, cell, item, row container and its inner Border, the press point, the
    /// from and target indexes, the phase, and the slot geometry captured when the drag is armed.
    /// </summary>
    private Point _peekDwellAnchor;
    private Point _peekArmPoint;
    private WeekCellView? _peekDragCell;
    private TodoItemState? _peekDragItem;
    private ContentPresenter? _peekDragContainer;
    private Border? _peekDragRow;
    private Point _peekPressPoint;
    private int _peekFromIndex;
    private int _peekTargetIndex;
    private PeekDragPhase _peekDragPhase;
    private double[]? _peekSlotTops;
    private double[]? _peekSlotHeights;
    private ItemsControl? _peekDragList;
    private DependencyObject? _peekDwellSource;
    /// <summary>
    /// The click point and the moved flag let SettlePeekDrag treat a press and release without
    /// movement as a click that places the caret in the row's text.
    /// </summary>
    private Point _peekContainerClickPoint;
    private bool _peekEverDragged;

    /// <summary>
    /// Number of calendar rows, always 1 to 5 whatever the stored WeeklyWeekCount holds.
    /// </summary>
    private int WeeklyRowCount => Math.Clamp(State.WeeklyWeekCount, 1, 5);

    /// <summary>
    /// With two or more rows the window starts one week early, so the current week is not the top
    /// row. With one row the grid shows the current week alone.
    /// </summary>
    private int WeekWindowBackShift => WeeklyRowCount >= 2 ? 1 : 0;

    /// <summary>
    /// First date of the calendar window. With three rows and offset 0 it is the start of this week
    /// minus 7 days, so the grid shows last week, this week and next week. Offset 2 gives 7 × (2 −
    /// 1) = 7 days after this week's start.
    /// </summary>
    private DateTime WeekWindowStart =>
        WeeklyCalendarRules.WeekStartOf(DateTime.Today, State.WeekStartsOnSunday)
        .AddDays(7 * (_weekOffset - WeekWindowBackShift));

    /// <summary>
    /// Grows by 60 per row from a base of 220: one row needs 280 and five rows need 520.
    /// </summary>
    private double WeeklyMinimumHeight => 220 + 60 * WeeklyRowCount;

    /// <summary>
    /// Current coerced font scale. It is also passed to DayEditWindow so the modal editor matches
    /// the card.
    /// </summary>
    public double ContentFontScale { get; private set; } = 1;
    /// <summary>
    /// The open date-entry popup, if any. It lets a second editor close the first and lets OnClosed
    /// shut it.
    /// </summary>
    internal Popup? DeadlinePopup { get; private set; }

    /// <summary>
    /// Normalizes the stored state before any UI exists: blank items are dropped, undated items are
    /// moved to today and today's completion order is normalized, then _items is built from the
    /// result in Order. InitializeComponent must run before the fold animator is created, because
    /// the XAML creates BodySurface. The today list is synced again after the XAML so its bindings
    /// see the current contents.
    /// </summary>
    public TodoWidgetWindow(TodoWidgetState state)
    {
        State = state;
        var removedBlankItems = TodoService.RemoveBlank(state).Count > 0;
        var migratedUndated = TodoService.MigrateUndatedItems(state, DateTime.Today) > 0;
        var normalizedToday = TodoService.NormalizeTodayCompletionOrder(state, DateTime.Today);
        _items = new ObservableCollection<TodoItemState>(state.Items.OrderBy(x => x.Order));
        // Every change to _items refilters _todayItems, so callers that add or remove items do not
        // have to sync the today list themselves.
        _items.CollectionChanged += (_, _) => SyncTodayItems();
        SyncCompletedSnapshot();
        InitializeComponent();
        _foldAnimator = new CardFoldAnimator(this, BodySurface);
        DataContext = state;
        ApplyAppearance(state.Appearance);
        SetContentFontScale(state.FontScale);
        SetContentFontFamily(state.FontFamily);
        SyncTodayItems();
        // Attached after the initial SyncTodayItems, so the first fill does not run this handler.
        // Later changes pass IsLoaded, so the empty state animates only once the window is shown.
        _todayItems.CollectionChanged += (_, _) =>
        {
            // 让 UI 自动化重新读取当前的行。
            if (UIElementAutomationPeer.FromElement(TodoList) is { } peer)
                peer.ResetChildrenCache();
            UpdateEmptyState(IsLoaded);
        };
        // Rows generated after a visibility pass would otherwise ignore HideCompleted, so every
        // generator status change applies it again to the realized containers.
        TodoList.ItemContainerGenerator.StatusChanged += (_, _) =>
            ApplyCompletedVisibilityOnContainers();
        ApplyPlacement(state.Placement, state.IsLocked);
        WidgetCornerRadius = state.CornerRadius;
        ApplyViewMode();
        if (state.IsCollapsed) SetCollapsed(true);
        ScheduleTodayRefresh();
        if (removedBlankItems || migratedUndated || normalizedToday)
        {
            // 这些迁移已改写状态；加载后补一次保存，避免每次启动都重复修正。
            Loaded += (_, _) => NotifyStateChanged();
        }
    }

    public TodoWidgetState State { get; }

    /// <summary>
    /// 折叠 / 展开动画进行中。
    /// </summary>
    internal bool IsFoldAnimating => _foldAnimator.IsAnimating;

    protected override TextBox TitleEditorBox => TitleEditor;

    /// <summary>
    /// Applies a title that comes from outside the editor. The title is made unique against the
    /// titles of other to-do cards, using SameKindOtherTitles when none are passed. Only a real
    /// change triggers the save and the title notifications, and the return value tells the caller
    /// whether that happened.
    /// </summary>
    public override bool ApplyWidgetTitle(
        string title,
        IEnumerable<string>? otherSameKindTitles = null)
    {
        var normalized = WidgetTitleRules.CommitUniqueTitle(
            title,
            EditableWidgetTitleKind.TodoList,
            otherSameKindTitles ?? SameKindOtherTitles?.Invoke());
        var changed = !string.Equals(State.Title, normalized, StringComparison.Ordinal);
        State.Title = normalized;
        if (!string.Equals(TitleEditor.Text, normalized, StringComparison.Ordinal))
            TitleEditor.Text = normalized;
        if (changed)
        {
            NotifyStateChanged();
            NotifyTitleChanged();
        }
        return changed;
    }

    /// <summary>
    /// Commits the inline title editor. Unlike ApplyWidgetTitle it always reports a state change,
    /// while the title-changed notice fires only when the unique title differs from the previous
    /// one.
    /// </summary>
    protected override void CommitTitleEdit()
    {
        var previousTitle = State.Title;
        State.Title = WidgetTitleRules.CommitUniqueTitle(
            TitleEditor.Text,
            EditableWidgetTitleKind.TodoList,
            SameKindOtherTitles?.Invoke());
        TitleEditor.Text = State.Title;
        NotifyStateChanged();
        if (!string.Equals(previousTitle, State.Title, StringComparison.Ordinal))
            NotifyTitleChanged();
    }

    protected override void OnLockChanged(bool locked)
    {
        State.IsLocked = locked;
    }

    /// <summary>
    /// Copies the live window and list into State before State is read or saved. A collapsed card
    /// stores CollapsedHeight, so the saved placement matches what is on screen. State.Items is
    /// replaced by _items in Order, which is how row moves in the observable collection reach the
    /// saved model. The day editor's pending text is committed too, unless the caller is that
    /// editor's own commit path.
    /// </summary>
    public void CaptureState(bool commitDayEditor = true)
    {
        CopyPlacementTo(State.Placement);
        if (State.IsCollapsed)
            State.Placement.Height = CollapsedHeight;
        State.CornerRadius = WidgetCornerRadius;
        State.Items = _items.OrderBy(x => x.Order).ToList();
        if (commitDayEditor)
            _dayEditor?.CommitPendingChanges();
    }

    /// <summary>
    /// 全局快捷键「快速加待办」：展开折叠的待办卡、激活窗口、新建一条空待办并聚焦其编辑框。
    /// 空条目会在失焦后被 <c>PruneBlankItems</c> 自动移除。
    /// </summary>
    internal void QuickAddAndFocus()
    {
        if (State.IsCollapsed)
        {
            SetCollapsed(false);
            NotifyStateChanged();
        }
        // Raised to topmost and brought to the foreground so the quick-add editor appears above
        // other windows even when the card sits at desktop level.
        RaiseAboveDesktop(DockNativeMethods.HwndTopmost, restack: true, syncToOriginalOrderFirst: false);
        var handle = WindowHandle;
        if (handle != 0)
            DockNativeMethods.SetForegroundWindow(handle);
        Activate();
        Add_Click(this, new RoutedEventArgs());
        // 失活时把窗口送回普通窗口之下（只执行一次）。
        Deactivated += TodoWidgetWindow_Deactivated;
    }

    /// <summary>
    /// Unsubscribes before restacking, so the handler runs only for the first deactivation after a
    /// quick add.
    /// </summary>
    private void TodoWidgetWindow_Deactivated(object? sender, EventArgs e)
    {
        Deactivated -= TodoWidgetWindow_Deactivated;
        ReturnBelowOrdinaryWindows();
    }

    /// <summary>
    /// In calendar mode nothing is added directly. The day peek opens for the selected cell, or for
    /// today, and the current week is re-rendered first if today is off screen; the peek input then
    /// gets focus so the user can type the new item. In list mode a blank item dated today is
    /// created and marked as pending focus so pruning spares it, and its editor gets focus once the
    /// container exists.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (State.WeeklyView)
        {
            var cell = _selectedCellView;
            if (cell is null && !_cellsByDate.TryGetValue(DateTime.Today, out cell))
            {
                _weekOffset = 0;
                RenderWeekView();
                _cellsByDate.TryGetValue(DateTime.Today, out cell);
            }

            if (cell is not null)
            {
                SelectCell(cell);
                OpenDayPeek(cell, FindCellElement(cell));   // 让其浮层显示出来，编辑框出现后才能聚焦
                Dispatcher.BeginInvoke(() => WeekPeekInput.Focus(), DispatcherPriority.Input);
            }
            return;
        }

        CaptureState();
        var item = TodoService.Add(State, "", DateTime.Today);
        _items.Add(item);
        _pendingFocusItem = item;
        NormalizeTodayList();
        RefreshSummary();
        NotifyStateChanged();
        // Deferred to Input priority so the item container has been generated. If it has not, the
        // row simply appears without animation or focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (TodoList.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter container)
                return;
            CardMotionAnimator.AnimateItemEnter(container);
            FindVisualChild<TextBox>(container)?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Runs when a row checkbox toggles. The IsLoaded guard skips the events raised while templates
    /// bind at startup. A real change of state cancels any dwell or drag, because sinking a
    /// completed item reorders the rows whose geometry the drag captured.
    /// </summary>
    private void Completion_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (sender is FrameworkElement { DataContext: TodoItemState item })
        {
            TodoService.StampCompletion(item);

            // 完成态真正变化时：已完成项下沉，并规整今日顺序。
            if (_completedItemIds.Contains(item.Id) != item.IsCompleted)
            {
                if (item.IsCompleted)
                    _completedItemIds.Add(item.Id);
                else
                    _completedItemIds.Remove(item.Id);
                _peekDwellTimer?.Stop();
                _peekDwellSource = null;
                if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
                CaptureState();
                // The single | evaluates both calls, so today's order is normalized even when the
                // sink itself reported no change.
                if (TodoService.SinkCompleted(State, item.Id, DateTime.Today) |
                    TodoService.NormalizeTodayCompletionOrder(State, DateTime.Today))
                {
                    // Reorders the existing collections in place instead of rebuilding them, which
                    // keeps the row containers and their focus.
                    SyncObservableOrder(_items, State.Items.OrderBy(x => x.Order).ToList());
                    if (item.Date is { } movedDate && _cellsByDate.TryGetValue(movedDate, out var changedCell))
                    {
                        SyncObservableOrder(
                            changedCell.Items,
                            State.Items.Where(x => x.Date == movedDate)
                                .OrderBy(x => x.Order).ToList());
                        changedCell.RefreshPreview();
                    }
                }
            }

            // The cell preview is refreshed even when the order did not change, because the
            // completion mark itself changed.
            if (item.Date is { } date && _cellsByDate.TryGetValue(date, out var cell))
                cell.RefreshPreview();
        }
        // Visibility, summaries and the save run on every call, including a repeated event for an
        // unchanged state.
        ApplyCompletedVisibility();
        RefreshSummary();
        CaptureState();
        NotifyStateChanged();
    }

    /// <summary>
    /// Records the text for an Esc revert, and clears the pending-focus mark once the new row's
    /// editor actually has focus.
    /// </summary>
    private void TodoText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        _textBeforeEdit = (sender as TextBox)?.Text;
        if ((sender as FrameworkElement)?.DataContext is TodoItemState item &&
            ReferenceEquals(item, _pendingFocusItem))
            _pendingFocusItem = null;
    }

    /// <summary>
    /// Every focus loss saves and schedules a prune, so a row left blank is removed after focus
    /// settles.
    /// </summary>
    private void TodoText_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        RefreshSummary();
        CaptureState();
        NotifyStateChanged();
        SchedulePruneBlankItems();
    }

    /// <summary>
    /// Esc first restores the text from focus time; then Esc and Enter both commit, drop focus and
    /// schedule pruning. The key is marked handled so the list does not also act on it.
    /// </summary>
    private void TodoText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && sender is TextBox textBox && _textBeforeEdit is not null)
            textBox.Text = _textBeforeEdit;
        if (e.Key is Key.Escape or Key.Enter)
        {
            CaptureState();
            NotifyStateChanged();
            Keyboard.ClearFocus();
            SchedulePruneBlankItems();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Deferred to Input priority so the check runs after focus has moved and
    /// Keyboard.FocusedElement names the row now being typed in.
    /// </summary>
    private void SchedulePruneBlankItems()
    {
        Dispatcher.BeginInvoke(PruneBlankItems, DispatcherPriority.Input);
    }

    /// <summary>
    /// Removes blank items except the one being typed in and the one waiting for focus. For each
    /// removed item it clears the inline edit, undo toast, list entry, calendar cell entry and
    /// completion mark that still refer to it. Dwells and drags are cancelled first, because rows
    /// are about to disappear.
    /// </summary>
    private void PruneBlankItems()
    {
        var typing = (Keyboard.FocusedElement as TextBox)?.DataContext as TodoItemState;
        CaptureState();
        var removedItems = TodoService.RemoveBlank(State,
            x => ReferenceEquals(x, typing) || ReferenceEquals(x, _pendingFocusItem));
        if (removedItems.Count == 0) return;
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();

        foreach (var removedItem in removedItems)
        {
            if (ReferenceEquals(_editingItem, removedItem))
            {
                _editingItem = null;
                _editingOriginalText = null;
                _editingTextBox = null;
            }
            if (ReferenceEquals(_lastMovedItem, removedItem))
            {
                _lastMovedItem = null;
                HideMoveToast(this, EventArgs.Empty);
            }
            _items.Remove(removedItem);
            if (removedItem.Date is { } removedDate && _cellsByDate.TryGetValue(removedDate, out var cell))
            {
                cell.Items.Remove(removedItem);
                cell.RefreshPreview();
            }
            _completedItemIds.Remove(removedItem.Id);
        }
        RefreshSummary();
        CaptureState();
        NotifyStateChanged();
    }

    private void ClearCompleted_Click(object sender, RoutedEventArgs e)
    {
        CaptureState();
        var today = DateTime.Today;
        if (!State.WeeklyView && !State.HideCompleted)
        {
            // 清掉已完成项之前，让仍显示的几条先滑出去。
            foreach (var item in _todayItems.Where(x =>
                         x.IsCompleted &&
                         TodoService.BelongsToTodayList(
                             x, today, State.CarryOverIncomplete)))
            {
                if (TodoList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                    CardMotionAnimator.AnimateItemExit(container, TodoMotionOverlay);
            }
        }
        // If nothing was removed, there is nothing to rebuild or save.
        if (TodoService.RemoveCompleted(
                State,
                x => TodoService.BelongsToTodayList(
                    x, today, State.CarryOverIncomplete)) == 0) return;
        _items.Clear();
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        SyncCompletedSnapshot();
        foreach (var item in State.Items)
            _items.Add(item);
        RefreshSummary();
        NotifyStateChanged();
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        Move(sender, -1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        Move(sender, 1);
    }

    /// <summary>
    /// In calendar mode a dated item moves among its own day's items. Otherwise it moves within the
    /// set that BelongsToTodayList admits, so items outside today's list are skipped over. A false
    /// result leaves everything untouched.
    /// </summary>
    private void Move(object sender, int offset)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        CaptureState();
        var moved = State.WeeklyView && item.Date is { } itemDate
            ? TodoService.MoveWithinDate(State, item.Id, offset)
            : TodoService.MoveWithinScope(
                State,
                item.Id,
                offset,
                x => TodoService.BelongsToTodayList(
                    x, DateTime.Today, State.CarryOverIncomplete));
        if (!moved)
            return;
        ReloadItems();
        if (State.WeeklyView && item.Date is { } movedDate &&
            _cellsByDate.TryGetValue(movedDate, out var cell))
            ResortCell(cell);
        NotifyStateChanged();
    }

    private void SetKindToEvent_Click(object sender, RoutedEventArgs e)
    {
        SetItemKind(sender, TodoItemKind.Event);
    }

    private void SetKindToTodo_Click(object sender, RoutedEventArgs e)
    {
        SetItemKind(sender, TodoItemKind.Todo);
    }

    /// <summary>
    /// A change to a countdown needs a target date, so it goes through the date editor instead of
    /// SetItemKind.
    /// </summary>
    private void SetKindToCountdown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item) return;
        OpenDeadlineEditor(item, convertToCountdown: true);
    }

    private void SetItemKind(object sender, TodoItemKind kind)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        CaptureState();
        if (!TodoService.SetKind(State, item.Id, kind)) return;
        RefreshAfterKindOrTimeChange(item);
    }

    /// <summary>
    /// Toggles whether the item stays in today's list. Only the today list depends on this flag, so
    /// no cell refresh is needed.
    /// </summary>
    private void TogglePersistent_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        CaptureState();
        if (!TodoService.SetPersistent(State, item.Id, !item.IsPersistent))
            return;
        SyncTodayItems();
        RefreshSummary();
        NotifyStateChanged();
    }

    /// <summary>
    /// Opens a time entry filled with the current time in 24-hour form; blank input clears the
    /// time. Typing 9:05 or 09:05 sets 09:05.
    /// </summary>
    private void SetTime_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;

        var box = new TextBox
        {
            Width = 72,
            MaxLength = 5,
            Padding = new Thickness(4, 2, 4, 2),
            Text = item.Time?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ToolTip = "输入时间，如 14:30；留空清除"
        };
        AutomationProperties.SetName(box, "行程时间");
        OpenEntryPopup<TimeOnly?>(box, TryParseEventTime, time =>
        {
            CaptureState();
            if (TodoService.SetTime(State, item.Id, time))
                RefreshAfterKindOrTimeChange(item);
        });
    }

    /// <summary>
    /// Parser shape shared by the time and date entries; a false result rejects the input and keeps
    /// the popup open.
    /// </summary>
    private delegate bool EntryParser<T>(string text, out T value);

    /// <summary>
    /// Opens a small popup at the pointer holding <paramref name="box"/>: Esc closes it, Enter
    /// closes it and applies the parsed value. Invalid input keeps the popup open, marks the box
    /// and selects the text for retyping; blank input parses as a cleared value.
    /// </summary>
    private Popup OpenEntryPopup<T>(TextBox box, EntryParser<T> parse, Action<T> apply)
    {
        var primary = new SolidColorBrush(Color.FromRgb(0x3E, 0x77, 0xB5));
        var popup = new Popup
        {
            Child = new Border
            {
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.White,
                BorderBrush = primary,
                BorderThickness = new Thickness(1),
                Child = box
            },
            Placement = PlacementMode.MousePoint,
            StaysOpen = false,
            AllowsTransparency = true,
            PlacementTarget = this
        };
        // PreviewKeyDown on the box runs before the TextBox handles Enter or Esc. apply is called
        // after the popup is closed, so its work, such as reloading lists, happens with the popup
        // gone.
        box.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                popup.IsOpen = false;
            }
            else if (args.Key == Key.Enter)
            {
                args.Handled = true;
                if (!parse(box.Text, out var value))
                {
                    box.BorderBrush = Brushes.IndianRed;
                    box.SelectAll();
                    return;
                }
                popup.IsOpen = false;
                apply(value);
            }
        };
        // Focus is deferred past the Opened event so the popup's window exists and can take
        // keyboard focus.
        popup.Opened += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Input);
        // Opening is queued at Input priority rather than done at once, so it happens after the
        // current input event completes.
        _ = Dispatcher.BeginInvoke(() => popup.IsOpen = true, DispatcherPriority.Input);
        return popup;
    }

    /// <summary>
    /// Accepts H:mm or HH:mm after trimming and after turning a full-width colon into an ASCII one.
    /// Blank input succeeds with null, which means clear. "9：05" becomes "9:05" and parses to
    /// 09:05, while "905" or "25:00" fails.
    /// </summary>
    internal static bool TryParseEventTime(string text, out TimeOnly? time)
    {
        time = null;
        var normalized = text.Trim().Replace('：', ':');
        if (normalized.Length == 0) return true;
        if (TimeOnly.TryParseExact(
                normalized, ["H:mm", "HH:mm"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            time = parsed;
            return true;
        }
        return false;
    }

    private void SetTargetDate_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item) return;
        OpenDeadlineEditor(item, convertToCountdown: false);
    }

    /// <summary>
    /// 日期输入浮层：待办设截止日，倒数日设目标日；convertToCountdown 时同时改为倒数日
    /// （留空则用条目所在日）。
    /// </summary>
    private void OpenDeadlineEditor(TodoItemState item, bool convertToCountdown)
    {
        // Closes any earlier date popup, so only one is open at a time.
        DeadlinePopup?.IsOpen = false;
        var box = new TextBox
        {
            Width = 120,
            Padding = new Thickness(4, 2, 4, 2),
            Text = item.DeadlineDate?.ToString("yyyy-M-d", System.Globalization.CultureInfo.InvariantCulture) ?? "",
            ToolTip = "输入日期，如 2025-3-1 或 3-1；留空清除"
        };
        AutomationProperties.SetName(box, convertToCountdown ? "倒数日目标日期" : "日期");
        // The lambda adapts TryParseTargetDate, which has an optional third parameter, to the
        // two-argument EntryParser shape.
        var popup = OpenEntryPopup<DateTime?>(box, (string text, out DateTime? date) => TryParseTargetDate(text, out date), date =>
        {
            CaptureState();
            var previousDate = item.Date;
            // When converting, the kind change alone counts as a change, and a blank date leaves
            // the deadline untouched. Otherwise the deadline is set, or for blank input it is
            // cleared together with its time, because the time is passed only when a date is
            // given.
            var changed = convertToCountdown && TodoService.SetKind(State, item.Id, TodoItemKind.Countdown);
            if (!convertToCountdown || date is not null)
                changed |= TodoService.SetDeadline(State, item.Id, date, date is null ? null : item.DeadlineTime);
            if (changed)
                RefreshAfterDeadlineChange(item, previousDate);
        });
        DeadlinePopup = popup;
        // DeadlinePopup is cleared only if it still points at this popup, so closing an older
        // popup cannot wipe out a newer one.
        popup.Closed += (_, _) =>
        {
            if (ReferenceEquals(DeadlinePopup, popup)) DeadlinePopup = null;
        };
    }

    /// <summary>
    /// A new deadline can move the item to another date. Besides the item's current cell, the cell
    /// of its former date is therefore resorted.
    /// </summary>
    private void RefreshAfterDeadlineChange(TodoItemState item, DateTime? previousDate)
    {
        TodoService.NormalizeTodayCompletionOrder(State, DateTime.Today);
        RefreshAfterKindOrTimeChange(item);
        if (previousDate is { } oldDate && oldDate != item.Date && _cellsByDate.TryGetValue(oldDate, out var cell))
            ResortCell(cell);
    }

    /// <summary>
    /// Parses either a full date with a year of 1990 or later, or a month-day pair, after mapping
    /// full-width separators to ASCII. A month-day pair gets the first year, from today's year up
    /// to eight years on, in which that day exists and falls on or after today. If today is the 2nd
    /// of March of year Y, "3-1" gives the 1st of March of Y+1, and "2-29" gives the 29th of
    /// February of the next leap year.
    /// </summary>
    internal static bool TryParseTargetDate(
        string text,
        out DateTime? date,
        DateTime? today = null)
    {
        date = null;
        var baseDate = (today ?? DateTime.Today).Date;
        var normalized = text.Trim()
            .Replace('－', '-')
            .Replace('／', '/')
            .Replace('．', '.')
            .Replace('。', '.');
        if (normalized.Length == 0) return true;
        if (DateTime.TryParseExact(
                normalized, ["yyyy-M-d", "yyyy/M/d", "yyyy.M.d", "yyyy年M月d日"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
        {
            if (parsed.Year < 1990) return false;
            date = parsed.Date;
            return true;
        }
        // Prefixing the year 2000, a leap year, lets the 29th of February parse. Only the month
        // and day are kept from this parse.
        if (DateTime.TryParseExact(
                $"2000-{normalized}", ["yyyy-M-d", "yyyy-M/d", "yyyy-M.d", "yyyy-M月d日"],
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsed))
        {
            // The year loop stops at 9999, so new DateTime never receives a year outside its
            // range.
            for (var year = baseDate.Year;
                 year <= Math.Min(9999, baseDate.Year + 8);
                 year++)
            {
                // Skips years in which the day does not exist, such as the 29th of February in a
                // year that is not a leap year.
                if (parsed.Day <= DateTime.DaysInMonth(year, parsed.Month))
                {
                    var candidate = new DateTime(year, parsed.Month, parsed.Day);
                    if (candidate >= baseDate)
                    {
                        date = candidate;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Shared refresh after a change of kind, time or date. Service methods may reorder items, so
    /// the lists are resynced from State and the item's cell is resorted.
    /// </summary>
    private void RefreshAfterKindOrTimeChange(TodoItemState item)
    {
        ReloadItems();
        ApplyCompletedVisibility();
        if (item.Date is { } itemDate && _cellsByDate.TryGetValue(itemDate, out var cell))
            ResortCell(cell);
        NotifyStateChanged();
    }

    /// <summary>
    /// Starts the exit animation on whichever visible list shows the row. It then drops every
    /// reference to the item (inline edit, undo toast, both collections, its cell, the completion
    /// set) before removing it from State, so no later step touches a deleted item.
    /// </summary>
    private void DeleteTodo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        // 先让行滑出，再移除数据。
        if (!State.WeeklyView &&
            TodoList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
            CardMotionAnimator.AnimateItemExit(container, TodoMotionOverlay);
        else if (State.WeeklyView && WeekPeekOverlay.Visibility == Visibility.Visible &&
            WeekPeekList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement weekPeekContainer)
            CardMotionAnimator.AnimateItemExit(weekPeekContainer, TodoMotionOverlay);
        if (ReferenceEquals(_editingItem, item))
        {
            _editingItem = null;
            _editingOriginalText = null;
            _editingTextBox = null;
        }
        if (ReferenceEquals(_lastMovedItem, item))
        {
            _lastMovedItem = null;
            HideMoveToast(this, EventArgs.Empty);
        }
        _items.Remove(item);
        if (item.Date is { } itemDate && _cellsByDate.TryGetValue(itemDate, out var cell))
            cell.Items.Remove(item);
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        _completedItemIds.Remove(item.Id);
        TodoService.Remove(State, item.Id);
        CaptureState();
        RefreshSummary();
        NotifyStateChanged();
    }

    /// <summary>
    /// Only file drops onto an item row are accepted; anything else shows the no-drop cursor.
    /// </summary>
    private void TodoRow_PreviewDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            (sender as FrameworkElement)?.DataContext is TodoItemState)
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void TodoRow_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) ||
            (sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        e.Handled = true;
        LinkDroppedPaths(item, e.Data);
    }

    /// <summary>
    /// Adds the dropped paths to the item, and saves only when the service reports more than zero
    /// added paths.
    /// </summary>
    internal void LinkDroppedPaths(TodoItemState item, System.Windows.IDataObject data)
    {
        if (data.GetData(DataFormats.FileDrop) is string[] paths &&
            TodoService.AddLinkedPaths(item, paths) > 0)
            NotifyStateChanged();
    }

    private void LinkFiles_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        var dialog = new OpenFileDialog
        {
            Title = "关联文件",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) == true &&
            TodoService.AddLinkedPaths(item, dialog.FileNames) > 0)
            NotifyStateChanged();
    }

    private void LinkFolders_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoItemState item)
            return;
        var dialog = new OpenFolderDialog { Title = "关联文件夹", Multiselect = true };
        if (dialog.ShowDialog(this) == true &&
            TodoService.AddLinkedPaths(item, dialog.FolderNames) > 0)
            NotifyStateChanged();
    }

    private void LinkedPath_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is string path)
            _ = OpenLinkedPathAsync(path);
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, which opens it with its associated program.
    /// </summary>
    private static async Task OpenLinkedPathAsync(string path)
    {
        await ShellLauncher.StartAsync(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// A link chip has the path string as its DataContext, so the owning item is found by walking
    /// up to the row.
    /// </summary>
    private void RemoveLinkedPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not string path)
            return;
        if (OwningItem(element) is { } item &&
            TodoService.RemoveLinkedPath(item, path))
            NotifyStateChanged();
    }

    /// <summary>
    /// Walks up the parents until it finds an element whose DataContext is an item. Visual nodes
    /// use the visual tree and other nodes the logical tree, because VisualTreeHelper.GetParent
    /// accepts only visuals.
    /// </summary>
    private static TodoItemState? OwningItem(FrameworkElement element)
    {
        for (DependencyObject? current = element; current is not null;)
        {
            if (current is FrameworkElement { DataContext: TodoItemState item })
                return item;
            current = current is Visual
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// Calendar cells get their own HideCompleted copy when they are created, so the grid is
    /// re-rendered. In list mode only row visibility changes.
    /// </summary>
    private void ToggleCompletedVisibility_Click(object sender, RoutedEventArgs e)
    {
        State.HideCompleted = !State.HideCompleted;
        if (State.WeeklyView)
            RenderWeekView();
        else
            ApplyCompletedVisibility();
        RefreshSummary();
        NotifyStateChanged();
    }

    /// <summary>
    /// Compares the window position after a user drag with where the toggle last put it: within 1
    /// px in physical pixels and within 0.5 in DIPs. A larger shift means the user chose a new
    /// place, so the remembered list anchor is dropped and switching back positions from the
    /// current calendar card instead.
    /// </summary>
    protected override void OnDragEnded()
    {
        // 用户拖动过周历窗口后，之前记下的锚点与周历落点作废。
        var movedPx = _weeklyAppliedPositionPx is { } appliedPx &&
            WindowHandle != 0 &&
            DockNativeMethods.GetWindowRect(WindowHandle, out var liveRect) &&
            (Math.Abs(liveRect.Left - appliedPx.Left) > 1 ||
             Math.Abs(liveRect.Top - appliedPx.Top) > 1);
        var movedDip = _weeklyAppliedPosition is { } applied &&
            (Math.Abs(Left - applied.Left) > 0.5 ||
             Math.Abs(Top - applied.Top) > 0.5);
        if (movedPx || movedDip)
        {
            _preWeeklyAnchor = null;
            _weeklyAppliedPosition = null;
            _preWeeklyAnchorPx = null;
            _weeklyAppliedPositionPx = null;
        }
        base.OnDragEnded();
    }

    /// <summary>
    /// Switches views while keeping each view's own size. The current size is stored for the view
    /// being left, and the target size comes from the stored size of the other view. Going to
    /// calendar mode remembers the list position as an anchor and clamps the size to the calendar
    /// minimums; going back uses that anchor and then forgets it. If no list size was ever stored,
    /// a default WindowPlacement supplies the size.
    /// </summary>
    private void ToggleViewMode_Click(object sender, RoutedEventArgs e)
    {
        // 两种样式共用这一张卡：先让还在半途的折叠/展开瞬时定格，避免切换样式时卡片身高半截停住。
        _foldAnimator.Snap();
        // Ghosts left by exit animations in the old view would otherwise stay visible over the new
        // layout.
        TodoMotionOverlay.Children.Clear();
        var currentWidth = ActualWidth > 0 ? ActualWidth : Width;
        var currentHeight = ActualHeight > 0 ? ActualHeight : Height;
        var currentGeometry = new CardRect(Left, Top, currentWidth, currentHeight);

        if (State.WeeklyView)
        {
            State.WeeklyWidth = currentWidth;
            State.WeeklyHeight = currentHeight;
        }
        else
        {
            State.ListWidth = currentWidth;
            State.ListHeight = currentHeight;
            _preWeeklyAnchor = (Left, Top);
            _preWeeklyAnchorPx = WindowHandle is not 0 && DockNativeMethods.GetWindowRect(WindowHandle, out var preRect)
                ? (preRect.Left, preRect.Top)
                : null;
        }

        var willWeeklyView = !State.WeeklyView;
        var placementSource = new WindowPlacement();
        var (targetWidth, targetHeight) = willWeeklyView
            ? (
                Math.Max(State.WeeklyWidth > 0 ? State.WeeklyWidth : currentWidth, WeeklyMinimumWidth),
                Math.Max(
                    State.WeeklyHeight > 0 ? State.WeeklyHeight : currentHeight,
                    WeeklyMinimumHeight))
            : State.ListWidth > 0
                ? (State.ListWidth, State.ListHeight)
                : (placementSource.Width, placementSource.Height);

        (double Left, double Top)? anchor = willWeeklyView ? null : _preWeeklyAnchor;
        (int Left, int Top)? anchorPx = willWeeklyView ? null : _preWeeklyAnchorPx;
        // The anchor is used up by this return trip; it has already been copied into anchor and
        // anchorPx above.
        if (!willWeeklyView)
        {
            _preWeeklyAnchor = null;
            _weeklyAppliedPosition = null;
            _preWeeklyAnchorPx = null;
            _weeklyAppliedPositionPx = null;
        }

        State.WeeklyView = willWeeklyView;
        // A size of zero leaves nothing usable to apply, so only the view flag changes.
        if (targetWidth > 0 && targetHeight > 0)
        {
            MinWidth = State.WeeklyView ? WeeklyMinimumWidth : ListMinimumWidth;
            MinHeight = State.WeeklyView ? WeeklyMinimumHeight : ListMinimumHeight;
            // When the native window rectangle and its monitor are available, placement is
            // computed and applied in physical pixels, avoiding rounding drift between DPI scales.
            // Otherwise the DIP path below uses the WPF work area.
            if (WindowHandle != 0 &&
                DockNativeMethods.GetWindowRect(WindowHandle, out var native) &&
                TryResolveTargetMonitor(native) is { } targetMonitor)
            {
                // 按窗口所在显示器的物理像素直接定位；显示器 DPI 不可用（报 0）时退回窗口自身的缩放。
                var currentScale = targetMonitor.Dpi > 0
                    ? targetMonitor.Dpi / ScreenProfileAccessor.DefaultDpi
                    : Math.Max(1d, VisualTreeHelper.GetDpi(this).DpiScaleX);
                var targetPixelBounds = ComputeToggledMonitorPixelBounds(
                    new PixelRect(native.Left, native.Top, native.Right, native.Bottom),
                    targetWidth,
                    targetHeight,
                    targetMonitor.WorkingArea,
                    currentScale,
                    anchorPx);
                ApplyPhysicalBoundsTwoPass(WindowHandle, targetPixelBounds);
                // Records where the calendar card actually landed, so OnDragEnded can later tell a
                // user move from this placement.
                if (State.WeeklyView)
                {
                    _weeklyAppliedPosition = (Left, Top);
                    // 记下实际落点，读不到时用目标矩形。
                    _weeklyAppliedPositionPx = DockNativeMethods.GetWindowRect(WindowHandle, out var resolvedRect)
                        ? (resolvedRect.Left, resolvedRect.Top)
                        : (targetPixelBounds.Left, targetPixelBounds.Top);
                }
            }
            else
            {
                var (pendingLeft, pendingTop) = TodoViewPlacementRules.ComputeToggledPosition(
                    currentGeometry,
                    targetWidth,
                    targetHeight,
                    CurrentWorkAreaDip(),
                    anchor);
                Left = pendingLeft;
                Top = pendingTop;
                Width = targetWidth;
                Height = targetHeight;
                if (State.WeeklyView) _weeklyAppliedPosition = (Left, Top);
            }
        }

        ApplyViewMode();
        NotifyStateChanged();
    }

    internal static PixelRect ComputeToggledMonitorPixelBounds(
        PixelRect currentPx,
        double targetWidthDip,
        double targetHeightDip,
        PixelRect workAreaPx,
        double scale,
        (int Left, int Top)? savedAnchorPx)
    {
        // A scale of 0 or less is treated as 1, so the divisions below stay finite.
        var inverseScale = scale > 0 ? scale : 1;
        var currentDip = new CardRect(
            (currentPx.Left - workAreaPx.Left) / inverseScale,
            (currentPx.Top - workAreaPx.Top) / inverseScale,
            currentPx.Width / inverseScale,
            currentPx.Height / inverseScale);
        var anchorDip = savedAnchorPx is { } saved
            ? ((double Left, double Top)?)((saved.Left - workAreaPx.Left) / inverseScale,
                (saved.Top - workAreaPx.Top) / inverseScale)
            : null;
        var origin = TodoViewPlacementRules.ComputeToggledPosition(
            currentDip,
            targetWidthDip,
            targetHeightDip,
            new CardRect(0, 0, workAreaPx.Width / inverseScale, workAreaPx.Height / inverseScale),
            anchorDip);

        var left = workAreaPx.Left + (int)Math.Round(origin.Left * inverseScale);
        var top = workAreaPx.Top + (int)Math.Round(origin.Top * inverseScale);
        var width = Math.Max(1, (int)Math.Round(targetWidthDip * inverseScale));
        var height = Math.Max(1, (int)Math.Round(targetHeightDip * inverseScale));
        return new PixelRect(left, top, left + width, top + height);
    }

    /// <summary>
    /// Uses half-open bounds, so a center exactly on a shared edge belongs to the monitor to its
    /// right or below. It returns null only when the catalog lists no monitors.
    /// </summary>
    private static MonitorSnapshot? TryResolveTargetMonitor(DockNativeMethods.NativeRect native)
    {
        // 取窗口中心所在的显示器；找不到时退回主显示器，再退回第一个。
        var snapshot = MonitorCatalog.GetAll();
        if (snapshot.Count == 0) return null;
        var centerX = (native.Left + native.Right) / 2;
        var centerY = (native.Top + native.Bottom) / 2;
        return snapshot.FirstOrDefault(candidate =>
                   centerX >= candidate.Bounds.Left && centerX < candidate.Bounds.Right &&
                   centerY >= candidate.Bounds.Top && centerY < candidate.Bounds.Bottom)
               ?? snapshot.FirstOrDefault(candidate => candidate.IsPrimary)
               ?? snapshot[0];
    }

    /// <summary>
    /// 按物理像素设置窗口矩形；若系统换算后仍与目标不一致，再设置一次。
    /// </summary>
    private static void ApplyPhysicalBoundsTwoPass(nint handle, PixelRect target)
    {
        // The flags leave z-order and activation untouched. The loop exits as soon as
        // GetWindowRect reports exactly the target, so a window already in place gets no call.
        const uint flags = NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate;
        for (var pass = 0; pass < 2; pass++)
        {
            if (DockNativeMethods.GetWindowRect(handle, out var current) &&
                new PixelRect(current.Left, current.Top, current.Right, current.Bottom) == target)
                break;
            NativeMethods.SetWindowPos(
                handle, 0,
                target.Left, target.Top, target.Width, target.Height, flags);
        }
    }

    /// <summary>
    /// Work area of the primary display in DIPs. It is used only when ToggleViewMode_Click cannot
    /// resolve a monitor for the native path.
    /// </summary>
    private CardRect CurrentWorkAreaDip()
    {
        var area = SystemParameters.WorkArea;
        return new CardRect(area.Left, area.Top, area.Width, area.Height);
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        SetCollapsed(!State.IsCollapsed, animate: true);
        NotifyStateChanged();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).OpenSettings(SettingsNavigationRules.ComponentsPageKey, this);
    }

    /// <summary>折叠动画要带走的正文元素：第 0 行标题栏之外的一切，外加标题分隔线。</summary>
    private UIElement[] FoldBodyElements() =>
        TodoLayout.Children
            .OfType<FrameworkElement>()
            .Where(element => Grid.GetRow(element) > 0)
            .Append(TitleDivider)
            .ToArray();

    /// <summary>
    /// Switches between the full card and a title strip of CollapsedHeight. The expanded height is
    /// stored only when the card goes from expanded to collapsed, so collapsing twice does not
    /// overwrite it with the strip height. With animation, the body is hidden and the height locked
    /// in the animator's completion callback; otherwise this happens at once, after Snap stops any
    /// running fold.
    /// </summary>
    internal void SetCollapsed(bool collapsed, bool animate = false)
    {
        if (collapsed && !State.IsCollapsed)
            State.ExpandedHeight = Height;
        State.IsCollapsed = collapsed;
        CollapseButton.Content = collapsed ? "\uE70D" : "\uE70E";
        CollapseButton.ToolTip = collapsed ? "展开待办卡片" : "收起成标题条";
        CollapsedSummaryText.Visibility =
            collapsed ? Visibility.Visible : Visibility.Collapsed;
        RefreshCollapsedSummary();
        var bodyElements = FoldBodyElements();

        if (collapsed)
        {
            // 收起时关闭浮层，并隐藏视图切换与新增按钮。
            CloseDayPeek();
            TodoMotionOverlay.Children.Clear();
            ViewModeButton.Visibility = Visibility.Collapsed;
            AddTodoButton.Visibility = Visibility.Collapsed;
            if (animate && IsLoaded && CardMotionAnimator.IsAnimationEnabled)
                _foldAnimator.BeginCollapse(CollapsedHeight, bodyElements, () =>
                {
                    foreach (var element in bodyElements)
                        element.Visibility = Visibility.Collapsed;
                    MinHeight = CollapsedHeight;
                    MaxHeight = CollapsedHeight;
                    Height = CollapsedHeight;
                });
            else
            {
                _foldAnimator.Snap();
                foreach (var element in bodyElements)
                    element.Visibility = Visibility.Collapsed;
                MinHeight = CollapsedHeight;
                MaxHeight = CollapsedHeight;
                Height = CollapsedHeight;
            }
            return;
        }

        foreach (var element in bodyElements)
            element.Visibility = Visibility.Visible;
        ViewModeButton.Visibility = Visibility.Visible;
        AddTodoButton.Visibility = Visibility.Visible;
        MaxHeight = double.PositiveInfinity;
        // Restores at least ListMinimumHeight; a stored height of 0 falls back to the current
        // height. ApplyViewMode then raises the height further if the calendar minimum is larger.
        Height = Math.Max(
            ListMinimumHeight,
            State.ExpandedHeight > 0 ? State.ExpandedHeight : Height);
        ApplyViewMode();
        // 折叠期间跨日也要刷新的倒数日卡片，重算一次确保回来时显示正确。
        foreach (var countdown in _items.Where(x => x.Kind == TodoItemKind.Countdown))
            countdown.RefreshCountdownLabel();
        // The expand animation runs from the strip height to the restored Height.
        if (animate && IsLoaded && CardMotionAnimator.IsAnimationEnabled)
            _foldAnimator.BeginExpand(CollapsedHeight, Height, bodyElements);
        else
            _foldAnimator.Snap();
    }

    /// <summary>
    /// Reads the font the content resources currently use, so it can be passed to the day editor.
    /// </summary>
    public FontFamily ContentFontFamily =>
        (System.Windows.Media.FontFamily)Resources["TodoContentFont"];

    /// <summary>
    /// A blank name clears the stored font and falls back to the UiFont resource. Otherwise the
    /// name is resolved against the installed fonts, and the resolved value, possibly null, is
    /// stored.
    /// </summary>
    public void SetContentFontFamily(string? fontName)
    {
        var effective = string.IsNullOrWhiteSpace(fontName)
            ? null
            : InstalledFontCatalog.Resolve(fontName);
        State.FontFamily = effective;
        Resources["TodoContentFont"] = effective is not null
            ? InstalledFontCatalog.Create(effective)
            : (FontFamily)FindResource("UiFont");
    }

    /// <summary>
    /// The scale is coerced first, then stored and applied to every key in ScaledFontSizes.
    /// </summary>
    public void SetContentFontScale(double scale)
    {
        ContentFontScale = DesktopExperienceRules.CoerceFontScale(scale);
        State.FontScale = ContentFontScale;
        foreach (var (key, baseSize) in ScaledFontSizes)
            Resources[key] = baseSize * ContentFontScale;
    }

    /// <summary>
    /// Clamps the count to 1..5 and ignores calls that change nothing. When the calendar is
    /// visible, the height is clamped between the new minimum and the minimum plus 120: with three
    /// weeks the minimum is 400, so a card 700 tall shrinks to 520 and a card 300 tall grows to
    /// 400.
    /// </summary>
    public void SetWeeklyWeekCount(int weeks)
    {
        var clamped = Math.Clamp(weeks, 1, 5);
        if (State.WeeklyWeekCount == clamped)
            return;
        State.WeeklyWeekCount = clamped;
        ApplyViewMode();
        if (State.WeeklyView && !State.IsCollapsed)
        {
            Height = Math.Max(WeeklyMinimumHeight, Math.Min(Height, WeeklyMinimumHeight + 120));
            // 卡片窗口尺寸随着本次调整整体变化，待布局刷新后再把它钳回工作区。
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded, EnsureFullyOnScreen);
        }
        NotifyStateChanged();
    }

    public void SetWeekStartsOnSunday(bool weekStartsOnSunday)
    {
        if (State.WeekStartsOnSunday == weekStartsOnSunday) return;
        State.WeekStartsOnSunday = weekStartsOnSunday;
        if (State.WeeklyView)
            RenderWeekView();
        NotifyStateChanged();
    }

    /// <summary>
    /// Carry-over decides which items belong to today's list, so both order normalization and the
    /// today list are refreshed.
    /// </summary>
    public void SetCarryOverIncomplete(bool carryOverIncomplete)
    {
        if (State.CarryOverIncomplete == carryOverIncomplete) return;
        State.CarryOverIncomplete = carryOverIncomplete;
        NormalizeTodayList();
        SyncTodayItems();
        RefreshSummary();
        NotifyStateChanged();
    }

    /// <summary>
    /// Builds a new menu on each click, with the current row count checked.
    /// </summary>
    private void WeekCountButton_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = WeekCountButton, Placement = PlacementMode.Bottom };
        for (var count = 1; count <= 5; count++)
        {
            // Copy of the loop variable, so each Click closure keeps its own count instead of
            // sharing the loop's variable.
            var value = count;
            var item = new MenuItem
            {
                Header = $"{value} 周",
                IsCheckable = true,
                IsChecked = value == WeeklyRowCount
            };
            item.Click += (_, _) => SetWeeklyWeekCount(value);
            menu.Items.Add(item);
        }
        WeekCountButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void WeekStartButton_Click(object sender, RoutedEventArgs e)
    {
        SetWeekStartsOnSunday(!State.WeekStartsOnSunday);
    }

    private void WeekPrev_Click(object sender, RoutedEventArgs e)
    {
        _weekOffset = Math.Max(_weekOffset - 1, -WeeklyOffsetLimit);
        RenderWeekView();
    }

    private void WeekNext_Click(object sender, RoutedEventArgs e)
    {
        _weekOffset = Math.Min(_weekOffset + 1, WeeklyOffsetLimit);
        RenderWeekView();
    }

    private void WeekToday_Click(object sender, RoutedEventArgs e)
    {
        _weekOffset = 0;
        RenderWeekView();
    }

    /// <summary>
    /// A double click opens the modal day editor; a single click only selects the cell.
    /// </summary>
    private void WeekCellSurface_Click(object sender, MouseButtonEventArgs e)
    {
        // 消费事件，避免继续冒泡到窗口。
        e.Handled = true;
        if (sender is not FrameworkElement { DataContext: WeekCellView cell }) return;
        if (e.ClickCount >= 2)
        {
            OpenDayEditor(cell);
            e.Handled = true;
            return;
        }
        SelectCell(cell);
        e.Handled = true;
    }

    /// <summary>
    /// 首次按下时给单元格内的滚动容器挂一次处理器（含已处理事件），
    /// 让点在列表项上的点击也能选中单元格；点在复选框、按钮或正在编辑的文本框上时不处理。
    /// </summary>
    private void WeekCellSurface_Preview(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border border) return;
        if (FindVisualChild<ScrollViewer>(border) is not { } scroller) return;
        // Skips when this border is already hooked to the same scroller. A different scroller
        // means the template was regenerated, so the old entry is replaced.
        if (CellScrollHooked.TryGetValue(border, out var hooked) && ReferenceEquals(hooked, scroller)) return;
        CellScrollHooked.Remove(border);
        CellScrollHooked.Add(border, scroller);
        // handledEventsToo is true, so clicks that the list items already handled still reach the
        // cell.
        scroller.AddHandler(
            UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler((_, e2) =>
            {
                if (e2.OriginalSource is DependencyObject source &&
                    HitsInteractiveChild(source, scroller))
                    return;
                WeekCellSurface_Click(border, e2);
            }),
            true);
    }

    /// <summary>从命中源向上直到容器，是否经过复选框、按钮或持有键盘焦点的文本框。</summary>
    private static bool HitsInteractiveChild(DependencyObject source, DependencyObject container)
    {
        for (DependencyObject? walk = source; walk is not null && walk != container;
             walk = walk is Visual
                 ? VisualTreeHelper.GetParent(walk)
                 : LogicalTreeHelper.GetParent(walk))
            if (walk is CheckBox or ButtonBase
                || (walk is TextBox walkBox && walkBox.IsKeyboardFocusWithin))
                return true;
        return false;
    }

    /// <summary>
    /// The list that dwell-to-drag may act on: the peek list while the overlay is open on a cell
    /// with no inline edit, or the today list while it is visible and the title is not being
    /// edited. Null blocks arming.
    /// </summary>
    private ItemsControl? ActiveDragList
    {
        get
        {
            if (State.WeeklyView)
            {
                if (WeekPeekOverlay.Visibility != Visibility.Visible || _peekCell is null ||
                    _editingItem is not null)
                    return null;
                return WeekPeekList;
            }
            if (ListHost.Visibility != Visibility.Visible || IsTitleEditing)
                return null;
            return TodoList;
        }
    }

    /// <summary>
    /// A right click interrupts a pending dwell or an armed drag, but not a drag in progress.
    /// </summary>
    protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
        base.OnPreviewMouseRightButtonDown(e);
    }

    /// <summary>
    /// An armed drag becomes Dragging only if every check holds: the press lands on the same row of
    /// the same active list, the item is still in that list, the press is not on a checkbox, button
    /// or edited text box, and the row can capture the mouse. Any failed check cancels the arm. The
    /// press is then marked handled so the row's controls do not react to it.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;

        // 浮层打开时，按在浮层面板与通知条之外就先收起浮层（拖拽进行中除外）。
        if (WeekPeekOverlay.Visibility == Visibility.Visible &&
            _peekDragPhase != PeekDragPhase.Dragging &&
            e.OriginalSource is Visual pressVisual &&
            PresentationSource.FromVisual(pressVisual)?.RootVisual == this &&
            !WeekPeekPanel.IsAncestorOf(pressVisual) &&
            !MoveToast.IsAncestorOf(pressVisual))
            CloseDayPeek();

        if (_peekDragPhase != PeekDragPhase.HoverArmed)
            return;
        var list = _peekDragList;
        if (list is null || !ReferenceEquals(list, ActiveDragList))
        {
            CancelPeekDrag();
            return;
        }
        // 周历浮层已关闭或正在编辑文字时，放弃武装。
        if (ReferenceEquals(list, WeekPeekList) && (_peekCell is null || _editingItem is not null))
        {
            CancelPeekDrag();
            return;
        }
        // 点到行内控件（复选框、按钮、编辑中的文本框）时让位于控件本身。
        if (_peekDragContainer is not null &&
            e.OriginalSource is DependencyObject clickSource &&
            HitsInteractiveChild(clickSource, _peekDragContainer))
        {
            CancelPeekDrag();
            return;
        }
        if (e.OriginalSource is not DependencyObject source ||
            FindRowContainer(source, list) is not { } container ||
            !ReferenceEquals(container, _peekDragContainer))
        {
            CancelPeekDrag();
            return;
        }
        var item = _peekDragItem;
        if (item is null || !(ReferenceEquals(list, WeekPeekList)
                ? _peekCell is not null && _peekCell.Items.Contains(item)
                : _items.Contains(item) && TodoService.BelongsToTodayList(
                    item, DateTime.Today, State.CarryOverIncomplete)))
        {
            CancelPeekDrag();
            return;
        }
        // Capture keeps move and release events coming to this row even when the pointer leaves
        // it.
        if (!_peekDragContainer.CaptureMouse())
        {
            CancelPeekDrag();
            return;
        }
        // 容器丢失鼠标捕获时结算拖拽。
        _peekDragContainer.LostMouseCapture -= PeekDragContainer_LostMouseCapture;
        _peekDragContainer.LostMouseCapture += PeekDragContainer_LostMouseCapture;
        _peekPressPoint = e.GetPosition(list);
        _peekContainerClickPoint = e.GetPosition(_peekDragContainer);
        _peekEverDragged = false;
        _peekDragPhase = PeekDragPhase.Dragging;
        e.Handled = true;
    }

    /// <summary>
    /// While armed, moving further than the system drag distance from the arm point cancels the arm
    /// and starts a new dwell at the new spot. While dragging, the row follows the pointer. In any
    /// other phase the dwell is tracked.
    /// </summary>
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (_peekDragPhase == PeekDragPhase.HoverArmed)
        {
            if (_peekDragList is null || !ReferenceEquals(_peekDragList, ActiveDragList))
            {
                CancelPeekDrag();
                return;
            }
            var pos = e.GetPosition(_peekDragList);
            if (Math.Abs(pos.X - _peekArmPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(pos.Y - _peekArmPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                CancelPeekDrag();
                UpdatePeekDwell(e);
            }
            return;
        }

        if (_peekDragPhase == PeekDragPhase.Dragging)
        {
            if (_peekDragList is null)
            {
                CancelPeekDrag();
                return;
            }
            DoPeekDragMove(e.GetPosition(_peekDragList));
            e.Handled = true;
            return;
        }

        UpdatePeekDwell(e);
    }

    /// <summary>
    /// Releasing the button ends a drag and applies the drop; a release in other phases does
    /// nothing here.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_peekDragPhase == PeekDragPhase.Dragging)
            SettlePeekDrag();
    }

    /// <summary>
    /// 鼠标（未按键）在当前可见列表的某一行上静止 300 ms 即武装拖拽；
    /// 复选框、按钮、编辑中的文本框上方不计。之后按下左键拖动即可重排，松手按落点结算。
    /// 停留期间移动超过系统拖拽阈值会重新计时。
    /// </summary>
    private void UpdatePeekDwell(MouseEventArgs e)
    {
        // A pressed button, no usable list, a position off a visible row, or a position over an
        // interactive child stops the dwell.
        var list = ActiveDragList;
        if (list is null || Mouse.LeftButton == MouseButtonState.Pressed)
        {
            _peekDwellTimer?.Stop();
            _peekDwellSource = null;
            return;
        }
        if (e.OriginalSource is not DependencyObject source ||
            FindRowContainer(source, list) is not { Visibility: Visibility.Visible } row ||
            HitsInteractiveChild(source, row))
        {
            _peekDwellTimer?.Stop();
            _peekDwellSource = null;
            return;
        }
        // The source is refreshed on every move, so the tick resolves the row under the latest
        // pointer position.
        _peekDwellSource = source;
        var pos = e.GetPosition(list);
        if (_peekDwellTimer is { IsEnabled: true } &&
            Math.Abs(pos.X - _peekDwellAnchor.X) <= SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _peekDwellAnchor.Y) <= SystemParameters.MinimumVerticalDragDistance)
            return;   // 仍在阈值内且正在计时，继续等待。
        _peekDwellAnchor = pos;
        // The timer is created once and reused; the Tick handler is removed before being added so
        // it stays attached once.
        _peekDwellTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _peekDwellTimer.Tick -= PeekDwellTimer_Tick;
        _peekDwellTimer.Tick += PeekDwellTimer_Tick;
        _peekDwellTimer.Stop();
        _peekDwellTimer.Start();
    }

    /// <summary>
    /// Any key stops the dwell. Esc is checked in layers: it cancels an active drag first,
    /// otherwise an arm, otherwise it closes the day peek when no inline edit is open.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (e.Key != Key.Escape)
        {
            // 其他按键只打断停悬武装。
            if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
            return;
        }
        if (_peekDragPhase == PeekDragPhase.Dragging)
        {
            CancelPeekDrag();
            e.Handled = true;
            return;
        }
        if (_peekDragPhase == PeekDragPhase.HoverArmed)
        {
            // Esc 只取消武装；焦点在文本框时放行，让文本框自己处理 Esc。
            CancelPeekDrag();
            if (Keyboard.FocusedElement is TextBox)
                return;
            e.Handled = true;
            return;
        }
        if (_editingItem is null && WeekPeekOverlay.Visibility == Visibility.Visible)
        {
            CloseDayPeek();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing activation clears the pending-focus mark and schedules a prune, so a blank row from
    /// quick add disappears if the user leaves without typing.
    /// </summary>
    protected override void OnDeactivated(EventArgs e)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
        // 拖拽进行中保留浮层。
        if (WeekPeekOverlay.Visibility == Visibility.Visible &&
            _peekDragPhase != PeekDragPhase.Dragging)
            CloseDayPeek();
        _pendingFocusItem = null;
        SchedulePruneBlankItems();
        base.OnDeactivated(e);
    }

    /// <summary>
    /// The base runs first, so the owned day editor closes only when the close was not cancelled.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (!e.Cancel)
            _dayEditor?.Close();
    }

    /// <summary>
    /// Catches a change of day that happened while the window was inactive, without waiting for the
    /// next minute tick.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (DateTime.Today != _todayScopeDate)
            TodayRefreshTimer_Tick(this, EventArgs.Empty);
        // 激活时刷新倒数日的剩余天数。
        foreach (var countdown in _items.Where(x => x.Kind == TodoItemKind.Countdown))
            countdown.RefreshCountdownLabel();
    }

    /// <summary>
    /// Stops the timers and releases any drag capture so nothing fires against a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        DeadlinePopup?.IsOpen = false;
        DeadlinePopup = null;
        _peekDwellTimer?.Stop();
        _todayRefreshTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        base.OnClosed(e);
    }

    private ContentPresenter? FindPeekRowContainer(DependencyObject source)
        => FindRowContainer(source, WeekPeekList);

    /// <summary>
    /// Walks up from the hit element to the first ContentPresenter that the list's generator knows
    /// as an item container, which rules out presenters nested inside a row's template. The walk
    /// stops at the list itself. Visual3D nodes also walk the visual tree.
    /// </summary>
    private static ContentPresenter? FindRowContainer(DependencyObject source, ItemsControl list)
    {
        for (var current = source; current is not null; current =
                 current is Visual || current is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
        {
            if (current is ContentPresenter presenter &&
                list.ItemContainerGenerator.IndexFromContainer(presenter) >= 0)
                return presenter;
            if (current == list) break;
        }
        return null;
    }

    /// <summary>
    /// Returns the first Border among the container's direct visual children: the row surface that
    /// the drag styles.
    /// </summary>
    private static Border? PeekRowVisual(DependencyObject container)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(container); i++)
            if (VisualTreeHelper.GetChild(container, i) is Border border)
                return border;
        return null;
    }

    /// <summary>
    /// Fires after 300 ms of stillness and arms a drag if the conditions still hold: no phase
    /// active, a usable list, no button pressed, the pointer over a visible row but not over an
    /// interactive child, and the item still within the list's scope. It records the list, the cell
    /// (null for the today list), the item, the container and the row, and uses the dwell anchor as
    /// both the arm point and the press point.
    /// </summary>
    private void PeekDwellTimer_Tick(object? sender, EventArgs e)
    {
        _peekDwellTimer?.Stop();
        if (_peekDragPhase is not PeekDragPhase.Idle) return;
        var list = ActiveDragList;
        if (list is null || Mouse.LeftButton == MouseButtonState.Pressed) return;
        var source = _peekDwellSource ?? Mouse.DirectlyOver as DependencyObject ?? _peekDwellSource;
        if (source is null || FindRowContainer(source, list) is not { Visibility: Visibility.Visible } container)
            return;
        if (HitsInteractiveChild(source, container))
            return;
        if (container.DataContext is not TodoItemState item)
            return;
        if (ReferenceEquals(list, WeekPeekList))
        {
            if (_peekCell is null || !_peekCell.Items.Contains(item)) return;
            _peekDragCell = _peekCell;
        }
        else
        {
            if (!_items.Contains(item) || !TodoService.BelongsToTodayList(
                    item, DateTime.Today, State.CarryOverIncomplete)) return;
            _peekDragCell = null;
        }
        _peekDragList = list;
        _peekDragItem = item;
        _peekDragContainer = container;
        _peekDragRow = PeekRowVisual(container);
        _peekArmPoint = _peekDwellAnchor;
        _peekPressPoint = _peekArmPoint;
        ArmPeekDrag();
    }

    /// <summary>
    /// Records each visible container's top and height in list coordinates before anything moves,
    /// because later transforms would distort the measurements. Hidden or ungenerated slots keep a
    /// height of 0 and are ignored when targets are chosen. The row is then raised above its
    /// neighbours, styled as movable, and its index is recorded from the cell items or from
    /// _todayItems.
    /// </summary>
    private void ArmPeekDrag()
    {
        if (_peekDragContainer is null || _peekDragList is null || _peekDragItem is null)
            return;
        _peekDragPhase = PeekDragPhase.HoverArmed;

        var count = _peekDragList.Items.Count;
        _peekSlotTops = new double[count];
        _peekSlotHeights = new double[count];
        for (var i = 0; i < count; i++)
            if (_peekDragList.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement element &&
                element.Visibility == Visibility.Visible)
            {
                _peekSlotTops[i] = element.TranslatePoint(new Point(0, 0), _peekDragList).Y;
                _peekSlotHeights[i] = element.ActualHeight;
            }

        Panel.SetZIndex(_peekDragContainer, 100);
        // The today list row is nudged up by 1.5 while armed; the peek row stays in place.
        _peekDragContainer.RenderTransform = new TranslateTransform(
            0, ReferenceEquals(_peekDragList, TodoList) ? -1.5 : 0);
        if (_peekDragRow is not null)
        {
            if (ReferenceEquals(_peekDragList, WeekPeekList))
            {
                _peekDragRow.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
            }
            else
            {
                _peekDragRow.Padding = new Thickness(6.5);
            }
            _peekDragRow.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x7F, 0xA8, 0xD9));
            _peekDragRow.BorderThickness = new Thickness(1.5);
            _peekDragRow.Cursor = Cursors.SizeAll;
            _peekDragRow.ForceCursor = true;
        }
        _peekFromIndex = _peekDragCell is not null
            ? _peekDragCell.Items.IndexOf(_peekDragItem)
            : _todayItems.IndexOf(_peekDragItem);
        _peekTargetIndex = _peekFromIndex;
        ApplyPeekShifts();
    }

    /// <summary>
    /// SettlePeekDrag and CancelPeekDrag detach this handler before releasing capture, so their own
    /// release does not re-enter it.
    /// </summary>
    private void PeekDragContainer_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // 拖拽中丢失鼠标捕获时按当前落点结算。
        if (_peekDragPhase == PeekDragPhase.Dragging)
            SettlePeekDrag();
    }

    /// <summary>
    /// Moves the row by the vertical distance from the press point and recomputes the target slot.
    /// Neighbour shifts are applied again only when the target changes. Passing the system drag
    /// distance marks the gesture as a drag rather than a click.
    /// </summary>
    private void DoPeekDragMove(Point posInList)
    {
        var offset = posInList.Y - _peekPressPoint.Y;
        if (Math.Abs(offset) > SystemParameters.MinimumVerticalDragDistance)
            _peekEverDragged = true;
        if (_peekDragContainer?.RenderTransform is TranslateTransform t)
            t.Y = offset;
        var target = PeekTargetIndexForDragOffset();
        if (target >= 0 && target != _peekTargetIndex)
        {
            _peekTargetIndex = target;
            ApplyPeekShifts();
        }
    }

    /// <summary>
    /// Picks the slot whose captured center is nearest to the moved center of the dragged row. With
    /// three slots 30 tall at 0, 30 and 60, dragging slot 0 down by 40 puts its center at 55; the
    /// distances are 40 to itself, 10 to slot 1 and 20 to slot 2, so the target is 1. Returns -1
    /// when the geometry or the transform is missing.
    /// </summary>
    private int PeekTargetIndexForDragOffset()
    {
        if (_peekSlotTops is null || _peekSlotHeights is null ||
            _peekFromIndex < 0 || _peekFromIndex >= _peekSlotTops.Length ||
            _peekDragContainer?.RenderTransform is not TranslateTransform transform)
            return -1;
        var dragCenter = _peekSlotTops[_peekFromIndex] + transform.Y
                         + _peekSlotHeights[_peekFromIndex] / 2;
        var target = _peekFromIndex;
        // 高度为 0 的槽位（未生成或隐藏）跳过；距离相同时保留先前的候选。
        var best = Math.Abs(dragCenter - (_peekSlotTops[_peekFromIndex]
                                          + _peekSlotHeights[_peekFromIndex] / 2));
        for (var i = 0; i < _peekSlotTops.Length; i++)
        {
            if (i == _peekFromIndex || _peekSlotHeights[i] <= 0) continue;
            var distance = Math.Abs(dragCenter - (_peekSlotTops[i] + _peekSlotHeights[i] / 2));
            if (distance < best)
            {
                best = distance;
                target = i;
            }
        }
        return target;
    }

    /// <summary>
    /// Slides the rows between source and target by one row height in the opposite direction,
    /// making room. Dragging from 0 to 2 moves rows 1 and 2 up by the shift; dragging from 2 to 0
    /// moves rows 0 and 1 down; every other row returns to 0.
    /// </summary>
    private void ApplyPeekShifts()
    {
        if (_peekDragContainer is null || _peekDragList is null) return;
        // 其余行按被拖行的高度让位；周历浮层额外加上 4 的行间距。
        var containerHeight = _peekSlotHeights is not null && _peekFromIndex >= 0 &&
                              _peekFromIndex < _peekSlotHeights.Length &&
                              _peekSlotHeights[_peekFromIndex] > 0
            ? _peekSlotHeights[_peekFromIndex]
            : _peekDragContainer.ActualHeight;
        // The peek list uses the live container height plus its spacing of 4. The today list uses
        // the captured height, or the live height when no positive captured height exists.
        var shift = ReferenceEquals(_peekDragList, WeekPeekList)
            ? _peekDragContainer.ActualHeight + 4
            : containerHeight;
        for (var i = 0; i < _peekDragList.Items.Count; i++)
        {
            var element = _peekDragList.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
            if (element is null || element.Visibility != Visibility.Visible ||
                element.ActualHeight <= 0 || i == _peekFromIndex)
                continue;
            double offset;
            if (_peekFromIndex < _peekTargetIndex)
                offset = i > _peekFromIndex && i <= _peekTargetIndex ? -shift : 0;
            else
                offset = i >= _peekTargetIndex && i < _peekFromIndex ? shift : 0;
            if (element.RenderTransform is TranslateTransform t)
                t.Y = offset;
            else
                element.RenderTransform = new TranslateTransform { Y = offset };
        }
    }

    /// <summary>
    /// Copies the drag fields into locals first, because the visual reset needs the list and row
    /// still set, and ClearPeekDragFields then wipes them. A target different from the source
    /// reorders the data; no reorder and no movement counts as a click on the row.
    /// </summary>
    private void SettlePeekDrag()
    {
        _peekDragPhase = PeekDragPhase.Idle;
        var list = _peekDragList;
        var dragCell = _peekDragCell;
        var item = _peekDragItem;
        var container = _peekDragContainer;
        var from = _peekFromIndex;
        var target = _peekTargetIndex;
        var everDragged = _peekEverDragged;
        var containerClickPoint = _peekContainerClickPoint;
        ResetPeekDragVisual();
        if (container is not null)
        {
            container.LostMouseCapture -= PeekDragContainer_LostMouseCapture;
            container.ReleaseMouseCapture();
        }
        ClearPeekDragFields();

        if (list is null || item is null) return;

        if (ReferenceEquals(list, WeekPeekList) && dragCell is not null)
        {
            // Clamps the target to the cell's current range in case its items changed during the
            // drag.
            var targetIndex = Math.Clamp(target, 0, Math.Max(0, dragCell.Items.Count - 1));
            var currentIndex = dragCell.Items.IndexOf(item);
            if (targetIndex != from && currentIndex >= 0 && currentIndex != targetIndex)
            {
                dragCell.Items.Move(currentIndex, targetIndex);
                // Rebuilds the global order as the items of all other dates in their order,
                // followed by this cell's items in their new order, then numbers them 0 to n−1.
                // Others A(0) and B(1) with the cell at [D, C] after the move give A 0, B 1, D 2,
                // C 3. PlaceEventsFirst may then undo part of the move within the day.
                var sameDayOrder = State.Items
                    .Where(x => x.Date != dragCell.Date)
                    .OrderBy(x => x.Order).ToList();
                sameDayOrder.AddRange(dragCell.Items);
                for (var i = 0; i < sameDayOrder.Count; i++)
                    sameDayOrder[i].Order = i;
                State.Items = sameDayOrder;
                if (TodoService.PlaceEventsFirst(State, dragCell.Date))
                    ResortCell(dragCell);
                ReloadItems();
                ApplyCompletedVisibility();
                CaptureState();
                NotifyStateChanged();
            }
            return;
        }

        if (!ReferenceEquals(list, TodoList)) return;
        // The target slot indexes _todayItems, which can leave out items that are in _items. The
        // visible row at that slot is mapped to its position in _items, so the move lands next to
        // the right neighbour.
        var targetSlot = Math.Clamp(target, 0, Math.Max(0, _todayItems.Count - 1));
        var targetVisibleRow = targetSlot < _todayItems.Count ? _todayItems[targetSlot] : null;
        // 按可见行找到目标在完整列表中的位置。
        var targetRow = targetVisibleRow is null
            ? -1
            : _items.IndexOf(targetVisibleRow);
        var currentRow = _items.IndexOf(item);
        if (targetSlot != from && currentRow >= 0 && targetRow >= 0 &&
            currentRow != targetRow)
        {
            CaptureState();
            // Orders are renumbered from positions in the full list, then written back to State.
            _items.Move(currentRow, targetRow);
            for (var i = 0; i < _items.Count; i++)
                _items[i].Order = i;
            State.Items = _items.ToList();
            if (item.Date is { } itemDate)
            {
                // 同一天里行程始终排在待办之前。
                if (TodoService.PlaceEventsFirst(State, itemDate))
                    ReloadItems();
                if (_cellsByDate.TryGetValue(itemDate, out var changedCell))
                    ResortCell(changedCell);
            }
            ApplyCompletedVisibility();
            CaptureState();
            NotifyStateChanged();
            return;
        }

        // 没有重排且未拖动过：视为单击，把光标放到编辑框的点击位置。
        if (everDragged || container is null) return;
        if (FindVisualChild<TextBox>(container) is not { } dayTextBox)
            return;
        dayTextBox.Focus();
        // The click point, recorded relative to the container, is translated into the TextBox and
        // mapped to the nearest character. A result of -1 leaves the caret where focus put it.
        var pointInBox = container.TranslatePoint(containerClickPoint, dayTextBox);
        var caret = dayTextBox.GetCharacterIndexFromPoint(pointInBox, snapToText: true);
        if (caret >= 0) dayTextBox.CaretIndex = caret;
    }

    /// <summary>
    /// Abandons an arm or a drag without touching data: rows snap back, capture is released and all
    /// drag fields are cleared.
    /// </summary>
    private void CancelPeekDrag()
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        _peekDragPhase = PeekDragPhase.Idle;
        ResetPeekDragVisual();
        if (_peekDragContainer is not null)
        {
            _peekDragContainer.LostMouseCapture -= PeekDragContainer_LostMouseCapture;
            _peekDragContainer.ReleaseMouseCapture();
        }
        ClearPeekDragFields();
    }

    private void ClearPeekDragFields()
    {
        _peekDragPhase = PeekDragPhase.Idle;
        _peekDragList = null;
        _peekDragCell = null;
        _peekDragItem = null;
        _peekDragContainer = null;
        _peekDragRow = null;
        _peekSlotTops = null;
        _peekSlotHeights = null;
        _peekEverDragged = false;
    }

    /// <summary>
    /// Resets transforms and z-order on every realized container of both lists, not only the
    /// dragged one, because the neighbours were shifted too. The peek row gets explicit transparent
    /// values, while the today row has its local values cleared so its style applies again.
    /// </summary>
    private void ResetPeekDragVisual()
    {
        // 两个列表都复位位移与层级。
        foreach (var list in new[] { WeekPeekList, TodoList })
        {
            if (list is null) continue;
            for (var i = 0; i < list.Items.Count; i++)
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement element)
                {
                    element.RenderTransform = Transform.Identity;
                    Panel.SetZIndex(element, 0);
                }
        }
        if (_peekDragRow is not null)
        {
            if (ReferenceEquals(_peekDragList, WeekPeekList))
            {
                _peekDragRow.Background = Brushes.Transparent;
                _peekDragRow.BorderBrush = Brushes.Transparent;
                _peekDragRow.BorderThickness = new Thickness(0);
                _peekDragRow.Cursor = null;
            }
            else
            {
                _peekDragRow.ClearValue(Border.BackgroundProperty);
                _peekDragRow.ClearValue(Border.BorderBrushProperty);
                _peekDragRow.ClearValue(Border.BorderThicknessProperty);
                _peekDragRow.ClearValue(Border.PaddingProperty);
                _peekDragRow.ClearValue(CursorProperty);
            }
            _peekDragRow.ClearValue(ForceCursorProperty);
        }
    }

    /// <summary>
    /// Marks a cell compact when its viewport is shorter than two text lines plus 8; at scale 1
    /// that threshold is 32 + 8 = 40. It then counts the realized items not wholly inside the
    /// viewport, with a tolerance of 0.5 for rounding, and gives that count to the cell.
    /// </summary>
    private void WeekCellScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scroller ||
            scroller.DataContext is not WeekCellView cell ||
            scroller.Content is not ItemsControl itemsControl) return;
        cell.IsCompact = scroller.ViewportHeight < (double)FindResource("TodoFont.CellTwoLines") + 8;
        // Count how many items are cut off (not fully inside the viewport).
        var hidden = 0;
        foreach (var item in itemsControl.Items)
        {
            if (itemsControl.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container) continue;
            if (container.ActualHeight <= 0) continue;
            var top = container.TranslatePoint(new Point(0, 0), scroller).Y;
            if (top < -0.5 || top + container.ActualHeight > scroller.ViewportHeight + 0.5)
                hidden++;
        }
        cell.SetHiddenCount(hidden);
    }

    /// <summary>
    /// Clicking the overflow indicator opens the day peek next to that indicator.
    /// </summary>
    private void WeekOverflow_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: WeekCellView cell })
        {
            OpenDayPeek(cell, sender as FrameworkElement);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any drag or inline edit is ended first, because switching ItemsSource destroys their rows.
    /// UpdateLayout measures the panel now, so UpdateDayPeekBounds can use its actual size when
    /// placing it.
    /// </summary>
    private void OpenDayPeek(WeekCellView cell, FrameworkElement? cellElement)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        if (_editingItem is not null)
            EndPeekTextEdit(_editingTextBox, revert: false);
        _peekCell = cell;
        WeekPeekTitle.Text = $"{cell.Date:M月d日} · {WeekdayName(cell.Date)}";
        WeekPeekList.ItemsSource = cell.Items;
        WeekPeekInput.Clear();
        MoveToast.Visibility = Visibility.Collapsed;
        WeekPeekOverlay.Visibility = Visibility.Visible;
        WeekPeekPanel.UpdateLayout();
        UpdateDayPeekBounds(cellElement);
    }

    // 周历或浮层尺寸变化后，按当前单元格重新定位已打开的浮层。
    private void DayPeek_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateDayPeekBounds();
    }

    /// <summary>
    /// Places the panel 6 to the right of the cell, moves it to the left side when it would run
    /// past the host's right edge, and clamps it inside the host. With a host 600 wide, a cell from
    /// 300 to 500 and a panel 200 wide, the right placement at 506 would end at 706, so left
    /// becomes 300 − 206 = 94. Height defaults to 140 before the panel is measured.
    /// </summary>
    private void UpdateDayPeekBounds(FrameworkElement? cellElement = null)
    {
        if (_peekCell is null || WeekPeekOverlay.Visibility != Visibility.Visible ||
            WeekHost.ActualWidth <= 0 || WeekHost.ActualHeight <= 0)
            return;
        WeekPeekPanel.MaxHeight = WeekHost.ActualHeight;
        cellElement ??= FindCellElement(_peekCell);
        if (cellElement is null || !WeekHost.IsAncestorOf(cellElement))
            return;
        var panelWidth = WeekPeekPanel.ActualWidth > 0 ? WeekPeekPanel.ActualWidth : WeekPeekPanel.Width;
        var panelHeight = WeekPeekPanel.ActualHeight > 0 ? WeekPeekPanel.ActualHeight : 140;
        var rect = cellElement.TransformToAncestor(WeekHost).TransformBounds(
            new Rect(0, 0, cellElement.ActualWidth, cellElement.ActualHeight));
        var left = rect.Right + 6;
        if (left + panelWidth > WeekHost.ActualWidth)
            left = rect.Left - panelWidth - 6;
        left = Math.Clamp(left, 0, Math.Max(0, WeekHost.ActualWidth - panelWidth));
        var top = Math.Clamp(rect.Top, 0, Math.Max(0, WeekHost.ActualHeight - panelHeight));
        Canvas.SetLeft(WeekPeekPanel, left);
        Canvas.SetTop(WeekPeekPanel, top);
    }

    /// <summary>
    /// Detaching ItemsSource leaves no rows tied to the closed cell.
    /// </summary>
    private void CloseDayPeek()
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        if (_editingItem is not null)
            EndPeekTextEdit(_editingTextBox, revert: false);
        WeekPeekOverlay.Visibility = Visibility.Collapsed;
        WeekPeekList.ItemsSource = null;
        _peekCell = null;
    }

    /// <summary>鼠标移出时取消停悬武装与计时。</summary>
    private void WeekPeekOverlay_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
    }

    /// <summary>
    /// Scrolling cancels an arm, because the rows move under the pointer.
    /// </summary>
    private void WeekPeekOverlay_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
        else if (_peekDragPhase == PeekDragPhase.Dragging)
        {
            // 拖拽中屏蔽滚轮，以免滚动挪开落点计算依赖的行几何。
            e.Handled = true;
            return;
        }
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
    }

    private void WeekPeekPrevDay_Click(object sender, RoutedEventArgs e)
    {
        NavigatePeekDay(-1);
    }

    private void WeekPeekNextDay_Click(object sender, RoutedEventArgs e)
    {
        NavigatePeekDay(1);
    }

    /// <summary>
    /// Moves only within the rendered window; at its first or last date nothing happens.
    /// </summary>
    private void NavigatePeekDay(int offset)
    {
        if (_peekCell is null) return;
        var target = _peekCell.Date.AddDays(offset);
        if (_cellsByDate.TryGetValue(target, out var cell))
        {
            SelectCell(cell);
            OpenDayPeek(cell, FindCellElement(cell));
        }
    }

    private void WeekPeekPanel_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void WeekPeekClose_Click(object sender, RoutedEventArgs e)
    {
        CloseDayPeek();
    }

    /// <summary>
    /// Enter adds a trimmed, non-empty line to the peek's day, and clears the box in either case.
    /// </summary>
    private void WeekPeekInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _peekCell is not null)
        {
            var text = WeekPeekInput.Text.Trim();
            if (text.Length > 0)
                AddWeeklyItem(_peekCell, text);
            WeekPeekInput.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseDayPeek();
            e.Handled = true;
        }
    }

    /// <summary>
    /// 把条目移到另一天并同步单元格；非撤销时显示可撤销的提示，撤销时按原顺序放回。
    /// </summary>
    private void MoveItemToDate(TodoItemState item, DateTime target, bool isUndo = false, int? restoreOrder = null)
    {
        // Undated items cannot move between days. previousOrder is the item's index among its
        // day's items, or 0 if it is not found, and it is what an undo restores.
        if (item.Date is not { } from) return;
        var previousOrder = Math.Max(0, State.Items
            .Where(x => x.Date == from).OrderBy(x => x.Order).ToList().IndexOf(item));

        if (!TodoService.MoveToDate(
                State, item.Id, target,
                withinDayIndex: isUndo ? restoreOrder : null)) return;

        // Cells outside the rendered window do not exist and are skipped.
        if (_cellsByDate.TryGetValue(from, out var oldCell))
        {
            oldCell.Items.Remove(item);
            ResortCell(oldCell);
        }
        if (_cellsByDate.TryGetValue(target, out var newCell))
        {
            newCell.Items.Add(item);
            ResortCell(newCell);
        }

        ReloadItems();
        CaptureState();
        NotifyStateChanged();

        if (!isUndo)
            ShowMoveToast($"已移到 {target:M月d日}（{WeekdayName(target)}）", item, from, previousOrder);
    }

    /// <summary>
    /// The toast lasts 3.5 seconds. A new move restarts the timer and replaces the undo data, so
    /// only the latest move can be undone.
    /// </summary>
    private void ShowMoveToast(string message, TodoItemState item, DateTime from, int previousOrder)
    {
        _lastMovedItem = item;
        _lastMovedFrom = from;
        _lastMovedOrder = previousOrder;
        MoveToastText.Text = message;
        MoveToast.Visibility = Visibility.Visible;
        _moveToastTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _moveToastTimer.Tick -= HideMoveToast;
        _moveToastTimer.Tick += HideMoveToast;
        _moveToastTimer.Stop();
        _moveToastTimer.Start();
    }

    private void HideMoveToast(object? sender, EventArgs e)
    {
        _moveToastTimer?.Stop();
        MoveToast.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The undo data is cleared before moving back. isUndo suppresses a new toast and restores the
    /// recorded index within the original day.
    /// </summary>
    private void ToastUndo_Click(object sender, RoutedEventArgs e)
    {
        if (_lastMovedItem is { } item)
        {
            var from = _lastMovedFrom;
            var previousOrder = _lastMovedOrder;
            _lastMovedItem = null;
            HideMoveToast(this, EventArgs.Empty);
            MoveItemToDate(item, from, isUndo: true, restoreOrder: previousOrder);
        }
    }

    /// <summary>
    /// A double click on a read-only peek row enters inline edit, ending an edit on another row
    /// first. The original text is kept for Esc.
    /// </summary>
    private void PeekText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && sender is TextBox textBox && textBox.IsReadOnly && textBox.DataContext is TodoItemState item)
        {
            if (_editingItem is not null && !ReferenceEquals(_editingItem, item))
                EndPeekTextEdit(_editingTextBox, revert: false);
            _editingItem = item;
            _editingOriginalText = item.Text;
            _editingTextBox = textBox;
            textBox.IsReadOnly = false;
            textBox.Focusable = true;
            textBox.Cursor = Cursors.IBeam;
            textBox.Focus();
            textBox.SelectAll();
            e.Handled = true;
        }
    }

    private void PeekText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Esc 还原，Enter 保存。
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndPeekTextEdit(sender, revert: true);
            Keyboard.ClearFocus();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EndPeekTextEdit(sender, revert: false);
            Keyboard.ClearFocus();
        }
    }

    /// <summary>
    /// A focus loss from a box other than the one being edited is ignored, so it cannot end the
    /// current edit.
    /// </summary>
    private void PeekText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_editingTextBox is not null && !ReferenceEquals(sender, _editingTextBox))
            return;

        EndPeekTextEdit(sender, revert: false);
    }

    /// <summary>
    /// A box that is not the current edit box is only locked again. Otherwise the edit state is
    /// cleared, the text reverted when requested, and the box made read-only. A save happens only
    /// when the text actually changed, and pruning is scheduled in every case.
    /// </summary>
    private void EndPeekTextEdit(object? sender, bool revert = false)
    {
        if (sender is TextBox finished && _editingTextBox is not null && !ReferenceEquals(finished, _editingTextBox))
        {
            finished.IsReadOnly = true;
            finished.Focusable = false;
            finished.Cursor = Cursors.Arrow;
            return;
        }

        var textBox = sender as TextBox ?? _editingTextBox;
        var item = _editingItem;
        var originalText = _editingOriginalText;
        _editingItem = null;
        _editingOriginalText = null;
        _editingTextBox = null;

        if (revert && item is not null && originalText is not null)
        {
            item.Text = originalText;
            if (textBox is not null)
                textBox.Text = originalText;
        }
        // 空行交给 PruneBlankItems 统一移除。
        if (textBox is not null)
        {
            textBox.IsReadOnly = true;
            textBox.Focusable = false;
            textBox.Cursor = Cursors.Arrow;
        }

        if (!revert && item is not null && item.Text != originalText)
        {
            RefreshSummary();
            CaptureState();
            NotifyStateChanged();
        }
        SchedulePruneBlankItems();
    }

    /// <summary>
    /// Every unmatched value, which leaves only Sunday, maps to the Sunday label.
    /// </summary>
    private static string WeekdayName(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        _ => "周日"
    };

    /// <summary>
    /// 待办文本框的右键菜单打开前，按当前条目配置菜单。
    /// </summary>
    private void TodoText_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is TextBox { ContextMenu: { } menu } textBox)
            ConfigureTodoItemContextMenu(menu, textBox);
    }

    /// <summary>
    /// 行上右键（不在文本框上）：取消停悬武装，并按该行条目配置菜单。
    /// </summary>
    private void PeekRow_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase == PeekDragPhase.HoverArmed) CancelPeekDrag();
        // Skipped when the right click came from a TextBox, whose own ContextMenuOpening handler
        // configures the menu.
        if (sender is FrameworkElement { ContextMenu: { } menu } element && e.Source is not TextBox)
            ConfigureTodoItemContextMenu(menu, element);
    }

    /// <summary>
    /// Configures the menu again from its placement target once it is open, using the same item
    /// lookup.
    /// </summary>
    private void TodoItemContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
            ConfigureTodoItemContextMenu(menu, menu.PlacementTarget as FrameworkElement);
    }

    /// <summary>
    /// 按右键所在条目配置共用的条目菜单：只留适用于该条目类型的项，周历里加「移到」子菜单，
    /// 在文本框上加「编辑」子菜单（共用菜单替掉了文本框自带的剪切/复制/粘贴）。
    /// </summary>
    private void ConfigureTodoItemContextMenu(ContextMenu menu, FrameworkElement? target)
    {
        // Menu items are identified by Tag, or else by Header, so the two generated submenus are
        // found on later openings instead of being added again.
        if (target?.DataContext is not TodoItemState item) return;
        menu.DataContext = item;
        MenuItem? moveToDate = null;
        MenuItem? textEditing = null;
        foreach (var menuItem in menu.Items.OfType<MenuItem>())
        {
            switch (menuItem.Tag as string ?? menuItem.Header as string)
            {
                case "MoveToDate": moveToDate = menuItem; break;
                case "TodoTextEditing": textEditing = menuItem; break;
                case "改为行程": menuItem.Visibility = VisibleWhen(item.Kind != TodoItemKind.Event); break;
                case "改为倒数日…": menuItem.Visibility = VisibleWhen(item.Kind != TodoItemKind.Countdown); break;
                case "改为待办": menuItem.Visibility = VisibleWhen(item.Kind != TodoItemKind.Todo); break;
                case "设置时间…": menuItem.Visibility = VisibleWhen(item.Kind != TodoItemKind.Todo); break;
                case "设置日期…": menuItem.Visibility = VisibleWhen(item.Kind != TodoItemKind.Event); break;
                case "常驻显示":
                    menuItem.Visibility = VisibleWhen(item.Kind == TodoItemKind.Todo);
                    menuItem.IsCheckable = true;
                    menuItem.IsChecked = item.IsPersistent;
                    break;
            }
        }

        if (moveToDate is null)
        {
            moveToDate = new MenuItem { Header = "移到", Tag = "MoveToDate" };
            // When both submenus are missing, "移到" is inserted at index 2 and the edit submenu
            // then at index 0, which moves "移到" to index 3.
            menu.Items.Insert(2, moveToDate);
        }
        moveToDate.Items.Clear();
        if (State.WeeklyView && item.Date is { } from)
        {
            // Offers every date of the calendar window except the item's own date. With two rows
            // and the item's date inside the window that is 13 entries, and each entry captures
            // its own date.
            for (var i = 0; i < WeeklyRowCount * 7; i++)
            {
                var date = WeekWindowStart.AddDays(i);
                if (date == from) continue;
                var entry = new MenuItem { Header = $"{date:M月d日}（{WeekdayName(date)}）" };
                entry.Click += (_, _) => MoveItemToDate(item, date);
                moveToDate.Items.Add(entry);
            }
        }
        // Hidden in list mode or for undated items, where the submenu stays empty.
        moveToDate.Visibility = VisibleWhen(moveToDate.Items.Count > 0);

        if (textEditing is null)
        {
            textEditing = new MenuItem { Header = "编辑", Tag = "TodoTextEditing" };
            foreach (var (header, command) in new[]
                     {
                         ("剪切", ApplicationCommands.Cut),
                         ("复制", ApplicationCommands.Copy),
                         ("粘贴", ApplicationCommands.Paste),
                         ("全选", ApplicationCommands.SelectAll)
                     })
                textEditing.Items.Add(new MenuItem { Header = header, Command = command });
            menu.Items.Insert(0, textEditing);
        }
        // The edit commands target the TextBox when the menu opened on one, and are hidden
        // otherwise.
        var textBox = target as TextBox;
        foreach (var entry in textEditing.Items.OfType<MenuItem>())
            entry.CommandTarget = textBox;
        textEditing.Visibility = VisibleWhen(textBox is not null);
    }

    private static Visibility VisibleWhen(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// 菜单关闭后（确认没有重新打开）清空「移到日期」子菜单，并解除编辑子菜单项的命令目标。
    /// </summary>
    private void TodoItemContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        // Cleanup waits until Background priority and is skipped if the menu is open again by
        // then, so a quick reopen keeps its newly built entries.
        if (sender is not ContextMenu menu) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (menu.IsOpen) return;
            foreach (var child in menu.Items)
            {
                if (child is MenuItem submenu && submenu.Tag is string tag && tag == "MoveToDate")
                {
                    submenu.Items.Clear();
                    continue;
                }
                if (child is MenuItem menuItem && menuItem.Tag is string menuTag &&
                    menuTag == "TodoTextEditing")
                    foreach (var entry in menuItem.Items.OfType<MenuItem>())
                        entry.CommandTarget = null;
            }
        }));
    }

    /// <summary>element 是否为 ancestor 本身或其后代（视觉树优先，其余走逻辑树）。</summary>
    private static bool IsDescendantOf(DependencyObject? element, DependencyObject ancestor)
    {
        // The element itself counts as a match; a null element returns false.
        for (DependencyObject? current = element; current is not null;
             current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor))
                return true;
        return false;
    }

    /// <summary>
    /// Selecting the selected cell does nothing. Otherwise the old cell is deselected and the date
    /// remembered for later re-renders.
    /// </summary>
    private void SelectCell(WeekCellView cell)
    {
        if (ReferenceEquals(_selectedCellView, cell))
            return;
        if (_selectedCellView is not null)
            _selectedCellView.IsSelected = false;
        _selectedCellView = cell;
        _lastSelectedWeekDate = cell.Date;
        cell.IsSelected = true;
    }

    /// <summary>
    /// Fills the modal editor with the day's non-empty texts in Order. ShowDialog blocks until the
    /// editor closes. Committed applies the lines, and Closed clears the reference, which also lets
    /// the minute timer resume its day check.
    /// </summary>
    private void OpenDayEditor(WeekCellView cell)
    {
        _dayEditor?.Close();
        var initialLines = State.Items.Where(x => x.Date == cell.Date)
            .OrderBy(x => x.Order).Select(x => x.Text).Where(text => text.Length > 0).ToList();
        _dayEditor = new DayEditWindow(cell.Date, initialLines, ContentFontScale, ContentFontFamily) { Owner = this };
        _dayEditor.Committed += CommitDayEditor;
        _dayEditor.Closed += (_, _) => _dayEditor = null;
        _dayEditor.ShowDialog();
    }

    /// <summary>
    /// Commits state without committing the editor, because this call is the editor's own commit.
    /// The service syncs the day's items to the lines, and today's order is normalized when that
    /// day is today.
    /// </summary>
    private void CommitDayEditor(DateTime date, IReadOnlyList<string> lines)
    {
        CaptureState(commitDayEditor: false);
        TodoService.SyncDayItems(State, date, lines);
        if (date == DateTime.Today)
            TodoService.NormalizeTodayCompletionOrder(State, DateTime.Today);
        ReloadItems();
        if (_cellsByDate.TryGetValue(date, out var cell))
            ResortCell(cell);
        RefreshSummary();
        NotifyStateChanged();
    }

    /// <summary>
    /// Adds the item to both _items and the cell directly instead of reloading; today's list is
    /// normalized only for today's cell. The enter animation waits for Loaded priority so the new
    /// row container exists.
    /// </summary>
    private void AddWeeklyItem(WeekCellView cell, string text)
    {
        CaptureState();
        var item = TodoService.Add(State, text, cell.Date);
        _items.Add(item);
        cell.Items.Add(item);
        if (cell.Date == DateTime.Today)
            NormalizeTodayList();
        RefreshSummary();
        NotifyStateChanged();
        if (IsLoaded && WeekPeekOverlay.Visibility == Visibility.Visible)
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (WeekPeekOverlay.Visibility == Visibility.Visible &&
                    WeekPeekList.ItemContainerGenerator.ContainerFromItem(item) is FrameworkElement container)
                    CardMotionAnimator.AnimateItemEnter(container);
            });
    }

    /// <summary>
    /// Applies State.WeeklyView to the whole card: the visibility of hosts and buttons, the size
    /// minimums when expanded, and the data binding. Calendar mode unbinds the today list and
    /// renders the grid. List mode remembers the selected date, closes the peek, drops the cells
    /// and binds _todayItems. The off-screen correction runs after layout.
    /// </summary>
    private void ApplyViewMode()
    {
        _peekDwellTimer?.Stop();
        _peekDwellSource = null;
        if (_peekDragPhase is not PeekDragPhase.Idle) CancelPeekDrag();
        SchedulePruneBlankItems();
        ListHost.Visibility = State.WeeklyView ? Visibility.Collapsed : Visibility.Visible;
        WeekHost.Visibility = State.WeeklyView ? Visibility.Visible : Visibility.Collapsed;
        // 周历模式下正文占满，不保留底栏。
        TodoBodyFooterPanel.FillBody = State.WeeklyView;
        ViewModeButton.Content = State.WeeklyView ? "周历" : "列表";
        ViewModeButton.ToolTip = State.WeeklyView ? "切换到今日列表" : "切换到周历";
        ClearCompletedButton.Visibility = State.WeeklyView ? Visibility.Collapsed : Visibility.Visible;
        if (!State.IsCollapsed)
        {
            MinWidth = State.WeeklyView ? WeeklyMinimumWidth : ListMinimumWidth;
            MinHeight = State.WeeklyView ? WeeklyMinimumHeight : ListMinimumHeight;
            if (State.WeeklyView)
            {
                Width = Math.Max(Width, WeeklyMinimumWidth);
                Height = Math.Max(Height, WeeklyMinimumHeight);
            }
        }
        // 菜单未打开时断开其放置目标，避免指向即将被替换的元素。
        if (Resources["TodoItemContextMenu"] is ContextMenu todoMenu && !todoMenu.IsOpen)
            todoMenu.PlacementTarget = null;
        if (State.WeeklyView)
        {
            TodoList.ItemsSource = null;
            RenderWeekView();
        }
        else
        {
            if (_selectedCellView is not null)
                _lastSelectedWeekDate = _selectedCellView.Date;
            CloseDayPeek();
            WeekRows.ItemsSource = null;
            WeekRows.DataContext = null;
            _cellsByDate.Clear();
            _selectedCellView = null;
            if (!ReferenceEquals(TodoList.ItemsSource, _todayItems))
                TodoList.ItemsSource = _todayItems;
            if (NormalizeTodayList())
                NotifyStateChanged();
            RefreshSummary();
        }
        UpdateEmptyState(false);
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded, EnsureFullyOnScreen);
    }

    /// <summary>
    /// Recreates every cell of the window from State.Items in Order, in rows of 7. Selection is
    /// then restored by date, and an open peek is rebound to the new cell with the same date; a
    /// peek whose date left the window is closed. The day number shows the month on the 1st, for
    /// example "3月1日" instead of "1".
    /// </summary>
    private void RenderWeekView()
    {
        var dayHeaders = WeeklyCalendarRules.WeekdayHeaders(State.WeekStartsOnSunday);
        var headerBlocks = new[] { WeekdayHeader0, WeekdayHeader1, WeekdayHeader2, WeekdayHeader3, WeekdayHeader4, WeekdayHeader5, WeekdayHeader6 };
        for (var i = 0; i < headerBlocks.Length; i++)
        {
            headerBlocks[i].Text = dayHeaders[i];
            // Weekend columns use normal weight and weekdays bold; which columns are weekend
            // depends on the first-weekday setting.
            headerBlocks[i].FontWeight = WeeklyCalendarRules.IsWeekendColumn(i, State.WeekStartsOnSunday)
                ? FontWeights.Normal
                : FontWeights.Bold;
        }
        WeekCountButton.Content = $"{WeeklyRowCount}周 ▾";
        WeekStartButton.Content = State.WeekStartsOnSunday ? "周日始" : "周一始";

        var firstMonday = WeekWindowStart;
        var lastSunday = firstMonday.AddDays(WeeklyRowCount * 7 - 1);
        WeekRange.Text = $"{firstMonday:M月d日} – {lastSunday:M月d日}";
        WeekTodayButton.Visibility = _weekOffset == 0 ? Visibility.Collapsed : Visibility.Visible;

        var restoreDate = _selectedCellView?.Date ??
                          _lastSelectedWeekDate;
        var reopenPeekDate = _peekCell?.Date;
        _cellsByDate.Clear();
        _selectedCellView = null;
        var rows = new List<WeekRowView>();
        var currentRow = new List<WeekCellView>(7);
        for (var i = 0; i < WeeklyRowCount * 7; i++)
        {
            var date = firstMonday.AddDays(i);
            var cell = new WeekCellView
            {
                Date = date,
                DayNumber = date.Day == 1 ? $"{date.Month}月1日" : date.Day.ToString(),
                LunarText = LunarDayText.For(date),
                IsToday = date == DateTime.Today,
                IsWeekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                HideCompleted = State.HideCompleted
            };
            foreach (var item in State.Items.Where(x => x.Date == date).OrderBy(x => x.Order))
                cell.Items.Add(item);
            _cellsByDate[date] = cell;
            currentRow.Add(cell);
            if (currentRow.Count == 7)
            {
                rows.Add(new WeekRowView { Days = currentRow });
                currentRow = new List<WeekCellView>(7);
            }
        }
        WeekRows.DataContext = rows;
        WeekRows.ItemsSource = rows;
        if (restoreDate is not null && _cellsByDate.TryGetValue(restoreDate.Value, out var restoredCell))
            SelectCell(restoredCell);
        if (WeekPeekOverlay.Visibility == Visibility.Visible && reopenPeekDate is not null &&
            _cellsByDate.TryGetValue(reopenPeekDate.Value, out var restoredPeek))
        {
            if (_editingItem is not null)
                EndPeekTextEdit(_editingTextBox, revert: false);
            _peekCell = restoredPeek;
            WeekPeekList.ItemsSource = restoredPeek.Items;
            // Reopening waits for layout, so FindCellElement can find the new cell's element for
            // positioning.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                if (ReferenceEquals(_peekCell, restoredPeek) &&
                    WeekPeekOverlay.Visibility == Visibility.Visible)
                    OpenDayPeek(restoredPeek, FindCellElement(restoredPeek));
            });
        }
        else if (WeekPeekOverlay.Visibility == Visibility.Visible)
        {
            CloseDayPeek();
        }
        RefreshSummary();
    }

    /// <summary>
    /// Rebuilds a cell's items from State in Order, after any service call that may reorder or move
    /// items.
    /// </summary>
    private void ResortCell(WeekCellView cell)
    {
        var sorted = State.Items.Where(x => x.Date == cell.Date).OrderBy(x => x.Order).ToList();
        cell.Items.Clear();
        foreach (var item in sorted)
            cell.Items.Add(item);
        RefreshSummary();
    }

    /// <summary>
    /// Rebuilds the snapshot of completed ids from State, for use whenever items were replaced
    /// wholesale.
    /// </summary>
    private void SyncCompletedSnapshot()
    {
        _completedItemIds.Clear();
        foreach (var item in State.Items)
            if (item.IsCompleted)
                _completedItemIds.Add(item.Id);
    }

    /// <summary>
    /// Captures state, lets the service reorder today's items by completion, and when anything
    /// moved copies the new order into _items and today's cell. Returns whether State changed, so
    /// the caller decides whether to save.
    /// </summary>
    private bool NormalizeTodayList()
    {
        CaptureState(commitDayEditor: false);
        var changed = TodoService.NormalizeTodayCompletionOrder(State, DateTime.Today);
        if (changed)
        {
            SyncObservableOrder(_items, State.Items.OrderBy(x => x.Order).ToList());
            if (_cellsByDate.TryGetValue(DateTime.Today, out var today))
            {
                SyncObservableOrder(
                    today.Items,
                    State.Items.Where(x => x.Date == DateTime.Today)
                        .OrderBy(x => x.Order).ToList());
                today.RefreshPreview();
            }
        }
        ApplyCompletedVisibility();
        return changed;
    }

    /// <summary>
    /// Sets a one-shot interval to the next minute boundary. At 10:15:42.3 the interval is 60 s −
    /// 42.3 s = 17.7 s, so the tick lands near 10:16:00.
    /// </summary>
    private void ScheduleTodayRefresh()
    {
        _todayRefreshTimer ??= new DispatcherTimer();
        _todayRefreshTimer.Tick -= TodayRefreshTimer_Tick;
        _todayRefreshTimer.Tick += TodayRefreshTimer_Tick;
        var now = DateTime.Now;
        _todayRefreshTimer.Interval = TimeSpan.FromMinutes(1) -
                                      TimeSpan.FromTicks(now.Ticks % TimeSpan.TicksPerMinute);
        _todayRefreshTimer.Start();
    }

    /// <summary>
    /// Stops itself and reschedules at the end, so it runs once per minute boundary. While the
    /// modal day editor is open it only reschedules. A new day re-scopes pruning, normalization and
    /// the calendar; countdowns refresh while the card is visible and expanded; and normalization
    /// runs again on every tick, saving when it changed anything.
    /// </summary>
    private void TodayRefreshTimer_Tick(object? sender, EventArgs e)
    {
        _todayRefreshTimer?.Stop();
        if (_dayEditor is not null)
        {
            ScheduleTodayRefresh();
            return;
        }
        var today = DateTime.Today;
        if (today != _todayScopeDate)
        {
            _todayScopeDate = today;
            SchedulePruneBlankItems();
            var normalized = NormalizeTodayList();
            if (State.WeeklyView)
                RenderWeekView();
            ApplyCompletedVisibility();
            RefreshSummary();
            if (normalized)
                NotifyStateChanged();
        }
        if (IsVisible && !State.IsCollapsed)
            foreach (var countdown in _items.Where(x => x.Kind == TodoItemKind.Countdown))
                countdown.RefreshCountdownLabel();
        if (NormalizeTodayList())
            NotifyStateChanged();
        ScheduleTodayRefresh();
    }

    /// <summary>原地调整集合，使其内容与顺序等于 <paramref name="desiredOrder"/>，
    /// 只产生必要的删除、插入与移动通知，不重建数据源。</summary>
    private static void SyncObservableOrder(
        ObservableCollection<TodoItemState> collection,
        IReadOnlyList<TodoItemState> desiredOrder)
    {
        // For [A, B, C] toward [C, A, D]: B is removed, giving [A, C]; C moves to 0, giving [C,
        // A]; A is already in place; D is inserted at 2. Removal runs backwards so the indexes
        // stay valid.
        var desired = desiredOrder.ToHashSet();
        for (var i = collection.Count - 1; i >= 0; i--)
            if (!desired.Contains(collection[i]))
                collection.RemoveAt(i);
        for (var target = 0; target < desiredOrder.Count; target++)
        {
            var current = collection.IndexOf(desiredOrder[target]);
            if (current < 0) collection.Insert(target, desiredOrder[target]);
            else if (current != target) collection.Move(current, target);
        }
    }

    /// <summary>
    /// Full resync after a service call changed State.Items: the completion snapshot, the order of
    /// _items, the today subset and the summaries.
    /// </summary>
    private void ReloadItems()
    {
        SyncCompletedSnapshot();
        SyncObservableOrder(_items, State.Items.OrderBy(x => x.Order).ToList());
        SyncTodayItems();
        RefreshSummary();
    }

    private void ApplyCompletedVisibility()
    {
        // 先同步今日列表成员，再按设置显隐已完成行。
        SyncTodayItems();
    }

    /// <summary>
    /// Reads today's date once, so every item is judged against the same day.
    /// </summary>
    private void SyncTodayItems()
    {
        var today = DateTime.Today;
        var todayList = _items.Where(item =>
            TodoService.BelongsToTodayList(
                item, today, State.CarryOverIncomplete)).ToList();
        SyncObservableOrder(_todayItems, todayList);
        ApplyCompletedVisibilityOnContainers();
    }

    /// <summary>
    /// 对已生成的行容器按设置隐藏已完成行；容器生成状态变化时也会调用。
    /// </summary>
    private void ApplyCompletedVisibilityOnContainers()
    {
        // Returns when the list field is null. Only realized containers are touched; containers
        // generated later are handled on generator status changes.
        if (TodoList is null) return;
        foreach (var item in _todayItems)
        {
            if (TodoList.ItemContainerGenerator
                    .ContainerFromItem(item) is not UIElement row)
                continue;
            row.Visibility = State.HideCompleted && item.IsCompleted
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// 今日列表的空态：列表为空时显示引导并隐藏底栏；从有到无时淡入。
    /// </summary>
    private void UpdateEmptyState(bool animateReveal)
    {
        // The empty guide shows only in list mode when there are no today rows. It fades in only
        // when it changes from hidden to shown after load and animateReveal is set; in any other
        // shown case a running fade is removed and opacity is fixed at 1.
        var showEmpty = !State.WeeklyView && _todayItems.Count == 0;
        var previouslyHidden = TodoEmptyState.Visibility != Visibility.Visible;
        TodoEmptyState.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        TodoFooterBorder.Visibility = showEmpty ? Visibility.Collapsed : Visibility.Visible;
        // 空态或周历时正文占满。
        TodoBodyFooterPanel.FillBody = State.WeeklyView || showEmpty;
        if (showEmpty && previouslyHidden && animateReveal && IsLoaded)
        {
            CardMotionAnimator.AnimateEmptyStateReveal(TodoEmptyState);
            return;
        }
        if (showEmpty)
        {
            // 停止动画，直接定格为不透明。
            TodoEmptyState.BeginAnimation(OpacityProperty, null);
            TodoEmptyState.Opacity = 1;
        }
    }

    /// <summary>
    /// 折叠态摘要：周历统计当前窗口范围内的安排，列表统计今日。
    /// </summary>
    internal void RefreshCollapsedSummary()
    {
        // In calendar mode the range is the rendered window, for example 21 days from
        // WeekWindowStart with three rows; in list mode no range is passed.
        DateTime? weeklyFrom = null;
        DateTime? weeklyTo = null;
        if (State.WeeklyView)
        {
            var from = WeekWindowStart;
            weeklyFrom = from;
            weeklyTo = from.AddDays(WeeklyRowCount * 7 - 1);
        }
        CollapsedSummaryText.Text = CardFoldSummaryRules.FormatTodoSummary(
            _items, State.WeeklyView, DateTime.Today, weeklyFrom, weeklyTo,
            State.CarryOverIncomplete);
    }

    /// <summary>
    /// Items with blank text are left out of both counts, so a new blank row does not count as a
    /// to-do. Calendar mode counts dated items within the window. List mode counts today's list and
    /// enables clear-completed only when one of today's items is completed.
    /// </summary>
    private void RefreshSummary()
    {
        CompletedVisibilityButton.Content = State.HideCompleted ? "显示已完成" : "隐藏已完成";
        RefreshCollapsedSummary();
        if (State.WeeklyView)
        {
            var firstMonday = WeekWindowStart;
            var lastSunday = firstMonday.AddDays(WeeklyRowCount * 7 - 1);
            var visible = _items.Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.Date is { } d &&
                                            d >= firstMonday && d <= lastSunday).ToList();
            SummaryText.Text = visible.Count == 0 ? "这段时间还没有记录" : CompletionSummary(visible);
            return;
        }

        var today = DateTime.Today;
        var entries = _items.Where(x => !string.IsNullOrWhiteSpace(x.Text) &&
            TodoService.BelongsToTodayList(
                x, today, State.CarryOverIncomplete)).ToList();
        SummaryText.Text = entries.Count == 0 ? "写下第一条待办" : CompletionSummary(entries);
        ClearCompletedButton.IsEnabled = _items.Any(x =>
            x.IsCompleted && TodoService.BelongsToTodayList(
                x, today, State.CarryOverIncomplete));
    }

    /// <summary>
    /// To-dos take precedence: with any to-dos the text is done over total, so one of two done
    /// gives "1/2 已完成". Without to-dos it lists the non-zero event and countdown counts, as in "3
    /// 项行程、1 项倒数日". An empty input gives an empty string.
    /// </summary>
    internal static string CompletionSummary(IReadOnlyCollection<TodoItemState> entries)
    {
        var todoEntries = entries.Where(x => x.Kind == TodoItemKind.Todo).ToList();
        if (todoEntries.Count > 0)
            return $"{todoEntries.Count(x => x.IsCompleted)}/{todoEntries.Count} 已完成";

        var eventCount = entries.Count(x => x.Kind == TodoItemKind.Event);
        var countdownCount = entries.Count(x => x.Kind == TodoItemKind.Countdown);
        return string.Join(
            "、",
            new (int Count, string Label)[]
            {
                (eventCount, "行程"),
                (countdownCount, "倒数日"),
            }.Where(x => x.Count > 0).Select(x => $"{x.Count} 项{x.Label}"));
    }

    /// <summary>
    /// Finds the first Border in the grid's visual tree whose DataContext is the cell; the result
    /// is null before the grid is generated.
    /// </summary>
    private FrameworkElement? FindCellElement(WeekCellView? cell)
    {
        return FindVisualDescendantWhere<Border>(
            WeekRows,
            border => ReferenceEquals(border.DataContext, cell));
    }

    /// <summary>
    /// Depth-first search in pre-order that returns the first match.
    /// </summary>
    private static T? FindVisualDescendantWhere<T>(DependencyObject parent, Func<T, bool> predicate)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && predicate(typed))
                return typed;
            if (FindVisualDescendantWhere(child, predicate) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Depth-first search for the first descendant of the type, checking each child before its
    /// subtree.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;
            if (FindVisualChild<T>(child) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Idle means no drag. HoverArmed means the dwell completed and the row is styled, waiting for
    /// a press. Dragging means the button is down and the row is captured and follows the pointer.
    /// </summary>
    private enum PeekDragPhase
    {
        Idle = 0,
        HoverArmed = 1,
        Dragging = 2,
    }
}
