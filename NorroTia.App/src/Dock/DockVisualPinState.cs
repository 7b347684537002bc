using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.App.Dock;

/// <summary>
/// Value copy of the pin fields that decide a dock item's icon. The pin itself is a mutable class,
/// so the visual cache is keyed on this snapshot and the extraction gets a pin rebuilt from it.
/// </summary>
internal readonly record struct DockVisualPinState(
    bool IsPinned,
    string? DisplayName,
    string? ExecutablePath,
    string? AppUserModelId,
    string? TargetPath,
    string? Arguments,
    string? WorkingDirectory,
    string? IconFile)
{
    internal static DockVisualPinState Of(DockItem item) => item.Pinned is { } pin
        ? new(true, pin.DisplayName, pin.ExecutablePath, pin.AppUserModelId, pin.TargetPath,
            pin.Arguments, pin.WorkingDirectory, pin.IconFile)
        : default;

    internal DockPinnedApp? CreatePinSnapshot() => IsPinned
        ? new DockPinnedApp
        {
            DisplayName = DisplayName ?? string.Empty,
            ExecutablePath = ExecutablePath,
            AppUserModelId = AppUserModelId,
            TargetPath = TargetPath,
            Arguments = Arguments,
            WorkingDirectory = WorkingDirectory,
            IconFile = IconFile,
        }
        : null;
}
