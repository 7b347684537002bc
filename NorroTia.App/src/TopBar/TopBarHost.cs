/*
 * Keeps one top bar window per targeted monitor and rebuilds that set in Apply whenever
 * suppression, display settings or a window's environment changes. Apply closes windows whose
 * monitor is no longer wanted, updates or opens the rest, and makes one window the global event
 * owner. Each window is wired to relay search, system facts, input method and shell events to its
 * siblings, while the host fans refresh calls out to every window. The delegate properties should
 * be set before Apply runs, since Open copies their current values into each new window. Dispose
 * unhooks display events, closes every window and waits for any tray overflow close.
 */
namespace NorroTia.App.TopBar;

using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using Microsoft.Win32;
using System.Windows.Threading;

internal sealed class TopBarHost : IDisposable
{
    private readonly TopBarState _state;
    private readonly DesktopStyleState _style;
    private readonly ITopBarEnvironment _environment;
    private readonly IPerformanceSamplingService _sampler;
    private readonly Action<string> _notify;
    /// <summary>
    /// Keyed case-insensitively by monitor key, the same comparer Apply uses for its desired set,
    /// so keys differing only in case map to one window.
    /// </summary>
    private readonly Dictionary<string, TopBarWindow> _windows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Captured on the constructing thread so OnDisplaySettingsChanged can marshal Apply back onto
    /// that dispatcher.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    // Windows 11 only: opens Explorer's hidden-icons overflow for the bars' tray panels.
    private readonly TrayOverflowController? _trayOverflow = TrayOverflowController.IsSupported
        ? new TrayOverflowController(log: StartupLog.Write) : null;
    /// <summary>
    /// The window that owns global events and search; it is one of the values in _windows, or null
    /// when none is open.
    /// </summary>
    private TopBarWindow? _window;
    /// <summary>
    /// Re-entrancy guard: Apply returns at once while this is set, for example when a window raises
    /// EnvironmentChanged during Apply, and the Closed handler then skips its own
    /// AvailabilityChanged.
    /// </summary>
    private bool _applying;
    private bool _disposed;
    /// <summary>
    /// Last desktop state, replayed at the end of Apply so newly opened windows match the existing
    /// ones.
    /// </summary>
    private bool _desktopShown;
    private bool _desktopTopmost;
    private bool _suppressed;

    internal TopBarHost(
        TopBarState state,
        DesktopStyleState style,
        ITopBarEnvironment environment,
        IPerformanceSamplingService sampler,
        Action<string> notify)
    {
        _state = state;
        _style = style;
        _environment = environment;
        _sampler = sampler;
        _notify = notify;
        // A static event, so Dispose must unsubscribe or the host stays reachable and keeps
        // reacting to display changes.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
    }

    internal event Action? ShellRecovered;
    internal event Action? AvailabilityChanged;
    internal event Action? ExplorerNotified;

    /// <summary>
    /// Open copies these delegate values into each window at creation, so assigning one later does
    /// not reach windows that already exist.
    /// </summary>
    internal Func<IReadOnlyDictionary<string, NorroTia.Core.Models.ScreenSurfacePreferences>>? ReadScreenPreferences { get; set; }
    internal Func<MonitorSnapshot, int?>? ResolveBottomDockTop { get; set; }
    internal Func<Task<LauncherPanelSnapshot>>? ReadLauncherSnapshot { get; set; }
    internal Action<LauncherPanelEntry>? OpenLauncherEntry { get; set; }
    internal Func<bool>? IsEverythingEnabled { get; set; }
    internal Func<IEnumerable<TodoWidgetState>>? ReadTodoWidgets { get; set; }
    internal Func<CancellationToken, Task<NorroTia.Core.TopBar.WeatherSnapshot>>? ReadWeather { get; set; }
    internal Func<IReadOnlySet<uint>>? ReadAttentionProcessIds { get; set; }

    internal void RefreshPeripheralBattery()
    {
        // Iterates a snapshot because a window call may close that window, and its Closed handler
        // would then remove it from _windows during enumeration.
        foreach (var window in _windows.Values.ToArray())
            window.RenderPeripheralModule();
    }
    internal bool HasWindow => _windows.Count > 0;

    internal bool TryOpenTrayForApplication(nint monitorHandle, IReadOnlySet<uint>? focusedProcessIds = null)
    {
        var windows = _windows.Values.ToArray();
        var preferred = windows.FirstOrDefault(window => window.ActiveMonitorHandle == monitorHandle);
        // The window on the given monitor is tried first; if it is missing or fails, every other
        // window is tried in turn, and Any stops at the first success.
        return (preferred?.TryOpenTrayForApplication(focusedProcessIds) ?? false)
            || windows.Any(window => !ReferenceEquals(window, preferred) && window.TryOpenTrayForApplication(focusedProcessIds));
    }

