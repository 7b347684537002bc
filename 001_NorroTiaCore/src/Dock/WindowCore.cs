using System.Linq;

namespace NorroTia.Core.Dock;

/// <summary>
/// 窗口候选信息，供 <see cref="WindowActivationRules.SelectActivationTarget"/> 挑选激活目标。
/// </summary>
/// <param name="Handle">顶层候选窗口句柄。</param>
/// <param name="IsMinimized">是否处于最小化态。</param>
/// <param name="IsEnabled">是否已启用（被模态/认证窗口禁用会返回 false）。</param>
/// <param name="HasEnabledPopup">是否存在已启用的拥有弹窗（如登录/验证码）。</param>
/// <param name="HasTitle">标题是否非空白（无标题窗口不应被自动选为目标）。</param>
public sealed record WindowCandidateInfo(
    nint Handle,
    bool IsMinimized,
    bool IsEnabled,
    bool HasEnabledPopup,
    bool HasTitle)
{
    /// <summary>是否有可被直接激活的状态（窗口本身启用 或 存在启用的拥有弹窗）。</summary>
    public bool CanActivateDirectly => IsEnabled || HasEnabledPopup;
}

/// <summary>
/// 窗口激活/切换相关的判定规则与提示消息。
/// </summary>
public static class WindowActivationRules
{
    /// <summary>判断 <paramref name="candidate"/> 是否就是 <paramref name="window"/> 或其拥有的弹窗（最多沿拥有链上溯 8 层）。</summary>
    /// <remarks>仅当候选窗口本身或沿拥有链逐级上溯能到达 <paramref name="window"/> 时返回 true。</remarks>
    public static bool IsWindowOrOwnedPopup(nint window, nint candidate, Func<nint, nint> readOwner)
    {
        // The depth cap of 8 ends the walk even if readOwner loops. A popup more than 7 owners
        // below window returns false, and an owner of 0 ends the chain early.
        for (var depth = 0; depth < 8 && candidate != 0; depth++)
        {
            if (candidate == window)
            {
                return true;
            }

            candidate = readOwner(candidate);
        }

        return false;
    }

    /// <summary>
    /// 仅在同一次输入事件期间、且前台根未变（或当前无前台根）时允许重试 SetForegroundWindow，
    /// 以遵守 Windows 前台 / 输入空闲规则。
    /// </summary>
    public static bool CanRetryForegroundRequest(
        nint originalForegroundRoot,
        nint currentForegroundRoot,
        uint? inputTickAtRequest,
        uint? currentInputTick)
    {
        // A request without a tick can never match, so retrying then is never allowed. A null
        // current tick also fails.
        var sameInputEvent = inputTickAtRequest.HasValue
            && inputTickAtRequest == currentInputTick;
        // A foreground root of 0 still permits a retry. Any other new root means another window
        // took the foreground.
        return sameInputEvent
            && (currentForegroundRoot == 0
                || currentForegroundRoot == originalForegroundRoot);
    }

