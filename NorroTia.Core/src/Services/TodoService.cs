using System.IO;
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

/// <summary>
/// 待办数据变换的单一事实源。所有方法都是纯函数，只读写传入的 TodoWidgetState。
/// </summary>
public static class TodoService
{
    /// <summary>
    /// Caps both the output of NormalizeLinkedPathList and the total number of paths AddLinkedPaths
    /// lets one item hold.
    /// </summary>
    public const int MaximumLinkedPaths = 16;
    /// <summary>
    /// Used only by IsDueSoon for deadlines that have a time; deadlines with only a date use a
    /// "tomorrow or earlier" rule instead.
    /// </summary>
    public static readonly TimeSpan DueSoonWindow = TimeSpan.FromHours(24);

    public static TodoWidgetState CreateDefaultWidget() => new();

    /// <summary>
    /// The new item gets an Order one past the current maximum, so it sorts last; with Orders {0,
    /// 3, 5} it gets 6, and Normalize then renumbers the list so it ends up as 3. The returned
    /// instance is the one stored in the list.
    /// </summary>
    public static TodoItemState Add(TodoWidgetState widget, string text = "")
    {
        var item = new TodoItemState
        {
            Text = text,
            Order = widget.Items.Count == 0 ? 0 : widget.Items.Max(x => x.Order) + 1,
            Date = DateTime.Today,
            CreatedDate = DateTimeOffset.Now
        };

        widget.Items.Add(item);
        Normalize(widget);
        return item;
    }

    public static TodoItemState Add(TodoWidgetState widget, string text, DateTime? date)
    {
        // The date is set after Add has already placed the item at the end of the whole list, so
        // no day-level regrouping happens; passing null keeps today.
        var item = Add(widget, text);
        item.Date = date ?? DateTime.Today;
        return item;
    }

    // 为缺少归属日的项回填日期：优先取创建日，其次取完成日，最后用 fallbackDate。
    // 返回回填的数量。
    public static int MigrateUndatedItems(TodoWidgetState widget, DateTime fallbackDate)
    {
        var migrated = 0;
        foreach (var item in widget.Items)
        {
            if (item.Date is null)
            {
                // Only items with a null Date are touched and counted, so a second call returns 0.
                // The time-of-day part of each source is dropped.
                item.Date = item.CreatedDate?.Date
                    ?? (item.CompletedDate is { } completedAt ? completedAt.Date : fallbackDate.Date);
                migrated++;
            }
        }

        return migrated;
    }

    public static bool Remove(TodoWidgetState widget, Guid itemId)
    {
        // Removes every item with that Id, duplicates included. Normalize runs only on success, to
        // close the gap in Order numbers.
        var removed = widget.Items.RemoveAll(x => x.Id == itemId) > 0;
        if (removed)
        {
            Normalize(widget);
        }

        return removed;
    }

    public static int RemoveCompleted(TodoWidgetState widget)
    {
        var removed = widget.Items.RemoveAll(x => x.IsCompleted);
        if (removed > 0)
        {
            Normalize(widget);
        }

        return removed;
    }

    /// <summary>
    /// 清理 scope 范围内的已完成项。
    /// </summary>
    public static int RemoveCompleted(TodoWidgetState widget, Func<TodoItemState, bool> scope)
    {
        // Because of short-circuit evaluation, scope is invoked only for completed items.
        var removed = widget.Items.RemoveAll(x => x.IsCompleted && scope(x));
        if (removed > 0)
        {
            Normalize(widget);
        }

        return removed;
    }

    /// <summary>清理空白项；keep 返回 true 的项保留。</summary>
    public static List<TodoItemState> RemoveBlank(
        TodoWidgetState widget,
        Func<TodoItemState, bool>? keep = null)
    {
        // An item is blank when its text is null, empty or whitespace. It is removed when keep is
        // null or returns false. The items are collected first so the same list can be returned to
        // the caller.
        var removed = widget.Items
            .Where(x => string.IsNullOrWhiteSpace(x.Text) && keep?.Invoke(x) != true)
            .ToList();
        if (removed.Count > 0)
        {
            widget.Items.RemoveAll(removed.Contains);
            Normalize(widget);
        }

        return removed;
    }

