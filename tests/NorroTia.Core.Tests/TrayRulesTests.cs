/*
 * Tests tray matching: which tray entries to highlight or target for processes that ask for
 * attention, and how a live tray label, window titles and process names are matched to a shown
 * icon or a known system glyph.
 */
using NorroTia.Core.TopBar;

namespace NorroTia.Core.Tests;

public class TrayRulesTests
{
    /// <summary>
    /// Each entry is (index, process id, path). Entries 0 and 2 share process 100, so a lookup by
    /// that process finds two entries.
    /// </summary>
    private static readonly TrayAttentionCandidate[] Entries =
    [
        new(0, 100, "C:\\Apps\\chat.exe"),
        new(1, 0, "C:\\Apps\\unknown.exe"), // owner not known
        new(2, 100, "C:\\Apps\\chat.exe"),
        new(3, 200, "C:\\Apps\\music.exe"),
    ];

    [Fact]
    public void FindHighlightedIndices_MarksEveryEntryOfAnAttentionProcess()
    {
        // Order() is applied so the check does not depend on the order the indices come back in.
        // The set holding 0 marks nothing, even though entry 1 carries that id.
        Assert.Equal([0, 2], TrayAttentionMatchRules.FindHighlightedIndices(Entries, new HashSet<uint> { 100, 300 }).Order());
        Assert.Empty(TrayAttentionMatchRules.FindHighlightedIndices(Entries, new HashSet<uint> { 0 }));
    }

    [Theory]
    [InlineData(200u, 3)]
    [InlineData(100u, -1)] // two entries: ambiguous
    [InlineData(0u, -1)] // PID 0 never matches
    [InlineData(999u, -1)]
    public void FindUniqueTargetIndex_OnlyForExactlyOneEntry(uint processId, int expected)
        => Assert.Equal(expected, TrayAttentionMatchRules.FindUniqueTargetIndex(Entries, new HashSet<uint> { processId }));

    /// <summary>
    /// Labels match when they share the part before the " - " separator, or when the shown label is
    /// a prefix that ends where the live label's next word starts. A prefix that runs on into more
    /// text and blank labels do not match.
    /// </summary>
    [Theory]
    [InlineData("UU加速器 - 已连接", "UU加速器 - 已断开", true)] // same leading segment
    [InlineData("Steam - 已启动", "Steam", true)] // prefix at a label boundary
    [InlineData("Windows 安全中心服务", "Windows 安全中心", false)] // prefix inside a word
    [InlineData("QQ音乐", "QQ", false)]
    [InlineData("  ", "  ", false)]
    public void MatchesSameAppLabel_ToleratesStatusSuffixesOnly(string live, string shown, bool expected)
        => Assert.Equal(expected, TrayArtworkMatchRules.MatchesSameAppLabel(live, shown));

    /// <summary>
    /// Known system labels map to fixed glyph codes, and a blank name gets a glyph of its own.
    /// </summary>
    [Theory]
    [InlineData("安全删除硬件并弹出媒体", "\uE88E")]
    [InlineData("Bluetooth Devices", "\uE702")]
    [InlineData("Bluetooth Devices 2", null)] // Bluetooth matches exactly, not by prefix
    [InlineData("   ", "\uE71D")]
    [InlineData("Steam", null)]
    public void TryGetSystemGlyph_KnownSystemLabels(string name, string? expected)
        => Assert.Equal(expected, TrayArtworkMatchRules.TryGetSystemGlyph(name));

    [Fact]
    public void MatchLabel_OwnerWindowTitlesNameTheIcon_HelperTitlesDoNot()
    {
        int Score(params string[] titles) => TrayArtworkMatchRules.MatchLabel("UU加速器", "UU加速器", "", "", "uu", windowTitles: titles);
        // The score is a level rather than a count. No titles or only helper-window titles give 0,
        // a title with a status suffix gives 1, and a title with a version number gives 2 even
        // with a helper title alongside it.
        Assert.Equal(0, Score());
        Assert.Equal(2, Score("Default IME", "UU加速器 v2.3"));
        Assert.Equal(1, Score("UU加速器 - 已连接"));
        Assert.Equal(0, Score("Default IME", "MSCTFIME UI"));
        // The capitalised name is still recognised, so the process name check ignores case.
        Assert.True(TrayArtworkMatchRules.IsMultiDocumentProcessName("Chrome.exe"));
        Assert.False(TrayArtworkMatchRules.IsMultiDocumentProcessName("UU.exe"));
    }
}
