namespace NorroTia.Core.Models;

/// <summary>探测一个候选组合键的结果，<see cref="IGlobalHotkeyService.TryProbe"/> 返回这个值告诉调用方是否能用、谁占着。</summary>
public readonly record struct GlobalHotkeyProbeResult(
    GlobalHotkeyConflictSource ConflictSource,
    GlobalHotkeyKind? ConflictingKind = null)
{
    /// <summary>没人占着，这个组合键可以注册。</summary>
    public bool IsAvailable => ConflictSource == GlobalHotkeyConflictSource.None;

    /// <summary>
    /// Available leaves ConflictingKind null. Only OwnedByNorroTia sets it, so callers must expect
    /// null for both None and OtherProgram.
    /// </summary>
    public static GlobalHotkeyProbeResult Available => new(GlobalHotkeyConflictSource.None);

    /// <summary>冰蓝自己的另一条功能占着这个组合键。</summary>
    public static GlobalHotkeyProbeResult OwnedByNorroTia(GlobalHotkeyKind kind) =>
        new(GlobalHotkeyConflictSource.NorroTia, kind);

    /// <summary>Windows 上的其他程序占着这个组合键。</summary>
    public static GlobalHotkeyProbeResult OwnedByOtherProgram =>
        new(GlobalHotkeyConflictSource.OtherProgram);
}
