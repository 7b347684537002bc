/*
 * Works out where a settings link or control lives: which settings page to open and which fold
 * cards must be expanded to reveal it. It also provides arrow-key style stepping over selectable
 * list entries. SettingsFoldRules keeps a static control-to-fold table and a list of fold
 * descriptors, and ResolveFoldsToExpand merges caller-supplied ancestor folds, the target's own
 * fold and the target itself into one ordered list. SettingsNavigationRules builds Pages by
 * flattening Groups, then derives a case-insensitive key lookup that IsKnownPageKey and
 * NormalizePageKey use. Static initializers run in textual order, so KnownFoldKeys must stay below
 * Folds and CanonicalPageKeys below Pages and Groups, or they would read null.
 */
namespace NorroTia.Core.Models;

/// <summary>切换会展开的设置折叠卡。</summary>
public static class SettingsFoldRules
{
    /// <summary>
    /// Shared title for every "more options" fold descriptor in Folds.
    /// </summary>
    public const string MoreOptionsTitle = "更多选项";

    /// <summary>
    /// Folds and PageExposures spell these keys as string literals rather than using the constants.
    /// Changing a value here without changing those literals would break the KnownFoldKeys and
    /// exposure lookups.
    /// </summary>
    public const string AppearanceMoreFold = "AppearanceMoreFold";
    public const string AppearanceLayoutFold = "AppearanceLayoutFold";

    public const string ComponentMoreFold = "ComponentMoreFold";
    public const string ComponentOwnLookFold = "ComponentOwnLookFold";

    public const string SelectedWidgetMoreFold = "SelectedWidgetMoreFold";
    public const string SelectedWidgetOwnLookFold = "SelectedWidgetOwnLookFold";

    public const string LauncherMoreFold = "LauncherMoreFold";
    public const string DockPinnedFold = "DockPinnedFold";
    public const string DockAdvancedFold = "DockAdvancedFold";
    public const string TopBarAdvancedFold = "TopBarAdvancedFold";
    public const string GeneralMoreFold = "GeneralMoreFold";

    /// <summary>旧区块名（布局、主题、备份、隐私）对应的折叠卡。</summary>
    public static string? ResolveFoldForSection(string section) => section switch
    {
        "Layout" or "Theme" => AppearanceLayoutFold,
        "Backup" or "Privacy" => GeneralMoreFold,
        _ => null
    };

    /// <summary>
    /// The lookup is ordinal and case-sensitive. On a miss, foldKey is an empty string rather than
    /// null, so callers can pass it on without a null check.
    /// </summary>
    public static bool TryGetFoldForSetting(string controlName, out string foldKey)
    {
        // Blank names are rejected before the lookup because Dictionary throws on a null key. The
        // rejection also keeps an empty name from being treated as a real control.
        if (!string.IsNullOrWhiteSpace(controlName) && ControlToFold.TryGetValue(controlName, out var resolved))
        {
            foldKey = resolved;
            return true;
        }

        foldKey = string.Empty;
        return false;
    }

    /// <summary>需展开的折叠卡有序路径（祖先外壳在前）。</summary>
    public static IReadOnlyList<string> ResolveFoldsToExpand(
        string? targetControlName,
        IEnumerable<string>? ancestorFoldKeys,
        bool targetIsFold = false)
    {
        // result keeps insertion order for the expand path. seen deduplicates ordinally, so a key
        // keeps the position of its first appearance.
        List<string> result = [];
        HashSet<string> seen = new(StringComparer.Ordinal);

        // Skips blank keys and any key already added. A later duplicate of an ancestor therefore
        // never moves it.
        void add(string key)
        {
            if (string.IsNullOrWhiteSpace(key) || !seen.Add(key))
            {
                return;
            }

            result.Add(key);
        }

        // Ancestors go first, in the caller's order, so outer shells open before the folds inside
        // them.
        if (ancestorFoldKeys is not null)
        {
            foreach (var ancestor in ancestorFoldKeys)
            {
                add(ancestor);
            }
        }

        // A null target becomes an empty string, which TryGetFoldForSetting rejects. The step then
        // adds nothing.
        if (TryGetFoldForSetting(targetControlName ?? string.Empty, out var ownFold))
        {
            add(ownFold);
        }

        // The target itself is added last when the caller flags it as a fold or it matches a fold
        // key from Folds. Example: ancestors ["DockAdvancedFold"] and target "DockHiddenList" give
        // ["DockAdvancedFold"], because the own fold is a duplicate. Target "GeneralMoreFold" with
        // no ancestors is not in ControlToFold but is a known fold, giving ["GeneralMoreFold"].
        if (targetIsFold || (!string.IsNullOrWhiteSpace(targetControlName) && KnownFoldKeys.Contains(targetControlName!)))
        {
            add(targetControlName!);
        }

        return result;
    }

