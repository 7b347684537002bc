/*
 * Checks how hotkey text is canonicalized, stored per feature, normalized after loading, and
 * tested for clashes both within the settings and against registered hotkeys. Text is compared
 * only in canonical form, so entries that differ in order or case are the same combination.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class GlobalHotkeyRulesTests
{
    [Fact]
    public void Set_StoresCanonicalText_AndConflictNamesTheOwner()
    {
        var state = new GlobalHotkeysState();
        GlobalHotkeyRules.Set(state, GlobalHotkeyKind.QuickTodo, " alt + control + t ");
        GlobalHotkeyRules.Set(state, GlobalHotkeyKind.ToggleWidgets, "f13");

        // Set trims the text, accepts "control" for Ctrl, orders the modifiers Ctrl then Alt, and
        // uppercases the key.
        Assert.Equal("Ctrl+Alt+T", GlobalHotkeyRules.Get(state, GlobalHotkeyKind.QuickTodo));
        Assert.Equal("F13", GlobalHotkeyRules.Get(state, GlobalHotkeyKind.ToggleWidgets));
        // A fresh state already holds Ctrl+Alt+F for the launcher, so the clash is reported. A
        // kind never clashes with itself.
        Assert.Equal(GlobalHotkeyKind.Launcher,
            GlobalHotkeyRules.FindInternalConflict(state, GlobalHotkeyKind.QuickTodo, "alt+ctrl+F"));
        Assert.Null(GlobalHotkeyRules.FindInternalConflict(state, GlobalHotkeyKind.Launcher, "Ctrl+Alt+F"));
        Assert.Null(GlobalHotkeyRules.FindInternalConflict(state, GlobalHotkeyKind.QuickTodo, "Ctrl+Alt+G"));
    }

    [Theory]
    [InlineData("Shift+F")] // no Ctrl, Alt or Win: a typing key
    [InlineData("Ctrl+Ctrl+F")] // modifier twice
    [InlineData("Ctrl+F+G")] // two keys
    [InlineData("Ctrl+Alt")] // no key
    [InlineData("Ctrl++F")] // empty part
    public void Set_InvalidCombination_ClearsTheEntry(string text)
    {
        var state = new GlobalHotkeysState();
        GlobalHotkeyRules.Set(state, GlobalHotkeyKind.Launcher, text);
        // Invalid text empties the entry rather than keeping the old value, and never reports a
        // conflict.
        Assert.Equal("", state.Launcher);
        Assert.Null(GlobalHotkeyRules.FindInternalConflict(state, GlobalHotkeyKind.QuickTodo, text));
    }

    [Fact]
    public void Normalize_RestoresDefaultsAndDropsLaterDuplicates()
    {
        var state = new GlobalHotkeysState
        {
            Launcher = null!, // as read from a JSON null
            PeekFileBoxes = "bogus",
            ToggleWidgets = "  ",
            QuickTodo = "ctrl + alt + f",
            LauncherFiles = "win+e",
        };

        GlobalHotkeyRules.Normalize(state);

        // Null and unparsable entries get their defaults back, while blank ones stay empty. The
        // QuickTodo entry matches the launcher's once made canonical, so it is dropped as the
        // later duplicate.
        Assert.Equal(("Ctrl+Alt+F", "Ctrl+Alt+Space", "", "", "Win+E"),
            (state.Launcher, state.PeekFileBoxes, state.ToggleWidgets, state.QuickTodo, state.LauncherFiles));
    }

    [Fact]
    public void FindRegisteredConflict_SkipsTheTargetAndReportsTheOwner()
    {
        var registered = new Dictionary<GlobalHotkeyKind, string?>
        {
            [GlobalHotkeyKind.Launcher] = "Ctrl+Alt+F",
            [GlobalHotkeyKind.QuickTodo] = null,
        };

        // The target's own registration and null entries are skipped.
        Assert.Null(GlobalHotkeyRules.FindRegisteredConflict(registered, GlobalHotkeyKind.Launcher, "ctrl+alt+f"));
        var owner = GlobalHotkeyRules.FindRegisteredConflict(registered, GlobalHotkeyKind.QuickTodo, "ctrl+alt+f");
        Assert.Equal(GlobalHotkeyKind.Launcher, owner);
        Assert.Equal("已被冰蓝的‘打开或收起冰蓝总览卡’使用",
            GlobalHotkeyRules.FormatConflictHint(GlobalHotkeyProbeResult.OwnedByNorroTia(owner!.Value)));
    }
}
