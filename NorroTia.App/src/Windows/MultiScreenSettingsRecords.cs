using NorroTia.Core.Dock;

namespace NorroTia.App.Windows;

/// <summary>
/// Immutable per-monitor snapshot.
/// </summary>
public sealed record MonitorCardOption(
    string ScreenKey,
    string MonitorKey,
    string DisplayLabel,
    string ShortLabel,
    string ResolutionSummary,
    int DisplayIndex,
    bool IsPrimary,
    bool IsConnected,
    PixelRect Bounds,
    PixelRect WorkingArea,
    uint Dpi,
    int CardCount);

/// <summary>
/// Immutable result of a <see cref="WidgetWindowBase"/> move operation.
/// </summary>
public sealed record MoveWidgetResult(
    bool Succeeded,
    string Message,
    WidgetWindowBase? ResultingWindow = null);

/// <summary>
/// Per-screen surface status snapshot.
/// </summary>
public sealed record ScreenSurfaceStatus(
    string DockStatus,
    string TopBarStatus,
    bool DockEnabled = false,
    bool TopBarEnabled = false);

/// <summary>
/// Immutable view of a persisted per-screen profile.
/// </summary>
public sealed record OfflineScreenProfileOption(
    string ScreenKey,
    string DisplayLabel,
    int CardCount,
    bool CanBind);
