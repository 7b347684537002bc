using System;
using System.Collections.Generic;
using NorroTia.Core.Taskbar;

namespace NorroTia.App.Taskbar;

/// <summary>
/// Dependency-injection boundary for the taskbar operations. Every member
/// defaults to the live <see cref="TaskbarAdapter"/> call and can be replaced
/// by a fake so the selection state machine, fingerprint comparison, and
/// surface switching can be exercised without touching the live shell.
/// </summary>
internal sealed class TaskbarPlatformOps
{
    internal Func<bool> GetAutoHide { get; init; } = TaskbarAdapter.GetAutoHide;

    internal Func<bool, bool> SetAutoHide { get; init; } = TaskbarAdapter.SetAutoHide;

    internal Func<bool> HasTaskbarWindow { get; init; } = TaskbarAdapter.HasTaskbarWindow;

    internal Func<(nint hwnd, uint pid)> ReadTaskbarIdentity { get; init; } = TaskbarAdapter.ReadTaskbarIdentity;

    internal Func<bool> IsTaskbarResponsive { get; init; } = TaskbarAdapter.IsTaskbarResponsive;

    internal Func<uint, bool> IsProcessRunning { get; init; } = TaskbarAdapter.IsProcessRunning;

    internal Func<bool> IsSystemTransparencyEnabled { get; init; } = TaskbarAdapter.IsSystemTransparencyEnabled;

    internal Func<bool, bool> TryWriteSystemTransparency { get; init; } = TaskbarAdapter.TryWriteSystemTransparency;

    internal Func<bool, TaskbarEnvironment> ReadEnvironment { get; init; } = TaskbarAdapter.ReadEnvironment;

    internal Func<List<nint>> FindTaskbars { get; init; } = TaskbarAdapter.FindTaskbars;

    internal SetAccentDelegate TrySetAccent { get; init; } = TaskbarAdapter.TrySetAccent;

    /// <summary>
    /// A custom delegate is needed because Func cannot declare an out parameter for the error
    /// message.
    /// </summary>
    internal delegate bool SetAccentDelegate(IReadOnlyList<nint> taskbars, int accentState, out string? error);

    /// <summary>
    /// Shared instance with every live default. Fakes come from a new instance that overrides
    /// chosen members through init, so Live cannot be changed after construction.
    /// </summary>
    internal static TaskbarPlatformOps Live { get; } = new();
}
