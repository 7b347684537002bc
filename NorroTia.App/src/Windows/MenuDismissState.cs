namespace NorroTia.App.Windows;

/// <summary>
/// Light-dismiss decisions for the non-activating popups, one snapshot per poll. Input already
/// held when the popup opened belongs to the opening gesture: mouse and Escape are armed only once
/// that input has been released, so the opening press never closes the popup.
/// </summary>
internal sealed class MenuDismissState
{
    private nint _initialForeground;

    internal bool IsMouseArmed { get; private set; }

    internal bool IsEscapeArmed { get; private set; }

    internal void Start(nint initialForeground, bool mouseAlreadyDown, bool escapeAlreadyDown)
    {
        _initialForeground = initialForeground;
        IsMouseArmed = !mouseAlreadyDown;
        IsEscapeArmed = !escapeAlreadyDown;
    }

    /// <summary>
    /// Returns true when the popup should close. When it stays open, the out flags say which
    /// latched presses the caller should clear so they are not counted again on the next poll.
    /// </summary>
    internal bool ShouldCloseOnPoll(
        bool anyMouseDown,
        bool mousePressed,
        bool escapeDown,
        bool escapePressed,
        bool insidePopup,
        nint foreground,
        nint popupHandle,
        bool systemMenuForeground,
        out bool consumeMouseDown,
        out bool consumeEscapeDown)
    {
        consumeMouseDown = false;
        consumeEscapeDown = false;

        // An Escape press or an outside click seen while armed closes the popup.
        if (IsEscapeArmed && escapePressed) return true;
        if (IsMouseArmed && mousePressed && !insidePopup) return true;

        // Another window took the foreground (the popup itself never counts), or a system menu
        // came up over the popup.
        if (foreground != 0 && foreground != _initialForeground && foreground != popupHandle) return true;
        if (systemMenuForeground) return true;

        // Presses inside the popup belong to its rows and are not kept for the next poll.
        if (IsMouseArmed && mousePressed) consumeMouseDown = true;

        // The opening press has been released: its latch is dropped and later presses count.
        if (!IsMouseArmed && !anyMouseDown)
        {
            IsMouseArmed = true;
            consumeMouseDown = true;
        }

        if (!IsEscapeArmed && !escapeDown)
        {
            IsEscapeArmed = true;
            consumeEscapeDown = true;
        }

        return false;
    }
}
