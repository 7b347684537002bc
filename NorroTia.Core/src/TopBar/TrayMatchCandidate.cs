/*
 * A record struct carrying an index, an integer score and three boolean flags.
 */
namespace NorroTia.Core.TopBar;

public readonly record struct TrayMatchCandidate(
    int Index,
    int Score,
    bool IsLocated,
    bool IsRunning,
    bool PathExists);
