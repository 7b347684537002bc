/*
 * A notice window that offers three caller-supplied ways forward: bind to a candidate screen,
 * switch to the shared desktop, or open display settings. The caller pushes a candidate through
 * UpdateCandidate. Bind_Click passes that key to BindToScreen and closes the window only on
 * success. The window stays centered on the primary work area as its size changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using NorroTia.App.Dock;
using NorroTia.App.Services;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;
using WindowsKey = System.Windows.Input.Key;

namespace NorroTia.App.Windows;

public sealed record LegacyRootNoticeActions
{
    /// <summary>
    /// Returns whether binding succeeded; false leaves the window open and shows a status message
    /// instead.
    /// </summary>
    public required Func<string, bool> BindToScreen { get; init; }
    public required Action SwitchToSharedDesktop { get; init; }
    public required Action OpenDisplaySettings { get; init; }
}

public partial class LegacyRootNoticeWindow : Window
{
    private readonly LegacyRootNoticeActions _actions;
    private string? _candidateMonitorKey;

    public LegacyRootNoticeWindow(LegacyRootNoticeActions actions)
    {
        _actions = actions;
        InitializeComponent();
        PlaceInPrimaryWorkAreaCenter();
        // ActualWidth and ActualHeight are zero before the first layout, so re-centering on each
        // size change corrects the first estimate.
        SizeChanged += (_, _) => PlaceInPrimaryWorkAreaCenter();
    }

    public void UpdateCandidate(string monitorKey, string monitorDescription)
    {
        // The key is stored even when blank, which makes a later Bind click return without calling
        // BindToScreen.
        _candidateMonitorKey = monitorKey;
        if (!string.IsNullOrWhiteSpace(monitorKey) && !string.IsNullOrWhiteSpace(monitorDescription))
        {
            BindTargetText.Text = $"可显示在：{monitorDescription}";
            BindSection.Visibility = Visibility.Visible;
        }
        else
        {
            BindTargetText.Text = string.Empty;
            BindSection.Visibility = Visibility.Collapsed;
        }
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message ?? string.Empty;
        StatusText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PlaceInPrimaryWorkAreaCenter()
    {
        var workArea = SystemParameters.WorkArea;
        // Before layout, width falls back to the declared Width and height to 280.
        var width = ActualWidth > 0 ? ActualWidth : Width;
        var height = ActualHeight > 0 ? ActualHeight : 280;
        // Max clamps oversized windows to the work area's top-left. For example, a 1920-wide area
        // and a 600-wide window give Left 660.
        Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
    }

    private void Bind_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_candidateMonitorKey))
        {
            return;
        }

        if (_actions.BindToScreen(_candidateMonitorKey))
        {
            Close();
            return;
        }

        SetStatus("这块屏幕现在不能使用，可在屏幕设置中选择。");
    }

    private void SharedDesktop_Click(object sender, RoutedEventArgs e)
    {
        _actions.SwitchToSharedDesktop();
        Close();
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        _actions.OpenDisplaySettings();
        Close();
    }

    private void Dismiss_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter closes the window like Dismiss, without running any action.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Close();
        }
    }
}
