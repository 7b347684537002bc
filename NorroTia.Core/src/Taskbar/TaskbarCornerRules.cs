/*
 * Geometry and decision rules for revealing a bottom taskbar: a thin strip along the monitor's
 * bottom edge is computed either across the middle, leaving corner zones free, or across the whole
 * edge, and StripForMode picks between them and returns null when nothing usable remains. Strip
 * thickness always passes through ResolveStripThickness first. The remaining predicates compare
 * taskbar, strip and monitor rectangles to decide whether a bottom taskbar sits on this monitor or
 * is expanded, whether geometry or mode must be reapplied, and whether full-screen windows should
 * suspend the behaviour.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.Core.Taskbar;

public static class TaskbarCornerRules
{
    public const double CornerFraction = 0.15;
    public const double MinimumCornerDip = 160;
    public const int StripPixels = 2;
    public const int ExpandedTaskbarThresholdPixels = 8;

    public static int ResolveStripThickness(int collapsedTaskbarVisiblePixels)
    {
        // Keeps thickness within 2..8 pixels, so 0 becomes 2 and 20 becomes 8.
        return Math.Clamp(collapsedTaskbarVisiblePixels, StripPixels, ExpandedTaskbarThresholdPixels);
    }

    public static PixelRect MiddleStrip(PixelRect monitor, uint dpi, int stripPixels = StripPixels)
    {
        int pixels = ResolveStripThickness(stripPixels);
        // Corner width is the larger of 15% of the monitor width and 160 DIPs scaled by DPI; at
        // 1920 px and 96 DPI that is 288, and at 1280 px and 192 DPI it is 320.
        int cornerWidth = (int)Math.Round(Math.Max(
            monitor.Width * CornerFraction,
            MinimumCornerDip * dpi / 96.0));
        // Capping at the midpoint and clamping right to left means a narrow monitor yields a
        // zero-width strip instead of an inverted one.
        int left = Math.Min(monitor.Left + cornerWidth, monitor.Left + monitor.Width / 2);
        int right = Math.Max(monitor.Right - cornerWidth, left);
        return new PixelRect(left, monitor.Bottom - pixels, right, monitor.Bottom);
    }

    public static PixelRect FullEdgeStrip(PixelRect monitor, int stripPixels = StripPixels)
    {
        int pixels = ResolveStripThickness(stripPixels);
        // A zero-width rectangle at the bottom-left corner signals no strip, which Nonempty turns
        // into null.
        if (monitor.Width <= 0 || monitor.Height < pixels)
        {
            return new PixelRect(monitor.Left, monitor.Bottom, monitor.Left, monitor.Bottom);
        }

        return new PixelRect(monitor.Left, monitor.Bottom - pixels, monitor.Right, monitor.Bottom);
    }

    public static PixelRect? StripForMode(
        PixelRect monitor,
        uint dpi,
        TaskbarEdgeRevealMode mode,
        int stripPixels = StripPixels)
    {
        // Only these two modes produce a strip, and a zero-width result becomes null so callers
        // never receive an empty rectangle.
        return mode switch
        {
            TaskbarEdgeRevealMode.CornersOnly => Nonempty(MiddleStrip(monitor, dpi, stripPixels)),
            TaskbarEdgeRevealMode.Disabled => Nonempty(FullEdgeStrip(monitor, stripPixels)),
            _ => null
        };
    }

    private static PixelRect? Nonempty(PixelRect rect)
    {
        return rect.Width > 0 ? rect : null;
    }

    public static bool ShouldSuspendForFullScreen(
        bool coversMonitor,
        bool foregroundIsZoomed,
        bool hasCaptionAndThickFrame,
        bool isApplicationFrameWindow,
        bool isToolOrOverlayWindow,
        bool isTopmost)
    {
        return DockVacateRules.IsTrueFullScreen(
            coversMonitor,
            foregroundIsZoomed,
            !isApplicationFrameWindow && hasCaptionAndThickFrame,
            isToolOrOverlayWindow,
            isTopmost);
    }

    public static bool NeedsModeReapply(TaskbarMode activeMode, TaskbarMode requestedMode, string? activeProblem)
    {
        // Any non-empty problem text forces a reapply even when the modes already match.
        return activeMode != requestedMode || !string.IsNullOrEmpty(activeProblem);
    }

    public static bool IsSameMonitorBottomTaskbar(PixelRect taskbarRect, PixelRect stripBounds)
    {
        // Requires horizontal overlap, a top above the strip's bottom, and a bottom at or past it.
        return taskbarRect.Right > stripBounds.Left &&
               taskbarRect.Left < stripBounds.Right &&
               taskbarRect.Top < stripBounds.Bottom &&
               taskbarRect.Bottom >= stripBounds.Bottom;
    }

    /// <summary>
    /// Horizontal taskbar on the same monitor with bottom-edge alignment, but top strictly below
    /// monitor top.
    /// </summary>
    public static bool IsBottomTaskbarOnMonitor(PixelRect taskbarRect, PixelRect monitorBounds)
    {
        return taskbarRect.Width > taskbarRect.Height &&
               taskbarRect.Right > monitorBounds.Left &&
               taskbarRect.Left < monitorBounds.Right &&
               taskbarRect.Top > monitorBounds.Top &&
               taskbarRect.Top < monitorBounds.Bottom &&
               taskbarRect.Bottom >= monitorBounds.Bottom;
    }

    public static bool NeedsGeometryRestore(PixelRect actualBounds, PixelRect expectedBounds)
    {
        return actualBounds != expectedBounds;
    }

    public static bool IsBottomTaskbarExpanded(PixelRect taskbarRect, PixelRect stripBounds)
    {
        // With the strip bottom at 1080, a top of 1072 gives 8, which is not above the threshold,
        // so it counts as collapsed, while a top of 1040 gives 40 and counts as expanded.
        return IsSameMonitorBottomTaskbar(taskbarRect, stripBounds) &&
               stripBounds.Bottom - taskbarRect.Top > ExpandedTaskbarThresholdPixels;
    }
}
