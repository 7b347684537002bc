/*
 * Holds the rules for joining file boxes into tabbed groups: whether a dropped box merges,
 * merging, detaching one tab, splitting every tab, reordering tabs, and repairing group fields.
 * Group membership is stored on each FileBoxState in GroupId, TabOrder and IsActiveTab, and the
 * mutating methods rewrite TabOrder to run 0..n-1. Shared settings flow from one chosen box to the
 * others through SyncGroupSharedProperties. Placements are deep-copied through CopyPlacement, so
 * members keep their own layout and monitor objects. PartitionIntoHosts turns the flat box list
 * into one list per window host.
 */
using System.Linq;
using System.Globalization;
using NorroTia.Core.Dock;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

public static class FileBoxGroupRules
{
    public const double TabStripWidthDip = 40;
    public const double StandaloneMinWidthDip = 226;
    /// <summary>
    /// A grouped box needs the standalone minimum plus the tab strip: 226 + 40 = 266.
    /// </summary>
    public const double GroupedMinWidthDip = StandaloneMinWidthDip + TabStripWidthDip;
    /// <summary>
    /// Upper bound for the inner margin that CanMergeOnDrop trims from each side of the target.
    /// </summary>
    public const int MergeInsetPixels = 16;
    public const double DefaultDetachOffsetDip = 28;
    public const double DefaultSplitCascadeStepDip = 32;

    public static readonly TimeSpan DragSwitchTabDelay = TimeSpan.FromMilliseconds(260);
    public static readonly TimeSpan HoverSwitchTabDelay = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// Builds a vertical tab label with one visible text element per line, taken from the committed
    /// title.
    /// </summary>
    public static string FormatVerticalTabLabel(string? title)
    {
        var committed = WidgetTitleRules.CommitTitle(title, EditableWidgetTitleKind.FileBox);
        var chars = new System.Collections.Generic.List<string>(4);
        // Works on text elements rather than chars, so surrogate pairs and combining sequences
        // stay whole.
        var etEnumerator = StringInfo.GetTextElementEnumerator(committed);
        // Whitespace elements are skipped and don't count toward the limit of four, so "ab cde"
        // gives "a\nb\nc\nd".
        while (etEnumerator.MoveNext() && chars.Count < 4)
        {
            var element = etEnumerator.GetTextElement();
            if (!string.IsNullOrWhiteSpace(element))
            {
                chars.Add(element);
            }
        }

        // The committed title had no visible text, so a fixed two-line fallback is shown instead.
        if (chars.Count == 0)
        {
            return "盒\n子";
        }

        return string.Join('\n', chars);
    }

    public static string FormatGroupDisplayTitle(IReadOnlyList<FileBoxState> members, Guid? activeBoxId = null)
    {
        if (members is null || members.Count == 0)
        {
            return "文件收纳盒";
        }

        if (members.Count == 1)
        {
            return WidgetTitleRules.CommitTitle(members[0].Title, EditableWidgetTitleKind.FileBox);
        }

        // The active member is chosen in this order: the activeBoxId match, then the first
        // IsActiveTab flag, then the first item in list order (not TabOrder order).
        var active = members.FirstOrDefault(m => activeBoxId.HasValue && m.Id == activeBoxId.Value)
            ?? members.FirstOrDefault(m => m.IsActiveTab)
            ?? members[0];
        var title = WidgetTitleRules.CommitTitle(active.Title, EditableWidgetTitleKind.FileBox);
        return $"{title}（组合 · {members.Count} 页）";
    }

    public static string FormatCollapsedSummary(int itemCount, int tabCount)
    {
        // A tab count of zero or one leaves out the page count. For example, (5, 3) shows both
        // numbers, but (5, 1) shows only the item count.
        if (tabCount <= 1)
        {
            return $"{itemCount} 项";
        }

        return $"{itemCount} 项 · 共 {tabCount} 页";
    }

