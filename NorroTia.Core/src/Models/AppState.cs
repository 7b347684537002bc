/*
 * Holds the saved settings tree: the root AppState, the launcher's surface appearance and its
 * named groups, all read and written with System.Text.Json. Each class carries a JsonExtensionData
 * dictionary, so JSON properties it does not declare are kept through a load and save round trip.
 * LauncherAppearanceState checks its colour, opacity and corner radius in the setters, so values
 * from JSON and from the UI go through the same rules. ResolveGlass and ResolveReadableGlass build
 * a DockGlass through DesktopStyleRules, either from those stored values or, when FollowCardLook
 * is on, from the desktop style.
 */
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class LauncherAppearanceState
{
    public const string DefaultSurfaceColor = "#D8F3FF";
    public const double DefaultSurfaceOpacity = 0.46;
    /// <summary>
    /// Lower bound for both the custom opacity and the opacity derived from the desktop style; the
    /// Clear glass mode uses it directly.
    /// </summary>
    public const double MinimumSurfaceOpacity = 0.12;
    public const double DefaultCornerRadius = 24;

    private string _surfaceColor = DefaultSurfaceColor;
    private double _surfaceOpacity = DefaultSurfaceOpacity;
    private double _cornerRadius = DefaultCornerRadius;

    /// <summary>
    /// Starts true, so the stored SurfaceColor and SurfaceOpacity are ignored by ResolveSurface
    /// until this is switched off.
    /// </summary>
    public bool FollowCardLook { get; set; } = true;

    public bool UseClearGlass { get; set; }

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }

    public string SurfaceColor
    {
        get => _surfaceColor;
        set => _surfaceColor = WidgetAppearanceRules.CoerceColorOrDefault(value, DefaultSurfaceColor);
    }

    public double SurfaceOpacity
    {
        get => _surfaceOpacity;
        // NaN or infinity resets to the default instead of being clamped, and finite values are
        // clamped to 0.12–1; for example, 0.05 becomes 0.12 and 1.4 becomes 1.
        set => _surfaceOpacity = double.IsFinite(value)
            ? Math.Clamp(value, MinimumSurfaceOpacity, 1)
            : DefaultSurfaceOpacity;
    }

    public double CornerRadius
    {
        get => _cornerRadius;
        // A non-finite value falls back to 24; finite values go through
        // WidgetAppearanceRules.CoerceCornerRadius.
        set => _cornerRadius = double.IsFinite(value)
            ? WidgetAppearanceRules.CoerceCornerRadius(value)
            : DefaultCornerRadius;
    }

    public DockGlass ResolveGlass(DesktopStyleState style)
    {
        var (color, opacity) = ResolveSurface(style);
        return DesktopStyleRules.CustomDock(color, opacity);
    }

    /// <summary>
    /// The readability rules may return a different opacity, so the glass is built from
    /// readability.SurfaceOpacity rather than the raw value, and the two results describe the same
    /// surface.
    /// </summary>
    public (DockGlass Glass, LauncherReadability Readability) ResolveReadableGlass(DesktopStyleState style)
    {
        var (color, opacity) = ResolveSurface(style);
        var readability = LauncherReadabilityRules.Resolve(color, opacity);
        return (DesktopStyleRules.CustomDock(color, readability.SurfaceOpacity), readability);
    }

    private (string Color, double Opacity) ResolveSurface(DesktopStyleState style)
    {
        if (!FollowCardLook)
        {
            return (SurfaceColor, SurfaceOpacity);
        }

        // Glass density moves the default opacity at a rate of 0.6; for example, a density 0.2
        // above the default gives 0.46 + 0.12 = 0.58, and 0.6 below it gives 0.10, which the clamp
        // raises to 0.12.
        var opacity = Math.Clamp(DefaultSurfaceOpacity + (style.GlassDensity - DesktopStyleRules.DefaultGlassDensity) * 0.6, MinimumSurfaceOpacity, 1);
        var palette = DesktopStyleRules.GetPalette(style.Palette);
        // Dark keeps the derived opacity with a fixed colour, Clear ignores density and uses the
        // default colour at minimum opacity, and every other mode uses the palette body colour,
        // except the "ice" palette, which uses the default surface colour.
        return style.Glass switch
        {
            GlassMode.Dark => ("#18222F", opacity),
            GlassMode.Clear => (DefaultSurfaceColor, MinimumSurfaceOpacity),
            _ => (palette.Key == "ice" ? DefaultSurfaceColor : palette.Body, opacity)
        };
    }
}

public sealed class LauncherGroupState
{
    /// <summary>
    /// Each new instance gets a fresh Guid, which a saved Id replaces on load;
    /// LauncherGroupRules.Normalize replaces empty or repeated ones.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public List<LauncherGroupMember> Members { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}

/// <summary>Root of the saved settings.</summary>
public sealed class AppState
{
    public bool CleanDesktopEnabled { get; set; }

    public bool FileBoxAutomationEnabled { get; set; }

    public bool UnclaimedDesktopEnabled { get; set; }

    public bool UnclaimedDesktopFrameless { get; set; }

    /// <summary>Entries hidden from the unclaimed-desktop window this session.</summary>
    public List<string> UnclaimedDesktopDismissedPaths { get; set; } = [];

    public List<DesktopGroupCategory> DismissedDesktopCategories { get; set; } = [];

    public DesktopExperienceState DesktopExperience { get; set; } = new();

    public List<FileBoxState> FileBoxes { get; set; } = [];

    public List<NoteWidgetState> NoteWidgets { get; set; } = [];

    public List<TodoWidgetState> TodoWidgets { get; set; } = [];

    /// <summary>
    /// Starts from QuickPlaceRules.CreateDefaults, so a saved file with no QuickPlaces property
    /// keeps those defaults.
    /// </summary>
    public List<QuickPlaceState> QuickPlaces { get; set; } = QuickPlaceRules.CreateDefaults();

    /// <summary>
    /// Nullable, unlike the other nested states, which start as new instances.
    /// </summary>
    public MultiScreenState? MultiScreen { get; set; }

    public DesktopStyleState Style { get; set; } = new();

    public TopBarState TopBar { get; set; } = new();

    /// <summary>The city the weather is shown for (top bar and information widget); null when none is set.</summary>
    public CitySearchResult? WeatherCity { get; set; }

    public TaskbarState Taskbar { get; set; } = new();

    public GlobalHotkeysState Hotkeys { get; set; } = new();

    public List<DockPinnedApp> DockApps { get; set; } = [];

    public LauncherAppearanceState LauncherAppearance { get; set; } = new();

    public LauncherPreferencesState LauncherPreferences { get; set; } = new();

    public List<LauncherGroupState> LauncherGroups { get; set; } = [];

    /// <summary>The user's launcher category choices, by entry key; they win over the automatic one.</summary>
    public Dictionary<string, LauncherAppCategory> LauncherCategoryOverrides { get; set; } = new(StringComparer.Ordinal);

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? ExtensionData { get; set; }
}
