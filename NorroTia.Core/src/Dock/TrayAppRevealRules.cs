using System;
using System.Collections.Generic;
using System.IO;

namespace NorroTia.Core.Dock;

/// <summary>
/// Rules for apps that keep running in the notification area after their window closes: which
/// ones must not be launched again while they run, how fast a tray wake is polled, and the hint
/// shown when a tray reveal fails.
/// </summary>
public static class TrayAppRevealRules
{
    /// <summary>
    /// How often a window is looked for after a tray icon was used to wake its app.
    /// </summary>
    public static TimeSpan DirectTrayWakePollInterval { get; } = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Resident messengers whose executable, launched again while running, starts a second login
    /// or an installer stub instead of showing the running window.
    /// </summary>
    private static readonly HashSet<string> ResidentTrayExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Feishu.exe",
        "Lark.exe",
        "WeChat.exe",
        "Weixin.exe",
        "WXWork.exe",
        "QQ.exe",
        "TIM.exe",
        "DingTalk.exe",
    };

    /// <summary>
    /// Default global hotkeys that bring these apps' main windows back, by display name.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultHotkeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["微信"] = "Ctrl+Alt+W",
        ["WeChat"] = "Ctrl+Alt+W",
        ["Weixin"] = "Ctrl+Alt+W",
        ["QQ"] = "Ctrl+Alt+Z",
        ["TIM"] = "Ctrl+Alt+Z",
    };

    /// <summary>
    /// True for an allowlisted resident app, matched by file name only; blank paths give false.
    /// </summary>
    public static bool PreventsRelaunchWhenRunning(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
            return false;
        return ResidentTrayExecutables.Contains(Path.GetFileName(executablePath.Trim()));
    }

    /// <summary>
    /// The message for a tray reveal that did not open the app: it runs in the tray, and it can be
    /// opened from there or with its own hotkey, naming the default one when it is known.
    /// </summary>
    public static string FormatTrayHotkeyHint(string displayName)
    {
        var name = string.IsNullOrWhiteSpace(displayName) ? "该应用" : displayName.Trim();
        return DefaultHotkeys.TryGetValue(name, out var hotkey)
            ? $"{name}正在托盘中运行，未能直接打开。可按 {hotkey}，或从托盘打开它。"
            : $"{name}正在托盘中运行，未能直接打开。可用它自己的快捷键，或从托盘打开它。";
    }
}
