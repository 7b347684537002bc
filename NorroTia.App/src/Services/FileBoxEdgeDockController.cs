/*
 * Keeps file-box windows docked against monitor edges, handling explicit dock and undock requests,
 * docking on drag release, and an 80 ms background poll that shows or hides each docked box as the
 * cursor moves. Every operation works from a cached monitor snapshot taken from MonitorCatalog,
 * which must be refreshed before monitors are resolved. A per-box DockTracker keyed by State.Id
 * records the resolved monitor, the trigger and expanded rectangles, and hover timing.
 * ApplyHiddenDockedBox and ExpandBox write the tracker, and Tick reads it. SyncTimerState runs the
 * timer only while at least one visible, non-suspended box is docked, so idle layouts cost
 * nothing.
 */
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using CoreEdgeDockMonitor = NorroTia.Core.Models.EdgeDockMonitor;
using DockNativeMethods = NorroTia.App.Interop.DockNativeMethods;

namespace NorroTia.App.Services;

internal sealed class FileBoxEdgeDockController : IDisposable
{
    /// <summary>
    /// Every tick reads the cursor, the left button and the foreground window once, then evaluates
    /// all docked boxes against that single sample.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(80);

    private readonly DesktopPeekController _peek;
    private readonly IReadOnlyList<WidgetWindowBase> _windows;
    private readonly Action _saveState;
    /// <summary>
    /// When this returns a non-blank device name for a box, the box is bound to that monitor. It
    /// may dock only on an outer edge of that monitor, and it is never moved to another monitor
    /// when that one is missing.
    /// </summary>
    private readonly Func<FileBoxWindow, string?>? _getOwnedMonitorDeviceName;
    /// <summary>
    /// Created lazily by GetTracker. Entries are removed on undock, by SuspendUnavailableOwnedEdge,
    /// by PruneStaleTrackers and on Dispose.
    /// </summary>
    private readonly Dictionary<Guid, DockTracker> _trackers = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// These four cached values are replaced together by RefreshMonitorCache. The three arrays
    /// share one index per monitor.
    /// </summary>
    private EdgeDockMonitorEntry[] _cachedEntries = Array.Empty<EdgeDockMonitorEntry>();
    private CoreEdgeDockMonitor[] _cachedMonitors = Array.Empty<CoreEdgeDockMonitor>();
    private PixelRect[] _cachedBounds = Array.Empty<PixelRect>();
    private string _cachedLayoutKey = string.Empty;
    private bool _disposed;

    internal FileBoxEdgeDockController(
        DesktopPeekController peek,
         IReadOnlyList<WidgetWindowBase> windows,
        Action saveState,
        Func<FileBoxWindow, string?>? getOwnedMonitorDeviceName = null)
    {
        _peek = peek;
        _windows = windows;
        _saveState = saveState;
        _getOwnedMonitorDeviceName = getOwnedMonitorDeviceName;
        // This DispatcherTimer constructor starts the timer, so it is stopped at once.
        // SyncTimerState decides when it runs. Tick executes on the dispatcher of the constructing
        // thread.
        _timer = new DispatcherTimer(
            PollInterval,
            DispatcherPriority.Background,
            (_, _) => Tick(),
            Dispatcher.CurrentDispatcher);
        _timer.Stop();
    }

