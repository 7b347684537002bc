/*
 * Caches the dock's costly lookups so UI callers get a shared, cached or in-flight result instead
 * of repeating the work: window snapshots, background pin matches, tray executables and per-item
 * visuals. CaptureAsync and ResolveVisualAsync share _gate and hand back shared tasks.
 * GetBackgroundPins returns the last match set at once and may start a background refresh, which
 * raises BackgroundPinsChanged when results move so callers can ask again. Visual extraction runs
 * one at a time behind a semaphore, and RetainVisuals drops cache entries for keys no longer in
 * use. Constructor hooks replace process capture, the scan clock and visual resolution.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using Drawing = System.Drawing;

namespace NorroTia.App.Dock;

internal sealed class DockRuntime
{
    private readonly WindowCatalog _catalog = new();
    private readonly object _gate = new();
    private readonly Func<IReadOnlyList<RunningAppProcess>> _captureProcesses;
    private readonly Func<long> _backgroundTick;
    private readonly Func<DockItem, DockAppVisual> _resolveVisual;
    /// <summary>
    /// Shared capture task, handed to every caller until it is replaced; _snapshotTick holds the
    /// Environment.TickCount64 value at which it started.
    /// </summary>
    private Task<IReadOnlyList<TrackedWindow>>? _snapshot;
    private long _snapshotTick;

    private readonly Dictionary<string, (DockVisualPinState State, Task<DockAppVisual> Visual)> _visuals =
        new(StringComparer.OrdinalIgnoreCase);
    private DockBackgroundPinMatcher? _backgroundMatcher;
    /// <summary>
    /// Matcher that was current when its scan finished; while it differs from _backgroundMatcher,
    /// the current pins have not been matched yet.
    /// </summary>
    private DockBackgroundPinMatcher? _matchedBy;
    private IReadOnlySet<DockBackgroundPinMatch> _backgroundMatches = FrozenSet<DockBackgroundPinMatch>.Empty;
    private IReadOnlySet<string> _runningTrayExecutables = FrozenSet<string>.Empty;
    /// <summary>
    /// Processes from the last scan, kept so changed pins can be rematched without a new capture.
    /// </summary>
    private IReadOnlyList<RunningAppProcess>? _backgroundProcesses;
    /// <summary>
    /// Clock value at or after which a fresh process capture is due; it starts at zero, so the
    /// first call scans.
    /// </summary>
    private long _nextBackgroundScan;
    private bool _backgroundScanRunning;
    private readonly SemaphoreSlim _visualExtraction = new(1, 1);
    internal DockToggleCooldown ToggleCooldown { get; } = new(() => Environment.TickCount64);

    /// <summary>
    /// Launch barrier kept apart from show/hide: the host that handled a
    /// terminal toggle does not reveal the pin, so its own cooldown stays idle.
    /// This one follows the pin, whichever surface handled the click.
    /// </summary>
    internal DockLaunchCooldown LaunchCooldown { get; } = new(() => Environment.TickCount64);

    /// <summary>
    /// Executables that currently own an allowlisted tray/minimized window.
    /// A pinned shortcut is electron-builder's stub installer here (Feishu),
    /// so a launch resolves to a process that exits at once and the running
    /// UI the pin targets stays unbound — this is what keeps its wake button.
    /// Lags the pin refresh by one scan, like <see cref="GetBackgroundPins"/>.
    /// </summary>
    internal IReadOnlyCollection<string> RunningTrayExecutables => _runningTrayExecutables;

    internal DockRuntime(
        Func<IReadOnlyList<RunningAppProcess>>? captureProcesses = null,
        Func<long>? backgroundTick = null,
        Func<DockItem, DockAppVisual>? resolveVisual = null)
    {
        _captureProcesses = captureProcesses ?? WindowCatalog.CaptureRunningProcesses;
        _backgroundTick = backgroundTick ?? (() => Environment.TickCount64);
        _resolveVisual = resolveVisual ?? DockAppResolver.Resolve;
    }

    internal event Action? BackgroundPinsChanged;

    internal Task<IReadOnlyList<TrackedWindow>> CaptureAsync()
    {
        lock (_gate)
        {
            // A capture still running is always shared. A new one starts only when none exists, or
            // when the last one failed or was canceled, or began 25 ticks or more ago; started at
            // 1000, a call at 1020 reuses it and a call at 1025 replaces it.
            if (_snapshot is null || _snapshot.IsCompleted && (!_snapshot.IsCompletedSuccessfully ||
                    Environment.TickCount64 - _snapshotTick >= 25))
            {
                _snapshotTick = Environment.TickCount64;
                _snapshot = Task.Run(_catalog.Capture);
            }

            return _snapshot;
        }
    }

    internal IReadOnlySet<DockBackgroundPinMatch> GetBackgroundPins(IReadOnlyList<DockPinnedApp> pins)
    {
        // The matcher is rebuilt only when the pin list differs, so a new reference here marks new
        // pins for the check below.
        if (_backgroundMatcher is null || !_backgroundMatcher.HasSamePins(pins))
            _backgroundMatcher = new(pins);

        var due = _backgroundTick() >= _nextBackgroundScan;
        // Only one scan runs at a time. If no capture is due but the pins changed since the last
        // match, the rescan reuses the cached processes instead of capturing.
        if (!_backgroundScanRunning &&
            (due || _backgroundProcesses is not null && !ReferenceEquals(_backgroundMatcher, _matchedBy)))
        {
            _backgroundScanRunning = true;
            _ = RefreshBackgroundPinsAsync(_backgroundMatcher, due ? null : _backgroundProcesses);
        }

        // Returns the previous set; the refreshed set arrives later through BackgroundPinsChanged.
        return _backgroundMatches;
    }

    private async Task RefreshBackgroundPinsAsync(
        DockBackgroundPinMatcher matcher,
        IReadOnlyList<RunningAppProcess>? cachedProcesses)
    {
        var changed = false;
        try
        {
            (_backgroundProcesses, var matches, var runningTray) = await Task.Run(() =>
            {
                // The tray set is only derived from a fresh capture; with cached processes it
                // stays null and the current set is kept.
                var processes = cachedProcesses ?? _captureProcesses();
                // 进程扫描已经在本后台线程里，这里顺手复用它派生“仍驻留的后台 App”
                // 集合，让输入线程的启动守卫每次只做一次 HashSet.Contains。扫描失败
                // 一律保留上一份集合，绝不把后台 App 误当成已经消失。
                var runningTray = cachedProcesses is null
                    ? processes.Select(process => process.ExecutablePath)
                        .OfType<string>()
                        .Where(TrayAppRevealRules.PreventsRelaunchWhenRunning)
                        .ToFrozenSet(StringComparer.OrdinalIgnoreCase)
                    : null;
                return (processes, matcher.MatchProcesses(processes), runningTray);
            });
            if (runningTray is not null && !_runningTrayExecutables.SetEquals(runningTray))
            {
                _runningTrayExecutables = runningTray;
                changed = true;
            }
            // Matches from a matcher that was replaced during the scan are discarded.
            if (ReferenceEquals(matcher, _backgroundMatcher) && !_backgroundMatches.SetEquals(matches))
            {
                _backgroundMatches = matches;
                changed = true;
            }
        }
        catch (Exception)
        {
            // Keep the last successful menu data; the next scan can replace it.
        }
        finally
        {
            _backgroundScanRunning = false;
            // A stale scan's change list must not mark a settled current matcher ready.
            if (ReferenceEquals(matcher, _backgroundMatcher)) _matchedBy = matcher;
            // Only fresh captures push the next scan 2000 ticks out, so a rematch after a pin
            // change does not delay the periodic scan.
            if (cachedProcesses is null)
                _nextBackgroundScan = _backgroundTick() + 2000;
        }

        // Also fires when the matcher was replaced mid-scan, so the caller asks again and
        // GetBackgroundPins starts a rematch for the new pins.
        if (changed || !ReferenceEquals(matcher, _backgroundMatcher)) BackgroundPinsChanged?.Invoke();
    }

    internal Task<DockAppVisual> ResolveVisualAsync(DockItem item)
    {
        var state = DockVisualPinState.Of(item);
        lock (_gate)
        {
            // A pending or successful task is shared only while the pin state still matches; a
            // faulted or canceled one is retried.
            if (_visuals.TryGetValue(item.Key, out var cached) &&
                cached.State == state &&
                !cached.Visual.IsFaulted && !cached.Visual.IsCanceled)
                return cached.Visual;

            // The item carries a pin snapshot built from the same state stored as the cache key,
            // so the cached visual matches that state.
            var resolved = ExtractVisualAsync(item with { Pinned = state.CreatePinSnapshot() });
            _visuals[item.Key] = (state, resolved);
            return resolved;
        }
    }

    private async Task<DockAppVisual> ExtractVisualAsync(DockItem item)
    {
        // Single-slot semaphore: extractions run one at a time and later callers wait their turn.
        await _visualExtraction.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() => _resolveVisual(item)).ConfigureAwait(false);
        }
        finally
        {
            _visualExtraction.Release();
        }
    }

    internal void RetainVisuals(IEnumerable<string> keys)
    {
        // Case-insensitive to agree with the comparer of _visuals.
        var active = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            // Keys are copied with ToArray first because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (var key in _visuals.Keys.Where(key => !active.Contains(key)).ToArray())
                _visuals.Remove(key);
        }
    }
}
