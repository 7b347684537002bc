/*
 * Chooses which connected monitors a screen surface should appear on, and attaches each monitor's
 * stored preferences. Without overrides or a supplied monitor list, ResolveTargets falls back to
 * Resolve for a single monitor. Otherwise it maps the connected monitors to SurfaceMonitorTarget
 * values. It lets SurfaceMonitorTargetRules pick the default index and decide enablement, then
 * emits at most one selection per key.
 */
using NorroTia.Core.Models;

namespace NorroTia.App.Dock;

internal sealed record SurfaceMonitorSelection(
    string Key,
    MonitorSnapshot Monitor,
    ScreenSurfacePreferences? Preferences,
    bool IsPersistentIdentity = false);

internal static class SurfaceMonitorTargetResolver
{
    internal static IReadOnlyList<SurfaceMonitorSelection> ResolveTargets(
        string monitorKey,
        bool defaultEnabled,
        IReadOnlyDictionary<string, ScreenSurfacePreferences>? overrides,
        Func<ScreenSurfacePreferences, ScreenSurfaceEnableMode> enableMode,
        IReadOnlyList<ResolvedMonitor>? connected = null)
    {
        // In this path only the single default monitor can be chosen, and the selection's key is
        // its DeviceName rather than a MonitorKey.
        if (overrides is null && connected is null)
        {
            if (!defaultEnabled || Resolve(monitorKey) is not { } monitor)
            {
                return Array.Empty<SurfaceMonitorSelection>();
            }

            return new[]
            {
                new SurfaceMonitorSelection(monitor.DeviceName, monitor, null),
            };
        }

        var monitors = connected ?? MonitorIdentityResolver.ResolveConnected();
        var targets = monitors
            .Select(monitor => new SurfaceMonitorTarget(
                monitor.MonitorKey,
                monitor.IsPrimary,
                monitor.IsPersistentIdentity))
            .ToArray();
        var defaultIndex = SurfaceMonitorTargetRules.ResolveIndex(
            monitorKey,
            targets);
        var selections = new List<SurfaceMonitorSelection>();
        var emittedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The default index comes first, then the primary monitor, then the rest in their original
        // order. Because emittedKeys keeps the first key it sees, this order decides which monitor
        // wins a duplicate key. For example, with monitors [A, B(primary), C] and default index 2,
        // the visiting order is 2, 1, 0.
        foreach (var index in Enumerable.Range(0, monitors.Count)
            .OrderByDescending(index => index == defaultIndex)
            .ThenByDescending(index => monitors[index].IsPrimary))
        {
            var monitor = monitors[index];
            // Overrides are looked up only for monitors with a persistent identity; any other
            // monitor gets null preferences and Default mode.
            ScreenSurfacePreferences? preferences =
                monitor.IsPersistentIdentity
                && overrides is not null
                && overrides.TryGetValue(
                    monitor.MonitorKey,
                    out var monitorPreferences)
                    ? monitorPreferences
                    : null;
            var preferenceMode = preferences is null
                ? ScreenSurfaceEnableMode.Default
                : enableMode(preferences);
            // The key is added only once the monitor is enabled, and keys are compared ignoring
            // case.
            if (SurfaceMonitorTargetRules.IsEnabledOnMonitor(
                    defaultEnabled,
                    index == defaultIndex,
                    preferenceMode)
                && emittedKeys.Add(monitor.MonitorKey))
            {
                selections.Add(new SurfaceMonitorSelection(
                    monitor.MonitorKey,
                    ToSnapshot(monitor),
                    preferences,
                    monitor.IsPersistentIdentity));
            }
        }

        return selections;
    }

    internal static MonitorSnapshot? Resolve(string monitorKey)
    {
        // A primary-following key is resolved through MonitorCatalog and yields null when no
        // monitor is marked primary.
        if (SurfaceMonitorTargetRules.FollowsPrimary(monitorKey))
        {
            return MonitorCatalog.GetAll()
                .FirstOrDefault(monitor => monitor.IsPrimary);
        }

        var connected = MonitorIdentityResolver.ResolveConnected();
        var targets = connected
            .Select(monitor => new SurfaceMonitorTarget(
                monitor.MonitorKey,
                monitor.IsPrimary,
                monitor.IsPersistentIdentity))
            .ToArray();
        var index = SurfaceMonitorTargetRules.ResolveIndex(monitorKey, targets);
        // Null when the rules match no connected monitor.
        return index is int resolvedIndex
            ? ToSnapshot(connected[resolvedIndex])
            : null;
    }

    private static MonitorSnapshot ToSnapshot(ResolvedMonitor target) => new(
        target.MonitorHandle,
        target.DeviceName,
        target.Bounds,
        target.WorkingArea,
        target.IsPrimary,
        target.Dpi);
}