    public static bool SetCompleted(TodoWidgetState widget, Guid itemId, bool completed)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        if (item is null || item.Kind != TodoItemKind.Todo || item.IsCompleted == completed)
        {
            return false;
        }

        item.IsCompleted = completed;
        StampCompletion(item);
        return true;
    }

    /// <summary>
    /// Keeps CompletedDate consistent with IsCompleted. The first completion stamps the current
    /// time, an existing stamp is left alone, and un-completing clears it. It is public so code
    /// that sets IsCompleted directly can re-sync the stamp.
    /// </summary>
    public static void StampCompletion(TodoItemState item)
    {
        if (item.IsCompleted && item.CompletedDate is null)
        {
            item.CompletedDate = DateTimeOffset.Now;
        }
        else if (!item.IsCompleted && item.CompletedDate is not null)
        {
            item.CompletedDate = null;
        }
    }

    // 切换类型只做本项内能成立的规整：完成与置顶是手动待办独有状态，离开类型即
    // 清除（切回不恢复）；截止时间缺省用归属日。
    public static bool SetKind(TodoWidgetState widget, Guid itemId, TodoItemKind kind)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        if (item is null || item.Kind == kind)
        {
            return false;
        }

        item.Kind = kind;
        // StampCompletion runs after IsCompleted is cleared, so it removes any CompletedDate.
        if (kind != TodoItemKind.Todo)
        {
            item.IsCompleted = false;
            item.IsPersistent = false;
            StampCompletion(item);
        }

        // 倒数日的归属日 = 目标日：切入时用作缺省，并作为当前属性保持同步
        if (kind == TodoItemKind.Countdown)
        {
            // An existing deadline wins, then the item's Date, then today. Date is then forced to
            // equal the deadline, so retyping can move the item to another day.
            item.DeadlineDate ??= item.Date ?? DateTime.Today;
            item.Date = item.DeadlineDate;
        }
        else if (kind == TodoItemKind.Event)
        {
            item.DeadlineDate = null;
            item.DeadlineTime = null;
        }

        // Kind decides which bucket EventsBeforeTodos puts the item in, so its day is regrouped
        // under the item's possibly new Date.
        ReorderDay(widget, item);
        return true;
    }

    // 计划时间：日历/倒数日的安排时刻；与手动待办的截止时间分开（见 SetDeadline）。
    public static bool SetTime(TodoWidgetState widget, Guid itemId, TimeOnly? time)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        if (item is null || item.Time == time)
        {
            return false;
        }

        item.Time = time;
        ReorderDay(widget, item);
        return true;
    }

    public static bool SetDeadline(TodoWidgetState widget, Guid itemId, DateTime? date, TimeOnly? time = null)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        // A time without a date is discarded, so clearing the date also clears the time. Events
        // never take a deadline, and a Countdown cannot drop its deadline because the deadline
        // defines its day.
        time = date is null ? null : time;
        if (item is null
            || item.Kind == TodoItemKind.Event
            || (item.Kind == TodoItemKind.Countdown && date is null)
            || (item.DeadlineDate == date?.Date
                && item.DeadlineTime == time))
        {
            return false;
        }

        item.DeadlineDate = date;
        item.DeadlineTime = time;
        if (item.Kind == TodoItemKind.Countdown)
        {
            // A Countdown's Date follows its deadline, keeping it listed on its target day.
            item.Date = date;
        }
        ReorderDay(widget, item);
        return true;
    }

    public static bool SetPersistent(TodoWidgetState widget, Guid itemId, bool persistent)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        if (item is null || item.Kind != TodoItemKind.Todo || item.IsPersistent == persistent)
        {
            return false;
        }

        item.IsPersistent = persistent;
        return true;
    }

    // 排序依据变更后，在该项的归属日内重排。
    private static void ReorderDay(TodoWidgetState widget, TodoItemState item)
    {
        // Items without a Date are not regrouped. The default arrangement puts open items before
        // completed ones, and each group is in EventsBeforeTodos order.
        if (item.Date is { } date)
        {
            OrderCompletedWithinScope(
                widget,
                x => x.Date == date,
                null);
        }
    }

    // 日历类自排序：有时刻者按时刻，无时刻者在其后；日历类全在倒数日 /
    // 手动待办之前。
    private static IEnumerable<TodoItemState> EventsBeforeTodos(List<TodoItemState> items)
        => items.Where(x => x.Kind == TodoItemKind.Event)
                .OrderBy(x => x.Time is null)
                .ThenBy(x => x.Time)
            .Concat(items.Where(x => x.Kind == TodoItemKind.Countdown))
            .Concat(items.Where(x => x.Kind is not TodoItemKind.Event
                                                and not TodoItemKind.Countdown));

    public static bool IsDueSoon(TodoItemState item, DateTime now)
    {
        if (item.Kind != TodoItemKind.Todo || item.IsCompleted || item.DeadlineDate is not { } deadlineDate)
        {
            return false;
        }

        return item.DeadlineTime is { } deadlineTime
            ? deadlineDate.Date.Add(deadlineTime.ToTimeSpan()) <= now + DueSoonWindow
            : deadlineDate.Date <= now.Date.AddDays(1);
    }

    /// <summary>
    /// Called only on items that passed IsDueSoon, so DeadlineDate is set. A date-only deadline
    /// counts as midnight and therefore sorts ahead of timed deadlines on the same day.
    /// </summary>
    private static DateTime DeadlineMoment(TodoItemState item)
        => item.DeadlineTime is { } time
            ? item.DeadlineDate!.Value.Date.Add(time.ToTimeSpan())
            : item.DeadlineDate!.Value.Date;

    // 今天视图的排序：日历类、即将到期（按截止时刻）、倒数日、其余。
    // 当前时刻在创建时锁定，同一次排序内保持一致。
    private static Func<List<TodoItemState>, IEnumerable<TodoItemState>> TodayArrangement()
    {
        var now = DateTime.Now;
        return items =>
            items.Where(x => x.Kind == TodoItemKind.Event)
                .OrderBy(x => x.Time is null)
                .ThenBy(x => x.Time)
                .Concat(items.Where(x => IsDueSoon(x, now)).OrderBy(DeadlineMoment))
                .Concat(items.Where(x => x.Kind == TodoItemKind.Countdown))
                .Concat(items.Where(x => x.Kind is not TodoItemKind.Event
                                                and not TodoItemKind.Countdown
                                                && !IsDueSoon(x, now)));
    }

    // 关联路径归一化：去空白、跳过非法路径、转为绝对路径、忽略大小写去重，最多保留上限条。
    public static List<string> NormalizeLinkedPathList(IEnumerable<string>? paths)
    {
        // Null entries and null input give nothing. The cap is checked before each entry is
        // processed. Relative paths are resolved against the process's current directory by
        // Path.GetFullPath. When two paths differ only by case, the first spelling is kept.
        var normalized = new List<string>();
        if (paths is null)
        {
            return normalized;
        }

        foreach (var raw in paths)
        {
            if (normalized.Count >= MaximumLinkedPaths)
            {
                break;
            }

            var trimmed = raw?.Trim();
            if (string.IsNullOrEmpty(trimmed) || trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                continue;
            }

            string absolute;
            try
            {
                absolute = Path.GetFullPath(trimmed);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }

            if (!normalized.Contains(absolute, StringComparer.OrdinalIgnoreCase))
            {
                normalized.Add(absolute);
            }
        }

        return normalized;
    }

    /// <summary>
    /// The existing paths are compared as stored, without re-normalizing them. The cap counts paths
    /// already present, so an item that already holds 16 gains none. Null paths add 0.
    /// </summary>
    public static int AddLinkedPaths(TodoItemState item, IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(item);

        var existing = new HashSet<string>(item.LinkedPaths, StringComparer.OrdinalIgnoreCase);
        var addedCount = 0;
        foreach (var normalized in NormalizeLinkedPathList(paths))
        {
            if (item.LinkedPaths.Count >= MaximumLinkedPaths)
            {
                break;
            }

            if (existing.Add(normalized))
            {
                item.LinkedPaths.Add(normalized);
                addedCount++;
            }
        }

        return addedCount;
    }

    /// <summary>
    /// The argument is matched case-insensitively as given, not normalized, and only the first
    /// match is removed.
    /// </summary>
    public static bool RemoveLinkedPath(TodoItemState item, string path)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(path);

        var existing = item.LinkedPaths.FirstOrDefault(
            candidate => string.Equals(candidate, path, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            return false;
        }

        item.LinkedPaths.Remove(existing);
        return true;
    }

    // 把某日的日历类与倒数日排到该日最前，复用该日原有的序号位置。
    public static bool PlaceEventsFirst(TodoWidgetState widget, DateTime date)
    {
        var dayItems = ItemsForDate(widget, date);
        if (!dayItems.Any(x => x.Kind is TodoItemKind.Event or TodoItemKind.Countdown))
        {
            return false;
        }

        var slots = dayItems.Select(x => x.Order).ToList();
        var arranged = EventsBeforeTodos(dayItems).ToList();
        if (arranged.SequenceEqual(dayItems))
        {
            return false;
        }

        for (var i = 0; i < arranged.Count; i++)
        {
            arranged[i].Order = slots[i];
        }

        widget.Items = widget.Items.OrderBy(x => x.Order).ToList();
        return true;
    }

    public static bool SinkCompletedWithinScope(
        TodoWidgetState widget,
        Guid toggledItemId,
        Func<TodoItemState, bool> scope)
        => OrderCompletedWithinScope(widget, scope, toggledItemId);

    /// <summary>
    /// Groups the today list with TodayArrangement rather than the default arrangement. No item is
    /// marked as just toggled.
    /// </summary>
    public static bool NormalizeTodayCompletionOrder(TodoWidgetState widget, DateTime today)
        => OrderCompletedWithinScope(
            widget,
            x => BelongsToTodayList(x, today, widget.CarryOverIncomplete),
            null,
            TodayArrangement());

    // 在 scope 范围内把未完成项排在已完成项之前，两组各自按 arrangement 排序；
    // 刚切换的项排在所属组末尾。范围外的项位置不变。
    private static bool OrderCompletedWithinScope(
        TodoWidgetState widget,
        Func<TodoItemState, bool> scope,
        Guid? toggledItemId,
        Func<List<TodoItemState>, IEnumerable<TodoItemState>>? arrangement = null)
    {
        // The slots are positions in the list sorted by Order, not Order values. The scoped items
        // are written back into those positions, and then the whole list is renumbered from 0.
        var ordered = widget.Items.OrderBy(x => x.Order).ToList();
        var slots = new List<int>();
        var scoped = new List<TodoItemState>();
        for (var i = 0; i < ordered.Count; i++)
        {
            if (scope(ordered[i]))
            {
                slots.Add(i);
                scoped.Add(ordered[i]);
            }
        }

        var toggled = toggledItemId is { } id ? scoped.FirstOrDefault(x => x.Id == id) : null;
        // There is nothing to do when the toggled item is outside the scope or the scope has at
        // most one item.
        if ((toggledItemId is not null && toggled is null) || scoped.Count <= 1)
        {
            return false;
        }

        var open = scoped.Where(x => !x.IsCompleted && !ReferenceEquals(x, toggled)).ToList();
        var done = scoped.Where(x => x.IsCompleted && !ReferenceEquals(x, toggled)).ToList();
        if (toggled is not null && toggled.IsCompleted)
        {
            done.Add(toggled);
        }
        else if (toggled is not null)
        {
            open.Add(toggled);
        }

        var arrange = arrangement ?? EventsBeforeTodos;
        var arranged = new List<TodoItemState>(scoped.Count);
        arranged.AddRange(arrange(open));
        arranged.AddRange(arrange(done));

        var changed = false;
        for (var i = 0; i < scoped.Count; i++)
        {
            if (!ReferenceEquals(scoped[i], arranged[i]))
            {
                changed = true;
                break;
            }
        }

        // An unchanged sequence leaves every Order value untouched.
        if (!changed)
        {
            return false;
        }

        for (var i = 0; i < slots.Count; i++)
        {
            ordered[slots[i]] = arranged[i];
        }

        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        widget.Items = ordered;
        return true;
    }

    public static bool SinkCompleted(TodoWidgetState widget, Guid toggledItemId, DateTime today)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == toggledItemId);
        if (item is null)
        {
            return false;
        }

        // An item on the today list is sorted within the whole today list, using the default
        // arrangement; any other item is sorted within its own day. An undated item that is not on
        // the today list returns false.
        if (BelongsToTodayList(item, today, widget.CarryOverIncomplete))
        {
            return SinkCompletedWithinScope(
                widget,
                toggledItemId,
                x => BelongsToTodayList(x, today, widget.CarryOverIncomplete));
        }

        return item.Date is { } date
            && SinkCompletedWithinScope(widget, toggledItemId, x => x.Date == date);
    }

    /// <summary>
    /// Swaps the item with its neighbour across the whole list, ignoring days; an offset of -1
    /// moves it up one place. A target out of range returns false.
    /// </summary>
    public static bool Move(TodoWidgetState widget, Guid itemId, int offset)
    {
        var ordered = widget.Items.OrderBy(x => x.Order).ToList();
        var index = ordered.FindIndex(x => x.Id == itemId);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= ordered.Count)
        {
            return false;
        }

        (ordered[index], ordered[target]) = (ordered[target], ordered[index]);
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].Order = i;
        }

        widget.Items = ordered;
        return true;
    }

    public static bool MoveWithinScope(
        TodoWidgetState widget,
        Guid itemId,
        int offset,
        Func<TodoItemState, bool> scope)
    {
        var ordered = widget.Items.Where(scope).OrderBy(x => x.Order).ToList();
        var index = ordered.FindIndex(x => x.Id == itemId);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= ordered.Count)
        {
            return false;
        }

        (ordered[index].Order, ordered[target].Order) = (ordered[target].Order, ordered[index].Order);
        Normalize(widget);
        if (ordered[index].Date is { } date)
        {
            PlaceEventsFirst(widget, date);
        }

        return true;
    }

    public static bool MoveWithinDate(TodoWidgetState widget, Guid itemId, int offset)
    {
        // An item without a Date cannot be moved this way.
        var date = widget.Items.FirstOrDefault(x => x.Id == itemId)?.Date;
        return date is { } day
            && MoveWithinScope(widget, itemId, offset, x => x.Date == day);
    }

    public static bool MoveToDate(
        TodoWidgetState widget,
        Guid itemId,
        DateTime targetDate,
        int? withinDayIndex = null)
    {
        var item = widget.Items.FirstOrDefault(x => x.Id == itemId);
        // The comparison is an exact DateTime equality, time part included.
        if (item is null || item.Date == targetDate)
        {
            return false;
        }

        item.Date = targetDate;
        if (item.Kind == TodoItemKind.Countdown)
        {
            item.DeadlineDate = targetDate;
        }

        if (withinDayIndex is { } index)
        {
            // With an index, the target day's items are moved to the end of the whole list and the
            // index is clamped, so -3 becomes 0 and 99 becomes the day's count.
            var dayItems = widget.Items
                .Where(x => x.Date == targetDate && x.Id != item.Id)
                .OrderBy(x => x.Order)
                .ToList();
            dayItems.Insert(Math.Clamp(index, 0, dayItems.Count), item);

            var reordered = widget.Items
                .Where(x => x.Date != targetDate)
                .OrderBy(x => x.Order)
                .ToList();
            reordered.AddRange(dayItems);
            for (var i = 0; i < reordered.Count; i++)
            {
                reordered[i].Order = i;
            }

            widget.Items = reordered;
        }
        else
        {
            // Without an index, the item keeps its old Order, so its place among the target day's
            // items follows its old overall position before events are moved first.
            Normalize(widget);
            PlaceEventsFirst(widget, targetDate);
        }

        return true;
    }

    /// <summary>
    /// Exact DateTime equality, so a Date carrying a time part does not match a midnight date.
    /// </summary>
    public static List<TodoItemState> ItemsForDate(TodoWidgetState widget, DateTime date)
        => widget.Items
            .Where(x => x.Date == date)
            .OrderBy(x => x.Order)
            .ToList();

    // 用一组文本行同步某日的项：文本相同的已有项原样保留；其余行优先复用
    // 同一间隙内未被匹配的旧项，否则新建；未被使用的旧项被移除。返回同步后的项数。
    public static int SyncDayItems(TodoWidgetState widget, DateTime date, IReadOnlyList<string> lines)
    {
        // Lines are stripped of number prefixes, and lines left empty are dropped.
        var texts = lines.Select(StripNumberPrefix).Where(line => line.Length > 0).ToList();
        var existing = ItemsForDate(widget, date);
        var result = new TodoItemState[texts.Count];
        var used = new bool[existing.Count];
        var matchedIndex = new int[texts.Count];
        Array.Fill(matchedIndex, -1);

        // The first pass matches exact text greedily, giving each line the first unused old item
        // of the day in Order, so each old item is used at most once.
        for (var i = 0; i < texts.Count; i++)
        {
            for (var j = 0; j < existing.Count; j++)
            {
                if (!used[j] && existing[j].Text == texts[i])
                {
                    result[i] = existing[j];
                    used[j] = true;
                    matchedIndex[i] = j;
                    break;
                }
            }
        }

        // 未匹配的行按前后最近的已匹配项确定所在间隙
        var gaps = new (int Start, int End)[texts.Count];
        var gapLineCounts = new Dictionary<(int Start, int End), int>();
        var gapFreeCounts = new Dictionary<(int Start, int End), int>();
        for (var i = 0; i < texts.Count; i++)
        {
            if (result[i] is not null)
            {
                continue;
            }

            var start = -1;
            for (var j = i - 1; j >= 0; j--)
            {
                if (matchedIndex[j] >= 0)
                {
                    start = matchedIndex[j];
                    break;
                }
            }

            var end = existing.Count;
            for (var j = i + 1; j < texts.Count; j++)
            {
                if (matchedIndex[j] >= 0)
                {
                    end = matchedIndex[j];
                    break;
                }
            }

            var gap = (start, end);
            gaps[i] = gap;
            // A gap holds the old items strictly between the matches of the nearest matched lines
            // before and after. Its free count is taken before any reuse, when the gap is first
            // seen.
            gapLineCounts[gap] = gapLineCounts.GetValueOrDefault(gap) + 1;
            if (!gapFreeCounts.ContainsKey(gap))
            {
                var free = 0;
                for (var j = start + 1; j < end; j++)
                {
                    if (!used[j])
                    {
                        free++;
                    }
                }

                gapFreeCounts[gap] = free;
            }
        }

        for (var i = 0; i < texts.Count; i++)
        {
            if (result[i] is not null)
            {
                continue;
            }

            var (start, end) = gaps[i];
            var reuse = -1;
            // Old items are reused only when the gap has at least as many new lines as unused old
            // items, which reads as an in-place edit; the reused item keeps its Id, kind and
            // completion. If one line in a gap is edited and another deleted, there is one line
            // and two free items, so a new item is created and both old ones are removed.
            if (gapLineCounts[gaps[i]] >= gapFreeCounts[gaps[i]])
            {
                for (var j = start + 1; j < end; j++)
                {
                    if (!used[j])
                    {
                        reuse = j;
                        break;
                    }
                }
            }

            if (reuse >= 0)
            {
                var reused = existing[reuse];
                used[reuse] = true;
                reused.Text = texts[i];
                result[i] = reused;
            }
            else
            {
                result[i] = new TodoItemState
                {
                    Text = texts[i],
                    Date = date,
                    CreatedDate = DateTimeOffset.Now
                };
            }
        }

        var daySet = existing.ToHashSet();
        // All of the day's old items are dropped, and the synced items are appended after every
        // other item before renumbering.
        var reordered = widget.Items
            .OrderBy(x => x.Order)
            .Where(x => !daySet.Contains(x))
            .ToList();
        reordered.AddRange(result);
        for (var i = 0; i < reordered.Count; i++)
        {
            reordered[i].Order = i;
        }

        widget.Items = reordered;
        PlaceEventsFirst(widget, date);
        return result.Length;
    }

    // 去掉行首的编号前缀（如 "1." "2、" "3．"）及其后的空白。
    private static string StripNumberPrefix(string line)
    {
        var trimmed = line.Trim();
        var digits = 0;
        while (digits < trimmed.Length && char.IsAsciiDigit(trimmed[digits]))
        {
            digits++;
        }

        if (digits == 0)
        {
            return trimmed;
        }

        var index = digits;
        if (index < trimmed.Length && trimmed[index] is '.' or '、' or '．')
        {
            index++;
            while (index < trimmed.Length && char.IsWhiteSpace(trimmed[index]))
            {
                index++;
            }

            return trimmed[index..];
        }

        return trimmed;
    }

    // 今天列表的归属判断：倒数日始终在列；未完成的手动待办在有截止日、置顶，
    // 或开启延续且归属日不晚于今天时在列；其余按归属日是否为今天。
    public static bool BelongsToTodayList(
        TodoItemState item,
        DateTime today,
        bool carryOverIncomplete = false)
    {
        if (item.Kind == TodoItemKind.Countdown)
        {
            return true;
        }

        if (item.Kind == TodoItemKind.Todo
            && !item.IsCompleted
            && (item.DeadlineDate is not null
                || item.IsPersistent
                || (carryOverIncomplete
                    && item.Date is { } past
                    && past.Date <= today.Date)))
        {
            return true;
        }

        // Only the date parts are compared.
        return item.Date?.Date == today.Date;
    }

    // 倒数/截止标签：把截止日（及时刻）与当前时间作差。
    public static string? CountdownLabel(TodoItemState item, DateTime now)
    {
        if (item.Kind == TodoItemKind.Event
            || item.DeadlineDate is not { } date
            || (item.Kind == TodoItemKind.Todo && item.IsCompleted))
        {
            return null;
        }

        if (item.DeadlineTime is { } time)
        {
            // Rounding goes away from zero for the future and toward zero for the past. 90.2
            // minutes ahead becomes 91, giving 1 hour 31 minutes remaining; 90.8 minutes ago
            // becomes 90, giving 1 hour 30 minutes passed. Zero parts are skipped, so exactly 1440
            // minutes shows only days.
            var delta = date.Date.Add(time.ToTimeSpan()) - DateTime.SpecifyKind(now, DateTimeKind.Unspecified);
            if (delta == TimeSpan.Zero)
            {
                return "已到期";
            }
            if (delta.Duration() < TimeSpan.FromMinutes(1))
            {
                return delta > TimeSpan.Zero ? "不足 1 分钟" : "已到期";
            }

            var minutes = delta > TimeSpan.Zero
                ? (long)Math.Ceiling(delta.TotalMinutes)
                : (long)Math.Floor(-delta.TotalMinutes);
            var parts = new List<string>();
            if (minutes / 1440 > 0)
            {
                parts.Add($"{minutes / 1440} 天");
            }
            if (minutes / 60 % 24 > 0)
            {
                parts.Add($"{minutes / 60 % 24} 小时");
            }
            if (minutes % 60 > 0)
            {
                parts.Add($"{minutes % 60} 分钟");
            }

            return (delta > TimeSpan.Zero ? "还剩" : "已过") + " " + string.Join(" ", parts);
        }

        // Without a time, only whole calendar days are compared; a difference of 0 gives the
        // "today" label.
        var days = (date.Date - now.Date).Days;
        return days > 0 ? $"还剩 {days} 天" : days == 0 ? "今天" : $"已过 {-days} 天";
    }

    // ----- 归一化与重排 -----

    public static void Normalize(TodoWidgetState widget)
    {
        // OrderBy is stable, so items with equal Order keep their list order before being
        // renumbered from 0.
        widget.Items = widget.Items
            .OrderBy(x => x.Order)
            .Select((item, index) =>
            {
                item.Order = index;
                return item;
            })
            .ToList();

        foreach (var item in widget.Items)
        {
            // Null LinkedPaths becomes an empty list. Paths are rewritten in place, keeping the
            // same list instance, and only when normalization actually dropped or resolved an
            // entry.
            item.LinkedPaths ??= [];
            var normalized = NormalizeLinkedPathList(item.LinkedPaths);
            if (!normalized.SequenceEqual(item.LinkedPaths, StringComparer.OrdinalIgnoreCase))
            {
                item.LinkedPaths.Clear();
                foreach (var path in normalized)
                {
                    item.LinkedPaths.Add(path);
                }
            }
        }
    }
}
