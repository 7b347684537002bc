using NorroTia.Core.Models;

namespace NorroTia.Core.Taskbar;

/// <summary>觀察到的 Windows 環境。</summary>
public sealed record TaskbarEnvironment(
    int WindowsBuild,
    bool IsHighContrast,
    bool IsRemoteSession,
    bool IsSystemTransparencyEnabled,
    string CompetingCustomizer,
    int? WindowsUpdateRevision = null);

/// <summary>相容性判定結果；當不支援替代 Taskbar 模式時可建議改用最接近的 TaskbarMode。</summary>
public sealed record TaskbarCompatibilityResult(
    bool IsSupported,
    string Reason,
    TaskbarMode? SubstituteMode = null);
