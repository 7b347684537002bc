/*
 * Reads, writes, checks and de-duplicates the six hotkey strings held in a GlobalHotkeysState,
 * storing each one in the canonical text made by parsing and then reformatting through
 * TopBarSearchRules. Get and Set map each GlobalHotkeyKind to its property. Normalize coerces
 * every stored string and then clears later duplicates, so it belongs on freshly loaded state
 * before anything is registered. FindInternalConflict checks a candidate against the state,
 * FindRegisteredConflict checks it against what the host actually registered, and
 * FormatConflictHint turns a probe result into one line of hint text.
 */
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Models;

/// <summary>
/// 六条全局快捷键的共享取值/赋值/冲突判定。Ui、Desktop、Main 三层都在用它们，放 Core 让三边共用同一套规则；
/// <see cref="TopBarSearchRules.ParseHotkey"/> / <see cref="TopBarSearchRules.FormatHotkey"/> 本就只吃 Core 的类型，零额外依赖。
/// </summary>
public static class GlobalHotkeyRules
{
    /// <summary>所有功能的文案放这里，设置里的行、横提示、占用弹窗各用各的格式但共用同一批文案，不会三处各写一份。</summary>
    public static string DisplayName(GlobalHotkeyKind kind) => kind switch
    {
        GlobalHotkeyKind.Launcher => "打开或收起冰蓝总览卡",
        GlobalHotkeyKind.PeekFileBoxes => "临时浮起文件收纳盒",
        GlobalHotkeyKind.ToggleWidgets => "隐藏或显示全部桌面组件",
        GlobalHotkeyKind.QuickTodo => "快速新建一条待办",
        GlobalHotkeyKind.ToggleDesktopIcons => "临时切回原生桌面图标",
        GlobalHotkeyKind.LauncherFiles => "打开常用文件夹",
        _ => "快捷键",
    };

    /// <summary>
    /// Enum.GetValues returns the values sorted by their underlying number, so this order decides
    /// which kind keeps a key in Normalize's de-duplication and which match FindInternalConflict
    /// reports first.
    /// </summary>
    public static IReadOnlyList<GlobalHotkeyKind> AllKinds { get; } = Enum.GetValues<GlobalHotkeyKind>();

    /// <summary>
    /// While everything is suspended, the key that switches the native desktop icons back stays
    /// live, so the user can always return to NorroTia's desktop.
    /// </summary>
    public static bool IsExemptFromSuspension(GlobalHotkeyKind kind) => kind == GlobalHotkeyKind.ToggleDesktopIcons;

    public static string Get(GlobalHotkeysState state, GlobalHotkeyKind kind)
    {
        ArgumentNullException.ThrowIfNull(state);
        // An unrecognised kind reads as empty, meaning unset, rather than throwing.
        return kind switch
        {
            GlobalHotkeyKind.Launcher => state.Launcher,
            GlobalHotkeyKind.PeekFileBoxes => state.PeekFileBoxes,
            GlobalHotkeyKind.ToggleWidgets => state.ToggleWidgets,
            GlobalHotkeyKind.QuickTodo => state.QuickTodo,
            GlobalHotkeyKind.ToggleDesktopIcons => state.ToggleDesktopIcons,
            GlobalHotkeyKind.LauncherFiles => state.LauncherFiles,
            _ => string.Empty,
        };
    }

