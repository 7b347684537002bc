/*
 * Holds the serializable desktop state: the active preset and component states, which start from
 * the default set, while unmatched JSON properties are kept for round-tripping.
 */
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class DesktopExperienceState
{
    public DesktopLayoutPreset ActivePreset { get; set; }

    public List<DesktopComponentState> Components { get; set; } = DesktopExperienceRules.CreateDefaultComponents();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Throws InvalidOperationException when no component has this kind; with duplicates, the first
    /// in list order wins.
    /// </summary>
    public DesktopComponentState GetComponent(DesktopComponentKind kind) =>
        Components.First(component => component.Kind == kind);
}
