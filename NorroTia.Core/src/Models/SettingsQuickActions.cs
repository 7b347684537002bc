/*
 * Holds the fixed list of "我想…" quick entries and the pure decision helpers the settings window
 * uses when one is clicked. Each click takes a new generation from NextRevealGeneration. Every
 * delayed reveal attempt then passes that generation to EvaluateRevealAttempt, so a newer click or
 * a closed window stops older attempts. ResolveExecution picks the navigation mode from flags the
 * caller works out about the primary target, its search entry and the fallback. No state is kept
 * here: the caller owns the latest generation and the remaining retry count.
 */
using System.Collections.ObjectModel;

namespace NorroTia.Core.Models;

/// <summary>
/// 设置窗口「我想…」快捷入口的元数据。所有面向用户的文案集中在此处，便于后续统一调整。每个入口
/// 的 <see cref="SettingsQuickAction.TargetKey"/> 直接复用 <c>SettingsSearchIndex</c> 的淡入式滚动
/// 定位能力；<see cref="SettingsQuickAction.AutomationName"/> 须与 XAML 控件的 AutomationName 一致，
/// 供 UFT 等自动化按控件名定位。
/// </summary>
public sealed record SettingsQuickAction(
    string Key,
    string Label,
    string Glyph,
    string AutomationName,
    string TargetKey,
    string ExpectedPageKey,
    string? ExpectedScope = null,
    string? FallbackTargetKey = null,
    string? FallbackStatusMessage = null);

/// <summary>
/// 一次「我想…」入口点击的纯决策：选择搜索级直达，或当主删除域不可用但 fallback 仍可见时，静默跳到
/// fallback 目标（可选附加说明文案）。由 Core 承载以保持可独立构建的契约。
/// </summary>
public readonly record struct SettingsQuickActionResolution(SettingsQuickActionExecutionMode Mode, bool ShowFallbackStatus);

public static class SettingsQuickActions
{
    /// <summary>「我想…」区块的小节标题。</summary>
    public const string SectionTitle = "我想…";

    /// <summary>
    /// 入口点击后，若目标控件被域不可见的按钮门控折叠且其中没有任何入口可见，状态栏给出的说明文案。
    /// </summary>
    public const string UnavailableStatusMessage = "暂时无法跳转到这项设置";

    /// <summary>
    /// 定位重发请求上限。
    /// </summary>
    public const int MaxRevealRetries = 2;

    /// <summary>
    /// These values equal the Key of the matching Items entries, but Items repeats the literals
    /// instead of using these constants. Changing one without the other makes FindByKey with that
    /// constant return null.
    /// </summary>
    public const string ChangeAppearanceKey = "ChangeAppearance";
    public const string ToggleBarsKey = "ToggleBars";
    public const string SetWeatherCityKey = "SetWeatherCity";
    public const string EditHotkeysKey = "EditHotkeys";
    public const string HideDesktopIconsKey = "HideDesktopIcons";
    public const string OrganizeDesktopFilesKey = "OrganizeDesktopFiles";

    /// <summary>为每次入口点击取单调递增的定位生成号；负值回到 1。</summary>
    public static long NextRevealGeneration(long currentGeneration)
        => currentGeneration >= 0 ? currentGeneration + 1 : 1;

    /// <summary>延迟回调返回时的生成号闸门：非正生成号或与最近一次点击不符均为陈旧。</summary>
    public static bool IsCurrentRevealGeneration(long requestGeneration, long latestGeneration)
        => requestGeneration > 0 && requestGeneration == latestGeneration;

    /// <summary>一次定位尝试的决策：窗口已关或生成号陈旧则中止；目标可见则完成；
    /// 否则在仍有剩余次数时 <see cref="SettingsRevealAction.Retry"/>，用尽则放弃。</summary>
    public static SettingsRevealAction EvaluateRevealAttempt(
        long requestGeneration, long latestGeneration, bool isWindowClosed, bool isTargetVisible, int remainingRetries)
    {
        // The staleness check runs before the visibility check, so an abandoned request never
        // reports Complete. For example, if clicks produce generations 3 and then 4, a late
        // attempt for 3 gets Abort even when its target is visible.
        if (isWindowClosed || !IsCurrentRevealGeneration(requestGeneration, latestGeneration))
            return SettingsRevealAction.Abort;
        if (isTargetVisible) return SettingsRevealAction.Complete;
        // Suppose the caller starts remainingRetries at MaxRevealRetries (2) and decrements it
        // after each Retry. An invisible target then yields Retry, Retry, then GiveUp, which is
        // three attempts in all.
        return remainingRetries > 0 ? SettingsRevealAction.Retry : SettingsRevealAction.GiveUp;
    }

