/*
 * Immutable value record pairing a window and process with an unread count, executable path and
 * sequence number.
 */
namespace NorroTia.Core.Dock;

public readonly record struct AttentionEntry(
    nint Window,
    uint ProcessId,
    int Unread,
    string? ExecutablePath,
    long Sequence);
