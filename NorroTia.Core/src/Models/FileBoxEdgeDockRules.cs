/*
 * Decides when and where a file box card docks to an outer left or right monitor edge, and works
 * out the pixel rectangles for its hidden tab, trigger strip, expanded card and undocked restore
 * position. DIP constants become pixels through a DPI scale of at least 1.0, and ClampTop is
 * shared so every vertical position stays inside the work area. IsOuterEdge underlies side choice,
 * drag detection and monitor resolution. The timing predicates keep no state: the caller stores
 * enter and leave ticks and the drag flag between calls and passes them back in.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>
/// 文件快盒「外边缘贴靠」几何（均为 WPF 设备无关坐标，除非标明像素）。
/// </summary>
public static class FileBoxEdgeDockRules
{
    public const double VisibleTabWidthDip = 6;
    /// <summary>
    /// Trigger strip width in raw pixels, not scaled by DPI; ComputeTriggerRect narrows it further
    /// on a monitor narrower than this.
    /// </summary>
    public const int HotEdgeWidthPixels = 2;
    public const double TabHeightDip = 64;
    public const double MinExpandedWidthDip = 240;
    public const double MinExpandedHeightDip = 180;
    /// <summary>
    /// Two monitor edges this many pixels apart or closer still count as touching in IsOuterEdge.
    /// </summary>
    public const int EdgeAdjacencyTolerancePixels = 2;
    /// <summary>拖拽贴边检测（Dip）：光标距屏幕边缘内第一道闸门。</summary>
    public const double DragDockCursorThresholdDip = 6;
    /// <summary>窗口已越过屏幕边缘像素量的附加阈值（Dip）；与光标阈值满足其一即可吸附。</summary>
    public const double DragDockCardOverflowDip = 24;

    /// <summary>
    /// Hover time ShouldRevealNow requires when the drag did not start outside the trigger.
    /// </summary>
    public static readonly TimeSpan RevealDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>文件拖入贴边卡时的短防抖，避免误触发。</summary>
    public static readonly TimeSpan DragRevealDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Time ShouldCollapseAfterLeave waits after the pointer leaves before the card may collapse.
    /// </summary>
    public static readonly TimeSpan HideDelay = TimeSpan.FromMilliseconds(420);

    /// <summary>
    /// The title first goes through WidgetTitleRules.CommitTitle with the FileBox kind, and the
    /// reveal hint is appended after it.
    /// </summary>
    public static string FormatTabToolTip(string title) =>
        WidgetTitleRules.CommitTitle(title, EditableWidgetTitleKind.FileBox) + "（移入展开）";

    /// <summary>显示器在拖入方向上没有相邻显示器时才算外边缘。</summary>
    public static bool IsOuterEdge(
        PixelRect targetMonitor,
        FileBoxEdgeDockSide side,
        IReadOnlyList<PixelRect> allMonitors)
    {
        ArgumentNullException.ThrowIfNull(allMonitors);
        // A target monitor with no area never counts as an outer edge.
        if (!targetMonitor.HasArea)
        {
            return false;
        }

        foreach (var other in allMonitors)
        {
            // Any entry equal to the target is skipped, including a duplicate of it, so the target
            // cannot block its own edge.
            if (other == targetMonitor || !other.HasArea)
            {
                continue;
            }

            // The strict comparisons mean a monitor that only touches the target along a
            // horizontal line does not count as a neighbour; for example, a target with bottom
            // 1080 and another monitor with top 1080 leave the edge outer.
            var verticalOverlap = other.Top < targetMonitor.Bottom && other.Bottom > targetMonitor.Top;
            if (!verticalOverlap)
            {
                continue;
            }

            // Example: target Left 1920 and a neighbour whose Right is 1921 gives a gap of 1,
            // which is at most 2, so the left edge is not outer.
            if (side == FileBoxEdgeDockSide.Left && Math.Abs(other.Right - targetMonitor.Left) <= EdgeAdjacencyTolerancePixels)
            {
                return false;
            }

            if (side == FileBoxEdgeDockSide.Right && Math.Abs(other.Left - targetMonitor.Right) <= EdgeAdjacencyTolerancePixels)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null when neither side is outer. When exactly one side is outer, that side wins
    /// wherever the card is. Only when both are outer does the card's horizontal centre decide.
    /// </summary>
    public static FileBoxEdgeDockSide? ChooseDockSide(
        PixelRect cardBounds,
        PixelRect monitorBounds,
        IReadOnlyList<PixelRect> allMonitors)
    {
        var leftOuter = IsOuterEdge(monitorBounds, FileBoxEdgeDockSide.Left, allMonitors);
        var rightOuter = IsOuterEdge(monitorBounds, FileBoxEdgeDockSide.Right, allMonitors);
        if (!leftOuter && !rightOuter)
        {
            return null;
        }

        if (leftOuter && !rightOuter)
        {
            return FileBoxEdgeDockSide.Left;
        }

        if (rightOuter && !leftOuter)
        {
            return FileBoxEdgeDockSide.Right;
        }

        var cardCenter = (cardBounds.Left + cardBounds.Right) / 2d;
        var toLeft = Math.Abs(cardCenter - monitorBounds.Left);
        var toRight = Math.Abs(monitorBounds.Right - cardCenter);
        // Example: monitor 0..1920 and card 900..1100 give centre 1000, toLeft 1000 and toRight
        // 920, so Right is chosen; an exact tie goes Left.
        return toLeft <= toRight ? FileBoxEdgeDockSide.Left : FileBoxEdgeDockSide.Right;
    }

    /// <summary>
    /// 拖拽过程中用分辨率感知阈值判断是否靠近外边缘（光标接近 <b>或</b> 小窗体已越界）。
    /// </summary>
    public static FileBoxEdgeDockSide? TryDetectDragDockSide(
        int cursorX,
        PixelRect cardBounds,
        PixelRect monitorBounds,
        uint monitorDpi,
        IReadOnlyList<PixelRect> allMonitors)
    {
        ArgumentNullException.ThrowIfNull(allMonitors);
        if (!monitorBounds.HasArea || !cardBounds.HasArea)
        {
            return null;
        }

        // A DPI below 96 still scales as 1.0, and the bands have pixel floors of 4 and 16. At 144
        // DPI the scale is 1.5, the cursor band is 9 px and the overflow band is 36 px.
        var scale = Math.Max(1.0, monitorDpi / 96.0);
        var cursorBand = Math.Max(4, (int)Math.Round(DragDockCursorThresholdDip * scale));
        var overflowBand = Math.Max(16, (int)Math.Round(DragDockCardOverflowDip * scale));

        // Left is tested first, so Left wins when both sides qualify. A side qualifies when the
        // cursor is within the band of that edge or the card already extends at least overflowBand
        // past it.
        if (IsOuterEdge(monitorBounds, FileBoxEdgeDockSide.Left, allMonitors)
            && (cursorX <= monitorBounds.Left + cursorBand
                || cardBounds.Left <= monitorBounds.Left - overflowBand))
        {
            return FileBoxEdgeDockSide.Left;
        }

        if (IsOuterEdge(monitorBounds, FileBoxEdgeDockSide.Right, allMonitors)
            && (cursorX >= monitorBounds.Right - cursorBand
                || cardBounds.Right >= monitorBounds.Right + overflowBand))
        {
            return FileBoxEdgeDockSide.Right;
        }

        return null;
    }

    /// <summary>
    /// The hot edge always reveals the card, but the tab area does so only while the caller reports
    /// the tab as uncovered.
    /// </summary>
    public static bool IsRevealPointer(int x, int y, PixelRect hotEdge, PixelRect tab, bool tabUncovered)
    {
        if (IsPointerInside(x, y, hotEdge))
        {
            return true;
        }

        return tabUncovered && IsPointerInside(x, y, tab);
    }

    /// <summary>
    /// Order of choice: first the preferred device, matched case-insensitively, but only if its
    /// edge on that side is outer; then the primary monitor among those with an outer edge; then
    /// the leftmost monitor by Left for the Left side, or the rightmost by Right for the Right
    /// side.
    /// </summary>
    public static EdgeDockMonitor? ResolveMonitor(
        string? preferredDeviceName,
        FileBoxEdgeDockSide side,
        IReadOnlyList<EdgeDockMonitor> monitors)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0)
        {
            return null;
        }

        var boundsList = monitors.Select(m => m.Bounds).ToArray();
        if (!string.IsNullOrWhiteSpace(preferredDeviceName))
        {
            foreach (var monitor in monitors)
            {
                if (string.Equals(monitor.DeviceName, preferredDeviceName, StringComparison.OrdinalIgnoreCase)
                    && IsOuterEdge(monitor.Bounds, side, boundsList))
                {
                    return monitor;
                }
            }
        }

        var outer = monitors.Where(m => IsOuterEdge(m.Bounds, side, boundsList)).ToList();
        if (outer.Count == 0)
        {
            return null;
        }

        // When no outer monitor is primary, FirstOrDefault yields a default EdgeDockMonitor, and
        // the Bounds area test is what separates that case from a real match.
        var primary = outer.FirstOrDefault(static m => m.IsPrimary);
        if (primary.Bounds.HasArea)
        {
            return primary;
        }

        return side == FileBoxEdgeDockSide.Left
            ? outer.OrderBy(m => m.Bounds.Left).First()
            : outer.OrderByDescending(m => m.Bounds.Right).First();
    }

    /// <summary>
    /// Prefers the expanded height, then the placement height, each only if it is finite and at
    /// least MinExpandedHeightDip; otherwise it falls back to 306 DIP.
    /// </summary>
    public static double ResolveEffectiveCardHeightDip(double expandedHeightDip, double placementHeightDip)
    {
        if (double.IsFinite(expandedHeightDip) && expandedHeightDip >= MinExpandedHeightDip)
        {
            return expandedHeightDip;
        }

        if (double.IsFinite(placementHeightDip) && placementHeightDip >= MinExpandedHeightDip)
        {
            return placementHeightDip;
        }

        return 306;
    }

    public static PixelRect ComputeHiddenTabBounds(EdgeDockMonitor monitor, FileBoxEdgeDockSide side, double offsetDip)
    {
        var scale = Math.Max(1.0, monitor.Dpi / 96.0);
        var work = monitor.WorkArea.HasArea ? monitor.WorkArea : monitor.Bounds;
        // At 144 DPI the tab is round(9) = 9 px wide and round(96) = 96 px tall. The height stays
        // between 32 and the work height, and the upper limit never drops below 32, so Clamp's
        // minimum never exceeds its maximum.
        var tabW = Math.Max(6, (int)Math.Round(VisibleTabWidthDip * scale));
        var tabH = Math.Clamp((int)Math.Round(TabHeightDip * scale), 32, Math.Max(32, work.Height));
        var top = ClampTop(work, offsetDip, scale, tabH);

        // The tab sits flush against the monitor's full bounds horizontally, even where the work
        // area is inset, but its vertical position comes from the work area.
        return side == FileBoxEdgeDockSide.Left
            ? new PixelRect(monitor.Bounds.Left, top, monitor.Bounds.Left + tabW, top + tabH)
            : new PixelRect(monitor.Bounds.Right - tabW, top, monitor.Bounds.Right, top + tabH);
    }

    public static PixelRect ComputeTriggerRect(EdgeDockMonitor monitor, FileBoxEdgeDockSide side, double offsetDip)
    {
        var tab = ComputeHiddenTabBounds(monitor, side, offsetDip);
        if (side == FileBoxEdgeDockSide.Left)
        {
            // The strip spans the tab's vertical range at the outermost pixels of the monitor, and
            // Min and Max keep it inside the monitor's bounds.
            var right = Math.Min(monitor.Bounds.Right, monitor.Bounds.Left + HotEdgeWidthPixels);
            return new PixelRect(monitor.Bounds.Left, tab.Top, right, tab.Bottom);
        }

        var left = Math.Max(monitor.Bounds.Left, monitor.Bounds.Right - HotEdgeWidthPixels);
        return new PixelRect(left, tab.Top, monitor.Bounds.Right, tab.Bottom);
    }

    public static PixelRect ComputeFreeRestoreBounds(
        WindowPlacement placement,
        string? preferredDeviceName,
        double? savedOffsetDip,
        double cardHeightDip,
        string? currentLayoutKey,
        IReadOnlyList<EdgeDockMonitor> monitors)
    {
        // There are three paths: with no monitors, the placement values are rounded without DPI
        // scaling and given floors of 220 x 160; with a recalled layout rect, that rect is kept
        // but clamped into a monitor; otherwise the placement is scaled by the preferred monitor's
        // DPI.
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(monitors);

        if (monitors.Count == 0)
        {
            var wb = Math.Max(220, (int)Math.Round(placement.Width));
            var hb = Math.Max(160, (int)Math.Round(cardHeightDip));
            var xb = (int)Math.Round(placement.Left);
            var yb = (int)Math.Round(placement.Top);
            return new PixelRect(xb, yb, xb + wb, yb + hb);
        }

        if (!string.IsNullOrWhiteSpace(currentLayoutKey)
            && DisplayLayoutRules.TryRecall(placement, currentLayoutKey!, out var recalled)
            && recalled.HasArea)
        {
            // The recalled rect's centre picks the monitor; failing that, the preferred device;
            // failing that, the primary or first monitor.
            var centerX = (recalled.Left + recalled.Right) / 2;
            var centerY = (recalled.Top + recalled.Bottom) / 2;
            var monitor = FindMonitorContainingPoint(centerX, centerY, monitors)
                ?? FindMonitorByDevice(preferredDeviceName, monitors)
                ?? FindPrimaryOrFirst(monitors);
            var scale = Math.Max(1.0, monitor.Dpi / 96.0);
            var recalledWork = monitor.WorkArea.HasArea ? monitor.WorkArea : monitor.Bounds;
            // The recalled size is raised to the scaled minimum first, so a 200 px wide rect at 96
            // DPI becomes 240 px, and is then clamped between 180 and the work width.
            var width = Math.Clamp(Math.Max(recalled.Width, (int)Math.Round(MinExpandedWidthDip * scale)), 180, Math.Max(180, recalledWork.Width));
            var height = Math.Clamp(Math.Max(recalled.Height, (int)Math.Round(MinExpandedHeightDip * scale)), 120, Math.Max(120, recalledWork.Height));
            // The Math.Max on the upper bound keeps it at or above the lower one, because
            // Math.Clamp throws when min exceeds max, which happens when the card is wider or
            // taller than the work area.
            var recalledX = Math.Clamp(recalled.Left, recalledWork.Left, Math.Max(recalledWork.Left, recalledWork.Right - width));
            var recalledY = Math.Clamp(recalled.Top, recalledWork.Top, Math.Max(recalledWork.Top, recalledWork.Bottom - height));
            return new PixelRect(recalledX, recalledY, recalledX + width, recalledY + height);
        }

        var pref = FindMonitorByDevice(preferredDeviceName, monitors) ?? FindPrimaryOrFirst(monitors);
        var dpiScale = Math.Max(1.0, pref.Dpi / 96.0);
        var work = pref.WorkArea.HasArea ? pref.WorkArea : pref.Bounds;
        // Widths below 240 DIP and heights below 180 DIP, as well as NaN or infinite values, fall
        // back to 366 x 306 DIP.
        var effW = double.IsFinite(placement.Width) && placement.Width >= MinExpandedWidthDip ? placement.Width : 366;
        var effH = double.IsFinite(cardHeightDip) && cardHeightDip >= MinExpandedHeightDip ? cardHeightDip : 306;
        var fw = Math.Clamp((int)Math.Round(effW * dpiScale), 180, Math.Max(180, work.Width));
        var fh = Math.Clamp((int)Math.Round(effH * dpiScale), 120, Math.Max(120, work.Height));
        var recordedLeftPx = (int)Math.Round(placement.Left * dpiScale);
        var recordedTopPx = (int)Math.Round(placement.Top * dpiScale);
        // The scaled position counts as on the preferred monitor when its left lies between half a
        // card width before the monitor's left edge and 48 px before its right edge, and its top
        // between 48 px above the monitor and 48 px before its bottom; with bounds 0..1920 and fw
        // 366, a left of -183..1872 passes.
        var placementOnWantedMonitor =
            recordedLeftPx >= pref.Bounds.Left - fw / 2 &&
            recordedLeftPx <= pref.Bounds.Right - 48 &&
            recordedTopPx >= pref.Bounds.Top - 48 &&
            recordedTopPx <= pref.Bounds.Bottom - 48;

        int x;
        int y;
        if (placementOnWantedMonitor)
        {
            x = Math.Clamp(recordedLeftPx, work.Left, Math.Max(work.Left, work.Right - fw));
            y = Math.Clamp(recordedTopPx, work.Top, Math.Max(work.Top, work.Bottom - fh));
        }
        else
        {
            // 保存的是接近屏幕边界的贴边小窗体时必须回到显示器内部，否则恢复后光标会落在屏幕边缘像素阈值里，又触发旧的贴边逻辑。
            var inset = (int)Math.Round(DragDockCardOverflowDip * dpiScale);
            x = Math.Clamp(work.Left + inset, work.Left, Math.Max(work.Left, work.Right - fw));
            // With no saved offset, the card is placed 92 DIP below the top of the work area.
            y = ClampTop(work, savedOffsetDip ?? 92, dpiScale, fh);
        }

        return new PixelRect(x, y, x + fw, y + fh);
    }

    public static PixelRect ComputeExpandedBounds(
        EdgeDockMonitor monitor, FileBoxEdgeDockSide side, double offsetDip, double cardWidthDip, double cardHeightDip)
    {
        var scale = Math.Max(1.0, monitor.Dpi / 96.0);
        // The expanded card is anchored to the work area edge rather than the monitor bounds,
        // unlike the tab, so the card stays clear of anything reserved along that edge.
        var work = monitor.WorkArea.HasArea ? monitor.WorkArea : monitor.Bounds;
        var effectiveWidth = double.IsFinite(cardWidthDip) && cardWidthDip >= MinExpandedWidthDip
            ? cardWidthDip
            : 366;
        var effectiveHeight = double.IsFinite(cardHeightDip) && cardHeightDip >= MinExpandedHeightDip
            ? cardHeightDip
            : 306;
        // Math.Round rounds halves to even: at 120 DPI (scale 1.25), 366 DIP gives 457.5, which
        // rounds to 458 px, and 306 DIP gives 382.5, which rounds to 382 px.
        var width = Math.Clamp((int)Math.Round(effectiveWidth * scale), 180, Math.Max(180, work.Width));
        var height = Math.Clamp((int)Math.Round(effectiveHeight * scale), 120, Math.Max(120, work.Height));
        var top = ClampTop(work, offsetDip, scale, height);

        return side == FileBoxEdgeDockSide.Left
            ? new PixelRect(work.Left, top, work.Left + width, top + height)
            : new PixelRect(work.Right - width, top, work.Right, top + height);
    }

    /// <summary>
    /// The test is half-open, so a point on the Right or Bottom edge is outside, and a rect with no
    /// area contains nothing.
    /// </summary>
    public static bool IsPointerInside(int cursorX, int cursorY, PixelRect rect) =>
        rect.HasArea
        && cursorX >= rect.Left
        && cursorX < rect.Right
        && cursorY >= rect.Top
        && cursorY < rect.Bottom;

    public static bool UpdateDragFromOutside(
        bool wasLeftButtonDown,
        bool isLeftButtonDown,
        bool pointerInTrigger,
        bool dragFromOutside)
    {
        // Releasing the button clears the flag. At the moment of a press, the flag records whether
        // the press began outside the trigger. While the button stays down, the earlier value is
        // kept, so a drag that started elsewhere stays marked as coming from outside when it
        // reaches the edge.
        if (!isLeftButtonDown)
        {
            return false;
        }

        if (!wasLeftButtonDown)
        {
            return !pointerInTrigger;
        }

        return dragFromOutside;
    }

    public static bool ShouldRevealNow(long enteredTickMs, long nowTickMs, bool isDragFromOutside)
    {
        // Compares the elapsed ticks since the pointer entered against 80 ms for a drag from
        // outside, or 250 ms otherwise.
        var threshold = isDragFromOutside ? DragRevealDelay.TotalMilliseconds : RevealDelay.TotalMilliseconds;
        return nowTickMs - enteredTickMs >= threshold;
    }

    public static bool ShouldKeepExpanded(
        bool pointerInExpandedRect,
        bool pointerInTriggerRect,
        bool interactionBusy)
    {
        // The card stays open while the pointer is over the card or the trigger strip, or while
        // the caller reports an interaction in progress.
        return pointerInExpandedRect || pointerInTriggerRect || interactionBusy;
    }

    public static bool ShouldCollapseAfterLeave(long leftTickMs, long nowTickMs)
    {
        return nowTickMs - leftTickMs >= HideDelay.TotalMilliseconds;
    }

    private static EdgeDockMonitor? FindMonitorByDevice(string? deviceName, IReadOnlyList<EdgeDockMonitor> monitors)
    {
        // A blank name matches nothing, and otherwise the first case-insensitive match is
        // returned.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }

        for (var i = 0; i < monitors.Count; i++)
        {
            if (string.Equals(monitors[i].DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                return monitors[i];
            }
        }

        return null;
    }

    private static EdgeDockMonitor? FindMonitorContainingPoint(int x, int y, IReadOnlyList<EdgeDockMonitor> monitors)
    {
        for (var i = 0; i < monitors.Count; i++)
        {
            var bounds = monitors[i].Bounds;
            // Uses the same half-open rule as IsPointerInside, so a point on a shared edge belongs
            // to the monitor that starts there.
            if (x >= bounds.Left && x < bounds.Right && y >= bounds.Top && y < bounds.Bottom)
            {
                return monitors[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Indexes monitors[0] as the fallback, so the list must not be empty; ComputeFreeRestoreBounds
    /// returns early when it has no monitors.
    /// </summary>
    private static EdgeDockMonitor FindPrimaryOrFirst(IReadOnlyList<EdgeDockMonitor> monitors)
    {
        for (var i = 0; i < monitors.Count; i++)
        {
            if (monitors[i].IsPrimary)
            {
                return monitors[i];
            }
        }

        return monitors[0];
    }

    private static int ClampTop(PixelRect work, double offsetDip, double scale, int heightPx)
    {
        // A NaN or infinite offset becomes 92 DIP, and a negative offset becomes 0.
        var safeOffset = double.IsFinite(offsetDip) ? Math.Max(0, offsetDip) : 92;
        var rawTop = work.Top + (int)Math.Round(safeOffset * scale);
        // Example: work area 0..1040, scale 1, offset 1000 and height 306 give a raw top of 1000
        // and a maximum of 734, so the result is 734. The maximum never goes below work.Top, which
        // keeps Clamp valid when the height exceeds the work area.
        var maxTop = Math.Max(work.Top, work.Bottom - heightPx);
        return Math.Clamp(rawTop, work.Top, maxTop);
    }
}
