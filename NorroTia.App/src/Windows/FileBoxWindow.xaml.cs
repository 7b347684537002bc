/*
 * Runs a desktop card window for one file box, or for a group of boxes shown as tabs, and keeps
 * the window in step with the active tab's FileBoxState. The constructor picks the active tab and
 * hands the list to SyncTabsFromStates, which orders the tabs, refreshes the views and applies the
 * active tab's placement. User actions change State directly and then call NotifyStateChanged.
 * Pointer, focus, menu and drag changes all go through UpdateTimers, which starts or stops the
 * auto-collapse, hover-expand and idle-hide timers. The edge-dock controller drives the
 * Enter/Exit/Suspend methods in physical pixels, and a drag between two boxes is settled through a
 * static flag that the receiving window sets while the source window is still inside DoDragDrop.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App.Windows;

/// <summary>
/// 文件收纳盒：一个或一组（标签页）<see cref="FileBoxState"/> 的桌面卡片。显示盒子映射的桌面文件，
/// 双击打开，拖入收纳、拖出放回；可折叠、自动收起、空闲隐藏，也可贴靠屏幕外边缘（由
/// <see cref="FileBoxEdgeDockController"/> 驱动）。
/// </summary>
public partial class FileBoxWindow : WidgetWindowBase
{
    /// <summary>
    /// Height of the bare title bar in DIPs. SetCollapsed pins MinHeight, MaxHeight and Height to
    /// it, and CaptureState writes it into the placement of a collapsed box.
    /// </summary>
    private const double CollapsedHeight = 48;
    /// <summary>
    /// Lowest height of an open box, and also the floor for the restored height when a box expands:
    /// a saved ExpandedHeight of 120 reopens at 166.
    /// </summary>
    private const double ExpandedMinimumHeight = 166;
    /// <summary>空闲隐藏时留下的一点不透明度：完全透明的分层窗口收不到鼠标，指针就无法再唤出它。</summary>
    private const double IdleHiddenOpacity = 0.02;
    /// <summary>盒子之间拖动条目时放进数据对象的格式，内容为来源盒子当前标签的 Id。</summary>
    private const string SourceBoxFormat = "NorroTia.FileBoxSource";
    /// <summary>另一个盒子收下了正在拖出的条目（放下发生在来源的 DoDragDrop 之内）。</summary>
    private static bool _takenByOtherBox;

    /// <summary>
    /// The tab states, kept in TabOrder. After SyncTabsFromStates, State is always one of them. The
    /// entries are the caller's objects, so edits made here write into those states.
    /// </summary>
    private readonly List<FileBoxState> _tabs = [];
    /// <summary>
    /// Bound to ItemList and rebuilt as a whole by RefreshItems from the active tab's mappings; it
    /// never holds items of an inactive tab.
    /// </summary>
    private readonly ObservableCollection<FileBoxItemView> _items = [];
    /// <summary>
    /// Bound to TabStrip. RefreshAll fills it only when there are two or more tabs, so a single box
    /// shows no strip.
    /// </summary>
    private readonly ObservableCollection<FileBoxTabView> _tabViews = [];
    private readonly CardFoldAnimator _foldAnimator;
    /// <summary>
    /// Each of these four timers stops itself first thing in its Tick handler, so they act as
    /// one-shot delays that UpdateTimers or BeginTabSwitch re-arm.
    /// </summary>
    private readonly DispatcherTimer _autoCollapseTimer;
    private readonly DispatcherTimer _hoverExpandTimer;
    private readonly DispatcherTimer _idleHideTimer;
    private readonly DispatcherTimer _tabSwitchTimer;
    /// <summary>
    /// Scope returned by SuppressPlacementCapture while the box is docked. The ??= in
    /// BeginEdgeDockedVisual keeps repeated dock calls from stacking scopes, and
    /// EndEdgeDockedVisual disposes it and sets it back to null.
    /// </summary>
    private IDisposable? _edgeDockCaptureScope;
    /// <summary>
    /// Tab waiting for the tab-switch timer. It is cleared on tick and when the pointer leaves a
    /// tab, so a late tick switches nothing.
    /// </summary>
    private FileBoxState? _pendingTab;
    /// <summary>
    /// Press position in ItemList coordinates. It is set only when the press landed on a list item,
    /// and a move beyond the system drag distance turns it into a drag-out.
    /// </summary>
    private Point? _itemPressPoint;
    /// <summary>
    /// _draggingOut and _dragOver together make IsDragging, which holds off collapse, hover-expand
    /// and idle hiding for the length of a drag.
    /// </summary>
    private bool _draggingOut;
    private bool _dragOver;
    private bool _menuOpen;
    /// <summary>
    /// Set by SetPeekRevealed. It acts as a pin that stops the auto-collapse countdown and keeps
    /// the box visible.
    /// </summary>
    private bool _peekRevealed;
    private bool _idleHidden;
    /// <summary>
    /// Last result of the frameless idle check, so RefreshFramelessIdleVisual samples the wallpaper
    /// only when the result flips.
    /// </summary>
    private bool _framelessIdle;
    private bool _pointerOverTitleBar;
    /// <summary>
    /// True after the collapse button folds the box under the pointer. UpdateTimers clears it once
    /// the pointer is off the title bar.
    /// </summary>
    private bool _suppressHoverExpandUntilLeave;

    public FileBoxWindow(IReadOnlyList<FileBoxState> tabs)
    {
        // An empty list is rejected because State must always point at some tab.
        ArgumentNullException.ThrowIfNull(tabs);
        if (tabs.Count == 0)
            throw new ArgumentException("A file box window needs at least one box.", nameof(tabs));
        // Must come first: the fold animator and both ItemsSource assignments use named elements
        // that only exist after InitializeComponent.
        InitializeComponent();
        _foldAnimator = new CardFoldAnimator(this, BodySurface);
        ItemList.ItemsSource = _items;
        TabStrip.ItemsSource = _tabViews;
        _autoCollapseTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
        _autoCollapseTimer.Tick += AutoCollapseTimer_Tick;
        // Hover-expand uses a fixed delay. The auto-collapse and idle-hide intervals are set from
        // the active tab's settings each time those timers start.
        _hoverExpandTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
        {
            Interval = FileBoxAutoCollapseRules.HoverExpandDelay
        };
        _hoverExpandTimer.Tick += HoverExpandTimer_Tick;
        _idleHideTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
        _idleHideTimer.Tick += IdleHideTimer_Tick;
        _tabSwitchTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher);
        _tabSwitchTimer.Tick += TabSwitchTimer_Tick;

        // The tab marked active wins. Otherwise the first tab in the given order is used, which is
        // not necessarily the lowest TabOrder. Its Id is passed on so the choice survives the
        // reordering in SyncTabsFromStates.
        State = tabs.FirstOrDefault(tab => tab.IsActiveTab) ?? tabs[0];
        SyncTabsFromStates(tabs, State.Id);
        // A box saved as collapsed folds at once without animation. Otherwise only the open
        // minimum height is set.
        if (State.IsCollapsed) SetCollapsed(true);
        else MinHeight = ExpandedMinimumHeight;
        // Hover, focus and load changes can each start or stop a timer, so every one of them
        // re-evaluates all three timers.
        MouseEnter += (_, _) => UpdateTimers();
        MouseLeave += (_, _) => UpdateTimers();
        IsKeyboardFocusWithinChanged += (_, _) => UpdateTimers();
        Loaded += (_, _) => UpdateTimers();
        // Stopping the timers on close keeps a pending tick from collapsing, hiding or switching
        // tabs on a closed window.
        Closed += (_, _) =>
        {
            _autoCollapseTimer.Stop();
            _hoverExpandTimer.Stop();
            _idleHideTimer.Stop();
            _tabSwitchTimer.Stop();
        };
    }

    /// <summary>打开了一个条目（速览据此结束）。</summary>
    internal event Action? ItemOpened;

    /// <summary>开始把条目拖出盒子。</summary>
    internal event Action? DragOutStarted;

    /// <summary>拖出结束（无论落在哪里）。</summary>
    internal event Action? DragOutEnded;

    /// <summary>速览中在盒子上按下 Esc。</summary>
    internal event Action? PeekEscapeRequested;

    /// <summary>一个标签被拆成独立的盒子，需要为它另开窗口。</summary>
    internal event Action<FileBoxWindow, FileBoxState>? TabDetached;

    /// <summary>用户要贴靠（true）或取消贴靠（false）屏幕边缘。</summary>
    internal event Action<FileBoxWindow, bool>? EdgeDockToggleRequested;

    /// <summary>文件拖到收起的贴边标签上，要立即滑出。</summary>
    internal event Action<FileBoxWindow>? EdgeDockDragEntered;

    /// <summary>用户要框选一块桌面区域新建盒子。</summary>
    internal event Action? NewBoxRequested;

    /// <summary>「未归类」盒子被暂时隐藏。</summary>
    internal event Action<FileBoxWindow>? DismissRequested;

    /// <summary>当前激活的标签（单盒即盒子本身）。</summary>
    public FileBoxState State { get; private set; }

    /// <summary>窗口里的全部标签，按标签顺序。</summary>
    public IReadOnlyList<FileBoxState> Tabs => _tabs;

    public bool IsUnclaimedDesktop => State.IsUnclaimedDesktop;

    /// <summary>
    /// Docking is read from the stored side, so a suspended dock still counts as docked here.
    /// IsEdgeDockSuspended tells the two apart.
    /// </summary>
    public bool IsEdgeDocked => State.EdgeDockSide is not null;

    /// <summary>
    /// Set only by the edge-dock visual methods: true while the docked box is slid out, false while
    /// only the edge tab shows.
    /// </summary>
    public bool IsEdgeDockExpanded { get; private set; }

    /// <summary>贴边所在的显示器暂时不可用，盒子停在自由位置，贴边设置仍保留。</summary>
    public bool IsEdgeDockSuspended { get; private set; }

    /// <summary>菜单打开、正在拖入拖出或编辑标题时，滑出的贴边盒子不收回。</summary>
    public bool IsEdgeDockInteractionBusy => _menuOpen || _draggingOut || _dragOver || IsTitleEditing;

    /// <summary>
    /// The unclaimed box has a fixed title, so it offers no editor to the base class.
    /// </summary>
    protected override TextBox? TitleEditorBox => IsUnclaimedDesktop ? null : TitleEditor;

    /// <summary>
    /// 换上另一组标签（合并、拆分或多屏重建之后）；activeId 指定激活的标签，找不到时沿用标记的激活标签。
    /// </summary>
    internal void SyncTabsFromStates(IReadOnlyList<FileBoxState> tabs, Guid activeId)
    {
        // The incoming list may be _tabs itself only if the caller copied it first: ActivateTab
        // and MoveTab pass _tabs.ToList() because Clear would otherwise empty the source.
        _tabs.Clear();
        _tabs.AddRange(tabs.OrderBy(tab => tab.TabOrder));
        // Fallback order: the requested Id, then any tab flagged active, then the first tab in
        // TabOrder. For example, Ids A(order 1) and B(order 0) with an unknown activeId and no
        // flag gives B.
        State = _tabs.FirstOrDefault(tab => tab.Id == activeId)
                ?? _tabs.FirstOrDefault(tab => tab.IsActiveTab)
                ?? _tabs[0];
        // Flags are rewritten only for groups, so exactly one tab in a group carries IsActiveTab.
        // A lone box keeps whatever flag it had.
        if (_tabs.Count > 1)
        {
            foreach (var tab in _tabs)
                tab.IsActiveTab = ReferenceEquals(tab, State);
        }

        // Rebuilds the title, tab strip, appearance and items before the placement is applied
        // below.
        RefreshAll();
        // The window follows the active tab's placement, and later drags write back into it. A
        // docked box on screen stays at the edge.
        if (!IsEdgeDocked || IsEdgeDockSuspended || !IsLoaded)
            ApplyPlacement(State.Placement, State.IsLocked);
    }

    /// <summary>
    /// Copies the group-wide settings from the active tab to the other tabs. A lone box has nothing
    /// to share with.
    /// </summary>
    public void SyncGroupSharedProperties()
    {
        if (_tabs.Count > 1)
            FileBoxGroupRules.SyncGroupSharedProperties(State, _tabs);
    }

    /// <summary>
    /// Writes the window's current geometry and corner radius back into the active tab. It is
    /// called before switching or detaching tabs so the outgoing tab keeps its last position.
    /// </summary>
    public void CaptureState()
    {
        // A docked box sits at the screen edge, not where the user placed it; its free placement
        // is kept for undocking.
        if (!IsEdgeDocked)
        {
            // A collapsed box is stored at title-bar height even if an animation is still running,
            // so it reopens folded at the right size.
            CopyPlacementTo(State.Placement);
            if (State.IsCollapsed)
                State.Placement.Height = CollapsedHeight;
        }

        State.CornerRadius = WidgetCornerRadius;
    }

    /// <summary>把路径映射进 target（本窗口的某个标签）；已有的跳过。返回新加的个数。</summary>
    internal int AddPaths(FileBoxState target, IEnumerable<string> paths)
    {
        // New entries continue after the highest existing Order: with orders 0 and 3 present, the
        // first new path gets 4 and the next 5. Gaps are kept.
        var added = 0;
        var order = target.Items.Count == 0 ? 0 : target.Items.Max(item => item.Order) + 1;
        foreach (var raw in paths)
        {
            // Paths are trimmed and compared case-insensitively. Duplicates inside the same input
            // are skipped too, because each added path is already in target.Items when the next
            // one is checked.
            var path = raw?.Trim();
            if (string.IsNullOrEmpty(path) ||
                target.Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            target.Items.Add(new FileMappingState { Path = path, Order = order++ });
            added++;
        }

        // Nothing is refreshed or saved when every path was empty or already mapped.
        if (added > 0)
        {
            // Adding to an inactive tab changes only its state. The visible list shows the active
            // tab.
            if (ReferenceEquals(target, State))
                RefreshItems();
            NotifyStateChanged();
        }

        return added;
    }

    /// <summary>从盒子里去掉这些映射（文件本身不动）。</summary>
    internal void RemoveMappings(IEnumerable<FileMappingState> mappings)
    {
        // Matching is by mapping Id, and every tab is searched, not only the active one.
        var ids = mappings.Select(mapping => mapping.Id).ToHashSet();
        var removed = 0;
        foreach (var tab in _tabs)
        {
            // A box that collects automatically would take the entry straight back, so it is
            // excluded from this box's collection.
            if (tab.CollectFolders || tab.CollectExtensions.Count > 0)
                tab.AutoCollectExcludedPaths.AddRange(tab.Items.Where(item => ids.Contains(item.Id)).Select(item => item.Path));
            // RemoveAll returns how many went, so removed counts matches across all tabs together.
            removed += tab.Items.RemoveAll(item => ids.Contains(item.Id));
        }
        if (removed == 0)
            return;
        // The list is rebuilt even if the removed mappings belonged to an inactive tab, which is
        // harmless since it reflects State.
        RefreshItems();
        NotifyStateChanged();
    }

    /// <summary>按当前标签的映射重建条目列表。</summary>
    internal void RefreshItems()
    {
        // Views are recreated from scratch and sorted by Order, so ItemList selection does not
        // survive a refresh.
        _items.Clear();
        foreach (var mapping in State.Items.OrderBy(item => item.Order))
            _items.Add(new FileBoxItemView(mapping));
        // The empty hint is never shown on the unclaimed box.
        EmptyHint.Visibility = _items.Count == 0 && !IsUnclaimedDesktop ? Visibility.Visible : Visibility.Collapsed;
        RefreshCollapsedSummary();
    }

    /// <summary>速览时浮起：空闲隐藏的盒子显出来，计时器暂停。</summary>
    internal void SetPeekRevealed(bool revealed)
    {
        // Revealing or ending the peek changes the countdown pin and the idle-hide decision, so
        // the timers are re-evaluated at once.
        _peekRevealed = revealed;
        UpdateTimers();
    }

    /// <summary>
    /// The committed title is made unique against the other file box titles, and the callback may
    /// be null, in which case null is passed on.
    /// </summary>
    protected override void CommitTitleEdit()
    {
        var previousTitle = State.Title;
        State.Title = WidgetTitleRules.CommitUniqueTitle(
            TitleEditor.Text,
            EditableWidgetTitleKind.FileBox,
            SameKindOtherTitles?.Invoke());
        RefreshTitle();
        NotifyStateChanged();
        // Title-change listeners hear only real changes; the state is saved either way because the
        // text may have been normalised.
        if (!string.Equals(previousTitle, State.Title, StringComparison.Ordinal))
            NotifyTitleChanged();
    }

    /// <summary>
    /// The lock is a group setting, so it is spread to the other tabs straight away.
    /// </summary>
    protected override void OnLockChanged(bool locked)
    {
        State.IsLocked = locked;
        SyncGroupSharedProperties();
    }

    /// <summary>
    /// On a docked, non-suspended box, marking the event handled is how this override tells the
    /// base class not to move the card, since the edge controller owns its position.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // A docked box is moved by the edge controller only.
        if (IsEdgeDocked && !IsEdgeDockSuspended)
            e.Handled = true;
        // Read before the base call because after a drag the pointer may no longer be over the
        // title bar.
        var pressedOnTitleBar = TitleBarSurface.IsMouseOver && !CollapseButton.IsMouseOver;
        DockNativeMethods.GetCursorPos(out var pressed);
        // The base drags the card and returns when the button is released.
        base.OnMouseLeftButtonDown(e);
        // The press and release positions give the drag distance. The rules decide from that
        // distance, together with the collapse, auto-collapse and editing state, whether the press
        // counts as a click that opens the box.
        if (!pressedOnTitleBar || !DockNativeMethods.GetCursorPos(out var released))
            return;
        if (FileBoxAutoCollapseRules.CanClickTitleBarToExpand(
                State.AutoCollapse, State.IsCollapsed, IsTitleEditing,
                released.X - pressed.X, released.Y - pressed.Y))
        {
            SetCollapsed(false, animate: true);
            NotifyStateChanged();
        }
    }

    // ---- 折叠 ----

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles. Suppression is set only when folding, and cleared on expand, so
        // hovering the bar after a manual collapse does not reopen it until the pointer has left.
        var collapse = !State.IsCollapsed;
        SetCollapsed(collapse, animate: true);
        // Collapsing under the pointer must not hover-expand at once.
        _suppressHoverExpandUntilLeave = collapse;
        NotifyStateChanged();
    }

    /// <summary>折叠动画要带走的正文元素。</summary>
    private UIElement[] FoldBodyElements() => [BoxBody, TitleDivider];

    /// <summary>
    /// ExpandedHeight is saved only on the open-to-folded transition. Before layout ActualHeight is
    /// 0, so Height is saved instead; folding an already folded box keeps the earlier value.
    /// </summary>
    internal void SetCollapsed(bool collapsed, bool animate = false)
    {
        if (collapsed && !State.IsCollapsed)
            State.ExpandedHeight = ActualHeight > 0 ? ActualHeight : Height;
        State.IsCollapsed = collapsed;
        // Collapse state is shared by the group, so all tabs fold together.
        SyncGroupSharedProperties();
        // Glyph and tooltip swap with the state; the summary line is shown only while folded.
        CollapseButton.Content = collapsed ? "\uE70D" : "\uE70E";
        CollapseButton.ToolTip = collapsed ? "展开文件收纳盒" : "收起成标题条";
        CollapsedSummaryText.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        RefreshCollapsedSummary();
        // Folding changes which timers apply: a folded box has no countdown but may hover-expand.
        UpdateTimers();
        // A docked box always shows its content; folding applies once it is free again.
        if (IsEdgeDocked && !IsEdgeDockSuspended)
            return;

        // The docked early return above leaves the state saved but the visuals unchanged;
        // EndEdgeDockedVisual calls SetCollapsed(true) again once the box is free.
        var bodyElements = FoldBodyElements();
        var upward = State.ExpandUpward;
        if (collapsed)
        {
            // Commit runs either as the animator's completion callback or straight away, so the
            // body is hidden only after any fold animation ends.
            void Commit()
            {
                // Bounds are read before the height changes so an upward fold can put the bottom
                // edge back where it was.
                var bottomAnchored = upward ? TryReadPixelBounds() : null;
                foreach (var element in bodyElements)
                    element.Visibility = Visibility.Collapsed;
                MinHeight = CollapsedHeight;
                MaxHeight = CollapsedHeight;
                Height = CollapsedHeight;
                // Folding upward keeps the bottom edge where it was.
                if (bottomAnchored is { } current)
                    SetPixelBounds(FileBoxExpansionRules.ResolveUpwardCollapsedBounds(current, DpiScaleY(), CollapsedHeight));
            }

            // Animation needs a loaded window with system animation on; otherwise Snap ends any
            // running fold before Commit applies the final size.
            if (animate && IsLoaded && CardMotionAnimator.IsAnimationEnabled)
                _foldAnimator.BeginCollapse(CollapsedHeight, bodyElements, Commit, anchorBottom: upward);
            else
            {
                _foldAnimator.Snap();
                Commit();
            }

            return;
        }

        foreach (var element in bodyElements)
            element.Visibility = Visibility.Visible;
        MaxHeight = double.PositiveInfinity;
        MinHeight = ExpandedMinimumHeight;
        // Restored height, for example: ExpandedHeight 300 gives 300, ExpandedHeight 0 with Height
        // 48 gives 166.
        var targetHeight = Math.Max(ExpandedMinimumHeight, State.ExpandedHeight > 0 ? State.ExpandedHeight : Height);
        // Upward growth needs both the window's pixel bounds and its monitor; without either, the
        // box grows downward from its top edge as usual.
        if (upward && TryReadPixelBounds() is { } bounds && MonitorOf(bounds) is { } monitor)
        {
            // Expanding upward grows from the bottom edge toward the top of the work area.
            var expanded = FileBoxExpansionRules.ResolveUpwardExpandedBounds(
                bounds, monitor.WorkingArea, targetHeight, DpiScaleY(), ExpandedMinimumHeight);
            SetPixelBounds(expanded);
            // The rules work in pixels, so the result is converted back to DIPs: 450 px at a scale
            // of 1.5 is 300.
            targetHeight = expanded.Height / DpiScaleY();
        }

        Height = targetHeight;
        if (animate && IsLoaded && CardMotionAnimator.IsAnimationEnabled)
            _foldAnimator.BeginExpand(CollapsedHeight, targetHeight, bodyElements, anchorBottom: upward);
        else
            _foldAnimator.Snap();
    }

    /// <summary>
    /// A group shows the active tab's item count alongside the tab count; a lone box uses the
    /// single-box summary from its own state.
    /// </summary>
    private void RefreshCollapsedSummary()
    {
        CollapsedSummaryText.Text = _tabs.Count > 1
            ? FileBoxGroupRules.FormatCollapsedSummary(State.Items.Count, _tabs.Count)
            : CardFoldSummaryRules.FormatFileBoxSummary(State);
    }

    // ---- 自动收起、悬停展开、空闲隐藏 ----

    private bool IsDragging => _draggingOut || _dragOver;

    /// <summary>按当前状态与设置启停自动收起、悬停展开与空闲隐藏的计时器（设置页改了开关之后也调用）。</summary>
    internal void UpdateTimers()
    {
        // Every input is read fresh on each call, so callers only need to call this after changing
        // a flag; nothing else starts or stops these timers.
        var pointerOver = IsMouseOver;
        // Docked boxes never count down to collapse, and a peek acts as a pin that blocks the
        // countdown.
        var countdown = FileBoxAutoCollapseRules.ShouldRunCountdown(
            State.AutoCollapse && !IsEdgeDocked, State.IsCollapsed, pointerOver, IsTitleEditing, _menuOpen,
            IsDragging, isPinnedOpen: _peekRevealed);
        if (countdown)
        {
            // A running countdown is not restarted, so repeated calls while it runs do not push
            // the collapse back, and a changed delay setting applies from the next start.
            if (!_autoCollapseTimer.IsEnabled)
            {
                _autoCollapseTimer.Interval = FileBoxAutoCollapseRules.ResolveDelay(State.AutoCollapseDelaySeconds);
                _autoCollapseTimer.Start();
            }
        }
        else
            _autoCollapseTimer.Stop();

        // The suppression set by the collapse button lasts only until the pointer is off the title
        // bar.
        if (!_pointerOverTitleBar)
            _suppressHoverExpandUntilLeave = false;
        if (FileBoxAutoCollapseRules.ShouldRunHoverExpandTimer(
                State.HoverExpand, State.IsCollapsed, IsEdgeDocked, _pointerOverTitleBar, IsTitleEditing,
                _menuOpen, IsDragging, _suppressHoverExpandUntilLeave))
        {
            if (!_hoverExpandTimer.IsEnabled)
                _hoverExpandTimer.Start();
        }
        else
            _hoverExpandTimer.Stop();

        // Idle hiding has two outcomes: conditions that force the box visible cancel the timer and
        // show it, otherwise a hide countdown may start.
        var highContrast = AccessibilityThemeManager.IsHighContrastEnabled;
        if (FileBoxHoverRevealRules.ShouldStayVisible(
                State.HideWhenIdle, IsEdgeDocked, highContrast, pointerOver, IsTitleEditing, _menuOpen,
                IsDragging, false, IsKeyboardFocusWithin, _peekRevealed, false))
        {
            // Showing the box again happens at once; only hiding waits for the delay.
            _idleHideTimer.Stop();
            SetIdleHidden(false);
        }
        else if (FileBoxHoverRevealRules.ShouldRunHideTimer(
                     State.HideWhenIdle, IsEdgeDocked, highContrast, pointerOver, IsTitleEditing, _menuOpen,
                     IsDragging, false, IsKeyboardFocusWithin, _peekRevealed, false) &&
                 !_idleHidden && !_idleHideTimer.IsEnabled)
        {
            // The timer starts only when the box is not already hidden and no countdown runs, so
            // it is not restarted on every pointer or focus change.
            _idleHideTimer.Interval = FileBoxHoverRevealRules.ResolveDelay(State.IdleHideDelaySeconds);
            _idleHideTimer.Start();
        }
        // Runs on every timer update because the frameless look depends on the same pointer, menu,
        // drag, focus and peek flags.
        RefreshFramelessIdleVisual();
    }

    /// <summary>
    /// The unclaimed box, frameless and idle, draws one opaque rectangle in the wallpaper's colour
    /// sampled beside it (<see cref="UnclaimedDesktopRules.ShouldUseFramelessIdleVisual"/>); the
    /// pointer, a drag, focus, a menu or the peek bring its ordinary look back.
    /// </summary>
    internal void RefreshFramelessIdleVisual()
    {
        // The app-wide frameless setting is read from the application state; the card's own active
        // and focus state count as reasons to show the normal look.
        var frameless = UnclaimedDesktopRules.ShouldUseFramelessIdleVisual(
            IsUnclaimedDesktop, ((App)Application.Current).State.UnclaimedDesktopFrameless, State.HideWhenIdle,
            IsEdgeDocked, State.IsCollapsed, AccessibilityThemeManager.IsHighContrastEnabled,
            isChromeRevealed: IsMouseOver, isInteractionActive: IsTitleEditing || _menuOpen, isDraggingOrResizing: IsDragging,
            isWidgetSelected: IsActive, IsKeyboardFocusWithin, _peekRevealed, isSettingsRevealed: false);
        // Returning when nothing changed keeps the wallpaper sample from being taken on every
        // pointer move.
        if (frameless == _framelessIdle)
            return;
        _framelessIdle = frameless;
        // Leaving the frameless look, or having no window bounds yet, restores the tab's saved
        // appearance.
        if (!frameless || TryReadPixelBounds() is not { } bounds)
        {
            ApplyAppearance(State.Appearance);
            return;
        }

        // A strip just above the box (below it at the top of the screen) shows the wallpaper.
        var top = bounds.Top >= 4 ? bounds.Top - 4 : bounds.Bottom + 1;
        // The sample strip is the box's width and 3 px tall, 4 px above the box: a box at top 100
        // samples rows 96 to 98. A box nearer than 4 px to the top samples just below its bottom
        // edge. Anything other than exactly one colour leaves the surface as it is.
        if (WindowBackdropCaptureService.CaptureStripColors(new BackdropSampleStrip(bounds.Left, top, bounds.Width, 3)) is not [var wallpaper])
            return;
        // Each channel is multiplied by 255 and cast to a byte, so the capture reports channels as
        // fractions.
        var brush = new SolidColorBrush(Color.FromRgb((byte)(wallpaper.R * 255), (byte)(wallpaper.G * 255), (byte)(wallpaper.B * 255)));
        // Frozen so the brush can be shared and is not tracked for changes.
        brush.Freeze();
        Surface.Background = brush;
        Surface.BorderThickness = new Thickness(0);
    }

    /// <summary>
    /// The conditions are checked again at tick time because the pointer, a menu or a drag may have
    /// arrived after the countdown began.
    /// </summary>
    private void AutoCollapseTimer_Tick(object? sender, EventArgs e)
    {
        _autoCollapseTimer.Stop();
        if (!FileBoxAutoCollapseRules.ShouldRunCountdown(
                State.AutoCollapse && !IsEdgeDocked, State.IsCollapsed, IsMouseOver, IsTitleEditing, _menuOpen,
                IsDragging, isPinnedOpen: _peekRevealed))
            return;
        SetCollapsed(true, animate: true);
        NotifyStateChanged();
    }

    /// <summary>
    /// The pointer must still be on the title bar when the delay ends, and a box opened in the
    /// meantime is left alone.
    /// </summary>
    private void HoverExpandTimer_Tick(object? sender, EventArgs e)
    {
        _hoverExpandTimer.Stop();
        if (!State.IsCollapsed || !_pointerOverTitleBar)
            return;
        SetCollapsed(false, animate: true);
        NotifyStateChanged();
    }

    /// <summary>
    /// Hiding only flips the opacity; UpdateTimers is what later reveals the box.
    /// </summary>
    private void IdleHideTimer_Tick(object? sender, EventArgs e)
    {
        _idleHideTimer.Stop();
        SetIdleHidden(true);
    }

    /// <summary>
    /// Repeated calls with the same value do nothing, so a reveal animation is not restarted on
    /// every pointer event.
    /// </summary>
    private void SetIdleHidden(bool hidden)
    {
        if (_idleHidden == hidden)
            return;
        _idleHidden = hidden;
        // Hidden means 0.02, not 0, so the window still receives the mouse and can be woken by
        // hovering.
        var target = hidden ? IdleHiddenOpacity : 1;
        if (CardMotionAnimator.IsAnimationEnabled && IsLoaded)
        {
            var duration = TimeSpan.FromMilliseconds(hidden
                ? FileBoxHoverRevealRules.HideAnimationMilliseconds
                : FileBoxHoverRevealRules.RevealAnimationMilliseconds);
            // The animation targets CardRoot, not the window, so the edge-dock code's own
            // window-opacity animation is separate from it.
            CardRoot.BeginAnimation(OpacityProperty, new DoubleAnimation(target, duration)
            {
                EasingFunction = CardMotionAnimator.CreateEase()
            });
        }
        else
        {
            // Clearing the animation first lets the local Opacity value show; a held animation
            // value would otherwise override it.
            CardRoot.BeginAnimation(OpacityProperty, null);
            CardRoot.Opacity = target;
        }
    }

    private void TitleBar_MouseEnter(object sender, MouseEventArgs e)
    {
        _pointerOverTitleBar = true;
        UpdateTimers();
    }

    private void TitleBar_MouseLeave(object sender, MouseEventArgs e)
    {
        _pointerOverTitleBar = false;
        UpdateTimers();
    }

    /// <summary>
    /// The item menu marks itself open so no timer fires under it. Removing a mapping is hidden on
    /// the unclaimed box, whose items are not its own mappings to drop.
    /// </summary>
    private void Menu_Opened(object sender, RoutedEventArgs e)
    {
        _menuOpen = true;
        if (sender is ContextMenu menu)
        {
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (Equals(item.Tag, "RemoveMapping"))
                    item.Visibility = IsUnclaimedDesktop ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        UpdateTimers();
    }

    /// <summary>
    /// The card menu labels its dock entry by the current dock state and shows the dismiss entry
    /// only on the unclaimed box. Items are found by Tag, so the Tag strings must match the XAML.
    /// </summary>
    private void CardMenu_Opened(object sender, RoutedEventArgs e)
    {
        _menuOpen = true;
        if (sender is ContextMenu menu)
        {
            foreach (var item in menu.Items.OfType<MenuItem>())
            {
                if (Equals(item.Tag, "EdgeDock"))
                    item.Header = IsEdgeDocked ? "取消贴边" : "贴靠屏幕边缘";
                else if (Equals(item.Tag, "Dismiss"))
                    item.Visibility = IsUnclaimedDesktop ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        UpdateTimers();
    }

    /// <summary>
    /// One handler closes both menus, clearing the flag shared by them.
    /// </summary>
    private void Menu_Closed(object sender, RoutedEventArgs e)
    {
        _menuOpen = false;
        UpdateTimers();
    }

    private void EdgeDock_Click(object sender, RoutedEventArgs e) =>
        EdgeDockToggleRequested?.Invoke(this, !IsEdgeDocked);

    private void NewBoxByMarquee_Click(object sender, RoutedEventArgs e) => NewBoxRequested?.Invoke();

    private void Dismiss_Click(object sender, RoutedEventArgs e) => DismissRequested?.Invoke(this);

    // ---- 条目：打开、速览、拖出、移除、删除 ----

    private IReadOnlyList<FileBoxItemView> SelectedViews() =>
        ItemList.SelectedItems.OfType<FileBoxItemView>().ToList();

    /// <summary>
    /// Each open is started without awaiting, and ItemOpened fires once after all have been
    /// started, whatever their outcome.
    /// </summary>
    private void OpenSelected()
    {
        var selected = SelectedViews();
        if (selected.Count == 0)
            return;
        foreach (var view in selected)
            _ = FileBoxFiles.OpenAsync(view.Path);
        ItemOpened?.Invoke();
    }

    /// <summary>
    /// Double-clicks on empty list space are ignored and left unhandled.
    /// </summary>
    private void ItemList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(ItemList, source) is ListBoxItem)
        {
            e.Handled = true;
            OpenSelected();
        }
    }

    private void OpenItem_Click(object sender, RoutedEventArgs e) => OpenSelected();

    private void RemoveMapping_Click(object sender, RoutedEventArgs e) =>
        RemoveMappings(SelectedViews().Select(view => view.Mapping));

    /// <summary>
    /// A non-null reason means the delete did not happen: the user is told and that item keeps its
    /// mapping. Only deleted items are removed.
    /// </summary>
    private void DeleteOriginal_Click(object sender, RoutedEventArgs e)
    {
        var deleted = new List<FileMappingState>();
        foreach (var view in SelectedViews())
        {
            if (FileBoxFiles.TryDeleteOriginal(view.Path) is { } reason)
            {
                MessageBox.Show(this, $"{view.Name}：{reason}", "文件收纳盒", MessageBoxButton.OK, MessageBoxImage.Information);
                continue;
            }

            deleted.Add(view.Mapping);
        }

        RemoveMappings(deleted);
    }

    /// <summary>
    /// Keys are ignored while the title is being edited so Enter and Space reach the editor.
    /// </summary>
    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsTitleEditing)
            return;
        switch (e.Key)
        {
            // Esc is taken only during a peek. Enter and Space act only when focus is inside the
            // item list; Space toggles the preview for the single selected item.
            case Key.Escape when _peekRevealed:
                e.Handled = true;
                PeekEscapeRequested?.Invoke();
                break;
            case Key.Enter when ItemList.IsKeyboardFocusWithin:
                e.Handled = true;
                OpenSelected();
                break;
            case Key.Space when ItemList.IsKeyboardFocusWithin && ItemList.SelectedItem is FileBoxItemView view:
                e.Handled = true;
                _ = QuickPreviewLauncher.TryTogglePreviewAsync(view.Path);
                break;
        }
    }

    /// <summary>
    /// A press outside any item stores null, so dragging empty list space cannot start a drag-out.
    /// </summary>
    private void ItemList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _itemPressPoint = e.OriginalSource is DependencyObject source &&
                          ItemsControl.ContainerFromElement(ItemList, source) is ListBoxItem
            ? e.GetPosition(ItemList)
            : null;
    }

    private void ItemList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Without a stored press or with the left button up, any stale press point is dropped.
        if (_itemPressPoint is not { } start || e.LeftButton != MouseButtonState.Pressed)
        {
            _itemPressPoint = null;
            return;
        }

        // The drag starts once movement reaches the system drag distance on either axis.
        var delta = e.GetPosition(ItemList) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // Cleared before the blocking drag so one press starts only one drag.
        _itemPressPoint = null;
        DragOut(SelectedViews());
    }

    /// <summary>
    /// 把选中的条目拖出盒子。放进另一个盒子（移动）或文件本身被移走时，映射随之去掉；
    /// 落在桌面上时盒子放开它，文件回到桌面上显示。
    /// </summary>
    private void DragOut(IReadOnlyList<FileBoxItemView> views)
    {
        // Shell entries are left out of the drag; if nothing else was selected, no drag starts and
        // no events fire.
        var paths = views.Select(view => view.Path).Where(path => !FileMappingService.IsShellEntry(path)).ToArray();
        if (paths.Length == 0)
            return;
        var data = new DataObject();
        data.SetData(DataFormats.FileDrop, paths);
        // The source tag carries the active tab's Id so the receiving box can tell a box-to-box
        // move from an Explorer drop, and refuse a drop back onto the same tab.
        data.SetData(SourceBoxFormat, State.Id.ToString());
        _draggingOut = true;
        DragOutStarted?.Invoke();
        // Reset before DoDragDrop because the receiving window sets it inside Box_Drop during that
        // blocking call.
        _takenByOtherBox = false;
        try
        {
            // A box only records paths, so the originals are offered for copying or linking, never
            // moving.
            DragDrop.DoDragDrop(ItemList, data, DragDropEffects.Copy | DragDropEffects.Link);
        }
        finally
        {
            // Cleared in finally so a failed drag does not leave the box thinking a drag is still
            // running.
            _draggingOut = false;
        }

        // Where the pointer ended decides the outcome. For example, if another box took the items,
        // every dragged mapping leaves. If the drop was on the desktop, they also leave. Otherwise
        // only items whose files no longer exist leave.
        var releasedOnDesktop = DockNativeMethods.GetCursorPos(out var cursor) && FileBoxFiles.IsDesktopAt(cursor);
        var leaving = views
            .Where(view => _takenByOtherBox || releasedOnDesktop || !FileBoxFiles.Exists(view.Path))
            .Select(view => view.Mapping)
            .ToList();
        // The unclaimed box never drops mappings here; its items follow the desktop itself.
        if (!IsUnclaimedDesktop)
            RemoveMappings(leaving);
        UpdateTimers();
        DragOutEnded?.Invoke();
    }

    // ---- 拖入 ----

    private DragDropEffects DropEffectFor(DragEventArgs e)
    {
        // The unclaimed box refuses every drop, and only file-list data is accepted.
        if (IsUnclaimedDesktop || !e.Data.GetDataPresent(DataFormats.FileDrop))
            return DragDropEffects.None;
        // A box-to-box drag dropped on its own tab gets None, so the source's DoDragDrop ends
        // without a move.
        if (e.Data.GetData(SourceBoxFormat) is string source)
        {
            // Items from another box move here (their mappings leave that box); dropping back on
            // the same tab does nothing.
            return Guid.TryParse(source, out var sourceId) && sourceId == State.Id
                ? DragDropEffects.None
                : DragDropEffects.Link;
        }

        // A drop from Explorer only maps the files: answering Move would let the source delete
        // them.
        return DragDropEffects.Link;
    }

    /// <summary>
    /// A drag reaching a folded edge tab asks the controller to slide the box out, so there is
    /// somewhere to drop.
    /// </summary>
    private void Box_DragEnter(object sender, DragEventArgs e)
    {
        _dragOver = true;
        if (IsEdgeDocked && !IsEdgeDockExpanded && !IsEdgeDockSuspended)
            EdgeDockDragEntered?.Invoke(this);
        e.Effects = DropEffectFor(e);
        e.Handled = true;
        UpdateTimers();
    }

    private void Box_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DropEffectFor(e);
        e.Handled = true;
    }

    private void Box_DragLeave(object sender, DragEventArgs e)
    {
        _dragOver = false;
        UpdateTimers();
    }

    /// <summary>
    /// Paths go into the active tab. The static flag is set only when the data came from a box,
    /// which tells the source window to drop its mappings after DoDragDrop returns.
    /// </summary>
    private void Box_Drop(object sender, DragEventArgs e)
    {
        _dragOver = false;
        e.Effects = DropEffectFor(e);
        e.Handled = true;
        if (e.Effects != DragDropEffects.None && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            AddPaths(State, paths);
            _takenByOtherBox = e.Data.GetDataPresent(SourceBoxFormat);
        }
        UpdateTimers();
    }

    // ---- 标签页 ----

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // A click switches tabs at once, unlike hover and drag, which go through the delay.
        if ((sender as FrameworkElement)?.DataContext is FileBoxTabView tab)
            ActivateTab(tab.State);
    }

    private void Tab_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hover switching is a per-box setting; drag switching over a tab always applies, with its
        // own delay.
        if (State.HoverSwitchTabs && (sender as FrameworkElement)?.DataContext is FileBoxTabView tab)
            BeginTabSwitch(tab.State, FileBoxGroupRules.HoverSwitchTabDelay);
    }

    private void Tab_DragEnter(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FileBoxTabView tab)
            BeginTabSwitch(tab.State, FileBoxGroupRules.DragSwitchTabDelay);
    }

    /// <summary>
    /// Leaving a tab cancels any switch still waiting.
    /// </summary>
    private void Tab_MouseLeave(object sender, EventArgs e)
    {
        _tabSwitchTimer.Stop();
        _pendingTab = null;
    }

    /// <summary>
    /// Each new request restarts the timer with its own delay, so only the last hovered tab is
    /// activated.
    /// </summary>
    private void BeginTabSwitch(FileBoxState tab, TimeSpan delay)
    {
        _pendingTab = tab;
        _tabSwitchTimer.Stop();
        _tabSwitchTimer.Interval = delay;
        _tabSwitchTimer.Start();
    }

    private void TabSwitchTimer_Tick(object? sender, EventArgs e)
    {
        _tabSwitchTimer.Stop();
        if (_pendingTab is { } tab)
            ActivateTab(tab);
        _pendingTab = null;
    }

    /// <summary>
    /// Switching to the current tab or to a state not in this window is ignored. The outgoing tab's
    /// geometry is captured before State changes.
    /// </summary>
    private void ActivateTab(FileBoxState tab)
    {
        if (ReferenceEquals(tab, State) || !_tabs.Contains(tab))
            return;
        CaptureState();
        var previous = State;
        // The shared settings travel with the group, so the new tab takes the old one's.
        FileBoxGroupRules.SyncGroupSharedProperties(previous, _tabs);
        // A copy is passed because SyncTabsFromStates clears _tabs before reading the list it was
        // given.
        SyncTabsFromStates(_tabs.ToList(), tab.Id);
        NotifyStateChanged();
        NotifyTitleChanged();
    }

    /// <summary>
    /// Tab menu items reach their tab through the owning context menu's placement target; a menu
    /// item outside such a menu yields null.
    /// </summary>
    private static FileBoxTabView? TabOf(object sender) =>
        ((sender as FrameworkElement)?.Parent as ContextMenu)?.PlacementTarget is FrameworkElement { DataContext: FileBoxTabView tab }
            ? tab
            : null;

    private void MoveTabUp_Click(object sender, RoutedEventArgs e) => MoveTab(sender, -1);

    private void MoveTabDown_Click(object sender, RoutedEventArgs e) => MoveTab(sender, 1);

    /// <summary>
    /// Nothing changes when the rules refuse the move; otherwise the reordered list is synced again
    /// with the same active tab.
    /// </summary>
    private void MoveTab(object sender, int offset)
    {
        if (TabOf(sender) is not { } tab || !FileBoxGroupRules.MoveTab(_tabs, tab.State.Id, offset))
            return;
        SyncTabsFromStates(_tabs.ToList(), State.Id);
        NotifyStateChanged();
    }

    /// <summary>
    /// Detaching needs at least two tabs so this window keeps one. The active tab is captured first
    /// in case it is the one leaving.
    /// </summary>
    private void DetachTab_Click(object sender, RoutedEventArgs e)
    {
        if (TabOf(sender) is not { } tab || _tabs.Count < 2)
            return;
        CaptureState();
        var remaining = FileBoxGroupRules.Detach(tab.State, _tabs);
        var active = remaining.FirstOrDefault(box => box.IsActiveTab) ?? remaining[0];
        SyncTabsFromStates(remaining, active.Id);
        NotifyStateChanged();
        NotifyTitleChanged();
        // Raised after this window has settled on the remaining tabs, so the handler can open the
        // new window for the detached state.
        TabDetached?.Invoke(this, tab.State);
    }

    // ---- 贴边（由 FileBoxEdgeDockController 驱动，矩形均为物理像素） ----

    public void EnterEdgeDockedHiddenVisual(FileBoxEdgeDockSide side, PixelRect tabRect)
    {
        // The folded dock shows only the edge tab, sized to the given pixel rectangle; the side
        // argument is not used by this method.
        BeginEdgeDockedVisual();
        IsEdgeDockExpanded = false;
        BoxLayout.Visibility = Visibility.Collapsed;
        EdgeTab.Visibility = Visibility.Visible;
        EdgeTab.ToolTip = FileBoxEdgeDockRules.FormatTabToolTip(State.Title);
        SetPixelBounds(tabRect);
    }

    /// <summary>
    /// The fade-in animates the window's opacity from 0. ShowDockedContent clears that same
    /// animation on the next dock call.
    /// </summary>
    public void EnterEdgeDockedExpandedVisual(FileBoxEdgeDockSide side, PixelRect expandedRect, bool animate)
    {
        BeginEdgeDockedVisual();
        IsEdgeDockExpanded = true;
        ShowDockedContent();
        SetPixelBounds(expandedRect);
        if (animate)
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1,
                TimeSpan.FromMilliseconds(FileBoxHoverRevealRules.RevealAnimationMilliseconds))
            {
                EasingFunction = CardMotionAnimator.CreateEase()
            });
        }
    }

    public void UpdateEdgeDockPosition(PixelRect rect) => SetPixelBounds(rect);

    /// <summary>
    /// Ending the dock clears the suspended flag; suspending sets it, which keeps the dock setting
    /// while the box is free.
    /// </summary>
    public void ExitEdgeDockedVisual(PixelRect freeBounds)
    {
        IsEdgeDockExpanded = false;
        IsEdgeDockSuspended = false;
        EndEdgeDockedVisual(freeBounds);
    }

    public void SuspendEdgeDockedVisual(PixelRect freeBounds)
    {
        IsEdgeDockExpanded = false;
        IsEdgeDockSuspended = true;
        EndEdgeDockedVisual(freeBounds);
    }

    /// <summary>
    /// Dock changes are shared with the group, alter which timers apply and must be saved.
    /// </summary>
    public void NotifyEdgeDockStateChanged()
    {
        SyncGroupSharedProperties();
        UpdateTimers();
        NotifyStateChanged();
    }

    /// <summary>
    /// Every dock entry makes the box unsized and visible: resizing off, fold snapped, height
    /// limits lifted and idle hiding undone.
    /// </summary>
    private void BeginEdgeDockedVisual()
    {
        // The edge positions are not the user's placement, so they are not written back.
        _edgeDockCaptureScope ??= SuppressPlacementCapture();
        IsEdgeDockSuspended = false;
        ResizeMode = ResizeMode.NoResize;
        _foldAnimator.Snap();
        MinWidth = 0;
        MinHeight = 0;
        MaxHeight = double.PositiveInfinity;
        SetIdleHidden(false);
    }

    /// <summary>
    /// The body is forced visible because a docked box always shows its content, even when its
    /// state is folded.
    /// </summary>
    private void ShowDockedContent()
    {
        BeginAnimation(OpacityProperty, null);
        Opacity = 1;
        EdgeTab.Visibility = Visibility.Collapsed;
        BoxLayout.Visibility = Visibility.Visible;
        foreach (var element in FoldBodyElements())
            element.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The capture scope is released before the free bounds are set. The lock is applied again
    /// because docking forced NoResize.
    /// </summary>
    private void EndEdgeDockedVisual(PixelRect freeBounds)
    {
        ShowDockedContent();
        _edgeDockCaptureScope?.Dispose();
        _edgeDockCaptureScope = null;
        ApplyWidgetLock(State.IsLocked);
        MinWidth = _tabs.Count > 1 ? FileBoxGroupRules.GroupedMinWidthDip : FileBoxGroupRules.StandaloneMinWidthDip;
        SetPixelBounds(freeBounds);
        // A folded box folds again now, since SetCollapsed skipped the visuals while it was
        // docked.
        if (State.IsCollapsed)
            SetCollapsed(true);
        else
            MinHeight = ExpandedMinimumHeight;
    }

    // ---- 刷新 ----

    private void RefreshAll()
    {
        // Rebuilds the tab views with the current active flag, because each view's weight is fixed
        // at creation.
        RefreshTitle();
        _tabViews.Clear();
        if (_tabs.Count > 1)
        {
            foreach (var tab in _tabs)
                _tabViews.Add(new FileBoxTabView(tab, ReferenceEquals(tab, State)));
        }

        TabStrip.Visibility = _tabs.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // A docked box keeps the zero minimum width set on docking.
        if (!IsEdgeDocked || IsEdgeDockSuspended)
            MinWidth = _tabs.Count > 1 ? FileBoxGroupRules.GroupedMinWidthDip : FileBoxGroupRules.StandaloneMinWidthDip;
        ApplyAppearance(State.Appearance);
        WidgetCornerRadius = State.CornerRadius;
        // These settings are only ever turned on, never back off, because this window's active tab
        // remains the unclaimed box.
        if (IsUnclaimedDesktop)
        {
            // The unclaimed box keeps its fixed title; presses pass through to drag the card.
            TitleEditor.IsReadOnly = true;
            TitleEditor.IsHitTestVisible = false;
            TitleEditor.Focusable = false;
        }
        RefreshItems();
    }

    private void RefreshTitle()
    {
        // The editor shows the normalised title; it is assigned only when different, so an
        // unchanged text does not disturb the caret.
        var title = IsUnclaimedDesktop
            ? UnclaimedDesktopRules.Title
            : WidgetTitleRules.CommitTitle(State.Title, EditableWidgetTitleKind.FileBox);
        if (!string.Equals(TitleEditor.Text, title, StringComparison.Ordinal))
            TitleEditor.Text = title;
        // The window title covers the whole group, marked for the active tab, while the editor
        // shows only the active one.
        Title = FileBoxGroupRules.FormatGroupDisplayTitle(_tabs, State.Id);
        foreach (var view in _tabViews)
            view.Refresh();
    }

    // ---- 物理像素定位 ----

    private void SetPixelBounds(PixelRect bounds)
    {
        // Before the native handle exists, or for an empty rectangle, nothing moves. The flags
        // keep z-order and focus untouched.
        var handle = WindowHandle;
        if (handle == 0 || !bounds.HasArea)
            return;
        // The base class's stored drag start bounds are cleared before the window moves.
        ClearLastDragStartBounds();
        NativeMethods.SetWindowPos(handle, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
    }

    /// <summary>
    /// A non-positive scale reads as 1, so pixel conversions never divide by zero.
    /// </summary>
    private double DpiScaleY()
    {
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
        return scale > 0 ? scale : 1;
    }
}

/// <summary>盒子里的一个条目：一条映射与它显示的名字。</summary>
internal sealed class FileBoxItemView(FileMappingState mapping)
{
    public FileMappingState Mapping { get; } = mapping;

    public string Path => Mapping.Path;

    /// <summary>
    /// A mapping's own title wins; a blank or whitespace title falls back to the name derived from
    /// the path.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(Mapping.Title)
        ? FileMappingService.GetDisplayName(Mapping.Path)
        : Mapping.Title;

    /// <summary>The path's shell icon, from the cache the launcher's icons share.</summary>
    public ImageSource? Icon => LauncherIconCache.GetOrLoadSync(
        LauncherIconCache.KeyForFileBoxPath(Path), () => ShellIconProvider.GetIcon(Path));
}

/// <summary>竖排标签条上的一个标签。</summary>
internal sealed class FileBoxTabView(FileBoxState state, bool isActive) : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public FileBoxState State { get; } = state;

    public string Label => FileBoxGroupRules.FormatVerticalTabLabel(State.Title);

    public string Title => WidgetTitleRules.CommitTitle(State.Title, EditableWidgetTitleKind.FileBox);

    /// <summary>
    /// Fixed at construction and not raised by Refresh, which is why RefreshAll rebuilds the views
    /// when the active tab changes.
    /// </summary>
    public FontWeight Weight => isActive ? FontWeights.Bold : FontWeights.Normal;

    /// <summary>
    /// Raises change notices only for the two title-based properties, for after a rename.
    /// </summary>
    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Label)));
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Title)));
    }
}
