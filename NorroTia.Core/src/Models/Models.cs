/*
 * Holds per-screen overrides for the dock and top bar, serialized with System.Text.Json, where a
 * null property means no override for that screen. Each tri-state enable choice is stored as a
 * nullable bool plus a follows-global flag, and DockEnableMode and TopBarEnableMode convert
 * between that pair and ScreenSurfaceEnableMode. Normalize turns undefined enum values and
 * non-finite numbers into null and clamps the height. IsEmpty then tells whether anything is left
 * to keep.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;
using NorroTia.Core.Dock;

namespace NorroTia.Core.Models;

public sealed record ScreenSurfacePreferences
{
    public string? DisplayLabel { get; set; }
    public bool? DockEnabled { get; set; }
    public bool? TopBarEnabled { get; set; }
    /// <summary>
    /// WhenWritingDefault leaves false out of the JSON, so only a true flag is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool DockFollowsGlobal { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool TopBarFollowsGlobal { get; set; }
    public DockEdge? DockEdge { get; set; }
    public DockVisibilityMode? DockVisibilityMode { get; set; }
    public TopBarVisibilityMode? TopBarVisibilityMode { get; set; }
    public double? TopBarHeight { get; set; }
    public double? DockHiddenHandleLeftDip { get; set; }
    public double? DockHiddenHandleTopDip { get; set; }
    /// <summary>
    /// JSON members with no matching property are collected here and written back on save, and any
    /// entry makes IsEmpty false.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    [JsonIgnore]
    public ScreenSurfaceEnableMode DockEnableMode
    {
        get => GetEnableMode(DockEnabled, DockFollowsGlobal);
        // Any mode other than the three named ones becomes (null, false), which reads back as the
        // default mode.
        set => (DockEnabled, DockFollowsGlobal) = GetEnablePreference(value);
    }
    [JsonIgnore]
    public ScreenSurfaceEnableMode TopBarEnableMode
    {
        get => GetEnableMode(TopBarEnabled, TopBarFollowsGlobal);
        set => (TopBarEnabled, TopBarFollowsGlobal) = GetEnablePreference(value);
    }
    [JsonIgnore]
    public bool IsEmpty =>
        DockEnableMode == default(ScreenSurfaceEnableMode) &&
        TopBarEnableMode == default(ScreenSurfaceEnableMode) &&
        DockEdge is null &&
        DockVisibilityMode is null &&
        TopBarVisibilityMode is null &&
        TopBarHeight is null &&
        DockHiddenHandleLeftDip is null &&
        DockHiddenHandleTopDip is null &&
        ExtensionData is not { Count: > 0 };

    public void Normalize()
    {
        // Writing the mode back rewrites the pair: DockEnabled=false with DockFollowsGlobal=true
        // reads as Disabled and is stored as (false, false), clearing the flag.
        DockEnableMode = GetEnableMode(DockEnabled, DockFollowsGlobal);
        TopBarEnableMode = GetEnableMode(TopBarEnabled, TopBarFollowsGlobal);
        DockEdge = ValidEnum(DockEdge);
        DockVisibilityMode = ValidEnum(DockVisibilityMode);
        TopBarVisibilityMode = ValidEnum(TopBarVisibilityMode);
        // For example, 60 becomes 48, 10 becomes 24, and NaN or infinity becomes null.
        TopBarHeight = TopBarHeight is { } h && double.IsFinite(h) ? Math.Clamp(h, 24d, 48d) : null;
        DockHiddenHandleLeftDip = Finite(DockHiddenHandleLeftDip);
        DockHiddenHandleTopDip = Finite(DockHiddenHandleTopDip);
        // The hidden handle position is kept only as a pair, so if either coordinate is missing,
        // both are dropped.
        if (DockHiddenHandleLeftDip is null || DockHiddenHandleTopDip is null)
            DockHiddenHandleLeftDip = DockHiddenHandleTopDip = null;
    }
    private static ScreenSurfaceEnableMode GetEnableMode(bool? enabled, bool followsGlobal) =>
        enabled.HasValue ? enabled.Value ? ScreenSurfaceEnableMode.Enabled : ScreenSurfaceEnableMode.Disabled :
        followsGlobal ? ScreenSurfaceEnableMode.FollowGlobal : default(ScreenSurfaceEnableMode);
    private static (bool? Enabled, bool FollowsGlobal) GetEnablePreference(ScreenSurfaceEnableMode mode) => mode switch
    {
        ScreenSurfaceEnableMode.Enabled => (true, false),
        ScreenSurfaceEnableMode.Disabled => (false, false),
        ScreenSurfaceEnableMode.FollowGlobal => (null, true),
        _ => (null, false)
    };
    /// <summary>
    /// A numeric value with no named member, such as one read from JSON, becomes null.
    /// </summary>
    private static T? ValidEnum<T>(T? value) where T : struct, Enum => value is { } item && Enum.IsDefined(item) ? item : null;
    private static double? Finite(double? value) => value is { } item && double.IsFinite(item) ? item : null;
}

/// <summary>
/// Positional records with value equality and init-only properties.
/// </summary>
public sealed record SettingsFoldDescriptor(string FoldKey, string PageKey, string SubScope, string Title, bool IsPreExisting);
public sealed record SettingsPageExposureSummary(string PageKey, string ScopeKey, int VisibleSettingCount, IReadOnlyList<string> FoldKeys);
