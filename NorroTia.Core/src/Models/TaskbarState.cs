using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

/// <summary>
/// 任务栏等桌面入口的显示状态。
/// </summary>
public sealed class TaskbarState
{
    /// <summary>
    /// 桌面入口与任务栏的显示形态。
    /// </summary>
    public TaskbarMode Mode { get; set; }

    /// <summary>
    /// 是否完全隐藏。
    /// </summary>
    public bool FullHide { get; set; }

    /// <summary>
    /// 是否仅在角落呼出，默认开启。
    /// </summary>
    public bool RevealOnlyAtCorners { get; set; } = true;

    /// <summary>
    /// 边沿呼出方式，默认仅角落。
    /// </summary>
    public TaskbarEdgeRevealMode EdgeRevealMode { get; set; } = TaskbarEdgeRevealMode.CornersOnly;

    /// <summary>
    /// Holds JSON properties this class does not declare so they are kept when the state is written
    /// back.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