    /// <summary>
    /// Merges only when the centre of the dragged rect falls inside the target rect shrunk by an
    /// inset. Holding Alt, or either rect lacking area, prevents a merge.
    /// </summary>
    public static bool CanMergeOnDrop(PixelRect draggedBounds, PixelRect targetBounds, bool altHeld)
    {
        if (altHeld || !draggedBounds.HasArea || !targetBounds.HasArea)
        {
            return false;
        }

        var px = (draggedBounds.Left + draggedBounds.Right) / 2;
        var py = (draggedBounds.Top + draggedBounds.Bottom) / 2;
        // The inset is the smaller of 16 and a quarter of the target size, so small targets still
        // keep a central zone. A 40-wide target gets an inset of 10; a 200-wide target gets 16.
        var insetX = Math.Min(MergeInsetPixels, Math.Max(0, targetBounds.Width / 4));
        var insetY = Math.Min(MergeInsetPixels, Math.Max(0, targetBounds.Height / 4));
        return px >= targetBounds.Left + insetX
            && px <= targetBounds.Right - insetX
            && py >= targetBounds.Top + insetY
            && py <= targetBounds.Bottom - insetY;
    }

    /// <summary>
    /// Repairs group fields, for example after loading: it clears empty ids, dissolves
    /// single-member groups, and gives each group a dense tab order with one active tab.
    /// </summary>
    public static void NormalizeGroups(IList<FileBoxState> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);

        foreach (var box in boxes)
        {
            // Guid.Empty is treated the same as having no group.
            if (box.GroupId == Guid.Empty)
            {
                box.GroupId = null;
            }

            if (box.GroupId is null)
            {
                box.TabOrder = 0;
                box.IsActiveTab = false;
                box.HoverSwitchTabs = false;
            }
        }

