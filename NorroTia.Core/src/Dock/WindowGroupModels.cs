/*
 * Records that hold per-window data (handle, process, title, path, focus and minimized flags) and
 * keyed groups listing such windows.
 */
namespace NorroTia.Core.Dock;

public sealed record TrackedWindow(
    nint Handle,
    uint ProcessId,
    string Title,
    string AppUserModelId,
    string ExecutablePath,
    bool IsForeground,
    bool IsMinimized);

public sealed record WindowGroup(
    string Key,
    string DisplayName,
    IReadOnlyList<TrackedWindow> Windows);
