using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Win32;
using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.Core.Models;
using NorroTia.Core.Taskbar;

namespace NorroTia.App;

/// <summary>
/// The saved taskbar mode: transparent or auto-hidden through the live taskbar, or fully hidden
/// while the top bar and the dock stand in for it. Whatever was changed is put back at exit.
/// </summary>
public partial class App
{
    private const int AccentDisabled = 0;
    private const int AccentTransparentGradient = 2;
    // Read when used: a static field here would be set before App.xaml.cs sets DataDirectory.
    private static string TaskbarCheckpointPath => Path.Combine(DataDirectory, "taskbar-checkpoint.json");
    private static readonly TimeSpan TaskbarCheckInterval = TimeSpan.FromSeconds(30);

    private TaskbarFullHideController? _taskbarFullHide;
    private TaskbarCornerStrips? _taskbarCornerStrips;
    private TaskbarPassiveFocus? _taskbarPassiveFocus;
    private bool _taskbarEdgeBlocked;
    private bool? _originalAutoHide;
    private bool? _originalSystemTransparency;
    private bool _autoHideChanged;
    private bool _accentChanged;
    private readonly TaskbarFailureBreaker _taskbarBreaker = new();
    private TaskbarMode _activeTaskbarMode;
    private string? _activeTaskbarProblem;
    private DispatcherTimer? _taskbarCheckTimer;
    private int _taskbarMonitorCount;

    /// <summary>Applies <see cref="AppState.Taskbar"/>; the settings window calls it after a change.</summary>
    internal void ApplyTaskbarState()
    {
        if (_taskbarCheckTimer is null) StartTaskbarChecks();
        ApplyTaskbarMode(TaskbarPlatformOps.Live);
        // Plain auto-hide hands the focus back to the desktop after the last minimize; a full
        // hide releases it on its own.
        if (_autoHideChanged)
        {
            _taskbarPassiveFocus ??= new TaskbarPassiveFocus(
                () => _autoHideChanged && _taskbarFullHide is not { IsActive: true },
                () => ReadDockAttentionProcessIds().Count > 0);
        }
        else
        {
            _taskbarPassiveFocus?.Dispose();
            _taskbarPassiveFocus = null;
        }
        ApplyTaskbarCornerStrips();
        _ = ApplyTaskbarFullHideAsync();
    }

    /// <summary>
    /// Auto-hide, the accent and the system transparency for the saved mode. What went wrong stays
    /// as the active problem for the next check; the breaker counts failures in a row.
    /// </summary>
    private void ApplyTaskbarMode(TaskbarPlatformOps ops)
    {
        var taskbar = _state.Taskbar;
        string? problem = null;
        // A checkpoint left by an unclean exit is undone first, so the originals read next are not
        // NorroTia's own changes.
        if (_originalAutoHide is null) RestoreTaskbarCheckpoint(ops);
        // Read at the first apply, before a running full hide adds its own auto-hide flag.
        _originalAutoHide ??= ops.GetAutoHide();
        if (taskbar.Mode == TaskbarMode.Transparent) _originalSystemTransparency ??= ops.IsSystemTransparencyEnabled();
        if (taskbar.Mode != TaskbarMode.Native || _autoHideChanged || _accentChanged)
            WriteTaskbarCheckpoint(taskbar.Mode == TaskbarMode.Transparent, taskbar.Mode == TaskbarMode.AutoHide);
        if (taskbar.Mode == TaskbarMode.AutoHide || _autoHideChanged)
        {
            _autoHideChanged = taskbar.Mode == TaskbarMode.AutoHide;
            if (!ops.SetAutoHide(_autoHideChanged || _originalAutoHide.Value))
                problem = "任务栏自动隐藏设置失败";
        }
        if (taskbar.Mode == TaskbarMode.Transparent || _accentChanged)
        {
            _accentChanged = taskbar.Mode == TaskbarMode.Transparent;
            // The accent shows through only with Windows' transparency effects on; an original
            // "off" is put back when the mode ends (TaskbarRestorePlan.ResetSystemTransparency).
            if (_originalSystemTransparency == false && !ops.TryWriteSystemTransparency(_accentChanged))
                StartupLog.Write(problem = "系统透明效果设置失败");
            if (!ops.TrySetAccent(ops.FindTaskbars(), _accentChanged ? AccentTransparentGradient : AccentDisabled, out var error))
                StartupLog.Write(problem = "任务栏透明设置失败：" + error);
        }
        _activeTaskbarMode = taskbar.Mode;
        _activeTaskbarProblem = problem;
        if (problem is null)
            _taskbarBreaker.RecordSuccess();
        else if (_taskbarBreaker.RecordFailure())
            StartupLog.Write("任务栏模式连续失败，不再自动重试：" + problem);
    }

