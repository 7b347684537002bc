/*
 * Shows a panel of tray icons read through TrayReader and lets the user invoke each one or open
 * its context menu. RefreshAsync reads a snapshot, fills the panel from TrayReader's cache first,
 * and can then hand off to the LoadHiddenIconsAsync delegate. A version counter discards
 * hidden-icon results that arrive after a newer refresh has started. InvokeAsync sends clicks back
 * to TrayReader, reveals the taskbar and retries once when the element cannot be reached, and
 * turns result codes into status text. The static helpers check a target process's windows before
 * ActivateTrayAppAsync activates that app.
 */
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.Core.Dock;

namespace NorroTia.App.Tray;

internal sealed partial class TrayPanelWindow : Window
{
    private const string ClashVergeAppId = "io.github.clash-verge-rev.clash-verge-rev";
    private const int MaximumClashConfigBytes = 256 * 1024;
    /// <summary>
    /// A read that has not finished within this delay, while nothing is shown yet, gets a loading
    /// prompt; faster reads show no prompt at all.
    /// </summary>
    private static readonly TimeSpan LoadingPromptDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Entries currently on screen, index-aligned with _entryButtons; null until the first cached
    /// or live snapshot is shown.
    /// </summary>
    private TrayPanelEntry[]? _shown;
    private bool _refreshing;
    /// <summary>
    /// Bumped on every refresh so that a late hidden-icon result from an older refresh can be
    /// recognised and dropped.
    /// </summary>
    private int _refreshVersion;
    /// <summary>
    /// While true, InvokeAsync refuses clicks so an action cannot race the hidden-icon load.
    /// </summary>
    private bool _loadingHiddenIcons;
    private bool _offerHiddenIconRetry;
    private bool _invoking;
    private bool _requestingContextMenu;
    private bool _offerNativeTrayAfterAction;
    private bool _closed;
    /// <summary>
    /// _readMessage describes the last read and _actionMessage the last invoke; UpdateStatus shows
    /// the action message first.
    /// </summary>
    private string? _readMessage;
    private string? _actionMessage;
    /// <summary>
    /// Canceled and disposed in OnClosed, so code must check _closed before reading its Token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly List<Button> _entryButtons = [];
    private readonly bool _anchored;
    private readonly Func<TrayActivationOwner, CancellationToken, Task<bool?>>? _activateApp;

    internal static bool IsClashVergeMainWindow(string title, string windowClass)
    {
        // Exact ordinal match on both title and class; any other title, including a longer or
        // localized one, is rejected.
        return title == "Clash Verge" && windowClass == "Tauri Window";
    }

    internal static Task<bool?> ActivateTrayAppAsync(
        TrayActivationOwner owner,
        CancellationToken cancellation)
    {
        // Owners whose executable TrayIconArtwork recognises take the relaunch path; every other
        // owner goes through the main-window focus path.
        return TrayIconArtwork.IsClashVergeExecutable(owner.ExecutablePath)
            ? ActivateClashVergeAsync(owner, cancellation)
            : ActivateFeishuAsync(owner.ProcessId, owner.ExecutablePath, cancellation);
    }

    private static async Task<bool?> ActivateClashVergeAsync(
        TrayActivationOwner owner,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Null means "not handled here": the config check fails, there is no single unambiguous
        // main window, or owner.Window belongs to another process.
        if (!UsesClashVergeMainWindowAction(owner.ExecutablePath) ||
            FindClashVergeMainWindow(owner.ProcessId) is null ||
            Native.GetWindowThreadProcessId(owner.Window, out var windowProcessId) == 0 ||
            windowProcessId != owner.ProcessId)
        {
            return null;
        }
        cancellation.ThrowIfCancellationRequested();

        // Relaunching the executable while it runs is the activation itself; the result is true
        // only if that launched process exits with code 0.
        using var instance = StartClashVerge(owner);
        if (instance is null)
        {
            return null;
        }
        await instance.WaitForExitAsync(cancellation).ConfigureAwait(true);
        return instance.ExitCode == 0;
    }

