/*
 * Holds the persisted desktop style settings and pinned dock entries, plus stateless rules that
 * time and gate file box auto-collapse and hover-expand. DesktopStyleState sends numeric and color
 * values through the rules classes' coercion in their setters, so values set through the
 * properties are normalized. The field initializers bypass that coercion. Unmatched JSON
 * properties are kept in ExtensionData. FileBoxAutoCollapseRules turns an optional delay into a
 * bounded value, formats it for display, and answers boolean questions about when timers run or a
 * click expands.
 */
namespace NorroTia.Core.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed class DesktopStyleState
{
    private double _cardSpacing = 16;

    public CardShadow CardShadow { get; set; }

    public double CardSpacing
    {
        get => _cardSpacing;
        // Coercion runs on every assignment, including object initializers such as the one in
        // Clone.
        set => _cardSpacing = DesktopStyleRules.CoerceCardSpacing(value);
    }

    public bool GridSnap { get; set; }

    public MotionLevel Motion { get; set; }

    public GlassMode Glass { get; set; }

    public string Palette { get; set; } = "ice";

    public TextInk TextInk { get; set; }

    private string _customTextColor = "#FFFFFF";
    public string CustomTextColor
    {
        get => _customTextColor;
        set => _customTextColor = WidgetAppearanceRules.CoerceColorOrDefault(value, "#FFFFFF");
    }

    private string _accentColor = "#1EA9FF";
    public string AccentColor
    {
        get => _accentColor;
        set => _accentColor = WidgetAppearanceRules.CoerceColorOrDefault(value, "#1EA9FF");
    }

    private double _glassDensity = DesktopStyleRules.DefaultGlassDensity;
    public double GlassDensity
    {
        get => _glassDensity;
        set => _glassDensity = DesktopStyleRules.CoerceGlassDensity(value);
    }

    private double _itemSurfaceStrength = 0.32;

    public SurfaceTone ItemSurfaceTone { get; set; }

    public double ItemSurfaceStrength
    {
        get => _itemSurfaceStrength;
        set => _itemSurfaceStrength = DesktopStyleRules.CoerceItemSurfaceStrength(value);
    }

    /// <summary>
    /// Unknown JSON members land here during deserialization and are written back on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Each copied value goes back through its property setter, so coercion runs again on the copy.
    /// </summary>
    public DesktopStyleState Clone() =>
        new()
        {
            CardShadow = CardShadow,
            CardSpacing = CardSpacing,
            GridSnap = GridSnap,
            Motion = Motion,
            Glass = Glass,
            Palette = Palette,
            TextInk = TextInk,
            CustomTextColor = CustomTextColor,
            AccentColor = AccentColor,
            GlassDensity = GlassDensity,
            ItemSurfaceTone = ItemSurfaceTone,
            ItemSurfaceStrength = ItemSurfaceStrength,
        };
}

public sealed class DockPinnedApp
{
    public string DisplayName { get; set; } = string.Empty;

    public string? ExecutablePath { get; set; }

    public string? AppUserModelId { get; set; }

    public string? TargetPath { get; set; }

    public string? Arguments { get; set; }

    public string? WorkingDirectory { get; set; }

    public string? IconFile { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public static class FileBoxAutoCollapseRules
{
    public const double DefaultDelaySeconds = 5;
    public const double MinimumDelaySeconds = 0.5;
    public const double MaximumDelaySeconds = 30;
    public const double ClickMoveThresholdPixels = 4;

    /// <summary>
    /// This is the idle delay used when the default applies; per-box values go through
    /// ResolveDelay.
    /// </summary>
    public static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(DefaultDelaySeconds);
    public static readonly TimeSpan HoverExpandDelay = TimeSpan.FromMilliseconds(180);
    /// <summary>
    /// Every listed option already lies within the minimum and maximum, so coercion leaves it
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<double> DelayOptionsSeconds { get; } = [0.5, 1, 3, 5, 10];

    public static double CoerceDelaySeconds(double? seconds)
    {
        // A null delay falls back to the default of 5 seconds.
        var value = seconds ?? DefaultDelaySeconds;
        // NaN, infinities and non-positive values also fall back to 5. Other values are clamped,
        // so 0.2 becomes 0.5 and 45 becomes 30.
        if (!double.IsFinite(value) || value <= 0)
        {
            value = DefaultDelaySeconds;
        }

        return Math.Clamp(value, MinimumDelaySeconds, MaximumDelaySeconds);
    }

    public static TimeSpan ResolveDelay(double? seconds) =>
        TimeSpan.FromSeconds(CoerceDelaySeconds(seconds));

    public static string FormatShortDelay(double? seconds)
    {
        var normalized = CoerceDelaySeconds(seconds);
        // Values within 0.001 of a whole number print without decimals, so 2.9995 shows as 3.
        // Other values keep one decimal, so 2.34 shows as 2.3.
        return Math.Abs(normalized - Math.Round(normalized)) < 0.001
            ? $"{Math.Round(normalized):0} 秒"
            : $"{normalized:0.#} 秒";
    }

    /// <summary>
    /// The countdown runs only when auto-collapse is on, the box is expanded, and no pointer, title
    /// editing, open interaction, drag or pin is holding it open.
    /// </summary>
    public static bool ShouldRunCountdown(
        bool autoCollapseEnabled,
        bool isCollapsed,
        bool isPointerOver,
        bool isTitleEditing,
        bool isInteractionOpen,
        bool isDragging,
        bool isPinnedOpen = false) =>
        autoCollapseEnabled && !isCollapsed && !isPinnedOpen && !isPointerOver && !isTitleEditing && !isInteractionOpen && !isDragging;

    /// <summary>
    /// Hover-expand applies only to a collapsed box that is not edge docked, with the pointer over
    /// its title bar and nothing suppressing it.
    /// </summary>
    public static bool ShouldRunHoverExpandTimer(
        bool hoverExpandEnabled,
        bool isCollapsed,
        bool isEdgeDocked,
        bool isPointerOverTitleBar,
        bool isTitleEditing,
        bool isInteractionOpen,
        bool isDragging,
        bool suppressUntilPointerLeaves = false) =>
        hoverExpandEnabled && isCollapsed && !isEdgeDocked && isPointerOverTitleBar && !isTitleEditing && !isInteractionOpen && !isDragging && !suppressUntilPointerLeaves;

    /// <summary>
    /// Squared distances are compared, so no square root is needed. A move of (4, 0) gives 16 and
    /// still counts as a click, while (3, 3) gives 18 and does not.
    /// </summary>
    public static bool CanClickTitleBarToExpand(
        bool autoCollapseEnabled,
        bool isCollapsed,
        bool isTitleEditing,
        double deltaX,
        double deltaY) =>
        autoCollapseEnabled && isCollapsed && !isTitleEditing && deltaX * deltaX + deltaY * deltaY <= ClickMoveThresholdPixels * ClickMoveThresholdPixels;
}
