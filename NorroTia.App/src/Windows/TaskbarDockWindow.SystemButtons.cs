using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.Core.Dock;

namespace NorroTia.App.Windows;

/// <summary>
/// The dock's system buttons, after its apps past a divider: Start (right-click: the quick link
/// menu), the launcher, task view, show desktop and Quick Settings. Each opens its shell surface
/// through <see cref="ShellSurfaceService"/>.
/// </summary>
internal sealed partial class TaskbarDockWindow
{
    /// <summary>What Quick Settings opens when the shell surface itself cannot be opened.</summary>
    private const string QuickSettingsFallbackUri = "ms-settings:";
    /// <summary>The divider's length along the dock: its line and the margins on both sides.</summary>
    private const double DividerLength = 13;

    /// <summary>Opens the launcher panel (the dock's launcher button).</summary>
    internal Action? OpenLauncher { get; init; }

    /// <summary>The running taskbar full hide, if any; the dock holds the hidden taskbar through it.</summary>
    internal Func<TaskbarFullHideController?>? TaskbarFullHide { get; init; }

    /// <summary>Called after the desktop was toggled, so the desktop watcher checks the new state.</summary>
    internal Action? DesktopToggled { get; init; }

    /// <summary>The system buttons and the divider, along the dock.</summary>
    private double SystemButtonsLength => SystemHost.Children.Count * SlotSize + DividerLength;

    private void CreateSystemButtons()
    {
        AddSystemButton("\uE80F", "开始", () => _ = OpenStartMenuAsync(), () => _ = OpenQuickLinkMenuAsync());
        AddSystemButton("\uE71D", "启动器", () => OpenLauncher?.Invoke());
        AddSystemButton("\uE7C4", "任务视图", () => _ = ShellSurfaceService.OpenTaskViewAsync());
        AddSystemButton("\uE7F4", "显示桌面", () => _ = ToggleDesktopAsync());
        AddSystemButton("\uE9E9", "快速设置", () => _ = ShellSurfaceService.OpenQuickSettingsAsync(QuickSettingsFallbackUri));
    }

    private void AddSystemButton(string glyph, string name, Action click, Action? rightClick = null)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "FloatingGlassInkBrush");
        var root = new Border
        {
            Width = SlotSize,
            Height = SlotSize,
            Background = Brushes.Transparent,
            ToolTip = name,
            Child = icon,
        };
        root.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        root.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            rightClick?.Invoke();
        };
        SystemHost.Children.Add(root);
    }

    /// <summary>The system buttons and their divider lie along the dock's edge.</summary>
    private void ApplySystemButtonsEdge(DockEdge edge)
    {
        DockContent.Orientation = SystemHost.Orientation = ItemsHost.Orientation;
        SystemDivider.Width = edge == DockEdge.Bottom ? 1 : double.NaN;
        SystemDivider.Height = edge == DockEdge.Bottom ? double.NaN : 1;
        SystemDivider.Margin = edge == DockEdge.Bottom ? new Thickness(6, 10, 6, 10) : new Thickness(10, 6, 10, 6);
    }

    /// <summary>Opens Start; when Windows blocks it, the hint says why.</summary>
    private async Task OpenStartMenuAsync()
    {
        var result = await ShellSurfaceService.OpenStartMenuAsync();
        if (_closed || result == ShellSurfaceResult.Opened) return;
        ShowHint(WindowActivationRules.FormatStartMenuBlockedMessage(
            ShellSurfaceNativeMethods.IsTaskbarElevated(), ShellSurfaceNativeMethods.IsForegroundElevated()));
    }

    /// <summary>Opens the quick link menu (Win+X); while a full hide runs, the hidden taskbar is held ready for it.</summary>
    private async Task OpenQuickLinkMenuAsync()
    {
        using var hold = TaskbarFullHide?.Invoke() is { IsActive: true } controller
            ? await controller.PrepareQuickLinkMenuAsync()
            : null;
        await ShellSurfaceService.OpenQuickLinkMenuAsync();
    }

    /// <summary>Shows or hides the desktop, then lets the desktop watcher read the outcome.</summary>
    private async Task ToggleDesktopAsync()
    {
        await ShellSurfaceService.ToggleDesktopAsync();
        DesktopToggled?.Invoke();
    }
}