    /// <summary>
    /// The applied mode is checked again when Explorer restarts, when a display is added and on a
    /// slow timer, and applied once more as <see cref="TaskbarCornerRules.NeedsModeReapply"/> says,
    /// until the breaker trips.
    /// </summary>
    private void StartTaskbarChecks()
    {
        _taskbarMonitorCount = MonitorCatalog.GetAll().Count;
        _taskbarCheckTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TaskbarCheckInterval };
        _taskbarCheckTimer.Tick += (_, _) => CheckTaskbarMode();
        _taskbarCheckTimer.Start();
        SystemEvents.DisplaySettingsChanged += OnTaskbarDisplaysChanged;
    }

    private void OnTaskbarDisplaysChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        var count = MonitorCatalog.GetAll().Count;
        // A new display brings a taskbar that has none of the mode yet.
        if (count > _taskbarMonitorCount) CheckTaskbarMode("新增了显示器");
        _taskbarMonitorCount = count;
    });

    /// <summary>The problem is the trigger's, else the last apply's, else auto-hide found off again.</summary>
    private void CheckTaskbarMode(string? problem = null)
    {
        if (_stopped || _taskbarBreaker.IsTripped) return;
        var ops = TaskbarPlatformOps.Live;
        problem ??= _activeTaskbarProblem ?? (_autoHideChanged && !ops.GetAutoHide() ? "任务栏自动隐藏被关闭" : null);
        if (TaskbarCornerRules.NeedsModeReapply(_activeTaskbarMode, _state.Taskbar.Mode, problem))
            ApplyTaskbarMode(ops);
    }

    /// <summary>
    /// Written before auto-hide, the accent or the system transparency setting changes: the
    /// originals and what is applied, so a start after an unclean exit can undo it.
    /// </summary>
    private void WriteTaskbarCheckpoint(bool transparencyApplied, bool autoHideApplied)
    {
        var checkpoint = new TaskbarCheckpoint(transparencyApplied, autoHideApplied, _originalAutoHide!.Value, _originalSystemTransparency);
        try
        {
            File.WriteAllText(TaskbarCheckpointPath, JsonSerializer.Serialize(checkpoint));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupLog.Write("任务栏检查点写入失败：" + ex.Message);
        }
    }

    /// <summary>A checkpoint still on disk at start was left by an unclean exit: its plan is undone.</summary>
    private static void RestoreTaskbarCheckpoint(TaskbarPlatformOps ops)
    {
        try
        {
            if (!File.Exists(TaskbarCheckpointPath)) return;
            if (JsonSerializer.Deserialize<TaskbarCheckpoint>(File.ReadAllText(TaskbarCheckpointPath)) is { } checkpoint)
            {
                var plan = TaskbarRecovery.Plan(checkpoint, ops.GetAutoHide());
                if (plan.ResetTransparency) ops.TrySetAccent(ops.FindTaskbars(), AccentDisabled, out _);
                if (plan.SetAutoHide is { } autoHide) ops.SetAutoHide(autoHide);
                if (plan.ResetSystemTransparency) ops.TryWriteSystemTransparency(false);
                StartupLog.Write("已还原上次未正常退出时的任务栏设置");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            StartupLog.Write("任务栏检查点无法读取：" + ex.Message);
        }
        DeleteTaskbarCheckpoint();
    }

    private static void DeleteTaskbarCheckpoint()
    {
        try
        {
            File.Delete(TaskbarCheckpointPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StartupLog.Write("任务栏检查点删除失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Corner reveal covers the edge while the taskbar is auto-hidden here or fully hidden (the
    /// full hide's edge blocking), as <see cref="TaskbarState.EdgeRevealMode"/> asks.
    /// </summary>
    private void ApplyTaskbarCornerStrips()
    {
        var taskbar = _state.Taskbar;
        var active = taskbar.RevealOnlyAtCorners && !_stopped && (_autoHideChanged || _taskbarEdgeBlocked);
        if (!active && _taskbarCornerStrips is null) return;
        _taskbarCornerStrips ??= new TaskbarCornerStrips(monitor => _fullScreen?.IsGameLikeFullScreenOnMonitor(monitor) == true);
        _taskbarCornerStrips.Apply(active, taskbar.EdgeRevealMode);
    }

    private async Task ApplyTaskbarFullHideAsync()
    {
        // A full hide that may no longer run (the top bar was turned off) puts the taskbar back too.
        var reason = _state.Taskbar.FullHide ? TaskbarFullHideUnavailableReason() : null;
        if (!_state.Taskbar.FullHide || reason is not null)
        {
            if (reason is not null) StartupLog.Write("任务栏完全隐藏未开启：" + reason);
            if (_taskbarFullHide is { } running) await running.StopAsync();
            return;
        }
        if (_taskbarFullHide is null)
        {
            _taskbarFullHide = new TaskbarFullHideController();
            _taskbarFullHide.Failed += message =>
            {
                StartupLog.Write("任务栏完全隐藏失败：" + message);
                ShowNotifyBalloon("任务栏完全隐藏失败", message);
            };
            _taskbarFullHide.Restored += () =>
            {
                StartupLog.Write("任务栏已还原");
                ShowNotifyBalloon("任务栏已还原", "Windows 任务栏已恢复显示。");
            };
            _taskbarFullHide.EdgeBlockingChanged += blocked =>
            {
                if (_taskbarEdgeBlocked == blocked) return;
                _taskbarEdgeBlocked = blocked;
                ApplyTaskbarCornerStrips();
            };
            ShellSurfaceService.PrepareTaskbar = _taskbarFullHide.RevealAsync;
            ShellSurfaceService.PrepareHiddenTaskbarInput = _taskbarFullHide.PrepareHiddenInputAsync;
        }
        // A hide already running stays as it is: a restart would show the taskbar for a moment.
        if (_taskbarFullHide.IsActive) return;
        if (!await _taskbarFullHide.StartAsync(() => _state.Taskbar.FullHide && !_stopped))
        {
            StartupLog.Write("任务栏完全隐藏未能开始");
            // A false check leaves the hide running (StartAsync never undoes it): the stop does.
            await _taskbarFullHide.StopAsync();
        }
    }

    /// <summary>At exit: the full hide restores through its own journal, then the mode is undone.</summary>
    private void StopTaskbarModes()
    {
        ShellSurfaceService.PrepareTaskbar = null;
        ShellSurfaceService.PrepareHiddenTaskbarInput = null;
        _taskbarCheckTimer?.Stop();
        SystemEvents.DisplaySettingsChanged -= OnTaskbarDisplaysChanged;
        _taskbarFullHide?.Dispose();
        _taskbarCornerStrips?.Dispose();
        _taskbarPassiveFocus?.Dispose();
        var ops = TaskbarPlatformOps.Live;
        if (_autoHideChanged && _originalAutoHide is { } autoHide) ops.SetAutoHide(autoHide);
        if (_accentChanged)
        {
            ops.TrySetAccent(ops.FindTaskbars(), AccentDisabled, out _);
            if (_originalSystemTransparency == false) ops.TryWriteSystemTransparency(false);
        }
        DeleteTaskbarCheckpoint();
    }
}