    /// <summary>
    /// Drives SyncTimerState and Tick's self-stop. Suspended or hidden docked boxes do not keep the
    /// timer alive.
    /// </summary>
    internal bool HasDockedBoxes
    {
        get
        {
            for (var idx = 0; idx < _windows.Count; idx++)
            {
                if (_windows[idx] is FileBoxWindow box &&
                    box.IsEdgeDocked &&
                    !box.IsEdgeDockSuspended &&
                    box.IsVisible)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Delegates to ApplyAll, which re-reads the monitor catalog and re-lays out every visible
    /// docked box.
    /// </summary>
    internal void InvalidateMonitors()
    {
        if (_disposed)
        {
            return;
        }

        ApplyAll();
    }

    internal bool ToggleEdgeDock(FileBoxWindow box, bool enable)
    {
        return ToggleEdgeDock(box, enable, explicitSide: null, explicitEntry: null);
    }

    /// <summary>
    /// Monitor choice runs in this order: the owned device, else the monitor with the largest
    /// overlap, else the one under the cursor, else the centre or primary fallback, else the first
    /// cached entry. The detected side and entry are passed on explicitly, so ToggleEdgeDock skips
    /// its own side choice.
    /// </summary>
    internal bool TryDockOnDragRelease(FileBoxWindow box, int cursorX, int cursorY)
    {
        if (_disposed || box.IsEdgeDocked || box.State.IsLocked || !box.IsVisible)
        {
            return false;
        }

        RefreshMonitorCache();
        if (_cachedEntries.Length == 0)
        {
            return false;
        }

        var boxRect = ReadWindowRect(box);
        var ownedDevice = _getOwnedMonitorDeviceName?.Invoke(box);
        // For an owned box whose device is not in the cache, entry is null and the drop is refused
        // rather than redirected.
        EdgeDockMonitorEntry? entry = string.IsNullOrWhiteSpace(ownedDevice)
            ? FindMonitorEntryForDragRelease(boxRect, cursorX, cursorY) ?? _cachedEntries[0]
            : FindMonitorEntryByDevice(ownedDevice!);
        if (entry is not { } target)
        {
            return false;
        }

        // A null side means the release point did not qualify for docking, and the box stays free.
        var side = FileBoxEdgeDockRules.TryDetectDragDockSide(
            cursorX, boxRect, target.Monitor.Bounds, target.Monitor.Dpi, _cachedBounds);
        if (side is null)
        {
            return false;
        }

        return ToggleEdgeDock(box, enable: true, explicitSide: side, explicitEntry: target);
    }

    /// <summary>
    /// The undock path clears the three dock fields, restores free bounds and saves. The dock path
    /// picks a monitor and side, stores the offset in DIPs, and hides the box to a tab. Both paths
    /// end with notify, timer sync and save, in that order.
    /// </summary>
    private bool ToggleEdgeDock(
        FileBoxWindow box,
        bool enable,
        FileBoxEdgeDockSide? explicitSide,
        EdgeDockMonitorEntry? explicitEntry)
    {
        if (_disposed)
        {
            return false;
        }

        RefreshMonitorCache();
        if (!enable)
        {
            // These values are read before the fields are nulled, because the restore-bounds
            // computation needs the previous device and offset.
            var wasExpanded = box.IsEdgeDockExpanded;
            var savedDevice = box.State.EdgeDockMonitorDeviceName;
            var savedOffset = box.State.EdgeDockOffsetDip;
            box.State.EdgeDockSide = null;
            box.State.EdgeDockOffsetDip = null;
            box.State.EdgeDockMonitorDeviceName = null;
            // Removing the tracker now keeps Tick and ApplyAll from acting on stale hover state
            // for this box.
            _trackers.Remove(box.State.Id);
            var freeBounds = ComputeFreeRestoreBoundsForBox(box, savedDevice, savedOffset);
            box.ExitEdgeDockedVisual(freeBounds);
            // Only an expanded box was raised by ExpandBox through RaiseSingleBoxTemporarily, so
            // only that case is handed back to the peek controller.
            if (wasExpanded)
            {
                _peek.ReturnSingleBox(box);
            }

            box.NotifyEdgeDockStateChanged();
            SyncTimerState();
            _saveState();
            return true;
        }

        if (_cachedEntries.Length == 0)
        {
            return false;
        }

        var rect = ReadWindowRect(box);
        var ownedDeviceName = _getOwnedMonitorDeviceName?.Invoke(box);
        var isOwned = !string.IsNullOrWhiteSpace(ownedDeviceName);

        EdgeDockMonitorEntry? targetEntry;
        if (!isOwned)
        {
            // The explicit entry from a drag release is honoured only for boxes that are not
            // owned. Owned boxes always use their own device.
            targetEntry = explicitEntry ?? FindMonitorEntryForRect(rect) ?? _cachedEntries[0];
        }
        else
        {
            targetEntry = FindMonitorEntryByDevice(ownedDeviceName!);
        }

        if (targetEntry is not { } entry)
        {
            return false;
        }

        var selectedSide = explicitSide
            ?? FileBoxEdgeDockRules.ChooseDockSide(rect, entry.Monitor.Bounds, _cachedBounds);
        // An owned box needs a side, and that side must be an outer edge of its monitor given all
        // cached bounds. Docking between two adjacent monitors is refused.
        if (isOwned
            && (selectedSide is not { } ownedSide
                || !FileBoxEdgeDockRules.IsOuterEdge(entry.Monitor.Bounds, ownedSide, _cachedBounds)))
        {
            return false;
        }

        FileBoxEdgeDockSide side;
        EdgeDockMonitorEntry chosen;
        // This else branch is reached only for boxes that are not owned, because an owned box with
        // no side has already returned false.
        if (selectedSide is { } explicitOrChosenSide)
        {
            side = explicitOrChosenSide;
            chosen = entry;
        }
        else
        {
            // The fallback picks whichever outer edge of the whole desktop is nearer the box
            // centre. Ties go to Left. For monitors at x 0–1920 and 1920–3840 and a box centred at
            // x 1000, the distances are 1000 and 2840, so the side is Left.
            var boxCenterX = (rect.Left + rect.Right) / 2d;
            var overallLeft = _cachedMonitors[0].Bounds.Left;
            var overallRight = _cachedMonitors[0].Bounds.Right;
            for (var idx = 1; idx < _cachedMonitors.Length; idx++)
            {
                if (_cachedMonitors[idx].Bounds.Left < overallLeft)
                {
                    overallLeft = _cachedMonitors[idx].Bounds.Left;
                }

                if (_cachedMonitors[idx].Bounds.Right > overallRight)
                {
                    overallRight = _cachedMonitors[idx].Bounds.Right;
                }
            }

            side = Math.Abs(boxCenterX - overallLeft) <= Math.Abs(overallRight - boxCenterX)
                ? FileBoxEdgeDockSide.Left
                : FileBoxEdgeDockSide.Right;

            // With no preferred device, ResolveMonitor picks the monitor for that side. The chosen
            // monitor can therefore differ from the entry found above.
            if (!TryResolveLegacyMonitorEntry(null, side, out chosen))
            {
                return false;
            }
        }

        // The stored offset is in DIPs, measured from the top of the work area and floored at 0.
        // At DPI 144 the scale is 1.5, so a box top of 400 over a work area top of 40 gives (400 −
        // 40) / 1.5 = 240. A DPI below 96 is treated as scale 1.
        var dpiScale = Math.Max(1d, chosen.Monitor.Dpi / 96d);
        // Falls back to the full monitor bounds when the work area reports no area.
        var workRect = chosen.Monitor.WorkArea.HasArea ? chosen.Monitor.WorkArea : chosen.Monitor.Bounds;
        var freeOffset = Math.Max(0d, (rect.Top - workRect.Top) / dpiScale);

        box.CaptureState();
        box.State.EdgeDockSide = side;
        // The offset is rounded to one decimal place before it is persisted.
        box.State.EdgeDockOffsetDip = Math.Round(freeOffset, 1);
        box.State.EdgeDockMonitorDeviceName = chosen.Monitor.DeviceName;

        ApplyHiddenDockedBox(box, chosen, side);
        box.NotifyEdgeDockStateChanged();
        // The box is now docked, so SyncTimerState starts the poll if it was idle.
        SyncTimerState();
        _saveState();
        return true;
    }

    /// <summary>
    /// Expands a hidden box at once, skipping the dwell that Tick applies. It does nothing if the
    /// box is already expanded or suspended, if peek is active, or if the foreground window is full
    /// screen on that monitor.
    /// </summary>
    internal void RevealImmediatelyForDrag(FileBoxWindow box)
    {
        if (_disposed || !box.IsEdgeDocked || box.IsEdgeDockExpanded ||
            box.IsEdgeDockSuspended || _peek.IsActive)
        {
            return;
        }

        // Refreshes only when the cache is empty, so this fast path may use the monitor data from
        // the last full refresh.
        EnsureMonitorCache();
        if (box.State.EdgeDockSide is not { } side || !TryResolveMonitorEntry(box, side, out var entry))
        {
            return;
        }

        if (IsTrueFullScreenOnMonitor(entry))
        {
            return;
        }

        ExpandBox(box, entry, side);
    }

    /// <summary>
    /// Re-reads monitors and re-places every visible docked box. Expanded, non-suspended boxes keep
    /// their expanded state with a recomputed rectangle and trigger. All others, including
    /// suspended boxes whose edge resolves again, go back through ApplyHiddenDockedBox.
    /// </summary>
    internal void ApplyAll()
    {
        if (_disposed)
        {
            return;
        }

        RefreshMonitorCache();

        for (var idx = 0; idx < _windows.Count; idx++)
        {
            if (_windows[idx] is not FileBoxWindow box || !box.IsEdgeDocked || !box.IsVisible)
            {
                continue;
            }

            if (box.State.EdgeDockSide is not { } side)
            {
                continue;
            }

            if (!TryResolveMonitorEntry(box, side, out var entry))
            {
                // An edge that cannot be resolved suspends owned boxes. Boxes that are not owned
                // are simply skipped.
                SuspendUnavailableOwnedEdge(box);
                continue;
            }

            if (box.IsEdgeDockExpanded && !box.IsEdgeDockSuspended)
            {
                var expandedRect = ComputeExpandedRect(box, entry.Monitor, side);
                var tracker = GetTracker(box.State.Id);
                tracker.HasMonitor = true;
                tracker.ResolvedMonitor = entry;
                tracker.LastExpandedRect = expandedRect;
                tracker.LastTriggerRect = ComputeTriggerRect(box, entry.Monitor, side);
                box.UpdateEdgeDockPosition(expandedRect);
            }
            else
            {
                ApplyHiddenDockedBox(box, entry, side);
            }
        }

        // Pruning runs after the loop, so trackers for boxes that are no longer visible or docked
        // are dropped in one pass.
        PruneStaleTrackers();
        SyncTimerState();
    }

    /// <summary>
    /// Called by Tick while peek is active. Each expanded box is collapsed back to its tab. A box
    /// whose edge cannot be resolved is suspended and returned to peek instead.
    /// </summary>
    internal void CollapseAllExpanded()
    {
        if (_disposed)
        {
            return;
        }

        EnsureMonitorCache();
        for (var idx = 0; idx < _windows.Count; idx++)
        {
            if (_windows[idx] is not FileBoxWindow box
                || !box.IsEdgeDocked
                || !box.IsEdgeDockExpanded
                || box.IsEdgeDockSuspended)
            {
                continue;
            }

            if (box.State.EdgeDockSide is not { } side)
            {
                continue;
            }

            if (!TryResolveMonitorEntry(box, side, out var entry))
            {
                SuspendUnavailableOwnedEdge(box);
                _peek.ReturnSingleBox(box);
                continue;
            }

            CollapseBox(box, entry, side);
        }
    }

    /// <summary>
    /// After Dispose the timer is always stopped. Otherwise it runs exactly while HasDockedBoxes is
    /// true, and an already running timer is left untouched.
    /// </summary>
    internal void SyncTimerState()
    {
        if (_disposed)
        {
            _timer.Stop();
            return;
        }

        if (HasDockedBoxes)
        {
            if (!_timer.IsEnabled)
            {
                _timer.Start();
            }
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Can be called more than once. Afterwards every entry point returns early because of
    /// _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Stop();
        _trackers.Clear();
    }

    /// <summary>
    /// A tick stops the timer when nothing is docked and collapses everything while peek is active.
    /// Otherwise it resolves each box's monitor, suppresses reveal under a full-screen foreground
    /// window, tracks drags that began outside the trigger, and applies dwell timing to reveal on
    /// entry or collapse on leave.
    /// </summary>
    private void Tick()
    {
        if (_disposed)
        {
            return;
        }

        if (!HasDockedBoxes)
        {
            _timer.Stop();
            return;
        }

        if (_peek.IsActive)
        {
            CollapseAllExpanded();
            return;
        }

        EnsureMonitorCache();
        // A missing cursor position or an empty cache skips the whole tick, leaving all tracker
        // state unchanged.
        if (_cachedEntries.Length == 0 || !DockNativeMethods.GetCursorPos(out var cursor))
        {
            return;
        }

        // Environment.TickCount64 is in milliseconds. This value is what the EnteredTriggerTick
        // and LeftExpandedTick timestamps are compared against.
        var now = Environment.TickCount64;
        var isLeftDown = TopBarNativeMethods.IsKeyCurrentlyDown(TopBarNativeMethods.VkLButton);
        var foreground = DockNativeMethods.GetForegroundWindow();

        for (var idx = 0; idx < _windows.Count; idx++)
        {
            if (_windows[idx] is not FileBoxWindow box ||
                !box.IsEdgeDocked ||
                box.IsEdgeDockSuspended ||
                !box.IsVisible)
            {
                continue;
            }

            if (box.State.EdgeDockSide is not { } side)
            {
                continue;
            }

            var tracker = GetTracker(box.State.Id);
            // A new tracker, or one whose last resolution failed, resolves its monitor here. If it
            // fails again the box is skipped this tick and retried on the next.
            if (!tracker.HasMonitor)
            {
                UpdateTrackerMonitor(box, side, tracker);
                if (!tracker.HasMonitor)
                {
                    continue;
                }
            }
            var resolvedMonitor = tracker.ResolvedMonitor;
            // Under a full-screen foreground window, timing and drag state are reset and an
            // expanded box is collapsed. WasLeftButtonDown is still updated so the next tick
            // compares against the current button state.
            if (IsTrueFullScreenOnMonitor(foreground, resolvedMonitor))
            {
                tracker.EnteredTriggerTick = null;
                tracker.LeftExpandedTick = null;
                tracker.WasLeftButtonDown = isLeftDown;
                tracker.DragFromOutside = false;
                if (box.IsEdgeDockExpanded)
                {
                    CollapseBox(box, resolvedMonitor, side);
                }

                continue;
            }

            var triggerRect = tracker.LastTriggerRect;
            // The default offset of 92 DIP when none is stored matches ComputeTriggerRect and
            // ComputeExpandedRect, so the tab, trigger and expanded rectangles stay aligned.
            var tabRect = FileBoxEdgeDockRules.ComputeHiddenTabBounds(
                resolvedMonitor.Monitor,
                side,
                box.State.EdgeDockOffsetDip ?? 92d);
            // The last argument is true only for a collapsed box when the cursor is over its tab
            // and the box is the topmost window there. A tab covered by another window does not
            // count through this path.
            var isInside = FileBoxEdgeDockRules.IsRevealPointer(
                cursor.X,
                cursor.Y,
                triggerRect,
                tabRect,
                (!box.IsEdgeDockExpanded
                    && FileBoxEdgeDockRules.IsPointerInside(cursor.X, cursor.Y, tabRect)
                    && IsTopWindowAt(box, cursor)));

            // UpdateDragFromOutside needs the previous button state, so WasLeftButtonDown is
            // overwritten only after this call.
            tracker.DragFromOutside = FileBoxEdgeDockRules.UpdateDragFromOutside(
                tracker.WasLeftButtonDown,
                isLeftDown,
                isInside,
                tracker.DragFromOutside);
            tracker.WasLeftButtonDown = isLeftDown;

            if (!box.IsEdgeDockExpanded)
            {
                tracker.LeftExpandedTick = null;
                if (isInside)
                {
                    // ??= keeps the first entry time across ticks. It is cleared when the pointer
                    // leaves, so each new entry starts a fresh dwell.
                    tracker.EnteredTriggerTick ??= now;
                    // A drag that started outside the trigger, with the button still held, is
                    // passed as a separate case to the reveal decision.
                    var revealingOutsideDrag = isLeftDown && tracker.DragFromOutside;
                    if (FileBoxEdgeDockRules.ShouldRevealNow(
                        tracker.EnteredTriggerTick.Value,
                        now,
                        revealingOutsideDrag))
                    {
                        ExpandBox(box, resolvedMonitor, side);
                    }
                }
                else
                {
                    tracker.EnteredTriggerTick = null;
                }
            }
            else
            {
                // The rectangle stored at expansion is preferred. It is recomputed only when
                // nothing with area has been stored.
                var expandedRect = tracker.LastExpandedRect.HasArea
                    ? tracker.LastExpandedRect
                    : ComputeExpandedRect(box, resolvedMonitor.Monitor, side);
                var pointerInContentRect = FileBoxEdgeDockRules.IsPointerInside(
                    cursor.X,
                    cursor.Y,
                    expandedRect);

                // Any tick that keeps the box open clears the leave timestamp. Only a continuous
                // absence measured from the first leave tick can collapse it.
                if (FileBoxEdgeDockRules.ShouldKeepExpanded(
                    pointerInContentRect,
                    isInside,
                    box.IsEdgeDockInteractionBusy))
                {
                    tracker.LeftExpandedTick = null;
                }
                else
                {
                    tracker.LeftExpandedTick ??= now;
                    if (FileBoxEdgeDockRules.ShouldCollapseAfterLeave(
                        tracker.LeftExpandedTick.Value,
                        now))
                    {
                        CollapseBox(box, resolvedMonitor, side);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Used for docking, re-layout and collapse. It resets the hover timing, records the monitor
    /// and trigger rectangle, shows the tab, aligns right-side tabs, and hands the box back from
    /// peek.
    /// </summary>
    private void ApplyHiddenDockedBox(FileBoxWindow box, EdgeDockMonitorEntry entry, FileBoxEdgeDockSide side)
    {
        var tabRect = FileBoxEdgeDockRules.ComputeHiddenTabBounds(
            entry.Monitor,
            side,
            box.State.EdgeDockOffsetDip ?? 92d);
        var tracker = GetTracker(box.State.Id);
        tracker.Expanded = false;
        tracker.EnteredTriggerTick = null;
        tracker.LeftExpandedTick = null;
        tracker.HasMonitor = true;
        tracker.ResolvedMonitor = entry;
        tracker.LastTriggerRect = ComputeTriggerRect(box, entry.Monitor, side);
        box.EnterEdgeDockedHiddenVisual(side, tabRect);
        // This runs after EnterEdgeDockedHiddenVisual because it measures the window's actual
        // native rectangle after placement.
        AlignClampedHiddenTabToOuterEdge(box, entry.Monitor, side, tabRect);
        _peek.ReturnSingleBox(box);
    }

    /// <summary>
    /// Applies only to Right-side tabs. If the real window is wider than the requested tab and its
    /// right edge is not flush with the monitor, it shifts left to sit flush. For example, with a
    /// monitor right edge of 1920, a window 40 px wide with Right 1904, and a requested width of
    /// 24, the window moves to 1880–1920, keeping the requested top and bottom.
    /// </summary>
    private static void AlignClampedHiddenTabToOuterEdge(
        FileBoxWindow box,
        NorroTia.Core.Models.EdgeDockMonitor monitor,
        FileBoxEdgeDockSide side,
        PixelRect requestedTabRect)
    {
        if (side != FileBoxEdgeDockSide.Right)
        {
            return;
        }

        var handle = box.WindowHandle;
        if (handle == 0 || !DockNativeMethods.GetWindowRect(handle, out var rect))
        {
            return;
        }

        var widthPx = rect.Right - rect.Left;
        if (widthPx <= requestedTabRect.Width)
        {
            return;
        }

        if (rect.Right == monitor.Bounds.Right)
        {
            return;
        }

        var targetLeft = monitor.Bounds.Right - widthPx;
        box.UpdateEdgeDockPosition(new PixelRect(
            targetLeft,
            requestedTabRect.Top,
            monitor.Bounds.Right,
            requestedTabRect.Bottom));
    }

    /// <summary>
    /// Records the expanded state and rectangle in the tracker before showing the expanded visual.
    /// Animation follows the global CardMotionAnimator setting, and peek then raises the box
    /// temporarily.
    /// </summary>
    private void ExpandBox(FileBoxWindow box, EdgeDockMonitorEntry entry, FileBoxEdgeDockSide side)
    {
        var expandedRect = ComputeExpandedRect(box, entry.Monitor, side);
        var tracker = GetTracker(box.State.Id);
        tracker.Expanded = true;
        tracker.EnteredTriggerTick = null;
        tracker.LeftExpandedTick = null;
        tracker.HasMonitor = true;
        tracker.ResolvedMonitor = entry;
        tracker.LastExpandedRect = expandedRect;
        box.EnterEdgeDockedExpandedVisual(
            side,
            expandedRect,
            CardMotionAnimator.IsAnimationEnabled);
        _peek.RaiseSingleBoxTemporarily(box);
    }

    private void CollapseBox(FileBoxWindow box, EdgeDockMonitorEntry entry, FileBoxEdgeDockSide side)
    {
        ApplyHiddenDockedBox(box, entry, side);
    }

    private void UpdateTrackerMonitor(FileBoxWindow box, FileBoxEdgeDockSide side, DockTracker tracker)
    {
        if (TryResolveMonitorEntry(box, side, out var entry))
        {
            tracker.HasMonitor = true;
            tracker.ResolvedMonitor = entry;
            tracker.LastTriggerRect = ComputeTriggerRect(box, entry.Monitor, side);
            if (box.IsEdgeDockExpanded)
            {
                tracker.LastExpandedRect = ComputeExpandedRect(box, entry.Monitor, side);
            }
        }
        else
        {
            tracker.HasMonitor = false;
            SuspendUnavailableOwnedEdge(box);
        }
    }

    /// <summary>
    /// Refreshes only when nothing is cached. Monitor changes reach callers of this method only
    /// after ApplyAll, ToggleEdgeDock or TryDockOnDragRelease has refreshed the cache.
    /// </summary>
    private void EnsureMonitorCache()
    {
        if (_cachedEntries.Length == 0)
        {
            RefreshMonitorCache();
        }
    }

    /// <summary>
    /// Builds all arrays locally and assigns them only after the loop. A working area read live
    /// through the monitor handle is preferred over the snapshot value. An empty catalog yields
    /// empty arrays, which most callers treat as "cannot dock".
    /// </summary>
    private void RefreshMonitorCache()
    {
        var snapshots = NorroTia.App.Dock.MonitorCatalog.GetAll();
        var entries = new EdgeDockMonitorEntry[snapshots.Count];
        var monitors = new CoreEdgeDockMonitor[snapshots.Count];
        var bounds = new PixelRect[snapshots.Count];
        var keyInputs = new (PixelRect, uint)[snapshots.Count];

        for (var idx = 0; idx < snapshots.Count; idx++)
        {
            var snapshot = snapshots[idx];
            var workingArea = NorroTia.App.Dock.MonitorCatalog.TryGetWorkingArea(snapshot.MonitorHandle) ?? snapshot.WorkingArea;
            var monitor = new CoreEdgeDockMonitor(
                snapshot.DeviceName,
                snapshot.Bounds,
                workingArea,
                snapshot.Dpi,
                snapshot.IsPrimary);
            entries[idx] = new EdgeDockMonitorEntry(monitor, snapshot.MonitorHandle);
            monitors[idx] = monitor;
            bounds[idx] = snapshot.Bounds;
            keyInputs[idx] = (snapshot.Bounds, snapshot.Dpi);
        }

        _cachedEntries = entries;
        _cachedMonitors = monitors;
        _cachedBounds = bounds;
        // The layout key is built from each monitor's bounds and DPI, and is passed on to
        // ComputeFreeRestoreBounds.
        _cachedLayoutKey = NorroTia.Core.Dock.DisplayLayoutRules.Key(keyInputs);
    }

    /// <summary>
    /// A box that is not owned resolves through its saved device name and side. An owned box
    /// succeeds only if its device is cached and the side is an outer edge of it, with no fallback
    /// to another monitor.
    /// </summary>
    private bool TryResolveMonitorEntry(
        FileBoxWindow box,
        FileBoxEdgeDockSide side,
        out EdgeDockMonitorEntry entry)
    {
        var ownedDeviceName = _getOwnedMonitorDeviceName?.Invoke(box);
        if (string.IsNullOrWhiteSpace(ownedDeviceName))
        {
            return TryResolveLegacyMonitorEntry(box.State.EdgeDockMonitorDeviceName, side, out entry);
        }

        if (FindMonitorEntryByDevice(ownedDeviceName) is { } found
            && FileBoxEdgeDockRules.IsOuterEdge(found.Monitor.Bounds, side, _cachedBounds))
        {
            entry = found;
            return true;
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// Does nothing for boxes that are not owned, or when the owned device is not in the cache.
    /// Otherwise it drops the tracker, computes restore bounds against that single monitor,
    /// suspends the docked visual and returns the box from peek.
    /// </summary>
    private void SuspendUnavailableOwnedEdge(FileBoxWindow box)
    {
        var ownedDevice = _getOwnedMonitorDeviceName?.Invoke(box);
        if (string.IsNullOrWhiteSpace(ownedDevice)
            || FindMonitorEntryByDevice(ownedDevice!) is not { } entry)
        {
            return;
        }

        _trackers.Remove(box.State.Id);
        var freeBounds = FileBoxEdgeDockRules.ComputeFreeRestoreBounds(
            box.State.Placement,
            ownedDevice,
            box.State.EdgeDockOffsetDip,
            EffectiveCardHeightDip(box),
            _cachedLayoutKey,
            new[] { entry.Monitor });
        box.SuspendEdgeDockedVisual(freeBounds);
        _peek.ReturnSingleBox(box);
    }

    /// <summary>
    /// For an owned box, the restore is restricted to its own monitor and that device overrides the
    /// saved one. If that monitor is absent, the window keeps its current native rectangle.
    /// </summary>
    private PixelRect ComputeFreeRestoreBoundsForBox(
        FileBoxWindow box,
        string? savedDevice,
        double? savedOffset)
    {
        var ownedDevice = _getOwnedMonitorDeviceName?.Invoke(box);
        IReadOnlyList<CoreEdgeDockMonitor> monitors = _cachedMonitors;
        if (!string.IsNullOrWhiteSpace(ownedDevice))
        {
            if (FindMonitorEntryByDevice(ownedDevice!) is not { } entry)
            {
                return ReadWindowRect(box);
            }

            monitors = new[] { entry.Monitor };
            savedDevice = ownedDevice;
        }

        return FileBoxEdgeDockRules.ComputeFreeRestoreBounds(
            box.State.Placement,
            savedDevice,
            savedOffset,
            EffectiveCardHeightDip(box),
            _cachedLayoutKey,
            monitors);
    }

    /// <summary>
    /// Case-insensitive linear search in which the first match wins. It returns null when the
    /// device is absent or the cache is empty.
    /// </summary>
    private EdgeDockMonitorEntry? FindMonitorEntryByDevice(string deviceName)
    {
        for (var idx = 0; idx < _cachedEntries.Length; idx++)
        {
            if (string.Equals(_cachedEntries[idx].Monitor.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                return _cachedEntries[idx];
            }
        }

        return null;
    }

    /// <summary>
    /// ResolveMonitor returns a core monitor without its native handle, so the matching cached
    /// entry is looked up by device name to recover the handle.
    /// </summary>
    private bool TryResolveLegacyMonitorEntry(
        string? preferredDeviceName,
        FileBoxEdgeDockSide side,
        out EdgeDockMonitorEntry entry)
    {
        if (FileBoxEdgeDockRules.ResolveMonitor(preferredDeviceName, side, _cachedMonitors) is { } monitor)
        {
            for (var idx = 0; idx < _cachedEntries.Length; idx++)
            {
                if (string.Equals(
                        _cachedEntries[idx].Monitor.DeviceName,
                        monitor.DeviceName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    entry = _cachedEntries[idx];
                    return true;
                }
            }
        }

        entry = default;
        return false;
    }

    /// <summary>
    /// The largest overlap wins, and ties keep the earlier entry. Area is computed in long to avoid
    /// int overflow. A box at x 1800–2100 over monitors at 0–1920 and 1920–3840 of equal height
    /// overlaps by 120 and 180 px, so the second monitor is chosen.
    /// </summary>
    private EdgeDockMonitorEntry? FindMonitorEntryForDragRelease(PixelRect rect, int cursorX, int cursorY)
    {
        EdgeDockMonitorEntry? best = null;
        long bestArea = 0;
        for (var idx = 0; idx < _cachedEntries.Length; idx++)
        {
            var entry = _cachedEntries[idx];
            var mb = entry.Monitor.Bounds;
            var interLeft = Math.Max(rect.Left, mb.Left);
            var interTop = Math.Max(rect.Top, mb.Top);
            var interRight = Math.Min(rect.Right, mb.Right);
            var interBottom = Math.Min(rect.Bottom, mb.Bottom);
            if (interRight <= interLeft || interBottom <= interTop)
            {
                continue;
            }

            var area = (long)(interRight - interLeft) * (interBottom - interTop);
            if (area > bestArea)
            {
                bestArea = area;
                best = entry;
            }
        }

        if (best is not null)
        {
            return best;
        }

        for (var idx = 0; idx < _cachedEntries.Length; idx++)
        {
            var entry = _cachedEntries[idx];
            var mb = entry.Monitor.Bounds;
            // Bounds are half-open, so a cursor exactly on a shared edge belongs to the right or
            // lower monitor.
            if (cursorX >= mb.Left && cursorX < mb.Right && cursorY >= mb.Top && cursorY < mb.Bottom)
            {
                return entry;
            }
        }

        return FindMonitorEntryForRect(rect);
    }

    /// <summary>
    /// Uses the rectangle's integer centre with half-open bounds. With no match it falls back to
    /// the primary monitor, then the first entry, then null when the cache is empty.
    /// </summary>
    private EdgeDockMonitorEntry? FindMonitorEntryForRect(PixelRect rect)
    {
        var centerX = (rect.Left + rect.Right) / 2;
        var centerY = (rect.Top + rect.Bottom) / 2;
        EdgeDockMonitorEntry? primaryEntry = null;
        for (var idx = 0; idx < _cachedEntries.Length; idx++)
        {
            var entry = _cachedEntries[idx];
            if (entry.Monitor.IsPrimary)
            {
                primaryEntry = entry;
            }

            var monitorBounds = entry.Monitor.Bounds;
            if (centerX >= monitorBounds.Left &&
                centerX < monitorBounds.Right &&
                centerY >= monitorBounds.Top &&
                centerY < monitorBounds.Bottom)
            {
                return entry;
            }
        }

        return primaryEntry ?? (_cachedEntries.Length > 0 ? _cachedEntries[0] : null);
    }

    private void PruneStaleTrackers()
    {
        if (_trackers.Count == 0)
        {
            return;
        }

        List<Guid>? stale = null;
        // Stale ids are collected first because the dictionary cannot be modified while its keys
        // are being enumerated.
        foreach (var id in _trackers.Keys)
        {
            var found = false;
            for (var idx = 0; idx < _windows.Count; idx++)
            {
                if (_windows[idx] is FileBoxWindow box &&
                    box.IsEdgeDocked &&
                    box.IsVisible &&
                    box.State.Id == id)
                {
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                stale ??= new List<Guid>();
                stale.Add(id);
            }
        }

        if (stale is not null)
        {
            for (var idx = 0; idx < stale.Count; idx++)
            {
                _trackers.Remove(stale[idx]);
            }
        }
    }

    /// <summary>
    /// A single hash lookup either finds the existing tracker or inserts a new one. DockTracker is
    /// a class, so callers mutate the stored instance directly.
    /// </summary>
    private DockTracker GetTracker(Guid id)
    {
        var tracker = new DockTracker();
        ref var stored = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_trackers, id, out var exists);
        if (!exists)
        {
            stored = tracker;
        }

        return exists ? stored! : tracker;
    }

    /// <summary>
    /// WindowFromPoint can return a child window, so its root ancestor is compared with the box
    /// handle. A zero result means there is no window there.
    /// </summary>
    private static bool IsTopWindowAt(FileBoxWindow box, DockNativeMethods.NativePoint point)
    {
        var child = DesktopDoubleClickNativeMethods.WindowFromPoint(point);
        return child != 0 && DockNativeMethods.GetAncestor(child, DockNativeMethods.GaRoot) == box.WindowHandle;
    }

    private static PixelRect ComputeTriggerRect(
        FileBoxWindow box,
        CoreEdgeDockMonitor monitor,
        FileBoxEdgeDockSide side)
    {
        return FileBoxEdgeDockRules.ComputeTriggerRect(monitor, side, box.State.EdgeDockOffsetDip ?? 92d);
    }

    private static PixelRect ComputeExpandedRect(
        FileBoxWindow box,
        CoreEdgeDockMonitor monitor,
        FileBoxEdgeDockSide side)
    {
        return FileBoxEdgeDockRules.ComputeExpandedBounds(
            monitor,
            side,
            box.State.EdgeDockOffsetDip ?? 92d,
            box.State.Placement.Width,
            EffectiveCardHeightDip(box));
    }

    /// <summary>
    /// Both rectangle helpers and the restore-bounds computation use this height, so expanded and
    /// restored sizes agree.
    /// </summary>
    private static double EffectiveCardHeightDip(FileBoxWindow box)
    {
        return FileBoxEdgeDockRules.ResolveEffectiveCardHeightDip(
            box.State.ExpandedHeight,
            box.State.Placement.Height);
    }

    /// <summary>
    /// Returns physical pixels from the native window when a handle exists. Otherwise it builds a
    /// rectangle from the WPF position and size, with a minimum of 240 × 180 and each edge rounded.
    /// </summary>
    private static PixelRect ReadWindowRect(FileBoxWindow box)
    {
        var handle = box.WindowHandle;
        if (handle != 0 && DockNativeMethods.GetWindowRect(handle, out var nativeRect))
        {
            return new PixelRect(nativeRect.Left, nativeRect.Top, nativeRect.Right, nativeRect.Bottom);
        }

        return new PixelRect(
            (int)Math.Round(box.Left),
            (int)Math.Round(box.Top),
            (int)Math.Round(box.Left + Math.Max(240, box.Width)),
            (int)Math.Round(box.Top + Math.Max(180, box.Height)));
    }

    private static bool IsTrueFullScreenOnMonitor(EdgeDockMonitorEntry target)
    {
        return IsTrueFullScreenOnMonitor(DockNativeMethods.GetForegroundWindow(), target);
    }

    /// <summary>
    /// Requires a non-zero foreground window and monitor handle. Either being zero means the window
    /// is not treated as full screen.
    /// </summary>
    private static bool IsTrueFullScreenOnMonitor(nint foreground, EdgeDockMonitorEntry target)
    {
        return foreground != 0 &&
            target.MonitorHandle != 0 &&
            FullScreenWatcher.IsFullScreen(foreground, target.MonitorHandle, true);
    }

    /// <summary>
    /// Pairs the core monitor description with the native handle that the full-screen checks need.
    /// </summary>
    private readonly record struct EdgeDockMonitorEntry(CoreEdgeDockMonitor Monitor, nint MonitorHandle);

    /// <summary>
    /// Hover and drag state for one docked box. Tick timestamps are TickCount64 milliseconds, and
    /// null means no dwell is in progress.
    /// </summary>
    private sealed class DockTracker
    {
        public bool Expanded;
        public bool WasLeftButtonDown;
        public bool DragFromOutside;
        public long? EnteredTriggerTick;
        public long? LeftExpandedTick;
        public bool HasMonitor;
        public EdgeDockMonitorEntry ResolvedMonitor;
        public PixelRect LastTriggerRect;
        public PixelRect LastExpandedRect;
    }
}
