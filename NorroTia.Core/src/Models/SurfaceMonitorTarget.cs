/*
 * Decides which monitor a wallpaper surface belongs to. A blank key follows the primary monitor,
 * and any other key must match exactly one persistent monitor identity.
 */
namespace NorroTia.Core.Models;

/// <summary>
/// 壁纸表面跟随主屏或按稳定屏幕身份定位的纯规则。WPF 与 Avalonia 只提供屏幕列表和窗口宿主；
/// 解析空白、身份匹配和重复/缺失处理留在这里验证。
/// </summary>
public readonly record struct SurfaceMonitorTarget(
    string? MonitorKey,
    bool IsPrimary,
    bool IsPersistentIdentity);

public static class SurfaceMonitorTargetRules
{
    public static bool FollowsPrimary(string? monitorKey) => string.IsNullOrWhiteSpace(monitorKey);

    /// <summary>
    /// Any mode other than the three named ones enables the surface only when it is globally
    /// enabled and this monitor is the default target.
    /// </summary>
    public static bool IsEnabledOnMonitor(bool defaultEnabled, bool isDefaultTarget, ScreenSurfaceEnableMode mode) => mode switch
    {
        ScreenSurfaceEnableMode.Enabled => true,
        ScreenSurfaceEnableMode.Disabled => false,
        ScreenSurfaceEnableMode.FollowGlobal => defaultEnabled,
        _ => defaultEnabled && isDefaultTarget,
    };

    public static int? ResolveIndex(string? monitorKey, IReadOnlyList<SurfaceMonitorTarget> monitors)
    {
        var followsPrimary = FollowsPrimary(monitorKey);
        int? index = null;
        for (var i = 0; i < monitors.Count; i++)
        {
            var monitor = monitors[i];
            // Non-persistent monitors never match a key, even an equal one. Only the requested key
            // is trimmed before the case-insensitive comparison.
            var isMatch = followsPrimary
                ? monitor.IsPrimary
                : monitor.IsPersistentIdentity &&
                  string.Equals(monitor.MonitorKey, monitorKey?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!isMatch) continue;
            // A second match returns null at once, so two primaries or two monitors sharing a key
            // resolve to no target instead of the first.
            if (index is not null) return null;
            index = i;
        }
        return index;
    }
}
