/*
 * Holds an index search outcome: whether the search was available, plus any candidates found.
 */
using NorroTia.Core.TopBar;

namespace NorroTia.App.TopBar;

internal sealed record WindowsIndexSearchResult(
    bool Available,
    IReadOnlyList<TopBarSearchCandidate> Candidates)
{
    /// <summary>
    /// Single shared instance with Available false and an empty, non-null candidate list.
    /// </summary>
    internal static WindowsIndexSearchResult Unavailable { get; } =
        new(false, Array.Empty<TopBarSearchCandidate>());
}
