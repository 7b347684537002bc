/*
 * Decides which pinned dock apps have a running process by resolving each process to a pin key.
 * The constructor snapshots the non-path pins and indexes them three ways: by identity key, by
 * exact normalized executable path, and by launcher directory. MatchProcesses tries the app id
 * first, then the exact path, then walks up parent folders looking for launcher stubs. Match
 * composes dock items from the same snapshot and the running window groups. VerifyMatches then
 * drops any match whose pin changed, or whose executable belongs to windows owned by a different
 * dock item.
 */
using System.Collections.Frozen;
using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

/// <summary>
/// PinnedExecutable and PinnedArguments record the pin as it stood when matched, so VerifyMatches
/// can drop the match once that pin's path or arguments differ. ProcessExecutable is null for app
/// id matches, which skips the window ownership check.
/// </summary>
public readonly record struct DockBackgroundPinMatch(
    string PinKey,
    string? PinnedExecutable,
    string? PinnedArguments,
    string? ProcessExecutable)
{
    /// <summary>
    /// Set only for app id matches, holding the process's normalized path. As a record member it
    /// also takes part in equality, so the set in MatchProcesses keeps matches that differ only
    /// here.
    /// </summary>
    public string? IdentityExecutablePath { get; init; }
}

public sealed class DockBackgroundPinMatcher
{
    private static readonly StringComparer IdentityComparer = StringComparer.OrdinalIgnoreCase;
    private readonly DockPinnedApp[] _pins;
    /// <summary>
    /// Built with DistinctBy, so when two pins share an identity key (compared ignoring case), the
    /// first one in list order is kept.
    /// </summary>
    private readonly FrozenDictionary<string, DockPinnedApp> _pinsByKey;
    private readonly ILookup<string, ExecutablePin> _exactPaths;
    private readonly ILookup<string, ExecutablePin> _launcherDirectories;

    public DockBackgroundPinMatcher(IReadOnlyList<DockPinnedApp> pinnedApps)
    {
        ArgumentNullException.ThrowIfNull(pinnedApps);

        // Copies the four fields used here into new pin objects; HasSamePins and Match work
        // against these copies rather than the caller's list.
        _pins = pinnedApps
            .Where(pin => !DockPinRules.IsPathPin(pin))
            .Select(pin => new DockPinnedApp
            {
                DisplayName = pin.DisplayName,
                ExecutablePath = pin.ExecutablePath,
                AppUserModelId = pin.AppUserModelId,
                Arguments = pin.Arguments
            }).ToArray();
        _pinsByKey = _pins.DistinctBy(DockPinRules.IdentityKey, IdentityComparer).ToFrozenDictionary(
            DockPinRules.IdentityKey,
            IdentityComparer);
        var pins = new List<ExecutablePin>();

        foreach (var pin in _pins)
        {
            // Pins without a path, or whose path or app id is protected, or whose path is a frame
            // host, are left out of both path lookups.
            if (string.IsNullOrWhiteSpace(pin.ExecutablePath) ||
                DockQuitRules.IsProtectedExecutable(pin.ExecutablePath) ||
                DockFileDropRules.IsFrameHostPath(pin.ExecutablePath) ||
                DockQuitRules.IsProtectedAumid(pin.AppUserModelId))
            {
                continue;
            }

            var path = WindowGrouping.NormalizeExecutablePath(pin.ExecutablePath);
            var hasAppId = !string.IsNullOrWhiteSpace(pin.AppUserModelId);
            var key = DockPinRules.IdentityKey(pin);

            // A browser host path is shared by many pins, so a pin on it that has an app id or is
            // a shared browser PWA is left to app id matching instead of path matching.
            if (DockQuitRules.IsBrowserHostExecutable(path) &&
                (hasAppId || DockQuitRules.IsSharedBrowserPwa(new DockItem(key, pin.DisplayName, pin))))
            {
                continue;
            }

            pins.Add(new ExecutablePin(
                key,
                path,
                hasAppId,
                DockQuitRules.ExtractSquirrelStartExecutable(pin)));
        }

        // Pins with a Squirrel start target are kept out of exact matching. They are reached only
        // through the directory walk in MatchExecutable, which checks them with
        // MatchesSquirrelTarget.
        _exactPaths = pins.Where(pin => pin.SquirrelTarget is null).ToLookup(
            pin => pin.Path,
            IdentityComparer);
        _launcherDirectories = pins.ToLookup(
            pin => Path.GetDirectoryName(pin.Path) ?? string.Empty,
            IdentityComparer);
    }

