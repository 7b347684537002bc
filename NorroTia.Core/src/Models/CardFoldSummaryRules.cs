using System;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

/// <summary>
/// Pure helpers for card-folded summary chips. Headline counts follow
/// panel scope: daily vs weekly todo lists in <see cref="TodoCard"/>.
/// </summary>
public static class CardFoldSummaryRules
{
    /// <summary>
    /// Negative counts clamp to 0.
    /// </summary>
    public static string FormatFileBoxSummary(int itemCount) =>
        $"{Math.Max(0, itemCount)} 项";

    public static string FormatFileBoxSummary(FileBoxState box)
    {
        ArgumentNullException.ThrowIfNull(box);
        return FormatFileBoxSummary(box.Items.Count);
    }

    /// <summary>
    /// Zero open tasks with at least one completed gives the all-done text, while zero of both
    /// still shows 0 open. A negative completed count is treated as none.
    /// </summary>
    public static string FormatTodoSummary(int openCount, int completedCount = 0)
    {
        var open = Math.Max(0, openCount);
        if (open == 0 && completedCount > 0)
        {
            return "已全部完成";
        }

        return $"{open} 项未完成";
    }

    private static (int Open, int Completed) CountScopedTodos(
        System.Collections.Generic.IEnumerable<TodoItemState> items,
        bool weeklyView,
        DateTime today,
        DateTime? weekStart,
        DateTime? weekEnd,
        bool carryOverIncomplete = false)
    {
        ArgumentNullException.ThrowIfNull(items);

        var todayDate = today.Date;
        var open = 0;
        var completed = 0;
        // Weekly scope needs both bounds; a weekly view missing either bound falls back to the
        // today list.
        var weekScoped = weeklyView && weekStart is not null && weekEnd is not null;
        var weekStartDate = weekStart?.Date ?? DateTime.MinValue;
        var weekEndDate = weekEnd?.Date ?? DateTime.MaxValue;

        foreach (var item in items)
        {
            // Only task items with non-blank text are counted.
            if (item.Kind != TodoItemKind.Task || string.IsNullOrWhiteSpace(item.Text))
            {
                continue;
            }

            // In week scope, undated tasks are excluded, and both bounds compare date parts only
            // and are inclusive.
            var inScope = weekScoped
                ? item.Date is { } taskDate && taskDate.Date >= weekStartDate && taskDate.Date <= weekEndDate
                : TodoService.BelongsToTodayList(item, todayDate, carryOverIncomplete);
            if (!inScope)
            {
                continue;
            }

            if (item.IsCompleted)
            {
                completed++;
            }
            else
            {
                open++;
            }
        }

        return (open, completed);
    }

    /// <summary>Open task count for the card's current view (daily vs weekly).</summary>
    public static int CountOpenTodos(
        System.Collections.Generic.IEnumerable<TodoItemState> items,
        bool weeklyView,
        DateTime today,
        DateTime? weekStart = null,
        DateTime? weekEnd = null,
        bool carryOverIncomplete = false) =>
        CountScopedTodos(items, weeklyView, today, weekStart, weekEnd, carryOverIncomplete).Open;

    /// <summary>Open task count for a live todo widget state (used by edge fold chips).</summary>
    public static int CountOpenTodos(
        TodoWidgetState widget,
        DateTime today,
        DateTime? weekStart = null,
        DateTime? weekEnd = null)
    {
        ArgumentNullException.ThrowIfNull(widget);
        return CountOpenTodos(
            widget.Items,
            widget.WeeklyView,
            today,
            weekStart,
            weekEnd,
            widget.CarryOverIncomplete);
    }

    public static string FormatTodoSummary(
        System.Collections.Generic.IEnumerable<TodoItemState> items,
        bool weeklyView,
        DateTime today,
        DateTime? weekStart = null,
        DateTime? weekEnd = null,
        bool carryOverIncomplete = false)
    {
        // A single pass yields both counts for the summary text.
        var (open, completed) = CountScopedTodos(items, weeklyView, today, weekStart, weekEnd, carryOverIncomplete);
        return FormatTodoSummary(open, completed);
    }

    public static string FormatTodoSummary(
        TodoWidgetState widget,
        DateTime today,
        DateTime? weekStart = null,
        DateTime? weekEnd = null)
    {
        ArgumentNullException.ThrowIfNull(widget);
        return FormatTodoSummary(
            widget.Items,
            widget.WeeklyView,
            today,
            weekStart,
            weekEnd,
            widget.CarryOverIncomplete);
    }
}