    /// <summary>
    /// Returns the private table itself, typed as read-only, rather than a copy.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RegisteredControlMappings => ControlToFold;

    /// <summary>
    /// KnownFoldKeys reads each descriptor's first value as FoldKey. Every key listed here must
    /// therefore match a constant above for ResolveFoldsToExpand to recognise a fold target.
    /// </summary>
    public static IReadOnlyList<SettingsFoldDescriptor> Folds { get; } = new SettingsFoldDescriptor[]
    {
        new("AppearanceMoreFold", "Appearance", null, MoreOptionsTitle, false),
        new("AppearanceLayoutFold", "Appearance", null, "布局预设与主题", true),
        new("ComponentMoreFold", "Components", "Builtin", MoreOptionsTitle, false),
        new("ComponentOwnLookFold", "Components", "Builtin", "独立外观", true),
        new("SelectedWidgetMoreFold", "Components", "Widget", MoreOptionsTitle, false),
        new("SelectedWidgetOwnLookFold", "Components", "Widget", "独立外观", true),
        new("DockPinnedFold", "Dock", null, "固定的应用", false),
        new("DockAdvancedFold", "Dock", null, "尺寸与高级", true),
        new("TopBarAdvancedFold", "TopBar", null, "高度", true),
        new("LauncherMoreFold", "Launcher", null, MoreOptionsTitle, false),
        new("GeneralMoreFold", "General", null, MoreOptionsTitle, false)
    };

    /// <summary>
    /// Every fold key listed here also appears in Folds. Scheme and Taskbar list none, and Displays
    /// has no entry at all.
    /// </summary>
    public static IReadOnlyList<SettingsPageExposureSummary> PageExposures { get; } = new[]
    {
        new SettingsPageExposureSummary("Scheme", "Scheme", 6, []),
        new SettingsPageExposureSummary("Components", "Builtin", 8, ["ComponentMoreFold", "ComponentOwnLookFold"]),
        new SettingsPageExposureSummary("Components", "Widget", 8, ["SelectedWidgetMoreFold", "SelectedWidgetOwnLookFold"]),
        new SettingsPageExposureSummary("Appearance", "Appearance", 6, ["AppearanceMoreFold", "AppearanceLayoutFold"]),
        new SettingsPageExposureSummary("Dock", "Dock", 8, ["DockPinnedFold", "DockAdvancedFold"]),
        new SettingsPageExposureSummary("TopBar", "TopBar", 7, ["TopBarAdvancedFold"]),
        new SettingsPageExposureSummary("Taskbar", "Taskbar", 3, []),
        new SettingsPageExposureSummary("Launcher", "Launcher", 6, ["LauncherMoreFold"]),
        new SettingsPageExposureSummary("General", "General", 7, ["GeneralMoreFold"])
    };

