/*
 * Merges repeated launch requests per app key: TryAcquire reads the injected clock and rejects a
 * key whose last recorded launch is under CooldownMs old, otherwise it stores the new time. Clear
 * drops a key so its next request passes.
 */
namespace NorroTia.Core.Dock;

/// <summary>
/// 每个 Dock 应用的短启动冷却状态。
/// <para>
/// 作用：把冷却窗口内对同一应用的多次启动请求合并为一次实际启动。
/// </para>
/// <para>
/// 该类是确定性的（时钟由调用方注入），适合离线单测。
/// </para>
/// </summary>
public sealed class DockLaunchCooldown
{
    /// <summary>
    /// 冷却窗口（毫秒）。
    /// </summary>
    public const int CooldownMs = 2500;
    private readonly Func<long> getNowMs;
    private readonly Dictionary<string, long> _lastLaunched;

    public DockLaunchCooldown(Func<long> clock)
    {
        getNowMs = clock;
        // Keys compare case-insensitively, so "App" and "app" share one cooldown.
        _lastLaunched = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 尝试占用启动配额。返回 <c>true</c>：当前可以真正启动，并记录本次启动时间；
    /// 返回 <c>false</c>：仍在冷却期内，调用方应该忽略这次点击。
    /// </summary>
    public bool TryAcquire(string appKey)
    {
        if (string.IsNullOrWhiteSpace(appKey))
        {
            // Null or blank keys are never tracked and always pass.
            return true;
        }

        long now = getNowMs();
        // A rejected request does not refresh the timestamp: after a launch at 1000, a request at
        // 3400 fails (2400 < 2500) and one at 3500 passes.
        if (_lastLaunched.TryGetValue(appKey, out long lastMs)
            && (now - lastMs) < CooldownMs)
        {
            return false;
        }

        _lastLaunched[appKey] = now;
        return true;
    }

    /// <summary>
    /// 主动清除冷却。
    /// </summary>
    public void Clear(string appKey)
    {
        if (!string.IsNullOrWhiteSpace(appKey))
        {
            _lastLaunched.Remove(appKey);
        }
    }
}
