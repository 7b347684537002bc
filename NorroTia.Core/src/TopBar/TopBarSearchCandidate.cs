namespace NorroTia.Core.TopBar;

/// <summary>
/// 本地扫描/注入得到的一项，供工具条搜索结果显示。
/// </summary>
public sealed record TopBarSearchCandidate(
    TopBarSearchItemKind Kind,
    string DisplayName,
    string FullFileName,
    string Path);
