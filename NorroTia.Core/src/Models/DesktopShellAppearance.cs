#nullable enable
using System.Text.Json.Serialization;
using NorroTia.Core.Desktop;

namespace NorroTia.Core.Models;

/// <summary>
/// The four appearance-configurable shell regions.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AppearancePartKind
{
    /// <summary>
    /// Stored as strings, so members may be reordered but not renamed.
    /// </summary>
    DesktopCards,
    Launcher,
    Dock,
    TopBar,
}

/// <summary>
/// Persisted as a stable string id so fixed enum members may be inserted out of
/// display order without changing stored user selections.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CardShadow
{
    /// <summary>
    /// Because storage uses names, renaming a member loses stored choices.
    /// </summary>
    None,
    Soft,
    Strong,
}
