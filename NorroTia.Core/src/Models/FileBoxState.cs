using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>One file box (or one tab of a tabbed group when GroupId is set).</summary>
public sealed class FileBoxState
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = WidgetTitleRules.DefaultFileBoxTitle;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScreenKey { get; set; }

    public bool IsHidden { get; set; }

    public bool IsLocked { get; set; }

    public bool IsCollapsed { get; set; }

    public double ExpandedHeight { get; set; }

    public bool AutoCollapse { get; set; }

    public bool HoverExpand { get; set; }

    public bool ExpandUpward { get; set; }

    public double AutoCollapseDelaySeconds { get; set; } = FileBoxAutoCollapseRules.DefaultDelaySeconds;

    public bool HideWhenIdle { get; set; }

    public double IdleHideDelaySeconds { get; set; } = FileBoxHoverRevealRules.DefaultHideDelaySeconds;

    /// <summary>Screen edge the box is docked to; null when free-floating.</summary>
    public FileBoxEdgeDockSide? EdgeDockSide { get; set; }

    public double? EdgeDockOffsetDip { get; set; }

    public string? EdgeDockMonitorDeviceName { get; set; }

    public double CornerRadius { get; set; } = 12;

    public WidgetAppearanceState Appearance { get; set; } = new();

    public WindowPlacement Placement { get; set; } = new();

    /// <summary>Tab group this box belongs to; null for a standalone box.</summary>
    public Guid? GroupId { get; set; }

    public int TabOrder { get; set; }

    public bool IsActiveTab { get; set; }

    public bool HoverSwitchTabs { get; set; }

    /// <summary>True for the single built-in window that shows unclaimed desktop entries.</summary>
    public bool IsUnclaimedDesktop { get; set; }

    public DesktopGroupCategory DesktopCategory { get; set; }

    /// <summary>Extensions (with the leading dot) this box collects from the desktop.</summary>
    public List<string> CollectExtensions { get; set; } = [];

    public bool CollectFolders { get; set; }

    public List<string> AutoCollectExcludedPaths { get; set; } = [];

    public List<FileMappingState> Items { get; set; } = [];

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
