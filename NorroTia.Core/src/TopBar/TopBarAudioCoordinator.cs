/*
 * Immutable records describe audio output devices and per-process audio sessions, and a snapshot
 * combines master volume and mute state with both lists and an optional default device id.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarAudioDevice(string Id, string Name, bool IsDefault);

public sealed record TopBarAudioSession(
    uint ProcessId,
    string DisplayName,
    int VolumePercent,
    bool IsMuted,
    bool IsActive);

public sealed record TopBarAudioSnapshot(
    int MasterPercent,
    bool MasterMuted,
    bool Available,
    IReadOnlyList<TopBarAudioDevice> Devices,
    IReadOnlyList<TopBarAudioSession> Sessions,
    string? DefaultDeviceId = null)
{
    /// <summary>
    /// One shared instance stands for audio that cannot be read: zero volume, not muted, empty
    /// device and session lists, and a null default device id.
    /// </summary>
    public static TopBarAudioSnapshot Unavailable { get; } = new(
        MasterPercent: 0,
        MasterMuted: false,
        Available: false,
        Devices: [],
        Sessions: []);
}
