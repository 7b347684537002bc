/*
 * Persisted update-check settings: the last check time, null until set, and an auto-check flag
 * that defaults to true. Unknown JSON fields are preserved.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

public sealed class UpdateState
{
    public DateTimeOffset? LastCheckedAt { get; set; }
    public bool AutoCheck { get; set; } = true;
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
