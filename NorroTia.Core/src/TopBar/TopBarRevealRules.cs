/*
 * Decides when the pointer at a screen edge should reveal the bar. IsInRevealZone tests a thin
 * strip along the top or bottom edge. That strip can exclude a horizontal span, which
 * ComputeCaptionButtonExclusion derives from the right end of the foreground window where its
 * caption buttons sit. ShouldTriggerRevealAfterDwell records when the pointer entered the zone in
 * a caller-held ref tick, and delays the reveal only when a maximized or covering window sits
 * under the pointer. IsPointerOverBar is a plain hit test on the visible bar.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using System;
using System.Linq;

namespace NorroTia.Core.TopBar;

/// <summary>Dwell 边沿触发 + 按键收口 + 胶囊按钮排除条。</summary>
public static class TopBarRevealRules
{
    /// <summary>
    /// Expressed in device-independent units; ComputeCaptionButtonExclusion takes its width in
    /// pixels.
    /// </summary>
    public const double CaptionButtonsExclusionDip = 160; // 窗口按钮条 + 与标题文字的呼吸空隙（出现在右侧）

    // 最大化/铺满居中窗口时，指针贴窗顶等多久才弹出重叠顶栏；0 = 立即；比小触发带慢一拍，
    // 指针掠过标题文字不弹窗（「指针顶着最大化窗口 + 多等一会」再调出）。
    public const long MaximizedOverlapRevealDelayMs = 350;

    /// <summary>
    /// The caller must keep the same entry-time variable across polls. Leaving the zone or holding
    /// the left button resets it to null, so a drag along the edge never reveals the bar and each
    /// re-entry restarts the delay.
    /// </summary>
    public static bool ShouldTriggerRevealAfterDwell(
        bool inRevealZone,
        bool overlapIsMaximizedOrCovering,
        bool isCurrentlyShown,
        ref long? enteredRevealZoneSinceTickMs,
        bool leftButtonDown,
        long nowTickMs)
    {
        if (!inRevealZone || leftButtonDown)
        {
            enteredRevealZoneSinceTickMs = null;
            return false;
        }

        if (enteredRevealZoneSinceTickMs is null)
        {
            enteredRevealZoneSinceTickMs = nowTickMs;
        }

        // When the bar is already shown or nothing covers the edge, the reveal is immediate, but
        // the entry time is still recorded.
        if (isCurrentlyShown || !overlapIsMaximizedOrCovering)
        {
            return true;
        }

        // With entry at tick 1000, tick 1349 returns false and tick 1350 returns true.
        return nowTickMs - enteredRevealZoneSinceTickMs.Value >= MaximizedOverlapRevealDelayMs;
    }

    public static bool IsInRevealZone(
        int cursorX, int cursorY, PixelRect zoneBounds, int revealDepth)
    {
        return IsInRevealZone(cursorX, cursorY, zoneBounds, revealDepth, null);
    }

    public static bool IsInRevealZone(
        int cursorX, int cursorY, PixelRect zoneBounds, int revealDepth,
        (int Left, int Right)? excludedHorizontalSpan,
        DockEdge edge = DockEdge.Top)
    {
        // The depth is at least one pixel, and the strip is clamped inside the zone; a top zone of
        // 0..40 with depth 2 covers rows 0 and 1.
        var depth = Math.Max(1, revealDepth);
        var stripTop = edge == DockEdge.Bottom ? Math.Max(zoneBounds.Top, zoneBounds.Bottom - depth) : zoneBounds.Top;
        var stripBottom = edge == DockEdge.Bottom ? zoneBounds.Bottom : Math.Min(zoneBounds.Bottom, zoneBounds.Top + depth);
        if (cursorY < stripTop || cursorY >= stripBottom)
        {
            return false;
        }

        if (cursorX < zoneBounds.Left || cursorX >= zoneBounds.Right)
        {
            return false;
        }

        // The excluded span is half-open, like the zone bounds.
        if (excludedHorizontalSpan is { } span && cursorX >= span.Left && cursorX < span.Right)
        {
            return false;
        }

        return true;
    }

    public static bool IsPointerOverBar(
        int cursorX, int cursorY, bool isVisible, PixelRect barBounds)
    {
        return isVisible
               && barBounds.HasArea
               && cursorX >= barBounds.Left
               && cursorX < barBounds.Right
               && cursorY >= barBounds.Top
               && cursorY < barBounds.Bottom;
    }

    /// <summary>
    /// Returns null when the window does not touch the bar or the width is not positive.
    /// </summary>
    public static (int Left, int Right)? ComputeCaptionButtonExclusion(
        PixelRect foregroundBounds, PixelRect barBounds, int exclusionWidthPixels)
    {
        if (!foregroundBounds.HasArea
            || !barBounds.HasArea
            || exclusionWidthPixels <= 0
            || !foregroundBounds.Intersects(barBounds))
        {
            return null;
        }

        // The span ends at the window's right edge and extends leftward by the width, clamped to
        // the bar; a window at 100..900 with a width of 160 gives 740..900.
        var right = Math.Min(foregroundBounds.Right, barBounds.Right);
        var left = Math.Max(
            Math.Max(foregroundBounds.Left, foregroundBounds.Right - exclusionWidthPixels),
            barBounds.Left);
        // Clamping can leave an empty span, which is reported as null.
        return left >= right ? null : (left, right);
    }
}
