/*
 * Covers tabbed file-box groups: merging sources into a target, detaching a tab, and the drop test
 * that decides whether a dragged box merges. Merge and Detach change the FileBoxState objects
 * passed in, so each test inspects the same instances afterwards.
 */
using NorroTia.Core.Dock;
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class FileBoxGroupRulesTests
{
    [Fact]
    public void Merge_AppendsSourceTabsAndAdoptsTargetSettings()
    {
        var target = new FileBoxState { Title = "T", IsLocked = true };
        target.Placement.Left = 500;
        var s1 = new FileBoxState { Title = "S1", TabOrder = 1 };
        var s2 = new FileBoxState { Title = "S2", TabOrder = 0 };

        var groupId = FileBoxGroupRules.Merge([s1, s2], [target]);

        Assert.All(new[] { target, s1, s2 }, box => Assert.Equal(groupId, box.GroupId));
        // The target takes tab 0, and the sources follow in their own earlier tab order (s2 had 0,
        // s1 had 1). The first of the sources becomes the active tab.
        Assert.Equal([0, 1, 2], new[] { target, s2, s1 }.Select(box => box.TabOrder));
        Assert.True(s2.IsActiveTab);
        Assert.False(target.IsActiveTab || s1.IsActiveTab);
        // Sources adopt the target's lock and placement. The display title uses the active tab's
        // title and the page count.
        Assert.True(s1.IsLocked);
        Assert.Equal(500, s2.Placement.Left);
        Assert.Equal("S2（组合 · 3 页）", FileBoxGroupRules.FormatGroupDisplayTitle([target, s1, s2]));
    }

    [Fact]
    public void Detach_OneOfTwo_LeavesBothStandaloneAndReopensTheTab()
    {
        var a = new FileBoxState { IsCollapsed = true };
        a.Placement.Left = 100;
        a.Placement.Top = 50;
        var b = new FileBoxState();
        FileBoxGroupRules.Merge([b], [a]);

        var remaining = FileBoxGroupRules.Detach(b, [a, b]);

        Assert.Equal([a], remaining);
        Assert.Null(a.GroupId);
        Assert.Null(b.GroupId);
        // With one box left the group dissolves. The detached box lands 28 px right and down from
        // the other's spot (100, 50 becomes 128, 78) and is expanded to height 306, while the
        // remaining box stays collapsed.
        Assert.Equal((128d, 78d), (b.Placement.Left, b.Placement.Top));
        Assert.False(b.IsCollapsed);
        Assert.Equal(306, b.Placement.Height);
        Assert.True(a.IsCollapsed);
    }

    [Fact]
    public void Detach_ActiveMiddleTab_HandsActiveToNeighbour()
    {
        var a = new FileBoxState();
        var b = new FileBoxState();
        var c = new FileBoxState();
        var groupId = FileBoxGroupRules.Merge([b, c], [a]);
        Assert.True(b.IsActiveTab);

        var remaining = FileBoxGroupRules.Detach(b, [a, b, c]);

        Assert.Equal([a, c], remaining);
        Assert.True(c.IsActiveTab);
        // The next tab inherits the active flag and stays in the group, and its tab order closes
        // up from 2 to 1.
        Assert.Equal((groupId, 1), (c.GroupId!.Value, c.TabOrder));
    }

    [Fact]
    public void Merge_RefusesEmptySide()
    {
        Assert.Throws<ArgumentException>(() => FileBoxGroupRules.Merge([new FileBoxState()], []));
    }

    [Theory]
    [InlineData(0, 90, 20, 110, 0, 0, 200, 200, false, false)] // centre 10 px in: inside the 16 px inset
    [InlineData(50, 50, 150, 150, 0, 0, 200, 200, true, false)] // Alt suppresses merging
    [InlineData(2, 10, 20, 30, 0, 0, 40, 40, false, true)] // small target: inset capped at 40 / 4 = 10
    public void CanMergeOnDrop_NeedsCentreInsideInset(
        int dl, int dt, int dr, int db, int tl, int tt, int tr, int tb, bool alt, bool expected)
    {
        Assert.Equal(expected, FileBoxGroupRules.CanMergeOnDrop(
            new PixelRect(dl, dt, dr, db), new PixelRect(tl, tt, tr, tb), alt));
    }
}
