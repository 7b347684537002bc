/*
 * Provides the shared behaviour of frameless, transparent desktop widget cards that sit at the
 * bottom of the z-order. A window-procedure hook forces z-order changes to the bottom, tracks the
 * start and end of each Win32 move or size loop, and snaps the moving rectangle to a half-cell
 * grid on the monitor under the card's centre. The WindowPlacement passed to ApplyPlacement
 * receives every position write-back: drag end, close and code-driven moves all go through
 * CapturePlacement. A nestable suppression counter and a display-layout transition can block that
 * write-back. Title editing switches a TextBox between a read-only, click-through idle state and
 * an editable, focused state.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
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

/// <summary>
/// 桌面小组件窗口的共同底座：无边框透明卡片，停在桌面层（普通窗口之下），拖动移动并按设置吸附网格，
/// 锁定、外观、标题编辑与位置保存都在这里。子类的 XAML 里名为 <c>Surface</c> 的 Border 是卡片底面，
/// 名为 <c>TitleAccentTag</c> 的 Border 是标题前的强调条。
/// </summary>
public abstract class WidgetWindowBase : Window
{
    /// <summary>
    /// The four Wm constants are Win32 message numbers handled in WndProc; SwpNoZOrder is the
    /// SWP_NOZORDER bit tested in WINDOWPOS flags, and HwndBottom is the HWND_BOTTOM insert-after
    /// value.
    /// </summary>
    private const int WmWindowPosChanging = 0x0046;
    private const int WmMoving = 0x0216;
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;
    private const uint SwpNoZOrder = 0x0004;
    private const nint HwndBottom = 1;
    /// <summary>
    /// A background opacity at or below this counts as a naked card, so 0.01 gets no border while
    /// 0.02 keeps a one-pixel border.
    /// </summary>
    private const double NakedOpacityThreshold = 0.015;

    /// <summary>
    /// Set only by ApplyPlacement; while it is null no position is written back and no remembered
    /// layout bounds can be recalled.
    /// </summary>
    private WindowPlacement? _placement;
    /// <summary>
    /// Starts from whatever the rules coerce NaN to, so the default radius comes from the same
    /// rules as any later value.
    /// </summary>
    private double _widgetCornerRadius = WidgetAppearanceRules.CoerceCornerRadius(double.NaN);
    /// <summary>
    /// Number of open SuppressPlacementCapture scopes; any value above zero blocks CapturePlacement
    /// and layout remembering in MoveToPixelBounds.
    /// </summary>
    private int _placementCaptureSuppression;
    /// <summary>
    /// While false, WndProc sends every z-order change to the bottom; RaiseAboveDesktop sets it and
    /// ReturnBelowOrdinaryWindows clears it.
    /// </summary>
    private bool _raisedAboveDesktop;
    /// <summary>
    /// True between WM_ENTERSIZEMOVE and WM_EXITSIZEMOVE, so grid snapping applies only inside a
    /// move loop and not to moves made by code.
    /// </summary>
    private bool _inSizeMove;
    /// <summary>
    /// Monitor the grid overlay was last shown for in the current drag; it is reset at both ends of
    /// the loop, so each drag picks its monitor afresh.
    /// </summary>
    private MonitorSnapshot? _dragMonitor;
    /// <summary>
    /// Text at the start of an edit, put back when Escape cancels it.
    /// </summary>
    private string? _titleBeforeEdit;

    protected WidgetWindowBase()
    {
        // WPF allows a transparent window only without a system frame, so the style is set to None
        // before transparency is turned on.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        // A transparent (not null) background keeps the whole card hit-testable, so empty areas
        // start a drag.
        Background = Brushes.Transparent;
        // Hidden from the taskbar and not activated when shown, so opening a card does not take
        // focus from the user's current window.
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The title box is wired on Loaded, once the subclass's XAML content exists.
        Loaded += WidgetWindowBase_Loaded;
    }

    /// <summary>内容或外观改变、需要保存时触发。</summary>
    public event EventHandler? WidgetStateChanged;

    /// <summary>标题改变时触发（同类标题去重、托盘菜单等据此刷新）。</summary>
    public event EventHandler? WidgetTitleChanged;

    /// <summary>
    /// 拖动吸附读取的卡片样式：<see cref="DesktopStyleState.GridSnap"/> 决定是否吸附，
    /// <see cref="DesktopStyleState.CardSpacing"/> 是半格边长（DIP，按显示器缩放换成物理像素）。
    /// 由 App 设置；为 null 时不吸附。
    /// </summary>
    internal static Func<DesktopStyleState>? SnapStyle { get; set; }

    /// <summary>用户拖动或改变大小结束、位置已记下之后触发。</summary>
    public event EventHandler? DragEnded;

    /// <summary>
    /// Zero until the native window exists; the z-order methods and TryReadPixelBounds check for
    /// zero and then do nothing.
    /// </summary>
    public nint WindowHandle => new WindowInteropHelper(this).Handle;

    public bool IsLocked { get; private set; }

    public bool IsWidgetLocked => IsLocked;

    /// <summary>为 false 时窗口拒绝关闭；退出或移除组件前由调用方置 true。</summary>
    public bool CanClose { get; set; }

    /// <summary>同类组件其他卡片的标题，用于新标题去重。</summary>
    public Func<IEnumerable<string>>? SameKindOtherTitles { get; set; }

    public double WidgetCornerRadius
    {
        get => _widgetCornerRadius;
        set
        {
            // The radius is coerced before it is stored and pushed to the Surface border if there
            // is one; ApplyAppearance reuses the stored value.
            _widgetCornerRadius = WidgetAppearanceRules.CoerceCornerRadius(value);
            if (FindName("Surface") is Border surface)
                surface.CornerRadius = new CornerRadius(_widgetCornerRadius);
        }
    }

    public bool IsTitleEditing { get; private set; }

    /// <summary>最近一次用户拖动开始时的窗口矩形（物理像素）；代码定位前会清除。</summary>
    internal PixelRect? LastDragStartBounds { get; private set; }

    /// <summary>可编辑标题的文本框；没有可编辑标题的组件为 null。</summary>
    protected virtual TextBox? TitleEditorBox => null;

    internal void ClearLastDragStartBounds() => LastDragStartBounds = null;

    /// <summary>
    /// 作用域内不把窗口当前位置自动写回其 placement（拖动结束、关闭、回到屏幕内时的写回）。
    /// 作用域可嵌套。
    /// </summary>
    internal IDisposable SuppressPlacementCapture()
    {
        // Each scope raises the counter, and disposing a scope lowers it once, so capture stays
        // blocked until every open scope is disposed.
        _placementCaptureSuppression++;
        return new PlacementCaptureScope(this);
    }

    /// <summary>
    /// The default has no editable title, so it applies nothing and returns false.
    /// </summary>
    public virtual bool ApplyWidgetTitle(string title, IEnumerable<string>? otherSameKindTitles = null) => false;

    protected virtual void CommitTitleEdit()
    {
    }

    protected virtual void OnLockChanged(bool locked)
    {
    }

    /// <summary>用户拖动或改变大小结束。重写时最后调用基类：它写回位置、通知保存并触发 <see cref="DragEnded"/>。</summary>
    protected virtual void OnDragEnded()
    {
        // The placement is updated first, so a save triggered by WidgetStateChanged stores the new
        // position, and DragEnded fires last.
        CapturePlacement();
        NotifyStateChanged();
        DragEnded?.Invoke(this, EventArgs.Empty);
    }

    protected void NotifyStateChanged() => WidgetStateChanged?.Invoke(this, EventArgs.Empty);

    protected void NotifyTitleChanged() => WidgetTitleChanged?.Invoke(this, EventArgs.Empty);

    public void ApplyWidgetLock(bool locked)
    {
        IsLocked = locked;
        // Locking also removes the resize grip; dragging is refused separately in
        // OnMouseLeftButtonDown.
        ResizeMode = locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        OnLockChanged(locked);
    }

    /// <summary>
    /// 按保存的位置摆放窗口并应用锁定。之后拖动结束、关闭时的位置写回都写进这个 placement。
    /// </summary>
    public void ApplyPlacement(WindowPlacement placement, bool locked)
    {
        _placement = placement;
        Left = placement.Left;
        Top = placement.Top;
        // A stored width or height of zero or less keeps the window's current size.
        if (placement.Width > 0) Width = placement.Width;
        if (placement.Height > 0) Height = placement.Height;
        ApplyWidgetLock(locked);
    }

    /// <summary>把窗口当前的位置与大小（DIP）写进 target，并记下本显示布局与所在显示器下的物理矩形。</summary>
    public void CopyPlacementTo(WindowPlacement target)
    {
        target.Left = Left;
        target.Top = Top;
        // ActualWidth is zero before layout has run, so the requested Width is stored instead.
        target.Width = ActualWidth > 0 ? ActualWidth : Width;
        target.Height = ActualHeight > 0 ? ActualHeight : Height;
        // Without a readable native rectangle (no handle yet, or an empty one) only the DIP values
        // are written.
        if (TryReadPixelBounds() is not { } bounds)
            return;
        // The physical bounds are stored under the current display layout, and also relative to
        // the monitor's working area at its DPI.
        DisplayLayoutRules.Remember(target, WindowScreenRecovery.CurrentLayout(), bounds);
        if (MonitorOf(bounds) is { } monitor)
            ScreenProfileAccessor.RecordMonitorLocalPlacement(target, bounds, monitor.WorkingArea, monitor.Dpi);
    }

    public void ApplyAppearance(WidgetAppearanceState appearance)
    {
        // A missing or invalid colour falls back to the default surface colour.
        var backgroundColor = WidgetAppearanceRules.CoerceColorOrDefault(
            appearance.BackgroundColor, LauncherAppearanceState.DefaultSurfaceColor);
        var backgroundOpacity = WidgetAppearanceRules.CoerceBackgroundOpacity(appearance.BackgroundOpacity);
        var textColor = WidgetAppearanceRules.CoerceTextColor(appearance.TextColor);
        // The text brush is fully opaque; the background opacity applies only to the surface and
        // accent brushes.
        var textBrush = Brush(textColor, 1);
        Foreground = textBrush;

        if (FindName("Surface") is Border surface)
        {
            // A naked card (background all but clear) draws no edge, so no frame floats on the
            // wallpaper.
            var naked = backgroundOpacity <= NakedOpacityThreshold;
            surface.Background = Brush(backgroundColor, backgroundOpacity);
            surface.CornerRadius = new CornerRadius(WidgetCornerRadius);
            surface.BorderThickness = new Thickness(naked ? 0 : 1);
            // The surface is the card's floor, so it is drawn beneath the content.
            Panel.SetZIndex(surface, -1);
        }

        if (FindName("TitleAccentTag") is Border accent)
        {
            // The accent strip has its own header colour and opacity, falling back to the same
            // default surface colour.
            accent.Background = Brush(
                WidgetAppearanceRules.CoerceColorOrDefault(appearance.HeaderColor, LauncherAppearanceState.DefaultSurfaceColor),
                WidgetAppearanceRules.CoerceBackgroundOpacity(appearance.HeaderOpacity));
        }

        if (TitleEditorBox is { } title)
        {
            title.Foreground = textBrush;
            title.CaretBrush = textBrush;
            // A title that is not bold is SemiBold, not Normal.
            title.FontWeight = appearance.TitleFontBold ? FontWeights.Bold : FontWeights.SemiBold;
            title.FontStyle = appearance.TitleFontItalic ? FontStyles.Italic : FontStyles.Normal;
            // When the rules yield no family, the local value is cleared, so the title inherits
            // its font from its parent again.
            if (WidgetAppearanceRules.CoerceTitleFontFamily(appearance.TitleFontFamily) is { } family)
                title.FontFamily = new FontFamily(family);
            else
                title.ClearValue(Control.FontFamilyProperty);
        }
    }

    /// <summary>卡片阴影；<see cref="CardShadow.None"/> 得到不可见的阴影。</summary>
    public static DropShadowEffect CreateCardShadowEffect(CardShadow shadow)
    {
        // Any value other than Strong or Soft, None included, gets zero blur, depth and opacity,
        // so the effect exists but draws nothing.
        var (blur, depth, opacity) = shadow switch
        {
            CardShadow.Strong => (18.0, 3.0, 0.55),
            CardShadow.Soft => (10.0, 1.5, 0.35),
            _ => (0.0, 0.0, 0.0),
        };
        var effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Direction = 270,
            BlurRadius = blur,
            ShadowDepth = depth,
            Opacity = opacity,
        };
        // Freezing makes the effect immutable, so one instance can be shared by several elements.
        effect.Freeze();
        return effect;
    }

    /// <summary>
    /// 把窗口移到普通窗口之上。insertAfter 为 z 序中的前一个窗口（如 HWND_TOPMOST）；restack 为 false
    /// 时只解除桌面层钉住，不改 z 序；syncToOriginalOrderFirst 为 true 时先撤掉可能残留的置顶再排。
    /// </summary>
    public void RaiseAboveDesktop(nint insertAfter, bool restack, bool syncToOriginalOrderFirst)
    {
        // The flag is set even without a handle, so OnSourceInitialized will not push a window
        // created later to the bottom.
        _raisedAboveDesktop = true;
        var handle = WindowHandle;
        if (handle == 0)
            return;
        // Leaving the topmost band first means a window left topmost by an earlier raise is
        // restacked from the ordinary band.
        if (syncToOriginalOrderFirst && NativeMethods.IsTopmostWindow(handle))
            SetZOrder(handle, NativeMethods.HwndNoTopmost);
        // With restack false only the flag changes, which stops WndProc from forcing later z-order
        // changes to the bottom.
        if (restack)
            SetZOrder(handle, insertAfter);
    }

    /// <summary>撤掉置顶并回到桌面层（所有普通窗口之下）。</summary>
    public void ReturnBelowOrdinaryWindows()
    {
        _raisedAboveDesktop = false;
        var handle = WindowHandle;
        if (handle == 0)
            return;
        // Two steps: the window first leaves the topmost band, then goes to the bottom of the
        // z-order.
        SetZOrder(handle, NativeMethods.HwndNoTopmost);
        SetZOrder(handle, HwndBottom);
    }

    /// <summary>窗口没有完整落在某块工作区内时，移进最近的一块。</summary>
    public void EnsureFullyOnScreen()
    {
        if (TryReadPixelBounds() is not { } bounds)
            return;
        var monitors = MonitorCatalog.GetAll();
        // With no monitors reported there is nothing to fit the window into, so it is left where
        // it is.
        if (monitors.Count == 0)
            return;
        // The first monitor's working area is the fallback target passed to EnsureVisible.
        var target = PlacementResolver.EnsureVisible(
            bounds, [.. monitors.Select(monitor => monitor.WorkingArea)], monitors[0].WorkingArea);
        if (target != bounds)
            MoveToPixelBounds(target, layoutKey: null);
    }

    /// <summary>
    /// 把窗口收进所在显示器去掉顶栏与 Dock 后的区域（reservedTarget 给出该区域）。
    /// layoutKey 非空时，新位置记在这个显示布局下。
    /// </summary>
    internal void ApplyReservedEdges(Func<MonitorSnapshot, PixelRect>? reservedTarget, string? layoutKey)
    {
        // Does nothing when no area function is given, the window has no bounds yet, or no monitor
        // is found.
        if (reservedTarget is null || TryReadPixelBounds() is not { } bounds || MonitorOf(bounds) is not { } monitor)
            return;
        var area = reservedTarget(monitor);
        // An area with no size is ignored rather than squeezing the card into it.
        if (!area.HasArea)
            return;
        var target = PlacementResolver.ClampInside(bounds, area);
        // Moving only when the clamped result differs avoids a needless SetWindowPos and placement
        // write-back.
        if (target != bounds)
            MoveToPixelBounds(target, layoutKey);
    }

    /// <summary>这个显示布局下记住的矩形；没有记住的取窗口当前的矩形（物理像素）。</summary>
    internal PixelRect? RecalledPixelBounds(string layoutKey) =>
        _placement is not null && DisplayLayoutRules.TryRecall(_placement, layoutKey, out var remembered)
            ? remembered
            : TryReadPixelBounds();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var handle = WindowHandle;
        // A tool window stays out of Alt+Tab.
        var exStyle = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE,
            (nint)(exStyle | NativeMethods.WsExToolWindow));
        // The hook is added here because the HwndSource exists only once the native window has
        // been created.
        HwndSource.FromHwnd(handle)?.AddHook(WndProc);
        // Unless it was raised before creation, the new window goes straight to the bottom of the
        // z-order.
        if (!_raisedAboveDesktop)
            SetZOrder(handle, HwndBottom);
        // On-show recovery: the bounds remembered for this display layout win, and the window
        // is pulled back onto a screen. Callers that place the window themselves defer it.
        if (!WindowScreenRecovery.IsShowRecoveryDeferred)
        {
            // Bounds remembered for the current layout override the DIP Left and Top applied
            // earlier; EnsureFullyOnScreen then pulls the card fully onto a working area.
            if (_placement is not null &&
                DisplayLayoutRules.TryRecall(_placement, WindowScreenRecovery.CurrentLayout(), out var remembered))
                SetPixelBounds(handle, remembered);
            EnsureFullyOnScreen();
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A child control that handled the press keeps it, and no drag starts.
        if (e.Handled)
            return;
        if (IsTitleEditing)
        {
            // During an edit a press outside the box commits it and a press inside is left to the
            // box; in both cases no drag starts.
            if (TitleEditorBox is { } editing && !editing.IsMouseOver)
                EndTitleEdit(commit: true);
            return;
        }

        // A double click on the idle title starts an edit; IsOver tests the position because the
        // idle box is not hit-testable and the press reaches the window instead.
        if (e.ClickCount == 2 && TitleEditorBox is { } title && IsOver(title, e))
        {
            e.Handled = true;
            BeginTitleEdit();
            return;
        }

        // A locked card does not move, and DragMove needs the left button still held down.
        if (IsLocked || e.ButtonState != MouseButtonState.Pressed)
            return;
        e.Handled = true;
        try
        {
            // DragMove runs the Win32 move loop, which sends the enter, moving and exit messages
            // WndProc handles.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // The button was already released.
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Close requests are cancelled until a caller sets CanClose, so the card stays open.
        if (!CanClose)
        {
            e.Cancel = true;
            return;
        }

        // An open edit is committed before the position is written back.
        if (IsTitleEditing)
            EndTitleEdit(commit: true);
        CapturePlacement();
    }

    protected void BeginTitleEdit()
    {
        if (TitleEditorBox is not { } box || IsTitleEditing)
            return;
        IsTitleEditing = true;
        _titleBeforeEdit = box.Text;
        box.IsReadOnly = false;
        box.IsHitTestVisible = true;
        box.Focusable = true;
        // The card is usually not the active window; it is activated so the box can take focus.
        Activate();
        // The box gets focus and its whole text is selected, so typing replaces the old title.
        box.Focus();
        box.SelectAll();
    }

    private void EndTitleEdit(bool commit)
    {
        if (TitleEditorBox is not { } box || !IsTitleEditing)
            return;
        // The flag is cleared before focus is dropped: clearing focus raises LostKeyboardFocus,
        // which calls this method again, and it now returns at once instead of committing twice.
        IsTitleEditing = false;
        // Cancel puts back the saved text; commit keeps the typed text and hands it to the
        // subclass's CommitTitleEdit.
        if (!commit && _titleBeforeEdit is not null)
            box.Text = _titleBeforeEdit;
        _titleBeforeEdit = null;
        SetTitleIdle(box);
        if (box.IsKeyboardFocusWithin)
            Keyboard.ClearFocus();
        if (commit)
            CommitTitleEdit();
    }

    private static void SetTitleIdle(TextBox box)
    {
        // At rest the title lets presses through to the card, so the title bar drags.
        box.IsReadOnly = true;
        box.IsHitTestVisible = false;
        box.Focusable = false;
        // Collapses any selection, so no highlight stays on the idle title.
        box.Select(0, 0);
    }

    private void WidgetWindowBase_Loaded(object sender, RoutedEventArgs e)
    {
        // Unhooking makes this run once, so a second Loaded cannot add the handlers twice.
        Loaded -= WidgetWindowBase_Loaded;
        if (TitleEditorBox is not { } box)
            return;
        SetTitleIdle(box);
        box.PreviewKeyDown += TitleEditorBox_PreviewKeyDown;
        // Leaving the box by any path, such as clicking another window, commits the edit.
        box.LostKeyboardFocus += (_, _) => EndTitleEdit(commit: true);
    }

    private void TitleEditorBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsTitleEditing)
            return;
        // Enter commits and Escape cancels; both keys are marked handled so they go no further.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            EndTitleEdit(commit: true);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            EndTitleEdit(commit: false);
        }
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            case WmWindowPosChanging when !_raisedAboveDesktop:
            {
                // Pinned to the desktop layer: any z-order change, activation included, lands
                // at the bottom, beneath every ordinary window.
                var position = Marshal.PtrToStructure<WindowPos>(lParam);
                // Only changes that affect z-order and aim somewhere other than the bottom are
                // rewritten; the changed WINDOWPOS is copied back into the message's buffer so
                // Windows uses it.
                if ((position.Flags & SwpNoZOrder) == 0 && position.InsertAfter != HwndBottom)
                {
                    position.InsertAfter = HwndBottom;
                    Marshal.StructureToPtr(position, lParam, false);
                }
                break;
            }
            case WmEnterSizeMove:
                // A new loop clears the drag monitor and records the start rectangle for the
                // click-or-drag test at the end.
                _inSizeMove = true;
                _dragMonitor = null;
                if (DockNativeMethods.GetWindowRect(hwnd, out var start))
                    LastDragStartBounds = ToPixelRect(start);
                break;
            case WmMoving when _inSizeMove:
                // WM_MOVING passes the proposed drag rectangle by pointer; writing it back changes
                // where the window goes.
                SnapMovingRect(lParam);
                break;
            case WmExitSizeMove:
                _inSizeMove = false;
                _dragMonitor = null;
                // The grid overlay is hidden whatever the outcome of the loop.
                SnapGridOverlay.HideGrid();
                // A press that never moved or resized the card is a click, not a drag.
                if (TryReadPixelBounds() is { } end && end != LastDragStartBounds)
                    OnDragEnded();
                break;
        }

        // Returning 0 with handled left false lets WPF go on processing every message.
        return 0;
    }

    /// <summary>开启网格吸附时，拖动中把窗口左上角对齐到所在显示器工作区的半格网格。</summary>
    private void SnapMovingRect(nint lParam)
    {
        // Snapping is off when SnapStyle is unset or GridSnap is false.
        if (SnapStyle?.Invoke() is not { GridSnap: true } style)
            return;
        var rect = Marshal.PtrToStructure<DockNativeMethods.NativeRect>(lParam);
        var bounds = ToPixelRect(rect);
        var monitor = _dragMonitor;
        var centerX = (bounds.Left + bounds.Right) / 2;
        var centerY = (bounds.Top + bounds.Bottom) / 2;
        // The monitor is looked up again only when the card's centre leaves the cached monitor, so
        // the overlay is not shown again on every move.
        if (monitor is null || centerX < monitor.Bounds.Left || centerX >= monitor.Bounds.Right ||
            centerY < monitor.Bounds.Top || centerY >= monitor.Bounds.Bottom)
        {
            // The grid appears with the first move and follows the card onto another monitor.
            monitor = MonitorOf(bounds);
            _dragMonitor = monitor;
            if (monitor is null)
                return;
            SnapGridOverlay.ShowGrid(monitor, HalfCellPixels(monitor, style.CardSpacing));
        }

        // Example: if CardSpacing is 8 DIP and ResolveScale gives 1.5, the cell is 12 pixels; with
        // the working area at x 0, a left edge at 17 gives 1.42, rounded to 1, so 12, and 19 gives
        // 1.58, so 24.
        var cell = HalfCellPixels(monitor, style.CardSpacing);
        var area = monitor.WorkingArea;
        var left = area.Left + (int)Math.Round((bounds.Left - area.Left) / (double)cell) * cell;
        var top = area.Top + (int)Math.Round((bounds.Top - area.Top) / (double)cell) * cell;
        rect.Left = left;
        rect.Top = top;
        // Width and height stay the same, so only the position snaps and Right and Bottom follow
        // the new corner.
        rect.Right = left + bounds.Width;
        rect.Bottom = top + bounds.Height;
        Marshal.StructureToPtr(rect, lParam, false);
    }

    /// <summary>
    /// The cell is at least one pixel, so a zero or tiny spacing never makes the snap divide by
    /// zero.
    /// </summary>
    private static int HalfCellPixels(MonitorSnapshot monitor, double halfCellDip) =>
        Math.Max(1, (int)Math.Round(halfCellDip * ScreenProfileAccessor.ResolveScale(monitor.Dpi)));

    private void CapturePlacement()
    {
        // While Windows rearranges windows for a display change, the positions are not the
        // user's, so they are not kept.
        if (_placement is null || _placementCaptureSuppression > 0 || WindowScreenRecovery.IsLayoutTransitioning())
            return;
        // The DIP position is written into the same placement object given to ApplyPlacement.
        CopyPlacementTo(_placement);
    }

    internal void MoveToPixelBounds(PixelRect target, string? layoutKey)
    {
        var handle = WindowHandle;
        ClearLastDragStartBounds();
        SetPixelBounds(handle, target);
        // Layout bounds are remembered only with a non-empty key and outside suppression scopes;
        // CapturePlacement then applies its own checks.
        if (_placement is not null && !string.IsNullOrEmpty(layoutKey) && _placementCaptureSuppression == 0)
            DisplayLayoutRules.Remember(_placement, layoutKey, target);
        CapturePlacement();
    }

    /// <summary>
    /// Moves and sizes in physical pixels without changing z-order or activating the card.
    /// </summary>
    private static void SetPixelBounds(nint handle, PixelRect bounds) =>
        NativeMethods.SetWindowPos(handle, 0, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);

    /// <summary>
    /// Changes only the z-order; position, size and activation stay as they are.
    /// </summary>
    private static void SetZOrder(nint handle, nint insertAfter) =>
        NativeMethods.SetWindowPos(handle, insertAfter, 0, 0, 0, 0,
            NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);

    private protected PixelRect? TryReadPixelBounds()
    {
        var handle = WindowHandle;
        if (handle == 0 || !DockNativeMethods.GetWindowRect(handle, out var rect))
            return null;
        var bounds = ToPixelRect(rect);
        // A rectangle with no area is treated like a missing one, so callers never get an empty
        // window rectangle.
        return bounds.HasArea ? bounds : null;
    }

    /// <summary>窗口中心所在的显示器；中心不在任何显示器上时取主显示器。</summary>
    private protected static MonitorSnapshot? MonitorOf(PixelRect bounds)
    {
        var monitors = MonitorCatalog.GetAll();
        var centerX = (bounds.Left + bounds.Right) / 2;
        var centerY = (bounds.Top + bounds.Bottom) / 2;
        // Monitor bounds are half-open, so a centre exactly on a shared right or bottom edge
        // belongs to the next monitor; the result is null only when no monitors are listed.
        return monitors.FirstOrDefault(monitor =>
                   centerX >= monitor.Bounds.Left && centerX < monitor.Bounds.Right &&
                   centerY >= monitor.Bounds.Top && centerY < monitor.Bounds.Bottom)
               ?? monitors.FirstOrDefault(monitor => monitor.IsPrimary)
               ?? monitors.FirstOrDefault();
    }

    private static PixelRect ToPixelRect(DockNativeMethods.NativeRect rect) =>
        new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    private static bool IsOver(FrameworkElement element, MouseEventArgs e)
    {
        var point = e.GetPosition(element);
        // A half-open test in the element's own coordinates against its rendered size.
        return point.X >= 0 && point.Y >= 0 && point.X < element.ActualWidth && point.Y < element.ActualHeight;
    }

    protected static SolidColorBrush Brush(string color, double opacity)
    {
        // The colour string is parsed by WPF's ColorConverter, and the brush is frozen so it can
        // be shared by several elements.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)) { Opacity = opacity };
        brush.Freeze();
        return brush;
    }

    /// <summary>WINDOWPOS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WindowPos
    {
        public nint Window;
        public nint InsertAfter;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        /// <summary>
        /// Field order and sizes follow the native WINDOWPOS, which Marshal copies field by field
        /// in sequence.
        /// </summary>
        public uint Flags;
    }

    private sealed class PlacementCaptureScope(WidgetWindowBase owner) : IDisposable
    {
        /// <summary>
        /// Zero until the first Dispose; the atomic exchange turns a second Dispose of the same
        /// scope into a no-op, so each scope lowers the counter once.
        /// </summary>
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner._placementCaptureSuppression--;
        }
    }
}
