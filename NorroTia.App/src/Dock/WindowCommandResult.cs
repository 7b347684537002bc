using NorroTia.Core.Dock;

namespace NorroTia.App.Dock;

/// <summary>Outcome of a window control command requested from the dock list.</summary>
/// <param name="Succeeded">Whether the window-specific part of the command succeeded.</param>
/// <param name="Message">User-facing feedback.</param>
/// <param name="NoLiveWindows">True when no live-window handle remained to act on.</param>
/// <param name="OpenTrayRecommended">True when the UI should recommend opening the target row's tray window instead.</param>
/// <param name="OfferTaskbarReveal">True when close should offer temporary taskbar reveal instead of opening tray.</param>
/// <param name="BlockedByElevation">Live-window handles lacked process access because an elevated process owns them.</param>
/// <param name="OfferEnableElevatedControl">True when the toolbar can offer a relaunch-as-admin action.</param>
/// <param name="BlockedWindowHandle">Native top-level handle blocked by elevation when known.</param>
/// <param name="BlockedWindowProcessId">Owning process id blocked by elevation when known.</param>
/// <param name="BlockedDisplayName">Safe window title captured at failure time for user feedback; never includes document paths.</param>
/// <param name="BlockedOperation">Optional elevated helper operation to replay after relaunch.</param>
/// <param name="DirectTrayProcessIds">App-controlled process ids that may use direct UIA tray reveal.</param>
internal sealed record WindowCommandResult(
    bool Succeeded,
    string Message,
    bool NoLiveWindows = false,
    bool OpenTrayRecommended = false,
    bool OfferTaskbarReveal = false,
    WindowElevationStatus BlockedByElevation = WindowElevationStatus.NotBlocked,
    bool OfferEnableElevatedControl = false,
    IntPtr BlockedWindowHandle = default,
    uint BlockedWindowProcessId = 0,
    string BlockedDisplayName = "",
    ElevatedWindowOperation BlockedOperation = ElevatedWindowOperation.None,
    IReadOnlySet<uint>? DirectTrayProcessIds = null)
{
    /// <summary>
    /// Builds the result for a tray reveal that did not work. It always reports failure and always
    /// recommends opening the tray window, with a hotkey hint in place of an error. A null set of
    /// process ids is passed through unchanged.
    /// </summary>
    internal static WindowCommandResult TrayRevealFailed(
        string displayName,
        IReadOnlySet<uint>? directTrayProcessIds = null)
    {
        // All other fields keep their defaults. The result is therefore never marked as blocked by
        // elevation and never offers an admin relaunch or a taskbar reveal.
        return new WindowCommandResult(
            Succeeded: false,
            Message: TrayAppRevealRules.FormatTrayHotkeyHint(displayName),
            OpenTrayRecommended: true,
            DirectTrayProcessIds: directTrayProcessIds);
    }
}
