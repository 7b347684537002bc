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
