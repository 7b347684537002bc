/*
 * Immutable snapshot of network state for the top bar: the current connection, Wi-Fi details and
 * available networks. A shared disconnected instance serves as the empty default.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarNetworkSnapshot(
    bool IsConnected,
    bool IsWireless,
    string ConnectionTitle,
    string? CurrentSsid,
    string? CurrentProfileName,
    int? SignalQuality,
    long? LinkSpeedBitsPerSecond,
    string? Ipv4Address,
    string? AdapterName,
    Guid InterfaceGuid,
    bool HasWifiInterface,
    bool WifiListAccessDenied,
    IReadOnlyList<TopBarWifiNetwork> AvailableNetworks)
{
    /// <summary>
    /// Reused single instance with every optional field null, an empty GUID and an empty network
    /// list.
    /// </summary>
    public static TopBarNetworkSnapshot Disconnected { get; } = new TopBarNetworkSnapshot(
        IsConnected: false,
        IsWireless: false,
        ConnectionTitle: "未连接",
        CurrentSsid: null,
        CurrentProfileName: null,
        SignalQuality: null,
        LinkSpeedBitsPerSecond: null,
        Ipv4Address: null,
        AdapterName: null,
        InterfaceGuid: Guid.Empty,
        HasWifiInterface: false,
        WifiListAccessDenied: false,
        AvailableNetworks: Array.Empty<TopBarWifiNetwork>());
}
