using NorroTia.App.Taskbar;
using NorroTia.App.Windows;
using NorroTia.Core.Models;
using NorroTia.Core.Taskbar;

namespace NorroTia.App;

/// <summary>
/// The settings window and what it reads and applies: one window at a time, opened from the
/// dock's menu and the widgets' settings buttons.
/// </summary>
public partial class App
{
    private SettingsWindow? _settingsWindow;

    /// <summary>The saved state the settings window edits; after a change it calls ScheduleSave and the part's Apply method.</summary>
    internal AppState State => _state;

    /// <summary>
    /// Opens the settings window, or brings the open one to the front. <paramref name="link"/> is a
    /// page key or an older settings key (<see cref="SettingsNavigationRules.ResolveLink"/>).
    /// </summary>
    internal void OpenSettings(string? link = null)
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(this);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        else
        {
            if (_settingsWindow.WindowState == System.Windows.WindowState.Minimized)
                _settingsWindow.WindowState = System.Windows.WindowState.Normal;
            _settingsWindow.Activate();
        }
        if (link is not null)
            _settingsWindow.Navigate(link);
    }

    /// <summary>Whether a hotkey candidate is free; without the hotkey host nothing can register.</summary>
    internal GlobalHotkeyProbeResult ProbeHotkey(GlobalHotkeyKind kind, string candidateText) =>
        _hotkeys?.Probe(kind, candidateText) ?? GlobalHotkeyProbeResult.OwnedByOtherProgram;

    /// <summary>Applies <see cref="AppState.CleanDesktopEnabled"/>: the desktop icons and the hotkey that switches them.</summary>
    internal void ApplyCleanDesktop()
    {
        SetDesktopIconsVisible(!_state.CleanDesktopEnabled);
        SyncHotkeys();
    }

    /// <summary>Backup files of the saved state, newest first.</summary>
    internal IReadOnlyList<string> ListBackups() => _store?.ListBackups() ?? [];

    /// <summary>Why the taskbar's full hide cannot start now; null when it can.</summary>
    internal string? TaskbarFullHideUnavailableReason() => TaskbarFullHideRules.UnavailableReason(
        _state.TopBar.IsEnabled, _state.TopBar.IsEnabled, TrayOverflowController.IsSupported, _topBar?.HasWindow == true);
}
