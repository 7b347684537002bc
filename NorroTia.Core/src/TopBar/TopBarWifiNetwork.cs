/*
 * Immutable record for one Wi-Fi network's signal, connection, saved and security flags.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarWifiNetwork(
    string Ssid,
    string? ProfileName,
    int SignalQuality,
    bool IsConnected,
    bool IsSaved,
    bool IsSecured)
{
}
