/*
 * Pure pixel-geometry rules for a bar docked at a monitor edge. They decide whether the bar may
 * reserve work-area space and whether the live work area reflects that reservation. They also
 * decide when a window counts as covering the bar, and how to move an ordinary captioned window
 * down out from under a top bar. Every method is static and stateless, so callers pass monitor
 * bounds, work area and bar bounds on each call. ComputeNudgedWindowRect returns null whenever no
 * move applies, and otherwise returns a rectangle shifted down by the overlap with its bottom
 * clamped near the work area.
 */
using NorroTia.Core.Dock;
using System;
using System.Linq;

namespace NorroTia.Core.TopBar;

/// <summary>系统工作区预留 + 抗移位 + 铺满窗口竞争处理。</summary>
public static class TopBarReserveRules
{
    /// <summary>
    /// Width of the band at the bar's inner edge that a window may overlap without being treated as
    /// covering the bar or needing a nudge.
    /// </summary>
    public const int SeamTolerancePixels = 4;

    public static bool IsTopEdgeFree(PixelRect monitorBounds, PixelRect workingArea)
    {
        // The edge counts as free when the work area starts at or above the monitor's top, meaning
        // nothing has yet taken space there.
        return workingArea.Top <= monitorBounds.Top;
    }

    public static bool ShouldReserve(
        bool requested, bool currentlyReserved, PixelRect monitorBounds, PixelRect workingArea,
        bool nativeTopEdgeOccupied = false)
    {
        // An existing reservation bypasses the free-edge test, because our own reservation already
        // pushes the work area below the monitor top and would otherwise read as an occupied edge.
        return requested && !nativeTopEdgeOccupied && (currentlyReserved || IsTopEdgeFree(monitorBounds, workingArea));
    }

    public static PixelRect ResolveUnreservedHostArea(PixelRect monitorBounds, PixelRect nativeTaskbarSafeArea)
    {
        // An empty safe area falls back to the whole monitor.
        return nativeTaskbarSafeArea.HasArea ? nativeTaskbarSafeArea : monitorBounds;
    }

    public static PixelRect ResolveBottomHostArea(PixelRect nativeTaskbarSafeArea, int? bottomDockTop)
    {
        // The bottom dock trims the area only when its top lies strictly inside it; for example, a
        // safe area of 0..1040 with a dock top at 1000 becomes 0..1000, while a dock top of 1040
        // or null leaves the area unchanged.
        if (bottomDockTop is { } top && top > nativeTaskbarSafeArea.Top && top < nativeTaskbarSafeArea.Bottom)
        {
            return nativeTaskbarSafeArea with { Bottom = top };
        }

        return nativeTaskbarSafeArea;
    }

    public static bool IsStripAnchoredAtTop(PixelRect strip, PixelRect monitorBounds, int maxTopDriftPixels = 0)
    {
        if (!strip.HasArea || !monitorBounds.HasArea)
        {
            return false;
        }

        // A strip that starts above the monitor is not anchored.
        if (strip.Top < monitorBounds.Top)
        {
            return false;
        }

        // Negative drift is treated as zero; with a monitor top of 0 and a drift of 2, a strip top
        // of 0 to 2 passes and 3 fails.
        return strip.Top <= monitorBounds.Top + Math.Max(0, maxTopDriftPixels);
    }

    public static bool IsWorkAreaReserved(PixelRect liveWorkArea, PixelRect reservedStrip, DockEdge edge = DockEdge.Top)
    {
        if (!liveWorkArea.HasArea || !reservedStrip.HasArea)
        {
            return false;
        }

        // For a bottom bar, the work area must end at or above the strip; for a top bar, it must
        // start at or below the strip's bottom.
        return edge == DockEdge.Bottom
            ? liveWorkArea.Bottom <= reservedStrip.Top
            : liveWorkArea.Top >= reservedStrip.Bottom;
    }

