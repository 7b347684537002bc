/*
 * Holds the six global hotkey settings as plain strings for JSON storage, where an empty string
 * means unset; GlobalHotkeyRules canonicalises and de-duplicates them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

public sealed class GlobalHotkeysState
{
    public const string DefaultLauncherHotkey = "Ctrl+Alt+F";
    public const string DefaultPeekFileBoxesHotkey = "Ctrl+Alt+Space";

    // 这两条默认值：Ctrl+Alt+F / Ctrl+Alt+Space，
    // 保证没写过 config.json 的用户还是原来那套体验。
    public string Launcher { get; set; } = DefaultLauncherHotkey;
    public string PeekFileBoxes { get; set; } = DefaultPeekFileBoxesHotkey;

    // 下面四条默认留空（不占键）。空串表示未设置。
    public string ToggleWidgets { get; set; } = string.Empty;
    public string QuickTodo { get; set; } = string.Empty;
    public string ToggleDesktopIcons { get; set; } = string.Empty;
    public string LauncherFiles { get; set; } = string.Empty;

    /// <summary>
    /// System.Text.Json gathers unknown JSON properties here and writes them back, so they survive
    /// a load and save.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
