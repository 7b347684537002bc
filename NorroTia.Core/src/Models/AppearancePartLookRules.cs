using System;
using System.Collections.Generic;

namespace NorroTia.Core.Models;

/// <summary>
/// Compile-safe metadata for Settings › 外观管理 re-exposing the single global
/// <see cref="WidgetAppearanceSettings"/> truth per “各部分外观”. There is no independent part
/// look or per-part follow/customized flag in Core, so rows mirror global truth read-only.
/// </summary>
public static class AppearancePartLookRules
{
    public const string SectionTitle = "各部分外观";

    /// <summary>
    /// TryParsePartKey accepts exactly these keys, case-insensitively and after trimming. Renaming
    /// one changes which stored keys parse.
    /// </summary>
    public const string CardsPartKey = "Cards";
    public const string LauncherPartKey = "Launcher";
    public const string DockPartKey = "Dock";
    public const string TopBarPartKey = "TopBar";

    /// <summary>Row status when no per-part customization exists (the only current mode).</summary>
    public const string FollowGlobalText = "跟随全局";
    /// <summary>Row status for a future row with per-part customization.</summary>
    public const string CustomizedText = "已自定义";
    /// <summary>Desktop-card row status before any per-card apply is recorded.</summary>
    public const string AllCardsFollowGlobalText = "全部跟随全局";

    /// <summary>
    /// Unknown enum values fall back to the cards key, matching the default TryParsePartKey reports
    /// on failure.
    /// </summary>
    public static string GetPartKey(AppearancePartKind part) => part switch
    {
        AppearancePartKind.DesktopCards => CardsPartKey,
        AppearancePartKind.Launcher => LauncherPartKey,
        AppearancePartKind.Dock => DockPartKey,
        AppearancePartKind.TopBar => TopBarPartKey,
        _ => CardsPartKey,
    };

    /// <summary>
    /// These titles repeat the ones in Parts, so keep both in step.
    /// </summary>
    public static string GetPartTitle(AppearancePartKind part) => part switch
    {
        AppearancePartKind.DesktopCards => "桌面卡片",
        AppearancePartKind.Launcher => "冰蓝总览卡",
        AppearancePartKind.Dock => "冰蓝 Dock",
        AppearancePartKind.TopBar => "顶部信息条",
        _ => "桌面卡片",
    };

    public static bool TryParsePartKey(string? key, out AppearancePartKind part)
    {
        // On failure part is still set to DesktopCards, so callers must check the return value
        // rather than the out value.
        if (string.IsNullOrWhiteSpace(key))
        {
            part = AppearancePartKind.DesktopCards;
            return false;
        }

        var trimmed = key.Trim();
        if (string.Equals(trimmed, CardsPartKey, StringComparison.OrdinalIgnoreCase))
        {
            part = AppearancePartKind.DesktopCards;
            return true;
        }

        if (string.Equals(trimmed, LauncherPartKey, StringComparison.OrdinalIgnoreCase))
        {
            part = AppearancePartKind.Launcher;
            return true;
        }

        if (string.Equals(trimmed, DockPartKey, StringComparison.OrdinalIgnoreCase))
        {
            part = AppearancePartKind.Dock;
            return true;
        }

        if (string.Equals(trimmed, TopBarPartKey, StringComparison.OrdinalIgnoreCase))
        {
            part = AppearancePartKind.TopBar;
            return true;
        }

        // Any other key is rejected, including a near miss such as "Top Bar".
        part = AppearancePartKind.DesktopCards;
        return false;
    }

    /// <summary>
    /// Desktop-card row status from the per-widget apply count. Zero per-widget appearances means
    /// all cards follow global; n &gt; 0 means n cards use independent appearance.
    /// </summary>
    public static AppearancePartStatus EvaluateDesktopCardsPart(int customCardCount)
    {
        // Negative counts are clamped, so -3 reads as all cards following global.
        var n = Math.Max(0, customCardCount);
        var customized = n > 0;
        // CanRestoreFollow mirrors IsCustomized. With n = 3 the text is "3 张卡片使用独立外观".
        return new AppearancePartStatus(
            AppearancePartKind.DesktopCards,
            customized,
            customized ? $"{n} 张卡片使用独立外观" : AllCardsFollowGlobalText,
            customized);
    }

    /// <summary>Page summary line; global appearance is the only truth, so it mirrors it exactly.</summary>
    public static string FormatPageSummary(bool followGlobal)
        => followGlobal ? "外观：跟随全局" : "外观：已自定义";

    /// <summary>Action button label per part. Only 桌面卡片 may mention per-widget cards;
    /// other parts must not claim an opaque "card list".</summary>
    public static string FormatViewCardsButtonLabel(int customCardCount)
        => customCardCount <= 0
            ? "前往桌面卡片页 ›"
            : "查看使用独立外观的卡片 ›";

    /// <summary>Fixed ordered row list for the page.</summary>
    public static IReadOnlyList<AppearancePartDescriptor> Parts { get; } =
    [
        new AppearancePartDescriptor(AppearancePartKind.DesktopCards, CardsPartKey, "桌面卡片"),
        new AppearancePartDescriptor(AppearancePartKind.Launcher, LauncherPartKey, "冰蓝总览卡"),
        new AppearancePartDescriptor(AppearancePartKind.Dock, DockPartKey, "冰蓝 Dock"),
        new AppearancePartDescriptor(AppearancePartKind.TopBar, TopBarPartKey, "顶部信息条"),
    ];
}
