/*
 * Compact network summary with a label and a tooltip for display.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarNetworkStatus(
    bool Connected,
    bool IsWireless,
    string Label,
    string? Ssid,
    int? SignalQuality,
    string Tooltip);
