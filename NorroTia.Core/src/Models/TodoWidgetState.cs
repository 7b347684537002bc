using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

public sealed class TodoWidgetState
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "今日待办";
    public bool HideCompleted { get; set; }
    public string? FontFamily { get; set; }
    private double _fontScale = 1.0;
    public double FontScale
    {
        get => _fontScale;
        // The stored scale is whatever CoerceFontScale returns; the 1.0 initial value is assigned
        // to the field directly and does not go through it.
        set => _fontScale = DesktopExperienceRules.CoerceFontScale(value);
    }
    public bool WeeklyView { get; set; }
    public int WeeklyWeekCount { get; set; } = 4;
    public bool WeekStartsOnSunday { get; set; }
    public bool CarryOverIncomplete { get; set; }
    public bool IsCollapsed { get; set; }
    public double ExpandedHeight { get; set; }
    // Size of the list view, stored separately from the weekly view size.
    public double ListWidth { get; set; }
    public double ListHeight { get; set; }
    // 周视图尺寸与列表尺寸分开存，互不影响。
    public double WeeklyWidth { get; set; }
    public double WeeklyHeight { get; set; }
    public bool IsLocked { get; set; }
    private double _cornerRadius = 12;
    public double CornerRadius
    {
        get => _cornerRadius;
        // Writes, including JSON deserialization, pass through CoerceCornerRadius; the initial 12
        // does not.
        set => _cornerRadius = WidgetAppearanceRules.CoerceCornerRadius(value);
    }
    public WidgetAppearanceState Appearance { get; set; } = new();
    public WindowPlacement Placement { get; set; } = new();
    public List<TodoItemState> Items { get; set; } = new();

    /// <summary>
    /// Omitted from the JSON when null, so no null entry is written for it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ScreenKey { get; set; }

    /// <summary>
    /// Unknown JSON properties are captured here on load and written back on save, so fields this
    /// model does not declare are not lost.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

public sealed class TodoItemState : INotifyPropertyChanged
{
    private string _text = "";
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            OnPropertyChanged();
        }
    }

    private bool _isCompleted;
    public bool IsCompleted
    {
        get => _isCompleted;
        set
        {
            if (_isCompleted == value) return;
            _isCompleted = value;
            OnPropertyChanged();
            // A change in completion also notifies the derived CountdownLabel and IsDueSoon, so
            // bindings re-read them.
            OnPropertyChanged(nameof(CountdownLabel));
            OnPropertyChanged(nameof(IsDueSoon));
        }
    }

    public int Order { get; set; }
    public ObservableCollection<string> LinkedPaths { get; set; } = new();

    // Keep only the date part, with DateTimeKind.Unspecified.
    private DateTime? _date;
    public DateTime? Date
    {
        get => _date;
        set
        {
            // The time of day is dropped without any time-zone conversion, so 23:30 with Utc kind
            // becomes midnight of that same day with Unspecified kind. There is no equality guard,
            // and only CountdownLabel is notified.
            _date = value is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified) : null;
            OnPropertyChanged(nameof(CountdownLabel));
        }
    }

    [JsonIgnore]
    public string? CountdownLabel => TodoService.CountdownLabel(this, DateTime.Now);

    private DateTime? _deadlineDate;
    public DateTime? DeadlineDate
    {
        get => _deadlineDate;
        set
        {
            // Normalized the same way as Date, then RefreshCountdownLabel notifies all three
            // derived properties.
            _deadlineDate = value is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified) : null;
            RefreshCountdownLabel();
        }
    }

    private TimeOnly? _deadlineTime;
    public TimeOnly? DeadlineTime
    {
        get => _deadlineTime;
        set
        {
            // Seconds and fractions are dropped, so 09:45:30.5 is stored as 09:45.
            _deadlineTime = value is { } t ? new TimeOnly(t.Hour, t.Minute) : null;
            RefreshCountdownLabel();
        }
    }

    private TodoItemKind _kind;
    public TodoItemKind Kind
    {
        get => _kind;
        set
        {
            if (_kind == value) return;
            _kind = value;
            OnPropertyChanged();
            // Kind selects the prefix in DeadlineDescription, so the derived properties are
            // refreshed together with Kind.
            RefreshCountdownLabel();
        }
    }

    private TimeOnly? _time;
    public TimeOnly? Time
    {
        get => _time;
        set
        {
            if (_time == value) return;
            _time = value;
            OnPropertyChanged();
        }
    }

    private bool _isPersistent;
    public bool IsPersistent
    {
        get => _isPersistent;
        set
        {
            if (_isPersistent == value) return;
            _isPersistent = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These are plain auto-properties that raise no notifications, and the IsCompleted setter does
    /// not fill CompletedDate.
    /// </summary>
    public DateTimeOffset? CreatedDate { get; set; }
    public DateTimeOffset? CompletedDate { get; set; }

    [JsonExtensionData] public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    [JsonIgnore]
    public bool IsDueSoon => TodoService.IsDueSoon(this, DateTime.Now);

    [JsonIgnore]
    public string? DeadlineDescription
    {
        get
        {
            // Returns null when there is no deadline date. Otherwise the prefix depends on whether
            // Kind is Countdown, and a set deadline time is appended as HH:mm with a local-time
            // note, for example 18:05.
            if (DeadlineDate is not { } d) return null;
            var text = $"{(Kind == TodoItemKind.Countdown ? "目标" : "截止")}：{d:yyyy-MM-dd}";
            return DeadlineTime is { } t ? $"{text} {t:HH:mm}（本机时间）" : text;
        }
    }

    public void RefreshCountdownLabel()
    {
        OnPropertyChanged(nameof(CountdownLabel));
        OnPropertyChanged(nameof(DeadlineDescription));
        OnPropertyChanged(nameof(IsDueSoon));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
