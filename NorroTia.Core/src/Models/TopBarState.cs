using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class TopBarState
{
    public bool IsEnabled { get; set; }

    /// <summary>Screen the top bar is shown on; null follows the primary screen.</summary>
    public string? MonitorKey { get; set; }

    public bool FollowCardLook { get; set; } = true;

    public double SurfaceOpacity { get; set; } = LauncherAppearanceState.DefaultSurfaceOpacity;

    /// <summary>The search popup's web engine (<c>TopBarSearchRowRules.ResolveEngine</c>); null is Bing.</summary>
    public string? SearchEngineKey { get; set; }

    public string? SearchCustomUrlTemplate { get; set; }

    /// <summary>Full path of the user's BatteryHub.exe for the peripheral batteries; null when none is configured.</summary>
    public string? BatteryHubPath { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
