/*
 * Shows a panel of tray icons read through TrayReader, where each button either activates its icon
 * or opens the icon's context menu. Two static helpers bring a specific app's main window forward.
 * RefreshAsync draws any cached snapshot first and then reads a fresh one. It may also ask
 * LoadHiddenIconsAsync for overflow icons, but a result is kept only while its refresh version is
 * still current. ShowEntries keeps _shown, _entryButtons and _highlightedIndices index-aligned,
 * and it updates buttons in place when the identity order is unchanged. Attention highlights merge
 * process ids from three sources, and _closed, set before _lifetime is cancelled, makes late
 * continuations leave the window alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using NorroTia.App.Dock;
using NorroTia.App.Interop;
using NorroTia.App.Services;
using NorroTia.App.Taskbar;
using NorroTia.Core.Dock;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Tray;

internal sealed partial class TrayPanelWindow : Window
{
    /// <summary>
    /// Cancelled and disposed in OnClosed. Its token bounds the snapshot reads, hidden-icon loads,
    /// attention expansion and tray invokes started by this panel.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// If nothing cached is drawn yet and the read takes longer than this, the panel shows a
    /// loading prompt instead of staying blank.
    /// </summary>
    private static readonly TimeSpan LoadingPromptDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Entries currently drawn. _entryButtons and _highlightedIndices use the same indices, so the
    /// three are always replaced together.
    /// </summary>
    private TrayPanelEntry[]? _shown;
    private List<Button> _entryButtons = [];
    /// <summary>
    /// Set pushed in by SetFocusedAttentionProcessIds. ComputeHighlightedIndices merges it with the
    /// expanded live set and with a fresh ReadAttentionProcessIds call.
    /// </summary>
    private IReadOnlySet<uint>? _focusedAttentionProcessIds;
    /// <summary>
    /// Seed ids from ReadAttentionProcessIds plus the instance process ids that
    /// ResolveInstanceProcessIds returned for them.
    /// </summary>
    private HashSet<uint> _expandedLiveAttentionProcessIds = [];
    private bool _resolvingAttentionInstances;
    private HashSet<int> _highlightedIndices = [];
    private bool _refreshing;
    /// <summary>
    /// Bumped each time a refresh actually starts. A hidden-icon result carries the version it was
    /// requested under and is dropped once a newer refresh has begun; only equality is compared, so
    /// wrapping is harmless.
    /// </summary>
    private int _refreshVersion;
    private bool _loadingHiddenIcons;
    private bool _offerHiddenIconRetry;
    /// <summary>
    /// Serializes InvokeAsync and keeps RefreshAsync from starting a hidden-icon load while an
    /// action runs.
    /// </summary>
    private bool _invoking;
    private bool _requestingContextMenu;
    /// <summary>
    /// Set after a failed context-menu request so that the native-tray link stays visible as a
    /// fallback.
    /// </summary>
    private bool _offerNativeTrayAfterAction;
    private bool _closed;
    private string? _readMessage;
    private string? _actionMessage;
    /// <summary>
    /// Anchored panels keep the position given to them, cannot be dragged, and close after a
    /// successful action.
    /// </summary>
    private readonly bool _anchored;
    /// <summary>
    /// Passed through to TrayReader.InvokeAsync; its signature matches ActivateTrayAppAsync.
    /// </summary>
    private readonly Func<TrayActivationOwner, CancellationToken, Task<bool?>>? _activateApp;
    private const string ClashVergeAppId = "io.github.clash-verge-rev.clash-verge-rev";
    private const int MaximumClashConfigBytes = 256 * 1024;

    /// <summary>
    /// Exact, case-sensitive match on both the title and the window class.
    /// </summary>
    internal static bool IsClashVergeMainWindow(string? title, string? windowClass) =>
        title == "Clash Verge" && windowClass == "Tauri Window";

    /// <summary>
    /// Picks the activation path from the executable. Null means the chosen path did not apply;
    /// otherwise the result says whether the attempt succeeded.
    /// </summary>
    internal static Task<bool?> ActivateTrayAppAsync(TrayActivationOwner owner, CancellationToken cancellation)
    {
        return TrayIconArtwork.IsClashVergeExecutable(owner.ExecutablePath)
            ? ActivateClashVergeAsync(owner, cancellation)
            : ActivateFeishuAsync(owner.ProcessId, owner.ExecutablePath, cancellation);
    }

    /// <summary>
    /// All checks run before anything is started. The app's config must choose the main-window
    /// action, the process must have exactly one matching main window, and owner.Window must still
    /// belong to owner.ProcessId, so a reused handle yields null. After that the executable is
    /// launched a second time, and its exit code decides the result.
    /// </summary>
    private static async Task<bool?> ActivateClashVergeAsync(TrayActivationOwner owner, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!UsesClashVergeMainWindowAction(owner.ExecutablePath) ||
            FindClashVergeMainWindow(owner.ProcessId) is null ||
            Native.GetWindowThreadProcessId(owner.Window, out var observedOwner) == 0 ||
            observedOwner != owner.ProcessId)
        {
            return null;
        }
        cancellation.ThrowIfCancellationRequested();
        // using disposes only the Process object once the wait ends; it does not stop the launched
        // program.
        using var process = StartClashVerge(owner);
        if (process is null)
        {
            return null;
        }
        // Cancelling here throws OperationCanceledException to the caller while the launched
        // process keeps running.
        await process.WaitForExitAsync(cancellation);
        return process.ExitCode == 0;
    }

    private static System.Diagnostics.Process? StartClashVerge(TrayActivationOwner owner)
    {
        try
        {
            // Grants the already running instance, not the new launch, permission to set the
            // foreground window before the second copy starts.
            DockNativeMethods.AllowSetForegroundWindow(owner.ProcessId);
            // Starts the file directly with its own folder as the working directory. A
            // Win32Exception or InvalidOperationException ends in null instead of throwing.
            return System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(owner.ExecutablePath)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(owner.ExecutablePath)!
                });
        }
        catch (Exception exception) when (exception is
                                          System.ComponentModel.Win32Exception or
                                          InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a handle only when exactly one top-level window of the process qualifies. The first
    /// match is kept, and a second match clears it and returns false to stop EnumWindows. Example:
    /// W1 and W2 both qualify, so after W2 the match is null.
    /// </summary>
    internal static nint? FindClashVergeMainWindow(uint processId)
    {
        nint? match = null;
        Native.EnumWindows((window, _) =>
        {
            if (!IsClashVergeWindow(window, processId)) return true;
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
        // GetAncestor with GA_ROOTOWNER asks for the root owner. Requiring it to equal the window skips owned
        // popups, and cloaked windows are excluded as well.
        if (DockNativeMethods.GetWindowThreadProcessId(window, out var observedProcess) == 0 ||
            observedProcess != processId ||
            DockNativeMethods.GetAncestor(window, NativeMethods.GA_ROOTOWNER) != window ||
            NativeMethods.IsWindowCloaked(window)) return false;
        // The capacity is passed as the maximum count, so a title longer than 63 characters comes
        // back truncated and cannot equal the expected title.
        var title = new StringBuilder(64);
        DockNativeMethods.GetWindowTextW(window, title, title.Capacity);
        return IsClashVergeMainWindow(title.ToString(), Native.ClassName(window));
    }

    /// <summary>
    /// Accepts a config only when exactly one line contains "tray_event" and that whole line is one
    /// of the two allowed values. Example: "a: 1" then "tray_event: main_window" gives true. An
    /// indented line, a second tray_event line, or no such line gives false.
    /// </summary>
    internal static bool ReadsClashVergeMainWindowAction(TextReader config)
    {
        var matched = false;
        while (config.ReadLine() is { } line)
        {
            if (!line.Contains("tray_event", StringComparison.Ordinal)) continue;
            if (matched || line is not ("tray_event: null" or "tray_event: main_window")) return false;
            matched = true;
        }
        return matched;
    }

    /// <summary>
    /// Acts only when the process's MainWindowHandle, the single catalog window with that pid and
    /// path, and the title/class check all agree on one handle.
    /// </summary>
    private static async Task<bool?> ActivateFeishuAsync(
        uint processId,
        string executablePath,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var observedHandle = ReadProcessMainWindow(processId);
        if (observedHandle == 0) return null;
        // Taking two is enough to tell one candidate from several. The executable path is compared
        // ignoring case.
        var candidates = new WindowCatalog().Capture()
            .Where(window => window.ProcessId == processId &&
                             string.Equals(
                                 window.ExecutablePath,
                                 executablePath,
                                 StringComparison.OrdinalIgnoreCase))
            .Take(2).ToArray();
        // The list pattern requires exactly one candidate. Without a running Application
        // dispatcher there is nothing to focus through.
        if (candidates is not [{ Handle: var observed }] || observed != observedHandle ||
            Application.Current?.Dispatcher is not { } dispatcher) return null;
        // The ownership, inclusion and title checks are repeated on the dispatcher at Input
        // priority, so a window that changed since the capture is refused. InvokeAsync wraps a
        // Task<bool?>, and .Task.Unwrap() yields the inner result.
        return await dispatcher.InvokeAsync<Task<bool?>>(async () =>
        {
            cancellation.ThrowIfCancellationRequested();
            if (DockNativeMethods.GetWindowThreadProcessId(observed, out var currentProcess) == 0 ||
                currentProcess != processId ||
                !WindowCatalog.ShouldInclude(observed, DockNativeMethods.GetShellWindow()))
                return null;
            // Capacity 8 reads at most seven characters, which is enough for the two-character
            // title. Longer titles come back cut to seven and never match.
            var title = new StringBuilder(8);
            DockNativeMethods.GetWindowTextW(observed, title, title.Capacity);
            if (!IsFeishuMainWindow(title.ToString(), Native.ClassName(observed))) return null;
            var result = await WindowCommandService.FocusAsync(
                candidates[0], DockNativeMethods.IsIconic(observed));
            return result.Succeeded;
        }, System.Windows.Threading.DispatcherPriority.Input, cancellation).Task.Unwrap();
    }

    internal static bool IsFeishuMainWindow(string? title, string? windowClass) =>
        title == "飞书" && windowClass == "Chrome_WidgetWin_1";

    /// <summary>
    /// Returns 0 when no such process exists (ArgumentException), when it has exited
    /// (InvalidOperationException), or when it cannot be queried (Win32Exception). A process
    /// without a main window also gives 0.
    /// </summary>
    private static nint ReadProcessMainWindow(uint processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            return process.MainWindowHandle;
        }
        catch (Exception exception) when (exception is ArgumentException or
                                          InvalidOperationException or
                                          System.ComponentModel.Win32Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Copied into the TrayMenuAnchor of each context-menu request.
    /// </summary>
    internal bool PreferMenuAbove { get; set; }
    internal bool IsRequestingContextMenu => _requestingContextMenu;
    internal Action? OpenWindowsTray { get; init; }
    /// <summary>
    /// Called every time highlights are computed, and once per Loaded to seed the instance
    /// expansion.
    /// </summary>
    internal Func<IReadOnlySet<uint>>? ReadAttentionProcessIds { get; init; }
    internal bool IsLoadingHiddenIcons => _loadingHiddenIcons;
    internal event Action? HiddenIconsLoadFinished;
    /// <summary>
    /// Replaces the pushed set and redraws only the highlight changes on the current buttons,
    /// without rebuilding them.
    /// </summary>
    internal void SetFocusedAttentionProcessIds(IReadOnlySet<uint> processIds)
    {
        _focusedAttentionProcessIds = processIds;
        if (_shown is not null)
            ApplyAttentionHighlights(_shown);
    }
    /// <summary>
    /// Receives the panel's window handle, the snapshot, whether the user asked for a retry, and
    /// the lifetime token. It returns entries (null keeps the drawn list) and whether to offer a
    /// retry.
    /// </summary>
    internal Func<nint, TraySnapshot, bool,
        CancellationToken, Task<(TrayPanelEntry[] Entries, bool RetryOffered)>>? LoadHiddenIconsAsync { get; init; }

    internal TrayPanelWindow(
        bool anchored = false,
        Func<TrayActivationOwner, CancellationToken, Task<bool?>>? activateApp = null)
    {
        InitializeComponent();
        _activateApp = activateApp;
        _anchored = anchored;
        // An unanchored panel sits at the top right of the work area, 8 px in from the right edge
        // but never left of the area, and 16 px below the top. Example: an area 0–1920 wide with
        // Width 360 gives Left 1552.
        if (!_anchored)
        {
            var area = SystemParameters.WorkArea;
            Left = Math.Max(area.Left, area.Right - Width - 8);
            Top = area.Top + 16;
        }
        // In high contrast the theme brushes are swapped for system colors, and Ink, SoftInk and
        // Edge share the window text brush.
        if (SystemParameters.HighContrast)
        {
            Resources["Surface"] = SystemColors.WindowBrush;
            Resources["Ink"] = Resources["SoftInk"] = Resources["Edge"] = SystemColors.WindowTextBrush;
            Resources["Hover"] = SystemColors.ControlBrush;
            Resources["FocusRing"] = SystemColors.HighlightBrush;
        }
        // The expansion runs unawaited so the snapshot read starts at once. Whichever finishes
        // later reapplies highlights to the entries shown.
        Loaded += async (_, _) =>
        {
            if (_anchored && IsActive && !IsKeyboardFocusWithin)
                MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            _ = ExpandLiveAttentionProcessIdsAsync();
            await RefreshAsync(tryHiddenIcons: true);
        };
    }

    /// <summary>
    /// Runs before the first render, so a cached snapshot appears immediately instead of an empty
    /// panel.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        ShowCachedEntries();
        UpdateStatus();
        base.OnSourceInitialized(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set before cancelling, so code resumed by the cancellation, and the catch filters, see
        // the window as closed.
        _closed = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        base.OnClosed(e);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnOpenWindowsTray(object sender, RoutedEventArgs e) => OpenWindowsTray?.Invoke();

    internal void ApplyCaptionShadow(Color color)
    {
        // One frozen effect is shared by both the title and the status text.
        var shadow = new DropShadowEffect
        {
            Color = color,
            BlurRadius = 3,
            ShadowDepth = 1,
            Opacity = 0.42
        };
        shadow.Freeze();
        PanelTitle.Effect = Status.Effect = shadow;
    }

    /// <summary>
    /// Both handlers clear the action message and the post-action link before a manual refresh that
    /// also retries hidden icons.
    /// </summary>
    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        _actionMessage = null;
        _offerNativeTrayAfterAction = false;
        await RefreshAsync(tryHiddenIcons: true, manualRetry: true);
    }
    private async void OnRetryHiddenIcons(object sender, RoutedEventArgs e)
    {
        _actionMessage = null;
        _offerNativeTrayAfterAction = false;
        await RefreshAsync(tryHiddenIcons: true, manualRetry: true);
    }
    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // Anchored panels stay where they were placed.
        if (!_anchored && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    private void UpdateStatus()
    {
        // Order of precedence: the action result, then the read error or loading prompt, then the
        // hidden-icon failure, then the empty-list notice. With none of these, the status line
        // collapses.
        var message = _actionMessage ?? _readMessage ?? (_offerHiddenIconRetry
            ? "未能读取隐藏图标。" : _shown is { Length: 0 } ? "暂无可用托盘图标" : null);
        Status.Text = message ?? "";
        Status.Visibility = string.IsNullOrEmpty(message)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // The links stay hidden while a refresh runs. The native-tray link also appears next to
        // the retry link, or after a failed action.
        var showStatusLinks = !_refreshing && (_readMessage is not null || _shown is { Length: 0 });
        RetryHiddenIconsLink.Visibility = !_refreshing && _offerHiddenIconRetry ? Visibility.Visible : Visibility.Collapsed;
        NativeTrayLink.Visibility = OpenWindowsTray is not null && (showStatusLinks || _offerNativeTrayAfterAction ||
            RetryHiddenIconsLink.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns true only when a snapshot was read. A call made while a refresh is already running,
    /// or after close, returns false without doing anything.
    /// </summary>
    private async Task<bool> RefreshAsync(bool tryHiddenIcons = false, bool manualRetry = false)
    {
        if (_refreshing || _closed) return false;
        _refreshing = true;
        var version = unchecked(++_refreshVersion);
        try
        {
            var token = _lifetime.Token;
            // The read starts before the cached entries are drawn. It fails with a timeout after
            // TrayReader.OperationTimeout, caught below, and is cancelled on close.
            var refresh = TrayReader.ReadSnapshotAsync().WaitAsync(TrayReader.OperationTimeout, token);
            ShowCachedEntries();
            _readMessage = null;
            UpdateStatus();
            // Only a panel with nothing drawn gets the loading prompt, and only if the read is
            // still pending after LoadingPromptDelay.
            if (_shown is null && !refresh.IsCompleted &&
                await Task.WhenAny(refresh, Task.Delay(LoadingPromptDelay, _lifetime.Token)) != refresh &&
                !_closed)
            {
                // The cache may have been filled during the wait, so it is checked again before
                // prompting.
                ShowCachedEntries();
                _readMessage = _shown is null ? "正在读取…" : null;
                UpdateStatus();
            }
            var snapshot = await refresh;
            if (_closed) return false;
            // A readable overflow clears the retry offer and an overflow read error sets it. With
            // neither flag set, the earlier value stays.
            if (snapshot?.HasReadableOverflow == true)
                _offerHiddenIconRetry = false;
            else if (snapshot?.HasOverflowReadError == true)
                _offerHiddenIconRetry = true;
            ShowEntries(snapshot?.Entries);
            // Hidden icons are fetched when the overflow was unreadable, when some registered keys
            // matched nothing, or when a manual retry still has overflow icons without artwork.
            if (tryHiddenIcons && snapshot is not null &&
                (!snapshot.HasReadableOverflow || snapshot.UnmatchedRegisteredKeys is { Length: > 0 } ||
                 manualRetry && snapshot.HasUnresolvedOverflowArtwork) &&
                LoadHiddenIconsAsync is { } loadHiddenIcons)
            {
                // Loading is skipped while the panel is inactive or an action is running. In that
                // case an unreadable overflow only offers a retry.
                if (!IsActive || _invoking)
                {
                    if (!snapshot.HasReadableOverflow)
                        _offerHiddenIconRetry = true;
                    return true;
                }
                _loadingHiddenIcons = true;
                try
                {
                    var loading = loadHiddenIcons(
                        new System.Windows.Interop.WindowInteropHelper(this).Handle, snapshot!, manualRetry, token);
                    try
                    {
                        ApplyHiddenIconResult(
                            version,
                            await loading.WaitAsync(TimeSpan.FromSeconds(12), token));
                    }
                    catch (TimeoutException)
                    {
                        _offerHiddenIconRetry = true;
                        _ = ApplyLateHiddenIconResultAsync(version, loading);
                    }
                }
                finally
                {
                    // Unless the panel has closed, HiddenIconsLoadFinished fires after each
                    // attempted load, whether it finished, timed out or threw.
                    _loadingHiddenIcons = false;
                    if (!_closed) HiddenIconsLoadFinished?.Invoke();
                }
            }
            return snapshot is not null;
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (TimeoutException)
        {
            _readMessage = "读取超时，可再次刷新。";
        }
        catch (Exception)
        {
            _readMessage = "无法读取托盘，可再次刷新。";
        }
        finally
        {
            // Cleared in finally so the next refresh can run even after a failure.
            _refreshing = false;
            if (!_closed) UpdateStatus();
        }
        return false;
    }

    private async Task ApplyLateHiddenIconResultAsync(
        int version, Task<(TrayPanelEntry[] Entries, bool RetryOffered)> loading)
    {
        ApplyHiddenIconResult(version, await loading);
    }

    /// <summary>
    /// Results requested before the latest refresh, or arriving after close, are dropped. Null
    /// entries keep the drawn list and only update the status.
    /// </summary>
    private void ApplyHiddenIconResult(int version, (TrayPanelEntry[] Entries, bool RetryOffered) result)
    {
        if (_closed || version != _refreshVersion) return;
        _offerHiddenIconRetry = result.RetryOffered;
        if (result.Entries is not null) ShowEntries(result.Entries);
        else UpdateStatus();
        // Once new entries land, an active panel without keyboard focus moves focus to the first
        // entry.
        if (IsActive && !IsKeyboardFocusWithin) MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    private void ShowCachedEntries()
    {
        // The cache is used only while nothing is drawn, so it never replaces a fresher list.
        if (_shown is null && TrayReader.CachedSnapshot is { } cached) ShowEntries(cached);
    }

    internal void ShowEntries(TrayPanelEntry[]? entries)
    {
        // A null list keeps whatever is drawn and shows the read error; a non-null list clears
        // that error.
        _readMessage = entries is null ? "无法读取托盘，可再次刷新。" : null;
        if (entries is null || ReferenceEquals(_shown, entries))
        {
            UpdateStatus();
            return;
        }
        var highlighted = ComputeHighlightedIndices(entries);
        // When the identities are the same and in the same order, only buttons whose entry object
        // or highlight changed are updated, so handlers and keyboard focus survive.
        if (_shown is not null && _shown.Select(entry => entry.Identity)
                .SequenceEqual(entries.Select(entry => entry.Identity)))
        {
            for (var index = 0; index < entries.Length; index++)
                if (!ReferenceEquals(_shown[index], entries[index]) ||
                    _highlightedIndices.Contains(index) != highlighted.Contains(index))
                    UpdateEntry(_entryButtons[index], entries[index], highlighted.Contains(index));
            _shown = entries;
            _highlightedIndices = highlighted;
            UpdateStatus();
            return;
        }
        // Otherwise every button is rebuilt and focus is carried over by identity. Example: with
        // A, B, C drawn and focus on B, the new list B, C puts focus on the button at index 0.
        var focusedIndex = _entryButtons.FindIndex(button => button.IsKeyboardFocused);
        var focusedIdentity = focusedIndex < 0 ? null : _shown?[focusedIndex].Identity;
        Entries.Children.Clear();
        _entryButtons.Clear();
        for (var index = 0; index < entries.Length; index++)
        {
            var entryButton = CreateEntry(entries[index], highlighted.Contains(index));
            _entryButtons.Add(entryButton);
            Entries.Children.Add(entryButton);
        }
        if (focusedIdentity is { } identity)
        {
            var matchingIndex = Array.FindIndex(
                entries, entry => entry.Identity == identity);
            if (matchingIndex >= 0) _entryButtons[matchingIndex].Focus();
        }
        _shown = entries;
        _highlightedIndices = highlighted;
        UpdateStatus();
    }

    private void ApplyAttentionHighlights(TrayPanelEntry[] entries)
    {
        var highlighted = ComputeHighlightedIndices(entries);
        // Bounded by both counts, because the button list may not match the entries passed in.
        for (var index = 0; index < entries.Length && index < _entryButtons.Count; index++)
            if (_highlightedIndices.Contains(index) != highlighted.Contains(index))
                UpdateEntry(_entryButtons[index], entries[index], highlighted.Contains(index));
        _highlightedIndices = highlighted;
    }

    /// <summary>
    /// Allows one expansion at a time. Instance resolution runs on the thread pool, and the result
    /// is stored after the await back on the calling context. Zero pids stay in the set but are not
    /// resolved. Cancellation ends the loop early or throws, and then nothing is stored.
    /// </summary>
    private async Task ExpandLiveAttentionProcessIdsAsync()
    {
        if (_closed || _resolvingAttentionInstances || ReadAttentionProcessIds is null) return;
        var seedProcessIds = ReadAttentionProcessIds();
        if (seedProcessIds.Count == 0) return;
        _resolvingAttentionInstances = true;
        try
        {
            var token = _lifetime.Token;
            var seedPids = seedProcessIds.ToArray();
            var expanded = await Task.Run(() =>
            {
                var set = new HashSet<uint>(seedPids);
                foreach (var pid in seedPids)
                {
                    if (token.IsCancellationRequested) break;
                    if (pid == 0) continue;
                    set.UnionWith(WindowCommandService.ResolveInstanceProcessIds(pid));
                }
                return set;
            }, token);
            if (_closed) return;
            _expandedLiveAttentionProcessIds = expanded;
            if (_shown is not null) ApplyAttentionHighlights(_shown);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        finally
        {
            _resolvingAttentionInstances = false;
        }
    }

    /// <summary>
    /// Merges the pushed set, the expanded set and a fresh read. With no ids at all, the matcher is
    /// skipped and nothing is highlighted; matching by owner pid and executable path is left to
    /// TrayAttentionMatchRules.
    /// </summary>
    private HashSet<int> ComputeHighlightedIndices(TrayPanelEntry[] entries)
    {
        var combined = new HashSet<uint>();
        if (_focusedAttentionProcessIds is { Count: > 0 })
            combined.UnionWith(_focusedAttentionProcessIds);
        if (_expandedLiveAttentionProcessIds.Count > 0)
            combined.UnionWith(_expandedLiveAttentionProcessIds);
        if (ReadAttentionProcessIds?.Invoke() is { Count: > 0 } fresh)
            combined.UnionWith(fresh);
        if (combined.Count == 0) return [];
        return TrayAttentionMatchRules.FindHighlightedIndices(
            entries.Select((entry, index) => new TrayAttentionCandidate(
                index, entry.OwnerProcessId, entry.ExecutablePath)).ToArray(),
            combined);
    }

    /// <summary>
    /// The handlers capture the entry's identity, not its index, so an in-place update from
    /// ShowEntries keeps them pointing at the right icon.
    /// </summary>
    private Button CreateEntry(TrayPanelEntry entry, bool hasAttention)
    {
        var button = new Button();
        UpdateEntry(button, entry, hasAttention);
        var identity = entry.Identity;
        button.Click += async (_, _) => await InvokeAsync(identity);
        // A right-click, the Apps key and Shift+F10 all request the context menu, anchored at this
        // button.
        button.PreviewMouseRightButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await InvokeAsync(identity, contextMenu: true, source: button);
        };
        button.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.Apps && (e.Key != Key.F10 || Keyboard.Modifiers != ModifierKeys.Shift)) return;
            e.Handled = true;
            await InvokeAsync(identity, contextMenu: true, source: button);
        };
        return button;
    }

    private void UpdateEntry(Button button, TrayPanelEntry entry, bool hasAttention = false)
    {
        // The tooltip and the automation name both carry the attention note. The region text comes
        // from entry.Source.
        var name = entry.Name.Trim();
        var region = entry.Source == "existing-overflow" ? "折叠区" : "常显区";
        var displayName = name.Length == 0 ? "未命名的托盘图标" : name;
        button.ToolTip = hasAttention
            ? displayName + " · 有新消息提醒\n" + region
            : displayName + "\n" + region;
        System.Windows.Automation.AutomationProperties.SetName(
            button, hasAttention ? displayName + "（有新消息提醒）" : displayName);
        UIElement? placeholder;
        var artwork = entry.Thumbnail;
        // An entry with this particular name and no artwork gets the app's own NorroTiaMark
        // resource.
        if (artwork is null && name == "冰蓝桌面")
            artwork = (BitmapSource)FindResource("NorroTiaMark");
        if (artwork is not null)
        {
            // With a contrast backing, the image shrinks from 21 to 17 px inside a 22 px rounded
            // tile.
            var backing = ContrastBacking(artwork);
            var size = backing is null ? 21 : 17;
            var image = new Image
            {
                Source = artwork, Width = size, Height = size, Stretch = Stretch.Uniform
            };
            placeholder = backing is null ? image : new Border
            {
                Width = 22, Height = 22, CornerRadius = new(6),
                Background = backing, Child = image
            };
            RenderOptions.SetBitmapScalingMode(button, BitmapScalingMode.HighQuality);
        }
        else if (TryGetSystemGlyph(name) is { } glyph)
        {
            placeholder = new TextBlock
            {
                Text = glyph,
                FontFamily = new("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 19
            };
        }
        else
        {
            // Last fallback is the first text element of the name, so a surrogate pair or
            // combining sequence stays whole. An empty name gives an empty tile.
            placeholder = new Border
            {
                Width = 21, Height = 21, CornerRadius = new(6),
                Child = new TextBlock
                {
                    Text = StringInfo.GetNextTextElement(name),
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            ((FrameworkElement)placeholder).SetResourceReference(Border.BackgroundProperty, "Hover");
        }
        // The 26 px slot leaves room for the 8 px dot, which is pushed 1 px outward at the top
        // right. The dot ignores hit testing so clicks reach the button, and high contrast swaps
        // the orange tones for system brushes.
        if (hasAttention)
        {
            var slot = new Grid { Width = 26, Height = 26 };
            if (placeholder is FrameworkElement fe)
            {
                fe.HorizontalAlignment = HorizontalAlignment.Center;
                fe.VerticalAlignment = VerticalAlignment.Center;
            }
            slot.Children.Add(placeholder);
            var accent = SystemParameters.HighContrast
                ? SystemColors.HighlightBrush
                : new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A));
            if (accent.CanFreeze) accent.Freeze();
            var knock = SystemParameters.HighContrast
                ? SystemColors.WindowBrush
                : new SolidColorBrush(Color.FromArgb(0xD8, 0xFF, 0xFF, 0xFF));
            if (knock.CanFreeze) knock.Freeze();
            slot.Children.Add(new Border
            {
                Width = 8, Height = 8, CornerRadius = new(4),
                Background = accent,
                BorderBrush = knock,
                BorderThickness = new(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new(0, -1, -1, 0),
                IsHitTestVisible = false
            });
            button.Content = slot;
            var ring = SystemParameters.HighContrast
                ? SystemColors.HighlightBrush
                : new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0x9F, 0x0A));
            if (ring.CanFreeze) ring.Freeze();
            button.BorderBrush = ring;
            button.BorderThickness = new(1.25);
        }
        else
        {
            // ClearValue removes the local ring, so the style's border applies again once
            // attention ends.
            button.Content = placeholder;
            button.ClearValue(Control.BorderBrushProperty);
            button.ClearValue(Control.BorderThicknessProperty);
        }
    }

    private static string? TryGetSystemGlyph(string name) =>
        TrayArtworkMatchRules.TryGetSystemGlyph(name);

    /// <summary>
    /// Returns a backing brush only when the icon would nearly vanish against the current Ink tone;
    /// otherwise it returns null.
    /// </summary>
    private Brush? ContrastBacking(BitmapSource image)
    {
        if (TryFindResource("Ink") is not SolidColorBrush ink) return null;
        // The weights sum to 1000, so 128_000 is mid-gray on a 0–255 scale. White ink gives
        // 255_000 and counts as light.
        var lightInk = ink.Color.R * 299 + ink.Color.G * 587 + ink.Color.B * 114 > 128_000;
        // The longest side is capped at 16 px and never enlarged. For example, a 32×32 icon scales
        // by 0.5 to 256 pixels.
        var scale = Math.Min(1d, 16d / Math.Max(image.PixelWidth, image.PixelHeight));
        var pixels = new FormatConvertedBitmap(
            new TransformedBitmap(image, new ScaleTransform(scale, scale)), PixelFormats.Bgra32, null, 0);
        var bytes = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
        pixels.CopyPixels(bytes, pixels.PixelWidth * 4, 0);
        int visible = 0, blending = 0;
        for (var i = 0; i < bytes.Length; i += 4)
        {
            if (bytes[i + 3] < 64) continue;
            visible++;
            // Bgra32 stores blue, green, red, then alpha, so these weights apply the same formula
            // as the ink check.
            var luminance = bytes[i] * 114 + bytes[i + 1] * 587 + bytes[i + 2] * 299;
            // Light ink means a dark surface, so dark pixels count as blending in; dark ink flags
            // bright pixels instead.
            if (lightInk ? luminance < 96_000 : luminance > 210_000) blending++;
        }
        // At least 90 percent of the visible pixels must blend: with 200 visible pixels, 180 are
        // needed. An icon with no visible pixels gets no backing.
        if (visible == 0 || blending < visible * 0.9) return null;
        return lightInk ? Brushes.WhiteSmoke : Brushes.DarkSlateGray;
    }
    /// <summary>
    /// Runs one action at a time and none during a hidden-icon load. An unavailable result
    /// escalates through two retries.
    /// </summary>
    private async Task InvokeAsync(TrayIdentity identity, bool contextMenu = false, Button? source = null)
    {
        if (_invoking || _closed || _loadingHiddenIcons) return;
        _invoking = true;
        _requestingContextMenu = contextMenu;
        _offerNativeTrayAfterAction = false;
        _actionMessage = null;
        UpdateStatus();
        string? result = null;
        try
        {
            // The local function is reused for each attempt, with the same displayed entry and
            // anchor.
            async Task<string> InvokeCurrentAsync(TrayPanelEntry? displayedEntry, TrayMenuAnchor? anchor)
                => await TrayReader.InvokeAsync(
                    identity, contextMenu, _lifetime.Token, _activateApp, displayedEntry, anchor);
            var displayedEntry = _shown?.FirstOrDefault(entry => entry.Identity == identity);
            TrayMenuAnchor? anchor = null;
            // The anchor is the button's screen rectangle plus the vertical DPI scale. A hidden
            // button sends no anchor.
            if (contextMenu && source?.IsVisible == true)
            {
                var topLeft = source.PointToScreen(default);
                var bottomRight = source.PointToScreen(new(source.ActualWidth, source.ActualHeight));
                var dpi = PresentationSource.FromVisual(source)?.CompositionTarget?.TransformToDevice.M22 ?? 1d;
                anchor = new(new(topLeft, bottomRight), dpi, PreferMenuAbove);
            }
            result = await InvokeCurrentAsync(displayedEntry, anchor);
            // The first retry follows preparing hidden taskbar input. using disposes that
            // preparation after the retry.
            if (!_closed && result is "element-unavailable" or "invoke-unavailable")
            {
                using var reveal = await ShellSurfaceService.PrepareHiddenTaskbarInputAsync();
                if (!_closed && reveal is { Ready: true })
                    result = await InvokeCurrentAsync(displayedEntry, anchor);
            }
            // The second retry follows revealing the taskbar. A reveal that reports not ready
            // becomes taskbar-unavailable, while a null reveal keeps the previous result.
            if (!_closed && result is "element-unavailable" or "invoke-unavailable")
            {
                using var reveal = await ShellSurfaceService.RevealTaskbarAsync();
                if (!_closed && reveal is { Ready: true })
                    result = await InvokeCurrentAsync(displayedEntry, anchor);
                else if (reveal is { Ready: false })
                    result = "taskbar-unavailable";
            }
            if (_closed) return;
            if (_anchored && result is "invoked" or "context-opened")
            {
                Close();
                return;
            }
            // When the icon is gone, the list is re-read without hidden icons. The message is set
            // only if that read worked and the list is not empty; otherwise UpdateStatus shows the
            // empty or error text.
            if (result == "element-unavailable")
            {
                if (await RefreshAsync(tryHiddenIcons: false) && !_closed && _shown is { Length: > 0 })
                    _actionMessage = "图标已变更，请重新选择。";
                return;
            }
            // Success clears the message. Any result not listed gets the generic failure text.
            _actionMessage = result switch
            {
                "invoked" or "context-opened" => null,
                "context-unconfirmed" => "未能确认应用菜单的位置。",
                "action-in-progress" => "已有托盘操作正在处理。",
                "taskbar-unavailable" => "Windows 任务栏暂不可用，可稍后重试。",
                _ => "未能操作该图标，请刷新后重试。"
            };
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (OperationCanceledException)
        {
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
                // The native tray link is offered after a context-menu request that failed for a
                // reason other than a vanished icon.
                _offerNativeTrayAfterAction = contextMenu && result != "element-unavailable" &&
                    _actionMessage is not null;
                UpdateStatus();
            }
        }
    }
}
