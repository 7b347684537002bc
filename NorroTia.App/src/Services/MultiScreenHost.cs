using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Windows;
using NorroTia.Core.Dock;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App.Services;

/// <summary>
/// 在主 DeskCapsuleService 之外，按物理显示器维护一组“副屏理论桌面”窗口集合。
/// 主屏仍由 App.xaml.cs 维护，副屏由本类负责创建、同步、切换方案、退出时落盘。
/// </summary>
/// <remarks>
/// 初始化：<see cref="SyncConnectedScreens"/> 在启动及每次 DisplaySettingsChanged 后调用。
/// 状态落盘：<see cref="TryCaptureSecondaryWindow"/> 回写窗口位置到 <see cref="ScreenProfileState"/>。
/// 退出：<see cref="Dispose()"/> 会先捕获再销毁所有副屏窗口。
/// </remarks>
internal sealed class MultiScreenHost : IDisposable
{
    /// <summary>
    /// The shared application state. Profiles, widget lists and root-desktop settings are read from
    /// it and changed in place, and saving is left to the callbacks.
    /// </summary>
    private readonly AppState _state;
    /// <summary>
    /// The caller's window lists, held by reference rather than copied. Code in this class only
    /// removes entries from them, and only when it closes a window itself.
    /// </summary>
    private readonly List<WidgetWindowBase> _windows;
    private readonly List<WidgetWindowBase> _windowsHiddenFromTray;
    private readonly MultiScreenCoordinatorCallbacks _callbacks;
    private readonly Dictionary<WidgetWindowBase, WindowScreenTag> _secondaryWindows = new();
    /// <summary>
    /// The monitor list last passed to SyncConnectedScreens or MoveWindowToScreen. It includes the
    /// root monitor and monitors without a persistent identity, so lookups filter on
    /// IsPersistentIdentity themselves. Dispose empties it.
    /// </summary>
    private IReadOnlyList<ResolvedMonitor> _connectedMonitors = Array.Empty<ResolvedMonitor>();
    /// <summary>
    /// Set once by Dispose. After that, SyncConnectedScreens, TryShowSecondaryWindow and
    /// ReconcileWindowScreenAfterMove return at once, and a second Dispose does nothing.
    /// </summary>
    private bool _disposed;

    internal MultiScreenHost(
        AppState state,
        List<WidgetWindowBase> windows,
        List<WidgetWindowBase> windowsHiddenFromTray,
        MultiScreenCoordinatorCallbacks callbacks)
    {
        _state = state;
        _windows = windows;
        _windowsHiddenFromTray = windowsHiddenFromTray;
        _callbacks = callbacks;
    }

    internal int SecondaryWindowCount => _secondaryWindows.Count;

    /// <summary>当前已连接的显示器列表。</summary>
    internal IReadOnlyList<ResolvedMonitor> ConnectedMonitors => _connectedMonitors;

    internal bool IsSecondaryWindow(WidgetWindowBase window) => _secondaryWindows.ContainsKey(window);

    /// <summary>
    /// Null covers both an untracked window and a window on the root desktop, so callers can treat
    /// null as "not on a secondary screen".
    /// </summary>
    internal string? TryGetScreenKey(WidgetWindowBase window)
        => _secondaryWindows.TryGetValue(window, out var tag) ? tag.ScreenKey : null;

    internal DesktopExperienceState? TryGetExperienceForWindow(WidgetWindowBase window)
    {
        // An untracked window has no profile to resolve. A tracked window's experience is looked
        // up through the key stored in its tag, not through its current position.
        if (!_secondaryWindows.TryGetValue(window, out var tag))
        {
            return null;
        }

        return ScreenProfileAccessor.GetExperience(_state, tag.ScreenKey);
    }

    internal IReadOnlyList<WidgetWindowBase> GetWindowsForSecondaryScreen(string screenKey)
    {
        // The key is normalized before any comparison, so a key that fails to normalize returns an
        // empty array rather than matching windows by accident.
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return Array.Empty<WidgetWindowBase>();
        }

        // ToArray takes a snapshot, so a caller can close the returned windows, which removes them
        // from the dictionary, without breaking the enumeration.
        return _secondaryWindows
            .Where(pair => string.Equals(pair.Value.ScreenKey, normalized, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToArray();
    }

    /// <summary>
    /// 根据当前已连接的显示器刷新副屏窗口集合（创建缺失屏幕、移除已断开屏幕）。
    /// </summary>
    internal void SyncConnectedScreens(IReadOnlyList<ResolvedMonitor> connectedMonitors)
    {
        // After Dispose every window is already closed, and rebuilding here would create windows
        // that nothing would ever clean up.
        if (_disposed)
        {
            return;
        }

        // Stored first, so that FindConnectedMonitor, FindRootMonitor and CurrentLayoutKey, when
        // called further down, all see the new monitor set.
        _connectedMonitors = connectedMonitors;
        // Only monitors with a persistent identity that are not the root become secondary screens.
        // They are keyed by MonitorKey, so two connected monitors reporting the same MonitorKey
        // would make ToDictionary throw an ArgumentException.
        var secondaryByKey = connectedMonitors
            .Where(m => m.IsPersistentIdentity && GetScreenKeyForMonitor(m) != null)
            .ToDictionary(m => m.MonitorKey, StringComparer.Ordinal);

        // 先移除已不存在屏幕的窗口，避免重复销毁触发兄弟窗口清理逻辑。
        foreach (var window in _secondaryWindows.Keys
                     .Where(window => !secondaryByKey.ContainsKey(_secondaryWindows[window].ScreenKey))
                     .ToList())
        {
            CaptureSecondaryWindow(window, capturePlacement: false);
            DestroySecondaryWindow(window);
        }

        // With no secondary monitor left there is nothing to build. The removal above has already
        // closed every tracked window whose screen is missing.
        if (secondaryByKey.Count == 0)
        {
            return;
        }

        // With multi-screen off, no window is created or resynced. Windows already open for
        // screens that are still connected are left as they are.
        if (!ScreenProfileAccessor.IsMultiScreenEnabled(_state))
        {
            return;
        }

        // Every identity field of each secondary monitor is passed to reconciliation, so stored
        // profiles can be matched against the current hardware. A positive result schedules a
        // save.
        var connectedCandidates = secondaryByKey.Values
            .Select(m => new MonitorIdentityCandidate(
                m.MonitorKey,
                m.HardwareId,
                m.DeviceName,
                m.FriendlyName,
                m.DisplayLabel,
                m.LegacyDeviceKey))
            .ToList();
        if (ScreenProfileAccessor.ReconcileConnectedProfileKeys(_state, connectedCandidates) > 0)
        {
            _callbacks.ScheduleSave();
        }

        // One layout key, built from every connected monitor including the root, is shared by all
        // screens in this pass. Remembered bounds are therefore looked up for the same arrangement
        // on every screen.
        var layout = CurrentLayoutKey(connectedMonitors);
        _callbacks.RunSuppressingExperienceChanges(() =>
        {
            // The deferral scope covers the whole loop and is disposed when the lambda returns,
            // which is after all screens are synced and while experience-change notifications are
            // still suppressed.
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            foreach (var monitor in secondaryByKey.Values)
            {
                // Only monitors that already have a stored profile get windows here. A secondary
                // monitor with no profile stays empty until something calls EnsureScreenProfile
                // for it.
                if (_state.MultiScreen != null && _state.MultiScreen.Screens.TryGetValue(monitor.MonitorKey, out var profile))
                {
                    profile.LastKnownDeviceName = monitor.DeviceName;
                    profile.DisplayLabel = monitor.DisplayLabel;
                    // The model id is taken from HardwareId first, then from MonitorKey, and
                    // otherwise the stored value is kept. The friendly name is likewise kept when
                    // normalization yields null, so a monitor that reports less detail does not
                    // erase earlier data.
                    profile.HardwareModelId = MultiScreenRules.ExtractHardwareModelId(monitor.HardwareId)
                        ?? MultiScreenRules.ExtractHardwareModelId(monitor.MonitorKey)
                        ?? profile.HardwareModelId;
                    profile.FriendlyName = MultiScreenRules.NormalizeFriendlyName(monitor.FriendlyName) ?? profile.FriendlyName;
                    // Experience and quick places are normalized before SyncProfileWindows reads
                    // them, so windows are built from values that have already been through the
                    // rules.
                    DesktopExperienceRules.Normalize(profile.Experience);
                    profile.QuickPlaces = QuickPlaceRules.Normalize(profile.QuickPlaces);
                    SyncProfileWindows(profile, monitor, layout);
                }
            }
        });

        // Called after windows were created or destroyed, because the sampling mode depends on
        // what is now on screen.
        _callbacks.UpdateSamplingMode();
    }

    /// <summary>
    /// 将一套方案（是否各组件显示）应用到指定显示器。
    /// </summary>
    internal void ApplyExperienceForScreen(string screenKey, DesktopExperienceState experience, bool saveImmediate)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return;
        }

        // Shown first because the sync below only shows windows while the desktop is visible. On a
        // hidden desktop the new scheme would otherwise produce windows that stay hidden.
        if (_callbacks.IsDesktopHidden())
        {
            _callbacks.EnsureDesktopVisible();
        }

