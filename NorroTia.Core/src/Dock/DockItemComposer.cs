using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

/// <summary>
/// Joins the pinned apps with the running window groups into the dock's item list.
/// </summary>
public static class DockItemComposer
{
    private static readonly StringComparer IdentityComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Pins come first in their own order, each joined with at most one running group; the groups no
    /// pin claimed follow in their own order. A pin claims a group by app ID before any pin claims
    /// one by executable, so a packaged or web app is not taken by a plain program pin. Path pins
    /// never claim a group, and a repeated pin identity keeps only its first pin.
    /// </summary>
    public static IReadOnlyList<DockItem> Compose(
        IReadOnlyList<DockPinnedApp> pins,
        IReadOnlyList<WindowGroup> runningGroups)
    {
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(runningGroups);

        var seenKeys = new HashSet<string>(IdentityComparer);
        var keptPins = new List<(DockPinnedApp Pin, string Key)>(pins.Count);
        foreach (var pin in pins)
        {
            if (pin is null)
            {
                continue;
            }

            var key = DockPinRules.IdentityKey(pin);
            if (seenKeys.Add(key))
            {
                keptPins.Add((pin, key));
            }
        }

        var groupOfPin = new WindowGroup?[keptPins.Count];
        var claimed = new HashSet<WindowGroup>(ReferenceEqualityComparer.Instance);

        // First pass: app ID matches.
        for (var index = 0; index < keptPins.Count; index++)
        {
            var pin = keptPins[index].Pin;
            if (string.IsNullOrWhiteSpace(pin.AppUserModelId))
            {
                continue;
            }

            var aumid = pin.AppUserModelId.Trim();
            groupOfPin[index] = Claim(runningGroups, claimed, group => group.Windows.Any(window =>
                IdentityComparer.Equals(window.AppUserModelId?.Trim(), aumid)));
        }

        // Second pass: executable matches for the pins still without a group.
        for (var index = 0; index < keptPins.Count; index++)
        {
            var pin = keptPins[index].Pin;
            if (groupOfPin[index] is not null || DockPinRules.IsPathPin(pin) || string.IsNullOrWhiteSpace(pin.ExecutablePath))
            {
                continue;
            }

            groupOfPin[index] = Claim(runningGroups, claimed, group => group.Windows.Any(window => MatchesWindow(pin, window)));
        }

        var items = new List<DockItem>(keptPins.Count + runningGroups.Count);
        for (var index = 0; index < keptPins.Count; index++)
        {
            var (pin, key) = keptPins[index];
            var group = groupOfPin[index];
            var displayName = string.IsNullOrWhiteSpace(pin.DisplayName) && group is not null
                ? group.DisplayName
                : pin.DisplayName;
            items.Add(new DockItem(key, displayName, pin, group));
        }

        foreach (var group in runningGroups)
        {
            if (group is not null && !claimed.Contains(group))
            {
                items.Add(new DockItem(group.Key, group.DisplayName, null, group));
            }
        }

        return items;
    }

    private static WindowGroup? Claim(
        IReadOnlyList<WindowGroup> groups,
        HashSet<WindowGroup> claimed,
        Func<WindowGroup, bool> matches)
    {
        foreach (var group in groups)
        {
            if (group is not null && !claimed.Contains(group) && matches(group))
            {
                claimed.Add(group);
                return group;
            }
        }

        return null;
    }

    private static bool MatchesWindow(DockPinnedApp pin, TrackedWindow window)
    {
        if (string.IsNullOrWhiteSpace(window.ExecutablePath))
        {
            return false;
        }

        // A browser window that carries a web app's ID belongs to that web app, not to a pin of
        // the browser itself.
        var windowAumid = window.AppUserModelId?.Trim();
        if (!string.IsNullOrEmpty(windowAumid)
            && DockQuitRules.IsBrowserWebApp(window.ExecutablePath, windowAumid, null))
        {
            return false;
        }

        if (DockPinRules.MatchesExecutablePath(pin, window.ExecutablePath))
        {
            return true;
        }

        // Launcher pins: a Squirrel Update.exe stub, or a launcher whose main program sits in a
        // subfolder, claim the program they start, with the same rules the quit and background
        // matchers use.
        if (DockQuitRules.IsProtectedExecutable(pin.ExecutablePath)
            || DockQuitRules.IsBrowserHostExecutable(pin.ExecutablePath)
            || DockFileDropRules.IsFrameHostPath(pin.ExecutablePath))
        {
            return false;
        }

        var pinPath = WindowGrouping.NormalizeExecutablePath(pin.ExecutablePath);
        var windowPath = WindowGrouping.NormalizeExecutablePath(window.ExecutablePath);
        if (DockQuitRules.ExtractSquirrelStartExecutable(pin) is { } squirrelTarget)
        {
            var launcherDirectory = Path.GetDirectoryName(pinPath);
            return !string.IsNullOrEmpty(launcherDirectory)
                   && DockQuitRules.MatchesSquirrelTarget(launcherDirectory, squirrelTarget, windowPath);
        }

        return DockQuitRules.IsSubfolderStubPair(pinPath, windowPath);
    }
}