    /// <summary>
    /// Each control name maps to exactly one fold, compared ordinally. Because the initializer uses
    /// the indexer, a repeated name would overwrite the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> ControlToFold = new(StringComparer.Ordinal)
    {
        ["RecommendedClearLookRow"] = AppearanceMoreFold,
        ["RecommendedClearLookButton"] = AppearanceMoreFold,
        ["ItemSurfacePanel"] = AppearanceMoreFold,
        ["ItemSurfaceLightRadio"] = AppearanceMoreFold,
        ["ItemSurfaceDarkRadio"] = AppearanceMoreFold,
        ["ItemSurfaceStrengthSlider"] = AppearanceMoreFold,
        ["CardShadowSelector"] = AppearanceMoreFold,
        ["CardSpacingSelector"] = AppearanceMoreFold,
        ["GridSnapCheckBox"] = AppearanceMoreFold,
        ["HeaderToolsOnHoverCheckBox"] = AppearanceMoreFold,
        ["ApplyLayoutButton"] = AppearanceLayoutFold,
        ["PresetPreviewImage"] = AppearanceLayoutFold,
        ["QuietInformationPresetRadio"] = AppearanceLayoutFold,
        ["GlacierWorkbenchPresetRadio"] = AppearanceLayoutFold,
        ["TransparentApplePresetRadio"] = AppearanceLayoutFold,
        ["CenterClockPresetRadio"] = AppearanceLayoutFold,
        ["RainmeterImportStatusText"] = AppearanceLayoutFold,
        ["ClockDividerRow"] = ComponentMoreFold,
        ["ClockDividerCheckBox"] = ComponentMoreFold,
        ["ClockDividerThicknessSlider"] = ComponentMoreFold,
        ["DockPinnedList"] = DockPinnedFold,
        ["ComponentFollowSharedLookRow"] = ComponentOwnLookFold,
        ["ComponentFollowSharedLookButton"] = ComponentOwnLookFold,
        ["ComponentLookLightRadio"] = ComponentOwnLookFold,
        ["ComponentLookDarkRadio"] = ComponentOwnLookFold,
        ["ComponentLookClearRadio"] = ComponentOwnLookFold,
        ["SelectedComponentFontRow"] = ComponentOwnLookFold,
        ["SelectedComponentFontPicker"] = ComponentOwnLookFold,
        ["SelectedComponentFontScaleSlider"] = ComponentOwnLookFold,
        ["SelectedComponentTextColorEditor"] = ComponentOwnLookFold,
        ["SelectedComponentBackgroundColorEditor"] = ComponentOwnLookFold,
        ["SelectedComponentHeaderRows"] = ComponentOwnLookFold,
        ["SelectedComponentHeaderColorEditor"] = ComponentOwnLookFold,
        ["SelectedComponentHeaderOpacitySlider"] = ComponentOwnLookFold,
        ["SelectedComponentOpacitySlider"] = ComponentOwnLookFold,
        ["SelectedComponentCornerRadiusSlider"] = ComponentOwnLookFold,
        ["SelectedComponentDensityRow"] = ComponentOwnLookFold,
        ["SelectedComponentDensitySelector"] = ComponentOwnLookFold,
        ["SelectedComponentWidthEditor"] = ComponentOwnLookFold,
        ["SelectedComponentHeightEditor"] = ComponentOwnLookFold,
        ["FileBoxCollectPanel"] = SelectedWidgetMoreFold,
        ["FileBoxCollectTypes"] = SelectedWidgetMoreFold,
        ["FileBoxExtraExtensionsEditor"] = SelectedWidgetMoreFold,
        ["FileBoxDesktopHintPanel"] = SelectedWidgetMoreFold,
        ["FileBoxAutomationCheckBox"] = SelectedWidgetMoreFold,
        ["FileBoxDeleteOriginalsCheckBox"] = SelectedWidgetMoreFold,
        ["SelectedWidgetFollowSharedLookRow"] = SelectedWidgetOwnLookFold,
        ["SelectedWidgetFollowSharedLookButton"] = SelectedWidgetOwnLookFold,
        ["SelectedWidgetAppearanceHost"] = SelectedWidgetOwnLookFold,
        ["LauncherFavoriteModeRow"] = LauncherMoreFold,
        ["LauncherFavoriteModeComboBox"] = LauncherMoreFold,
        ["DockStartMenuButtonCheckBox"] = DockAdvancedFold,
        ["DockLauncherButtonCheckBox"] = DockAdvancedFold,
        ["DockShowDesktopButtonCheckBox"] = DockAdvancedFold,
        ["DockTaskViewButtonCheckBox"] = DockAdvancedFold,
        ["DockQuickSettingsButtonCheckBox"] = DockAdvancedFold,
        ["DockAutoIconSizeCheckBox"] = DockAdvancedFold,
        ["DockHoverMagnificationScaleRow"] = DockAdvancedFold,
        ["DockHoverMagnificationScaleSlider"] = DockAdvancedFold,
        ["DockBottomGapSlider"] = DockAdvancedFold,
        ["MotionSelector"] = DockAdvancedFold,
        ["DockHiddenList"] = DockAdvancedFold,
        ["TopBarHeightSlider"] = TopBarAdvancedFold,
        ["ToggleWidgetsHotkeyButton"] = GeneralMoreFold,
        ["QuickTodoHotkeyButton"] = GeneralMoreFold,
        ["ToggleDesktopIconsHotkeyButton"] = GeneralMoreFold,
        ["BackupList"] = GeneralMoreFold,
        ["DataDirectoryText"] = GeneralMoreFold,
        ["UninstallRow"] = GeneralMoreFold,
        ["UninstallButton"] = GeneralMoreFold,
        ["UninstallStatusText"] = GeneralMoreFold
    };

