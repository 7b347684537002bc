namespace NorroTia.Core.Models;

/// <summary>Resolved card palette used by app UI, notes, and field previews.</summary>
public sealed record CardPalette(string Key, string Name, string Body, string Header, string Text);

/// <summary>Resolved dock palette: surface, border, and running-indicator colors.</summary>
public sealed record DockGlass(string Surface, string Border, string RunningDot);

/// <summary>Resolved safe color values for a card, task, or dock component.</summary>
public sealed record ComponentGlass(
    string BackgroundColor,
    double BackgroundOpacity,
    string TextColor);

/// <summary>Shared card background values used to render one visual component.</summary>
public sealed record GlassAppearance(
    string BackgroundColor,
    double BackgroundOpacity,
    string HeaderColor,
    double HeaderOpacity,
    string TextColor,
    string ItemSurfaceColor);

/// <summary>Cached, already-safe card render data for the UI renderer.</summary>
public sealed record RenderedCardLook(
    string BackgroundColor,
    double BackgroundOpacity,
    string ItemSurfaceColor,
    string SubtleControlColor,
    string ControlColor,
    CardShadow EffectiveShadow,
    string NoteBodySurfaceColor)
{
    /// <summary>Whether secondary text uses primary ink for this resolved surface.</summary>
    public bool SecondaryTextUsesPrimaryInk
        => ColorContrastRules.SecondaryTextUsesPrimaryInk(BackgroundOpacity);
    /// <summary>Secondary text alpha for this resolved surface.</summary>
    public double SecondaryTextAlpha
        => ColorContrastRules.ResolveSecondaryTextAlpha(BackgroundOpacity);
}
