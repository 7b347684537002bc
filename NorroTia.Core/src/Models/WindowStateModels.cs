/*
 * Serializable window placement with three parts: an absolute rectangle with defaults, an optional
 * monitor-relative placement in DIPs, and a list of integer rectangles tagged by a layout string.
 * None of the setters validate their values, and each class keeps unknown JSON properties through
 * extension data.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

public sealed class WindowPlacement
{
    public double Left { get; set; } = 92;
    public double Top { get; set; } = 92;
    public double Width { get; set; } = 286;
    public double Height { get; set; } = 336;

    /// <summary>
    /// Omitted from the JSON when null, so placements without it write no entry.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MonitorLocalPlacement? MonitorLocal { get; set; }

    public List<DisplayLayoutPlacement> DisplayLayouts { get; set; } = new();

    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class MonitorLocalPlacement
{
    public double LocalLeftDip { get; set; }
    public double LocalTopDip { get; set; }
    public double WidthDip { get; set; }
    public double HeightDip { get; set; }
    public double AnchorX { get; set; }
    public double AnchorY { get; set; }
    public double SourceWorkWidthDip { get; set; }
    public double SourceWorkHeightDip { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class DisplayLayoutPlacement
{
    /// <summary>
    /// Layout defaults to an empty string, so a row deserialized without it still holds a non-null
    /// string.
    /// </summary>
    public string Layout { get; set; } = string.Empty;
    public int Left { get; set; }
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