    /// <summary>
    /// Built from Folds, so it depends on Folds being initialized first. Lookups are ordinal and
    /// case-sensitive.
    /// </summary>
    private static readonly HashSet<string> KnownFoldKeys = new(Folds.Select(fold => fold.FoldKey), StringComparer.Ordinal);
}

/// <summary>
/// GroupKey repeats the key of the group the page is listed under in Groups.
/// </summary>
public sealed record SettingsNavigationPageDescriptor(string PageKey, string GroupKey, string Title, string Subtitle);

/// <summary>
/// The order of Pages is the order the group presents them in.
/// </summary>
public sealed record SettingsNavigationGroup(string GroupKey, IReadOnlyList<SettingsNavigationPageDescriptor> Pages);

/// <summary>
/// Page keys are matched case-insensitively here, unlike the ordinal fold and control keys in
/// SettingsFoldRules.
/// </summary>
public static class SettingsNavigationRules
{
    public const string SchemePageKey = "Scheme";
    public const string DisplaysPageKey = "Displays";
    public const string ComponentsPageKey = "Components";
    public const string AppearancePageKey = "Appearance";
    public const string DockPageKey = "Dock";
    public const string TopBarPageKey = "TopBar";
    public const string TaskbarPageKey = "Taskbar";
    public const string LauncherPageKey = "Launcher";
    public const string GeneralPageKey = "General";
    /// <summary>
    /// Blank or unrecognised page keys fall back to this page in both NormalizePageKey and
    /// ResolveLink.
    /// </summary>
    public const string DefaultPageKey = SchemePageKey;
    /// <summary>
    /// Not a page in Groups. NormalizePageKey and ResolveLink redirect it to Dock.
    /// </summary>
    public const string LegacyBarsPageKey = "Bars";
    public const string MainGroupKey = "Main";
    public const string FooterGroupKey = "Footer";

    /// <summary>
    /// Trims the key and ignores case. "Bars" is reported unknown here even though NormalizePageKey
    /// accepts it.
    /// </summary>
    public static bool IsKnownPageKey(string? pageKey) => !string.IsNullOrWhiteSpace(pageKey)
        && CanonicalPageKeys.ContainsKey(pageKey.Trim());

    /// <summary>
    /// Returns the canonical spelling from Pages. Example: " topbar " trims to "topbar" and maps to
    /// "TopBar", which becomes "Dock" when topBarAvailable is false. "Bars" in any case becomes
    /// "Dock", and anything unmatched becomes "Scheme".
    /// </summary>
    public static string NormalizePageKey(string? pageKey, bool topBarAvailable = true)
    {
        if (string.IsNullOrWhiteSpace(pageKey))
        {
            return DefaultPageKey;
        }

        var trimmed = pageKey.Trim();
        // Checked before the lookup because "Bars" is not in CanonicalPageKeys and would otherwise
        // fall through to the default.
        if (string.Equals(trimmed, LegacyBarsPageKey, StringComparison.OrdinalIgnoreCase))
        {
            return DockPageKey;
        }

        if (CanonicalPageKeys.TryGetValue(trimmed, out var canonical))
        {
            // A missing top bar sends its page to Dock, matching the fallback in ResolveLink.
            return string.Equals(canonical, TopBarPageKey, StringComparison.OrdinalIgnoreCase) && !topBarAvailable
                ? DockPageKey
                : canonical;
        }

        return DefaultPageKey;
    }

