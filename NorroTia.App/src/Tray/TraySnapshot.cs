/*
 * Tray panel entries tied to one Explorer process id; the overflow fields default to false or
 * null.
 */
namespace NorroTia.App.Tray;

internal sealed record TraySnapshot(
    uint ExplorerProcessId,
    TrayPanelEntry[] Entries,
    bool HasReadableOverflow = false,
    bool HasOverflowReadError = false,
    string[]? UnmatchedRegisteredKeys = null,
    bool HasUnresolvedOverflowArtwork = false);
