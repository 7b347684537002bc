/*
 * Mutable quick-place entry for System.Text.Json that keeps JSON properties it does not recognize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class QuickPlaceState
{
    public string Name { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to "folder" when the JSON omits it or the object is built without one.
    /// </summary>
    public string Icon { get; set; } = "folder";

    /// <summary>
    /// System.Text.Json puts JSON properties that match no member here on read and writes them back
    /// on write, so unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