    internal nint ResolveTrayPanelForeground(nint current)
    {
        foreach (var window in _windows.Values)
        {
            var resolved = window.ResolveTrayPanelForeground(current);
            // The first window whose answer differs from the input wins; if none changes it, the
            // handle comes back unchanged.
            if (resolved != current)
                return resolved;
        }
        return current;
    }

    internal bool IsRunningOnMonitor(string monitorKey) => _windows.ContainsKey(monitorKey);
    internal bool IsVisibleOnMonitor(string monitorKey) => _windows.TryGetValue(monitorKey, out var window)
        && window.ActiveDesktopHandles().Any();

    internal void RefreshTodoSummary()
    {
        foreach (var window in _windows.Values.ToArray())
            window.RefreshTodoSummary();
    }

    internal void RefreshWeather()
    {
        foreach (var window in _windows.Values.ToArray())
            window.RefreshWeather();
    }

    internal void RefreshClock()
    {
        foreach (var window in _windows.Values.ToArray())
            window.RefreshClock();
    }

    internal void RefreshAppearance()
    {
        foreach (var window in _windows.Values.ToArray())
            window.RefreshAppearance();
    }

    internal IEnumerable<nint> ActiveDesktopHandles() => _windows.Values
        .SelectMany(window => window.ActiveDesktopHandles()).ToArray();

    internal int? GetReservedBottomForMonitor(MonitorSnapshot monitor)
    {
        // Max over nullable ints returns null when nothing is left, so with no window reserving
        // space the result is null; reservations 40 and null give 40.
        return _windows.Values
            .Select(window => window.GetReservedBottomForMonitor(monitor))
            .Where(bottom => bottom.HasValue)
            .Max();
    }

    internal void SetDesktopShown(bool shown, nint cardSlot, bool topmost)
    {
        _desktopShown = shown;
        _desktopTopmost = topmost;
        foreach (var window in _windows.Values.ToArray())
            window.SetDesktopShown(shown, cardSlot, topmost);
    }

    internal bool IsSuppressed { get => _suppressed; }

    internal void SetSuppressed(bool suppressed)
    {
        // Repeating the current value is a no-op, so Apply runs only on a real change.
        if (_suppressed == suppressed) return;
        _suppressed = suppressed;
        Apply();
    }

