using System.IO;
using System.Text.Json;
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
    private static readonly string TaskbarCheckpointPath = Path.Combine(DataDirectory, "taskbar-checkpoint.json");

    private TaskbarFullHideController? _taskbarFullHide;
    private TaskbarCornerStrips? _taskbarCornerStrips;
    private bool _taskbarEdgeBlocked;
    private bool? _originalAutoHide;
    private bool? _originalSystemTransparency;
    private bool _autoHideChanged;
    private bool _accentChanged;

    /// <summary>Applies <see cref="AppState.Taskbar"/>; the settings window calls it after a change.</summary>
    internal void ApplyTaskbarState()
    {
        var taskbar = _state.Taskbar;
        var ops = TaskbarPlatformOps.Live;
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
            ops.SetAutoHide(_autoHideChanged || _originalAutoHide.Value);
        }
        if (taskbar.Mode == TaskbarMode.Transparent || _accentChanged)
        {
            _accentChanged = taskbar.Mode == TaskbarMode.Transparent;
            // The accent shows through only with Windows' transparency effects on; an original
            // "off" is put back when the mode ends (TaskbarRestorePlan.ResetSystemTransparency).
            if (_originalSystemTransparency == false && !ops.TryWriteSystemTransparency(_accentChanged))
                StartupLog.Write("系统透明效果设置失败");
            if (!ops.TrySetAccent(ops.FindTaskbars(), _accentChanged ? AccentTransparentGradient : AccentDisabled, out var error))
                StartupLog.Write("任务栏透明设置失败：" + error);
        }
        ApplyTaskbarCornerStrips();
        _ = ApplyTaskbarFullHideAsync();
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
        _taskbarCornerStrips ??= new TaskbarCornerStrips();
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
            _taskbarFullHide.Failed += message => StartupLog.Write("任务栏完全隐藏失败：" + message);
            _taskbarFullHide.Restored += () => StartupLog.Write("任务栏已还原");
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
            StartupLog.Write("任务栏完全隐藏未能开始");
    }

    /// <summary>At exit: the full hide restores through its own journal, then the mode is undone.</summary>
    private void StopTaskbarModes()
    {
        ShellSurfaceService.PrepareTaskbar = null;
        ShellSurfaceService.PrepareHiddenTaskbarInput = null;
        _taskbarFullHide?.Dispose();
        _taskbarCornerStrips?.Dispose();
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
