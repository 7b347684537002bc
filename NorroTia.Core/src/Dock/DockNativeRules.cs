/*
 * Dock placement enums; DockEdge and DockEdgeReveal serialize to JSON by member name, so renaming
 * a member changes stored values.
 */
#nullable enable
using System.Text.Json.Serialization;
using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DockEdge
{
    Left,
    Top,
    Right,
    Bottom,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DockEdgeReveal
{
    None,
    Zone,
    EdgeStrip,
}

public enum AppBarMessage
{
    Register,
    Unregister,
}
