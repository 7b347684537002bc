/*
 * Immutable records hold audio state. A snapshot carries master volume and mute, an availability
 * flag, lists of devices and per-process sessions, and an optional default device id.
 */
using System.Collections.Generic;

namespace NorroTia.Core.TopBar;

public sealed record TopBarAudioDevice(
    string Id,
    string Name,
    bool IsDefault)
{
}

public sealed record TopBarAudioSession(
    uint ProcessId,
    string DisplayName,
    int VolumePercent,
    bool IsMuted,
    bool IsActive)
{
}

public sealed record TopBarAudioSnapshot(
    int MasterPercent,
    bool MasterMuted,
    bool Available,
    IReadOnlyList<TopBarAudioDevice> Devices,
    IReadOnlyList<TopBarAudioSession> Sessions,
    string? DefaultDeviceId = null)
{
    /// <summary>
    /// Single shared fallback: Available is false, master is zero, and the lists are empty rather
    /// than null.
    /// </summary>
    public static TopBarAudioSnapshot Unavailable { get; } = new(
        MasterPercent: 0,
        MasterMuted: false,
        Available: false,
        Devices: [],
        Sessions: [],
        DefaultDeviceId: null);
}
