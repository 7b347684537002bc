using System.Collections.Generic;

namespace NorroTia.Core.Services;

/// <summary>
/// 桌面入口扫描结果快照。
/// </summary>
/// <param name="Entries">相对根名称列表。</param>
/// <param name="Roots">成功读取过的根集合。</param>
/// <param name="ReadableRoots">可读桌面目录集合（包含无入口但确实存在并可读的目录）。</param>
/// <param name="UnreadableEntries">无法读取的条目集合。</param>
public sealed record DesktopEntrySnapshot(
    IReadOnlyList<string> Entries,
    IReadOnlySet<string> Roots,
    IReadOnlySet<string> ReadableRoots,
    IReadOnlySet<string> UnreadableEntries);
