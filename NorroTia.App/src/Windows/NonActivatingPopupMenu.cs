/*
 * Builds and runs a themed popup menu of clickable rows and separators whose window is kept from
 * taking activation. Callers add rows with AddItem and AddSeparator, then set IsOpen; opening with
 * no items is ignored. On open the class strips a trailing separator, sets the no-activate style
 * on the popup window, seeds a MenuDismissState with the foreground window and any held buttons,
 * and starts two watchers: a PreProcessInput hook for presses in this thread's other WPF windows
 * and a 35 ms timer that polls global mouse, Escape and foreground state. Either watcher can close
 * the popup, and Closed tears both down and clears row highlighting.
 */
using NorroTia.App.Interop;
using NorroTia.Core.Dock;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorroTia.App.Windows;

/// <summary>
/// A popup menu that never activates its window. Dismissal is handled by polling the
/// foreground window and global click latches.
/// </summary>
internal sealed class NonActivatingPopupMenu
{
    /// <summary>
    /// Polling period of OnWatchTick while the popup is open.
    /// </summary>
    private static readonly TimeSpan OutsideWatchInterval = TimeSpan.FromMilliseconds(35);

    /// <summary>
    /// Virtual-key codes for the native queries; the Escape code goes through the same
    /// IsMouseButtonDown and ConsumeMouseButtonDown calls as the mouse buttons.
    /// </summary>
    private const int VirtualKeyLeftButton = 1;
    private const int VirtualKeyRightButton = 2;
    private const int VirtualKeyMiddleButton = 4;
    private const int VirtualKeyEscape = 27;
    /// <summary>
    /// Index of the extended window style, read and written in EnsurePopupNonActivating.
    /// </summary>
    private const int GwlExStyle = -20;

    private readonly Popup _popup;
    private readonly Border _card;
    private readonly StackPanel _itemsPanel;
    /// <summary>
    /// Holds item rows only, not separators, so highlight resets touch rows alone.
    /// </summary>
    private readonly List<Border> _itemRows = new();
    private readonly DispatcherTimer _watchTimer;
    private readonly Brush _textBrush;
    private readonly Brush _hoverBrush;
    private readonly Brush _separatorBrush;
    /// <summary>
    /// Makes the close decision on each poll; seeded afresh in every OnPopupOpened.
    /// </summary>
    private readonly MenuDismissState _dismissState = new();
    /// <summary>
    /// Row that got the last left press, compared on release so that a press on one row and a
    /// release on another does nothing; cleared on every release and on close.
    /// </summary>
    private Border? _pressedRow;
    /// <summary>
    /// True while OnPreProcessInput is subscribed, so StopWatching unsubscribes only when there is
    /// something to remove.
    /// </summary>
    private bool _watchingInput;
    /// <summary>
    /// Starts true so a separator added before any item is dropped; it also lets AddSeparator
    /// reject two in a row and lets OnPopupOpened strip a trailing one.
    /// </summary>
    private bool _lastWasSeparator = true;
    /// <summary>
    /// Counts items only, so a menu holding only separators still reports HasItems false and cannot
    /// open.
    /// </summary>
    private int _itemCount;

