using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App;

/// <summary>
/// The program's start: process set-up, saved state, the shared services and shutdown. Every part
/// of the shell is created here and nowhere else.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = @"Local\NorroTia.Shell";
    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);

    private SingleInstanceGate? _gate;
    private LocalStateStore? _store;
    private AppState _state = new();
    private DispatcherTimer? _saveTimer;
    private FullScreenWatcher? _fullScreen;
    private DesktopSurfaceWatcher? _desktopSurface;
    private DesktopDoubleClickWatcher? _doubleClick;
    private readonly DesktopBlankHitTester _blankHitTester = new();
    private GlobalHotkeyHost? _hotkeys;
    private bool _stopped;

    /// <summary>%LOCALAPPDATA%\NorroTiaWidgets, the folder the logs and the taskbar journal use.</summary>
    internal static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroTiaWidgets");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Directory.CreateDirectory(DataDirectory);
        StartupLog.Open(DataDirectory);
        DispatcherUnhandledException += (_, args) => StartupLog.WriteCrash("Dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => StartupLog.WriteCrash("AppDomain", args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) => StartupLog.WriteCrash("TaskScheduler", args.Exception);

        if (!SingleInstanceGate.TryAcquire(InstanceName, out _gate))
        {
            StartupLog.Write("已有一个 NorroTia 在运行，本次退出");
            _stopped = true;
            Shutdown();
            return;
        }

        // A full hide left behind by an unclean exit is undone before anything touches the taskbar.
        if (!TaskbarFullHideRecovery.Restore())
            StartupLog.Write("上次退出留下的任务栏隐藏未能还原");

        _store = new LocalStateStore(DataDirectory);
        _state = _store.Load();
        GlobalHotkeyRules.Normalize(_state.Hotkeys);
        ApplyMotion();
        _saveTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = SaveDelay };
        _saveTimer.Tick += (_, _) => SaveNow();

        ApplyPalette();
        AccessibilityThemeManager.HighContrastChanged += OnHighContrastChanged;

        _fullScreen = new FullScreenWatcher();
        _fullScreen.Start();
        _desktopSurface = new DesktopSurfaceWatcher(DesktopCardHandles);
        _desktopSurface.Start();
        _doubleClick = new DesktopDoubleClickWatcher(Dispatcher);
        _doubleClick.DoubleClickDetected += OnDesktopDoubleClick;
        _doubleClick.Start();
        StartTopBar();

        if (_state.CleanDesktopEnabled)
            SetDesktopIconsVisible(false);
        _hotkeys = new GlobalHotkeyHost();
        _hotkeys.HotkeyPressed += OnHotkeyPressed;
        SyncHotkeys();
        ApplyTaskbarState();
        StartWidgets();
        StartFileBoxes();
        StartDock();

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        StartMultiScreen();
        StartNotifyIcon();
        StartupLog.Write($"启动完成，{MonitorCatalog.GetAll().Count} 个屏幕");
    }

    /// <summary>Saves a moment after the last change, so a burst of edits writes once.</summary>
    internal void ScheduleSave()
    {
        if (_saveTimer is null) return;
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    internal void SaveNow()
    {
        _saveTimer?.Stop();
        try
        {
            _store?.Save(_state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupLog.Write("保存设置失败：" + ex.Message);
        }
    }

    internal void SyncHotkeys() =>
        _hotkeys?.Sync(_state.Hotkeys, launcherEnabled: true, cleanDesktopEnabled: _state.CleanDesktopEnabled);

    private void ApplyPalette() =>
        SettingsPalette.Apply(Resources, AccessibilityThemeManager.IsHighContrastEnabled, dark: false, translucent: true, includeShared: true);

    private void OnHighContrastChanged(object? sender, EventArgs e) => ApplyPalette();

    private void OnHotkeyPressed(GlobalHotkeyKind kind)
    {
        if (kind == GlobalHotkeyKind.ToggleDesktopIcons)
            SetDesktopIconsVisible(null);
        HandleWidgetHotkey(kind);
        OnLauncherHotkey(kind);
        if (kind == GlobalHotkeyKind.PeekFileBoxes) TogglePeekFileBoxes();
    }

    private async void OnDesktopDoubleClick(int x, int y)
    {
        if (_state.CleanDesktopEnabled && await _blankHitTester.IsDesktopBlankAtAsync(x, y))
            SetDesktopIconsVisible(null);
    }

    /// <summary>
    /// Clean desktop: shows or hides Explorer's desktop icon list; null switches it. The icons are
    /// hidden while clean desktop is on and come back when NorroTia exits.
    /// </summary>
    private static void SetDesktopIconsVisible(bool? visible)
    {
        var view = NativeMethods.FindWindowExW(NativeMethods.FindWindowW("Progman", null), 0, "SHELLDLL_DefView", null);
        for (nint worker = 0; view == 0 && (worker = NativeMethods.FindWindowExW(0, worker, "WorkerW", null)) != 0;)
            view = NativeMethods.FindWindowExW(worker, 0, "SHELLDLL_DefView", null);
        var icons = view == 0 ? 0 : NativeMethods.FindWindowExW(view, 0, "SysListView32", null);
        if (icons == 0) return;
        var show = visible ?? !NativeMethods.IsWindowVisible(icons);
        DockNativeMethods.ShowWindowAsync(icons, show ? DockNativeMethods.ShowNoActivate : DockNativeMethods.ShowHide);
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => { _fullScreen?.RefreshNow(); OnMultiScreenDisplayChanged(); });

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        DockCompositionBackdrop.MarkSessionEnding();
        Stop();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Stop();
        base.OnExit(e);
    }

    /// <summary>Runs once, on exit or at session end: services first, then the last save.</summary>
    private void Stop()
    {
        if (_stopped) return;
        _stopped = true;
        StopNotifyIcon();
        StopMultiScreen();
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        AccessibilityThemeManager.HighContrastChanged -= OnHighContrastChanged;
        _hotkeys?.Dispose();
        StopTopBar();
        _doubleClick?.Dispose();
        _desktopSurface?.Dispose();
        _fullScreen?.Dispose();
        StopFileBoxes();
        StopTaskbarModes();
        StopWidgets();
        StopDock();
        if (_state.CleanDesktopEnabled)
            SetDesktopIconsVisible(true);
        SaveNow();
        _gate?.Dispose();
    }
}
