/*
 * Works out which monitor edge a taskbar sits on, tells whether an auto-hidden bar is collapsed,
 * and trims a working area so content avoids the bar. GetEdge reads the edge exactly from
 * full-span geometry and the work area. InferDockedEdge is the tolerant fallback. The edge either
 * one returns drives IsCollapsedAutoHideTaskbar and AvoidTaskbar.
 */
using System;
using NorroTia.Core.Dock;

namespace NorroTia.Core.Taskbar;

/// <summary>
/// Pure geometry rules for Windows taskbar work-area state, so the layout logic can be tested
/// without a real taskbar.
/// </summary>
public static class TaskbarLayoutRules
{
    public static DockEdge? GetEdge(PixelRect taskbar, PixelRect monitor, PixelRect workArea)
    {
        // An empty rectangle gives null rather than an edge.
        if (!taskbar.HasArea || !monitor.HasArea)
            return null;
        // A horizontal bar must span the full monitor width and be under half its height. Integer
        // division is used.
        if (taskbar.Left == monitor.Left && taskbar.Right == monitor.Right && taskbar.Height < monitor.Height / 2)
        {
            // Touching the monitor top, or ending where the work area begins, marks the bar as
            // Top. For example, a bar from 1032 to 1080 on a 0–1080 monitor matches neither Top
            // test and becomes Bottom.
            if (taskbar.Top == monitor.Top || taskbar.Bottom == workArea.Top)
                return DockEdge.Top;
            if (taskbar.Bottom == monitor.Bottom || taskbar.Top == workArea.Bottom)
                return DockEdge.Bottom;
        }
        if (taskbar.Top == monitor.Top && taskbar.Bottom == monitor.Bottom && taskbar.Width < monitor.Width / 2)
        {
            if (taskbar.Left == monitor.Left || taskbar.Right == workArea.Left)
                return DockEdge.Left;
            if (taskbar.Right == monitor.Right || taskbar.Left == workArea.Right)
                return DockEdge.Right;
        }
        // Floating or partial-width bars yield null.
        return null;
    }

    /// <summary>
    /// Infers a taskbar edge from the nearest monitor edge within the given tolerance, for when
    /// the edge cannot be read from the work area.
    /// </summary>
    public static DockEdge? InferDockedEdge(PixelRect taskbar, PixelRect monitor, int edgeTolerancePixels = 32)
    {
        if (!taskbar.HasArea || !monitor.HasArea || !taskbar.Intersects(monitor))
            return null;

        // A negative tolerance is treated as 0.
        var tolerance = Math.Max(0, edgeTolerancePixels);
        if (taskbar.Height > taskbar.Width && taskbar.Width < monitor.Width / 2)
        {
            var leftGap = Math.Abs(taskbar.Left - monitor.Left);
            var rightGap = Math.Abs(monitor.Right - taskbar.Right);
            // Strict comparison means a bar equally close to both sides yields null. For example,
            // Left 10 and Right 58 on a 0–1920 monitor gives gaps of 10 and 1862, so the result is
            // Left.
            if (leftGap <= tolerance && leftGap < rightGap)
                return DockEdge.Left;
            if (rightGap <= tolerance && rightGap < leftGap)
                return DockEdge.Right;
        }

        // A square bar fails both orientation tests and returns null.
        if (taskbar.Width > taskbar.Height && taskbar.Height < monitor.Height / 2)
        {
            var topGap = Math.Abs(taskbar.Top - monitor.Top);
            var bottomGap = Math.Abs(monitor.Bottom - taskbar.Bottom);
            if (topGap <= tolerance && topGap < bottomGap)
                return DockEdge.Top;
            if (bottomGap <= tolerance && bottomGap < topGap)
                return DockEdge.Bottom;
        }
        return null;
    }

    /// <summary>
    /// True when an auto-hidden taskbar is collapsed to a strip of at most 8 px along its edge.
    /// </summary>
    public static bool IsCollapsedAutoHideTaskbar(PixelRect taskbar, PixelRect monitor, DockEdge edge)
    {
        if (!taskbar.HasArea || !monitor.HasArea)
            return false;
        // Thickness is measured from the monitor edge to the bar's inner side. For example, a
        // bottom bar with top 1078 on a monitor ending at 1080 is 2 px thick. The default arm
        // covers Bottom and any other edge value.
        var collapsedThickness = edge switch
        {
            DockEdge.Top => taskbar.Bottom - monitor.Top,
            DockEdge.Left => taskbar.Right - monitor.Left,
            DockEdge.Right => monitor.Right - taskbar.Left,
            _ => monitor.Bottom - taskbar.Top
        };
        return collapsedThickness <= TaskbarCornerRules.ExpandedTaskbarThresholdPixels;
    }

    public static PixelRect AvoidTaskbar(PixelRect workingArea, PixelRect monitor, PixelRect taskbar, DockEdge edge, int revealInset = 0)
    {
        // Only the side facing the taskbar moves inward, to the bar's inner edge or the monitor
        // edge plus revealInset, whichever reaches farther. It is clamped to keep at least 1 px of
        // the monitor and never grows the area. For example, with Top, bar bottom 2, inset 8 and
        // monitor top 0, Top becomes 8.
        return edge switch
        {
            DockEdge.Top => workingArea with { Top = Math.Max(workingArea.Top, Math.Clamp(Math.Max(taskbar.Bottom, monitor.Top + revealInset), monitor.Top, monitor.Bottom - 1)) },
            DockEdge.Bottom => workingArea with { Bottom = Math.Min(workingArea.Bottom, Math.Clamp(Math.Min(taskbar.Top, monitor.Bottom - revealInset), monitor.Top + 1, monitor.Bottom)) },
            DockEdge.Left => workingArea with { Left = Math.Max(workingArea.Left, Math.Clamp(Math.Max(taskbar.Right, monitor.Left + revealInset), monitor.Left, monitor.Right - 1)) },
            DockEdge.Right => workingArea with { Right = Math.Min(workingArea.Right, Math.Clamp(Math.Min(taskbar.Left, monitor.Right - revealInset), monitor.Left + 1, monitor.Right)) },
            _ => workingArea
        };
    }
}
