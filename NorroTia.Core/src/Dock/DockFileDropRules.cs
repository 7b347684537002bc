namespace NorroTia.Core.Dock;

/// <summary>
/// Rules for what a dock pin or drop target may stand for.
/// </summary>
public static class DockFileDropRules
{
    /// <summary>
    /// The host that frames every UWP window; its path says nothing about which app runs in it.
    /// </summary>
    private const string FrameHostExecutableName = "ApplicationFrameHost.exe";

    /// <summary>
    /// What files dropped on a dock item do: programs and shortcuts (.exe, .lnk) only are pinned;
    /// anything else opens with the item's program, unless the item has none or only the UWP frame
    /// host, which cannot open files.
    /// </summary>
    public static DockFileDropAction ResolveDropAction(IReadOnlyList<string> paths, string? itemExecutablePath)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (paths.Count == 0)
        {
            return DockFileDropAction.None;
        }

        if (paths.All(path => Path.GetExtension(path) is { } extension
                && (extension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                    || extension.Equals(".lnk", StringComparison.OrdinalIgnoreCase))))
        {
            return DockFileDropAction.PinToDock;
        }

        return string.IsNullOrWhiteSpace(itemExecutablePath) || IsFrameHostPath(itemExecutablePath)
            ? DockFileDropAction.None
            : DockFileDropAction.OpenWithApp;
    }

    /// <summary>
    /// True when the path names ApplicationFrameHost.exe, in any folder and any case. Both
    /// separators are accepted so a Windows path is recognised on every platform.
    /// </summary>
    public static bool IsFrameHostPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = WindowGrouping.NormalizeExecutablePath(path);
        var cut = normalized.LastIndexOfAny(['\\', '/']);
        var name = cut >= 0 ? normalized[(cut + 1)..] : normalized;
        return string.Equals(name, FrameHostExecutableName, StringComparison.OrdinalIgnoreCase);
    }
}
