/*
 * Backs a calendar week grid. Each day cell keeps its to-do items and mirrors them into a preview
 * list that can leave out completed items. Each cell also raises change notifications for
 * selection, compact mode and an overflow count that outside code supplies. A row only groups its
 * cells.
 */
using System.Collections.ObjectModel;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

public sealed class WeekCellView : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _hideCompleted;
    private int _hiddenCount;
    private bool _isCompact;

    public DateTime Date { get; init; }
    public string DayNumber { get; init; } = "";
    public string LunarText { get; init; } = "";
    public bool IsToday { get; init; }
    public bool IsWeekend { get; init; }

    /// <summary>
    /// Changing this rebuilds the preview but raises no PropertyChanged; the bound preview
    /// collection reports the change itself.
    /// </summary>
    public bool HideCompleted
    {
        get => _hideCompleted;
        set
        {
            if (_hideCompleted == value) return;
            _hideCompleted = value;
            RefreshPreview();
        }
    }

    public ObservableCollection<TodoItemState> Items { get; } = new();
    public ObservableCollection<TodoItemState> PreviewItems { get; } = new();

    public WeekCellView()
    {
        // Any add, remove, replace or clear of Items rebuilds the whole preview.
        Items.CollectionChanged += (_, _) => RefreshPreview();
    }

    /// <summary>
    /// An item's IsCompleted flipping in place does not trigger this, so callers must invoke it to
    /// refilter.
    /// </summary>
    public void RefreshPreview()
    {
        PreviewItems.Clear();
        var source = _hideCompleted ? Items.Where(x => !x.IsCompleted) : Items;
        foreach (var x in source)
            PreviewItems.Add(x);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public bool HasOverflow => _hiddenCount > 0;
    public int OverflowCount => _hiddenCount;

    /// <summary>
    /// Both overflow properties read the same field, so both are notified: count 3 gives
    /// HasOverflow true and OverflowCount 3.
    /// </summary>
    public void SetHiddenCount(int count)
    {
        if (_hiddenCount == count) return;
        _hiddenCount = count;
        OnPropertyChanged(nameof(HasOverflow));
        OnPropertyChanged(nameof(OverflowCount));
    }

    public bool IsCompact
    {
        get => _isCompact;
        set
        {
            if (_isCompact == value) return;
            _isCompact = value;
            OnPropertyChanged(nameof(IsCompact));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>One row (a week of seven day cells) of the week view.</summary>
public sealed class WeekRowView
{
    public IReadOnlyList<WeekCellView> Days { get; init; } = [];
}
