/*
 * Pure rules for Dock hover magnification. EffectiveMaxScale folds the switch, the Windows
 * animation setting and MotionLevel into one maximum, and RequiredTopOverflowDip builds its
 * headroom from that maximum plus ComputeLiftDip's lift. InactiveReason, SettingDescription and
 * ToggleStatusMessage turn the same three inputs into user text, testing the combined off case
 * before each single cause. ComputeHitRegionRect and ComputeBackdropSurfaceBounds turn the
 * reserved overflow and surface offsets into pixel rectangles.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

/// <summary>
/// 悬停放大与外扩的纯规则，不依赖 WPF / P/Invoke，便于离线单测。
/// <para>
/// 约定：
/// <list type="bullet">
///   <item>距离统一以 DIP 计，UI 层再换算到像素。</item>
///   <item>缩放曲线取 <c>0.5 × (1 + cos(π × d / r))</c>，
///         保证中心最大、边缘平滑衰减。</item>
///   <item>外扩取 <c>(maxScale − 1) × iconSize + abs(lift) + 10</c> DIP（向上取整）。</item>
///   <item>动效为 off 或系统动画关闭时，放大视为关闭。</item>
/// </list>
/// </para>
/// </summary>
public static class DockMagnificationRules
{
    /// <summary>影响半径，单位为「标准单元」（相对标准图标尺寸）。</summary>
    public const double InfluenceRadiusCells = 2.2;

    /// <summary>
    /// 顶部外扩额外预留的安全 DIP。
    /// </summary>
    public const double OverflowSafetyDip = 10.0;

    /// <summary>
    /// 标准动效下，图标抬升量占 (scale − 1) × 图标尺寸的比例。
    /// </summary>
    private const double StandardLiftFraction = 0.16;

    /// <summary>
    /// SettingDescription returns this when InactiveReason gives null.
    /// </summary>
    public const string DefaultSettingDescription = "鼠标靠近 Dock 图标时按距离平滑放大（macOS 风格），遵守动效与系统动画设置";

    /// <summary>把用户配置的最大缩放夹紧到允许的安全范围，无效值回落到合理默认。</summary>
    public static double ClampScale(double scale)
    {
        // NaN and infinities map to 1.5, since Math.Clamp would pass NaN through and pin +infinity
        // at 1.7; finite values clamp, e.g. 2.0 becomes 1.7 and 1.0 becomes 1.2.
        if (!double.IsFinite(scale))
        {
            return 1.5;
        }
        return Math.Clamp(scale, 1.2, 1.7);
    }

    /// <summary>
    /// 放大已开启但因系统动画或动效设置而不生效时，返回原因说明；否则返回 null。
    /// </summary>
    public static string InactiveReason(
        bool enabled,
        MotionLevel motion,
        bool systemAnimationsEnabled)
    {
        // A disabled switch yields null, so the text only explains why an enabled feature is idle.
        if (!enabled)
        {
            return null;
        }

        // The combined case must come first; otherwise the single-cause branches below would name
        // only one of the two blockers.
        if (!systemAnimationsEnabled && motion == MotionLevel.Off)
        {
            return "当前 Windows 已关闭动画效果，且下方「尺寸与高级 → 动效」设为关闭，悬停放大暂不生效"
                + "（请开启 Windows「设置 → 辅助功能 → 视觉效果 → 动画效果」并将动效改为标准或减弱）";
        }

        if (!systemAnimationsEnabled)
        {
            return "当前 Windows 已关闭动画效果，悬停放大暂不生效"
                + "（可在 Windows「设置 → 辅助功能 → 视觉效果 → 动画效果」中开启）";
        }

        if (motion == MotionLevel.Off)
        {
            return "当前「动效」已关闭，悬停放大暂不生效"
                + "（可在下方「尺寸与高级 → 动效」中改为标准或减弱）";
        }

        return null;
    }

    public static string SettingDescription(
        bool enabled,
        MotionLevel motion,
        bool systemAnimationsEnabled)
    {
        // Both the disabled case and the fully active case fall back to the default description.
        return InactiveReason(enabled, motion, systemAnimationsEnabled)
            ?? DefaultSettingDescription;
    }

    public static string ToggleStatusMessage(
        bool enabled,
        MotionLevel motion,
        bool systemAnimationsEnabled)
    {
        if (!enabled)
        {
            return "已关闭 Dock 悬停放大";
        }

        // Same precedence as InactiveReason: combined cause, then Windows animations, then the
        // Dock motion setting.
        if (!systemAnimationsEnabled && motion == MotionLevel.Off)
        {
            return "已开启悬停放大，但 Windows 动画与 Dock 动效均已关闭，暂不生效";
        }

        if (!systemAnimationsEnabled)
        {
            return "已开启悬停放大，但 Windows 已关闭动画效果，暂不生效";
        }

        if (motion == MotionLevel.Off)
        {
            return "已开启悬停放大，但 Dock「动效」已关闭，暂不生效";
        }

        return "已开启 Dock 悬停放大";
    }

    /// <summary>
    /// 实际生效的最大缩放。
    /// 开关打开、系统动画允许且动效未关闭时返回夹紧后的用户配置 maxScale；否则返回 1（不放大）。
    /// </summary>
    public static double EffectiveMaxScale(
        bool enabled,
        double configuredMaxScale,
        MotionLevel motion,
        bool systemAnimationsEnabled)
    {
        // Any blocker gives 1.0, which RequiredTopOverflowDip treats as no magnification and
        // reserves no headroom for.
        if (!enabled || !systemAnimationsEnabled || motion == MotionLevel.Off)
        {
            return 1.0;
        }
        return ClampScale(configuredMaxScale);
    }

    /// <summary>
    /// 用余弦核计算缩放。
    /// <list type="number">
    ///   <item>距离 ≥ 影响半径时返回 1（保持标准尺寸）。</item>
    ///   <item>距离 = 0 时返回 maxScale。</item>
    ///   <item>中间用 <c>0.5 × (1 + cos(π × d / r))</c> 的平滑曲线，端点正确衔接。</item>
    /// </list>
    /// </summary>
    public static double ComputeScale(double distanceDip, double influenceRadiusDip, double maxScale)
    {
        // A non-positive radius would divide by zero below, and a maxScale at or below 1 has
        // nothing to grow.
        if (maxScale <= 1.0
            || influenceRadiusDip <= 0
            || !double.IsFinite(distanceDip)
            || !double.IsFinite(influenceRadiusDip)
            || !double.IsFinite(maxScale))
        {
            return 1.0;
        }

        // Distance is taken as absolute, so icons on either side of the cursor scale the same.
        double absDistance = Math.Abs(distanceDip);
        if (absDistance >= influenceRadiusDip)
        {
            return 1.0;
        }

        // 0.5*(1 + cos(π * d/r)) 在 d=0 → 1，在 d→r → 0，单调递减；
        // η in [0, 1]，scale = 1 + (max-1) * η
        double angle = Math.PI * (absDistance / influenceRadiusDip);
        // Example: d = r/2 gives angle π/2 and eta 0.5, so maxScale 1.5 yields 1.25.
        double eta = 0.5 * (1.0 + Math.Cos(angle));
        return 1.0 + (maxScale - 1.0) * eta;
    }

    /// <summary>
    /// 图标向上抬升的 DIP（负值表示向上）。
    /// <para>
    /// 仅标准动效下生效，抬升量 = (scale − 1) × <paramref name="iconSizeDip"/> × 0.16。
    /// </para>
    /// </summary>
    public static double ComputeLiftDip(
        double scale,
        double iconSizeDip,
        MotionLevel motion)
    {
        // Only Standard motion lifts; Reduced, Off and unscaled icons stay at 0.
        if (motion != MotionLevel.Standard || scale <= 1.0 || iconSizeDip <= 0)
        {
            return 0;
        }

        // Example: scale 1.5, icon 48 DIP gives 0.5 × 48 × 0.16 = 3.84, returned as −3.84
        // (upward).
        return -((scale - 1.0) * iconSizeDip * StandardLiftFraction);
    }

    /// <summary>
    /// 悬停平滑的每秒跟随比例；动效关闭时为无穷大（瞬变）。
    /// </summary>
    public static double SmoothingRatePerSecond(MotionLevel motion)
    {
        // Reduced uses a larger rate than Standard; every other level, including Off, maps to
        // infinity.
        return motion switch
        {
            MotionLevel.Standard => 18.0,
            MotionLevel.Reduced => 34.0,
            _ => double.PositiveInfinity,
        };
    }

    /// <summary>
    /// 光标移出图标栏后的归位时长：标准 130ms，减弱 70ms，其余为瞬变。
    /// </summary>
    public static TimeSpan ReturnDuration(MotionLevel motion)
    {
        // Any level other than Standard or Reduced returns zero.
        return motion switch
        {
            MotionLevel.Standard => TimeSpan.FromMilliseconds(130),
            MotionLevel.Reduced => TimeSpan.FromMilliseconds(70),
            _ => TimeSpan.Zero,
        };
    }

    /// <summary>
    /// 计算顶部外扩预留高度（DIP）。
    /// <list type="bullet">
    ///   <item>生效放大系数 ≤ 1 → 返回 0，不预留外扩。</item>
    ///   <item>否则 <c>overflow = (maxScale − 1) × iconSize + abs(lift) + safety</c>，向上取整。</item>
    /// </list>
    /// </summary>
    public static double RequiredTopOverflowDip(
        bool enabled,
        double configuredMaxScale,
        double iconSizeDip,
        MotionLevel motion,
        bool systemAnimationsEnabled)
    {
        // Reusing EffectiveMaxScale makes the overflow 0 whenever magnification cannot take
        // effect.
        double effectiveMax = EffectiveMaxScale(enabled, configuredMaxScale, motion, systemAnimationsEnabled);
        if (effectiveMax <= 1.0 || iconSizeDip <= 0)
        {
            return 0;
        }

        double baseHeadroom = (effectiveMax - 1.0) * iconSizeDip;
        double lift = Math.Abs(ComputeLiftDip(effectiveMax, iconSizeDip, motion));
        // Example, Standard, max 1.5, icon 48: 24 + 3.84 + 10 = 37.84, rounded up to 38; Reduced
        // has no lift, giving 34.
        return Math.Ceiling(baseHeadroom + lift + OverflowSafetyDip);
    }

    /// <summary>
    /// 新旧外扩任一为 0（即外扩出现或消失）时返回 true，UI 层据此决定是否重置 slot。
    /// </summary>
    public static bool ShouldResetSlotsOnOverflowChange(double previousTopOverflowDip, double nextTopOverflowDip)
    {
        // Treats zero or negative as no overflow, so it is true when overflow appears or
        // disappears and false when only its size changes between two positive values.
        return nextTopOverflowDip <= 0 || previousTopOverflowDip <= 0;
    }

    /// <summary>
    /// 计算不含外扩区域的核心命中矩形（物理像素，窗口坐标）。
    /// 正在放大、正在形变动画或没有外扩时返回 null，表示整窗命中。
    /// </summary>
    public static PixelRect? ComputeHitRegionRect(
        int windowWidthPx,
        int windowHeightPx,
        int topOverflowPx,
        bool isMagnificationActive,
        bool isMorphAnimating)
    {
        return ComputeHitRegionRect(
            windowWidthPx,
            windowHeightPx,
            DockEdge.Bottom,
            topOverflowPx,
            isMagnificationActive,
            isMorphAnimating);
    }

    public static PixelRect? ComputeHitRegionRect(
        int windowWidthPx,
        int windowHeightPx,
        DockEdge edge,
        int overflowPx,
        bool isMagnificationActive,
        bool isMorphAnimating)
    {
        // Null means the whole window takes hits; while magnifying or morphing, the overflow strip
        // must stay hittable.
        if (windowWidthPx <= 0
            || windowHeightPx <= 0
            || overflowPx <= 0
            || isMagnificationActive
            || isMorphAnimating)
        {
            return null;
        }

        // After DockEdgeRules.Normalize, Left and Right trim a side strip, and every other edge is
        // handled as bottom docking with the strip on top.
        var normalizedEdge = DockEdgeRules.Normalize(edge);
        switch (normalizedEdge)
        {
            case DockEdge.Left:
            {
                // The upper bound width − 1 keeps at least one column: width 100 with overflow 150
                // clamps to 99, leaving Right = 1.
                int clampedRight = Math.Clamp(overflowPx, 0, Math.Max(0, windowWidthPx - 1));
                // Only reachable when width is 1, where the bound collapses to 0.
                if (clampedRight <= 0)
                {
                    return null;
                }

                // Left docking excludes the strip on the window's right side.
                return new PixelRect(
                    Left: 0,
                    Top: 0,
                    Right: windowWidthPx - clampedRight,
                    Bottom: windowHeightPx);
            }

            case DockEdge.Right:
            {
                // Right docking excludes the strip on the left, starting the core rectangle at the
                // clamped offset.
                int clampedLeft = Math.Clamp(overflowPx, 0, Math.Max(0, windowWidthPx - 1));
                if (clampedLeft <= 0)
                {
                    return null;
                }

                return new PixelRect(
                    Left: clampedLeft,
                    Top: 0,
                    Right: windowWidthPx,
                    Bottom: windowHeightPx);
            }

            default:
            {
                // Bottom docking excludes the top strip: height 120 with overflow 38 gives Top 38,
                // Bottom 120.
                int clampedBottom = Math.Clamp(overflowPx, 0, Math.Max(0, windowHeightPx - 1));
                if (clampedBottom <= 0)
                {
                    return null;
                }

                return new PixelRect(
                    Left: 0,
                    Top: clampedBottom,
                    Right: windowWidthPx,
                    Bottom: windowHeightPx);
            }
        }
    }

    /// <summary>
    /// 计算透明背板的物理像素范围及其相对窗口的偏移量。
    /// 形变动画中或窗口无面积时返回整窗、偏移为 0。
    /// </summary>
    public static (PixelRect SurfaceBounds, int TopOffsetPx) ComputeBackdropSurfaceBounds(
        PixelRect windowBounds,
        int surfaceTopOffsetPx,
        bool isMorphAnimating)
    {
        // Zero left offset and zero width and height tell the full overload to span all space
        // below the top offset.
        var geometry = ComputeBackdropSurfaceBounds(
            windowBounds,
            0,
            surfaceTopOffsetPx,
            0,
            0,
            isMorphAnimating);
        return (geometry.SurfaceBounds, geometry.TopOffsetPx);
    }

    public static (PixelRect SurfaceBounds, int LeftOffsetPx, int TopOffsetPx) ComputeBackdropSurfaceBounds(
        PixelRect windowBounds,
        int surfaceLeftOffsetPx,
        int surfaceTopOffsetPx,
        int surfaceWidthPx,
        int surfaceHeightPx,
        bool isMorphAnimating)
    {
        // Morphing or an empty window returns the full window with zero offsets.
        if (isMorphAnimating || !windowBounds.HasArea)
        {
            return (windowBounds, 0, 0);
        }

        // Offsets clamp into 0 … size − 1, so negatives become 0 and at least one pixel remains.
        int clampedLeft = Math.Clamp(surfaceLeftOffsetPx, 0, Math.Max(0, windowBounds.Width - 1));
        int clampedTop = Math.Clamp(surfaceTopOffsetPx, 0, Math.Max(0, windowBounds.Height - 1));
        int availableWidth = windowBounds.Width - clampedLeft;
        int availableHeight = windowBounds.Height - clampedTop;
        // A non-positive size takes all remaining space; a positive one is capped, e.g. width 200,
        // offset 30, requested 250 gives 170.
        int width = surfaceWidthPx > 0
            ? Math.Clamp(surfaceWidthPx, 1, availableWidth)
            : availableWidth;
        int height = surfaceHeightPx > 0
            ? Math.Clamp(surfaceHeightPx, 1, availableHeight)
            : availableHeight;
        // The surface is translated by the window's own origin, and the returned offsets are the
        // clamped values, not the requested ones.
        return (
            new PixelRect(
                windowBounds.Left + clampedLeft,
                windowBounds.Top + clampedTop,
                windowBounds.Left + clampedLeft + width,
                windowBounds.Top + clampedTop + height),
            clampedLeft,
            clampedTop);
    }
}