    /// <summary>
    /// Declaration order is navigation order: eight pages in Main and one in Footer.
    /// </summary>
    public static IReadOnlyList<SettingsNavigationGroup> Groups { get; } =
    [
        new(MainGroupKey,
        [
            new SettingsNavigationPageDescriptor(SchemePageKey, MainGroupKey, "桌面方案", "选一套方案，一次设好冰蓝 Dock、顶部信息条和 Windows 任务栏。之后可在左侧的「冰蓝 Dock」「顶部信息」「任务栏设置」页里单独微调。"),
            new SettingsNavigationPageDescriptor(ComponentsPageKey, MainGroupKey, "桌面卡片", "选择一张卡片，在右侧调整显示、内容和外观；修改立即生效。"),
            new SettingsNavigationPageDescriptor(TopBarPageKey, MainGroupKey, "顶部信息", "屏幕最上方的状态栏：显示哪些模块、常驻还是智能隐藏、多高。"),
            new SettingsNavigationPageDescriptor(DockPageKey, MainGroupKey, "冰蓝 Dock", "屏幕底部的应用栏：显示哪些应用、怎么出现、多大。"),
            new SettingsNavigationPageDescriptor(TaskbarPageKey, MainGroupKey, "任务栏设置", "系统任务栏的外观和隐藏方式：保持默认、透明、模糊或自动隐藏。"),
            new SettingsNavigationPageDescriptor(LauncherPageKey, MainGroupKey, "冰蓝总览", "快速找应用、翻常用文件夹的全局面板（按快捷键随时呼出）。也可从 Dock、顶部信息条搜索或托盘菜单打开。"),
            new SettingsNavigationPageDescriptor(AppearancePageKey, MainGroupKey, "外观样式", "所有桌面卡片、冰蓝总览卡、Dock 和顶部信息条默认跟随这里的共享外观；也可以在下方“各部分外观”单独调整。"),
            new SettingsNavigationPageDescriptor(DisplaysPageKey, MainGroupKey, "多屏设置", "选择屏幕，调整此屏的 Dock 和顶部信息条，或恢复离线档案。")
        ]),
        new(FooterGroupKey,
        [
            new SettingsNavigationPageDescriptor(GeneralPageKey, FooterGroupKey, "通用设置", "开机启动、检查更新、全局快捷键、备份与数据管理。")
        ])
    ];

    /// <summary>
    /// Flattens Main then Footer. CanonicalPageKeys is built from this, so it must be initialized
    /// after Groups.
    /// </summary>
    public static IReadOnlyList<SettingsNavigationPageDescriptor> Pages { get; } = Groups
        .SelectMany(group => group.Pages)
        .ToArray();