    internal NonActivatingPopupMenu(
        UIElement placementTarget,
        PlacementMode placement = PlacementMode.Mouse,
        bool darkSurface = false)
    {
        Brush card;
        Brush border;
        // Either the app-level flag or the system flag switches the menu to system menu brushes.
        if (AccessibilityThemeManager.IsHighContrastEnabled || SystemParameters.HighContrast)
        {
            card = SystemColors.MenuBrush;
            border = SystemColors.WindowFrameBrush;
            _textBrush = SystemColors.MenuTextBrush;
            _hoverBrush = SystemColors.HighlightBrush;
            _separatorBrush = SystemColors.WindowFrameBrush;
        }
        else if (darkSurface)
        {
            card = FrozenBrush(Color.FromRgb(0x20, 0x2C, 0x3B));
            border = FrozenBrush(Color.FromRgb(0x53, 0x64, 0x77));
            _textBrush = FrozenBrush(Color.FromRgb(0xF0, 0xF5, 0xFC));
            _hoverBrush = FrozenBrush(Color.FromArgb(0x46, 0x7A, 0xB4, 0xED));
            _separatorBrush = FrozenBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
        }
        else
        {
            card = FrozenBrush(Color.FromRgb(0xF3, 0xF7, 0xFC));
            border = FrozenBrush(Color.FromRgb(0xC6, 0xD5, 0xE5));
            _textBrush = FrozenBrush(Color.FromRgb(0x20, 0x36, 0x4D));
            _hoverBrush = FrozenBrush(Color.FromArgb(0x38, 0x55, 0x9E, 0xF3));
            _separatorBrush = FrozenBrush(Color.FromArgb(0x22, 0x1E, 0x2B, 0x3C));
        }

        _itemsPanel = new StackPanel { Orientation = Orientation.Vertical };

        // Caps the menu at 360 device-independent pixels, so longer lists scroll; horizontal
        // scrolling is off, so long headers are trimmed by the label's MaxWidth instead.
        var scroller = new ScrollViewer
        {
            Focusable = false,
            MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _itemsPanel
        };

        _card = new Border
        {
            Background = card,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            MinWidth = 184,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            Child = scroller
        };
        // Applies the app's UiFont as an inherited font for every row when that resource exists
        // and is a FontFamily; otherwise the default font stays.
        if (Application.Current?.TryFindResource("UiFont") is FontFamily uiFont)
        {
            TextElement.SetFontFamily(_card, uiFont);
        }

        // Swallow right-clicks and context-menu requests on the menu itself.
        _card.ContextMenuOpening += (_, args) => args.Handled = true;
        _card.MouseRightButtonDown += (_, args) => args.Handled = true;
        _card.MouseRightButtonUp += (_, args) => args.Handled = true;

        // StaysOpen true keeps WPF from closing the popup on outside clicks by itself, so
        // dismissal rests on the watchers started in OnPopupOpened; AllowsTransparency lets the
        // card's rounded corners show.
        _popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = placement,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = SystemParameters.MenuPopupAnimation,
            Child = _card
        };

        // This DispatcherTimer constructor starts the timer at once, so the next line stops it
        // until the popup actually opens; ticks run on the placement target's dispatcher at Input
        // priority.
        _watchTimer = new DispatcherTimer(OutsideWatchInterval, DispatcherPriority.Input, (_, _) => OnWatchTick(), placementTarget.Dispatcher);
        _watchTimer.Stop();