    private static Process? StartClashVerge(TrayActivationOwner owner)
    {
        try
        {
            // Grants the running instance permission to take the foreground, which it would
            // otherwise be denied because this process holds it.
            DockNativeMethods.AllowSetForegroundWindow(owner.ProcessId);
            // Process.Start may return null, which the caller treats the same as a failed start.
            return Process.Start(new ProcessStartInfo(owner.ExecutablePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(owner.ExecutablePath)
            });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    internal static nint? FindClashVergeMainWindow(uint processId)
    {
        nint? match = null;
        // Returns a handle only when exactly one window matches: a second match clears the result
        // and returns false to stop enumeration, so two matching windows yield null.
        _ = Native.EnumWindows((window, _) =>
        {
            if (!IsClashVergeWindow(window, processId))
            {
                return true;
            }
            if (match is null)
            {
                match = window;
                return true;
            }

            match = null;
            return false;
        }, 0);
        return match;
    }

    private static bool IsClashVergeWindow(nint window, uint processId)
    {
        if (DockNativeMethods.GetWindowThreadProcessId(window, out var actualProcessId) == 0 ||
            actualProcessId != processId ||
            DockNativeMethods.GetAncestor(window, 3) != window ||
            NativeMethods.IsWindowCloaked(window))
        {
            return false;
        }

        // GetWindowTextW copies at most Capacity - 1 characters, so titles longer than 63
        // characters arrive truncated and cannot match.
        var title = new StringBuilder(64);
        _ = DockNativeMethods.GetWindowTextW(window, title, title.Capacity);
        return IsClashVergeMainWindow(title.ToString(), Native.ClassName(window));
    }

    internal static bool ReadsClashVergeMainWindowAction(TextReader config)
    {
        // True only when exactly one line mentions tray_event and that whole line is one of the
        // two accepted values; leading spaces, a second mention or a reader with no such line all
        // give false.
        var hasEvent = false;
        while (config.ReadLine() is { } line)
        {
            if (!line.Contains("tray_event", StringComparison.Ordinal))
            {
                continue;
            }
            if (hasEvent || line != "tray_event: null" && line != "tray_event: main_window")
            {
                return false;
            }
            hasEvent = true;
        }
        return hasEvent;
    }

    private static async Task<bool?> ActivateFeishuAsync(
        uint processId,
        string executablePath,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The handle Process reports as main window must be the same window the catalog finds
        // below, or activation is skipped.
        var liveHandle = ReadProcessMainWindow(processId);
        if (liveHandle == 0)
        {
            return null;
        }

        // Take(2) is enough to tell "exactly one window" from "several", which the pattern below
        // rejects.
        var mainWindows = new WindowCatalog()
            .Capture()
            .Where(window => window.ProcessId == processId &&
                             string.Equals(window.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();
        if (mainWindows is not [{ } target] || target.Handle != liveHandle ||
            Application.Current?.Dispatcher is not { } dispatcher)
        {
            return null;
        }

        // The window is checked again on the UI thread at Input priority because it may have
        // changed between capture and dispatch; the token also cancels the operation if it has not
        // started yet.
        return await dispatcher.InvokeAsync<Task<bool?>>(async () =>
        {
            cancellation.ThrowIfCancellationRequested();

            if (DockNativeMethods.GetWindowThreadProcessId(target.Handle, out var actualProcessId) == 0 ||
                actualProcessId != processId ||
                !WindowCatalog.ShouldInclude(
                    target.Handle,
                    DockNativeMethods.GetShellWindow()))
            {
                return null;
            }
            // Despite its name this buffer receives the window title; capacity 8 truncates to
            // seven characters, which still leaves room to compare the expected two-character
            // title exactly.
            var className = new StringBuilder(8);
            _ = DockNativeMethods.GetWindowTextW(target.Handle, className, className.Capacity);
            if (!IsFeishuMainWindow(className.ToString(), Native.ClassName(target.Handle)))
            {
                return null;
            }

            // The minimized state is passed along so FocusAsync can handle a minimized window.
            var result = await WindowCommandService.FocusAsync(
                target,
                DockNativeMethods.IsIconic(target.Handle)).ConfigureAwait(true);
            // Unwrap turns the dispatcher's task-of-task into one task that completes when
            // FocusAsync does.
            return result.Succeeded;
        }, DispatcherPriority.Input, cancellation).Task.Unwrap();
    }

    internal static bool IsFeishuMainWindow(string title, string windowClass)
    {
        return title == "飞书" && windowClass == "Chrome_WidgetWin_1";
    }

    /// <summary>
    /// Returns 0 when the process has exited, cannot be queried, or has no main window; all three
    /// are treated alike.
    /// </summary>
    private static nint ReadProcessMainWindow(uint processId)
    {
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.MainWindowHandle;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Passed into TrayMenuAnchor so the context menu is placed above the button instead of below
    /// it.
    /// </summary>
    internal bool PreferMenuAbove { get; set; }
    internal bool IsRequestingContextMenu => _requestingContextMenu;
    internal Action? OpenWindowsTray { get; init; }
    internal bool IsLoadingHiddenIcons => _loadingHiddenIcons;
    internal event Action? HiddenIconsLoadFinished;
    /// <summary>
    /// Receives the panel's HWND, the snapshot, whether the user retried by hand, and the lifetime
    /// token; returns replacement entries (null keeps current ones) and whether to offer a retry.
    /// </summary>
    internal Func<nint, TraySnapshot, bool, CancellationToken, Task<(TrayPanelEntry[]? Entries, bool OfferRetry)>>?
        LoadHiddenIconsAsync { get; init; }

    internal TrayPanelWindow(bool anchored = false, Func<TrayActivationOwner, CancellationToken, Task<bool?>>? activateApp = null)
    {
        InitializeComponent();
        _activateApp = activateApp;
        _anchored = anchored;
        if (!_anchored)
        {
            var workArea = SystemParameters.WorkArea;
            // Unanchored panels sit 8 px from the right of the work area and 16 px below its top;
            // Math.Max keeps a panel wider than the work area from starting left of it.
            Left = Math.Max(workArea.Left, workArea.Right - Width - 8);
            Top = workArea.Top + 16;
        }
        // High contrast swaps the theme brushes for system colors; ContrastBacking later reads the
        // replaced Ink brush.
        if (SystemParameters.HighContrast)
        {
            Resources["Surface"] = SystemColors.WindowBrush;
            Resources["Ink"] = Resources["SoftInk"] = Resources["Edge"] = SystemColors.WindowTextBrush;
            Resources["Hover"] = SystemColors.ControlBrush;
            Resources["FocusRing"] = SystemColors.HighlightBrush;
        }

        Loaded += async (_, _) =>
        {
            // An anchored panel gets keyboard focus on its first element so arrow keys and Enter
            // work without a click.
            if (_anchored && IsActive && !IsKeyboardFocusWithin)
            {
                _ = MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
            _ = await RefreshAsync(tryHiddenIcons: true).ConfigureAwait(true);
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // Cached entries are shown before the first render, so the panel can open populated while
        // the live read runs.
        ShowCachedEntries();
        UpdateStatus();
        base.OnSourceInitialized(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // The flag is set before canceling so the catch filters in RefreshAsync and InvokeAsync
        // see the close and stay silent.
        _closed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        base.OnClosed(e);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnOpenWindowsTray(object sender, RoutedEventArgs e) => OpenWindowsTray?.Invoke();

    internal void ApplyCaptionShadow(Color color)
    {
        // Frozen so one immutable effect can be shared by both the title and the status text.
        var shadow = new DropShadowEffect { Color = color, BlurRadius = 3, ShadowDepth = 1, Opacity = .42 };
        shadow.Freeze();
        PanelTitle.Effect = Status.Effect = shadow;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        // Clearing the last action's message and native-tray offer lets the refresh result speak
        // for itself; OnRetryHiddenIcons below does the same.
        _actionMessage = null;
        _offerNativeTrayAfterAction = false;
        _ = await RefreshAsync(tryHiddenIcons: true, manualRetry: true).ConfigureAwait(true);
    }

    private async void OnRetryHiddenIcons(object sender, RoutedEventArgs e)
    {
        _actionMessage = null;
        _offerNativeTrayAfterAction = false;
        _ = await RefreshAsync(tryHiddenIcons: true, manualRetry: true).ConfigureAwait(true);
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        if (!_anchored && e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        e.Handled = true;
        Close();
    }

    private void UpdateStatus()
    {
        // Priority: action message, then read message, then an empty-list notice, which is
        // suppressed when a hidden-icon retry is on offer so the retry text replaces it.
        var status = _actionMessage ?? _readMessage ??
            (!_offerHiddenIconRetry && _shown is { Length: 0 } ? "暂无可用托盘图标" : null);
        if (status is null && _offerHiddenIconRetry)
        {
            status = "未能读取隐藏图标。";
        }

        Status.Text = status ?? "";
        Status.Visibility = string.IsNullOrEmpty(status) ? Visibility.Collapsed : Visibility.Visible;
        // During a refresh the retry and native-tray links are hidden, since their conditions may
        // be about to change.
        var hasNoEntries = !_refreshing && (_readMessage is not null || _shown is { Length: 0 });
        var retryVisible = !_refreshing && _offerHiddenIconRetry;
        RetryHiddenIconsLink.Visibility = retryVisible ? Visibility.Visible : Visibility.Collapsed;
        // The native tray link needs a handler and one reason to show: nothing to list, a failed
        // context-menu action, or a hidden-icon retry.
        NativeTrayLink.Visibility = OpenWindowsTray is not null && (
                hasNoEntries || _offerNativeTrayAfterAction || retryVisible)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task<bool> RefreshAsync(bool tryHiddenIcons = false, bool manualRetry = false)
    {
        // Re-entrant calls return false at once, so a click on Refresh during a read is ignored
        // and a caller can treat it like a failed read.
        if (_refreshing || _closed)
        {
            return false;
        }

        _refreshing = true;
        var version = ++_refreshVersion;
        try
        {
            var token = _lifetime.Token;
            // WaitAsync throws TimeoutException after OperationTimeout even if the read itself
            // never finishes; the outer catch turns that into a timeout message.
            var refresh = TrayReader.ReadSnapshotAsync()
                .WaitAsync(TrayReader.OperationTimeout, token);
            ShowCachedEntries();
            _readMessage = null;
            UpdateStatus();
            // The prompt is only considered when nothing, not even a cache, is shown and the read
            // is still pending.
            var showLoading = _shown is null && !refresh.IsCompleted;
            if (showLoading)
            {
                // If the delay wins the race the read took longer than 300 ms; a canceled delay
                // also wins without throwing, so the _closed check below matters.
                showLoading = await Task.WhenAny(refresh, Task.Delay(LoadingPromptDelay, _lifetime.Token))
                    .ConfigureAwait(true) != refresh;
            }
            if (showLoading && !_closed)
            {
                ShowCachedEntries();
                _readMessage = _shown is null ? "正在读取…" : null;
                UpdateStatus();
            }

            var snapshot = await refresh.ConfigureAwait(true);
            if (_closed)
            {
                return false;
            }
            // A snapshot with neither overflow flag leaves the retry offer as it was.
            if (snapshot?.HasReadableOverflow == true)
            {
                _offerHiddenIconRetry = false;
            }
            else if (snapshot?.HasOverflowReadError == true)
            {
                _offerHiddenIconRetry = true;
            }
            ShowEntries(snapshot?.Entries);
            // Hidden icons are worth loading when the readable overflow lacks some registered
            // keys, or when overflow was not readable at all; a null snapshot matches neither
            // pattern, which makes the snapshot! uses below safe.
            var hasMissingHiddenEntries = snapshot is { HasReadableOverflow: true, UnmatchedRegisteredKeys.Length: > 0 }
                or { HasReadableOverflow: false };
            if (tryHiddenIcons && hasMissingHiddenEntries && LoadHiddenIconsAsync is not null)
            {
                // An inactive panel or a running invoke skips the load; the retry link is offered
                // only when overflow could not be read.
                if (!IsActive || _invoking)
                {
                    if (!snapshot!.HasReadableOverflow)
                    {
                        _offerHiddenIconRetry = true;
                    }
                    return true;
                }

                _loadingHiddenIcons = true;
                try
                {
                    var loading = LoadHiddenIconsAsync(
                        new WindowInteropHelper(this).Handle,
                        snapshot!,
                        manualRetry,
                        token);
                    try
                    {
                        var apply = version;
                        // The load gets 12 seconds; past that only TimeoutException is caught
                        // here, while cancellation on close propagates to the outer catch.
                        ApplyHiddenIconResult(apply, await loading.WaitAsync(
                            TimeSpan.FromSeconds(12), token).ConfigureAwait(true));
                    }
                    catch (TimeoutException)
                    {
                        _offerHiddenIconRetry = true;
                        // The task keeps running in the background; its result is applied later
                        // only if no newer refresh has started.
                        _ = ApplyLateHiddenIconResultAsync(version, loading);
                    }
                }
                finally
                {
                    _loadingHiddenIcons = false;
                    if (!_closed)
                    {
                        // Raised after every load attempt, including a timed-out one, unless the
                        // panel has closed.
                        HiddenIconsLoadFinished?.Invoke();
                    }
                }
            }
            return snapshot is not null;
        }
        catch (OperationCanceledException) when (_closed)
        {
            return false;
        }
        catch (TimeoutException)
        {
            _readMessage = "读取超时，可再次刷新。";
            return false;
        }
        catch (Exception)
        {
            _readMessage = "无法读取托盘，可再次刷新。";
            return false;
        }
        finally
        {
            _refreshing = false;
            if (!_closed)
            {
                UpdateStatus();
            }
        }
    }

    private async Task ApplyLateHiddenIconResultAsync(
        int version,
        Task<(TrayPanelEntry[]? Entries, bool OfferRetry)> loading)
    {
        // Bounded waiting enables retry; long-running COM/registry work may
        // still unwind after the user has moved on and must not overwrite it.
        var result = await loading;
        ApplyHiddenIconResult(version, result);
    }

    private void ApplyHiddenIconResult(
        int version,
        (TrayPanelEntry[]? Entries, bool OfferRetry) result)
    {
        // Drops results from closed panels and from refreshes that a newer RefreshAsync call has
        // superseded.
        if (_closed || version != _refreshVersion)
        {
            return;
        }

        _offerHiddenIconRetry = result.OfferRetry;
        if (result.Entries is not null)
        {
            ShowEntries(result.Entries);
        }
        else
        {
            UpdateStatus();
        }
        // New buttons may have replaced the focused one, so focus returns to the first element if
        // the panel is active.
        if (IsActive && !IsKeyboardFocusWithin)
        {
            _ = MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    private void ShowCachedEntries()
    {
        // Only fills an empty panel; once anything is shown the cache never replaces it.
        if (_shown is null && TrayReader.CachedSnapshot is { } cached)
        {
            ShowEntries(cached);
        }
    }

    internal void ShowEntries(TrayPanelEntry[]? entries)
    {
        // A null list keeps the current buttons on screen and only sets the failure message;
        // passing the same array again just refreshes status.
        _readMessage = entries is null ? "无法读取托盘，可再次刷新。" : null;
        if (entries is null || _shown == entries)
        {
            UpdateStatus();
            return;
        }

        // When the identities come in the same order, buttons are reused and only entries that
        // compare unequal are redrawn, which keeps keyboard focus where it is.
        if (_shown is { } shown && shown.Select(static entry => entry.Identity)
                .SequenceEqual(entries.Select(static entry => entry.Identity)))
        {
            for (var i = 0; i < entries.Length; i++)
            {
                if (shown[i] != entries[i])
                {
                    UpdateEntry(_entryButtons[i], entries[i]);
                }
            }

            _shown = entries;
            UpdateStatus();
            return;
        }

        // A stable Shell registration can move between the two notification rows.
        var focusedIndex = _entryButtons.FindIndex(static button => button.IsKeyboardFocused);
        var focusedIdentity = focusedIndex < 0 ? (TrayIdentity?)null : _shown?[focusedIndex].Identity;
        Entries.Children.Clear();
        _entryButtons.Clear();
        foreach (var entry in entries)
        {
            var button = CreateEntry(entry);
            _entryButtons.Add(button);
            Entries.Children.Add(button);
        }

        if (focusedIdentity is { } identity)
        {
            // An identity that has disappeared leaves focus wherever WPF puts it after the clear.
            var match = Array.FindIndex(entries, entry => entry.Identity == identity);
            if (match >= 0)
            {
                _entryButtons[match].Focus();
            }
        }
        _shown = entries;
        UpdateStatus();
    }

    private Button CreateEntry(TrayPanelEntry entry)
    {
        var button = new Button();
        UpdateEntry(button, entry);
        // Handlers capture the identity, not the entry, so in-place updates via UpdateEntry keep
        // the click targets correct.
        var identity = entry.Identity;
        button.Click += async (_, _) => await InvokeAsync(identity).ConfigureAwait(true);
        button.PreviewMouseRightButtonUp += async (_, mouseEvent) =>
        {
            // Marked handled so WPF's own context-menu handling does not also react to the
            // right-button release.
            mouseEvent.Handled = true;
            await InvokeAsync(identity, contextMenu: true, source: button).ConfigureAwait(true);
        };
        button.PreviewKeyDown += async (_, keyEvent) =>
        {
            // F10 with Shift can arrive as Key.System, with the real key in SystemKey, so both
            // forms are checked.
            var shiftF10 = Keyboard.Modifiers == ModifierKeys.Shift &&
                (keyEvent.Key == Key.F10 || keyEvent.Key == Key.System && keyEvent.SystemKey == Key.F10);
            if (keyEvent.Key != Key.Apps && !shiftF10)
            {
                return;
            }
            keyEvent.Handled = true;
            await InvokeAsync(identity, contextMenu: true, source: button).ConfigureAwait(true);
        };
        return button;
    }

    private void UpdateEntry(Button button, TrayPanelEntry entry)
    {
        var name = entry.Name.Trim();
        // Entries from the existing overflow get the overflow-area label; every other source gets
        // the always-shown-area label.
        var location = entry.Source == "existing-overflow" ? "折叠区" : "常显区";
        var displayName = name.Length == 0 ? "未命名的托盘图标" : name;
        button.ToolTip = $"{displayName}\n{location}";
        AutomationProperties.SetName(button, displayName);

        // NorroTia's PNG is the bundle icon; an ICO single size may omit it.
        var image = entry.Thumbnail ??
            (name == "冰蓝桌面" ? (BitmapSource)FindResource("NorroTiaMark") : null);
        if (image is not null)
        {
            var backing = ContrastBacking(image);
            // With a contrast backing the icon shrinks to 17 px inside a 22 px rounded square;
            // without it the icon is drawn at 21 px.
            var size = backing is null ? 21 : 17;
            var icon = new Image { Source = image, Width = size, Height = size, Stretch = Stretch.Uniform };
            button.Content = backing is null ? icon : new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(6),
                Background = backing,
                Child = icon
            };
            RenderOptions.SetBitmapScalingMode(button, BitmapScalingMode.HighQuality);
            return;
        }
        // Named system entries without artwork get a font glyph; an empty name always gets one, so
        // the letter fallback below never sees an empty name.
        if (TryGetSystemGlyph(name) is { } glyph)
        {
            button.Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 19
            };
            return;
        }

        var label = new TextBlock
        {
            Text = StringInfo.GetNextTextElement(name),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var mark = new Border { Width = 21, Height = 21, CornerRadius = new CornerRadius(6), Child = label };
        mark.SetResourceReference(BackgroundProperty, "Hover");
        button.Content = mark;
    }

    private static string? TryGetSystemGlyph(string name)
    {
        if (name.Length == 0)
        {
            return "\uE71D";
        }
        if (name is "蓝牙设备" or "Bluetooth Devices")
        {
            return "\uE702";
        }
        if (name.StartsWith("安全删除硬件", StringComparison.Ordinal) ||
            name.StartsWith("Safely Remove Hardware", StringComparison.OrdinalIgnoreCase))
        {
            return "\uE88E";
        }
        return name.StartsWith("Windows 安全中心", StringComparison.OrdinalIgnoreCase) ||
               name.StartsWith("Windows Security", StringComparison.OrdinalIgnoreCase)
            ? "\uE83D"
            : null;
    }

    private Brush? ContrastBacking(BitmapSource image)
    {
        if (TryFindResource("Ink") is not SolidColorBrush theme)
        {
            return null;
        }

        // Weights 299/587/114 sum to 1000, so the sum exceeding 128_000 means the ink's average
        // luma is above 128: light ink, so the background is taken to be dark.
        var darkBackground = theme.Color.R * 299 + theme.Color.G * 587 + theme.Color.B * 114 > 128_000;
        // Shrinks so the longer side is at most 16 px and never enlarges; for example, a 32x32
        // icon scales by 0.5 to 16x16, giving a 1024-byte buffer.
        var scale = Math.Min(1, 16d / Math.Max(image.PixelWidth, image.PixelHeight));
        var normalized = new FormatConvertedBitmap(
            new TransformedBitmap(image, new ScaleTransform(scale, scale)),
            PixelFormats.Bgra32,
            null,
            0);
        // Bgra32 stores bytes as blue, green, red, alpha, which is why the luma below weights
        // index i by 114 and i + 2 by 299.
        var pixels = new byte[normalized.PixelWidth * normalized.PixelHeight * 4];
        normalized.CopyPixels(pixels, normalized.PixelWidth * 4, 0);

        var visiblePixels = 0;
        var oppositeToneOnly = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Pixels with alpha below 64 barely show and are left out of both counts.
            if (pixels[i + 3] < 64)
            {
                continue;
            }

            visiblePixels++;
            var luminance = pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299;
            // On a dark background pixels darker than average luma 96 clash; on a light one,
            // pixels brighter than average 210.
            if (darkBackground ? luminance < 96_000 : luminance > 210_000)
            {
                oppositeToneOnly++;
            }
        }
        // A backing is added only when at least 90% of visible pixels clash, e.g. 185 of 200 dark
        // pixels on a dark theme gives WhiteSmoke; an icon with no visible pixels gets none.
        return visiblePixels == 0 || oppositeToneOnly < visiblePixels * .9
            ? null
            : darkBackground ? Brushes.WhiteSmoke : Brushes.DarkSlateGray;
    }

    private async Task InvokeAsync(TrayIdentity identity, bool contextMenu = false, Button? source = null)
    {
        // One action at a time; clicks during another invoke or a hidden-icon load are dropped
        // without any message.
        if (_invoking || _closed || _loadingHiddenIcons)
        {
            return;
        }
        _invoking = true;
        _requestingContextMenu = contextMenu;
        _offerNativeTrayAfterAction = false;
        _actionMessage = null;
        UpdateStatus();
        string? result = null;
        try
        {
            // The displayed entry is passed so TrayReader can match against what the user actually
            // saw.
            var displayedEntry = _shown?.FirstOrDefault(entry => entry.Identity == identity);
            TrayMenuAnchor? anchor = null;
            if (contextMenu && source is not null && source.IsVisible)
            {
                // PointToScreen returns device pixels, and M22 supplies the vertical DIP-to-device
                // scale (1 when no presentation source exists) so the menu can be placed in either
                // unit.
                var p = source.PointToScreen(new Point(0, 0));
                var p2 = source.PointToScreen(new Point(source.ActualWidth, source.ActualHeight));
                anchor = new TrayMenuAnchor(
                    new Rect(p, p2),
                    PresentationSource.FromVisual(source)?.CompositionTarget?.TransformToDevice.M22 ?? 1,
                    PreferMenuAbove);
            }

            result = await TrayReader.InvokeAsync(
                identity, contextMenu, _lifetime.Token, _activateApp, displayedEntry, anchor).ConfigureAwait(true);
            // Unreachable elements may just mean the taskbar is hidden: it is revealed and the
            // invoke retried exactly once.
            if (!_closed && result is "element-unavailable" or "invoke-unavailable")
            {
                TaskbarFullHideController.Reveal? reveal = null;
                try
                {
                    reveal = await ShellSurfaceService.RevealTaskbarAsync().ConfigureAwait(true);
                    if (!_closed && reveal is { Ready: true })
                    {
                        result = await TrayReader.InvokeAsync(
                            identity, contextMenu, _lifetime.Token, _activateApp, displayedEntry, anchor).ConfigureAwait(true);
                    }
                    else if (reveal is { Ready: false })
                    {
                        // A reveal that reports not ready becomes its own result; a null reveal
                        // leaves the original result in place.
                        result = "taskbar-unavailable";
                    }
                }
                finally
                {
                    // The reveal is disposed only after the retry, so the taskbar stays shown
                    // while the second invoke runs.
                    reveal?.Dispose();
                }
            }
            if (_closed)
            {
                return;
            }
            // An anchored panel closes after a successful invoke or menu; an unanchored one stays
            // open.
            if (_anchored && result is "invoked" or "context-opened")
            {
                Close();
                return;
            }
            // A brief registry/thumbnail lag shouldn't require a second search.
            if (result == "element-unavailable")
            {
                // The refresh skips hidden icons; the changed-icon notice is shown only if the
                // refresh succeeded and still lists entries.
                if (await RefreshAsync().ConfigureAwait(true) && !_closed && _shown is { Length: > 0 })
                {
                    _actionMessage = "图标已变更，请重新选择。";
                }
            }
            else
            {
                // Success clears the message; each known failure code has its own text, and any
                // unknown code gets the generic failure text.
                _actionMessage = result switch
                {
                    "invoked" or "context-opened" => null,
                    "context-unconfirmed" => "未能确认应用菜单的位置。",
                    "action-in-progress" => "已有托盘操作正在处理。",
                    "taskbar-unavailable" => "Windows 任务栏暂不可用，可稍后重试。",
                    _ => "未能操作该图标，请刷新后重试。"
                };
            }
        }
        catch (OperationCanceledException) when (_closed)
        {
            // The caller lifetime ended; native finalization may replace the
            // short client timeout with its longer cancellation budget.
        }
        catch (OperationCanceledException)
        {
            // Cancellation while the panel is still open comes from an operation timeout, not from
            // closing.
            _actionMessage = "操作超时，可重试。";
        }
        catch (Exception)
        {
            _actionMessage = "未能操作该图标，请刷新后重试。";
        }
        finally
        {
            _invoking = false;
            _requestingContextMenu = false;
            if (!_closed)
            {
                // Offered only after a context-menu request that left a message, excluding
                // unavailable elements, where a refresh has already run.
                _offerNativeTrayAfterAction = contextMenu && result != "element-unavailable" &&
                                              _actionMessage is not null;
                UpdateStatus();
            }
        }
    }
}