    /// <summary>
    /// Maps each key to itself so a case-insensitive hit yields the canonical spelling.
    /// ToDictionary throws on duplicates, so two page keys differing only in case would fail type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, string> CanonicalPageKeys = Pages.ToDictionary(
        page => page.PageKey,
        page => page.PageKey,
        StringComparer.OrdinalIgnoreCase);

    /// <summary>将旧设置键或重命名后的页名映射为窗口坐标。</summary>
    public static (string PageKey, string? FoldKey) ResolveLink(string? link, bool topBarAvailable = true)
    {
        // Blank links open the default page with no fold. Checks run in order and the first match
        // wins.
        if (string.IsNullOrWhiteSpace(link))
        {
            return (DefaultPageKey, null);
        }

        // The second value is sometimes a section name ("CleanDesktop", "Layout", "Privacy",
        // "Backup") rather than a fold key. ResolveFoldForSection turns "Layout", "Privacy" and
        // "Backup" into fold keys but returns null for "CleanDesktop".
        var key = link.Trim();

        // Old names for the scheme page all resolve to it with no section.
        if (EqualsIgnoreCase(key, "Scheme") || EqualsIgnoreCase(key, "DesktopMode") || EqualsIgnoreCase(key, "Overall"))
        {
            return (SchemePageKey, null);
        }

        if (EqualsIgnoreCase(key, "CleanDesktop"))
        {
            return (SchemePageKey, "CleanDesktop");
        }

        if (EqualsIgnoreCase(key, DisplaysPageKey))
        {
            return (DisplaysPageKey, null);
        }

        if (EqualsIgnoreCase(key, ComponentsPageKey))
        {
            return (ComponentsPageKey, null);
        }

        if (EqualsIgnoreCase(key, AppearancePageKey) || EqualsIgnoreCase(key, "Cards"))
        {
            return (AppearancePageKey, null);
        }

        // "Theme" is collapsed to the "Layout" section, which ResolveFoldForSection maps to
        // AppearanceLayoutFold.
        if (EqualsIgnoreCase(key, "Layout") || EqualsIgnoreCase(key, "Theme"))
        {
            return (AppearancePageKey, "Layout");
        }

        if (EqualsIgnoreCase(key, LegacyBarsPageKey) || EqualsIgnoreCase(key, DockPageKey))
        {
            return (DockPageKey, null);
        }

        // Same top-bar fallback as NormalizePageKey.
        if (EqualsIgnoreCase(key, TopBarPageKey))
        {
            return (topBarAvailable ? TopBarPageKey : DockPageKey, null);
        }

        if (EqualsIgnoreCase(key, TaskbarPageKey))
        {
            return (TaskbarPageKey, null);
        }

        if (EqualsIgnoreCase(key, LauncherPageKey))
        {
            return (LauncherPageKey, null);
        }

        // "About" and "Update" have no section of their own and open the General page plainly.
        if (EqualsIgnoreCase(key, GeneralPageKey) || EqualsIgnoreCase(key, "About") || EqualsIgnoreCase(key, "Update"))
        {
            return (GeneralPageKey, null);
        }

        if (EqualsIgnoreCase(key, "Privacy"))
        {
            return (GeneralPageKey, "Privacy");
        }

        if (EqualsIgnoreCase(key, "Backup"))
        {
            return (GeneralPageKey, "Backup");
        }

        // Unknown links open Scheme with no section. Unlike NormalizePageKey, this method never
        // consults CanonicalPageKeys.
        return (SchemePageKey, null);
    }

    /// <summary>
    /// Returns -1 for an empty list or a zero direction. An out-of-range current index jumps to the
    /// first selectable entry going forward, or the last going backward. Example: with
    /// [true,false,true], current 0 and direction +1, the search skips 1 and returns 2. From 2
    /// going +1 it runs off the end and stays on 2.
    /// </summary>
    public static int FindNextSelectableIndex(IReadOnlyList<bool> isSelectable, int currentIndex, int direction)
    {
        ArgumentNullException.ThrowIfNull(isSelectable);
        if (isSelectable.Count == 0 || direction == 0)
        {
            return -1;
        }

        // Only the sign of direction matters, so 5 and 1 both move one entry at a time.
        var step = direction > 0 ? 1 : -1;
        var start = currentIndex;
        if (start < 0 || start >= isSelectable.Count)
        {
            return FindEdgeSelectableIndex(isSelectable, fromStart: step > 0);
        }

        var index = start + step;
        while (index >= 0 && index < isSelectable.Count)
        {
            if (isSelectable[index])
            {
                return index;
            }

            index += step;
        }

        // The search does not wrap. If it finds nothing and the current entry is unselectable, it
        // falls back to the edge. Example: [true,false,false] from 2 going +1 returns 0.
        return isSelectable[start] ? start : FindEdgeSelectableIndex(isSelectable, fromStart: step > 0);
    }

    /// <summary>
    /// Returns the first selectable index when fromStart is true, otherwise the last. Returns -1
    /// when none is selectable, including an empty list.
    /// </summary>
    public static int FindEdgeSelectableIndex(IReadOnlyList<bool> isSelectable, bool fromStart)
    {
        ArgumentNullException.ThrowIfNull(isSelectable);
        if (fromStart)
        {
            for (var index = 0; index < isSelectable.Count; index++)
            {
                if (isSelectable[index])
                {
                    return index;
                }
            }
        }
        else
        {
            for (var index = isSelectable.Count - 1; index >= 0; index--)
            {
                if (isSelectable[index])
                {
                    return index;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Ordinal comparison that ignores case, used for every link-name check in ResolveLink.
    /// </summary>
    private static bool EqualsIgnoreCase(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
