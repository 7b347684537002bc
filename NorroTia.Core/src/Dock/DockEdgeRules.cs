namespace NorroTia.Core.Dock;

/// <summary>
/// Which screen edges the dock may sit on.
/// </summary>
public static class DockEdgeRules
{
    /// <summary>
    /// The dock sits on the left, right or bottom edge; the top edge belongs to the top bar. Top
    /// and any value that is not a named edge (for example one read from old settings) fall back to
    /// Bottom.
    /// </summary>
    public static DockEdge Normalize(DockEdge edge) => edge switch
    {
        DockEdge.Left => DockEdge.Left,
        DockEdge.Right => DockEdge.Right,
        _ => DockEdge.Bottom,
    };
}
