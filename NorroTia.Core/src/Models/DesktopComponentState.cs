using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

/// <summary>Settings of one built-in desktop component (clock, todo, spectrum, …).</summary>
public sealed class DesktopComponentState
{
    public DesktopComponentKind Kind { get; set; }

    /// <summary>
    /// These initial values are what a new or freshly added component starts with.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    public bool IsLocked { get; set; }

    public bool ShowDivider { get; set; } = true;

    public double DividerThickness { get; set; } = 1;

    /// <summary>Bar width as a fraction of each spectrum slot.</summary>
    public double SpectrumBarWidth { get; set; } = 0.4;

    public AudioSpectrumStyle SpectrumStyle { get; set; } = AudioSpectrumStyle.Bars;

    public bool ShowSpectrumBaseline { get; set; } = true;

    public double SpectrumBaselineThickness { get; set; } = 1.25;

    public bool ShowWeatherTopLine { get; set; } = true;

    public bool KeepHorizontallyCentered { get; set; }

    public double Density { get; set; } = 1.0;

    public WindowPlacement Placement { get; set; } = new();

    public string? FontFamily { get; set; }

    /// <summary>
    /// Matches the fallback DesktopExperienceRules uses for a non-finite or non-positive scale.
    /// </summary>
    public double FontScale { get; set; } = 1.0;

    public double CornerRadius { get; set; } = 12;

    public WidgetAppearanceState Appearance { get; set; } = new();

    /// <summary>
    /// JSON properties this type does not declare are kept here and written back, so they survive a
    /// load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
