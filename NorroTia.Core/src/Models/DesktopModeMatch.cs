using System.Collections.Generic;

namespace NorroTia.Core.Models;

/// <summary>One saved mode that currently matches live desktop state.</summary>
public sealed record DesktopModeMatch(DesktopMode Mode, IReadOnlyList<string> Differences)
{
    /// <summary>True when the stored mode and current state match exactly.</summary>
    public bool IsExact => Differences.Count == 0;
    /// <summary>Dock offset is different from the saved mode.</summary>
    public bool DockChanged { get; init; }
    /// <summary>Bottom bar offset is different from the saved mode.</summary>
    public bool TaskbarChanged { get; init; }
    /// <summary>Top bar offset or visibility is different from the saved mode.</summary>
    public bool TopBarChanged { get; init; }
}