    /// <summary>判断一个顶层窗口是否应被纳入枚举结果。</summary>
    /// <remarks>App 窗口（含最小化）只要未被隐藏即视作候选，且优先于 ToolWindow 标记；
    /// 非 App 窗口排除 ToolWindow / NoActivate / 已隐藏 / 几何无效 / 点击穿透态窗口。</remarks>
    public static bool ShouldIncludeTopLevelWindow(
        bool isAppWindow,
        bool isToolWindow,
        bool isNoActivate,
        bool isCloaked,
        bool isMinimized,
        bool isLayeredClickThrough,
        bool isDisabled,
        bool hasTitle,
        int width,
        int height)
    {
        // App windows skip the tool and no-activate exclusions here, but the cloaked check below
        // still drops them.
        if (!isAppWindow && (isToolWindow || isNoActivate))
        {
            return false;
        }

        // 被系统隐藏（cloaked）的窗口不纳入。
        if (isCloaked)
        {
            return false;
        }

        // App windows return before the size checks, so a minimized or tiny app window is still
        // kept.
        if (isAppWindow)
        {
            return true;
        }

        // A minimized non-app window is kept whatever its size, click-through or disabled state.
        if (!isMinimized)
        {
            // A width or height of 0 or 1 excludes the window.
            if (width <= 1 || height <= 1)
            {
                return false;
            }

            if (isLayeredClickThrough)
            {
                return false;
            }

            // 禁用且无标题的窗口，大概率是载入遮罩层
            if (isDisabled && !hasTitle)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// 从存活窗口集合中挑一个「最能代表该应用当前界面」的窗口。
    /// <para>当提供了 <paramref name="attentionPriority"/> 时，先在可直切窗口中挑注意力等级 ≥ 2 的，
    /// 其次挑等级 ≥ 1 的；都没有时回退到全部候选。</para>
    /// <para>挑选时优先非最小化、可直切、有标题的窗口。</para>
    /// </summary>
    /// <param name="attentionPriority">窗口句柄 → 注意力等级；未提供时只按候选状态挑选。</param>
    /// <returns>挑选出的目标窗口；候选集为空时返回 null。</returns>
    public static WindowCandidateInfo? SelectActivationTarget(
        IReadOnlyList<WindowCandidateInfo> liveWindows,
        Func<nint, int>? attentionPriority = null)
    {
        ArgumentNullException.ThrowIfNull(liveWindows);
        if (liveWindows.Count == 0)
        {
            return null;
        }

        // 注意力优先的选取：把可直切窗口按等级从高到低逐桶择优。
        if (attentionPriority != null)
        {
            // Only directly activatable windows are bucketed. If none has level 1 or higher, the
            // code falls back to the full list, disabled windows included.
            var directly = liveWindows.Where(w => w.CanActivateDirectly).ToArray();
            if (directly.Length > 0)
            {
                // attentionPriority can be called twice per window, so it should return stable
                // values. With levels A=0, B=1 and C=3, C is chosen from this bucket.
                var strong = directly.Where(w => attentionPriority(w.Handle) >= 2).ToArray();
                if (strong.Length > 0)
                {
                    return PickPreferredCandidate(strong);
                }

                var loose = directly.Where(w => attentionPriority(w.Handle) >= 1).ToArray();
                if (loose.Length > 0)
                {
                    return PickPreferredCandidate(loose);
                }
            }
        }

        return PickPreferredCandidate(liveWindows);
    }

    /// <summary>从已筛定的候选集中挑一个：优先①非最小化且可直切且有标题 → ②非最小化且可直切 →
    /// ③最小化且可直切且有标题 → ④最小化且可直切 → 候选集首个。</summary>
    private static WindowCandidateInfo PickPreferredCandidate(
        IReadOnlyList<WindowCandidateInfo> candidates)
    {
        // Ties go to list order. The final fallback may return a window that cannot be activated
        // directly, and callers must pass a non-empty list.
        return candidates.FirstOrDefault(w => !w.IsMinimized && w.CanActivateDirectly && w.HasTitle)
            ?? candidates.FirstOrDefault(w => !w.IsMinimized && w.CanActivateDirectly)
            ?? candidates.FirstOrDefault(w => w.IsMinimized && w.CanActivateDirectly && w.HasTitle)
            ?? candidates.FirstOrDefault(w => w.IsMinimized && w.CanActivateDirectly)
            ?? candidates[0];
    }

    /// <summary>
    /// 格式化「切换被阻止」时的提示消息（判定依据 UAC 完整性分层）。
    /// </summary>
    /// <param name="targetElevated">目标窗口进程以高完整性（管理员）运行。</param>
    /// <param name="foregroundElevated">当前前台进程以高完整性（管理员）运行。</param>
    public static string FormatSwitchBlockedMessage(
        string displayName,
        bool targetElevated,
        bool foregroundElevated)
    {
        var safe = string.IsNullOrWhiteSpace(displayName) ? "该应用" : displayName;
        // When both processes are elevated, the message about the target wins.
        if (targetElevated)
        {
            return $"{safe} 正在以管理员身份运行，Windows 不允许普通权限的 Dock 切换它。";
        }

        if (foregroundElevated)
        {
            return $"当前前台是管理员程序，Windows 阻止了切换到 {safe}，已闪烁提醒";
        }

        return $"Windows 阻止了切换到 {safe}，已闪烁提醒";
    }

    /// <summary>
    /// 格式化「无法打开 Windows 开始菜单」时的提示消息（判定依据 UAC 完整性分层）。
    /// </summary>
    /// <param name="taskbarElevated">Explorer 任务栏进程以高完整性（管理员）运行。</param>
    /// <param name="foregroundElevated">当前前台进程以高完整性（管理员）运行。</param>
    public static string FormatStartMenuBlockedMessage(bool taskbarElevated, bool foregroundElevated)
    {
        // When both are elevated, the message about the taskbar wins.
        if (taskbarElevated)
        {
            return "Windows 资源管理器正在以管理员身份运行，普通权限的 Dock 无法打开开始菜单，请按键盘 Win 键。";
        }

        if (foregroundElevated)
        {
            return "当前前台是管理员程序，Windows 阻止了打开开始菜单。请先切换到其他窗口或按键盘 Win 键。";
        }

        return "无法打开 Windows 开始菜单，请稍后重试。";
    }
}