        // The groups are captured with ToList first, so clearing GroupId inside the loop does not
        // disturb the grouping being walked.
        foreach (var group in boxes.Where(box => box.GroupId is not null).GroupBy(box => box.GroupId!.Value).ToList())
        {
            var members = group.ToList();
            // A group left with one member is dissolved, and that box becomes standalone.
            if (members.Count < 2)
            {
                var single = members[0];
                single.GroupId = null;
                single.TabOrder = 0;
                single.IsActiveTab = false;
                single.HoverSwitchTabs = false;
                continue;
            }

            // The sort by TabOrder is stable, with ties kept in list order. TabOrders 3, 3, 0 give
            // the order third, first, second, which is then renumbered 0, 1, 2.
            var ordered = members.Select((box, idx) => (box, idx)).OrderBy(e => e.box.TabOrder).ThenBy(e => e.idx).Select(e => e.box).ToList();
            // The first flagged tab stays active and any other flags are cleared. If no tab is
            // flagged, the first tab becomes active.
            var activeTab = ordered.FirstOrDefault(box => box.IsActiveTab) ?? ordered[0];
            for (var index = 0; index < ordered.Count; index++)
            {
                ordered[index].TabOrder = index;
                ordered[index].IsActiveTab = ReferenceEquals(ordered[index], activeTab);
            }

            // Shared settings are taken from the active tab only after it is settled.
            SyncGroupSharedProperties(activeTab, ordered);
        }
    }

    /// <summary>
    /// 组合后的「共享配置」与当前激活标签一致；单盒模式各自独立。
    /// </summary>
    public static void SyncGroupSharedProperties(FileBoxState source, IEnumerable<FileBoxState> members)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(members);

        foreach (var box in members)
        {
            // The source itself is skipped, since only the other members take on its values.
            if (ReferenceEquals(box, source))
            {
                continue;
            }

            box.IsLocked = source.IsLocked;
            box.IsHidden = source.IsHidden;
            box.IsCollapsed = source.IsCollapsed;
            box.ExpandedHeight = source.ExpandedHeight;
            box.AutoCollapse = source.AutoCollapse;
            box.HoverExpand = source.HoverExpand;
            box.ExpandUpward = source.ExpandUpward;
            box.AutoCollapseDelaySeconds = source.AutoCollapseDelaySeconds;
            box.HideWhenIdle = source.HideWhenIdle;
            box.IdleHideDelaySeconds = source.IdleHideDelaySeconds;
            box.EdgeDockSide = source.EdgeDockSide;
            box.EdgeDockOffsetDip = source.EdgeDockOffsetDip;
            box.EdgeDockMonitorDeviceName = source.EdgeDockMonitorDeviceName;
            box.HoverSwitchTabs = source.HoverSwitchTabs;
            box.CornerRadius = source.CornerRadius;
            // Each member gets the normalized form of the source screen key, not the raw value.
            box.ScreenKey = MultiScreenRules.NormalizeScreenKey(source.ScreenKey);
            // Appearance and placement are copied field by field, so each member keeps its own
            // objects.
            CopyAppearance(source.Appearance, box.Appearance);
            CopyPlacement(source.Placement, box.Placement);
        }
    }

    /// <summary>
    /// 将 source 组内所有标签合并进 target 组，并激活首个并入的 source 标签。
    /// </summary>
    public static Guid Merge(IReadOnlyList<FileBoxState> sourceMembers, IReadOnlyList<FileBoxState> targetMembers, bool activateFirstMergedSource = true)
    {
        ArgumentNullException.ThrowIfNull(sourceMembers);
        ArgumentNullException.ThrowIfNull(targetMembers);

        // Throws if either side is empty, because a merge needs a primary box and at least one box
        // joining it.
        if (sourceMembers.Count == 0 || targetMembers.Count == 0)
        {
            throw new ArgumentException("Both source and target must contain at least one file box.");
        }

        // The target's active tab, or its first item, is the primary. Its group id is kept and its
        // settings win.
        var targetPrimary = targetMembers.FirstOrDefault(m => m.IsActiveTab) ?? targetMembers[0];
        // An existing non-empty group id is reused. Merging two standalone boxes creates a new id.
        var groupId = targetPrimary.GroupId is Guid existing && existing != Guid.Empty ? existing : Guid.NewGuid();
        var merged = new List<FileBoxState>(targetMembers.Count + sourceMembers.Count);
        // Duplicates are detected by Id. A box found on both sides keeps its place on the target
        // side and is not counted as a source.
        var seen = new HashSet<Guid>();

        foreach (var box in targetMembers.OrderBy(m => m.TabOrder))
        {
            if (seen.Add(box.Id))
            {
                merged.Add(box);
            }
        }

        FileBoxState? firstSource = null;
        foreach (var box in sourceMembers.OrderBy(m => m.TabOrder))
        {
            if (!seen.Add(box.Id))
            {
                continue;
            }

            // firstSource is the first source box that is actually new, taken in TabOrder order.
            firstSource ??= box;
            merged.Add(box);
        }

        // The primary stays active when activation is turned off or when every source box was a
        // duplicate.
        var activeTab = activateFirstMergedSource && firstSource is not null ? firstSource : targetPrimary;
        // Sync runs on the whole merged list before renumbering, so incoming boxes take on the
        // target's look, placement and dock state.
        SyncGroupSharedProperties(targetPrimary, merged);

        // Targets come first and sources after them. Merging two target tabs with two source tabs
        // gives orders 0-3, with tab 2 active by default.
        for (var index = 0; index < merged.Count; index++)
        {
            merged[index].GroupId = groupId;
            merged[index].TabOrder = index;
            merged[index].IsActiveTab = ReferenceEquals(merged[index], activeTab);
        }

        return groupId;
    }

    /// <summary>
    /// 将组内某个标签拆离为独立盒子，其余成员保持组合。
    /// </summary>
    public static List<FileBoxState> Detach(FileBoxState tab, IReadOnlyList<FileBoxState> groupMembers, double offsetDip = DefaultDetachOffsetDip)
    {
        ArgumentNullException.ThrowIfNull(tab);
        ArgumentNullException.ThrowIfNull(groupMembers);

        // Works on a TabOrder-sorted copy. The caller's list is never reordered.
        var ordered = groupMembers.OrderBy(m => m.TabOrder).ToList();
        var detachIndex = ordered.FindIndex(m => m.Id == tab.Id);
        // If the tab is not in the group, nothing is changed and the sorted members are returned.
        if (detachIndex < 0)
        {
            return ordered;
        }

        // The previously active tab supplies the placement and shared settings, even when it is
        // the tab being detached. Its placement is copied before any member is rewritten.
        var previousActive = ordered.FirstOrDefault(m => m.IsActiveTab) ?? ordered[0];
        var remaining = ordered.Where(m => m.Id != tab.Id).ToList();
        var basePlacement = new WindowPlacement();
        CopyPlacement(previousActive.Placement, basePlacement);

        // One survivor means the group dissolves: the survivor takes the group's settings and
        // window rect, then becomes standalone.
        if (remaining.Count == 1)
        {
            var survivor = remaining[0];
            SyncGroupSharedProperties(previousActive, remaining);
            CopyPlacement(basePlacement, survivor.Placement);
            survivor.GroupId = null;
            survivor.TabOrder = 0;
            survivor.IsActiveTab = false;
            survivor.HoverSwitchTabs = false;
        }
        else if (remaining.Count > 1)
        {
            // Two or more survivors stay grouped, take the group's settings, and are renumbered
            // from 0.
            SyncGroupSharedProperties(previousActive, remaining);
            // If the detached tab was active, the survivor now at its index takes over, clamped to
            // the end. Detaching index 2 of 3 activates remaining[1].
            var newActive = remaining.FirstOrDefault(m => m.IsActiveTab) ?? remaining[Math.Min(detachIndex, remaining.Count - 1)];
            for (var index = 0; index < remaining.Count; index++)
            {
                remaining[index].TabOrder = index;
                remaining[index].IsActiveTab = ReferenceEquals(remaining[index], newActive);
            }
        }

        // The detached tab starts from the group's window rect shifted by offsetDip (28 by
        // default) on both axes, so it appears next to the group.
        CopyPlacement(basePlacement, tab.Placement);
        tab.ScreenKey = MultiScreenRules.NormalizeScreenKey(previousActive.ScreenKey);
        tab.Placement.Left += offsetDip;
        tab.Placement.Top += offsetDip;
        // Per-display layouts are cleared because they described the group's position, not the new
        // one.
        tab.Placement.DisplayLayouts = [];
        // A collapsed tab is expanded on detach. Its height is ExpandedHeight if that is positive,
        // otherwise 306, but never less than the minimum widget height.
        if (tab.IsCollapsed)
        {
            tab.IsCollapsed = false;
            tab.Placement.Height = Math.Max(ScreenProfileAccessor.MinimumWidgetHeightDip,
                tab.ExpandedHeight > 0 ? tab.ExpandedHeight : 306);
        }

        // Monitor-local data gets the same shift, and is then re-clamped to the source work area.
        if (tab.Placement.MonitorLocal is { } local)
        {
            UpdateMonitorLocalAfterStandaloneOffset(
                local,
                offsetDip,
                offsetDip,
                tab.Placement.Width,
                tab.Placement.Height);
        }

        // Edge docking and group fields are cleared. The result is the surviving members in their
        // new order, or an empty list if the group had only this tab.
        tab.EdgeDockSide = null;
        tab.EdgeDockOffsetDip = null;
        tab.EdgeDockMonitorDeviceName = null;
        tab.GroupId = null;
        tab.TabOrder = 0;
        tab.IsActiveTab = false;
        tab.HoverSwitchTabs = false;
        return remaining;
    }

    public static List<FileBoxState> SplitAll(IReadOnlyList<FileBoxState> groupMembers, double cascadeStepDip = DefaultSplitCascadeStepDip)
    {
        ArgumentNullException.ThrowIfNull(groupMembers);

        // Members are handled in tab order, and that order is the order of the returned list.
        var ordered = groupMembers.OrderBy(m => m.TabOrder).ToList();
        if (ordered.Count == 0)
        {
            return ordered;
        }

        // Every tab starts from the active tab's placement and screen key. That placement is
        // copied first, because it is overwritten inside the loop.
        var previousActive = ordered.FirstOrDefault(m => m.IsActiveTab) ?? ordered[0];
        var basePlacement = new WindowPlacement();
        CopyPlacement(previousActive.Placement, basePlacement);

        for (var index = 0; index < ordered.Count; index++)
        {
            var tab = ordered[index];
            CopyPlacement(basePlacement, tab.Placement);
            tab.ScreenKey = MultiScreenRules.NormalizeScreenKey(previousActive.ScreenKey);
            // The first tab keeps the group's exact position, display layouts and edge docking.
            // Each later tab shifts by index × step: with a step of 32, index 2 moves 64 right and
            // 64 down, and loses its layouts and docking.
            if (index > 0)
            {
                tab.Placement.Left += index * cascadeStepDip;
                tab.Placement.Top += index * cascadeStepDip;
                if (tab.Placement.MonitorLocal is { } local)
                {
                    UpdateMonitorLocalAfterStandaloneOffset(
                        local,
                        index * cascadeStepDip,
                        index * cascadeStepDip,
                        tab.Placement.Width,
                        tab.Placement.Height);
                }

                tab.Placement.DisplayLayouts = [];
                tab.EdgeDockSide = null;
                tab.EdgeDockOffsetDip = null;
                tab.EdgeDockMonitorDeviceName = null;
            }

            // Every tab leaves the group, including the first one.
            tab.GroupId = null;
            tab.TabOrder = 0;
            tab.IsActiveTab = false;
            tab.HoverSwitchTabs = false;
        }

        return ordered;
    }

    public static bool MoveTab(IList<FileBoxState> groupMembers, Guid boxId, int offset)
    {
        ArgumentNullException.ThrowIfNull(groupMembers);
        // Returns false whenever nothing moves: a zero offset, fewer than two members, an unknown
        // id, or a box already at the end it is pushed toward.
        if (offset == 0 || groupMembers.Count < 2)
        {
            return false;
        }

        var ordered = groupMembers.OrderBy(m => m.TabOrder).ToList();
        var currentIndex = ordered.FindIndex(m => m.Id == boxId);
        if (currentIndex < 0)
        {
            return false;
        }

        // Offsets past either end stop at the first or last slot. With 4 tabs, index 1 plus offset
        // +5 goes to index 3.
        var targetIndex = Math.Clamp(currentIndex + offset, 0, ordered.Count - 1);
        if (targetIndex == currentIndex)
        {
            return false;
        }

        var moved = ordered[currentIndex];
        ordered.RemoveAt(currentIndex);
        ordered.Insert(targetIndex, moved);
        // Only TabOrder is rewritten. The caller's list order and the active flags are left as
        // they are.
        for (var index = 0; index < ordered.Count; index++)
        {
            ordered[index].TabOrder = index;
        }

        return true;
    }

    public static List<List<FileBoxState>> PartitionIntoHosts(IReadOnlyList<FileBoxState> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        var hosts = new List<List<FileBoxState>>();
        var assigned = new HashSet<Guid>();

        // Hosts appear in the order their first box appears. Each ungrouped box, or a box with an
        // empty id, gets a host of its own.
        foreach (var box in boxes)
        {
            if (box.GroupId is not Guid gid || gid == Guid.Empty)
            {
                hosts.Add([box]);
                continue;
            }

            // Later members of a group that is already emitted are skipped, because the group was
            // gathered in full the first time it appeared.
            if (!assigned.Add(gid))
            {
                continue;
            }

            // Members are collected from the whole list, not just from this point onward, and
            // sorted by TabOrder.
            var groupMembers = boxes
                .Where(candidate => candidate.GroupId is Guid value && value == gid)
                .OrderBy(candidate => candidate.TabOrder)
                .ToList();
            if (groupMembers.Count > 0)
            {
                hosts.Add(groupMembers);
            }
        }

        return hosts;
    }

    public static void CopyAppearance(WidgetAppearanceState source, WidgetAppearanceState target)
    {
        target.BackgroundColor = source.BackgroundColor;
        target.BackgroundOpacity = source.BackgroundOpacity;
        target.HeaderColor = source.HeaderColor;
        target.HeaderOpacity = source.HeaderOpacity;
        target.TextColor = source.TextColor;
        target.TitleFontFamily = source.TitleFontFamily;
        target.TitleFontBold = source.TitleFontBold;
        target.TitleFontItalic = source.TitleFontItalic;
    }

    /// <summary>
    /// Deep-copies the display layout list and the monitor-local data, so later offsets applied to
    /// the target never alter the source.
    /// </summary>
    private static void CopyPlacement(WindowPlacement source, WindowPlacement target)
    {
        target.Left = source.Left;
        target.Top = source.Top;
        target.Width = source.Width;
        target.Height = source.Height;
        target.DisplayLayouts = source.DisplayLayouts
            .Select(layout => new DisplayLayoutPlacement
            {
                Layout = layout.Layout,
                Left = layout.Left,
                Top = layout.Top,
                Right = layout.Right,
                Bottom = layout.Bottom,
            })
            .ToList();
        target.MonitorLocal = source.MonitorLocal is null
            ? null
            : new MonitorLocalPlacement
            {
                LocalLeftDip = source.MonitorLocal.LocalLeftDip,
                LocalTopDip = source.MonitorLocal.LocalTopDip,
                WidthDip = source.MonitorLocal.WidthDip,
                HeightDip = source.MonitorLocal.HeightDip,
                AnchorX = source.MonitorLocal.AnchorX,
                AnchorY = source.MonitorLocal.AnchorY,
                SourceWorkWidthDip = source.MonitorLocal.SourceWorkWidthDip,
                SourceWorkHeightDip = source.MonitorLocal.SourceWorkHeightDip,
            };
    }

    private static void UpdateMonitorLocalAfterStandaloneOffset(
        MonitorLocalPlacement local,
        double offsetX,
        double offsetY,
        double finalWidthDip,
        double finalHeightDip)
    {
        // Positions are shifted, then floored at 0.
        local.LocalLeftDip = Math.Max(0, local.LocalLeftDip + offsetX);
        local.LocalTopDip = Math.Max(0, local.LocalTopDip + offsetY);
        // Sizes are replaced only when the new value is positive. Otherwise the stored size is
        // kept.
        if (finalWidthDip > 0)
        {
            local.WidthDip = finalWidthDip;
        }

        if (finalHeightDip > 0)
        {
            local.HeightDip = finalHeightDip;
        }

        // When the work width is known, the left edge is clamped so the box fits, and AnchorX
        // becomes its fraction of the free space. With work 1000 and width 300, left 800 clamps to
        // 700 (AnchorX 1), and left 350 gives AnchorX 0.5.
        if (local.SourceWorkWidthDip > 0)
        {
            var maxLeft = Math.Max(0, local.SourceWorkWidthDip - local.WidthDip);
            local.LocalLeftDip = Math.Min(local.LocalLeftDip, maxLeft);
            local.AnchorX = maxLeft > 0 ? Math.Clamp(local.LocalLeftDip / maxLeft, 0, 1) : 0;
        }

        // Same as the horizontal case. If the box is at least as tall as the work area, maxTop is
        // 0, the top is clamped to 0, and AnchorY is 0.
        if (local.SourceWorkHeightDip > 0)
        {
            var maxTop = Math.Max(0, local.SourceWorkHeightDip - local.HeightDip);
            local.LocalTopDip = Math.Min(local.LocalTopDip, maxTop);
            local.AnchorY = maxTop > 0 ? Math.Clamp(local.LocalTopDip / maxTop, 0, 1) : 0;
        }
    }
}
