namespace NorroTia.Core.TopBar;

/// <summary>本地候选类型。</summary>
public enum TopBarSearchItemKind
{
    /// <summary>普通可启动项（EXE、快捷方式或系统应用）。</summary>
    Application = 0,
    /// <summary>目录项。</summary>
    Directory = 1
}

/// <summary>
/// 本地扫描/注入得到的一项，供工具条搜索结果显示。
/// </summary>
public sealed record TopBarSearchCandidate(
    TopBarSearchItemKind Kind,
    string DisplayName,
    string FullFileName,
    string Path);
