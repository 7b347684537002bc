/*
 * Holds a process's ID, parent ID, executable path and AppUserModelID.
 */
namespace NorroTia.Core.Dock;

public readonly record struct ProcessQuitCandidate(
    uint ProcessId,
    uint ParentProcessId,
    string ExecutablePath,
    string AppUserModelId);
