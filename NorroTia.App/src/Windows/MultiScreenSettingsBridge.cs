/*
 * Works as a settings-side object built entirely from delegate properties, each set only during
 * initialization by whoever constructs it. The settings code calls these delegates to read
 * monitor, surface, profile, layout and widget state and to push changes back. Every delegate has
 * a default that does nothing or returns an empty, false, single-monitor or null result, so a
 * bridge built with only some delegates supplied still runs. Most delegates take a screen key
 * string to pick the target screen. The class keeps no state of its own; all of it lives behind
 * the supplied delegates.
 */
using System;
using System.Collections.Generic;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

/// <summary>
/// Settings-facing bridge between the settings UI and the host runtime.
/// </summary>
public sealed class MultiScreenSettingsBridge
{
    public Func<bool> IsEnabled { get; init; } = static () => false;

    public Func<bool> HasMultipleMonitors { get; init; } = static () => false;

    /// <summary>
    /// The default reports one monitor, which agrees with the default of false for
    /// HasMultipleMonitors.
    /// </summary>
    public Func<int> GetConnectedMonitorCount { get; init; } = static () => 1;

    public Func<bool> HasSavedSecondaryState { get; init; } = static () => false;

    public Action<bool> SetEnabled { get; init; } = static _ => { };

    public Func<bool> CanBindLegacyRoot { get; init; } = static () => false;

    public Func<string, bool> BindLegacyRoot { get; init; } = static _ => false;

    public Func<IReadOnlyList<MonitorCardOption>> GetScreens { get; init; } =
        static () => [];

    /// <summary>
    /// The default returns null through the null-forgiving operator, so without a supplied delegate
    /// callers get null despite the non-nullable type.
    /// </summary>
    public Func<string, ScreenSurfacePreferences> GetSurfacePreferences { get; init; } =
        static _ => null!;

    public Action<string, ScreenSurfacePreferences> ApplySurfacePreferences { get; init; } =
        static (_, _) => { };

    /// <summary>
    /// The default status has empty strings, and through the record's defaults both dock and top
    /// bar read as disabled.
    /// </summary>
    public Func<string, ScreenSurfaceStatus> GetSurfaceStatus { get; init; } =
        static _ => new ScreenSurfaceStatus(string.Empty, string.Empty);

    public Func<string, IReadOnlyList<OfflineScreenProfileOption>> GetOfflineProfiles { get; init; } =
        static _ => [];

    public Func<string, string, bool> BindOfflineProfile { get; init; } =
        static (_, _) => false;

    /// <summary>
    /// The default returns the result of DesktopExperienceRules.CreateDefault rather than null.
    /// </summary>
    public Func<string, DesktopExperienceState> GetExperience { get; init; } =
        static _ => DesktopExperienceRules.CreateDefault();

    public Action<string, DesktopExperienceState> ApplyExperience { get; init; } =
        static (_, _) => { };

    public Action<string, DesktopExperienceState> ApplyLayoutPreset { get; init; } =
        static (_, _) => { };

    public Func<string, IReadOnlyList<QuickPlaceState>> GetQuickPlaces { get; init; } =
        static _ => [];

    /// <summary>
    /// Takes a mutable List, while GetQuickPlaces hands back a read-only list.
    /// </summary>
    public Action<string, List<QuickPlaceState>> SetQuickPlaces { get; init; } =
        static (_, _) => { };

    public Func<string, Guid?> GetPrimaryTodoId { get; init; } =
        static _ => null;

    public Func<string, IReadOnlyList<WidgetWindowBase>> GetWindowsForScreen { get; init; } =
        static _ => [];

    public Func<WidgetWindowBase, string?> GetScreenKeyForWindow { get; init; } =
        static _ => null;

    public Func<string, NewWidgetKind, WidgetWindowBase?> AddWidgetOnScreen { get; init; } =
        static (_, _) => null;

    public Func<string, WidgetWindowBase, DesktopComponentKind?, bool> ResetWidgetPlacement { get; init; } =
        static (_, _, _) => false;

    public Func<string, string> CopyPrimaryProfileToScreen { get; init; } =
        static _ => string.Empty;

    /// <summary>
    /// The default reports failure, with an empty message and no resulting window.
    /// </summary>
    public Func<WidgetWindowBase, string, MoveWidgetResult> MoveWidgetToScreen { get; init; } =
        static (_, _) => new MoveWidgetResult(false, string.Empty, null);
}