    /// <summary>把候选文本规范化后写回 state 对应的那一条；非法文本或空白都落空串。</summary>
    public static void Set(GlobalHotkeysState state, GlobalHotkeyKind kind, string value)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Parsing and reformatting stores one canonical spelling, so the same combination typed
        // with different case or spacing becomes the same string. Unlike Coerce, unparseable text
        // clears the slot instead of falling back to a default.
        var normalized = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : TopBarSearchRules.ParseHotkey(value) is { } binding
                ? TopBarSearchRules.FormatHotkey(binding)
                : string.Empty;
        // A kind with no case here is silently ignored and the state is left unchanged.
        switch (kind)
        {
            case GlobalHotkeyKind.Launcher: state.Launcher = normalized; break;
            case GlobalHotkeyKind.PeekFileBoxes: state.PeekFileBoxes = normalized; break;
            case GlobalHotkeyKind.ToggleWidgets: state.ToggleWidgets = normalized; break;
            case GlobalHotkeyKind.QuickTodo: state.QuickTodo = normalized; break;
            case GlobalHotkeyKind.ToggleDesktopIcons: state.ToggleDesktopIcons = normalized; break;
            case GlobalHotkeyKind.LauncherFiles: state.LauncherFiles = normalized; break;
        }
    }

    /// <summary>空白返回 null（表示这一格未设置），非法文本也返回 null。</summary>
    public static TopBarHotkeyBinding? ParseOptional(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : TopBarSearchRules.ParseHotkey(text);

    /// <summary>比较两个候选组合键在文本化之前先要解析——为什么：解析后的 TopBarHotkeyBinding 可以稳定比较相等，原文本字符串不行（得先化成大小写/空格规范统一的形式）。</summary>
    public static GlobalHotkeyKind? FindInternalConflict(GlobalHotkeysState state, GlobalHotkeyKind target, string candidateText)
    {
        ArgumentNullException.ThrowIfNull(state);
        var candidate = ParseOptional(candidateText);
        // An empty or unparseable candidate never reports a conflict, so clearing a slot is never
        // blocked.
        if (candidate is null)
        {
            return null;
        }

        foreach (var kind in AllKinds)
        {
            if (kind == target)
            {
                continue;
            }

            // Stored entries that fail to parse count as unset and cannot conflict.
            var other = ParseOptional(Get(state, kind));
            if (other is not null && other == candidate)
            {
                return kind;
            }
        }

        return null;
    }

    /// <summary>
    /// 设置面板点"应用"前探一次：候选组合若正好被<b>另一条功能</b>已成功注册占着，探一次宿主也会判定"冲突"（跟真撞上外部程序一个眼色，宿主本身分不清来源）。
    /// 调用方传入当前已注册的组合；与 <paramref name="target"/> 自身对应的记录会被跳过，找到能解析相等的另一条就是内部冲突。
    /// 为什么不用 <see cref="FindInternalConflict"/> 替代：探测发生在<b>写入之前</b>，按已注册的记录判定，而不是按尚未应用的 state。
    /// </summary>
    public static GlobalHotkeyKind? FindRegisteredConflict(
        IReadOnlyDictionary<GlobalHotkeyKind, string?> registered,
        GlobalHotkeyKind target,
        string candidateText)
    {
        ArgumentNullException.ThrowIfNull(registered);
        var candidate = ParseOptional(candidateText);
        if (candidate is null)
        {
            return null;
        }

        // Null values, for kinds holding no registration, become null in ParseOptional and are
        // skipped. If several entries match, the first one the dictionary enumerates is returned.
        foreach (var (kind, registeredText) in registered)
        {
            if (kind == target)
            {
                continue;
            }

            var other = ParseOptional(registeredText);
            if (other is not null && other == candidate)
            {
                return kind;
            }
        }

        return null;
    }

    /// <summary>
    /// 把一次探测结果化成横着一行就能放下的提示文字；为什么不换行：提示紧贴的大卡本身就很窄，换行会把布局撑高，进而把"应用"按钮挤出可视区。
    /// </summary>
    public static string FormatConflictHint(GlobalHotkeyProbeResult result) => result.ConflictSource switch
    {
        GlobalHotkeyConflictSource.NorroTia when result.ConflictingKind is { } kind =>
            $"已被冰蓝的‘{DisplayName(kind)}’使用",
        GlobalHotkeyConflictSource.NorroTia => "已被冰蓝的其他快捷键使用",
        GlobalHotkeyConflictSource.OtherProgram => "已被其他程序占用",
        _ => string.Empty,
    };

    public static void Normalize(GlobalHotkeysState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Every slot passes allowEmpty: true, so blank text means unset for all six. Null or
        // unparseable text falls back to the defaults for Launcher and PeekFileBoxes and to empty
        // for the other four. For example, Launcher "junk" becomes Ctrl+Alt+F, while Launcher "  "
        // becomes empty.
        state.Launcher = Coerce(state.Launcher, GlobalHotkeysState.DefaultLauncherHotkey, allowEmpty: true);
        state.PeekFileBoxes = Coerce(state.PeekFileBoxes, GlobalHotkeysState.DefaultPeekFileBoxesHotkey, allowEmpty: true);
        state.ToggleWidgets = Coerce(state.ToggleWidgets, string.Empty, allowEmpty: true);
        state.QuickTodo = Coerce(state.QuickTodo, string.Empty, allowEmpty: true);
        state.ToggleDesktopIcons = Coerce(state.ToggleDesktopIcons, string.Empty, allowEmpty: true);
        state.LauncherFiles = Coerce(state.LauncherFiles, string.Empty, allowEmpty: true);

        // 去掉原始 config.json 里手写的任何重复组合键（例如两项被写成 ctrl+alt+f）避免启动期出现双占用。
        // 按顺序从前往后：撞车时保住更靠前的那项，后出现的让位。
        var seen = new HashSet<TopBarHotkeyBinding>();
        // This runs after coercion, so a fallback default that collides with another slot is
        // caught too. If Launcher and LauncherFiles both end up as Ctrl+Alt+F, whichever comes
        // later in AllKinds is cleared through Set, because HashSet.Add returns false for a
        // binding equal to one already seen.
        foreach (var kind in AllKinds)
        {
            var binding = ParseOptional(Get(state, kind));
            if (binding is not null && !seen.Add(binding))
            {
                Set(state, kind, string.Empty);
            }
        }
    }

    /// <summary>null 或非法文本回退到 fallback；空白文本在 allowEmpty 时落空串（未设置），否则回退到 fallback。</summary>
    private static string Coerce(string? text, string fallback, bool allowEmpty)
    {
        if (text is null)
        {
            return fallback;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return allowEmpty ? string.Empty : fallback;
        }

        // Valid text comes back in canonical form, not as typed.
        var binding = TopBarSearchRules.ParseHotkey(text);
        return binding is null ? fallback : TopBarSearchRules.FormatHotkey(binding);
    }
}