    /// <summary>
    /// The array is wrapped in a ReadOnlyCollection, so callers cannot add or replace entries. Only
    /// the two Components entries declare ExpectedScope and FallbackTargetKey, and only
    /// OrganizeDesktopFiles carries a FallbackStatusMessage.
    /// </summary>
    public static IReadOnlyList<SettingsQuickAction> Items { get; } = new ReadOnlyCollection<SettingsQuickAction>(new[]
    {
        new SettingsQuickAction("ChangeAppearance", "换个外观风格", "\uE790", "我想：换个外观风格", "AppearanceGlassRow", "Appearance"),
        new SettingsQuickAction("ToggleBars", "开关 Dock 或顶栏", "\uE7C4", "我想：开关 Dock 或顶栏", "DockEnabledRow", "Dock"),
        new SettingsQuickAction(
            "SetWeatherCity",
            "设置天气城市",
            "\uE753",
            "我想：设置天气城市",
            "WeatherCityPanel",
            "Components",
            ExpectedScope: "Kind:Weather",
            FallbackTargetKey: "DesktopComponentList"),
        new SettingsQuickAction("EditHotkeys", "修改快捷键", "\uE765", "我想：修改快捷键", "HotkeysSettingsGroup", "General"),
        new SettingsQuickAction("HideDesktopIcons", "隐藏桌面图标", "\uE7F4", "我想：隐藏桌面图标", "CleanDesktopRow", "Scheme"),
        new SettingsQuickAction(
            "OrganizeDesktopFiles",
            "整理桌面文件",
            "\uE8B7",
            "我想：整理桌面文件",
            "FileBoxViewModeRow",
            "Components",
            ExpectedScope: "FileBox",
            FallbackTargetKey: "AddFileBoxButton",
            FallbackStatusMessage: "当前还没有文件收纳盒，点击上方“+ 文件收纳盒”即可新建"),
    });

    /// <summary>
    /// 「我想…」入口优先走主目标的搜索条目；fallback 只补主域真实不可用的空白。
    /// </summary>
    public static SettingsQuickActionResolution ResolveExecution(
        SettingsQuickAction action,
        bool hasPrimaryTarget,
        bool hasPrimarySearchEntry,
        bool isPrimarySearchEntryAvailable,
        bool hasFallbackTarget,
        bool isPrimaryDomainAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(action);

        // A fallback counts only when the entry declares a non-blank fallback key and the caller
        // reports that control as present. The fallback flag is ignored for entries without a
        // fallback key.
        var hasUsableFallback = !string.IsNullOrWhiteSpace(action.FallbackTargetKey) && hasFallbackTarget;
        var hasFallbackOnlyStatus = !string.IsNullOrWhiteSpace(action.FallbackStatusMessage);
        // With the primary domain unavailable, primary flags are not consulted.
        // OrganizeDesktopFiles with a present fallback gives JumpToFallbackTarget with
        // ShowFallbackStatus true. SetWeatherCity gives the same mode with false, because it has
        // no message.
        if (!isPrimaryDomainAvailable)
        {
            return hasUsableFallback
                ? new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.JumpToFallbackTarget, hasFallbackOnlyStatus)
                : new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.Unavailable, false);
        }

        // A present primary target always wins over the fallback. The search entry is used only
        // when it both exists and is available; otherwise the jump goes straight to the primary
        // control.
        if (hasPrimaryTarget)
        {
            return hasPrimarySearchEntry && isPrimarySearchEntryAvailable
                ? new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.OpenPrimarySearchEntry, false)
                : new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.JumpToPrimaryTarget, false);
        }

        // The primary target is missing while its domain is available. Here an entry with a status
        // message never falls back, so OrganizeDesktopFiles resolves to Unavailable even if
        // AddFileBoxButton exists. SetWeatherCity with its list present still jumps to the
        // fallback.
        return hasUsableFallback && !hasFallbackOnlyStatus
            ? new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.JumpToFallbackTarget, false)
            : new SettingsQuickActionResolution(SettingsQuickActionExecutionMode.Unavailable, false);
    }

    /// <summary>
    /// 按 key 查找「我想…」入口条目；key 为空或未知时返回 null。
    /// </summary>
    public static SettingsQuickAction? FindByKey(string? key)
    {
        // Blank keys return null without scanning. The later comparison is ordinal and
        // case-sensitive, so "changeappearance" finds nothing.
        if (string.IsNullOrWhiteSpace(key)) return null;
        foreach (var item in Items)
        {
            if (string.Equals(item.Key, key, StringComparison.Ordinal)) return item;
        }
        return null;
    }
}
