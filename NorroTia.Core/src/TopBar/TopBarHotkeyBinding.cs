namespace NorroTia.Core.TopBar;

/// <summary>工具条热键绑定。</summary>
public sealed record TopBarHotkeyBinding(
    uint Modifiers,
    int VirtualKey);
