/*
 * Shows a short hint card next to a placement target, built as a WPF Popup whose window is kept
 * non-activating. The constructor picks colours from the high-contrast, dark or light palette and
 * builds the card with up to two action buttons. Each open triggers OnPopupOpened, which patches
 * the window style, records what was already pressed and which window had the foreground, then
 * hooks WPF input and starts a poll timer and an auto-close timer. The hint closes when a button
 * is clicked, when the input filter sees an outside press, when _dismissState asks for it on a
 * poll, or when the auto-close timer fires. OnPopupClosed stops the timers and unhooks input.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using NorroTia.Core.Dock;
using NorroTia.App.Interop;

namespace NorroTia.App.Windows;

/// <summary>
/// A lightweight, non-activating hint layer on top of a borderless popup. Holds a message
/// plus optional action buttons and dismisses on its own within several seconds.
///
/// The popup stamps WS_EX_NOACTIVATE on its own window after every open so it never
/// activates or takes foreground. Because it never receives focus, keyboard and foreground
/// are watched on a timer; mouse presses outside the popup are caught by an input filter.
/// </summary>
internal sealed class NonActivatingHintPopup
{
    /// <summary>
    /// Win32 virtual-key codes; mouse buttons and Escape are read through the same key-state
    /// helpers.
    /// </summary>
    private const int LeftMouseButton = 0x01;
    private const int RightMouseButton = 0x02;
    private const int MiddleMouseButton = 0x04;
    private const int EscapeKey = 0x1B;
    /// <summary>
    /// GWL_EXSTYLE index and the WS_EX_NOACTIVATE bit, used to read and patch the popup window's
    /// extended style.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long WsExNoActivate = 0x08000000L;

    private readonly Popup _popup;
    private readonly Border _card;
    private readonly DispatcherTimer _watchTimer;
    private readonly DispatcherTimer _autoCloseTimer;
    /// <summary>
    /// One instance serves every open; Start is called again on each open, and its armed flags
    /// decide which presses a poll counts.
    /// </summary>
    private readonly MenuDismissState _dismissState = new();
    /// <summary>
    /// Keeps the PreProcessInput subscribe and unsubscribe paired, so StopWatching only unhooks
    /// when a hook is in place.
    /// </summary>
    private bool _watchingInput;
    /// <summary>
    /// True when the hint opened while the system menu was already foreground; cleared on the first
    /// poll where it is not, so a later menu counts as newly raised.
    /// </summary>
    private bool _openedOverSystemMenu;
    /// <summary>
    /// Foreground window captured at open and compared on every poll.
    /// </summary>
    private nint _initialForeground;

    internal NonActivatingHintPopup(
        UIElement placementTarget,
        PlacementMode placement,
        bool darkSurface,
        string message,
        string? actionLabel = null,
        Action? action = null,
        TimeSpan? autoCloseAfter = null,
        string? secondaryActionLabel = null,
        Action? secondaryAction = null)
    {
        // High contrast takes precedence over darkSurface and uses system brushes, where hover
        // equals fill; the other palettes use frozen fixed colours.
        Brush surfaceFill, surfaceStroke, text, actionFill, actionHover, actionText, secondaryFill, secondaryHover, secondaryText;
        if (AccessibilityThemeManager.IsHighContrastEnabled || SystemParameters.HighContrast)
        {
            surfaceFill = SystemColors.MenuBrush;
            surfaceStroke = SystemColors.WindowFrameBrush;
            text = SystemColors.MenuTextBrush;
            actionFill = SystemColors.HighlightBrush;
            actionHover = SystemColors.HighlightBrush;
            actionText = SystemColors.HighlightTextBrush;
            secondaryFill = SystemColors.ControlBrush;
            secondaryHover = SystemColors.ControlBrush;
            secondaryText = SystemColors.ControlTextBrush;
        }
        else if (darkSurface)
        {
            surfaceFill = FrozenBrush(Color.FromRgb(30, 42, 58));
            surfaceStroke = FrozenBrush(Color.FromRgb(82, 103, 126));
            text = FrozenBrush(Color.FromRgb(241, 246, 253));
            actionFill = FrozenBrush(Color.FromRgb(59, 130, 214));
            actionHover = FrozenBrush(Color.FromRgb(79, 149, 232));
            actionText = FrozenBrush(Color.FromRgb(255, 255, 255));
            secondaryFill = FrozenBrush(Color.FromRgb(46, 61, 82));
            secondaryHover = FrozenBrush(Color.FromRgb(58, 77, 102));
            secondaryText = FrozenBrush(Color.FromRgb(228, 238, 250));
        }
        else
        {
            surfaceFill = FrozenBrush(Color.FromRgb(245, 249, 254));
            surfaceStroke = FrozenBrush(Color.FromRgb(188, 206, 226));
            text = FrozenBrush(Color.FromRgb(30, 51, 74));
            actionFill = FrozenBrush(Color.FromRgb(40, 116, 206));
            actionHover = FrozenBrush(Color.FromRgb(31, 100, 184));
            actionText = FrozenBrush(Color.FromRgb(255, 255, 255));
            secondaryFill = FrozenBrush(Color.FromRgb(225, 235, 247));
            secondaryHover = FrozenBrush(Color.FromRgb(210, 225, 242));
            secondaryText = FrozenBrush(Color.FromRgb(30, 51, 74));
        }

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = text,
            FontSize = 12.5,
            LineHeight = 18,
            MaxWidth = 286,
            TextWrapping = TextWrapping.Wrap
        });
        // An action exists only when it has both a non-blank label and a delegate; either one
        // alone produces no button.
        var hasPrimaryAction = !string.IsNullOrWhiteSpace(actionLabel) && action != null;
        var hasSecondaryAction = !string.IsNullOrWhiteSpace(secondaryActionLabel) && secondaryAction != null;
        if (hasPrimaryAction && hasSecondaryAction)
        {
            // The WrapPanel's top margin supplies the 8 px gap, because both buttons below replace
            // BuildActionButton's default top margin with their own.
            var actions = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 286, Margin = new Thickness(0, 8, 0, 0) };
            var primaryButton = BuildActionButton(actionLabel!, actionFill, actionHover, actionText);
            primaryButton.Margin = new Thickness(0, 0, 8, 4);
            primaryButton.Click += (_, _) =>
            {
                // Close runs before the action, so the hint is dismissed even if the action throws
                // or opens other UI.
                Close();
                action!();
            };
            var secondaryButton = BuildActionButton(secondaryActionLabel!, secondaryFill, secondaryHover, secondaryText);
            secondaryButton.Margin = new Thickness(0, 0, 0, 4);
            secondaryButton.Click += (_, _) =>
            {
                Close();
                secondaryAction!();
            };
            actions.Children.Add(primaryButton);
            actions.Children.Add(secondaryButton);
            panel.Children.Add(actions);
        }
        else if (hasPrimaryAction)
        {
            var button = BuildActionButton(actionLabel!, actionFill, actionHover, actionText);
            button.Click += (_, _) =>
            {
                Close();
                action!();
            };
            panel.Children.Add(button);
        }
        else if (hasSecondaryAction)
        {
            // A lone secondary action is drawn with the primary colours, since it is the only
            // button on the card.
            var button = BuildActionButton(secondaryActionLabel!, actionFill, actionHover, actionText);
            button.Click += (_, _) =>
            {
                Close();
                secondaryAction!();
            };
            panel.Children.Add(button);
        }

        _card = new Border
        {
            Background = surfaceFill,
            BorderBrush = surfaceStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 9),
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
            Child = panel
        };

        // When the "UiFont" resource or the Application is absent, the card keeps its inherited
        // font; when present, the inherited font family reaches the text and the button content.
        var font = Application.Current?.TryFindResource("UiFont") as FontFamily;
        if (font != null)
        {
            TextElement.SetFontFamily(_card, font);
        }

        // The offsets move the card 8 px away from the target for Top, Right and Left; other
        // placements get none. StaysOpen is true because dismissal is handled here rather than by
        // the popup, and AllowsTransparency lets the rounded corners show.
        _popup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = placement,
            PopupAnimation = PopupAnimation.Fade,
            VerticalOffset = placement == PlacementMode.Top ? -8 : 0,
            HorizontalOffset = placement switch
            {
                PlacementMode.Right => 8,
                PlacementMode.Left => -8,
                _ => 0
            },
            StaysOpen = true,
            AllowsTransparency = true,
            Child = _card
        };

        // This DispatcherTimer constructor starts the timer at once, so each timer is stopped
        // right after creation and only started from OnPopupOpened.
        _watchTimer = new DispatcherTimer(OutsideWatchInterval, DispatcherPriority.Input, (_, _) => OnWatchTick(), placementTarget.Dispatcher);
        _watchTimer.Stop();
        // An explicit autoCloseAfter wins; otherwise a card with any button stays 6.8 s and a
        // plain card 4.2 s.
        var dismissAfter = autoCloseAfter ?? (hasPrimaryAction || hasSecondaryAction ? ActionAutoClose : DefaultAutoClose);
        _autoCloseTimer = new DispatcherTimer(dismissAfter, DispatcherPriority.Background, (_, _) => Close(), placementTarget.Dispatcher);
        _autoCloseTimer.Stop();
        // While the pointer is over the card, auto-close is paused with no limit.
        _card.MouseEnter += (_, _) => _autoCloseTimer.Stop();
        // Keep the hint up briefly on leave so the user can re-enter or click; never a hover-only dismiss.
        _card.MouseLeave += (_, _) =>
        {
            if (_popup.IsOpen)
            {
                _autoCloseTimer.Interval = LeaveAutoClose;
                _autoCloseTimer.Start();
            }
        };

        _popup.Opened += OnPopupOpened;
        _popup.Closed += OnPopupClosed;
    }

    internal event EventHandler? Opened;
    internal event EventHandler? Closed;

    internal bool IsOpen => _popup.IsOpen;

    /// <summary>
    /// Zero while closed or before the popup has an HwndSource; used for hit testing and passed to
    /// the dismiss state on each poll.
    /// </summary>
    internal nint PopupHandle => _popup.IsOpen && PresentationSource.FromVisual(_card) is HwndSource popupSource ? popupSource.Handle : 0;

    internal void Open()
    {
        _popup.IsOpen = true;
    }

    internal void Close()
    {
        // The timer is stopped even when already closed, so calling Close twice only repeats this
        // stop.
        _autoCloseTimer.Stop();
        if (_popup.IsOpen)
        {
            _popup.IsOpen = false;
        }
    }

    private void OnPopupOpened(object? sender, EventArgs e)
    {
        // Runs on every open, since the popup window may be new each time it opens.
        EnsurePopupNonActivating();
        // Clears any hook left from a previous open before hooking again.
        StopWatching();

        // A mouse button or Escape that is already down when the hint opens belongs to the
        // gesture that opened it and must not dismiss it; otherwise stale press latches are cleared.
        var mouseAlreadyDown = ShellSurfaceNativeMethods.IsAnyMouseButtonPressed();
        var escapeAlreadyDown = TopBarNativeMethods.IsKeyCurrentlyDown(EscapeKey);
        if (!mouseAlreadyDown)
        {
            // Latches are cleared only when nothing is held, so a press that happened before
            // opening is not read as a new press on the first poll.
            ConsumeMouseLatches();
        }

        if (!escapeAlreadyDown)
        {
            TopBarNativeMethods.ConsumeMouseButtonDown(EscapeKey);
        }

        _initialForeground = DockNativeMethods.GetForegroundWindow();
        _openedOverSystemMenu = ShellSurfaceNativeMethods.IsSystemMenuForeground();
        // The already-down flags let the dismiss state ignore the gesture that opened the hint.
        _dismissState.Start(_initialForeground, mouseAlreadyDown, escapeAlreadyDown);
        // This filter sees input only for this application's WPF windows; presses in other
        // processes are caught by the poll timer.
        InputManager.Current.PreProcessInput += OnPreProcessInput;
        _watchingInput = true;
        _watchTimer.Start();

        // Starts with whatever Interval is currently set on the timer.
        _autoCloseTimer.Start();

        Opened?.Invoke(this, EventArgs.Empty);
    }

    private void OnPopupClosed(object? sender, EventArgs e)
    {
        _autoCloseTimer.Stop();
        StopWatching();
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
        // Applied at Loaded priority, once the popup window exists.
        _popup.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_popup.IsOpen && PresentationSource.FromVisual(_card) is HwndSource source && source.Handle != 0)
            {
                var exStyle = NativeMethods.GetWindowLongPtr(source.Handle, GwlExStyle);
                // Only the missing bit is ORed in, leaving the other extended styles unchanged.
                if ((exStyle & WsExNoActivate) == 0)
                {
                    NativeMethods.SetWindowLongPtr(source.Handle, GwlExStyle, (nint)(exStyle | WsExNoActivate));
                }
            }
        }));
    }

    private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        if (!_popup.IsOpen)
        {
            return;
        }

        // Only presses are considered; a press routed to the card's own source is inside, and any
        // other press still counts as inside when the cursor is over the popup rectangle.
        if (e.StagingItem.Input is MouseButtonEventArgs args && args.ButtonState == MouseButtonState.Pressed)
        {
            var source = PresentationSource.FromVisual(_card);
            if (source != null && args.MouseDevice.ActiveSource == source)
            {
                return;
            }
            if (!IsCursorInsidePopup())
            {
                Close();
            }
        }
    }

    private void OnWatchTick()
    {
        // A poll after the popup closed unhooks everything and does nothing else.
        if (!_popup.IsOpen)
        {
            StopWatching();
            return;
        }

        TopBarNativeMethods.ReadKeyState(LeftMouseButton, out var leftDown, out var leftPressed);
        TopBarNativeMethods.ReadKeyState(RightMouseButton, out var rightDown, out var rightPressed);
        TopBarNativeMethods.ReadKeyState(MiddleMouseButton, out var middleDown, out var middlePressed);
        var anyCurrentMouseButtonDown = leftDown || rightDown || middleDown;
        // Fresh presses count only after the dismiss state has armed mouse dismissal; whether a
        // button is currently held is passed separately.
        var anyMouseButtonPressed = _dismissState.IsMouseArmed && (leftPressed || rightPressed || middlePressed);
        TopBarNativeMethods.ReadKeyState(EscapeKey, out var escapeDown, out var escapePressed);
        var priorEscapeArmed = _dismissState.IsEscapeArmed;
        // An Escape press counts only if Escape was armed before this poll read it.
        var escapePressedSincePriorPoll = priorEscapeArmed && escapePressed;

        var cursorInside = IsCursorInsidePopup();
        var foreground = DockNativeMethods.GetForegroundWindow();
        var systemMenuForeground = ShellSurfaceNativeMethods.IsSystemMenuForeground();
        // The system menu counts as raised if it appeared after opening, or if it was foreground
        // at open but the foreground window has since changed. Opened over the menu with the same
        // foreground gives false.
        var systemMenuRaised = systemMenuForeground &&
            (!_openedOverSystemMenu || foreground != _initialForeground);
        if (!systemMenuForeground)
        {
            _openedOverSystemMenu = false;
        }

        if (_dismissState.ShouldCloseOnPoll(
                anyCurrentMouseButtonDown,
                anyMouseButtonPressed,
                escapeDown,
                escapePressedSincePriorPoll,
                cursorInside,
                foreground,
                PopupHandle,
                systemMenuRaised,
                out var consumeMouse,
                out var consumeEscape))
        {
            Close();
            return;
        }

        // When the hint stays open, the dismiss state may ask for latches to be cleared so the
        // same press is not counted on the next poll.
        if (consumeMouse)
        {
            ConsumeMouseLatches();
        }

        if (consumeEscape)
        {
            TopBarNativeMethods.ConsumeMouseButtonDown(EscapeKey);
        }
    }

    private static Button BuildActionButton(string label, Brush fill, Brush hover, Brush foreground)
    {
        // A fully template-owned surface: the ControlTemplate owns the chrome, so the theme's
        // Button style cannot reinterpret padding, background or corners.
        var border = new FrameworkElementFactory(typeof(Border));
        border.Name = "ActionChrome";
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new Thickness(10, 5, 10, 5));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };

        var button = new Button
        {
            Margin = new Thickness(0, 8, 0, 0),
            Background = fill,
            Foreground = foreground,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            Content = label,
            Template = template
        };
        // Gives screen readers the label as the button's name, since the content is plain text
        // inside a custom template.
        AutomationProperties.SetName(button, label);
        button.MouseEnter += (_, _) => button.Background = hover;
        button.MouseLeave += (_, _) => button.Background = fill;

        return button;
    }

    private bool IsCursorInsidePopup()
    {
        var popupHandle = PopupHandle;
        // Screen-coordinate test with exclusive right and bottom edges: for a rect spanning x 100
        // to 400, x = 400 is outside. A zero handle or a failed Win32 call gives false.
        return popupHandle != 0 &&
               DockNativeMethods.GetCursorPos(out var p) &&
               DockNativeMethods.GetWindowRect(popupHandle, out var r) &&
               p.X >= r.Left && p.X < r.Right &&
               p.Y >= r.Top && p.Y < r.Bottom;
    }

    /// <summary>
    /// Clears the pressed-since-last-read latch of all three buttons, so the next poll sees only
    /// new presses.
    /// </summary>
    private static void ConsumeMouseLatches()
    {
        TopBarNativeMethods.ConsumeMouseButtonDown(LeftMouseButton);
        TopBarNativeMethods.ConsumeMouseButtonDown(RightMouseButton);
        TopBarNativeMethods.ConsumeMouseButtonDown(MiddleMouseButton);
    }

    /// <summary>
    /// Frozen brushes cannot be changed and can be shared by every element that uses them.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    // Keyboard and foreground are polled because the popup never activates and so receives no focus events.
    private static readonly TimeSpan OutsideWatchInterval = TimeSpan.FromMilliseconds(45);
    /// <summary>
    /// Auto-close durations: a plain hint, a hint with buttons, and the shorter delay after the
    /// pointer leaves the card.
    /// </summary>
    private static readonly TimeSpan DefaultAutoClose = TimeSpan.FromSeconds(4.2);
    private static readonly TimeSpan ActionAutoClose = TimeSpan.FromSeconds(6.8);
    private static readonly TimeSpan LeaveAutoClose = TimeSpan.FromSeconds(2.2);
}
