/*
 * Spectrum drawing styles, serialized to JSON by member name rather than by number.
 */
#nullable enable
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AudioSpectrumStyle
{
    Bars,
    Mirror,
    Curve,
}