    public IReadOnlySet<string> Match(
        IReadOnlyList<WindowGroup> runningGroups,
        IReadOnlyList<RunningAppProcess> runningProcesses)
    {
        // Composition is rebuilt on each call from the snapshot, so VerifyMatches sees which
        // window groups the dock attaches to each pin.
        var compositionPins = DockItemComposer.Compose(_pins, runningGroups);
        return VerifyMatches(compositionPins, runningGroups, MatchProcesses(runningProcesses));
    }

    public bool HasSamePins(IReadOnlyList<DockPinnedApp> pins)
    {
        var pinCount = 0;
        foreach (var pin in pins)
        {
            // Folder pins are never represented by this matcher snapshot.
            if (DockPinRules.IsPathPin(pin))
            {
                continue;
            }

            // The key lookup ignores case, but path and arguments are compared ordinally, so a
            // change only in letter case still counts as a different pin.
            if (!_pinsByKey.TryGetValue(DockPinRules.IdentityKey(pin), out var existing) ||
                pin.ExecutablePath != existing.ExecutablePath ||
                pin.Arguments != existing.Arguments)
            {
                return false;
            }

            pinCount++;
        }

        // Each non-path pin was found in the snapshot; comparing the count with _pins also catches
        // pins that were removed.
        return pinCount == _pins.Length;
    }

    public IReadOnlySet<DockBackgroundPinMatch> MatchProcesses(IReadOnlyList<RunningAppProcess> runningProcesses)
    {
        ArgumentNullException.ThrowIfNull(runningProcesses);

        if (_pins.Length == 0 || runningProcesses.Count == 0)
        {
            return FrozenSet<DockBackgroundPinMatch>.Empty;
        }

        var matches = new HashSet<DockBackgroundPinMatch>();
        foreach (var process in runningProcesses)
        {
            var (executable, aumid) = process;
            if (DockQuitRules.IsProtectedExecutable(executable) || DockQuitRules.IsProtectedAumid(aumid))
            {
                continue;
            }

            var hasAppId = !string.IsNullOrWhiteSpace(aumid);
            // An app id match wins outright: the pin is looked up by its "aumid:" key and the path
            // steps below are skipped.
            if (hasAppId && _pinsByKey.TryGetValue($"aumid:{aumid!.Trim()}", out var appIdPin))
            {
                matches.Add(new DockBackgroundPinMatch(
                    DockPinRules.IdentityKey(appIdPin),
                    appIdPin.ExecutablePath,
                    appIdPin.Arguments,
                    null)
                {
                    IdentityExecutablePath = string.IsNullOrWhiteSpace(executable)
                        ? null
                        : WindowGrouping.NormalizeExecutablePath(executable)
                });
                continue;
            }

            // A process that carries an app id but runs a browser host executable is not matched
            // by path, because that path would fit every pin on the same browser.
            if (string.IsNullOrWhiteSpace(executable) ||
                (hasAppId && DockQuitRules.IsBrowserHostExecutable(executable)))
            {
                continue;
            }

            var normalized = WindowGrouping.NormalizeExecutablePath(executable);
            // Pins that have an app id may match by path only when the process has none, so a
            // process whose app id matched no pin cannot be claimed through an app id pin's path.
            var matchedKey = MatchExecutable(normalized, allowAppIdFallback: !hasAppId);
            if (matchedKey is not null)
            {
                var pin = _pinsByKey[matchedKey];
                matches.Add(new DockBackgroundPinMatch(
                    matchedKey,
                    pin.ExecutablePath,
                    pin.Arguments,
                    normalized));
            }
        }

        return matches.ToFrozenSet();
    }

