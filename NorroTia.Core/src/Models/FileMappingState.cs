/*
 * Serializable entry for one mapped path, with an optional title and a sort order; unknown JSON
 * properties are kept across load and save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class FileMappingState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public string? Title { get; set; }
    public int Order { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
