using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public class TodoServiceTests
{
    /// <summary>
    /// Read once when the class loads, so every test in this class works against the same two days.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    private static readonly DateTime Tomorrow = Today.AddDays(1);

    [Fact]
    public void Add_AppendsItemsInOrderOnTheirDay()
    {
        var widget = TodoService.CreateDefaultWidget();
        var first = TodoService.Add(widget, "a", Today);
        var later = TodoService.Add(widget, "b", Tomorrow);
        var undated = TodoService.Add(widget, "c", null);

        // Order counts across the widget and not per day, so the item on Tomorrow still takes 1,
        // between the two items on Today.
        Assert.Equal([0, 1, 2], widget.Items.Select(x => x.Order));
        Assert.Equal(Tomorrow, later.Date);
        Assert.NotNull(first.CreatedDate);
        // The undated item c is listed with Today's items, after a, while b on Tomorrow is not.
        Assert.Equal([first, undated], TodoService.ItemsForDate(widget, Today));
    }

    [Fact]
    public void Complete_StampsTimeAndSinksBelowOpenItems()
    {
        var widget = new TodoWidgetState();
        var a = TodoService.Add(widget, "a", Today);
        var b = TodoService.Add(widget, "b", Today);
        var c = TodoService.Add(widget, "c", Today);

        Assert.True(TodoService.SetCompleted(widget, a.Id, true));
        Assert.NotNull(a.CompletedDate);
        // Completing does not move the item; the separate sink call moves the done item a below
        // the open b and c, giving [b, c, a].
        Assert.True(TodoService.SinkCompleted(widget, a.Id, Today));
        Assert.Equal([b, c, a], TodoService.ItemsForDate(widget, Today));

        // Reopening returns true and clears the completion stamp that completing set.
        Assert.True(TodoService.SetCompleted(widget, a.Id, false));
        Assert.Null(a.CompletedDate);
    }

    [Fact]
    public void SetCompleted_RefusesRepeatsAndEvents()
    {
        var widget = new TodoWidgetState();
        var item = TodoService.Add(widget, "x", Today);
        Assert.True(TodoService.SetCompleted(widget, item.Id, true));
        // Setting the same state again returns false, as does the unknown id further down.
        Assert.False(TodoService.SetCompleted(widget, item.Id, true));

        // Completion belongs to plain todos: turning into an event clears it and blocks it.
        Assert.True(TodoService.SetKind(widget, item.Id, TodoItemKind.Event));
        Assert.False(item.IsCompleted);
        Assert.False(TodoService.SetCompleted(widget, item.Id, true));
        Assert.False(TodoService.SetCompleted(widget, Guid.NewGuid(), true));
    }

    [Fact]
    public void MoveToDate_InsertsAtIndexWithinTargetDay()
    {
        var widget = new TodoWidgetState();
        var moving = TodoService.Add(widget, "m", Today);
        var x = TodoService.Add(widget, "x", Tomorrow);
        var y = TodoService.Add(widget, "y", Tomorrow);

        // Index 1 counts positions in Tomorrow's list [x, y], so the moved item lands between
        // them.
        Assert.True(TodoService.MoveToDate(widget, moving.Id, Tomorrow, withinDayIndex: 1));
        Assert.Equal([x, moving, y], TodoService.ItemsForDate(widget, Tomorrow));
        Assert.Empty(TodoService.ItemsForDate(widget, Today));
        // Moving an item to the day it is already on returns false.
        Assert.False(TodoService.MoveToDate(widget, moving.Id, Tomorrow));
    }

    [Fact]
    public void MoveToDate_WithoutIndex_PutsEventsFirstAndCountdownTargetFollows()
    {
        var widget = new TodoWidgetState();
        var todo = TodoService.Add(widget, "t", Tomorrow);
        var ev = TodoService.Add(widget, "e", Today);
        TodoService.SetKind(widget, ev.Id, TodoItemKind.Event);
        var countdown = TodoService.Add(widget, "c", Today);
        TodoService.SetKind(widget, countdown.Id, TodoItemKind.Countdown);

        Assert.True(TodoService.MoveToDate(widget, countdown.Id, Tomorrow));
        Assert.True(TodoService.MoveToDate(widget, ev.Id, Tomorrow));

        Assert.Equal([ev, countdown, todo], TodoService.ItemsForDate(widget, Tomorrow));
        // Moving a countdown also sets its deadline to the new day.
        Assert.Equal(Tomorrow, countdown.DeadlineDate);
    }
}
