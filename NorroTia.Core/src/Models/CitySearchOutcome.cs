namespace NorroTia.Core.Models;

/// <summary>API 检索的一次结果体：成功时携带候选列表，失败时携带提示文案。</summary>
public sealed record CitySearchOutcome(
    bool Succeeded,
    IReadOnlyList<CitySearchResult> Results,
    string? Message);
