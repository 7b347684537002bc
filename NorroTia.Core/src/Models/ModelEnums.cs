using System.Text.Json.Serialization;

namespace NorroTia.Core.Models;

// Enums are stored as numbers unless marked otherwise, so member values below are part of the
// settings format. Aliases (a second name with the same value) keep older callers compiling.

/// <summary>Clock layout; stored as a number ("2" is DatePoster).</summary>
[JsonConverter(typeof(ClockLayoutPresetJsonConverter))]
public enum ClockLayoutPreset
{
    Classic = 0,
    MinimalDigits = 1,
    DatePoster = 2,
    VerticalDigits = 3
}

/// <summary>Animation level; the default value is the full motion set.</summary>
public enum MotionLevel
{
    Standard = 0,
    Reduced = 1,
    Off = 2,
    Full = Standard
}

/// <summary>
/// Card material. The first three follow the material ComboBox in AppearancePreviewWindow.xaml
/// (玻璃, 磨砂, 素色); Clear is the "无底板" (naked text) look.
/// </summary>
public enum GlassMode
{
    Auto = 0,
    Dark = 1,
    Tinted = 2,
    Clear = 3,
    Naked = Clear
}

/// <summary>Text colour; order follows the ink ComboBox (自动, 深色, 浅色, 自定义).</summary>
public enum TextInk
{
    Auto = 0,
    VividBlue = 1,
    PureWhite = 2,
    Custom = 3,
    CustomColor = Custom
}

public enum SurfaceTone
{
    Light = 0,
    Dark = 1
}

public enum LauncherAppCategory
{
    Unclassified = 0,
    Office,
    Ai,
    WebAndCommunication,
    MediaAndEntertainment,
    Games,
    Design,
    Development,
    SystemTools,
    Auxiliary,
    Themes,
    /// <summary>Placeholder for rows that are not apps (files and folders).</summary>
    System,
    Other = Unclassified,
    Others = Unclassified
}

public enum LauncherMainTab
{
    Apps = 0,
    Files,
    Groups
}

public enum LauncherFavoriteMode
{
    /// <summary>Favourites mirror the dock pins.</summary>
    FollowDock = 0,
    Independent = 1,
    LaunchesOnly = 2,
    DockLinked = FollowDock,
    Unified = FollowDock
}

public enum LauncherBackdropMode
{
    LiveWindow = 0,
    Wallpaper = 1,
    ShowDesktop = 2
}

/// <summary>
/// The value is the offset of the Win32 hotkey id, so members are never aliased and
/// Enum.GetValues lists each kind once.
/// </summary>
public enum GlobalHotkeyKind
{
    Launcher = 0,
    PeekFileBoxes,
    ToggleWidgets,
    QuickTodo,
    ToggleDesktopIcons,
    LauncherFiles
}

public enum GlobalHotkeyConflictSource
{
    None = 0,
    NorroTia,
    OtherProgram
}

/// <summary>
/// Built-in desktop components. QuickPlaces, TopCenter and Spectrum are the names the App uses
/// for QuickLaunch, Greeting and AudioVisualizer. Use Distinct() on Enum.GetValues.
/// </summary>
public enum DesktopComponentKind
{
    Todo = 0,
    QuickLaunch = 1,
    Greeting = 2,
    AudioVisualizer = 3,
    Clock = 4,
    Weather = 5,
    Ime = 6,
    QuickPlaces = QuickLaunch,
    TopCenter = Greeting,
    Spectrum = AudioVisualizer
}

public enum DesktopLayoutPreset
{
    QuietInformation = 0,
    GlacierWorkbench,
    TransparentApple,
    CenterClock
}

public enum DesktopMode
{
    Custom = 0,
    Immersive,
    Classic
}

public enum FileBoxEdgeDockSide
{
    Left = 0,
    Right = 1
}

/// <summary>
/// Per-screen enable mode. Default (0) means nothing was set for the screen: ScreenSurfacePreferences
/// returns default(...) when neither flag is stored, and SurfaceMonitorTargetRules treats any value
/// other than the three named ones as "default target only".
/// </summary>
public enum ScreenSurfaceEnableMode
{
    Default = 0,
    FollowGlobal = 1,
    Enabled = 2,
    Disabled = 3
}

public enum DockVisibilityMode
{
    AlwaysVisible = 0,
    AutoHide,
    Hidden
}

public enum TopBarVisibilityMode
{
    AlwaysVisible = 0,
    AutoHide,
    Hidden
}

public enum TaskbarMode
{
    Native = 0,
    Transparent,
    AutoHide
}

public enum TaskbarEdgeRevealMode
{
    Disabled = 0,
    CornersOnly = 1
}

public enum TodoItemKind
{
    Todo = 0,
    Event = 1,
    Countdown = 2,
    Task = Todo
}

public enum PeripheralBatteryStatus
{
    NoData = 0,
    Loading,
    Fresh,
    Stale,
    NotConfigured,
    Disabled,
    BluetoothOff,
    SourceUnavailable,
    Unavailable
}

public enum PeripheralDeviceKind
{
    Other = 0,
    Mouse,
    Keyboard,
    Headset,
    Gamepad,
    Phone
}

public enum SettingsQuickActionExecutionMode
{
    Unavailable = 0,
    JumpToPrimaryTarget,
    JumpToFallbackTarget,
    OpenPrimarySearchEntry
}

public enum SettingsRevealAction
{
    Complete = 0,
    Retry,
    GiveUp,
    Abort
}

/// <summary>Desktop category a file box collects; None for ordinary boxes.</summary>
public enum DesktopGroupCategory
{
    None = 0,
    Folders,
    Documents,
    Images,
    Media,
    Archives,
    Shortcuts,
    Others
}
