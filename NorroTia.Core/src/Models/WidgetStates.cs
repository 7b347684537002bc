/*
 * Holds the JSON state of widget cards: a card's colours and title font, a note's body typography,
 * a note widget with its identity, text, flags and placement, and the shared information-widget
 * state. Every class keeps unknown JSON properties in its extension-data dictionary, so they
 * survive a load and save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>Colours and title font of a widget card.</summary>
public sealed class WidgetAppearanceState
{
    /// <summary>
    /// Background and header both start from the launcher's surface colour and opacity.
    /// </summary>
    public string BackgroundColor { get; set; } = LauncherAppearanceState.DefaultSurfaceColor;

    public double BackgroundOpacity { get; set; } = LauncherAppearanceState.DefaultSurfaceOpacity;

    public string HeaderColor { get; set; } = LauncherAppearanceState.DefaultSurfaceColor;

    public double HeaderOpacity { get; set; } = LauncherAppearanceState.DefaultSurfaceOpacity;

    public string TextColor { get; set; } = "#FFFFFF";

    public string? TitleFontFamily { get; set; }

    public bool TitleFontBold { get; set; }

    public bool TitleFontItalic { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Typography of a note's body text.</summary>
public sealed class NoteTypographyState
{
    public string? Color { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class NoteWidgetState
{
    /// <summary>
    /// A new note gets a fresh Guid; deserialization overwrites it with the stored one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = WidgetTitleRules.DefaultNoteTitle;

    public string Text { get; set; } = string.Empty;

    public bool IsHidden { get; set; }

    public bool IsLocked { get; set; }

    /// <summary>
    /// Each note gets its own nested state objects, so two notes never share one instance.
    /// </summary>
    public WidgetAppearanceState Appearance { get; set; } = new();

    public NoteTypographyState BodyTypography { get; set; } = new();

    public WindowPlacement Placement { get; set; } = new();

    /// <summary>
    /// Null is left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScreenKey { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Shared state of the information widgets (clock, weather, spectrum, …).</summary>
public sealed class InformationWidgetState
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