    public static bool IsWindowCoveringReservedBar(PixelRect foregroundBounds, PixelRect barBounds, DockEdge edge = DockEdge.Top)
    {
        if (!foregroundBounds.HasArea || !barBounds.HasArea)
        {
            return false;
        }

        // A window with no horizontal overlap never covers the bar.
        if (foregroundBounds.Left >= barBounds.Right || foregroundBounds.Right <= barBounds.Left)
        {
            return false;
        }

        if (edge == DockEdge.Bottom)
        {
            // For a bar at 1000..1040 the seam is at 1004, so a window whose bottom is at 1003
            // does not count as covering; Math.Min keeps the seam inside bars thinner than the
            // tolerance.
            var seamTop = Math.Min(barBounds.Bottom - 1, barBounds.Top + SeamTolerancePixels);
            return foregroundBounds.Bottom > seamTop && foregroundBounds.Top < barBounds.Bottom;
        }

        // For a bar at 0..40 the seam is at 36, so a window whose top is at 37 only touches the
        // tolerated band; Math.Max keeps at least one pixel for very thin bars.
        var seamBottom = Math.Max(barBounds.Top + 1, barBounds.Bottom - SeamTolerancePixels);
        return foregroundBounds.Top < seamBottom && foregroundBounds.Bottom > barBounds.Top;
    }

    /// <summary>争夺铺满式窗口的顶栏区域（Top 边裁剪，Bottom 边 resize）。</summary>
    public static PixelRect? ComputeNudgedWindowRect(
        PixelRect visibleBounds,
        PixelRect windowRect,
        PixelRect barBounds,
        PixelRect workArea,
        bool isMaximized,
        bool isFullScreen,
        bool isTopmost,
        bool isToolOrPopup,
        bool hasOwner,
        bool hasCaption)
    {
        // Only plain, captioned, unowned, non-topmost windows in the normal state are ever moved.
        if (isMaximized || isFullScreen || isTopmost || isToolOrPopup || hasOwner || !hasCaption)
        {
            return null;
        }

        if (!visibleBounds.HasArea || !windowRect.HasArea || !barBounds.HasArea || !workArea.HasArea)
        {
            return null;
        }

        if (visibleBounds.Right <= barBounds.Left || visibleBounds.Left >= barBounds.Right)
        {
            return null;
        }

        // The target line is the lower of the bar's bottom and the work-area top, so a moved
        // window clears both.
        var reservedBottom = Math.Max(barBounds.Bottom, workArea.Top);
        // A window already within the tolerance band below the line, or lying entirely above the
        // bar, stays where it is.
        if (visibleBounds.Top >= reservedBottom - SeamTolerancePixels
            || visibleBounds.Bottom <= barBounds.Top)
        {
            return null;
        }

        var downNeed = reservedBottom - visibleBounds.Top;
        if (downNeed <= 0)
        {
            return null;
        }

        // The whole window rect, which may extend past the visible bounds, shifts by the same
        // amount as the visible top.
        var top = windowRect.Top + downNeed;
        var bottom = windowRect.Bottom + downNeed;
        // The invisible frame below the visible bottom is added back, so the limit applies to the
        // visible edge.
        var baselineBottomInset = Math.Max(0, windowRect.Bottom - visibleBounds.Bottom);
        var resizeBottomLimit = workArea.Bottom + baselineBottomInset;
        if (bottom > resizeBottomLimit)
        {
            // Example: a window at 0..1040 (visible bounds the same), a bar at 0..40 and a work
            // area at 40..1040 give downNeed 40 and bottom 1080, which is clamped to the limit of
            // 1040. The height never drops below min(height, 120), even if that means overrunning
            // the work area.
            var minHeightGuard = Math.Min(windowRect.Height, 120);
            bottom = Math.Max(top + minHeightGuard, resizeBottomLimit);
        }

        var next = new PixelRect(windowRect.Left, top, windowRect.Right, bottom);
        // Returns null when the result would equal the current rect.
        return next.HasArea && next != windowRect ? next : null;
    }
}