    internal void Apply()
    {
        if (_disposed || _applying) return;
        // Suppression closes every window and still raises AvailabilityChanged, without setting
        // _applying.
        if (_suppressed) { Close(); AvailabilityChanged?.Invoke(); return; }
        _applying = true;
        try
        {
            var targets = SurfaceMonitorTargetResolver.ResolveTargets(
                _state.MonitorKey,
                _state.IsEnabled,
                ReadScreenPreferences?.Invoke(),
                preferences => preferences.TopBarEnableMode)
                // A screen whose bar is Hidden gets none.
                .Where(target => target.Preferences?.TopBarVisibilityMode != TopBarVisibilityMode.Hidden)
                .ToArray();
            var desired = targets.Select(target => target.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Keys are snapshotted with ToArray so entries can be removed while iterating.
            foreach (var key in _windows.Keys.Where(key => !desired.Contains(key)).ToArray())
            {
                var window = _windows[key];
                _windows.Remove(key);
                window.Close();
            }
            foreach (var target in targets)
            {
                // Failures are handled per target: only the failing monitor loses its window, and
                // the remaining targets still open.
                try
                {
                    if (_windows.TryGetValue(target.Key, out var window))
                        window.ApplyScreenTarget(target);
                    else
                        Open(target);
                }
                catch (Exception)
                {
                    if (_windows.Remove(target.Key, out var failed)) failed.Close();
                    _notify("顶部信息条未能打开，已恢复屏幕工作区。");
                }
            }
            var baseline = SurfaceMonitorTargetResolver.Resolve(_state.MonitorKey);
            var active = targets.Where(target => _windows.ContainsKey(target.Key)).ToArray();
            // Picks the first active target, in target order, that is primary or matches the
            // baseline monitor; otherwise the lowest key alphabetically. With active targets A
            // (baseline handle) then B (primary), A is picked.
            var primaryKey = active.FirstOrDefault(target =>
                    target.Monitor.IsPrimary
                    || target.Monitor.MonitorHandle == baseline?.MonitorHandle)?.Key
                ?? active.FirstOrDefault(target => target.Monitor.IsPrimary)?.Key
                ?? active.OrderBy(target => target.Key, StringComparer.OrdinalIgnoreCase).FirstOrDefault()?.Key;
            var next = primaryKey is null ? null : _windows.GetValueOrDefault(primaryKey);
            // Ownership changes only when the chosen window differs. The old owner releases events
            // and closes its search popup before the new one takes over, so only one window holds
            // global events.
            if (!ReferenceEquals(_window, next))
            {
                _window?.SetGlobalEventOwner(false);
                _window?.CloseSearchPopup();
                _window = next;
                _window?.SetGlobalEventOwner(true);
            }
            // Reapplies the stored desktop state, using the topmost or top z-order slot to match
            // the stored flag.
            if (_desktopShown)
                SetDesktopShown(true,
                    _desktopTopmost ? NorroTia.App.Interop.DockNativeMethods.HwndTopmost
                                    : NorroTia.App.Interop.DockNativeMethods.HwndTop,
                    _desktopTopmost);
        }
        catch (Exception)
        {
            // A failure outside the per-target handling closes every window and notifies.
            Close();
            _notify("顶部信息条未能打开，已恢复屏幕工作区。");
        }
        finally
        {
            _applying = false;
            // Battery sampling stops whenever no windows remain, and AvailabilityChanged fires
            // after every Apply that got past the guards, even on failure.
            if (_windows.Count == 0) _environment.StopPeripheralBattery();
            AvailabilityChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only the owner window is probed; the result is false when there is none.
    /// </summary>
    internal bool ProbeSearchHotkey(string text) => _window?.ProbeSearchHotkey(text) ?? false;

    public void Dispose()
    {
        if (_disposed) return; _disposed = true;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        Close();
        if (_trayOverflow is { } overflow)
        {
            // An overflow this host opened is closed before the controller goes. At exit nothing
            // posted runs any more, so the dispatcher is pumped here while the close still waits.
            var closing = overflow.CloseAsync();
            // A close that has already finished needs no nested frame.
            if (!closing.IsCompleted)
            {
                var frame = new DispatcherFrame();
                // The continuation runs on the thread pool so it can end the frame without needing
                // this dispatcher, while PushFrame runs a nested loop until Continue is false.
                closing.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
                Dispatcher.PushFrame(frame);
            }
        }
        _trayOverflow?.Dispose();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs args)
        => _dispatcher.BeginInvoke(Apply, DispatcherPriority.Background);

    private void Open(SurfaceMonitorSelection target)
    {
        // Every window is created with isPrimary false; ownership is assigned afterward by Apply
        // through SetGlobalEventOwner.
        var window = new TopBarWindow(_state, _style, _environment, _sampler, isPrimary: false, target, activateWindow: false)
        {
            ResolveBottomDockTop = ResolveBottomDockTop,
            ReadLauncherSnapshot = ReadLauncherSnapshot,
            OpenLauncherEntry = OpenLauncherEntry,
            IsEverythingEnabled = IsEverythingEnabled,
            ReadTodoWidgets = ReadTodoWidgets,
            ReadWeather = ReadWeather,
            ReadAttentionProcessIds = ReadAttentionProcessIds,
            ResolveForeground = ResolveTrayPanelForeground,
            TrayOverflow = _trayOverflow
        };
        // Closes the search popups of sibling windows so only one popup is open across all
        // monitors.
        window.SearchRequested = () =>
        {
            foreach (var other in _windows.Values)
                if (!ReferenceEquals(other, window)) other.CloseSearchPopup();
            window.TriggerOwnedSearch();
        };
        // Relays the facts to sibling windows only; the sender is excluded so it does not receive
        // its own update.
        window.SystemFactsChanged += facts =>
        {
            foreach (var other in _windows.Values.ToArray())
                if (!ReferenceEquals(other, window)) other.ApplySharedSystemFacts(facts);
        };
        window.InputMethodChanged += () =>
        {
            foreach (var other in _windows.Values.ToArray())
                if (!ReferenceEquals(other, window)) other.RefreshInputMethod();
        };
        window.ShellEventReceived += (shellEvent, handle) =>
        {
            foreach (var other in _windows.Values.ToArray())
                if (!ReferenceEquals(other, window)) other.HandleShellEvent(shellEvent, handle);
        };
        // A window's environment change rebuilds all windows; the _applying guard stops this from
        // nesting inside a running Apply.
        window.EnvironmentChanged += Apply;
        window.ShellRecovered += () => ShellRecovered?.Invoke();
        window.ExplorerNotified += () => ExplorerNotified?.Invoke();
        window.Closed += (_, _) =>
        {
            // Removes the entry only while the key still maps to this window, so a late Closed
            // event from an old window cannot remove its replacement.
            if (_windows.TryGetValue(target.Key, out var current) && ReferenceEquals(current, window))
            {
                _windows.Remove(target.Key);
                if (!_applying) AvailabilityChanged?.Invoke();
            }
        };
        // Registered before Show so anything raised during Show already finds this window in the
        // map.
        _windows[target.Key] = window;
        window.Show();
    }

    private void Close()
    {
        var opened = _windows.Values.ToArray();
        // The map is cleared before closing, so each Closed handler finds no matching entry and
        // raises no AvailabilityChanged of its own.
        _windows.Clear();
        _window = null;
        _environment.StopPeripheralBattery();
        foreach (var window in opened) window.Close();
    }
}