        // Everything below, including the save, runs inside the suppression wrapper.
        _callbacks.RunSuppressingExperienceChanges(() =>
        {
        // The incoming experience is normalized in place, and that same instance becomes the
        // profile's experience, so the caller's object and the profile share it from here on.
        DesktopExperienceRules.Normalize(experience);
        var monitor = FindConnectedMonitor(normalized);
        // The profile is created or refreshed even when the monitor is disconnected. In that case
        // every identity argument is null and only state is changed.
        var profile = ScreenProfileAccessor.EnsureScreenProfile(
            _state,
            normalized,
            monitor?.DeviceName,
            monitor?.DisplayLabel,
            monitor?.HardwareId,
            monitor?.FriendlyName);
        profile.Experience = experience;

        var todoComponent = experience.GetComponent(DesktopComponentKind.Todo);
        if (todoComponent.IsVisible
            && ScreenProfileAccessor.GetTodosForScreen(_state, normalized).Count == 0)
        {
            var todo = TodoService.CreateDefaultWidget();
            todo.Title = WidgetTitleRules.NextTitle(
                todo.Title,
                _state.TodoWidgets.Select(item => item.Title));
            todo.ScreenKey = normalized;
            _callbacks.CopyTodoLookFromComponent(todo, todoComponent);
            todo.IsLocked = todoComponent.IsLocked;
            if (monitor != null)
            {
                var layout = CurrentLayoutKey(_connectedMonitors);
                var defaultBounds = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(
                    monitor.WorkingArea,
                    monitor.Dpi,
                    92,
                    92,
                    todoComponent.Placement.Width > 0 ? todoComponent.Placement.Width : 286,
                    todoComponent.Placement.Height > 0 ? todoComponent.Placement.Height : 336,
                    existingCountOnScreen: 0,
                    currentLayoutKey: layout);
                todo.Placement = defaultBounds.Placement;
                todoComponent.Placement = ScreenProfileAccessor.ClonePlacement(defaultBounds.Placement);
            }
            else
            {
                todo.Placement = ScreenProfileAccessor.ClonePlacement(todoComponent.Placement);
            }

            _state.TodoWidgets.Add(todo);
            // Stored as text in "D" format, the hyphenated 32-digit form.
            profile.PrimaryTodoId = todo.Id.ToString("D");
        }
        else
        {
            var parsedPrimaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, normalized);
            if (parsedPrimaryTodoId is { } primaryTodoId)
            {
                var primaryTodo = _state.TodoWidgets.FirstOrDefault(todo => todo.Id == primaryTodoId);
                if (primaryTodo != null)
                {
                    primaryTodo.Placement = ScreenProfileAccessor.ClonePlacement(todoComponent.Placement);
                }
            }
        }

        // Windows are only rebuilt while the monitor is connected. For a disconnected screen the
        // changes stay in state until a later SyncConnectedScreens.
        if (monitor != null)
        {
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            SyncProfileWindows(profile, monitor, CurrentLayoutKey(_connectedMonitors));
        }

        _callbacks.UpdateSamplingMode();

        // ApplyLayoutPresetForScreen and ResetPlacementForScreen pass false, and then save on
        // their own after positioning windows, so the later save includes those final bounds.
        if (saveImmediate)
        {
            _callbacks.SaveNow();
        }
        else
        {
            _callbacks.ScheduleSave();
        }
        });
    }

    /// <summary>
    /// 将预设布局应用到目标屏幕，并把该屏幕的映射位置套用到已显示的窗口，确保主/副屏互不干扰。
    /// </summary>
    internal void ApplyLayoutPresetForScreen(string screenKey, DesktopExperienceState experience)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return;
        }

        var monitor = FindConnectedMonitor(normalized);
        var profile = ScreenProfileAccessor.EnsureScreenProfile(
            _state,
            normalized,
            monitor?.DeviceName,
            monitor?.DisplayLabel,
            monitor?.HardwareId,
            monitor?.FriendlyName);
        // The incoming experience is normalized and stored as the profile's experience before the
        // preset is applied.
        DesktopExperienceRules.Normalize(experience);
        profile.Experience = experience;

        // 为该屏幕计算本预设的物理边界映射（独立于其他屏幕）。
        if (monitor != null)
        {
            var layout = CurrentLayoutKey(_connectedMonitors);
            var pixelMap = ScreenProfileAccessor.ApplyPresetToScreen(
                _state,
                normalized,
                experience.ActivePreset,
                monitor.WorkingArea,
                monitor.Dpi,
                layout);
            ApplyExperienceForScreen(normalized, profile.Experience, saveImmediate: false);
            ApplyPresetPixelMapToLiveWindows(normalized, monitor, pixelMap, layout);
            _callbacks.SaveNow();
        }
        else
        {
            // With the monitor disconnected, no pixel map can be computed, so only the experience
            // is stored and saved immediately.
            ApplyExperienceForScreen(normalized, profile.Experience, saveImmediate: true);
        }
    }

    internal void ApplyQuickPlacesForScreen(string screenKey, List<QuickPlaceState> items)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return;
        }

        var monitor = FindConnectedMonitor(normalized);
        var profile = ScreenProfileAccessor.EnsureScreenProfile(
            _state,
            normalized,
            monitor?.DeviceName,
            monitor?.DisplayLabel,
            monitor?.HardwareId,
            monitor?.FriendlyName);
        // The items are normalized before being stored. The live window is refreshed only while
        // the monitor is connected, and the save is scheduled rather than immediate.
        profile.QuickPlaces = QuickPlaceRules.Normalize(items);
        if (monitor != null)
        {
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            SyncQuickPlacesWindow(profile, monitor, CurrentLayoutKey(_connectedMonitors));
        }

        _callbacks.ScheduleSave();
    }

    internal string CopyPrimaryProfileToScreen(string targetScreenKey)
    {
        // Returns a user-facing status message in every case. An invalid key or a disconnected
        // monitor is refused before any state or window changes.
        var normalized = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        if (normalized == null)
        {
            return "请选择一个副屏";
        }

        var monitor = FindConnectedMonitor(normalized);
        if (monitor == null)
        {
            return "该显示器当前未连接，无法复制方案";
        }

        if (_callbacks.IsDesktopHidden())
        {
            _callbacks.EnsureDesktopVisible();
        }

        var layout = CurrentLayoutKey(_connectedMonitors);
        // The accessor returns both the copied profile and the pixel bounds for each component.
        // Windows are synced from the profile first, so the bounds can then be applied to windows
        // that are actually visible.
        var result = ScreenProfileAccessor.CopyPrimaryProfileToScreen(
            _state,
            normalized,
            monitor.WorkingArea,
            monitor.Dpi,
            monitor.DeviceName,
            monitor.DisplayLabel,
            layout);

        _callbacks.RunSuppressingExperienceChanges(() =>
        {
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            SyncProfileWindows(result.Profile, monitor, layout);
            ApplyPresetPixelMapToLiveWindows(normalized, monitor, result.ComponentPixelBounds, layout);
        });
        _callbacks.UpdateSamplingMode();
        _callbacks.SaveNow();

        return $"已将主屏桌面卡片方案复制到 {monitor.DisplayLabel}";
    }

    /// <summary>
    /// Returns null for an invalid key or a disconnected monitor. Otherwise it returns the new
    /// window, already tagged, shown and positioned. The ordinal is the number of widgets of that
    /// kind already on the screen and is passed to the bounds computation as existingCountOnScreen.
    /// </summary>
    internal WidgetWindowBase? AddWidgetOnScreen(string screenKey, NewWidgetKind kind)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return null;
        }

        var monitor = FindConnectedMonitor(normalized);
        if (monitor == null)
        {
            return null;
        }

        var profile = ScreenProfileAccessor.EnsureScreenProfile(
            _state,
            normalized,
            monitor.DeviceName,
            monitor.DisplayLabel,
            monitor.HardwareId,
            monitor.FriendlyName);
        var layout = CurrentLayoutKey(_connectedMonitors);

        WidgetWindowBase? createdWindow = null;
        _callbacks.RunSuppressingExperienceChanges(() =>
        {
        using var recovery = WindowScreenRecovery.DeferShowRecovery();
        switch (kind)
        {
            case NewWidgetKind.Todo:
            {
                var component = profile.Experience.GetComponent(DesktopComponentKind.Todo);
                component.IsVisible = true;
                var ordinal = ScreenProfileAccessor.GetTodosForScreen(_state, normalized).Count;
                var todo = TodoService.CreateDefaultWidget();
                todo.Title = WidgetTitleRules.NextTitle(
                    todo.Title,
                    _state.TodoWidgets.Select(item => item.Title));
                todo.ScreenKey = normalized;
                _callbacks.CopyTodoLookFromComponent(todo, component);
                var bounds = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(
                    monitor.WorkingArea,
                    monitor.Dpi,
                    92,
                    92,
                    286,
                    336,
                    ordinal,
                    layout);
                todo.Placement = bounds.Placement;
                var becomesPrimaryTodo = ordinal == 0 || profile.ParsedPrimaryTodoId == null;
                if (becomesPrimaryTodo)
                {
                    todo.IsLocked = component.IsLocked;
                    profile.PrimaryTodoId = todo.Id.ToString("D");
                }

                _state.TodoWidgets.Add(todo);
                var todoWindow = _callbacks.CreateTodoWindow(todo, becomesPrimaryTodo ? component : null);
                // The window is tagged before Show so that it counts as secondary from its first
                // event. ApplyPhysicalBounds runs after Show because it reads the native window
                // handle and returns false while that handle is still zero.
                _secondaryWindows[todoWindow] = new WindowScreenTag(normalized);
                todoWindow.Show();
                ApplyPhysicalBounds(todoWindow, bounds.PixelBounds, monitor.Dpi, todo.Placement, layout, monitor.WorkingArea);
                if (becomesPrimaryTodo)
                {
                    component.Placement = ScreenProfileAccessor.ClonePlacement(todo.Placement);
                }

                createdWindow = todoWindow;
                break;
            }
            case NewWidgetKind.Note:
            {
                var ordinal = ScreenProfileAccessor.GetNotesForScreen(_state, normalized).Count;
                var note = NoteService.CreateDefaultWidget();
                note.Title = WidgetTitleRules.NextTitle(
                    note.Title,
                    _state.NoteWidgets.Select(item => item.Title));
                note.ScreenKey = normalized;
                // Notes take the shared look, and their body text color is set from the resulting
                // appearance text color.
                _callbacks.UseSharedLook(note.Appearance);
                note.BodyTypography.Color = note.Appearance.TextColor;
                var bounds = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(
                    monitor.WorkingArea,
                    monitor.Dpi,
                    232,
                    148,
                    306,
                    266,
                    ordinal,
                    layout);
                note.Placement = bounds.Placement;
                _state.NoteWidgets.Add(note);
                var noteWindow = _callbacks.CreateNoteWindow(note);
                _secondaryWindows[noteWindow] = new WindowScreenTag(normalized);
                noteWindow.Show();
                ApplyPhysicalBounds(noteWindow, bounds.PixelBounds, monitor.Dpi, note.Placement, layout, monitor.WorkingArea);
                createdWindow = noteWindow;
                break;
            }
            case NewWidgetKind.FileBox:
            {
                var ordinal = ScreenProfileAccessor.GetFileBoxesForScreen(_state, normalized).Count;
                // A file box is created as a single-tab state already bound to this screen. The
                // window is built from a one-element list, and the new box goes at 432 by 92 DIP
                // with a size of 366 by 306.
                var box = new FileBoxState { ScreenKey = normalized };
                box.Title = WidgetTitleRules.NextTitle(
                    box.Title,
                    _state.FileBoxes.Select(item => item.Title));
                _callbacks.UseSharedLook(box.Appearance);
                var bounds = ScreenProfileAccessor.ComputeNewWidgetBoundsForMonitor(
                    monitor.WorkingArea,
                    monitor.Dpi,
                    432,
                    92,
                    366,
                    306,
                    ordinal,
                    layout);
                box.Placement = bounds.Placement;
                _state.FileBoxes.Add(box);
                var fileBoxWindow = _callbacks.CreateFileBoxWindow([box]);
                _secondaryWindows[fileBoxWindow] = new WindowScreenTag(normalized);
                fileBoxWindow.Show();
                ApplyPhysicalBounds(fileBoxWindow, bounds.PixelBounds, monitor.Dpi, box.Placement, layout, monitor.WorkingArea);
                createdWindow = fileBoxWindow;
                break;
            }
        }
        });

        // The save is scheduled even when the kind matched no case and no window was created.
        _callbacks.ScheduleSave();
        return createdWindow;
    }

    internal bool ResetPlacementForScreen(string screenKey, WidgetWindowBase? window, DesktopComponentKind? kind)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return false;
        }

        var monitor = FindConnectedMonitor(normalized);
        if (monitor == null)
        {
            return false;
        }

        // Only device name and label are passed here, unlike the other calls that also pass
        // hardware id and friendly name.
        var profile = ScreenProfileAccessor.EnsureScreenProfile(_state, normalized, monitor.DeviceName, monitor.DisplayLabel);
        var layout = CurrentLayoutKey(_connectedMonitors);
        // With a built-in kind, the preset's automatic bounds for this monitor are used. The IME
        // component's visibility is passed to that computation. If the preset has no entry for the
        // kind, this branch falls through to the per-window reset below.
        if (kind is { } builtInKind)
        {
            var automaticBounds = ScreenProfileAccessor.ComputePresetPlacementsForMonitor(
                profile.Experience.ActivePreset,
                monitor.WorkingArea,
                monitor.Dpi,
                layout,
                profile.Experience.GetComponent(DesktopComponentKind.Ime).IsVisible);
            if (automaticBounds.TryGetValue(builtInKind, out var bounds))
            {
                profile.Experience.GetComponent(builtInKind).Placement = bounds.Placement;
                if (builtInKind == DesktopComponentKind.Todo)
                {
                    var primaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, normalized);
                    if (primaryTodoId is { } id)
                    {
                        var primaryTodo = _state.TodoWidgets.FirstOrDefault(item => item.Id == id);
                        if (primaryTodo != null)
                        {
                            primaryTodo.Placement = ScreenProfileAccessor.ClonePlacement(bounds.Placement);
                        }
                    }
                }

                // Resyncing first ensures the component window exists. It is then moved only if it
                // is visible, and the final bounds are saved immediately.
                ApplyExperienceForScreen(normalized, profile.Experience, saveImmediate: false);
                var liveWindow = FindLiveComponentWindow(normalized, builtInKind);
                if (liveWindow != null && liveWindow.IsVisible)
                {
                    ApplyPhysicalBounds(
                        liveWindow,
                        bounds.PixelBounds,
                        monitor.Dpi,
                        profile.Experience.GetComponent(builtInKind).Placement,
                        layout,
                        monitor.WorkingArea);
                }

                _callbacks.SaveNow();
                return true;
            }
        }

        // The window type chooses which placement to reset and its default local offset and size.
        // The values match those AddWidgetOnScreen uses for new widgets. Any other type, and a
        // null window, return false.
        var (placement, localLeft, localTop, defaultWidth, defaultHeight) = window switch
        {
            NoteWidgetWindow note => (note.State.Placement, 232d, 148d, 306d, 266d),
            FileBoxWindow fileBox => (fileBox.State.Placement, 432d, 92d, 366d, 306d),
            TodoWidgetWindow todo => (todo.State.Placement, 92d, 92d, 286d, 336d),
            _ => (null, 0d, 0d, 0d, 0d)
        };
        if (window == null || placement == null)
        {
            return false;
        }

        // Captured first so the placement holds the window's current size. A width or height of
        // zero or less falls back to the type's default before the 92, 232 or 432 DIP offset is
        // converted to physical pixels inside the working area.
        CaptureSecondaryWindow(window);
        var width = placement.Width > 0 ? placement.Width : defaultWidth;
        var height = placement.Height > 0 ? placement.Height : defaultHeight;
        var targetPx = ScreenProfileAccessor.LocalDipToPhysicalBounds(
            localLeft,
            localTop,
            width,
            height,
            monitor.WorkingArea,
            monitor.Dpi);
        ApplyPhysicalBounds(window, targetPx, monitor.Dpi, placement, layout, monitor.WorkingArea);
        if (window is FileBoxWindow resetFileBox)
        {
            // All tabs of a file box share one window, so the group's shared properties are
            // resynced after the active tab's placement changes.
            resetFileBox.SyncGroupSharedProperties();
        }

        _callbacks.SaveNow();
        return true;
    }

    /// <summary>
    /// Only removes the tag. The window stays open and is not captured.
    /// </summary>
    internal void UntrackSecondaryWindow(WidgetWindowBase window) => _secondaryWindows.Remove(window);

    /// <summary>
    /// The root monitor maps to null and every other monitor to its own MonitorKey. When
    /// MultiScreen is null the root key is null, so every monitor with a non-null key is treated as
    /// secondary.
    /// </summary>
    internal string? GetScreenKeyForMonitor(ResolvedMonitor monitor)
        => string.Equals(monitor.MonitorKey, _state.MultiScreen?.RootMonitorKey, StringComparison.Ordinal)
            ? null
            : monitor.MonitorKey;

    /// <summary>
    /// The first persistent monitor whose key equals the stored root key, or null when the root
    /// monitor is not connected.
    /// </summary>
    private ResolvedMonitor? FindRootMonitor() =>
        _connectedMonitors.FirstOrDefault(m => m.IsPersistentIdentity && GetScreenKeyForMonitor(m) == null);

    internal FileBoxWindow? ShowDetachedFileBoxOnScreen(string screenKey, FileBoxState box)
    {
        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            return null;
        }

        // The box is rebound to this screen and its window is created and tagged even when it
        // cannot be shown now. It is shown only if the monitor is connected, the box is not hidden
        // and the desktop is visible. Null is returned only for an invalid key.
        box.ScreenKey = normalized;
        var window = _callbacks.CreateFileBoxWindow([box]);
        _secondaryWindows[window] = new WindowScreenTag(normalized);

        var monitor = FindConnectedMonitor(normalized);
        if (monitor != null && !box.IsHidden && !_callbacks.IsDesktopHidden())
        {
            var layout = CurrentLayoutKey(_connectedMonitors);
            var target = ResolveTargetPixelBounds(box.Placement, monitor, layout);
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            window.Show();
            ApplyPhysicalBounds(window, target, monitor.Dpi, box.Placement, layout, monitor.WorkingArea);
        }

        return window;
    }

    /// <summary>
    /// 将卡片移到另一块显示器。null 表示主屏。
    /// </summary>
    internal MoveWidgetResult MoveWindowToScreen(
        WidgetWindowBase window,
        string? targetScreenKey,
        IReadOnlyList<ResolvedMonitor> allMonitors)
    {
        // Unclaimed-desktop file boxes are refused before any state changes.
        if (window is FileBoxWindow { IsUnclaimedDesktop: true })
        {
            return new MoveWidgetResult(false, "「未归类」保留在原桌面", window);
        }

        // The caller's fresh monitor list replaces the stored one, so later lookups and the layout
        // key reflect the current hardware.
        _connectedMonitors = allMonitors;
        var sourceScreenKey = TryGetScreenKey(window);
        var normalizedTarget = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        // A null key on both sides means root to root, which also counts as "already there".
        if (string.Equals(sourceScreenKey, normalizedTarget, StringComparison.Ordinal))
        {
            return new MoveWidgetResult(false, "该卡片已位于目标屏幕", window);
        }

        var targetMonitor = normalizedTarget == null
            ? FindRootMonitor()
            : FindConnectedMonitor(normalizedTarget);
        if (targetMonitor == null)
        {
            return new MoveWidgetResult(false, "目标屏幕当前未连接");
        }

        // The source monitor may be missing. The bounds math then gets a null working area and
        // falls back to 96 DPI for the source.
        var sourceMonitor = sourceScreenKey == null
            ? FindRootMonitor()
            : FindConnectedMonitor(sourceScreenKey);
        var sourcePx = TryReadWindowPixelBounds(window);
        var sourceWorkArea = sourceMonitor?.WorkingArea;
        var sourceDpi = sourceMonitor?.Dpi ?? 96u;
        var layout = CurrentLayoutKey(allMonitors);
        var targetWorkArea = targetMonitor.WorkingArea;
        // A profile is ensured only for a secondary target. The root desktop uses the global
        // DesktopExperience and needs no profile.
        if (normalizedTarget != null)
        {
            ScreenProfileAccessor.EnsureScreenProfile(
                _state,
                normalizedTarget,
                targetMonitor.DeviceName,
                targetMonitor.DisplayLabel,
                targetMonitor.HardwareId,
                targetMonitor.FriendlyName);
        }

        switch (window)
        {
            case TodoWidgetWindow todoWindow:
            {
                var todoTargetPx = ScreenProfileAccessor.MoveTodoToScreen(
                    _state,
                    todoWindow.State.Id,
                    normalizedTarget,
                    targetMonitor.WorkingArea,
                    targetMonitor.Dpi,
                    sourcePx,
                    sourceWorkArea,
                    sourceDpi,
                    layout);
                if (todoTargetPx is not { } todoTarget)
                {
                    return new MoveWidgetResult(false, "未能移动该待办卡片");
                }

                UpdateWindowScreenTag(todoWindow, normalizedTarget);
                _callbacks.RunSuppressingExperienceChanges(() =>
                {
                    using var recovery = WindowScreenRecovery.DeferShowRecovery();
                    if (!todoWindow.IsVisible)
                    {
                        todoWindow.Show();
                    }

                    ApplyPhysicalBounds(todoWindow, todoTarget, targetMonitor.Dpi, todoWindow.State.Placement, layout, targetWorkArea);
                });
                if (normalizedTarget != null
                    && ScreenProfileAccessor.GetPrimaryTodoId(_state, normalizedTarget) == todoWindow.State.Id)
                {
                    var destProfile = ScreenProfileAccessor.EnsureScreenProfile(_state, normalizedTarget);
                    destProfile.Experience.GetComponent(DesktopComponentKind.Todo).Placement =
                        ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                }
                else if (normalizedTarget == null
                         && ScreenProfileAccessor.GetPrimaryTodoId(_state, null) == todoWindow.State.Id)
                {
                    _state.DesktopExperience.GetComponent(DesktopComponentKind.Todo).Placement =
                        ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                }

                _callbacks.SaveNow();
                return new MoveWidgetResult(true, $"已将“{todoWindow.State.Title}”移至 {targetMonitor.DisplayLabel}", todoWindow);
            }
            case NoteWidgetWindow noteWindow:
            {
                var noteTargetPx = ScreenProfileAccessor.MoveNoteToScreen(
                    _state,
                    noteWindow.State.Id,
                    normalizedTarget,
                    targetMonitor.WorkingArea,
                    targetMonitor.Dpi,
                    sourcePx,
                    sourceWorkArea,
                    sourceDpi,
                    layout);
                if (noteTargetPx is not { } targetPx)
                {
                    return new MoveWidgetResult(false, "未能移动该便签");
                }

                UpdateWindowScreenTag(noteWindow, normalizedTarget);
                _callbacks.RunSuppressingExperienceChanges(() =>
                {
                    using var recovery = WindowScreenRecovery.DeferShowRecovery();
                    if (!noteWindow.State.IsHidden && !noteWindow.IsVisible)
                    {
                        noteWindow.Show();
                    }

                    if (noteWindow.IsVisible)
                    {
                        ApplyPhysicalBounds(
                            noteWindow,
                            targetPx,
                            targetMonitor.Dpi,
                            noteWindow.State.Placement,
                            layout,
                            targetWorkArea);
                    }
                });
                _callbacks.SaveNow();
                return new MoveWidgetResult(true, $"已将“{noteWindow.State.Title}”移至 {targetMonitor.DisplayLabel}", noteWindow);
            }
            case FileBoxWindow fileBoxWindow:
            {
                var fileBoxTargetPx = ScreenProfileAccessor.MoveFileBoxToScreen(
                    _state,
                    fileBoxWindow.State.Id,
                    normalizedTarget,
                    targetMonitor.WorkingArea,
                    targetMonitor.Dpi,
                    sourcePx,
                    sourceWorkArea,
                    sourceDpi,
                    layout);
                if (fileBoxTargetPx is not { } targetPx)
                {
                    return new MoveWidgetResult(false, "未能移动该文件收纳盒");
                }

                UpdateWindowScreenTag(fileBoxWindow, normalizedTarget);
                _callbacks.RunSuppressingExperienceChanges(() =>
                {
                    using var recovery = WindowScreenRecovery.DeferShowRecovery();
                    if (!fileBoxWindow.State.IsHidden && !fileBoxWindow.IsVisible)
                    {
                        fileBoxWindow.Show();
                    }

                    if (fileBoxWindow.IsVisible)
                    {
                        ApplyPhysicalBounds(
                            fileBoxWindow,
                            targetPx,
                            targetMonitor.Dpi,
                            fileBoxWindow.State.Placement,
                            layout,
                            targetWorkArea);
                    }

                    // Runs whether or not the window was shown, so every tab of the group takes
                    // the shared properties of the moved state.
                    fileBoxWindow.SyncGroupSharedProperties();
                });
                // Edge docking is reapplied after the move, because the box's position relative to
                // screen edges has changed.
                _callbacks.ApplyEdgeDock();
                _callbacks.SaveNow();
                return new MoveWidgetResult(true, $"已将“{fileBoxWindow.State.Title}”移至 {targetMonitor.DisplayLabel}", fileBoxWindow);
            }
            case InformationWidgetWindow infoWindow when infoWindow.ComponentKind is { } kind:
            {
                var destExperience = ScreenProfileAccessor.GetExperience(_state, normalizedTarget);
                var destComponent = destExperience.GetComponent(kind);
                // A built-in component exists at most once per desktop. If the destination already
                // shows this kind, the move is refused and nothing is changed.
                if (destComponent.IsVisible)
                {
                    return new MoveWidgetResult(false, $"{targetMonitor.DisplayLabel} 已开启“{DesktopExperienceRules.GetComponentName(kind)}”");
                }

                var sourceExperience = ScreenProfileAccessor.GetExperience(_state, sourceScreenKey);
                var sourceComponent = sourceExperience.GetComponent(kind);
                // Style and lock move with the card while visibility changes hands. The target
                // pixel bounds come from the source position and the source component's size. On
                // the root desktop the monitor-local placement is cleared.
                CopyComponentSettings(destComponent, sourceComponent);
                destComponent.IsVisible = true;
                sourceComponent.IsVisible = false;
                if (normalizedTarget is null)
                {
                    destComponent.Placement.MonitorLocal = null;
                }

                var targetPx = ScreenProfileAccessor.ComputeMovedWidgetPixelBounds(
                    sourcePx,
                    sourceWorkArea,
                    sourceDpi,
                    targetMonitor.WorkingArea,
                    targetMonitor.Dpi,
                    sourceComponent.Placement.Width,
                    sourceComponent.Placement.Height);
                if (normalizedTarget is null)
                {
                    // When the card returns to the root desktop, any other root window of the same
                    // kind is closed without capture, so only this window stays.
                    RetireOtherPrimaryComponentWindows(infoWindow, kind);
                }
                UpdateWindowScreenTag(infoWindow, normalizedTarget, kind);
                _callbacks.RunSuppressingExperienceChanges(() =>
                {
                    // The destination experience is applied before the window is shown, so it
                    // appears with the destination's settings.
                    infoWindow.ApplyDesktopExperience(destExperience);
                    using var recovery = WindowScreenRecovery.DeferShowRecovery();
                    if (!infoWindow.IsVisible)
                    {
                        infoWindow.Show();
                    }

                    ApplyPhysicalBounds(
                        infoWindow,
                        targetPx,
                        targetMonitor.Dpi,
                        destComponent.Placement,
                        layout,
                        targetWorkArea);
                });
                _callbacks.SaveNow();
                return new MoveWidgetResult(true, $"已将“{DesktopExperienceRules.GetComponentName(kind)}”移至 {targetMonitor.DisplayLabel}", infoWindow);
            }
            case QuickPlacesWindow quickPlacesWindow:
            {
                var currentExperience = ScreenProfileAccessor.GetExperience(_state, normalizedTarget);
                var destComponent = currentExperience.GetComponent(DesktopComponentKind.QuickPlaces);
                if (destComponent.IsVisible)
                {
                    return new MoveWidgetResult(false, $"{targetMonitor.DisplayLabel} 已开启“快捷入口”");
                }

                var sourceExperience = ScreenProfileAccessor.GetExperience(_state, sourceScreenKey);
                var sourceComponent = sourceExperience.GetComponent(DesktopComponentKind.QuickPlaces);
                CopyComponentSettings(destComponent, sourceComponent);
                destComponent.IsVisible = true;
                sourceComponent.IsVisible = false;
                if (normalizedTarget is null)
                {
                    destComponent.Placement.MonitorLocal = null;
                }
                var targetPx = ScreenProfileAccessor.ComputeMovedWidgetPixelBounds(
                    sourcePx,
                    sourceWorkArea,
                    sourceDpi,
                    targetMonitor.WorkingArea,
                    targetMonitor.Dpi,
                    sourceComponent.Placement.Width,
                    sourceComponent.Placement.Height);
                // The quick-place items move with the window. The returned list is then set on the
                // window before it is shown.
                var movedPlaces = ScreenProfileAccessor.MoveQuickPlacesToScreen(_state, sourceScreenKey, normalizedTarget);
                if (normalizedTarget is null)
                {
                    RetireOtherPrimaryComponentWindows(quickPlacesWindow, DesktopComponentKind.QuickPlaces);
                }
                UpdateWindowScreenTag(quickPlacesWindow, normalizedTarget, DesktopComponentKind.QuickPlaces);
                _callbacks.RunSuppressingExperienceChanges(() =>
                {
                    quickPlacesWindow.SetItems(movedPlaces);
                    quickPlacesWindow.ApplyComponent(destComponent);
                    using var recovery = WindowScreenRecovery.DeferShowRecovery();
                    if (!quickPlacesWindow.IsVisible)
                    {
                        quickPlacesWindow.Show();
                    }

                    ApplyPhysicalBounds(
                        quickPlacesWindow,
                        targetPx,
                        targetMonitor.Dpi,
                        destComponent.Placement,
                        layout,
                        targetWorkArea);
                });
                _callbacks.SaveNow();
                return new MoveWidgetResult(true, $"已将“快捷入口”移至 {targetMonitor.DisplayLabel}", quickPlacesWindow);
            }
            default:
                return new MoveWidgetResult(false, "当前卡片不支持跨屏移动");
        }
    }

    internal bool IsMonitorStillLive(string? screenKey)
    {
        // While the display layout is changing, no monitor is reported as live, whatever the key.
        if (WindowScreenRecovery.IsLayoutTransitioning())
        {
            return false;
        }

        var normalized = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalized == null)
        {
            // A null or invalid key means the root desktop, which is always treated as live.
            return true;
        }

        var monitor = FindConnectedMonitor(normalized);
        return monitor != null && MonitorIdentityResolver.IsDeviceConnected(monitor.DeviceName);
    }

    /// <summary>
    /// 窗口已经实际停在目标显示器之后，反向修正它所属的桌面/方案。
    /// </summary>
    internal bool ReconcileWindowScreenAfterMove(WidgetWindowBase window)
    {
        // Runs only while multi-screen is on, with two or more monitors, outside layout
        // transitions, and for a visible window with real bounds. With multi-screen off every
        // card stays on the root desktop. A window whose previous monitor is gone is left alone,
        // because it was moved by the system rather than by the user.
        if (window is FileBoxWindow { IsUnclaimedDesktop: true }
            || _disposed
            || !ScreenProfileAccessor.IsMultiScreenEnabled(_state)
            || !window.IsVisible
            || _connectedMonitors.Count < 2
            || WindowScreenRecovery.IsLayoutTransitioning()
            || !MonitorIdentityResolver.HasMultipleMonitors())
        {
            return false;
        }

        // A window whose previous screen is no longer live is left alone; see the comment above.
        var previousKey = TryGetScreenKey(window);
        if (previousKey != null && !IsMonitorStillLive(previousKey))
        {
            return false;
        }

        // The window's real native bounds decide where it landed. A window with no bounds or no
        // area is ignored.
        var bounds = TryReadWindowPixelBounds(window);
        if (bounds is not { } value || !value.HasArea)
        {
            return false;
        }

        // The landing monitor must be persistent, otherwise its key could not be stored. Landing
        // on the same screen changes nothing.
        var landingMonitor = MonitorIdentityResolver.FindByBounds(_connectedMonitors, value);
        if (landingMonitor == null || !landingMonitor.IsPersistentIdentity)
        {
            return false;
        }

        var landedKey = GetScreenKeyForMonitor(landingMonitor);
        if (string.Equals(previousKey, landedKey, StringComparison.Ordinal))
        {
            return false;
        }

        if (landedKey != null)
        {
            ScreenProfileAccessor.EnsureScreenProfile(
                _state,
                landedKey,
                landingMonitor.DeviceName,
                landingMonitor.DisplayLabel,
                landingMonitor.HardwareId,
                landingMonitor.FriendlyName);
        }

        var landingLayoutKey = CurrentLayoutKey(_connectedMonitors);

        // Remember the landing bounds for the current display layout and as the
        // arrangement local to the monitor the window moved onto.
        void UpdateMonitorLocalForLanding(WindowPlacement targetPlacement)
        {
            // Bounds are recorded twice: under the current layout key, and relative to the landing
            // monitor's working area.
            DisplayLayoutRules.Remember(targetPlacement, landingLayoutKey, value);
            ScreenProfileAccessor.RecordMonitorLocalPlacement(
                targetPlacement,
                value,
                landingMonitor.WorkingArea,
                landingMonitor.Dpi);
        }

        switch (window)
        {
            case TodoWidgetWindow todoWindow:
                ScreenProfileAccessor.ReconcileTodoOwnershipAfterMove(_state, todoWindow.State, previousKey, landedKey);
                UpdateMonitorLocalForLanding(todoWindow.State.Placement);
                if (landedKey != null
                    && ScreenProfileAccessor.GetPrimaryTodoId(_state, landedKey) == todoWindow.State.Id)
                {
                    var destProfile = ScreenProfileAccessor.EnsureScreenProfile(_state, landedKey);
                    destProfile.Experience.GetComponent(DesktopComponentKind.Todo).Placement =
                        ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                }
                else if (landedKey == null
                         && ScreenProfileAccessor.GetPrimaryTodoId(_state, null) == todoWindow.State.Id)
                {
                    _state.DesktopExperience.GetComponent(DesktopComponentKind.Todo).Placement =
                        ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                }

                UpdateWindowScreenTag(todoWindow, landedKey);
                _callbacks.RefreshSettingsUi();
                return true;
            case NoteWidgetWindow noteWindow:
                noteWindow.State.ScreenKey = landedKey;
                UpdateMonitorLocalForLanding(noteWindow.State.Placement);
                UpdateWindowScreenTag(noteWindow, landedKey);
                _callbacks.RefreshSettingsUi();
                return true;
            case FileBoxWindow fileBoxWindow:
                // Every tab of the box moves with it. Edge-dock side, offset and device are
                // cleared because they describe the previous position.
                foreach (var tab in fileBoxWindow.Tabs)
                {
                    tab.ScreenKey = landedKey;
                    tab.EdgeDockSide = null;
                    tab.EdgeDockOffsetDip = null;
                    tab.EdgeDockMonitorDeviceName = null;
                }

                UpdateMonitorLocalForLanding(fileBoxWindow.State.Placement);
                fileBoxWindow.SyncGroupSharedProperties();
                UpdateWindowScreenTag(fileBoxWindow, landedKey);
                _callbacks.ApplyEdgeDock();
                _callbacks.RefreshSettingsUi();
                return true;
            case InformationWidgetWindow infoWindow when infoWindow.ComponentKind is { } kind:
            {
                var landedExperience = ScreenProfileAccessor.GetExperience(_state, landedKey);
                var landedComponent = landedExperience.GetComponent(kind);
                // When the landed screen already shows this component, the drop is declined and
                // the window goes back through RestoreDeclinedBuiltInDrop; false reports that
                // nothing was reassigned.
                if (landedComponent.IsVisible)
                {
                    RestoreDeclinedBuiltInDrop(infoWindow, previousKey, kind, landingLayoutKey);
                    return false;
                }

                // As in MoveWindowToScreen, style and lock are copied and visibility changes
                // hands. The landing bounds go into the landed component, not into the previous
                // one.
                var previousComponent = ScreenProfileAccessor.GetExperience(_state, previousKey).GetComponent(kind);
                CopyComponentSettings(landedComponent, previousComponent);
                landedComponent.IsVisible = true;
                previousComponent.IsVisible = false;
                UpdateMonitorLocalForLanding(landedComponent.Placement);
                if (landedKey == null)
                {
                    RetireOtherPrimaryComponentWindows(infoWindow, kind);
                }

                UpdateWindowScreenTag(infoWindow, landedKey, kind);
                infoWindow.ApplyDesktopExperience(landedExperience);
                _callbacks.RefreshSettingsUi();
                return true;
            }
            case QuickPlacesWindow quickPlacesWindow:
            {
                var landedComponent = ScreenProfileAccessor.GetExperience(_state, landedKey)
                    .GetComponent(DesktopComponentKind.QuickPlaces);
                if (landedComponent.IsVisible)
                {
                    RestoreDeclinedBuiltInDrop(quickPlacesWindow, previousKey, DesktopComponentKind.QuickPlaces, landingLayoutKey);
                    return false;
                }

                var previousComponent = ScreenProfileAccessor.GetExperience(_state, previousKey)
                    .GetComponent(DesktopComponentKind.QuickPlaces);
                CopyComponentSettings(landedComponent, previousComponent);
                landedComponent.IsVisible = true;
                previousComponent.IsVisible = false;
                UpdateMonitorLocalForLanding(landedComponent.Placement);
                // The items are moved in state before the root-desktop duplicates are retired and
                // the window is given the moved list.
                var movedPlaces = ScreenProfileAccessor.MoveQuickPlacesToScreen(_state, previousKey, landedKey);
                if (landedKey == null)
                {
                    RetireOtherPrimaryComponentWindows(quickPlacesWindow, DesktopComponentKind.QuickPlaces);
                }

                UpdateWindowScreenTag(quickPlacesWindow, landedKey, DesktopComponentKind.QuickPlaces);
                quickPlacesWindow.SetItems(movedPlaces);
                quickPlacesWindow.ApplyComponent(landedComponent);
                _callbacks.RefreshSettingsUi();
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// A component can be declined at the destination after having been moved there.
    /// Restore its original captured/moved bounds so a declined drop leaves placement
    /// unchanged instead of abandoning the card at the last hover position.
    /// </summary>
    private void RestoreDeclinedBuiltInDrop(
        WidgetWindowBase window,
        string? previousKey,
        DesktopComponentKind kind,
        string layoutKey)
    {
        // With the previous monitor gone there is nowhere valid to return the window, so it stays
        // where it was dropped.
        var monitor = previousKey == null ? FindRootMonitor() : FindConnectedMonitor(previousKey);
        if (monitor == null)
        {
            return;
        }

        var previousComponent = ScreenProfileAccessor.GetExperience(_state, previousKey).GetComponent(kind);
        // The bounds from the start of the drag are used only if they have area and lie on a
        // monitor that maps to the previous key. Otherwise the previous component's placement is
        // resolved. They are read before ApplyPhysicalBounds, which clears them.
        var target = window.LastDragStartBounds is { HasArea: true } start
            && MonitorIdentityResolver.FindByBounds(_connectedMonitors, start) is { } startMonitor
            && string.Equals(GetScreenKeyForMonitor(startMonitor), previousKey, StringComparison.Ordinal)
            ? start
            : ResolveTargetPixelBounds(previousComponent.Placement, monitor, layoutKey);
        ApplyPhysicalBounds(window, target, monitor.Dpi, previousComponent.Placement, layoutKey, monitor.WorkingArea);
        _callbacks.ScheduleSave();
    }

    internal bool TryShowSecondaryWindow(WidgetWindowBase window)
    {
        if (_disposed || !_secondaryWindows.TryGetValue(window, out var tag))
        {
            return false;
        }

        // The monitor is matched on its raw MonitorKey, without the persistence or root filters
        // that FindConnectedMonitor applies.
        var monitor = _connectedMonitors.FirstOrDefault(m => string.Equals(m.MonitorKey, tag.ScreenKey, StringComparison.Ordinal));
        if (monitor == null)
        {
            return false;
        }

        var placement = window switch
        {
            NoteWidgetWindow note => note.State.Placement,
            FileBoxWindow fileBox => fileBox.State.Placement,
            TodoWidgetWindow todo => todo.State.Placement,
            _ => null,
        };
        if (placement == null)
        {
            return false;
        }

        var layout = CurrentLayoutKey(_connectedMonitors);
        var target = ResolveTargetPixelBounds(placement, monitor, layout);
        using var recovery = WindowScreenRecovery.DeferShowRecovery();
        window.Show();
        ApplyPhysicalBounds(window, target, monitor.Dpi, placement, layout, monitor.WorkingArea);
        // Reserved screen edges are applied after positioning, except for a file box that is
        // edge-docked.
        if (window is not FileBoxWindow { IsEdgeDocked: true })
        {
            window.ApplyReservedEdges(WindowScreenRecovery.ReservedEdgeTarget, layout);
        }

        return true;
    }

    internal bool TryCaptureSecondaryWindow(WidgetWindowBase window)
    {
        if (!_secondaryWindows.TryGetValue(window, out var tag))
        {
            return false;
        }

        // A secondary display may disconnect after this delayed show/recovery scheduled
        // its capture. In that case its placement is a temporary reassignment target;
        // the profile keeps the physical geometry captured when the display vanished.
        var captureLiveWindow = IsMonitorStillLive(tag.ScreenKey);
        // The capture below keeps contents but skips geometry when the monitor is gone. The
        // recovery layer is notified first, so it can react to the layout change.
        if (!captureLiveWindow)
        {
            WindowScreenRecovery.NotifyLayoutChangedIfNeeded();
        }

        CaptureSecondaryWindow(window, captureLiveWindow);
        // True whenever the window is tracked, whether or not its placement was captured.
        return true;
    }

    /// <summary>
    /// Applies a per-widget lock to a window that belongs to a secondary screen and
    /// mirrors it into that screen's component state.
    /// </summary>
    internal bool TryApplyWidgetLock(WidgetWindowBase window, bool isLocked)
    {
        if (!_secondaryWindows.TryGetValue(window, out var tag))
        {
            return false;
        }

        window.ApplyWidgetLock(isLocked);

        // Built-in components and the primary todo also keep the lock in the screen profile.
        if (_state.MultiScreen?.Screens.TryGetValue(tag.ScreenKey, out var profile) == true)
        {
            switch (window)
            {
                case InformationWidgetWindow information when information.ComponentKind is { } kind:
                    profile.Experience.GetComponent(kind).IsLocked = isLocked;
                    break;
                case QuickPlacesWindow:
                    profile.Experience.GetComponent(DesktopComponentKind.QuickPlaces).IsLocked = isLocked;
                    break;
                case TodoWidgetWindow todoWindow when
                    ScreenProfileAccessor.GetPrimaryTodoId(_state, tag.ScreenKey) == todoWindow.State.Id:
                    profile.Experience.GetComponent(DesktopComponentKind.Todo).IsLocked = isLocked;
                    break;
            }
        }

        return true;
    }

    internal bool TryRemoveSecondaryWindow(WidgetWindowBase window)
    {
        if (!_secondaryWindows.TryGetValue(window, out var tag))
        {
            return false;
        }

        var profile = _state.MultiScreen?.Screens.TryGetValue(tag.ScreenKey, out var found) == true ? found : null;
        switch (window)
        {
            case TodoWidgetWindow todoWindow:
            {
                var wasPrimary = ScreenProfileAccessor.GetPrimaryTodoId(_state, tag.ScreenKey) == todoWindow.State.Id;
                _state.TodoWidgets.RemoveAll(x => x.Id == todoWindow.State.Id);
                if (profile != null)
                {
                    var remainingTodos = ScreenProfileAccessor.GetTodosForScreen(_state, tag.ScreenKey);
                    if (remainingTodos.Count == 0)
                    {
                        profile.PrimaryTodoId = null;
                        profile.Experience.GetComponent(DesktopComponentKind.Todo).IsVisible = false;
                    }
                    else if (wasPrimary)
                    {
                        profile.PrimaryTodoId = remainingTodos[0].Id.ToString("D");
                        _callbacks.SyncComponentFromTodo(
                            profile.Experience.GetComponent(DesktopComponentKind.Todo),
                            remainingTodos[0]);
                    }
                }
                break;
            }
            case NoteWidgetWindow noteWindow:
                _state.NoteWidgets.RemoveAll(x => x.Id == noteWindow.State.Id);
                break;
            case FileBoxWindow fileBoxWindow:
            {
                // Every tab of the window is deleted from state. Each non-None desktop category of
                // those tabs is added to the dismissed list once; the Contains check prevents
                // duplicates.
                var tabIds = fileBoxWindow.Tabs.Select(tab => tab.Id).ToHashSet();
                _state.FileBoxes.RemoveAll(x => tabIds.Contains(x.Id));
                foreach (var tab in fileBoxWindow.Tabs)
                {
                    if (tab.DesktopCategory != DesktopGroupCategory.None
                        && !_state.DismissedDesktopCategories.Contains(tab.DesktopCategory))
                    {
                        _state.DismissedDesktopCategories.Add(tab.DesktopCategory);
                    }
                }
                break;
            }
            // Built-in components are hidden in the profile, not deleted, so turning them back on
            // restores their stored settings.
            case QuickPlacesWindow:
                if (profile != null)
                {
                    profile.Experience.GetComponent(DesktopComponentKind.QuickPlaces).IsVisible = false;
                }
                break;
            case InformationWidgetWindow { ComponentKind: { } kind } infoWindow:
                if (profile != null)
                {
                    profile.Experience.GetComponent(kind).IsVisible = false;
                }
                break;
        }

        // The state edits come first, then the window is closed, followed by the sampling update,
        // the save and the UI refresh.
        DestroySecondaryWindow(window);
        _callbacks.UpdateSamplingMode();
        _callbacks.SaveNow();
        _callbacks.RefreshSettingsUi();
        return true;
    }

    /// <summary>
    /// 把当前毛玻璃值套用到所有副屏的卡片窗口，并写入各副屏的全局基线。
    /// </summary>
    internal void ApplyGlassToSecondaryScreens(
        DesktopStyleState previousStyle,
        DesktopStyleState nextStyle)
    {
        if (_state.MultiScreen == null)
        {
            return;
        }

        // 先把所有副屏方案的基线更新到位，防止后续窗口重建/重绑时读到旧值。
        foreach (var profile in _state.MultiScreen.Screens.Values)
        {
            foreach (var component in profile.Experience.Components)
            {
                DesktopStyleRules.ApplySharedComponentLook(
                    component,
                    previousStyle,
                    nextStyle,
                    notepadBackgroundOpacity: 0.18);
            }
        }

        // 再同步在活跃的副屏窗口上应用新样式，保证当前可见卡片即刻更新。
        foreach (var (window, tag) in _secondaryWindows.ToList())
        {
            if (!_state.MultiScreen.Screens.TryGetValue(tag.ScreenKey, out var profile))
            {
                continue;
            }

            switch (window)
            {
                case InformationWidgetWindow infoWindow:
                    // The experience is reapplied before the style, so the window picks up the
                    // component baselines updated above.
                    infoWindow.ApplyDesktopExperience(profile.Experience);
                    infoWindow.ApplyStyle(nextStyle);
                    break;
                case QuickPlacesWindow quickPlacesWindow:
                    quickPlacesWindow.ApplyComponent(profile.Experience.GetComponent(DesktopComponentKind.QuickPlaces));
                    quickPlacesWindow.ApplyStyle(nextStyle);
                    break;
                case TodoWidgetWindow todoWindow:
                    if (ScreenProfileAccessor.GetPrimaryTodoId(_state, tag.ScreenKey) == todoWindow.State.Id)
                    {
                        var todoComponent = profile.Experience.GetComponent(DesktopComponentKind.Todo);
                        _callbacks.CopyTodoLookFromComponent(todoWindow.State, todoComponent);
                        _callbacks.ApplyTodoComponent(todoWindow, todoComponent);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Shutdown captures full placement. The internal overload lets a caller close windows without
    /// writing geometry.
    /// </summary>
    public void Dispose() => Dispose(capturePlacement: true);

    internal void Dispose(bool capturePlacement)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // ToList is needed because DestroySecondaryWindow removes entries from the dictionary.
        // Capture comes before destroy because a closed window no longer has state to read.
        foreach (var window in _secondaryWindows.Keys.ToList())
        {
            CaptureSecondaryWindow(window, capturePlacement);
            DestroySecondaryWindow(window);
        }
        _secondaryWindows.Clear();
        _connectedMonitors = Array.Empty<ResolvedMonitor>();
    }

    internal void RefreshInformationCardVisibility()
    {
        // Only information cards are refreshed here, and only on screens that have a profile.
        // Root-monitor and non-persistent monitors are skipped.
        var layoutKey = CurrentLayoutKey(_connectedMonitors);
        _callbacks.RunSuppressingExperienceChanges(() =>
        {
            using var recovery = WindowScreenRecovery.DeferShowRecovery();
            foreach (var monitor in _connectedMonitors.Where(monitor => monitor.IsPersistentIdentity))
            {
                var screenKey = GetScreenKeyForMonitor(monitor);
                if (screenKey == null)
                {
                    continue;
                }

                if (_state.MultiScreen?.Screens.TryGetValue(screenKey, out var profile) == true)
                {
                    SyncInformationCards(profile, monitor, layoutKey);
                }
            }
        });
    }

    private void SyncInformationCards(ScreenProfileState profile, ResolvedMonitor monitor, string layoutKey)
    {
        var screenKey = profile.MonitorKey;
        var experience = profile.Experience;
        foreach (var kind in InformationComponentKinds)
        {
            var component = experience.GetComponent(kind);
            var existing = FindLiveComponentWindow(screenKey, kind) as InformationWidgetWindow;
            // A hidden component, or one the optional suppression callback rejects, has its window
            // captured and closed. A null callback compares unequal to true, so nothing is
            // suppressed.
            if (!component.IsVisible || _callbacks.IsInformationCardSuppressed?.Invoke(screenKey, kind) == true)
            {
                if (existing != null)
                {
                    CaptureSecondaryWindow(existing);
                    DestroySecondaryWindow(existing);
                }
                continue;
            }

            if (existing == null)
            {
                var informationState = _callbacks.GetInformationState();
                existing = _callbacks.CreateInformationWindow(informationState, experience, kind);
                // The tag carries the kind, which FindLiveComponentWindow needs to find this
                // window again on the next sync.
                _secondaryWindows[existing] = new WindowScreenTag(screenKey, kind);
            }

            // Experience and placement are applied even on a hidden desktop, so the window is
            // current when it is shown later. Showing, positioning and the weather refresh happen
            // only while the desktop is visible.
            existing.ApplyDesktopExperience(experience);
            existing.ApplyPlacement(component.Placement, component.IsLocked);
            var target = ResolveTargetPixelBounds(component.Placement, monitor, layoutKey);
            if (!_callbacks.IsDesktopHidden())
            {
                existing.Show();
                ApplyPhysicalBounds(existing, target, monitor.Dpi, component.Placement, layoutKey, monitor.WorkingArea);
                if (kind == DesktopComponentKind.Weather)
                {
                    existing.RefreshWeatherIfNeeded();
                }
            }
        }
    }

    private void SyncProfileWindows(ScreenProfileState profile, ResolvedMonitor monitor, string layoutKey)
    {
        var screenKey = profile.MonitorKey;
        var experience = profile.Experience;
        SyncInformationCards(profile, monitor, layoutKey);
        SyncQuickPlacesWindow(profile, monitor, layoutKey);
        var todoComponent = experience.GetComponent(DesktopComponentKind.Todo);
        var todos = ScreenProfileAccessor.GetTodosForScreen(_state, screenKey);
        if (todoComponent.IsVisible && todos.Count == 0)
        {
            todoComponent.IsVisible = false;
        }

        var parsedPrimaryTodoId = ScreenProfileAccessor.GetPrimaryTodoId(_state, screenKey);
        if (parsedPrimaryTodoId is { } primaryTodoId)
        {
            // The stored primary id is rewritten in its canonical "D" form whenever it parses.
            profile.PrimaryTodoId = primaryTodoId.ToString("D");
        }

        var activeTodoIds = todos.Select(item => item.Id).ToHashSet();
        foreach (var stale in _secondaryWindows
                     .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal)
                                    && pair.Key is TodoWidgetWindow todoWindow
                                    && (!todoComponent.IsVisible || !activeTodoIds.Contains(todoWindow.State.Id)))
                     .Select(pair => pair.Key)
                     .ToList())
        {
            CaptureSecondaryWindow(stale);
            DestroySecondaryWindow(stale);
        }

        if (todoComponent.IsVisible)
        {
            foreach (var todo in todos)
            {
                var becomesPrimaryTodo = parsedPrimaryTodoId == todo.Id;
                var existing = _secondaryWindows
                    .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal))
                    .Select(pair => pair.Key)
                    .OfType<TodoWidgetWindow>()
                    .FirstOrDefault(window => window.State.Id == todo.Id);
                if (existing == null)
                {
                    existing = _callbacks.CreateTodoWindow(todo, becomesPrimaryTodo ? todoComponent : null);
                    _secondaryWindows[existing] = new WindowScreenTag(screenKey);
                }

                if (becomesPrimaryTodo)
                {
                    _callbacks.CopyTodoLookFromComponent(todo, todoComponent);
                    _callbacks.ApplyTodoComponent(existing, todoComponent);
                    todo.IsLocked = todoComponent.IsLocked;
                    todo.Placement ??= ScreenProfileAccessor.ClonePlacement(todoComponent.Placement);
                }

                existing.ApplyPlacement(todo.Placement, todo.IsLocked);
                var target = ResolveTargetPixelBounds(todo.Placement, monitor, layoutKey);
                if (!_callbacks.IsDesktopHidden())
                {
                    existing.Show();
                    ApplyPhysicalBounds(existing, target, monitor.Dpi, todo.Placement, layoutKey, monitor.WorkingArea);
                }
                if (becomesPrimaryTodo)
                {
                    todoComponent.Placement = ScreenProfileAccessor.ClonePlacement(todo.Placement);
                }
            }
        }

        var notes = ScreenProfileAccessor.GetNotesForScreen(_state, screenKey);
        var activeNoteIds = notes.Select(item => item.Id).ToHashSet();
        foreach (var stale in _secondaryWindows
                     .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal)
                                    && pair.Key is NoteWidgetWindow noteWindow
                                    && !activeNoteIds.Contains(noteWindow.State.Id))
                     .Select(pair => pair.Key)
                     .ToList())
        {
            CaptureSecondaryWindow(stale);
            DestroySecondaryWindow(stale);
        }

        foreach (var note in notes)
        {
            var existing = _secondaryWindows
                .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .OfType<NoteWidgetWindow>()
                .FirstOrDefault(window => window.State.Id == note.Id);
            if (existing == null)
            {
                existing = _callbacks.CreateNoteWindow(note);
                _secondaryWindows[existing] = new WindowScreenTag(screenKey);
            }

            // Hidden notes still get a window and a tag; it is simply not shown.
            if (!note.IsHidden && !_callbacks.IsDesktopHidden())
            {
                var target = ResolveTargetPixelBounds(note.Placement, monitor, layoutKey);
                existing.Show();
                ApplyPhysicalBounds(existing, target, monitor.Dpi, note.Placement, layoutKey, monitor.WorkingArea);
            }
        }

        var boxes = ScreenProfileAccessor.GetFileBoxesForScreen(_state, screenKey);
        var activeBoxIds = boxes.Select(item => item.Id).ToHashSet();
        // Boxes are grouped into hosts, and each host is shown as one tabbed window. The active
        // member is the tab flagged active, or the first tab when none is.
        var hosts = FileBoxGroupRules.PartitionIntoHosts(boxes);
        var matchedWindows = new HashSet<FileBoxWindow>(ReferenceEqualityComparer.Instance);
        foreach (var hostTabs in hosts)
        {
            var activeMember = hostTabs.FirstOrDefault(m => m.IsActiveTab) ?? hostTabs[0];
            var memberIds = hostTabs.Select(m => m.Id).ToHashSet();
            // An existing window is reused if it holds any of the host's tabs and has not been
            // claimed by another host in this pass. The reference-equality set ensures that two
            // hosts never bind the same window.
            var existing = _secondaryWindows
                .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .OfType<FileBoxWindow>()
                .FirstOrDefault(win => !matchedWindows.Contains(win) && win.Tabs.Any(tab => memberIds.Contains(tab.Id)));
            if (existing == null)
            {
                existing = _callbacks.CreateFileBoxWindow(hostTabs);
                _secondaryWindows[existing] = new WindowScreenTag(screenKey);
            }
            else if (!existing.Tabs.Select(tab => tab.Id).SequenceEqual(hostTabs.Select(m => m.Id)))
            {
                existing.SyncTabsFromStates(hostTabs, activeMember.Id);
            }
            matchedWindows.Add(existing);

            if (!activeMember.IsHidden && !_callbacks.IsDesktopHidden())
            {
                var target = ResolveTargetPixelBounds(activeMember.Placement, monitor, layoutKey);
                existing.Show();
                ApplyPhysicalBounds(existing, target, monitor.Dpi, activeMember.Placement, layoutKey, monitor.WorkingArea);
            }
            FileBoxGroupRules.SyncGroupSharedProperties(activeMember, hostTabs);
        }

        // Windows that no host claimed, or that hold no box still on this screen, are captured and
        // closed after all hosts are matched.
        foreach (var stale in _secondaryWindows
                     .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal)
                                    && pair.Key is FileBoxWindow fileBoxWindow
                                    && (!matchedWindows.Contains(fileBoxWindow)
                                        || !fileBoxWindow.Tabs.Any(tab => activeBoxIds.Contains(tab.Id))))
                     .Select(pair => pair.Key)
                     .ToList())
        {
            CaptureSecondaryWindow(stale);
            DestroySecondaryWindow(stale);
        }
    }

    private void SyncQuickPlacesWindow(ScreenProfileState profile, ResolvedMonitor monitor, string layoutKey)
    {
        var screenKey = profile.MonitorKey;
        var component = profile.Experience.GetComponent(DesktopComponentKind.QuickPlaces);
        var existing = FindLiveComponentWindow(screenKey, DesktopComponentKind.QuickPlaces) as QuickPlacesWindow;
        // A hidden component closes its window after capturing it. A visible one is created if
        // needed and refreshed from the profile's items, component and placement, in that order.
        if (!component.IsVisible)
        {
            if (existing != null)
            {
                CaptureSecondaryWindow(existing);
                DestroySecondaryWindow(existing);
            }
            return;
        }

        if (existing == null)
        {
            existing = _callbacks.CreateQuickPlacesWindow();
            _secondaryWindows[existing] = new WindowScreenTag(screenKey, DesktopComponentKind.QuickPlaces);
        }

        existing.SetItems(profile.QuickPlaces);
        existing.ApplyComponent(component);
        existing.ApplyPlacement(component.Placement, component.IsLocked);

        var target = ResolveTargetPixelBounds(component.Placement, monitor, layoutKey);
        if (!_callbacks.IsDesktopHidden())
        {
            existing.Show();
            ApplyPhysicalBounds(existing, target, monitor.Dpi, component.Placement, layoutKey, monitor.WorkingArea);
        }
    }

    private void ApplyPresetPixelMapToLiveWindows(
        string screenKey,
        ResolvedMonitor monitor,
        IReadOnlyDictionary<DesktopComponentKind, PixelRect> pixelMap,
        string layoutKey)
    {
        // A screen without a profile has no component placements to update, so nothing is moved.
        if (_state.MultiScreen == null
            || !_state.MultiScreen.Screens.TryGetValue(screenKey, out var profile))
        {
            return;
        }

        foreach (var (kind, pixels) in pixelMap)
        {
            var component = profile.Experience.GetComponent(kind);
            var window = FindLiveComponentWindow(screenKey, kind);
            // Windows that are missing or hidden keep their state. Only visible windows are moved,
            // and ApplyPhysicalBounds then rewrites the component's placement from the real
            // bounds.
            if (window is null || !window.IsVisible)
            {
                continue;
            }

            ApplyPhysicalBounds(window, pixels, monitor.Dpi, component.Placement, layoutKey, monitor.WorkingArea);
            if (kind == DesktopComponentKind.Todo && window is TodoWidgetWindow todoWindow)
            {
                todoWindow.State.Placement = ScreenProfileAccessor.ClonePlacement(component.Placement);
            }
        }
    }

    private WidgetWindowBase? FindLiveComponentWindow(string screenKey, DesktopComponentKind kind)
    {
        if (kind == DesktopComponentKind.Todo)
        {
            if (ScreenProfileAccessor.GetPrimaryTodoId(_state, screenKey) is not { } todoId)
            {
                return null;
            }

            return _secondaryWindows
                .Where(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal))
                .Select(pair => pair.Key)
                .OfType<TodoWidgetWindow>()
                .FirstOrDefault(window => window.State.Id == todoId);
        }

        // When nothing matches, FirstOrDefault returns a default pair whose Key is null, so null
        // comes back.
        return _secondaryWindows
            .FirstOrDefault(pair => string.Equals(pair.Value.ScreenKey, screenKey, StringComparison.Ordinal)
                                    && pair.Value.BuiltInKind == kind)
            .Key;
    }

    private void CaptureSecondaryWindow(WidgetWindowBase window, bool capturePlacement = true)
    {
        if (!_secondaryWindows.TryGetValue(window, out var tag))
        {
            return;
        }

        ScreenProfileState? profile = _state.MultiScreen?.Screens.TryGetValue(tag.ScreenKey, out var foundProfile) == true
            ? foundProfile
            : null;
        if (!capturePlacement)
        {
            // 视图级刷新（信息卡显示/可见性变化）时只收集最新的 Content 数据，
            // 不回写窗口坐标，避免重复显示导致 Left/Top 被基准偏移叠加。
            using (window.SuppressPlacementCapture())
            {
                switch (window)
                {
                    case TodoWidgetWindow todoWindow:
                    {
                        // Each widget's placement is cloned before CaptureState and put back after
                        // it, so content is refreshed while geometry stays as it was. Information
                        // cards and quick places are not captured at all on this path.
                        var saved = ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                        todoWindow.CaptureState();
                        todoWindow.State.Placement = saved;
                        break;
                    }
                    case NoteWidgetWindow noteWindow:
                    {
                        var saved = ScreenProfileAccessor.ClonePlacement(noteWindow.State.Placement);
                        noteWindow.CaptureState();
                        noteWindow.State.Placement = saved;
                        break;
                    }
                    case FileBoxWindow fileBoxWindow:
                    {
                        var saved = ScreenProfileAccessor.ClonePlacement(fileBoxWindow.State.Placement);
                        fileBoxWindow.CaptureState();
                        fileBoxWindow.State.Placement = saved;
                        fileBoxWindow.SyncGroupSharedProperties();
                        break;
                    }
                }
            }

            return;
        }

        // The monitor can be null when the screen has disconnected. RecordLocal then records
        // nothing, but CaptureState still runs.
        var monitor = FindConnectedMonitor(tag.ScreenKey);
        var boundsPx = TryReadWindowPixelBounds(window);
        var layoutKey = CurrentLayoutKey(_connectedMonitors);
        // Records the window's physical bounds for the current display layout and as
        // an arrangement local to the window's monitor.
        void RecordLocal(WindowPlacement targetPlacement)
        {
            if (monitor != null
                && boundsPx is { } pb
                && pb.HasArea)
            {
                if (!string.IsNullOrEmpty(layoutKey))
                {
                    DisplayLayoutRules.Remember(targetPlacement, layoutKey, pb);
                }

                ScreenProfileAccessor.RecordMonitorLocalPlacement(
                    targetPlacement,
                    pb,
                    monitor.WorkingArea,
                    monitor.Dpi);
            }
        }

        switch (window)
        {
            case TodoWidgetWindow todoWindow:
                todoWindow.CaptureState();
                RecordLocal(todoWindow.State.Placement);
                if (profile != null && ScreenProfileAccessor.GetPrimaryTodoId(_state, tag.ScreenKey) == todoWindow.State.Id)
                {
                    var component = profile.Experience.GetComponent(DesktopComponentKind.Todo);
                    component.Placement = ScreenProfileAccessor.ClonePlacement(todoWindow.State.Placement);
                    component.IsLocked = todoWindow.State.IsLocked;
                }
                break;
            case NoteWidgetWindow noteWindow:
                noteWindow.CaptureState();
                RecordLocal(noteWindow.State.Placement);
                break;
            case FileBoxWindow fileBoxWindow:
                fileBoxWindow.CaptureState();
                // An edge-docked box's bounds reflect its dock position, so they are not recorded
                // as a layout or monitor-local placement.
                if (!fileBoxWindow.IsEdgeDocked)
                {
                    RecordLocal(fileBoxWindow.State.Placement);
                }
                fileBoxWindow.SyncGroupSharedProperties();
                break;
            case InformationWidgetWindow informationWindow:
                informationWindow.CaptureState();
                if (profile != null && informationWindow.ComponentKind is { } kind)
                {
                    var component = profile.Experience.GetComponent(kind);
                    // Information and quick-place windows copy their placement into the profile
                    // component and record it there, because the component owns their geometry.
                    informationWindow.CopyPlacementTo(component.Placement);
                    RecordLocal(component.Placement);
                    component.IsLocked = informationWindow.IsWidgetLocked;
                }
                break;
            case QuickPlacesWindow quickPlacesWindow:
                if (profile != null)
                {
                    var component = profile.Experience.GetComponent(DesktopComponentKind.QuickPlaces);
                    quickPlacesWindow.CopyPlacementTo(component.Placement);
                    RecordLocal(component.Placement);
                    component.IsLocked = quickPlacesWindow.IsWidgetLocked;
                }
                break;
        }
    }

    private void DestroySecondaryWindow(WidgetWindowBase window)
    {
        // The window is removed from all three collections before closing, so handlers that run
        // during Close do not find it in a lookup.
        _secondaryWindows.Remove(window);
        _windows.Remove(window);
        _windowsHiddenFromTray.Remove(window);
        // Closing is allowed explicitly and placement capture is suppressed for the whole Close
        // call, so closing never writes geometry back.
        window.CanClose = true;
        using var suppression = window.SuppressPlacementCapture();
        try
        {
            window.Close();
        }
        catch (InvalidOperationException)
        {
            // A refresh may already have closed this window while its delayed capture/show
            // handler was still unwinding. Its explicit cleanup is sufficient.
        }
    }

    /// <summary>
    /// Keeps only <paramref name="keptWindow"/> as a built-in component's visible window after
    /// that component is returned to the default/root desktop profile. The other windows are
    /// closed without capture, so they cannot write their arrangement back to the freshly
    /// adopted component placement.
    /// </summary>
    private void RetireOtherPrimaryComponentWindows(WidgetWindowBase keptWindow, DesktopComponentKind kind)
    {
        // Candidates are root-desktop windows: they are in the shared list but not tracked as
        // secondary, and they are of the same kind. The kept window is excluded by reference.
        foreach (var candidate in _windows.Where(candidate =>
                     !ReferenceEquals(candidate, keptWindow)
                     && !_secondaryWindows.ContainsKey(candidate)
                     && ((kind == DesktopComponentKind.QuickPlaces && candidate is QuickPlacesWindow)
                         || (candidate is InformationWidgetWindow { ComponentKind: { } candidateKind } && candidateKind == kind)))
                     .ToList())
        {
            _windows.Remove(candidate);
            _windowsHiddenFromTray.Remove(candidate);
            candidate.CanClose = true;
            using var suppression = candidate.SuppressPlacementCapture();
            try
            {
                candidate.Close();
            }
            catch (InvalidOperationException)
            {
                // A delayed show/recovery primitive may have closed the same window first.
            }
        }
    }

    private void UpdateWindowScreenTag(WidgetWindowBase window, string? destinationKey, DesktopComponentKind? builtInKind = null)
    {
        // A null destination means the root desktop, where windows are not tracked, so the tag is
        // removed rather than rewritten.
        if (destinationKey == null)
        {
            _secondaryWindows.Remove(window);
            return;
        }

        _secondaryWindows[window] = new WindowScreenTag(destinationKey, builtInKind);
    }

    /// <summary>
    /// 通过已连接显示器列表查找对应副屏的显示器（与屏幕键匹配）。
    /// </summary>
    private ResolvedMonitor? FindConnectedMonitor(string screenKey)
        => _connectedMonitors.FirstOrDefault(m => m.IsPersistentIdentity
                                                  && string.Equals(GetScreenKeyForMonitor(m), screenKey, StringComparison.Ordinal));

    /// <summary>
    /// Copies lock, divider, spectrum, weather, centering, density, font and appearance settings.
    /// Placement and visibility are not copied; callers set those themselves.
    /// </summary>
    private static void CopyComponentSettings(DesktopComponentState target, DesktopComponentState source)
    {
        target.IsLocked = source.IsLocked;
        target.ShowDivider = source.ShowDivider;
        target.DividerThickness = source.DividerThickness;
        target.SpectrumBarWidth = source.SpectrumBarWidth;
        target.SpectrumStyle = source.SpectrumStyle;
        target.ShowSpectrumBaseline = source.ShowSpectrumBaseline;
        target.SpectrumBaselineThickness = source.SpectrumBaselineThickness;
        target.ShowWeatherTopLine = source.ShowWeatherTopLine;
        target.KeepHorizontallyCentered = source.KeepHorizontallyCentered;
        target.Density = source.Density;
        target.FontFamily = source.FontFamily;
        target.FontScale = source.FontScale;
        target.CornerRadius = source.CornerRadius;
        target.Appearance.BackgroundColor = source.Appearance.BackgroundColor;
        target.Appearance.BackgroundOpacity = source.Appearance.BackgroundOpacity;
        target.Appearance.HeaderColor = source.Appearance.HeaderColor;
        target.Appearance.HeaderOpacity = source.Appearance.HeaderOpacity;
        target.Appearance.TextColor = source.Appearance.TextColor;
        target.Appearance.TitleFontFamily = source.Appearance.TitleFontFamily;
        target.Appearance.TitleFontBold = source.Appearance.TitleFontBold;
        target.Appearance.TitleFontItalic = source.Appearance.TitleFontItalic;
    }

    private static readonly DesktopComponentKind[] InformationComponentKinds =
    [
        DesktopComponentKind.Clock,
        DesktopComponentKind.Spectrum,
        DesktopComponentKind.Weather,
        DesktopComponentKind.TopCenter,
        DesktopComponentKind.Ime
    ];

    /// <summary>
    /// The key is built from every monitor's bounds and DPI, so the same arrangement always yields
    /// the same key. With no monitors it falls back to the recovery layer's current layout.
    /// </summary>
    internal static string CurrentLayoutKey(IReadOnlyList<ResolvedMonitor> monitors)
        => monitors.Count > 0
            ? DisplayLayoutRules.Key(monitors.Select(monitor => (monitor.Bounds, monitor.Dpi)))
            : WindowScreenRecovery.CurrentLayout();

    /// <summary>
    /// Tried in order: bounds remembered for this layout that overlap the monitor, then bounds
    /// local to the monitor, then the DIP placement scaled to pixels, then a default spot at 92 by
    /// 92 DIP in the working area.
    /// </summary>
    internal static PixelRect ResolveTargetPixelBounds(WindowPlacement placement, ResolvedMonitor monitor, string layoutKey)
    {
        if (!string.IsNullOrEmpty(layoutKey)
            && DisplayLayoutRules.TryRecall(placement, layoutKey, out var rememberedBounds)
            && rememberedBounds.HasArea
            && Intersects(rememberedBounds, monitor.Bounds))
        {
            return PlacementResolver.EnsureVisible(rememberedBounds, [monitor.WorkingArea], monitor.WorkingArea);
        }

        var monitorLocal = ScreenProfileAccessor.ResolveMonitorLocalBounds(placement, monitor.WorkingArea, monitor.Dpi);
        if (monitorLocal is { HasArea: true } local)
        {
            return local;
        }

        // If ResolveScale returns 1.5, a placement at 100, 50 with width 0 and height 0 takes the
        // defaults 286 by 260 and becomes the pixels 150, 75 to 579, 465.
        var scale = ScreenProfileAccessor.ResolveScale(monitor.Dpi);
        var width = placement.Width > 0 ? placement.Width : 286;
        var height = placement.Height > 0 ? placement.Height : 260;
        var physicalBounds = new PixelRect(
            (int)Math.Round(placement.Left * scale),
            (int)Math.Round(placement.Top * scale),
            (int)Math.Round((placement.Left + width) * scale),
            (int)Math.Round((placement.Top + height) * scale));
        // Scaled bounds are used only if they overlap the monitor. They are then pulled inside its
        // working area.
        if (physicalBounds.HasArea && Intersects(physicalBounds, monitor.Bounds))
        {
            return PlacementResolver.EnsureVisible(physicalBounds, [monitor.WorkingArea], monitor.WorkingArea);
        }

        return ScreenProfileAccessor.LocalDipToPhysicalBounds(92, 92, width, height, monitor.WorkingArea, monitor.Dpi);
    }

    internal static bool ApplyPhysicalBounds(
        WidgetWindowBase window,
        PixelRect targetPx,
        uint targetDpi,
        WindowPlacement? placement = null,
        string? layoutKey = null,
        PixelRect? monitorWorkingArea = null)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A window that has not been shown has no native handle yet, so nothing can be positioned.
        if (hwnd == 0)
        {
            return false;
        }

        // WPF MinWidth/MinHeight are device-independent. The responsible monitor's
        // effective scale makes the same minimum correct at 100 % and 150 % on a mixed
        // desktop, preventing the native window from clamping below component geometry.
        var scale = ScreenProfileAccessor.ResolveScale(targetDpi);
        // Example: MinWidth 200 at scale 1.5 gives a 300 px minimum, so a target 250 px wide is
        // widened to 300 px while its left edge stays put.
        var minWidthPx = window.MinWidth > 0 ? (int)Math.Ceiling(window.MinWidth * scale) : 1;
        var minHeightPx = window.MinHeight > 0 ? (int)Math.Ceiling(window.MinHeight * scale) : 1;
        var adjusted = new PixelRect(
            targetPx.Left,
            targetPx.Top,
            targetPx.Left + Math.Max(targetPx.Width, minWidthPx),
            targetPx.Top + Math.Max(targetPx.Height, minHeightPx));

        // Try up to twice, stopping as soon as the window already has the requested bounds.
        var positioned = false;
        var verified = false;
        // Each attempt first checks whether the window already has the adjusted bounds. If so, the
        // loop stops without another SetWindowPos.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            if (DockNativeMethods.GetWindowRect(hwnd, out var current)
                && new PixelRect(current.Left, current.Top, current.Right, current.Bottom) == adjusted)
            {
                verified = true;
                break;
            }

            // Drag-start bounds are cleared before each programmatic move, so
            // RestoreDeclinedBuiltInDrop cannot mistake this move for a user drag.
            window.ClearLastDragStartBounds();
            positioned |= NativeMethods.SetWindowPos(
                hwnd,
                0,
                adjusted.Left,
                adjusted.Top,
                adjusted.Width,
                adjusted.Height,
                NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
        }

        // Returns false when no SetWindowPos call succeeded and the bounds never matched.
        if (!positioned && !verified)
        {
            return false;
        }

        // The real window can differ from the requested bounds (DPI clamping, minimum
        // size). Mirror the actual bounds back into the placement immediately.
        if (placement is not null)
        {
            // The real rectangle is read back. If that read fails or has no area, the requested
            // bounds are used instead. Pixels are converted to DIP by dividing by the scale; at
            // 1.5, 300 px gives 200 DIP.
            var actual = DockNativeMethods.GetWindowRect(hwnd, out var rect)
                ? new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom)
                : adjusted;
            if (!actual.HasArea)
            {
                actual = adjusted;
            }

            placement.Left = actual.Left / scale;
            placement.Top = actual.Top / scale;
            placement.Width = actual.Width / scale;
            placement.Height = actual.Height / scale;
            if (!string.IsNullOrEmpty(layoutKey))
            {
                DisplayLayoutRules.Remember(placement, layoutKey, actual);
            }

            if (monitorWorkingArea is { HasArea: true } workArea)
            {
                ScreenProfileAccessor.RecordMonitorLocalPlacement(placement, actual, workArea, targetDpi);
            }
        }

        // True only if a SetWindowPos call succeeded. When the window already matched on the first
        // check, the placement is still updated but false is returned.
        return positioned;
    }

    internal static PixelRect? TryReadWindowPixelBounds(WidgetWindowBase window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Null when the window has no handle, the native read fails, or the rectangle has no area.
        if (hwnd == 0 || !DockNativeMethods.GetWindowRect(hwnd, out var rect))
        {
            return null;
        }

        var bounds = new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
        return bounds.HasArea ? bounds : null;
    }

    /// <summary>
    /// The comparisons are strict, so rectangles that only share an edge, such as one whose Right
    /// equals the other's Left, do not intersect.
    /// </summary>
    private static bool Intersects(PixelRect a, PixelRect b)
        => a.Right > b.Left && a.Left < b.Right && a.Bottom > b.Top && a.Top < b.Bottom;
}
