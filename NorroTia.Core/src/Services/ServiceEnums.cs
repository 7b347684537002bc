namespace NorroTia.Core.Services;

public enum EditableWidgetTitleKind
{
    FileBox = 0,
    Note,
    Todo,
    TodoList = Todo
}

/// <summary>Why an original file may not be deleted; None when deletion is allowed.</summary>
public enum OriginalFileDeleteBlock
{
    None = 0,
    Missing,
    ShellEntry,
    ProtectedLocation,
    NotRecyclable
}

public enum SnapGuideKind
{
    Vertical = 0,
    Horizontal
}

public enum WeatherIconKind
{
    Unset = 0,
    Unknown,
    Clear,
    PartlyCloudy,
    Cloudy,
    Fog,
    Rain,
    Snow,
    Thunderstorm,
    Sunny = Clear
}
