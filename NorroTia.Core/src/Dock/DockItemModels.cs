using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

/// <summary>One dock entry: a pin, a running window group, or both.</summary>
public sealed record DockItem(string Key, string DisplayName, DockPinnedApp? Pinned, WindowGroup? Group = null)
{
    /// <summary>What launching the entry starts; only pins carry a launch target.</summary>
    public DockPinnedApp? LaunchTarget => Pinned;
}

/// <summary>A running process as seen by the background pin matcher.</summary>
public sealed record RunningAppProcess(string? ExecutablePath, string? AppUserModelId);
