using System.Threading;
using Microsoft.Win32;
using NorroTia.App.Dock;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;

namespace NorroTia.App.Services;

/// <summary>
/// Display-layout bookkeeping for widget windows. While monitors are being added, removed or
/// rescaled, Windows moves windows on its own for a moment; <see cref="IsLayoutTransitioning"/>
/// tells callers to leave such moves out of saved placements. Callers that place a window
/// themselves right after showing it open a <see cref="DeferShowRecovery"/> scope so the window's
/// own on-show screen recovery stays out of the way.
/// </summary>
internal static class WindowScreenRecovery
{
    private const long SettleMilliseconds = 2000;
    private static readonly object Gate = new();
    private static string? _knownLayout;
    private static long _transitionUntil;
    private static int _deferDepth;

    static WindowScreenRecovery()
    {
        SystemEvents.DisplaySettingsChanging += OnDisplaySettingsEvent;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsEvent;
    }

    /// <summary>
    /// The part of a monitor a widget window may occupy once the top bar and the dock have taken
    /// their edges, in physical pixels. Set by the app; null leaves the working area as it is.
    /// </summary>
    internal static Func<MonitorSnapshot, PixelRect>? ReservedEdgeTarget { get; set; }

    /// <summary>True inside a <see cref="DeferShowRecovery"/> scope; a window shown then is placed by the caller.</summary>
    internal static bool IsShowRecoveryDeferred => Volatile.Read(ref _deferDepth) > 0;

    /// <summary>The key of the monitor arrangement as it is now (bounds and DPI of every monitor).</summary>
    internal static string CurrentLayout() =>
        DisplayLayoutRules.Key(MonitorCatalog.GetAll().Select(monitor => (monitor.Bounds, monitor.Dpi)));

    internal static bool IsLayoutTransitioning()
    {
        NotifyLayoutChangedIfNeeded();
        return Environment.TickCount64 < Interlocked.Read(ref _transitionUntil);
    }

    /// <summary>Starts a settle period when the monitor arrangement differs from the last one seen.</summary>
    internal static void NotifyLayoutChangedIfNeeded()
    {
        string layout = CurrentLayout();
        lock (Gate)
        {
            if (_knownLayout is not null && !string.Equals(_knownLayout, layout, StringComparison.Ordinal))
                BeginTransition();
            _knownLayout = layout;
        }
    }

    /// <summary>
    /// After monitors were added or removed, the windows come back as their first show places
    /// them: to the bounds remembered for the new layout, those left outside every work area
    /// gathered onto the nearest one (<see cref="DisplayArrivalRules.Gather"/>), then kept clear of
    /// the top bar and the dock.
    /// </summary>
    internal static void RecallAfterLayoutChange(IReadOnlyList<WidgetWindowBase> windows)
    {
        var monitors = MonitorCatalog.GetAll();
        var layout = CurrentLayout();
        var recalled = windows
            .Select(window => (Window: window, Bounds: window.RecalledPixelBounds(layout)))
            .Where(entry => entry.Bounds is { HasArea: true })
            .ToList();
        if (monitors.Count == 0 || recalled.Count == 0)
            return;
        var fallback = (monitors.FirstOrDefault(monitor => monitor.IsPrimary) ?? monitors[0]).WorkingArea;
        var placed = DisplayArrivalRules.Gather(
            [.. recalled.Select(entry => entry.Bounds!.Value)], [.. monitors.Select(monitor => monitor.WorkingArea)], fallback);
        for (var index = 0; index < recalled.Count; index++)
        {
            recalled[index].Window.MoveToPixelBounds(placed[index], layout);
            recalled[index].Window.ApplyReservedEdges(ReservedEdgeTarget, layout);
        }
    }

    /// <summary>Scopes nest; recovery resumes when the outermost one is disposed.</summary>
    internal static IDisposable DeferShowRecovery()
    {
        Interlocked.Increment(ref _deferDepth);
        return new DeferScope();
    }

    private static void OnDisplaySettingsEvent(object? sender, EventArgs e) => BeginTransition();

    private static void BeginTransition() =>
        Interlocked.Exchange(ref _transitionUntil, Environment.TickCount64 + SettleMilliseconds);

    private sealed class DeferScope : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _deferDepth);
        }
    }
}