        _popup.Opened += OnPopupOpened;
        _popup.Closed += OnPopupClosed;
    }

    internal event EventHandler? Opened;
    internal event EventHandler? Closed;

    internal bool HasItems => _itemCount > 0;

    internal UIElement? PlacementTarget
    {
        get => _popup.PlacementTarget;
        set => _popup.PlacementTarget = value;
    }

    internal PlacementMode Placement
    {
        get => _popup.Placement;
        set => _popup.Placement = value;
    }

    internal bool IsOpen
    {
        get => _popup.IsOpen;
        set
        {
            // A request to open an empty menu is dropped and IsOpen stays false; a request to
            // close always goes through.
            if (value && _itemCount == 0)
            {
                return;
            }

            _popup.IsOpen = value;
        }
    }

    /// <summary>
    /// Native HWND of the open popup window, or 0 when closed.
    /// </summary>
    internal nint PopupHandle
    {
        get
        {
            if (!_popup.IsOpen)
            {
                return 0;
            }

            // Also 0 when the card is not hosted in an HwndSource.
            return PresentationSource.FromVisual(_card) is HwndSource source ? source.Handle : 0;
        }
    }

    internal void AddItem(string header, Action action, ImageSource? icon = null)
    {
        // Read once per item and captured by Highlight, so each row keeps the highlight style
        // chosen when it was built.
        var isHighContrast = AccessibilityThemeManager.IsHighContrastEnabled || SystemParameters.HighContrast;
        var label = new TextBlock
        {
            Text = header,
            Foreground = _textBrush,
            FontSize = 13,
            MaxWidth = 280,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };

        UIElement content;
        if (icon != null)
        {
            var glyph = new Image
            {
                Source = icon,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(glyph, BitmapScalingMode.HighQuality);

            var panel = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(glyph, System.Windows.Controls.Dock.Left);
            panel.Children.Add(glyph);
            panel.Children.Add(label);
            content = panel;
        }
        else
        {
            content = label;
        }

        // A transparent background rather than none makes the whole padded row, not just its text,
        // receive mouse events.
        var row = new Border
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(12, 6, 12, 6),
            MinHeight = 32,
            Margin = new Thickness(0, 1, 0, 1),
            Cursor = Cursors.Hand,
            SnapsToDevicePixels = true,
            Child = content
        };
        AutomationProperties.SetName(row, header);

        // Shared by hover and press; in high contrast the text also switches to the highlight text
        // brush to pair with the highlight background.
        void Highlight(bool highlighted)
        {
            row.Background = highlighted ? _hoverBrush : Brushes.Transparent;
            if (isHighContrast)
            {
                label.Foreground = highlighted ? SystemColors.HighlightTextBrush : _textBrush;
            }
        }

        row.MouseEnter += (_, _) =>
        {
            // Clears every other row first, so at most one row shows the hover brush.
            foreach (var other in _itemRows)
            {
                if (!ReferenceEquals(other, row))
                {
                    other.Background = Brushes.Transparent;
                }
            }

            Highlight(true);
        };
        row.MouseLeave += (_, _) => Highlight(false);
        // Marked handled so the press does not bubble to the card or the popup.
        row.MouseLeftButtonDown += (_, args) =>
        {
            _pressedRow = row;
            Highlight(true);
            args.Handled = true;
        };
        row.MouseLeftButtonUp += (_, args) =>
        {
            // Only a release on the item that was pressed (or with no recorded press) activates it;
            // a release after a press on a different item is ignored and leaves the menu open.
            var pressedOnThisItem = _pressedRow is null || ReferenceEquals(_pressedRow, row);
            _pressedRow = null;
            args.Handled = true;
            if (!pressedOnThisItem)
            {
                return;
            }

            // The menu is closed first and the action is queued at Input priority rather than run
            // inline, so it executes after this handler has returned.
            _popup.IsOpen = false;
            _popup.Dispatcher.BeginInvoke(action, DispatcherPriority.Input);
        };

        _itemRows.Add(row);
        _itemsPanel.Children.Add(row);
        _itemCount++;
        // Resetting the flag lets a separator follow this item.
        _lastWasSeparator = false;
    }

    internal void AddSeparator()
    {
        // Dropped before the first item and right after another separator: adding A, a separator,
        // a separator, then B gives one line between A and B.
        if (_itemCount == 0 || _lastWasSeparator)
        {
            return;
        }

        var line = new Border
        {
            Height = 1,
            Margin = new Thickness(8, 4, 8, 4),
            Background = _separatorBrush,
            SnapsToDevicePixels = true
        };
        _itemsPanel.Children.Add(line);
        _lastWasSeparator = true;
    }

    private void OnPopupOpened(object? sender, EventArgs e)
    {
        // When the last child is a separator, as after adding A and then a separator, it is
        // removed on open, so no menu ends in a line.
        if (_lastWasSeparator && _itemsPanel.Children.Count > 0)
        {
            _itemsPanel.Children.RemoveAt(_itemsPanel.Children.Count - 1);
            _lastWasSeparator = false;
        }

        EnsurePopupNonActivating();
        // Clears watchers left from a previous open before new ones are attached.
        StopWatching();

        // Buttons or Escape already held at open time go to the dismiss state; the pending presses
        // are consumed only when nothing is held.
        var mouseAlreadyDown = ShellSurfaceNativeMethods.IsAnyMouseButtonPressed();
        var escapeAlreadyDown = TopBarNativeMethods.IsKeyCurrentlyDown(VirtualKeyEscape);

        if (!mouseAlreadyDown)
        {
            ConsumeMouseLatches();
        }

        if (!escapeAlreadyDown)
        {
            TopBarNativeMethods.ConsumeMouseButtonDown(VirtualKeyEscape);
        }

        _dismissState.Start(
            DockNativeMethods.GetForegroundWindow(),
            mouseAlreadyDown,
            escapeAlreadyDown);
        // Paired with _watchingInput so StopWatching removes the handler.
        InputManager.Current.PreProcessInput += OnPreProcessInput;
        _watchingInput = true;
        _watchTimer.Start();

        Opened?.Invoke(this, EventArgs.Empty);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        StopWatching();
        _pressedRow = null;
        foreach (var row in _itemRows)
        {
            row.Background = Brushes.Transparent;
        }

        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void StopWatching()
    {
        _watchTimer.Stop();
        if (_watchingInput)
        {
            InputManager.Current.PreProcessInput -= OnPreProcessInput;
            _watchingInput = false;
        }
    }

    private void EnsurePopupNonActivating()
    {
        // Deferred to Loaded priority, so the popup's window handle can be read once it is in
        // place; the queued work re-checks IsOpen and the handle because the menu may have closed
        // meanwhile.
        _popup.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_popup.IsOpen || PresentationSource.FromVisual(_card) is not HwndSource source || source.Handle == 0)
            {
                return;
            }

            // Adds the WS_EX_NOACTIVATE bit only when it is absent and keeps every other style
            // bit.
            long exStyle = NativeMethods.GetWindowLongPtr(source.Handle, GwlExStyle);
            if ((exStyle & WsExNoActivate) == 0)
            {
                NativeMethods.SetWindowLongPtr(
                    source.Handle,
                    GwlExStyle,
                    (nint)(exStyle | WsExNoActivate));
            }
        });
    }

    private const long WsExNoActivate = 0x08000000;

    private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        // Only mouse presses reaching this thread's WPF input are examined; releases, moves and
        // keys pass through.
        if (!_popup.IsOpen || e.StagingItem.Input is not MouseButtonEventArgs mouseEvent || mouseEvent.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        var source = PresentationSource.FromVisual(_card);
        // A press routed to the popup's own source is a click on the menu, left to the row
        // handlers.
        if (source != null && ReferenceEquals(mouseEvent.MouseDevice.ActiveSource, source))
        {
            return;
        }

        // The press went to another WPF source; it closes the menu unless the cursor lies within
        // the popup's native bounds.
        if (!IsCursorInsidePopup())
        {
            _popup.IsOpen = false;
        }
    }

    private void OnWatchTick()
    {
        // If the popup was closed by other means, the timer stops itself here.
        if (!_popup.IsOpen)
        {
            StopWatching();
            return;
        }

        var anyMouse = ShellSurfaceNativeMethods.IsAnyMouseButtonPressed();
        // Specific button presses count only once the dismiss state is armed for the mouse, while
        // anyMouse reports held buttons regardless of arming.
        var mouseDown = _dismissState.IsMouseArmed &&
                        (TopBarNativeMethods.IsMouseButtonDown(VirtualKeyLeftButton)
                         || TopBarNativeMethods.IsMouseButtonDown(VirtualKeyRightButton)
                         || TopBarNativeMethods.IsMouseButtonDown(VirtualKeyMiddleButton));
        var escapeDown = TopBarNativeMethods.IsKeyCurrentlyDown(VirtualKeyEscape);
        // Escape is read two ways: escapeDown is the live key state, and escapePressed is the
        // press query, gated by arming.
        var escapePressed = _dismissState.IsEscapeArmed && TopBarNativeMethods.IsMouseButtonDown(VirtualKeyEscape);
        var insidePopup = IsCursorInsidePopup();
        var foreground = DockNativeMethods.GetForegroundWindow();

        var shellMenuForeground = ShellSurfaceNativeMethods.IsSystemMenuForeground();

        // ShouldCloseOnPoll decides from this snapshot and, when the menu stays open, can ask for
        // the mouse or Escape presses to be consumed.
        if (_dismissState.ShouldCloseOnPoll(
                anyMouse,
                mouseDown,
                escapeDown,
                escapePressed,
                insidePopup,
                foreground,
                PopupHandle,
                shellMenuForeground,
                out var consumeMouseDown,
                out var consumeEscapeDown))
        {
            _popup.IsOpen = false;
            return;
        }

        if (consumeMouseDown)
        {
            ConsumeMouseLatches();
        }

        if (consumeEscapeDown)
        {
            TopBarNativeMethods.ConsumeMouseButtonDown(VirtualKeyEscape);
        }
    }

    /// <summary>
    /// The popup is backed by its own native window, so its bounds are queryable directly and
    /// "inside popup" is a true bounds test rather than a WPF hit test.
    /// </summary>
    private bool IsCursorInsidePopup()
    {
        var handle = PopupHandle;
        // The bounds are half-open: with Left 100 and Right 300, X 100 counts as inside and X 300
        // as outside. A closed popup or a failed native call counts as outside.
        return handle != 0
            && DockNativeMethods.GetCursorPos(out var point)
            && DockNativeMethods.GetWindowRect(handle, out var bounds)
            && point.X >= bounds.Left
            && point.X < bounds.Right
            && point.Y >= bounds.Top
            && point.Y < bounds.Bottom;
    }

    /// <summary>
    /// Consumes the pending press of all three mouse buttons at once.
    /// </summary>
    private static void ConsumeMouseLatches()
    {
        TopBarNativeMethods.ConsumeMouseButtonDown(VirtualKeyLeftButton);
        TopBarNativeMethods.ConsumeMouseButtonDown(VirtualKeyRightButton);
        TopBarNativeMethods.ConsumeMouseButtonDown(VirtualKeyMiddleButton);
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it without change tracking.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
