using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

/// <summary>Per-screen settings; keys are normalized monitor keys.</summary>
public sealed class MultiScreenState
{
    public bool IsEnabled { get; set; }

    /// <summary>Screen that holds the root (global) profile; null follows the primary screen.</summary>
    public string? RootMonitorKey { get; set; }

    public Dictionary<string, ScreenProfileState> Screens { get; set; } = new();

    public Dictionary<string, ScreenSurfacePreferences> SurfacePreferences { get; set; } = new();

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Desktop layout and identity of one non-root screen.</summary>
public sealed class ScreenProfileState
{
    public string? MonitorKey { get; set; }

    public string? LastKnownDeviceName { get; set; }

    public string? DisplayLabel { get; set; }

    public string? HardwareModelId { get; set; }

    public string? FriendlyName { get; set; }

    public DesktopExperienceState Experience { get; set; } = new();

    /// <summary>Id of the todo widget that is this screen's primary todo, in "D" format.</summary>
    public string? PrimaryTodoId { get; set; }

    public List<QuickPlaceState> QuickPlaces { get; set; } = [];

    /// <summary>PrimaryTodoId as a Guid; null when unset, unparsable or empty.</summary>
    [JsonIgnore]
    public Guid? ParsedPrimaryTodoId =>
        Guid.TryParse(PrimaryTodoId, out var id) && id != Guid.Empty ? id : null;

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