    internal static IReadOnlySet<string> VerifyMatches(
        IReadOnlyList<DockItem> items,
        IReadOnlyList<WindowGroup> allGroups,
        IReadOnlySet<DockBackgroundPinMatch> matches)
    {
        if (matches.Count == 0)
        {
            return FrozenSet<string>.Empty;
        }

        // The first pin per key is kept, and each group shown by a pinned item maps to that pin's
        // key.
        var pinsByKey = new Dictionary<string, DockPinnedApp>(IdentityComparer);
        var keysByGroupKey = new Dictionary<string, string>(IdentityComparer);
        foreach (var item in items)
        {
            if (item.Pinned is not { } pin)
            {
                continue;
            }

            var pinKey = DockPinRules.IdentityKey(pin);
            pinsByKey.TryAdd(pinKey, pin);
            if (item.Group is { } group)
            {
                keysByGroupKey.TryAdd(group.Key, pinKey);
            }
        }

        // Maps each normalized window executable to the pin key of the dock item showing its
        // group, or to the raw group key when no pinned item shows it. An executable seen under
        // two different owners is set to null: a.exe in group g1 shown by pin k1 and also in an
        // unpinned group g2 ends up null.
        var executableOwners = new Dictionary<string, string?>(IdentityComparer);
        foreach (var group in allGroups)
        {
            var owner = keysByGroupKey.GetValueOrDefault(group.Key, group.Key);
            foreach (var window in group.Windows)
            {
                if (string.IsNullOrWhiteSpace(window.ExecutablePath))
                {
                    continue;
                }

                var executable = WindowGrouping.NormalizeExecutablePath(window.ExecutablePath);
                if (!executableOwners.TryAdd(executable, owner) && !IdentityComparer.Equals(executableOwners[executable], owner))
                {
                    executableOwners[executable] = null;
                }
            }
        }

        var verified = new HashSet<string>(IdentityComparer);
        foreach (var match in matches)
        {
            // Drops matches whose pin is no longer composed, or whose path or arguments changed
            // since MatchProcesses ran.
            if (!pinsByKey.TryGetValue(match.PinKey, out var pin) ||
                match.PinnedExecutable != pin.ExecutablePath ||
                match.PinnedArguments != pin.Arguments)
            {
                continue;
            }

            // A match is accepted when it has no process path, when no window uses that path, or
            // when the windows using it belong to this pin. A null owner from a conflict never
            // equals a key, so such a match is dropped.
            if (match.ProcessExecutable is not { } executable ||
                !executableOwners.TryGetValue(executable, out var owner) ||
                IdentityComparer.Equals(owner, match.PinKey))
            {
                verified.Add(match.PinKey);
            }
        }

        return verified;
    }

    private string? MatchExecutable(string executable, bool allowAppIdFallback)
    {
        // An exact path hit prefers the first pin without an app id. App id pins on that path
        // count only when fallback is allowed and they all share one key. Finding the path but no
        // usable pin returns null without trying the directory walk.
        if (_exactPaths.Contains(executable))
        {
            var matches = _exactPaths[executable];
            foreach (var match in matches)
            {
                if (!match.HasAppId)
                {
                    return match.Key;
                }
            }

            return allowAppIdFallback ? UniqueKey(matches) : null;
        }

        // Walks from the executable's folder up to the root, so the nearest launcher folder wins.
        // For C:\A\B\c.exe it checks C:\A\B, then C:\A, then C:\, where GetDirectoryName returns
        // null and ends the loop.
        for (var directory = Path.GetDirectoryName(executable);
             !string.IsNullOrEmpty(directory);
             directory = Path.GetDirectoryName(directory))
        {
            if (!_launcherDirectories.Contains(directory))
            {
                continue;
            }

            string? launcherMatch = null;
            foreach (var candidate in _launcherDirectories[directory])
            {
                if (candidate.HasAppId && !allowAppIdFallback)
                {
                    continue;
                }

                var stubMatch = candidate.SquirrelTarget is not null
                    ? DockQuitRules.MatchesSquirrelTarget(directory, candidate.SquirrelTarget, executable)
                    : DockQuitRules.IsSubfolderStubPair(candidate.Path, executable);
                if (!stubMatch)
                {
                    continue;
                }

                // Two different pins matching in the same folder are ambiguous, so the whole
                // lookup gives up rather than trying folders higher up.
                if (launcherMatch is not null && !IdentityComparer.Equals(launcherMatch, candidate.Key))
                {
                    return null;
                }

                launcherMatch = candidate.Key;
            }

            if (launcherMatch is not null)
            {
                return launcherMatch;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the single key shared by all matches, ignoring case, or null when they disagree or
    /// there are none.
    /// </summary>
    private static string? UniqueKey(IEnumerable<ExecutablePin> matches)
    {
        string? key = null;
        foreach (var match in matches)
        {
            if (key is not null && !IdentityComparer.Equals(key, match.Key))
            {
                return null;
            }

            key = match.Key;
        }

        return key;
    }

    /// <summary>
    /// Path is normalized; SquirrelTarget is what ExtractSquirrelStartExecutable returned for the
    /// pin and, when set, keeps the pin out of _exactPaths.
    /// </summary>
    private readonly record struct ExecutablePin(
        string Key,
        string Path,
        bool HasAppId,
        string? SquirrelTarget);
}
